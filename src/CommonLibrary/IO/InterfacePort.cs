/*
 * Base of the device connections that keeps a description and a disposed flag and leaves opening,
 * closing, checking and writing to the derived class. Connect and Close wrap the derived open and
 * close and then announce Connected as changed; Reconnect and Dispose are built from them. The
 * description travels as an XML element or as a Hashtable entry.
 */
using System.Collections;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using CommonLibrary.Protocol.JSON;

namespace CommonLibrary.IO
{
    /// <summary>
    /// Base of the device connections: the derived class opens, checks and closes the
    /// connection and writes to it; this class keeps the description and the disposed state.
    /// </summary>
    public abstract class InterfacePort : JsonSerializableBase, IInterfacePort, INotifyPropertyChanged
    {
        private const string XML_Description = "Description";

        private string description;

        protected InterfacePort()
        {
            // InitializeProperties is virtual and runs here, so a derived override runs before the
            // derived constructor's own body.
            InitializeProperties();
        }

        protected InterfacePort(IInterfacePort interfacePort)
            : this()
        {
            // The description is copied through the setter after this() has set it to empty.
            Description = interfacePort.Description;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [XmlElement(XML_Description, IsNullable = false)]
        public string Description
        {
            get { return description; }
            set
            {
                // PropertyChanged is raised only on a real change, so assigning the same text
                // raises nothing.
                if (description != value)
                {
                    description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        [XmlIgnore]
        public abstract bool Connected { get; }

        [XmlIgnore]
        public bool Disposed { get; private set; }

        /// <summary>
        /// Opens the connection; the derived class refuses a second one while connected.
        /// </summary>
        public void Connect()
        {
            // If OpenConnection throws, no Connected change is announced.
            OpenConnection();
            OnPropertyChanged("Connected");
        }

        public void Close(string reason)
        {
            CloseConnection(reason);
            OnPropertyChanged("Connected");
        }

        public virtual void Reconnect()
        {
            // Close and then Connect, so a failing Connect leaves the port closed.
            Close("reconnect");
            Connect();
        }

        /// <summary>
        /// Closes the connection; the port cannot be used afterwards.
        /// </summary>
        public virtual void Dispose()
        {
            // Disposed is set only after Close returns, so a Close that throws leaves the port
            // undisposed and a later Dispose tries to close again.
            if (Disposed)
            {
                return;
            }
            Close("dispose");
            Disposed = true;
        }

        /// <returns>The bytes written.</returns>
        public abstract int Write(byte[] buffer, int offset, int count);

        public override void WriteXml(XmlWriter writer)
        {
            // A null description is written as an empty element.
            WriteString(writer, XML_Description, Description);
        }

        protected virtual void InitializeProperties()
        {
            description = string.Empty;
        }

        protected abstract void OpenConnection();

        protected abstract void CloseConnection(string reason);

        /// <summary>Throws when the connection is not open.</summary>
        protected abstract void AssertConnection();

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected override void ParseXml(XmlReader reader)
        {
            if (reader.Name == XML_Description)
            {
                Description = GetXmlText(reader);
            }
        }

        protected override void ToHashtable(Hashtable hashtable)
        {
            hashtable.Add(XML_Description, Description);
        }

        protected override void FromHashtable(DictionaryEntry entry)
        {
            if ((string)entry.Key == XML_Description)
            {
                // The cast throws if the entry holds anything other than a string or null.
                Description = (string)entry.Value;
            }
        }
    }
}
