using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace TelegramPCController.Services
{
    /// <summary>
    /// Piper voice through the helper program Prog/TtsHelper.exe beside the program.
    /// </summary>
    public class PiperTtsService
    {
        private const int HelperTimeoutMs = 60000;
        private string helperPath;
        private string modelPath;

        public bool IsReady { get; private set; }

        /// <summary>
        /// Null means Models/onnx/ru_RU-irina-medium.onnx under the program's folder. Ready when
        /// the helper and the model file exist.
        /// </summary>
        public Task<bool> InitializeAsync(string modelPath)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            helperPath = Path.Combine(baseDir, "Prog", "TtsHelper.exe");
            this.modelPath = modelPath ?? Path.Combine(baseDir, "Models", "onnx", "ru_RU-irina-medium.onnx");
            IsReady = File.Exists(helperPath) && File.Exists(this.modelPath);
            if (!IsReady)
                Logger.LogError($"TTS не готов: нет {(File.Exists(helperPath) ? this.modelPath : helperPath)}");
            return Task.FromResult(IsReady);
        }

        /// <summary>
        /// The path of a new WAV holding the spoken text, or null when the helper fails.
        /// </summary>
        public async Task<string> SynthesizeToFileAsync(string text)
        {
            string output = Path.Combine(Path.GetTempPath(), "tts_" + Guid.NewGuid().ToString("N") + ".wav");
            var start = new ProcessStartInfo(helperPath, $"--model \"{modelPath}\" --output_file \"{output}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (Process helper = Process.Start(start))
            {
                Task<string> errors = helper.StandardError.ReadToEndAsync();
                byte[] bytes = new UTF8Encoding(false).GetBytes(text ?? string.Empty);
                await helper.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length);
                helper.StandardInput.Close();

                if (!await Task.Run(() => helper.WaitForExit(HelperTimeoutMs)))
                {
                    try { helper.Kill(); } catch { }
                    Logger.LogError("TtsHelper не ответил вовремя");
                    return null;
                }
                if (helper.ExitCode == 0 && File.Exists(output))
                    return output;
                Logger.LogError($"TtsHelper завершился с кодом {helper.ExitCode}: {await errors}");
                return null;
            }
        }
    }
}
