namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// The RTP payload that an audio file would be sent as; same numbers as RtpPayloadType.
    /// </summary>
    public enum RtpPayloadAllType : byte
    {
        μ_law = RtpPayloadType.μ_law,
        a_law = RtpPayloadType.a_law,
        PCM = RtpPayloadType.PCM,
        MPEG = RtpPayloadType.MPEG,
        a_law8bitMono24kHz = RtpPayloadType.a_law8bitMono24kHz,
        μ_law8bitMono24kHz = RtpPayloadType.μ_law8bitMono24kHz,
        PCM16bitBigEndianMono8kHz = RtpPayloadType.PCM16bitBigEndianMono8kHz,
        PCM16bitBigEndianMono24kHz = RtpPayloadType.PCM16bitBigEndianMono24kHz,
        PCM16bitBigEndianStereo48kHz = RtpPayloadType.PCM16bitBigEndianStereo48kHz,
        unknown = RtpPayloadType.unknown
    }
}
