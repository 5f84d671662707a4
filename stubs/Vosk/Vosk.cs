// Stand-in for VOSK's speech recognition, which NuGet does not serve here. The real work is
// handed to Debian's PocketSphinx (libpocketsphinx3, libsphinxbase3), loaded by its versioned
// library names. A model is a folder laid out like Debian's pocketsphinx-en-us one
// (/usr/share/pocketsphinx/model/en-us): an acoustic-model folder, a *.lm.bin language model and
// a *.dict dictionary. Results are VOSK's JSON: {"text": ...} and {"partial": ...}.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace Vosk
{
    public class Model : IDisposable
    {
        internal string AcousticModel { get; }
        internal string LanguageModel { get; }
        internal string Dictionary { get; }

        public Model(string modelPath)
        {
            if (!Directory.Exists(modelPath))
                throw new IOException("Failed to create a model: no folder " + modelPath);
            AcousticModel = Directory.GetDirectories(modelPath).FirstOrDefault(d => File.Exists(Path.Combine(d, "mdef")));
            var languageModels = Directory.GetFiles(modelPath, "*.lm.bin").OrderBy(f => f.EndsWith("-phone.lm.bin")).ToList();
            LanguageModel = languageModels.FirstOrDefault();
            Dictionary = Directory.GetFiles(modelPath, "*.dict").FirstOrDefault();
            if (AcousticModel == null || LanguageModel == null || Dictionary == null)
                throw new IOException("Failed to create a model: " + modelPath + " holds no acoustic model, *.lm.bin and *.dict");
        }

        public void Dispose()
        {
        }
    }

    public class VoskRecognizer : IDisposable
    {
        private IntPtr config;
        private IntPtr decoder;
        private bool inSpeech;
        private string lastText = "";

        public VoskRecognizer(Model model, float sampleRate)
        {
            string[] argv =
            {
                "-hmm", model.AcousticModel, "-lm", model.LanguageModel, "-dict", model.Dictionary,
                "-samprate", sampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture), "-logfn", "/dev/null"
            };
            config = Native.cmd_ln_parse_r(IntPtr.Zero, Native.ps_args(), argv.Length, argv, 1);
            if (config == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a recognizer: bad model settings");
            decoder = Native.ps_init(config);
            if (decoder == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create a recognizer for " + model.AcousticModel);
            Native.ps_start_utt(decoder);
        }

        /// <summary>
        /// Ignored here; in VOSK it makes results carry a list of alternatives.
        /// </summary>
        public void SetMaxAlternatives(int maxAlternatives)
        {
        }

        /// <summary>
        /// Ignored here; in VOSK it adds per-word entries to results.
        /// </summary>
        public void SetWords(bool words)
        {
        }

        /// <summary>
        /// Feeds 16-bit PCM; true when the decoder's speech detection has just seen an utterance
        /// end, whose words Result() then returns.
        /// </summary>
        public bool AcceptWaveform(byte[] data, int len)
        {
            var samples = new short[len / 2];
            Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
            Native.ps_process_raw(decoder, samples, (UIntPtr)samples.Length, 0, 0);
            bool speaking = Native.ps_get_in_speech(decoder) != 0;
            if (speaking)
            {
                inSpeech = true;
                return false;
            }
            if (!inSpeech)
                return false;
            lastText = EndUtterance();
            return true;
        }

        public string Result() => new JObject { ["text"] = lastText }.ToString();

        public string PartialResult() => new JObject { ["partial"] = Hypothesis() }.ToString();

        public string FinalResult()
        {
            lastText = EndUtterance();
            return Result();
        }

        public void Reset()
        {
            EndUtterance();
            lastText = "";
        }

        private string EndUtterance()
        {
            Native.ps_end_utt(decoder);
            string text = Hypothesis();
            inSpeech = false;
            Native.ps_start_utt(decoder);
            return text;
        }

        private string Hypothesis()
        {
            IntPtr hyp = Native.ps_get_hyp(decoder, out _);
            return hyp == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(hyp).Trim();
        }

        public void Dispose()
        {
            if (decoder != IntPtr.Zero) Native.ps_free(decoder);
            if (config != IntPtr.Zero) Native.cmd_ln_free_r(config);
            decoder = config = IntPtr.Zero;
        }

        private static class Native
        {
            private const string PocketSphinx = "libpocketsphinx.so.3";
            private const string SphinxBase = "libsphinxbase.so.3";

            [DllImport(PocketSphinx)] public static extern IntPtr ps_args();
            [DllImport(PocketSphinx)] public static extern IntPtr ps_init(IntPtr config);
            [DllImport(PocketSphinx)] public static extern int ps_free(IntPtr ps);
            [DllImport(PocketSphinx)] public static extern int ps_start_utt(IntPtr ps);
            [DllImport(PocketSphinx)] public static extern int ps_end_utt(IntPtr ps);
            [DllImport(PocketSphinx)] public static extern int ps_process_raw(IntPtr ps, short[] data, UIntPtr nSamples, int noSearch, int fullUtt);
            [DllImport(PocketSphinx)] public static extern byte ps_get_in_speech(IntPtr ps);
            [DllImport(PocketSphinx)] public static extern IntPtr ps_get_hyp(IntPtr ps, out int score);
            [DllImport(SphinxBase)] public static extern IntPtr cmd_ln_parse_r(IntPtr inoutConfig, IntPtr definitions, int argc, string[] argv, int strict);
            [DllImport(SphinxBase)] public static extern int cmd_ln_free_r(IntPtr config);
        }
    }
}
