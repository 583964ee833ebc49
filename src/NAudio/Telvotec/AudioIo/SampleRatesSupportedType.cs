namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// Sample rates that a device can send, in Hz.
    /// </summary>
    public enum SampleRatesSupportedType
    {
        eightK = 8000,
        twentyfourK = 24000,
        fortyfourK = 44100,
        fortyeightK = 48000
    }
}
