using System.IO;
using System.Windows.Forms;
using TelegramPCController.Models;
using Xunit;
using static TelegramPCController.Tests.TestEnvironment;

namespace TelegramPCController.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SavedSettingsLoadBackIntoTheViewsAtTheNextStart()
        {
            Reset();
            SaveConfig(c =>
            {
                c.EnableAI = true;
                c.AIProvider = "Paid";
                c.PaidAIProtocol = "Anthropic";
                c.PaidAIAuthScheme = "";
                c.AITokenLimit = 4096;
                c.BotToken = "123:token";
                c.ChatId = "-100123";
                c.HideToTray = true;
            });

            var ai = new ModernAISettingsView();
            // Index 1 is the second provider entry, which the view must pick for "Paid".
            Assert.Equal(1, Field<ComboBox>(ai, "providerComboBox").SelectedIndex);
            Assert.Equal("Anthropic", Field<ComboBox>(ai, "paidProtocolComboBox").SelectedItem);
            // The empty scheme must load back as empty, not as a default.
            Assert.Equal("", Field<TextBox>(ai, "paidAuthSchemeTextBox").Text);
            Assert.Equal(4096m, Field<NumericUpDown>(ai, "tokenLimitNumericUpDown").Value);

            var telegram = new ModernTelegramSettingsView();
            Assert.Equal("123:token", Field<TextBox>(telegram, "tokenTextBox").Text);
            Assert.Equal("-100123", Field<TextBox>(telegram, "chatIdTextBox").Text);
            Assert.True(Field<CheckBox>(telegram, "hideToTrayCheckBox").Checked);
        }

        [Fact]
        public void CommandsFileIsReadWithTypeNames()
        {
            Reset();
            // After Reset there is no commands file, and that reads as an empty list.
            Assert.Empty(CommandManager.GetCommands());
            Directory.CreateDirectory(ConfigManager.AppDataFolder);
            // Types are written as enum names. The JSON has no enabled flag, so the last assertion
            // checks that a missing flag reads as enabled.
            File.WriteAllText(Path.Combine(ConfigManager.AppDataFolder, "commands.json"),
                "[{\"Name\":\"taskmgr\",\"Type\":\"Hotkey\",\"Hotkey\":\"Ctrl+Shift+Esc\"},{\"Name\":\"news\",\"Type\":\"URL\",\"Url\":\"https://example.com\"}]");

            var commands = CommandManager.GetCommands();
            Assert.Equal(CommandType.Hotkey, commands[0].Type);
            Assert.Equal("Ctrl+Shift+Esc", commands[0].Hotkey);
            Assert.Equal(CommandType.URL, commands[1].Type);
            Assert.True(commands[1].IsEnabled);
        }

        [Fact]
        public void UnparsableHotkeysAreRefused()
        {
            Assert.False(HotkeyManager.ExecuteHotkey("Ctrl+Nope"));
            // Two non-modifier keys in one chord are refused.
            Assert.False(HotkeyManager.ExecuteHotkey("Ctrl+C+V"));
            // One bad step, here a modifier with no key, fails the whole sequence.
            Assert.False(HotkeyManager.ExecuteKeySequence("Alt+F4, Shift+"));
        }

        [Fact]
        public void StartFillsOnlyAnEmptyVoskModelPath()
        {
            Reset();
            // An empty path is filled with Models/VOSK beside the program.
            UpdateVoiceSettings.UpdateConfigForVoiceControl();
            Assert.Equal(Path.Combine(BaseDir, "Models", "VOSK"), ConfigManager.GetConfig().VoskModelPath);

            // A path that is already set must be kept as it is.
            SaveConfig(c => c.VoskModelPath = DebianModel);
            UpdateVoiceSettings.UpdateConfigForVoiceControl();
            Assert.Equal(DebianModel, ConfigManager.GetConfig().VoskModelPath);
        }
    }
}
