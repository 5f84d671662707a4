using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace TelegramPCController
{
    /// <summary>
    /// Sends hotkeys written as "Ctrl+Shift+Esc", "Alt+F4" or "Ctrl+C" through SendKeys.
    /// </summary>
    public static class HotkeyManager
    {
        private static readonly Dictionary<string, string> Modifiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Ctrl", "^" }, { "Control", "^" }, { "Shift", "+" }, { "Alt", "%" }
        };

        private static readonly Dictionary<string, string> NamedKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Esc", "{ESC}" }, { "Escape", "{ESC}" }, { "Enter", "{ENTER}" }, { "Tab", "{TAB}" },
            { "Space", " " }, { "Backspace", "{BS}" }, { "Delete", "{DEL}" }, { "Del", "{DEL}" },
            { "Insert", "{INS}" }, { "Home", "{HOME}" }, { "End", "{END}" }, { "PageUp", "{PGUP}" },
            { "PageDown", "{PGDN}" }, { "Up", "{UP}" }, { "Down", "{DOWN}" }, { "Left", "{LEFT}" },
            { "Right", "{RIGHT}" }, { "PrintScreen", "{PRTSC}" }
        };

        public static bool ExecuteHotkey(string hotkey)
        {
            string keys = ToSendKeys(hotkey);
            if (keys == null)
            {
                Logger.LogWarning($"Не удалось разобрать сочетание клавиш: '{hotkey}'");
                return false;
            }

            try
            {
                SendKeys.SendWait(keys);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка отправки сочетания '{hotkey}'", ex);
                return false;
            }
        }

        /// <summary>
        /// Comma-separated hotkeys, sent in turn; stops at the first one that fails.
        /// </summary>
        public static bool ExecuteKeySequence(string sequence)
        {
            if (string.IsNullOrWhiteSpace(sequence)) return false;
            foreach (string hotkey in sequence.Split(','))
            {
                if (!ExecuteHotkey(hotkey)) return false;
            }
            return true;
        }

        /// <summary>
        /// The SendKeys text for one hotkey, or null when it is not exactly one key with optional
        /// modifiers.
        /// </summary>
        private static string ToSendKeys(string hotkey)
        {
            if (string.IsNullOrWhiteSpace(hotkey)) return null;
            var result = new StringBuilder();
            string key = null;
            foreach (string raw in hotkey.Split('+'))
            {
                string part = raw.Trim();
                if (Modifiers.TryGetValue(part, out string modifier))
                {
                    if (key != null) return null;
                    result.Append(modifier);
                }
                else if (key != null || part.Length == 0)
                {
                    return null;
                }
                else if (NamedKeys.TryGetValue(part, out string named))
                {
                    key = named;
                }
                else if (part.Length == 1 && char.IsLetterOrDigit(part[0]))
                {
                    key = part.ToLowerInvariant();
                }
                else if ((part[0] == 'F' || part[0] == 'f') && int.TryParse(part.Substring(1), out int n) && n >= 1 && n <= 24)
                {
                    key = "{F" + n + "}";
                }
                else
                {
                    return null;
                }
            }
            return key == null ? null : result.Append(key).ToString();
        }
    }
}
