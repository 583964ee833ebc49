using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommonLibrary.IO;
using CommonLibrary.Protocol;
using NAudio.Telvotec.IO;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    /// <summary>
    /// The DTMF device is the other end of a socket on 127.0.0.1.
    /// </summary>
    public class DtmfLinkTests
    {
        /// <summary>A text command; its answer is one line.</summary>
        private class LineCommand : IDeviceCommand
        {
            /// <summary>
            /// Whether this command expects an answer. Reset copies it into WaitingForResponse, so
            /// a resent command waits again.
            /// </summary>
            private readonly bool waits;

            public LineCommand(string text, bool waits)
            {
                // Data includes the newline, so DataLength counts it too: "VOL 5" gives 6 bytes.
                Data = Encoding.ASCII.GetBytes(text + "\n");
                this.waits = waits;
                Reset();
            }

            public byte[] Data { get; private set; }
            public int DataLength { get { return Data.Length; } }
            /// <summary>
            /// Trims the newline that Data carries. Equals and GetHashCode use this text, so
            /// separately built "PLAY 2" commands are equal and hash alike.
            /// </summary>
            public string Message { get { return Encoding.ASCII.GetString(Data).Trim(); } }
            public bool WaitingForResponse { get; private set; }
            public string Response { get; private set; }

            public void Reset()
            {
                WaitingForResponse = waits;
            }

            /// <summary>
            /// Searches only the count bytes from startIndex for a newline. Without one it returns
            /// 0 and keeps waiting, leaving a partial answer for a later call. With one, the text
            /// before it becomes Response, and the return value includes the newline: "OK 5\n" at
            /// index 0 gives "OK 5" and consumes 5 bytes.
            /// </summary>
            public int CreateResponse(byte[] buffer, int startIndex, int count)
            {
                int end = Array.IndexOf(buffer, (byte)'\n', startIndex, count);
                if (end < 0) return 0;
                Response = Encoding.ASCII.GetString(buffer, startIndex, end - startIndex);
                WaitingForResponse = false;
                return end - startIndex + 1;
            }

            public override bool Equals(object obj)
            {
                LineCommand other = obj as LineCommand;
                return other != null && other.Message == Message;
            }

            public override int GetHashCode()
            {
                return Message.GetHashCode();
            }
        }

        private static TcpListener Listen()
        {
            // Port 0 lets the system choose a free port; Port reads it from the started listener.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int Port(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>A port that nothing listens on.</summary>
        private static int ClosedPort()
        {
            // Stopping the listener frees the port, so a TCP connect to it finds no listener.
            TcpListener listener = Listen();
            int port = Port(listener);
            listener.Stop();
            return port;
        }

        private static byte[] Receive(Socket peer, int count)
        {
            // Loops because one Receive may return fewer bytes than asked. The 3 s timeout makes a
            // missing byte throw rather than hang the test.
            peer.ReceiveTimeout = 3000;
            byte[] data = new byte[count];
            int read = 0;
            while (read < count) read += peer.Receive(data, read, count - read, SocketFlags.None);
            return data;
        }

        private static string ReadLine(StreamReader reader)
        {
            return reader.ReadLine();
        }

        [Fact]
        public void TcpAndUdpLinksCarryWhatIsWritten()
        {
            TcpListener listener = Listen();
            InterfaceDtmf link = new InterfaceDtmf { NetworkProtocol = NetworkProtocolType.Tcp };
            link.Connect("127.0.0.1", Port(listener));
            Assert.True(link.Connected);
            Socket device = listener.AcceptSocket();
            // Write returns the number of bytes it sent.
            Assert.Equal(3, link.Write(new byte[] { 1, 2, 3 }, 0, 3));
            Assert.Equal(new byte[] { 1, 2, 3 }, Receive(device, 3));
            Assert.Throws<InvalidOperationException>(() => link.Connect());

            // Reconnect opens a new TCP connection, which the listener accepts as a second socket.
            // The write below, with offset 1 and count 1, must deliver only the byte 8 on that
            // socket.
            link.Reconnect();
            Socket second = listener.AcceptSocket();
            link.Write(new byte[] { 9, 8 }, 1, 1);
            Assert.Equal(new byte[] { 8 }, Receive(second, 1));
            link.Dispose();
            Assert.True(link.Disposed);
            Assert.False(link.Connected);
            Assert.Equal(0, second.Receive(new byte[1]));          // the device sees the end
            listener.Stop();

            using (UdpClient udpDevice = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // With the sip protocol the link sends UDP datagrams, as the UdpClient receiving
                // them shows.
                InterfaceDtmf udp = new InterfaceDtmf { NetworkProtocol = NetworkProtocolType.sip };
                udp.Connect("127.0.0.1", ((IPEndPoint)udpDevice.Client.LocalEndPoint).Port);
                udp.Write(new byte[] { 0x80, 0x00, 7 }, 0, 3);
                IPEndPoint from = null;
                // The timeout makes a lost datagram throw rather than block the test.
                udpDevice.Client.ReceiveTimeout = 3000;
                Assert.Equal(new byte[] { 0x80, 0x00, 7 }, udpDevice.Receive(ref from));
                udp.Dispose();
            }

            // loopback mode binds the local end point instead of connecting
            InterfaceDtmf bound = new InterfaceDtmf { NetworkProtocol = NetworkProtocolType.sip, Loopback = true };
            // Nothing listens on that port, yet the link reports itself connected and writes all
            // its bytes.
            bound.Connect("127.0.0.1", ClosedPort());
            Assert.True(bound.Connected);
            Assert.Equal(2, bound.Write(new byte[] { 1, 2 }, 0, 2));
            bound.Dispose();
            Assert.False(bound.Connected);
        }

        [Fact]
        public void ConnectFaultsAndXml()
        {
            InterfaceDtmf refused = new InterfaceDtmf { NetworkProtocol = NetworkProtocolType.Tcp, SocketTimeOut = 500 };
            // With a 500 ms SocketTimeOut, a refused TCP connect surfaces as TimeoutException, and
            // the link stays disconnected.
            Assert.Throws<TimeoutException>(() => refused.Connect("127.0.0.1", ClosedPort()));
            Assert.False(refused.Connected);
            Assert.Throws<ArgumentNullException>(() => new InterfaceDtmf { NetworkProtocol = NetworkProtocolType.Tcp }.Connect("", 5000));
            // A link whose protocol was never set is rejected, so the default protocol value is
            // not one that Connect accepts.
            Assert.Throws<ArgumentOutOfRangeException>(() => new InterfaceDtmf().Connect("127.0.0.1", 5000));

            InterfaceDtmf written = new InterfaceDtmf { NetworkProtocol = NetworkProtocolType.sip, SocketTimeOut = 1234 };
            written.RemoteIpAddress = "127.0.0.2";
            written.RemotePort = 6000;
            // Writes the link's settings as an InterfaceDtmf element and reads them into a fresh
            // instance. Each property set above must survive the round trip, and Description must
            // match, whatever its value.
            string xml = TestAudio.WriteXml(written, "InterfaceDtmf");
            InterfaceDtmf read = new InterfaceDtmf();
            TestAudio.ReadXml(read, xml);
            Assert.Equal("127.0.0.2", read.RemoteIpAddress);
            Assert.Equal(6000, read.RemotePort);
            Assert.Equal(NetworkProtocolType.sip, read.NetworkProtocol);
            Assert.Equal(1234, read.SocketTimeOut);
            Assert.Equal(written.Description, read.Description);

            InterfaceDtmfControl control = new InterfaceDtmfControl { ResponseTimeoutRetries = 5, ResponseTimeoutTimerInterval = 250 };
            InterfaceDtmfControl restored = new InterfaceDtmfControl();
            // The control's retry count and timer interval must also survive a round trip through
            // a hashtable.
            restored.FromHashtable(control.ToHashtable());
            Assert.Equal(5, restored.ResponseTimeoutRetries);
            Assert.Equal(250, restored.ResponseTimeoutTimerInterval);
        }

        [Fact]
        public void CommandsAreSentOneAtATimeAndAnswered()
        {
            TcpListener listener = Listen();
            InterfaceDtmfControl control = new InterfaceDtmfControl { NetworkProtocol = NetworkProtocolType.Tcp };
            List<string> received = new List<string>();
            List<string> unsolicited = new List<string>();
            List<Exception> timeouts = new List<Exception>();
            int empty = 0;
            // The events arrive on the link's own threads, so each list is locked and the counter
            // is incremented atomically.
            control.DeviceMessageReceived += (s, e) => { lock (received) received.Add(((LineCommand)e.Message).Response); };
            control.UnsolicitedDataReceived += (s, e) =>
            {
                lock (unsolicited) unsolicited.Add(Encoding.ASCII.GetString(e.Buffer, e.StartIndex, e.StopIndex - e.StartIndex));
            };
            control.ResponseTimeout += (s, e) => { lock (timeouts) timeouts.Add(e.Exception); };
            control.TransmitQueueEmpty += (s, e) => Interlocked.Increment(ref empty);
            control.Connect("127.0.0.1", Port(listener));
            Socket device = listener.AcceptSocket();
            StreamReader fromLink = new StreamReader(new NetworkStream(device));
            device.ReceiveTimeout = 3000;

            control.AddCommandToTransmitQueue(new LineCommand("VOL 5", true));
            control.AddCommandToTransmitQueue(new LineCommand("PLAY 2", true));
            control.AddCommandToTransmitQueue(new LineCommand("PLAY 2", true));   // duplicate: dropped
            // VOL 5 has already gone out but counts as queued until it is answered. The repeated
            // PLAY 2 equals one still queued and is dropped, so the count is 2, not 3.
            Assert.Equal(2, control.TransmitQueueCount);
            control.DiscardDuplicateCommands = false;
            control.AddCommandToTransmitQueue(new LineCommand("PLAY 2", true));   // kept now
            Assert.Equal(3, control.TransmitQueueCount);
            Assert.Equal("VOL 5", ReadLine(fromLink));
            device.Send(Encoding.ASCII.GetBytes("OK 5\n"));
            Assert.Equal("PLAY 2", ReadLine(fromLink));                           // sent only after the answer
            device.Send(Encoding.ASCII.GetBytes("OK 2\n"));
            Assert.Equal("PLAY 2", ReadLine(fromLink));
            device.Send(Encoding.ASCII.GetBytes("OK 2\n"));
            // Polls for up to 2 s for the queue to drain after the last answer.
            for (int i = 0; i < 100 && control.TransmitQueueCount > 0; i++) Thread.Sleep(20);
            lock (received) Assert.Equal(new[] { "OK 5", "OK 2", "OK 2" }, received);
            Assert.True(empty >= 1);

            control.AddCommandToTransmitQueue(new LineCommand("STOP", false));     // no answer awaited
            // A command that awaits no answer leaves the queue as soon as it is sent, so the count
            // is already 0.
            Assert.Equal(0, control.TransmitQueueCount);
            Assert.Equal("STOP", ReadLine(fromLink));
            // No command is waiting and the text has no newline, so it comes through
            // UnsolicitedDataReceived, with StopIndex exclusive.
            device.Send(Encoding.ASCII.GetBytes("RING"));
            for (int i = 0; i < 100 && unsolicited.Count == 0; i++) Thread.Sleep(20);
            lock (unsolicited) Assert.Equal(new[] { "RING" }, unsolicited);

            control.ResponseTimeoutTimerInterval = 200;
            control.AddCommandToTransmitQueue(new LineCommand("PING", true));
            // With a 200 ms interval, the unanswered PING must be sent exactly
            // ResponseTimeoutRetries times. After that, a single TimeoutException is raised and
            // the command is removed from the queue.
            for (int sent = 0; sent < control.ResponseTimeoutRetries; sent++) Assert.Equal("PING", ReadLine(fromLink));
            for (int i = 0; i < 100 && timeouts.Count == 0; i++) Thread.Sleep(20);
            lock (timeouts) Assert.IsType<TimeoutException>(timeouts.Single());
            Assert.Equal(0, control.TransmitQueueCount);
            control.Dispose();
            listener.Stop();

            // in loopback mode a datagram is taken whole, zero bytes included
            InterfaceDtmfControl bound = new InterfaceDtmfControl { NetworkProtocol = NetworkProtocolType.sip, Loopback = true };
            List<byte[]> datagrams = new List<byte[]>();
            bound.UnsolicitedDataReceived += (s, e) =>
            {
                lock (datagrams) datagrams.Add(e.Buffer.Skip(e.StartIndex).Take(e.StopIndex - e.StartIndex).ToArray());
            };
            bound.Connect("127.0.0.1", ClosedPort());
            // The bound link sends to its own end point, so its datagram comes back as unsolicited
            // data. The expected bytes show that the \0 survives and that LineCommand's newline is
            // included.
            bound.AddCommandToTransmitQueue(new LineCommand("A\0B", false));   // sent to itself
            for (int i = 0; i < 100 && datagrams.Count == 0; i++) Thread.Sleep(20);
            lock (datagrams) Assert.Equal(Encoding.ASCII.GetBytes("A\0B\n"), datagrams.Single());
            bound.Dispose();
        }
    }
}
