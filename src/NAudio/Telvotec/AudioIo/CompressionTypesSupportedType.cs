namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// Sample encodings that a device can send.
    /// </summary>
    public enum CompressionTypesSupportedType
    {
        PCM = 0,
        μ_law = 1,
        a_law = 2
    }
}
