using CommonLibrary.BaseTypes;
using CommonLibrary.IO;

namespace NAudio.Telvotec.IO
{
    /// <summary>
    /// defines contract for a DTMF client interface port
    /// </summary>
    public interface IInterfaceDtmf : IInterfacePort
    {
        /// <summary>
        /// gets or sets the loopback value whether or not to detect RTP packets on the loopback port
        /// </summary>
        bool Loopback { get; set; }

        /// <summary>
        /// gets or sets the network protocol type supported by the DTMF control interface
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
        /// gets or sets the end point of the remote DTMF device
        /// </summary>
        NetworkDeviceEndPoint RemoteEndPoint { get; set; }

        /// <summary>
        /// gets or sets the remote DTMF device IP address
        /// </summary>
        string RemoteIpAddress { get; set; }

        /// <summary>
        /// gets or sets the remote port of the DTMF device
        /// </summary>
        int RemotePort { get; set; }

        /// <summary>
        /// connects to an IP address using the port.<br />
        /// THIS MUST BE CALLED AFTER CreateRtpSocket().
        /// </summary>
        /// <param name="ipAddress">the remote IP address to connect the UDP socket to</param>
        /// <param name="port">the remote port</param>
        void Connect(string ipAddress, int port);
    }
}
