using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramPCController.Models;

namespace TelegramPCController
{
    public class MainForm : Form
    {
        private NotifyIcon trayIcon;
        private FileSystemWatcher widgetWatcher;
        private VoiceRecognitionService widgetListen;
        private readonly object widgetLock = new object();

        /// <summary>
        /// The file 002_VoiceControlWidget writes its commands to.
        /// </summary>
        private static string WidgetCommandFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelegramBot", "voice_command.txt");

        public MainForm()
        {
            Text = "Telegram PC Controller";
            BackColor = ThemeManager.Background;
            ForeColor = ThemeManager.TextColor;
            Size = new Size(1100, 760);
            StartPosition = FormStartPosition.CenterScreen;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            AddTab(tabs, "Чат с ИИ", new ModernAIChatView());
            AddTab(tabs, "Настройка ИИ", new ModernAISettingsView());
            AddTab(tabs, "Telegram", new ModernTelegramSettingsView());
            Controls.Add(tabs);

            Config config = ConfigManager.GetConfig();
            if (config.HideToTray)
            {
                var menu = new ContextMenuStrip();
                menu.Items.Add("Показать", null, (s, e) => ShowFromTray());
                menu.Items.Add("Выход", null, (s, e) => Close());
                trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = Text, ContextMenuStrip = menu, Visible = true };
                trayIcon.DoubleClick += (s, e) => ShowFromTray();
            }
            Shown += async (s, e) => await RunStartupActionsAsync(config);
            FormClosed += (s, e) =>
            {
                TelegramBotService.Stop();
                widgetWatcher?.Dispose();
                widgetListen?.StopListening();
                if (trayIcon != null) trayIcon.Visible = false;
            };
        }

        private static void AddTab(TabControl tabs, string title, Control view)
        {
            var page = new TabPage(title) { BackColor = ThemeManager.Background };
            page.Controls.Add(view);
            tabs.TabPages.Add(page);
        }

        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private async Task RunStartupActionsAsync(Config config)
        {
            if (config.HideToTray) Hide();
            if (!string.IsNullOrWhiteSpace(config.BotToken) && !string.IsNullOrWhiteSpace(config.ChatId))
                TelegramBotService.Start();
            WatchWidgetFile();

            if (config.AutoCheckUpdates)
            {
                UpdateChecker.UpdateCheckResult result = await UpdateChecker.CheckForUpdatesAsync();
                Logger.LogInfo("Проверка обновлений при запуске: " + result.Message);
                if (!result.Error && result.HasUpdate)
                    UpdateChecker.ShowUpdateDialog(result.CurrentVersion);
            }
        }

        private void WatchWidgetFile()
        {
            string folder = Path.GetDirectoryName(WidgetCommandFile);
            Directory.CreateDirectory(folder);
            widgetWatcher = new FileSystemWatcher(folder, Path.GetFileName(WidgetCommandFile));
            widgetWatcher.Changed += (s, e) => ReadWidgetCommand();
            widgetWatcher.Created += (s, e) => ReadWidgetCommand();
            widgetWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Reads and empties the widget's file, so one click runs one command.
        /// </summary>
        private void ReadWidgetCommand()
        {
            // One write raises Created and Changed on two threads; one at a time reads the file.
            lock (widgetLock)
            {
                string command = null;
                for (int attempt = 0; command == null; attempt++)
                {
                    try
                    {
                        string text = File.ReadAllText(WidgetCommandFile).Trim();
                        if (text.Length == 0) return;
                        File.WriteAllText(WidgetCommandFile, string.Empty);
                        command = text;
                    }
                    catch (IOException)
                    {
                        // The widget may still hold the file open while it writes.
                        if (attempt == 10) return;
                        Thread.Sleep(50);
                    }
                }

                if (command == "/voice_exit")
                {
                    widgetListen?.StopListening();
                }
                else if (command == "/voice_start" && widgetListen == null)
                {
                    widgetListen = new VoiceRecognitionService();
                    VoiceRecognitionService service = widgetListen;
                    Task.Run(() => RunWidgetVoiceCommandAsync(service));
                }
            }
        }

        /// <summary>
        /// One voice command: listens, maps the words to a command and runs it.
        /// </summary>
        private async Task RunWidgetVoiceCommandAsync(VoiceRecognitionService service)
        {
            Config config = ConfigManager.GetConfig();
            using (service)
            {
                try
                {
                    if (!await service.InitializeAsync(config.VoskModelPath)) return;
                    string text = await service.StartListeningAsync(config.VoiceTimeoutSeconds > 0 ? config.VoiceTimeoutSeconds : 10);
                    string name = service.ParseCommand(text);
                    if (name == null)
                    {
                        Logger.LogInfo($"Голосовая команда виджета не распознана: '{text}'");
                        return;
                    }
                    TelegramBotService.LocalCommandResult result = await TelegramBotService.TryExecuteLocalCommandAsync(name);
                    Logger.LogInfo($"Голосовая команда виджета '{name}': {result.Message}");
                }
                finally
                {
                    widgetListen = null;
                }
            }
        }
    }
}
