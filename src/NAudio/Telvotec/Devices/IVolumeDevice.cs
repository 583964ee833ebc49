using CommonLibrary.Devices;

namespace NAudio.Telvotec.Devices
{
    /// <summary>
    /// exposes functionality used for setting volume of audio files played sent out over a communications device
    /// </summary>
    public interface IVolumeDevice : ICommunicationsDevice
    {
        /// <summary>
        /// gets or sets the mute state
        /// </summary>
        bool Mute { get; set; }

        /// <summary>
        /// gets or sets the volume percentage
        /// </summary>
        double VolumePercentage { get; set; }

        /// <summary>
        /// gets or sets the volume percentage limit, the maximum configured volume percentage
        /// </summary>
        int VolumePercentageLimit { get; set; }

        /// <summary>
        /// gets a value indicating if the device supports volume control
        /// </summary>
        bool VolumeControlEnabled { get; }

        /// <summary>
        /// queries the current volume and sets the VolumePercentage property
        /// </summary>
        void QueryVolume();

        /// <summary>
        /// called to set the default volume configured on the device;
        /// throws an NotSupportedException if the device does not support setting the volume
        /// </summary>
        void SetDefaultVolume();
    }
}
