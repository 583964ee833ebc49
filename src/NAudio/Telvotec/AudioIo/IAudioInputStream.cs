/*
 * Defines an audio source that is read as fixed-size RTP frames. It carries the RTP payload type
 * and timestamp bookkeeping, the frame size and duration, and the position and length of the
 * source. It also has switches for repeating, listening, recording to a path and companding. Open,
 * Reset and Close control the source, and ReadAudioFrame fills a caller's buffer one frame at a
 * time.
 */
using System;

namespace NAudio.Telvotec.AudioIo
{
    /// <summary>
    /// An audio source that is read as RTP frames.
    /// </summary>
    public interface IAudioInputStream : IDisposable
    {
        RtpPayloadType RtpPayload { get; set; }
        uint RtpTimeStampDelta { get; set; }
        double FrameDuration { get; set; }
        int FrameSize { get; set; }
        uint RtpTimeStamp { get; set; }
        long FramePosition { get; }
        int AudioFramesSent { get; set; }
        int BlockAlign { get; }
        bool LittleEndianAudio { get; set; }
        int ReadLength { get; }
        int AverageBytesPerSecond { get; }
        bool DataReady { get; set; }
        bool Repeat { get; set; }
        long Position { get; set; }
        long Length { get; }
        bool StreamIsOpen { get; }
        bool Listen { get; set; }
        bool Record { get; set; }
        string RecordPath { get; set; }
        CompandingType AudioCompanding { get; set; }

        event EventHandler<CommonLibrary.MaxSampleEventArgs> MaximumCalculated;

        void Open();
        void Close();
        void Reset();
        void ReadAudioFrame(byte[] buffer, int offset);
    }
}
