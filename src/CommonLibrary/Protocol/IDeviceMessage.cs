namespace CommonLibrary.Protocol
{
    /// <summary>
    /// A message to or from a device.
    /// </summary>
    public interface IDeviceMessage
    {
        /// <summary>The bytes sent.</summary>
        byte[] Data { get; }

        int DataLength { get; }

        /// <summary>Readable form of the message.</summary>
        string Message { get; }
    }
}
