using NAudio.CoreAudioApi;

namespace NAudio.Jack
{
    public class JackPlug
    {
        private MMNotificationClient client = null;
        public event SendJackEventHandler SendEvent;

        public JackPlug()
        {
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            MMDevice defaultAudioEndpoint = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // The notification client wraps this enumerator, and each value it raises passes
            // through client_SendEvent and HandleLog to this class's SendEvent.
            client = new MMNotificationClient(enumerator);
            client.SendEvent += client_SendEvent;
        }

        void client_SendEvent(object sender, int log)
        {
            HandleLog(log);
        }

        public void HandleLog(int log)
        {
            // With no subscribers the event is null, so the value is dropped instead of throwing.
            if (this.SendEvent != null)
            {
                this.SendEvent(log);
            }
        }

        /// <summary>
        /// Reads the client's current value on each access; nothing is cached here.
        /// </summary>
        public int GetJackStatus { get { return client.JackStatus; } }

        public delegate void SendJackEventHandler(int log);
    }
}
