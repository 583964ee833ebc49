using CommonLibrary.Protocol;

namespace NAudio.Telvotec.IO
{
    /// <summary>
    /// A DTMF device link that sends commands one at a time and waits for their answers.
    /// </summary>
    public interface IInterfaceDtmfControl : IInterfaceDtmf
    {
        /// <summary>Milliseconds to wait for an answer.</summary>
        double ResponseTimeoutTimerInterval { get; set; }

        /// <summary>Sends of a command before its answer is given up.</summary>
        int ResponseTimeoutRetries { get; set; }

        void AddCommandToTransmitQueue(IDeviceCommand deviceCommand);
    }
}
