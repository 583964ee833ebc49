using System.Collections;
using CommonLibrary.Protocol.XML;

namespace CommonLibrary.Protocol.JSON
{
    /// <summary>
    /// Base of the classes that also travel as JSON objects, held as a Hashtable of their
    /// entries. Numbers read from JSON arrive as double.
    /// </summary>
    public abstract class JsonSerializableBase : XmlSerializableBase
    {
        public Hashtable ToHashtable()
        {
            Hashtable hashtable = new Hashtable();
            ToHashtable(hashtable);
            return hashtable;
        }

        public void FromHashtable(Hashtable hashtable)
        {
            foreach (DictionaryEntry entry in hashtable)
            {
                FromHashtable(entry);
            }
        }

        protected abstract void ToHashtable(Hashtable hashtable);

        protected abstract void FromHashtable(DictionaryEntry entry);
    }
}
