/*
 * Describes a wave output device by its device number, passing the product name from its
 * capabilities to the base and keeping the full capabilities for later queries.
 */
using NAudio.Wave;

namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// An audio output device.
    /// </summary>
    public class AudioOutputProperties : AudioDeviceProperties
    {
        public AudioOutputProperties(int deviceNumber, WaveOutCapabilities waveOutCapabilities)
            : base(deviceNumber, waveOutCapabilities.ProductName)
        {
            WaveOutCapabilities = waveOutCapabilities;
        }

        public WaveOutCapabilities WaveOutCapabilities { get; private set; }
    }
}
