/*
 * Runs an audio file through a chain of stages on a BackgroundWorker and copies the last result to
 * OutputFilePath. Start checks the input, removes an old output and starts the worker. Its DoWork
 * calls, as the settings and input extension allow, MP3 decoding, low-pass filtering, resampling,
 * high-pass filtering, trimming, compression, extra filter passes, peak normalization, fading and
 * MP3 encoding. Each stage reads the previous stage's file, writes a new temporary file and
 * returns its path. The previous intermediate is then deleted unless it is the input. Stages share
 * the reader, writer and stopwatch fields, so only one may run at a time.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using CommonLibrary;
using NAudio.Wave;
using NAudio.Dsp;
using NAudio.Telvotec.AudioIo;
using NAudio.MediaFoundation;
using System.Diagnostics;

namespace NAudio.Telvotec.Dsp
{
    /// <summary>
    /// One instance serves one run at a time. Start does nothing while its worker is busy. The
    /// stages read the properties below while the worker runs, so changing them during a run
    /// changes the later stages.
    /// </summary>
    public class Normalizer
    {
        #region Constants

        /// <summary>
        /// Prefix for every trace message. Each method appends its own procName, giving text such
        /// as Normalizer::trim.
        /// </summary>
        private const string className = "Normalizer";

        /// <summary>
        /// Full-scale bounds of the 32-bit float samples that AudioFileReader delivers. Normalize
        /// clamps each scaled sample into this range before writing it.
        /// </summary>
        public const float MAX_SAMPLE_VALUE = +1.000000f;
        public const float MIN_SAMPLE_VALUE = -1.000000f;

        /// <summary>
        /// Used by initializeProperties as the starting OutputFormat. setOutputFormat names it in
        /// the trace when it meets a format it does not list, and gives that format the same rate,
        /// depth and channels.
        /// </summary>
        private const OutputFormatTypes DEFAULT_OUTPUT_FORMAT = OutputFormatTypes.Pcm24000Hz16bitMono;

        /// <summary>
        /// Fraction of full scale that normalize brings each channel's peak to. A value of 1.0 puts
        /// the loudest sample at exactly MAX_SAMPLE_VALUE or MIN_SAMPLE_VALUE.
        /// </summary>
        public const float DEFAULT_NORMALIZER_FACTOR = +1.0f;
        /// <summary>
        /// Compressor defaults, copied as floats into FastAttackCompressor. That stage's trace
        /// labels attack and release in seconds, threshold and make-up gain in dB, and the ratio as
        /// N:1, so 2.00 reads as 2:1.
        /// </summary>
        private const double DEFAULT_COMPRESSOR_ATTACK_TIME = 5.00;
        private const double DEFAULT_COMPRESSOR_RELEASE_TIME = 10.00;
        private const double DEFAULT_COMPRESSOR_THRESHOLD = -15.00;
        private const double DEFAULT_COMPRESSOR_RATIO = 2.00;
        private const double DEFAULT_COMPRESSOR_MAKE_UP_GAIN = 16.00;

        //WAV file lower cutoff freqs (20-260 Hz) for maximum attenuation of unwanted low frequencies
        private const int DEFAULT_HIGHPASS_CUTOFF_FREQUENCY = 260;	// in hertz
        /// <summary>
        /// Starting low-pass cutoff. setOutputFormat lowers it to half the output sample rate when
        /// that is smaller: 8000 Hz output gets 4000 Hz, while 24000 Hz and above keep 7000 Hz.
        /// </summary>
        public const int DEFAULT_LOWPASS_CUTOFF_FREQUENCY = 7000;		// in hertz
        /// <summary>
        /// Q of the high-pass biquad. Values above 0.707 give a slight peak near the cutoff before
        /// the roll-off.
        /// </summary>
        private const float DEFAULT_HIGHPASS_FILTER_Q = 0.85f;
        /// <summary>
        /// 0.707 is the Q of a second-order Butterworth response, which is flat in the pass band
        /// with no peak at the cutoff.
        /// </summary>
        public const float DEFAULT_LOWPASS_FILTER_Q = 0.707f;

        /// <summary>
        /// Window length for the trim analysis and the normalize buffer. Integer math divides the
        /// rate by 1000 first, so 10 ms at 44100 Hz becomes 44 * 10 = 440 frames.
        /// </summary>
        private const int DEFAULT_WINDOW_SIZE = 10;						// in milliseconds
        /// <summary>
        /// Window level below which trim counts audio as silence. The level is 10 * log10 of the
        /// window's mean square, so -30 dB is a mean square of 0.001.
        /// </summary>
        public const int DEFAULT_NOISE_FLOOR = -30;						// in dB's
        /// <summary>
        /// Audio kept before the first window above the noise floor, counted back from the end of
        /// that window.
        /// </summary>
        private const int DEFAULT_START_SILENCE_MILLISECONDS = 100;		// in milliseconds
        /// <summary>
        /// Audio kept after the first quiet window that follows sound, counted from that quiet
        /// window's start.
        /// </summary>
        private const int DEFAULT_STOP_SILENCE_MILLISECONDS = 500;		// in milliseconds
        /// <summary>
        /// Length of the fade-in and fade-out. fadeInOut turns it into a float count across all
        /// channels; for example, 30 ms at 24000 Hz mono is 720 samples.
        /// </summary>
        private const int DEFAULT_FADE = 30;							// in milliseconds

        #endregion

        #region Members

        /// <summary>
        /// Created once in initializeProperties with cancellation enabled and DoWork wired to the
        /// stage chain. Each stage receives it so it can poll CancellationPending between buffers.
        /// </summary>
        private BackgroundWorker backgroundWorkerNormalize;
        /// <summary>
        /// Backing value of OutputFormat. Only setOutputFormat writes it, together with the derived
        /// rate, depth, channel count and outputFileWaveFormat.
        /// </summary>
        private OutputFormatTypes outputFormat;
        /// <summary>
        /// Float reader shared by the filter, normalize, trim and fade stages.
        /// initializeAudioFileReader opens it, each of those stages closes and clears it at the
        /// end, and DoWork's catch clauses close it after a failure.
        /// </summary>
        private AudioFileReader audioFileReader;
        /// <summary>
        /// Writer shared the same way. The filter, normalize, trim and fade stages open it through
        /// initializeWaveFileWriter in the input file's format, so their output keeps the input's
        /// encoding, rate and channels.
        /// </summary>
        private WaveFileWriter waveFileWriter;
        /// <summary>
        /// Target PCM format of both resamplers, rebuilt by setOutputFormat whenever OutputFormat
        /// changes. Mp3 and unlisted formats get 24000 Hz, 16-bit mono here.
        /// </summary>
        private WaveFormat outputFileWaveFormat;

        /// <summary>
        /// Restarted at the start of each stage and stopped at its end, so the elapsed time in each
        /// stop trace covers that stage alone.
        /// </summary>
        private Stopwatch stopwatch;

        #endregion

        #region Properties

        /// <summary>
        /// Must name an existing file when Start runs. Every cleanup step compares paths with it,
        /// so the chain never deletes the input.
        /// </summary>
        public string InputFilePath { get; set; }

        /// <summary>
        /// Receives a copy of the final stage's file, with overwrite. It may equal InputFilePath,
        /// in which case the input is replaced only at the very end of the run.
        /// </summary>
        public string OutputFilePath { get; set; }

        /// <summary>
        /// Setting this goes through setOutputFormat, which recomputes the output rate, depth,
        /// channel count, resampler target format and low-pass cutoff.
        /// </summary>
        public OutputFormatTypes OutputFormat
        {
            get
            {
                return outputFormat;
            }
            set
            {
                setOutputFormat(value);
            }
        }

        /// <summary>
        /// Together with an OutputFormat other than SameAsInput, this turns on the resampling
        /// stage. When it is off, later stages work at the input's own rate and channel count.
        /// </summary>
        public bool ResamplerEnabled { get; set; }

        /// <summary>
        /// Its integer value is used as the rate in hertz, both for outputFileWaveFormat and for
        /// the half-rate cap on the low-pass cutoff.
        /// </summary>
        public SampleRatesSupportedType OutputSampleRate { get; private set; }

        public int OutputBitDepth { get; private set; }

        public int OutputChannelCount { get; private set; }

        /// <summary>
        /// Turns on the FastAttackCompressor stage, which runs after trimming and before the extra
        /// filter passes and normalization.
        /// </summary>
        public bool CompressorEnabled { get; set; }

        /// <summary>
        /// Attack, release, threshold, ratio and make-up gain are passed to the compressor
        /// unchanged apart from a cast to float. No range check is made on them here.
        /// </summary>
        public double AttackTime { get; set; }

        public double ReleaseTime { get; set; }

        public double Threshold { get; set; }

        public double Ratio { get; set; }

        public double MakeUpGain { get; set; }

        /// <summary>
        /// Passed to the compressor as its Mix. initializeProperties, LoadSettings and SaveSettings
        /// leave it alone, so it stays 0.0 until a caller sets it.
        /// </summary>
        public double Mix { get; set; }

        public bool LowPassFilterEnabled { get; set; }

        /// <summary>
        /// Q handed to BiQuadFilter.LowPassFilter on every low-pass pass.
        /// </summary>
        public float LowPassFilterQ { get; set; }

        /// <summary>
        /// Read by lowPassFilter at each pass. Any change of OutputFormat overwrites it with the
        /// format's capped default, so set it after OutputFormat.
        /// </summary>
        public int LowPassFilterCutoffFrequency { get; set; }

        /// <summary>
        /// Number of extra low-pass passes run after compression, on top of the single pass before
        /// resampling. With LowPassFilterEnabled true and a count of 2, the audio is low-pass
        /// filtered three times; a count of 0 leaves only the first pass.
        /// </summary>
        public int LowPassFilterCount { get; set; }
        
        public bool HighPassFilterEnabled { get; set; }

        public float HighPassFilterQ { get; set; }

        public int HighPassFilterCutoffFrequency { get; set; }

        /// <summary>
        /// The high-pass count works the same way: it adds passes after compression to the one
        /// after resampling, and nothing runs while HighPassFilterEnabled is false.
        /// </summary>
        public int HighPassFilterCount { get; set; }

        /// <summary>
        /// Turns on the trim stage, which runs after high-pass filtering and before compression.
        /// </summary>
        public bool TrimEnabled { get; set; }

        /// <summary>
        /// Trim window length in milliseconds. Normalize uses it only to size its buffer.
        /// </summary>
        public int WindowSize { get; set; }

        /// <summary>
        /// Threshold in dB for the trim stage, compared with each window's level.
        /// </summary>
        public int NoiseFloor { get; set; }

        /// <summary>
        /// Start and stop margins in milliseconds for trim. LoadSettings and SaveSettings do not
        /// store them.
        /// </summary>
        public int StartSilenceMilliseconds { get; set; }

        public int StopSilenceMilliseconds { get; set; }

        /// <summary>
        /// Turns on peak normalization, which runs after all filter and compressor passes and
        /// before fading.
        /// </summary>
        public bool NormalizerEnabled { get; set; }

        /// <summary>
        /// Target peak as a fraction of full scale. Values above 1.0 push the peak past full scale,
        /// where normalize's clamp cuts the tops off.
        /// </summary>
        public float NormalizerFactor { get; set; }

        /// <summary>
        /// Turns on the fade stage, the last step before optional MP3 encoding.
        /// </summary>
        public bool FadeInOutEnabled { get; set; }

        /// <summary>
        /// Fade-in and fade-out lengths in milliseconds.
        /// </summary>
        public int FadeIn { get; set; }

        public int FadeOut { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// A public delegate field rather than an event. backgroundWorkerNormalize_ProgressChanged
        /// forwards the worker's progress callbacks to it when it is set.
        /// </summary>
        public ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Called when the worker finishes, with the worker's arguments unchanged. Cancelled is
        /// true after a cancelled run; on failure, Error holds the exception after DoWork has
        /// already shown a message box.
        /// </summary>
        public RunWorkerCompletedEventHandler RunWorkerCompleted;

        #endregion

        #region Constructors

        /// <summary>
        /// Only applies defaults. Stored settings take effect after a separate call to
        /// LoadSettings.
        /// </summary>
        public Normalizer()
        {
            string procName = "::Normalizer";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            initializeProperties();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks the paths on the caller's thread and returns as soon as the worker has started.
        /// Results arrive through RunWorkerCompleted.
        /// </summary>
        public void Start()
        {
            string procName = "::Start";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            // A second Start during a run is ignored rather than queued.
            if (backgroundWorkerNormalize.IsBusy)
            {
                return;
            }

            // Verify input file
            if (!File.Exists(InputFilePath))
            {
                // File.Exists also returns false for a null or empty path, so an unset
                // InputFilePath ends here too.
                throw new FileNotFoundException(InputFilePath);
            }

            // Verify output file; an output that is the input itself is kept until it is replaced.
            if (File.Exists(OutputFilePath) && OutputFilePath != InputFilePath)
            {
                // A failed delete is only logged. The run still goes ahead, and the final
                // File.Copy overwrites the old output anyway.
                try
                {
                    deleteFile(OutputFilePath);
                }
                catch (Exception ex)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                        ": " + ex.ToString());
                }
            }

            // Normalize to wav file
            backgroundWorkerNormalize.RunWorkerAsync();
        }
        
        /// <summary>
        /// Only requests cancellation. The running stage notices it at its next buffer, deletes its
        /// partial output and returns an empty path, and the later stages are skipped.
        /// </summary>
        public void Stop()
        {
            string procName = "::Stop";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            if (!backgroundWorkerNormalize.IsBusy)
            {
                return;
            }

            backgroundWorkerNormalize.CancelAsync();
        }

        /// <summary>
        /// Copies each stored setting into the matching property. An exception stops the copy at
        /// that point and is only logged, so earlier properties keep their new values and the rest
        /// keep their old ones.
        /// </summary>
        public void LoadSettings()
        {
            string procName = "::LoadSettings";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            try
            {
                LowPassFilterEnabled = DataManager.Instance.SettingLowPassFilterEnabled;
                LowPassFilterCutoffFrequency = DataManager.Instance.SettingLowPassFilterCutoffFrequency;
                LowPassFilterQ = DataManager.Instance.SettingLowPassFilterQ;
                LowPassFilterCount = DataManager.Instance.SettingLowPassFilterCount;
                HighPassFilterEnabled = DataManager.Instance.SettingHighPassFilterEnabled;
                HighPassFilterCutoffFrequency = DataManager.Instance.SettingHighPassFilterCutoffFrequency;
                HighPassFilterQ = DataManager.Instance.SettingHighPassFilterQ;
                HighPassFilterCount = DataManager.Instance.SettingHighPassFilterCount;
                NormalizerEnabled = DataManager.Instance.SettingNormalizerEnabled;
                NormalizerFactor = DataManager.Instance.SettingNormalizerFactor;
                TrimEnabled = DataManager.Instance.SettingTrimEnabled;
                NoiseFloor = DataManager.Instance.SettingTrimNoiseFloor;
                ResamplerEnabled = DataManager.Instance.SettingResamplerEnabled;
                // This setter runs after the cutoff was loaded above. When the stored format
                // differs from the current one, the loaded cutoff is replaced by the format's
                // capped default; an equal format leaves it as loaded.
                OutputFormat = (OutputFormatTypes)DataManager.Instance.SettingResamplerOutputFormat;
                MakeUpGain = DataManager.Instance.SettingCompressionMakeUpGain;
                CompressorEnabled = DataManager.Instance.SettingCompressionEnabled;
                Ratio = DataManager.Instance.SettingCompressorRatio;
                Threshold = DataManager.Instance.SettingCompressorThreshold;
                AttackTime = DataManager.Instance.SettingCompressorAttackTime;
                ReleaseTime = DataManager.Instance.SettingCompressorReleaseTime;
                FadeInOutEnabled = DataManager.Instance.SettingFadeInOutEnabled;
                FadeIn = DataManager.Instance.SettingFadeIn;
                FadeOut = DataManager.Instance.SettingFadeOut;
            }
            catch (Exception ex)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, className + procName +
                    ": Error saving settings: " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes each property below to DataManager.Instance and then calls Save; errors are
        /// logged, not thrown. WindowSize, the silence margins and Mix are not among them.
        /// </summary>
        public void SaveSettings()
        {
            string procName = "::SaveSettings";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            try
            {
                DataManager.Instance.SettingLowPassFilterEnabled = LowPassFilterEnabled;
                DataManager.Instance.SettingLowPassFilterCutoffFrequency = LowPassFilterCutoffFrequency;
                DataManager.Instance.SettingLowPassFilterQ = LowPassFilterQ;
                DataManager.Instance.SettingLowPassFilterCount = LowPassFilterCount;
                DataManager.Instance.SettingHighPassFilterEnabled = HighPassFilterEnabled;
                DataManager.Instance.SettingHighPassFilterCutoffFrequency = HighPassFilterCutoffFrequency;
                DataManager.Instance.SettingHighPassFilterQ = HighPassFilterQ;
                DataManager.Instance.SettingHighPassFilterCount = HighPassFilterCount;
                DataManager.Instance.SettingNormalizerEnabled = NormalizerEnabled;
                DataManager.Instance.SettingNormalizerFactor = NormalizerFactor;
                DataManager.Instance.SettingTrimEnabled = TrimEnabled;
                DataManager.Instance.SettingTrimNoiseFloor = NoiseFloor;
                DataManager.Instance.SettingResamplerEnabled = ResamplerEnabled;
                // Stored as its integer value; LoadSettings casts it back to OutputFormatTypes.
                DataManager.Instance.SettingResamplerOutputFormat = (int)OutputFormat;
                DataManager.Instance.SettingCompressionMakeUpGain = MakeUpGain;
                DataManager.Instance.SettingCompressionEnabled = CompressorEnabled;
                DataManager.Instance.SettingCompressorRatio = Ratio;
                DataManager.Instance.SettingCompressorThreshold = Threshold;
                DataManager.Instance.SettingCompressorAttackTime = AttackTime;
                DataManager.Instance.SettingCompressorReleaseTime = ReleaseTime;
                DataManager.Instance.SettingFadeInOutEnabled = FadeInOutEnabled;
                DataManager.Instance.SettingFadeIn = FadeIn;
                DataManager.Instance.SettingFadeOut = FadeOut;
                DataManager.Instance.Save();
            }
            catch (Exception ex)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, className + procName +
                    ": Error saving settings: " + ex.ToString());
            }
        }

        /// <summary>
        /// Static lookup from format to sample rate that matches setOutputFormat for the listed
        /// formats. Mp3 maps to 24 kHz, and SameAsInput or any other value throws
        /// NotSupportedException.
        /// </summary>
        public static SampleRatesSupportedType GetSampleRate(OutputFormatTypes format)
        {
            string procName = "::GetSampleRate";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            switch (format)
            {
                case OutputFormatTypes.Pcm8000Hz16bitMono:
                    return SampleRatesSupportedType.eightK;
                case OutputFormatTypes.Pcm24000Hz16bitMono:
                    return SampleRatesSupportedType.twentyfourK;
                case OutputFormatTypes.Pcm44100Hz16bitStereo:
                    return SampleRatesSupportedType.fortyfourK;
                case OutputFormatTypes.Pcm48000Hz16bitStereo:
                    return SampleRatesSupportedType.fortyeightK;
                case OutputFormatTypes.Mp3:
                    return SampleRatesSupportedType.twentyfourK;
                default:
                    throw new NotSupportedException();
            }
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Derives the output WAV format from an OutputFormatTypes value. The switch sets rate,
        /// depth and channels, then the block after it always recomputes the low-pass cutoff, so
        /// the cutoff assignments inside the cases are overwritten.
        /// </summary>
        private void setOutputFormat(OutputFormatTypes value)
        {
            string procName = "::setOutputFormat";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            // Returning early means the derived values and the cutoff change only when the format
            // does. Setting the same format again keeps a hand-set cutoff.
            if (outputFormat == value)
            {
                return;
            }

            switch (value)
            {
                case OutputFormatTypes.Pcm8000Hz16bitMono:
                    OutputSampleRate = SampleRatesSupportedType.eightK;
                    OutputBitDepth = 16;
                    OutputChannelCount = 1;
                    break;
                case OutputFormatTypes.Pcm24000Hz16bitMono:
                    OutputSampleRate = SampleRatesSupportedType.twentyfourK;
                    OutputBitDepth = 16;
                    OutputChannelCount = 1;
                    LowPassFilterCutoffFrequency = DEFAULT_LOWPASS_CUTOFF_FREQUENCY;
                    break;
                case OutputFormatTypes.Pcm44100Hz16bitStereo:
                    OutputSampleRate = SampleRatesSupportedType.fortyfourK;
                    OutputBitDepth = 16;
                    OutputChannelCount = 2;
                    LowPassFilterCutoffFrequency = DEFAULT_LOWPASS_CUTOFF_FREQUENCY;
                    break;
                case OutputFormatTypes.Pcm48000Hz16bitStereo:
                    OutputSampleRate = SampleRatesSupportedType.fortyeightK;
                    OutputBitDepth = 16;
                    OutputChannelCount = 2;
                    LowPassFilterCutoffFrequency = DEFAULT_LOWPASS_CUTOFF_FREQUENCY;
                    break;
                default:
                    Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName +
                        ": Output format not supported. Defaulting to " + DEFAULT_OUTPUT_FORMAT.ToString());
                    // Unlisted formats such as Mp3 produce 24000 Hz 16-bit mono WAV data, while
                    // outputFormat still records the requested value. SameAsInput skips the
                    // resampler, so the input's format is kept.
                    OutputSampleRate = SampleRatesSupportedType.twentyfourK;
                    OutputBitDepth = 16;
                    OutputChannelCount = 1;
                    LowPassFilterCutoffFrequency = DEFAULT_LOWPASS_CUTOFF_FREQUENCY;
                    break;
            }

            outputFormat = value;
            // Built for every value, SameAsInput and Mp3 included. The two resamplers are the only
            // readers of this field.
            outputFileWaveFormat = new WaveFormat((int)OutputSampleRate, OutputBitDepth, OutputChannelCount);

            // Half the output rate caps the cutoff. 8000 Hz gives 4000, which is below 7000, so
            // the cutoff becomes 4000; 24000 Hz gives 12000, so the default 7000 stays.
            int lowPassFilterCutoffFrequencyLimit = (int)OutputSampleRate / 2;
            if (lowPassFilterCutoffFrequencyLimit > DEFAULT_LOWPASS_CUTOFF_FREQUENCY)
            {
                LowPassFilterCutoffFrequency = DEFAULT_LOWPASS_CUTOFF_FREQUENCY;
            }
            else
            {
                LowPassFilterCutoffFrequency = lowPassFilterCutoffFrequencyLimit;
            }
        }

        /// <summary>
        /// Closes any reader left open first, so only one reader is held at a time. An open failure
        /// is logged and rethrown unchanged to the stage, which lets it reach DoWork's catch
        /// clauses.
        /// </summary>
        private void initializeAudioFileReader(string filePath)
        {
            string procName = "::initializeAudioFileReader";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            closeAudioFileReader();

            try
            {
                audioFileReader = new AudioFileReader(filePath);
            }
            catch (Exception ex)
            {
                string message = "Please select another file." + Environment.NewLine + ex.ToString();
                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName + ": " + message);
                throw;
            }
        }

        /// <summary>
        /// Never throws. A failing Close is only logged, and the field is cleared either way so a
        /// later initialize starts fresh.
        /// </summary>
        private void closeAudioFileReader()
        {
            string procName = "::closeAudioFileReader";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            if (audioFileReader != null)
            {
                try
                {
                    audioFileReader.Close();
                    string message = "audioFileReader closed.";
                    Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                        ": " + message);
                }
                catch (Exception ex)
                {
                    string message = ": Error closing audioFileReader" + Environment.NewLine + ex.ToString();
                    Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName + message);
                }
                audioFileReader = null;
            }
        }

        /// <summary>
        /// Closes any open writer first, which also completes that file. If the new file cannot be
        /// created, a message box is shown, the error is logged and nothing is thrown;
        /// waveFileWriter then stays null.
        /// </summary>
        private void initializeWaveFileWriter(string filePath, WaveFormat waveFormat)
        {
            string procName = "::initializeWaveFileWriter";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            closeWaveFileWriter();

            try
            {
                waveFileWriter = new WaveFileWriter(filePath, waveFormat);
                string message = filePath + Environment.NewLine + getWaveFormatString(waveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName +
                    ": " + message);
            }
            catch (Exception ex)
            {
                string message = "Error creating output file." + Environment.NewLine + ex.ToString();
                string title = "Audio Output Error";
                MessageBoxIcon icon = MessageBoxIcon.Error;
                MessageBoxButtons buttons = MessageBoxButtons.OK;
                DialogResult dialogResult = MessageBox.Show(message, title, buttons, icon);
                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                    ": " + message);
            }
        }

        /// <summary>
        /// Closing makes NAudio's WaveFileWriter write the final data and RIFF sizes into the
        /// header, so a file is complete only once it has been closed. Errors are logged and the
        /// field is cleared regardless.
        /// </summary>
        private void closeWaveFileWriter()
        {
            string procName = "::closeWaveFileWriter";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            if (waveFileWriter != null)
            {
                try
                {
                    waveFileWriter.Close();
                    string message = "waveFileWriter closed.";
                    Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                        ": " + message);
                }
                catch (Exception ex)
                {
                    string message = ": Error closing waveFileWriter" + Environment.NewLine + ex.ToString();
                    Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName + message);
                }
                waveFileWriter = null;
            }
        }

        /// <summary>
        /// Builds a one-line description of a WaveFormat, used only in trace messages.
        /// </summary>
        private string getWaveFormatString(WaveFormat waveFormat)
        {
            string procName = "::getWaveFormatString";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            string s = "AverageBytesPerSecond = ";
            s += waveFormat.AverageBytesPerSecond.ToString();
            s += ", BitsPerSample = ";
            s += waveFormat.BitsPerSample.ToString();
            s += ", BlockAlign = ";
            s += waveFormat.BlockAlign.ToString();
            s += ", Channels = ";
            s += waveFormat.Channels.ToString();
            s += ", Encoding = ";
            s += waveFormat.Encoding.ToString();
            s += ", ExtraSize = ";
            s += waveFormat.ExtraSize.ToString();
            s += ", SampleRate = ";
            s += waveFormat.SampleRate.ToString();
            return s;
        }

        /// <summary>
        /// Converts a WAV file to outputFileWaveFormat with NAudio's ACM-based
        /// WaveFormatConversionStream; DoWork picks this on Windows versions before 6. A null or
        /// empty outputFile gets a new GUID-named temp path. A file already in the target format is
        /// copied as it is, and an MmException from the codec also falls back to a plain copy, so
        /// the chain continues in the input's format.
        /// </summary>
        private string resampleAcm(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::resampleAcm";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            String stopwatchString;

            String resampleFile = outputFile;
            if ((resampleFile == null) || (resampleFile == System.String.Empty))
            {
                resampleFile = Path.GetTempPath() + "Normalizer_resampled_" + Guid.NewGuid().ToString() + ".wav";
            }

            using (WaveFileReader inputStream = new WaveFileReader(inputFile))
            {
                stopwatchString = ": Re-sample start: Input file format = " + getWaveFormatString(inputStream.WaveFormat) +
                    ", Output file format = " + getWaveFormatString(outputFileWaveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                    stopwatchString);

                // All four fields must match to skip conversion. For example, 44100 Hz 16-bit
                // stereo input with a 24000 Hz mono target differs in rate and channels, so it
                // goes through the codec.
                if ((outputFileWaveFormat.Encoding == inputStream.WaveFormat.Encoding) &&
                    (outputFileWaveFormat.SampleRate == inputStream.WaveFormat.SampleRate) &&
                    (outputFileWaveFormat.BitsPerSample == inputStream.WaveFormat.BitsPerSample) &&
                    (outputFileWaveFormat.Channels == inputStream.WaveFormat.Channels))
                {
                    // File.Copy without overwrite works here because the GUID-based name is new. A
                    // caller-supplied outputFile that already exists would make it throw.
                    File.Copy(inputFile, resampleFile);
                }
                else
                {
                    try
                    {
                        using (WaveFormatConversionStream resampleStream = new WaveFormatConversionStream(outputFileWaveFormat, inputStream))
                        {
                            using (WaveFileWriter outputStream = new WaveFileWriter(resampleFile, outputFileWaveFormat))
                            {
                                // Copies in 1024-byte blocks. The last Read returns 0, and writing
                                // zero bytes adds nothing before the loop ends.
                                byte[] buffer = new byte[1024];
                                int bytesRead;
                                do
                                {
                                    bytesRead = resampleStream.Read(buffer, 0, buffer.Length);

                                    outputStream.Write(buffer, 0, bytesRead);

                                    if (bytesRead <= 0)
                                    {
                                        Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);
                                    }
                                } while (bytesRead > 0 && !worker.CancellationPending);

                                stopwatch.Stop();
                                stopwatchString = ": Re-sample stop: " +
                                    "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString() +
                                    ", Output file format = " + getWaveFormatString(outputStream.WaveFormat);
                                Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                                    stopwatchString);
                            }
                        }
                    }
                    catch (MmException ex)
                    {
                        stopwatchString = ": Re-sample aborted - " + ex.ToString();
                        Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, className + procName +
                            stopwatchString);

                        File.Copy(inputFile, resampleFile);
                    }
                }
            }

            // On cancellation the partial output is deleted and an empty path is returned.
            // DoWork's File.Exists check on that empty path is false, so nothing is copied to
            // OutputFilePath.
            if (worker.CancellationPending)
            {
                if (File.Exists(resampleFile))
                {
                    try
                    {
                        deleteFile(resampleFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    resampleFile = string.Empty;
                }
            }

            return resampleFile;
        }

        /// <summary>
        /// Does the same job as resampleAcm through NAudio's ResamplerDmoStream, the Windows DMO
        /// resampler, which DoWork picks on Windows 6 and later. There is no MmException fallback
        /// here, so a resampler error propagates to DoWork.
        /// </summary>
        private string resampleDmo(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::resampleDmo";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            String stopwatchString;

            String resampleFile = outputFile;
            if ((resampleFile == null) || (resampleFile == System.String.Empty))
            {
                resampleFile = Path.GetTempPath() + "Normalizer_resampled_" + Guid.NewGuid().ToString() + ".wav";
            }

            using (WaveFileReader inputStream = new WaveFileReader(inputFile))
            {
                stopwatchString = ": Re-sample start: Input file format = " + getWaveFormatString(inputStream.WaveFormat) +
                    ", Output file format = " + getWaveFormatString(outputFileWaveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                    stopwatchString);

                Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                    ": output format = " + OutputFormat.ToString());

                if ((outputFileWaveFormat.Encoding == inputStream.WaveFormat.Encoding) &&
                    (outputFileWaveFormat.SampleRate == inputStream.WaveFormat.SampleRate) &&
                    (outputFileWaveFormat.BitsPerSample == inputStream.WaveFormat.BitsPerSample) &&
                    (outputFileWaveFormat.Channels == inputStream.WaveFormat.Channels))
                {
                    File.Copy(inputFile, resampleFile);
                    // Returns from inside the using block, which still disposes the reader, and
                    // skips the cancellation cleanup further down.
                    return resampleFile;
                }

                // The DMO stream reads from inputStream and hands out PCM in outputFileWaveFormat,
                // for example 48000 Hz stereo in and 24000 Hz mono out.
                using (ResamplerDmoStream resampleStream = new ResamplerDmoStream(inputStream, outputFileWaveFormat))
                {
                    using (WaveFileWriter outputStream = new WaveFileWriter(resampleFile, outputFileWaveFormat))
                    {
                        byte[] buffer = new byte[1024];
                        int bytesRead;
                        do
                        {
                            bytesRead = resampleStream.Read(buffer, 0, buffer.Length);

                            outputStream.Write(buffer, 0, bytesRead);
                        } while (bytesRead > 0 && !worker.CancellationPending);

                        stopwatch.Stop();
                        stopwatchString = ": Re-sample stop: " +
                            "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString() +
                            ", Output file format = " + getWaveFormatString(outputStream.WaveFormat);
                        Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                            stopwatchString);
                    }
                }
            }

            if (worker.CancellationPending)
            {
                if (File.Exists(resampleFile))
                {
                    try
                    {
                        deleteFile(resampleFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    resampleFile = string.Empty;
                }
            }

            return resampleFile;
        }

        /// <summary>
        /// Compresses a WAV file with NAudio's SimpleCompressorStream, using the same settings as
        /// the fast-attack stage, and writes bytes in the input's own format. Reading stops when
        /// the stream position reaches its length or cancellation is requested.
        /// </summary>
        private string compressWithSimpleCompressorStream(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::compressWithSimpleCompressorStream";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            String stopwatchString;
            WaveFormat inputFileWaveFormat;

            String compressFile = outputFile;
            if ((compressFile == null) || (compressFile == System.String.Empty))
            {
                compressFile = Path.GetTempPath() + "Normalizer_compressed_" + Guid.NewGuid().ToString() + ".wav";
            }

            using (WaveFileReader inputStream = new WaveFileReader(inputFile))
            {
                inputFileWaveFormat = inputStream.WaveFormat;
                stopwatchString = ": SimpleCompressorStream start: Input file format = " + getWaveFormatString(inputFileWaveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                    stopwatchString);

                Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                    ": output format = " + OutputFormat.ToString());

                using (SimpleCompressorStream compressStream = new SimpleCompressorStream(inputStream))
                {
                    compressStream.MakeUpGain = MakeUpGain;
                    compressStream.Threshold = Threshold;
                    compressStream.Ratio = Ratio;
                    compressStream.Attack = AttackTime;
                    compressStream.Release = ReleaseTime;
                    // SimpleCompressorStream passes audio through untouched unless Enabled is
                    // true.
                    compressStream.Enabled = true;

                    using (WaveFileWriter outputStream = new WaveFileWriter(compressFile, inputFileWaveFormat))
                    {
                        byte[] buffer = new byte[1024];
                        do
                        {
                            int bytesRead = compressStream.Read(buffer, 0, buffer.Length);

                            outputStream.Write(buffer, 0, bytesRead);
                        } while (compressStream.Position < compressStream.Length && !worker.CancellationPending);

                        stopwatch.Stop();
                        stopwatchString = ": SimpleCompressorStream stop: " +
                            "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString() +
                            ", Output file format = " + getWaveFormatString(outputStream.WaveFormat);
                        Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                            stopwatchString);
                    }
                }
            }

            if (worker.CancellationPending)
            {
                if (File.Exists(compressFile))
                {
                    try
                    {
                        deleteFile(compressFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    compressFile = string.Empty;
                }
            }

            return compressFile;
        }

        /// <summary>
        /// Compresses a WAV file frame by frame with FastAttackCompressor. A WaveFileReader is
        /// opened first only to read the PCM format and log the settings. The audio itself is then
        /// read as floats through AudioFileReader and written back in that PCM format, so the
        /// output matches the input's encoding, rate and channels.
        /// </summary>
        private string compressWithFastAttackCompressor(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::compressWithFastAttackCompressor";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            String stopwatchString;
            WaveFormat inputFileWaveFormat;

            using (WaveFileReader inputStream = new WaveFileReader(inputFile))
            {
                inputFileWaveFormat = inputStream.WaveFormat;
                stopwatchString = ": FastAttackCompressor start: Input file format = " + getWaveFormatString(inputFileWaveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                    stopwatchString);

                Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                    ": AttackTime = " + AttackTime.ToString() + " sec, ReleaseTime = " + ReleaseTime.ToString() + " sec, " +
                    "Threshold = " + Threshold.ToString() + " dB, Ratio = " + Ratio.ToString() + ":1, " +
                    "MakeUpGain = " + MakeUpGain.ToString() + " dB, Mix = " + Mix.ToString());
            }

            String compressFile = outputFile;
            if ((compressFile == null) || (compressFile == System.String.Empty))
            {
                compressFile = Path.GetTempPath() + "Normalizer_compressed_" + Guid.NewGuid().ToString() + ".wav";
            }

            using (AudioFileReader inputStream = new AudioFileReader(inputFile))
            {
                FastAttackCompressor compressor = new FastAttackCompressor(inputStream.WaveFormat.SampleRate);

                // Parameter setting:
                compressor.MakeUpGain = (float)MakeUpGain;
                compressor.Threshold = (float)Threshold;
                compressor.Ratio = (float)Ratio;
                compressor.AttackTime = (float)AttackTime;
                compressor.ReleaseTime = (float)ReleaseTime;
                compressor.Mix = (float)Mix;

                using (WaveFileWriter outputStream = new WaveFileWriter(compressFile, inputFileWaveFormat))
                {
                    // One sample frame per read
                    float[] buffer = new float[inputStream.WaveFormat.Channels];
                    // Each pass reads one frame: one float for mono, two for stereo. The frame is
                    // processed in place and written with WriteSample or WriteSamples, which
                    // convert the floats to the writer's PCM format.
                    do
                    {
                        int bytesRead = inputStream.Read(buffer, 0, buffer.Length);

                        // Mono uses the single-channel ProcessSamples overload. Any other channel
                        // count uses the two-channel overload on buffer[0] and buffer[1] and
                        // writes exactly two samples.
                        if (inputFileWaveFormat.Channels == 1)
                        {
                            compressor.ProcessSamples(ref buffer[0]);
                            outputStream.WriteSample(buffer[0]);
                        }
                        else
                        {
                            compressor.ProcessSamples(ref buffer[0], ref buffer[1]);
                            outputStream.WriteSamples(buffer, 0, 2);
                        }
                    } while (inputStream.Position < inputStream.Length && !worker.CancellationPending);

                    stopwatch.Stop();
                    stopwatchString = ": FastAttackCompressor stop: " +
                        "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString() +
                        ", Output file format = " + getWaveFormatString(outputStream.WaveFormat);
                    Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                        stopwatchString);
                }
            }

            if (worker.CancellationPending)
            {
                if (File.Exists(compressFile))
                {
                    try
                    {
                        deleteFile(compressFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    compressFile = string.Empty;
                }
            }

            return compressFile;
        }

        /// <summary>
        /// Runs one high-pass biquad pass over a WAV file, with a separate filter object per
        /// channel because each filter keeps its own history. Samples are read as floats in blocks
        /// of 16384 and written in the input's format. For stereo, even positions in the
        /// interleaved block go to the left filter and odd positions to the right.
        /// </summary>
        private string highPassFilter(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::highPassFilter";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            String stopwatchString;
            WaveFormat inputFileWaveFormat;

            using (WaveFileReader inputStream = new WaveFileReader(inputFile))
            {
                inputFileWaveFormat = inputStream.WaveFormat;
                stopwatchString = ": highPassFilter start: Input file format = " + getWaveFormatString(inputFileWaveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                    stopwatchString);

                Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                    ": fc = " + HighPassFilterCutoffFrequency.ToString() + " Hz, Q = " + HighPassFilterQ.ToString() +
                    ", count = " + HighPassFilterCount.ToString());
            }

            String highPassFilteredFile = outputFile;
            if ((highPassFilteredFile == null) || (highPassFilteredFile == System.String.Empty))
            {
                highPassFilteredFile = Path.GetTempPath() + "Normalizer_highpassfiltered_" + Guid.NewGuid().ToString() + ".wav";
            }

            initializeAudioFileReader(inputFile);
            // Both filters take the reader's sample rate along with the current
            // HighPassFilterCutoffFrequency and HighPassFilterQ, so each pass uses the values set
            // at the time it runs.
            NAudio.Dsp.BiQuadFilter highPassFilterLeft = NAudio.Dsp.BiQuadFilter.HighPassFilter(audioFileReader.WaveFormat.SampleRate,
                HighPassFilterCutoffFrequency, HighPassFilterQ);
            NAudio.Dsp.BiQuadFilter highPassFilterRight = NAudio.Dsp.BiQuadFilter.HighPassFilter(audioFileReader.WaveFormat.SampleRate,
                HighPassFilterCutoffFrequency, HighPassFilterQ);

            initializeWaveFileWriter(highPassFilteredFile, inputFileWaveFormat);
            // 16384 floats per block, which is 8192 frames for stereo.
            float[] sampleBuffer = new float[16384];
            while (!worker.CancellationPending && audioFileReader.Position < audioFileReader.Length)
            {
                int readCount = audioFileReader.Read(sampleBuffer, 0, sampleBuffer.Length);
                int i = 0;
                while (i < readCount)
                {
                    float sample = sampleBuffer[i];
                    sample = highPassFilterLeft.Transform(sample);
                    waveFileWriter.WriteSample(sample);
                    // For stereo the index goes from 0 (left), +2 and -1 to 1 (right), then +1 to
                    // 2. For mono it simply adds 1 and the stereo branch is skipped.
                    i += audioFileReader.WaveFormat.Channels;

                    if (inputFileWaveFormat.Channels == 2)
                    {
                        i -= (audioFileReader.WaveFormat.Channels - 1);
                        // Handles an odd-sized final read, where a left sample has no right
                        // partner in the block.
                        if (i >= readCount)
                        {
                            break;
                        }
                        sample = sampleBuffer[i];
                        sample = highPassFilterRight.Transform(sample);
                        waveFileWriter.WriteSample(sample);
                        i++;
                    }
                }
            }

            stopwatch.Stop();
            stopwatchString = ": highPassFilter stop: " +
                "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString() +
                ", Output file format = " + getWaveFormatString(waveFileWriter.WaveFormat);
            Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                stopwatchString);

            // Cleanup
            audioFileReader.Close();
            audioFileReader = null;
            waveFileWriter.Close();
            waveFileWriter = null;

            if (worker.CancellationPending)
            {
                if (File.Exists(highPassFilteredFile))
                {
                    try
                    {
                        deleteFile(highPassFilteredFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    highPassFilteredFile = string.Empty;
                }
            }

            return highPassFilteredFile;
        }

        /// <summary>
        /// Same as highPassFilter but with BiQuadFilter.LowPassFilter, LowPassFilterCutoffFrequency
        /// and LowPassFilterQ. An ApplicationException while writing a left sample closes the
        /// writer, deletes the partial file and is rethrown with the same message, reaching
        /// DoWork's ApplicationException handler.
        /// </summary>
        private string lowPassFilter(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::lowPassFilter";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            String stopwatchString;
            WaveFormat inputFileWaveFormat;

            using (WaveFileReader inputStream = new WaveFileReader(inputFile))
            {
                inputFileWaveFormat = inputStream.WaveFormat;
                stopwatchString = ": lowPassFilter start: Input file format = " + getWaveFormatString(inputFileWaveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                    stopwatchString);

                Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                    ": fc = " + LowPassFilterCutoffFrequency.ToString() + " Hz, Q = " + LowPassFilterQ.ToString() +
                    ", count = " + LowPassFilterCount.ToString());
            }

            String lowPassFilteredFile = outputFile;
            if ((lowPassFilteredFile == null) || (lowPassFilteredFile == System.String.Empty))
            {
                lowPassFilteredFile = Path.GetTempPath() + "Normalizer_lowpassfiltered_" + Guid.NewGuid().ToString() + ".wav";
            }

            initializeAudioFileReader(inputFile);
            // The filter rate comes from the WAV header read above. It equals the float reader's
            // rate, so this matches the rate highPassFilter uses.
            NAudio.Dsp.BiQuadFilter lowPassFilterLeft = NAudio.Dsp.BiQuadFilter.LowPassFilter(inputFileWaveFormat.SampleRate,
                LowPassFilterCutoffFrequency, LowPassFilterQ);
            NAudio.Dsp.BiQuadFilter lowPassFilterRight = NAudio.Dsp.BiQuadFilter.LowPassFilter(inputFileWaveFormat.SampleRate,
                LowPassFilterCutoffFrequency, LowPassFilterQ);

            initializeWaveFileWriter(lowPassFilteredFile, inputFileWaveFormat);
            float[] sampleBuffer = new float[16384];
            while (!worker.CancellationPending && audioFileReader.Position < audioFileReader.Length)
            {
                int readCount = audioFileReader.Read(sampleBuffer, 0, sampleBuffer.Length);
                int i = 0;
                while (i < readCount)
                {
                    float sample = sampleBuffer[i];
                    sample = lowPassFilterLeft.Transform(sample);
                    try
                    {
                        waveFileWriter.WriteSample(sample);
                    }
                    catch (ApplicationException ex)
                    {
                        // The writer is closed before the delete, because a file still open for
                        // writing cannot be removed.
                        closeWaveFileWriter();
                        // Only a temporary file is removed. The InputFilePath comparison keeps the
                        // input even if it had been passed as the output path.
                        if (File.Exists(lowPassFilteredFile) && lowPassFilteredFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(lowPassFilteredFile);
                            }
                            catch (Exception exIgnore)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + exIgnore.ToString());
                            }
                        }
                        // Only the message is carried into the new exception; the original's stack
                        // trace stays behind.
                        throw new ApplicationException(ex.Message);
                    }
                    i += audioFileReader.WaveFormat.Channels;

                    if (inputFileWaveFormat.Channels == 2)
                    {
                        i -= (audioFileReader.WaveFormat.Channels - 1);
                        if (i >= readCount)
                        {
                            break;
                        }
                        sample = sampleBuffer[i];
                        sample = lowPassFilterRight.Transform(sample);
                        waveFileWriter.WriteSample(sample);
                        i++;
                    }
                }
            }

            stopwatch.Stop();
            stopwatchString = ": lowPassFilter stop: " +
                "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString() +
                ", Output file format = " + getWaveFormatString(waveFileWriter.WaveFormat);
            Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                stopwatchString);

            // Cleanup
            audioFileReader.Close();
            audioFileReader = null;
            waveFileWriter.Close();
            waveFileWriter = null;

            if (worker.CancellationPending)
            {
                if (File.Exists(lowPassFilteredFile))
                {
                    try
                    {
                        deleteFile(lowPassFilteredFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    lowPassFilteredFile = string.Empty;
                }
            }

            return lowPassFilteredFile;
        }

        /// <summary>
        /// Peak-normalizes a WAV file in two passes over the same float reader. The first pass
        /// finds each channel's largest absolute sample. The second scales every sample so that
        /// peak lands at NormalizerFactor of full scale and writes the result in the input's
        /// format. Each channel gets its own gain, so stereo channels with different peaks change
        /// their balance.
        /// </summary>
        private string normalize(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::normalize";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            String stopwatchString;
            WaveFormat inputFileWaveFormat;

            using (WaveFileReader inputStream = new WaveFileReader(inputFile))
            {
                inputFileWaveFormat = inputStream.WaveFormat;
                stopwatchString = ": normalize start: Input file format = " + getWaveFormatString(inputFileWaveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                    stopwatchString);

                Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                    ": NormalizerFactor = " + NormalizerFactor.ToString());
            }

            String normalizedFile = outputFile;
            if ((normalizedFile == null) || (normalizedFile == System.String.Empty))
            {
                normalizedFile = Path.GetTempPath() + "Normalizer_normalized_" + Guid.NewGuid().ToString() + ".wav";
            }

            initializeAudioFileReader(inputFile);
            // One window of samples: 24000 Hz mono gives 24 * 10 = 240 floats, and 44100 Hz stereo
            // gives 44 * 10 * 2 = 880.
            int sampleCount = inputFileWaveFormat.SampleRate / 1000 * WindowSize;
            sampleCount *= inputFileWaveFormat.Channels;
            float[] sampleBuffer = new float[sampleCount];
            float leftMaxValue = 0.00f;
            float rightMaxValue = 0.00f;
            int i = 0;
            // First pass: finds the absolute peak per channel. Even indices count as left and odd
            // as right; for mono the two are joined after the pass.
            while (!worker.CancellationPending && audioFileReader.Position < audioFileReader.Length)
            {
                long position = audioFileReader.Position;
                int readCount = audioFileReader.Read(sampleBuffer, 0, sampleBuffer.Length);
                i = 0;
                while (i < readCount)
                {
                    float sample = sampleBuffer[i];
                    sample = Math.Abs(sample);
                    if (leftMaxValue < sample)
                    {
                        leftMaxValue = sample;
                    }
                    i++;
                    // A mono block of odd length ends on an even index, and this break stops the
                    // loop before it reads past readCount.
                    if (i >= readCount)
                    {
                        break;
                    }

                    sample = sampleBuffer[i];
                    sample = Math.Abs(sample);
                    if (rightMaxValue < sample)
                    {
                        rightMaxValue = sample;
                    }
                    i++;
                }
            }

            if (inputFileWaveFormat.Channels == 1)
            {
                // Mono keeps a single gain. Joining the peaks of the even and odd positions gives
                // the peak of all samples, and only leftMultiplier is used below.
                leftMaxValue = Math.Max(leftMaxValue, rightMaxValue);
            }

            // Rewinds the float reader so the second pass starts from the first sample.
            audioFileReader.Seek(0, SeekOrigin.Begin);

            initializeWaveFileWriter(normalizedFile, inputFileWaveFormat);
            // The gain brings the peak to NormalizerFactor of full scale; e.g. peak 0.25 with
            // factor 1.0 gives a multiplier of 4.0. A silent channel keeps the factor alone, so its
            // zeros stay zeros.
            float leftMultiplier = leftMaxValue > 0 ? (1.00f / leftMaxValue) : 1.00f;
            // For example, stereo peaks of 0.5 and 0.8 with a factor of 0.9 give gains of 1.8 and
            // 1.125.
            leftMultiplier *= NormalizerFactor;
            float rightMultiplier = rightMaxValue > 0 ? (1.00f / rightMaxValue) : 1.00f;
            rightMultiplier *= NormalizerFactor;
            while (!worker.CancellationPending && audioFileReader.Position < audioFileReader.Length)
            {
                int readCount = audioFileReader.Read(sampleBuffer, 0, sampleBuffer.Length);
                i = 0;
                while (i < readCount)
                {
                    float sample = sampleBuffer[i];
                    sample *= leftMultiplier;
                    // With a gain of 1/peak times the factor, no sample exceeds the factor in
                    // size. Beyond rounding, the clamp therefore changes samples only when
                    // NormalizerFactor is above 1.0.
                    if (sample > MAX_SAMPLE_VALUE)
                    {
                        sample = MAX_SAMPLE_VALUE;
                    }
                    else if (sample < MIN_SAMPLE_VALUE)
                    {
                        sample = MIN_SAMPLE_VALUE;
                    }
                    waveFileWriter.WriteSample(sample);
                    // Stereo steps +2, then -1 to reach the right sample, then +1 to the next
                    // frame. Mono steps +1 and skips the right-channel branch.
                    i += audioFileReader.WaveFormat.Channels;

                    if (inputFileWaveFormat.Channels == 2)
                    {
                        i--;
                        if (i >= readCount)
                        {
                            break;
                        }
                        sample = sampleBuffer[i];
                        sample *= rightMultiplier;
                        if (sample > MAX_SAMPLE_VALUE)
                        {
                            sample = MAX_SAMPLE_VALUE;
                        }
                        else if (sample < MIN_SAMPLE_VALUE)
                        {
                            sample = MIN_SAMPLE_VALUE;
                        }
                        waveFileWriter.WriteSample(sample);
                        i++;
                    }
                }
            }

            stopwatch.Stop();
            stopwatchString = ": Normalize stop: " +
                "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString() +
                ", Output file format = " + getWaveFormatString(waveFileWriter.WaveFormat);
            Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                stopwatchString);

            // Cleanup
            audioFileReader.Close();
            audioFileReader = null;
            waveFileWriter.Close();
            waveFileWriter = null;

            if (worker.CancellationPending)
            {
                if (File.Exists(normalizedFile))
                {
                    try
                    {
                        deleteFile(normalizedFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    normalizedFile = string.Empty;
                }
            }

            return normalizedFile;
        }

        /// <summary>
        /// Cuts leading and trailing silence from a WAV file. The first pass measures each window's
        /// level per channel and records where sound begins and, after the last stretch of sound,
        /// where it ends. These are byte positions in the float reader, widened by the silence
        /// margins. The second pass copies the span from the earliest start to the latest stop of
        /// the two channels.
        /// </summary>
        private string trim(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::trim";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            String stopwatchString;
            WaveFormat inputFileWaveFormat;

            using (WaveFileReader inputStream = new WaveFileReader(inputFile))
            {
                inputFileWaveFormat = inputStream.WaveFormat;
                stopwatchString = ": normalize start: Input file format = " + getWaveFormatString(inputFileWaveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                    stopwatchString);
            }

            String trimmedFile = outputFile;
            if ((trimmedFile == null) || (trimmedFile == System.String.Empty))
            {
                trimmedFile = Path.GetTempPath() + "Normalizer_trimmed_" + Guid.NewGuid().ToString() + ".wav";
            }

            initializeAudioFileReader(inputFile);

            // Total float samples: frames (Length over BlockAlign) times channels. It is used only
            // in the trace.
            int sampleCount = (int)(audioFileReader.Length / audioFileReader.WaveFormat.BlockAlign) * audioFileReader.WaveFormat.Channels;
            stopwatchString = ": Trim start: " +
                "Noise Floor = " + NoiseFloor.ToString() + " dB, " +
                "Window Size = " + WindowSize.ToString() + " msec, " +
                "Start Silence = " + StartSilenceMilliseconds.ToString() + " msec, " +
                "Stop Silence = " + StopSilenceMilliseconds.ToString() + " msec, " +
                "Input file duration = " + audioFileReader.TotalTime + ", " +
                "sample count = " + sampleCount.ToString();
            Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                stopwatchString);

            // Margins in float-reader bytes. At 24000 Hz mono, 100 ms is 24 * 100 = 2400 frames,
            // or 2400 * 4 = 9600 bytes, and 500 ms is 48000 bytes.
            int startSamplesCount = audioFileReader.WaveFormat.SampleRate / 1000 * StartSilenceMilliseconds;
            int stopSamplesCount = audioFileReader.WaveFormat.SampleRate / 1000 * StopSilenceMilliseconds;
            startSamplesCount *= audioFileReader.WaveFormat.BlockAlign;
            stopSamplesCount *= audioFileReader.WaveFormat.BlockAlign;
            int windowSampleCount = audioFileReader.WaveFormat.SampleRate / 1000 * WindowSize;
            windowSampleCount *= audioFileReader.WaveFormat.Channels;
            float[] sampleBuffer = new float[windowSampleCount];
            // The starting values cover the whole file. A channel that never rises above the noise
            // floor keeps start 0 and stop at Length. Since the channels are joined by earliest
            // start and latest stop, an all-quiet file, or a stereo file with one quiet channel,
            // is copied whole.
            long startPositionLeft = audioFileReader.Position;
            long stopPositionLeft = audioFileReader.Length;
            double rmsLeft = 0.00;
            double powerLeft = 0.00;
            double rmsPowerLeft = 0.00;
            bool leftChannelBegan = false;
            bool leftChannelEnded = false;
            long startPositionRight = audioFileReader.Position;
            long stopPositionRight = audioFileReader.Length;
            double rmsRight = 0.00;
            double powerRight = 0.00;
            double rmsPowerRight = 0.00;
            bool rightChannelBegan = false;
            bool rightChannelEnded = false;
            int i = 0;
            while (!worker.CancellationPending && audioFileReader.Position < audioFileReader.Length)
            {
                long position = audioFileReader.Position;
                int readCount = audioFileReader.Read(sampleBuffer, 0, sampleBuffer.Length);

                i = 0;
                // The sums restart for every window, so each level describes that window alone.
                rmsLeft = 0.00;
                powerLeft = 0.00;
                rmsPowerLeft = 0.00;
                rmsRight = 0.00;
                powerRight = 0.00;
                rmsPowerRight = 0.00;
                while (i < readCount)
                {
                    float sample = sampleBuffer[i];
                    sample = Math.Abs(sample);
                    // Even positions feed the left sum and odd positions the right, so mono
                    // samples are split across both sums.
                    rmsLeft += (sample * sample);
                    if (rmsLeft > double.MaxValue)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, className + procName +
                            ": Overflow!");
                    }
                    i++;
                    if (i >= readCount)
                    {
                        break;
                    }

                    sample = sampleBuffer[i];
                    sample = Math.Abs(sample);
                    rmsRight += (sample * sample);
                    if (rmsRight > double.MaxValue)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, className + procName +
                            ": Overflow!");
                    }
                    i++;
                }
                rmsLeft /= (i / 2);			// for mono, (i / 1)
                rmsLeft = Math.Sqrt(rmsLeft);
                powerLeft = rmsLeft * rmsLeft;
                // 10 * log10(mean power) gives the window level in dB, compared with NoiseFloor,
                // e.g. -30 dB.
                rmsPowerLeft = 10 * Math.Log10(powerLeft);
                // A loud window clears the ended flag and resets the stop to Length, so sound that
                // returns after a pause moves the end past that pause. Only the first loud window
                // sets the start, measured back from the reader position, which already lies at
                // that window's end.
                if (rmsPowerLeft > NoiseFloor)
                {
                    leftChannelEnded = false;
                    stopPositionLeft = audioFileReader.Length;
                    if (!leftChannelBegan)
                    {
                        leftChannelBegan = true;
                        // For example, at 24000 Hz mono with the first loud window at 500-510 ms,
                        // the position is 510 ms, or 48960 bytes. Minus 9600 that gives 39360
                        // bytes, which is 410 ms.
                        startPositionLeft = audioFileReader.Position - startSamplesCount;
                        if (startPositionLeft < 0)
                        {
                            startPositionLeft = 0;
                        }
                    }
                }
                else if (leftChannelBegan && !leftChannelEnded)
                {
                    leftChannelEnded = true;
                    // Byte size of one window: floats times BlockAlign over channels, for example
                    // 240 * 4 / 1 = 960 bytes at 24000 Hz mono.
                    int windowSamplesCount = windowSampleCount * audioFileReader.WaveFormat.BlockAlign / audioFileReader.WaveFormat.Channels;
                    // Subtracting one window moves back to the start of the quiet window, and then
                    // the stop margin is added. A quiet window at 1000-1010 ms gives 1000 ms + 500
                    // ms = 1500 ms, clamped to Length.
                    stopPositionLeft = audioFileReader.Position + stopSamplesCount - windowSamplesCount;
                    if (stopPositionLeft > audioFileReader.Length)
                    {
                        stopPositionLeft = audioFileReader.Length;
                    }
                }

                rmsRight /= (i / 2);			// for mono, (i / 1)
                rmsRight = Math.Sqrt(rmsRight);
                powerRight = rmsRight * rmsRight;
                rmsPowerRight = 10 * Math.Log10(powerRight);
                if (rmsPowerRight > NoiseFloor)
                {
                    rightChannelEnded = false;
                    stopPositionRight = audioFileReader.Length;
                    if (!rightChannelBegan)
                    {
                        rightChannelBegan = true;
                        startPositionRight = audioFileReader.Position - startSamplesCount;
                        if (startPositionRight < 0)
                        {
                            startPositionRight = 0;
                        }
                    }
                }
                else if (rightChannelBegan && !rightChannelEnded)
                {
                    rightChannelEnded = true;
                    int windowSamplesCount = windowSampleCount * audioFileReader.WaveFormat.BlockAlign / audioFileReader.WaveFormat.Channels;
                    stopPositionRight = audioFileReader.Position + stopSamplesCount - windowSamplesCount;
                    if (stopPositionRight > audioFileReader.Length)
                    {
                        stopPositionRight = audioFileReader.Length;
                    }
                }
            }

            Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                ": Input audio: startPosition = " + startPositionLeft.ToString() +
                ", stopPosition = " + stopPositionLeft.ToString() +
                ", length = " + audioFileReader.Length.ToString());

            // Joins the channels: the earlier start and the later stop win, so no channel's sound
            // is cut.
            long startPosition = startPositionLeft;
            if (startPosition > startPositionRight)
            {
                startPosition = startPositionRight;
            }
            long stopPosition = stopPositionLeft;
            if (stopPosition < stopPositionRight)
            {
                stopPosition = stopPositionRight;
            }

            audioFileReader.Seek(startPosition, SeekOrigin.Begin);

            initializeWaveFileWriter(trimmedFile, inputFileWaveFormat);
            rmsLeft = 0.00;
            rmsRight = 0.00;
            // Whole windows are read, so the copy can run up to one window past stopPosition. A
            // stop at Length copies to the end of the file.
            while (!worker.CancellationPending && audioFileReader.Position < stopPosition)
            {
                int readCount = audioFileReader.Read(sampleBuffer, 0, sampleBuffer.Length);
                i = 0;
                while (i < readCount)
                {
                    float sample = sampleBuffer[i];
                    waveFileWriter.WriteSample(sample);

                    // These sums only feed the level trace below; the written samples are not
                    // changed.
                    rmsLeft += (sample * sample);
                    if (rmsLeft > double.MaxValue)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, className + procName +
                            ": Overflow!");
                    }
                    i += audioFileReader.WaveFormat.Channels;

                    if (inputFileWaveFormat.Channels == 2)
                    {
                        i--;
                        if (i >= readCount)
                        {
                            break;
                        }
                        sample = sampleBuffer[i];
                        waveFileWriter.WriteSample(sample);
                        rmsRight += (sample * sample);
                        if (rmsRight > double.MaxValue)
                        {
                            Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, className + procName +
                                ": Overflow!");
                        }
                        i++;
                    }
                }
            }

            rmsLeft /= (i / audioFileReader.WaveFormat.Channels);			// for mono, (i / 1)
            rmsLeft = Math.Sqrt(rmsLeft);
            rmsPowerLeft = rmsLeft * rmsLeft;
            rmsPowerLeft = 10 * Math.Log10(rmsPowerLeft);
            Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                ": Normalized audio: channel 1: rms voltage = " + rmsLeft.ToString("F06") + " V, rms power = " +
                rmsPowerLeft.ToString("F06") + " dB");
            if (inputFileWaveFormat.Channels == 2)
            {
                rmsRight /= (i / audioFileReader.WaveFormat.Channels);			// for mono, (i / 1)
                rmsRight = Math.Sqrt(rmsRight);
                rmsPowerRight = rmsRight * rmsRight;
                rmsPowerRight = 10 * Math.Log10(rmsPowerRight);
                Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                    ": Normalized audio: channel 2: rms voltage = " + rmsRight.ToString("F06") + " V, rms power = " +
                    rmsPowerRight.ToString("F06") + " dB");
            }

            // Cleanup
            stopwatch.Stop();
            // Duration is data bytes over bytes per second. TimeSpan counts 100 ns ticks, and 10E6
            // equals 10,000,000 ticks per second, so 2.5 s gives 25,000,000 ticks.
            double seconds = (double)(waveFileWriter.Length) / (double)(waveFileWriter.WaveFormat.AverageBytesPerSecond);
            TimeSpan ts = new TimeSpan((long)(seconds * 10E6));
            sampleCount = (int)(waveFileWriter.Length / waveFileWriter.WaveFormat.BlockAlign) * waveFileWriter.WaveFormat.Channels;
            stopwatchString = ": Trim stop: " +
                "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString() +
                ", Output file duration = " + ts + ", " +
                "sample count = " + sampleCount.ToString();
            Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                stopwatchString);

            audioFileReader.Close();
            audioFileReader = null;
            waveFileWriter.Close();
            waveFileWriter = null;

            if (worker.CancellationPending)
            {
                if (File.Exists(trimmedFile))
                {
                    try
                    {
                        deleteFile(trimmedFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    trimmedFile = string.Empty;
                }
            }

            return trimmedFile;
        }

        /// <summary>
        /// Applies a linear fade-in after leading near-silence and a linear fade-out before
        /// trailing near-silence. The whole file is read into one float buffer. The samples are
        /// then written in five runs: the quiet head unchanged, the fade-in, the middle unchanged,
        /// the fade-out ending at the last loud sample, and the quiet tail unchanged.
        /// </summary>
        private string fadeInOut(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::fadeInOut";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            String stopwatchString;
            WaveFormat inputFileWaveFormat;

            using (WaveFileReader inputStream = new WaveFileReader(inputFile))
            {
                inputFileWaveFormat = inputStream.WaveFormat;
                stopwatchString = ": normalize start: Input file format = " + getWaveFormatString(inputFileWaveFormat);
                Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                    stopwatchString);
            }

            String fadedFile = outputFile;
            if ((fadedFile == null) || (fadedFile == System.String.Empty))
            {
                fadedFile = Path.GetTempPath() + "Normalizer_fadedInOut_" + Guid.NewGuid().ToString() + ".wav";
            }

            initializeAudioFileReader(inputFile);

            int sampleCount = (int)(audioFileReader.Length / audioFileReader.WaveFormat.BlockAlign) * audioFileReader.WaveFormat.Channels;
            stopwatchString = ": Fade in/out start: " +
                "fade in = " + FadeIn.ToString() + " msec, " +
                "fade out = " + FadeOut.ToString() + " msec, " +
                "Input file duration = " + audioFileReader.TotalTime + ", " +
                "sample count = " + sampleCount.ToString();
            Debugging.TRACE_EVENT(TraceEventType.Information, (int)TraceEventType.Information, className + procName +
                stopwatchString);

            // Lengths in floats across all channels: 30 ms at 44100 Hz stereo is 44100 * 2 * 30 /
            // 1000 = 2646. Multiplying before dividing keeps fractions of a millisecond.
            int fadeInSampleCount = audioFileReader.WaveFormat.SampleRate * audioFileReader.WaveFormat.Channels * FadeIn / 1000;
            int fadeOutSampleCount = audioFileReader.WaveFormat.SampleRate * audioFileReader.WaveFormat.Channels * FadeOut / 1000;

            audioFileReader.Seek(0, SeekOrigin.Begin);
            
            initializeWaveFileWriter(fadedFile, inputFileWaveFormat);
            // The buffer holds the entire file. For example, 60 s of 44100 Hz stereo is 5,292,000
            // floats, about 21 MB.
            float[] sampleBuffer = new float[sampleCount];
            int readCount = audioFileReader.Read(sampleBuffer, 0, sampleBuffer.Length);
            int i = 0;
            while (!worker.CancellationPending && i < readCount)
            {
                // 0.001 of full scale is -60 dBFS. The head ends at the first mono sample, or the
                // first left sample of a stereo frame, above that level.
                if (Math.Abs(sampleBuffer[i]) > 0.001)
                {
                    break;
                }
                waveFileWriter.WriteSample(sampleBuffer[i]);
                i += audioFileReader.WaveFormat.Channels;

                if (inputFileWaveFormat.Channels == 2)
                {
                    i--;
                    if (i >= readCount)
                    {
                        break;
                    }
                    waveFileWriter.WriteSample(sampleBuffer[i]);
                    i++;
                }
            }
            
            // The fade-in cannot run past the samples actually read.
            int fadeInSampleStop = Math.Min(i + fadeInSampleCount, readCount);
            int j = 0;
            while (!worker.CancellationPending && i < fadeInSampleStop)
            {
                // A linear ramp from 0. j grows by the channel count per frame, so with 720 mono
                // samples the gain is 0 at the first sample and 0.5 at the 361st. Both samples of
                // a stereo frame share one gain.
                float multiplier = (float)j / fadeInSampleCount;
                float sample = sampleBuffer[i] * multiplier;
                waveFileWriter.WriteSample(sample);
                i += audioFileReader.WaveFormat.Channels;
                j += audioFileReader.WaveFormat.Channels;

                if (inputFileWaveFormat.Channels == 2)
                {
                    i--;
                    if (i >= fadeInSampleStop)
                    {
                        break;
                    }
                    sample = sampleBuffer[i] * multiplier;
                    waveFileWriter.WriteSample(sample);
                    i++;
                }
            }

            // The variable is reused as the index of the last loud sample. It steps back one frame
            // at a time from the end of the buffer while the sample there is 0.001 or below. For
            // stereo the last element is a right sample, so right samples are the ones tested.
            fadeInSampleStop = sampleBuffer.Length - 1;
            while (!worker.CancellationPending && fadeInSampleStop > i)
            {
                if (Math.Abs(sampleBuffer[fadeInSampleStop]) > 0.001)
                {
                    break;
                }
                fadeInSampleStop -= audioFileReader.WaveFormat.Channels;
            }

            // The fade-out starts fadeOutSampleCount samples before that last loud sample; the
            // samples in between are copied as they are.
            int fadeOutSampleStop = fadeInSampleStop - fadeOutSampleCount;
            while (!worker.CancellationPending && i < fadeOutSampleStop)
            {
                waveFileWriter.WriteSample(sampleBuffer[i]);
                i += audioFileReader.WaveFormat.Channels;

                if (inputFileWaveFormat.Channels == 2)
                {
                    i--;
                    if (i >= readCount)
                    {
                        break;
                    }
                    waveFileWriter.WriteSample(sampleBuffer[i]);
                    i++;
                }
            }

            j = 0;
            while (!worker.CancellationPending && i < fadeInSampleStop)
            {
                // A ramp down from 1.0: with 720 mono samples, j = 360 gives a gain of 0.5.
                float multiplier = 1.00f - ((float)j / fadeOutSampleCount);
                float sample = sampleBuffer[i] * multiplier;
                waveFileWriter.WriteSample(sample);
                i += audioFileReader.WaveFormat.Channels;
                j += audioFileReader.WaveFormat.Channels;

                if (inputFileWaveFormat.Channels == 2)
                {
                    i--;
                    if (i >= readCount)
                    {
                        break;
                    }
                    sample = sampleBuffer[i] * multiplier;
                    waveFileWriter.WriteSample(sample);
                    i++;
                }
            }

            // The quiet tail after the last loud sample is copied unchanged.
            while (!worker.CancellationPending && i < sampleBuffer.Length)
            {
                waveFileWriter.WriteSample(sampleBuffer[i]);
                i += audioFileReader.WaveFormat.Channels;

                if (inputFileWaveFormat.Channels == 2)
                {
                    i--;
                    if (i >= readCount)
                    {
                        break;
                    }
                    waveFileWriter.WriteSample(sampleBuffer[i]);
                    i++;
                }
            }

            // Cleanup
            stopwatch.Stop();
            double seconds = (double)(waveFileWriter.Length) / (double)(waveFileWriter.WaveFormat.AverageBytesPerSecond);
            TimeSpan ts = new TimeSpan((long)(seconds * 10E6));
            sampleCount = (int)(waveFileWriter.Length / waveFileWriter.WaveFormat.BlockAlign) * waveFileWriter.WaveFormat.Channels;
            stopwatchString = ": Fade in/out stop: " +
                "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString();
            Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                stopwatchString);

            audioFileReader.Close();
            audioFileReader = null;
            waveFileWriter.Close();
            waveFileWriter = null;

            if (worker.CancellationPending)
            {
                if (File.Exists(fadedFile))
                {
                    try
                    {
                        deleteFile(fadedFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    fadedFile = string.Empty;
                }
            }

            return fadedFile;
        }

        /// <summary>
        /// Sets every default and wires the worker. OutputFormat is assigned before
        /// LowPassFilterCutoffFrequency, so the explicit 7000 Hz default below is the value that
        /// stays.
        /// </summary>
        private void initializeProperties()
        {
            string procName = "::initializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            // Created first because every stage restarts it.
            stopwatch = new Stopwatch();

            ResamplerEnabled = true;
            OutputFormat = DEFAULT_OUTPUT_FORMAT;

            NormalizerEnabled = true;
            NormalizerFactor = DEFAULT_NORMALIZER_FACTOR;

            TrimEnabled = true;
            StopSilenceMilliseconds = DEFAULT_STOP_SILENCE_MILLISECONDS;
            StartSilenceMilliseconds = DEFAULT_START_SILENCE_MILLISECONDS;
            WindowSize = DEFAULT_WINDOW_SIZE;
            NoiseFloor = DEFAULT_NOISE_FLOOR;

            LowPassFilterEnabled = true;
            LowPassFilterCutoffFrequency = DEFAULT_LOWPASS_CUTOFF_FREQUENCY;
            LowPassFilterQ = DEFAULT_LOWPASS_FILTER_Q;

            HighPassFilterEnabled = true;
            HighPassFilterCutoffFrequency = DEFAULT_HIGHPASS_CUTOFF_FREQUENCY;
            HighPassFilterQ = DEFAULT_HIGHPASS_FILTER_Q;

            CompressorEnabled = true;
            AttackTime = DEFAULT_COMPRESSOR_ATTACK_TIME;
            ReleaseTime = DEFAULT_COMPRESSOR_RELEASE_TIME;
            Threshold = DEFAULT_COMPRESSOR_THRESHOLD;
            Ratio = DEFAULT_COMPRESSOR_RATIO;
            MakeUpGain = DEFAULT_COMPRESSOR_MAKE_UP_GAIN;

            FadeInOutEnabled = true;
            FadeIn = DEFAULT_FADE;
            FadeOut = DEFAULT_FADE;

            audioFileReader = null;

            waveFileWriter = null;

            backgroundWorkerNormalize = new BackgroundWorker();
            // Without this flag, the CancelAsync call in Stop would throw
            // InvalidOperationException.
            backgroundWorkerNormalize.WorkerSupportsCancellation = true;
            // DoWork runs on a thread-pool thread. ProgressChanged and RunWorkerCompleted are
            // raised through the synchronization context captured by RunWorkerAsync, so in a
            // Windows Forms app they run on the UI thread when Start is called there.
            backgroundWorkerNormalize.DoWork += new DoWorkEventHandler(backgroundWorkerNormalize_DoWork);
            backgroundWorkerNormalize.ProgressChanged += new ProgressChangedEventHandler(backgroundWorkerNormalize_ProgressChanged);
            backgroundWorkerNormalize.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerNormalize_RunWorkerCompleted);
        }

        /// <summary>
        /// Deletes a file. If it is locked, the user is asked to retry or cancel; Cancel or any
        /// other error rethrows.
        /// </summary>
        private void deleteFile(string filePath)
        {
            string procName = "::deleteFile";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            // done starts true, so a successful first try ends the loop. Only a Retry answer sets
            // it false and repeats the delete.
            bool done = true;
            do
            {
                try
                {
                    // File.Delete does nothing for a path that does not exist, so deleting a file
                    // that is already gone succeeds.
                    File.Delete(filePath);
                    done = true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    string message = "The following file is in use: " + filePath + Environment.NewLine +
                        "Please close any application that may be using this file and press Retry to continue. " +
                        "Otherwise, click Cancel.";
                    string title = "File In Use";
                    MessageBoxIcon icon = MessageBoxIcon.Error;
                    MessageBoxButtons buttons = MessageBoxButtons.RetryCancel;
                    DialogResult dialogResult = MessageBox.Show(message, title, buttons, icon);
                    if (dialogResult == DialogResult.Retry)
                    {
                        done = false;
                    }
                    else
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                        throw ex;
                    }
                }
                catch (IOException ex)
                {
                    string message = "The following file is in use: " + filePath + Environment.NewLine +
                        "Please close any application that may be using this file and press Retry to continue. " +
                        "Otherwise, click Cancel.";
                    string title = "File In Use";
                    MessageBoxIcon icon = MessageBoxIcon.Error;
                    MessageBoxButtons buttons = MessageBoxButtons.RetryCancel;
                    DialogResult dialogResult = MessageBox.Show(message, title, buttons, icon);
                    if (dialogResult == DialogResult.Retry)
                    {
                        done = false;
                    }
                    else
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                        throw ex;
                    }
                }
                catch (Exception ex)
                {
                    string message = "Error creating output file." + Environment.NewLine + ex.ToString();
                    string title = "Audio Output Error";
                    MessageBoxIcon icon = MessageBoxIcon.Error;
                    MessageBoxButtons buttons = MessageBoxButtons.OK;
                    DialogResult dialogResult = MessageBox.Show(message, title, buttons, icon);
                    Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                        ": " + message);
                    throw ex;
                }
            } while (!done);
        }

        /// <summary>
        /// Decodes an MP3 file to a PCM WAV file. Mp3FileReader decodes the frames, CreatePcmStream
        /// turns them into PCM, and CreateWaveFile writes the whole file in one call. A
        /// cancellation request is therefore seen only afterwards, when the finished file is
        /// deleted.
        /// </summary>
        private string mp3ToWav(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::mp3ToWav";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            string stopwatchString = ": mp3ToWav start";
            Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                stopwatchString);

            String convertedFile = outputFile;
            if ((convertedFile == null) || (convertedFile == System.String.Empty))
            {
                convertedFile = Path.GetTempPath() + "Normalizer_mp3towav_" + Guid.NewGuid().ToString() + ".wav";
            }

            // Placeholder format for the stop trace, replaced by the PCM stream's actual format.
            WaveFormat waveFormat = new WaveFormat();
            using (Mp3FileReader reader = new Mp3FileReader(inputFile))
            {
                using (WaveStream pcmStream = WaveFormatConversionStream.CreatePcmStream(reader))
                {
                    waveFormat = pcmStream.WaveFormat;

                    WaveFileWriter.CreateWaveFile(convertedFile, pcmStream);
                }
            }

            stopwatch.Stop();
            stopwatchString = ": mp3ToWav stop: " +
                "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString() + 
                ", Output file format = " + getWaveFormatString(waveFormat);
            Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                stopwatchString);

            if (worker.CancellationPending)
            {
                if (File.Exists(convertedFile))
                {
                    try
                    {
                        deleteFile(convertedFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    convertedFile = string.Empty;
                }
            }

            return convertedFile;
        }

        /// <summary>
        /// Encodes a WAV file to MP3 through Media Foundation. It picks the MP3 output type with
        /// the highest byte rate among those whose channel count matches the input, or among all
        /// types if none matches. It encodes the whole file in one call, so cancellation is checked
        /// only afterwards.
        /// </summary>
        private string wavToMp3(BackgroundWorker worker, string inputFile, string outputFile)
        {
            string procName = "::wavToMp3";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            stopwatch.Restart();
            string stopwatchString = ": wavToMp3 start";
            Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                stopwatchString);

            String convertedFile = outputFile;
            if ((convertedFile == null) || (convertedFile == System.String.Empty))
            {
                convertedFile = Path.GetTempPath() + "Normalizer_wavtomp3_" + Guid.NewGuid().ToString() + ".mp3";
            }

            using (var reader = new MediaFoundationReader(inputFile))
            {
                var mediaTypes = MediaFoundationEncoder.GetOutputMediaTypes(AudioSubtypes.MFAudioFormat_MP3);
                int selected = -1;
                for (int i = 0; i < mediaTypes.Length; i++)
                {
                    if (mediaTypes[i].ChannelCount != reader.WaveFormat.Channels) continue;
                    // Using >= lets a later type with an equal byte rate replace an earlier one.
                    if (selected < 0 || mediaTypes[i].AverageBytesPerSecond >= mediaTypes[selected].AverageBytesPerSecond)
                        selected = i;
                }
                if (selected < 0 || selected > mediaTypes.Length)
                {
                    for (int i = 0; i < mediaTypes.Length; i++)
                    {
                        if (selected < 0 || mediaTypes[i].AverageBytesPerSecond >= mediaTypes[selected].AverageBytesPerSecond)
                            selected = i;
                    }
                }
                using (var encoder = new MediaFoundationEncoder(mediaTypes[selected]))
                {
                    // The encoder writes convertedFile, whose temporary name ends in .mp3. DoWork
                    // later copies it to OutputFilePath under that path's own name.
                    encoder.Encode(convertedFile, reader);
                }
            }

            stopwatch.Stop();
            stopwatchString = ": mp3ToWav stop: " +
                "ElapsedMilliseconds = " + stopwatch.ElapsedMilliseconds.ToString();
            Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                stopwatchString);

            if (worker.CancellationPending)
            {
                if (File.Exists(convertedFile))
                {
                    try
                    {
                        deleteFile(convertedFile);
                    }
                    catch (Exception ex)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + ex.ToString());
                    }
                    convertedFile = string.Empty;
                }
            }

            return convertedFile;
        }

        /// <summary>
        /// Runs the stage chain on the worker thread. normalizeInputFile always holds the newest
        /// result: each enabled stage takes it and returns a new path, and the path it replaced is
        /// deleted unless it is InputFilePath. A cancelled stage returns an empty path, the later
        /// stages are skipped, and nothing is copied.
        /// </summary>
        private void backgroundWorkerNormalize_DoWork(object sender, DoWorkEventArgs e)
        {
            string procName = "::backgroundWorkerNormalize_DoWork";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            string stopwatchString = ": Normalizing started";
            Debugging.TRACE_EVENT(TraceEventType.Start, (int)TraceEventType.Start, className + procName +
                stopwatchString + ": input format: " + 
                AudioOutputStream.GetRtpPayload(InputFilePath).ToString());

            String normalizeInputFile = InputFilePath;
            
            try
            {
                // Only a .mp3 extension, in any letter case, triggers decoding at the start and
                // can trigger encoding at the end.
                string inputExtension = Path.GetExtension(normalizeInputFile).ToLower();
                if (inputExtension == ".mp3")
                {
                    if (!backgroundWorkerNormalize.CancellationPending)
                    {
                        // Here the replaced path is InputFilePath itself, so the check below keeps
                        // the MP3 input.
                        string convertedOutputFile = normalizeInputFile;
                        normalizeInputFile = mp3ToWav(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        if (File.Exists(convertedOutputFile) && convertedOutputFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(convertedOutputFile);
                            }
                            catch (Exception ex)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + ex.ToString());
                            }
                        }
                    }
                }

                // Running before the resampler, this pass removes content above
                // LowPassFilterCutoffFrequency. setOutputFormat keeps that cutoff at or below half
                // the output rate, for example 4000 Hz for 8000 Hz output.
                if (LowPassFilterEnabled && !backgroundWorkerNormalize.CancellationPending)
                {
                    if (!backgroundWorkerNormalize.CancellationPending)
                    {
                        string filteredOutputFile = normalizeInputFile;
                        normalizeInputFile = lowPassFilter(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        if (File.Exists(filteredOutputFile) && filteredOutputFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(filteredOutputFile);
                            }
                            catch (Exception ex)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + ex.ToString());
                            }
                        }
                    }
                }

                // The resampler is skipped when it is disabled or the format is SameAsInput; later
                // stages then work in the input's format.
                if (ResamplerEnabled && outputFormat != OutputFormatTypes.SameAsInput && !backgroundWorkerNormalize.CancellationPending)
                {
                    if (!backgroundWorkerNormalize.CancellationPending)
                    {
                        string resamplerOutputFile = normalizeInputFile;
                        // Major version 6 is Windows Vista. Older systems use the ACM resampler
                        // and newer ones the DMO resampler.
                        if (Environment.OSVersion.Version.Major < 6)
                        {
                            normalizeInputFile = resampleAcm(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        }
                        else
                        {
                            normalizeInputFile = resampleDmo(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        }
                        if (File.Exists(resamplerOutputFile) && resamplerOutputFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(resamplerOutputFile);
                            }
                            catch (Exception ex)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + ex.ToString());
                            }
                        }
                    }
                }

                // High-pass filtering follows resampling and comes before trimming, so the trim
                // stage measures levels without the removed low frequencies.
                if (HighPassFilterEnabled && !backgroundWorkerNormalize.CancellationPending)
                {
                    if (!backgroundWorkerNormalize.CancellationPending)
                    {
                        string filteredOutputFile = normalizeInputFile;
                        normalizeInputFile = highPassFilter(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        if (File.Exists(filteredOutputFile) && filteredOutputFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(filteredOutputFile);
                            }
                            catch (Exception ex)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + ex.ToString());
                            }
                        }
                    }
                }

                // Trimming comes before compression and normalization, so those later stages work
                // only on the kept span.
                if (TrimEnabled && !backgroundWorkerNormalize.CancellationPending)
                {
                    if (!backgroundWorkerNormalize.CancellationPending)
                    {
                        string trimmedOutputFile = normalizeInputFile;
                        normalizeInputFile = trim(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        if (File.Exists(trimmedOutputFile) && trimmedOutputFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(trimmedOutputFile);
                            }
                            catch (Exception ex)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + ex.ToString());
                            }
                        }
                    }
                }

                // Compression follows trimming and comes before the extra filter passes and
                // normalization, so its make-up gain is applied before the final peak is set.
                if (CompressorEnabled && !backgroundWorkerNormalize.CancellationPending)
                {
                    if (!backgroundWorkerNormalize.CancellationPending)
                    {
                        string compressedOutputFile = normalizeInputFile;
                        normalizeInputFile = compressWithFastAttackCompressor(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        if (File.Exists(compressedOutputFile) && compressedOutputFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(compressedOutputFile);
                            }
                            catch (Exception ex)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + ex.ToString());
                            }
                        }
                    }
                }

                // Each iteration is a full extra low-pass pass over the file with its own
                // temporary file, and it is skipped entirely while LowPassFilterEnabled is false.
                for (int i = 0; i < LowPassFilterCount; i++)
                {
                    if (LowPassFilterEnabled && !backgroundWorkerNormalize.CancellationPending)
                    {
                        if (!backgroundWorkerNormalize.CancellationPending)
                        {
                            string filteredOutputFile = normalizeInputFile;
                            normalizeInputFile = lowPassFilter(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                            if (File.Exists(filteredOutputFile) && filteredOutputFile != InputFilePath)
                            {
                                try
                                {
                                    deleteFile(filteredOutputFile);
                                }
                                catch (Exception ex)
                                {
                                    Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                        ": " + ex.ToString());
                                }
                            }
                        }
                    }
                }

                // All extra low-pass passes finish before the first extra high-pass pass starts.
                for (int i = 0; i < HighPassFilterCount; i++)
                {
                    if (HighPassFilterEnabled && !backgroundWorkerNormalize.CancellationPending)
                    {
                        if (!backgroundWorkerNormalize.CancellationPending)
                        {
                            string filteredOutputFile = normalizeInputFile;
                            normalizeInputFile = highPassFilter(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                            if (File.Exists(filteredOutputFile) && filteredOutputFile != InputFilePath)
                            {
                                try
                                {
                                    deleteFile(filteredOutputFile);
                                }
                                catch (Exception ex)
                                {
                                    Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                        ": " + ex.ToString());
                                }
                            }
                        }
                    }
                }

                // Normalization comes after every stage that raises gain, so the peak it sets
                // holds for the output apart from the fades.
                if (NormalizerEnabled && !backgroundWorkerNormalize.CancellationPending)
                {
                    if (!backgroundWorkerNormalize.CancellationPending)
                    {
                        string normalizedOutputFile = normalizeInputFile;
                        normalizeInputFile = normalize(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        if (File.Exists(normalizedOutputFile) && normalizedOutputFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(normalizedOutputFile);
                            }
                            catch (Exception ex)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + ex.ToString());
                            }
                        }
                    }
                }

                // Fading runs last on the normalized audio. It only lowers levels, so the
                // normalized peak is not exceeded.
                if (FadeInOutEnabled && !backgroundWorkerNormalize.CancellationPending)
                {
                    if (!backgroundWorkerNormalize.CancellationPending)
                    {
                        string fadedOutputFile = normalizeInputFile;
                        normalizeInputFile = fadeInOut(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        if (File.Exists(fadedOutputFile) && fadedOutputFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(fadedOutputFile);
                            }
                            catch (Exception ex)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + ex.ToString());
                            }
                        }
                    }
                }

                // MP3 encoding runs when Mp3 is the chosen format, or when the input was MP3 and
                // no resampling to a WAV format took place. For example, MP3 input with the
                // resampler on and Pcm8000Hz16bitMono selected stays a WAV file, while the same
                // input with SameAsInput is encoded back to MP3.
                if (!backgroundWorkerNormalize.CancellationPending &&
                    (outputFormat == OutputFormatTypes.Mp3 ||
                    ((inputExtension == ".mp3") &&
                     ((!ResamplerEnabled) || (outputFormat == OutputFormatTypes.SameAsInput)))))
                {
                    if (!backgroundWorkerNormalize.CancellationPending)
                    {
                        string convertedOutputFile = normalizeInputFile;
                        normalizeInputFile = wavToMp3(backgroundWorkerNormalize, normalizeInputFile, string.Empty);
                        if (File.Exists(convertedOutputFile) && convertedOutputFile != InputFilePath)
                        {
                            try
                            {
                                deleteFile(convertedOutputFile);
                            }
                            catch (Exception ex)
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                    ": " + ex.ToString());
                            }
                        }
                    }
                }

                // A cancelled run reports itself as cancelled.
                e.Cancel = backgroundWorkerNormalize.CancellationPending;

                // Check if we succeeded
                if (File.Exists(normalizeInputFile))
                {
                    // The result replaces OutputFilePath, which may be the input file itself.
                    if (!backgroundWorkerNormalize.CancellationPending && normalizeInputFile != OutputFilePath)
                    {
                        // Overwrite is allowed because OutputFilePath may already exist or be the
                        // input. With every stage off, the current file is still InputFilePath, so
                        // the output is a plain copy, and nothing happens when both paths are the
                        // same.
                        File.Copy(normalizeInputFile, OutputFilePath, true);
                    }

                    // Cleanup
                    if (File.Exists(normalizeInputFile) && normalizeInputFile != InputFilePath)
                    {
                        // The last intermediate is removed after the copy; the input is never
                        // deleted.
                        try
                        {
                            deleteFile(normalizeInputFile);
                        }
                        catch (Exception ex)
                        {
                            Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                                ": " + ex.ToString());
                        }
                    }
                }
            }
            catch (ApplicationException ex)
            {
                // The stage's reader and writer are released so that its files can be removed.
                closeAudioFileReader();
                closeWaveFileWriter();
                stopwatchString = ex.Message;
                string title = "Audio Format Error";
                MessageBoxIcon icon = MessageBoxIcon.Error;
                MessageBoxButtons buttons = MessageBoxButtons.OK;
                DialogResult dialogResult = MessageBox.Show(stopwatchString, title, buttons, icon);
                if (File.Exists(normalizeInputFile) && normalizeInputFile != InputFilePath)
                {
                    try
                    {
                        deleteFile(normalizeInputFile);
                    }
                    catch (Exception e2)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + e2.ToString());
                    }
                }
                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                    ": " + ex.Message);
                // The caller learns of the failure through RunWorkerCompleted's Error.
                throw;
            }
            catch (IOException ex)
            {
                // Same handling as above for I/O errors, with the current file's path in the
                // message. The three catch clauses differ only in the message text and title.
                closeAudioFileReader();
                closeWaveFileWriter();
                stopwatchString = "An error occurred while trying to open the following audio file:" +
                    Environment.NewLine + normalizeInputFile + Environment.NewLine + ex.Message;
                string title = "Audio Format Error";
                MessageBoxIcon icon = MessageBoxIcon.Error;
                MessageBoxButtons buttons = MessageBoxButtons.OK;
                DialogResult dialogResult = MessageBox.Show(stopwatchString, title, buttons, icon);
                if (File.Exists(normalizeInputFile) && normalizeInputFile != InputFilePath)
                {
                    try
                    {
                        deleteFile(normalizeInputFile);
                    }
                    catch (Exception e2)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + e2.ToString());
                    }
                }
                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                    ": " + stopwatchString);
                throw;
            }
            catch (Exception ex)
            {
                closeAudioFileReader();
                closeWaveFileWriter();
                stopwatchString = "An error occurred while trying to open the following audio file:" +
                    Environment.NewLine + normalizeInputFile + Environment.NewLine + ex.Message;
                string title = "Error";
                MessageBoxIcon icon = MessageBoxIcon.Error;
                MessageBoxButtons buttons = MessageBoxButtons.OK;
                DialogResult dialogResult = MessageBox.Show(stopwatchString, title, buttons, icon);
                if (File.Exists(normalizeInputFile) && normalizeInputFile != InputFilePath)
                {
                    try
                    {
                        deleteFile(normalizeInputFile);
                    }
                    catch (Exception e2)
                    {
                        Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                            ": " + e2.ToString());
                    }
                }
                Debugging.TRACE_EVENT(TraceEventType.Warning, (int)TraceEventType.Warning, className + procName +
                    ": " + stopwatchString);
                throw;
            }
        }

        /// <summary>
        /// Forwards the worker's progress callbacks unchanged, with the worker as sender.
        /// </summary>
        private void backgroundWorkerNormalize_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string procName = "::backgroundWorkerNormalize_ProgressChanged";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            if (ProgressChanged != null)
            {
                ProgressChanged(sender, e);
            }
        }

        /// <summary>
        /// Logs the end of the run and passes the worker's completion arguments to
        /// RunWorkerCompleted unchanged.
        /// </summary>
        private void backgroundWorkerNormalize_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string procName = "::backgroundWorkerNormalize_RunWorkerCompleted";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, className + procName);

            string stopwatchString = ": Normalizing stopped";
            Debugging.TRACE_EVENT(TraceEventType.Stop, (int)TraceEventType.Stop, className + procName +
                stopwatchString);

            if (RunWorkerCompleted != null)
            {
                RunWorkerCompleted(sender, e);
            }
        }

        #endregion

        /// <summary>
        /// A fixed-coefficient recursive filter with four input and four output coefficients. It
        /// holds the last four inputs and outputs in ring buffers. Filter takes one sample at a
        /// time and each instance keeps its own history, so one instance serves one channel.
        /// </summary>
        public class ButterworthLowPassFilter
        {
            private const int LowPassOrder = 4;
            private double[] inputValueModifier;
            private double[] outputValueModifier;

            private double[] inputValue;
            private double[] outputValue;
            private int valuePosition;

            public ButterworthLowPassFilter()
            {
                inputValueModifier = new double[LowPassOrder];
                inputValueModifier[0] = 0.098531160923927;
                inputValueModifier[1] = 0.295593482771781;
                inputValueModifier[2] = 0.295593482771781;
                inputValueModifier[3] = 0.098531160923927;

                outputValueModifier = new double[LowPassOrder];
                outputValueModifier[0] = 1.0;
                outputValueModifier[1] = -0.577240524806303;
                outputValueModifier[2] = 0.421787048689562;
                outputValueModifier[3] = -0.0562972364918427;
            }

            /// <summary>
            /// The first call fills both histories with its input and returns it unchanged, so the
            /// filter starts as if that value had always been present. Later calls store the input
            /// and zero the new output slot. They then add, over the newest four inputs and
            /// outputs, the input coefficient times the input minus the output coefficient times
            /// the output. The zeroed slot makes the leading 1.0 output term add nothing.
            /// </summary>
            public double Filter(double inputValue)
            {
                //Initialize the arrays on the first run through of the filter.
                //if either of the previous values are null instantiate both of them
                //and initialize the input/output values to the current input value
                if (this.inputValue == null && this.outputValue == null)
                {
                    this.inputValue = new double[LowPassOrder];
                    this.outputValue = new double[LowPassOrder];
                    valuePosition = -1;
                    for (int i = 0; i < LowPassOrder; i++)
                    {
                        this.inputValue[i] = inputValue;
                        this.outputValue[i] = inputValue;
                    }
                    return inputValue;
                }
                else if (this.inputValue != null && this.outputValue != null)
                {
                    // valuePosition starts at -1, so the second call writes slot 0. The position
                    // then cycles 0, 1, 2, 3, 0.
                    valuePosition = IncrementLowOrderPosition(valuePosition);
                    this.inputValue[valuePosition] = inputValue;
                    this.outputValue[valuePosition] = 0.0;

                    int loopPosition = valuePosition;
                    for (int i = 0; i < LowPassOrder; i++)
                    {
                        this.outputValue[valuePosition] +=
                        (inputValueModifier[i] * this.inputValue[loopPosition] -
                            outputValueModifier[i] * this.outputValue[loopPosition]);
                        // Walks backward from the newest slot, pairing coefficient i with the
                        // value i steps in the past.
                        loopPosition = DecrementLowOrderPosition(loopPosition);
                    }

                    return this.outputValue[valuePosition];
                }
                else
                {
                    throw new Exception("Both inputValue and outputValue should either be null or not null.  This should never be thrown.");
                }
            }

            /// <summary>
            /// Steps back one slot with wrap-around, so 0 becomes 3.
            /// </summary>
            private int DecrementLowOrderPosition(int position)
            {
                if (--position < 0)
                    position = position + LowPassOrder;

                return position;
            }

            /// <summary>
            /// Steps forward one slot with wrap-around, so 3 becomes 0 and -1 becomes 0.
            /// </summary>
            private int IncrementLowOrderPosition(int position)
            {
                return ++position % LowPassOrder;
            }
        }

        //Chebyshev 4-pole Low Pass Filter
        private class ChebyshevLpf4Pole
        {
            /// <summary>
            /// Five-element shift registers for inputs and outputs. Each call drops the oldest
            /// value, scales the new input by 1/GAIN, and combines the inputs with weights 1, 4, 6,
            /// 4, 1 plus four feedback terms from earlier outputs.
            /// </summary>
            const int NZEROS = 4;
            const int NPOLES = 4;
            const float GAIN = 1.403178992e+01f;

            /// <summary>
            /// Its history lives in the instance arrays xv and yv, which start at zero, so the
            /// first outputs build up from silence. Use one instance per channel.
            /// </summary>
            public float Filter(float inValue)
            {
                xv[0] = xv[1];
                xv[1] = xv[2];
                xv[2] = xv[3];
                xv[3] = xv[4];
                xv[4] = inValue / GAIN;
                yv[0] = yv[1]; yv[1] = yv[2]; yv[2] = yv[3]; yv[3] = yv[4];
                yv[4] = (xv[0] + xv[4]) + 4 * (xv[1] + xv[3]) + 6 * xv[2] + (-0.1641503397f * yv[0]) + (0.4023376706f * yv[1]) + (-0.9100944192f * yv[2]) + (0.5316387997f * yv[3]);
                return yv[4];
            }

            /// <summary>
            /// Declared after Filter but initialized when the object is constructed, before any
            /// Filter call.
            /// </summary>
            private float[] xv = new float[NZEROS + 1];
            private float[] yv = new float[NPOLES + 1];
        }

        /// <summary>
        /// Four named states, which C# numbers 0 to 3 in declaration order.
        /// </summary>
        public enum AudioNormalizerStateType
        {
            Stopped,
            Initializing,
            Normalizing,
            Finalizing
        }
    }
}
