/*
 * Holds the one library-wide setting, whether settings from an earlier version still need
 * upgrading, as a lazily created singleton backed by the user settings store. The value moves
 * between that store, XML and a Hashtable, and the first access to Instance creates the object and
 * runs Load.
 */
using System.Collections;
using System.Configuration;
using System.Xml;

namespace CommonLibrary
{
    /// <summary>
    /// The common settings of all libraries: for now whether an upgrade of earlier settings is due.
    /// </summary>
    public class DataManager : DataManagerBase
    {
        private const string XML_SettingUpgrade = "SettingUpgrade";

        private static DataManager instance;

        public static DataManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DataManager();
                    instance.Load();
                }
                return instance;
            }
        }

        protected DataManager()
        {
            ReadXmlEndElementName = "CommonLibrary";
        }

        public override void Reset()
        {
            // The store is reset first so that base.Reset reads its default values back into the
            // property.
            Settings.Default.Reset();
            base.Reset();
        }

        public override void Dispose()
        {
            // Only the singleton reference is dropped, so the next Instance access builds and
            // loads a new one.
            instance = null;
        }

        public override void WriteXml(XmlWriter writer)
        {
            WriteString(writer, XML_SettingUpgrade, SettingUpgrade.ToString());
        }

        protected override void ParseXml(XmlReader reader)
        {
            if (reader.Name == XML_SettingUpgrade)
            {
                // bool.Parse accepts only true or false, in any case, and throws on other text.
                SettingUpgrade = bool.Parse(GetXmlText(reader));
            }
        }

        protected override void ToHashtable(Hashtable hashtable)
        {
            hashtable.Add(XML_SettingUpgrade, SettingUpgrade);
        }

        protected override void FromHashtable(DictionaryEntry entry)
        {
            if ((string)entry.Key == XML_SettingUpgrade)
            {
                // The cast throws if the entry holds anything but a boolean.
                SettingUpgrade = (bool)entry.Value;
            }
        }

        protected override void LoadOptionsAndSettingsFromAppConfig()
        {
            // In Load this runs after Upgrade, so the stored value replaces the false that Upgrade
            // set.
            SettingUpgrade = Settings.Default.SettingUpgrade;
        }

        protected override void SaveOptionsAndSettingsToAppConfig()
        {
            Settings.Default.SettingUpgrade = SettingUpgrade;
            Settings.Default.Save();
        }

        /// <summary>
        /// The user settings store of this library.
        /// </summary>
        private sealed class Settings : ApplicationSettingsBase
        {
            /// <summary>
            /// Synchronized returns a thread-synchronized wrapper of the store, which is the
            /// instance every member here uses.
            /// </summary>
            public static readonly Settings Default = (Settings)Synchronized(new Settings());

            [UserScopedSetting]
            [DefaultSettingValue("True")]
            public bool SettingUpgrade
            {
                get { return (bool)this["SettingUpgrade"]; }
                set { this["SettingUpgrade"] = value; }
            }
        }
    }
}
