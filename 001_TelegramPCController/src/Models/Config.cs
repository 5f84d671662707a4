namespace TelegramPCController.Models
{
    /// <summary>
    /// The user's settings, stored as config.json by ConfigManager.
    /// </summary>
    public class Config
    {
        // Telegram
        public string BotToken { get; set; }
        public string ChatId { get; set; }
        /// <summary>
        /// Bot API server address; empty means Telegram's own servers.
        /// </summary>
        public string TelegramApiUrl { get; set; }
        public string WeatherCity { get; set; }
        public bool HideToTray { get; set; }
        public bool AutoCheckUpdates { get; set; }
        public bool NotifyCriticalUpdates { get; set; }
        /// <summary>
        /// Version check address; empty keeps the one in UpdateChecker.
        /// </summary>
        public string UpdateCheckUrl { get; set; }

        // Proxy
        public bool UseProxy { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }

        // AI: OpenRouter
        public bool EnableAI { get; set; }
        public string AIProvider { get; set; }
        public string AIApiKey { get; set; }
        public string AIApiEndpoint { get; set; }
        public string AIModel { get; set; }
        public string AIBotName { get; set; }

        // AI: direct / paid API
        public string PaidAIProviderName { get; set; }
        public string PaidAIApiKey { get; set; }
        public string PaidAIApiEndpoint { get; set; }
        public string PaidAIModel { get; set; }
        public string PaidAIBotName { get; set; }
        public string PaidAIProtocol { get; set; }
        public string PaidAIAuthHeader { get; set; }
        public string PaidAIAuthScheme { get; set; }
        public string PaidAIAnthropicVersion { get; set; }

        // Generation
        public float AITemperature { get; set; } = 0.7f;
        public float AITopP { get; set; } = 0.8f;
        public int AITokenLimit { get; set; } = 2048;

        // Voice
        public string VoskModelPath { get; set; }
        public int VoiceTimeoutSeconds { get; set; }
    }
}
