/*
 * Captures the header fields of an NAudio Mp3Frame in an object that stands alone, and compares
 * those fields with other frames or snapshots. Its properties can be set only by the two
 * constructors. A snapshot compared with another Mp3FrameInfo, or tested with IsSimilar, matches
 * on five format fields, while Equals(Mp3Frame) also checks the four per-frame fields. Each
 * comparison and hash call first writes a verbose trace event. Mp3Index is a mutable record that
 * pairs a file position with sample and byte counts; it has no behaviour of its own.
 */
using System;
using System.Media;
using CommonLibrary;

using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Runtime.CompilerServices;
using NAudio.FileFormats.Mp3;
using System.Diagnostics;
using System.Speech.Synthesis;
using NAudio.Telvotec.mp3info;

namespace NAudio.Telvotec.mp3info
{
    public class Mp3FrameInfo
    {
        #region Constructor
        /// <summary>
        /// Prefix for the trace messages, so each one reads like "Mp3FrameInfo::Equals".
        /// </summary>
        private const string className = "Mp3FrameInfo";

        public int SampleRate
        {
            get;
            private set;
        }

        public int FrameLength
        {
            get;
            private set;
        }

        public int BitRate
        {
            get;
            private set;
        }

        public MpegVersion MpegVersion
        {
            get;
            private set;
        }

        public MpegLayer MpegLayer
        {
            get;
            private set;
        }

        public ChannelMode ChannelMode
        {
            get;
            private set;
        }

        public int SampleCount
        {
            get;
            private set;
        }

        public int ChannelExtension
        {
            get;
            private set;
        }

        public int BitRateIndex
        {
            get;
            private set;
        }
        /// <summary>
        /// Zero numbers, Reserved layer and version, and Stereo mode give a placeholder, and any
        /// two default instances compare equal.
        /// </summary>
        public Mp3FrameInfo()
        {
            BitRate = 0;
            BitRateIndex = 0;
            ChannelExtension = 0;
            ChannelMode = ChannelMode.Stereo;
            FrameLength = 0;
            MpegLayer = MpegLayer.Reserved;
            MpegVersion = MpegVersion.Reserved;
            SampleCount = 0;
            SampleRate = 0;
        }
        /// <summary>
        /// Copies all nine header values from the frame; a null frame throws NullReferenceException
        /// at the first property read.
        /// </summary>
        public Mp3FrameInfo(Mp3Frame frame)
        {
            BitRate = frame.BitRate;
            BitRateIndex = frame.BitRateIndex;
            ChannelExtension = frame.ChannelExtension;
            ChannelMode = frame.ChannelMode;
            FrameLength = frame.FrameLength;
            MpegLayer = frame.MpegLayer;
            MpegVersion = frame.MpegVersion;
            SampleCount = frame.SampleCount;
            SampleRate = frame.SampleRate;
        }
        #endregion Constructor
        #region Method
        /// <summary>
        /// Values are joined by single spaces with no labels, in this order: BitRate, BitRateIndex,
        /// ChannelExtension, ChannelMode, FrameLength, MpegLayer, MpegVersion, SampleCount,
        /// SampleRate.
        /// </summary>
        public override string ToString()
        {
            return "Mp3FrameInfo: " + BitRate.ToString() + " " + BitRateIndex.ToString() + " " + ChannelExtension.ToString() + " " + ChannelMode.ToString() + " " + FrameLength.ToString() + " "
                + MpegLayer.ToString() + " " + MpegVersion.ToString() + " " + SampleCount.ToString() + " " + SampleRate.ToString();
        }
        /// <summary>
        /// Sends the call on by runtime type, testing Mp3Frame first; a null argument fails both
        /// `is` tests and returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            string func = "::Equals";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16, className + func);
            if (obj is Mp3Frame) return Equals(obj as Mp3Frame);
            else if (obj is Mp3FrameInfo) return Equals(obj as Mp3FrameInfo);
            else return false;
        }
        /// <summary>
        /// Compares only the format fields, so snapshots that differ just in FrameLength,
        /// SampleCount, BitRateIndex or ChannelExtension are equal.
        /// </summary>
        public virtual bool Equals(Mp3FrameInfo obj)
        {
            string func = "::Equals";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16, className + func);
            if (obj == null) return false;
            if (!((this.BitRate == obj.BitRate))) return false;
            if (!((this.ChannelMode == obj.ChannelMode))) return false;
            if (!((this.MpegLayer == obj.MpegLayer))) return false;
            if (!((this.MpegVersion == obj.MpegVersion))) return false;
            if (!((this.SampleRate == obj.SampleRate))) return false;
            return true;
        }
        /// <summary>
        /// Stricter than the snapshot overload, because all nine copied fields must match,
        /// including the per-frame length and sample count.
        /// </summary>
        public virtual bool Equals(Mp3Frame obj)
        {
            string func = "::Equals";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16, className + func);
            if (obj == null) return false;
            if (!((this.BitRate == obj.BitRate))) return false;
            if (!((this.ChannelExtension == obj.ChannelExtension))) return false;
            if (!((this.ChannelMode == obj.ChannelMode))) return false;
            if (!((this.MpegLayer == obj.MpegLayer))) return false;
            if (!((this.MpegVersion == obj.MpegVersion))) return false;
            if (!((this.SampleRate == obj.SampleRate))) return false;

            if (!((this.BitRateIndex == obj.BitRateIndex))) return false;
            if (!((this.FrameLength == obj.FrameLength))) return false;
            if (!((this.SampleCount == obj.SampleCount))) return false;
            return true;
        }
        /// <summary>
        /// Makes the same five-field check as Equals(Mp3FrameInfo), but against a live Mp3Frame,
        /// for frames that share a format but differ in size.
        /// </summary>
        public bool IsSimilar(Mp3Frame obj)
        {
            string func = "::IsSimilar";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16, className + func);
            if (obj == null) return false;
            if (!((this.BitRate == obj.BitRate))) return false;
            if (!((this.ChannelMode == obj.ChannelMode))) return false;
            if (!((this.MpegLayer == obj.MpegLayer))) return false;
            if (!((this.MpegVersion == obj.MpegVersion))) return false;
            if (!((this.SampleRate == obj.SampleRate))) return false;
            return true;
        }
        /// <summary>
        /// With BitRate 128000 and SampleRate 44100 the low part is 128000 ^ 44100 = 88132. Each
        /// enum is shifted two bits further up, to 24, 26 and 28, so enum values below 4 do not
        /// overlap one another.
        /// </summary>
        public override int GetHashCode()
        {
            string func = "::GetHashCode";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, 16, className + func);
            // Built from the five fields that Equals(Mp3FrameInfo) compares.
            return BitRate ^ SampleRate ^ ((int)ChannelMode << 24) ^ ((int)MpegLayer << 26) ^ ((int)MpegVersion << 28);
        }
        #endregion Method
    }
    /// <summary>
    /// Plain mutable record with public setters. Nothing here checks that the positions and counts
    /// agree with one another.
    /// </summary>
    class Mp3Index
    {
        public Int64 FilePosition
        {
            get;
            set;
        }

        public int SamplePosition
        {
            get;
            set;
        }

        public int SampleCount
        {
            get;
            set;
        }

        public int ByteCount
        {
            get;
            set;
        }

        /// <summary>
        /// Leaves every property at its default of zero.
        /// </summary>
        public Mp3Index()
        {
        }
    }

}
