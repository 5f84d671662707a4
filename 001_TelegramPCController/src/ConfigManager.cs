using System;
using System.IO;
using Newtonsoft.Json;
using TelegramPCController.Models;

namespace TelegramPCController
{
    public static class ConfigManager
    {
        /// <summary>
        /// %AppData%\TelegramPCController, which also holds the log and commands.json.
        /// </summary>
        public static string AppDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelegramPCController");

        private static string ConfigPath => Path.Combine(AppDataFolder, "config.json");

        /// <summary>
        /// A new Config on each call, read from the file; a default one when there is no file.
        /// </summary>
        public static Config GetConfig()
        {
            if (!File.Exists(ConfigPath))
                return new Config();
            return JsonConvert.DeserializeObject<Config>(File.ReadAllText(ConfigPath)) ?? new Config();
        }

        public static void SaveConfig(Config config)
        {
            Directory.CreateDirectory(AppDataFolder);
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }
}
