using System;
using System.Drawing;
using NAudio.Telvotec.AudioIo;

namespace NAudio.Telvotec.Dsp
{
    /// <summary>
    /// Base of the DTMF tone sources: tone level and timing, the sample rate, and the pairs of
    /// frequencies of the keys.
    /// </summary>
    public abstract class DtmfBase : IDisposable
    {
        private const int DEFAULT_AMPLITUDE = -6;      // dB
        private const int DEFAULT_ON_TIME = 100;       // milliseconds
        private const int DEFAULT_OFF_TIME = 100;      // milliseconds

        /// <summary>
        /// Row (X) and column (Y) frequency in Hz of each key, in the order of DtmfKeys.
        /// </summary>
        protected static readonly Point[] DtmfFrequencies =
        {
            new Point(697, 1209), new Point(697, 1336), new Point(697, 1477), new Point(697, 1633),
            new Point(770, 1209), new Point(770, 1336), new Point(770, 1477), new Point(770, 1633),
            new Point(852, 1209), new Point(852, 1336), new Point(852, 1477), new Point(852, 1633),
            new Point(941, 1209), new Point(941, 1336), new Point(941, 1477), new Point(941, 1633)
        };

        private SampleRatesSupportedType sampleRate = SampleRatesSupportedType.eightK;
        private int onTime;
        private int offTime;

        protected DtmfBase()
        {
            Amplitude = DEFAULT_AMPLITUDE;
            OnTime = DEFAULT_ON_TIME;
            OffTime = DEFAULT_OFF_TIME;
        }

        /// <summary>Tone level in dB below full scale.</summary>
        public virtual int Amplitude { get; set; }

        /// <summary>Milliseconds of tone per key.</summary>
        public virtual int OnTime
        {
            get { return onTime; }
            set
            {
                onTime = value;
                UpdateWaveFormat();
            }
        }

        /// <summary>Milliseconds of silence after each key.</summary>
        public virtual int OffTime
        {
            get { return offTime; }
            set
            {
                offTime = value;
                UpdateWaveFormat();
            }
        }

        /// <summary>Level of the column tone against the row tone, in dB.</summary>
        public virtual int Twist { get; set; }

        public bool IsActive { get; private set; }

        public SampleRatesSupportedType SampleRate
        {
            get { return sampleRate; }
            set
            {
                sampleRate = value;
                UpdateWaveFormat();
            }
        }

        /// <summary>Milliseconds of audio that the output buffer is meant to hold.</summary>
        public int BufferMilliseconds { get; protected set; }

        protected abstract IAudioDeviceManager AudioDeviceManager { get; }

        public abstract void Dispose();

        protected virtual void Start()
        {
            IsActive = true;
        }

        protected virtual void Stop()
        {
            IsActive = false;
        }

        /// <summary>Works out the sample counts for the sample rate and the timing.</summary>
        protected abstract void UpdateWaveFormat();

        /// <summary>
        /// Stops playing when the output device is lost.
        /// </summary>
        protected void EventHandlerAudioDeviceManagerPropertyChanged(object sender, EventArgs e)
        {
            if (AudioDeviceManager.AudioDeviceAcquired == null)
            {
                Stop();
            }
        }
    }
}
