#region Using Directives

using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;

using CommonLibrary;

#endregion // Using Directives

namespace NAudio
{
    /// <summary>
    /// Derives from DataManagerBase and overrides its hooks with the concrete list of settings.
    /// Load, WriteString, GetXmlText, OnPropertyChanged, SuspendEvents, DataModified,
    /// SettingUpgrade and ReadXmlEndElementName are used here without being declared in this class,
    /// so they come from the base hierarchy. Because the class is not partial, every setting it
    /// handles is visible in this one file. Adding a setting means touching the property, its
    /// backing field, its XML_ constant, the constructor defaults, both app-config methods,
    /// WriteXml, ParseXml, ToHashtable and FromHashtable.
    /// </summary>
    public class DataManager : DataManagerBase
    {
        #region Public Properties

        /// <summary>
        /// Singleton instance
        /// </summary>
        [XmlIgnore]
		public static DataManager Instance
		{
			// On the first access the getter creates the object and calls Load on it before
			// returning it. Later accesses return the cached object until Dispose sets the field
			// back to null, after which the next access creates and loads a fresh one. The field
			// is assigned before Load runs, so if Load throws, the object stays cached, and later
			// accesses return it without calling Load again.
			get	
			{
				if (instance == null)
				{
					// The constructor is protected, so this getter is the normal way to get an
					// object of this class. The fully qualified NAudio.DataManager name keeps it
					// apart from CommonLibrary.DataManager, whose Instance the constructor reads
					// for its initial SettingUpgrade value.
					instance = new NAudio.DataManager();
                    // Load is inherited and runs only after the constructor has set every default.
                    // Any value it assigns through the properties replaces those zeros and empty
                    // strings and goes through each setter's equality check.
                    instance.Load();
				}
                return instance;
			}
		}

        /// <summary>
        /// The serializer element name comes from the same XML_SettingMicrophoneSelected constant
        /// that WriteXml, ParseXml, ToHashtable and FromHashtable use, so changing that constant
        /// changes the stored name in every form at once. A saved file that still uses the old name
        /// then falls into ParseXml's default branch and leaves this property at its previous
        /// value.
        /// </summary>
        [XmlElement(XML_SettingMicrophoneSelected, IsNullable = false)]
        public string SettingMicrophoneSelected
        {
            get { return (settingMicrophoneSelected); }

            set
            {
                // For strings, != compares contents, so assigning equal text held in a different
                // string instance raises no notification. Going from null to String.Empty does
                // count as a change, because null and the empty string are unequal. That is why
                // the constructor's first assignment of String.Empty notifies even though no text
                // changes.
                if (settingMicrophoneSelected != value)
                {
                    settingMicrophoneSelected = value;
                    // The property name is passed as a hand-written string. Renaming the property
                    // without also updating this literal leaves notifications carrying the old
                    // name, and nothing at compile time catches the mismatch.
                    OnPropertyChanged("SettingMicrophoneSelected");
                }
            }
        }

        /// <summary>
        /// Stored as a double. WriteXml turns it into text with ToString, and ParseXml reads it
        /// back with double.Parse, both under the current culture. A value of 0.75 is written as
        /// "0.75" where the decimal separator is a period and as "0,75" where it is a comma, and it
        /// reads back correctly under the same culture settings.
        /// </summary>
        [XmlElement(XML_SettingMicrophoneLevel, IsNullable = false)]
        public double SettingMicrophoneLevel
        {
            get { return (settingMicrophoneLevel); }

            set
            {
                // NaN compares unequal to itself under !=, so assigning NaN raises a notification
                // every time, even when the field already holds NaN. Any other repeated value is
                // suppressed by this check.
                if (settingMicrophoneLevel != value)
                {
                    settingMicrophoneLevel = value;
                    OnPropertyChanged("SettingMicrophoneLevel");
                }
            }
        }

        /// <summary>
        /// Kept as a string with no validation here. The constructor starts it at String.Empty, and
        /// the load, parse and hashtable paths assign whatever text they receive.
        /// </summary>
        [XmlElement(XML_SettingMicrophoneCompressionType, IsNullable = false)]
        public string SettingMicrophoneCompressionType
        {
            get { return (settingMicrophoneCompressionType); }

            set
            {
                if (settingMicrophoneCompressionType != value)
                {
                    settingMicrophoneCompressionType = value;
                    OnPropertyChanged("SettingMicrophoneCompressionType");
                }
            }
        }

        /// <summary>
        /// Held as an int. FromHashtable unboxes its entry as a double and then truncates toward
        /// zero, so an entry of 44100.0 becomes 44100 and one of 22050.9 becomes 22050. ParseXml
        /// instead uses int.Parse, which rejects text such as "44100.0" outright.
        /// </summary>
        [XmlElement(XML_SettingMicrophoneSampleRate, IsNullable = false)]
        public int SettingMicrophoneSampleRate
        {
            get { return (settingMicrophoneSampleRate); }

            set
            {
                if (settingMicrophoneSampleRate != value)
                {
                    settingMicrophoneSampleRate = value;
                    OnPropertyChanged("SettingMicrophoneSampleRate");
                }
            }
        }

        /// <summary>
        /// Free text with no checks in this class. ParseXml stores whatever GetXmlText returns for
        /// its element, and FromHashtable casts the entry value to string, so a null entry value
        /// assigns null here.
        /// </summary>
        [XmlElement(XML_SettingTextToSpeech, IsNullable = false)]
        public string SettingTextToSpeech
        {
            get { return (settingTextToSpeech); }

            set
            {
                if (settingTextToSpeech != value)
                {
                    settingTextToSpeech = value;
                    OnPropertyChanged("SettingTextToSpeech");
                }
            }
        }

        /// <summary>
        /// A string like the other voice settings, so WriteXml passes it through without
        /// conversion, and reading it back cannot fail on format. Only the cast in FromHashtable
        /// can throw, if the entry holds something other than a string.
        /// </summary>
        [XmlElement(XML_SettingVoiceGender, IsNullable = false)]
        public string SettingVoiceGender
        {
            get { return (settingVoiceGender); }

            set
            {
                if (settingVoiceGender != value)
                {
                    settingVoiceGender = value;
                    OnPropertyChanged("SettingVoiceGender");
                }
            }
        }

        /// <summary>
        /// Another text-valued voice setting. Equal text assigned again does not notify, because
        /// the setter compares contents rather than references.
        /// </summary>
        [XmlElement(XML_SettingVoiceAge, IsNullable = false)]
        public string SettingVoiceAge
        {
            get { return (settingVoiceAge); }

            set
            {
                if (settingVoiceAge != value)
                {
                    settingVoiceAge = value;
                    OnPropertyChanged("SettingVoiceAge");
                }
            }
        }

        /// <summary>
        /// An int written as text with ToString. The element text must be something int.Parse
        /// accepts: "2" reads back as 2, while "1.5" makes int.Parse throw a FormatException that
        /// ParseXml does not catch. In FromHashtable the same setting expects a boxed double and
        /// truncates it, so 1.9 becomes 1.
        /// </summary>
        [XmlElement(XML_SettingVoiceAlternate, IsNullable = false)]
        public int SettingVoiceAlternate
        {
            get { return (settingVoiceAlternate); }

            set
            {
                if (settingVoiceAlternate != value)
                {
                    settingVoiceAlternate = value;
                    OnPropertyChanged("SettingVoiceAlternate");
                }
            }
        }

        /// <summary>
        /// Kept as text, so no numeric parsing takes place for it on any path. Its constructor
        /// default is String.Empty, and the setter notifies only when the text actually differs.
        /// </summary>
        [XmlElement(XML_SettingVoiceEmphasis, IsNullable = false)]
        public string SettingVoiceEmphasis
        {
            get { return (settingVoiceEmphasis); }

            set
            {
                if (settingVoiceEmphasis != value)
                {
                    settingVoiceEmphasis = value;
                    OnPropertyChanged("SettingVoiceEmphasis");
                }
            }
        }

        /// <summary>
        /// Although the matching output level settings are doubles, this value is a string.
        /// WriteXml writes it unchanged, and ParseXml assigns the element text directly, with no
        /// conversion that could fail.
        /// </summary>
        [XmlElement(XML_SettingVoiceRate, IsNullable = false)]
        public string SettingVoiceRate
        {
            get { return (settingVoiceRate); }

            set
            {
                if (settingVoiceRate != value)
                {
                    settingVoiceRate = value;
                    OnPropertyChanged("SettingVoiceRate");
                }
            }
        }

        /// <summary>
        /// Stored as text like the other voice fields. Because it is a string, FromHashtable casts
        /// its entry straight to string instead of unboxing a double.
        /// </summary>
        [XmlElement(XML_SettingVoiceVolume, IsNullable = false)]
        public string SettingVoiceVolume
        {
            get { return (settingVoiceVolume); }

            set
            {
                if (settingVoiceVolume != value)
                {
                    settingVoiceVolume = value;
                    OnPropertyChanged("SettingVoiceVolume");
                }
            }
        }

        /// <summary>
        /// An int written with ToString and read back with int.Parse. Text with a sign and digits,
        /// such as "-1" or "3", round-trips. Text outside the int range makes int.Parse throw an
        /// OverflowException.
        /// </summary>
        [XmlElement(XML_SettingVoiceEncodingFormat, IsNullable = false)]
        public int SettingVoiceEncodingFormat
        {
            get { return (settingVoiceEncodingFormat); }

            set
            {
                if (settingVoiceEncodingFormat != value)
                {
                    settingVoiceEncodingFormat = value;
                    OnPropertyChanged("SettingVoiceEncodingFormat");
                }
            }
        }

        /// <summary>
        /// A float, unlike the neighbouring double settings. FromHashtable unboxes its entry as a
        /// double and narrows it, so 100.0 becomes 100f, and any value with more precision than a
        /// float holds is rounded to the nearest float. ParseXml reads it with float.Parse, which
        /// rounds in the same way.
        /// </summary>
        [XmlElement(XML_SettingMicrophoneBufferMilliseconds, IsNullable = false)]
        public float SettingMicrophoneBufferMilliseconds
        {
            get { return (settingMicrophoneBufferMilliseconds); }

            set
            {
                if (settingMicrophoneBufferMilliseconds != value)
                {
                    settingMicrophoneBufferMilliseconds = value;
                    OnPropertyChanged("SettingMicrophoneBufferMilliseconds");
                }
            }
        }

        /// <summary>
        /// Stored as a double and parsed with double.Parse. An empty element makes the parse throw
        /// a FormatException, so a saved file must carry a number here.
        /// </summary>
        [XmlElement(XML_SettingMicrophoneDeviceChangeMonitorRate, IsNullable = false)]
        public double SettingMicrophoneDeviceChangeMonitorRate
        {
            get { return (settingMicrophoneDeviceChangeMonitorRate); }

            set
            {
                if (settingMicrophoneDeviceChangeMonitorRate != value)
                {
                    settingMicrophoneDeviceChangeMonitorRate = value;
                    OnPropertyChanged("SettingMicrophoneDeviceChangeMonitorRate");
                }
            }
        }

        /// <summary>
        /// Output device selection kept as free text. Assigning the same text again raises no
        /// notification, because the comparison is by content.
        /// </summary>
        [XmlElement(XML_SettingAudioOutputSelected, IsNullable = false)]
        public string SettingAudioOutputSelected
        {
            get { return (settingAudioOutputSelected); }

            set
            {
                if (settingAudioOutputSelected != value)
                {
                    settingAudioOutputSelected = value;
                    OnPropertyChanged("SettingAudioOutputSelected");
                }
            }
        }

        /// <summary>
        /// A double like the microphone level. It is written with the current culture's decimal
        /// separator and read back with the same culture's rules.
        /// </summary>
        [XmlElement(XML_SettingAudioOutputLevel, IsNullable = false)]
        public double SettingAudioOutputLevel
        {
            get { return (settingAudioOutputLevel); }

            set
            {
                if (settingAudioOutputLevel != value)
                {
                    settingAudioOutputLevel = value;
                    OnPropertyChanged("SettingAudioOutputLevel");
                }
            }
        }

        /// <summary>
        /// An int on every path. The hashtable path truncates a double toward zero, and the XML
        /// path accepts only integer text.
        /// </summary>
        [XmlElement(XML_SettingAudioOutputSampleRate, IsNullable = false)]
        public int SettingAudioOutputSampleRate
        {
            get { return (settingAudioOutputSampleRate); }

            set
            {
                if (settingAudioOutputSampleRate != value)
                {
                    settingAudioOutputSampleRate = value;
                    OnPropertyChanged("SettingAudioOutputSampleRate");
                }
            }
        }

        /// <summary>
        /// A float whose hashtable value must be boxed as a double, then narrowed. A value of 50.0
        /// becomes 50f.
        /// </summary>
        [XmlElement(XML_SettingAudioOutputBufferMilliseconds, IsNullable = false)]
        public float SettingAudioOutputBufferMilliseconds
        {
            get { return (settingAudioOutputBufferMilliseconds); }

            set
            {
                if (settingAudioOutputBufferMilliseconds != value)
                {
                    settingAudioOutputBufferMilliseconds = value;
                    OnPropertyChanged("SettingAudioOutputBufferMilliseconds");
                }
            }
        }

        /// <summary>
        /// A double read and written with the current culture. Repeated assignment of an equal
        /// value is suppressed by the != check.
        /// </summary>
        [XmlElement(XML_SettingAudioOutputDeviceChangeMonitorRate, IsNullable = false)]
        public double SettingAudioOutputDeviceChangeMonitorRate
        {
            get { return (settingAudioOutputDeviceChangeMonitorRate); }

            set
            {
                if (settingAudioOutputDeviceChangeMonitorRate != value)
                {
                    settingAudioOutputDeviceChangeMonitorRate = value;
                    OnPropertyChanged("SettingAudioOutputDeviceChangeMonitorRate");
                }
            }
        }

        /// <summary>
        /// Kept as free text. String.Empty is its starting value, and any text from the settings
        /// store, XML or a hashtable is accepted as is.
        /// </summary>
        [XmlElement(XML_SettingAudioOutputCompressionType, IsNullable = false)]
        public string SettingAudioOutputCompressionType
        {
            get { return (settingAudioOutputCompressionType); }

            set
            {
                if (settingAudioOutputCompressionType != value)
                {
                    settingAudioOutputCompressionType = value;
                    OnPropertyChanged("SettingAudioOutputCompressionType");
                }
            }
        }

        /// <summary>
        /// WriteXml writes bool.ToString, which gives "True" or "False". ParseXml reads it with
        /// Boolean.Parse, which accepts those two words in any letter case with surrounding white
        /// space but throws a FormatException on "1" or "yes". FromHashtable requires the entry to
        /// be a boxed bool.
        /// </summary>
        [XmlElement(XML_SettingLowPassFilterEnabled, IsNullable = false)]
        public bool SettingLowPassFilterEnabled
        {
            get { return (settingLowPassFilterEnabled); }

            set
            {
                // Only a real false-to-true or true-to-false change notifies. Setting the flag to
                // the value it already has is a no-op.
                if (settingLowPassFilterEnabled != value)
                {
                    settingLowPassFilterEnabled = value;
                    OnPropertyChanged("SettingLowPassFilterEnabled");
                }
            }
        }

        /// <summary>
        /// An int. Its hashtable entry must be a boxed double and is truncated toward zero, so
        /// 1000.7 becomes 1000.
        /// </summary>
        [XmlElement(XML_SettingLowPassFilterCutoffFrequency, IsNullable = false)]
        public int SettingLowPassFilterCutoffFrequency
        {
            get { return (settingLowPassFilterCutoffFrequency); }

            set
            {
                if (settingLowPassFilterCutoffFrequency != value)
                {
                    settingLowPassFilterCutoffFrequency = value;
                    OnPropertyChanged("SettingLowPassFilterCutoffFrequency");
                }
            }
        }

        /// <summary>
        /// A float. float.Parse and the double-to-float narrowing both round to the nearest float,
        /// so digits beyond float precision are lost when the value is read back.
        /// </summary>
        [XmlElement(XML_SettingLowPassFilterQ, IsNullable = false)]
        public float SettingLowPassFilterQ
        {
            get { return (settingLowPassFilterQ); }

            set
            {
                if (settingLowPassFilterQ != value)
                {
                    settingLowPassFilterQ = value;
                    OnPropertyChanged("SettingLowPassFilterQ");
                }
            }
        }

        /// <summary>
        /// An int read with int.Parse from XML and truncated from a boxed double in a hashtable. A
        /// hashtable entry of 2.0 gives 2.
        /// </summary>
        [XmlElement(XML_SettingLowPassFilterCount, IsNullable = false)]
        public int SettingLowPassFilterCount
        {
            get { return (settingLowPassFilterCount); }

            set
            {
                if (settingLowPassFilterCount != value)
                {
                    settingLowPassFilterCount = value;
                    OnPropertyChanged("SettingLowPassFilterCount");
                }
            }
        }

        /// <summary>
        /// Same bool handling as the other enable flags. "True" and "False" are written,
        /// Boolean.Parse reads them back, and a hashtable entry must be a boxed bool.
        /// </summary>
        [XmlElement(XML_SettingHighPassFilterEnabled, IsNullable = false)]
        public bool SettingHighPassFilterEnabled
        {
            get { return (settingHighPassFilterEnabled); }

            set
            {
                if (settingHighPassFilterEnabled != value)
                {
                    settingHighPassFilterEnabled = value;
                    OnPropertyChanged("SettingHighPassFilterEnabled");
                }
            }
        }

        /// <summary>
        /// An int. int.Parse accepts only an optional sign and digits, so a value saved as "500"
        /// loads, while "500Hz" throws.
        /// </summary>
        [XmlElement(XML_SettingHighPassFilterCutoffFrequency, IsNullable = false)]
        public int SettingHighPassFilterCutoffFrequency
        {
            get { return (settingHighPassFilterCutoffFrequency); }

            set
            {
                if (settingHighPassFilterCutoffFrequency != value)
                {
                    settingHighPassFilterCutoffFrequency = value;
                    OnPropertyChanged("SettingHighPassFilterCutoffFrequency");
                }
            }
        }

        /// <summary>
        /// A float with the same rounding behaviour on read as the other float settings.
        /// </summary>
        [XmlElement(XML_SettingHighPassFilterQ, IsNullable = false)]
        public float SettingHighPassFilterQ
        {
            get { return (settingHighPassFilterQ); }

            set
            {
                if (settingHighPassFilterQ != value)
                {
                    settingHighPassFilterQ = value;
                    OnPropertyChanged("SettingHighPassFilterQ");
                }
            }
        }

        /// <summary>
        /// An int, truncated from a boxed double on the hashtable path.
        /// </summary>
        [XmlElement(XML_SettingHighPassFilterCount, IsNullable = false)]
        public int SettingHighPassFilterCount
        {
            get { return (settingHighPassFilterCount); }

            set
            {
                if (settingHighPassFilterCount != value)
                {
                    settingHighPassFilterCount = value;
                    OnPropertyChanged("SettingHighPassFilterCount");
                }
            }
        }

        /// <summary>
        /// A bool flag. Its constructor default is false, and because the field already starts at
        /// false, that assignment raises nothing.
        /// </summary>
        [XmlElement(XML_SettingNormalizerEnabled, IsNullable = false)]
        public bool SettingNormalizerEnabled
        {
            get { return (settingNormalizerEnabled); }

            set
            {
                if (settingNormalizerEnabled != value)
                {
                    settingNormalizerEnabled = value;
                    OnPropertyChanged("SettingNormalizerEnabled");
                }
            }
        }

        /// <summary>
        /// A float. WriteXml uses float.ToString under the current culture, and ParseXml uses
        /// float.Parse under the same culture, so the decimal separator has to agree between
        /// writing and reading.
        /// </summary>
        [XmlElement(XML_SettingNormalizerFactor, IsNullable = false)]
        public float SettingNormalizerFactor
        {
            get { return (settingNormalizerFactor); }

            set
            {
                if (settingNormalizerFactor != value)
                {
                    settingNormalizerFactor = value;
                    OnPropertyChanged("SettingNormalizerFactor");
                }
            }
        }

        /// <summary>
        /// A bool flag using the same "True"/"False" text form as the other flags.
        /// </summary>
        [XmlElement(XML_SettingTrimEnabled, IsNullable = false)]
        public bool SettingTrimEnabled
        {
            get { return (settingTrimEnabled); }

            set
            {
                if (settingTrimEnabled != value)
                {
                    settingTrimEnabled = value;
                    OnPropertyChanged("SettingTrimEnabled");
                }
            }
        }

        /// <summary>
        /// An int. int.Parse accepts a leading minus sign, so a negative value such as -40
        /// round-trips through WriteXml and ParseXml unchanged, and a hashtable value of -40.0
        /// truncates to -40.
        /// </summary>
        [XmlElement(XML_SettingTrimNoiseFloor, IsNullable = false)]
        public int SettingTrimNoiseFloor
        {
            get { return (settingTrimNoiseFloor); }

            set
            {
                if (settingTrimNoiseFloor != value)
                {
                    settingTrimNoiseFloor = value;
                    OnPropertyChanged("SettingTrimNoiseFloor");
                }
            }
        }

        /// <summary>
        /// A bool flag whose hashtable value must be a boxed bool. A boxed string "True" would
        /// throw an InvalidCastException in FromHashtable.
        /// </summary>
        [XmlElement(XML_SettingResamplerEnabled, IsNullable = false)]
        public bool SettingResamplerEnabled
        {
            get { return (settingResamplerEnabled); }

            set
            {
                if (settingResamplerEnabled != value)
                {
                    settingResamplerEnabled = value;
                    OnPropertyChanged("SettingResamplerEnabled");
                }
            }
        }

        /// <summary>
        /// An int on every path. There is no range check in this class, so any int the sources
        /// supply is stored.
        /// </summary>
        [XmlElement(XML_SettingResamplerOutputFormat, IsNullable = false)]
        public int SettingResamplerOutputFormat
        {
            get { return (settingResamplerOutputFormat); }

            set
            {
                if (settingResamplerOutputFormat != value)
                {
                    settingResamplerOutputFormat = value;
                    OnPropertyChanged("SettingResamplerOutputFormat");
                }
            }
        }

        /// <summary>
        /// A bool flag. Only a real change raises a notification.
        /// </summary>
        [XmlElement(XML_SettingCompressionEnabled, IsNullable = false)]
        public bool SettingCompressionEnabled
        {
            get { return (settingCompressionEnabled); }

            set
            {
                if (settingCompressionEnabled != value)
                {
                    settingCompressionEnabled = value;
                    OnPropertyChanged("SettingCompressionEnabled");
                }
            }
        }

        /// <summary>
        /// A double. Its hashtable entry unboxes directly as a double, with no narrowing.
        /// </summary>
        [XmlElement(XML_SettingCompressionMakeUpGain, IsNullable = false)]
        public double SettingCompressionMakeUpGain
        {
            get { return (settingCompressionMakeUpGain); }

            set
            {
                if (settingCompressionMakeUpGain != value)
                {
                    settingCompressionMakeUpGain = value;
                    OnPropertyChanged("SettingCompressionMakeUpGain");
                }
            }
        }

        /// <summary>
        /// A double parsed under the current culture. Its constructor default is 0.0.
        /// </summary>
        [XmlElement(XML_SettingCompressorRatio, IsNullable = false)]
        public double SettingCompressorRatio
        {
            get { return (settingCompressorRatio); }

            set
            {
                if (settingCompressorRatio != value)
                {
                    settingCompressorRatio = value;
                    OnPropertyChanged("SettingCompressorRatio");
                }
            }
        }

        /// <summary>
        /// A double. Negative values parse and round-trip like any other, since double.Parse
        /// accepts a leading sign.
        /// </summary>
        [XmlElement(XML_SettingCompressorThreshold, IsNullable = false)]
        public double SettingCompressorThreshold
        {
            get { return (settingCompressorThreshold); }

            set
            {
                if (settingCompressorThreshold != value)
                {
                    settingCompressorThreshold = value;
                    OnPropertyChanged("SettingCompressorThreshold");
                }
            }
        }

        /// <summary>
        /// A double stored without any unit conversion in this class. Whatever number is read is
        /// the number kept.
        /// </summary>
        [XmlElement(XML_SettingCompressorAttackTime, IsNullable = false)]
        public double SettingCompressorAttackTime
        {
            get { return (settingCompressorAttackTime); }

            set
            {
                if (settingCompressorAttackTime != value)
                {
                    settingCompressorAttackTime = value;
                    OnPropertyChanged("SettingCompressorAttackTime");
                }
            }
        }

        /// <summary>
        /// A double with the same handling as the attack time. It is parsed with double.Parse and
        /// unboxed directly from a hashtable.
        /// </summary>
        [XmlElement(XML_SettingCompressorReleaseTime, IsNullable = false)]
        public double SettingCompressorReleaseTime
        {
            get { return (settingCompressorReleaseTime); }

            set
            {
                if (settingCompressorReleaseTime != value)
                {
                    settingCompressorReleaseTime = value;
                    OnPropertyChanged("SettingCompressorReleaseTime");
                }
            }
        }

        /// <summary>
        /// A bool flag. Its XML form is "True" or "False".
        /// </summary>
        [XmlElement(XML_SettingRecordingDelayEnabled, IsNullable = false)]
        public bool SettingRecordingDelayEnabled
        {
            get { return (settingRecordingDelayEnabled); }

            set
            {
                if (settingRecordingDelayEnabled != value)
                {
                    settingRecordingDelayEnabled = value;
                    OnPropertyChanged("SettingRecordingDelayEnabled");
                }
            }
        }

        /// <summary>
        /// An int. A hashtable value of 250.9 truncates to 250, while XML text "250.9" makes
        /// int.Parse throw.
        /// </summary>
        [XmlElement(XML_SettingRecordingDelay, IsNullable = false)]
        public int SettingRecordingDelay
        {
            get { return (settingRecordingDelay); }

            set
            {
                if (settingRecordingDelay != value)
                {
                    settingRecordingDelay = value;
                    OnPropertyChanged("SettingRecordingDelay");
                }
            }
        }

        /// <summary>
        /// A single bool flag written as its own element and hashtable entry, separate from the two
        /// int settings that follow it.
        /// </summary>
        [XmlElement(XML_SettingFadeInOutEnabled, IsNullable = false)]
        public bool SettingFadeInOutEnabled
        {
            get { return (settingFadeInOutEnabled); }

            set
            {
                if (settingFadeInOutEnabled != value)
                {
                    settingFadeInOutEnabled = value;
                    OnPropertyChanged("SettingFadeInOutEnabled");
                }
            }
        }

        /// <summary>
        /// An int with its own element and hashtable key, independent of the fade-out value.
        /// </summary>
        [XmlElement(XML_SettingFadeIn, IsNullable = false)]
        public int SettingFadeIn
        {
            get { return (settingFadeIn); }

            set
            {
                if (settingFadeIn != value)
                {
                    settingFadeIn = value;
                    OnPropertyChanged("SettingFadeIn");
                }
            }
        }

        /// <summary>
        /// An int handled exactly like the fade-in value, under a separate key.
        /// </summary>
        [XmlElement(XML_SettingFadeOut, IsNullable = false)]
        public int SettingFadeOut
        {
            get { return (settingFadeOut); }

            set
            {
                if (settingFadeOut != value)
                {
                    settingFadeOut = value;
                    OnPropertyChanged("SettingFadeOut");
                }
            }
        }

        /// <summary>
        /// Serialized under the short element name held in XML_SettingDefaultVolumePercentageLimit,
        /// which differs from the property's own name. Anyone reading a saved file must look for
        /// that constant's value, not for the property name. This class does not clamp the int to
        /// any range.
        /// </summary>
        [XmlElement(XML_SettingDefaultVolumePercentageLimit, IsNullable = false)]
        public int SettingDefaultVolumePercentageLimit
        {
            get { return (settingDefaultVolumePercentageLimit); }

            set
            {
                if (settingDefaultVolumePercentageLimit != value)
                {
                    settingDefaultVolumePercentageLimit = value;
                    OnPropertyChanged("SettingDefaultVolumePercentageLimit");
                }
            }
        }

        #endregion // Public Properties

        #region Public Method

        /// <summary>
        /// Reset options and settings to default values
        /// </summary>
        public override void Reset()
        {
            // The method name is appended to className in every trace message, so the entries read
            // as "DataManager::Reset".
            string strMethodName = "::Reset";

            // Logs entry at Verbose level before any work, so the trace shows the call even when
            // the reset then fails.
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            try
            {
                // Resets the settings store behind Settings.Default before base.Reset runs, so
                // whatever the base method does afterwards sees the store already reset. This
                // method does not assign the 46 properties itself.
                NAudio.Properties.Settings.Default.Reset();

                // Runs only if the settings store reset did not throw.
                base.Reset();
            }
            catch (Exception ex)
            {
                // Any exception from either reset is written to the trace as an error and then
                // swallowed, so the method returns normally. If Settings.Default.Reset throws,
                // base.Reset does not run.
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.ResourceStrings.TRACE_ERROR_GENERAL_ERROR, className + strMethodName + ": " + ex.ToString());
            }
        }

        /// <summary>
        /// Upgrade options and settings
        /// </summary>
        public override void Upgrade()
        {
            // The trace prefix becomes "DataManager::Upgrade".
            string strMethodName = "::Upgrade";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            // The early returns below exit through the try block without logging anything. Only
            // exceptions reach the catch.
            try
            {
                // only upgrade if a prior version of settings needs upgrading
                if (!SettingUpgrade)
                {
                    // SettingUpgrade false means no upgrade is pending. Its initial value was
                    // copied from CommonLibrary.DataManager.Instance in the constructor, so this
                    // class follows that object's decision until something changes the flag.
                    return;
                }

                // check if prior version settings exist
                object objSettingNamePreviousVersion = NAudio.Properties.Settings.Default.GetPreviousVersion("SettingMicrophoneSelected");

                // GetPreviousVersion returns null when no earlier version of the settings store
                // holds a value for the named property. That one property,
                // SettingMicrophoneSelected, serves as the test for the whole set, and its name
                // must exist on the settings class, or the call throws and the catch logs it.
                if (objSettingNamePreviousVersion == null)
                {
                    // no prior version settings exist so no need to upgrade
                    // settings to force this method to not be called again
                    SettingUpgrade = false;

                    // Returns without calling base.Upgrade, so when there is no earlier store,
                    // clearing the flag is the only effect.
                    return;
                }

                // Upgrade copies the previous version's values into the current store, and Save
                // writes them to the user configuration. The copied values are in the settings
                // store only, because this method does not push them into the properties.
                NAudio.Properties.Settings.Default.Upgrade();
                NAudio.Properties.Settings.Default.Save();

                // Runs only after both the copy and the save succeed. A failure in either goes to
                // the catch and skips it.
                base.Upgrade();
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their full text and swallowed, so Upgrade never
                // throws to its caller.
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.ResourceStrings.TRACE_ERROR_GENERAL_ERROR, className + strMethodName + ": " + ex.ToString());
            }
        }

        /// <summary>
        /// Release instance
        /// </summary>
        public override void Dispose()
		{
            // The trace prefix becomes "DataManager::Dispose".
            string strMethodName = "::Dispose";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            // clean up 'this' by itself
            instance = null;
		}

        /// <summary>
        /// Writes each setting as one element whose name is its XML_ constant and whose text is the
        /// value as a string, in property declaration order. ParseXml dispatches by element name,
        /// so this order is not needed when reading, but every element written here has a matching
        /// case there.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            // The trace prefix becomes "DataManager::WriteXml".
            string strMethodName = "::WriteXml";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            // String settings are passed through without conversion, so their text goes into the
            // element exactly as stored.
            WriteString(writer, XML_SettingMicrophoneSelected, SettingMicrophoneSelected);
            // Numbers use the culture-sensitive ToString. A level of 0.5 is written as "0.5" under
            // a culture whose decimal separator is a period, and ParseXml's double.Parse expects
            // the same form under the same culture.
            WriteString(writer, XML_SettingMicrophoneLevel, SettingMicrophoneLevel.ToString());
            WriteString(writer, XML_SettingMicrophoneCompressionType, SettingMicrophoneCompressionType);
            // An int written as plain digits with an optional minus sign, which is the form
            // int.Parse accepts on the way back.
            WriteString(writer, XML_SettingMicrophoneSampleRate, SettingMicrophoneSampleRate.ToString());
            WriteString(writer, XML_SettingTextToSpeech, SettingTextToSpeech);
            WriteString(writer, XML_SettingVoiceGender, SettingVoiceGender);
            WriteString(writer, XML_SettingVoiceAge, SettingVoiceAge);
            WriteString(writer, XML_SettingVoiceAlternate, SettingVoiceAlternate.ToString());
            WriteString(writer, XML_SettingVoiceEmphasis, SettingVoiceEmphasis);
            WriteString(writer, XML_SettingVoiceRate, SettingVoiceRate);
            WriteString(writer, XML_SettingVoiceVolume, SettingVoiceVolume);
            WriteString(writer, XML_SettingVoiceEncodingFormat, SettingVoiceEncodingFormat.ToString());
            // A float's ToString gives the shortest text that round-trips to the same float, so
            // float.Parse reads back the stored value.
            WriteString(writer, XML_SettingMicrophoneBufferMilliseconds, SettingMicrophoneBufferMilliseconds.ToString());
            WriteString(writer, XML_SettingMicrophoneDeviceChangeMonitorRate, SettingMicrophoneDeviceChangeMonitorRate.ToString());
            WriteString(writer, XML_SettingAudioOutputSelected, SettingAudioOutputSelected);
            WriteString(writer, XML_SettingAudioOutputLevel, SettingAudioOutputLevel.ToString());
            WriteString(writer, XML_SettingAudioOutputSampleRate, SettingAudioOutputSampleRate.ToString());
            WriteString(writer, XML_SettingAudioOutputBufferMilliseconds, SettingAudioOutputBufferMilliseconds.ToString());
            WriteString(writer, XML_SettingAudioOutputDeviceChangeMonitorRate, SettingAudioOutputDeviceChangeMonitorRate.ToString());
            WriteString(writer, XML_SettingAudioOutputCompressionType, SettingAudioOutputCompressionType);
            // bool.ToString gives "True" or "False", which Boolean.Parse in ParseXml accepts.
            WriteString(writer, XML_SettingLowPassFilterEnabled, SettingLowPassFilterEnabled.ToString());
            WriteString(writer, XML_SettingLowPassFilterCutoffFrequency, SettingLowPassFilterCutoffFrequency.ToString());
            WriteString(writer, XML_SettingLowPassFilterQ, SettingLowPassFilterQ.ToString());
            WriteString(writer, XML_SettingLowPassFilterCount, SettingLowPassFilterCount.ToString());
            WriteString(writer, XML_SettingHighPassFilterEnabled, SettingHighPassFilterEnabled.ToString());
            WriteString(writer, XML_SettingHighPassFilterCutoffFrequency, SettingHighPassFilterCutoffFrequency.ToString());
            WriteString(writer, XML_SettingHighPassFilterQ, SettingHighPassFilterQ.ToString());
            WriteString(writer, XML_SettingHighPassFilterCount, SettingHighPassFilterCount.ToString());
            WriteString(writer, XML_SettingNormalizerEnabled, SettingNormalizerEnabled.ToString());
            WriteString(writer, XML_SettingNormalizerFactor, SettingNormalizerFactor.ToString());
            WriteString(writer, XML_SettingTrimEnabled, SettingTrimEnabled.ToString());
            WriteString(writer, XML_SettingTrimNoiseFloor, SettingTrimNoiseFloor.ToString());
            WriteString(writer, XML_SettingResamplerEnabled, SettingResamplerEnabled.ToString());
            WriteString(writer, XML_SettingResamplerOutputFormat, SettingResamplerOutputFormat.ToString());
            WriteString(writer, XML_SettingCompressionEnabled, SettingCompressionEnabled.ToString());
            WriteString(writer, XML_SettingCompressionMakeUpGain, SettingCompressionMakeUpGain.ToString());
            WriteString(writer, XML_SettingCompressorRatio, SettingCompressorRatio.ToString());
            WriteString(writer, XML_SettingCompressorThreshold, SettingCompressorThreshold.ToString());
            WriteString(writer, XML_SettingCompressorAttackTime, SettingCompressorAttackTime.ToString());
            WriteString(writer, XML_SettingCompressorReleaseTime, SettingCompressorReleaseTime.ToString());
            WriteString(writer, XML_SettingRecordingDelayEnabled, SettingRecordingDelayEnabled.ToString());
            WriteString(writer, XML_SettingRecordingDelay, SettingRecordingDelay.ToString());
            WriteString(writer, XML_SettingFadeInOutEnabled, SettingFadeInOutEnabled.ToString());
            WriteString(writer, XML_SettingFadeIn, SettingFadeIn.ToString());
            WriteString(writer, XML_SettingFadeOut, SettingFadeOut.ToString());
            // This is the last of the 46 elements. A new setting needs its own line here as well
            // as a case in ParseXml.
            WriteString(writer, XML_SettingDefaultVolumePercentageLimit, SettingDefaultVolumePercentageLimit.ToString());
        }

        #endregion // Public Method

        #region Protected Methods

        /// <summary>
        /// Construct a new instance of NAudio.DataManager
        /// </summary>
        protected DataManager()
        {
            // The trace prefix becomes "DataManager::DataManager".
            string strMethodName = "::DataManager";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            // initializes all objects and values to defaults
            SettingUpgrade = CommonLibrary.DataManager.Instance.SettingUpgrade;
            // SuspendEvents is turned on before the 46 default assignments and off only after the
            // last one, so the defaults are applied as one batch between these two lines. New
            // defaults belong between them.
            SuspendEvents = true;

            // ReadXmlEndElementName is inherited, and this is the only place in the class that
            // sets it. It receives "NAudio" from DEFAULT_LIBRARY_NAME.
            ReadXmlEndElementName = DEFAULT_LIBRARY_NAME;

            // Each setter still runs its equality check. The string fields start as null, so
            // assigning String.Empty counts as a change. The numeric and bool fields already hold
            // 0 or false, so those assignments change nothing.
            SettingMicrophoneSelected = String.Empty;
            SettingMicrophoneLevel = 0.0;
            SettingMicrophoneCompressionType = String.Empty;
            SettingMicrophoneSampleRate = 0;
            SettingTextToSpeech = String.Empty;
            SettingVoiceGender = String.Empty;
            SettingVoiceAge = String.Empty;
            SettingVoiceAlternate = 0;
            SettingVoiceEmphasis = String.Empty;
            SettingVoiceRate = String.Empty;
            SettingVoiceVolume = String.Empty;
            SettingVoiceEncodingFormat = 0;
            // The cast turns the double literal into a float. It stores the same zero that the
            // field already holds.
            SettingMicrophoneBufferMilliseconds = (float)0.0;
            SettingMicrophoneDeviceChangeMonitorRate = 0.0;
            SettingAudioOutputSelected = String.Empty;
            SettingAudioOutputLevel = 0.0;
            SettingAudioOutputSampleRate = 0;
            SettingAudioOutputBufferMilliseconds = (float)0.0;
            SettingAudioOutputDeviceChangeMonitorRate = 0.0;
            SettingAudioOutputCompressionType = String.Empty;
            SettingLowPassFilterEnabled = false;
            SettingLowPassFilterCutoffFrequency = 0;
            SettingLowPassFilterQ = (float) 0.0;
            SettingLowPassFilterCount = 0;
            SettingHighPassFilterEnabled = false;
            SettingHighPassFilterCutoffFrequency = 0;
            SettingHighPassFilterQ = (float)0.0;
            SettingHighPassFilterCount = 0;
            SettingNormalizerEnabled = false;
            SettingNormalizerFactor = (float) 0.0;
            SettingTrimEnabled = false;
            SettingTrimNoiseFloor = 0;
            SettingResamplerEnabled = false;
            SettingResamplerOutputFormat = 0;
            SettingCompressionEnabled = false;
            SettingCompressionMakeUpGain = 0.0;
            SettingCompressorRatio = 0.0;
            SettingCompressorThreshold = 0.0;
            SettingCompressorAttackTime = 0.0;
            SettingCompressorReleaseTime = 0.0;
            SettingRecordingDelayEnabled = false;
            SettingRecordingDelay = 0;
            SettingFadeInOutEnabled = false;
            SettingFadeIn = 0;
            SettingFadeOut = 0;
            SettingDefaultVolumePercentageLimit = 0;

            // Switched off only after every default is in place, so later assignments from Load or
            // elsewhere run with SuspendEvents false.
            SuspendEvents = false;
            // Cleared last, so a freshly constructed object reports itself as unmodified, whatever
            // the assignments above did to the flag.
            DataModified = false;
        }

        /// <summary>
        /// Load Options and Settings from application configuration settings
        /// </summary>
        protected override void LoadOptionsAndSettingsFromAppConfig()
        {
            // The trace prefix becomes "DataManager::LoadOptionsAndSettingsFromAppConfig".
            string strMethodName = "::LoadOptionsAndSettingsFromAppConfig";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            // Copies the values in declaration order. If reading any setting throws, the copying
            // stops there: earlier properties keep their new values and later ones keep whatever
            // they held before.
            try
            {
                // Each value goes through the property setter, so only settings that differ from
                // the current value raise OnPropertyChanged.
                SettingMicrophoneSelected = NAudio.Properties.Settings.Default.SettingMicrophoneSelected;
                // The types on both sides must line up with the settings class. Where no implicit
                // conversion exists, for example a double setting feeding an int property, the
                // assignment does not compile.
                SettingMicrophoneLevel = NAudio.Properties.Settings.Default.SettingMicrophoneLevel;
                SettingMicrophoneCompressionType = NAudio.Properties.Settings.Default.SettingMicrophoneCompressionType;
                SettingMicrophoneSampleRate = NAudio.Properties.Settings.Default.SettingMicrophoneSampleRate;
                SettingTextToSpeech = NAudio.Properties.Settings.Default.SettingTextToSpeech;
                SettingVoiceGender = NAudio.Properties.Settings.Default.SettingVoiceGender;
                SettingVoiceAge = NAudio.Properties.Settings.Default.SettingVoiceAge;
                SettingVoiceAlternate = NAudio.Properties.Settings.Default.SettingVoiceAlternate;
                SettingVoiceEmphasis = NAudio.Properties.Settings.Default.SettingVoiceEmphasis;
                SettingVoiceRate = NAudio.Properties.Settings.Default.SettingVoiceRate;
                SettingVoiceVolume = NAudio.Properties.Settings.Default.SettingVoiceVolume;
                SettingVoiceEncodingFormat = NAudio.Properties.Settings.Default.SettingVoiceEncodingFormat;
                // A float property filled from the settings store without a cast, so the settings
                // class has to supply a value that converts implicitly to float.
                SettingMicrophoneBufferMilliseconds = NAudio.Properties.Settings.Default.SettingMicrophoneBufferMilliseconds;
                SettingMicrophoneDeviceChangeMonitorRate = NAudio.Properties.Settings.Default.SettingMicrophoneDeviceChangeMonitorRate;
                SettingAudioOutputSelected = NAudio.Properties.Settings.Default.SettingAudioOutputSelected;
                SettingAudioOutputLevel = NAudio.Properties.Settings.Default.SettingAudioOutputLevel;
                SettingAudioOutputSampleRate = NAudio.Properties.Settings.Default.SettingAudioOutputSampleRate;
                SettingAudioOutputBufferMilliseconds = NAudio.Properties.Settings.Default.SettingAudioOutputBufferMilliseconds;
                SettingAudioOutputDeviceChangeMonitorRate = NAudio.Properties.Settings.Default.SettingAudioOutputDeviceChangeMonitorRate;
                SettingAudioOutputCompressionType = NAudio.Properties.Settings.Default.SettingAudioOutputCompressionType;
                SettingLowPassFilterEnabled = NAudio.Properties.Settings.Default.SettingLowPassFilterEnabled;
                SettingLowPassFilterCutoffFrequency = NAudio.Properties.Settings.Default.SettingLowPassFilterCutoffFrequency;
                SettingLowPassFilterQ = NAudio.Properties.Settings.Default.SettingLowPassFilterQ;
                SettingLowPassFilterCount = NAudio.Properties.Settings.Default.SettingLowPassFilterCount;
                SettingHighPassFilterEnabled = NAudio.Properties.Settings.Default.SettingHighPassFilterEnabled;
                SettingHighPassFilterCutoffFrequency = NAudio.Properties.Settings.Default.SettingHighPassFilterCutoffFrequency;
                SettingHighPassFilterQ = NAudio.Properties.Settings.Default.SettingHighPassFilterQ;
                SettingHighPassFilterCount = NAudio.Properties.Settings.Default.SettingHighPassFilterCount;
                SettingNormalizerEnabled = NAudio.Properties.Settings.Default.SettingNormalizerEnabled;
                SettingNormalizerFactor = NAudio.Properties.Settings.Default.SettingNormalizerFactor;
                SettingTrimEnabled = NAudio.Properties.Settings.Default.SettingTrimEnabled;
                SettingTrimNoiseFloor = NAudio.Properties.Settings.Default.SettingTrimNoiseFloor;
                SettingResamplerEnabled = NAudio.Properties.Settings.Default.SettingResamplerEnabled;
                SettingResamplerOutputFormat = NAudio.Properties.Settings.Default.SettingResamplerOutputFormat;
                SettingCompressionEnabled = NAudio.Properties.Settings.Default.SettingCompressionEnabled;
                SettingCompressionMakeUpGain = NAudio.Properties.Settings.Default.SettingCompressionMakeUpGain;
                SettingCompressorRatio = NAudio.Properties.Settings.Default.SettingCompressorRatio;
                SettingCompressorThreshold = NAudio.Properties.Settings.Default.SettingCompressorThreshold;
                SettingCompressorAttackTime = NAudio.Properties.Settings.Default.SettingCompressorAttackTime;
                SettingCompressorReleaseTime = NAudio.Properties.Settings.Default.SettingCompressorReleaseTime;
                SettingRecordingDelayEnabled = NAudio.Properties.Settings.Default.SettingRecordingDelayEnabled;
                SettingRecordingDelay = NAudio.Properties.Settings.Default.SettingRecordingDelay;
                SettingFadeInOutEnabled = NAudio.Properties.Settings.Default.SettingFadeInOutEnabled;
                SettingFadeIn = NAudio.Properties.Settings.Default.SettingFadeIn;
                SettingFadeOut = NAudio.Properties.Settings.Default.SettingFadeOut;
                // This is the last of the 46 copies. A new setting needs its own line here and in
                // SaveOptionsAndSettingsToAppConfig.
                SettingDefaultVolumePercentageLimit = NAudio.Properties.Settings.Default.SettingDefaultVolumePercentageLimit;
            }
            catch (Exception ex)
            {
                // Failures are logged at Error level and swallowed, so the caller continues with a
                // partly loaded set when a read fails partway.
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.ResourceStrings.TRACE_ERROR_GENERAL_ERROR, className + strMethodName + ": " + ex.ToString());
            }
        }

        /// <summary>
        /// Save Options and Settings to application configuration settings
        /// </summary>
        protected override void SaveOptionsAndSettingsToAppConfig()
        {
            // The trace prefix becomes "DataManager::SaveOptionsAndSettingsToAppConfig".
            string strMethodName = "::SaveOptionsAndSettingsToAppConfig";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            try
            {
                // These assignments change only the in-memory Settings.Default object, and nothing
                // reaches the user configuration until Save below. Every setting here is assigned,
                // so each must have a setter on the settings class, which application-scoped
                // settings lack.
                NAudio.Properties.Settings.Default.SettingMicrophoneSelected = SettingMicrophoneSelected;
                NAudio.Properties.Settings.Default.SettingMicrophoneLevel = SettingMicrophoneLevel;
                NAudio.Properties.Settings.Default.SettingMicrophoneCompressionType = SettingMicrophoneCompressionType;
                NAudio.Properties.Settings.Default.SettingMicrophoneSampleRate = SettingMicrophoneSampleRate;
                NAudio.Properties.Settings.Default.SettingTextToSpeech = SettingTextToSpeech;
                NAudio.Properties.Settings.Default.SettingVoiceGender = SettingVoiceGender;
                NAudio.Properties.Settings.Default.SettingVoiceAge = SettingVoiceAge;
                NAudio.Properties.Settings.Default.SettingVoiceAlternate = SettingVoiceAlternate;
                NAudio.Properties.Settings.Default.SettingVoiceEmphasis = SettingVoiceEmphasis;
                NAudio.Properties.Settings.Default.SettingVoiceRate = SettingVoiceRate;
                NAudio.Properties.Settings.Default.SettingVoiceVolume = SettingVoiceVolume;
                NAudio.Properties.Settings.Default.SettingVoiceEncodingFormat = SettingVoiceEncodingFormat;
                // The float property is assigned to the settings store without conversion, so the
                // store's setting type must accept a float implicitly.
                NAudio.Properties.Settings.Default.SettingMicrophoneBufferMilliseconds = SettingMicrophoneBufferMilliseconds;
                NAudio.Properties.Settings.Default.SettingMicrophoneDeviceChangeMonitorRate = SettingMicrophoneDeviceChangeMonitorRate;
                NAudio.Properties.Settings.Default.SettingAudioOutputSelected = SettingAudioOutputSelected;
                NAudio.Properties.Settings.Default.SettingAudioOutputLevel = SettingAudioOutputLevel;
                NAudio.Properties.Settings.Default.SettingAudioOutputSampleRate = SettingAudioOutputSampleRate;
                NAudio.Properties.Settings.Default.SettingAudioOutputBufferMilliseconds = SettingAudioOutputBufferMilliseconds;
                NAudio.Properties.Settings.Default.SettingAudioOutputDeviceChangeMonitorRate = SettingAudioOutputDeviceChangeMonitorRate;
                NAudio.Properties.Settings.Default.SettingAudioOutputCompressionType = SettingAudioOutputCompressionType;
                NAudio.Properties.Settings.Default.SettingLowPassFilterEnabled = SettingLowPassFilterEnabled;
                NAudio.Properties.Settings.Default.SettingLowPassFilterCutoffFrequency = SettingLowPassFilterCutoffFrequency;
                NAudio.Properties.Settings.Default.SettingLowPassFilterQ = SettingLowPassFilterQ;
                NAudio.Properties.Settings.Default.SettingLowPassFilterCount = SettingLowPassFilterCount;
                NAudio.Properties.Settings.Default.SettingHighPassFilterEnabled = SettingHighPassFilterEnabled;
                NAudio.Properties.Settings.Default.SettingHighPassFilterCutoffFrequency = SettingHighPassFilterCutoffFrequency;
                NAudio.Properties.Settings.Default.SettingHighPassFilterQ = SettingHighPassFilterQ;
                NAudio.Properties.Settings.Default.SettingHighPassFilterCount = SettingHighPassFilterCount;
                NAudio.Properties.Settings.Default.SettingNormalizerEnabled = SettingNormalizerEnabled;
                NAudio.Properties.Settings.Default.SettingNormalizerFactor = SettingNormalizerFactor;
                NAudio.Properties.Settings.Default.SettingTrimEnabled = SettingTrimEnabled;
                NAudio.Properties.Settings.Default.SettingTrimNoiseFloor = SettingTrimNoiseFloor;
                NAudio.Properties.Settings.Default.SettingResamplerEnabled = SettingResamplerEnabled;
                NAudio.Properties.Settings.Default.SettingResamplerOutputFormat = SettingResamplerOutputFormat;
                NAudio.Properties.Settings.Default.SettingCompressionEnabled = SettingCompressionEnabled;
                NAudio.Properties.Settings.Default.SettingCompressionMakeUpGain = SettingCompressionMakeUpGain;
                NAudio.Properties.Settings.Default.SettingCompressorRatio = SettingCompressorRatio;
                NAudio.Properties.Settings.Default.SettingCompressorThreshold = SettingCompressorThreshold;
                NAudio.Properties.Settings.Default.SettingCompressorAttackTime = SettingCompressorAttackTime;
                NAudio.Properties.Settings.Default.SettingCompressorReleaseTime = SettingCompressorReleaseTime;
                NAudio.Properties.Settings.Default.SettingRecordingDelayEnabled = SettingRecordingDelayEnabled;
                NAudio.Properties.Settings.Default.SettingRecordingDelay = SettingRecordingDelay;
                NAudio.Properties.Settings.Default.SettingFadeInOutEnabled = SettingFadeInOutEnabled;
                NAudio.Properties.Settings.Default.SettingFadeIn = SettingFadeIn;
                NAudio.Properties.Settings.Default.SettingFadeOut = SettingFadeOut;
                // This is the last of the 46 copies back into the store. The order matches the
                // load method, which keeps the two lists easy to compare.
                NAudio.Properties.Settings.Default.SettingDefaultVolumePercentageLimit = SettingDefaultVolumePercentageLimit;

                // Save persists the whole set in one write. It runs before
                // base.SaveOptionsAndSettingsToAppConfig, so the base method sees the store
                // already written.
                NAudio.Properties.Settings.Default.Save();

                // Runs only when every assignment and the Save above have succeeded.
                base.SaveOptionsAndSettingsToAppConfig();
            }
            catch (Exception ex)
            {
                // If any assignment or Save throws, the exception is logged and swallowed, and
                // base.SaveOptionsAndSettingsToAppConfig does not run.
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.ResourceStrings.TRACE_ERROR_GENERAL_ERROR, className + strMethodName + ": " + ex.ToString());
            }
        }

        /// <summary>
        /// Handles the element the reader is positioned on. It dispatches on reader.Name, gets the
        /// element's text through the inherited GetXmlText and converts it to the property's type.
        /// Parse failures are not caught here and propagate to the caller.
        /// </summary>
        protected override void ParseXml(XmlReader reader)
        {
            // The trace prefix becomes "DataManager::ParseXml".
            string strMethodName = "::ParseXml";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            // Holds the raw text for the numeric and bool cases, so the trace shows exactly what
            // the file contained. The trace comes after the parse, so text that fails to parse is
            // never traced.
            string strValue = String.Empty;

            // The case labels are the XML_ constants. C# rejects two case labels with the same
            // constant value, so this switch also guarantees that the element names stay distinct.
            switch (reader.Name)
            {
                // String settings take the element text as is, so this case has no conversion that
                // could fail.
                case XML_SettingMicrophoneSelected:
                    SettingMicrophoneSelected = GetXmlText(reader);
                    // Logs at Information level with the element name and its value, giving a line
                    // such as "DataManager::ParseXml: MicSelected: " followed by the text.
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingMicrophoneSelected);
                    break;

                case XML_SettingMicrophoneLevel:
                    strValue = GetXmlText(reader);
                    // double.Parse throws a FormatException on text such as "" or "abc". Nothing
                    // in this method catches it, so one bad element stops the handling of that
                    // element and goes to the caller.
                    SettingMicrophoneLevel = double.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingMicrophoneCompressionType:
                    SettingMicrophoneCompressionType = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingMicrophoneCompressionType);
                    break;

                case XML_SettingMicrophoneSampleRate:
                    strValue = GetXmlText(reader);
                    // int.Parse accepts only an optional sign and digits with surrounding white
                    // space. "44100" gives 44100, "44100.0" throws a FormatException, and a number
                    // beyond the int range throws an OverflowException.
                    SettingMicrophoneSampleRate = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingTextToSpeech:
                    SettingTextToSpeech = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingTextToSpeech);
                    break;

                case XML_SettingVoiceGender:
                    SettingVoiceGender = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingVoiceGender);
                    break;

                case XML_SettingVoiceAge:
                    SettingVoiceAge = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingVoiceAge);
                    break;

                case XML_SettingVoiceAlternate:
                    strValue = GetXmlText(reader);
                    // Same integer parse as the sample rate. The element text must not contain a
                    // decimal point.
                    SettingVoiceAlternate = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingVoiceEmphasis:
                    SettingVoiceEmphasis = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingVoiceEmphasis);
                    break;

                case XML_SettingVoiceRate:
                    SettingVoiceRate = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingVoiceRate);
                    break;

                case XML_SettingVoiceVolume:
                    SettingVoiceVolume = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingVoiceVolume);
                    break;

                case XML_SettingVoiceEncodingFormat:
                    strValue = GetXmlText(reader);
                    SettingVoiceEncodingFormat = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingMicrophoneBufferMilliseconds:
                    strValue = GetXmlText(reader);
                    // float.Parse rounds to the nearest float, so text with more digits than a
                    // float holds reads back slightly changed.
                    SettingMicrophoneBufferMilliseconds = float.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingMicrophoneDeviceChangeMonitorRate:
                    strValue = GetXmlText(reader);
                    SettingMicrophoneDeviceChangeMonitorRate = double.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingAudioOutputSelected:
                    SettingAudioOutputSelected = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingAudioOutputSelected);
                    break;

                case XML_SettingAudioOutputLevel:
                    strValue = GetXmlText(reader);
                    SettingAudioOutputLevel = double.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingAudioOutputSampleRate:
                    strValue = GetXmlText(reader);
                    SettingAudioOutputSampleRate = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingAudioOutputBufferMilliseconds:
                    strValue = GetXmlText(reader);
                    SettingAudioOutputBufferMilliseconds = float.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingAudioOutputDeviceChangeMonitorRate:
                    strValue = GetXmlText(reader);
                    SettingAudioOutputDeviceChangeMonitorRate = double.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingAudioOutputCompressionType:
                    SettingAudioOutputCompressionType = GetXmlText(reader);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + SettingAudioOutputCompressionType);
                    break;

                case XML_SettingLowPassFilterEnabled:
                    strValue = GetXmlText(reader);
                    // Boolean.Parse accepts "True" or "False" in any letter case, ignoring
                    // surrounding white space, and throws a FormatException on anything else,
                    // including "1" and "".
                    SettingLowPassFilterEnabled = Boolean.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingLowPassFilterCutoffFrequency:
                    strValue = GetXmlText(reader);
                    // Integer text only. A saved "1000" reads back as 1000.
                    SettingLowPassFilterCutoffFrequency = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingLowPassFilterQ:
                    strValue = GetXmlText(reader);
                    // Parsed as a float under the current culture, matching how WriteXml wrote it.
                    SettingLowPassFilterQ = float.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingLowPassFilterCount:
                    strValue = GetXmlText(reader);
                    SettingLowPassFilterCount = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingHighPassFilterEnabled:
                    strValue = GetXmlText(reader);
                    SettingHighPassFilterEnabled = Boolean.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingHighPassFilterCutoffFrequency:
                    strValue = GetXmlText(reader);
                    SettingHighPassFilterCutoffFrequency = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingHighPassFilterQ:
                    strValue = GetXmlText(reader);
                    SettingHighPassFilterQ = float.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingHighPassFilterCount:
                    strValue = GetXmlText(reader);
                    SettingHighPassFilterCount = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingNormalizerEnabled:
                    strValue = GetXmlText(reader);
                    SettingNormalizerEnabled = Boolean.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingNormalizerFactor:
                    strValue = GetXmlText(reader);
                    SettingNormalizerFactor = float.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingTrimEnabled:
                    strValue = GetXmlText(reader);
                    SettingTrimEnabled = Boolean.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingTrimNoiseFloor:
                    strValue = GetXmlText(reader);
                    // int.Parse accepts a leading minus sign, so negative values read back as
                    // written.
                    SettingTrimNoiseFloor = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingResamplerEnabled:
                    strValue = GetXmlText(reader);
                    SettingResamplerEnabled = Boolean.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingResamplerOutputFormat:
                    strValue = GetXmlText(reader);
                    SettingResamplerOutputFormat = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingCompressionEnabled:
                    strValue = GetXmlText(reader);
                    SettingCompressionEnabled = Boolean.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingCompressionMakeUpGain:
                    strValue = GetXmlText(reader);
                    // The double cases share the same rule: the text must parse under the current
                    // culture, or a FormatException leaves the method.
                    SettingCompressionMakeUpGain = double.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingCompressorRatio:
                    strValue = GetXmlText(reader);
                    SettingCompressorRatio = double.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingCompressorThreshold:
                    strValue = GetXmlText(reader);
                    SettingCompressorThreshold = double.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingCompressorAttackTime:
                    strValue = GetXmlText(reader);
                    SettingCompressorAttackTime = double.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingCompressorReleaseTime:
                    strValue = GetXmlText(reader);
                    SettingCompressorReleaseTime = double.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingRecordingDelayEnabled:
                    strValue = GetXmlText(reader);
                    SettingRecordingDelayEnabled = Boolean.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingRecordingDelay:
                    strValue = GetXmlText(reader);
                    SettingRecordingDelay = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingFadeInOutEnabled:
                    strValue = GetXmlText(reader);
                    SettingFadeInOutEnabled = Boolean.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingFadeIn:
                    strValue = GetXmlText(reader);
                    SettingFadeIn = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingFadeOut:
                    strValue = GetXmlText(reader);
                    SettingFadeOut = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                case XML_SettingDefaultVolumePercentageLimit:
                    strValue = GetXmlText(reader);
                    // Reads the element whose name is the short form from
                    // XML_SettingDefaultVolumePercentageLimit, not the property's name.
                    SettingDefaultVolumePercentageLimit = int.Parse(strValue);
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + strValue);
                    break;

                // An unknown element name is not an error. Its text is still read with GetXmlText
                // so that it appears in the trace, but nothing is assigned.
                default:
                    Debugging.TRACE_EVENT(TraceEventType.Information,
                                          Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD,
                                          className + strMethodName + ": " + reader.Name + ": " + GetXmlText(reader));
                    break;
            }
        }

        /// <summary>
        /// Adds one entry per setting, keyed by its XML_ constant, with each value boxed in its
        /// property's own type: string, double, float, int or bool. Hashtable.Add throws an
        /// ArgumentException if a key is already present, so the table passed in must not already
        /// hold any of these keys.
        /// </summary>
        protected override void ToHashtable(Hashtable hashtable)
        {
            // The trace prefix becomes "DataManager::ToHashtable".
            string strMethodName = "::ToHashtable";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            // The keys are the same short element names used in XML, so a table built here uses
            // "MicSelected" rather than the property name.
            hashtable.Add(XML_SettingMicrophoneSelected, SettingMicrophoneSelected);
            hashtable.Add(XML_SettingMicrophoneLevel, SettingMicrophoneLevel);
            hashtable.Add(XML_SettingMicrophoneCompressionType, SettingMicrophoneCompressionType);
            hashtable.Add(XML_SettingMicrophoneSampleRate, SettingMicrophoneSampleRate);
            hashtable.Add(XML_SettingTextToSpeech, SettingTextToSpeech);
            hashtable.Add(XML_SettingVoiceGender, SettingVoiceGender);
            hashtable.Add(XML_SettingVoiceAge, SettingVoiceAge);
            hashtable.Add(XML_SettingVoiceAlternate, SettingVoiceAlternate);
            hashtable.Add(XML_SettingVoiceEmphasis, SettingVoiceEmphasis);
            hashtable.Add(XML_SettingVoiceRate, SettingVoiceRate);
            hashtable.Add(XML_SettingVoiceVolume, SettingVoiceVolume);
            hashtable.Add(XML_SettingVoiceEncodingFormat, SettingVoiceEncodingFormat);
            hashtable.Add(XML_SettingMicrophoneBufferMilliseconds, SettingMicrophoneBufferMilliseconds);
            hashtable.Add(XML_SettingMicrophoneDeviceChangeMonitorRate, SettingMicrophoneDeviceChangeMonitorRate);
            hashtable.Add(XML_SettingAudioOutputSelected, SettingAudioOutputSelected);
            hashtable.Add(XML_SettingAudioOutputLevel, SettingAudioOutputLevel);
            hashtable.Add(XML_SettingAudioOutputSampleRate, SettingAudioOutputSampleRate);
            hashtable.Add(XML_SettingAudioOutputBufferMilliseconds, SettingAudioOutputBufferMilliseconds);
            hashtable.Add(XML_SettingAudioOutputDeviceChangeMonitorRate, SettingAudioOutputDeviceChangeMonitorRate);
            hashtable.Add(XML_SettingAudioOutputCompressionType, SettingAudioOutputCompressionType);
            hashtable.Add(XML_SettingLowPassFilterEnabled, SettingLowPassFilterEnabled);
            hashtable.Add(XML_SettingLowPassFilterCutoffFrequency, SettingLowPassFilterCutoffFrequency);
            hashtable.Add(XML_SettingLowPassFilterQ, SettingLowPassFilterQ);
            hashtable.Add(XML_SettingLowPassFilterCount, SettingLowPassFilterCount);
            hashtable.Add(XML_SettingHighPassFilterEnabled, SettingHighPassFilterEnabled);
            hashtable.Add(XML_SettingHighPassFilterCutoffFrequency, SettingHighPassFilterCutoffFrequency);
            hashtable.Add(XML_SettingHighPassFilterQ, SettingHighPassFilterQ);
            hashtable.Add(XML_SettingHighPassFilterCount, SettingHighPassFilterCount);
            hashtable.Add(XML_SettingNormalizerEnabled, SettingNormalizerEnabled);
            hashtable.Add(XML_SettingNormalizerFactor, SettingNormalizerFactor);
            hashtable.Add(XML_SettingTrimEnabled, SettingTrimEnabled);
            hashtable.Add(XML_SettingTrimNoiseFloor, SettingTrimNoiseFloor);
            hashtable.Add(XML_SettingResamplerEnabled, SettingResamplerEnabled);
            hashtable.Add(XML_SettingResamplerOutputFormat, SettingResamplerOutputFormat);
            hashtable.Add(XML_SettingCompressionEnabled, SettingCompressionEnabled);
            hashtable.Add(XML_SettingCompressionMakeUpGain, SettingCompressionMakeUpGain);
            hashtable.Add(XML_SettingCompressorRatio, SettingCompressorRatio);
            hashtable.Add(XML_SettingCompressorThreshold, SettingCompressorThreshold);
            hashtable.Add(XML_SettingCompressorAttackTime, SettingCompressorAttackTime);
            hashtable.Add(XML_SettingCompressorReleaseTime, SettingCompressorReleaseTime);
            hashtable.Add(XML_SettingRecordingDelayEnabled, SettingRecordingDelayEnabled);
            hashtable.Add(XML_SettingRecordingDelay, SettingRecordingDelay);
            hashtable.Add(XML_SettingFadeInOutEnabled, SettingFadeInOutEnabled);
            hashtable.Add(XML_SettingFadeIn, SettingFadeIn);
            hashtable.Add(XML_SettingFadeOut, SettingFadeOut);
            // This is the last of the 46 entries, and it uses the same key that FromHashtable
            // matches for this setting.
            hashtable.Add(XML_SettingDefaultVolumePercentageLimit, SettingDefaultVolumePercentageLimit);
        }

        /// <summary>
        /// Applies a single entry chosen by its key. Numeric values must arrive boxed as double,
        /// and flags as bool. Unboxing needs the exact boxed type, so a wrong type throws an
        /// InvalidCastException that this method does not catch.
        /// </summary>
        protected override void FromHashtable(DictionaryEntry entry)
        {
            // The trace prefix becomes "DataManager::FromHashtable".
            string strMethodName = "::FromHashtable";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.ResourceStrings.TRACE_VERBOSE_CALL_METHOD, className + strMethodName);

            // Casting the key to string throws an InvalidCastException for a non-string key before
            // any case is tried.
            switch ((System.String)entry.Key)
            {
                case XML_SettingMicrophoneSelected:
                    // The string value is cast directly, so a null value assigns null to the
                    // property.
                    SettingMicrophoneSelected = (System.String)entry.Value;
                break;
                case XML_SettingMicrophoneLevel:
                    // Unboxes straight to double, which works only if the value was boxed as a
                    // double. A boxed float or int would throw.
                    SettingMicrophoneLevel = (double)entry.Value;
                    break;
                case XML_SettingMicrophoneCompressionType:
                    SettingMicrophoneCompressionType = (System.String)entry.Value;
                    break;
                case XML_SettingMicrophoneSampleRate:
                    // First unboxes a double, then truncates toward zero: 44100.0 becomes 44100,
                    // 3.99 becomes 3 and -2.5 becomes -2. A boxed int here would fail the unboxing
                    // with an InvalidCastException.
                    SettingMicrophoneSampleRate = (int)(double)entry.Value;
                    break;
                case XML_SettingTextToSpeech:
                    SettingTextToSpeech = (System.String)entry.Value;
                    break;
                case XML_SettingVoiceGender:
                    SettingVoiceGender = (System.String)entry.Value;
                    break;
                case XML_SettingVoiceAge:
                    SettingVoiceAge = (System.String)entry.Value;
                    break;
                case XML_SettingVoiceAlternate:
                    SettingVoiceAlternate = (int)(double)entry.Value;
                    break;
                case XML_SettingVoiceEmphasis:
                    SettingVoiceEmphasis = (System.String)entry.Value;
                    break;
                case XML_SettingVoiceRate:
                    SettingVoiceRate = (System.String)entry.Value;
                    break;
                case XML_SettingVoiceVolume:
                    SettingVoiceVolume = (System.String)entry.Value;
                    break;
                case XML_SettingVoiceEncodingFormat:
                    SettingVoiceEncodingFormat = (int)(double)entry.Value;
                    break;
                case XML_SettingMicrophoneBufferMilliseconds:
                    // Unboxes a double and narrows it to float, so 20.0 becomes 20f and extra
                    // precision is rounded away.
                    SettingMicrophoneBufferMilliseconds = (float)(double)entry.Value;
                    break;
                case XML_SettingMicrophoneDeviceChangeMonitorRate:
                    SettingMicrophoneDeviceChangeMonitorRate = (double)entry.Value;
                    break;
                case XML_SettingAudioOutputSelected:
                    SettingAudioOutputSelected = (System.String)entry.Value;
                    break;
                case XML_SettingAudioOutputLevel:
                    SettingAudioOutputLevel = (double)entry.Value;
                    break;
                case XML_SettingAudioOutputSampleRate:
                    SettingAudioOutputSampleRate = (int)(double)entry.Value;
                    break;
                case XML_SettingAudioOutputBufferMilliseconds:
                    SettingAudioOutputBufferMilliseconds = (float)(double)entry.Value;
                    break;
                case XML_SettingAudioOutputDeviceChangeMonitorRate:
                    SettingAudioOutputDeviceChangeMonitorRate = (double)entry.Value;
                    break;
                case XML_SettingAudioOutputCompressionType:
                    SettingAudioOutputCompressionType = (System.String)entry.Value;
                    break;
                case XML_SettingLowPassFilterEnabled:
                    // Requires a boxed bool. The string "True" would throw an InvalidCastException
                    // rather than being parsed.
                    SettingLowPassFilterEnabled = (bool)entry.Value;
                    break;
                case XML_SettingLowPassFilterCutoffFrequency:
                    SettingLowPassFilterCutoffFrequency = (int)(double)entry.Value;
                    break;
                case XML_SettingLowPassFilterQ:
                    SettingLowPassFilterQ = (float)(double)entry.Value;
                    break;
                case XML_SettingLowPassFilterCount:
                    SettingLowPassFilterCount = (int)(double)entry.Value;
                    break;
                case XML_SettingHighPassFilterEnabled:
                    SettingHighPassFilterEnabled = (bool)entry.Value;
                    break;
                case XML_SettingHighPassFilterCutoffFrequency:
                    SettingHighPassFilterCutoffFrequency = (int)(double)entry.Value;
                    break;
                case XML_SettingHighPassFilterQ:
                    SettingHighPassFilterQ = (float)(double)entry.Value;
                    break;
                case XML_SettingHighPassFilterCount:
                    SettingHighPassFilterCount = (int)(double)entry.Value;
                    break;
                case XML_SettingNormalizerEnabled:
                    SettingNormalizerEnabled = (bool)entry.Value;
                    break;
                case XML_SettingNormalizerFactor:
                    SettingNormalizerFactor = (float)(double)entry.Value;
                    break;
                case XML_SettingTrimEnabled:
                    SettingTrimEnabled = (bool)entry.Value;
                    break;
                case XML_SettingTrimNoiseFloor:
                    SettingTrimNoiseFloor = (int)(double)entry.Value;
                    break;
                case XML_SettingResamplerEnabled:
                    SettingResamplerEnabled = (bool)entry.Value;
                    break;
                case XML_SettingResamplerOutputFormat:
                    SettingResamplerOutputFormat = (int)(double)entry.Value;
                    break;
                case XML_SettingCompressionEnabled:
                    SettingCompressionEnabled = (bool)entry.Value;
                    break;
                case XML_SettingCompressionMakeUpGain:
                    // The double settings below all unbox directly, with no narrowing or
                    // truncation.
                    SettingCompressionMakeUpGain = (double)entry.Value;
                    break;
                case XML_SettingCompressorRatio:
                    SettingCompressorRatio = (double)entry.Value;
                    break;
                case XML_SettingCompressorThreshold:
                    SettingCompressorThreshold = (double)entry.Value;
                    break;
                case XML_SettingCompressorAttackTime:
                    SettingCompressorAttackTime = (double)entry.Value;
                    break;
                case XML_SettingCompressorReleaseTime:
                    SettingCompressorReleaseTime = (double)entry.Value;
                    break;
                case XML_SettingRecordingDelayEnabled:
                    SettingRecordingDelayEnabled = (bool)entry.Value;
                    break;
                case XML_SettingRecordingDelay:
                    SettingRecordingDelay = (int)(double)entry.Value;
                    break;
                case XML_SettingFadeInOutEnabled:
                    SettingFadeInOutEnabled = (bool)entry.Value;
                    break;
                case XML_SettingFadeIn:
                    SettingFadeIn = (int)(double)entry.Value;
                    break;
                case XML_SettingFadeOut:
                    SettingFadeOut = (int)(double)entry.Value;
                    break;
                case XML_SettingDefaultVolumePercentageLimit:
                    // Same double-then-int conversion, so a value of 80.0 gives 80.
                    SettingDefaultVolumePercentageLimit = (int)(double)entry.Value;
                    break;

                // An unrecognised key is logged at Error level with only the class and method
                // name, not the key. Nothing is assigned for it.
                default:
                    Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.ResourceStrings.TRACE_ERROR_GENERAL_ERROR, className + strMethodName);
                    break;
            }
        }

        #endregion // Protected Methods

        #region Private Methods

        #endregion // Private Methods

        #region Public & Protected Properties

        #endregion // Public & Protected Properties

        #region Public & Protected Members

        #endregion // Public & Protected Members

        #region Private Members

        // The NAudio Data Manager singleton instance
		private static DataManager instance;

        #region Constants

        /// <summary>
        /// Prefix for every trace message in this class, giving texts such as
        /// "DataManager::WriteXml".
        /// </summary>
        private const string className = "DataManager";
        /// <summary>
        /// Assigned to the inherited ReadXmlEndElementName in the constructor.
        /// </summary>
        private const string DEFAULT_LIBRARY_NAME = "NAudio";

        // src. NAudio app Microphone related XML Setting Symbols
        private const string XML_SettingMicrophoneSelected = "MicSelected";
        /// <summary>
        /// The values of these constants are what appear in saved XML and as hashtable keys.
        /// Changing one changes the stored format in WriteXml, ParseXml, ToHashtable, FromHashtable
        /// and the XmlElement attribute together.
        /// </summary>
        private const string XML_SettingMicrophoneLevel = "MicLevel";
        private const string XML_SettingMicrophoneCompressionType = "MicCompressType";
        private const string XML_SettingMicrophoneSampleRate = "MicSampleRate";

        // src. NAudio app Text to Speech related XML Setting Symbols
        private const string XML_SettingTextToSpeech = "TextToSpeech";
        /// <summary>
        /// The text-to-speech names follow the same rule: each value must be unique across all the
        /// constants, or the switches in ParseXml and FromHashtable will not compile.
        /// </summary>
        private const string XML_SettingVoiceGender = "VoiceGender";
        private const string XML_SettingVoiceAge = "VoiceAge";
        private const string XML_SettingVoiceAlternate = "VoiceAlternate";
        private const string XML_SettingVoiceEmphasis = "VoiceEmphasis";
        private const string XML_SettingVoiceRate = "VoiceRate";
        /// <summary>
        /// Shortened to "VoiceVol", so the stored name differs from the property name; files use
        /// this value.
        /// </summary>
        private const string XML_SettingVoiceVolume = "VoiceVol";
        private const string XML_SettingVoiceEncodingFormat = "VoiceEncoding";

        // registry Microphone library specific XML Setting Symbols
        private const string XML_SettingMicrophoneBufferMilliseconds = "MicBuf";
        /// <summary>
        /// Spelled out in full, unlike "MicBuf" above. Only the value matters to readers of a saved
        /// file.
        /// </summary>
        private const string XML_SettingMicrophoneDeviceChangeMonitorRate = "MicDeviceChangeMonitorRate";

        // registry Audio Out library specific XML Setting Symbols
        private const string XML_SettingAudioOutputSelected = "AudOutSelected";
        /// <summary>
        /// The output device names share the "AudOut" prefix, which keeps them apart from the
        /// microphone names in the same namespace of keys.
        /// </summary>
        private const string XML_SettingAudioOutputLevel = "AudOutLevel";
        private const string XML_SettingAudioOutputSampleRate = "AudOutSampleRate";
        private const string XML_SettingAudioOutputBufferMilliseconds = "AudOutBufferMilliseconds";
        private const string XML_SettingAudioOutputDeviceChangeMonitorRate = "AudOutDeviceChangeMonitorRate";
        private const string XML_SettingAudioOutputCompressionType = "AudOutCompressType";

        // registry Low Pass Filter library specific XML Setting Symbols
        private const string XML_SettingLowPassFilterEnabled = "LpFilterOn";
        /// <summary>
        /// Every low-pass key starts with "Lp", and the high-pass keys use "Hp", which keeps the
        /// parallel names distinct.
        /// </summary>
        private const string XML_SettingLowPassFilterCutoffFrequency = "LpFilterCutoffFreq";
        private const string XML_SettingLowPassFilterQ = "LpFilterQ";
        private const string XML_SettingLowPassFilterCount = "LpFilterCount";

        // registry High Pass Filter library specific XML Setting Symbols
        private const string XML_SettingHighPassFilterEnabled = "HpFilterOn";
        /// <summary>
        /// These mirror the low-pass names with an "Hp" prefix, and each maps to its own property.
        /// </summary>
        private const string XML_SettingHighPassFilterCutoffFrequency = "HpFilterCutoffFreq";
        private const string XML_SettingHighPassFilterQ = "HpFilterQ";
        private const string XML_SettingHighPassFilterCount = "HpFilterCount";

        // registry Normalizer library specific XML Setting Symbols
        private const string XML_SettingNormalizerEnabled = "NormalizerOn";
        /// <summary>
        /// Paired with "NormalizerOn". Both are read independently, so one can be present in a file
        /// without the other.
        /// </summary>
        private const string XML_SettingNormalizerFactor = "NormalizerFactor";

        // registry Trim Start and End library specific XML Setting Symbols
        private const string XML_SettingTrimEnabled = "TrimOn";
        /// <summary>
        /// Stored under "TrimNoiseFloor" in both XML and hashtables.
        /// </summary>
        private const string XML_SettingTrimNoiseFloor = "TrimNoiseFloor";

        // registry Resampler library specific XML Setting Symbols
        private const string XML_SettingResamplerEnabled = "ResamplerOn";
        /// <summary>
        /// Paired with "ResamplerOn", and each is read on its own.
        /// </summary>
        private const string XML_SettingResamplerOutputFormat = "ResamplerOutputFormat";

        // registry Compression library specific XML Setting Symbols
        private const string XML_SettingCompressionEnabled = "CompressOn";
        /// <summary>
        /// Five numeric compression keys follow the "CompressOn" flag, and all five are handled as
        /// doubles.
        /// </summary>
        private const string XML_SettingCompressionMakeUpGain = "CompressMakeUpGain";
        private const string XML_SettingCompressorRatio = "CompressRatio";
        private const string XML_SettingCompressorThreshold = "CompressThreshold";
        private const string XML_SettingCompressorAttackTime = "CompressAttackTime";
        private const string XML_SettingCompressorReleaseTime = "CompressReleaseTime";

        // registry Recording Delay library specific XML Setting Symbols
        private const string XML_SettingRecordingDelayEnabled = "RecDelayOn";
        /// <summary>
        /// The int companion to "RecDelayOn", parsed with int.Parse from XML.
        /// </summary>
        private const string XML_SettingRecordingDelay = "RecDelay";

        // registry Fade Audio In/Out library specific XML Setting Symbols
        private const string XML_SettingFadeInOutEnabled = "FadeInOutOn";
        /// <summary>
        /// Separate keys for the two fade values, next to the single "FadeInOutOn" flag.
        /// </summary>
        private const string XML_SettingFadeIn = "FadeIn";
        private const string XML_SettingFadeOut = "FadeOut";

        // registry default app library specific XML Setting Symbols
        private const string XML_SettingDefaultVolumePercentageLimit = "MaxVol";
        #endregion // Constants

        // src. NAudio app Microphone related application configuration Setting Symbols
        private string settingMicrophoneSelected;
        /// <summary>
        /// Outside the property accessors, this class reaches these backing fields only through the
        /// properties. Every assignment from loading, parsing or a hashtable therefore passes
        /// through the equality check and OnPropertyChanged.
        /// </summary>
        private double settingMicrophoneLevel;
        private string settingMicrophoneCompressionType;
        private int settingMicrophoneSampleRate;

        // src. NAudio app Text to Speech related Setting Symbols application configuration
        private string settingTextToSpeech;
        /// <summary>
        /// Text fields start as null before the constructor assigns String.Empty to each one.
        /// </summary>
        private string settingVoiceGender;
        private string settingVoiceAge;
        private int settingVoiceAlternate;
        private string settingVoiceEmphasis;
        private string settingVoiceRate;
        private string settingVoiceVolume;
        /// <summary>
        /// Starts at 0, and the constructor's assignment of 0 changes nothing.
        /// </summary>
        private int settingVoiceEncodingFormat;

        // registry Microphone library specific application configuration Setting Symbols
        private float settingMicrophoneBufferMilliseconds;
        /// <summary>
        /// Float and double fields start at zero, so their zero defaults in the constructor raise
        /// nothing.
        /// </summary>
        private double settingMicrophoneDeviceChangeMonitorRate;

        // registry Audio Out library specific application configuration Setting Symbols
        private string settingAudioOutputSelected;
		/// <summary>
		/// Holds the output level read and written through SettingAudioOutputLevel, with the
		/// language default of 0.0 before the constructor runs.
		/// </summary>
		private double settingAudioOutputLevel;
		private int settingAudioOutputSampleRate;
        private float settingAudioOutputBufferMilliseconds;
        /// <summary>
        /// A double, unlike the float buffer length beside it, so FromHashtable unboxes it without
        /// narrowing.
        /// </summary>
        private double settingAudioOutputDeviceChangeMonitorRate;
		private string settingAudioOutputCompressionType;

        // registry Low Pass Filter library specific application configuration Setting Symbols
        private bool settingLowPassFilterEnabled;
        /// <summary>
        /// The filter's int and float fields are converted differently on the hashtable path: ints
        /// are truncated from double, and floats are narrowed from double.
        /// </summary>
        private int settingLowPassFilterCutoffFrequency;
        private float settingLowPassFilterQ;
        private int settingLowPassFilterCount;

        // registry High Pass Filter library specific application configuration Setting Symbols
        private bool settingHighPassFilterEnabled;
        /// <summary>
        /// These parallel the low-pass fields, with the same types and the same conversions.
        /// </summary>
        private int settingHighPassFilterCutoffFrequency;
        private float settingHighPassFilterQ;
        private int settingHighPassFilterCount;

        // registry Normalizer library specific application configuration Setting Symbols
        private bool settingNormalizerEnabled;
        /// <summary>
        /// A float factor next to a bool flag. Both start at their zero values.
        /// </summary>
        private float settingNormalizerFactor;

        // registry Trim Start and End library specific application configuration Setting Symbols
        private bool settingTrimEnabled;
        /// <summary>
        /// An int that may hold negative values, since int.Parse and the double truncation both
        /// keep the sign.
        /// </summary>
        private int settingTrimNoiseFloor;

        // registry Resampler library specific application configuration Setting Symbols
        private bool settingResamplerEnabled;
        /// <summary>
        /// The format is kept as a plain int, with no mapping to other values in this class.
        /// </summary>
        private int settingResamplerOutputFormat;

        // registry Compression library specific application configuration Setting Symbols
        private bool settingCompressionEnabled;
        /// <summary>
        /// All five compression numbers are doubles, so no precision is lost on any of the paths
        /// shown.
        /// </summary>
        private double settingCompressionMakeUpGain;
        private double settingCompressorRatio;
        private double settingCompressorThreshold;
        private double settingCompressorAttackTime;
        private double settingCompressorReleaseTime;

        // registry Recording Delay library specific application configuration Setting Symbols
        private bool settingRecordingDelayEnabled;
        /// <summary>
        /// The delay is stored as an int, apart from its bool flag.
        /// </summary>
        private int settingRecordingDelay;

        // registry Fade Audio In/Out library specific application configuration Setting Symbols
        private bool settingFadeInOutEnabled;
        /// <summary>
        /// FadeIn and FadeOut are separate ints, each written as its own element and hashtable
        /// entry.
        /// </summary>
        private int settingFadeIn;
        /// <summary>
        /// Handled exactly like the fade-in field, under its own key "FadeOut".
        /// </summary>
        private int settingFadeOut;

        // registry default app library specific application configuration Setting Symbols
        private int settingDefaultVolumePercentageLimit;

        #endregion // Private Members
    }
}
