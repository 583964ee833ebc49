/*
 * Parses a fact chunk. A four-byte body is read as one unsigned number into FormatDependentData. A
 * body of any other size is read as hex text only, so FormatDependentData stays 0.
 */
using System.Diagnostics;
using System.IO;

using CommonLibrary;

namespace NAudio.Telvotec.mp3info
{
    public class ChunkType_fact : ChunkType
    {
        #region Private constants...

        private const string className = "ChunkType_fact";

        #endregion

        public uint FormatDependentData { get; private set; }

        #region Constructors and destructor...

        public ChunkType_fact( BinaryReader reader )
            : base( ChunkIdType.FACT, reader )
        {
            // WaveInfo treats a FormatDependentData of 0 as "no value". It then uses that value as
            // a sample count to compute Duration.
            if ( ChunkDataSize == 4 ) // The size of a single format field
            {
                this.FormatDependentData = reader.ReadUInt32();
                #region Build chunk...
                this.ChunkString += ChunkType.ConvertToLittleEndianHex( this.FormatDependentData );
                #endregion
                #region Process chunk...
                this.ChunkList.Add("Format dependent data=" + this.FormatDependentData.ToString());
                #endregion
            }
            else // Other than a simple value
            {
                // Nothing of the body has been read yet, so counting starts at 0. The loop stops
                // at the declared size or at end of stream.
                int i = 0;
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
                // In this branch only the hex text is kept, and no number is stored.
                this.ChunkList.Add("Format dependent data (number of samples in the waveform data chunk)=" + tempString);
                #endregion
            }
        }

        #endregion

        /// <summary>
        /// Zeroes FormatDependentData before the constructor body runs, so a non-four-byte fact
        /// chunk leaves it at 0.
        /// </summary>
        protected override void InitializeProperties()
        {
            string methodName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            base.InitializeProperties();
            this.FormatDependentData = 0;
        }
    }
}
