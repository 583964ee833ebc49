using System;

namespace CommonLibrary.IO
{
    /// <summary>
    /// A device that did not answer in time, or the error that stopped the wait.
    /// </summary>
    public class InterfaceTimeoutEventArgs : EventArgs
    {
        public InterfaceTimeoutEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
