namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// RTP payload types (the 7-bit field of the RTP header): the numbers of RFC 3551 where one
    /// exists, dynamic numbers (96-127) for the others.
    /// </summary>
    public enum RtpPayloadType : byte
    {
        /// <summary>PCMU: μ-law, 8 kHz mono</summary>
        μ_law = 0,
        /// <summary>PCMA: a-law, 8 kHz mono</summary>
        a_law = 8,
        /// <summary>L16: 16-bit big-endian PCM, 44.1 kHz stereo</summary>
        PCM = 10,
        /// <summary>MPA: MPEG audio</summary>
        MPEG = 14,
        a_law8bitMono24kHz = 96,
        μ_law8bitMono24kHz = 97,
        PCM16bitBigEndianMono8kHz = 98,
        PCM16bitBigEndianMono24kHz = 99,
        PCM16bitBigEndianStereo48kHz = 100,
        unknown = 127
    }
}
