/*
 * Provides a network port that carries DTMF audio bytes to a remote host over a TCP or UDP socket.
 * A loopback mode binds a local socket and sends datagrams with SendTo instead of connecting. The
 * remote address, port and protocol live in one endpoint object owned by the instance. Their
 * setters store values directly while disconnected; while connected they close the link and call
 * the base class's Connect again. OpenConnection builds and configures the socket, waits up to
 * SocketTimeOut for an asynchronous connect, and joins multicast groups. Settings round-trip
 * through XML elements and hashtable entries that share the same key names.
 */
#region Using Directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

using CommonLibrary;
using CommonLibrary.BaseTypes;
using CommonLibrary.IO;
using CommonLibrary.Protocol.JSON;

using NAudio.Telvotec.Dsp;
using NAudio.Telvotec.IO;
using NAudio.Wave;

#endregion

namespace NAudio.Telvotec.IO
{
    /// <summary>
    /// A port whose socket settings can only change while disconnected, except MulticastTimeToLive,
    /// which is pushed to any live socket immediately, and the endpoint and protocol setters, which
    /// reopen the connection themselves.
    /// </summary>
    [XmlRoot("InterfaceDtmf")]
    public class InterfaceDtmf
        : InterfacePort
        , IInterfaceDtmf
    {
        #region Constants

        /// <summary>
        /// Prefix for every trace message this class writes, so log lines read
        /// "InterfaceDtmf::Method: detail".
        /// </summary>
        private const string className = "InterfaceDtmf";

        private const string DEFAULT_DESCRIPTION = "DTMF audio interface";

        /// <summary>
        /// Milliseconds; used for the socket's send and receive timeouts and for how long
        /// OpenConnection waits for a connect, so 3000 gives "3.00 seconds" in its failure message.
        /// </summary>
        public const int    DEFAULT_SOCKET_TIMEOUT         = 3000;
        /// <summary>
        /// Bytes given to Socket.SendBufferSize when a socket is opened; 1 * 1024 = 1024.
        /// </summary>
        public const int    DEFAULT_SOCKET_SEND_BUFFER_SIZE = (1 * 1024);
        /// <summary>
        /// InitializeProperties does not use this; it starts networkProtocol at None, which
        /// OpenConnection rejects, so a protocol must be chosen before connecting.
        /// </summary>
        public const NetworkProtocolType
                            DEFAULT_NETWORK_PROTOCOL = NetworkProtocolType.Tcp;

        /// <summary>
        /// Hop limit applied to multicast datagrams, both when OpenConnection joins a group and
        /// when MulticastTimeToLive changes on a live socket.
        /// </summary>
        private const int   DEFAULT_MULTICAST_TTL   = 64;

        // Trace event identifiers.
        private const int   TRACE_ID_ERROR   = 2;
        /// <summary>
        /// Distinct power-of-two event ids passed to Debugging.TRACE_EVENT to tag the kind of each
        /// trace message.
        /// </summary>
        private const int   TRACE_ID_WARNING = 4;
        private const int   TRACE_ID_STATUS  = 8;
        private const int   TRACE_ID_METHODS = 16;
        private const int   TRACE_ID_STOP    = 512;

        // XML attributes.
        protected const string XML_RemoteIpAddress  = "IpAddress";
        /// <summary>
        /// These names serve both as XML element names in WriteXml and ParseXml and as keys in
        /// ToHashtable and FromHashtable, so renaming one changes both formats.
        /// </summary>
        protected const string XML_RemotePort       = "Port";
        protected const string XML_NetworkProtocol  = "Protocol";
        protected const string XML_SocketTimeOut    = "SocketTimeout";
        protected const string XML_SendBufferSize   = "Buffer";
        protected const string XML_MulticastTimeToLive = "MTTL";

        #endregion

        #region Fields

        // Multicast time-to-live (TTL) value.
        private int                 multicastTimeToLive;

        /// <summary>
        /// When true the socket is bound to RemoteEndPoint rather than connected, Connected reads
        /// IsBound, and sends go out with SendTo.
        /// </summary>
        private bool                loopback;

        /// <summary>
        /// ReceiveLock serializes onAsynDataReceive callbacks; SendLock keeps two sendSynchronously
        /// calls from writing to the socket at the same time.
        /// </summary>
        protected object            ReceiveLock;
        protected object            SendLock;

        /// <summary>
        /// Null until OpenConnection creates it; CloseConnection, Dispose and Reconnect set it back
        /// to null.
        /// </summary>
        private Socket              socket;
        private NetworkProtocolType networkProtocol;

        // The underlying value of the RemoteEndPoint property.
        private NetworkDeviceEndPoint
                                    remoteEndPoint;

        /// <summary>
        /// Backing field for SocketTimeOut, in milliseconds.
        /// </summary>
        private int                 socketTimeOut;

        /// <summary>
        /// Backing field for SendBufferSize, in bytes.
        /// </summary>
        private int                 sendBufferSize;

        /// <summary>
        /// Built once in InitializeProperties so every BeginSend and BeginReceive reuses the same
        /// delegates.
        /// </summary>
        private AsyncCallback       asyncSendCallback;
        private AsyncCallback       asyncReceiveCallback;

        /// <summary>
        /// Created lazily just before an asynchronous send or connect, then disposed and set to
        /// null by the matching wait method, so each operation gets a fresh event.
        /// </summary>
        private ManualResetEvent    sendDone;
        private ManualResetEvent    connectDone;

        #endregion

        #region Properties

        /// <summary>
        /// Guarded setter: swapping the socket is refused while Connected; Reconnect and
        /// OpenConnection clear it only after the link is down.
        /// </summary>
        [XmlIgnore]
        protected Socket Socket
        {
            get
            {
                return socket;
            }

            set
            {
                // A null socket or a closed one reads as not Connected, so assigning null after
                // Close passes this check.
                if (Connected)
                {
                    throw new InvalidOperationException("Socket properties cannot be changed when socket is connected (Socket). Call Close() first.");
                }

                socket = value;
            }
        }

        /// <summary>
        /// Result of the last Write: the byte count on success, 0 when the send failed or was
        /// short, and -1 when there was no socket.
        /// </summary>
        [XmlIgnore]
        public int BytesSent
        {
            get;
            protected set;
        }

        /// <summary>
        /// Chooses bind-and-SendTo mode instead of connect-and-Send; OpenConnection reads it, so
        /// change it before connecting.
        /// </summary>
        [XmlIgnore]
        public bool Loopback
        {
            get
            {
                return loopback;
            }

            set
            {
                // PropertyChanged is raised only when the value actually changes; setting the same
                // value is silent.
                if (loopback != value)
                {
                    loopback = value;

                    OnPropertyChanged("Loopback");
                }
            }
        }

        /// <summary>
        /// Written to XML under the element "Protocol" and parsed back from its enum name.
        /// </summary>
        [XmlElement(XML_NetworkProtocol, IsNullable = false)]
        public virtual NetworkProtocolType NetworkProtocol
        {
            get
            {
                return networkProtocol;
            }

            set
            {
                if (networkProtocol != value)
                {
                    // setNetworkProtocol closes and reopens the link if it is up, so this
                    // assignment can block for up to SocketTimeOut.
                    setNetworkProtocol(value);

                    OnPropertyChanged("NetworkProtocol");
                }
            }
        }

        /// <summary>
        /// A bound UDP socket in loopback mode never connects, so IsBound stands in for Connected
        /// there; Socket.Connected only reflects the outcome of the last operation, not the live
        /// state of the peer.
        /// </summary>
        [XmlIgnore]
        public override bool Connected
        {
            get
            {
                if (Socket == null)
                {
                    return false;
                }
                else if (Loopback)
                {
                    return Socket.IsBound;
                }
                else
                    return Socket.Connected;
            }
        }

        /// <summary>
        /// Applied to the socket only inside OpenConnection, which is why the setter throws while
        /// connected instead of silently having no effect.
        /// </summary>
        [XmlElement(XML_SocketTimeOut, IsNullable = false)]
        public int SocketTimeOut
        {
            get
            {
                return socketTimeOut;
            }

            set
            {
                if (Connected)
                {
                    throw new InvalidOperationException("Socket properties cannot be changed when socket is connected (TimeOut). Call Close() first.");
                }

                if (socketTimeOut != value)
                {
                    socketTimeOut = value;

                    OnPropertyChanged("SocketTimeOut");
                }
            }
        }

        /// <summary>
        /// Like SocketTimeOut, read only when OpenConnection configures a new socket; the setter
        /// throws while connected.
        /// </summary>
        [XmlElement(XML_SendBufferSize, IsNullable = false)]
        public int SendBufferSize
        {
            get
            {
                return sendBufferSize;
            }

            set
            {
                if (Connected)
                {
                    throw new InvalidOperationException("Socket properties cannot be changed when socket is connected (SendBufferSize). Call Close() first.");
                }

                if (sendBufferSize != value)
                {
                    sendBufferSize = value;

                    OnPropertyChanged("SendBufferSize");
                }
            }
        }

        /// <summary>
        /// Not serialized directly; its address and port persist through the RemoteIpAddress and
        /// RemotePort elements.
        /// </summary>
        [XmlIgnore]
        public virtual NetworkDeviceEndPoint RemoteEndPoint
        {
            get
            {
                return remoteEndPoint;
            }

            set
            {
                // Reference comparison through object, so any other instance, even one with the
                // same address and port, goes through setRemoteEndPoint. That method copies
                // address and port into the existing endpoint instead of storing value, so the
                // getter keeps returning this instance's own object.
                if ((object)remoteEndPoint != (object)value)
                {
                    setRemoteEndPoint(value);

                    OnPropertyChanged("RemoteEndPoint");
                }
            }
        }

        /// <summary>
        /// Reads and writes the endpoint's AddressString; returns an empty string when there is no
        /// endpoint, which OpenConnection then rejects.
        /// </summary>
        [XmlElement(XML_RemoteIpAddress, IsNullable = false)]
        public virtual string RemoteIpAddress
        {
            get
            {
                if ((object)RemoteEndPoint == null)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING, className + "::RemoteIpAddress.get: networkDeviceEndPoint == null");

                    return string.Empty;
                }

                return RemoteEndPoint.AddressString;
            }

            set
            {
                if ((object)RemoteEndPoint == null)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING, className + "::RemoteIpAddress.set: networkDeviceEndPoint == null");
                }
                else if (RemoteEndPoint.AddressString != value)
                {
                    // Reached only when the address differs; with no endpoint the setter just logs
                    // and the value is dropped.
                    setRemoteIpAddress(value);

                    OnPropertyChanged("RemoteIpAddress");
                }
            }
        }


        /// <summary>
        /// The port is read and written through an IPEndPoint cast of the endpoint; -1 is returned
        /// when there is no endpoint, which fails OpenConnection's range check.
        /// </summary>
        [XmlElement(XML_RemotePort, IsNullable = false)]
        public virtual int RemotePort
        {
            get
            {
                if ((object)RemoteEndPoint == null)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING, className + "::Port.get: networkDeviceEndPoint == null");

                    return -1;
                }

                return ((IPEndPoint)RemoteEndPoint).Port;
            }

            set
            {
                if ((object)RemoteEndPoint == null)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING, className + "::Port.set: networkDeviceEndPoint == null");
                }
                else if (((IPEndPoint)RemoteEndPoint).Port != value)
                {
                    // As with the address, a changed port on a live connection closes and
                    // reconnects inside setRemotePort.
                    setRemotePort(value);

                    OnPropertyChanged("RemotePort");
                }
            }
        }

        /// <summary>
        /// Persisted as "MTTL"; unlike the other socket settings it may be changed while connected.
        /// </summary>
        [XmlElement(XML_MulticastTimeToLive, IsNullable = false)]
        public int MulticastTimeToLive
        {
            get
            {
                return multicastTimeToLive;
            }

            set
            {
                if (multicastTimeToLive != value)
                {
                    multicastTimeToLive = value;

                    // A live socket gets the new TTL at once; otherwise OpenConnection applies the
                    // stored value when it joins a multicast group.
                    if (Socket != null)
                    {
                        Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, multicastTimeToLive);
                    }

                    OnPropertyChanged("MulticastTimeToLive");
                }
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Only traces; the field defaults are set in InitializeProperties.
        /// </summary>
        public InterfaceDtmf()
        {
            string method = "::InterfaceDtmf()";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);
        }


        /// <summary>
        /// Copies the settings of another port through the public setters. On this new, unconnected
        /// instance they store without reconnecting, and RemoteEndPoint copies address and port
        /// into this instance's own endpoint rather than sharing the source's object.
        /// </summary>
        public InterfaceDtmf(IInterfaceDtmf interfaceDtmf)
            : base(interfaceDtmf)
        {
            string method = "::InterfaceDtmf()";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

            this.Loopback         = interfaceDtmf.Loopback;
            this.NetworkProtocol  = interfaceDtmf.NetworkProtocol;
            this.RemoteEndPoint   = interfaceDtmf.RemoteEndPoint;
            this.SendBufferSize   = interfaceDtmf.SendBufferSize;
            this.SocketTimeOut    = interfaceDtmf.SocketTimeOut;
        }

        /// <summary>
        /// Sets address then port, then asks the base class to connect; while already connected,
        /// each changed setter first closes and reopens on its own.
        /// </summary>
        public virtual void Connect(string ipAddress, int port)
        {
            string method = "::Connect(String, int)";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

            this.RemoteIpAddress  = ipAddress;
            this.RemotePort       = port;

            base.Connect();
        }


        /// <summary>
        /// Closes with reason "reconnect", drops the socket reference and connects again from
        /// scratch.
        /// </summary>
        public override void Reconnect()
        {
            string method = "::Reconnect";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

            base.Close("reconnect");

            // Permitted by the Socket setter because the link is no longer Connected after Close.
            Socket = null;

            GC.Collect();

            base.Connect();
        }


        /// <summary>
        /// Repeated calls return early once Disposed is set.
        /// </summary>
        public override void Dispose()
        {
            string method = "::Dispose";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

            if (Disposed)
            {
                return;
            }

            // Call base class first.
            base.Dispose();

            // Then our own resources.
            if (Socket != null)
            {
                // Covers the case where a socket is still held after the base class has cleaned
                // up.
                Socket.Dispose();
                Socket = null;
            }
        }


        /// <summary>
        /// Blocking send; errors are caught inside sendSynchronously, so this returns 0 or -1
        /// rather than throwing, and BytesSent mirrors the return value.
        /// </summary>
        public override int Write(byte[] buffer, int offset, int count)
        {
            string method = "::Write";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

            BytesSent = sendSynchronously(buffer, offset, count);

            return BytesSent;
        }


        /// <summary>
        /// Appends this class's six elements after the base class's own, in the order ParseXml
        /// recognizes them; a missing endpoint writes an empty address and port "-1".
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            string method = "::WriteXml";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

            base.WriteXml(writer);

            WriteString(writer, XML_RemoteIpAddress, RemoteIpAddress);
            WriteString(writer, XML_RemotePort,      RemotePort.ToString());
            WriteString(writer, XML_NetworkProtocol, NetworkProtocol.ToString());
            WriteString(writer, XML_SocketTimeOut,   SocketTimeOut.ToString());
            WriteString(writer, XML_SendBufferSize,  SendBufferSize.ToString());
            WriteString(writer, XML_MulticastTimeToLive, MulticastTimeToLive.ToString());
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// This methods initializes the properties for the class.
        /// </summary>
        protected override void InitializeProperties()
        {
            // Sets every default by field, not by property, so no setter logic runs: no Connected
            // checks, no reconnects and no PropertyChanged events.
            string method = "::InitializeProperties";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            base.InitializeProperties();

            Description       = DEFAULT_DESCRIPTION;
            socket            = null;
            // None means no protocol chosen yet; OpenConnection throws until NetworkProtocol is
            // set to Tcp or another value.
            networkProtocol   = NetworkProtocolType.None;
            socketTimeOut     = DEFAULT_SOCKET_TIMEOUT;
            sendBufferSize    = DEFAULT_SOCKET_SEND_BUFFER_SIZE;
            loopback          = false;

            // The single endpoint object for this instance; later address and port changes mutate
            // it instead of replacing it.
            remoteEndPoint    = new NetworkDeviceEndPoint();

            // Bound to this instance's handlers and later passed to BeginSend and BeginReceive.
            asyncSendCallback    = new AsyncCallback(this.onAsyncDataSend);
            asyncReceiveCallback = new AsyncCallback(this.onAsynDataReceive);

            BytesSent = 0;

            // XmlSerializable properties.
            ReadXmlEndElementName = className;

            // Fresh lock objects per instance, so separate ports never block each other.
            ReceiveLock           = new object();
            SendLock              = new object();

            multicastTimeToLive   = DEFAULT_MULTICAST_TTL;

            // DTMF
            DtmfGenerator generator = new DtmfGenerator();

            // Each index from 0 up to the number of names minus one is cast to DtmfKeys; with n
            // names, the values 0 through n-1 are added to the generator.
            string[] keys = Enum.GetNames(typeof(DtmfKeys));
            for (int index = 0; index < keys.Length; ++index)
            {
                generator.AddDtmfKey((DtmfKeys)index);
            }
        }


        /// <summary>
        /// Runs in a fixed order: validate settings, check disposed and connected state, drop any
        /// stale socket, create and configure a socket, bind or connect, verify, then join a
        /// multicast group if the address is multicast. Each early failure throws before any socket
        /// is created.
        /// </summary>
        protected override void OpenConnection()
        {
            string method = "::OpenConnection";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            // Assert all of our required properties before opening connection.
            if (string.IsNullOrEmpty(RemoteIpAddress))
            {
                // Also fires when there is no endpoint, because RemoteIpAddress then returns an
                // empty string.
                throw new ArgumentNullException("Invalid RemoteIpAddress.");
            }

            // Rejects the -1 that RemotePort returns with no endpoint; port 0 passes this check.
            if (RemotePort < 0 || RemotePort > 65535)
            {
                throw new ArgumentOutOfRangeException("Invalid RemotePort.");
            }

            // None is the InitializeProperties default, so this fails until a protocol is set.
            if (NetworkProtocol == NetworkProtocolType.None)
            {
                throw new ArgumentOutOfRangeException("Invalid NetworkProtocol.");
            }

            string message;

            // Check object state and arguments.
            if (Disposed)
            {
                message = "Object was previously disposed.";

                throw new ObjectDisposedException(message);
            }

            // Setters that change the endpoint or protocol therefore close the link before calling
            // Connect again.
            if (Connected)
            {
                message = "Connect cannot be called when socket is connected. Call Reconnect().";

                throw new InvalidOperationException(message);
            }

            // Make sure old socket has been disposed
			if(Socket != null)
			{
				// A socket left over from an earlier session is disposed here, with a warning,
				// before a new one is made.
				message = ": The socket was not disposed for the remote host at " +
								  this.RemoteIpAddress + ":" + this.RemotePort +
								  ". ";

				Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + message);

				Socket.Dispose();
				Socket = null;
			}

            // Create socket endpoint based on network protocol.
            if (NetworkProtocol == NetworkProtocolType.Tcp)
            {
                // Create TCP socket.
                Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                                    ProtocolType.Tcp);

                // Configure the socket to linger for 1 second on disconnect.
                Socket.LingerState = new LingerOption(true, 1);
            }
            else
            {
                // Create UDP socket.
                Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,
                                    ProtocolType.Udp);
            }

            // Configure the sockets.
            Socket.SendBufferSize = SendBufferSize;
            // A blocking socket with send and receive timeouts of SocketTimeOut milliseconds;
            // Write relies on this so a stalled peer cannot block forever.
            Socket.Blocking       = true;
            Socket.SendTimeout    = SocketTimeOut;
            Socket.ReceiveTimeout = SocketTimeOut;

            // Attempt to connect to the remote host.
            if (Loopback)
            {
                // For testing, local endpoints must be bound.  The associated
                //  remote interface must send datagram packets to this interface
                //  endpoint.  No connections are made, as this violates the
                //  connectivity checking.

                // Check that the remote end point is a local address.
                if ((object)RemoteEndPoint == null ||
                    !IsLoopbackIpAddress(((IPEndPoint)RemoteEndPoint).Address))
                {
                    message = ": Remote endpoint is not a local address: " + RemoteEndPoint.ToString() + ".";

                    // Replaces the address with IPAddress.Any while keeping the port, copied into
                    // the existing endpoint, so the bind below accepts datagrams on every local
                    // interface at that port.
                    RemoteEndPoint = new NetworkDeviceEndPoint(IPAddress.Any, RemotePort);

                    message += " Setting to IPAddress.Any: " + RemoteEndPoint.ToString();

                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING, className + method + message);
                }

                // In loopback mode the remote endpoint is the local address this socket listens
                // on; a paired interface sends datagrams to it.
                Socket.Bind((EndPoint)RemoteEndPoint);
            }
            else
            {
                // For network connections, this method attempt to open
                //  a network connection within the time specified by SocketTimeOut.

                // Establish a network connection.
                if (connectDone == null)
                {
                    // The event is handed to connectCallback in the state array, together with the
                    // socket, so the callback can release the wait below.
                    connectDone = new ManualResetEvent(false);
                }

				// Starts the connect without blocking; the wait then returns as soon as the
				// callback sets the event, or after SocketTimeOut milliseconds if it does not. The
				// Connected check below decides success either way.
				Socket.BeginConnect((EndPoint)RemoteEndPoint, new AsyncCallback(connectCallback), new object[]{Socket, connectDone});

                waitForResetEventAsyncConnectDone(SocketTimeOut);
            }

            // Check to see if the connection attempt was successful.
            if (!Connected)
            {
                // Converts milliseconds to seconds for the message; 3000 gives 3.0 and formats as
                // "3.00" with "f02".
                var seconds = SocketTimeOut / 1000.0F;
                var timeoutMessage = "The connection attempt failed because the connected party did not properly respond after " + seconds.ToString("f02") + " seconds.";

                // Closes before throwing so the half-made socket is not left behind; the caller
                // then receives a TimeoutException.
                base.Close(timeoutMessage);

                message = "Failed to create a " + NetworkProtocol.ToString() + " network connection to the remote host at " + this.RemoteIpAddress + ":" + this.RemotePort + ". " + timeoutMessage;

                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": " + message);

                throw new TimeoutException(message);
            }

            // For Multicast endpoints, set the interface to join the multicast
            //  address group.
            string addressType = string.Empty;

            // Multicast is decided from the first address byte alone; see IsMulticastIpAddress.
            if (IsMulticastIpAddress(((IPEndPoint)RemoteEndPoint).Address))
            {
                addressType = "multicast ";

                try
                {
                    // Join the Multicast group on the local interface.
                    MulticastOption multicastOption = new MulticastOption(((IPEndPoint)RemoteEndPoint).Address, ((IPEndPoint)Socket.LocalEndPoint).Address);

                    Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, multicastOption);
                }
                catch (Exception ex)
                {
                    // A failed join is only logged; DontFragment and the TTL are still set below,
                    // and the connection counts as open.
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                          className + method + ": " + ex.ToString());
                }

                // Set some critical multicast socket options.
                Socket.DontFragment = true;
                // Applies the stored TTL, 64 unless changed, to datagrams sent to the group.
                Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, MulticastTimeToLive);
            }

            // Log connection success.
            message = ": Successfully created a " + addressType + NetworkProtocol.ToString() + " network connection to the remote host at " + this.RemoteIpAddress + ":" + this.RemotePort + ". ";

            // Success is logged at Critical level so it appears even when only high-severity
            // traces are enabled.
            Debugging.TRACE_EVENT(TraceEventType.Critical, TRACE_ID_STATUS,
                                  className + method + message);
        }


        /// <summary>
        /// Tears down the socket and logs the close; every exception is swallowed so the method can
        /// run during disposal and after a dropped link.
        /// </summary>
        protected override void CloseConnection(string reason)
        {
            string method = "::CloseConnection";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            // If the object has been disposed, leave right now.  Do not carp
            //  about it as this routine is often called to close the interface
            //  when it is being disposed.
            if (Disposed)
            {
                return;
            }

            try
            {
                if (Socket != null)
                {
                    // Only a connected TCP socket gets a graceful Shutdown; UDP sockets go
                    // straight to Close.
                    if (Socket.Connected && NetworkProtocol == NetworkProtocolType.Tcp)
                    {
                        try
                        {
                            Socket.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                            // The peer already dropped the connection; the socket is closed below.
                        }
                    }

                    // Close with a timeout lets queued data be sent before the handle is released;
                    // Dispose and clearing the field follow.
                    Socket.Close(50);
                    Socket.Dispose();
                    // Cleared through the field rather than the property, bypassing the Socket
                    // setter's Connected check.
                    socket = null;
                }
            }
            catch
            {
                // Ignore execption as it is already dropped or non-existent.
                // The user doesn't really care if we aren't connected any longer.
                //  Carping would be annoying...
            }

            // Runs after the socket was cleared above, so Connected is false whenever the close
            // succeeded, and this message is logged then.
            if (!Connected)
            {
                string message = ": Closed the " + NetworkProtocol.ToString() + " network connection to the remote host at " + this.RemoteIpAddress + ":" + this.RemotePort;

                Debugging.TRACE_EVENT(TraceEventType.Stop, TRACE_ID_STOP, className + method + message);
            }
        }


        // This is the best that can be done with the unreliable test for
        //  socket.Connected.  It will detect a closed connection AFTER
        //  sending/receiving data fails.
        protected override void AssertConnection()
        {
            // Throws SocketException: error code 0 with no socket, and 10057, the Winsock "socket
            // is not connected" code, when a connected-mode socket is not connected or a loopback
            // socket is not bound.
            string method = "::AssertConnection";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            // If there is no socket, then there never was a connection.
            if (Socket == null)
            {
                throw new SocketException();    // Throw error code 0...
            }

            // If the socket is not connected, throw connection aborted error.
            if (!Loopback && !Socket.Connected)
            {
                throw new SocketException(10057);
            }

            // If the socket is not bound, throw connection aborted error.
            if (Loopback && !Socket.IsBound)
            {
                throw new SocketException(10057);
            }
        }


        /// <summary>
        /// This method determines whether or not the IP address maps to the
        ///  local host.
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        protected bool IsLocalIpAddress(string host)
        {
            // Resolves host through DNS, so a name or a literal both work, and returns true if any
            // resolved address is a loopback address or equals one of this machine's own
            // addresses. A resolution failure is logged and yields false.
            string method = "::IsLocalIpAddress";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            try
            {
                // Get host IP addresses
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);

                // Get local IP addresses
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                // Test if any host IP equals to any local IP or to localhost
                foreach (IPAddress hostIP in hostIPs)
                {
                    // Is localhost
                    if (IPAddress.IsLoopback(hostIP))
                    {
                        return true;
                    }

                    // Is local address
                    foreach (IPAddress localIP in localIPs)
                    {
                        if (hostIP.Equals(localIP))
                        {
                            return true;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": " + ex.ToString());
            }

            return false;
        }


        /// <summary>
        /// This method determines whether or not the IP address falls in the range of
        ///  addresses reserved for multicast.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        protected bool IsMulticastIpAddress(IPAddress ipAddress)
        {
            string method = "::IsMulticastIpAddress";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            byte[] address = ipAddress.GetAddressBytes();
            if (address == null || address.Length < 4)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, TRACE_ID_ERROR,
                                      className + method + ": address == null || address.Length < 4");

                return false;
            }

            if (address[0] > 223 && address[0] < 240)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// This method determines whether or not the IP address is a loopback
        ///  address, the INADDR_ANY address or one of the local host's addresses.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        protected bool IsLoopbackIpAddress(IPAddress ipAddress)
        {
            // Accepts a loopback address, the IPAddress.Any instance itself (compared by
            // reference), or any address the local host name resolves to; any exception, including
            // a DNS failure, is logged and gives false.
            string method = "::IsLocalIpAddress";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            try
            {
                // Is loopback
                if (IPAddress.IsLoopback(ipAddress))
                {
                    return true;
                }

                // Is INADDR_ANY address
                if ((object)ipAddress == (object)IPAddress.Any)
                {
                    return true;
                }

                // Is local address
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                foreach (IPAddress localIP in localIPs)
                {
                    if (ipAddress.Equals(localIP))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": " + ex.ToString());
            }

            return false;
        }

        protected override void ParseXml(XmlReader reader)
        {
            // Called once per XML element; known names go through the public setters, the rest go
            // to the base class. Parse errors from int.Parse or Enum.Parse are not caught here,
            // and the setters' own rules still apply, such as throwing while connected.
            string method = "::ParseXml";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            string text = string.Empty;

            // Check element name.
            switch (reader.Name)
            {
                case XML_RemoteIpAddress:
                    // Takes effect only when an endpoint exists; otherwise the setter logs and
                    // drops the value.
                    RemoteIpAddress = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information, TRACE_ID_METHODS,
                                          className + method + ": " + reader.Name + ": " + RemoteIpAddress);
                    break;

                case XML_RemotePort:
                    text = GetXmlText(reader);

                    RemotePort = int.Parse(text);
                    Debugging.TRACE_EVENT(TraceEventType.Information, TRACE_ID_METHODS,
                                          className + method + ": " + reader.Name + ": " + text);
                    break;

                case XML_NetworkProtocol:
                    text = GetXmlText(reader);

                    // Accepts the enum name that WriteXml writes, such as "Tcp", as well as a
                    // numeric string; the match is case-sensitive.
                    NetworkProtocol = (NetworkProtocolType)Enum.Parse(typeof(NetworkProtocolType), text);
                    Debugging.TRACE_EVENT(TraceEventType.Information, TRACE_ID_METHODS,
                                          className + method + ": " + reader.Name + ": " + text);
                    break;

                case XML_SocketTimeOut:
                    text = GetXmlText(reader);

                    SocketTimeOut = int.Parse(text);
                    Debugging.TRACE_EVENT(TraceEventType.Information, TRACE_ID_METHODS,
                                          className + method + ": " + reader.Name + ": " + text);
                    break;

                case XML_SendBufferSize:
                    text = GetXmlText(reader);

                    SendBufferSize = int.Parse(text);
                    Debugging.TRACE_EVENT(TraceEventType.Information, TRACE_ID_METHODS,
                                          className + method + ": " + reader.Name + ": " + text);
                    break;

                case XML_MulticastTimeToLive:
                    text = GetXmlText(reader);

                    MulticastTimeToLive = int.Parse(text);
                    Debugging.TRACE_EVENT(TraceEventType.Information, TRACE_ID_METHODS,
                                          className + method + ": " + reader.Name + ": " + text);
                    break;

                default:
                    // Elements this class does not know, such as the base port's own settings, are
                    // parsed by the base class.
                    base.ParseXml(reader);
                    break;
            }
        }


        /// <summary>
        /// Hashtable.Add throws on a key that is already present, so the base class's entries must
        /// not reuse these names.
        /// </summary>
        protected override void ToHashtable(Hashtable hashtable)
        {
            string method = "::ToHashtable";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            base.ToHashtable(hashtable);

            // Pack local variables.
            hashtable.Add(XML_RemoteIpAddress,  RemoteIpAddress);
            hashtable.Add(XML_RemotePort,       RemotePort);
            hashtable.Add(XML_NetworkProtocol,  NetworkProtocol);
            hashtable.Add(XML_SocketTimeOut,    SocketTimeOut);
            hashtable.Add(XML_SendBufferSize,   SendBufferSize);
            hashtable.Add(XML_MulticastTimeToLive, MulticastTimeToLive);
        }


        /// <summary>
        /// Called once per entry; known keys go through the public setters, the rest go to the base
        /// class.
        /// </summary>
        protected override void FromHashtable(DictionaryEntry entry)
        {
            string method = "::FromHashtable";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

            // Unpack message properties.
            switch ((string)entry.Key)
            {
                case XML_RemoteIpAddress:
                    // A value that is not a string throws InvalidCastException here.
                    RemoteIpAddress = (string)entry.Value;
                    break;

                case XML_RemotePort:
                    // Numbers arrive as double from JSON and as int from ToHashtable; both
                    // convert. For example 5060.0 gives 5060.
                    RemotePort = Convert.ToInt32(entry.Value);
                    break;

                case XML_NetworkProtocol:
                    // The protocol is stored as its numeric enum value; the enum that ToHashtable
                    // adds converts too.
                    NetworkProtocol = (NetworkProtocolType)Convert.ToInt32(entry.Value);
                    break;

                case XML_SocketTimeOut:
                    // Convert.ToInt32 rounds a double to the nearest integer, with halves going to
                    // the even number: 3000.4 gives 3000 and 2.5 gives 2.
                    SocketTimeOut = Convert.ToInt32(entry.Value);
                    break;

                case XML_SendBufferSize:
                    SendBufferSize = Convert.ToInt32(entry.Value);
                    break;

                case XML_MulticastTimeToLive:
                    MulticastTimeToLive = Convert.ToInt32(entry.Value);
                    break;

                default:
                    // Keys this class does not know are left to the base class.
                    base.FromHashtable(entry);
                    break;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// This method is the worker for the RemoteEndPoint property's setter.
        ///  It also remains closely paired with the setRemoteIpAddress and
        ///  setRemotePort methods.
        /// </summary>
        /// <param name="value"></param>
        private void setRemoteEndPoint(NetworkDeviceEndPoint value)
        {
            // Copies the address and port of value into the existing endpoint object instead of
            // keeping value; a null value resets them to an empty address and port 0.
            string method = "::setRemoteEndPoint";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

            // sanity check
            if ((object)remoteEndPoint == null)
            {
                // Restores an endpoint object so the address and port setters below have something
                // to write into.
                remoteEndPoint = new NetworkDeviceEndPoint();
            }

            // Decode the supplied NetworkDeviceEndPoint.
            string address = string.Empty;
            int port = 0;

            if ((object)value != null)
            {
                address = value.AddressString;
                port = ((IPEndPoint)value).Port;
            }

            // While connected, the link is closed first, the new values are stored and Connect is
            // tried again; while disconnected, the values are simply stored.
            if (Connected)
            {
                // If currently connected, close the connection and reopen
                base.Close(className + method);

                NetworkDeviceEndPoint oldEndPoint = this.remoteEndPoint;

                // The link is already closed here, so these setters see Connected as false and
                // store the values without reconnecting themselves.
                RemoteIpAddress = address;
                RemotePort      = port;

                // A failed reconnect is only logged: the new address and port stay in place and
                // the port remains closed.
                try
                {
                    // try to connect - setting value if successfull
                    base.Connect();
                }
                catch (Exception ex)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                          className + method + ": Failed to connect to new RemoteEndPoint: " +
                                          address + ":" + port + ", old value: " + oldEndPoint.ToString() + ", because " + ex.ToString());
                }
            }

            else
            {
                // else, if not connected, so value
                RemoteIpAddress = address;
                RemotePort      = port;
            }
        }


        /// <summary>
        /// This method is the worker for RemoteIpAddress property.  This method
        ///  is closely paired with the setRemoteEndPoint method.
        /// </summary>
        /// <param name="value"></param>
        private void setRemoteIpAddress(string value)
        {
            // Writes the address into the endpoint, closing and reopening first if connected; with
            // no endpoint it only logs. A failed reconnect is logged and the new address is kept.
            string method = "::setRemoteIpAddress";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

            if ((object)RemoteEndPoint == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": networkDeviceEndPoint == null");
            }
            else if (Connected)
            {
                // If currently connected, close the connection and reopen
                base.Close(className + method);

                string oldAddress = RemoteEndPoint.AddressString;

                RemoteEndPoint.AddressString = value;

                try
                {
                    // try to connect - setting value if successfull
                    base.Connect();
                }
                catch (Exception ex)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                          className + method + ": Failed to connect to new RemoteIpAddress: " +
                                          value + ", old value: " + oldAddress + ", because " + ex.ToString());
                }
            }
            else
            {
                // else, if not connected, so the value
                RemoteEndPoint.AddressString = value;
            }
        }


        /// <summary>
        /// This method is the worker for RemotePort property.  This method
        ///  is closely paired with the setRemoteEndPoint method.
        /// </summary>
        /// <param name="value"></param>
        private void setRemotePort(int value)
        {
            // Writes the port into the endpoint, closing and reopening first if connected; with no
            // endpoint it only logs.
            string method = "::setRemotePort";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method + ": " + value);

            if ((object)RemoteEndPoint == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": networkDeviceEndPoint == null");
            }
            else if (Connected)
            {
                // If currently connected, close the connection and reopen
                base.Close(className + method);

                // IPEndPoint.Port throws ArgumentOutOfRangeException outside 0 to 65535; on this
                // path that happens after Close, so the port is left closed and the exception
                // reaches the caller.
                int oldValue = ((IPEndPoint)RemoteEndPoint).Port;

                ((IPEndPoint)RemoteEndPoint).Port = value;

                try
                {
                    // try to connect - setting value if successfull
                    base.Connect();
                }
                catch (Exception ex)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                          className + method + ": Failed to connect to new RemotePort: " +
                                          value.ToString() + ", old value: " + oldValue.ToString() + ", because " + ex.ToString());
                }
            }
            else
            {
                // else, if not connected, so the value
                ((IPEndPoint)RemoteEndPoint).Port = value;
            }
        }

        /// <summary>
        /// Same close, store and reconnect pattern as the endpoint workers, writing the field
        /// directly so the NetworkProtocol setter is not entered again.
        /// </summary>
        private void setNetworkProtocol(NetworkProtocolType value)
        {
            string method = "::setNetworkProtocol";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method + ": " + value);

            // While disconnected the protocol is just stored and is used by the next
            // OpenConnection.
            if (Connected)
            {
                // If currently connected, close the connection and reopen
                base.Close(className + method);

                NetworkProtocolType oldValue = this.networkProtocol;

                networkProtocol = value;

                try
                {
                    // try to connect - setting value if successfull
                    base.Connect();
                }
                catch (Exception ex)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                          className + method + ": Failed to connect to new NetworkProtocol: " +
                                          value.ToString() + ", old value: " + oldValue.ToString() + ", because " + ex.ToString());
                }
            }
            else
            {
                // else, if not connected, so the value
                networkProtocol = value;
            }
        }

        #endregion

        #region NetworkStream connection event handlers.

        /// <summary>
        /// Blocks until connectCallback sets the event or the timeout expires, then always disposes
        /// the event and clears the field. A callback that arrives later finds the handle closed
        /// and skips its Set.
        /// </summary>
        private void waitForResetEventAsyncConnectDone(int millisecondsTimeout)
        {
            string method = "::waitForResetEventAsyncConnectDone";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            if (connectDone == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": connectDone == null");
                return;
            }

            // exitContext is true here, while the send wait passes false; either way the wait only
            // bounds how long OpenConnection blocks.
            connectDone.WaitOne(millisecondsTimeout, true);

            if (connectDone != null)
            {
                connectDone.Dispose();
                connectDone = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the asynchronous connect finishes. It calls EndConnect
        /// only if the socket reports Connected, then signals the waiting OpenConnection. Any
        /// exception, including the argument checks below, is logged and not rethrown.
        /// </summary>
        private void connectCallback(IAsyncResult ar)
        {
            string method = "::connectCallback";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            // Catch stream termination.
            try
            {
                // Check arguments.
                if (ar == null)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                           className + method + ": ar == null");

                    throw new ArgumentNullException(className + method + ": ar == null");
                }

                object[] asyncState = ar.AsyncState as object[];
                // The state must be the two-element array OpenConnection passes: the socket
                // followed by the event.
                if (asyncState == null || asyncState.Length != 2)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                           className + method + ": asyncState == null || asyncState.Length != 2");

                    throw new ArgumentNullException(className + method + ": asyncState == null || asyncState.Length != 2");
                }

                Socket socket = asyncState[0] as Socket;
                if (socket != null && socket.Connected)
                {
                     // Terminate the call.
                     socket.EndConnect(ar);
                }
                // If we have an active wait handle, so the blocking async event.
                ManualResetEvent connectedEvent = asyncState[1] as ManualResetEvent;
                // A timed-out wait has already disposed the event, which closes its handle, so
                // this check stops a Set on a disposed event.
                if (connectedEvent != null && connectedEvent.SafeWaitHandle != null &&
                    !connectedEvent.SafeWaitHandle.IsClosed)
                {
                    connectedEvent.Set();
                }
            }
            catch (Exception ex)
            {
                // Catch if a client terminates abnormally.
                string error = ": Failed to create network connection: " + Environment.NewLine + ex.ToString();

                Debugging.TRACE_EVENT(TraceEventType.Error, TRACE_ID_ERROR,
                                      className + method + error);
            }
        }

        #endregion

        #region Synchronous/Asynchronous network communications

        /// <summary>
        /// Sends the whole buffer slice in one blocking call under SendLock. It returns count on
        /// success, -1 with no socket, and 0 for any exception or a short send. For example, count
        /// 160 with Send returning 100 throws internally and returns 0.
        /// </summary>
        private int sendSynchronously(byte[] buffer, int offset, int count)
        {
            string method = "::sendSynchronously";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            int bytes = count;

            // Lock out Send method when doing a Send.
            lock (SendLock)
            {
                try
                {
                    // These argument exceptions are caught by the catch below, so a null buffer or
                    // a count of 0 also yields 0 instead of propagating.
                    if (buffer == null)
                    {
                        throw new ArgumentNullException("buffer == null");
                    }

                    if (count < 1)
                    {
                        throw new ArgumentOutOfRangeException("count < 1");
                    }

                    if (Socket == null)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Error, TRACE_ID_ERROR,
                                              className + method + ": Socket == null");

                        return -1;
                    }

                    if (Loopback)
                    {
                        // In loopback mode the socket is bound, not connected, so each datagram
                        // names RemoteEndPoint as its destination.
                        bytes = Socket.SendTo(buffer, offset, count, SocketFlags.None, (EndPoint)RemoteEndPoint);
                    }
                    else
                    {
                        // A connected socket sends to its peer; the call blocks for at most
                        // SocketTimeOut milliseconds.
                        bytes = Socket.Send(buffer, offset, count, SocketFlags.None);
                    }

                    if (bytes != count)
                    {
                        throw new Exception("bytes != count");
                    }
                }
                catch (Exception ex)
                {
                    // Failure is reported as 0 bytes; the exception text only goes to the trace.
                    bytes = 0;

                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                          className + method + ": " + ex.ToString());
                }
            }

            return (bytes);
        }


        /// <summary>
        /// Starts an asynchronous send of the first dataLength bytes and blocks for up to 5000 ms,
        /// a fixed wait independent of SocketTimeOut, until onAsyncDataSend signals. The state
        /// array carries the socket, the event and a slot for the sent byte count.
        /// </summary>
        private void asyncBeginSend(byte[] dataToSend, int dataLength)
        {
            string method = "::asyncBeginSend";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            // Attempt asyncronous send.
            try
            {
                if (sendDone == null)
                {
                    sendDone = new ManualResetEvent(false);
                }

                BytesSent = 0;

                SocketError socketErrorCode = new SocketError();

                // Use of callback changes this method's behavior.
                Socket.BeginSend(dataToSend, 0, dataLength, SocketFlags.None,
                    out socketErrorCode, asyncSendCallback, new object[]{Socket, sendDone, BytesSent});
                waitForResetEventAsyncSendDone(5000);
            }
            catch (Exception ex)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": Exception caught - " + ex.Message);

                // Any exception while starting the send resets BytesSent to 0 and is only logged.
                BytesSent = 0;
            }
        }


        /// <summary>
        /// Waits up to millisecondsTimeout for onAsyncDataSend to set the event, then disposes it
        /// and clears the field whether or not it was signaled.
        /// </summary>
        private void waitForResetEventAsyncSendDone(int millisecondsTimeout)
        {
            string method = "::waitForResetEventAsyncSendDone";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            if (sendDone == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": sendDone == null");
                return;
            }

            sendDone.WaitOne(millisecondsTimeout, false);

            if (sendDone != null)
            {
                sendDone.Dispose();
                sendDone = null;
            }
        }


        /// <summary>
        /// Completion callback for BeginSend. It requires the three-element state array, stores
        /// EndSend's byte count into its third slot and releases the waiting sender. Malformed
        /// state throws ArgumentNullException from the callback thread.
        /// </summary>
        private void onAsyncDataSend(IAsyncResult ar)
        {
            string method = "::onAsyncDataSend";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            // Get and check callback argument.
            if (ar == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": IAsyncResult ar is null");

                throw new ArgumentNullException(className + method + ": ar == null");
            }

            object[] asyncState = ar.AsyncState as object[];
            if (asyncState == null || asyncState.Length != 3)
            {
                throw new ArgumentNullException(className + method + ": asyncState == null || asyncState.Length != 3");
            }

            Socket socket = asyncState[0] as Socket;
            if (socket == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                       className + method + ": socket == null");

                throw new ArgumentNullException(className + method + ": socket == null");
            }

            // Terminate the send call.
            // EndSend may throw and error.  If so, let it percolate up...
            asyncState[2] = socket.EndSend(ar);

            // If we have an active wait handle, so the blocking async event.
            ManualResetEvent sendWait = asyncState[1] as ManualResetEvent;
            // Skips the Set when the waiter has already timed out and disposed the event.
            if (sendWait != null && sendWait.SafeWaitHandle != null &&
                !sendWait.SafeWaitHandle.IsClosed)
            {
                // Let the send method return.
                sendWait.Set();
            }
        }


        /// <summary>
        /// Arms one asynchronous receive with a new 1024-byte buffer object, so each pending
        /// receive has its own memory; failures to start are logged and leave no receive pending.
        /// </summary>
        private void asynBeginReceive()
        {
            string method = "::asynBeginReceive";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                  className + method);

            // Begin listening for data.
            // Note that we don't use the BeginReceiveFrom method due to the
            //  need to call EndReceiveFrom and have *remote not be modified
            //  between sync calls.   However, for UDP streams, multiple
            //  active treams might use the same socket and we would loose
            //  the source address.
            try
            {
                // This is a non-blocking call, so return right away.
                AsyncReceiveBuffer asyncReceiveBuffer = new AsyncReceiveBuffer(Socket);

                Socket.BeginReceive(asyncReceiveBuffer.Buffer, 0, asyncReceiveBuffer.BufferSize,
                                    SocketFlags.None, asyncReceiveCallback, asyncReceiveBuffer);
            }
            catch (Exception ex)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                      className + method + ": Exception caught - " + ex.Message);
            }
        }


        /// <summary>
        /// Receive loop: under ReceiveLock, each completion is validated, ended with EndReceive,
        /// and then a new receive is armed. The received bytes are not used beyond that. Any failed
        /// check returns before EndReceive and before re-arming, which ends the loop until
        /// asynBeginReceive is called again.
        /// </summary>
        private void onAsynDataReceive(IAsyncResult ar)
        {
            lock (ReceiveLock)
            {
                string method = "::onAsynDataReceive";

                Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS,
                                      className + method);

                // Retrieve the state object and the client socket from the async state object.
                if (ar == null)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                           className + method + ": IAsyncResult ar is null");

                    return;     // Throw... throw?  It percolates into the void...
                }

                if (!(ar.AsyncState is AsyncReceiveBuffer))
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                           className + method + ": (ar.AsyncState is AsyncReceiveBuffer) == false");

                    return;     // Throw... throw?  It percolates into the void...
                }

                AsyncReceiveBuffer asyncReceiveBuffer = (AsyncReceiveBuffer)ar.AsyncState;
                if (asyncReceiveBuffer == null)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                           className + method + ": AsyncReceiveBuffer object is null.");

                    return;     // Throw... throw?  It percolates into the void...
                }

                // Also catches a zero-length buffer, which would otherwise re-arm a receive that
                // can never hold data.
                if (asyncReceiveBuffer.Buffer.Length == 0)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                           className + method + ": AsyncReceiveBuffer.Buffer.Length <= 0.");

                    return;     // Throw... throw?  It percolates into the void...
                }

                // Sanity check.
                if (asyncReceiveBuffer.WorkSocket == null)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                           className + method + ": asyncReceiveBuffer.WorkSocket is null");
                    return;
                }

                // Sanity check.
                if (!asyncReceiveBuffer.WorkSocket.Connected)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Information, TRACE_ID_STATUS,
                                          className + method + ": asyncReceiveBuffer.WorkSocket.Connected is false");

                    return;
                }

                // Sanity check to see if this object is still expecting to receive.
                if (!Connected)
                {
                    string text = ": Received message when not connected.";

                    Debugging.TRACE_EVENT(TraceEventType.Information, TRACE_ID_STATUS,
                                           className + method + text);

                    return;
                }

                // Process the data.
                try
                {
                    // Read data from the client socket.
                    int bytes = asyncReceiveBuffer.WorkSocket.EndReceive(ar);

                    // Keep dumping the incoming data.
                    asynBeginReceive();
                }
                catch (Exception ex)
                {
                    // A failed EndReceive or re-arm ends the receive loop; the exception is only
                    // logged.
                    Debugging.TRACE_EVENT(TraceEventType.Warning, TRACE_ID_WARNING,
                                           className + method + ": Exception caught - " + ex.Message);
                    return;     // Throw... throw?  It percolates into the void...
                }
            }
        }

        #endregion

        #region Miscellaneous methods

        /// <summary>
        /// This method is the event handler for PlaybackStopped events of the
        /// wave output device.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void waveOutDevice_PlaybackStopped(object sender, StoppedEventArgs e)
        {

        }      

        #endregion

        /// <summary>
        /// This class defines an object which is used to receive asynchronous data messages.
        /// </summary>
        private class AsyncReceiveBuffer
        {
            #region Constants

            /// <summary>
            /// Names this helper in traces; it holds one receive operation's socket and buffer,
            /// travelling as the AsyncState of BeginReceive.
            /// </summary>
            private const string className = "AsyncReceiveBuffer";

            // Asyncronous receive buffer size.
            private const int ASYNCHRONOUS_SEND_BUFFER_SIZE = 1024; // 1K bytes.

            #endregion			

            #region Fields
			
            // Client socket.
            public Socket WorkSocket { get; set; }

            // Receive buffer size.
            public int BufferSize { get; set; }

            // Receive buffer.
            public byte[] Buffer { get; set; }

            // Message data string.
            public StringBuilder StringBuffer { get; set; }
		
            #endregion

            #region Constructors
			
            /// <summary>
            /// Each instance allocates its own buffer of ASYNCHRONOUS_SEND_BUFFER_SIZE bytes
            /// (1024), with BufferSize set to match, so BeginReceive can be given both together.
            /// </summary>
            public AsyncReceiveBuffer(Socket workSocket)
            {
                // Add call path noise.
                const string method = "::AsyncReceiveBuffer";

                // The nested class reuses the outer class's TRACE_ID_METHODS, so its traces share
                // the same event id.
                Debugging.TRACE_EVENT(TraceEventType.Verbose, TRACE_ID_METHODS, className + method);

                BufferSize    = ASYNCHRONOUS_SEND_BUFFER_SIZE;
                Buffer        = new byte[BufferSize];
                StringBuffer  = new StringBuilder();
                WorkSocket    = workSocket;
            }
			
            #endregion
        }
    }
}
