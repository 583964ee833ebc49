/*
 * Parses the outer RIFF header. The base constructor reads the size of everything after the size
 * field, then this class reads the four-character form type and rejects any type other than
 * "WAVE".
 */
using System;
using System.Diagnostics;
using System.IO;

using CommonLibrary;

namespace NAudio.Telvotec.mp3info
{
    public class ChunkType_RIFF : ChunkType
    {
        #region Private constants...

        private const string className = "ChunkType_RIFF";

        #endregion

        public uint RiffType { get; private set; }

        public string RiffTypeString { get; private set; }

        public ChunkType_RIFF( BinaryReader reader )
            : base( ChunkIdType.RIFF, reader )
        {
            // The form type is the first four bytes of the RIFF body.
            this.RiffType = reader.ReadUInt32();
            // Decoded lowest byte first, so the file bytes "WAVE" give the string "WAVE".
            this.RiffTypeString = ChunkType.ConvertToLittleEndianChar( this.RiffType );
            #region Build chunk...
            this.ChunkString += ChunkType.ConvertToLittleEndianHex( this.RiffType );
            #endregion

            #region Process chunk...
            this.ChunkList.Add("Riff Type=" + this.RiffTypeString);
            // The comparison is case-sensitive and ordinal, so only exactly "WAVE" passes. The
            // throw leaves the reader just past the form type.
            if ( this.RiffTypeString != "WAVE")
            {
                throw new InvalidDataException(this.RiffTypeString + " != WAVE");
            }
            #endregion
        }

        protected override void InitializeProperties()
        {
            string methodName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            base.InitializeProperties();

            this.RiffType = 0;
            this.RiffTypeString = string.Empty;
        }
    }
}
