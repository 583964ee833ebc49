using System;

namespace CommonLibrary.IO
{
    /// <summary>
    /// Data that a device sent while no answer was awaited: Buffer from StartIndex up to StopIndex.
    /// </summary>
    public class UnsolicitedDataReceivedEventArgs : EventArgs
    {
        public UnsolicitedDataReceivedEventArgs(byte[] buffer, int startIndex, int stopIndex)
        {
            Buffer = buffer;
            StartIndex = startIndex;
            StopIndex = stopIndex;
        }

        public byte[] Buffer { get; private set; }

        public int StartIndex { get; private set; }

        public int StopIndex { get; private set; }
    }
}
