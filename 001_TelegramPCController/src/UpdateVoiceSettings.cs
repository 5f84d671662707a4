using System;
using System.IO;
using System.Windows.Forms;
using TelegramPCController.Models;

namespace TelegramPCController
{
    public static class UpdateVoiceSettings
    {
        // Эта функция добавляет необходимые настройки для голосового управления
        public static void UpdateConfigForVoiceControl()
        {
            try
            {
                var config = ConfigManager.GetConfig();

                // Добавляем путь к модели Vosk, если его нет
                string modelsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "VOSK");
                // The folder is created on every call, even when the settings already name another
                // model path.
                if (!Directory.Exists(modelsDir))
                {
                    Directory.CreateDirectory(modelsDir);
                }

                // Если путь к модели не указан, устанавливаем по умолчанию
                if (string.IsNullOrEmpty(config.VoskModelPath))
                {
                    // Only an empty path is replaced and saved, so a path the user chose survives
                    // and an unchanged config is not rewritten.
                    config.VoskModelPath = modelsDir;
                    ConfigManager.SaveConfig(config);
                }

                Console.WriteLine("Настройки голосового управления обновлены");
            }
            catch (Exception ex)
            {
                // Errors are only written to the console. The caller goes on without knowing
                // whether the config was saved.
                Console.WriteLine($"Ошибка обновления настроек голосового управления: {ex.Message}");
            }
        }

        // Функция сообщает, какие зависимости нужно установить
        public static void CheckAndInstallDependencies()
        {
            try
            {
                Console.WriteLine("Проверка зависимостей для голосового управления...");

                // Nothing is detected or installed here. The dialog always lists the same three
                // packages.
                MessageBox.Show(
                    "Для работы голосового управления необходимо установить NuGet пакеты:\n" +
                    "1. Vosk\n" +
                    "2. NAudio\n" +
                    "3. System.Speech\n\n" +
                    "Установите их через менеджер пакетов NuGet в Visual Studio.",
                    "Установка зависимостей",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка проверки зависимостей: {ex.Message}");
            }
        }
    }
}
