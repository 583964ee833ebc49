using System;
using System.ComponentModel;
using System.Xml.Serialization;
using CommonLibrary.Protocol.JSON;

namespace CommonLibrary
{
    /// <summary>
    /// Base of the settings managers: the values live in properties that raise PropertyChanged,
    /// and are loaded from and saved to the application configuration by the derived class.
    /// </summary>
    public abstract class DataManagerBase : JsonSerializableBase, INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True while the settings of an earlier version may still need to be upgraded.
        /// </summary>
        [XmlIgnore]
        public bool SettingUpgrade { get; set; }

        /// <summary>
        /// While true, changes raise no PropertyChanged and do not mark the data modified.
        /// </summary>
        [XmlIgnore]
        public bool SuspendEvents { get; set; }

        /// <summary>
        /// True once a value changed since the last load or save.
        /// </summary>
        [XmlIgnore]
        public bool DataModified { get; set; }

        /// <summary>
        /// Upgrades the settings of an earlier version, then loads them from the application configuration.
        /// </summary>
        public virtual void Load()
        {
            Upgrade();
            LoadOptionsAndSettingsFromAppConfig();
            DataModified = false;
        }

        public virtual void Save()
        {
            SaveOptionsAndSettingsToAppConfig();
            DataModified = false;
        }

        /// <summary>
        /// Takes the values again from the application configuration, which the derived class has reset.
        /// </summary>
        public virtual void Reset()
        {
            LoadOptionsAndSettingsFromAppConfig();
            DataModified = false;
        }

        public virtual void Upgrade()
        {
            SettingUpgrade = false;
        }

        public virtual void Dispose()
        {
        }

        protected abstract void LoadOptionsAndSettingsFromAppConfig();

        protected virtual void SaveOptionsAndSettingsToAppConfig()
        {
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (SuspendEvents)
            {
                return;
            }
            DataModified = true;
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
