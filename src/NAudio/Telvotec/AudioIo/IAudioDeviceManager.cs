using System;

namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// Holds the sound device chosen in the settings.
    /// </summary>
    public interface IAudioDeviceManager : IDisposable
    {
        /// <summary>The device in use; null when none could be acquired.</summary>
        AudioDeviceProperties AudioDeviceAcquired { get; }

        /// <summary>Raised when the device in use changes.</summary>
        event EventHandler PropertyChanged;

        /// <summary>Acquires the device that the settings name, else the first one.</summary>
        void LoadOptionSettings();
    }
}
