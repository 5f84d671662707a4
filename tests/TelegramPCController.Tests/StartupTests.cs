using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static TelegramPCController.Tests.TestEnvironment;

namespace TelegramPCController.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Writes the widget's file from another process, as the widget does.
        /// </summary>
        private static void WidgetWrites(string file, string command)
        {
            // The command is printf's format string. The redirection truncates the file first, so
            // each write replaces the content.
            using (Process writer = Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"printf {command} > '{file}'\"") { UseShellExecute = false }))
                writer.WaitForExit();
        }

        /// <summary>
        /// A missing log reads as empty, so a check made before the first log write doesn't throw.
        /// </summary>
        private static string Log() => File.Exists(Logger.LogFilePath) ? File.ReadAllText(Logger.LogFilePath) : "";

        /// <summary>
        /// Opens the main window as the program does and closes it after the check.
        /// </summary>
        private static void WithMainWindow(Action<MainForm> check)
        {
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    // Closing in finally shuts the window even when the check fails.
                    try { check(form); }
                    finally { form.Close(); }
                }
            });
        }

        /// <summary>
        /// The running version is "1.00". The second case checks that the number is found inside
        /// surrounding text.
        /// </summary>
        [Theory]
        [InlineData("1.00", false)]
        [InlineData("Version 1.00 (stable)", false)]
        [InlineData("2.00", true)]
        public async Task UpdateCheckComparesTheServedVersion(string served, bool hasUpdate)
        {
            Reset();
            using (StartStandIn(out string url, served))
            {
                SaveConfig(c => c.UpdateCheckUrl = url + "/version");
                var result = await UpdateChecker.CheckForUpdatesAsync();
                Assert.False(result.Error);
                Assert.Equal(hasUpdate, result.HasUpdate);
                Assert.Equal("1.00", result.CurrentVersion);
            }
        }

        [Fact]
        public async Task UpdateCheckWithTheServerStoppedIsAnError()
        {
            Reset();
            // Nothing listens on a FreePort port, so the connection is refused and must map to the
            // no-connection message.
            SaveConfig(c => c.UpdateCheckUrl = "http://127.0.0.1:" + FreePort() + "/version");
            var result = await UpdateChecker.CheckForUpdatesAsync();
            Assert.True(result.Error);
            Assert.Equal("Нет подключения к интернету", result.Message);
        }

        [Fact]
        public void StartChecksForUpdatesOnlyWhenAsked()
        {
            Reset();
            using (StartStandIn(out string url))
            {
                SaveConfig(c => c.UpdateCheckUrl = url + "/version");
                // Without AutoCheckUpdates, the update check must not log anything at start.
                WithMainWindow(form => Assert.DoesNotContain("Проверка обновлений", Log()));

                SaveConfig(c => c.AutoCheckUpdates = true);
                // The check runs in the background, so the test waits for its log line.
                WithMainWindow(form => WaitUntil(() => Log().Contains("Проверка обновлений при запуске: Актуальная версия")));
            }
        }

        [Fact]
        public void HiddenStartShowsTheWindowFromTheTrayIcon()
        {
            Reset();
            SaveConfig(c => c.HideToTray = true);
            WithMainWindow(form =>
            {
                // Hiding to the tray happens after Show, so the test waits instead of asserting at
                // once.
                WaitUntil(() => !form.Visible);
                Assert.True(Field<System.Windows.Forms.NotifyIcon>(form, "trayIcon").Visible);
                Call(form, "ShowFromTray");
                Assert.True(form.Visible);
            });
        }

        [Fact]
        public void SavedBotAnswersRightAfterStart()
        {
            Reset();
            WriteNotesCommand();
            using (StartStandIn(out string url))
            {
                SaveConfig(c =>
                {
                    c.TelegramApiUrl = url;
                    c.BotToken = "123456:ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                    c.ChatId = "555";
                });
                WithMainWindow(form =>
                {
                    WaitUntil(() => TelegramBotService.IsRunning);
                    using (var client = new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 })
                    {
                        // The message comes from chat 555, the saved ChatId.
                        client.UploadString(url + "/standin/message", "{\"chat_id\":555,\"text\":\"notes\"}");
                        WaitUntil(() => client.DownloadString(url + "/standin/sent").Contains("✅ Запущено: notes"));
                    }
                });
                // Closing the main window must stop the bot.
                Assert.False(TelegramBotService.IsRunning);
            }
        }

        [Fact]
        public void WidgetFileRunsOneVoiceCommandAndExitStopsTheListen()
        {
            Reset();
            string notes = WriteNotesCommand();
            // A 30-second voice timeout keeps the silent second listen open until /voice_exit
            // arrives.
            SaveConfig(c => { c.VoskModelPath = DebianModel; c.VoiceTimeoutSeconds = 30; });
            Environment.SetEnvironmentVariable("STANDIN_MIC_WAV", MakeSpeech("play music"));
            string widgetFile = Path.Combine(AppData, "TelegramBot", "voice_command.txt");
            WithMainWindow(form =>
            {
                WaitUntil(() => Field<FileSystemWatcher>(form, "widgetWatcher") != null);
                WidgetWrites(widgetFile, "/voice_start");
                WaitUntil(() => File.Exists(notes));
                WaitUntil(() => Field<VoiceRecognitionService>(form, "widgetListen") == null);
                // The file must be emptied after it is read, so the same command can be written
                // again.
                Assert.Equal("", File.ReadAllText(widgetFile));
                // One line means the command ran exactly once.
                Assert.Single(File.ReadAllLines(notes));

                // Silence yields no command, so the listen stays open until it is told to exit.
                Environment.SetEnvironmentVariable("STANDIN_MIC_WAV", MakeSilence());
                WidgetWrites(widgetFile, "/voice_start");
                WaitUntil(() => Field<VoiceRecognitionService>(form, "widgetListen")?.IsRecording == true);
                WidgetWrites(widgetFile, "/voice_exit");
                // 10 seconds is well inside the 30-second timeout, so only /voice_exit can end
                // this listen in time.
                WaitUntil(() => Field<VoiceRecognitionService>(form, "widgetListen") == null, 10000);
            });
        }
    }
}
