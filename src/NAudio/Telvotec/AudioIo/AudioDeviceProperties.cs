/*
 * Describes a sound device by number and product name together with the compression and sample
 * rate it is used at, and derives the channel count and RTP payload from those two. The
 * constructor sets PCM at eightK but leaves the payload unknown and the channel count 0 until
 * UpdateProperties runs.
 */
namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// A sound device and the compression and sample rate it is used with, which give the RTP
    /// payload of its audio.
    /// </summary>
    public abstract class AudioDeviceProperties
    {
        protected AudioDeviceProperties(int deviceNumber, string productName)
        {
            DeviceNumber = deviceNumber;
            ProductName = productName;
            CompressionType = CompressionTypesSupportedType.PCM;
            SampleRate = SampleRatesSupportedType.eightK;
            RtpPayload = RtpPayloadType.unknown;
        }

        public int DeviceNumber { get; private set; }

        public string ProductName { get; private set; }

        public CompressionTypesSupportedType CompressionType { get; private set; }

        public SampleRatesSupportedType SampleRate { get; private set; }

        /// <summary>2 for PCM at 44.1 and 48 kHz, else 1.</summary>
        public int ChannelCount { get; private set; }

        /// <summary>The payload of the compression at the sample rate; unknown if there is none.</summary>
        public RtpPayloadType RtpPayload { get; private set; }

        public void UpdateProperties(CompressionTypesSupportedType compressionType, SampleRatesSupportedType sampleRate)
        {
            CompressionType = compressionType;
            SampleRate = sampleRate;
            // Only PCM at fortyfourK or fortyeightK is stereo; every other pair of compression and
            // rate is mono.
            bool stereo = compressionType == CompressionTypesSupportedType.PCM &&
                (sampleRate == SampleRatesSupportedType.fortyfourK || sampleRate == SampleRatesSupportedType.fortyeightK);
            ChannelCount = stereo ? 2 : 1;
            // Pairs with no matching case below keep unknown: μ_law at fortyfourK gives unknown
            // with one channel, while a_law at twentyfourK gives a_law8bitMono24kHz.
            RtpPayload = RtpPayloadType.unknown;
            switch (compressionType)
            {
                case CompressionTypesSupportedType.μ_law:
                    if (sampleRate == SampleRatesSupportedType.eightK) RtpPayload = RtpPayloadType.μ_law;
                    if (sampleRate == SampleRatesSupportedType.twentyfourK) RtpPayload = RtpPayloadType.μ_law8bitMono24kHz;
                    break;
                case CompressionTypesSupportedType.a_law:
                    if (sampleRate == SampleRatesSupportedType.eightK) RtpPayload = RtpPayloadType.a_law;
                    if (sampleRate == SampleRatesSupportedType.twentyfourK) RtpPayload = RtpPayloadType.a_law8bitMono24kHz;
                    break;
                case CompressionTypesSupportedType.PCM:
                    if (sampleRate == SampleRatesSupportedType.eightK) RtpPayload = RtpPayloadType.PCM16bitBigEndianMono8kHz;
                    if (sampleRate == SampleRatesSupportedType.twentyfourK) RtpPayload = RtpPayloadType.PCM16bitBigEndianMono24kHz;
                    if (sampleRate == SampleRatesSupportedType.fortyfourK) RtpPayload = RtpPayloadType.PCM;
                    if (sampleRate == SampleRatesSupportedType.fortyeightK) RtpPayload = RtpPayloadType.PCM16bitBigEndianStereo48kHz;
                    break;
            }
        }

        /// <summary>
        /// Equality compares the concrete type, device number, product name, compression and sample
        /// rate; channel count and payload follow from the last two, so they need no separate
        /// check.
        /// </summary>
        public override bool Equals(object obj)
        {
            AudioDeviceProperties other = obj as AudioDeviceProperties;
            return other != null && other.GetType() == GetType() && other.DeviceNumber == DeviceNumber &&
                other.ProductName == ProductName && other.CompressionType == CompressionType && other.SampleRate == SampleRate;
        }

        public override int GetHashCode()
        {
            // Equal objects share DeviceNumber, so hashing on it alone stays consistent with
            // Equals.
            return DeviceNumber;
        }

        public override string ToString()
        {
            return ProductName;
        }
    }
}
