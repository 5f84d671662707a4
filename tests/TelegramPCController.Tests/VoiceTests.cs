using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramPCController.Models;
using Xunit;
using static TelegramPCController.Tests.TestEnvironment;

namespace TelegramPCController.Tests
{
    public class VoiceTests
    {
        private static void UseMicrophone(string wav) => Environment.SetEnvironmentVariable("STANDIN_MIC_WAV", wav);

        private static string Dictate()
        {
            string text = null;
            OnUiThread(() =>
            {
                var chat = new ModernAIChatView();
                Call(chat, "MicButton_Click", null, EventArgs.Empty);
                WaitUntil(() => !Field<bool>(chat, "isDictating"));
                text = Field<TextBox>(chat, "messageTextBox").Text;
            });
            return text;
        }

        [Fact]
        public void ChatMicrophonePutsTheWordsIntoTheMessageBox()
        {
            Reset();
            SaveConfig(c => { c.VoskModelPath = DebianModel; c.VoiceTimeoutSeconds = 8; });
            UseMicrophone(MakeSpeech("play music"));
            Assert.Equal("play music", Dictate());

            SaveConfig(c => c.VoiceTimeoutSeconds = 2);
            UseMicrophone(MakeSilence());
            Assert.Equal("", Dictate());
        }

        [Fact]
        public async Task AlwaysListeningRunsTheCommandSpokenAfterTheBotName()
        {
            Reset();
            string notes = WriteNotesCommand();
            UseMicrophone(MakeSpeech("computer play music"));
            using (var service = new VoiceRecognitionService())
            {
                Assert.True(await service.InitializeAsync(DebianModel));
                Task listening = service.StartAlwaysListeningAsync("Computer");
                WaitUntil(() => File.Exists(notes));
                service.StopAlwaysListening();

                // Started again at once, the new session outlives the old loop's last poll.
                Task again = service.StartAlwaysListeningAsync("Computer");
                System.Threading.Thread.Sleep(500);
                Assert.True(service.IsAlwaysListening);
                service.StopAlwaysListening();
                await Task.WhenAll(listening, again);
                Assert.False(service.IsAlwaysListening);
            }
        }

        [Fact]
        public async Task FileRecognitionReturnsTheWordsAndMissingModelsAreRefused()
        {
            Reset();
            using (var service = new VoiceRecognitionService())
            {
                Assert.True(await service.InitializeAsync(DebianModel));
                Assert.Equal("play music", await service.RecognizeFromFileAsync(MakeSpeech("play music")));
            }
            using (var service = new VoiceRecognitionService())
            {
                Assert.False(await service.InitializeAsync(AppData));
                Assert.Null(await service.RecognizeFromFileAsync(MakeSpeech("play music")));
            }
        }

        [Fact]
        public void MicrophoneTestNeedsTheMicrophone()
        {
            Reset();
            var service = new VoiceRecognitionService();
            Assert.False(service.TestMicrophone());
            UseMicrophone(MakeSpeech("hello"));
            Assert.True(service.TestMicrophone());
        }

        [Fact]
        public void ParseCommandTriesEveryTriggerBeforeAnyName()
        {
            Reset();
            WriteCommands(
                new Command { Name = "player" },
                new Command { Name = "notes", IsVoiceEnabled = true, VoiceTriggers = "write it down; music; " },
                new Command { Name = "radio", IsEnabled = false });
            var service = new VoiceRecognitionService();

            Assert.Equal("notes", service.ParseCommand("Music Player"));
            Assert.Equal("notes", service.ParseCommand("write"));
            Assert.Equal("player", service.ParseCommand("open the player"));
            Assert.Null(service.ParseCommand("radio"));
        }

        [Fact]
        public void DirectCommandsMatchTheExactNameFirstThenTriggers()
        {
            Reset();
            WriteCommands(
                new Command { Name = "radio", IsVoiceEnabled = true, VoiceTriggers = "radio, " },
                new Command { Name = "notes", IsVoiceEnabled = true, VoiceTriggers = "music" },
                new Command { Name = "music" });
            var service = new VoiceRecognitionService();
            var log = new List<string>();
            service.OnAlwaysListeningLog += line => { lock (log) log.Add(line); };

            Call(service, "ExecuteDirectCommand", "music");
            Call(service, "ExecuteDirectCommand", "play music");
            Assert.Contains("✅ Выполняю: music", log);
            Assert.Contains("✅ Выполняю: notes", log);
            Assert.True(log.IndexOf("✅ Выполняю: music") < log.IndexOf("✅ Выполняю: notes"));
        }

        [Fact]
        public void SpeechIsActedOnOnlyAfterTheBotNameAndOutsideTheCooldown()
        {
            Reset();
            var service = new VoiceRecognitionService();
            var commands = new List<string>();
            service.OnDirectCommand += (name, command) => commands.Add(command);

            Call(service, "ProcessAlwaysListeningResult", "{\"text\":\"open the notes\"}");
            Call(service, "ProcessAlwaysListeningResult", "{\"text\":\"Бот, открой заметки\"}");
            Call(service, "ProcessAlwaysListeningResult", "{\"text\":\"бот музыка\"}");
            Assert.Equal(new[] { "открой заметки" }, commands);
        }
    }
}
