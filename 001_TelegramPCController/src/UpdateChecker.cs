using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelegramPCController
{
    public static class UpdateChecker
    {
        private const string VersionCheckUrl = "https://updates.example/api/version.php";
        private const string DownloadUrl = "https://downloads.example/d/app";

        public class UpdateCheckResult
        {
            public bool HasUpdate { get; set; }
            public bool Error { get; set; }
            public string Message { get; set; }
            public string CurrentVersion { get; set; }
        }

        /// <summary>
        /// No exception leaves this method. Every failure becomes Error = true with a message, so
        /// callers check the result instead of catching.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            var result = new UpdateCheckResult();

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "TelegramPCController");
                    string checkUrl = ConfigManager.GetConfig().UpdateCheckUrl;
                    string serverVersion = await client.DownloadStringTaskAsync(string.IsNullOrWhiteSpace(checkUrl) ? VersionCheckUrl : checkUrl);

                    var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    // Minor is padded to two digits, so version 1.5 becomes "1.05" and 2.12 stays
                    // "2.12"; build and revision are ignored.
                    string currentVersionString = $"{currentVersion.Major}.{currentVersion.Minor:00}";

                    // This is set only after the download succeeds, so it stays null in every
                    // error result.
                    result.CurrentVersion = currentVersionString;

                    // The reply is searched for this string rather than compared whole, so other
                    // text around it is allowed, but not digits or a dot before it or digits
                    // after it ("11.00" is not "1.00"); any reply without it, even an empty one,
                    // reports an update.
                    if (Regex.IsMatch(serverVersion, $@"(?<![\d.]){Regex.Escape(currentVersionString)}(?!\d)"))
                    {
                        result.HasUpdate = false;
                        result.Error = false;
                        result.Message = "Актуальная версия";
                    }
                    else
                    {
                        result.HasUpdate = true;
                        result.Error = false;
                        result.Message = "Доступно обновление";
                    }
                }
            }
            catch (WebException webEx)
            {
                // This handler has to stay before the general one, or connection, DNS and timeout
                // failures would lose their specific messages.
                result.HasUpdate = false;
                result.Error = true;

                if (webEx.Status == WebExceptionStatus.ConnectFailure ||
                    webEx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    result.Message = "Нет подключения к интернету";
                }
                else if (webEx.Status == WebExceptionStatus.Timeout)
                {
                    result.Message = "Превышено время ожидания";
                }
                else
                {
                    result.Message = $"Ошибка сети: {webEx.Message}";
                }
            }
            catch (Exception ex)
            {
                result.HasUpdate = false;
                result.Error = true;
                result.Message = $"Ошибка: {ex.Message}";
            }

            return result;
        }

        public static void ShowUpdateDialog(string currentVersion)
        {
            var updateResult = MessageBox.Show(
                $"Доступна новая версия программы!\n\nТекущая версия: {currentVersion}\nХотите открыть страницу загрузки?",
                "🎉 Доступно обновление",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (updateResult == DialogResult.Yes)
            {
                try
                {
                    // On .NET Framework, a URL passed here opens in the default browser. A failure
                    // is shown in a dialog and not rethrown.
                    Process.Start(DownloadUrl);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Не удалось открыть ссылку:\n{ex.Message}", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        public static void ShowSuccessMessage(string currentVersion)
        {
            MessageBox.Show(
                $"У вас самая свежая версия: {currentVersion}",
                "✅ Обновления не требуются",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        public static void ShowErrorMessage(string message)
        {
            MessageBox.Show(
                message,
                "❌ Ошибка",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
