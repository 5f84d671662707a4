// Stand-in server, not a real service: it plays the AI providers (OpenAI-style and
// Anthropic-style chat APIs), Telegram's Bot API and the update server, on 127.0.0.1 only, so the
// program can be run and tested on a machine that reaches none of them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public sealed class StandInServer : IDisposable
    {
        private static readonly Regex TokenFormat = new Regex(@"^(\d+):[A-Za-z0-9_-]{20,}$");
        private readonly HttpListener listener = new HttpListener();
        private readonly string version;
        private readonly string apiKey;
        private readonly List<JObject> updates = new List<JObject>();
        private readonly List<JObject> sent = new List<JObject>();
        private int nextUpdateId = 1;
        private int nextMessageId = 1;

        /// <param name="version">What GET /version answers.</param>
        /// <param name="apiKey">When set, the only AI key accepted; any key otherwise.</param>
        public StandInServer(int port, string version = "1.00", string apiKey = null)
        {
            this.version = version;
            this.apiKey = apiKey;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            try { listener.Close(); } catch { }
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();

                if (path == "/version")
                    Reply(context, 200, version, "text/plain");
                else if (path == "/v1/chat/completions" && context.Request.HttpMethod == "POST")
                    OpenAiChat(context, body);
                else if (path == "/v1/messages" && context.Request.HttpMethod == "POST")
                    AnthropicMessages(context, body);
                else if (path == "/standin/message" && context.Request.HttpMethod == "POST")
                    PostUserMessage(context, body);
                else if (path == "/standin/sent")
                    lock (updates) Reply(context, 200, new JArray(sent).ToString());
                else if (path.StartsWith("/bot"))
                    BotApi(context, path, body);
                else
                    Reply(context, 404, new JObject { ["error"] = "not found" }.ToString());
            }
            catch (Exception ex)
            {
                try { Reply(context, 500, new JObject { ["error"] = ex.Message }.ToString()); } catch { }
            }
        }

        private static void Reply(HttpListenerContext context, int status, string text, string type = "application/json")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        #region AI providers

        private bool KeyRefused(string key) => string.IsNullOrWhiteSpace(key) || (apiKey != null && key != apiKey);

        private void OpenAiChat(HttpListenerContext context, string body)
        {
            string auth = context.Request.Headers["Authorization"];
            string key = auth == null ? null : Regex.Replace(auth, @"^Bearer\s+", "");
            if (KeyRefused(key))
            {
                Reply(context, 401, new JObject
                {
                    ["error"] = new JObject { ["message"] = auth == null ? "No auth credentials found" : "Incorrect API key provided", ["type"] = "invalid_request_error", ["code"] = 401 }
                }.ToString());
                return;
            }
            JObject request = JObject.Parse(body);
            Reply(context, 200, new JObject
            {
                ["id"] = "chatcmpl-standin",
                ["object"] = "chat.completion",
                ["model"] = request["model"],
                ["choices"] = new JArray(new JObject
                {
                    ["index"] = 0,
                    ["message"] = new JObject { ["role"] = "assistant", ["content"] = Answer(request) },
                    ["finish_reason"] = "stop"
                })
            }.ToString());
        }

        private void AnthropicMessages(HttpListenerContext context, string body)
        {
            string key = context.Request.Headers["x-api-key"];
            string error = null;
            int status = 200;
            if (KeyRefused(key))
            {
                status = 401;
                error = key == null ? "x-api-key header is required" : "invalid x-api-key";
            }
            else if (string.IsNullOrEmpty(context.Request.Headers["anthropic-version"]))
            {
                status = 400;
                error = "anthropic-version: header is required";
            }
            if (error != null)
            {
                Reply(context, status, new JObject
                {
                    ["type"] = "error",
                    ["error"] = new JObject { ["type"] = status == 401 ? "authentication_error" : "invalid_request_error", ["message"] = error }
                }.ToString());
                return;
            }
            // max_tokens is not required here, unlike Anthropic's API, which answers 400 without
            // it.
            JObject request = JObject.Parse(body);
            Reply(context, 200, new JObject
            {
                ["id"] = "msg_standin",
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = request["model"],
                ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = Answer(request) }),
                ["stop_reason"] = "end_turn"
            }.ToString());
        }

        /// <summary>
        /// Reads the latest user words of the last user message (its last "Пользователь: " line,
        /// else all of it). When they hold a command that the prompt lists as "- name", answers
        /// [[COMMAND:name]]; otherwise echoes them in one sentence.
        /// </summary>
        public static string Answer(JObject request)
        {
            string prompt = request["messages"]?.LastOrDefault(m => (string)m["role"] == "user")?["content"]?.ToString() ?? "";
            string[] lines = prompt.Replace("\r", "").Split('\n');
            const string userLabel = "Пользователь: ";
            string words = lines.LastOrDefault(l => l.StartsWith(userLabel))?.Substring(userLabel.Length) ?? prompt;
            words = words.Trim();

            var commands = lines.Where(l => l.StartsWith("- "))
                .Select(l => l.Substring(2).Split(':')[0].Trim())
                .Where(n => n.Length > 0);
            string command = commands.FirstOrDefault(n => words.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
            return command != null ? $"[[COMMAND:{command}]]" : $"Вы написали: «{words}».";
        }

        #endregion

        #region Telegram Bot API

        private void BotApi(HttpListenerContext context, string path, string body)
        {
            // /bot<token>/<method>
            string[] parts = path.Substring(4).Split('/');
            // Any token of this form is accepted and its number becomes the bot id, unlike
            // Telegram, which answers 401 to a token it did not issue.
            Match token = TokenFormat.Match(parts[0]);
            if (!token.Success || parts.Length < 2)
            {
                Reply(context, 401, new JObject { ["ok"] = false, ["error_code"] = 401, ["description"] = "Unauthorized" }.ToString());
                return;
            }
            long botId = long.Parse(token.Groups[1].Value);
            JObject args = ReadArguments(context, body);
            JToken result;
            switch (parts[1].ToLowerInvariant())
            {
                case "getme":
                    result = BotUser(botId);
                    break;
                case "getupdates":
                    result = GetUpdates(args);
                    break;
                // These always answer true and change nothing here, while Telegram's act on the
                // bot's webhook and session.
                case "deletewebhook":
                case "close":
                case "logout":
                    result = true;
                    break;
                case "sendmessage":
                    result = SendMessage(botId, args);
                    break;
                default:
                    Reply(context, 404, new JObject { ["ok"] = false, ["error_code"] = 404, ["description"] = "Not Found: method not found" }.ToString());
                    return;
            }
            Reply(context, 200, new JObject { ["ok"] = true, ["result"] = result }.ToString());
        }

        private static JObject ReadArguments(HttpListenerContext context, string body)
        {
            var args = new JObject();
            foreach (string key in context.Request.QueryString.AllKeys.Where(k => k != null))
                args[key] = context.Request.QueryString[key];
            if (body.TrimStart().StartsWith("{"))
                args.Merge(JObject.Parse(body));
            return args;
        }

        private static JObject BotUser(long botId) => new JObject
        {
            ["id"] = botId,
            ["is_bot"] = true,
            ["first_name"] = "Stand-in bot " + botId,
            ["username"] = "standin_" + botId + "_bot"
        };

        /// <summary>
        /// Drops the updates below offset, then waits up to timeout seconds (at most 10) for new
        /// ones.
        /// </summary>
        private JArray GetUpdates(JObject args)
        {
            long offset = (long?)args["offset"] ?? 0;
            int timeout = Math.Min((int?)args["timeout"] ?? 0, 10);
            int limit = (int?)args["limit"] ?? 100;
            DateTime until = DateTime.UtcNow.AddSeconds(timeout);
            lock (updates)
            {
                updates.RemoveAll(u => (long)u["update_id"] < offset);
                while (updates.Count == 0 && DateTime.UtcNow < until)
                    Monitor.Wait(updates, until - DateTime.UtcNow);
                // limit has no upper bound here, while Telegram accepts at most 100.
                return new JArray(updates.Take(Math.Max(1, limit)));
            }
        }

        private JObject SendMessage(long botId, JObject args)
        {
            lock (updates)
            {
                // chat_id must be a number here, or the cast fails and the reply is 500. Telegram
                // also takes an @username and answers a missing chat_id with 400.
                var message = new JObject
                {
                    ["message_id"] = nextMessageId++,
                    ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["chat"] = new JObject { ["id"] = (long)args["chat_id"], ["type"] = "private" },
                    ["from"] = BotUser(botId),
                    ["text"] = (string)args["text"]
                };
                sent.Add(new JObject { ["bot_id"] = botId, ["chat_id"] = message["chat"]["id"], ["text"] = message["text"] });
                return message;
            }
        }

        /// <summary>
        /// A user's message into a chat: {"chat_id": 123, "text": "..."}; every bot polling this
        /// server receives it.
        /// </summary>
        private void PostUserMessage(HttpListenerContext context, string body)
        {
            JObject args = JObject.Parse(body);
            long chatId = (long)args["chat_id"];
            lock (updates)
            {
                var update = new JObject
                {
                    ["update_id"] = nextUpdateId++,
                    ["message"] = new JObject
                    {
                        ["message_id"] = nextMessageId++,
                        ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        ["chat"] = new JObject { ["id"] = chatId, ["type"] = "private" },
                        ["from"] = new JObject { ["id"] = chatId, ["is_bot"] = false, ["first_name"] = "User" },
                        ["text"] = (string)args["text"]
                    }
                };
                updates.Add(update);
                Monitor.PulseAll(updates);
                Reply(context, 200, new JObject { ["ok"] = true, ["result"] = update }.ToString());
            }
        }

        #endregion
    }
}
