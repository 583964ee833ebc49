/*
 * Scans a WAVE stream one chunk at a time from its current position until the data chunk header
 * has been read. Each recognised ID is turned into the matching chunk parser object, collected in
 * ChunkList, and key format values are copied onto this object. From those values it derives total
 * size, duration, data size, RTP frame duration, timestamp step and an RTP payload type. On
 * success the stream is returned to its starting position, and AudioStartIndex records where the
 * audio bytes begin. An ID that is not a ChunkIdType name throws InvalidDataException after
 * restoring the position. Exceptions from the chunk parsers leave the stream wherever reading
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using CommonLibrary;
using NAudio.Telvotec.AudioIo;

namespace NAudio.Telvotec.mp3info
{
    public class WaveInfo
    {
        #region Private constants...

        private const string className = "WaveInfo";

        #endregion

        /// <summary>
        /// Separator between label and value.
        /// </summary>
        public const char SPLIT_CHARACTER = '=';

        #region Public properties...

        /// <summary>
        /// In seconds. It comes from the fact chunk's sample count divided by SampleRate, or
        /// otherwise from DataSize divided by AverageBytesPerSecond.
        /// </summary>
        public float Duration { get; private set; }

        /// <summary>
        /// Total file length in bytes: the RIFF chunk size plus the 8 bytes of its own ID and size
        /// field.
        /// </summary>
        public int Size { get; private set; }

        /// <summary>
        /// The stream position just after the data chunk header, which is where audio bytes start.
        /// </summary>
        public long AudioStartIndex { get; private set; }

        /// <summary>
        /// The ChunkString of every parsed chunk, joined in file order.
        /// </summary>
        public string Header { get; private set; }

        public List<ChunkType> ChunkList { get; private set; }

        public string WavFileDescriptionString { get; private set; }

        public string RiffType { get; private set; }

        public CompressionCodeType CompressionCode { get; private set; }

        public int NumberOfChannels { get; private set; }

        public uint SampleRate { get; private set; }

        public uint AverageBytesPerSecond { get; private set; }

        public ushort BlockAlign { get; private set; }

        /// <summary>
        /// Copied from the fmt chunk; bits per sample divided by 8 and truncated.
        /// </summary>
        public int BytesPerSample { get; private set; }

        public uint FormatDependentData { get; private set; }

        /// <summary>
        /// The declared size of the data chunk, cast to int.
        /// </summary>
        public int DataSize { get; private set; }

        /// <summary>
        /// Duration in milliseconds per rtp payload frame.
        /// </summary>
        public double FrameDuration { get; private set; }

        /// <summary>
        /// Timestamp increment per RTP payload frame.
        /// </summary>
        public int TimeStampDelta { get; set; }

        /// <summary>
        /// Chosen by updateRtpPayload from the compression code, channel count, bytes per sample
        /// and sample rate.
        /// </summary>
        public RtpPayloadType RtpPayload { get; private set; }

        #endregion

        #region Constructors and destructor...
        /// <summary>
        /// Leaves every property at its default, and ChunkList empty.
        /// </summary>
        public WaveInfo()
        {
            string methodName = "::WaveInfo()";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            initializeProperties();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="waveFileStream">The stream holding the wave file.</param>
        /// <exception cref="ArgumentNullException">waveFileStream == null</exception>
        /// <exception cref="NotSupportedException">Compression Code or number of channels is not supported.</exception>
        /// <exception cref="InvalidDataException">Unknown wav file chunk ID.</exception>
        public WaveInfo(Stream waveFileStream)
        {
            string methodName = "::WaveInfo(String)";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            initializeProperties();
            // initializeProperties must run first, because parsing appends to ChunkList and
            // Header.
            UpdateProperties(waveFileStream);
        }
        #endregion

        #region String properties
        public override string ToString()
        {
            string methodName = "::ToString";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            return this.WavFileDescriptionString;
        }
        #endregion

        #region Private methods...

        /// <summary>
        /// Each pass of the loop reads one four-byte ID, constructs the chunk object, and that
        /// object consumes the chunk's size and body. A second call on the same instance would
        /// append to ChunkList and Header again, since neither is cleared here.
        /// </summary>
        protected virtual void UpdateProperties(Stream waveFileStream)
        {
            string methodName = "::UpdateProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            if (waveFileStream == null)
            {
                throw new ArgumentNullException("waveFileStream == null");
            }

            // save the original position
            long originalPosition = waveFileStream.Position;
            // The reader is never disposed. Disposing it would close waveFileStream, which is
            // repositioned and left for the caller.
            BinaryReader binReader = new BinaryReader(waveFileStream);

            // Starting from UNKNOWN makes the loop run at least once.
            ChunkIdType chunkId = ChunkIdType.UNKNOWN;
            string exceptionMessage;

            // The loop ends right after the DATA header is read, or at end of stream. Chunks after
            // the data chunk are never examined.
            while (chunkId != ChunkIdType.DATA && binReader.BaseStream.Position < binReader.BaseStream.Length)
            {
                ChunkType chunk = null;

                // get the next chunk ID...
                // get the uint value of the chunk Id...
                uint chunkIdUInt = binReader.ReadUInt32();

                // convert the number to a string
                string chunkIdString = string.Empty;
                // Each byte becomes one character, lowest first, so the bytes "fmt " yield the
                // string "fmt ".
                chunkIdString += ((char)(chunkIdUInt & 0x000000FF)).ToString();
                chunkIdString += ((char)((chunkIdUInt >> 8) & 0x000000FF)).ToString();
                chunkIdString += ((char)((chunkIdUInt >> 16) & 0x000000FF)).ToString();
                chunkIdString += ((char)((chunkIdUInt >> 24) & 0x000000FF)).ToString();

                try
                {
                    // The case is ignored, so "fmt ", "data" and "fact" match the upper-case enum
                    // names and "cue " the lower-case one. Enum.Parse throws for any ID not in
                    // ChunkIdType.
                    chunkId = (ChunkIdType)Enum.Parse(typeof(ChunkIdType), chunkIdString, true);
                }
                catch (Exception)
                {
                    // reset the stream position
                    waveFileStream.Position = originalPosition;

                    // set up the error message
                    exceptionMessage = "Unknown wave file chunk ID: 0x" + chunkIdUInt.ToString("X4") + ", " + chunkIdString;
                    // The position has already been restored above, so the caller's stream is back
                    // where it started when this exception surfaces.
                    Debugging.TRACE_EVENT(TraceEventType.Error, LogVerbosity.ERROR, className + methodName + ": " + exceptionMessage);
                    throw new InvalidDataException(exceptionMessage);
                }

                switch (chunkId)
                {
                    case ChunkIdType.RIFF:
                        chunk = new ChunkType_RIFF(binReader);
                        // The RIFF size excludes its 8 header bytes. A RIFF size of 36 gives Size
                        // = 44.
                        this.Size = (int)(chunk.ChunkDataSize) + 8;
                        break;
                    case ChunkIdType.FMT:
                        chunk = new ChunkType_fmt(binReader);
                        // The fmt values are copied here, because the DATA and FACT branches and
                        // updateRtpPayload depend on them.
                        this.CompressionCode = ((ChunkType_fmt)chunk).CompressionCode;
                        this.NumberOfChannels = ((ChunkType_fmt)chunk).NumberOfChannels;
                        this.SampleRate = ((ChunkType_fmt)chunk).SampleRate;
                        this.AverageBytesPerSecond = ((ChunkType_fmt)chunk).AverageBytesPerSecond;
                        this.BlockAlign = ((ChunkType_fmt)chunk).BlockAlign;
                        this.BytesPerSample = ((ChunkType_fmt)chunk).BytesPerSample;
                        this.WavFileDescriptionString = ((ChunkType_fmt)chunk).AudioFormatDescriptionString;

                        // update the frame duration in milliseconds
                        // = bytesInFrame * 1/bytesPerSEcond * (1000 milliseconds/1 second)
                        this.FrameDuration = 1.2E6 / AverageBytesPerSecond;
                        // update the times stamp delta
                        this.TimeStampDelta = (int)(1200u * SampleRate / AverageBytesPerSecond);
                        // The two lines above treat one frame as 1200 bytes. At 8 kHz a-law (8000
                        // bytes/s), FrameDuration = 1.2E6 / 8000 = 150 ms and TimeStampDelta =
                        // 1200 * 8000 / 8000 = 1200. An AverageBytesPerSecond of 0 makes the uint
                        // division above throw DivideByZeroException.
                        updateRtpPayload();
                        break;
                    case ChunkIdType.DATA:
                        chunk = new ChunkType_data(binReader);
                        // The reader is now at the first audio byte, and the loop ends after this
                        // pass.
                        DataSize = (int)((ChunkType_data)chunk).ChunkDataSize;
                        // A non-zero Duration set earlier from a fact chunk takes precedence.
                        // Otherwise, for example, 80000 bytes at 8000 bytes/s gives 10 s. If no
                        // fmt chunk came first, the divisor is 0 and the float result is not
                        // finite.
                        if (this.Duration == 0.0f)
                        {
                            this.Duration = (float)DataSize / (float)this.AverageBytesPerSecond;
                        }
                        break;
                    case ChunkIdType.FACT:
                        chunk = new ChunkType_fact(binReader);
                        this.FormatDependentData = ((ChunkType_fact)chunk).FormatDependentData;
                        // The fact value is treated as a sample count; 80000 samples at 8000 Hz
                        // gives 10 s. This only takes effect when the fact chunk comes before the
                        // data chunk.
                        if (this.FormatDependentData != 0)
                        {
                            this.Duration = (float)this.FormatDependentData / (float)this.SampleRate;
                        }
                        break;
                    case ChunkIdType.LIST:
                        chunk = new ChunkType_LIST(binReader);
                        break;
                    // These chunk types are recognised but not parsed: the size is read and the
                    // body skipped.
                    case ChunkIdType.slnt:
                    case ChunkIdType.cue:
                    case ChunkIdType.plst:
                    case ChunkIdType.labl:
                    case ChunkIdType.note:
                    case ChunkIdType.ltxt:
                    case ChunkIdType.smpl:
                        chunk = new ChunkType(chunkId, binReader);
                        // The base constructor read only the size, so the body is skipped to land
                        // on the next chunk ID.
                        binReader.BaseStream.Seek(chunk.ChunkDataSize, SeekOrigin.Current);
                        break;
                    case ChunkIdType.JUNK:
                        chunk = new ChunkType_JUNK(binReader);
                        break;
                    case ChunkIdType.PAD:
                        chunk = new ChunkType_PAD(binReader);
                        break;
                    // Reached only by IDs that parse to a ChunkIdType member with no case above.
                    // The error is logged without throwing, chunk stays null, and that null is
                    // still added to ChunkList.
                    default: // unknown header
                        exceptionMessage = "Unknown wave file chunk ID: 0x" + chunkIdUInt.ToString("X4") + ", " + chunkIdString;
                        Debugging.TRACE_EVENT(TraceEventType.Error, LogVerbosity.ERROR, className + methodName + ": " + exceptionMessage);
                        break;
                }

                this.ChunkList.Add(chunk);
            } // end while

            // The reader sits just past the last header read, which after a data chunk is the
            // first audio byte.
            this.AudioStartIndex = binReader.BaseStream.Position;
            foreach (ChunkType chunk in this.ChunkList)
            {
                // Concatenated in the order the chunks were read.
                this.Header += chunk.ChunkString;
            }

            // return to the original position
            waveFileStream.Position = originalPosition;
        }

        /// <summary>
        /// Maps the format values copied from the fmt chunk to an RTP payload type. A-law and μ-law
        /// need mono, 1 byte per sample, at 8000 or 24000 Hz. PCM needs 2 bytes per sample, either
        /// mono at 8000 or 24000 Hz or stereo at 44100 or 48000 Hz. Every other combination gives
        /// unknown.
        /// </summary>
        private void updateRtpPayload()
        {
            string methodName = "::updateRtpPayload";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            switch (this.CompressionCode)
            {
                case CompressionCodeType.a_law:
                    {
                        if (this.NumberOfChannels == 1 && this.BytesPerSample == 1)
                        {
                            if (this.SampleRate == 8000)
                            {
                                this.RtpPayload = RtpPayloadType.a_law;
                            }
                            else if (this.SampleRate == 24000)
                            {
                                this.RtpPayload = RtpPayloadType.a_law8bitMono24kHz;
                            }
                            else
                            {
                                this.RtpPayload = RtpPayloadType.unknown;
                            }
                        }
                        else
                        {
                            this.RtpPayload = RtpPayloadType.unknown;
                        }
                        break;
                    }
                case CompressionCodeType.PCM:
                    {
                        // For PCM, only 16-bit samples (2 bytes after truncation) are mapped.
                        if (this.BytesPerSample == 2)
                        {
                            if (this.NumberOfChannels == 1)
                            {
                                if (this.SampleRate == 8000)
                                {
                                    this.RtpPayload = RtpPayloadType.PCM16bitBigEndianMono8kHz;
                                }
                                else if (this.SampleRate == 24000)
                                {
                                    this.RtpPayload = RtpPayloadType.PCM16bitBigEndianMono24kHz;
                                }
                                else
                                {
                                    this.RtpPayload = RtpPayloadType.unknown;
                                }
                            }
                            else if (NumberOfChannels == 2)
                            {
                                // Stereo 44.1 kHz PCM maps to the plain PCM member, not to a
                                // member named for a sample rate.
                                if (SampleRate == 44100)
                                {
                                    this.RtpPayload = RtpPayloadType.PCM;
                                }
                                else if (SampleRate == 48000)
                                {
                                    this.RtpPayload = RtpPayloadType.PCM16bitBigEndianStereo48kHz;
                                }
                                else
                                {
                                    this.RtpPayload = RtpPayloadType.unknown;
                                }
                            }
                            else
                            {
                                this.RtpPayload = RtpPayloadType.unknown;
                            }
                        }
                        else
                        {
                            this.RtpPayload = RtpPayloadType.unknown;
                        }
                        break;
                    }
                // Same rules as the a-law case: mono 8-bit at 8000 Hz, or at 24000 Hz for the 24
                // kHz member.
                case CompressionCodeType.μ_law:
                    {
                        if (this.NumberOfChannels == 1 && this.BytesPerSample == 1)
                        {
                            if (this.SampleRate == 8000)
                            {
                                this.RtpPayload = RtpPayloadType.μ_law;
                            }
                            else if (this.SampleRate == 24000)
                            {
                                this.RtpPayload = RtpPayloadType.μ_law8bitMono24kHz;
                            }
                            else
                            {
                                this.RtpPayload = RtpPayloadType.unknown;
                            }
                        }
                        else
                        {
                            this.RtpPayload = RtpPayloadType.unknown;
                        }
                        break;
                    }
                default:
                    {
                        this.RtpPayload = RtpPayloadType.unknown;
                        break;
                    }
            }
        }

        /// <summary>
        /// Sets the starting values that UpdateProperties relies on: an empty Header to append to,
        /// a new ChunkList, and a Duration of 0 so the DATA branch computes it.
        /// </summary>
        private void initializeProperties()
        {
            string methodName = "::initializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            this.Duration = 0.0f;
            this.Size = 0;
            this.AudioStartIndex = 0;
            this.Header = string.Empty;
            this.ChunkList = new List<ChunkType>();
            this.WavFileDescriptionString = string.Empty;
            this.RiffType = string.Empty;
            this.CompressionCode = CompressionCodeType.Unknown;
            this.NumberOfChannels = 0;
            this.SampleRate = 0;
            this.AverageBytesPerSecond = 0;
            this.BytesPerSample = 0;
            this.FormatDependentData = 0;
            this.FrameDuration = 0.0;
            this.TimeStampDelta = 0;
            this.RtpPayload = RtpPayloadType.unknown;
        }

        #endregion
    }
}
