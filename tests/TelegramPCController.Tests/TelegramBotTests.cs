using System.Linq;
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using static TelegramPCController.Tests.TestEnvironment;

namespace TelegramPCController.Tests
{
    public class TelegramBotTests
    {
        /// <summary>
        /// The assertions expect the digits before the colon to come back as the bot id and in the
        /// bot's username.
        /// </summary>
        private const string Token = "123456:ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        private static void SaveBot(string url, string token = Token) => SaveConfig(c =>
        {
            c.TelegramApiUrl = url;
            c.BotToken = token;
            c.ChatId = "555";
            // AI replies are prefixed with this name, as in "Free AI: …".
            c.AIBotName = "Free AI";
            c.AIApiEndpoint = url + "/v1/chat/completions";
            c.AIApiKey = "key";
        });

        private static void Post(string url, long chatId, string text)
        {
            using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                client.UploadString(url + "/standin/message", new JObject { ["chat_id"] = chatId, ["text"] = text }.ToString());
        }

        private static JArray Sent(string url)
        {
            using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                return JArray.Parse(client.DownloadString(url + "/standin/sent"));
        }

        /// <summary>
        /// count is the 1-based total of sent messages to wait for; the count-th message is
        /// returned.
        /// </summary>
        private static string WaitForReply(string url, int count)
        {
            WaitUntil(() => Sent(url).Count >= count);
            return (string)Sent(url)[count - 1]["text"];
        }

        [Fact]
        public void TestButtonShowsTheBotOrTheError()
        {
            Reset();
            using (StartStandIn(out string url))
            {
                SaveConfig(c => c.TelegramApiUrl = url);
                OnUiThread(() =>
                {
                    var view = new ModernTelegramSettingsView();
                    string Check(string token)
                    {
                        Field<TextBox>(view, "tokenTextBox").Text = token;
                        Call(view, "TestBotButton_Click", null, System.EventArgs.Empty);
                        // The button is re-enabled only when the check finishes, so waiting for it
                        // waits for the async test.
                        WaitUntil(() => Field<Button>(view, "testBotButton").Enabled);
                        return Field<Label>(view, "botStatusLabel").Text;
                    }

                    Assert.Equal("OK: @standin_123456_bot", Check(Token));
                    // A whitespace-only token is refused before any request is made.
                    Assert.Equal("Введите токен", Check("  "));
                    // A malformed token reaches the server, and the server's Unauthorized error is
                    // shown.
                    Assert.StartsWith("Ошибка: Unauthorized", Check("123:short"));
                });
            }
        }

        [Fact]
        public void RunningBotAnswersItsOwnChatWithCommandsOrTheAI()
        {
            Reset();
            WriteNotesCommand();
            using (StartStandIn(out string url))
            {
                SaveBot(url);
                SaveConfig(c => c.EnableAI = true);
                TelegramBotService.Start();
                Assert.True(TelegramBotService.IsRunning);

                // Chat 777 is not the saved ChatId and must get no reply, so the first reply
                // belongs to "/notes".
                Post(url, 777, "notes");
                Post(url, 555, "/notes");
                Assert.Equal("✅ Запущено: notes", WaitForReply(url, 1));
                Post(url, 555, "hello bot");
                Assert.Equal("Free AI: Вы написали: «hello bot».", WaitForReply(url, 2));
                Assert.All(Sent(url), m => Assert.Equal(555L, (long)m["chat_id"]));

                // EnableAI is read for each message. With it off, unknown text gets the not-found
                // reply.
                SaveConfig(c => c.EnableAI = false);
                Post(url, 555, "dance");
                Assert.Equal("Команда не найдена: dance", WaitForReply(url, 3));
                TelegramBotService.Stop();
                Assert.False(TelegramBotService.IsRunning);
            }
        }

        [Fact]
        public void RestartTakesTheSavedTokenAndNoTokenKeepsTheBotStopped()
        {
            Reset();
            using (StartStandIn(out string url))
            {
                // With no token saved, Start must leave the bot stopped.
                TelegramBotService.Start();
                Assert.False(TelegramBotService.IsRunning);

                SaveBot(url);
                TelegramBotService.Start();
                // What the Telegram settings view's Save does with a running bot.
                SaveBot(url, "654321:ABCDEFGHIJKLMNOPQRSTUVWXYZ");
                TelegramBotService.Stop();
                TelegramBotService.Start();

                Post(url, 555, "hello");
                WaitForReply(url, 1);
                // Single shows that only one bot answered, and the bot id shows that it used the
                // new token.
                Assert.Equal(654321L, (long)Sent(url).Single()["bot_id"]);
            }
        }

        [Fact]
        public void ProxyFormSavesItsFieldsAndCancelKeepsThem()
        {
            Reset();
            OnUiThread(() =>
            {
                using (var form = new ProxySettingsForm())
                {
                    Field<TextBox>(form, "hostTextBox").Text = "proxy.local";
                    Field<TextBox>(form, "portTextBox").Text = "3128";
                    Field<TextBox>(form, "usernameTextBox").Text = "user";
                    Field<TextBox>(form, "passwordTextBox").Text = "secret";
                    // The handler is called directly. It must save the fields and set DialogResult
                    // to OK.
                    Call(form, "SaveButton_Click", null, System.EventArgs.Empty);
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                }
                // The second form loads the saved values. Its edit is discarded on dispose because
                // Save is never called, so the host stays "proxy.local".
                using (var form = new ProxySettingsForm())
                {
                    Assert.Equal("3128", Field<TextBox>(form, "portTextBox").Text);
                    Field<TextBox>(form, "hostTextBox").Text = "other.local";
                }
            });
            var config = ConfigManager.GetConfig();
            Assert.Equal("proxy.local", config.ProxyHost);
            Assert.Equal(3128, config.ProxyPort);
            Assert.Equal("user", config.ProxyUsername);
            Assert.Equal("secret", config.ProxyPassword);
        }
    }
}
