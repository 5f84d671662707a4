using TelegramPCController;
using TelegramPCController.Models;
using Xunit;

namespace TelegramPCController.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SavedConfigLoadsBack()
        {
            TestEnvironment.Reset();
            var config = ConfigManager.GetConfig();
            config.BotToken = "1:abc";
            ConfigManager.SaveConfig(config);
            Assert.Equal("1:abc", ConfigManager.GetConfig().BotToken);
        }
    }
}
