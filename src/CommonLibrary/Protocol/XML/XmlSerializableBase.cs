using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace CommonLibrary.Protocol.XML
{
    /// <summary>
    /// Base of the classes that write themselves as XML elements and read them back one child
    /// element at a time through ParseXml.
    /// </summary>
    public abstract class XmlSerializableBase : IXmlSerializable
    {
        /// <summary>
        /// Name of the end element that closes this object's XML block.
        /// </summary>
        [XmlIgnore]
        public string ReadXmlEndElementName { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the element the reader is on: each child element goes to ParseXml, until the end
        /// element named ReadXmlEndElementName or the one that closes this element.
        /// </summary>
        public virtual void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            int depth = reader.Depth;
            reader.Read();
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement &&
                    (reader.Depth <= depth || reader.Name == ReadXmlEndElementName))
                {
                    reader.Read();
                    return;
                }
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }
                string name = reader.Name;
                int childDepth = reader.Depth;
                IXmlLineInfo lineInfo = reader as IXmlLineInfo;
                int line = lineInfo != null ? lineInfo.LineNumber : 0;
                int position = lineInfo != null ? lineInfo.LinePosition : 0;
                ParseXml(reader);
                // an element that ParseXml left unread is skipped
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == childDepth && reader.Name == name &&
                    (lineInfo == null || (lineInfo.LineNumber == line && lineInfo.LinePosition == position)))
                {
                    reader.Skip();
                }
            }
        }

        public abstract void WriteXml(XmlWriter writer);

        /// <summary>
        /// Takes the child element the reader is on.
        /// </summary>
        protected abstract void ParseXml(XmlReader reader);

        /// <summary>
        /// Reads the text of the element the reader is on and moves past its end.
        /// </summary>
        protected string GetXmlText(XmlReader reader)
        {
            return reader.ReadElementContentAsString();
        }

        protected void WriteString(XmlWriter writer, string elementName, string value)
        {
            writer.WriteElementString(elementName, value ?? string.Empty);
        }
    }
}
