using System;
using System.Linq;

using System.Diagnostics;

using System.ComponentModel;
using System.IO;
using CommonLibrary;
using NAudio.Wave;
using NAudio.Telvotec.RtpFault;
using NAudio.Telvotec.mp3info;

namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// Input source that receives a live MP3 stream from Url through a NetworkAudioStreamListener.
    /// Frame size, duration and RTP timing follow the MP3 frame info the listener reports, which is
    /// only known once data has arrived.
    /// </summary>
    public class AudioInputNetworkStream : AudioInputStream
    {
        private const string className = "AudioInputNetworkStream";

        /// <summary>
        /// Set when the listener buffer reaches 50% full and cleared when it falls below. The
        /// warning is therefore logged once per crossing, not on every fill-level change.
        /// </summary>
        private bool bufferGettingFull = false;

        /// <summary>
        /// Held by Open and by the listener's frame-info handling, so their Resets never overlap.
        /// </summary>
        private readonly object resetLock = new object();

        private NetworkAudioStreamListener networkAudioStreamListener;
        private EventHandler<WaveInEventArgs> eventHandlerDataAvailable;
        private PropertyChangedEventHandler eventHandlerPropertyChanged;

        private byte[] inputBuffer = null;

        public string Url
        { get; set; }

        /// <summary>
        /// Null until the listener has parsed enough of the stream to report frame info. Callers
        /// must handle null before the first data arrives.
        /// </summary>
        protected Mp3FrameInfo Mp3FileInfo
        {
            get
            {
                if (networkAudioStreamListener == null)
                    return null;
                return networkAudioStreamListener.Mp3FileInfo;
            }
        }

        public AudioInputNetworkStream()
            : base()
        {
            string procedureName = "::AudioInputNetworkStream";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName + "()");
        }

        /// <summary>
        /// Both the listener and Url are required. If either is missing, the source is closed
        /// instead of opened. Streaming starts before base.Open so frames can begin arriving while
        /// the rest of the state is prepared; their frame info is applied once Open has reset.
        /// </summary>
        public override void Open()
        {
            string procedureName = "::Open";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            try
            {
                if (networkAudioStreamListener == null)
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                        className + procedureName + ": networkAudioStreamListener == null");
                    this.Close();
                    return;
                }

                if (string.IsNullOrEmpty(this.Url))
                {
                    Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                        className + procedureName + ": Url == null");
                    this.Close();
                    return;
                }

                this.networkAudioStreamListener.Url = this.Url;
                this.networkAudioStreamListener.StartStreaming();


                this.Repeat = true;
                this.RecordFileName = "Network_";

                // Clears the fill-level flag so the 50% warning is logged again for this session.
                this.bufferGettingFull = false;

                this.SampleAggregator.NotificationCount = 3000;

                lock (this.resetLock)
                {
                    base.Open();
                    // Reset runs after base.Open so the input buffer is sized from the FrameSize that
                    // is current at open time.
                    this.Reset();
                }
            }
            catch (Exception excp)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, 2,
                    className + procedureName + ": " + excp.ToString());
                this.Close();
            }
        }

        /// <summary>
        /// Close this audio input device.
        /// </summary>
        public override void Close()
        {
            string procedureName = "::Close";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO, 
                className + procedureName);

            // Never opened or already closed: the data-ready flag is cleared and any streaming
            // stopped, and the base close is skipped.
            if (this.InputStream == null)
            {
                this.DataReady = false;
                if (networkAudioStreamListener != null)
                {
                    networkAudioStreamListener.StopStreaming();
                }
                return;
            }

            string networkStreamSettings = "unknown";
            string compression_Mpeg_Alaw_Ulaw = "unknown";
            string sampleRate = "unknown";
            string channels = "unknown";
            // The logged settings stay "unknown" when the listener has not yet reported frame
            // info. Streaming is still stopped in that case.
            if (networkAudioStreamListener != null)
            {
                if (networkAudioStreamListener.Mp3FileInfo != null)
                {
                    networkStreamSettings = "Network stream";
                    compression_Mpeg_Alaw_Ulaw = networkAudioStreamListener.Mp3FileInfo.MpegLayer.ToString();
                    sampleRate = networkAudioStreamListener.Mp3FileInfo.SampleRate.ToString();
                    channels = networkAudioStreamListener.Mp3FileInfo.ChannelMode.ToString();
                }
                networkAudioStreamListener.StopStreaming();
            }

            string networkStreamInfo = ": RtpPayload: " + this.RtpPayload.ToString() +
                 ", Network Stream settings: " + networkStreamSettings +
                 ", Compression: " + compression_Mpeg_Alaw_Ulaw +
                 ", Sample rate: " + sampleRate +
                 ", Channels: " + channels +
                 ", FrameSize: " + this.FrameSize.ToString() +
                 ", BlockAlign: " + this.BlockAlign.ToString() +
                 ", RtpTimeStamp: " + this.RtpTimeStamp +
                 ", FramePosition: " + this.FramePosition +
                 ", AudioFramesSent: " + this.AudioFramesSent;

            Debugging.TRACE_EVENT(TraceEventType.Stop, Debugging.TC_ON_EXIT,
                className + procedureName + networkStreamInfo);

            base.Close();
        }       /* End of Close */

        /// <summary>
        /// Reset this audio input device.
        /// </summary>
        public override void Reset()
        {
            string procedureName = "::Reset";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            // Base state is reset first, then the previous buffer stream is released before a new
            // one replaces it.
            base.Reset();

            if (this.InputStream != null)
            {
                this.InputStream.Close();
                this.InputStream.Dispose();
            }

            // The buffer holds exactly one frame when uncompanded, otherwise the companding buffer
            // size. After the frame size changes, Reset must run again or the buffer keeps the old
            // length.
            if (this.AudioCompanding == CompandingType.none)
                this.inputBuffer = new byte[this.FrameSize];
            else
                this.inputBuffer = new byte[GetCompandingBufferSize()];       
            this.InputStream = new MemoryStream(this.inputBuffer);
        }

        /// <summary>
        /// Release all of the input device resources.
        /// </summary>
        public override void Dispose()
        {
            string procedureName = "::Dispose";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            // Both listener subscriptions are removed here. The listener reference is then
            // dropped, so later events find it null.
            base.Dispose();

            if (this.networkAudioStreamListener != null)
            {
                if (this.eventHandlerPropertyChanged != null)
                {
                    this.networkAudioStreamListener.PropertyChanged -= this.eventHandlerPropertyChanged;
                    this.eventHandlerPropertyChanged = null;
                }
                if (this.eventHandlerDataAvailable != null)
                {
                    this.networkAudioStreamListener.DataAvailable -= this.eventHandlerDataAvailable;
                    this.eventHandlerDataAvailable = null;
                }

                this.networkAudioStreamListener = null;
            }
        }  /* End of Dispose */

        /// <summary>
        /// Play the last audio stream.
        /// </summary>
        public void PlayLastRecorded()
        {
            string procedureName = "::PlayLastRecorded";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            throw new NotImplementedException();
        } /* End of PlayLastRecorded */


        protected override void InitializeProperties()
        {
            string procedureName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            base.InitializeProperties();

            // The listener is created and both handlers are wired here, so Open relies on
            // InitializeProperties having run first. The handler delegates are kept in fields so
            // they can be unsubscribed later.
            this.networkAudioStreamListener = new NetworkAudioStreamListener();
            this.eventHandlerDataAvailable = this.networkAudioStreamListener_DataAvailable;
            this.networkAudioStreamListener.DataAvailable += eventHandlerDataAvailable;

            this.eventHandlerPropertyChanged = this.networkAudioStreamListener_PropertyChanged;
            this.networkAudioStreamListener.PropertyChanged += this.eventHandlerPropertyChanged;

            // The payload defaults to MPEG. The MPEG-specific values are filled in later, once the
            // stream's frame info is known.
            this.RtpPayload = RtpPayloadType.MPEG;
        } /* End of InitializeProperties */


        /// <summary>
        /// Read an MP3 frame from the network stream and put
        /// that into the input buffer.
        /// </summary>
        /// <param name="output"></param>
        /// <param name="outputOffset"></param>
        /// <returns></returns>
        protected override Mp3Frame ReadNextMp3Frame(byte[] output, int outputOffset)
        {
            string procedureName = "::ReadNextMp3Frame";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            // A missing listener is a hard error here, unlike in Open, where it only closes the
            // source.
            if (this.networkAudioStreamListener == null)
            {
                throw new InvalidOperationException("networkAudioStreamListener == null");
            }

            if (this.Mp3FileInfo == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, 2,
                    className + procedureName + ": Mp3FileInfo == null");
            }

            // A null frame leaves the output untouched. Otherwise FrameLength bytes are written at
            // outputOffset, so the output needs that much room past the offset.
            Mp3Frame frame = networkAudioStreamListener.ReadNextMp3Frame();
            if (frame != null)
            {
                Array.Copy(frame.RawData, 0, output, outputOffset, frame.FrameLength);
            }

            return frame;
        }


        /// <summary>
        /// Update the RTP timestamp from the MP3 frame info, or let
        /// the base class do it for other payload types.
        /// </summary>
        protected override void UpdateTimeStamp()
        {
            string procedureName = "::UpdateTimeStamp";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            if (this.RtpPayload != RtpPayloadType.MPEG)
            {
                base.UpdateTimeStamp();
                return;
            }

            if (this.Mp3FileInfo == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, 2,
                    className + procedureName + ": Mp3FileInfo == null");
                return;
            }

            int sampleCount,
                sampleRate;
            // Calculate the RTP timestamp from the frame's sample count
            // and sample rate, scaled to the 90 kHz RTP clock.
            sampleCount = this.Mp3FileInfo.SampleCount;
            sampleRate = this.Mp3FileInfo.SampleRate;

            // The sample count is scaled to the 90 kHz RTP clock. Adding sampleRate/2 before
            // dividing rounds the result, in mono as in stereo. Example: 1152 samples at 44100 Hz
            // gives (103680000 + 22050) / 44100 = 2351.5, truncated to 2351.
            double mediaSampleCount = sampleCount * (double)90000;

            this.RtpTimeStamp += (uint)(
                (mediaSampleCount + sampleRate / 2.0) / sampleRate);
        } /* End of UpdateTimeStamp */


        /// <summary>
        /// Update the frame duration from the MP3 frame info, or let
        /// the base class do it for other payload types.
        /// </summary>
        protected override void UpdateFrameDuration()
        {
            string procedureName = "::UpdateFrameDuration";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            if (this.RtpPayload != RtpPayloadType.MPEG)
            {
                base.UpdateFrameDuration();
                return;
            }

            if (this.Mp3FileInfo == null)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, 2,
                    className + procedureName + ": Mp3FileInfo == null");
                return;
            }

            // Calculate the frame duration that is based on the mp3
            // frame duration.
            double duration = this.Mp3FileInfo.SampleCount * 1000;
            duration /= this.Mp3FileInfo.SampleRate;
            this.FrameDuration = duration;
        } /* End of UpdateFrameDuration */

        /// <summary>
        /// The RtpPayload property has changed so then do any other
        /// property changes dependent on RtpPayload.
        /// This method is virtual, so large streams, such as streams
        /// from an audio file, can update the RtpPayload property 
        /// slower than a real-time audio stream. An example is setting
        /// RtpPayload to MPEG when just having opend an .mp3 file. It
        /// will take some time read from the stream before know the 
        /// sample count and sample rate values. Also, this reading may
        /// have to occur within a more controlled thread - so that time
        /// can be reserved for handling user input in the UI thread.
        /// </summary>
        protected override void HandleRtpPayloadChanged()
        {
            string procedureName = "::HandleRtpPayloadChanged";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            RtpPayloadType rtpPayload = this.RtpPayload;
            switch (rtpPayload)
            {
                // Without frame info no MPEG timing can be derived. Every counter is zeroed and
                // the input is marked not ready until the info arrives.
                case RtpPayloadType.MPEG:
                    // Set the audio type sent by this object to MPEG.
                    if (this.Mp3FileInfo == null)
                    {
                        this.FrameDuration = 0;
                        this.RtpTimeStamp = 0;
                        this.RtpTimeStampDelta = 0;
                        this.FrameDuration = 0;
                        this.FramePosition = 0;
                        this.AudioFramesSent = 0;
                        this.FrameSize = 0;
                        this.InputStream = null;
                        this.BlockAlign = 0;
                        this.DataReady = false;
                        return;
                    }

                    // BlockAlign 1 means RTP and position arithmetic work in bytes. The average
                    // byte rate is the bit rate divided by 8; for example, 128000 bit/s gives
                    // 16000 bytes/s.
                    this.FrameSize = this.Mp3FileInfo.FrameLength;
                    double frameDuration = this.Mp3FileInfo.SampleCount * 1000;
                    frameDuration /= this.Mp3FileInfo.SampleRate;
                    this.FrameDuration = frameDuration;
                    this.BlockAlign = 1;

                    this.AverageBytesPerSecond = Mp3FileInfo.BitRate / 8;

                    // UpdateTimeStamp is run for its per-frame increment, then the timestamp is
                    // zeroed so the first frame starts at 0.
                    this.UpdateTimeStamp();
                    this.RtpTimeStamp = 0;

                    // This is used for the Acm deccompression of this audio type.
                    if (this.decompressor != null)
                    {
                        this.decompressor.Dispose();
                        this.decompressor = null;
                    }
                    break;
                default:
                    this.FrameDuration = 0;
                    this.RtpTimeStamp = 0;
                    this.RtpTimeStampDelta = 0;
                    this.FrameDuration = 0;
                    this.FramePosition = 0;
                    this.AudioFramesSent = 0;
                    this.FrameSize = 0;
                    this.InputStream = null;
                    this.BlockAlign = 0;
                    this.DataReady = false;
                    break;
            }
        }  /* End of HandleRtpPayloadChanged */

        private void networkAudioStreamListener_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string procedureName = "::networkAudioStreamListener_PropertyChanged";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            // Events can still arrive after Dispose has dropped the listener. In that case the
            // source is just closed.
            if (this.networkAudioStreamListener == null)
            {
                // There is no audio input device.
                Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                    className + procedureName + ": no audio input device acquired.");
                this.Close();
                this.networkAudioStreamListener = null;
                return;
            }

            switch (e.PropertyName)
            {
                case "Mp3FileInfo":
                    if (this.Mp3FileInfo == null)
                        break;

                    Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                        className + procedureName + ": Mp3FileInfo");

                    lock (this.resetLock)
                    {
                        // When the payload is already MPEG, assigning it again might not rerun the
                        // dependent setup, so the handler is called directly. Either way the MPEG
                        // values are recalculated from the new frame info.
                        this.UnCompandedRtpPayload = RtpPayloadType.MPEG;
                        if (this.RtpPayload == RtpPayloadType.MPEG)
                            this.HandleRtpPayloadChanged();
                        else
                            this.RtpPayload = RtpPayloadType.MPEG;

                        // Reset resizes the input buffer to the frame size just derived.
                        this.Reset();
                    }
                    break;
                case "BufferedData":
                    break;
                case "BufferPercentFull":
                    if (networkAudioStreamListener.BufferPercentFull >= 50)
                    {
                        if (!this.bufferGettingFull)
                        {
                            this.bufferGettingFull = true;
                            Debugging.TRACE_EVENT(TraceEventType.Critical, 8,
                                className + procedureName + 
                                ": BufferPercentFull: " + networkAudioStreamListener.BufferPercentFull.ToString("F"));
                        }
                    }
                    else
                    {
                        if (this.StreamIsOpen)
                        {
                            if (this.bufferGettingFull)
                            {
                                this.bufferGettingFull = false;
                                Debugging.TRACE_EVENT(TraceEventType.Warning, 4,
                                    className + procedureName + 
                                    ": BufferPercentFull: " + networkAudioStreamListener.BufferPercentFull.ToString("F"));
                            }
                            // The stream has ended once the listener has stopped and the buffer is
                            // drained. Only then is the open source closed, so buffered audio is
                            // still played out.
                            if ((!networkAudioStreamListener.IsListening) && (networkAudioStreamListener.BufferPercentFull <= 0))
                            {
                                Debugging.TRACE_EVENT(TraceEventType.Critical, 8,
                                    className + procedureName + 
                                    ": IsListening == false && this.StreamIsOpen == true && BufferPercentFull <= 0");
                                this.Close();
                            }
                        }
                    }
                    break;
                case "BufferCapacity":
                    Debugging.TRACE_EVENT(TraceEventType.Critical, 8,
                        className + procedureName + 
                        ": BufferCapacity: " + networkAudioStreamListener.BufferCapacity.ToString());
                    break;
                case "IsListening":
                    // Same end-of-stream test as for the fill level. Whichever event comes last
                    // triggers the close.
                    if (this.StreamIsOpen)
                    {
                        if (!networkAudioStreamListener.IsListening
                            && networkAudioStreamListener.BufferPercentFull <= 0)
                        {
                            Debugging.TRACE_EVENT(TraceEventType.Critical, 8,
                                className + procedureName + 
                                ": IsListening == false && this.StreamIsOpen == true && BufferPercentFull <= 0");
                            this.Close();
                        }
                    }
                    break;
                default: // unknown event raised.
                    break;
            }
        } /* End of networkAudioStreamListener_PropertyChanged */

        /// <summary>
        /// Handle getting new audio data.
        /// </summary>
        private void networkAudioStreamListener_DataAvailable(object sender, WaveInEventArgs e)
        {
            string procedureName = "::networkAudioStreamListener_DataAvailable";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            // Only the first data after the input was marked not ready applies the frame info.
            // Later data is ignored here, since DataReady stays true until something resets it.
            lock (this.resetLock)
            {
                if (this.DataReady)
                    return;

                // The first data has arrived, so apply the MP3 file info.
                this.networkAudioStreamListener_PropertyChanged(null, new PropertyChangedEventArgs("Mp3FileInfo"));

                this.DataReady = true;
            }
        } /* End of networkAudioStreamListener_DataAvailable */
    } /* End of Class AudioInputNetworkStream */
} /* End of namespace */
