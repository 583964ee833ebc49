using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using CommonLibrary;
using NAudio.Telvotec.AudioIo;

using NAudio.Wave;
using System.ComponentModel;
using System.Threading;

namespace NAudio.Telvotec.Dsp
{
    /// <summary>
    /// Plays queued DTMF keys through the shared output device. A background worker tops up the
    /// device buffer every 20 ms until the queue and the buffer are both empty.
    /// </summary>
    public class DtmfGenerator 
        : DtmfBase   
    {
        #region fields
        private const string className = "DtmfGenerator";
        /// <summary>
        /// Key values above this are not looked up in the frequency table. They play as off-time
        /// silence instead.
        /// </summary>
        private const int LAST_TONE_KEY = (int)DtmfKeys.D;

        private AudioOutputDeviceManager audioOutputDeviceManager;
        private Stopwatch stopwatch;

        /// <summary>
        /// When set, the front key repeats as tone with no off time until Stop clears the flag.
        /// </summary>
        private bool keyDown;
        private int onSampleCount;
        private int offSampleCount;
        private double scale;

        /// <summary>
        /// Running sample index, so the sine phase carries on across buffer fills. It goes back to
        /// zero after each queued key and on Stop.
        /// </summary>
        private int index;
        private List<DtmfKeys> dtmfKeys;
        private BackgroundWorker dtmfStreamThread;
        #endregion


        #region properties
        /// <summary>
        /// The device manager is created on first access, so the constructor's first use of it
        /// attaches to the singleton.
        /// </summary>
        protected override IAudioDeviceManager AudioDeviceManager
        {
            get
            {
                if (audioOutputDeviceManager == null)
                {
                    initializeAudioOutputDeviceManager();
                }
                return audioOutputDeviceManager;
            }
        }

        protected AudioOutputDeviceManager AudioOutputDeviceManager
        {
            get
            {
                if (audioOutputDeviceManager == null)
                {
                    initializeAudioOutputDeviceManager();
                }
                return audioOutputDeviceManager;
            }
        }

        protected AudioOutputProperties AudioOutputAcquired { get { return AudioOutputDeviceManager.AudioDeviceAcquired as AudioOutputProperties; } }

        public override int Amplitude
        {
            get
            {
                return base.Amplitude;
            }
            set
            {
                if (base.Amplitude == value)
                    return;

                // Converts dB to a linear gain, so -6 dB gives about 0.501 and 0 dB gives 1.0.
                scale = Math.Pow(10, value / 20.0);  //Scale factor to limit amplitude
                base.Amplitude = value;
            }
        }

        public override int OffTime
        {
            get 
            { 
                return base.OffTime; 
            }
            set 
            {
                if (base.OffTime == value)
                    return;
                // Values under 40 ms throw. Changes made while playing are ignored without an
                // error.
                if (value < 40)
                    throw new ArgumentOutOfRangeException("value must be greater than 40 msec");
                if (IsActive)
                    return;
                base.OffTime = value;
            }
        }

        public override int OnTime
        {
            get 
            { 
                return base.OnTime; 
            }

            set
            {
                if (base.OnTime == value)
                    return;

                // Same rule as OffTime: under 40 ms throws, and changes while active are dropped.
                if (value < 40)
                    throw new ArgumentOutOfRangeException("value must be greater than 40 msec");

                if (IsActive)
                    return;

                base.OnTime = value;
            }
        }

        public override  int Twist
        {
            get 
            { 
                return base.Twist; 
            }
            set
            {
                if (base.Twist == value)
                    return;

                // Accepts -8 to 4 dB inclusive. Changes while active are dropped.
                if (value < -8 || value > 4)
                {
                    throw new ArgumentOutOfRangeException("value must be greater than -8 dB and less than 4 dB");
                }
                if (IsActive)
                    return;
                base.Twist = value;
            }
        }

        #endregion

        #region Constructor
        public DtmfGenerator()
        {
            string methodName = "::" + "DtmfGenerator";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            // Going through the property here creates the singleton manager and subscribes to its
            // PropertyChanged before the settings load.
            AudioOutputDeviceManager.LoadOptionSettings();

            stopwatch = new Stopwatch();
            offSampleCount = 0;
            onSampleCount = 0;

            keyDown = false;
            index = 0;
            dtmfKeys = new List<DtmfKeys>();

            // Setting the sample rate is expected to run UpdateWaveFormat, which sets the on and
            // off sample counts.
            SampleRate = SampleRatesSupportedType.eightK;
            
            createDtmfStreamThread();
        }
        #endregion

        #region Methods
        public override void Dispose()
        {
            string methodName = "::" + "Dispose";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            // The worker is stopped first so it cannot write into the manager after the manager is
            // disposed; the lock waits for a fill in progress.
            lock (dtmfKeys)
            {
                disposeDtmfStreamThread();

                if (audioOutputDeviceManager != null)
                {
                    audioOutputDeviceManager.PropertyChanged -= EventHandlerAudioDeviceManagerPropertyChanged;
                    audioOutputDeviceManager.Dispose();
                    audioOutputDeviceManager = null;
                }
            }
        }
        #region add keys to play
        /// <summary>
        /// Add a range of DTMF Keys to queue of keys to play
        /// </summary>
        /// <param name="collection">IEnumerable collection of DtmfKeys</param>
        public void AddDtmfKeyRange( IEnumerable<DtmfKeys> collection)
        {
            string methodName = "::" + "AddDtmfKeyRange";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            // Keys are appended to the queue and played in order. If playback is already running,
            // it takes them up on the next fill. The queue is locked against the worker's fills.
            lock (dtmfKeys)
            {
                dtmfKeys.AddRange(collection);
            }

            //// now if inactive, start
            if (!IsActive)
                Start();
        }

        /// <summary>
        /// Add DTMF key to queue of keys to play
        /// </summary>
        /// <param name="key">DtmfKey</param>
        public void AddDtmfKey(DtmfKeys key)
        {
            string methodName = "::" + "AddDtmfKey";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));
            lock (dtmfKeys)
            {
                dtmfKeys.Add(key);
            }

            // now if inactive, start
            if (!IsActive)
                Start();
        }

        /// <summary>
        /// Stop whatever is playing and play this DTMF key for On Time, but no Off Time
        /// </summary>
        /// <param name="key">DtmfKey</param>
        public void KeyDown(DtmfKeys key)
        {
            string methodName = "::" + "KeyDown";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            //stop whatever is playing
            Stop();

            //set key down to true
            keyDown = true;

            //add the tone to play
            lock (dtmfKeys)
            {
                dtmfKeys.Add(key);
            }

            // now if inactive, start
            if (!IsActive)
                Start();
        }

        /// <summary>
        /// Stop a tone started with a call to KeyDown
        /// </summary>
        public void KeyUp()
        {
            string methodName = "::" + "KeyUp";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            // Stop clears keyDown, which the keydown fill loop checks, and also empties the queue
            // and the device buffer.
            Stop();
        }
        #endregion add keys to play

        #region protected methods
        protected override void Start()
        {
            string methodName = "::" + "Start";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            if (AudioOutputAcquired == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, (int)Trace.ERROR, "AudioOutputAcquired == null");

                return;
            }

            // An empty queue does not start anything, so the worker never spins with nothing to
            // play.
            if (dtmfKeys.Count <= 0)
                return;

            if (IsActive)
                return;

            // base.Start runs before the manager check, so the active flag can be set even when no
            // worker starts.
            base.Start();  

            if (audioOutputDeviceManager == null)
                return;
       
            startThread();
        }

        protected override void Stop()
        {
            string methodName = "::" + "Stop";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            if (AudioOutputAcquired == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, (int)Trace.ERROR, "AudioOutputAcquired == null");

                return;
            }

            if (!IsActive)
                return;

            // The base state changes before the queue is cleared, so a fill in progress sees the
            // cleared queue and leaves its loop.
            base.Stop();

            lock (dtmfKeys)
            {
                keyDown = false;
                dtmfKeys.Clear();
                index = 0;
            }

            if (audioOutputDeviceManager != null)
                audioOutputDeviceManager.ClearBuffer();

            // The queued audio is dropped from the device buffer before the worker is cancelled,
            // so playback stops at once rather than draining.
            stopThread();

        }
        protected override void UpdateWaveFormat()
        {
            string methodName = "::" + "UpdateWaveFormat";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            // Sample counts are OnTime and OffTime in ms times the rate in kHz, times 2 for the two
            // channels above 24 kHz. For 100 ms this gives 800 samples at 8 kHz, 2400 at 24 kHz,
            // 8820 at 44.1 kHz and 9600 at 48 kHz; the stereo counts are even, whole frames.
            switch (SampleRate)
            {
                case SampleRatesSupportedType.eightK:
                    onSampleCount = OnTime * 16000 / 2000;
                    offSampleCount = OffTime * 16000 / 2000;
                    break;
                case SampleRatesSupportedType.twentyfourK:
                    onSampleCount = OnTime * 48000 / 2000;
                    offSampleCount = OffTime * 48000 / 2000;
                    break;
                case SampleRatesSupportedType.fortyfourK:
                    onSampleCount = OnTime * 176400 / 4000 * 2;
                    offSampleCount = OffTime * 176400 / 4000 * 2;
                    break;
                case SampleRatesSupportedType.fortyeightK:
                    onSampleCount = OnTime * 192000 / 4000 * 2;
                    offSampleCount = OffTime * 192000 / 4000 * 2;
                    break;
                default:
                    throw new NotSupportedException(className + methodName);
            }

            // The buffer holds two full on+off cycles, so 100 ms on and 100 ms off gives 400 ms.
            BufferMilliseconds = ((OnTime + OffTime) * 2);            
        }
        #endregion

        #region private methods
        private void initializeAudioOutputDeviceManager()
        {
            string methodName = "::" + "initializeAudioOutputDeviceManager";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            if (audioOutputDeviceManager != null)
                return;

            // get the singleton instance
            audioOutputDeviceManager = AudioOutputDeviceManager.Instance;
            
            // Property changes from the shared manager reach the base handler from now on.
            audioOutputDeviceManager.PropertyChanged += EventHandlerAudioDeviceManagerPropertyChanged;
        }

        private void generateDtmf()
        {
            string methodName = "::" + "generateDtmf";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            if (audioOutputDeviceManager == null)
                return;

            //total number of bytes added
            int timeSinceLast = 0;

            //if keydown, play until keyup
            if (keyDown == true)
            {
                //this probably isn't accurate, just trying to calc how many bytes remain in the in the buffer
                int sizeInBytes = AudioOutputDeviceManager.BufferLength - (AudioOutputDeviceManager.BufferedBytes + (onSampleCount * 2));
                while (sizeInBytes > timeSinceLast 
                    && dtmfKeys.Count > 0       //this is to stop it if there is more room in the buffer than what is queued
                    && keyDown == true)         //if key is up, stop
                {
                    addSamples();
                    timeSinceLast += (onSampleCount * 2);
                }
                return;
            }

            //nothing to play?
            if (dtmfKeys.Count <= 0)
            {
                //have samples to play / nothing queued to play, finish, stop the plackback
                if (AudioOutputDeviceManager.BufferedBytes > 0)
                {
                    //keep going, let it play the left overs
                }
                else
                {
                    Stop();
                }
                return;
            }

            // this probably isn't accurate, just trying to calc how many bytes remain in the in the buffer
            int bufferRemainingForOnOffBytes = AudioOutputDeviceManager.BufferLength 
                - (AudioOutputDeviceManager.BufferedBytes 
                    + ((onSampleCount + offSampleCount) * 2));
            
            // need room for on, off ok, trying to anticipate how many fit in buffer
            while(bufferRemainingForOnOffBytes > timeSinceLast
                && dtmfKeys.Count > 0  )       // call to KeyUp could have stopped it
            {
                addSamples();
                timeSinceLast += (onSampleCount * 2);
                addSilence();
                timeSinceLast += (offSampleCount * 2);
                // The phase restarts for the next key, and the key just played is removed from the
                // front of the queue.
                index = 0;
                if (dtmfKeys.Count > 0)
                    dtmfKeys.RemoveAt(0);  
            }
        }
        
        private void addSamples()
        { 
            string methodName = "::" + "addSamples";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            if (dtmfKeys.Count <= 0)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, (int)Trace.ERROR, className + methodName + ": dtmfKeys.Count <= 0");

                return;
            }
            
            //get the first item and convert it into the DtmfKeys (a point on the DTMF matix)
            DtmfKeys key = dtmfKeys[0];
            
            //each sample - 2 bytes (16 bit)
            int sizeInByte = onSampleCount * 2;

            // A block that does not fit whole is skipped, not split.
            if (AudioOutputDeviceManager.BufferLength - AudioOutputDeviceManager.BufferedBytes < sizeInByte)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, (int)Trace.ERROR, className + methodName + ": Buffer overflow");

                return;
            }

            if ((int)key > LAST_TONE_KEY)
            {   //silence timer
                addSilence();
                return;
            }
            byte[] bytes = new byte[sizeInByte];

            //freqs = f1, f2
            double f1 = 2.0 * Math.PI * DtmfFrequencies[(int)key].X;
            double f2 = 2.0 * Math.PI * DtmfFrequencies[(int)key].Y;

            int i = 0;
            // Above 24 kHz each sample is written twice, as left and right, so one pass of the
            // loop uses 4 bytes.
            if ((int)SampleRate > 24000)
            {// 44100, 48K
                while (i < sizeInByte)
                {
                    double time = (double)index / (double)SampleRate;
                    double sine1 = Math.Sin(f1 * time);     //F1 value 
                    double sine2 = Math.Sin(f2 * time);     //F2 value

                    //convert to 16 bit pcm sample
                    short sample = (short)((Int16.MaxValue * scale * (sine1 + sine2) / 2.000));

                    ////get it in bytes chunks
                    bytes[i++] =   (byte)(sample);
                    bytes[i++] =   (byte)(sample >> 8);

                    // Each sample is also handed to the manager as a float in [-1, 1) for its
                    // aggregate.
                    float convertToFloat = (float)sample/(float)32768;
                    AudioOutputDeviceManager.AddSampleToAggregate(convertToFloat);
                
                    //duplicate
                    bytes[i++] =   (byte)(sample);
                    bytes[i++] =   (byte)(sample >> 8);
                    
                    index++;
                }
            }
            else
            {   //8K, 16K
                while( i < sizeInByte)
                {
                    double time = (double)index/(double)SampleRate;
                    double sine1 = Math.Sin(f1 * time);     //F1 value 
                    double sine2 = Math.Sin(f2 * time);     //F2 value
                    
                    //convert to 16 bit pcm sample
                    short sample = (short)((Int16.MaxValue * scale * (sine1 + sine2 ) / 2.000));

                    float convertToFloat = (float)sample/(float)32768;
                    AudioOutputDeviceManager.AddSampleToAggregate(convertToFloat);

                    ////get it in bytes chunks
                    bytes[i++] =   (byte)(sample);
                    bytes[i++] =   (byte)(sample >> 8);

                    index++;
                }
            }
            AudioOutputDeviceManager.AddSamples(bytes, 0, bytes.Length);
		}
          
        private void addSilence() 
        {
            string methodName = "::" + "addSilence";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            if (dtmfKeys.Count <= 0)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, (int)Trace.ERROR, className + methodName + ": dtmfKeys.Count <= 0");

                return;
            }
            //get the first item
            DtmfKeys key = dtmfKeys[0];
            
            //each sample - 2 bytes (16 bit)
            int sizeInByte = offSampleCount * 2;
            // Silence that does not fit whole is skipped, like tone in addSamples.
            if (AudioOutputDeviceManager.BufferLength - AudioOutputDeviceManager.BufferedBytes < sizeInByte)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, (int)Trace.ERROR, className + methodName + ": Buffer overflow");

                return;
            }

            byte[] bytes = new byte[sizeInByte];
            for (int i = 0; i < sizeInByte; i++)
            {
                bytes[i] = 0;
            }

            AudioOutputDeviceManager.AddSamples(bytes, 0, bytes.Length);
         }

        /// <summary>
        /// create the background worker thread that fills the output buffer
        /// </summary>
        private void createDtmfStreamThread()
        {
            string methodName = "::" + "createDtmfStreamThread";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            dtmfStreamThread = new BackgroundWorker();
            dtmfStreamThread.DoWork += dtmfStreamThread_DoWork;
            dtmfStreamThread.WorkerReportsProgress = false;
            // Cancellation is needed because stopThread ends the loop through CancelAsync.
            dtmfStreamThread.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// start the background worker thread
        /// </summary>
        private void startThread()
        {
            string methodName = "::" + "startThread";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            if (dtmfStreamThread == null)
                return;

            // RunWorkerAsync throws if the worker is already busy. A busy worker here was
            // cancelled by Stop and is still finishing, so a new worker takes over.
            if (dtmfStreamThread.IsBusy)
            {
                createDtmfStreamThread();
            }

            dtmfStreamThread.RunWorkerAsync();
            Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, (className + methodName));
        }

        /// <summary>
        /// stop the background worker thread
        /// </summary>
        private void stopThread()
        {
            string methodName = "::" + "stopThread";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            if (dtmfStreamThread == null)
                return;

            if (dtmfStreamThread.IsBusy)
            {
                Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, (className + methodName));

                dtmfStreamThread.CancelAsync();

                // CancelAsync only sets a flag. The worker leaves at its next check of
                // CancellationPending, which can be up to about 20 ms later.
                Thread.Sleep(1);

            }
        }

        private void disposeDtmfStreamThread()
        {
            string methodName = "::" + "disposeDtmfStreamThread";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            if (dtmfStreamThread == null)
                return;

            stopThread();

            try
            {
                dtmfStreamThread.Dispose();
            }
            catch (Exception e)
            {
                string message = ": " + e.ToString();

                Debugging.TRACE_EVENT(TraceEventType.Error, (int)Trace.ERROR, (className + methodName + message));
            }
            // After this, Start still runs but startThread returns early, so nothing plays.
            dtmfStreamThread = null;
        }
        #endregion


        #region event handlers
        private void waveOutDevice_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            string methodName = "::" + "waveOutDevice_PlaybackStopped";

            Debugging.TRACE_EVENT(TraceEventType.Critical, (int)Trace.PROC_BEGIN, (className + methodName));

            Stop();
        }

        private void dtmfStreamThread_DoWork(object sender, DoWorkEventArgs e)
        {
            string methodName = "::" + "dtmfStreamThread_DoWork";

            string message;
            BackgroundWorker worker = (BackgroundWorker)sender;
            
            Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, (className + methodName));

            try
            {
                // The loop ends on cancellation, or when the worker reference is cleared by
                // dispose or handed to a new worker.
                while (dtmfStreamThread == worker && !(worker.CancellationPending))
                {
                    //this is where we add the generated dtmf 
                    lock (dtmfKeys)
                    {
                        generateDtmf();
                    }

                    // ensure waveOutDevice thread has a chance to play the samples in buffer
                    Thread.Sleep(20);
                }
            }
            catch (Exception exception)
            {
                // Any exception ends the worker after it is traced, and playback stops so that
                // the next key starts it again.
                message = exception.ToString();

                Debugging.TRACE_EVENT(TraceEventType.Error, (int)Trace.ERROR, className + methodName + message);
                if (dtmfStreamThread == worker)
                    Stop();
            }

            Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, (className + methodName));
        }
        #endregion private methods
        #endregion methods
    }
}
