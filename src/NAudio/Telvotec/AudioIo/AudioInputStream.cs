/*
 * Reads fixed-size audio frames from a seekable stream for RTP sending. Along the way it can play
 * them locally, write them to a file and pass sample amplitudes to an aggregator whose peaks are
 * raised as MaximumCalculated. Setting RtpPayload runs HandleRtpPayloadChanged, which sets frame
 * size, block align, byte rate, frame duration and timestamp step. AudioCompanding forces a law
 * payload and routes reads through the down-sampling compand methods. Each ReadAudioFrame fills
 * one frame, zero-pads a short non-MPEG frame at end of stream, then advances duration and
 * timestamp and hands the bytes to the listen and record paths.
 */
using System;
using System.Linq;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Debugging = CommonLibrary.Debugging;
using CommonLibrary.Protocol.JSON;

using System.Runtime.InteropServices;

using NAudio.FileFormats;
using NAudio.FileFormats.Mp3;
using NAudio.Wave;

namespace NAudio.Telvotec.AudioIo{
using Media = System.Media;
using Timers = System.Timers;


    /// <summary>Represents an AudioInputStream</summary>
    [XmlRoot("AudioInputStream")]
    public class AudioInputStream : JsonSerializableBase, IDisposable, IAudioInputStream{
        #region Properties
        /// <summary>
        /// Assigning a different value runs setRtpPayload, which recomputes frame size, block
        /// align, byte rate, duration and timestamp step, and may replace the value again when
        /// companding is on. Assigning the current value does nothing.
        /// </summary>
        [XmlIgnore]
        public RtpPayloadType RtpPayload{
            get{
                return rtpPayload;
            }
            set{
                if (rtpPayload != value){
                    setRtpPayload(value);
                }
            }
        }//END RtpPayload
        /// <summary>
        /// Amount UpdateTimeStamp adds per frame. HandleRtpPayloadChanged sets it to FrameSize /
        /// BlockAlign, e.g. 800 for 8 kHz μ-law and 300 for 1200-byte stereo frames.
        /// </summary>
        [XmlIgnore]
        public uint RtpTimeStampDelta{
            get{
                return rtpTimeStampDelta;
            }
            set{
                if (rtpTimeStampDelta != value){
                    rtpTimeStampDelta = value;
                }
            }
        }//END RtpTimeStampDelta
        /// <summary>
        /// Frame length in milliseconds. A new value goes through setRtpFrameDuration, which clamps
        /// it to the duration of 1200 bytes at AverageBytesPerSecond. UpdateFrameDuration sets it
        /// again after every frame from the bytes actually read.
        /// </summary>
        [XmlIgnore]
        public double FrameDuration{
            get{
                return rtpFrameDuration;
            }
            set{
                if (rtpFrameDuration != value){
                    setRtpFrameDuration(value);
                }
            }
        }//END FrameDuration
        /// <summary>
        /// Bytes per outgoing frame. A new value goes through setRtpFrameSize, which caps it at
        /// AudioOutputStream.MAX_PCM_FRAME_SIZE and recomputes the duration field from whatever
        /// AverageBytesPerSecond holds at that moment.
        /// </summary>
        [XmlIgnore]
        public int FrameSize{
            get{
                return rtpFrameSize;
            }
            set{
                if (rtpFrameSize != value){
                    setRtpFrameSize(value);
                }
            }
        }//END FrameSize
        /// <summary>
        /// Advanced by RtpTimeStampDelta after each completed frame; Reset and InitializeProperties
        /// set it to 0.
        /// </summary>
        [XmlIgnore]
        public uint RtpTimeStamp{
            get{
                return rtpTimeStamp;
            }
            set{
                if (rtpTimeStamp != value){
                    rtpTimeStamp = value;
                }
            }
        }//END RtpTimeStamp
        /// <summary>
        /// Stream offset Reset seeks to. The second constructor stores audioStartIndex here, but
        /// Reset sets it back to 0 before seeking, and Open seeks to 0 whatever it holds.
        /// </summary>
        [XmlIgnore]
        public long FramePosition{get; protected set;}
        [XmlIgnore]
        public int AudioFramesSent{get; set;}
        /// <summary>
        /// Source for every read path. Null means closed: StreamIsOpen reports it, and Position and
        /// Length then return 0, so the read loops do not run. Open and Reset call Seek on it, so
        /// it must be seekable.
        /// </summary>
        [XmlIgnore]
        protected Stream InputStream{get; set;}
        /// <summary>
        /// Bytes per sample frame as set by HandleRtpPayloadChanged: 1 for the 8-bit law payloads,
        /// 2 for mono 16-bit, 4 for stereo 16-bit. ReadAudioFrame picks its byte-handling loop from
        /// it, and RtpTimeStampDelta divides by it.
        /// </summary>
        [XmlIgnore]
        public int BlockAlign{get; protected set;}
        /// <summary>
        /// When true, ReadAudioFrame takes the byte-by-byte path whatever BlockAlign is, copying
        /// bytes in input order instead of swapping them.
        /// </summary>
        [XmlIgnore]
        public bool LittleEndianAudio{get; set;}
        /// <summary>
        /// Bytes placed in the caller's buffer by the last read, end-of-stream padding included; -1
        /// after an IOException and 0 after an MPEG frame that came back null.
        /// </summary>
        [XmlIgnore]
        public int ReadLength{get; protected set;}
        /// <summary>
        /// Byte rate of the payload; ReadLength and FrameSize are divided by it to get durations in
        /// milliseconds, so HandleRtpPayloadChanged must have set it before a duration is derived.
        /// </summary>
        [XmlIgnore]
        public int AverageBytesPerSecond{get; protected set;}
        /// <summary>
        /// Receives the normalized amplitudes read; its MaximumCalculated event is relayed to this
        /// class's event through OnMaximumCalculated.
        /// </summary>
        [XmlIgnore]
        protected SampleAggregatorType SampleAggregator{get; private set;}
        /// <summary>
        /// Set by Open when a stream exists, cleared by Close and Reset.
        /// </summary>
        [XmlIgnore]
        public bool DataReady{get; set;}
        [XmlIgnore]
        public bool Repeat{get; set;}
        /// <summary>
        /// Reading with no stream logs a warning and returns 0; setting with no stream is ignored.
        /// </summary>
        [XmlIgnore]
        public long Position{
            get{
                if (InputStream == null){
                    Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                        className + "::Position.get: InputStream == null");
                    return 0;
                }
                return InputStream.Position;
            }
            set{
                if (InputStream != null){
                    InputStream.Position = value;
                }
            }
        }
        /// <summary>
        /// Virtual so a subclass can report another length. With no stream it logs and returns 0,
        /// which together with Position 0 stops every read loop at once.
        /// </summary>
        [XmlIgnore]
        public virtual long Length{
            get{
                if (InputStream == null){
                    Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                        className + "::Length.get: InputStream == null");
                    return 0;
                }
                return InputStream.Length;
            }
        }
        [XmlIgnore]
        public bool StreamIsOpen{
            get{
                return (InputStream != null);
            }
        }
        /// <summary>
        /// Changes go to setListen under listenLock, which starts playback only if a stream is open
        /// and stops it otherwise. The lock keeps the device from being replaced while
        /// ListenToAudio or the compand loops feed it. Close stops playback but leaves this flag
        /// set, so the next Open restarts it.
        /// </summary>
        [XmlIgnore]
        public bool Listen{
            get{
                return listen;
            }
            set{
                if (listen != value){
                    lock (this.listenLock){
                        setListen(value);
                    }
                }
            }
        }
        /// <summary>
        /// Changes go to setRecord under recordLock. Turning it on with a stream open creates a new
        /// file at once; otherwise Open creates it. Close closes the file but keeps the flag set.
        /// </summary>
        [XmlIgnore]
        public bool Record{
            get{
                return record;
            }
            set{
                if (record != value){
                    lock (this.recordLock){
                        setRecord(value);
                    }
                }
            }
        }
        /// <summary>
        /// Folder for recording files. A change runs setRecordPath under recordLock, which closes
        /// any open file and, if recording was on, starts a new one in the new folder.
        /// </summary>
        [XmlIgnore]
        public string RecordPath{
            get{return recordPath;}
            set{
                if (recordPath != value){
                    lock (this.recordLock){
                        setRecordPath(value);
                    }
                }
            }
        }
        /// <summary>
        /// When not none, setAudioCompanding forces the payload to a-law or μ-law. Setting it
        /// throws InvalidOperationException while a stream is open.
        /// </summary>
        [XmlIgnore]
        public CompandingType AudioCompanding{
            get{
                return audioCompanding;
            }
            set{
                if (audioCompanding != value){
                    setAudioCompanding(value);
                }
            }
        }
        /// <summary>
        /// Raised with the sender of the aggregator's own event, not with this object.
        /// </summary>
        public event EventHandler<CommonLibrary.MaxSampleEventArgs> MaximumCalculated;
        /// <summary>
        /// Prefix of recording file names; startRecording appends the payload name, an underscore,
        /// a random file name and the extension.
        /// </summary>
        protected string RecordFileName;
        #region Private
        private CompandingType audioCompanding;
        private RtpPayloadType rtpPayload;
        private uint rtpTimeStamp;
        private uint rtpTimeStampDelta;
        private double rtpFrameDuration;
        private int rtpFrameSize;
        /// <summary>
        /// Counts setRtpFrameDuration calls. Only the first two after construction or Reset run its
        /// size consistency trace.
        /// </summary>
        private int rtpFrameDurationCount;
        /// <summary>
        /// MPEG frames in a row that came back null. A frame with data or Reset clears it, and
        /// ReadAudioFrame throws once it passes 30.
        /// </summary>
        private int consecutiveFailures;
        /// <summary>
        /// Kept so Dispose can detach the same delegate instance that InitializeProperties
        /// attached.
        /// </summary>
        private EventHandler<CommonLibrary.MaxSampleEventArgs> sampleAggregatorMaximumCalculatedEventHandler;
        #region Listen
        /// <summary>
        /// Playback scratch array, reallocated by createListenBuffer only when a different length
        /// is asked for. For law payloads it holds 16-bit samples low byte first; for MPEG it holds
        /// the decompressed PCM.
        /// </summary>
        private byte[] listenBuffer;
        private WaveOut waveOutDevice;
        /// <summary>
        /// Queue between the read paths and waveOutDevice. It is null when not listening, which
        /// makes every feed site skip.
        /// </summary>
        private BufferedWaveProvider bufferedWaveProvider;
        private EventHandler<StoppedEventArgs> eventHandlerWaveOutPlaybackStopped;
        /// <summary>
        /// Created on the first MPEG frame together with the output device. startListening and
        /// Dispose dispose it, and the next MPEG frame then creates a new one.
        /// </summary>
        protected IMp3FrameDecompressor decompressor;
        /// <summary>
        /// Guards waveOutDevice and bufferedWaveProvider across setListen, Open, Close and the feed
        /// sites. Monitor locks are reentrant, so the Listen setter locking and setListen locking
        /// again does not block.
        /// </summary>
        private object listenLock;
        private bool listen;
        #endregion Listen
        #region Record
        /// <summary>
        /// File of the current recording or null; startRecording does nothing while it is set.
        /// </summary>
        private FileStream recordStream;
        private bool record;
        private string recordPath;
        private object recordLock;
        #endregion Record
        #region Audio Companding
        /// <summary>
        /// Format of the raw input when companding is on. It chooses the down-sampling step in
        /// compandInputStream, the scratch size in GetCompandingBufferSize and the playback format
        /// in startListening, while RtpPayload holds the law format that is sent.
        /// </summary>
        protected RtpPayloadType UnCompandedRtpPayload;
        /// <summary>
        /// One companded frame. Reset allocates it with FrameSize bytes, so Reset must run before
        /// the first companded read.
        /// </summary>
        private byte[] compandBuffer;
        /// <summary>
        /// Next free slot in compandBuffer. compandLaw and compandPcm start ReadLength from it, and
        /// compandInputStream sets it back to 0 after each frame.
        /// </summary>
        private int compandBufferIndex;
        #endregion Audio Companding
        #endregion Private
        #endregion Properties
        #region Constructors
        /// <summary>
        /// Leaves RtpPayload unknown and InputStream null; a supported payload must be set before
        /// Reset, which throws NotSupportedException for unknown.
        /// </summary>
        public AudioInputStream(){
            string TRACE_METHODNAME = "::AudioInputStream()";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            //set defaults
            this.InitializeProperties();
        }
        public AudioInputStream(Stream stream, RtpPayloadType payloadType, int audioStartIndex){
            string TRACE_METHODNAME = "::AudioInputStream(Stream, RtpPayloadType, int)";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            //set defaults
            this.InitializeProperties();
            //set members
            this.InputStream = stream;
            // Goes through the setter so frame size and rates follow the payload. MPEG or another
            // unsupported value throws NotSupportedException from HandleRtpPayloadChanged, while
            // unknown leaves them all at 0 because the setter sees no change.
            this.RtpPayload = payloadType;
            this.FramePosition = audioStartIndex;
        }
        #endregion Constructors
        #region Public
        #region Methods
        /// <summary>
        /// Rewinds to the start of the stream, marks data ready, then starts playback and a new
        /// recording file if those flags were set before the stream was open.
        /// </summary>
        public virtual void Open(){
            string TRACE_METHODNAME = "::Open";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            if (this.InputStream != null){
                this.InputStream.Seek(0, SeekOrigin.Begin);
                this.DataReady = true;
            }
            if (this.Listen){
                lock (this.listenLock){
                    this.startListening();
                }
            }
            if (this.Record){
                lock (this.recordLock){
                    this.startRecording();
                }
            }
        }
        /// <summary>
        /// Stops playback and recording only when their flags are on, then closes and drops the
        /// stream; stream errors are logged, not thrown.
        /// </summary>
        public virtual void Close(){
            string TRACE_METHODNAME = "::Close";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            if (this.Listen){
                lock (this.listenLock){
                    this.stopListening();
                }
            }
            if (this.Record){
                lock (this.recordLock){
                    this.stopRecording();
                }
            }
            if (this.InputStream != null){
                try{
                    this.InputStream.Close();
					this.InputStream.Dispose();
                } catch (Exception e){
                    Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                        className + TRACE_METHODNAME + ": " + e.ToString());
                }
                this.DataReady = false;
            }
            this.InputStream = null;
        }
        /// <summary>
        /// Prepares a fresh pass from the start. HandleRtpPayloadChanged runs again so
        /// FrameDuration and the timestamp step return to the payload's nominal values after
        /// per-frame updates; it throws NotSupportedException for MPEG or unknown.
        /// </summary>
        public virtual void Reset(){
            string TRACE_METHODNAME = "::Reset";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            this.consecutiveFailures = 0;
            this.rtpFrameDurationCount = 0;
            this.RtpTimeStamp = 0;
            this.FramePosition = 0;
            this.AudioFramesSent = 0;
            // for companding //
            this.compandBufferIndex = 0;
            this.AudioFramesSent = 0;
            if (this.InputStream != null){
                // FramePosition is 0 at this point, so this seeks to the start.
                this.InputStream.Seek(this.FramePosition, SeekOrigin.Begin);
            }
            this.SampleAggregator.Clear();
            this.DataReady = false;
            this.HandleRtpPayloadChanged();
            if (this.AudioCompanding != CompandingType.none){
                // Allocated after HandleRtpPayloadChanged, so its length matches the law payload's
                // FrameSize, e.g. 800 bytes for 8 kHz a-law or μ-law.
                this.compandBuffer = new byte[this.FrameSize];
            }
        }
        /// <summary>
        /// Close stops playback only when Listen is set, but the first MPEG frame opens an output
        /// device whatever Listen is. For that reason stopListening and stopRecording run again
        /// here unconditionally; both return at once when nothing is open.
        /// </summary>
        public virtual void Dispose(){
            string TRACE_METHODNAME = "::Dispose";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            this.Close();
            // Detaches the aggregator handler so the aggregator no longer calls back into this
            // object.
            if (this.sampleAggregatorMaximumCalculatedEventHandler != null &&
                this.SampleAggregator != null){
                this.SampleAggregator.MaximumCalculated -=
                    this.sampleAggregatorMaximumCalculatedEventHandler;
                this.sampleAggregatorMaximumCalculatedEventHandler = null;
            }
            this.stopListening();
            this.stopRecording();
            if (this.decompressor != null){
                this.decompressor.Dispose();
                this.decompressor = null;
            }
        }
        /// <summary>
        /// Fills one frame at buffer[offset] from the current stream position; for non-MPEG
        /// payloads the array needs FrameSize bytes past offset. On success, duration and timestamp
        /// advance and the frame goes to listening and recording. The null-frame and IOException
        /// paths return before that, leaving ReadLength at 0 or -1.
        /// </summary>
        public virtual void ReadAudioFrame(byte[] buffer, int offset){
            string TRACE_METHODNAME = "::ReadAudioFrame";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            // Counts bytes written to listenBuffer, which is what playback receives. It excludes
            // the end-of-stream padding that ReadLength includes.
            int writeIndex = 0;
            this.ReadLength = 0;
            string logString;//日志字符串
            // MPEG frames come from ReadNextMp3Frame; ReadLength takes the frame length, and the
            // decoded PCM goes to playback and the aggregator.
            if (this.RtpPayload == RtpPayloadType.MPEG){
                try{
                    //读取MP3以填充缓冲区
                    var frame = this.ReadNextMp3Frame(buffer, offset);

                    //如果读取MP3失败
                    if (frame == null){
                        // A null frame counts as a failure and returns without touching duration,
                        // timestamp, listening or recording.
                        this.consecutiveFailures++;
                        Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                            className + TRACE_METHODNAME + ": frame == null");
                        // The 31st null frame in a row throws. The exception is not an
                        // IOException, so it leaves this method.
                        if (this.consecutiveFailures > 30){
                            throw new Exception("Consecutive MP3 frame read failures: " +
                                this.consecutiveFailures);
                        }
                        return;
                    }//END frame == null
                    //如果MP3读取成功
                    this.ReadLength = frame.FrameLength;
                    if (frame.RawData != null){
                        try{
                            // Any frame with data clears the failure count, even if decoding it
                            // fails below.
                            this.consecutiveFailures = 0;

                            // Channel count is 1 only for ChannelMode.Mono; every other mode is
                            // treated as stereo.
                            var waveFormat = new Mp3WaveFormat(frame.SampleRate,
                                (frame.ChannelMode == ChannelMode.Mono ? 1 : 2), frame.FrameLength, frame.BitRate);

                            //if this is our first frame, create a BufferedWaveProvider to see if it works ok
                            if (this.decompressor == null){
                                //decompressor is our second thread, allocate it a reasonable buffer size
                                this.createListenBuffer(65536);
                                // The first good frame sets the decoder's input format; later
                                // frames reuse it until startListening or Dispose disposes the
                                // decoder.
                                this.decompressor = new DmoMp3FrameDecompressor(waveFormat);
                                // Passing the 500 ms minimum gives a 5000 ms playback buffer once
                                // startWaveOut multiplies by 10. The device opens even when Listen
                                // is off, but ListenToAudio feeds it only while Listen is on.
                                this.startWaveOut(this.decompressor.OutputFormat, DEFAULT_WAVE_OUT_BUFFER_DURATION_MINIMUM);
                            }

                            int wi = 0;
                            // writeIndex becomes the number of decoded bytes and is later the
                            // count handed to ListenToAudio.
                            writeIndex = this.decompressor.DecompressFrame(frame, this.listenBuffer, 0);
                            while (wi < writeIndex - 2){
                                // decompressed from MP3 as 16 bit
                                short sample = (short) ((listenBuffer[wi] << 8) | listenBuffer[wi + 1]);
                                var amp = sample / 32768f; //归一化 -1~+1
                                SampleAggregator.Add(amp);
                                wi += 2;
                            }
                        } catch (InvalidOperationException e){
                            Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                                className + TRACE_METHODNAME + ": " + e.ToString());
                        } catch (NullReferenceException e){
                            Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                                className + TRACE_METHODNAME + ": " + e.ToString());
                        }
                    }//END RawData != null
                }catch (IOException){
                    // An IOException marks the read as failed with -1 and returns before the
                    // duration and timestamp updates.
                    logString = "IO Exception during read";
                    Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TC_RECEIVE_ERROR, className + TRACE_METHODNAME + logString);
                    this.ReadLength = -1;
                    return;
                }
            }//END MP3
            else{
                // Companding is used only when the raw input is not already a law format or MPEG.
                // compandInputStream then reads, converts, times and records the frame itself, so
                // this method returns without its own final steps.
                if (this.AudioCompanding != CompandingType.none &&
                    this.UnCompandedRtpPayload != RtpPayloadType.a_law &&
                    this.UnCompandedRtpPayload != RtpPayloadType.MPEG &&
                    this.UnCompandedRtpPayload != RtpPayloadType.μ_law){
                    this.compandInputStream(buffer, offset);
                    return;
                }
                try{
                    float sampleValue;
                    short logicalLinearValue;
                    float logicalAmp;
					//8b PCM
					if (this.BlockAlign == 1 || this.LittleEndianAudio){
					    // Every law payload has BlockAlign 1 and comes here; LittleEndianAudio
					    // streams also come here and are handled one byte at a time whatever their
					    // block size. A law byte expands to a 16-bit sample, so playback needs two
					    // bytes per input byte: 1600 for an 800-byte 8 kHz frame.
					    if (this.RtpPayload == RtpPayloadType.μ_law ||
                            this.RtpPayload == RtpPayloadType.μ_law8bitMono24kHz ||
                            this.RtpPayload == RtpPayloadType.a_law ||
                            this.RtpPayload == RtpPayloadType.a_law8bitMono24kHz){
                            this.createListenBuffer(this.FrameSize*2);
                        }
					    else{
                            this.createListenBuffer(this.FrameSize);
					    }
						// ReadLength doubles as the loop counter, so it ends as the number of
						// bytes read; the loop stops early at end of stream.
						for (this.ReadLength = 0;this.ReadLength < this.FrameSize && this.Position < this.Length;++this.ReadLength){
							sampleValue = 32768f;
							buffer[this.ReadLength + offset] = (byte) this.InputStream.ReadByte();
							logicalLinearValue = buffer[this.ReadLength + offset];
							// Expanded samples are written low byte first, the order of the 16-bit
							// WaveFormat that startListening opens.
							if (this.RtpPayload == RtpPayloadType.μ_law ||
							    this.RtpPayload == RtpPayloadType.μ_law8bitMono24kHz){
                                // Law samples are scaled by 8158 instead of 32768. The largest
                                // μ-law expansion, from byte 0x80, is 8031 and gives about 0.98;
                                // the largest a-law expansion, 4032, gives about 0.49.
                                sampleValue = 8158f;
                                logicalLinearValue = this.expand_μlaw((byte)logicalLinearValue);
								listenBuffer[writeIndex++] = (byte)(255 & (logicalLinearValue));
								listenBuffer[writeIndex++] = (byte)(255 & ((logicalLinearValue)>>8));
                            }
							else if (this.RtpPayload == RtpPayloadType.a_law ||
                                     this.RtpPayload == RtpPayloadType.a_law8bitMono24kHz){
								sampleValue = 8158f;
							    logicalLinearValue = this.expand_Alaw((byte) logicalLinearValue);
                                listenBuffer[writeIndex++] = (byte)(255 & (logicalLinearValue));
                                listenBuffer[writeIndex++] = (byte)(255 & ((logicalLinearValue) >> 8));
                            }else{
                                // Other payloads on this path pass the raw byte through, and the
                                // amplitude is the unsigned byte over 32768, so it lies between 0
                                // and about 0.0078.
                                sampleValue = 32768f;
								listenBuffer[writeIndex++] = buffer[this.ReadLength + offset];
							}
							logicalAmp = logicalLinearValue/sampleValue; //幅值 -1~1
							this.SampleAggregator.Add(logicalAmp); //算最大值
						}
					}
					//PCM/32bit/Stereo/44khz
					else if (this.BlockAlign == 4){
                        // Stereo 16-bit: both buffers are FrameSize long, since bytes are copied
                        // one for one.
                        this.createListenBuffer(this.FrameSize);
                        while (this.ReadLength < this.FrameSize && this.Position < this.Length){
                            // Each group of four input bytes r0 r1 r2 r3 is stored reversed in the
                            // frame buffer as r3 r2 r1 r0, while the playback buffer below gets r0
                            // r1 r2 r3 in input order.
                            buffer[this.ReadLength + offset + 3] = (byte)this.InputStream.ReadByte();
                            buffer[this.ReadLength + offset + 2] = (byte)this.InputStream.ReadByte();
                            buffer[this.ReadLength + offset + 1] = (byte)this.InputStream.ReadByte();
                            buffer[this.ReadLength + offset] = (byte)this.InputStream.ReadByte();

                            // With the reversed layout these two amplitudes are (r3<<8)|r2 and
                            // then (r1<<8)|r0, so each input pair is read with its second byte as
                            // the high byte.
                            logicalLinearValue = (short)((buffer[this.ReadLength + offset] << 8) | buffer[this.ReadLength + offset + 1]);
							logicalAmp = logicalLinearValue/32768f;
							this.SampleAggregator.Add(logicalAmp);
							logicalLinearValue = (short)((buffer[this.ReadLength + offset + 2] << 8) | buffer[this.ReadLength + offset + 3]);
							logicalAmp = logicalLinearValue/32768f;
							this.SampleAggregator.Add(logicalAmp);

                            listenBuffer[writeIndex++] = buffer[this.ReadLength + offset + 3];
                            listenBuffer[writeIndex++] = buffer[this.ReadLength + offset + 2];
                            listenBuffer[writeIndex++] = buffer[this.ReadLength + offset + 1];
                            listenBuffer[writeIndex++] = buffer[this.ReadLength + offset];
                            // Advances by the four bytes just stored; the end-of-stream check runs
                            // once per group of four.
                            this.ReadLength += 4;
						}
					}
					//PCM/16bit
					else if (this.BlockAlign == 2){
                        // Mono 16-bit: both buffers are FrameSize long.
                        this.createListenBuffer(this.FrameSize);
					    while (this.ReadLength < this.FrameSize && this.Position < this.Length){
                            // Each input pair r0 r1 is stored swapped as r1 r0 in the frame
                            // buffer, its amplitude is (r1<<8)|r0, and playback gets r0 r1 as
                            // read. Example: input 0x00 0x40 gives 16384 and 0.5.
                            buffer[this.ReadLength + offset + 1] = (byte)this.InputStream.ReadByte();
                            buffer[this.ReadLength + offset] = (byte)this.InputStream.ReadByte();
                            
                            logicalLinearValue = (short)((buffer[this.ReadLength + offset] <<8) | buffer[this.ReadLength + offset + 1]);
							logicalAmp = (logicalLinearValue)/32768f;
							this.SampleAggregator.Add(logicalAmp);
                            
                            listenBuffer[writeIndex++] = buffer[this.ReadLength + offset + 1];
                            listenBuffer[writeIndex++] = buffer[this.ReadLength + offset];

                            this.ReadLength += 2;
						}
					}
					// At end of stream a short frame is zero-filled to FrameSize so the caller
					// always gets a full frame and ReadLength equals FrameSize. A frame that ended
					// exactly at FrameSize gets no padding.
					if (this.Position >= this.Length){
						//remaining bytes in the frame should not be counted
						if (this.ReadLength < this.FrameSize){
                            Debugging.TRACE_EVENT(TraceEventType.Information, 8,
							    className + TRACE_METHODNAME + ": padding " + (this.FrameSize - this.ReadLength) + " frame bytes");
						}
                        while (this.ReadLength < this.FrameSize){
						    buffer[this.ReadLength++ + offset] = 0x00;
						}
					}
				}catch (IOException){
                    logString = "IO Exception during read";
                    Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TC_RECEIVE_ERROR, className + TRACE_METHODNAME + logString);
                    this.ReadLength = -1;
                    return;
                }
            }//END not MP3

            // Duration comes from ReadLength, padding included: a full 800-byte 8 kHz μ-law frame
            // gives 800*1000/8000 = 100 ms. The value passes through setRtpFrameDuration, so its
            // clamp and first-two-call check apply.
            this.UpdateFrameDuration();//获取持续时间
            this.UpdateTimeStamp();//获取符合RTP的时间戳
            // Playback gets writeIndex bytes from the start of listenBuffer, without padding,
            // while the recording gets the frame exactly as the caller receives it, padding
            // included.
            this.ListenToAudio(listenBuffer, 0, writeIndex);
            this.RecordAudio(buffer, offset, this.ReadLength);
        }
        /// <summary>
        /// Returns only the payload name, e.g. PCM16bitBigEndianMono8kHz.
        /// </summary>
        public override string ToString() {
            string TRACE_METHODNAME = "::ToString";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            return this.RtpPayload.ToString();
        }
        /// <summary>
        /// Writes nothing to the writer; it only logs a warning.
        /// </summary>
        public override void WriteXml(XmlWriter writer){
            string TRACE_METHODNAME = "::WriteXml";
            Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                className + TRACE_METHODNAME + ": not implemented");
        }//END WriteXml
        #endregion Methods
        #endregion Public
        #region Protected
        #region Methods
        /// <summary>
        /// Called from both constructors. Because it is virtual, an override runs before the
        /// subclass constructor body.
        /// </summary>
        protected virtual void InitializeProperties(){
            string TRACE_METHODNAME = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            this.ReadXmlEndElementName = className;
            // Payload and companding are set through their fields, not their setters:
            // setRtpPayload would run HandleRtpPayloadChanged, which throws for unknown, and
            // setAudioCompanding would call setRtpPayload.
            this.audioCompanding = CompandingType.none;
            this.rtpPayload = RtpPayloadType.unknown;
            this.RtpTimeStamp = 0;
            this.RtpTimeStampDelta = 0;
            this.FrameDuration = 0;
            this.FramePosition = 0;
            this.AudioFramesSent = 0;
            this.FrameSize = 0;
            this.InputStream = null;
            this.BlockAlign = 0;
            this.LittleEndianAudio = false;

            // The delegate is stored in a field so Dispose can detach the same instance.
            sampleAggregatorMaximumCalculatedEventHandler =
               new EventHandler<CommonLibrary.MaxSampleEventArgs>(OnMaximumCalculated);
            SampleAggregator = new SampleAggregatorType();
            this.SampleAggregator.MaximumCalculated += this.sampleAggregatorMaximumCalculatedEventHandler;

            this.DataReady = false;
            this.Repeat = false;

            //listen
            this.listenLock = new object();

            //recording
            this.recordLock = new object();
            // recordLock must already exist here, because the RecordPath setter locks on it. With
            // Record off, setRecordPath only stores the path.
            this.RecordPath = Path.GetTempPath();
            this.RecordFileName = "TELVOTEC_";

            this.rtpFrameDurationCount = 0;
            this.consecutiveFailures = 0;
        }
        /// <summary>
        /// Here it throws NotImplementedException, so the MPEG branch of ReadAudioFrame needs a
        /// subclass override that returns the next frame, or null when none could be read.
        /// </summary>
        protected virtual Mp3Frame ReadNextMp3Frame(byte[] output, int outputOffset){
            string TRACE_METHODNAME = "::readNextMp3Frame";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            throw new NotImplementedException();
        }//END readNextMp3Frame
        /// <summary>
        /// Relays the aggregator's event; the null check skips raising it when nothing is
        /// subscribed.
        /// </summary>
        protected virtual void OnMaximumCalculated(object sender, CommonLibrary.MaxSampleEventArgs e){
            string TRACE_METHODNAME = "::OnMaximumCalculated";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            if (this.MaximumCalculated != null){
                this.MaximumCalculated(sender, e);
            }
        }//END OnMaximumCalculated
        /// <summary>
        /// Adds one frame's worth of samples. Starting at 0 with 8 kHz μ-law, three frames give
        /// 800, 1600 and then 2400.
        /// </summary>
        protected virtual void UpdateTimeStamp(){
            string TRACE_METHODNAME = "::UpdateTimeStamp";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
                this.RtpTimeStamp += this.RtpTimeStampDelta;
        }
        /// <summary>
        /// Example: a 600-byte frame at 48000 bytes/s gives 600*1000/48000 = 12.5 ms.
        /// </summary>
        protected virtual void UpdateFrameDuration(){
            string TRACE_METHODNAME = "::UpdateFrameDuration";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            this.FrameDuration = (this.ReadLength*1000)/(double)this.AverageBytesPerSecond;
        }//END UpdateFrameDuration
        #endregion Methods
        #endregion Protected
        #region Private
        #region Methods
        /// <summary>
        /// Maps the payload to its frame layout. FrameSize is assigned before
        /// AverageBytesPerSecond, so the duration setRtpFrameSize derives uses the previous rate;
        /// the assignment after the switch recomputes it with the new one.
        /// </summary>
        protected virtual void HandleRtpPayloadChanged(){
            string TRACE_METHODNAME = "::setRtpPayload";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            string logString;
            switch (this.RtpPayload){
                // MPEG is rejected here, so setting or resetting an MPEG payload throws
                // NotSupportedException. setRtpPayload has already stored the new payload by the
                // time this throws.
                case RtpPayloadType.MPEG:
                    logString = this.RtpPayload.ToString() + " is not supported." +
                        System.Environment.NewLine + "Use μ-law, 8bit, Mono, 8kHz or 22.05kHz format, " +
                        "a-law, 8bit, Mono, 8kHz or 24kHz format, " + 
                        "PCM, 16bit, Mono, 8kHz or 24kHz format, or PCM, 16bit, Stereo, 44.1kHz or 48kHz format.";
                    throw new NotSupportedException(logString);
                case RtpPayloadType.μ_law:
                    // 800 bytes at 8000 bytes/s: 100 ms per frame and a timestamp step of 800.
                    this.FrameSize = 100*8;
                    this.BlockAlign = 1;
                    this.AverageBytesPerSecond = 8000;
                    break;
                case RtpPayloadType.μ_law8bitMono24kHz:
                    // 1200 bytes at 24000 bytes/s: 50 ms and a step of 1200.
                    this.FrameSize = 100*12;
                    this.BlockAlign = 1;
                    this.AverageBytesPerSecond = 24000;
                    break;
                case RtpPayloadType.a_law:
                    this.FrameSize = 100*8;
                    this.BlockAlign = 1;
                    this.AverageBytesPerSecond = 8000;
                    break;
                case RtpPayloadType.a_law8bitMono24kHz:
                    this.FrameSize = 100*12;
                    this.BlockAlign = 1;
                    this.AverageBytesPerSecond = 24000;
                    break;
                case RtpPayloadType.PCM16bitBigEndianMono8kHz:
                    // 800 bytes of 2-byte samples at 16000 bytes/s: 50 ms and a step of 400.
                    this.FrameSize = 100*8;
                    this.BlockAlign = 2;
                    this.AverageBytesPerSecond = 16000;
                    break;
                case RtpPayloadType.PCM16bitBigEndianMono24kHz:
                    // 600 bytes at 48000 bytes/s: 12.5 ms and a step of 300.
                    this.FrameSize = 600;
                    this.BlockAlign = 2;
                    this.AverageBytesPerSecond = 48000;
                    break;
                case RtpPayloadType.PCM16bitBigEndianStereo48kHz:
                    // 1200 bytes of 4-byte stereo frames at 192000 bytes/s: 6.25 ms and a step of
                    // 300.
                    this.FrameSize = 1200;
                    this.BlockAlign = 4;
                    this.AverageBytesPerSecond = 192000;
                    break;
                case RtpPayloadType.PCM:
                    // 1200 bytes at 176400 bytes/s: about 6.8 ms and a step of 300.
                    this.FrameSize = 1200;
                    this.BlockAlign = 4;
                    this.AverageBytesPerSecond = 176400;//字节率
                    break;
                // unknown lands here too and throws.
                default:
                    logString = this.RtpPayload.ToString() + " is not supported." +
                        System.Environment.NewLine + "Use μ-law, 8bit, Mono, 8kHz or 22.05kHz format, " +
                        "a-law, 8bit, Mono, 8kHz or 24kHz format, " +
                        "PCM, 16bit, Mono, 8kHz or 24kHz format, or PCM, 16bit, Stereo, 44.1kHz or 48kHz format.";
                    throw new NotSupportedException(logString);
            }//END switch
            //size changed, adjust duration and timestamp delta
            this.FrameDuration = (1000*this.FrameSize)/(double)this.AverageBytesPerSecond;
            // Integer division gives samples per frame, counting a stereo pair as one sample.
            this.RtpTimeStampDelta = (uint)(this.FrameSize/this.BlockAlign);//rtp时间戳递增值
        }//END HandleRtpPayloadChanged
        /// <summary>
        /// Size of the scratch array that compandLaw and compandPcm fill with uncompanded 16-bit
        /// samples for playback; 0 for unlisted types. For 8 kHz mono input, 1600 bytes hold 800
        /// samples, one per companded byte. For 24 kHz mono, 4800 bytes hold the 2400 samples that
        /// yield 800 kept ones.
        /// </summary>
        protected int GetCompandingBufferSize(){
            string TRACE_METHODNAME = "::GetCompandingBufferSize";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            switch (this.UnCompandedRtpPayload){
                case RtpPayloadType.a_law:
                    return 100*8;
                case RtpPayloadType.a_law8bitMono24kHz:
                    return 400*12;
                case RtpPayloadType.μ_law:
                    return 100*8;
                case RtpPayloadType.μ_law8bitMono24kHz:
                    return 400*12;
                case RtpPayloadType.PCM:
                    return 100*48*4;
                case RtpPayloadType.PCM16bitBigEndianMono8kHz:
                    return 100*8*2;
                case RtpPayloadType.PCM16bitBigEndianMono24kHz:
                    return 200*12*2;
                case RtpPayloadType.PCM16bitBigEndianStereo48kHz:
                    return 100*48*4;
                case RtpPayloadType.MPEG:
                    return 1;
            }//END switch
            return 0;
        }//END GetCompandingBufferSize
        /// <summary>
        /// The Listen check before the lock skips locking when playback is off. Inside the lock,
        /// the provider is checked again because stopListening on another thread may have cleared
        /// it.
        /// </summary>
        protected void ListenToAudio(byte[] array, int offset, int count) {
            string TRACE_METHODNAME = "::ListenToAudio";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            if (!this.Listen){
                return;
            }
            lock (this.listenLock){
                if (this.bufferedWaveProvider != null){
                    this.bufferedWaveProvider.AddSamples(array, offset, count);
                }
            }
        }//END ListenToAudio
        /// <summary>
        /// Writes under recordLock, so a Record or RecordPath change cannot close the file in the
        /// middle of a write.
        /// </summary>
        protected void RecordAudio(byte[] array, int offset, int count){
            string TRACE_METHODNAME = "::RecordAudio";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            if (!this.Record){
                return;
            }
            lock (this.recordLock){
                if (this.recordStream != null && this.recordStream.CanWrite){
                    this.recordStream.Write(array, offset, count); //往文件里写了
                }
            }
        }//END RecordAudio
        #endregion Methods
        #endregion Private
        #region JSON Overrides
        /// <summary>
        /// Sets no fields; it logs the element name with the text GetXmlText returns, as a warning.
        /// </summary>
        protected override void ParseXml(XmlReader reader){
            string TRACE_METHODNAME = "::ParseXml";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            string logString = string.Empty;
            string nodeName = reader.Name;
            Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                    className + TRACE_METHODNAME + ": " + reader.Name + ": " + base.GetXmlText(reader));
        }

        /// <summary>
        /// Adds no entries of its own to the table.
        /// </summary>
        protected override void ToHashtable(Hashtable hashtable){
            string TRACE_METHODNAME = "::ToHashtable";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
        }
        /// <summary>
        /// Reads the key but sets nothing, and logs a warning for each entry.
        /// </summary>
        protected override void FromHashtable(DictionaryEntry entry){
            string TRACE_METHODNAME = "::FromHashtable";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            string key = (string)entry.Key;
            string stringValue = key;
            Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                className + TRACE_METHODNAME);
        }
        #endregion JSON Overrides
        #region Setters/Getters
        #region Private
        #region RtpPayload
        /// <summary>
        /// Stores the value and applies its layout. When companding is on, it then replaces the
        /// payload with a law type through the RtpPayload setter, which re-enters this method once.
        /// With a-law companding, setting PCM ends as a_law and setting μ_law8bitMono24kHz ends as
        /// μ_law, while μ_law is left as it is. μ-law companding mirrors this with the two laws
        /// swapped.
        /// </summary>
        private void setRtpPayload(RtpPayloadType value){
            string TRACE_METHODNAME = "::setRtpPayload";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            this.rtpPayload = value;
            this.HandleRtpPayloadChanged();
            // sets proper payload based on companding //
            if (this.RtpPayload == RtpPayloadType.MPEG){

            }
            else if (this.AudioCompanding == CompandingType.a_law){
                if (this.RtpPayload != RtpPayloadType.μ_law){
                    if (this.RtpPayload == RtpPayloadType.μ_law8bitMono24kHz){
                        this.RtpPayload = RtpPayloadType.μ_law;
                    }else{
                    this.RtpPayload = RtpPayloadType.a_law;
                }//END not from 16bit
                }
            } else if (this.AudioCompanding == CompandingType.μ_law){
                if (this.RtpPayload != RtpPayloadType.a_law){
                    if (this.RtpPayload == RtpPayloadType.a_law8bitMono24kHz){
                        this.RtpPayload = RtpPayloadType.a_law;
                    } else{
                        this.RtpPayload = RtpPayloadType.μ_law;
                    }//END not from 16bit
                }
            }
        }
        #endregion RtpPayload
        #region RtpFrameDuration
        /// <summary>
        /// The limit is how long 1200 bytes last at the byte rate: 150 ms at 8000 bytes/s, 6.25 ms
        /// at 192000. Larger values are cut to it with a warning.
        /// </summary>
        private void setRtpFrameDuration(double value){
            string TRACE_METHODNAME = "::setRtpFrameDuration";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            double maxDuration = this.rtpFrameDuration = 1200000.0/this.AverageBytesPerSecond;//最大帧大小(1200)与字节率决定
            if (value > maxDuration){
                value = maxDuration;
                Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                    className + TRACE_METHODNAME + ": value > maxDuration");
            }
            this.rtpFrameDuration = value;
            // For the first two calls only, the size implied by the duration is checked against
            // rtpFrameSize in two ways and traced if either differs. Example: 100 ms at 8000
            // bytes/s gives 800.0, which rounds to 800, and (int)(800000 + 1) / 1000 = 800; both
            // match an 800-byte frame.
            if (this.rtpFrameDurationCount < 2){
                Debugging.TRACE_EVENT(TraceEventType.Critical, 16, className +
                    TRACE_METHODNAME + ": rtpFrameDuration: " + this.rtpFrameDuration);
                double size = (this.rtpFrameDuration*this.AverageBytesPerSecond)/1000.0;
                if (this.rtpFrameSize != (int)(size + 0.5)){
                    Debugging.TRACE_EVENT(TraceEventType.Critical, 16,
                        className + TRACE_METHODNAME + ": size: " + size);
                }//END calculated wrong
                int size2 =
                    (int)((this.rtpFrameDuration*this.AverageBytesPerSecond) + 1)/1000;
                if (this.rtpFrameSize != size2){
                    Debugging.TRACE_EVENT(TraceEventType.Critical, 16,
                        className + TRACE_METHODNAME + ": s: " + size2);
                }//END calculated wrong
            }//END debug
            ++this.rtpFrameDurationCount;
        }
        #endregion RtpFrameDuration
        #region RtpFrameSize
        /// <summary>
        /// Caps at AudioOutputStream.MAX_PCM_FRAME_SIZE and sets the duration field directly,
        /// skipping setRtpFrameDuration's clamp, using whatever AverageBytesPerSecond holds at that
        /// moment.
        /// </summary>
        private void setRtpFrameSize(int value){
            string TRACE_METHODNAME = "::setRtpFrameSize";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            if (value > AudioOutputStream.MAX_PCM_FRAME_SIZE){
                value = AudioOutputStream.MAX_PCM_FRAME_SIZE;
                Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TC_EXCEPTION,
                    className + TRACE_METHODNAME + ": value > AudioOutputStream.MAX_PCM_FRAME_SIZE");
            }
            this.rtpFrameSize = value;
            this.rtpFrameDuration = (1000*this.rtpFrameSize)/(double)this.AverageBytesPerSecond;
        }
        #endregion RtpFrameSize
        #region SendAudio/μ-law -> 16 bit PCM
        /// <summary>
        /// Expands an 8-bit μ-law code to a signed linear value. The code is inverted first; bit 7
        /// then gives the sign, bits 4 to 6 the segment and bits 0 to 3 the mantissa.
        /// </summary>
        private short expand_μlaw(byte number){
            short sign = 1;
            var inputByte = (byte)(~number);
            if ((byte)(inputByte & 0x80) == (byte)0x80) //sign = negative
            {
                //sets negative num to positive value
                inputByte = (byte)(inputByte & (byte)0x7F);
                sign = -1;
            }
            // Example 0xCE: inverted it is 0x31, which is positive, with exp 3+5 = 8 and mantissa
            // 1. That gives 256 | 16 | 8 = 280, and subtracting 0x21 leaves 247.
            int exp = ((inputByte & 0xF0) >> 4) + 5;
            byte mantisa = (byte) (inputByte & 0xF);
            ushort expByteValue = (ushort) (0x1 << exp);
            ushort expInt = (ushort) (mantisa << (exp - 4));
            ushort expFract = (ushort) (0x1 << (exp - 5));
            ushort linearVal = (ushort) ((expByteValue | expInt | expFract) - 0x21);
            return (short)(linearVal*sign);
        }
        #endregion SendAudio
        #region SendAudio/A-law -> 16 bit PCM
        /// <summary>
        /// Expands an 8-bit a-law code. XOR with 0x55 restores the bits; bit 7 is then the sign,
        /// bits 4 to 6 the segment and bits 0 to 3 the mantissa. Segment 0 is linear: (mantissa
        /// &lt;&lt; 1) | 1.
        /// </summary>
        private short expand_Alaw(byte number){
            short sign = 1;
            byte exp = 0x00;
            int data = 0x00;
            number ^= 0x55;
            if ((byte)(number & 0x80) == (byte)0x80) //sign = negative
            {
                //sets negative num to positive value
                number = (byte) (number & (byte) 0x7F);
                sign = -1;
            }
            exp = (byte)(((number & 0xF0) >> 4) + 4);
            // Example 0x2A: the XOR gives 0x7F, which is positive with exp 11, so 2048 | 1920 | 64
            // = 4032. Example 0x55: the XOR gives 0, which takes the segment-0 path and yields 1.
            if (exp != 4)
                data = (int)( (0x01 << exp) | ((number & 0x0F) << (exp - 4)) | (0x01 << (exp - 5)));
            else
                data = ((number << 1) | 1);
            return (short)(data * sign);
        }
        #endregion SendAudio
        #region Listen
        /// <summary>
        /// Turning on with no open stream only stores the flag, and Open starts playback later;
        /// turning off always stops the device.
        /// </summary>
        private void setListen(bool value) {
            string TRACE_METHODNAME = "::setListen";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            lock (this.listenLock){
                this.listen = value;
                if (this.listen){
                    if (this.StreamIsOpen){
                        this.startListening();
                    }
                } else{
                    this.stopListening();
                }
            }
        }
        /// <summary>
        /// Stops any current device first, because startWaveOut returns at once while a device or
        /// provider exists. The playback format follows the raw input payload, so with companding
        /// the listener hears the uncompanded samples that compandLaw and compandPcm feed. The
        /// latency value becomes the buffer length in startWaveOut: 100 gives 1000 ms, while 6 and
        /// 12 fall under the 500 ms minimum.
        /// </summary>
        private void startListening() {
            string TRACE_METHODNAME = "::startListening";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            //make sure we are not already playing
            this.stopListening();
            //create our wave format
            WaveFormat waveFormat = null;
            int latency = 0;
            // Local copy so the companding substitution below does not change the property.
            RtpPayloadType rtpPayload = this.RtpPayload;
            if (this.AudioCompanding != CompandingType.none){
                rtpPayload = this.UnCompandedRtpPayload;
            }
            switch (rtpPayload){
                case RtpPayloadType.a_law:
                    waveFormat = new WaveFormat(8000, 1); //默认16位
                    latency = 100;
                    break;
                case RtpPayloadType.a_law8bitMono24kHz:
                    waveFormat = new WaveFormat(24000, 1);
                    latency = 50;
                    break;
                // No device is opened here. The decoder is dropped so the next MPEG frame in
                // ReadAudioFrame builds a new one and opens the device with that decoder's output
                // format.
                case RtpPayloadType.MPEG:
                    if (this.decompressor != null){
                        this.decompressor.Dispose();
                        this.decompressor = null;
                    }
                    return;
                case RtpPayloadType.PCM:
                    waveFormat = new WaveFormat(44100, 2);
                    latency = 6;
                    break;
                case RtpPayloadType.PCM16bitBigEndianMono24kHz:
                    waveFormat = new WaveFormat(24000, 1);
                    latency = 12;
                    break;
                case RtpPayloadType.PCM16bitBigEndianMono8kHz:
                    waveFormat = new WaveFormat(8000, 1);
                    latency = 50;
                    break;
                case RtpPayloadType.PCM16bitBigEndianStereo48kHz:
                    waveFormat = new WaveFormat(48000, 2);
                    latency = 6;
                    break;
                // Only the provider is cleared; stopListening above has already closed any device.
                case RtpPayloadType.unknown:
                    //don't play anything
                    this.bufferedWaveProvider = null;
                    return;
                case RtpPayloadType.μ_law:
                    waveFormat = new WaveFormat(8000, 1);
                    latency = 100;
                    break;
                case RtpPayloadType.μ_law8bitMono24kHz:
                    waveFormat = new WaveFormat(24000, 1);
                    latency = 50;
                    break;
                default:
                    //don't play anything
                    this.bufferedWaveProvider = null;
                    return;
            }
            this.startWaveOut(waveFormat, latency);
        }//END startListening
        /// <summary>
        /// Opens and starts an output device fed by a new BufferedWaveProvider, and does nothing if
        /// either already exists.
        /// </summary>
        private void startWaveOut(WaveFormat waveFormat, int bufferDuration = DEFAULT_WAVE_OUT_BUFFER_DURATION_MINIMUM){
            string TRACE_METHODNAME = "::startWaveOut";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            //make sure we are not already playing
            if (this.bufferedWaveProvider != null ||
                this.waveOutDevice != null){
                return;
            }
            //initialize the buffer
            this.bufferedWaveProvider = new NAudio.Wave.BufferedWaveProvider(waveFormat);
            // Makes a full buffer drop incoming samples instead of throwing when reads run ahead
            // of playback.
            this.bufferedWaveProvider.DiscardOnBufferOverflow = true;
            // The argument is scaled by 10 and raised to at least 500 ms: 100 becomes 1000 ms,
            // while 6 becomes 60 and then 500 ms.
            bufferDuration = bufferDuration*10;

            if (bufferDuration < DEFAULT_WAVE_OUT_BUFFER_DURATION_MINIMUM){
                bufferDuration = DEFAULT_WAVE_OUT_BUFFER_DURATION_MINIMUM;
            }
            this.bufferedWaveProvider.BufferDuration = TimeSpan.FromMilliseconds(bufferDuration);
            //create our audio output device
            this.waveOutDevice = new NAudio.Wave.WaveOut();
            if (this.waveOutDevice == null){
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TC_RECEIVE_ERROR, "waveOutDevice == null");
                return;
            }
            // Device latency is 500 ms whatever buffer length was chosen.
            this.waveOutDevice.DesiredLatency = DEFAULT_WAVE_OUT_DESIRED_LATENCY;
            this.waveOutDevice.Init(this.bufferedWaveProvider);
            // The delegate is stored so stopListening can detach this same instance.
            this.eventHandlerWaveOutPlaybackStopped =
                new EventHandler<StoppedEventArgs>(waveOutDevice_PlaybackStopped);
            this.waveOutDevice.PlaybackStopped += this.eventHandlerWaveOutPlaybackStopped;
            Debugging.TRACE_EVENT(TraceEventType.Critical, 8, "wave out init: " + waveFormat.ToString());
            this.waveOutDevice.Play();
            Debugging.TRACE_EVENT(TraceEventType.Start, Debugging.TC_START, "wave out playing");
        }//EBD startWaveOut
        /// <summary>
        /// Returns at once when no device exists, so Dispose can call it after Close.
        /// </summary>
        private void stopListening() {
            string TRACE_METHODNAME = "::stopListening";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            if (this.waveOutDevice == null){
                return;
            }
            // The handler is removed before Stop, so a deliberate stop does not reach
            // waveOutDevice_PlaybackStopped.
            if (this.eventHandlerWaveOutPlaybackStopped != null){
                this.waveOutDevice.PlaybackStopped -= this.eventHandlerWaveOutPlaybackStopped;
            }
            this.eventHandlerWaveOutPlaybackStopped = null;

            this.waveOutDevice.Stop();
            Debugging.TRACE_EVENT(TraceEventType.Stop, Debugging.TC_STOP,
                "wave out close");
            // Dispose errors are logged, and both references are cleared either way, so
            // startWaveOut can open a new device afterwards.
            try{
            this.waveOutDevice.Dispose();
            } catch (Exception e){
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TC_RECEIVE_ERROR,
                    className + TRACE_METHODNAME + ": " + e.Message);
            }//END catch
            this.waveOutDevice = null;
            this.bufferedWaveProvider = null;
        }//END stopListening
        /// <summary>
        /// Only traces the event.
        /// </summary>
        private void waveOutDevice_PlaybackStopped(object sender, StoppedEventArgs e) {
            string TRACE_METHODNAME = "::waveOutDevice_PlaybackStopped";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
        }//END waveOutDevice_PlaybackStopped
        /// <summary>
        /// Reuses the array while the length matches, so each frame overwrites the last.
        /// BufferedWaveProvider.AddSamples copies the bytes into its own buffer, so queued audio is
        /// not affected.
        /// </summary>
        private void createListenBuffer(int length) {
            string TRACE_METHODNAME = "::createListenBuffer";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            if (this.listenBuffer == null ||
                listenBuffer.Length != length){
                this.listenBuffer = new byte[length];
                Debugging.TRACE_EVENT(TraceEventType.Critical, 8,
                    className + TRACE_METHODNAME + ": created new listenBuffer: " + length);
            }
        }//END createListenBuffer
        #endregion Listen
        #region Record
        /// <summary>
        /// Runs under recordLock from the Record setter. Turning on with a stream open opens a new
        /// file now; turning off closes any open file.
        /// </summary>
        private void setRecord(bool value){
            string TRACE_METHODNAME = "::setRecord";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            this.record = value;
            if (this.record){
                if (this.StreamIsOpen){
                    this.startRecording();
                }
            } else{
                this.stopRecording();
            }
        }
        /// <summary>
        /// Builds a name in RecordPath, joined with a backslash, such as TELVOTEC_PCM_ followed by
        /// Path.GetRandomFileName() and .wav, or .mp3 for MPEG. The file receives the frame bytes
        /// exactly as RecordAudio passes them.
        /// </summary>
        private void startRecording(){
            string TRACE_METHODNAME = "::startRecording";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            if (this.recordStream != null){
                return;
            }
            string extension = ".wav";
            if (this.RtpPayload == RtpPayloadType.MPEG){
                extension = ".mp3";
            } 
            var filepath = this.RecordPath + "\\" + this.RecordFileName + this.RtpPayload + "_" +
                           Path.GetRandomFileName() + extension;
            // A leftover file with this name is deleted, with failures only logged, before
            // File.Create opens it.
            if (File.Exists(filepath)){
                try{
                    File.Delete(filepath);
                } catch (Exception e){
                    Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TC_RECEIVE_ERROR,
                        className + TRACE_METHODNAME + ": " + e.ToString());
                }
            }
            this.recordStream = File.Create(filepath);
            Debugging.TRACE_EVENT(TraceEventType.Start, Debugging.TC_START,
                "Recording audio file open: " + this.recordStream.Name);
        }//END startRecording
        /// <summary>
        /// Flushes, then closes and clears the file; does nothing when no file is open.
        /// </summary>
        private void stopRecording(){
            string TRACE_METHODNAME = "::stopRecording";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            if (this.recordStream == null){
                return;
            }
            Debugging.TRACE_EVENT(TraceEventType.Stop, Debugging.TC_STOP,
                "Recording audio file close: " + this.recordStream.Name);
            this.recordStream.Flush();
            this.recordStream.Close();
            this.recordStream.Dispose();
            this.recordStream = null;
        }
        /// <summary>
        /// Recording is turned off and back on around the change, so an open file is closed and a
        /// new one starts in the new folder. With recording off, only the path changes.
        /// </summary>
        private void setRecordPath(string value){
            string TRACE_METHODNAME = "::setRecordPath";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            var active = this.Record;
            this.Record = false;
            this.recordPath = value;
            this.Record = active;
        }
        #endregion Record
        #region Audio Companding
        /// <summary>
        /// Throws InvalidOperationException while a stream is open. a_law or μ_law companding sets
        /// the matching law payload, and none keeps the current payload. setRtpPayload is called
        /// directly, so the layout is recomputed even when the payload does not change.
        /// </summary>
        private void setAudioCompanding(CompandingType value){
            string TRACE_METHODNAME = "::setAudioCompanding";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            if (this.StreamIsOpen){
                throw new InvalidOperationException(className + TRACE_METHODNAME + ": stream is open");
            }
            this.audioCompanding = value;
            var payload = this.RtpPayload;
            if (this.AudioCompanding == CompandingType.a_law){
                payload = RtpPayloadType.a_law;
            } else if (this.AudioCompanding == CompandingType.μ_law){
                payload = RtpPayloadType.μ_law;
            }
            this.setRtpPayload(payload);
        }//END setAudioCompanding
        #region Compand Input Stream
        /// <summary>
        /// Produces one companded frame by dispatching on the raw input format; mod is the
        /// read-index step between kept samples. Formats without a path throw
        /// NotImplementedException, which is not caught here. An IOException sets ReadLength to -1
        /// and skips the timing and record steps.
        /// </summary>
        private void compandInputStream(byte[] buffer, int offset) {
            string TRACE_METHODNAME = "::compand";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            if (this.AudioCompanding == CompandingType.none ||
                this.RtpPayload == RtpPayloadType.MPEG){
                return;
            }
            try{
                switch (this.UnCompandedRtpPayload){
                    case RtpPayloadType.a_law8bitMono24kHz:
                        // Law input at 24 kHz keeps every third byte, giving 8 kHz.
                        this.compandLaw(buffer, offset, 3);
                        break;
                    case RtpPayloadType.μ_law8bitMono24kHz:
                        this.compandLaw(buffer, offset, 3);
                        break;
                    case RtpPayloadType.PCM:
                        // mod counts bytes of 16-bit values, so 24 keeps every twelfth value. For
                        // interleaved stereo that is always the first channel: 48 kHz stereo gives
                        // 8000 values per second and 44.1 kHz stereo gives 7350.
                        this.compandPcm(buffer, offset, 24);
                        break;
                    case RtpPayloadType.PCM16bitBigEndianMono24kHz:
                        // 6 keeps every third 16-bit sample, giving 8 kHz from 24 kHz.
                        this.compandPcm(buffer, offset, 6);
                        break;
                    case RtpPayloadType.PCM16bitBigEndianMono8kHz:
                        // 2 keeps every sample, because readIndex is always even.
                        this.compandPcm(buffer, offset, 2);
                        break;
                    case RtpPayloadType.PCM16bitBigEndianStereo48kHz:
                        this.compandPcm(buffer, offset, 24);
                        break;
                    case RtpPayloadType.a_law:
                        throw new NotImplementedException(className + TRACE_METHODNAME);
                    case RtpPayloadType.MPEG:
                        throw new NotImplementedException(className + TRACE_METHODNAME);
                    case RtpPayloadType.μ_law:
                        throw new NotImplementedException(className + TRACE_METHODNAME);
                    case RtpPayloadType.unknown:
                        throw new NotImplementedException(className + TRACE_METHODNAME);
                    default:
                        throw new NotImplementedException(className + TRACE_METHODNAME);
                }
                if (this.ReadLength == 0){
                    return;
                }
                // The buffer index is reset so the next call starts a fresh frame. The listener
                // was already fed the uncompanded input while it was read.
                this.compandBufferIndex = 0;
                this.UpdateFrameDuration(); //持续时间
                this.UpdateTimeStamp(); //更新时间戳
                this.RecordAudio(buffer, offset, this.ReadLength);
            }catch (IOException e){
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TC_RECEIVE_ERROR,
                    className + TRACE_METHODNAME + ": " + e.ToString());
                this.ReadLength = -1;
            }
        }//END compandInputStream
        /// <summary>
        /// Reads a 24 kHz law stream and keeps every mod-th byte. With mod 3 that gives 8 kHz: 2400
        /// input bytes produce the 800-byte frame. Every input byte is also expanded from its law
        /// to 16 bit, low byte first, into the listen block, so 2400 inputs give the 4800 bytes
        /// that GetCompandingBufferSize reserves.
        /// </summary>
        private void compandLaw(byte[] buffer, int offset, int mod){
            string TRACE_METHODNAME = "::compandLaw";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            this.ReadLength = 0;
            var bytes = new byte[this.GetCompandingBufferSize()];
            // ReadLength starts at compandBufferIndex and rises with it. After one pass of the
            // inner loop, either the frame is full or the stream has ended, so the outer loop
            // ends.
            this.ReadLength = this.compandBufferIndex;
            int readIndex = 0;
            int writeIndex;
            byte companded;
            short expanded;
            while (this.ReadLength < this.FrameSize && this.Position < this.Length){
                readIndex = 0;
                writeIndex = 0;
                while (this.compandBufferIndex < this.FrameSize && this.Position < this.Length){
                    companded = (byte) this.InputStream.ReadByte();
                    // readIndex counts input bytes, so with mod 3 bytes 0, 3, 6 and so on are
                    // kept, while every byte is expanded for playback.
                    if (readIndex % mod == 0)
                    {
                        this.compandBuffer[this.compandBufferIndex++] = companded;
                        ++this.ReadLength;
                    }
                    expanded = this.UnCompandedRtpPayload == RtpPayloadType.a_law8bitMono24kHz ?
                        this.expand_Alaw(companded) : this.expand_μlaw(companded);
                    bytes[writeIndex++] = (byte)(255 & (expanded));
                    bytes[writeIndex++] = (byte)(255 & (expanded >> 8));
                    readIndex++;
                }
                // writeIndex becomes the byte count for AddSamples: two per input byte.
                readIndex = writeIndex;
                if (this.Listen){
                    lock (this.listenLock){
                        if (this.bufferedWaveProvider != null){
                            this.bufferedWaveProvider.AddSamples(bytes, 0, readIndex);
                        }
                    }
                }//END Listen
            }//END not enough bytes
            // At end of input, a short frame is zero-filled to FrameSize. A frame that ended
            // exactly at end of input is delivered as it is.
            if (this.Position >= this.Length){
                //remaining bytes in the frame should not be counted
                if (this.ReadLength < this.FrameSize){
                    Debugging.TRACE_EVENT(TraceEventType.Information, 8,
                        className + TRACE_METHODNAME + ": padding " + (this.FrameSize - this.ReadLength) + " frame bytes");
                    while (this.ReadLength < this.FrameSize){
                        this.compandBuffer[this.ReadLength++] = 0x00;
                    }
                }
            }//END Position >= Length
            // Copies the whole frame, padding included, into the caller's buffer.
            Array.Copy(this.compandBuffer, 0, buffer, offset, this.ReadLength);
        }
        /// <summary>
        /// Reads 16-bit samples low byte first and compresses each one: with linear2ulaw when
        /// RtpPayload is μ_law, with linear2alaw otherwise. Only samples whose byte offset
        /// readIndex is a multiple of mod are kept. The raw sample bytes go to playback unchanged.
        /// </summary>
        private void compandPcm(byte[] buffer, int offset, int mod){
            string TRACE_METHODNAME = "::compandPcm";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START,
                className + TRACE_METHODNAME);
            this.ReadLength = 0;
            var bytes = new byte[this.GetCompandingBufferSize()];
            this.ReadLength = this.compandBufferIndex;
            int readIndex = 0;
            byte companded;
            short unCompanded;
            while (this.ReadLength < this.FrameSize && this.Position < this.Length){
                readIndex = 0;
                if (this.RtpPayload == RtpPayloadType.μ_law){
                    while (this.compandBufferIndex < this.FrameSize &&
                       this.Position < this.Length){
                    bytes[readIndex] = (byte)this.InputStream.ReadByte();
                    bytes[readIndex + 1] = (byte)this.InputStream.ReadByte();
                    // Example: bytes 0xE8 0x03 give 1000, which linear2ulaw turns into 0xCE.
                    unCompanded = (short)((bytes[readIndex + 1] << 8) | bytes[readIndex]);
                    companded = this.linear2ulaw(unCompanded);
                    if (readIndex % mod == 0){
                        this.compandBuffer[this.compandBufferIndex++] = companded;
                        ++this.ReadLength;
                    }
                    readIndex += 2;
                }
            }else{
                    while (this.compandBufferIndex < this.FrameSize &&
                       this.Position < this.Length){
                    bytes[readIndex] = (byte)this.InputStream.ReadByte();
                    bytes[readIndex + 1] = (byte)this.InputStream.ReadByte();
                    // Example: bytes 0xE8 0x03 give 1000, which linear2alaw turns into 0xFA.
                    short linearVal = (short)((bytes[readIndex + 1] << 8) | bytes[readIndex]);
                    byte compandedLinVal = this.linear2alaw(linearVal);
                    if (readIndex % mod == 0)
                    {
                        this.compandBuffer[this.compandBufferIndex++] = compandedLinVal;
                        ++this.ReadLength;
                    }
                    readIndex += 2;
                }
                }
                if (this.Listen){
                    lock (this.listenLock){
                        if (this.bufferedWaveProvider != null){
                            // readIndex is now the count of raw bytes read in this pass: 1600 for
                            // a full 800-byte frame from 8 kHz mono input.
                            this.bufferedWaveProvider.AddSamples(bytes, 0, readIndex);
                        }
                    }
                }
            }//END while not read enough bytes
            if (this.Position >= this.Length){
                //remaining bytes in the frame should not be counted
                if (this.ReadLength < this.FrameSize){
                    Debugging.TRACE_EVENT(TraceEventType.Information, 8,
                        className + TRACE_METHODNAME + ": padding " + (this.FrameSize - this.ReadLength) +
                        " frame bytes");
                    while (this.ReadLength < this.FrameSize){
                        this.compandBuffer[this.ReadLength++] = 0x00;
                    }
                }
            }//END Position >= Length
                // Copies the whole frame, padding included, into the caller's buffer.
                Array.Copy(this.compandBuffer, 0, buffer, offset, this.ReadLength);
        }//END compandPcm
        /// <summary>
        /// Compresses a 16-bit linear sample to μ-law using a bias of 132 and the segment table
        /// below; the biased value is held in an int, and values past the table clip to 0x7F.
        /// Example: 0 becomes 132, which is segment 0 with mantissa (132&gt;&gt;3)&amp;0xF = 0, and
        /// 0 XOR 0xFF = 0xFF. expand_μlaw maps 0xFF back to 0.
        /// </summary>
        private byte linear2ulaw(int pcm_val){
            string TRACE_METHODNAME = "::linear2ulaw";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            byte mask;
            if (pcm_val < 0){
                // Negative input is mirrored and biased in one step, and the 0x7F mask leaves the
                // sign bit clear in the result. Example: -100 becomes 232, which is segment 0 with
                // mantissa 13, so 0x0D XOR 0x7F = 0x72.
                pcm_val = 132 - pcm_val;
                mask = 0x7F;
            } else{
                pcm_val += 132;
                mask = 0xff;
            }
            // A biased value above 0x7FFF gives segment 8 and clips; that happens for inputs above
            // 32635 in magnitude.
            byte seg = search(pcm_val);
            if (seg >= 8){ /* out of range */
                return (byte)(0x7F ^ mask);
            }
            // Example: 1000 biases to 1132, which is segment 3 (up to 0x7FF) with mantissa (1132
            // >> 6) & 0xF = 1, so 0x31 XOR 0xFF = 0xCE.
            var value = (byte)((seg << 4) | ((pcm_val >> (seg + 3)) & 0xF));
            return (byte)(value ^ mask);
        }
        /// <summary>
        /// Returns the first segment whose upper bound in seg_end is at least val, or 8 when val is
        /// above 0x7FFF. Example: 132 gives 0 and 1132 gives 3.
        /// </summary>
        private byte search(int val){
            string TRACE_METHODNAME = "::search";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            for (byte ix = 0; ix < seg_end.Length; ix++){
                if (val <= seg_end[ix]){
                    return ix;}}
            return 8;}
        /// <summary>
        /// Upper bounds of the eight segments, each 2^(8+i) - 1, from 255 up to 32767.
        /// </summary>
        private static short[] seg_end = new short[8] { 0xFF, 0x1FF, 0x3FF, 0x7FF, 0xFFF, 0x1FFF, 0x3FFF, 0x7FFF };
        /// <summary>
        /// Compresses a 16-bit sample to a-law. The sign picks the XOR mask, and negatives are
        /// mirrored less 8. Segments 0 and 1 both take bits 4 to 7; higher segments take the four
        /// bits below the segment's top bit.
        /// </summary>
        private byte linear2alaw(short pcm_val){
            string TRACE_METHODNAME = "::linear2alaw";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_FUNCTION_START, className + TRACE_METHODNAME);
            byte mask;
            if (pcm_val >= 0){
                mask = 0xd5;
            } else{
                mask = 0x55;
                // Example: -8 becomes 0, which is segment 0 with value 0, so 0 XOR 0x55 = 0x55.
                pcm_val = (short)(-pcm_val - 8);
            }
            byte seg = search(pcm_val);
            if (seg >= 8){return (byte)(0x7f ^ mask);}
            var value = (byte)(seg << 4);
            if (seg < 2){
                value |= (byte)((pcm_val >> 4) & 0xf);
            } else{
                // Example: 1000 is segment 2, and (1000 >> 5) & 0xF = 15, so 0x2F XOR 0xD5 = 0xFA.
                value |= (byte)((pcm_val >> (seg + 3)) & 0xf);}
            return (byte)(value ^ mask);}
        #endregion Compand Input Stream
        #endregion Audio Companding
        #endregion Private
        #endregion Setters/Getters
        /// <summary>
        /// Prefix for every trace message, and the XML end element name set in
        /// InitializeProperties.
        /// </summary>
        internal const string className = "AudioInputStream";
        /// <summary>
        /// Given to WaveOut.DesiredLatency, in milliseconds.
        /// </summary>
        private const int DEFAULT_WAVE_OUT_DESIRED_LATENCY = 500;
        /// <summary>
        /// Lower bound in milliseconds for the playback buffer and the default startWaveOut
        /// argument. The MPEG path passes it directly, and the factor of 10 turns it into 5000 ms.
        /// </summary>
        private const int DEFAULT_WAVE_OUT_BUFFER_DURATION_MINIMUM = 500;
    }
}
