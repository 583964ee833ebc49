namespace CommonLibrary.Protocol
{
    /// <summary>
    /// A command sent to a device, which may wait for the device's answer.
    /// </summary>
    public interface IDeviceCommand : IDeviceMessage
    {
        /// <summary>True while the answer is awaited.</summary>
        bool WaitingForResponse { get; }

        /// <summary>Makes the command ready to be sent again.</summary>
        void Reset();

        /// <summary>
        /// Takes the answer from the count bytes of buffer at startIndex.
        /// </summary>
        /// <returns>The bytes used; 0 while the answer is not complete.</returns>
        int CreateResponse(byte[] buffer, int startIndex, int count);
    }
}
