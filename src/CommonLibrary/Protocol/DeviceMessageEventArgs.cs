/*
 * Event data that hands one device message to the handlers of an event.
 */
using System;

namespace CommonLibrary.Protocol
{
    public class DeviceMessageEventArgs : EventArgs
    {
        public DeviceMessageEventArgs(IDeviceMessage message)
        {
            Message = message;
        }

        public IDeviceMessage Message { get; private set; }
    }
}
