using CommonLibrary.IO;

namespace NAudio.Telvotec.Devices
{
    /// <summary>
    /// use as a client of audio services (music on hold, play audio file, etc.) provided by an IDtmfControlInterfaceDevice
    /// </summary>
    public interface IDtmfDevice
    {
        /// <summary>
        /// gets or sets the network protocol type supported by the DTMF device
        /// </summary>
        NetworkProtocolType NetworkProtocol { get; set; }

        /// <summary>
        /// gets or sets the socket timeout in milliseconds
        /// </summary>
        int SocketTimeOut { get; set; }

        /// <summary>
        /// gets or sets the socket send buffer size
        /// </summary>
        int SendBufferSize { get; set; }

        /// <summary>
        /// connects to a DTMF control interface device
        /// </summary>
        /// <param name="ipAddress">the ip address</param>
        /// <param name="port">the port to connect with</param>
        /// <param name="networkProtocolType">the network protocol type to use</param>
        void Connect(string ipAddress, int port, NetworkProtocolType networkProtocolType);
    }
}
