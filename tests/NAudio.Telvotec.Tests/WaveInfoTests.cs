/*
 * Tests WaveInfo and WaveFileInfo header parsing on files written by TestAudio and on a hand-built
 * RIFF stream. The tests check the format fields, duration, the offset where audio data starts,
 * and the RTP payload derived from the format. They also cover rejecting a non-WAVE RIFF stream or
 * a null stream, and skipping unknown chunks placed before the data.
 */
using System.IO;
using System.Linq;
using System.Text;
using NAudio.Telvotec.AudioIo;
using NAudio.Telvotec.mp3info;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    public class WaveInfoTests
    {
        [Fact]
        public void HeaderGivesFormatDurationAndPayload()
        {
            string mono = TestAudio.WritePcm("mono.wav", 8000, 1, TestAudio.Sine(8000, 1, 0.5, 440, 0.5));
            WaveFileInfo info = new WaveFileInfo(mono);
            Assert.Equal(mono, info.FileName);
            Assert.Equal(CompressionCodeType.PCM, info.CompressionCode);
            Assert.Equal(1, info.NumberOfChannels);
            Assert.Equal(8000u, info.SampleRate);
            Assert.Equal(2, info.BytesPerSample);
            Assert.Equal(0.5f, info.Duration, 3);
            // The offset is 12 bytes of RIFF header, 26 for the fmt chunk with its header, and 8
            // for the data chunk header.
            Assert.Equal(46, info.AudioStartIndex);     // NAudio writes an 18-byte fmt chunk
            Assert.Equal(RtpPayloadType.PCM16bitBigEndianMono8kHz, info.RtpPayload);

            string stereo = TestAudio.WritePcm("stereo.wav", 48000, 2, TestAudio.Sine(48000, 2, 0.25, 440, 0.5));
            using (FileStream stream = File.OpenRead(stereo))
            {
                WaveInfo stereoInfo = new WaveInfo(stream);
                // Parsing the header must leave the stream back at position 0.
                Assert.Equal(0, stream.Position);
                Assert.Equal(RtpPayloadType.PCM16bitBigEndianStereo48kHz, stereoInfo.RtpPayload);
                Assert.Equal(0.25f, stereoInfo.Duration, 3);
                // 48000 Hz × 2 channels × 2 bytes gives 192000.
                Assert.Equal(192000u, stereoInfo.AverageBytesPerSecond);
            }

            WaveFileInfo law = new WaveFileInfo(TestAudio.WriteMuLaw("law.wav", TestAudio.Sine(8000, 1, 1.0, 440, 0.5)));
            Assert.Equal(CompressionCodeType.μ_law, law.CompressionCode);
            Assert.Equal(RtpPayloadType.μ_law, law.RtpPayload);
            Assert.Equal(1.0f, law.Duration, 3);
            Assert.Equal(150.0, law.FrameDuration, 3);
        }

        [Fact]
        public void RiffThatIsNotWaveIsRejected()
        {
            // The stream has a valid RIFF tag but the form type "AVI ", so it is rejected as
            // invalid data rather than read as a wave file.
            byte[] avi = { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 4, 0, 0, 0, (byte)'A', (byte)'V', (byte)'I', (byte)' ' };
            Assert.Throws<InvalidDataException>(() => new WaveInfo(new MemoryStream(avi)));
            Assert.Throws<System.ArgumentNullException>(() => new WaveInfo(null));
        }

        [Fact]
        public void ChunksBeforeTheDataAreSteppedOver()
        {
            MemoryStream file = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(file);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is 1672 total bytes minus the 8-byte RIFF header.
            writer.Write(1664);
            writer.Write(Encoding.ASCII.GetBytes("WAVEJUNK"));
            writer.Write(8);
            writer.Write(new byte[8]);
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            // The five ints are the fmt chunk's size (16) followed by its 16-byte body.
            writer.Write(new int[] { 16, 0x10001, 8000, 16000, 0x100002 }.SelectMany(System.BitConverter.GetBytes).ToArray());
            writer.Write(Encoding.ASCII.GetBytes("cue "));
            writer.Write(4);
            writer.Write(0);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(1600);
            writer.Write(new byte[1600]);
            file.Position = 0;
            WaveInfo info = new WaveInfo(file);
            Assert.Equal(RtpPayloadType.PCM16bitBigEndianMono8kHz, info.RtpPayload);
            // 1600 data bytes at the 16000 bytes per second given in fmt make 0.1 s.
            Assert.Equal(0.1f, info.Duration, 3);
            // The offset is 12 (RIFF header) + 16 (JUNK) + 24 (fmt) + 12 (cue) + 8 (data header).
            Assert.Equal(72, info.AudioStartIndex);
            Assert.StartsWith("52494646", info.Header);                  // each ID as it stands in the file
            // The skipped JUNK chunk's ID must still appear in Header.
            Assert.Contains("4A554E4B", info.Header);
        }
    }
}
