namespace TelegramPCController.Models
{
    public enum CommandType
    {
        Program,
        Hotkey,
        URL
    }

    /// <summary>
    /// One user command from commands.json.
    /// </summary>
    public class Command
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVoiceEnabled { get; set; }
        /// <summary>
        /// Phrases separated by ',' or ';'.
        /// </summary>
        public string VoiceTriggers { get; set; }
        public CommandType Type { get; set; }
        public string Hotkey { get; set; }
        /// <summary>
        /// Hotkeys separated by ',', sent in turn.
        /// </summary>
        public string KeySequence { get; set; }
        public string Url { get; set; }
        public string ProgramPath { get; set; }
        public string Arguments { get; set; }
    }
}
