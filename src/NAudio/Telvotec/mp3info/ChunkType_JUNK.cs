/*
 * Parses a chunk whose body starts with a four-byte value, stored as TypeId. The rest of the
 * declared body is read byte by byte and kept only as hex text. Both parts are appended to the
 * ChunkString and ChunkList that the base constructor started.
 */
using System;
using System.Diagnostics;
using System.IO;

using CommonLibrary;

namespace NAudio.Telvotec.mp3info
{
    public class ChunkType_JUNK : ChunkType
    {
        #region Private constants...

        private const string className = "ChunkType_JUNK";

        #endregion

        public uint TypeId { get; private set; }

        #region Constructors and destructor...
        public ChunkType_JUNK( BinaryReader reader )
            : base( ChunkIdType.JUNK, reader )
        {
            // The body's first four bytes become TypeId, which is why the byte counter below
            // starts at 4.
            this.TypeId = reader.ReadUInt32();
            #region Build chunk...
            this.ChunkString += ChunkType.ConvertToLittleEndianHex( this.TypeId );
            #endregion
            #region Process chunk...
            this.ChunkList.Add("Type ID=" + this.TypeId.ToString());
            #endregion

            // i counts body bytes consumed. Reading stops at the declared size or at end of
            // stream, so a truncated file ends the loop quietly. For example, a size of 12 reads 8
            // more bytes after TypeId.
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
        #endregion
        /// <summary>
        /// Runs from the base constructor before this class's constructor body, so TypeId is zeroed
        /// and then overwritten.
        /// </summary>
        protected override void InitializeProperties()
        {
            string methodName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            base.InitializeProperties();

            this.TypeId = 0;
        }
    }
}
