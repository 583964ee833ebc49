/*
 * Holds one audio file of a device, a file name and a description. It serializes to an AudioFile
 * XML element and to a hashtable through the JsonSerializableBase overrides, both keyed by the
 * same element names. Equality compares both strings, and GetDifferences reports only the values
 * that changed, under those same keys.
 */
using System.Collections;
using System.Xml;
using System.Xml.Serialization;

using CommonLibrary.Protocol.JSON;

namespace NAudio.Telvotec.Devices
{
    /// <summary>
    /// An audio file of a device: its file name and description.
    /// </summary>
    [XmlRoot(XML_AudioFileInfo)]
    public class AudioFileInfoType : JsonSerializableBase
    {
        /// <summary>
        /// These names serve as both XML element names and hashtable keys, which keeps the two
        /// forms in step.
        /// </summary>
        private const string XML_AudioFileInfo = "AudioFile";
        private const string XML_FileName = "FileName";
        private const string XML_Description = "Description";

        /// <summary>
        /// Starts with empty strings, so a fresh instance writes and compares with values rather
        /// than nulls.
        /// </summary>
        public AudioFileInfoType()
        {
            FileName = string.Empty;
            Description = string.Empty;
        }

        [XmlElement(XML_FileName, IsNullable = false)]
        public string FileName { get; set; }

        [XmlElement(XML_Description, IsNullable = false)]
        public string Description { get; set; }

        public override string ToString()
        {
            return FileName;
        }

        public override bool Equals(object obj)
        {
            AudioFileInfoType info = obj as AudioFileInfoType;
            return info != null && info.FileName == FileName && info.Description == Description;
        }

        /// <summary>
        /// Hashes FileName alone, which is enough because equal objects share FileName; a null
        /// FileName hashes like an empty one.
        /// </summary>
        public override int GetHashCode()
        {
            return (FileName ?? string.Empty).GetHashCode();
        }

        /// <summary>
        /// The values of this instance that differ from data's, keyed as in ToHashtable; null when none do.
        /// </summary>
        public Hashtable GetDifferences(AudioFileInfoType data)
        {
            // With nothing to compare against, every value counts as changed and the full table is
            // returned.
            if (data == null)
            {
                return ToHashtable();
            }
            Hashtable result = new Hashtable();
            if (FileName != data.FileName)
            {
                result.Add(XML_FileName, FileName);
            }
            if (Description != data.Description)
            {
                result.Add(XML_Description, Description);
            }
            // Null rather than an empty table means no change. E.g. equal objects give null, and a
            // changed Description alone gives one Description entry.
            return result.Count == 0 ? null : result;
        }

        public override void WriteXml(XmlWriter writer)
        {
            WriteString(writer, XML_FileName, FileName);
            WriteString(writer, XML_Description, Description);
        }

        protected override void ParseXml(XmlReader reader)
        {
            // Element names other than these two are ignored and leave the properties as they
            // were.
            switch (reader.Name)
            {
                case XML_FileName:
                    FileName = GetXmlText(reader);
                    break;
                case XML_Description:
                    Description = GetXmlText(reader);
                    break;
            }
        }

        protected override void ToHashtable(Hashtable hashtable)
        {
            hashtable.Add(XML_FileName, FileName);
            hashtable.Add(XML_Description, Description);
        }

        protected override void FromHashtable(DictionaryEntry entry)
        {
            // Keys other than the two names are ignored; a value that is not a string makes the
            // cast throw.
            switch ((string)entry.Key)
            {
                case XML_FileName:
                    FileName = (string)entry.Value;
                    break;
                case XML_Description:
                    Description = (string)entry.Value;
                    break;
            }
        }
    }
}
