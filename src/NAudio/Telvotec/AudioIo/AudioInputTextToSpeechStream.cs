/*
 * Turns a text string into audio with System.Speech and serves it as an in-memory input source
 * through the AudioInputStream base class. The state that persists is the voice settings (gender,
 * age, alternate, emphasis, rate, volume) plus one RTP payload type. These move between the
 * DataManager settings, XML and a Hashtable. The payload and the format fields (EncodingFormat,
 * SampleRate, BytesPerSample, ChannelCount, AverageBytesPerSecond, BlockAlign) are kept in step by
 * initializeEncoding: it fills the fields from a payload and then calls initializeRtpPayload,
 * which derives the payload back from them. Open synthesizes TextToSpeech into a fresh
 * MemoryStream in that format, computes its duration, and only then runs the base Open and Reset.
 */
namespace NAudio.Telvotec.AudioIo
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Diagnostics;
    using System.Speech.Synthesis;
    using System.Speech.AudioFormat;

    using CommonLibrary;
    using NAudio;
    using DataManager = NAudio.DataManager;

    [XmlRootAttribute("AudioInputTextToSpeechStream")]
    public class AudioInputTextToSpeechStream : AudioInputStream
    {
        /// <summary>
        /// Used as the prefix of every trace message and as ReadXmlEndElementName, so it has to
        /// match the XmlRoot name above it.
        /// </summary>
        internal const string className = "AudioInputTextToSpeechStream";

        //defaults
        public const CompressionTypesSupportedType DEFAULT_COMPRESSION_TYPE = CompressionTypesSupportedType.PCM;
        public const SampleRatesSupportedType DEFAULT_SAMPLE_RATE = SampleRatesSupportedType.eightK;

        //xml element strings
        const string XML_EncodingFormat = "Encoding";
        /// <summary>
        /// These element names also serve as the Hashtable keys in ToHashtable and FromHashtable,
        /// so renaming one changes both the XML and the Hashtable format.
        /// </summary>
        const string XML_VoiceGender = "Gender";
        const string XML_VoiceAge = "Age";
        const string XML_VoiceAlternate = "Alternate";
        const string XML_VoiceEmphasis = "Emphasis";
        const string XML_VoiceRate = "Rate";
        const string XML_VoiceVolume = "Volume";

        #region DataObjectModel Public Members

        /// <summary>
        /// Always reset to 0 by InitializeProperties and never set anywhere else in this class.
        /// </summary>
        [XmlIgnore]
        public int AudioStartIndex { get; private set; }
        /// <summary>
        /// Derived from the RTP payload by initializeEncoding and never set directly. The
        /// "Encoding" element that WriteXml writes holds the RtpPayload name, not this value.
        /// </summary>
        [XmlElement(XML_EncodingFormat, IsNullable = false)]
        public EncodingFormat EncodingFormat { get; private set; }

        //hearing dependent voice properties
        [XmlIgnore]
        public int ChannelCount { get; private set; }
        /// <summary>
        /// Cast to int and used as samples per second in the SpeechAudioFormatInfo and in the
        /// notification count, so its numeric value is treated as the rate in Hz.
        /// </summary>
        [XmlIgnore]
        public SampleRatesSupportedType SampleRate { get; private set; }
        /// <summary>
        /// Multiplied by 8 in Open to give bits per sample: 2 gives 16-bit, 1 gives 8-bit.
        /// </summary>
        [XmlIgnore]
        public int BytesPerSample { get; private set; }

        //some misc properties
        [XmlIgnore]
        public string TextToSpeech { get; set; }
        /// <summary>
        /// Set only by Open, as the synthesized byte count divided by AverageBytesPerSecond.
        /// </summary>
        [XmlIgnore]
        public double TotalSeconds { get; private set; }

        /// <summary>
        /// The voice properties below have private setters. They change only through
        /// InitializeProperties, LoadOptionSettings, ParseXml and FromHashtable.
        /// </summary>
        [XmlElement(XML_VoiceGender, IsNullable = false)]
        public VoiceGender VoiceGender { get; private set; }
        [XmlElement(XML_VoiceAge, IsNullable = false)]
        public VoiceAge VoiceAge { get; private set; }
        [XmlElement(XML_VoiceAlternate, IsNullable = false)]
        public int VoiceAlternate { get; private set; }
        [XmlElement(XML_VoiceEmphasis, IsNullable = false)]
        public PromptEmphasis VoiceEmphasis { get; private set; }
        [XmlElement(XML_VoiceRate, IsNullable = false)]
        public PromptRate VoiceRate { get; private set; }
        [XmlElement(XML_VoiceVolume, IsNullable = false)]
        public PromptVolume VoiceVolume { get; private set; }
        #endregion
        //End DataObjectModel Public Members

        #region Class Implementation
        public AudioInputTextToSpeechStream()
        {
            string methodName = "::AudioInputTextToSpeechStream()";
            //*** important don't do too much here and especially don't read settings from a file
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
        }
        public void LoadOptionSettings()
        {
            string methodName = "::LoadOptionSettings";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
            // Any exception is traced and swallowed, so settings applied before the failing step
            // stay in effect.
            try
            {
                VoiceGender voiceGender = VoiceGender.Male;
                // The property changes only when the stored string parses. For example "Female"
                // sets Female, while an empty or unknown string leaves VoiceGender as it was.
                // Enum.TryParse also accepts a numeric string.
                var match = Enum.TryParse(DataManager.Instance.SettingVoiceGender, out voiceGender);
                if (match) VoiceGender = voiceGender;

                VoiceAge voiceAge = VoiceAge.Adult;
                match = Enum.TryParse(DataManager.Instance.SettingVoiceAge, out voiceAge);
                if (match) VoiceAge = voiceAge;

                // Copied without any range check; it is later passed straight to
                // PromptBuilder.StartVoice.
                VoiceAlternate = DataManager.Instance.SettingVoiceAlternate;

                PromptEmphasis voiceEmphasis = PromptEmphasis.None;
                match=Enum.TryParse(DataManager.Instance.SettingVoiceEmphasis, out voiceEmphasis);
                if (match) VoiceEmphasis = voiceEmphasis;

                PromptRate voiceRate = PromptRate.Medium;
                match=Enum.TryParse(DataManager.Instance.SettingVoiceRate, out voiceRate);
                if (match) VoiceRate = voiceRate;

                PromptVolume voiceVolume = PromptVolume.ExtraLoud;
                match=Enum.TryParse(DataManager.Instance.SettingVoiceVolume, out voiceVolume);
                if (match) VoiceVolume = voiceVolume;

                int encodingFormat = DataManager.Instance.SettingVoiceEncodingFormat;
                if (encodingFormat < 0) return; // the settings were not initialized yet, do it later
                // The unchecked cast to byte keeps only the low 8 bits, so 264 would become 8.
                // initializeEncoding then sets every format field and re-derives RtpPayload from
                // them.
                initializeEncoding((RtpPayloadType)(byte)encodingFormat);
            } catch (Exception ex)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TRACE_ERROR, className + methodName + ": Error loading option settings: " + ex.ToString());
            }
        }
        public void SaveOptionSettings()
        {
            string methodName = "::SaveOptionSettings";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
            try
            {
                // Enum names are stored as strings so that Enum.TryParse in LoadOptionSettings can
                // read them back.
                DataManager.Instance.SettingVoiceGender = VoiceGender.ToString();
                DataManager.Instance.SettingVoiceAge = VoiceAge.ToString();
                DataManager.Instance.SettingVoiceAlternate = VoiceAlternate;
                DataManager.Instance.SettingVoiceEmphasis = VoiceEmphasis.ToString();
                DataManager.Instance.SettingVoiceRate = VoiceRate.ToString();
                DataManager.Instance.SettingVoiceVolume = VoiceVolume.ToString();
                // Persists the numeric RtpPayload value, which LoadOptionSettings reads back as an
                // RtpPayloadType.
                DataManager.Instance.SettingVoiceEncodingFormat = (int)RtpPayload;

                // Commits all the settings above in one call; a failure here or earlier is only
                // traced, never rethrown.
                DataManager.Instance.Save();

            }
            catch (Exception ex)
            {
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TRACE_ERROR, className + methodName + ": Error saving option settings: " + ex.ToString());
            }
        }
        public override void Open()
        {
            string methodName = "::Open";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
            SpeechSynthesizer synth = null;
            try
            {
                // A previous buffer is disposed and replaced, so every Open synthesizes the
                // current text again from scratch.
                if (InputStream != null)
                {
                    InputStream.Dispose();
                    InputStream = null;
                }
                InputStream = new MemoryStream();

                // Initialize a new instance of the SpeechSynthesizer.
                string msg;
                synth = new SpeechSynthesizer();
                // Built from the format fields that initializeEncoding keeps in step. For the
                // default that is 8000 Hz, 16 bits, 1 channel, 16000 bytes per second and
                // BlockAlign 2.
                SpeechAudioFormatInfo format = new SpeechAudioFormatInfo(EncodingFormat, (int)SampleRate, BytesPerSample * 8, ChannelCount, AverageBytesPerSecond, BlockAlign, null);

                // The style wraps the paragraph, voice and sentence. Every Start call is matched
                // by an End call in reverse order.
                PromptBuilder builder = new PromptBuilder();
                PromptStyle style = new PromptStyle();
                style.Emphasis = VoiceEmphasis;
                style.Rate = VoiceRate;
                style.Volume = VoiceVolume;
                builder.StartStyle(style);

                builder.StartParagraph();
                // Chooses an installed voice by gender and age; the alternate value picks among
                // several voices that match.
                builder.StartVoice(VoiceGender, VoiceAge, VoiceAlternate);
                builder.StartSentence();
                builder.AppendText(TextToSpeech);
                builder.EndSentence();
                builder.EndVoice();
                builder.EndParagraph();

                builder.EndStyle();

                // Speak runs synchronously, so the whole utterance is in InputStream before the
                // output is detached and the synthesizer disposed.
                synth.SetOutputToAudioStream(InputStream, format);
                synth.Speak(builder);
                synth.SetOutputToNull();
                synth.Dispose();
                // Cleared so that the catch block does not dispose the synthesizer a second time.
                synth = null;

                // For example, 32000 bytes at 16000 bytes per second gives 2.0 seconds.
                TotalSeconds = (double)InputStream.Length / (double)format.AverageBytesPerSecond;

                RecordFileName = "TextToSpeech_";

                // The base Open runs only after the buffer is filled. Reset follows it so that
                // DataReady ends up true.
                base.Open();
                Reset();

                // Send out samples based on .25 second increments, how many samples buffers
                // needed to send in notificaiton event.
                int samplesPerSecond = 0;
                // Counts samples per quarter second. If SampleRate's value is 8000, this gives
                // 2000 for one channel, and the next line doubles it for two channels.
                samplesPerSecond = (int)((int)SampleRate / 4.0);
                // samples per second times number of channels
                samplesPerSecond = (samplesPerSecond) * ChannelCount;
                // A null TextToSpeech throws here at the latest, which sends control to the catch
                // block and closes the stream.
                msg = ": RtpPayload: " + RtpPayload.ToString() + ", FrameSize: " + FrameSize.ToString() + ", BlockAlign: " + BlockAlign.ToString() + ", RtpTimeStamp: " + RtpTimeStamp.ToString() + ", FramePosition: " + FramePosition.ToString() + ", AudioFramesSent: " + AudioFramesSent.ToString() + ", FrameSize: " + FrameSize.ToString() + ", BlockAlign: " + BlockAlign.ToString() + ", RtpTimeStamp: " + RtpTimeStamp.ToString() + ", FramePosition: " + FramePosition.ToString() + ", AudioFramesSent: " + AudioFramesSent.ToString() + ", VoiceGender: " + VoiceGender.ToString() + ", VoiceAge: " + VoiceAge.ToString() + ", VoiceRate: " + VoiceRate.ToString() + ", VoiceVolume: " + VoiceVolume.ToString() + ", VoiceEmphasis: " + VoiceEmphasis.ToString() + ", VoiceAlternate: " + VoiceAlternate.ToString() + ", TextToSpeech length: " + TextToSpeech.Length.ToString();
                // The SampleAggregator is given the quarter-second sample count computed above.
                SampleAggregator.NotificationCount = samplesPerSecond;
                Debugging.TRACE_EVENT(TraceEventType.Start, Debugging.TRACE_INIT_OBJECT, className + methodName + msg);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so a caller sees only a closed stream.
                Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TRACE_ERROR, className + methodName + ": " + ex.ToString());
                // Any failure while opening releases the synthesizer and closes the stream.
                if (synth != null)
                {
                    synth.Dispose();
                }
                // InputStream is normally already set at this point, so Close goes on to run
                // base.Close.
                Close();
            }
        }
        public override void Close()
        {
            string methodName = "::Close";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
            // Makes Close a no-op when the stream was never opened or a failure came before the
            // buffer was created.
            if (InputStream == null) return;

            string msg = ": RtpPayload: " + RtpPayload.ToString() +", RtpTimeStamp: " + RtpTimeStamp.ToString() + ", FramePosition: " + FramePosition.ToString() + ", AudioFramesSent: " + AudioFramesSent.ToString();
            Debugging.TRACE_EVENT(TraceEventType.Stop, Debugging.TRACE_FINISH_OBJECT, className + methodName + msg);
            // The statistics are traced before base.Close runs.
            base.Close();
        }
        public override void Reset()
        {
            string methodName = "::Reset";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
            // The base reset runs first, so DataReady = true is the value left in place
            // afterwards.
            base.Reset();
            DataReady = true; // used when we want to load new data .. just click play button
        }
        //https://msdn.microsoft.com/en-us/library/ms227677(v=vs.90).aspx
        //https://msdn.microsoft.com/en-us/library/system.xml.serialization.xmlserializer.aspx
        //https://msdn.microsoft.com/en-us/library/83y7df3e(v=vs.90).aspx
        public override void WriteXml(XmlWriter writer)
        {
            // The Encoding element gets the RtpPayload enum name. ParseXml reads it back as an
            // RtpPayloadType and rebuilds every format field from it. The voice values are written
            // as enum names, and VoiceAlternate as a decimal number.
            string methodName = "::WriteXml";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);

            base.WriteString(writer, XML_EncodingFormat, RtpPayload.ToString());
            base.WriteString(writer, XML_VoiceAge, VoiceAge.ToString());
            base.WriteString(writer, XML_VoiceAlternate, VoiceAlternate.ToString());
            base.WriteString(writer, XML_VoiceEmphasis, VoiceEmphasis.ToString());
            base.WriteString(writer, XML_VoiceGender, VoiceGender.ToString());
            base.WriteString(writer, XML_VoiceRate, VoiceRate.ToString());
            base.WriteString(writer, XML_VoiceVolume, VoiceVolume.ToString());
        }
        protected override void InitializeProperties()
        {
            string methodName = "::InitializeProperties";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
            // The base defaults are set first, so the defaults below override any shared fields.
            base.InitializeProperties();

            // Tells the base XML reader which end tag closes this object's element.
            ReadXmlEndElementName = className;

            //default voice
            VoiceGender = VoiceGender.Male;
            VoiceAge = VoiceAge.Adult;
            VoiceAlternate = 2;
            VoiceEmphasis = PromptEmphasis.None;
            VoiceRate = PromptRate.Medium;
            VoiceVolume = PromptVolume.ExtraLoud;

            //default encoding
            AudioStartIndex = 0;
            // Defaults to 8 kHz 16-bit mono PCM: 2 bytes × 1 channel × 8000 samples gives 16000
            // bytes per second, and BlockAlign is 2.
            EncodingFormat = EncodingFormat.Pcm;
            SampleRate = SampleRatesSupportedType.eightK;
            BytesPerSample = 2;
            ChannelCount = 1;
            AverageBytesPerSecond = 16000;
            BlockAlign = 2;

            TextToSpeech = string.Empty;
            TotalSeconds = 0.0;

            // Pcm at eightK maps to PCM16bitBigEndianMono8kHz, so RtpPayload is consistent with
            // the defaults above.
            initializeRtpPayload();
        }
        protected override void ParseXml(XmlReader reader)
        {
            string methodName = "::ParseXml";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
            string value = string.Empty;

            // Dispatches on the current element name. Bad values are not caught here: Enum.Parse
            // throws on an unknown name and int.Parse on non-numeric text.
            switch (reader.Name)
            {
                case XML_EncodingFormat:
                    value = GetXmlText(reader);
                    // For example, the value "a_law" sets ALaw at 8 kHz with 1 byte, 1 channel,
                    // 8000 bytes per second and BlockAlign 1.
                    initializeEncoding((RtpPayloadType)Enum.Parse(typeof(RtpPayloadType), value));
                    Debugging.TRACE_EVENT(TraceEventType.Information, Debugging.TRACE_ASTERISK, className + methodName + ": " + reader.Name + value);
                    break;
                case XML_VoiceAge:
                    value = GetXmlText(reader);
                    VoiceAge = (VoiceAge)Enum.Parse(typeof(VoiceAge), value);
                    Debugging.TRACE_EVENT(TraceEventType.Information, Debugging.TRACE_ASTERISK, className + methodName + ": " + reader.Name + value);
                    break;
                case XML_VoiceAlternate:
                    value = GetXmlText(reader);
                    VoiceAlternate = int.Parse(value);
                    Debugging.TRACE_EVENT(TraceEventType.Information, Debugging.TRACE_ASTERISK, className + methodName + ": " + reader.Name + value);
                    break;
                case XML_VoiceEmphasis:
                    value = GetXmlText(reader);
                    VoiceEmphasis = (PromptEmphasis)Enum.Parse(typeof(PromptEmphasis), value);
                    Debugging.TRACE_EVENT(TraceEventType.Information, Debugging.TRACE_ASTERISK, className + methodName + ": " + reader.Name + value);
                    break;
                case XML_VoiceGender:
                    value = GetXmlText(reader);
                    VoiceGender = (VoiceGender)Enum.Parse(typeof(VoiceGender), value);
                    Debugging.TRACE_EVENT(TraceEventType.Information, Debugging.TRACE_ASTERISK, className + methodName + ": " + reader.Name + value);
                    break;
                case XML_VoiceRate:
                    value = GetXmlText(reader);
                    VoiceRate = (PromptRate)Enum.Parse(typeof(PromptRate), value);
                    Debugging.TRACE_EVENT(TraceEventType.Information, Debugging.TRACE_ASTERISK, className + methodName + ": " + reader.Name + value);
                    break;
                case XML_VoiceVolume:
                    value = GetXmlText(reader);
                    VoiceVolume = (PromptVolume)Enum.Parse(typeof(PromptVolume), value);
                    Debugging.TRACE_EVENT(TraceEventType.Information, Debugging.TRACE_ASTERISK, className + methodName + ": " + reader.Name + value);
                    break;
                default:
                    // The text of an unknown element is still read through GetXmlText and written
                    // only to the trace.
                    Debugging.TRACE_EVENT(TraceEventType.Information, Debugging.TRACE_ASTERISK, className + methodName + ": " + reader.Name + ": " + GetXmlText(reader));
                    break;
            }
        }
        protected override void ToHashtable(Hashtable hashtable)
        {
            string methodName = "::ToHashtable";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
            // Hashtable.Add throws if a key is already present, so the base must not add any of
            // these keys.
            base.ToHashtable(hashtable);
            // Values are stored as their enum or int types, keyed by the XML element names.
            hashtable.Add(XML_EncodingFormat, (RtpPayload));
            hashtable.Add(XML_VoiceAge, VoiceAge);
            hashtable.Add(XML_VoiceAlternate, VoiceAlternate);
            hashtable.Add(XML_VoiceEmphasis, VoiceEmphasis);
            hashtable.Add(XML_VoiceGender, VoiceGender);
            hashtable.Add(XML_VoiceRate, VoiceRate);
            hashtable.Add(XML_VoiceVolume, VoiceVolume);
        }
        protected override void FromHashtable(DictionaryEntry entry)
        {
            string methodName = "::FromHashtable";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);
            // Each value is unboxed as a double and then converted, so any other boxed type throws
            // InvalidCastException. For example, 2.0 for Alternate gives 2, and 2.7 truncates to
            // 2.
            switch ((string)entry.Key)
            {
                case XML_EncodingFormat:
                    // Goes through initializeEncoding, so every format field is rebuilt from the
                    // payload, not just EncodingFormat.
                    initializeEncoding((RtpPayloadType)((byte)((double)entry.Value)));
                    break;
                case XML_VoiceAge:
                    VoiceAge = (VoiceAge)(int)(double)entry.Value;
                    break;
                case XML_VoiceAlternate:
                    VoiceAlternate = (int)(double)entry.Value;
                    break;
                case XML_VoiceEmphasis:
                    VoiceEmphasis = (PromptEmphasis)(int)(double)entry.Value;
                    break;
                case XML_VoiceGender:
                    VoiceGender = (VoiceGender)(int)(double)entry.Value;
                    break;
                case XML_VoiceRate:
                    VoiceRate = (PromptRate)(int)(double)entry.Value;
                    break;
                case XML_VoiceVolume:
                    VoiceVolume = (PromptVolume)(int)(double)entry.Value;
                    break;
                default:
                    // Keys that are not handled here are passed to the base class.
                    base.FromHashtable(entry);
                    break;
            }
        }
        // after the SampleRate and EncodingFormat have been set then we need to set the RtpPayload
        // based on the sample rate and encoding.
        private void initializeRtpPayload()
        {
            // Maps EncodingFormat and SampleRate to a payload. It is called from
            // InitializeProperties and at the end of initializeEncoding.
            string methodName = "::initializeRtpPayload";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);

            string val;
            RtpPayloadType newRtpPayload = RtpPayloadType.unknown;
            // An unsupported rate throws ArgumentOutOfRangeException and an unknown encoding
            // throws NotSupportedException. Both are traced first, and neither payload property
            // changes, because they are assigned only after the switch.
            switch (EncodingFormat)
            {
                case EncodingFormat.ALaw:
                    if (SampleRate == SampleRatesSupportedType.eightK)
                    {
                        newRtpPayload = RtpPayloadType.a_law;
                    }
                    else if (SampleRate == SampleRatesSupportedType.twentyfourK)
                    {
                        newRtpPayload = RtpPayloadType.a_law8bitMono24kHz;
                    }
                    else
                    {
                        val = "Invalid a-law sample rate: " + SampleRate.ToString();
                        Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TRACE_ERROR, className + methodName + ": " + val);
                        throw new ArgumentOutOfRangeException(val);
                    }
                    break;
                case EncodingFormat.ULaw:
                    if (SampleRate == SampleRatesSupportedType.eightK)
                    {
                        newRtpPayload = RtpPayloadType.μ_law;
                    }
                    else if (SampleRate == SampleRatesSupportedType.twentyfourK)
                    {
                        newRtpPayload = RtpPayloadType.μ_law8bitMono24kHz;
                    }
                    else
                    {
                        val = "Invalid μ-law sample rate: " + SampleRate.ToString();
                        Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TRACE_ERROR, className + methodName + ": " + val);
                        throw new ArgumentOutOfRangeException(val);
                    }
                    break;
                case EncodingFormat.Pcm:
                    if (SampleRate == SampleRatesSupportedType.eightK)
                    {
                        newRtpPayload = RtpPayloadType.PCM16bitBigEndianMono8kHz;
                    }
                    else if (SampleRate == SampleRatesSupportedType.twentyfourK)
                    {
                        newRtpPayload = RtpPayloadType.PCM16bitBigEndianMono24kHz;
                    }
                    else if (SampleRate == SampleRatesSupportedType.fortyfourK)
                    {
                        // 44.1 kHz PCM maps to RtpPayloadType.PCM, which initializeEncoding treats
                        // as stereo at 176400 bytes per second.
                        newRtpPayload = RtpPayloadType.PCM;
                    }
                    else if (SampleRate == SampleRatesSupportedType.fortyeightK)
                    {
                        newRtpPayload = RtpPayloadType.PCM16bitBigEndianStereo48kHz;
                    }
                    else
                    {
                        val = "Invalid PCM-law sample rate: " + SampleRate.ToString();
                        Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TRACE_ERROR, className + methodName + ": " + val);
                        throw new ArgumentOutOfRangeException(val);
                    }
                    break;
                default:
                    Debugging.TRACE_EVENT(TraceEventType.Error, Debugging.TRACE_ERROR, className + methodName + ": Unknown compression type: " + EncodingFormat.ToString());
                    throw new NotSupportedException(EncodingFormat.ToString());
            }

            // Both payload properties always receive the same value here.
            UnCompandedRtpPayload = newRtpPayload;
            RtpPayload = newRtpPayload;
        }
        private void initializeEncoding(RtpPayloadType rtpPayload)
        {
            string methodName = "::initializeEncoding";
            Debugging.TRACE_EVENT(TraceEventType.Verbose, Debugging.TRACE_ASTERISK, className + methodName);

            // Each case keeps AverageBytesPerSecond equal to rate × BytesPerSample × ChannelCount
            // and BlockAlign equal to BytesPerSample × ChannelCount.
            switch (rtpPayload)
            {
                case RtpPayloadType.a_law:
                    EncodingFormat = EncodingFormat.ALaw;
                    SampleRate = SampleRatesSupportedType.eightK;
                    BytesPerSample = 1;
                    ChannelCount = 1;
                    AverageBytesPerSecond = 8000;
                    BlockAlign = 1;
                    break;
                case RtpPayloadType.a_law8bitMono24kHz:
                    EncodingFormat = EncodingFormat.ALaw;
                    SampleRate = SampleRatesSupportedType.twentyfourK;
                    BytesPerSample = 1;
                    ChannelCount = 1;
                    AverageBytesPerSecond = 24000;
                    BlockAlign = 1;
                    break;
                // MPEG is only traced as a warning; the fields fall back to the 8 kHz 16-bit mono
                // PCM defaults.
                case RtpPayloadType.MPEG:
                    Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TRACE_WARNING, className + methodName + ": format not supported: " + rtpPayload.ToString());
                    EncodingFormat = EncodingFormat.Pcm;
                    SampleRate = SampleRatesSupportedType.eightK;
                    BytesPerSample = 2;
                    ChannelCount = 1;
                    AverageBytesPerSecond = 16000;
                    BlockAlign = 2;
                    break;
                case RtpPayloadType.PCM:
                    EncodingFormat = EncodingFormat.Pcm;
                    SampleRate = SampleRatesSupportedType.fortyfourK;
                    BytesPerSample = 2;
                    ChannelCount = 2;
                    // 44100 × 2 bytes × 2 channels gives 176400 bytes per second, with BlockAlign
                    // 2 × 2 = 4.
                    AverageBytesPerSecond = 176400;
                    BlockAlign = 4;
                    break;
                case RtpPayloadType.PCM16bitBigEndianMono24kHz:
                    EncodingFormat = EncodingFormat.Pcm;
                    SampleRate = SampleRatesSupportedType.twentyfourK;
                    BytesPerSample = 2;
                    ChannelCount = 1;
                    AverageBytesPerSecond = 48000;
                    BlockAlign = 2;
                    break;
                case RtpPayloadType.PCM16bitBigEndianMono8kHz:
                    EncodingFormat = EncodingFormat.Pcm;
                    SampleRate = SampleRatesSupportedType.eightK;
                    BytesPerSample = 2;
                    ChannelCount = 1;
                    AverageBytesPerSecond = 16000;
                    BlockAlign = 2;
                    break;
                case RtpPayloadType.PCM16bitBigEndianStereo48kHz:
                    EncodingFormat = EncodingFormat.Pcm;
                    SampleRate = SampleRatesSupportedType.fortyeightK;
                    BytesPerSample = 2;
                    ChannelCount = 2;
                    // 48000 × 2 bytes × 2 channels gives 192000 bytes per second, with BlockAlign
                    // 4.
                    AverageBytesPerSecond = 192000;
                    BlockAlign = 4;
                    break;
                // unknown gets the same 8 kHz 16-bit mono PCM settings as MPEG, and the payload is
                // then re-derived as PCM16bitBigEndianMono8kHz.
                case RtpPayloadType.unknown:
                    Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TRACE_WARNING, className + methodName + ": format not supported: " + rtpPayload.ToString());
                    EncodingFormat = EncodingFormat.Pcm;
                    SampleRate = SampleRatesSupportedType.eightK;
                    BytesPerSample = 2;
                    ChannelCount = 1;
                    AverageBytesPerSecond = 16000;
                    BlockAlign = 2;
                    break;
                case RtpPayloadType.μ_law:
                    EncodingFormat = EncodingFormat.ULaw;
                    SampleRate = SampleRatesSupportedType.eightK;
                    BytesPerSample = 1;
                    ChannelCount = 1;
                    AverageBytesPerSecond = 8000;
                    BlockAlign = 1;
                    break;
                case RtpPayloadType.μ_law8bitMono24kHz:
                    EncodingFormat = EncodingFormat.ULaw;
                    SampleRate = SampleRatesSupportedType.twentyfourK;
                    BytesPerSample = 1;
                    ChannelCount = 1;
                    AverageBytesPerSecond = 24000;
                    BlockAlign = 1;
                    break;
                // Any other payload value, including a wrapped byte cast, is handled like unknown,
                // so these settings still map to a payload that initializeRtpPayload accepts.
                default:
                    Debugging.TRACE_EVENT(TraceEventType.Warning, Debugging.TRACE_WARNING, className + methodName + ": format not supported: " + rtpPayload.ToString());
                    EncodingFormat = EncodingFormat.Pcm;
                    SampleRate = SampleRatesSupportedType.eightK;
                    BytesPerSample = 2;
                    ChannelCount = 1;
                    AverageBytesPerSecond = 16000;
                    BlockAlign = 2;
                    break;
            }

            // initializeRtpPayload throws for any encoding and rate pair it does not list, so
            // every case above must set a pair it accepts. Each listed payload round-trips back to
            // itself.
            initializeRtpPayload();
        }
        #endregion
    }
}
