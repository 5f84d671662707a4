// Stand-in for NAudio.WinMM's sound devices, which need Windows' winmm.dll. It is not a driver:
// the microphone is the WAV file named by STANDIN_MIC_WAV (16 kHz mono 16-bit), and the speakers
// write what they play to the WAV file named by STANDIN_SPEAKER_WAV. Both run at real-time pace.
using System;
using System.IO;
using System.Threading;

namespace NAudio.Wave
{
    public struct WaveInCapabilities
    {
        public string ProductName { get; internal set; }
    }

    public static class WaveIn
    {
        internal static string MicrophoneFile => Environment.GetEnvironmentVariable("STANDIN_MIC_WAV");

        /// <summary>
        /// 1 while the microphone file exists, else 0.
        /// </summary>
        public static int DeviceCount => !string.IsNullOrEmpty(MicrophoneFile) && File.Exists(MicrophoneFile) ? 1 : 0;

        public static WaveInCapabilities GetCapabilities(int devNumber)
        {
            if (devNumber < 0 || devNumber >= DeviceCount)
                throw new ArgumentOutOfRangeException(nameof(devNumber), "No such recording device");
            return new WaveInCapabilities { ProductName = "Stand-in microphone (" + Path.GetFileName(MicrophoneFile) + ")" };
        }
    }

    /// <summary>
    /// Hands on the microphone file in BufferMilliseconds pieces, then silence until StopRecording.
    /// </summary>
    public class WaveInEvent : IWaveIn
    {
        private readonly SynchronizationContext syncContext = SynchronizationContext.Current;
        private volatile bool stopRequested;
        private Thread thread;

        public int DeviceNumber { get; set; }
        public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
        public int BufferMilliseconds { get; set; } = 100;

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            if (thread != null)
                throw new InvalidOperationException("Already recording");
            if (DeviceNumber >= WaveIn.DeviceCount)
                throw new InvalidOperationException("No recording device: STANDIN_MIC_WAV names no file");

            byte[] audio;
            // The file's bytes are passed on as they are, and WaveFormat is never matched to the
            // file, unlike a real NAudio device, which records in WaveFormat.
            using (var reader = new WaveFileReader(WaveIn.MicrophoneFile))
            {
                audio = new byte[reader.Length];
                reader.Read(audio, 0, audio.Length);
            }

            stopRequested = false;
            thread = new Thread(() => Record(audio)) { IsBackground = true };
            thread.Start();
        }

        private void Record(byte[] audio)
        {
            int pieceBytes = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000;
            pieceBytes -= pieceBytes % WaveFormat.BlockAlign;
            int position = 0;
            DateTime start = DateTime.UtcNow;
            long sent = 0;
            while (!stopRequested)
            {
                var piece = new byte[pieceBytes];
                int count = Math.Min(pieceBytes, Math.Max(0, audio.Length - position));
                Buffer.BlockCopy(audio, position, piece, 0, count);
                position += count;
                DataAvailable?.Invoke(this, new WaveInEventArgs(piece, pieceBytes));

                sent += BufferMilliseconds;
                int wait = (int)(sent - (DateTime.UtcNow - start).TotalMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }

            thread = null;
            var args = new StoppedEventArgs();
            if (syncContext == null) RecordingStopped?.Invoke(this, args);
            else syncContext.Post(_ => RecordingStopped?.Invoke(this, args), null);
        }

        public void StopRecording()
        {
            stopRequested = true;
        }

        public void Dispose()
        {
            stopRequested = true;
        }
    }

    /// <summary>
    /// Plays the provider to its end at real-time pace, into STANDIN_SPEAKER_WAV when set.
    /// </summary>
    public class WaveOutEvent : IWavePlayer
    {
        private IWaveProvider provider;
        private volatile bool stopRequested;

        /// <summary>
        /// Volume is never applied to what is played, unlike NAudio's WaveOutEvent, which scales
        /// the output.
        /// </summary>
        public float Volume { get; set; } = 1f;
        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;
        public WaveFormat OutputWaveFormat => provider?.WaveFormat;
        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider)
        {
            provider = waveProvider;
        }

        public void Play()
        {
            if (provider == null)
                throw new InvalidOperationException("Must call Init first");
            if (PlaybackState == PlaybackState.Playing) return;
            stopRequested = false;
            PlaybackState = PlaybackState.Playing;
            new Thread(PlayToEnd) { IsBackground = true }.Start();
        }

        private void PlayToEnd()
        {
            string target = Environment.GetEnvironmentVariable("STANDIN_SPEAKER_WAV");
            WaveFileWriter writer = string.IsNullOrEmpty(target) ? null : new WaveFileWriter(target, provider.WaveFormat);
            Exception error = null;
            try
            {
                var buffer = new byte[Math.Max(provider.WaveFormat.BlockAlign, provider.WaveFormat.AverageBytesPerSecond / 10)];
                DateTime start = DateTime.UtcNow;
                long played = 0;
                int read;
                while (!stopRequested && (read = provider.Read(buffer, 0, buffer.Length)) > 0)
                {
                    writer?.Write(buffer, 0, read);
                    played += read;
                    int wait = (int)(played * 1000 / provider.WaveFormat.AverageBytesPerSecond - (DateTime.UtcNow - start).TotalMilliseconds);
                    if (wait > 0) Thread.Sleep(wait);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                writer?.Dispose();
                PlaybackState = PlaybackState.Stopped;
                PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
            }
        }

        public void Stop()
        {
            stopRequested = true;
        }

        /// <summary>
        /// Pause ends playback like Stop, sets Stopped and raises PlaybackStopped, unlike NAudio,
        /// which sets Paused and resumes on Play.
        /// </summary>
        public void Pause()
        {
            stopRequested = true;
        }

        public void Dispose()
        {
            stopRequested = true;
        }
    }
}
