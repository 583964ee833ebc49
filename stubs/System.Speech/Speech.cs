// Stand-in for System.Speech, which does not exist under Mono (SAPI is a Windows service):
// only the members AudioInputTextToSpeechStream calls. SpeechSynthesizer.Speak hands the text to
// Debian's espeak-ng (voice, speed and amplitude from the prompt) and writes its audio to the
// output stream in the format asked for, converted with NAudio.
using System.Diagnostics;
using System.IO;
using System.Text;
using NAudio.Codecs;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace System.Speech.AudioFormat
{
    public enum EncodingFormat
    {
        Pcm = 1,
        ALaw = 6,
        ULaw = 7
    }

    public class SpeechAudioFormatInfo
    {
        /// <summary>
        /// This stub drops formatSpecificData, whereas System.Speech keeps it with the format.
        /// </summary>
        public SpeechAudioFormatInfo(EncodingFormat encodingFormat, int samplesPerSecond, int bitsPerSample,
            int channelCount, int averageBytesPerSecond, int blockAlign, byte[] formatSpecificData)
        {
            EncodingFormat = encodingFormat;
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = bitsPerSample;
            ChannelCount = channelCount;
            AverageBytesPerSecond = averageBytesPerSecond;
            BlockAlign = blockAlign;
        }

        public EncodingFormat EncodingFormat { get; private set; }
        public int SamplesPerSecond { get; private set; }
        public int BitsPerSample { get; private set; }
        public int ChannelCount { get; private set; }
        public int AverageBytesPerSecond { get; private set; }
        public int BlockAlign { get; private set; }
    }
}

namespace System.Speech.Synthesis
{
    using System.Speech.AudioFormat;

    public enum VoiceGender { NotSet, Male, Female, Neutral }

    public enum VoiceAge { NotSet = 0, Child = 10, Teen = 15, Adult = 30, Senior = 65 }

    public enum PromptEmphasis { NotSet, Strong, Moderate, None, Reduced }

    public enum PromptRate { NotSet, ExtraFast, Fast, Medium, Slow, ExtraSlow }

    public enum PromptVolume { NotSet, Silent, ExtraSoft, Soft, Medium, Loud, ExtraLoud, Default }

    public class PromptStyle
    {
        public PromptEmphasis Emphasis { get; set; }
        public PromptRate Rate { get; set; }
        public PromptVolume Volume { get; set; }
    }

    /// <summary>
    /// Collects the text and the voice, rate and volume it is spoken with (the last ones set win).
    /// </summary>
    public class PromptBuilder
    {
        private readonly StringBuilder text = new StringBuilder();

        internal PromptStyle Style { get; private set; }
        internal VoiceGender Gender { get; private set; }
        internal VoiceAge Age { get; private set; }
        internal int Alternate { get; private set; }
        internal string Text { get { return text.ToString(); } }

        /// <summary>
        /// Styles do not nest in this stub, so the last one started holds for the whole prompt. In
        /// System.Speech a style lasts until its EndStyle.
        /// </summary>
        public void StartStyle(PromptStyle style) { Style = style; }
        public void EndStyle() { }
        public void StartParagraph() { }
        public void EndParagraph() { text.Append('\n'); }
        public void StartSentence() { }
        public void EndSentence() { text.Append(". "); }
        public void EndVoice() { }

        public void StartVoice(VoiceGender gender, VoiceAge age, int voiceAlternate)
        {
            Gender = gender;
            Age = age;
            Alternate = voiceAlternate;
        }

        public void AppendText(string textToSpeak)
        {
            text.Append(textToSpeak);
        }
    }

    public class SpeechSynthesizer : IDisposable
    {
        private Stream output;
        private SpeechAudioFormatInfo format;

        public void SetOutputToAudioStream(Stream audioDestination, SpeechAudioFormatInfo formatInfo)
        {
            output = audioDestination;
            format = formatInfo;
        }

        public void SetOutputToNull()
        {
            output = null;
        }

        public void Speak(PromptBuilder promptBuilder)
        {
            byte[] wave = runEspeak(promptBuilder);
            // With no output set, this stub drops the speech. System.Speech plays it on the
            // default audio device.
            if (output == null)
            {
                return;
            }
            // espeak-ng writes a streaming WAVE header (sizes unknown): 16-bit mono PCM after "data"
            int rate = BitConverter.ToInt32(wave, 24);
            int data = 12;
            while (Encoding.ASCII.GetString(wave, data, 4) != "data")
            {
                data += 8 + BitConverter.ToInt32(wave, data + 4);
            }
            data += 8;
            IWaveProvider speech = new RawSourceWaveStream(new MemoryStream(wave, data, wave.Length - data), new WaveFormat(rate, 16, 1));
            ISampleProvider samples = new WdlResamplingSampleProvider(speech.ToSampleProvider(), format.SamplesPerSecond);
            if (format.ChannelCount == 2)
            {
                samples = new MonoToStereoSampleProvider(samples);
            }
            // The samples are always 16-bit here, whatever BitsPerSample asks for.
            IWaveProvider pcm = new SampleToWaveProvider16(samples);
            byte[] buffer = new byte[pcm.WaveFormat.AverageBytesPerSecond];
            int read;
            while ((read = pcm.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (format.EncodingFormat == EncodingFormat.Pcm)
                {
                    output.Write(buffer, 0, read);
                    continue;
                }
                for (int i = 0; i + 1 < read; i += 2)
                {
                    short sample = BitConverter.ToInt16(buffer, i);
                    output.WriteByte(format.EncodingFormat == EncodingFormat.ULaw
                        ? MuLawEncoder.LinearToMuLawSample(sample)
                        : ALawEncoder.LinearToALawSample(sample));
                }
            }
        }

        public void Dispose()
        {
            output = null;
        }

        private static byte[] runEspeak(PromptBuilder prompt)
        {
            PromptStyle style = prompt.Style ?? new PromptStyle();
            string voice = prompt.Gender == VoiceGender.Female
                ? "en+f" + (1 + Math.Abs(prompt.Alternate) % 5)
                : "en+m" + (1 + Math.Abs(prompt.Alternate) % 8);
            int pitch = prompt.Age == VoiceAge.Child || prompt.Age == VoiceAge.Teen ? 70 : prompt.Age == VoiceAge.Senior ? 35 : 50;
            int[] speeds = { 175, 270, 220, 175, 130, 100 };          // by PromptRate
            int[] amplitudes = { 100, 0, 25, 50, 100, 150, 200, 100 }; // by PromptVolume
            ProcessStartInfo start = new ProcessStartInfo("espeak-ng",
                "--stdout -v " + voice + " -p " + pitch + " -s " + speeds[(int)style.Rate] + " -a " + amplitudes[(int)style.Volume])
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process espeak = Process.Start(start))
            {
                espeak.StandardInput.Write(prompt.Text);
                espeak.StandardInput.Close();
                MemoryStream wave = new MemoryStream();
                espeak.StandardOutput.BaseStream.CopyTo(wave);
                espeak.WaitForExit();
                return wave.ToArray();
            }
        }
    }
}
