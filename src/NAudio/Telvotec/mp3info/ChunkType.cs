/*
 * Reads the shared eight-byte header of a RIFF chunk. The caller has already read the four-byte
 * ID, and the constructor reads only the 32-bit size. Each chunk is recorded twice: as hex text in
 * ChunkString and as "label=value" lines in ChunkList. Derived chunk classes call this constructor
 * first, then keep reading their own fields from the same reader and append to both members. The
 * static helpers turn numbers into hex or character text in file byte order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using CommonLibrary;

namespace NAudio.Telvotec.mp3info
{
    public class ChunkType
    {
        #region Private constants...

        private const string className = "ChunkType";

        #endregion

        public uint ChunkId { get; private set; }

        public string ChunkIDString { get; private set; }

        public uint ChunkDataSize { get; private set; }

        public string ChunkString { get; protected set; }

        public List<string> ChunkList { get; protected set; }

        #region Constructors and destructor...
        /// <summary>
        /// Hidden so that a chunk cannot be created without reading a size from a stream.
        /// </summary>
        private ChunkType()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="chunkId">The chunk ID that identifies the chunk within the file.</param>
        /// <param name="reader">The binary reader that we use to read the byte stream.</param>
        public ChunkType(ChunkIdType chunkId, BinaryReader reader)
        {
            // This must run first because it creates ChunkList and empties ChunkString, which the
            // next lines append to. The call is virtual, so a derived override runs here, before
            // the derived constructor body, and cannot undo values that body sets later.
            this.InitializeProperties();
            this.ChunkId = (uint)chunkId;
            this.ChunkIDString = chunkId.ToString();
            // The reader must be positioned just after the chunk ID. The size counts only the body
            // bytes that follow.
            this.ChunkDataSize = reader.ReadUInt32();
            // The ID is written as the enum's numeric value, most significant digit first. The
            // size on the next line is written in file byte order instead.
            this.ChunkString += ChunkType.ConvertToBigEndian(ChunkId);
            // For example, a size of 16 (0x10) becomes "10000000".
            this.ChunkString += ChunkType.ConvertToLittleEndianHex(ChunkDataSize);
            this.ChunkList.Add("Chunk ID=" + this.ChunkIDString);
            this.ChunkList.Add("Chunk size=" + this.ChunkDataSize.ToString());
        }
        #endregion
        public override string ToString()
        {
            return this.ChunkString;
        }

        #region Public methods...
        /// <summary>
        /// Eight upper-case hex digits, most significant first; 0x1234 gives "00001234".
        /// </summary>
        public static string ConvertToBigEndian(uint data)
        {
            string returnValue = data.ToString("X08");
            return returnValue;
        }

        /// <summary>
        /// The low byte comes first, matching the order on disk; 0x0102 gives "0201".
        /// </summary>
        public static string ConvertToLittleEndianHex(ushort data)
        {
            string returnValue = string.Empty;
            returnValue += (data & 0x00FF).ToString("X02");
            returnValue += ((data >> 8) & 0x00FF).ToString("X02");
            return returnValue;
        }

        /// <summary>
        /// Bytes are emitted lowest first; 0x00000010 gives "10000000".
        /// </summary>
        public static string ConvertToLittleEndianHex(uint data)
        {
            string returnValue = string.Empty;
            returnValue += (data & 0x000000FF).ToString("X02");
            returnValue += ((data >> 8) & 0x000000FF).ToString("X02");
            returnValue += ((data >> 16) & 0x000000FF).ToString("X02");
            returnValue += ((data >> 24) & 0x000000FF).ToString("X02");
            return returnValue;
        }

        /// <summary>
        /// Each byte becomes one character, lowest first. A value read from four ASCII bytes
        /// therefore gives them back in file order; 0x45564157 gives "WAVE".
        /// </summary>
        public static string ConvertToLittleEndianChar(uint data)
        {
            string returnValue = string.Empty;
            returnValue += ((char)(data & 0x000000FF)).ToString();
            returnValue += ((char)((data >> 8) & 0x000000FF)).ToString();
            returnValue += ((char)((data >> 16) & 0x000000FF)).ToString();
            returnValue += ((char)((data >> 24) & 0x000000FF)).ToString();
            return returnValue;
        }
        #endregion

        #region Protected methods...
        /// <summary>
        /// Overrides must call this base version, since it is the only place ChunkList is created.
        /// </summary>
        protected virtual void InitializeProperties()
        {
            string methodName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            this.ChunkId = 0;
            this.ChunkIDString = string.Empty;
            this.ChunkDataSize = 0;
            this.ChunkString = string.Empty;
            this.ChunkList = new List<String>();
        }
        #endregion
    }
}
