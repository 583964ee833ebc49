/*
 * Tests the network MP3 input stream and its listener against Mp3Server. Mp3Server finds a free
 * loopback port, serves one HTTP client with chunked 417-byte MP3 frames from a background thread,
 * and signals ClientLeft if writing fails. WaitFor polls a condition for about three seconds
 * before asserting it, because the stream fills from the network asynchronously. Tests cover
 * timing and format taken from the frames, Close dropping the connection, frame order through the
 * listener, and an unreachable or empty URL.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NAudio.Telvotec.AudioIo;
using NAudio.Telvotec.RtpFault;
using NAudio.Wave;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    /// <summary>
    /// A live MP3 stream served over HTTP on 127.0.0.1: frames of 417 bytes, MPEG-1 layer III,
    /// 128 kbit/s, 44.1 kHz, the frame's number in its first body byte.
    /// </summary>
    public class NetworkStreamTests
    {
        private class Mp3Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public Mp3Server(int frames, int millisecondsApart)
            {
                // Starting a listener on port 0 makes the system pick a free port. It is read and
                // released, then used for the HttpListener.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/live.mp3";
                probe.Stop();
                // HttpListener prefixes must end with a slash, and removing the file name leaves
                // one.
                listener.Prefixes.Add(Url.Replace("live.mp3", ""));
                listener.Start();
                new Thread(() =>
                {
                    // GetContext blocks until the first client connects, and only that one request
                    // is served.
                    HttpListenerContext context = listener.GetContext();
                    context.Response.SendChunked = true;
                    byte[] data = TestAudio.Mp3Frames(frames, false);
                    try
                    {
                        for (int i = 0; i < frames; i++)
                        {
                            // Byte 4 is the first byte after the 4-byte frame header. Writing the
                            // frame's index there (wrapping at 256) lets a reader check order.
                            data[i * 417 + 4] = (byte)i;
                            context.Response.OutputStream.Write(data, i * 417, 417);
                            context.Response.OutputStream.Flush();
                            Thread.Sleep(millisecondsApart);
                        }
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // Any failed write, such as after the client closes the connection, ends
                        // the loop and sets ClientLeft. A normal finish never sets it.
                        ClientLeft.Set();
                    }
                }) { IsBackground = true }.Start();
            }

            public string Url { get; private set; }

            public ManualResetEvent ClientLeft { get; } = new ManualResetEvent(false);

            public void Dispose()
            {
                listener.Close();
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Checks up to 150 times, 20 ms apart, then asserts the condition once more, so a slow
            // start fails with a clear assertion.
            for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void StreamTakesItsTimingFromTheFramesAndCloseEndsTheConnection()
        {
            // 1000 frames 20 ms apart would take about 20 s, so the response is still live at
            // Close. Close must then drop the connection, so the server's next write fails and
            // sets ClientLeft within 5 s.
            using (Mp3Server server = new Mp3Server(1000, 20))
            {
                AudioInputNetworkStream stream = new AudioInputNetworkStream { Url = server.Url };
                stream.Open();
                WaitFor(() => stream.DataReady);
                Assert.Equal(RtpPayloadType.MPEG, stream.RtpPayload);
                Assert.Equal(417, stream.FrameSize);
                Assert.Equal(1152 * 1000.0 / 44100, stream.FrameDuration, 6);
                Assert.Equal(16000, stream.AverageBytesPerSecond);
                // MPEG data is treated as a byte stream, so its block align is 1.
                Assert.Equal(1, stream.BlockAlign);
                stream.Close();
                Assert.False(stream.StreamIsOpen);
                Assert.True(server.ClientLeft.WaitOne(5000));
            }
        }

        [Fact]
        public void ListenerHandsBackTheFramesInOrder()
        {
            // Five frames with no delay: the response ends quickly, and listening stops once all
            // five are buffered. The buffer fill is then 5 frames out of BufferCapacity, as a
            // percentage.
            using (Mp3Server server = new Mp3Server(5, 0))
            {
                NetworkAudioStreamListener listener = new NetworkAudioStreamListener { Url = server.Url };
                listener.StartStreaming();
                WaitFor(() => !listener.IsListening);
                Assert.Equal(5 * 100.0 / listener.BufferCapacity, listener.BufferPercentFull);
                Assert.Equal(44100, listener.Mp3FileInfo.SampleRate);
                for (int i = 0; i < 5; i++)
                {
                    Mp3Frame frame = listener.ReadNextMp3Frame();
                    Assert.Equal(417, frame.FrameLength);
                    // Frames come back in send order, identified by the index the server wrote
                    // into byte 4.
                    Assert.Equal(i, frame.RawData[4]);
                }
                // Once the buffer is drained, ReadNextMp3Frame returns null rather than blocking.
                Assert.Null(listener.ReadNextMp3Frame());
                listener.StopStreaming();
            }
        }

        [Fact]
        public void UnreachableOrEmptyUrlLeavesTheStreamClosed()
        {
            // The probed port is released at once, so nothing listens on it. Open must not throw
            // and must leave the stream closed, just as with no URL at all.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            AudioInputNetworkStream unreachable = new AudioInputNetworkStream { Url = "http://127.0.0.1:" + closed + "/" };
            unreachable.Open();
            Assert.False(unreachable.StreamIsOpen);
            AudioInputNetworkStream empty = new AudioInputNetworkStream();
            empty.Open();
            Assert.False(empty.StreamIsOpen);
            Assert.False(empty.DataReady);
        }
    }
}
