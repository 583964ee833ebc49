/*
 * Parses a WAVE format chunk. It reads the fixed 16-byte part in order: compression code, channel
 * count, sample rate, average byte rate, block align and bits per sample. It then reads the
 * optional extension size and bytes when the declared size is above 16. Each raw field is appended
 * to ChunkString in file byte order and logged in ChunkList as "label=value", and display strings
 * are set for code, channels and rate. An unsupported compression code or channel count throws
 * NotSupportedException partway through the chunk. Once parsing succeeds, the constructor joins
 * the display strings into AudioFormatDescriptionString.
 */
using System;
using System.Diagnostics;
using System.IO;

using CommonLibrary;

namespace NAudio.Telvotec.mp3info
{
    public class ChunkType_fmt : ChunkType
    {
        #region Private constants...

        private const string className = "ChunkType_fmt";

        #endregion

        /// <summary>
        /// Built by the constructor, for example "PCM (uncompressed), 16bit, Stereo, 44.100kHz".
        /// WaveInfo uses it as its own description.
        /// </summary>
        public string AudioFormatDescriptionString { get; private set; }

        #region Wave format header properties...

        public CompressionCodeType CompressionCode { get; private set; }

        public string CompressionCodeString { get; private set; }


        public ushort NumberOfChannels { get; private set; }

        public string NumberOfChannelsString { get; private set; }


        public uint SampleRate { get; private set; }

        public string SampleRateString { get; private set; }


        public uint AverageBytesPerSecond { get; private set; }


        public ushort BlockAlign { get; private set; }


        public ushort SignificantBitsPerSample { get; private set; }

        /// <summary>
        /// Derived from SignificantBitsPerSample by truncating division by 8. WaveInfo compares it
        /// when choosing an RTP payload type.
        /// </summary>
        public int BytesPerSample { get; private set; }


        /// <summary>
        /// True whenever the declared chunk size is above 16, even when the extension size read is
        /// 0.
        /// </summary>
        public bool HasExtraFormatBytes { get; private set; }

        public ushort ExtraFormatBytesSize { get; private set; }

        /// <summary>
        /// Stays null when there is no extension or its size is 0.
        /// </summary>
        public byte[] ExtraFormatBytes { get; private set; }

        #endregion

        #region Constructors and destructor...

        public ChunkType_fmt(BinaryReader reader)
            : base(ChunkIdType.FMT, reader)
        {
            // This must come before the lines below, because it fills the strings they join.
            processChunk_fmt(reader);

            // Appends to the empty string that InitializeProperties set.
            this.AudioFormatDescriptionString += this.CompressionCodeString + ", ";
            this.AudioFormatDescriptionString += this.SignificantBitsPerSample + "bit, ";
            this.AudioFormatDescriptionString += this.NumberOfChannelsString + ", ";
            this.AudioFormatDescriptionString += this.SampleRateString;
        }

        #endregion

        #region Private methods...

        /// <summary>
        /// Fields are read strictly in file layout order. Reordering any read would shift every
        /// later field.
        /// </summary>
        private void processChunk_fmt(BinaryReader reader)
        {
            string methodName = "::processChunk_fmt";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            // The first 16 bytes are the same format for all types.

            ushort compressionCodeValue = reader.ReadUInt16();
            #region Build chunk...
            // Appended in file byte order; for example, code 1 becomes "0100".
            this.ChunkString += ConvertToLittleEndianHex( compressionCodeValue );
            #endregion
            #region Process chunk...
            // Any numeric code can be cast here. A code with no case below, including one with no
            // enum member, reaches the default branch.
            this.CompressionCode = (CompressionCodeType)compressionCodeValue;
            switch ( this.CompressionCode )
            {
                #region PCM (uncompressed by standard)...
                case CompressionCodeType.PCM:
                    this.CompressionCodeString = "PCM (uncompressed)";
                    break;
                #endregion

                #region μ-Law Encoding...
                case CompressionCodeType.μ_law:
                    this.CompressionCodeString = "μ-law";
                    break;
                #endregion

                #region a-Law Encoding...
                case CompressionCodeType.a_law:
                    this.CompressionCodeString = "a-law";
                    break;
                #endregion

                #region Experimental...
                case CompressionCodeType.Experimental:
                    this.CompressionCodeString = "Experimental";
                    break;
                #endregion

                #region GSM 6.10...
                case CompressionCodeType.GSM_6_10:
                    this.CompressionCodeString = "GSM 6.10";
                    break;
                #endregion

                #region IMA ADPCM...
                case CompressionCodeType.IMA_ADPCM:
                    this.CompressionCodeString = "IMA ADPCM";
                    break;
                #endregion

                #region ITU G.721 ADPCM...
                case CompressionCodeType.ITU_G_721_ADPCM:
                    this.CompressionCodeString = "ITU G.721 ADPCM";
                    break;
                #endregion

                #region Yamaha Adpcm...
                case CompressionCodeType.Yamaha_ADPCM:
                    this.CompressionCodeString = "ITU G.723 ADPCM (Yamaha)";
                    break;
                #endregion

                #region Microsoft ADPCM...
                case CompressionCodeType.Microsoft_ADPCM:
                    this.CompressionCodeString = "Microsoft ADPCM";
                    break;
                #endregion

                #region MPEG...
                case CompressionCodeType.MPEG:
                    this.CompressionCodeString = "MPEG";
                    break;
                #endregion

                #region Unknown...
                case CompressionCodeType.Unknown:
                    this.CompressionCodeString = "Unknown";
                    break;
                #endregion

                #region Default...
                // Any compression code not listed above is rejected. The message is the enum name,
                // or the bare number for a value with no member. The reader is left right after
                // the compression field.
                default:
                    this.CompressionCodeString = this.CompressionCode.ToString();
                    throw new NotSupportedException(this.CompressionCodeString);
                #endregion
            }
            this.ChunkList.Add("Compression Code=" + this.CompressionCodeString);
            #endregion

            ushort numberOfChannels = reader.ReadUInt16();
            #region Build chunk...
            this.ChunkString += ConvertToLittleEndianHex( numberOfChannels );
            #endregion
            #region Process chunk...
            this.NumberOfChannels = numberOfChannels;
            // Only 1 or 2 channels are accepted. Anything else throws and leaves the reader after
            // the channel field.
            switch ( this.NumberOfChannels )
            {
                case 1: // mono
                    this.NumberOfChannelsString = "Mono";
                    break;
                case 2: // stereo
                    this.NumberOfChannelsString = "Stereo";
                    break;
                default:
                    throw new NotSupportedException("Number of channels: " + this.NumberOfChannels.ToString());
            }
            this.ChunkList.Add("Number of Channels=" + this.NumberOfChannelsString);
            #endregion

            uint sampleRateValue = reader.ReadUInt32();
            #region Build chunk...
            this.ChunkString += ConvertToLittleEndianHex( sampleRateValue );
            #endregion
            #region Process chunk...
            this.SampleRate = sampleRateValue;
            // The rate is converted from Hz to kHz, and three decimals are shown only when there
            // is a fractional part. 44100 gives 44.1, so "44.100kHz"; 8000 gives 8.0, so "8kHz".
            // Both formats use the current culture's decimal separator.
            float sampleRateFloatValue = (float)this.SampleRate / 1000.0f;
            int sampleRateIntValue = (int)sampleRateFloatValue;
            float sampleRateDecimal = sampleRateFloatValue - (float)sampleRateIntValue;
            if (sampleRateDecimal > 0.0f)
            {
                this.SampleRateString = sampleRateFloatValue.ToString("F3");
            }
            else
            {
                this.SampleRateString = sampleRateFloatValue.ToString();
            }
            this.SampleRateString += "kHz";
            this.ChunkList.Add("Sample Rate (Hz)=" + this.SampleRateString);
            #endregion

            uint averageBytesPerSecond = reader.ReadUInt32();
            #region Build chunk...
            this.ChunkString += ConvertToLittleEndianHex( averageBytesPerSecond );
            #endregion
            #region Process chunk...
            this.AverageBytesPerSecond = averageBytesPerSecond;
            this.ChunkList.Add("Average Bytes Per Second=" + this.AverageBytesPerSecond.ToString());
            #endregion

            ushort blockAlign = reader.ReadUInt16();
            #region Build chunk...
            this.ChunkString += ConvertToLittleEndianHex( blockAlign );
            #endregion
            #region Process chunk...
            this.BlockAlign = blockAlign;
            this.ChunkList.Add("Block align (number of bytes per sample slice)=" + this.BlockAlign.ToString());
            #endregion

            ushort significantBitsPerSample = reader.ReadUInt16();
            #region Build chunk...
            this.ChunkString += ConvertToLittleEndianHex( significantBitsPerSample );
            #endregion
            #region Process chunk...
            this.SignificantBitsPerSample = significantBitsPerSample;
            this.ChunkList.Add("Significant Bits Per Sample=" + this.SignificantBitsPerSample.ToString());
            // Shifting right by 3 divides by 8 and truncates. 16 bits gives 2 and 8 bits gives 1,
            // but 12 bits gives 1.
            this.BytesPerSample = this.SignificantBitsPerSample >> 3;
            #endregion

            // Now we are at index 16 in the chunk...
            // Check for extra format bytes...
            if (ChunkDataSize > 16)
            {
                // A declared size above 16 means a two-byte extension size field follows the fixed
                // part.
                this.HasExtraFormatBytes = true;

                ushort extraFormatBytesSize = reader.ReadUInt16();
                #region Build chunk...
                this.ChunkString += ConvertToLittleEndianHex( extraFormatBytesSize );
                #endregion
                #region Process chunk...
                this.ExtraFormatBytesSize = extraFormatBytesSize;
                this.ChunkList.Add("Extra Format Bytes Size=" + this.ExtraFormatBytesSize.ToString());

                // With a size of 0, nothing more is read and ExtraFormatBytes stays null.
                if (this.ExtraFormatBytesSize > 0)
                {
                    // The bytes are read in one call. The loop below then renders them as two hex
                    // digits each, in file order.
                    this.ExtraFormatBytes = reader.ReadBytes(this.ExtraFormatBytesSize);
                    string tempString = string.Empty;
                    for (int i = 0; i < this.ExtraFormatBytesSize; i++)
                    {
                        tempString += this.ExtraFormatBytes[i].ToString("X02");
                    }
                    #region Build chunk...
                    this.ChunkString += tempString;
                    #endregion
                    #region Process chunk...
                    this.ChunkList.Add("Extra Format Bytes=" + tempString);
                    #endregion
                }
                #endregion
            }
        }

        /// <summary>
        /// Runs from the base constructor before parsing. CompressionCode therefore reads Unknown
        /// until the real code is assigned.
        /// </summary>
        protected override void InitializeProperties()
        {
            string methodName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, LogVerbosity.ENTRY_EXIT, className + methodName);

            base.InitializeProperties();

            this.CompressionCode = CompressionCodeType.Unknown;
            this.CompressionCodeString = string.Empty;
            this.NumberOfChannels = 0;
            this.NumberOfChannelsString = string.Empty;
            this.SampleRate = 0;
            this.SampleRateString = string.Empty;
            this.AverageBytesPerSecond = 0;
            this.BlockAlign = 0;
            this.SignificantBitsPerSample = 0;
            this.BytesPerSample = 0;
            this.HasExtraFormatBytes = false;
            this.ExtraFormatBytesSize = 0;
            this.ExtraFormatBytes = null;
            this.AudioFormatDescriptionString = string.Empty;
        }

        #endregion
    }
}
