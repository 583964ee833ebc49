/*
 * Exercises DTMF tone output, listening to a file while it is read, and microphone capture by
 * checking the raw 16-bit samples that the sound devices write to or read from files. PlayTo
 * points playback at a fresh temp file before each playing step. Samples reads that file back
 * after the test has slept long enough for the audio to drain. ToneRuns finds the stretches that
 * sound, and Goertzel ranks candidate frequencies inside them; together they check the tone count,
 * the timing and each key's two frequencies. The settings in DataManager are process-wide, so each
 * test that changes them resets them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Codecs;
using NAudio.Telvotec.AudioIo;
using NAudio.Telvotec.Dsp;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    /// <summary>
    /// Sound devices through the winmm stand-in: what is played lands in WINMM_STANDIN_OUT,
    /// what is recorded comes from WINMM_STANDIN_IN.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// Reads the whole file as 16-bit samples in the machine's byte order. The byte count is
        /// halved with integer division, so an odd trailing byte is dropped: 1001 bytes give 500
        /// samples.
        /// </summary>
        private static short[] Samples(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            short[] samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return samples;
        }

        /// <summary>
        /// Returns the new temp path. The environment variable is process-wide and stays set after
        /// the call, so every later playback in the process goes to this file until PlayTo is
        /// called again.
        /// </summary>
        private static string PlayTo()
        {
            string path = TestAudio.TempPath("played.raw");
            Environment.SetEnvironmentVariable("WINMM_STANDIN_OUT", path);
            return path;
        }

        /// <summary>
        /// A Goertzel filter at a fixed 8 kHz rate. Each sample updates s0 = x + c·s1 − s2 with c =
        /// 2cos(2πf/8000), and the final two states give the squared magnitude of f over the
        /// window. For 697 Hz, c = 2cos(0.547) ≈ 1.708. Only relative sizes matter, because the
        /// caller just ranks frequencies by the result.
        /// </summary>
        private static double Goertzel(short[] samples, int start, int count, double frequency)
        {
            double coefficient = 2 * Math.Cos(2 * Math.PI * frequency / 8000), s1 = 0, s2 = 0;
            for (int i = start; i < start + count; i++)
            {
                double s0 = samples[i] + coefficient * s1 - s2;
                s2 = s1;
                s1 = s0;
            }
            return s1 * s1 + s2 * s2 - coefficient * s1 * s2;
        }

        /// <summary>(start, length) in samples of each run of 10 ms windows with sound.</summary>
        private static List<Tuple<int, int>> ToneRuns(short[] samples)
        {
            List<Tuple<int, int>> runs = new List<Tuple<int, int>>();
            // -1 while in silence; otherwise the sample index where the current run began.
            int start = -1;
            // Only whole 80-sample windows are examined, so a trailing partial window is ignored.
            // A run that is still sounding at the end of the data is never added.
            for (int w = 0; w + 80 <= samples.Length; w += 80)
            {
                // A window counts as loud if any one sample exceeds 1000 in magnitude. The int
                // cast keeps Math.Abs from throwing on -32768.
                bool loud = samples.Skip(w).Take(80).Any(s => Math.Abs((int)s) > 1000);
                if (loud && start < 0) start = w;
                if (!loud && start >= 0) { runs.Add(Tuple.Create(start, w - start)); start = -1; }
            }
            return runs;
        }

        [Fact]
        public void DtmfKeysArePlayedAsTonePairsWithSilenceBetween()
        {
            DataManager.Instance.Reset();
            string played = PlayTo();
            DtmfKeys[] keys = { DtmfKeys.one, DtmfKeys.five, DtmfKeys.pound };
            int[][] pairs = { new[] { 697, 1209 }, new[] { 770, 1336 }, new[] { 941, 1477 } };
            int[] frequencies = { 697, 770, 852, 941, 1209, 1336, 1477, 1633 };
            using (DtmfGenerator generator = new DtmfGenerator())
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => generator.OnTime = 39);
                generator.AddDtmfKeyRange(keys);
                Assert.True(generator.IsActive);
                // Polls for up to 100 × 50 ms = 5 s for the queued keys to finish. The 400 ms
                // sleep afterwards lets the trailing audio reach the file before it is read.
                for (int i = 0; i < 100 && generator.IsActive; i++) Thread.Sleep(50);
                Assert.False(generator.IsActive);
                Thread.Sleep(400);

                short[] samples = Samples(played);
                List<Tuple<int, int>> runs = ToneRuns(samples);
                // Three keys must give exactly three runs, which proves that the gaps between
                // tones are silent.
                Assert.Equal(3, runs.Count);
                for (int k = 0; k < 3; k++)
                {
                    Assert.InRange(runs[k].Item2, 720, 880);                  // 100 ms at 8 kHz
                    // 1520 to 1680 samples is 190 to 210 ms at 8 kHz between the starts of
                    // successive keys, that is, about 100 ms on plus 100 ms off.
                    if (k > 0) Assert.InRange(runs[k].Item1 - runs[k - 1].Item1, 1520, 1680);  // on + off
                    // Measures 640 samples (80 ms) starting one window into the run, which skips
                    // the tone's edges. The two strongest of the eight DTMF frequencies, sorted
                    // ascending, must be the key's pair, e.g. 697 and 1209 Hz for the key one.
                    int[] strongest = frequencies.OrderByDescending(f => Goertzel(samples, runs[k].Item1 + 80, 640, f))
                        .Take(2).OrderBy(f => f).ToArray();
                    Assert.Equal(pairs[k], strongest);
                }

                // a held key sounds until it is let go, also when it cuts a key short
                played = PlayTo();
                AudioOutputDeviceManager.Instance.LoadOptionSettings();
                generator.AddDtmfKey(DtmfKeys.one);
                Thread.Sleep(50);
                // Zero is pressed 50 ms into key one's tone and held for 800 ms. A single run of
                // 4000 to 12000 samples (0.5 to 1.5 s) shows that the two tones merged into one
                // sound lasting about as long as the hold, not 100 ms per key.
                generator.KeyDown(DtmfKeys.zero);
                Thread.Sleep(800);
                generator.KeyUp();
                Assert.False(generator.IsActive);
                Thread.Sleep(500);
                List<Tuple<int, int>> held = ToneRuns(Samples(played));
                Assert.Single(held);
                Assert.InRange(held[0].Item2, 4000, 12000);
            }

            // at 44.1 kHz the tone is stereo and lasts its on time
            DataManager.Instance.SettingAudioOutputSampleRate = 44100;
            played = PlayTo();
            try
            {
                using (DtmfGenerator generator = new DtmfGenerator { SampleRate = SampleRatesSupportedType.fortyfourK, OnTime = 50 })
                {
                    generator.AddDtmfKey(DtmfKeys.two);
                    for (int i = 0; i < 100 && generator.IsActive; i++) Thread.Sleep(50);
                    Thread.Sleep(300);
                }
                short[] stereo = Samples(played);
                int loudFrom = Array.FindIndex(stereo, v => Math.Abs((int)v) > 1000);
                int loudTo = Array.FindLastIndex(stereo, v => Math.Abs((int)v) > 1000);
                // 50 ms at 44.1 kHz is 2205 frames, which makes 4410 interleaved samples over two
                // channels. The first and last loud samples fall slightly inside the tone's ends,
                // because edge samples near zero stay below 1000, so the range sits just under
                // 4410.
                Assert.InRange(loudTo - loudFrom, 4300, 4420);                           // 50 ms, two channels
            }
            finally
            {
                DataManager.Instance.Reset();
            }
        }

        /// <summary>
        /// Opens a file input stream with Listen on and reads every frame until Position reaches
        /// Length. It then sleeps 1.5 s so the played frames reach the output file, closes the
        /// stream and returns the samples that were played.
        /// </summary>
        private static short[] Listen(string path, CompandingType companding)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            string played = PlayTo();
            AudioInputFileStream stream = new AudioInputFileStream { AudioCompanding = companding };
            stream.AudioFilePath = path;
            stream.Listen = true;
            stream.Open();
            byte[] frame = new byte[stream.FrameSize];
            while (stream.Position < stream.Length) stream.ReadAudioFrame(frame, 0);
            Thread.Sleep(1500);
            stream.Close();
            return Samples(played);
        }

        [Fact]
        public void ListeningPlaysTheFramesRead()
        {
            short[] source = TestAudio.Sine(8000, 1, 0.3, 500, 0.5);
            string path = TestAudio.WritePcm("listen.wav", 8000, 1, source);
            // companded or not, what is heard is the source as it is
            foreach (CompandingType companding in new[] { CompandingType.none, CompandingType.μ_law })
            {
                short[] samples = Listen(path, companding);
                // Finds where the source's second sample first appears in the played data, then
                // requires the rest of the source to follow unchanged. start > 0 requires
                // something to come before it.
                int start = Array.IndexOf(samples, source[1]);
                Assert.True(start > 0);
                Assert.Equal(source.Skip(1), samples.Skip(start).Take(source.Length - 1));
            }

            // 24 kHz a-law is heard decoded as a-law
            byte[] law = File.ReadAllBytes(TestAudio.WriteALaw("listen.wav", TestAudio.Sine(24000, 1, 0.25, 500, 0.5))).Skip(58).ToArray();
            short[] heard = Listen(TestAudio.WriteALaw("listen2.wav", TestAudio.Sine(24000, 1, 0.25, 500, 0.5)), CompandingType.a_law);
            int first = Array.FindIndex(heard, s => s != 0);
            Assert.True(first >= 0);
            // Compares magnitudes only. Each expected value is the decoded a-law sample's absolute
            // value divided by 8 with integer division, so a decoded -1000 becomes 125. It is
            // matched against the absolute heard samples from the first nonzero one on.
            Assert.Equal(law.Select(b => Math.Abs((int)ALawDecoder.ALawToLinearSample(b)) / 8), heard.Skip(first).Take(law.Length).Select(s => Math.Abs((int)s)));
        }

        [Fact]
        public void MicrophoneFramesCarryTheRecordedBytes()
        {
            DataManager.Instance.Reset();
            string input = TestAudio.TempPath("mic.raw");
            // A ramp of 1000 samples, 0 to 999, stored in the machine's byte order as the recorded
            // input.
            short[] ramp = Enumerable.Range(0, 1000).Select(i => (short)i).ToArray();
            byte[] bytes = new byte[2000];
            Buffer.BlockCopy(ramp, 0, bytes, 0, 2000);
            File.WriteAllBytes(input, bytes);
            Environment.SetEnvironmentVariable("WINMM_STANDIN_IN", input);
            try
            {
                MicrophoneDeviceManager.Instance.LoadOptionSettings();
                AudioInputMicrophoneStream stream = new AudioInputMicrophoneStream();
                stream.Open();
                Assert.True(stream.DataReady);
                // At the reset 8 kHz microphone rate the stream must pick the big-endian 16-bit
                // mono 8 kHz payload.
                Assert.Equal(RtpPayloadType.PCM16bitBigEndianMono8kHz, stream.RtpPayload);
                List<int> values = new List<int>();
                byte[] frame = new byte[stream.FrameSize];
                for (int f = 0; f < 2; f++)
                {
                    stream.ReadAudioFrame(frame, 0);
                    // 800 bytes is 400 samples, or 50 ms at 8 kHz, per frame.
                    Assert.Equal(800, stream.ReadLength);
                    // Rebuilds each value high byte first, so the ramp reads back correctly only
                    // if the stream swapped the recorded bytes into big-endian order.
                    for (int i = 0; i < 800; i += 2) values.Add((frame[i] << 8) | frame[i + 1]);
                }
                // The first value may be anywhere in the ramp. After it, each value must be the
                // previous one plus one, and the modulo lets 999 be followed by 0.
                for (int i = 1; i < values.Count; i++) Assert.Equal((values[i - 1] + 1) % 1000, values[i]);
                stream.Close();
                stream.Dispose();

                // a rate that no payload has leaves no device, and the stream closed
                DataManager.Instance.SettingMicrophoneSampleRate = 11025;
                MicrophoneDeviceManager.Instance.LoadOptionSettings();
                Assert.Null(MicrophoneDeviceManager.Instance.MicrophoneAcquired);
                AudioInputMicrophoneStream none = new AudioInputMicrophoneStream();
                none.Open();
                Assert.False(none.StreamIsOpen);
                Assert.False(none.DataReady);
            }
            finally
            {
                DataManager.Instance.Reset();
                MicrophoneDeviceManager.Instance.Dispose();
            }
        }
    }
}
