/*
 * Parses a LIST chunk. It reads a four-byte TypeId and then the remaining declared bytes as hex,
 * appending both to the base chunk's ChunkString and ChunkList.
 */
using System;
using System.Diagnostics;
using System.IO;

using CommonLibrary;

namespace NAudio.Telvotec.mp3info
{
    public class ChunkType_LIST : ChunkType
    {
        #region Private constants...

        private const string className = "ChunkType_LIST";

        #endregion

        public uint TypeId { get; private set; }

        public ChunkType_LIST( BinaryReader reader )
            : base( ChunkIdType.LIST, reader )
        {
            // Four body bytes are consumed here, so the count below starts at 4.
            this.TypeId = reader.ReadUInt32();
            #region Build chunk...
            this.ChunkString += ChunkType.ConvertToLittleEndianHex( this.TypeId );
            #endregion
            #region Process chunk...
            this.ChunkList.Add("Type ID=" + this.TypeId.ToString());
            #endregion

            // The loop ends at the declared size or at end of stream, whichever comes first. A
            // size of 4 reads nothing more.
            int i = 4;
            string tempString = string.Empty;
            while (i < ChunkDataSize && (reader.BaseStream.Position < reader.BaseStream.Length))
            {
                byte tempByte = reader.ReadByte();
                tempString += tempByte.ToString("X02");
                i++;
            }
            #region Build chunk...
            this.ChunkString += tempString;
            #endregion
            #region Process chunk...
            this.ChunkList.Add("List of Text Labels and Names=" + tempString);
            #endregion
        }
    }
}
