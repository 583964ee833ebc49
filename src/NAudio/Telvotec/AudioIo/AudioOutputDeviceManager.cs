/*
 * Plays audio through one output device chosen from the settings, as a lazily created singleton.
 * LoadOptionSettings releases any device held, picks a device and format, and starts a WaveOut
 * that draws from a BufferedWaveProvider. AddSamples then feeds that buffer, and a buffer that
 * runs empty is played as silence. Without an acquired device the buffer calls do nothing and the
 * lengths read 0.
 */
using System;
using NAudio.Wave;

namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// The audio output device named in the settings: what is added to its buffer is played,
    /// silence when the buffer runs empty.
    /// </summary>
    public sealed class AudioOutputDeviceManager : IAudioDeviceManager
    {
        private static AudioOutputDeviceManager instance;

        private WaveOut waveOut;
        private BufferedWaveProvider bufferedWaveProvider;

        private AudioOutputDeviceManager()
        {
            SampleAggregator = new SampleAggregatorType();
        }

        public static AudioOutputDeviceManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new AudioOutputDeviceManager();
                }
                return instance;
            }
        }

        public event EventHandler PropertyChanged;

        public AudioDeviceProperties AudioDeviceAcquired { get; private set; }

        /// <summary>Peaks of the samples handed to AddSampleToAggregate.</summary>
        public SampleAggregatorType SampleAggregator { get; private set; }

        public int BufferLength
        {
            get { return bufferedWaveProvider == null ? 0 : bufferedWaveProvider.BufferLength; }
        }

        public int BufferedBytes
        {
            get { return bufferedWaveProvider == null ? 0 : bufferedWaveProvider.BufferedBytes; }
        }

        /// <summary>
        /// Acquires the device named by SettingAudioOutputSelected (else the first) and plays
        /// 16-bit PCM at SettingAudioOutputSampleRate through it.
        /// </summary>
        public void LoadOptionSettings()
        {
            // Releasing first lets a repeated call replace the device; if no new one is acquired,
            // AudioDeviceAcquired stays null, yet PropertyChanged is still raised.
            release();
            DataManager settings = DataManager.Instance;
            CompressionTypesSupportedType compression;
            if (!Enum.TryParse(settings.SettingAudioOutputCompressionType, out compression))
            {
                // A compression setting that does not parse falls back to PCM.
                compression = CompressionTypesSupportedType.PCM;
            }
            int deviceNumber = -1;
            // The first device is taken unless a later one matches the selected product name; the
            // last match wins, and with no devices deviceNumber stays -1.
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                if (deviceNumber < 0 || WaveOut.GetCapabilities(i).ProductName == settings.SettingAudioOutputSelected)
                {
                    deviceNumber = i;
                }
            }
            // The same integer is checked as a defined SampleRatesSupportedType value and then
            // passed to WaveFormat as the sample rate.
            if (deviceNumber >= 0 && Enum.IsDefined(typeof(SampleRatesSupportedType), settings.SettingAudioOutputSampleRate))
            {
                AudioOutputProperties device = new AudioOutputProperties(deviceNumber, WaveOut.GetCapabilities(deviceNumber));
                device.UpdateProperties(compression, (SampleRatesSupportedType)settings.SettingAudioOutputSampleRate);
                // The buffer is always 16-bit PCM; here the compression only changes the channel
                // count.
                bufferedWaveProvider = new BufferedWaveProvider(
                    new WaveFormat(settings.SettingAudioOutputSampleRate, 16, device.ChannelCount));
                // WaveOut reports back through a function callback instead of a window.
                waveOut = new WaveOut(WaveCallbackInfo.FunctionCallback());
                waveOut.DeviceNumber = deviceNumber;
                // DesiredLatency is set only for a positive setting; otherwise WaveOut keeps its
                // own default.
                if (settings.SettingAudioOutputBufferMilliseconds > 0)
                {
                    waveOut.DesiredLatency = (int)settings.SettingAudioOutputBufferMilliseconds;
                }
                waveOut.Init(bufferedWaveProvider);
                waveOut.Play();
                AudioDeviceAcquired = device;
            }
            EventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void AddSamples(byte[] buffer, int offset, int count)
        {
            // Samples given before a device is acquired, or after release, are dropped.
            if (bufferedWaveProvider != null)
            {
                bufferedWaveProvider.AddSamples(buffer, offset, count);
            }
        }

        public void ClearBuffer()
        {
            if (bufferedWaveProvider != null)
            {
                bufferedWaveProvider.ClearBuffer();
            }
        }

        public void AddSampleToAggregate(float sample)
        {
            SampleAggregator.Add(sample);
        }

        public void Dispose()
        {
            // Clearing instance makes the next Instance access build a new manager with a fresh
            // SampleAggregator.
            release();
            instance = null;
        }

        private void release()
        {
            if (waveOut != null)
            {
                // Playback is stopped before the device is disposed, and the buffer is dropped
                // along with it.
                waveOut.Stop();
                waveOut.Dispose();
                waveOut = null;
            }
            bufferedWaveProvider = null;
            AudioDeviceAcquired = null;
        }
    }
}
