using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;

namespace NAudio.Telvotec.mp3info
{
    /// <summary>
    /// Reads the MP3 frames of a stream one by one. The format facts are those of the first
    /// frame; the table of contents of all frames gives the total length.
    /// </summary>
    public class Mp3Reader : IDisposable
    {
        private Stream mp3Stream;
        private readonly long startPosition;
        private readonly Mp3FrameInfo firstFrame;
        private TOCCacheItem tableOfContents;

        /// <exception cref="InvalidDataException">The stream holds no MP3 frame.</exception>
        public Mp3Reader(Stream stream)
        {
            mp3Stream = stream;
            startPosition = stream.Position;
            Mp3Frame frame = Mp3Frame.LoadFromStream(stream, false);
            if (frame == null)
            {
                throw new InvalidDataException("No MP3 frame found");
            }
            firstFrame = new Mp3FrameInfo(frame);
            ResetStream();
        }

        public int BitRate { get { return firstFrame.BitRate; } }

        public int SampleRate { get { return firstFrame.SampleRate; } }

        public ChannelMode ChannelMode { get { return firstFrame.ChannelMode; } }

        /// <summary>Samples per channel in a frame.</summary>
        public int SampleCount { get { return firstFrame.SampleCount; } }

        public int FrameLengthInBytes { get { return firstFrame.FrameLength; } }

        /// <summary>Milliseconds of audio in a frame.</summary>
        public double FrameDuration { get { return SampleCount * 1000.0 / SampleRate; } }

        /// <summary>
        /// Copies the next frame into output at outputOffset; null at the end of the stream.
        /// </summary>
        public Mp3Frame ReadNextFrame(byte[] output, int outputOffset)
        {
            Mp3Frame frame = Mp3Frame.LoadFromStream(mp3Stream, true);
            if (frame != null)
            {
                Array.Copy(frame.RawData, 0, output, outputOffset, frame.FrameLength);
            }
            return frame;
        }

        /// <summary>
        /// Length of the whole stream, from its table of contents (built on first call).
        /// </summary>
        public double TotalSeconds()
        {
            if (tableOfContents == null)
            {
                long position = mp3Stream.Position;
                mp3Stream.Position = startPosition;
                tableOfContents = new TOCCacheItem { TableOfContents = new List<Mp3Index>() };
                Mp3Frame frame;
                while ((frame = Mp3Frame.LoadFromStream(mp3Stream, false)) != null)
                {
                    tableOfContents.TableOfContents.Add(new Mp3Index
                    {
                        FilePosition = frame.FileOffset,
                        SamplePosition = (int)tableOfContents.TotalSamples,
                        SampleCount = frame.SampleCount,
                        ByteCount = frame.FrameLength
                    });
                    tableOfContents.TotalSamples += frame.SampleCount;
                }
                mp3Stream.Position = position;
            }
            return (double)tableOfContents.TotalSamples / SampleRate;
        }

        /// <summary>
        /// Goes back to the start of the stream.
        /// </summary>
        public void ResetStream()
        {
            mp3Stream.Position = startPosition;
        }

        public void Close()
        {
            if (mp3Stream != null)
            {
                mp3Stream.Close();
            }
        }

        public void Dispose()
        {
            Close();
            mp3Stream = null;
        }
    }
}
