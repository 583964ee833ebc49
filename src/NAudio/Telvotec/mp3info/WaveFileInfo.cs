using System.IO;

namespace NAudio.Telvotec.mp3info
{
    /// <summary>
    /// The WAVE header of a file on disk; the file is read once and closed again.
    /// </summary>
    public class WaveFileInfo : WaveInfo
    {
        public string FileName { get; private set; }

        /// <exception cref="FileNotFoundException">The file does not exist.</exception>
        public WaveFileInfo(string fileName)
        {
            FileName = fileName;
            using (FileStream stream = File.OpenRead(fileName))
            {
                UpdateProperties(stream);
            }
        }
    }
}
