using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using TelegramPCController.Models;

namespace TelegramPCController
{
    public static class CommandManager
    {
        /// <summary>
        /// The user's commands from %AppData%\TelegramPCController\commands.json, a JSON array of
        /// Command; an empty list when there is no file.
        /// </summary>
        public static List<Command> GetCommands()
        {
            string path = Path.Combine(ConfigManager.AppDataFolder, "commands.json");
            if (!File.Exists(path))
                return new List<Command>();
            return JsonConvert.DeserializeObject<List<Command>>(File.ReadAllText(path)) ?? new List<Command>();
        }
    }
}
