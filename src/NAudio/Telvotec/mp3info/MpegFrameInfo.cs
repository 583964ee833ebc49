using System.IO;
using NAudio.Wave;

namespace NAudio.Telvotec.mp3info
{
    /// <summary>
    /// The MPEG audio frame headers of a file.
    /// </summary>
    public class MpegFrameInfo
    {
        private readonly string path;

        public MpegFrameInfo(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The header of the file's first frame.
        /// </summary>
        /// <exception cref="InvalidDataException">The file has no MP3 frame header.</exception>
        public Mp3FrameInfo ReadFirstHeader()
        {
            using (FileStream stream = File.OpenRead(path))
            {
                Mp3Frame frame = Mp3Frame.LoadFromStream(stream, false);
                if (frame == null)
                {
                    throw new InvalidDataException("No MP3 frame header in " + path);
                }
                return new Mp3FrameInfo(frame);
            }
        }
    }
}
