using System;

namespace NAudio.Wave.SampleProviders
{
    /// <summary>
    /// <para>Event arguments carrying the samples of a buffer that has just been read.</para>
    /// </summary>
    public class DataOutEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as passed, not copied, so a handler sees the producer's array and may find it
        /// reused or changed once the event returns.
        /// </summary>
        private float[] buffer;
        private int bytes;
        private int channels;
        ///<summary>CTOR</summary>
        public DataOutEventArgs(float[] buffer, int bytes, int channels)
        {
            this.buffer = buffer;
            this.bytes = bytes;
            this.channels = channels;
        }
        /// <summary>Buffer of latest samples read</summary>
        public float[] Buffer
        {
            get { return buffer; }
        }
        /// <summary>Buffer length</summary>
        public int BufferLength
        {
            // Despite the field name, this is whatever count the producer passed in; the
            // constructor neither checks it nor relates it to the array's length.
            get { return bytes; }
        }
        /// <summary>Number of channels</summary>
        public int Channels
        {
            get { return channels; }
        }
    }
}
