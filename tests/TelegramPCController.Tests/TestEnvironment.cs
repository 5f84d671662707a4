using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelegramPCController.Tests
{
    /// <summary>
    /// Points %AppData% at a folder of the test run's own and empties it.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "TelegramPCController.Tests." + Guid.NewGuid().ToString("N"));

        public static void Reset()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            if (Directory.Exists(AppData)) Directory.Delete(AppData, true);
            Directory.CreateDirectory(AppData);
        }
    }
}
