using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CommonLibrary.IO
{
    /// <summary>
    /// The network end point of a device, whose address is also kept as the text it was given
    /// (empty until one is set).
    /// </summary>
    public class NetworkDeviceEndPoint : IPEndPoint
    {
        private string addressString;

        public NetworkDeviceEndPoint()
            : base(IPAddress.Any, 0)
        {
            addressString = string.Empty;
        }

        public NetworkDeviceEndPoint(IPAddress address, int port)
            : base(address, port)
        {
            addressString = address.ToString();
        }

        /// <summary>
        /// An IP address or a host name, which is resolved to its first IPv4 address.
        /// </summary>
        public string AddressString
        {
            get { return addressString; }
            set
            {
                addressString = value ?? string.Empty;
                IPAddress address;
                if (IPAddress.TryParse(addressString, out address))
                {
                    Address = address;
                }
                else if (addressString.Length > 0)
                {
                    Address = Dns.GetHostAddresses(addressString).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
            }
        }
    }
}
