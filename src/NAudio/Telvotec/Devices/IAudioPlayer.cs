namespace NAudio.Telvotec.Devices
{
    /// <summary>
    /// used to play a file from the Hilo file directory
    /// </summary>
    public interface IAudioPlayer
    {
        /// <summary>
        /// stops the audio
        /// </summary>
        void Stop();
    }
}
