using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace TelegramPCController
{
    /// <summary>
    /// Appends timestamped lines to %AppData%\TelegramPCController\app_log.txt. Logging never
    /// throws.
    /// </summary>
    public static class Logger
    {
        private static readonly object sync = new object();

        public static string LogFilePath => Path.Combine(ConfigManager.AppDataFolder, "app_log.txt");

        public static void LogInfo(string message) => Write("INFO", message);
        public static void LogWarning(string message) => Write("WARN", message);
        public static void LogDebug(string message) => Write("DEBUG", message);

        public static void LogError(string message, Exception ex = null)
        {
            Write("ERROR", ex == null ? message : message + ": " + ex);
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (sync)
                {
                    Directory.CreateDirectory(ConfigManager.AppDataFolder);
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the log in the system's default viewer.
        /// </summary>
        public static void OpenLogsInViewer()
        {
            try
            {
                if (!File.Exists(LogFilePath))
                    LogInfo("Лог создан");
                Process.Start(new ProcessStartInfo { FileName = LogFilePath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть лог:\n" + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
