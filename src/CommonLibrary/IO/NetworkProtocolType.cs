namespace CommonLibrary.IO
{
    /// <summary>
    /// Transport of a device link: sip carries RTP over UDP, Tcp a stream, file no network.
    /// </summary>
    public enum NetworkProtocolType
    {
        None = 0,
        Tcp = 1,
        sip = 2,
        file = 3
    }
}
