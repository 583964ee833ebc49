/*
 * Feeds audio from a caller-supplied Stream into the AudioInputStream pipeline, either as MP3
 * frames or as fixed-size blocks of μ-law, a-law or 16-bit PCM. The three-argument constructor
 * fixes the format. For MPEG it wraps the stream in an Mp3Reader and takes bit rate, frame length
 * and duration from it. For the other formats it takes byte rate, frame size and block alignment
 * from a fixed table and derives frame duration and the RTP timestamp step. Open must come next:
 * it hands the stream to the base class as InputStream, resets it and sizes the sample
 * aggregator's notification count. MPEG frames are then pulled through ReadNextMp3Frame, and
 * UpdateTimeStamp advances the RTP clock by one frame's worth of 90 kHz ticks.
 */
using System;
using System.Linq;

using System.Diagnostics;

using System.IO;

using CommonLibrary;
using NAudio.Wave;
using NAudio.Telvotec.mp3info;

namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// Every override below branches on RtpPayload the same way: MPEG goes through the Mp3Reader,
    /// and all other formats use the fixed-table values or the base class.
    /// </summary>
    public class AudioInputMemoryStream : AudioInputStream
    {
        private const string className = "AudioInputMemoryStream";

        /// <summary>
        /// Set only for the non-MPEG formats; Open casts it to int to size the notification count.
        /// </summary>
        private SampleRatesSupportedType SampleRate;
        /// <summary>
        /// Held until Open hands it to the base class as InputStream. On the MPEG path the
        /// Mp3Reader reads this same object, which is why Reset rewinds both.
        /// </summary>
        private Stream audioMemoryStream;

        /// <summary>
        /// Non-null only on the MPEG path, from construction until Close or Dispose. Reset,
        /// UpdateTimeStamp and HandleRtpPayloadChanged dereference it whenever RtpPayload is MPEG,
        /// and ReadNextMp3Frame always does.
        /// </summary>
        public Mp3Reader Mp3FileInfo
        { get; private set; }

        /// <summary>
        /// Byte offset where audio begins in a non-MPEG stream; Reset seeks here, so bytes before
        /// it are skipped every time the stream is rewound.
        /// </summary>
        private int AudioStartIndex
        { get; set; }

        /// <summary>
        /// 1 or 2 for the fixed-table formats; left at 0 on the MPEG path, where Open never divides
        /// by it.
        /// </summary>
        private int channelCount
        { get; set; }

        /// <summary>
        /// Only the MPEG path sets this, from the Mp3Reader; it stays 0 for the other formats.
        /// </summary>
        public double TotalSeconds
        { get; private set; }

        /// <summary>
        /// Creates a source with no stream and no format; the fields the three-argument constructor
        /// fills stay at their defaults.
        /// </summary>
        public AudioInputMemoryStream()
            : base()
        {
            string procedureName = "::AudioInputMemoryStream";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName + "()");
        }  /* End of AudioInputMemoryStream Constructor */

        public AudioInputMemoryStream(Stream stream,
            RtpPayloadType payloadType,
            int audioStartIndex
            )
            : base()
        {
            string procedureName = "::AudioInputMemoryStream";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName + "(Stream, RtpPayloadType, int)");

            string message = String.Empty;
            this.audioMemoryStream = stream;
            this.AudioStartIndex = audioStartIndex;
            // Each case fixes byte rate, bytes per frame and bytes per sample frame. For example,
            // a_law gives 8000 B/s and 800-byte frames, while PCM16bitBigEndianStereo48kHz gives
            // 192000 B/s, 1200-byte frames and 4-byte blocks (2 bytes × 2 channels).
            switch(payloadType)
            {
                case RtpPayloadType.MPEG:
                    if (this.Mp3FileInfo != null)
                        this.Mp3FileInfo.Dispose();
                    this.Mp3FileInfo = new Mp3Reader(this.audioMemoryStream);
                    this.RtpPayload = RtpPayloadType.MPEG;
                    // Dividing by 8 turns the bit rate into the byte rate; for example, 128000
                    // gives 16000.
                    this.AverageBytesPerSecond = (int)(Mp3FileInfo.BitRate / 8.0);
                    this.FrameSize = Mp3FileInfo.FrameLengthInBytes;
                    this.BlockAlign = 1;
                    this.FrameDuration = Mp3FileInfo.FrameDuration;
                    this.TotalSeconds = Mp3FileInfo.TotalSeconds();
                    // Returning here skips the shared tail. For MPEG, this constructor therefore
                    // sets neither UnCompandedRtpPayload, RtpTimeStampDelta nor the initial
                    // timestamp.
                    return;
                case RtpPayloadType.μ_law:
                    this.AverageBytesPerSecond = 8000;
                    this.FrameSize = 800;
                    this.BlockAlign = 1;
                    this.SampleRate = SampleRatesSupportedType.eightK;
                    this.channelCount = 1;
                    break;
                case RtpPayloadType.μ_law8bitMono24kHz:
                    this.AverageBytesPerSecond = 24000;
                    this.FrameSize = 1200;
                    this.BlockAlign = 1;
                    this.SampleRate = SampleRatesSupportedType.twentyfourK;
                    this.channelCount = 1;
                    break;
                case RtpPayloadType.a_law:
                    this.AverageBytesPerSecond = 8000;
                    this.FrameSize = 800;
                    this.BlockAlign = 1;
                    this.SampleRate = SampleRatesSupportedType.eightK;
                    this.channelCount = 1;
                    break;
                case RtpPayloadType.a_law8bitMono24kHz:
                    this.AverageBytesPerSecond = 24000;
                    this.FrameSize = 1200;
                    this.BlockAlign = 1;
                    this.SampleRate = SampleRatesSupportedType.twentyfourK;
                    this.channelCount = 1;
                    break;
                case RtpPayloadType.PCM16bitBigEndianMono8kHz:
                    this.AverageBytesPerSecond = 16000;
                    this.FrameSize = 800;
                    this.BlockAlign = 2;
                    this.SampleRate = SampleRatesSupportedType.eightK;
                    this.channelCount = 1;
                    break;
                case RtpPayloadType.PCM16bitBigEndianMono24kHz:
                    this.AverageBytesPerSecond = 48000;
                    this.FrameSize = 600;
                    this.BlockAlign = 2;
                    this.SampleRate = SampleRatesSupportedType.twentyfourK;
                    this.channelCount = 1;
                    break;
                case RtpPayloadType.PCM16bitBigEndianStereo48kHz:
                    this.AverageBytesPerSecond = 192000;
                    this.FrameSize = 1200;
                    this.BlockAlign = 4;
                    this.SampleRate = SampleRatesSupportedType.fortyeightK;
                    this.channelCount = 2;
                    break;
                // Generic PCM is taken as 16-bit stereo at 44.1 kHz: 44100 × 2 channels × 2 bytes
                // = 176400 B/s.
                case RtpPayloadType.PCM:
                    this.AverageBytesPerSecond = 176400;
                    this.FrameSize = 1200;
                    this.BlockAlign = 4;
                    this.SampleRate = SampleRatesSupportedType.fortyfourK;
                    this.channelCount = 2;
                    break;
                // Any other payload type stops construction with NotSupportedException before
                // RtpPayload is set.
                default:
                    message = payloadType.ToString() + " is not supported." +
                        Environment.NewLine +
                        "Use μ-law, 8bit, Mono, 8kHz or 22.05kHz format, " +
                        "a-law, 8bit, Mono, 8kHz or 24kHz format, " +
                        "PCM, 16bit, Mono, 8kHz or 24kHz format, or " +
                        "PCM, 16bit, Stereo, 44.1kHz or 48kHz format.";
                    throw new NotSupportedException(message);
            }

            this.UnCompandedRtpPayload = payloadType;
            this.RtpPayload = payloadType;
            if (this.RtpPayload != RtpPayloadType.MPEG)
                this.FrameDuration = this.FrameSize * 1000.0 / this.AverageBytesPerSecond;

            // The RTP step is samples per frame, with a stereo pair counted as one: 800 / 1 = 800
            // for μ-law, 800 / 2 = 400 for 8 kHz 16-bit mono, and 1200 / 4 = 300 for 48 kHz
            // stereo.
            this.RtpTimeStampDelta = (uint)(this.FrameSize / this.BlockAlign);
            this.UpdateTimeStamp();
            // Whatever the update added is discarded, so the first frame is stamped 0.
            this.RtpTimeStamp = 0;
        }  /* End of AudioInputMemoryStream Constructor */

        public override void Open()
        {
            string procedureName = "::Open";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            // The constructor's stream must be assigned before Reset, which seeks InputStream.
            this.InputStream = this.audioMemoryStream;
            this.RecordFileName = "MemoryStream_";

            base.Open();
            this.Reset();

            int notificationCount = 0;
            if (RtpPayload == RtpPayloadType.MPEG)
            {
                // With FrameDuration in milliseconds, 1000 / FrameDuration is frames per second,
                // and multiplying by frame length gives bytes per second. The count is a quarter
                // of that: 26.12 ms frames of 418 bytes give 38.28 × 418 ≈ 16003, and /4 gives
                // 4000.
                double unscaleSampleCount = 1000.0 / (double)Mp3FileInfo.FrameDuration;
                unscaleSampleCount *= Mp3FileInfo.FrameLengthInBytes;
                notificationCount = (int)(unscaleSampleCount / 4.0);
            }
            else
            {
                // The enum's integer value is quartered and then divided by the channel count,
                // both with integer division, so a stereo source gets half the mono count.
                notificationCount = (int)this.SampleRate / 4;
                notificationCount /= channelCount;
            }

            this.SampleAggregator.NotificationCount = notificationCount;
            string message = ": RtpPayload: " + this.RtpPayload.ToString() +
                ", FrameSize: " + this.FrameSize.ToString() +
               ", BlockAlign: " + this.BlockAlign.ToString() +
                    ", RtpTimeStamp: " + this.RtpTimeStamp +
                    ", FramePosition: " + this.FramePosition +
                    ", AudioFramesSent: " + this.AudioFramesSent;
            Debugging.TRACE_EVENT(TraceEventType.Start, Debugging.TC_ON_ENTRY,
                className + procedureName + message);
        }  /* End of Open */

        /// <summary>
        /// Reset the input stream to the beginning.
        /// </summary>
        public override void Reset()
        {
            string procedureName = "::Reset";
            Debugging.TRACE_EVENT(TraceEventType.Information, 8,
                className + procedureName);

            base.Reset();

            if (this.RtpPayload == RtpPayloadType.MPEG)
            {
                // The reader is reset together with the stream so its frame state matches byte 0;
                // the MPEG path ignores AudioStartIndex.
                this.InputStream.Seek(0, SeekOrigin.Begin);
                this.Mp3FileInfo.ResetStream();
            }
            else
            {
                // FramePosition and the stream both start at the audio start offset. Seek needs a
                // seekable stream and a non-null InputStream, which Open assigns before calling
                // Reset.
                this.FramePosition = this.AudioStartIndex;
                this.InputStream.Seek(this.FramePosition, SeekOrigin.Begin);
            }
            this.DataReady = true;
        }  /* End of Reset */

        /// <summary>
        /// Close this audio input device.
        /// </summary>
        public override void Close()
        {
            string procedureName = "::Close";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            // If Open never assigned a stream, there is nothing to log or close, and the base
            // Close is skipped too.
            if (this.InputStream == null)
                return;

            // State is captured for the trace before the reader is disposed and the base class
            // closes.
            string message = ": RtpPayload: " + this.RtpPayload.ToString() +
                    ", RtpTimeStamp: " + this.RtpTimeStamp +
                    ", FramePosition: " + this.FramePosition +
                    ", AudioFramesSent: " + this.AudioFramesSent;
            Debugging.TRACE_EVENT(TraceEventType.Stop, Debugging.TC_ON_EXIT,
                className + procedureName + message);

            if (this.RtpPayload == RtpPayloadType.MPEG)
            {
                if (this.Mp3FileInfo != null)
                    this.Mp3FileInfo.Dispose();
                // Clearing the reference lets the null check in Dispose skip a reader that Close
                // has already disposed.
                this.Mp3FileInfo = null;
            }

            base.Close();
        }  /* End of Close */

        /// <summary>
        /// Release all of the input device resources.
        /// </summary>
        public override void Dispose()
        {
            string procedureName = "::Dispose";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);
            // The base class is released before the reader.
            base.Dispose();

            if (this.RtpPayload == RtpPayloadType.MPEG)
            {
                if (this.Mp3FileInfo != null)
                    this.Mp3FileInfo.Dispose();
                this.Mp3FileInfo = null;
            }
        }  /* End of Dispose */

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

            int sampleCount,
                sampleRate;
            // Calculate the RTP timestamp from the frame's sample count
            // and sample rate, scaled to the 90 kHz RTP clock.
            sampleCount = this.Mp3FileInfo.SampleCount;
            sampleRate = this.Mp3FileInfo.SampleRate;

            // Adding half the sample rate before dividing rounds to the nearest tick.
            double mediaSampleCount = sampleCount * (double)90000;

            // For 576 samples at 22050 Hz: (51840000 + 11025) / 22050 ≈ 2351.52, which the uint
            // cast truncates to 2351 ticks. At 1152 samples and 48000 Hz the sum is 2160.5, giving
            // 2160.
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

            if (this.RtpPayload == RtpPayloadType.MPEG)
                this.FrameDuration = this.Mp3FileInfo.FrameDuration;
            else
                base.UpdateFrameDuration();
        } /* End of UpdateFrameDuration */

        protected override void InitializeProperties()
        {
            string procedureName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            // Base defaults are set first, so the two assignments after it take precedence.
            base.InitializeProperties();
            this.Mp3FileInfo = null;
            this.Repeat = true;
        } /* End of InitializeProperties */

        protected override void HandleRtpPayloadChanged()
        {
            string procedureName = "::setRtpPayload";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            RtpPayloadType rtpPayload = this.RtpPayload;
            switch (rtpPayload)
            {
                case RtpPayloadType.MPEG: // MPEG Layer 3, mp3.

                    // Needs a non-null Mp3FileInfo. These lines mirror the constructor's MPEG
                    // branch, so a payload change leaves the same state as construction.
                    this.FrameSize = this.Mp3FileInfo.FrameLengthInBytes;
                    this.FrameDuration = this.Mp3FileInfo.FrameDuration;
                    this.BlockAlign = 1;
                    this.AverageBytesPerSecond = (int)(Mp3FileInfo.BitRate / 8.0);
                    this.UpdateTimeStamp();
                    // As in the constructor, the update's increment is discarded, so the first
                    // frame after the change is stamped 0.
                    this.RtpTimeStamp = 0;

                    // For these values to be recalculated - the mp3 frame reader must read
                    // the whole file or at least 90% of it - mp3 sizes vary considerably.
                    this.TotalSeconds = Mp3FileInfo.TotalSeconds();

                    // This is used for the Acm deccompression of this audio type.
                    if (this.decompressor != null)
                    {
                        // Dropping the decompressor means one built for an earlier format is never
                        // reused on MPEG data.
                        this.decompressor.Dispose();
                        this.decompressor = null;
                    }
                    break;
                default:
                    // Non-MPEG formats keep the base class's handling.
                    base.HandleRtpPayloadChanged();
                    break;
            }
        } /* End of HandleRtpPayloadChanged */

        protected override NAudio.Wave.Mp3Frame ReadNextMp3Frame(byte[] output, int outputOffset)
        {
            string procedureName = "::ReadNextMp3Frame";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TC_AUDIO,
                className + procedureName);

            // The reader writes the next frame into output at outputOffset; a null result means no
            // further frame.
            Mp3Frame frame = Mp3FileInfo.ReadNextFrame(output, outputOffset);
            if (frame == null)
            {
                // At end of data, ReadLength and FrameSize drop to 0 and Position jumps to Length,
                // marking the stream as exhausted.
                this.ReadLength = 0;
                this.FrameSize = 0;
                this.Position = this.Length;
            }
            else
            {
                this.ReadLength = frame.FrameLength;
                // FrameSize follows each frame's length because MP3 frames can differ in size, for
                // instance through padding or a changing bit rate.
                this.FrameSize = this.ReadLength;
            }

            return frame;
        }
    } /* End of Class AudioInputMemoryStream */
} /* End of namespace */
