/*
 * Keeps one wave input device recording continuously into a byte ring. When the settings ask for
 * μ-law or a-law, each 16-bit PCM sample is companded to one byte on the way in.
 * LoadOptionSettings releases any earlier device, picks a new one and starts recording. The driver
 * callback waveIn_DataAvailable appends to the ring under ringLock and wakes waiting readers. Each
 * reader keeps its own frame index for ReadAudioFrame, which blocks until that frame is completely
 * written. The ring, the written count and MicrophoneAcquired are shared by the callback and the
 * readers.
 */
using System;
using NAudio.Codecs;
using NAudio.Wave;

namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// The audio input device named in the settings. It records all the time into a ring that
    /// holds the last two seconds, in the device's payload (16-bit PCM, μ-law or a-law), from
    /// which readers take frames one after the other.
    /// </summary>
    public sealed class MicrophoneDeviceManager : IAudioDeviceManager
    {
        /// <summary>
        /// Longest wait for each wake-up from the recording callback; if no pulse arrives in this
        /// time, ReadAudioFrame gives up with 0.
        /// </summary>
        private const int FRAME_WAIT_MILLISECONDS = 1000;

        /// <summary>
        /// Created on first access to Instance; Dispose clears it, so a later access builds and
        /// starts a fresh manager.
        /// </summary>
        private static MicrophoneDeviceManager instance;

        /// <summary>
        /// Guards ring, written and MicrophoneAcquired, and is also the monitor that readers wait
        /// on and the callback pulses.
        /// </summary>
        private readonly object ringLock = new object();
        private WaveIn waveIn;
        /// <summary>
        /// Sized for two seconds of 16-bit audio; when companding, each sample takes one byte, so
        /// the ring then spans four seconds.
        /// </summary>
        private byte[] ring;
        /// <summary>
        /// Total bytes ever stored; the ring slot is written modulo the ring length, and frame n
        /// covers bytes n*count up to (n+1)*count-1 of this count.
        /// </summary>
        private long written;

        private MicrophoneDeviceManager()
        {
            LoadOptionSettings();
        }

        public static MicrophoneDeviceManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MicrophoneDeviceManager();
                }
                return instance;
            }
        }

        public event EventHandler PropertyChanged;

        public event EventHandler<StoppedEventArgs> RecordingStopped;

        /// <summary>The device in use; null when none has a supported payload.</summary>
        public MicrophoneProperties MicrophoneAcquired { get; private set; }

        public AudioDeviceProperties AudioDeviceAcquired
        {
            get { return MicrophoneAcquired; }
        }

        /// <summary>
        /// Acquires the device named by SettingMicrophoneSelected (else the first) with the
        /// settings' compression and sample rate, and starts recording.
        /// </summary>
        public void LoadOptionSettings()
        {
            // Stops and drops any device already recording, so only one WaveIn feeds the ring.
            release();
            DataManager settings = DataManager.Instance;
            CompressionTypesSupportedType compression;
            // An unparsable compression setting falls back to plain PCM.
            if (!Enum.TryParse(settings.SettingMicrophoneCompressionType, out compression))
            {
                compression = CompressionTypesSupportedType.PCM;
            }
            int deviceNumber = -1;
            // The first device is taken as a fallback, then any device whose product name matches
            // the setting; with several matches the last wins. E.g. devices A, B, C with setting B
            // gives 1, and setting X gives 0.
            for (int i = 0; i < WaveIn.DeviceCount; i++)
            {
                if (deviceNumber < 0 || WaveIn.GetCapabilities(i).ProductName == settings.SettingMicrophoneSelected)
                {
                    deviceNumber = i;
                }
            }
            // With no devices the number stays -1, and a rate outside SampleRatesSupportedType
            // also acquires nothing; PropertyChanged is raised either way.
            if (deviceNumber >= 0 && Enum.IsDefined(typeof(SampleRatesSupportedType), settings.SettingMicrophoneSampleRate))
            {
                MicrophoneProperties device = new MicrophoneProperties(deviceNumber, WaveIn.GetCapabilities(deviceNumber));
                device.UpdateProperties(compression, (SampleRatesSupportedType)settings.SettingMicrophoneSampleRate);
                // The device is used only when UpdateProperties left a known payload for this
                // compression and rate.
                if (device.RtpPayload != RtpPayloadType.unknown)
                {
                    // Capture is always 16-bit at the chosen rate; companding happens afterwards
                    // in the callback.
                    WaveFormat format = new WaveFormat(settings.SettingMicrophoneSampleRate, 16, device.ChannelCount);
                    // E.g. 8000 Hz mono gives 16000 bytes per second and a 32000-byte ring.
                    ring = new byte[format.AverageBytesPerSecond * 2];
                    written = 0;
                    // Function callbacks deliver buffers without needing a window message loop.
                    waveIn = new WaveIn(WaveCallbackInfo.FunctionCallback());
                    waveIn.DeviceNumber = deviceNumber;
                    waveIn.WaveFormat = format;
                    // Zero or less keeps the WaveIn default buffer length.
                    if (settings.SettingMicrophoneBufferMilliseconds > 0)
                    {
                        waveIn.BufferMilliseconds = (int)settings.SettingMicrophoneBufferMilliseconds;
                    }
                    waveIn.DataAvailable += waveIn_DataAvailable;
                    waveIn.RecordingStopped += waveIn_RecordingStopped;
                    // Set before StartRecording so the first callback finds a device and stores
                    // its data.
                    MicrophoneAcquired = device;
                    waveIn.StartRecording();
                }
            }
            EventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Copies the frame after frameIndex (count bytes) into buffer, waiting for it to be
        /// recorded. A negative or too old index starts at the frame being recorded now.
        /// </summary>
        /// <returns>The bytes copied; 0 when no device records.</returns>
        public int ReadAudioFrame(ref int frameIndex, byte[] buffer, int offset, int count)
        {
            lock (ringLock)
            {
                // Also refuses a frame larger than the ring, which could never be held whole.
                if (MicrophoneAcquired == null || count <= 0 || count > ring.Length)
                {
                    return 0;
                }
                // Index of the frame being filled now; e.g. written 1000 and count 160 gives 6
                // (bytes 960 to 1119).
                long recording = written / count;
                // An index is too old when the bytes from its start to the end of the live frame
                // exceed the ring. E.g. with ring 32000, count 160 and recording 300,
                // (300-100+1)*160 = 32160 > 32000, so index 100 jumps to 300.
                if (frameIndex < 0 || (recording - frameIndex + 1) * count > ring.Length)
                {
                    frameIndex = (int)recording;
                }
                // Each pulse rechecks; on a timeout the method returns 0, but the caller keeps any
                // jump made above through ref.
                while (written < ((long)frameIndex + 1) * count)
                {
                    if (!System.Threading.Monitor.Wait(ringLock, FRAME_WAIT_MILLISECONDS))
                    {
                        return 0;
                    }
                }
                // A frame crossing the ring's end is copied in two parts; e.g. ring 32000, count
                // 300, index 106: start 31800, first 200, then 100 bytes from 0. When the frame
                // fits, the second copy is empty.
                int start = (int)(((long)frameIndex * count) % ring.Length);
                int first = Math.Min(count, ring.Length - start);
                Array.Copy(ring, start, buffer, offset, first);
                Array.Copy(ring, 0, buffer, offset + first, count - first);
                // Advancing the caller's index makes the next call return the following frame with
                // no gap or repeat.
                frameIndex++;
                return count;
            }
        }

        /// <summary>
        /// Clearing the singleton lets Instance create and start a new manager afterwards.
        /// </summary>
        public void Dispose()
        {
            release();
            instance = null;
        }

        private void release()
        {
            if (waveIn != null)
            {
                // Unhooked before stopping so no later buffer reaches the ring; RecordingStopped
                // stays hooked, so the stop can still be forwarded.
                waveIn.DataAvailable -= waveIn_DataAvailable;
                waveIn.StopRecording();
                waveIn.Dispose();
                waveIn = null;
            }
            // Readers then get 0 instead of waiting.
            MicrophoneAcquired = null;
        }

        private void waveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            lock (ringLock)
            {
                if (MicrophoneAcquired == null)
                {
                    return;
                }
                // In a companding mode, two input bytes (one 16-bit sample, read with
                // BitConverter) become one ring byte; e.g. 320 recorded bytes add 160. PCM bytes
                // are stored as they are.
                bool law = MicrophoneAcquired.CompressionType != CompressionTypesSupportedType.PCM;
                for (int i = 0; i < e.BytesRecorded; i += law ? 2 : 1)
                {
                    byte value = e.Buffer[i];
                    if (law)
                    {
                        short sample = BitConverter.ToInt16(e.Buffer, i);
                        value = MicrophoneAcquired.CompressionType == CompressionTypesSupportedType.μ_law
                            ? MuLawEncoder.LinearToMuLawSample(sample)
                            : ALawEncoder.LinearToALawSample(sample);
                    }
                    ring[written % ring.Length] = value;
                    written++;
                }
                // Wakes every reader in ReadAudioFrame so each rechecks whether its frame is
                // complete.
                System.Threading.Monitor.PulseAll(ringLock);
            }
        }

        /// <summary>
        /// Forwards the device's stop, with its StoppedEventArgs, using this manager as sender.
        /// </summary>
        private void waveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            EventHandler<StoppedEventArgs> handler = RecordingStopped;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
