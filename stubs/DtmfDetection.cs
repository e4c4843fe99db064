// Replaces the DtmfDetection library, which is not served here: the keys, the tones and the detector.
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DtmfDetection
{
    public enum PhoneKey { Zero, One, Two, Three, Four, Five, Six, Seven, Eight, Nine, Star, Hash, A, B, C, D }

    public class DtmfTone
    {
        public DtmfTone(PhoneKey key) { Key = key; }

        public PhoneKey Key { get; }
    }

    public class DtmfOccurence
    {
        public DtmfOccurence(DtmfTone tone) { DtmfTone = tone; }

        public DtmfTone DtmfTone { get; }
    }

    /// <summary>
    /// Goertzel filters at the eight DTMF frequencies on blocks of 205 samples at 8 kHz.
    /// </summary>
    internal class ToneDetector
    {
        private const int Rate = 8000, BlockSize = 205;
        private static readonly int[] Frequencies = { 697, 770, 852, 941, 1209, 1336, 1477, 1633 };
        private static readonly PhoneKey[,] Keys =
        {
            { PhoneKey.One, PhoneKey.Two, PhoneKey.Three, PhoneKey.A },
            { PhoneKey.Four, PhoneKey.Five, PhoneKey.Six, PhoneKey.B },
            { PhoneKey.Seven, PhoneKey.Eight, PhoneKey.Nine, PhoneKey.C },
            { PhoneKey.Star, PhoneKey.Zero, PhoneKey.Hash, PhoneKey.D },
        };
        private readonly ISampleProvider samples;
        private readonly float[] block = new float[BlockSize];
        private int filled;

        public ToneDetector(ISampleProvider source, bool forceMono)
        {
            if (forceMono) source = source.ToMono();
            samples = source.WaveFormat.SampleRate == Rate ? source : new WdlResamplingSampleProvider(source, Rate);
        }

        /// <summary>
        /// The press that is heard now, null between presses.
        /// </summary>
        public DtmfOccurence Current { get; private set; }

        /// <summary>
        /// Reads all the sound the source holds; yields the press that stops, then the one that starts.
        /// </summary>
        public IEnumerable<DtmfOccurence> Changes()
        {
            int read;
            while ((read = samples.Read(block, filled, BlockSize - filled)) > 0)
            {
                if ((filled += read) < BlockSize) continue;
                filled = 0;
                PhoneKey? key = Analyze();
                if (key == Current?.DtmfTone.Key) continue;
                DtmfOccurence stopped = Current;
                Current = key.HasValue ? new DtmfOccurence(new DtmfTone(key.Value)) : null;
                if (stopped != null) yield return stopped;
                if (Current != null) yield return Current;
            }
        }

        private PhoneKey? Analyze()
        {
            double energy = block.Sum(s => (double)s * s);
            if (energy < BlockSize * 1e-6) return null;
            double[] power = Frequencies.Select(f => Goertzel(f) / (energy * BlockSize / 2)).ToArray();
            int row = Strongest(power, 0), column = Strongest(power, 4);
            if (row < 0 || column < 0 || power[row] + power[column] < 0.7) return null;
            return Keys[row, column - 4];
        }

        private double Goertzel(int frequency)
        {
            double coefficient = 2 * Math.Cos(2 * Math.PI * frequency / Rate), s1 = 0, s2 = 0;
            foreach (float sample in block)
            {
                double s0 = sample + coefficient * s1 - s2;
                s2 = s1;
                s1 = s0;
            }
            return s1 * s1 + s2 * s2 - coefficient * s1 * s2;
        }

        /// <summary>
        /// The index of the strongest of four powers, or -1 when another reaches a quarter of it.
        /// </summary>
        private static int Strongest(double[] power, int first)
        {
            int strongest = Enumerable.Range(first, 4).OrderByDescending(i => power[i]).First();
            return Enumerable.Range(first, 4).Any(i => i != strongest && power[i] * 4 > power[strongest]) ? -1 : strongest;
        }
    }
}

namespace DtmfDetection.NAudio
{
    public static class WaveStreamExtensions
    {
        public static IEnumerable<DtmfOccurence> DtmfTones(this WaveStream waveStream, bool forceMono)
        {
            ToneDetector detector = new ToneDetector(waveStream.ToSampleProvider(), forceMono);
            return detector.Changes().Where(tone => tone == detector.Current);
        }
    }

    public class LiveAudioDtmfAnalyzer
    {
        private readonly IWaveIn waveIn;

        public LiveAudioDtmfAnalyzer(IWaveIn waveIn, bool forceMono)
        {
            this.waveIn = waveIn;
            BufferedWaveProvider buffer = new BufferedWaveProvider(waveIn.WaveFormat) { ReadFully = false };
            ToneDetector detector = new ToneDetector(buffer.ToSampleProvider(), forceMono);
            waveIn.DataAvailable += (sender, e) =>
            {
                buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                foreach (DtmfOccurence tone in detector.Changes())
                {
                    if (tone == detector.Current) DtmfToneStarted?.Invoke(tone);
                    else DtmfToneStopped?.Invoke(tone);
                }
            };
        }

        public event Action<DtmfOccurence> DtmfToneStarted;

        public event Action<DtmfOccurence> DtmfToneStopped;

        public void StartCapturing() => waveIn.StartRecording();

        public void StopCapturing() => waveIn.StopRecording();
    }
}
