/*
 * Exercises AudioInputTextToSpeechStream. One test synthesizes speech into PCM and μ-law frames
 * and checks that real sound comes out. The other shows that voice gender, rate and encoding
 * survive both the DataManager settings path and an XML round trip. Options are supplied through
 * FromHashtable as doubles, the same way the settings tests feed JSON numbers.
 */
using System.Collections;
using System.Linq;
using System.Speech.Synthesis;
using NAudio.Codecs;
using NAudio.Telvotec.AudioIo;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    public class TextToSpeechTests
    {
        [Fact]
        public void SpeaksIntoFramesOfThePayload()
        {
            foreach (RtpPayloadType payload in new[] { RtpPayloadType.PCM16bitBigEndianMono8kHz, RtpPayloadType.μ_law })
            {
                AudioInputTextToSpeechStream stream = new AudioInputTextToSpeechStream { TextToSpeech = "one two three" };
                // The payload byte is cast to double because FromHashtable takes numbers as
                // doubles.
                stream.FromHashtable(new Hashtable { { "Encoding", (double)(byte)payload } });
                Assert.Equal(payload, stream.RtpPayload);
                stream.Open();
                Assert.True(stream.DataReady);
                // A three-word phrase should speak for somewhere between half a second and five
                // seconds.
                Assert.InRange(stream.TotalSeconds, 0.5, 5);
                int loud = 0;
                byte[] frame = new byte[stream.FrameSize];
                while (stream.Position < stream.Length)
                {
                    stream.ReadAudioFrame(frame, 0);
                    // Every frame read, including the last one, must report 800 bytes for both
                    // payloads.
                    Assert.Equal(800, stream.ReadLength);
                    for (int i = 0; i < 800; i += 2)
                    {
                        // PCM16 is big-endian, so the high byte comes first. For μ-law each byte
                        // is one sample, so stepping by 2 checks every other sample.
                        int sample = payload == RtpPayloadType.μ_law
                            ? MuLawDecoder.MuLawToLinearSample(frame[i])
                            : (short)((frame[i] << 8) | frame[i + 1]);
                        // 2000 on the 16-bit scale counts as audible. Requiring more than 100 such
                        // samples rules out silent output.
                        if (System.Math.Abs(sample) > 2000) loud++;
                    }
                }
                Assert.True(loud > 100);
                stream.Close();
                Assert.False(stream.StreamIsOpen);
            }
        }

        [Fact]
        public void VoiceAndEncodingSurviveSettingsAndXml()
        {
            DataManager.Instance.Reset();
            AudioInputTextToSpeechStream stream = new AudioInputTextToSpeechStream();
            stream.FromHashtable(new Hashtable
            {
                { "Gender", (double)VoiceGender.Female },
                { "Rate", (double)PromptRate.Slow },
                { "Encoding", (double)(byte)RtpPayloadType.a_law }
            });
            // SaveOptionSettings writes into DataManager.Instance, and a new stream's
            // LoadOptionSettings reads those values back. The Reset calls before and after keep
            // this from affecting other tests.
            stream.SaveOptionSettings();
            AudioInputTextToSpeechStream loaded = new AudioInputTextToSpeechStream();
            loaded.LoadOptionSettings();
            Assert.Equal(VoiceGender.Female, loaded.VoiceGender);
            Assert.Equal(PromptRate.Slow, loaded.VoiceRate);
            Assert.Equal(RtpPayloadType.a_law, loaded.RtpPayload);
            DataManager.Instance.Reset();

            string xml = TestAudio.WriteXml(stream, "AudioInputTextToSpeechStream");
            AudioInputTextToSpeechStream read = new AudioInputTextToSpeechStream();
            TestAudio.ReadXml(read, xml);
            Assert.Equal(VoiceGender.Female, read.VoiceGender);
            Assert.Equal(PromptRate.Slow, read.VoiceRate);
            Assert.Equal(RtpPayloadType.a_law, read.RtpPayload);
            // The a_law payload must also carry through to the System.Speech encoding format.
            Assert.Equal(System.Speech.AudioFormat.EncodingFormat.ALaw, read.EncodingFormat);
        }
    }
}
