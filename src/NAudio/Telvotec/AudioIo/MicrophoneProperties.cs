/*
 * Describes a wave input device by its device number, passing the product name from its
 * capabilities to the base and keeping the full capabilities for later use.
 */
using NAudio.Wave;

namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// An audio input device.
    /// </summary>
    public class MicrophoneProperties : AudioDeviceProperties
    {
        public MicrophoneProperties(int deviceNumber, WaveInCapabilities waveInCapabilities)
            : base(deviceNumber, waveInCapabilities.ProductName)
        {
            WaveInCapabilities = waveInCapabilities;
        }

        public WaveInCapabilities WaveInCapabilities { get; private set; }
    }
}
