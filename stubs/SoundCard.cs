// Stands in for the sound card (NAudio.WinMM's WaveInEvent, NAudio.Wasapi's WasapiLoopbackCapture), which these machines lack:
// the sound comes from the WAV file named by MIC_WAV or SPEAKER_WAV, 100 ms every 100 ms, and silence without one.
using NAudio.CoreAudioApi;
using System;
using System.Threading;

namespace NAudio.CoreAudioApi
{
    public enum AudioClientShareMode { Shared, Exclusive }
}

namespace NAudio.Wave
{
    public abstract class WaveFileCapture : IWaveIn
    {
        private readonly WaveFileReader file;
        private Thread thread;
        private volatile bool recording;

        protected WaveFileCapture(string variable)
        {
            string path = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(path)) file = new WaveFileReader(path);
            // Without a file the format stays null in this stub, unlike NAudio's WaveInEvent,
            // which starts at 8 kHz, 16-bit mono.
            WaveFormat = file?.WaveFormat;
        }

        public WaveFormat WaveFormat { get; set; }

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            recording = true;
            thread = new Thread(Record) { IsBackground = true };
            thread.Start();
        }

        private void Record()
        {
            byte[] buffer = new byte[WaveFormat.ConvertLatencyToByteSize(100)];
            while (recording)
            {
                int read = file?.Read(buffer, 0, buffer.Length) ?? 0;
                Array.Clear(buffer, read, buffer.Length - read);
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                Thread.Sleep(100);
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void StopRecording()
        {
            recording = false;
            thread?.Join();
        }

        public void Dispose()
        {
            StopRecording();
            file?.Dispose();
        }
    }

    public class WaveInEvent : WaveFileCapture
    {
        public WaveInEvent() : base("MIC_WAV") { }
    }

    public class WasapiLoopbackCapture : WaveFileCapture
    {
        public WasapiLoopbackCapture() : base("SPEAKER_WAV")
        {
            if (WaveFormat == null) WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
        }

        public AudioClientShareMode ShareMode { get; set; }
    }
}
