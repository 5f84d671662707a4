using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using TelegramPCController.Models;

namespace TelegramPCController
{
    /// <summary>
    /// The Telegram bot, the AI replies and the user's local commands.
    /// </summary>
    public static class TelegramBotService
    {
        public sealed class LocalCommandResult
        {
            public bool Matched { get; set; }
            public bool Success { get; set; }
            public string Message { get; set; }
        }

        private static readonly object sync = new object();
        private static Config aiConfig;
        private static CancellationTokenSource receiving;
        private static long chatId;

        public static bool IsRunning
        {
            get { lock (sync) return receiving != null; }
        }

        #region Bot

        /// <summary>
        /// Connects with the saved token and answers the saved chat until Stop. Without a token or
        /// chat id it logs why and stays stopped.
        /// </summary>
        public static void Start()
        {
            lock (sync)
            {
                if (receiving != null) return;
                Config config = ConfigManager.GetConfig();
                if (string.IsNullOrWhiteSpace(config.BotToken) || !long.TryParse(config.ChatId, out chatId) || chatId == 0)
                {
                    Logger.LogWarning("Бот не запущен: не заданы токен или Chat ID");
                    return;
                }

                TelegramBotClient bot;
                try
                {
                    bot = CreateClient(config.BotToken.Trim());
                }
                catch (Exception ex)
                {
                    Logger.LogError("Бот не запущен", ex);
                    return;
                }
                receiving = new CancellationTokenSource();
                bot.StartReceiving(HandleUpdateAsync, HandleErrorAsync, new ReceiverOptions(), receiving.Token);
                Logger.LogInfo("Бот запущен");
            }
        }

        public static void Stop()
        {
            lock (sync)
            {
                if (receiving == null) return;
                receiving.Cancel();
                receiving = null;
                Logger.LogInfo("Бот остановлен");
            }
        }

        /// <summary>
        /// A client for the token, on the saved TelegramApiUrl (empty means Telegram's servers)
        /// and through the saved proxy when UseProxy is on.
        /// </summary>
        public static TelegramBotClient CreateClient(string token)
        {
            Config config = ConfigManager.GetConfig();
            string baseUrl = string.IsNullOrWhiteSpace(config.TelegramApiUrl) ? null : config.TelegramApiUrl.Trim().TrimEnd('/');
            return new TelegramBotClient(new TelegramBotClientOptions(token, baseUrl), CreateHttpClient(config));
        }

        private static HttpClient CreateHttpClient(Config config)
        {
            var handler = new HttpClientHandler();
            if (config.UseProxy && !string.IsNullOrWhiteSpace(config.ProxyHost))
            {
                handler.Proxy = new WebProxy(config.ProxyHost.Trim(), config.ProxyPort);
                if (!string.IsNullOrEmpty(config.ProxyUsername))
                    handler.Proxy.Credentials = new NetworkCredential(config.ProxyUsername, config.ProxyPassword);
                handler.UseProxy = true;
            }
            return new HttpClient(handler);
        }

        private static async Task HandleUpdateAsync(ITelegramBotClient bot, Update update, CancellationToken token)
        {
            Message message = update.Message;
            if (message?.Text == null) return;
            if (message.Chat.Id != chatId)
            {
                Logger.LogWarning($"Сообщение из чужого чата {message.Chat.Id} пропущено");
                return;
            }

            string reply;
            LocalCommandResult local = await TryExecuteLocalCommandAsync(message.Text);
            if (local.Matched)
            {
                reply = local.Message;
            }
            else if (GetAIConfig().EnableAI)
            {
                try
                {
                    reply = GetActiveBotName() + ": " + await AskAIAsync(message.Text);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Ошибка ответа ИИ", ex);
                    reply = "Ошибка ИИ: " + ex.Message;
                }
            }
            else
            {
                reply = "Команда не найдена: " + message.Text.Trim();
            }
            await bot.SendMessage(message.Chat.Id, reply, cancellationToken: token);
        }

        private static Task HandleErrorAsync(ITelegramBotClient bot, Exception ex, HandleErrorSource source, CancellationToken token)
        {
            Logger.LogError("Ошибка бота (" + source + ")", ex);
            return Task.CompletedTask;
        }

        #endregion

        #region AI

        private static Config GetAIConfig()
        {
            lock (sync) return aiConfig ?? (aiConfig = ConfigManager.GetConfig());
        }

        /// <summary>
        /// Reloads the AI settings, so what was saved applies to the next request.
        /// </summary>
        public static void RefreshAIConfiguration()
        {
            lock (sync) aiConfig = ConfigManager.GetConfig();
        }

        private static bool IsPaid(Config config) => string.Equals(config.AIProvider, "Paid", StringComparison.OrdinalIgnoreCase);

        private static string GetActiveBotName()
        {
            Config config = GetAIConfig();
            return IsPaid(config) ? config.PaidAIBotName : config.AIBotName;
        }

        public static string GetActiveAIProviderDisplayName()
        {
            Config config = GetAIConfig();
            return IsPaid(config) ? $"{config.PaidAIProviderName} · {config.PaidAIModel}" : $"OpenRouter · {config.AIModel}";
        }

        /// <summary>
        /// Sends the prompt as one user message to the active provider and returns the reply's
        /// text. Throws with a readable message when AI is off, the provider answers an error, or
        /// the reply holds no text.
        /// </summary>
        public static async Task<string> AskAIAsync(string prompt)
        {
            Config config = GetAIConfig();
            if (!config.EnableAI)
                throw new InvalidOperationException("Ответы ИИ выключены в настройках.");

            bool paid = IsPaid(config);
            bool anthropic = paid && string.Equals(config.PaidAIProtocol, "Anthropic", StringComparison.OrdinalIgnoreCase);
            string key = paid ? config.PaidAIApiKey : config.AIApiKey;
            string header = paid ? config.PaidAIAuthHeader : "Authorization";
            string scheme = paid ? config.PaidAIAuthScheme : "Bearer";

            var body = new JObject
            {
                ["model"] = paid ? config.PaidAIModel : config.AIModel,
                ["messages"] = new JArray(new JObject { ["role"] = "user", ["content"] = prompt }),
                ["temperature"] = config.AITemperature,
                ["top_p"] = config.AITopP,
                ["max_tokens"] = config.AITokenLimit
            };
            var request = new HttpRequestMessage(HttpMethod.Post, paid ? config.PaidAIApiEndpoint : config.AIApiEndpoint)
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(key))
                request.Headers.TryAddWithoutValidation(string.IsNullOrWhiteSpace(header) ? "Authorization" : header, string.IsNullOrEmpty(scheme) ? key : scheme + " " + key);
            if (anthropic)
                request.Headers.TryAddWithoutValidation("anthropic-version", string.IsNullOrWhiteSpace(config.PaidAIAnthropicVersion) ? "2023-06-01" : config.PaidAIAnthropicVersion);

            using (HttpClient client = CreateHttpClient(ConfigManager.GetConfig()))
            using (HttpResponseMessage response = await client.SendAsync(request))
            {
                string text = await response.Content.ReadAsStringAsync();
                JObject json = null;
                try { json = JObject.Parse(text); } catch { }
                if (!response.IsSuccessStatusCode)
                {
                    string error = json?["error"]?["message"]?.ToString() ?? json?["error"]?.ToString() ?? text;
                    throw new HttpRequestException($"ИИ ответил ошибкой {(int)response.StatusCode} ({response.StatusCode}): {error}");
                }

                string answer = anthropic
                    ? json?["content"]?.FirstOrDefault(block => (string)block["type"] == "text")?["text"]?.ToString()
                    : json?["choices"]?[0]?["message"]?["content"]?.ToString();
                if (string.IsNullOrWhiteSpace(answer))
                    throw new InvalidOperationException("ИИ прислал ответ без текста.");
                return answer.Trim();
            }
        }

        #endregion

        #region Local commands

        /// <summary>
        /// Runs the enabled command whose name is the text (ignoring case, blanks and a leading
        /// "/"). Not matched: nothing runs.
        /// </summary>
        public static Task<LocalCommandResult> TryExecuteLocalCommandAsync(string text)
        {
            string name = (text ?? string.Empty).Trim().TrimStart('/').Trim();
            Command command = CommandManager.GetCommands().FirstOrDefault(c =>
                c != null && c.IsEnabled && c.Name != null && string.Equals(c.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (command == null)
                return Task.FromResult(new LocalCommandResult { Matched = false });

            return Task.Run(() =>
            {
                string outcome = null;
                var runner = new VoiceRecognitionService();
                runner.OnAlwaysListeningLog += line => outcome = line;
                runner.ExecuteCommandDirectly(command);
                Logger.LogInfo($"Команда '{command.Name}': {outcome}");
                return new LocalCommandResult
                {
                    Matched = true,
                    Success = outcome != null && outcome.StartsWith("✅"),
                    Message = outcome ?? $"Команда '{command.Name}' не настроена"
                };
            });
        }

        #endregion
    }
}
