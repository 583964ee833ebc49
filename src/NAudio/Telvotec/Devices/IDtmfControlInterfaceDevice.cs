using CommonLibrary.BaseTypes;
using CommonLibrary.Devices;
using CommonLibrary.IO;

namespace NAudio.Telvotec.Devices
{
    /// <summary>
    /// represents a DTMF control interface device
    /// </summary>
    public interface IDtmfControlInterfaceDevice : IControlInterfaceDevice
    {
        /// <summary>
        /// gets or sets the Mac Address of the communicating device
        /// </summary>
        string MacAddress { get; set; }

        /// <summary>
        /// gets or sets the configured web page port
        /// </summary>
        int WebPagePort { get; set; }

        /// <summary>
        /// gets or sets the network end point of the dtmf control interface device
        /// </summary>
        NetworkDeviceEndPoint RemoteEndPoint { get; set; }

        /// <summary>
        /// gets or sets the configured remote IP address of the communicating device
        /// </summary>
        string RemoteIpAddress { get; set; }

        /// <summary>
        /// gets or sets the configured remote port for the communicating device
        /// </summary>
        int RemotePort { get; set; }

        /// <summary>
        /// gets or sets the network protocol type supported by the DTMF control interface device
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
    }
}
