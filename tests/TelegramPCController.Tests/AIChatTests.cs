using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static TelegramPCController.Tests.TestEnvironment;

namespace TelegramPCController.Tests
{
    /// <summary>
    /// Every test starts with Reset because they all share one AppData folder and static services;
    /// assembly-wide parallelization is off for the same reason.
    /// </summary>
    public class AIChatTests
    {
        /// <summary>
        /// Only the free provider's fields are set; anything else keeps the value Reset or an
        /// earlier SaveConfig left.
        /// </summary>
        private static void UseOpenRouter(string url, string key = "key")
        {
            SaveConfig(c =>
            {
                c.EnableAI = true;
                c.AIProvider = "OpenRouter";
                c.AIApiEndpoint = url + "/v1/chat/completions";
                c.AIApiKey = key;
                c.AIModel = "openrouter/free";
            });
        }

        /// <summary>
        /// Auto-speak is cleared before any message is sent, so the chat only produces text.
        /// </summary>
        private static ModernAIChatView NewChat()
        {
            var chat = new ModernAIChatView();
            Field<CheckBox>(chat, "autoSpeakCheckBox").Checked = false;
            return chat;
        }

        /// <summary>
        /// Call this on the UI thread. WaitUntil pumps its messages there, which lets
        /// SendMessageAsync's continuations finish. It returns the whole history, not just the new
        /// reply, so callers check it with Contains.
        /// </summary>
        private static string Send(ModernAIChatView chat, string text)
        {
            Field<TextBox>(chat, "messageTextBox").Text = text;
            var sending = (Task)Call(chat, "SendMessageAsync");
            WaitUntil(() => sending.IsCompleted);
            return Field<RichTextBox>(chat, "chatHistory").Text;
        }

        /// <summary>
        /// The header shows "OpenRouter" for the free provider and PaidAIProviderName ("Local")
        /// otherwise. Both paid protocols must produce the same echoed reply.
        /// </summary>
        [Theory]
        [InlineData("OpenRouter", "OpenAI", "OpenRouter · model-x")]
        [InlineData("Paid", "OpenAI", "Local · model-x")]
        [InlineData("Paid", "Anthropic", "Local · model-x")]
        public void ChatShowsTheAnswerOfTheActiveProvider(string provider, string protocol, string header)
        {
            Reset();
            using (StartStandIn(out string url))
            {
                bool anthropic = protocol == "Anthropic";
                SaveConfig(c =>
                {
                    c.EnableAI = true;
                    c.AIProvider = provider;
                    // The free and paid fields point at the same server, so the reply is the same
                    // either way and only the header shows which provider was used.
                    c.AIApiEndpoint = c.PaidAIApiEndpoint = url + (anthropic ? "/v1/messages" : "/v1/chat/completions");
                    c.AIApiKey = c.PaidAIApiKey = "key";
                    c.AIModel = c.PaidAIModel = "model-x";
                    c.PaidAIProviderName = "Local";
                    c.PaidAIProtocol = protocol;
                    c.PaidAIAuthHeader = anthropic ? "x-api-key" : "Authorization";
                    // The Anthropic style sends the bare key in x-api-key (empty scheme). The
                    // OpenAI style sends "Bearer key" in Authorization.
                    c.PaidAIAuthScheme = anthropic ? "" : "Bearer";
                });

                OnUiThread(() =>
                {
                    var chat = NewChat();
                    Assert.StartsWith(header, Field<Label>(chat, "statusLabel").Text);
                    string history = Send(chat, "hello there");
                    // Dropping '\r' lets the check pass whichever line ending the RichTextBox
                    // returns.
                    Assert.Contains("ИИ\nВы написали: «hello there».", history.Replace("\r", ""));
                });
            }
        }

        [Fact]
        public void CommandNameOrAnAIDirectiveRunsTheCommand()
        {
            Reset();
            string notes = WriteNotesCommand();
            using (StartStandIn(out string url))
            {
                UseOpenRouter(url);
                OnUiThread(() =>
                {
                    var chat = NewChat();
                    // Surrounding spaces, a leading slash and different case must still match the
                    // command "notes".
                    string history = Send(chat, " /Notes ");
                    Assert.Contains("Команда\n✅ Запущено: notes", history.Replace("\r", ""));
                    WaitUntil(() => File.Exists(notes));

                    // The file is deleted so the next wait proves that the AI-directive path ran
                    // the command again.
                    File.Delete(notes);
                    history = Send(chat, "please write my notes");
                    WaitUntil(() => File.Exists(notes));
                    // The directive markup must not appear in the visible history.
                    Assert.DoesNotContain("[[COMMAND", history);
                });
            }
        }

        [Fact]
        public void AIOffOrAWrongKeyShowsTheErrorAndAnEmptyMessageSendsNothing()
        {
            Reset();
            using (StartStandIn(out string url, apiKey: "right"))
            {
                OnUiThread(() =>
                {
                    var chat = NewChat();
                    // No AI settings are saved yet after Reset, so this send must show the
                    // disabled-AI error.
                    string history = Send(chat, "hello");
                    Assert.Contains("Ошибка\nОтветы ИИ выключены", history.Replace("\r", ""));

                    UseOpenRouter(url, "wrong");
                    history = Send(chat, "hello");
                    // The server's status code and error text must reach the history.
                    Assert.Contains("401", history);
                    Assert.Contains("Incorrect API key provided", history);

                    // A whitespace-only message must leave the history exactly as it was.
                    Assert.Equal(history, Send(chat, "   "));
                });
            }
        }

        [Fact]
        public async Task SavedAISettingsApplyToTheNextRequest()
        {
            Reset();
            using (StartStandIn(out string url))
            {
                UseOpenRouter(url);
                Assert.Equal("Вы написали: «hi».", await TelegramBotService.AskAIAsync("hi"));

                // What the AI settings view's Save does: write the config, then refresh the service.
                Models.Config config = ConfigManager.GetConfig();
                config.AIProvider = "Paid";
                // The free endpoint now points at a port with no listener, so the second answer
                // can only come from the paid settings.
                config.AIApiEndpoint = "http://127.0.0.1:" + FreePort() + "/closed";
                config.PaidAIApiEndpoint = url + "/v1/messages";
                config.PaidAIApiKey = "key";
                config.PaidAIProtocol = "Anthropic";
                config.PaidAIAuthHeader = "x-api-key";
                config.PaidAIAuthScheme = "";
                ConfigManager.SaveConfig(config);
                TelegramBotService.RefreshAIConfiguration();

                Assert.Equal("Вы написали: «hi».", await TelegramBotService.AskAIAsync("hi"));
            }
        }

        [Fact]
        public async Task AuthHeaderFollowsHeaderSchemeAndKey()
        {
            Reset();
            using (StartStandIn(out string url, apiKey: "secret"))
            {
                // The bare key when the scheme is empty.
                SaveConfig(c =>
                {
                    c.EnableAI = true;
                    c.AIProvider = "Paid";
                    c.PaidAIApiEndpoint = url + "/v1/messages";
                    c.PaidAIApiKey = "secret";
                    c.PaidAIProtocol = "Anthropic";
                    c.PaidAIAuthHeader = "x-api-key";
                    c.PaidAIAuthScheme = "";
                });
                Assert.NotEmpty(await TelegramBotService.AskAIAsync("hi"));

                // No header at all when the key is empty: the provider's own error comes back.
                SaveConfig(c => c.PaidAIApiKey = "");
                // The failure surfaces as HttpRequestException, and its message carries the status
                // and the server's body.
                var ex = await Assert.ThrowsAsync<HttpRequestException>(() => TelegramBotService.AskAIAsync("hi"));
                Assert.Contains("401", ex.Message);
                Assert.Contains("x-api-key header is required", ex.Message);

                // "<scheme> <key>" in the named header.
                SaveConfig(c =>
                {
                    c.PaidAIApiEndpoint = url + "/v1/chat/completions";
                    c.PaidAIApiKey = "secret";
                    c.PaidAIProtocol = "OpenAI";
                    c.PaidAIAuthHeader = "Authorization";
                    c.PaidAIAuthScheme = "Bearer";
                });
                Assert.NotEmpty(await TelegramBotService.AskAIAsync("hi"));
            }
        }

        [Fact]
        public async Task AIRequestsGoThroughTheSavedProxy()
        {
            Reset();
            // Port 0 lets the OS pick a port; this listener plays the HTTP proxy by hand.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            SaveConfig(c =>
            {
                c.EnableAI = true;
                // The .invalid domain never resolves, so a reply can only arrive through the
                // proxy.
                c.AIApiEndpoint = "http://ai.invalid/v1/chat/completions";
                c.AIApiKey = "key";
                c.UseProxy = true;
                c.ProxyHost = "127.0.0.1";
                c.ProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port;
            });

            Task<string> asking = TelegramBotService.AskAIAsync("hi");
            using (TcpClient client = await proxy.AcceptTcpClientAsync())
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream);
                // A forward proxy receives the absolute URI in the request line.
                Assert.StartsWith("POST http://ai.invalid/v1/chat/completions", await reader.ReadLineAsync());
                string body = "{\"choices\":[{\"message\":{\"content\":\"via proxy\"}}]}";
                // Content-Length uses the character count, which equals the byte count only
                // because the body is ASCII. Connection: close ends the exchange after this one
                // response.
                byte[] reply = Encoding.UTF8.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
                await stream.WriteAsync(reply, 0, reply.Length);
                Assert.Equal("via proxy", await asking);
            }
            proxy.Stop();
        }
    }
}
