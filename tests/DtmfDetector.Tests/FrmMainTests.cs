/*
 * Tests FrmMain by reaching its controls by name. Wav synthesizes DTMF presses as a sum of one row
 * and one column sine. Detect hands such a file to DetectWav and reads the text box. Listen
 * instead puts the files in MIC_WAV and SPEAKER_WAV for the capture classes to play back; it sets
 * them before building the form, so they are in place before any capture is constructed. The live
 * tests then click toolbar items and poll with WaitFor, which pumps the message loop.
 */
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DtmfDetector.Tests
{
    public class FrmMainTests
    {
        /// <summary>
        /// Keys are listed row by row of the keypad, four to a row, so index i falls in row i / 4
        /// and column i % 4.
        /// </summary>
        private const string Keys = "123A456B789C*0#D";
        private static readonly double[] Rows = { 697, 770, 852, 941 }, Columns = { 1209, 1336, 1477, 1633 };

        private static double[] Tone(char key)
        {
            // For '5' the index is 5, giving row 1 (770 Hz) and column 1 (1336 Hz).
            int i = Keys.IndexOf(key);
            return new[] { Rows[i / 4], Columns[i % 4] };
        }

        /// <summary>
        /// Writes each press as 100 ms of its frequencies and 100 ms of silence.
        /// </summary>
        private static string Wav(WaveFormat format, params double[][] presses)
        {
            string path = Path.GetTempFileName();
            using (WaveFileWriter writer = new WaveFileWriter(path, format))
            {
                foreach (double[] frequencies in presses)
                {
                    // Each press spans SampleRate / 5 frames, which is 200 ms; at 8000 Hz that is
                    // 1600 frames, of which the first 800 carry the tone.
                    for (int i = 0; i < format.SampleRate / 5; i++)
                    {
                        // Every frequency gets amplitude 0.2, so a normal pair peaks at 0.4. The
                        // four-frequency cases stay within 0.8, and a repeated frequency counts
                        // twice as loud.
                        float sample = i < format.SampleRate / 10 ? (float)frequencies.Sum(f => 0.2 * Math.Sin(2 * Math.PI * f * i / format.SampleRate)) : 0;
                        // Every channel gets the same sample, so mixing to mono gives back the
                        // single-channel signal.
                        for (int channel = 0; channel < format.Channels; channel++)
                        {
                            // 32-bit integer PCM is written by hand as the sample scaled to the
                            // int range, in four bytes; every other format goes through
                            // WriteSample.
                            if (format.BitsPerSample == 32 && format.Encoding == WaveFormatEncoding.Pcm) writer.Write(BitConverter.GetBytes((int)(sample * int.MaxValue)), 0, 4);
                            else writer.WriteSample(sample);
                        }
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// The text is read as soon as DetectWav returns, with no waiting.
        /// </summary>
        private static string Detect(WaveFormat format, params double[][] presses)
        {
            using (FrmMain form = new FrmMain())
            {
                form.DetectWav(Wav(format, presses));
                return form.Controls["txtDetect"].Text;
            }
        }

        [Fact]
        public void WavFileGivesAllKeysInOrder()
        {
            // At 8 kHz mono the file already matches the detector's rate, so no resampling is
            // involved.
            Assert.Equal("0123456789*#ABCD", Detect(new WaveFormat(8000, 16, 1), "0123456789*#ABCD".Select(Tone).ToArray()));
        }

        [Fact]
        public void WavFileIsResampledAndMixedToMono()
        {
            // At 44.1 kHz stereo the file has to be mixed down and resampled to 8 kHz before any
            // key is found.
            Assert.Equal("0123456789*#ABCD", Detect(new WaveFormat(44100, 16, 2), "0123456789*#ABCD".Select(Tone).ToArray()));
        }

        [Fact]
        public void SoundThatIsNoKeyGivesNothing()
        {
            // With no presses the file holds no samples at all.
            Assert.Equal("", Detect(new WaveFormat(8000, 16, 1), new double[0]));
            // A single non-DTMF tone has no row and column pair.
            Assert.Equal("", Detect(new WaveFormat(8000, 16, 1), new[] { 1000.0 }));
            // two rows under a column twice as loud; a key under a tone twice as loud
            Assert.Equal("", Detect(new WaveFormat(8000, 16, 1), new[] { 697.0, 770, 1209, 1209 }));
            Assert.Equal("", Detect(new WaveFormat(8000, 16, 1), new[] { 697.0, 1209, 1000, 1000 }));
        }

        /// <summary>
        /// Looks up an item of the form's toolStrip1 by its name.
        /// </summary>
        private static ToolStripItem Item(Form form, string name) => ((ToolStrip)form.Controls["toolStrip1"]).Items[name];

        private static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A timeout ends the wait without failing, so each wait is followed by an assertion
            // that checks the condition itself.
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                // DoEvents lets the form process pending messages while the test thread waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static FrmMain Listen(string micKeys, string speakerKeys)
        {
            // The microphone file is 8 kHz 32-bit integer mono; the speaker file below is 44.1 kHz
            // 16-bit stereo, so the two sources differ in format.
            Environment.SetEnvironmentVariable("MIC_WAV", Wav(new WaveFormat(8000, 32, 1), micKeys.Select(Tone).ToArray()));
            Environment.SetEnvironmentVariable("SPEAKER_WAV", Wav(new WaveFormat(44100, 16, 2), speakerKeys.Select(Tone).ToArray()));
            FrmMain form = new FrmMain();
            // The form is shown non-modally, so the test keeps control of the thread and pumps
            // messages itself in WaitFor.
            form.Show();
            return form;
        }

        [Fact]
        public void MicrophoneKeysAppearOnPlayAndStopOnPause()
        {
            using (FrmMain form = Listen("123", "9"))
            {
                Item(form, "tsbPlay").PerformClick();
                Assert.Equal("解析中", Item(form, "tslStatus").Text);
                Assert.False(Item(form, "tsbWav").Enabled);
                // Three presses are 600 ms of sound fed at 100 ms per 100 ms, well within the 10 s
                // limit.
                WaitFor(() => form.Controls["txtDetect"].Text == "123");
                Assert.Equal("123", form.Controls["txtDetect"].Text);
                // pause and play again before the capture polls: it goes on, and no second capture hears the keys again
                Item(form, "tsbPlay").PerformClick();
                Item(form, "tsbPlay").PerformClick();
                // This wait ends early only if the text changes; after 2 s the microphone file is
                // exhausted and only silence follows.
                WaitFor(() => form.Controls["txtDetect"].Text != "123", 2000);
                Assert.Equal("123", form.Controls["txtDetect"].Text);
                // A third click pauses, and the wait runs until the WAV button is enabled again.
                Item(form, "tsbPlay").PerformClick();
                WaitFor(() => Item(form, "tsbWav").Enabled);
                Assert.Equal("待機中", Item(form, "tslStatus").Text);
                Assert.True(Item(form, "tsbMic").Enabled && Item(form, "tsbSpeaker").Enabled && Item(form, "tsbWav").Enabled);
            }
        }

        [Fact]
        public void SpeakerChosenGivesSpeakerKeys()
        {
            using (FrmMain form = Listen("123", "*0#"))
            {
                Item(form, "tsbSpeaker").PerformClick();
                // Choosing the speaker unchecks the microphone, so only one source is selected.
                Assert.False(((ToolStripButton)Item(form, "tsbMic")).Checked);
                Item(form, "tsbPlay").PerformClick();
                Assert.Equal("Listening to speaker", Item(form, "tslStatus").Text);
                WaitFor(() => form.Controls["txtDetect"].Text.Length >= 3);
                Assert.Equal("*0#", form.Controls["txtDetect"].Text);
                Item(form, "tsbPlay").PerformClick();
                WaitFor(() => Item(form, "tslStatus").Text == "Stand-by");
                Assert.Equal("Stand-by", Item(form, "tslStatus").Text);
            }
        }

        [Fact]
        public void ClosingWhileListeningStopsTheCapture()
        {
            // There is no using block here, because Close on a form shown with Show disposes it,
            // and that is what the last assertion checks.
            FrmMain form = Listen("1", "2");
            Item(form, "tsbPlay").PerformClick();
            WaitFor(() => form.Controls["txtDetect"].Text == "1");
            form.Close();
            Assert.True(form.IsDisposed);
        }
    }
}
