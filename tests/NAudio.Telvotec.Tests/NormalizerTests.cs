/*
 * Runs Normalizer stages on generated mono WAV files and measures the output. Stages builds a
 * Normalizer with every stage off and lets the test turn on only the ones under test. Run writes
 * the input, starts the processing, waits up to 30 s for RunWorkerCompleted, and reads the output
 * back as 16-bit samples after checking its sample rate. Peak gives the largest magnitude in a
 * window as a fraction of full scale.
 */
using System;
using System.IO;
using System.Linq;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using System.Threading;
using NAudio.Telvotec.AudioIo;
using NAudio.Telvotec.Dsp;
using NAudio.Wave;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    public class NormalizerTests
    {
        private const int Rate = 24000;

        /// <summary>
        /// Both filter counts are also zeroed, so a stage only takes part when the callback turns
        /// it on.
        /// </summary>
        private static Normalizer Stages(Action<Normalizer> enable)
        {
            Normalizer normalizer = new Normalizer
            {
                ResamplerEnabled = false,
                LowPassFilterEnabled = false,
                LowPassFilterCount = 0,
                HighPassFilterEnabled = false,
                HighPassFilterCount = 0,
                TrimEnabled = false,
                CompressorEnabled = false,
                NormalizerEnabled = false,
                FadeInOutEnabled = false
            };
            enable(normalizer);
            return normalizer;
        }

        private static short[] Run(Normalizer normalizer, short[] input, int rate = Rate, bool inPlace = false)
        {
            // Clears this thread's synchronization context, so the completion event is not posted
            // back to this thread while it waits in WaitOne below.
            SynchronizationContext.SetSynchronizationContext(null);
            normalizer.InputFilePath = TestAudio.WritePcm("in.wav", rate, 1, input);
            // With inPlace set, the output overwrites the input file.
            normalizer.OutputFilePath = inPlace ? normalizer.InputFilePath : TestAudio.TempPath("out.wav");
            ManualResetEvent done = new ManualResetEvent(false);
            normalizer.RunWorkerCompleted += (s, e) => done.Set();
            normalizer.Start();
            Assert.True(done.WaitOne(30000));
            using (WaveFileReader reader = new WaveFileReader(normalizer.OutputFilePath))
            {
                Assert.Equal(rate, reader.WaveFormat.SampleRate);
                // The data bytes are copied straight into 16-bit samples, so the output is read as
                // 16-bit PCM.
                byte[] bytes = new byte[reader.Length];
                reader.Read(bytes, 0, bytes.Length);
                short[] samples = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
                return samples;
            }
        }

        private static double Peak(short[] samples, int from, int count)
        {
            // The cast to int lets Math.Abs take -32768 without overflow. For example, -16384
            // gives 0.5.
            return samples.Skip(from).Take(count).Max(s => Math.Abs((int)s)) / 32768.0;
        }

        private static short[] Join(params short[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        [Fact]
        public void FiltersPassTheirBandAndStopTheOther()
        {
            short[] low = TestAudio.Sine(Rate, 1, 0.5, 300, 0.5);
            short[] high = TestAudio.Sine(Rate, 1, 0.5, 8000, 0.5);
            Action<Normalizer> lowPass = n => { n.LowPassFilterEnabled = true; n.LowPassFilterCutoffFrequency = 2000; };
            Action<Normalizer> highPass = n => { n.HighPassFilterEnabled = true; n.HighPassFilterCutoffFrequency = 2000; };
            // Peaks are measured from 0.1 s for 0.4 s, away from the start of the file. With a
            // 2000 Hz cutoff, a 300 Hz tone at 0.5 passes through the low-pass almost unchanged
            // and an 8000 Hz tone falls below 0.05; the high-pass does the reverse.
            Assert.InRange(Peak(Run(Stages(lowPass), low), 2400, 9600), 0.45, 0.55);
            Assert.InRange(Peak(Run(Stages(lowPass), high), 2400, 9600), 0, 0.05);
            Assert.InRange(Peak(Run(Stages(highPass), high), 2400, 9600), 0.45, 0.55);
            Assert.InRange(Peak(Run(Stages(highPass), low), 2400, 9600), 0, 0.05);
        }

        [Fact]
        public void TrimCompressNormalizeAndFade()
        {
            short[] tone = TestAudio.Sine(Rate, 1, 0.5, 400, 0.5);
            short[] silence = new short[Rate / 2];

            // trim keeps StartSilenceMilliseconds before the sound and StopSilenceMilliseconds after it
            short[] trimmed = Run(Stages(n => n.TrimEnabled = true), Join(silence, silence, tone, silence, silence, silence));
            // The input is 1 s of silence, 0.5 s of tone and 1.5 s of silence. The first sample
            // above 100 must be within 480 samples (20 ms) of 2400, which is 0.1 s of kept lead. A
            // total of 1.0 to 1.2 s leaves 0.4 to 0.6 s of silence after the tone.
            int firstSound = Array.FindIndex(trimmed, s => Math.Abs((int)s) > 100);
            Assert.InRange(firstSound, Rate / 10 - 480, Rate / 10 + 480);
            Assert.InRange(trimmed.Length, Rate * 1.0, Rate * 1.2);

            short[] loud = TestAudio.Sine(Rate, 1, 0.5, 400, 0.9);
            // peaks above the threshold (-15 dB) are reduced, quieter audio passes as it is
            Action<Normalizer> compress = n => { n.CompressorEnabled = true; n.Mix = 1; n.MakeUpGain = 0; n.AttackTime = 0.001; n.ReleaseTime = 0.1; };
            // The window runs 3000 samples from 0.25 s, inside the tone. A 0.9 peak (about -0.9
            // dB) must drop to between 0.05 and 0.5. A 0.1 peak (-20 dB) is below the threshold
            // and stays near 0.1.
            Assert.InRange(Peak(Run(Stages(compress), loud), Rate / 4, Rate / 8), 0.05, 0.5);
            Assert.InRange(Peak(Run(Stages(compress), TestAudio.Sine(Rate, 1, 0.5, 400, 0.1)), Rate / 4, Rate / 8), 0.095, 0.105);

            // A 0.25 peak is scaled up to the 0.8 factor.
            short[] normalized = Run(Stages(n => { n.NormalizerEnabled = true; n.NormalizerFactor = 0.8f; }), TestAudio.Sine(Rate, 1, 0.5, 400, 0.25));
            Assert.InRange(Peak(normalized, 0, normalized.Length), 0.78, 0.81);
            // a mono peak at an odd sample counts too; the file may be its own output
            short[] odd = new short[Rate / 10];
            // The loudest sample is at odd index 3 (0.5 of full scale) and must still be scaled to
            // 0.8, with the result written over the input file.
            odd[3] = 16384;
            odd[4] = 8192;
            Assert.InRange(Peak(Run(Stages(n => { n.NormalizerEnabled = true; n.NormalizerFactor = 0.8f; }), odd, inPlace: true), 0, odd.Length), 0.78, 0.81);

            // Fade = Rate / 20 = 1200 samples, the 50 ms fades. The first and last 120 samples
            // stay below 0.1, the level rises between 600 and 1200, and from 2400 on the 0.9 tone
            // is back to full level. 240 silent samples plus a 480-sample tone make 720 samples,
            // which are kept even though the sound is shorter than a fade.
            short[] faded = Run(Stages(n => { n.FadeInOutEnabled = true; n.FadeIn = 50; n.FadeOut = 50; }), loud);
            int fade = Rate / 20;
            Assert.InRange(Peak(faded, 0, fade / 10), 0, 0.1);
            Assert.True(Peak(faded, fade / 2, fade / 10) < Peak(faded, fade, fade / 10));
            Assert.InRange(Peak(faded, fade * 2, fade), 0.85, 0.95);
            Assert.InRange(Peak(faded, faded.Length - fade / 10, fade / 10), 0, 0.1);
            // sound shorter than the fade after leading silence
            Assert.Equal(720, Run(Stages(n => { n.FadeInOutEnabled = true; n.FadeIn = 50; n.FadeOut = 50; }),
                Join(new short[240], TestAudio.Sine(Rate, 1, 0.02, 400, 0.5))).Length);
        }

        [Fact]
        public void WholeChainSettingsAndMissingInput()
        {
            short[] tone = TestAudio.Sine(Rate, 1, 0.5, 400, 0.3);
            // Default stages with resampling off: 0.5 s of silence, 0.5 s of tone at 0.3 and 1 s
            // of silence (2 s in all) must be trimmed to 0.9 to 1.2 s and raised to a peak of 0.9
            // to 1.0.
            Normalizer chain = new Normalizer { ResamplerEnabled = false };
            short[] output = Run(chain, Join(new short[Rate / 2], tone, new short[Rate]));
            Assert.InRange(output.Length, Rate * 0.9, Rate * 1.2);
            Assert.InRange(Peak(output, 0, output.Length), 0.9, 1.0);

            // SameAsInput keeps the input's format with the resampler on
            short[] narrow = TestAudio.Sine(8000, 1, 0.1, 400, 0.5);
            // With the resampler on but SameAsInput, 8 kHz input must come back sample for sample.
            Assert.Equal(narrow, Run(Stages(n => { n.ResamplerEnabled = true; n.OutputFormat = OutputFormatTypes.SameAsInput; }), narrow, 8000));

            // the default chain's output on speech holds no sample-to-sample jump of the size a 16-bit wrap makes
            MemoryStream speech = new MemoryStream();
            // Speech is rendered into memory as 24 kHz 16-bit mono PCM: 48000 bytes per second,
            // 2-byte blocks.
            using (SpeechSynthesizer synthesizer = new SpeechSynthesizer())
            {
                synthesizer.SetOutputToAudioStream(speech, new SpeechAudioFormatInfo(EncodingFormat.Pcm, Rate, 16, 1, Rate * 2, 2, null));
                PromptBuilder prompt = new PromptBuilder();
                prompt.AppendText("the quick brown fox jumps over the lazy dog");
                synthesizer.Speak(prompt);
            }
            short[] words = new short[speech.Length / 2];
            Buffer.BlockCopy(speech.ToArray(), 0, words, 0, words.Length * 2);
            short[] cleaned = Run(new Normalizer { ResamplerEnabled = false }, Join(new short[Rate], words, new short[Rate * 3 / 2]));
            // The speech is framed by 1 s of silence before and 1.5 s after. No two neighbouring
            // output samples may differ by more than 30000.
            Assert.DoesNotContain(Enumerable.Range(1, cleaned.Length - 1), i => Math.Abs(cleaned[i] - cleaned[i - 1]) > 30000);

            // The shared DataManager instance is reset before the save and again after the load,
            // so the round trip starts from its reset state and leaves it that way.
            DataManager.Instance.Reset();
            Normalizer saved = new Normalizer { FadeIn = 75, Threshold = -20, OutputFormat = OutputFormatTypes.Pcm8000Hz16bitMono };
            // Choosing 8 kHz 16-bit mono output shows up in the rate, bit depth and channel
            // properties. The low-pass cutoff reads 4000 Hz, half of 8000.
            Assert.Equal(SampleRatesSupportedType.eightK, saved.OutputSampleRate);
            Assert.Equal(16, saved.OutputBitDepth);
            Assert.Equal(1, saved.OutputChannelCount);
            Assert.Equal(4000, saved.LowPassFilterCutoffFrequency);
            saved.SaveSettings();
            Normalizer loaded = new Normalizer();
            loaded.LoadSettings();
            Assert.Equal(75, loaded.FadeIn);
            Assert.Equal(-20, loaded.Threshold);
            Assert.Equal(OutputFormatTypes.Pcm8000Hz16bitMono, loaded.OutputFormat);
            DataManager.Instance.Reset();

            // A missing input file makes Start throw FileNotFoundException directly, not later
            // through the completion event.
            Normalizer missing = new Normalizer { InputFilePath = TestAudio.TempPath("none.wav") };
            Assert.Throws<FileNotFoundException>(() => missing.Start());
        }
    }
}
