/*
 * Supplies audio frames captured from the shared microphone device manager to the AudioInputStream
 * base class, which reads each frame out of an in-memory stream. InitializeProperties subscribes
 * to the manager's change and stop events, copies the acquired microphone's settings and derives
 * the RTP payload from them. Open resets the stopwatch, opens the base stream and calls Reset,
 * which allocates a frame-sized buffer and wraps it in a MemoryStream. Each ReadAudioFrame fills
 * that buffer from the manager, rewinds the stream and lets the base class copy the frame out. A
 * change of acquired device closes the stream, rederives the payload and reopens the stream if it
 * was open.
 */
using System;
using System.IO;
using CommonLibrary;
using System.Diagnostics;
using NAudio.Wave;


namespace NAudio.Telvotec.AudioIo
{
    public class AudioInputMicrophoneStream : AudioInputStream
    { 
        #region Class Data
        private const string className = "AudioInputMicrophoneStream";
        public const CompressionTypesSupportedType DEFAULT_COMPRESSION_TYPE = CompressionTypesSupportedType.PCM;
        public const SampleRatesSupportedType DEFAULT_SAMPLE_RATE = SampleRatesSupportedType.fortyeightK;
        private const string DEFAULT_AUDIO_INPUT_DEVICE = "Microphone";
        /// <summary>
        /// Own copy of the manager's acquired microphone settings, rebuilt whenever the acquired
        /// device changes; null means no device, which makes Reset clear DataReady and
        /// initializeRtpPayload return early.
        /// </summary>
        private MicrophoneProperties microphoneAcquired = null;
        /// <summary>
        /// Read position handed by reference to the manager's ReadAudioFrame, so the manager can
        /// move it from one call to the next; Reset sets it back to -1.
        /// </summary>
        private int outputBufferIndex;
        /// <summary>
        /// Counts frames read successfully since the last Reset.
        /// </summary>
        private int frameCount = 0;
        private MicrophoneDeviceManager microphoneManager = null;
        /// <summary>
        /// Created in InitializeProperties; Open resets and restarts it, so it needs
        /// InitializeProperties to have run first.
        /// </summary>
        private Stopwatch stopWatch = null;
        /// <summary>
        /// Backing array of InputStream; its length is one frame, or the companding buffer size
        /// when companding is on, and ReadAudioFrame asks the manager for exactly that many bytes.
        /// </summary>
        private byte[] inputBuffer = null;
        /// <summary>
        /// The two handler fields keep the exact delegate instances added to the manager's events,
        /// so Dispose can remove them and initializeMicrophone subscribes only while a field is
        /// null.
        /// </summary>
        private EventHandler<StoppedEventArgs> waveInRecordingStoppedEventHandler = null;
        private EventHandler microphoneManagerPropertyChangedEventHandler = null;
        #endregion

        #region Construction
        /// <summary>
        /// Default constructor for this class.
        /// </summary>
        public AudioInputMicrophoneStream()
        {
            string methodName = "::AudioInputMicrophoneStream()";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
        } // public AudioInputMicrophoneStream()
        #endregion

        #region Virtual Methods
        /// <summary>
        /// Opens capture only when the manager has a microphone acquired; otherwise, and on any
        /// exception, it closes the stream instead, so callers see a closed stream rather than an
        /// exception.
        /// </summary>
        public override void Open()
        {
            string methodName = "::Open";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
            try
            {
                if ((microphoneManager == null) ||
                    (microphoneManager.MicrophoneAcquired == null))
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                        className + methodName + ": microphoneAcquired == null");
                    Close();
                    return;
                }
                RecordFileName = "Mic_";
                // Restarted on every open, so its elapsed time counts from this open.
                stopWatch.Reset();
                stopWatch.Start();
                base.Open();
                // Reset runs after base.Open, so the input buffer and MemoryStream are rebuilt on
                // each open and DataReady follows the acquired microphone.
                Reset();
                string str;
                // Sets the sample aggregator's notification count to a quarter of the acquired
                // sample rate's integer value; a value of 48000 gives 12000.
                int useEveryXSample = (int)microphoneAcquired.SampleRate / 4;
                SampleAggregator.NotificationCount = useEveryXSample;
                // The settings are gathered into one trace line marking the start of capture;
                // Close logs the same fields when it stops.
                string deviceString = "unknown";
                string compressionString = "unknown";
                string sampleRateString = "unknown";
                string channels = "unknown";
                deviceString = microphoneAcquired.DeviceNumber.ToString() + ") " +
                    microphoneAcquired.ToString();
                compressionString = microphoneAcquired.CompressionType.ToString();
                sampleRateString = ((int)(microphoneAcquired.SampleRate)).ToString();
                channels = microphoneAcquired.ChannelCount.ToString();
                str = ": RtpPayload: " + RtpPayload.ToString() + 
                    ", Microphone settings: (" + 
                    deviceString + 
                    ", Compression: " +
                    compressionString +
                    ", Sample rate: " +
                    sampleRateString +
                    ", Channels: " + 
                    channels +
                    ", FrameSize: " +
                    FrameSize.ToString() +
                    ", BlockAlign: " +
                    BlockAlign.ToString() +
                    ", RtpTimeStamp: " +
                    RtpTimeStamp.ToString() +
                    ", FramePosition: " +
                    FramePosition.ToString() +
                    ", AudioFramesSent: " +
                    AudioFramesSent.ToString();

                Debugging.TRACE_EVENT(TraceEventType.Start, 256,
                    className + methodName + str);
            }
            catch (Exception e)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, 2,
                    className + methodName + ": " + e.ToString());
                Close();
            }
        } // public override void Open()

        /// <summary>
        /// When no InputStream exists it only clears DataReady and returns, skipping the trace and
        /// base.Close; otherwise it logs the current settings, using "unknown" for the device
        /// fields if no microphone is held, and closes the base stream.
        /// </summary>
        public override void Close()
        {
            string methodName = "::Close";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
            if (InputStream == null)
            {
                DataReady = false;
                return;
            }
            string info = "unknown";
            string deviceString = "unknown";
            string compressionString = "unknown";
            string sampleRateString = "unknown";
            string channels = "unknown";
            if (microphoneAcquired != null)
            {
                deviceString = microphoneAcquired.DeviceNumber.ToString() +
                    ") " +
                    microphoneAcquired.ToString();
                compressionString = microphoneAcquired.CompressionType.ToString();
                sampleRateString = ((int)(microphoneAcquired.SampleRate)).ToString();
                channels = microphoneAcquired.ChannelCount.ToString();
            }
            info = ": RtpPayload: " + RtpPayload.ToString() +
                ", Microphone settings: (" + 
                deviceString + 
                ", Compression: " +
                compressionString +
                ", Sample rate: " +
                sampleRateString +
                ", Channels: " + 
                channels +
                ", FrameSize: " +
                FrameSize.ToString() +
                ", BlockAlign: " +
                BlockAlign.ToString() +
                ", RtpTimeStamp: " +
                RtpTimeStamp.ToString() +
                ", FramePosition: " +
                FramePosition.ToString() +
                ", AudioFramesSent: " +
                AudioFramesSent.ToString();

            Debugging.TRACE_EVENT(TraceEventType.Stop, 512,
                className + methodName + info);
            base.Close();
        } // public override void Close()

        /// <summary>
        /// Rebuilds the per-open read state: frame count to zero, manager read index to -1, and a
        /// fresh buffer and MemoryStream replacing the old stream, which is closed and disposed
        /// first.
        /// </summary>
        public override void Reset()
        {
            string methodName = "::Reset";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
            frameCount = 0;
            outputBufferIndex = -1;

            if (InputStream != null)
            {
                InputStream.Close();
                InputStream.Dispose();
            }
            // Without companding one frame is FrameSize bytes; with companding the buffer takes
            // the size GetCompandingBufferSize returns.
            if (AudioCompanding == CompandingType.none)
            {
                inputBuffer = new byte[FrameSize];
            }
            else
            {
                inputBuffer = new byte[GetCompandingBufferSize()];
            }
            // The MemoryStream wraps inputBuffer directly, so bytes the manager writes into the
            // array are what the base class reads from InputStream.
            InputStream = new System.IO.MemoryStream(inputBuffer);
            base.Reset();

            // DataReady is set after base.Reset and depends only on whether a microphone is held.
            if (microphoneAcquired == null)
            {
                DataReady = false;
            }
            else
            {
                DataReady = true;
            }
        }//public override void Reset()

        /// <summary>
        /// Calls base.Dispose first, then detaches both event handlers from the manager and drops
        /// the reference, so later manager events no longer reach this object.
        /// </summary>
        public override void Dispose()
        {
            string methodName = "::Dispose";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
            base.Dispose();
            if (microphoneManager != null)
            {
                if (microphoneManagerPropertyChangedEventHandler != null)
                {
                    microphoneManager.PropertyChanged -= microphoneManagerPropertyChangedEventHandler;
                    microphoneManagerPropertyChangedEventHandler = null;
                }
                if (waveInRecordingStoppedEventHandler != null)
                {
                    microphoneManager.RecordingStopped -= waveInRecordingStoppedEventHandler;
                    waveInRecordingStoppedEventHandler = null;
                }
                microphoneManager = null;
            }
        } //public override void Dispose()

        /// <summary>
        /// Fills one frame of inputBuffer from the manager and hands it to base.ReadAudioFrame,
        /// which reads from InputStream into buffer at offset; a missing stream or manager leaves
        /// buffer untouched, and exceptions are logged, not rethrown.
        /// </summary>
        public override void ReadAudioFrame(byte[] buffer, int offset)
        {
            string methodName = "::ReadAudioFrame";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
            if (InputStream == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                    className + methodName + ": InputStream == null");
                return;
            }
            if (microphoneManager == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                    className + methodName + ": microphoneManager == null");
                return;
            }
            try
            {
                int bytesRead =
                    microphoneManager.ReadAudioFrame(ref outputBufferIndex, inputBuffer,
                    0, inputBuffer.Length);
                // A short read is logged, and the rest of the frame is silence rather than what the
                // previous frame left there.
                if (bytesRead != inputBuffer.Length)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                        className + methodName + ": bytesRead != this.FrameSize");
                    // For example, with a 960-byte buffer and 600 bytes read, bytes 600 through
                    // 959 are set to zero.
                    Array.Clear(inputBuffer, bytesRead, inputBuffer.Length - bytesRead);
                }
                // Rewinds to the start so the base class reads the frame just written rather than
                // continuing after the previous one.
                InputStream.Seek(0, SeekOrigin.Begin);
                base.ReadAudioFrame(buffer, offset);
                // Counted only after the base read returns without throwing.
                frameCount++;
            }
            catch (Exception ex)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, 2,
                    className + methodName + ": " + ex.ToString());
            }
        } //public override void ReadAudioFrame( byte[] buffer, int offset )
        #endregion

        #region Methods
        /// <summary>
        /// Order matters here: initializeMicrophone must fill microphoneAcquired before
        /// initializeRtpPayload reads it.
        /// </summary>
        protected override void InitializeProperties()
        {
            string methodName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
            base.InitializeProperties();
            initializeMicrophone();
            stopWatch = new Stopwatch();
            initializeRtpPayload();
        } //protected override void InitializeProperties()

        private void initializeMicrophone()
        {
            string methodName = "::initializeMicrophone";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
            // Uses the manager's shared instance; if it is null, no events are hooked and
            // microphoneAcquired keeps its previous value.
            microphoneManager = MicrophoneDeviceManager.Instance;
            if (microphoneManager != null)
            {
                if (microphoneManagerPropertyChangedEventHandler == null)
                {
                    microphoneManagerPropertyChangedEventHandler =
                        new EventHandler(microphoneManager_PropertyChanged);
                    microphoneManager.PropertyChanged += microphoneManagerPropertyChangedEventHandler;
                }
                if (waveInRecordingStoppedEventHandler == null)
                {
                    waveInRecordingStoppedEventHandler =
                        new EventHandler<StoppedEventArgs>(waveIn_RecordingStopped);
                    microphoneManager.RecordingStopped += waveInRecordingStoppedEventHandler;
                }
                // Cleared first so a manager with no acquired microphone leaves this stream with
                // none; otherwise a new MicrophoneProperties copies device number, capabilities,
                // compression type and sample rate.
                microphoneAcquired = null;
                if (microphoneManager.MicrophoneAcquired != null)
                {
                    microphoneAcquired = new MicrophoneProperties(microphoneManager.MicrophoneAcquired.DeviceNumber,
                        microphoneManager.MicrophoneAcquired.WaveInCapabilities);
                    microphoneAcquired.UpdateProperties(microphoneManager.MicrophoneAcquired.CompressionType,
                    microphoneManager.MicrophoneAcquired.SampleRate);
                }
            }
        }

        /// <summary>
        /// When the manager reports that recording stopped, this stream closes too.
        /// </summary>
        private void waveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            string methodName = "::waveIn_RecordingStopped";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
            Close();
        }

        /// <summary>
        /// Sets both the uncompanded and current RTP payload from the acquired microphone; with no
        /// microphone it leaves them as they are, and an unknown payload is logged and thrown as
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void initializeRtpPayload()
        {
            string methodName = "::initializeRtpPayload";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);

            if (microphoneAcquired == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                    className + methodName + ": no audio input device acquired.");
                return;
            }
            if (microphoneAcquired.RtpPayload == RtpPayloadType.unknown)
            {
                string str =
                    "Invalid rtp payload: " +
                    microphoneAcquired.RtpPayload.ToString();
                Debugging.TRACE_EVENT(TraceEventType.Error,
                    2,
                    className + methodName + ": " + str);
                throw new ArgumentOutOfRangeException(str);
            }
            UnCompandedRtpPayload = microphoneAcquired.RtpPayload;
            RtpPayload = microphoneAcquired.RtpPayload;
        } //private void initializeRtpPayload()

        /// <summary>
        /// Keeps this stream in step with the manager's acquired microphone: none acquired closes
        /// the stream and drops the local copy, the same device returns at once, and a different
        /// one is copied in before closing and reinitializing.
        /// </summary>
        private void microphoneManager_PropertyChanged(object sender, EventArgs e)
        {
            string methodName = "::microphoneManager_PropertyChanged";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16,
                className + methodName);
            if ((microphoneManager == null) || (microphoneManager.MicrophoneAcquired == null))
            {
                Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                    className + methodName + ": no audio input device acquired.");
                Close();
                microphoneAcquired = null;
                return;
            }
            else if (microphoneManager.MicrophoneAcquired.Equals((AudioDeviceProperties)microphoneAcquired))
            {
                return;
            }
            if (microphoneManager.MicrophoneAcquired != null)
            {
                microphoneAcquired = new MicrophoneProperties(microphoneManager.MicrophoneAcquired.DeviceNumber,
                    microphoneManager.MicrophoneAcquired.WaveInCapabilities);
                microphoneAcquired.UpdateProperties(microphoneManager.MicrophoneAcquired.CompressionType,
                microphoneManager.MicrophoneAcquired.SampleRate);
            }

            // Read before Close, so the state before the change decides whether the stream is
            // reopened with the new payload.
            bool streamIsOpen = StreamIsOpen;
            Close();
            initializeRtpPayload();
            if (streamIsOpen)
            {
                Open();
            }
        }


        #endregion
    } //class AudioInputMicrophoneStream : AudioInputStream
} //namespace AudioIo
