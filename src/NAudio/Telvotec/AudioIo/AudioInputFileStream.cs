/*
 * Exposes an MP3 or WAV file as an audio input stream: it checks the file, picks an RTP payload
 * type from its format, and derives frame size, timing and timestamp steps from that type.
 * Assigning AudioFilePath, directly or through XML or hashtable loading, validates the file,
 * closes any earlier stream, opens the new one and then sets RtpPayload. HandleRtpPayloadChanged
 * turns the chosen payload into frame settings. Open, Reset and Close then drive the stream. MP3
 * reading goes through Mp3FileInfo, which shares InputStream. WAV reading seeks InputStream past
 * the header using WavFileInfo.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;

using CommonLibrary;

using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Telvotec.mp3info;


namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// The root element name matches className, which InitializeProperties also uses as the
    /// end-element name for XML reading.
    /// </summary>
    [XmlRoot("AudioInputFileStream")]
    public class AudioInputFileStream : AudioInputStream
    {
        /// <summary>
        /// Serves as the prefix of every trace message in this class and as the XML end-element
        /// name.
        /// </summary>
        internal const string className = "AudioInputFileStream";

        #region Xml Variables

        /// <summary>
        /// Used as the key for both the XML element and the hashtable entry, so the two formats
        /// stay interchangeable.
        /// </summary>
        private const string XML_AudioFilePath = "AudioFilePath";

        #endregion

        #region FileInfo Variables
        /// <summary>
        /// Backing field that InitializeProperties and the unknown-payload case clear directly.
        /// Writing it this way avoids the property setter, which would validate and reopen a file.
        /// </summary>
        private string audioFilePath;

        /// <summary>
        /// Assigned only when an .mp3 path is set, or lazily in Reset. It reads frames from
        /// InputStream and is disposed in Close and Dispose.
        /// </summary>
        [XmlIgnore]
        public Mp3Reader Mp3FileInfo { get; private set; }

        /// <summary>
        /// Assigned only for a .wav path whose format maps to a supported payload. It supplies the
        /// data offset, size, sample rate and duration used elsewhere.
        /// </summary>
        [XmlIgnore]
        public WaveFileInfo WavFileInfo { get; private set; }

        #endregion

        #region properties

        // For serialization
        [XmlElement(XML_AudioFilePath, IsNullable = false)]
        public string AudioFilePath
        {
            get { return audioFilePath; }
            set
            {
                // Assigning the path already held does nothing, so the file is not re-validated or
                // reopened.
                if (audioFilePath != value)
                {
                    setAudioFilePath(value);
                }
            }
        }

        /// <summary>
        /// Filled from the MP3 reader or from the WAV duration whenever a payload is set up.
        /// </summary>
        [XmlIgnore]
        public double TotalSeconds { get; private set; }

        [XmlIgnore]
        public override long Length
        {
            get
            {
                // With no open stream the length is reported as 0 rather than throwing.
                if ( InputStream == null )
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, CommonLibrary.LogFilter.Rtp, "AudioInputFileStream::Length.get: InputStream == null");
                    return 0;
                }

                if (string.IsNullOrEmpty(AudioFilePath))
                {
                    return base.Length;
                }

                // MP3 files, and streams with no WAV header info, use the base length unchanged.
                if (AudioFilePath.ToUpper().EndsWith(".MP3"))
                {
                    return base.Length;
                }

                if (WavFileInfo == null)
                {
                    return base.Length;
                }

                long length = InputStream.Length;

                // For WAV the reported length is the offset where audio data ends. For example,
                // AudioStartIndex 44 plus DataSize 80000 gives 80044, so any trailing chunks after
                // the data are excluded.
                length = WavFileInfo.DataSize + WavFileInfo.AudioStartIndex;
                return length; 
            }
        }
        #endregion

        public AudioInputFileStream()
            : base()
        {
            string methodName = "::AudioInputFileStream()";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);
        }

        #region Overriden Functions

        #region public Methods

        /// <summary>
        /// Assert that the audio file path set exists and is valid.
        /// Throws if the path is empty, the file does not exist,
        /// or the audio format is not supported.
        /// </summary>
        public static void AssertAudioFilePath(string path)
        { 
            string methodName = "::AssertAudioFilePath";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            string errorMessage = String.Empty;

            // This check only traces the value. Execution continues into the checks below.
            if (path == "Enter Text")
            {
                Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName + ": Should not get here");
            }
            // The checks run in order: empty path gives ArgumentNullException, a missing file
            // gives FileNotFoundException, and a bad MP3 or WAV gives FormatException or
            // NotSupportedException. The extension test is case-insensitive through ToUpper.
            if (String.IsNullOrEmpty(path))
            {
                errorMessage = "audioFilePath is null";
                Debugging.TRACE_EVENT(TraceEventType.Warning, LogFilter.Rtp, className + methodName + ": " + errorMessage);
                throw new ArgumentNullException(errorMessage);
            }
            bool exists = File.Exists(path);

            if (!exists)
            {
                errorMessage = "File path does not exist: " + path;
                Debugging.TRACE_EVENT(TraceEventType.Warning, LogFilter.Rtp, className + methodName + ": " + errorMessage);
                throw new FileNotFoundException(errorMessage);
            }

            if (path.ToUpper().EndsWith(".MP3"))
            {
                MpegFrameInfo frame = null;
                // Any exception while reading the first MPEG header is traced and turned into a
                // FormatException.
                try
                {
                    frame = new MpegFrameInfo(path);        // opens the file
                    frame.ReadFirstHeader();
                }
                catch (Exception err)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, LogFilter.Rtp, className + methodName + ": " + err.Message);
                    frame = null;
                }
                if (frame == null)
                {
                    throw new FormatException("Invalid mp3 format");
                }

                return;
            }

            if (path.ToUpper().EndsWith(".WAV"))
            {
                WaveFileInfo wav = null;
                try
                {
                    wav = new WaveFileInfo(path);
                }
                catch (Exception err)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, LogFilter.Rtp, className + methodName + ": " + err.Message);
                    wav = null;
                }
                if (wav == null)
                {
                    throw new FormatException("Invalid wav format");
                }

                string fileInfo = wav.ToString();
                string filename = wav.FileName.Substring(wav.FileName.LastIndexOf('\\') + 1);
                // The reasons are appended to this prefix one by one, each ending with a comma or
                // a period.
                errorMessage = "Cannot stream " + filename + ". The following audio format not supported: " + fileInfo + " because";

                bool formatError = false;
                switch (wav.CompressionCode)
                {
                    case CompressionCodeType.μ_law:
                        if (wav.NumberOfChannels != 1)
                        {
                            formatError = true;
                            errorMessage += " the channel count is not Mono,";
                        }
                        if (wav.BytesPerSample != 1)
                        {
                            formatError = true;
                            errorMessage += " the bits per sample is not 8 bit,";
                        }
                        // Only 8000 and 24000 Hz pass this test; any other rate adds the rate
                        // reason.
                        if ((wav.SampleRate != 8000) && (wav.SampleRate != 24000))
                        {
                            formatError = true;
                            errorMessage += " the sample rate must be 8kHz or 22.05kHz (for μ-law).";
                        }
                        break;

                    case CompressionCodeType.a_law:
                        if (wav.NumberOfChannels != 1)
                        {
                            formatError = true;
                            errorMessage += " the channel count is not Mono,";
                        }
                        if (wav.BytesPerSample != 1)
                        {
                            formatError = true;
                            errorMessage += " the bits per sample is not 8 bit,";
                        }
                        if ((wav.SampleRate != 8000) && (wav.SampleRate != 24000))
                        {
                            formatError = true;
                            errorMessage += " the sample rate must be 8kHz or 22.05kHz (for a-law).";
                        }
                        break;

                    case CompressionCodeType.PCM:
                        // The PCM sample rate decides the required channel count. 8000 or 24000 Hz
                        // must be mono; 44100 or 48000 Hz must be stereo. Both need 2 bytes per
                        // sample.
                        if ((wav.SampleRate == 8000) || (wav.SampleRate == 24000))
                        { // Mono
                            if (wav.NumberOfChannels != 1)
                            {
                                formatError = true;
                                errorMessage += " the channel count is not Mono,";
                            }
                            if (wav.BytesPerSample != 2)
                            {
                                formatError = true;
                                errorMessage += " the bits per sample is not 16 bit,";
                            }
                        }
                        else if ((wav.SampleRate == 44100) || (wav.SampleRate == 48000))
                        { // Stereo
                            if (wav.NumberOfChannels != 2)
                            {
                                formatError = true;
                                errorMessage += " the channel count is not Stereo,";
                            }
                            if (wav.BytesPerSample != 2)
                            {
                                formatError = true;
                                errorMessage += " the bits per sample is not 16 bit,";
                            }
                        }
                        else
                        {
                            formatError = true;
                            errorMessage += " the sample rate must be 8kHz, 24kHz, 44.1kHz, or 48kHz (for PCM).";
                        }
                        break;

                    case CompressionCodeType.MPEG:
                        errorMessage += " the compression type is not supported.";
                        formatError = true;
                        break;

                    case CompressionCodeType.Experimental:
                        errorMessage += " the compression type is not supported.";
                        formatError = true;
                        break;

                    case CompressionCodeType.GSM_6_10:
                        errorMessage += " the compression type is not supported.";
                        formatError = true;
                        break;

                    case CompressionCodeType.IMA_ADPCM:
                        errorMessage += " the compression type is not supported.";
                        formatError = true;
                        break;

                    case CompressionCodeType.ITU_G_721_ADPCM:
                        errorMessage += " the compression type is not supported.";
                        formatError = true;
                        break;

                    case CompressionCodeType.Microsoft_ADPCM:
                        errorMessage += " the compression type is not supported.";
                        formatError = true;
                        break;

                    case CompressionCodeType.Unknown:
                        errorMessage += " the compression type is not supported.";
                        formatError = true;
                        break;

                    case CompressionCodeType.Yamaha_ADPCM:
                        errorMessage += " the compression type is not supported.";
                        formatError = true;
                        break;
                    default:
                        errorMessage += " the compression type is not supported.";
                        formatError = true;
                        break;
                }
                if (formatError)
                {
                    // A trailing comma becomes a period. For example, a stereo 16-bit 8 kHz μ-law
                    // file collects "not Mono, ... not 8 bit," and ends with "not 8 bit."
                    if (errorMessage.EndsWith(","))
                    {
                        errorMessage = errorMessage.Remove(errorMessage.LastIndexOf(','));
                        errorMessage += ".";
                    }
                    Debugging.TRACE_EVENT(TraceEventType.Warning, LogFilter.Rtp, className + methodName + ": " + errorMessage);
                    throw new NotSupportedException(errorMessage);
                }
            }
            else
            {
                // Any extension other than .mp3 or .wav is rejected here, after the existence
                // check has passed.
                errorMessage = "Invalid audio file format: " + path;
                Debugging.TRACE_EVENT(TraceEventType.Warning, LogFilter.Rtp, className + methodName + ": " + errorMessage);
                throw new NotSupportedException(errorMessage);
            }

         }

        public override void Open()
        {
            string methodName = "::Open()";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);
            string tmpMsg;

            try
            {
                tmpMsg = "Opening" + AudioFilePath;
                Debugging.TRACE_EVENT(TraceEventType.Information, LogFilter.EventHandling, className + methodName + tmpMsg);

                // Opens a fresh read stream on the current path. Only FileNotFoundException is
                // caught, and in that case Open returns without calling base.Open or Reset.
                InputStream = File.OpenRead(AudioFilePath);
            }
            catch (FileNotFoundException)
            {
                if (InputStream != null)
                {
                    InputStream.Close();
                    InputStream = null;
                }
                tmpMsg = "File not found: " + AudioFilePath;
                Debugging.TRACE_EVENT(TraceEventType.Error, LogFilter.Error, className + methodName + tmpMsg);
                return;
            }

            // Builds a record-name prefix from the file name after the last backslash, e.g.
            // "File_song.wav_".
            RecordFileName = "File_" + AudioFilePath.Substring(AudioFilePath.LastIndexOf("\\") + 1) + "_";

            base.Open();

            // Reset runs after base.Open so the stream is rewound to the first frame or to the WAV
            // data start before notification counts are computed.
            Reset();
            int sampleNotificationCount = 0;
            if (RtpPayload == RtpPayloadType.MPEG)
            {
                // Frames per second times bytes per frame gives bytes per second, and a quarter of
                // that is the notification count. For example, 26 ms frames of 418 bytes give
                // about 16077 bytes/s, so the count is 4019.
                double blocksPerSecond = 1000.0 / Mp3FileInfo.FrameDuration;
                blocksPerSecond *= Mp3FileInfo.FrameLengthInBytes;
                sampleNotificationCount = (int)(blocksPerSecond / 4);
                tmpMsg = ": RtpPayload: " + RtpPayload.ToString() +
                             ", SampleRate: " + Mp3FileInfo.SampleRate.ToString() +
                             ", ChannelMode: " + Mp3FileInfo.ChannelMode.ToString() +
                             ", AverageBytesPerSecond: " + AverageBytesPerSecond.ToString() +
                             ", FrameSize: " + FrameSize.ToString() +
                             ", BlockAlign: " + BlockAlign.ToString() +
                             ", RtpTimeStamp: " + RtpTimeStamp.ToString() +
                             ", FramePosition: " + FramePosition.ToString() +
                             ", AudioFramesSent: " + AudioFramesSent.ToString();
            }
            if (RtpPayload != RtpPayloadType.MPEG)
            {
                // For WAV the count is a quarter second of samples across all channels. For
                // example, 44100 Hz stereo gives 11025 × 2 = 22050.
                sampleNotificationCount = (int)(WavFileInfo.SampleRate / 4);
                sampleNotificationCount *= WavFileInfo.NumberOfChannels;
                tmpMsg = ": RtpPayload: " + RtpPayload.ToString() +
                 ", FrameSize: " + FrameSize.ToString() +
                 ", BlockAlign: " + BlockAlign.ToString() +
                 ", RtpTimeStamp: " + RtpTimeStamp.ToString() +
                 ", FramePosition: " + FramePosition.ToString() +
                 ", AudioFramesSent: " + AudioFramesSent.ToString();
            }
            SampleAggregator.NotificationCount = sampleNotificationCount;

            Debugging.TRACE_EVENT(TraceEventType.Start, LogFilter.EventDetails, className + methodName + tmpMsg);
        }

        public override void Reset()
        {
            string methodName = "::Reset";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            // For MP3 the stream is rewound and the reader is created on first use, then reset,
            // before the base state is cleared.
            if (RtpPayload == RtpPayloadType.MPEG)
            {
                InputStream.Seek(0, SeekOrigin.Begin);

                if (Mp3FileInfo == null)
                {
                    Mp3FileInfo = new Mp3Reader(InputStream);
                }
                Mp3FileInfo.ResetStream();
            }

            base.Reset();

            if (RtpPayload != RtpPayloadType.MPEG)
            {
                // WAV playback starts at the audio data offset so the RIFF header bytes are never
                // sent as audio.
                FramePosition = WavFileInfo.AudioStartIndex;
                string strDuration = String.Format(", duration: {0:f2} sec", WavFileInfo.Duration);
                string message = ": " + AudioFilePath + 
                                strDuration + 
                                String.Format(", " + WavFileInfo.RiffType + ": " + WavFileInfo.WavFileDescriptionString);
                Debugging.TRACE_EVENT(TraceEventType.Information, LogFilter.EventHandling, className + methodName + message);
            }

            // The final seek puts InputStream at FramePosition for both formats, and DataReady
            // then marks the stream as ready to read.
            InputStream.Seek(FramePosition, SeekOrigin.Begin);
            DataReady = true;
        }

        /// <summary>
        /// Close the Audio stream
        /// </summary>
        public override void Close()
        {
            string methodName = "::Close";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);
            // When no stream is open, Close returns at once and leaves Mp3FileInfo as it is.
            if (InputStream == null)
            {
                return;
            }

            string message = ": RtpPayload: " + RtpPayload.ToString() +
                ", RtpTimeStamp: " + RtpTimeStamp.ToString() +
                ", FramePosition: " + FramePosition.ToString() +
                ", AudioFramesSent: " + AudioFramesSent.ToString();
            Debugging.TRACE_EVENT(TraceEventType.Stop, LogFilter.Stream, className + methodName + message);

            // The base stream is closed before the MP3 reader that wraps it is closed and
            // disposed.
            base.Close();

            if (Mp3FileInfo != null)
            {
                Mp3FileInfo.Close();
                Mp3FileInfo.Dispose();
                Mp3FileInfo = null;
                GC.Collect();
            }
        }

        public override void Dispose()
        {
            string methodName = "::Dispose";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);
            // Base resources are released first, then the MP3 reader. The WAV info is dropped so
            // nothing format-specific is left.
            base.Dispose();

            if (Mp3FileInfo != null)
            {
                Mp3FileInfo.Dispose();
                Mp3FileInfo = null;
                GC.Collect();
            }
            WavFileInfo = null;
        }

        #endregion

        #region protected Methods

        public override void WriteXml(XmlWriter writer)
        {
            string methodName = "::WriteXml";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);
            // The base fields are written first, then the path element that ParseXml reads back
            // through the AudioFilePath setter.
            base.WriteXml(writer);
            base.WriteString(writer, XML_AudioFilePath, AudioFilePath);
        }

        /// <summary>
        /// Valid only for MPEG
        /// </summary>
        protected override Mp3Frame ReadNextMp3Frame(byte[] output, int outputOffset)
        {
            string methodName = "::ReadNextMp3Frame";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            // A null frame means no further frame could be read. Sizes are then zeroed and
            // Position is moved to Length, marking the stream as exhausted.
            Mp3Frame frame = Mp3FileInfo.ReadNextFrame(output, outputOffset);

            if (frame == null)
            {
                ReadLength = 0;
                FrameSize = 0;
                Position = Length;
            }
            else
            {
                ReadLength = frame.FrameLength;
                FrameSize = ReadLength;
            }

            return frame;
        }

        protected override void UpdateTimeStamp()
        {
            string methodName = "::UpdateTimeStamp";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            if (RtpPayload == RtpPayloadType.MPEG)
            {
                // Timestamp is increased with each sample written
                int sampleCount = Mp3FileInfo.SampleCount;
                int sampleRate = Mp3FileInfo.SampleRate;
                ChannelMode channelMode = Mp3FileInfo.ChannelMode;

                double mediaSampleCount = sampleCount * 90000L;
                int numberOfChannels = 2;
                if (channelMode == ChannelMode.Mono)
                {
                    numberOfChannels = 1;
                }
                // Adding half the sample rate before truncation rounds to the nearest tick, in
                // mono as in stereo.
                double timeStampDelta = (mediaSampleCount + (double)sampleRate / 2) / sampleRate;

                // The delta is traced only when it changes, which keeps the per-frame trace quiet
                // for files with a constant frame shape.
                if (RtpTimeStampDelta != (uint)timeStampDelta)
                {
                    RtpTimeStampDelta = (uint)timeStampDelta;
                    Debugging.TRACE_EVENT(TraceEventType.Information, LogFilter.EventHandling, className + methodName + ": RtpTimeStampDelta: " + RtpTimeStampDelta.ToString() + " sampleRate: " + sampleRate.ToString() + " numberOfChannels: " + numberOfChannels.ToString());
                }
                RtpTimeStamp += RtpTimeStampDelta;
            }
            else
                base.UpdateTimeStamp();
        }

        protected override void UpdateFrameDuration()
        {
            string methodName = "::UpdateFrameDuration";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            if (RtpPayload == RtpPayloadType.MPEG)
            {
                // MP3 frames carry their own duration; other payloads use the base calculation.
                FrameDuration = Mp3FileInfo.FrameDuration;
            }
            else
                base.UpdateFrameDuration();
        }

        /// <summary>
        /// InitializeProperties - initializes all properties 
        /// </summary>
        protected override void InitializeProperties()
        {
            string methodName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            base.InitializeProperties();

            // Tells the base XML reader which end element closes this object's data.
            ReadXmlEndElementName = className;

            Mp3FileInfo = null;

            WavFileInfo = null;
            // variables
            audioFilePath = String.Empty;
        }

        /// <summary>
        /// sets the supporting variables to zero or empty, based on the rtpPayload value
        /// </summary>
        protected override void HandleRtpPayloadChanged()
        {
            string methodName = "::setRtpPayload";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            switch (RtpPayload)
            {
                // For MP3 the frame values come from the reader's current frame. BlockAlign is 1
                // because frames are byte-sized, and the byte rate is the bit rate divided by 8.
                case RtpPayloadType.MPEG:
                    // FrameSize is different for each mp3 frame
                    FrameSize = Mp3FileInfo.FrameLengthInBytes;
                    FrameDuration = Mp3FileInfo.FrameDuration;
                    BlockAlign = 1;
                    AverageBytesPerSecond = (int)(Mp3FileInfo.BitRate / 8);

                    // UpdateTimeStamp is called here only to compute RtpTimeStampDelta. The
                    // timestamp it advances is reset to 0 right after.
                    UpdateTimeStamp();

                    RtpTimeStamp = 0;
                    TotalSeconds = Mp3FileInfo.TotalSeconds();

                    int numberOfChannels = 2;
                    if (Mp3FileInfo.ChannelMode == ChannelMode.Mono)
                    {
                        numberOfChannels = 1;
                    }
                    // Any existing decompressor is released when switching to MP3 payload.
                    if (decompressor != null)
                    {
                        decompressor.Dispose();
                        decompressor = null;
                    }
                    return;

                // Each WAV payload sets a fixed frame size, block alignment and byte rate. For
                // μ-law at 8 kHz, 800 bytes at 8000 bytes/s is 100 ms per frame.
                case RtpPayloadType.μ_law:
                    FrameSize = 800;
                    BlockAlign = 1;
                    AverageBytesPerSecond = 8000;
                    break;

                case RtpPayloadType.μ_law8bitMono24kHz:
                    FrameSize = 1200;
                    BlockAlign = 1;
                    AverageBytesPerSecond = 24000;
                    break;

                case RtpPayloadType.a_law:
                    FrameSize = 800;
                    BlockAlign = 1;
                    AverageBytesPerSecond = 8000;
                    break;

                case RtpPayloadType.a_law8bitMono24kHz:
                    FrameSize = 1200;
                    BlockAlign = 1;
                    AverageBytesPerSecond = 24000;
                    break;

                case RtpPayloadType.PCM16bitBigEndianMono8kHz:
                    FrameSize = 800;
                    BlockAlign = 2;
                    AverageBytesPerSecond = 16000;
                    break;

                case RtpPayloadType.PCM16bitBigEndianMono24kHz:
                    FrameSize = 600;
                    BlockAlign = 2;
                    AverageBytesPerSecond = 48000;
                    break;

                case RtpPayloadType.PCM16bitBigEndianStereo48kHz:
                    FrameSize = 1200;
                    BlockAlign = 4;
                    AverageBytesPerSecond = 192000;
                    break;

                case RtpPayloadType.PCM:
                    FrameSize = 1200;
                    BlockAlign = 4;
                    AverageBytesPerSecond = 176400;
                    break;

                // An unknown payload tears everything down, including the path, the readers and
                // the stream. It returns before the duration formula below, so there is no
                // division by a zero byte rate.
                default:
                    // RtpPayloadType.unknown:
                    audioFilePath = String.Empty;

                    if (Mp3FileInfo != null)
                    {
                        Mp3FileInfo.Dispose();
                    }
                    WavFileInfo = null;
                    FrameDuration = 0;
                    RtpTimeStamp = 0;
                    RtpTimeStampDelta = 0;
                    FrameDuration = 0;
                    FramePosition = 0;
                    AudioFramesSent = 0;
                    FrameSize = 0;
                    if (InputStream != null)
                    {
                        InputStream.Dispose();
                    }
                    InputStream = null;
                    BlockAlign = 0;
                    DataReady = false;
                    return;
            }

            // All the other paylod types apply to input from a wav file where samples are not timestamped
            // So we calculate the duration based on the datareate and the number of frame sizes sent
            // This method is not precise -sonce we dont send a full frame toward the end
            FrameDuration = ((double)FrameSize * 1000) / AverageBytesPerSecond;

            // The timestamp step is samples per frame, counting each block as one sample. For
            // example, 16-bit mono 8 kHz gives 800 / 2 = 400, and 16-bit stereo 48 kHz gives 1200
            // / 4 = 300.
            RtpTimeStampDelta = (uint)(FrameSize / BlockAlign);

            if (WavFileInfo != null)
            {
                TotalSeconds = WavFileInfo.Duration;
            }
            // The base UpdateTimeStamp may change the delta. It is recomputed afterward, and the
            // timestamp is zeroed, so playback starts at 0 with the table-derived step.
            UpdateTimeStamp();

            RtpTimeStampDelta = (uint)(FrameSize / BlockAlign);

            RtpTimeStamp = 0;
        }


        protected override void ParseXml(XmlReader reader)
        {
            string methodName = "::ParseXml";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            string text = String.Empty;
            switch (reader.Name)
            {
                case XML_AudioFilePath:
                    text = GetXmlText(reader);
                    // The value goes through the property setter, so loading XML validates the
                    // file and opens it just as a direct assignment would.
                    AudioFilePath = text;
                    Debugging.TRACE_EVENT(TraceEventType.Information, LogFilter.Method, className + methodName + ": " + reader.Name + ": " + text);
                    break;

                default:
                    base.ParseXml(reader);
                    break;
            }
        }

        protected override void ToHashtable(Hashtable hashtable)
        {
            string methodName = "::ToHashtable";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            base.ToHashtable(hashtable);
            // Hashtable.Add throws if the key already exists, so the base must not add an entry
            // under the same name.
            hashtable.Add(XML_AudioFilePath, AudioFilePath);
        }

        protected override void FromHashtable(DictionaryEntry entry)
        {
            string methodName = "::FromHashtable";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            switch ((string)entry.Key)
            {
                case XML_AudioFilePath:
                    // Like ParseXml, this routes through the setter, so restoring from a hashtable
                    // reopens and validates the file.
                    AudioFilePath = (string)entry.Value;
                    break;
                default:
                    base.FromHashtable(entry);
                    break;
            }
        }
        #endregion

        #endregion

        #region private Methods

        /// <summary>
        /// sets the newAudioFileName based on the extentsion, all others are ignored
        /// if the new audio file name is invalid, the rtpPayload is set to uknown
        /// and audioFilePath is empty string
        /// </summary>
        private void setAudioFilePath(string newAudioFileName)
        {
            string methodName = "::setAudioFilePath";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogFilter.Method, className + methodName);

            // A null or empty path clears the source by switching the payload to unknown.
            if ( newAudioFileName == string.Empty || newAudioFileName == null )
            {
                RtpPayload = RtpPayloadType.unknown;
                return;
            }

            // error could be thrown:
            AssertAudioFilePath(newAudioFileName);

            // all-Close
            Close();

            //Initialize
            audioFilePath = String.Empty;
            Mp3FileInfo = null;
            WavFileInfo = null;

            if (newAudioFileName.ToUpper().EndsWith(".MP3"))
            {
                audioFilePath = newAudioFileName;
                try
                {
                    // AudioFilePath now returns the new value, because the field was just
                    // assigned. If the open fails, the payload switch to unknown clears the field
                    // again.
                    InputStream = File.OpenRead(AudioFilePath);
                }
                catch (FileNotFoundException)
                {
                    if (InputStream != null)
                    {
                        InputStream.Close();
                        InputStream = null;
                    }
                    Debugging.TRACE_EVENT(TraceEventType.Error, LogFilter.Error, className + methodName + ": File not found: " + AudioFilePath);
                    RtpPayload = RtpPayloadType.unknown;
                    return;
                }

                if (InputStream == null)
                {
                    RtpPayload = RtpPayloadType.unknown;
                    return;
                }

                if (Mp3FileInfo != null)
                {
                    Mp3FileInfo.Dispose();
                    Mp3FileInfo = null;
                    GC.Collect();
                }

                // The MP3 reader wraps the stream just opened. WavFileInfo is then cleared so only
                // the MP3 info is active when the payload is set.
                Mp3FileInfo = new Mp3Reader(InputStream);

                WavFileInfo = null;
                
                // setting payload type will fill-in the rest
                RtpPayload = RtpPayloadType.MPEG;

                return;
            }

            if (newAudioFileName.ToUpper().EndsWith(".WAV"))
            {
                Mp3FileInfo = null;

                WavFileInfo = new WaveFileInfo(newAudioFileName);

                string fileInfo = WavFileInfo.ToString();
                string errorMessage = string.Empty;
                RtpPayloadType newRtpPayload = RtpPayloadType.unknown;

                // This byte rate comes from the file header. For every supported payload,
                // HandleRtpPayloadChanged assigns its own table value.
                AverageBytesPerSecond = (int)WavFileInfo.AverageBytesPerSecond;

                switch (WavFileInfo.CompressionCode)
                {
                    case CompressionCodeType.μ_law:
                        // Channels, sample size and rate must match one combination exactly. Any
                        // other combination sets the payload to unknown and throws
                        // NotSupportedException.
                        if ((WavFileInfo.NumberOfChannels == 1) && (WavFileInfo.BytesPerSample == 1) && (WavFileInfo.SampleRate == 8000))
                        {
                            newRtpPayload = RtpPayloadType.μ_law;
                        }
                        else if ((WavFileInfo.NumberOfChannels == 1) && (WavFileInfo.BytesPerSample == 1) && (WavFileInfo.SampleRate == 24000))
                        {
                            newRtpPayload = RtpPayloadType.μ_law8bitMono24kHz;
                        }
                        else
                        {
                            RtpPayload = RtpPayloadType.unknown;
                            errorMessage = fileInfo + " is not supported." + Environment.NewLine + "Use μ-law, 8bit, Mono, 8kHz or 22.05kHz format.";
                            throw new NotSupportedException(errorMessage);
                        } 
                        break;

                    case CompressionCodeType.a_law:
                        if ((WavFileInfo.NumberOfChannels == 1) && (WavFileInfo.BytesPerSample == 1) && (WavFileInfo.SampleRate == 8000))
                        {
                            newRtpPayload = RtpPayloadType.a_law;
                        }
                        else if ((WavFileInfo.NumberOfChannels == 1) && (WavFileInfo.BytesPerSample == 1) && (WavFileInfo.SampleRate == 24000))
                        {
                            newRtpPayload = RtpPayloadType.a_law8bitMono24kHz;
                        }
                        else
                        {
                            RtpPayload = RtpPayloadType.unknown;
                            errorMessage = fileInfo + " is not supported." + Environment.NewLine + "Use a-law, 8bit, Mono, 8kHz or 24kHz format.";
                            throw new NotSupportedException(errorMessage);
                        }
                        break;

                    case CompressionCodeType.PCM:
                        if ((WavFileInfo.NumberOfChannels == 1) && (WavFileInfo.BytesPerSample == 2) && (WavFileInfo.SampleRate == 8000))
                        {
                            newRtpPayload = RtpPayloadType.PCM16bitBigEndianMono8kHz;
                        }
                        else if ((WavFileInfo.NumberOfChannels == 1) && (WavFileInfo.BytesPerSample == 2) && (WavFileInfo.SampleRate == 24000))
                        {
                            newRtpPayload = RtpPayloadType.PCM16bitBigEndianMono24kHz;
                        }
                        else if ((WavFileInfo.NumberOfChannels == 2) && (WavFileInfo.BytesPerSample == 2) && (WavFileInfo.SampleRate == 48000))
                        {
                            newRtpPayload = RtpPayloadType.PCM16bitBigEndianStereo48kHz;
                        }
                        else if ((WavFileInfo.NumberOfChannels == 2) && (WavFileInfo.BytesPerSample == 2) && (WavFileInfo.SampleRate == 44100))
                        {
                            newRtpPayload = RtpPayloadType.PCM;
                        }
                        else
                        {
                            RtpPayload = RtpPayloadType.unknown;
                            errorMessage = fileInfo + " is not supported." + Environment.NewLine + "Use PCM, 16bit, Mono, 8kHz or 24kHz format, or PCM, 16bit, Stereo, 44.1kHz or 48kHz format.";
                            throw new NotSupportedException(errorMessage);
                        }
                        break;

                    // Any codec other than μ-law, a-law or PCM is rejected. The WAV info is
                    // cleared, but the payload is left unchanged.
                    default:
                        errorMessage = fileInfo + " is not supported.";
                        WavFileInfo = null;
                        throw new NotSupportedException(errorMessage);
                }

                // The path is stored only after the format has been accepted, so a rejected WAV
                // never becomes the current path.
                audioFilePath = newAudioFileName;
                TotalSeconds = WavFileInfo.Duration;
                UnCompandedRtpPayload = newRtpPayload;
                // setting payload type will fill-in the rest
                RtpPayload = newRtpPayload;

                return;
            }
            // Any other extension clears the source and throws. AssertAudioFilePath normally
            // rejects such paths before this point.
            RtpPayload = RtpPayloadType.unknown;
            string message = "Unknown audio format." + Environment.NewLine + "Use MP3, PCM, 16bit, Mono, 8kHz or 24kHz format, or PCM, 16bit, Stereo, 44.1kHz or 48kHz format.";
            throw new NotSupportedException(message);
        }

        #endregion
    }
}
