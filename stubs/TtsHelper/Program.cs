// Stand-in for the Piper helper (Prog/TtsHelper.exe), not a neural voice: it takes the helper's
// arguments (--model <file> --output_file <wav>), requires the model file to exist without
// reading it, and speaks the UTF-8 text from standard input into the WAV with Debian's espeak-ng
// (Russian voice).
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TtsHelper
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int modelIndex = Array.IndexOf(args, "--model");
            int outputIndex = Array.IndexOf(args, "--output_file");
            if (modelIndex < 0 || modelIndex + 1 >= args.Length || outputIndex < 0 || outputIndex + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: TtsHelper --model <model.onnx> --output_file <out.wav>");
                return 2;
            }
            string model = args[modelIndex + 1];
            if (!File.Exists(model))
            {
                Console.Error.WriteLine("Model file not found: " + model);
                return 1;
            }

            string text;
            using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
                text = input.ReadToEnd();

            var start = new ProcessStartInfo("espeak-ng", "-v ru --stdin -w \"" + args[outputIndex + 1] + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            using (Process espeak = Process.Start(start))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                espeak.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                espeak.StandardInput.Close();
                espeak.WaitForExit();
                return espeak.ExitCode;
            }
        }
    }
}
