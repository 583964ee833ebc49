/*
 * Checks two wave helpers. ChannelVolumeSampleProvider applies a separate gain to each interleaved
 * channel. InfoChunk stores its text as UTF-8 bytes and returns it unchanged.
 */
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    public class WaveHelpersTests
    {
        [Fact]
        public void ChannelVolumeScalesEachChannel()
        {
            BufferedWaveProvider source = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(8000, 2));
            // These are two stereo frames: (0.5, 0.5) and (-0.4, -0.4).
            float[] input = { 0.5f, 0.5f, -0.4f, -0.4f };
            byte[] bytes = new byte[input.Length * 4];
            // BlockCopy takes the raw bytes of the floats, 4 per value, to match the IEEE float
            // format of the buffer.
            System.Buffer.BlockCopy(input, 0, bytes, 0, bytes.Length);
            source.AddSamples(bytes, 0, bytes.Length);
            ChannelVolumeSampleProvider volume = new ChannelVolumeSampleProvider(source.ToSampleProvider());
            volume.ChannelsVolumes[0] = 0.5f;
            volume.ChannelsVolumes[1] = 0f;

            float[] output = new float[4];
            Assert.Equal(4, volume.Read(output, 0, 4));
            // Left is halved (0.5→0.25, -0.4→-0.2) and right is muted.
            Assert.Equal(new[] { 0.25f, 0f, -0.2f, 0f }, output);
        }

        [Fact]
        public void InfoChunkHoldsUtf8DataAndDataIdentifier()
        {
            InfoChunk chunk = new InfoChunk("IARTé");
            Assert.Equal(Encoding.UTF8.GetBytes("IARTé"), chunk.GetData());
            // Four ASCII bytes plus two for é make 6 bytes, more than the 5 characters.
            Assert.Equal(6, chunk.GetData().Length);
            Assert.Equal("IARTé", chunk.GetInfo());
        }
    }
}
