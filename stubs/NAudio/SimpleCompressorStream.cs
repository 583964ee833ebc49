// Stand-in for NAudio.Wave.SimpleCompressorStream, which NAudio 1.10 no longer has: a WaveStream
// that hands the work to NAudio 1.10's SimpleCompressorEffect and keeps the source's format
// (16-bit PCM or IEEE float). Compiled into NAudio.Telvotec.
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public class SimpleCompressorStream : WaveStream
    {
        private readonly WaveStream sourceStream;
        private readonly SimpleCompressorEffect compressor;
        private readonly IWaveProvider output;

        public SimpleCompressorStream(WaveStream sourceStream)
        {
            this.sourceStream = sourceStream;
            compressor = new SimpleCompressorEffect(sourceStream.ToSampleProvider());
            if (sourceStream.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                output = new SampleToWaveProvider(compressor);
            }
            else
            {
                output = new SampleToWaveProvider16(compressor);
            }
        }

        public double MakeUpGain
        {
            get { return compressor.MakeUpGain; }
            set { compressor.MakeUpGain = value; }
        }

        public double Threshold
        {
            get { return compressor.Threshold; }
            set { compressor.Threshold = value; }
        }

        public double Ratio
        {
            get { return compressor.Ratio; }
            set { compressor.Ratio = value; }
        }

        public double Attack
        {
            get { return compressor.Attack; }
            set { compressor.Attack = value; }
        }

        public double Release
        {
            get { return compressor.Release; }
            set { compressor.Release = value; }
        }

        public bool Enabled
        {
            get { return compressor.Enabled; }
            set { compressor.Enabled = value; }
        }

        public override WaveFormat WaveFormat
        {
            get { return output.WaveFormat; }
        }

        public override long Length
        {
            get { return sourceStream.Length; }
        }

        public override long Position
        {
            get { return sourceStream.Position; }
            set { sourceStream.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return output.Read(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                sourceStream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
