using System;
using System.Net.Sockets;

namespace CommonLibrary.BaseTypes
{
    /// <summary>
    /// Receive buffer of a socket: the bytes from StartIndex up to StopIndex are received and
    /// not yet processed.
    /// </summary>
    public class AsyncReceiveBuffer
    {
        private const int DEFAULT_BUFFER_SIZE = 8192;

        public AsyncReceiveBuffer()
        {
            BufferSize = DEFAULT_BUFFER_SIZE;
            Buffer = new byte[BufferSize];
        }

        public Socket WorkSocket { get; set; }

        public byte[] Buffer { get; private set; }

        public int BufferSize { get; private set; }

        public int StartIndex { get; set; }

        public int StopIndex { get; set; }

        public void Clear()
        {
            Clear(BufferSize);
        }

        /// <summary>
        /// Empties the buffer, zeroing its first count bytes.
        /// </summary>
        public void Clear(int count)
        {
            Array.Clear(Buffer, 0, Math.Min(count, BufferSize));
            StartIndex = 0;
            StopIndex = 0;
        }
    }
}
