using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Newtonsoft.Json;
using ServiceStandIn;
using TelegramPCController.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelegramPCController.Tests
{
    /// <summary>
    /// A test's own %AppData%, commands, stand-in server, speech and access to the views' parts.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// The folder is unique to this run, so concurrent runs don't share files. It is fixed for
        /// the process, so every Reset reuses the same path.
        /// </summary>
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "TelegramPCController.Tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Used as a non-empty VoskModelPath.
        /// </summary>
        public const string DebianModel = "/usr/share/pocketsphinx/model/en-us";
        public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;
        public static string PiperModel => Path.Combine(BaseDir, "Models", "onnx", "ru_RU-irina-medium.onnx");

        /// <summary>
        /// Empties %AppData%, puts the voice model placeholder beside the program and resets the
        /// service's AI settings, the bot and the sound devices.
        /// </summary>
        public static void Reset()
        {
            // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, so ConfigManager's folder
            // ends up inside AppData.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            // The microphone and speaker overrides from an earlier test are cleared.
            Environment.SetEnvironmentVariable("STANDIN_MIC_WAV", null);
            Environment.SetEnvironmentVariable("STANDIN_SPEAKER_WAV", null);
            // The bot is stopped before the folder is deleted, so it isn't writing into the folder
            // during the delete.
            TelegramBotService.Stop();
            // A log line that a finished test's background work still writes can race the delete.
            for (int attempt = 0; Directory.Exists(AppData); attempt++)
            {
                // After ten failed attempts the IOException propagates and fails the test.
                try { Directory.Delete(AppData, true); }
                catch (IOException) when (attempt < 10) { Thread.Sleep(100); }
            }
            Directory.CreateDirectory(AppData);
            Directory.CreateDirectory(Path.GetDirectoryName(PiperModel));
            // An empty file is enough, because only the file's existence is needed.
            File.WriteAllText(PiperModel, string.Empty);
            // This drops AI settings the service cached from the previous test's config.
            TelegramBotService.RefreshAIConfiguration();
        }

        /// <summary>
        /// This is a read-modify-write, so fields the change doesn't touch keep their saved values.
        /// The refresh makes the service use the new config at once.
        /// </summary>
        public static Config SaveConfig(Action<Config> change)
        {
            Config config = ConfigManager.GetConfig();
            change(config);
            ConfigManager.SaveConfig(config);
            TelegramBotService.RefreshAIConfiguration();
            return config;
        }

        /// <summary>
        /// The command "notes" appends a line to the returned file; its voice trigger is "music".
        /// </summary>
        public static string WriteNotesCommand()
        {
            string notes = Path.Combine(AppData, "notes.txt");
            WriteCommands(new Command
            {
                Name = "notes", Description = "write a note", Type = CommandType.Program, ProgramPath = "/bin/sh",
                Arguments = $"-c \"echo note >> '{notes}'\"", IsVoiceEnabled = true, VoiceTriggers = "music"
            });
            return notes;
        }

        public static void WriteCommands(params Command[] commands)
        {
            Directory.CreateDirectory(ConfigManager.AppDataFolder);
            File.WriteAllText(Path.Combine(ConfigManager.AppDataFolder, "commands.json"), JsonConvert.SerializeObject(commands));
        }

        /// <summary>
        /// Nothing listens on the returned port, so callers either bind a server to it or use it as
        /// a refused address.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static StandInServer StartStandIn(out string url, string version = "1.00", string apiKey = null)
        {
            int port = FreePort();
            url = $"http://127.0.0.1:{port}";
            var server = new StandInServer(port, version, apiKey);
            server.Start();
            return server;
        }

        /// <summary>
        /// English speech as a microphone would hear it: 16 kHz mono 16-bit with a little noise.
        /// </summary>
        public static string MakeSpeech(string text, double trailingSilence = 1.5)
        {
            // All three file names share one GUID, so repeated calls don't overwrite each other.
            string raw = Path.Combine(AppData, Guid.NewGuid().ToString("N") + ".raw.wav");
            string padded = raw.Replace(".raw.wav", ".pad.wav");
            string wav = raw.Replace(".raw.wav", ".wav");
            Run("espeak-ng", $"-a 20 -v en-us+m3 -s 150 -w \"{raw}\" \"{text}\"");
            // This converts to 16 kHz mono 16-bit, with 0.5 s of silence before and
            // trailingSilence seconds after.
            Run("sox", $"\"{raw}\" -r 16000 -c 1 -b 16 \"{padded}\" pad 0.5 {trailingSilence}");
            // White noise of the same length is generated through a sox pipe and mixed in.
            Run("sox", $"-R -m \"{padded}\" \"|sox -R {padded} -p synth whitenoise vol 0.0015\" -b 16 \"{wav}\"");
            return wav;
        }

        public static string MakeSilence()
        {
            // The name is fixed, so each call overwrites the previous silence file.
            string silence = Path.Combine(AppData, "silence.wav");
            using (var writer = new NAudio.Wave.WaveFileWriter(silence, new NAudio.Wave.WaveFormat(16000, 16, 1)))
                writer.Write(new byte[32000], 0, 32000);
            return silence;
        }

        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // stderr is read to the end before WaitForExit, so a full pipe can't block the
                // child process.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " failed: " + errors);
            }
        }

        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();
        /// <summary>
        /// uiWork is declared first because static fields start in order, and the thread consumes
        /// uiWork as soon as it starts.
        /// </summary>
        private static readonly Thread uiThread = StartUiThread();

        private static Thread StartUiThread()
        {
            var thread = new Thread(() =>
            {
                // With this context, awaits in the views resume on this thread, as in the program.
                SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
                // Work items run one at a time, in order. The thread is a background thread, so it
                // doesn't keep the test process alive.
                foreach (Action work in uiWork.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            // WinForms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Runs a test's work with the views on one UI thread, as in the program; WaitUntil there
        /// pumps its messages.
        /// </summary>
        public static void OnUiThread(Action test)
        {
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                uiWork.Add(() =>
                {
                    try { test(); }
                    catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            error?.Throw();
        }

        /// <summary>
        /// The condition is checked first, so one that is already true returns at once. When this
        /// runs on the UI thread, DoEvents lets pending UI work run.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Only non-public instance fields are searched. A renamed field makes GetField return
        /// null, and the call fails with NullReferenceException.
        /// </summary>
        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        /// <summary>
        /// The method's return value is passed back, so an async method yields its Task. args must
        /// match the method's parameters, or Invoke throws.
        /// </summary>
        public static object Call(object owner, string name, params object[] args) =>
            owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(owner, args);
    }
}
