using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramPCController.Services;
using Xunit;
using static TelegramPCController.Tests.TestEnvironment;

namespace TelegramPCController.Tests
{
    public class TtsTests
    {
        private static string UseSpeaker()
        {
            string speaker = Path.Combine(AppData, "speaker.wav");
            Environment.SetEnvironmentVariable("STANDIN_SPEAKER_WAV", speaker);
            return speaker;
        }

        private static ModernAIChatView ChatWithAnswer(string url, bool autoSpeak, string message = "привет")
        {
            SaveConfig(c =>
            {
                c.EnableAI = true;
                c.AIApiEndpoint = url + "/v1/chat/completions";
                c.AIApiKey = "key";
                c.AIModel = "model-x";
            });
            var chat = new ModernAIChatView();
            Assert.EndsWith("| TTS: OK", Field<Label>(chat, "statusLabel").Text);
            Field<CheckBox>(chat, "autoSpeakCheckBox").Checked = autoSpeak;
            Field<TextBox>(chat, "messageTextBox").Text = message;
            var sending = (Task)Call(chat, "SendMessageAsync");
            WaitUntil(() => sending.IsCompleted, 60000);
            return chat;
        }

        [Fact]
        public async Task HelperMakesTheVoiceAndItsFailureGivesNoFile()
        {
            Reset();
            var tts = new PiperTtsService();
            Assert.False(await tts.InitializeAsync(Path.Combine(AppData, "missing.onnx")));
            Assert.True(await tts.InitializeAsync(null));

            string wav = await tts.SynthesizeToFileAsync("Привет, мир");
            using (var reader = new NAudio.Wave.WaveFileReader(wav))
                Assert.True(reader.TotalTime.TotalSeconds > 0.3);
            File.Delete(wav);

            File.Delete(PiperModel);
            Assert.Null(await tts.SynthesizeToFileAsync("Привет"));
        }

        [Fact]
        public void SpeakButtonPlaysTheLastAnswerAndDeletesItsFile()
        {
            Reset();
            string speaker = UseSpeaker();
            using (StartStandIn(out string url))
            {
                OnUiThread(() =>
                {
                    var chat = ChatWithAnswer(url, false);
                    Assert.False(File.Exists(speaker));
                    string[] before = Directory.GetFiles(Path.GetTempPath(), "tts_*.wav");

                    Call(chat, "SpeakLastButton_Click", null, EventArgs.Empty);
                    WaitUntil(() => !Field<bool>(chat, "isSpeaking"));
                    using (var reader = new NAudio.Wave.WaveFileReader(speaker))
                        Assert.True(reader.TotalTime.TotalSeconds > 0.3);
                    Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "tts_*.wav").Except(before));
                });
            }
        }

        [Fact]
        public void AutoSpeakPlaysEachNewAnswerOnlyWhenChecked()
        {
            Reset();
            string speaker = UseSpeaker();
            using (StartStandIn(out string url))
            {
                OnUiThread(() =>
                {
                    ChatWithAnswer(url, false);
                    Assert.False(File.Exists(speaker));
                    ChatWithAnswer(url, true);
                    Assert.True(File.Exists(speaker));

                    // This answer speaks for about 35 s, and all of it is played.
                    ChatWithAnswer(url, true, string.Join(" ", Enumerable.Repeat("one two three four five six seven eight nine ten", 12)));
                    using (var reader = new NAudio.Wave.WaveFileReader(speaker))
                        Assert.True(reader.TotalTime.TotalSeconds > 32);
                });
            }
        }
    }
}
