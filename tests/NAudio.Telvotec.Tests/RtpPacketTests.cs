/*
 * Checks how AudioOutputStream builds, advances, resets and parses RTP headers, and the static
 * helpers for frame size, block align and detecting a file's payload type. A packet for sip starts
 * with a full header and the marker bit set. Each UpdateRtpHeader call stamps the timestamp,
 * raises the sequence number and clears the marker, and Reset returns to the starting state.
 */
using CommonLibrary.IO;
using NAudio.Telvotec.AudioIo;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    public class RtpPacketTests
    {
        [Fact]
        public void HeaderFieldsSequenceAndReset()
        {
            AudioOutputStream packet = new AudioOutputStream(NetworkProtocolType.sip);
            packet.RtpPayload = RtpPayloadType.μ_law;
            byte[] b = packet.Buffer;
            // The top two bits of byte 0 hold the RTP version, 2 here.
            Assert.Equal(0x80, b[0]);            // version 2, no padding, extension or CSRC
            Assert.Equal(0x80, b[1]);            // marker set, payload 0
            // Bytes 8 to 11, the RTP SSRC field, hold this fixed value in a new packet.
            Assert.Equal(new byte[] { 0x7A, 0x06, 0xA2, 0x73 }, new[] { b[8], b[9], b[10], b[11] });
            Assert.Equal(AudioOutputStream.RTP_HEADER_SIZE, packet.DataOffset);

            // Two updates: the marker is cleared and the sequence reaches 2. Bytes 2 and 3 hold it
            // big-endian (0, 2), and bytes 4 to 7 hold timestamp 0x01020504 as 1, 2, 5, 4.
            packet.UpdateRtpHeader(0x01020304);
            packet.UpdateRtpHeader(0x01020504);
            Assert.False(packet.RtpMarker);
            Assert.Equal(0x00, b[1]);
            Assert.Equal(2, packet.RtpSequenceNumber);
            Assert.Equal(new byte[] { 0, 2, 1, 2, 5, 4 }, new[] { b[2], b[3], b[4], b[5], b[6], b[7] });

            // Switching to MPEG moves DataOffset to the MP3 header size.
            packet.RtpPayload = RtpPayloadType.MPEG;
            Assert.Equal(AudioOutputStream.RTP_MP3_HEADER_SIZE, packet.DataOffset);
            b[20] = 0x55;
            // Reset zeroes the sequence, sets the marker, keeps the payload type and clears the
            // buffer byte set at index 20.
            packet.Reset();
            Assert.Equal(0, packet.RtpSequenceNumber);
            Assert.True(packet.RtpMarker);
            Assert.Equal(RtpPayloadType.MPEG, packet.RtpPayload);
            Assert.Equal(0, b[20]);

            // a received packet: CSRC count 1 moves the audio start
            byte[] received = new byte[40];
            // 0x81 is version 2 with a CSRC count of 1. One 4-byte CSRC after the 12-byte header
            // puts the audio at 16.
            received[0] = 0x81;
            received[1] = (byte)RtpPayloadType.a_law;
            AudioOutputStream parsed = new AudioOutputStream(received);
            Assert.Equal(RtpPayloadType.a_law, parsed.RtpPayload);
            Assert.Equal(16, parsed.DataOffset);

            // A plain TCP stream has no RTP header, so audio starts at 0.
            Assert.Equal(0, new AudioOutputStream(NetworkProtocolType.Tcp).DataOffset);
        }

        [Fact]
        public void FrameSizesBlockAlignAndFilePayloads()
        {
            // μ-law at 8 kHz is 800 bytes, one byte per sample. 16-bit PCM at 24 kHz is 600 bytes,
            // or 300 samples. a-law at 48 kHz is out of range and throws.
            Assert.Equal(800, AudioOutputStream.GetFrameSize(CompressionTypesSupportedType.μ_law, SampleRatesSupportedType.eightK));
            Assert.Equal(600, AudioOutputStream.GetFrameSize(CompressionTypesSupportedType.PCM, SampleRatesSupportedType.twentyfourK));
            Assert.Throws<System.ArgumentOutOfRangeException>(() =>
                AudioOutputStream.GetFrameSize(CompressionTypesSupportedType.a_law, SampleRatesSupportedType.fortyeightK));
            Assert.Equal(1200, AudioOutputStream.GetFrameSize(RtpPayloadType.PCM16bitBigEndianStereo48kHz));
            // MPEG reports 0 because its frame size comes from the frame headers.
            Assert.Equal(0, AudioOutputStream.GetFrameSize(RtpPayloadType.MPEG));
            // 16-bit stereo PCM at 48 kHz uses 4-byte blocks, and a-law uses single bytes.
            Assert.Equal(4, AudioOutputStream.GetBlockAlign(CompressionTypesSupportedType.PCM, SampleRatesSupportedType.fortyeightK));
            Assert.Equal(1, AudioOutputStream.GetBlockAlign(CompressionTypesSupportedType.a_law, SampleRatesSupportedType.eightK));

            // 8 kHz mono PCM maps to its own type, μ-law to μ_law, and 44.1 kHz stereo to generic
            // PCM. 22.05 kHz mono and a missing file both give unknown rather than throwing.
            Assert.Equal(RtpPayloadAllType.PCM16bitBigEndianMono8kHz, AudioOutputStream.GetRtpPayload(
                TestAudio.WritePcm("m.wav", 8000, 1, TestAudio.Sine(8000, 1, 0.1, 440, 0.5))));
            Assert.Equal(RtpPayloadAllType.μ_law, AudioOutputStream.GetRtpPayload(
                TestAudio.WriteMuLaw("u.wav", TestAudio.Sine(8000, 1, 0.1, 440, 0.5))));
            Assert.Equal(RtpPayloadAllType.PCM, AudioOutputStream.GetRtpPayload(
                TestAudio.WritePcm("cd.wav", 44100, 2, new short[8])));
            Assert.Equal(RtpPayloadAllType.unknown, AudioOutputStream.GetRtpPayload(
                TestAudio.WritePcm("s.wav", 22050, 1, TestAudio.Sine(22050, 1, 0.1, 440, 0.5))));
            Assert.Equal(RtpPayloadAllType.unknown, AudioOutputStream.GetRtpPayload(TestAudio.TempPath("missing.wav")));
        }
    }
}
