/*
 * Reads only the data chunk's size, leaving the reader at the first audio byte. WaveInfo stops its
 * scan there.
 */
using System.IO;

using CommonLibrary;

namespace NAudio.Telvotec.mp3info
{
    public class ChunkType_data : ChunkType
    {
        #region Private constants...

        private const string className = "ChunkType_data";

        #endregion

        public ChunkType_data( BinaryReader reader )
            : base( ChunkIdType.DATA, reader )
        {
        }
    }
}
