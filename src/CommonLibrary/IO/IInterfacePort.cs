using System;

namespace CommonLibrary.IO
{
    /// <summary>
    /// A connection to a device that data is written to.
    /// </summary>
    public interface IInterfacePort : IDisposable
    {
        string Description { get; set; }

        bool Connected { get; }

        void Connect();

        void Close(string reason);

        void Reconnect();

        int Write(byte[] buffer, int offset, int count);
    }
}
