/*
 * Holds the playback state of one audio file (its file info, current progress and total duration)
 * and converts it to and from XML and a Hashtable form. Every constructor runs
 * initializeProperties first, so AudioFileInfo starts as an empty AudioFileInfoType rather than
 * null. WriteXml and ParseXml form the XML pair, and ToHashtable and FromHashtable form the
 * Hashtable pair. Equals, GetHashCode and GetDifferences all look at the same three values;
 * GetDifferences reports only the ones that changed.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;

using CommonLibrary;
using CommonLibrary.Protocol.XML;
using CommonLibrary.Protocol.JSON;
using NAudio.Telvotec.Devices;

namespace NAudio.Telvotec.AudioIo
{
	/// <summary>
	/// Representation of AudioFilePlaybackStatus.
	/// </summary>
	[XmlRoot("PlaybackStatus")]
	public class AudioFilePlaybackStatusType : JsonSerializableBase
	{
		#region Constants

		/// <summary>
		/// Class name
		/// </summary>
		private const string className = "AudioFilePlaybackStatusType";
		/// <summary>
		/// The public name matches the XmlRoot attribute; the private names also serve as the
		/// Hashtable keys used by ToHashtable, FromHashtable and GetDifferences.
		/// </summary>
		public const string XML_AudioFilePlaybackStatus = "PlaybackStatus";
		private const string XML_AudioFileInfo = "AudioFile";
		private const string XML_Progress = "Progress";
		private const string XML_Duration = "Duration";

		#endregion
		#region Instance Properties

		[XmlElement(XML_AudioFileInfo, IsNullable = false)]
		public AudioFileInfoType AudioFileInfo { get; set; }

		[XmlElement(XML_Progress, IsNullable = false)]
		public int Progress { get; set; }

		[XmlElement(XML_Duration, IsNullable = false)]
		public int Duration { get; set; }
		#endregion
		#region Constructors

		/// <summary>
		/// Default Constructor.
		/// </summary>
		public AudioFilePlaybackStatusType()
			: base()
		{
			string methodName = "::AudioFilePlaybackStatusType()";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);
			// Sets the defaults: an empty AudioFileInfo, with progress and duration at zero.
			this.initializeProperties();
		}
		public AudioFilePlaybackStatusType(AudioFileInfoType audioFileInfo, int progress, int duration)
			: base()
		{
			string methodName = "::AudioFilePlaybackStatusType(String, int, int)";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);
			this.initializeProperties();
			// A null audioFileInfo keeps the empty instance from initializeProperties instead of
			// storing null.
			if (audioFileInfo != null)
			{
				this.AudioFileInfo = audioFileInfo;
			}
			this.Progress = progress;
			this.Duration = duration;
		}
		/// <summary>
		/// Copy Constructor.
		/// </summary>
		/// <param name="status">Object to copy.</param>
		public AudioFilePlaybackStatusType(AudioFilePlaybackStatusType status)
			: base()
		{
			string methodName = "::AudioFilePlaybackStatusType(AudioFilePlaybackStatusType)";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);
			this.initializeProperties();
			// A null source leaves the defaults from initializeProperties in place.
			if (status == null)
			{
				return;
			}
			// The reference is assigned as is, so the copy and the source share one
			// AudioFileInfoType object, and a change made through either shows in both.
			this.AudioFileInfo = status.AudioFileInfo;
			this.Progress = status.Progress;
			this.Duration = status.Duration;
		}

		#endregion
		#region Public Methods

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		public AudioFilePlaybackStatusType Clone()
		{
			string methodName = "::Clone";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);

			// Because the copy constructor shares AudioFileInfo, the clone and this instance share
			// it too.
			return new AudioFilePlaybackStatusType(this);
		}

		/// <summary>
		/// Returns the string value of this object.
		/// </summary>
		public override string ToString()
		{
			string methodName = "::ToString";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);

			// Joins the three values with commas; for example, progress 5 and duration 30 end in
			// ",5,30". This expects AudioFileInfo to be non-null, as the constructors leave it.
			string result = this.AudioFileInfo.ToString() + "," +
							this.Progress.ToString() + "," +
							this.Duration.ToString();
			return result;
		}

		/// <summary>
		/// Returns a value indicating whether this instance is equal to the specified object. 
		/// </summary>
		public override bool Equals(object obj)
		{
			string methodName = "::Equals";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);
			if (obj == null)
			{
				return false;
			}
			// The as-cast turns objects of other types into null, so they compare unequal;
			// instances of subclasses still pass.
			AudioFilePlaybackStatusType status = obj as AudioFilePlaybackStatusType;
			if (status == null)
			{
				return false;
			}

			// Both Equals overloads delegate to the private equals so that they apply the same
			// rules.
			return this.equals(this, status);
		}

		/// <summary>
		/// Returns a value indicating whether this instance is equal to the specified object. 
		/// </summary>
		public virtual bool Equals(AudioFilePlaybackStatusType value)
		{
			string methodName = "::Equals";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);
			if (value == null)
			{
				return false;
			}

			return this.equals(this, value);
		}

		/// <summary>
		/// Returns the hash code for this object.
		/// </summary>
		public override int GetHashCode()
		{
			string methodName = "::GetHashCode";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);
			// From the values that equals compares, so equal instances hash alike.
			return (this.AudioFileInfo == null ? 0 : this.AudioFileInfo.GetHashCode()) ^ this.Progress ^ this.Duration;
		}

		public override void WriteXml(XmlWriter writer)
		{
			string methodName = "::WriteXml";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);

			//
			// AudioFile
			// 
			if (this.AudioFileInfo != null)
			{
				// The AudioFile element is written only when AudioFileInfo is non-null. With no
				// element, parsing into a new instance keeps the empty default instead.
				writer.WriteStartElement(XML_AudioFileInfo);
				// The nested fields go inside the AudioFile element; ParseXml reads them back by
				// handing that element to AudioFileInfoType.ReadXml.
				this.AudioFileInfo.WriteXml(writer);
				writer.WriteEndElement();
			}

			// Progress
			base.WriteString(writer, XML_Progress, this.Progress.ToString());
			// Duration
			base.WriteString(writer, XML_Duration, this.Duration.ToString());
		}

		/// <summary>
		/// Returns a Hashtable instance of the difference between objects. 
		/// </summary>
		public Hashtable GetDifferences(AudioFilePlaybackStatusType data)
		{
			string methodName = "::GetDifferences";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);

			// With nothing to compare against, every field counts as changed and the full
			// Hashtable form is returned.
			if (data == null)
			{
				return this.ToHashtable();
			}
			// Only the fields that differ get a key, so two equal instances produce an empty
			// table.
			Hashtable result = new Hashtable();

			//
			// Progress
			//
			if (this.Progress != data.Progress)
			{
				result.Add(XML_Progress, this.Progress);
			}

			//
			// Duration
			//
			if (this.Duration != data.Duration)
			{
				result.Add(XML_Duration, this.Duration);
			}
			//
			// AudioFileInfo
			//
			if (!this.AudioFileInfo.Equals(data.AudioFileInfo))
			{
				// Nested changes are stored as a sub-table under the AudioFile key and are skipped
				// when the nested call returns null. This step expects this.AudioFileInfo to be
				// non-null.
				Hashtable audioFileInfo = this.AudioFileInfo.GetDifferences(data.AudioFileInfo);
				if (audioFileInfo != null)
				{
					result.Add(XML_AudioFileInfo, audioFileInfo);
				}
			}

			return result;
		}

		#endregion
		#region Private Methods

		protected override void ParseXml(XmlReader reader)
		{
			string methodName = "::ParseXml";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);
			string text = string.Empty;

			// The reader is positioned on one child element, and its name chooses the field to
			// fill.
			switch (reader.Name)
			{
				case XML_AudioFileInfo:
					// A fresh instance replaces the current one, so nothing from earlier file info
					// carries over.
					this.AudioFileInfo = new AudioFileInfoType();
					((XmlSerializableBase)this.AudioFileInfo).ReadXml(reader);
					break;
				case XML_Progress:
					text = base.GetXmlText(reader);
					// int.Parse throws on text that is not an integer, for example an empty
					// element.
					this.Progress = int.Parse(text);
					Debugging.TRACE_EVENT(TraceEventType.Information, eEventId.DEVICE, className + methodName + ": " + reader.Name + ": " + text);
					break;
				case XML_Duration:
					text = base.GetXmlText(reader);
					this.Duration = int.Parse(text);
					Debugging.TRACE_EVENT(TraceEventType.Information, eEventId.DEVICE, className + methodName + ": " + reader.Name + ": " + text);
					break;
				default:
					// Unknown elements are logged as errors and their text is read, but no field
					// changes.
					Debugging.TRACE_EVENT(TraceEventType.Error, eEventId.CRASH, className + methodName + ": " + reader.Value + ": " + base.GetXmlText(reader));
					break;
			}
		}

		protected override void ToHashtable(Hashtable hashtable)
		{
			string methodName = "::ToHashtable";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);

			// Progress and Duration are always added. Hashtable.Add throws if the passed table
			// already holds either key.
			hashtable.Add(XML_Progress, this.Progress);
			hashtable.Add(XML_Duration, this.Duration);

			// The AudioFile key is present only when AudioFileInfo is non-null, which matches
			// WriteXml.
			if (this.AudioFileInfo != null)
			{
				hashtable.Add(XML_AudioFileInfo, this.AudioFileInfo.ToHashtable());
			}
		}

		protected override void FromHashtable(DictionaryEntry entry)
		{
			string methodName = "::FromHashtable";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);

			switch ((string)entry.Key)
			{
				case XML_AudioFileInfo:
					// The file info is reset even if the value turns out not to be a table.
					this.AudioFileInfo = new AudioFileInfoType();
					// A value that is not a Hashtable leaves AudioFileInfo as a new, empty
					// instance.
					if (entry.Value is Hashtable)
					{
						this.AudioFileInfo.FromHashtable((Hashtable)entry.Value);
					}
					break;
				case XML_Progress:
					// The value must be a boxed double; unboxing a boxed int instead throws
					// InvalidCastException. Any fraction is truncated, so 12.9 becomes 12.
					this.Progress = (int)(double)entry.Value;
					break;
				case XML_Duration:
					this.Duration = (int)(double)entry.Value;
					break;
				default:
					// Unknown keys are logged and ignored.
					Debugging.TRACE_EVENT(TraceEventType.Error, eEventId.CRASH, className + methodName);
					break;
			}
		}

		/// <summary>
		/// Shared by all constructors so that AudioFileInfo is never left null after construction.
		/// </summary>
		private void initializeProperties()
		{
			string methodName = "::initializeProperties";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);

			this.AudioFileInfo = new AudioFileInfoType();
			this.Progress = 0;
			this.Duration = 0;
		}

		private bool equals(AudioFilePlaybackStatusType a, AudioFilePlaybackStatusType b)
		{
			string methodName = "::equals";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, eEventId.DEVICE, className + methodName);

			// Two null arguments count as equal, while exactly one null counts as unequal.
			if (a == null && b == null)
			{
				return true;
			}
			if (a == null || b == null)
			{
				return false;
			}

			//
			// AudioFileInfo
			//
			if (a.AudioFileInfo == null || b.AudioFileInfo == null)
			{
				// Reached when at least one side is null; the two sides are equal only if both are
				// null.
				if (a.AudioFileInfo != null || b.AudioFileInfo != null)
				{
					return false;
				}
			}
			else if (!(a.AudioFileInfo.Equals(b.AudioFileInfo)))
			{
				return false;
			}
			//
			// Progress
			//
			if (a.Progress != b.Progress)
			{
				return false;
			}
			//
			// Duration
			//
			if (a.Duration != b.Duration)
			{
				return false;
			}

			return true;
		}

		#endregion
	}
}
