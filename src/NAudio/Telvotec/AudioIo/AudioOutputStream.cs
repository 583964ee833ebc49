using System;
using System.IO;
using System.Diagnostics;

using CommonLibrary;
using CommonLibrary.IO;

using NAudio.Telvotec.mp3info;


namespace				NAudio.Telvotec.AudioIo
{
	/// <summary>
	/// This class is a buffer containing a packet of data.  The data can be UDP/RTP, TCP/RTP or TCP.  This
	/// class provides routines to get/set the RTP header.  A Byte[] array is provide for UDP/TCP routines that
	/// read/write to the network.
	/// </summary>
	public class				AudioOutputStream
	{
		#region Private Constants

		/// <summary>
		/// Current class name
		/// </summary>
		private const string	className					= "AudioOutputStream";

		/// <summary>
		/// Byte indices of the RTP header fields.
		/// </summary>
		private const int		RTP_VERSION_INDEX					= 0;
		/// <summary>
		/// Version (bits 7–6), padding (bit 5), extension (bit 4) and CSRC count (bits 3–0) share
		/// byte 0, so each setter masks only its own bits.
		/// </summary>
		private const int		RTP_PADDING_INDEX					= RTP_VERSION_INDEX;
		private const int		RTP_EXTENSION_INDEX					= RTP_VERSION_INDEX;
		private const int		RTP_CSRC_COUNT_INDEX				= RTP_VERSION_INDEX;
		/// <summary>
		/// The marker (bit 7) and the 7-bit payload type share byte 1.
		/// </summary>
		private const int		RTP_MARKER_INDEX					= 1;
		private const int		RTP_PAYLOAD_TYPE_INDEX				= RTP_MARKER_INDEX;
		private const int		RTP_SEQUENCE_NUMBER_INDEX			= 2;
		private const int		RTP_TIME_STAMP_INDEX				= 4;
		private const int		RTP_SYNCHRONIZATION_SOURCE_INDEX	= 8;
		/// <summary>
		/// The CSRC list starts right after the 12-byte fixed header and holds 4 bytes per entry.
		/// </summary>
		private const int		RTP_CONTRIBUTING_SOURCE_INDEX		= 12;


		/// <summary>
		/// Size of the plain rtp header, in bytes
		/// </summary>
		public const int		RTP_HEADER_SIZE						= 12;

		/// <summary>
		/// Size of the MP3 rtp header, in bytes
		/// </summary>
		public const int		RTP_MP3_HEADER_SIZE					= 16;

        /// <summary>
        /// Maximum size of an MP3 frame (from ISO spec)
        /// </summary>
        private const int       MAX_MP3_FRAME_SIZE                  = 2881;

		/// <summary>
		/// Maximum size of a PCM frame.  This is the one that the PC voip client will request.
		/// </summary>
		public const int		MAX_PCM_FRAME_SIZE					= 1200;

		/// <summary>
		/// Maximum size of a frame.  Used when reading from the network.
		/// Note: Min = MAX_PCM_FRAME_SIZE + RTP Header size
		/// </summary>
		private const int		MAX_FRAME_SIZE						= 2897;

		/// <summary>
		/// SSRC used to identify the client. 
		/// </summary>
		private const uint		SSRC_ID								= 0x7A06A273;

		#endregion


		#region RTP Header

		/// <summary>
		/// Version of the header
		/// </summary>
		public byte				RtpVersion
		{
			get{ return getRtpVersion(); }
			private set{ setRtpVersion(value); }
		}

		/// <summary>
		/// Packet contains a padding
		/// </summary>
		public bool				RtpPadding
		{
			get{ return getRtpPadding(); }
			set{ setRtpPadding(value); }
		}

		/// <summary>
		/// Header contains an extension.
		/// </summary>
		public bool				RtpExtension
		{
			get{ return getRtpExtension(); }
			set{ setRtpExtension(value); }
		}

		/// <summary>
		/// Number of CSRC used
		/// </summary>
		public byte				RtpCsrcCount
		{
			get{ return getRtpCsrcCount(); }
			set{ setRtpCsrcCount(value); }
		}

		/// <summary>
		/// Marker for the payload
		/// </summary>
		public bool				RtpMarker
		{
			get{ return getRtpMarker(); }
			set{ setRtpMarker(value); }
		}

		/// <summary>
		/// Type of the payload
		/// </summary>
		public RtpPayloadType	RtpPayload
		{
			get{ return getRtpPayload(); }
			set
			{
				setRtpPayload(value);
				// The data offset depends on the payload, since MPEG uses the fixed 16-byte
				// header, so it is recomputed on every payload change.
				setRtpDataOffset();
			}
		}

		/// <summary>
		/// Sequence number of the current packet
		/// </summary>
		public ushort			RtpSequenceNumber
		{
			get{ return getRtpSequenceNumber(); }
			set{ setRtpSequenceNumber(value); }
		}

		/// <summary>
		/// Time stamp for this packet
		/// </summary>
		public uint				RtpTimeStamp
		{
			get{ return getRtpTimeStamp(); }
			set{ setRtpTimeStamp(value); }
		}

		/// <summary>
		/// SSRC used
		/// </summary>
		public uint				RtpSynchronizationSource
		{
			get{ return getRtpSynchronizationSource(); }
			set{ setRtpSynchronizationSource(value); }
		}

		/// <summary>
		/// Offset where the MP3 frame starts
		/// </summary>
		public int				DataOffset
		{
			get;
			private set;
		}

		#endregion


		#region Public Properties

		/// <summary>
		/// Type of network interface
		/// </summary>
		private NetworkProtocolType networkProtocol;
		public NetworkProtocolType	NetworkProtocol 
		{
			get{ return networkProtocol; }
			set
			{
				// Assigning the current value leaves the header as it is. A real change
				// reinitialises it, which resets the sequence number, time stamp and payload for
				// RTP.
				if(networkProtocol != value)
				{
					networkProtocol = value;
					initializeRtpHeader();
				}
			}
		}

		/// <summary>
		/// Get/Set the buffer to send/receive.  This is so that we can pass the
		/// value into a UDP datagram or a TCP/IP read/write
		/// </summary>
		public byte[]				Buffer
		{
			get;
			private set;
		}

		#endregion


		#region Constructor/Destructor

		/// <summary>
		/// Instantiate the stream and create the buffer for a single datagram.
		/// </summary>
		/// <param name="protocol">Network protocol used to send the data</param>
		public AudioOutputStream(NetworkProtocolType protocol)
		{
			string	modName = "::AudioOutputStream(NetworkProtocolType)";

			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
			className + modName);
            
			// This allocates Buffer, so it must run before initializeRtpHeader, which writes into
			// it.
			initializeProperties();

			// Using our network protocol so send the RTP headers
			networkProtocol = protocol;

			// For RTP this writes version 2, sets the marker, zeroes the sequence number and time
			// stamp, writes the fixed SSRC and sets DataOffset to 12 through the payload setter.
			// For other protocols it zeroes the first 16 bytes, and DataOffset stays 0.
			initializeRtpHeader();
		}
        
		/// <summary>
		/// This one contructor creates an audio data buffer w/o any RTP headers
		/// </summary>
		public AudioOutputStream()
		{
			string	modName = "::AudioOutputStream()";

			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);
            
			initializeProperties();
		}
		
		/// <summary>
		/// This one contructor creates an audio data buffer w/o any RTP headers.  Use this when you want
		/// to fill up the buffer with data.  The same buffer is used to store/retrieve the date.
		/// 
		/// ONLY the Buffer member variable is valid when using this contructor.
		/// </summary>
		public AudioOutputStream(byte[] data)
		{
			string	modName = "::AudioOutputStream()";

			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// Network protocol doesn't matter
			networkProtocol = NetworkProtocolType.sip;
            
			// The protocol is set on the field above, not the property, so initializeRtpHeader
			// does not run and overwrite the header already in data. Buffer is the caller's array
			// itself, so Reset and the header setters write into it.
			Buffer = data;

			// Buffer starts at ZERO offset
			DataOffset = 0;
            
			// This reads the header already in data to find where audio starts. data must hold
			// byte 1 and, when the extension bit is set, the length field at 12 + 4 × CSRC count +
			// 2 and + 3, or this throws IndexOutOfRangeException. A null data throws
			// NullReferenceException here.
			setRtpDataOffset();
		}

		#endregion


		#region Member Functions
        
		/// <summary>
		/// Clear the buffer and update the RTP header if valid
		/// </summary>
		public void				Reset()
		{
			string	modName = "::Reset";

			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
			className + modName);
            
			// Cache the RTP payload
			RtpPayloadType	tempPayload = RtpPayload;
            
			// Clear the buffer
			int		index = 0;
			// The payload is cached above because this loop zeroes byte 1 and initializeRtpHeader
			// then sets it to unknown. Writing it back afterwards also recomputes DataOffset. The
			// audio data is zeroed as well, the sequence number restarts at 0 and the marker is
			// set again.
			while(index < Buffer.Length)
				Buffer[index++] = 0;

			
			// Update the RTP header if NetworkProtocol is RTP
			if(NetworkProtocol == NetworkProtocolType.sip)
			{
				// Set the static ssrc value
				initializeRtpHeader();

				// Need to set the RTP payload again
				RtpPayload = tempPayload;
			}
		}

		/// <summary>
		/// Update the RTP header after a read/write
		/// </summary>
		public void				UpdateRtpHeader(uint timeStamp)
		{
			// Only RTP framing carries a header; other protocols leave the buffer untouched. The
			// sequence number wraps from 65535 to 0 through the ushort cast. The marker stays set
			// only until the first update after initializeRtpHeader or Reset.
			if(NetworkProtocol == NetworkProtocolType.sip)
			{
				// Clear the marker
				if(RtpMarker)
					RtpMarker = false;

				// Increment the sequence number
				RtpSequenceNumber = (ushort)(RtpSequenceNumber + 1);

				// Set the time-stamp with the current send-time
				RtpTimeStamp = timeStamp;
			}
		}


		/// <summary>
		/// Return the size of the audio packet based on the compression type and sample rate.
		/// </summary>
		public static int		GetFrameSize(CompressionTypesSupportedType compressionType, 
			SampleRatesSupportedType sampleRate)
        {
			string	modName = "::GetFrameSize";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			string	msg;
			// Sizes are bytes per packet. The law codecs use 1 byte per sample and PCM uses the
			// block alignment from GetBlockAlign. For example, a-law at 8 kHz is 800 bytes = 800
			// samples = 100 ms, and 16-bit PCM at 24 kHz is 600 / 2 = 300 samples = 12.5 ms.
			int		frameSize = 0;

			// Get the frame size 
			switch(compressionType)
			{
				case CompressionTypesSupportedType.a_law:
					
					if(sampleRate == SampleRatesSupportedType.eightK)
						frameSize = 800;
					else if(sampleRate == SampleRatesSupportedType.twentyfourK)
						frameSize = MAX_PCM_FRAME_SIZE;
					else
					{
						// An unsupported rate throws ArgumentOutOfRangeException here, and an
						// unknown compression type throws NotSupportedException below.
						msg = "Invalid a-law sample rate: " + sampleRate.ToString();
						Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, 
							className + modName + ": " + msg);

						throw new ArgumentOutOfRangeException(msg);
					}
					break;

				case CompressionTypesSupportedType.μ_law:

					if(sampleRate == SampleRatesSupportedType.eightK)
						frameSize = 800;
					else if(sampleRate == SampleRatesSupportedType.twentyfourK)
						frameSize = MAX_PCM_FRAME_SIZE;
					else
					{
						msg = "Invalid μ-law sample rate: " + sampleRate.ToString();
						Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, 
							className + modName + ": " + msg);

						throw new ArgumentOutOfRangeException(msg);
					}
					break;

				case CompressionTypesSupportedType.PCM:

					if(sampleRate == SampleRatesSupportedType.eightK)
						frameSize = 800;
					else if(sampleRate == SampleRatesSupportedType.twentyfourK)
						frameSize = 600;
					else if(sampleRate == SampleRatesSupportedType.fortyfourK)
						frameSize = MAX_PCM_FRAME_SIZE;
					else if(sampleRate == SampleRatesSupportedType.fortyeightK)
						frameSize = MAX_PCM_FRAME_SIZE;
					else
					{
						msg = "Invalid PCM-law sample rate: " + sampleRate.ToString();
						Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, 
							className + modName + ": " + msg);

						throw new ArgumentOutOfRangeException(msg);
					}
					break;

				default:

					// This should never happen
					Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, 
						className + modName + ": Unknown compression type: " +
						compressionType.ToString());
                    
					throw new NotSupportedException(compressionType.ToString());
			}

			// Make sure we don't exceed our allocated buffer.  It doesn't matter if this array is
			// bigger than what our codec produces.  We should have allocated more space then we need.
			if(frameSize > MAX_PCM_FRAME_SIZE)
			{
				// None of the sizes above exceeds 1200, so this cap does not change the result as
				// the table stands.
				frameSize = MAX_PCM_FRAME_SIZE;

				Debugging.TRACE_EVENT(TraceEventType.Warning, 
					(int)TraceEventType.Warning, 
					className + modName + ": frameSize > AudioOutputStream.MAX_PCM_FRAME_SIZE");
			}

			return frameSize;
		}
		
		/// <summary>
		/// Return the size of the audio packet based on the payload type.
		/// </summary>
        public static int		GetFrameSize(RtpPayloadType rtpPayloadType)
		{
			string				modName = "::GetFrameSize";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			int					frameSize = 0;
            
			switch(rtpPayloadType)
			{
				case RtpPayloadType.a_law:
					frameSize = 800;
					break;

				case RtpPayloadType.a_law8bitMono24kHz:
					frameSize = MAX_PCM_FRAME_SIZE;
					break;

				case RtpPayloadType.μ_law:
					frameSize = 800;
					break;

				case RtpPayloadType.μ_law8bitMono24kHz:
					frameSize = MAX_PCM_FRAME_SIZE;
					break;

				case RtpPayloadType.PCM:
					frameSize = MAX_PCM_FRAME_SIZE;
					break;

				case RtpPayloadType.PCM16bitBigEndianMono8kHz:
					frameSize = 800;
					break;

				case RtpPayloadType.PCM16bitBigEndianMono24kHz:
					frameSize = 600;
					break;

				case RtpPayloadType.PCM16bitBigEndianStereo48kHz:
					frameSize = MAX_PCM_FRAME_SIZE;
					break;

				// MPEG and any unlisted type only log an error and return 0. Unlike the other
				// overload this does not throw, so callers must treat 0 as unsupported.
				case RtpPayloadType.MPEG:
					Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, 
						className + modName + ": rtpPayloadType not supported: " + rtpPayloadType.ToString());
					break;

				default:
					Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, 
						className + modName + ": rtpPayloadType not supported: " + rtpPayloadType.ToString());
					break;
			}
            
			// Make sure we don't exceed our allocated buffer.  It doesn't matter if this array is
			// bigger than what our codec produces.  We should have allocated more space then we need.
			if(frameSize > MAX_PCM_FRAME_SIZE)
			{
				frameSize = MAX_PCM_FRAME_SIZE;

				Debugging.TRACE_EVENT(TraceEventType.Warning, 
					(int)TraceEventType.Warning, 
					className + modName + ": frameSize > AudioOutputStream.MAX_PCM_FRAME_SIZE");
			}

			return frameSize;
		}

		/// <summary>
		/// The block alignment is the number of bytes per sample frame: 1 for the 8-bit law codecs,
		/// 2 for 16-bit mono PCM at 8 and 24 kHz, and 4, or two 16-bit channels, at 44.1 and 48
		/// kHz. Unsupported combinations throw as in GetFrameSize.
		/// </summary>
		public static int		GetBlockAlign(CompressionTypesSupportedType compressionType, 
			SampleRatesSupportedType sampleRate)
        {
			string	modName = "::GetBlockAlign";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, 
				(int)TraceEventType.Verbose, 
				className + modName);

			string	msg;
			int		blockAlign = 0;

			// Get the frame size 
			switch(compressionType)
			{
				case CompressionTypesSupportedType.a_law:
					if(sampleRate == SampleRatesSupportedType.eightK)
						blockAlign = 1;
					else if(sampleRate == SampleRatesSupportedType.twentyfourK)
						blockAlign = 1;
					else
					{
						msg = "Invalid a-law sample rate: " + sampleRate.ToString();
						Debugging.TRACE_EVENT(TraceEventType.Error, 
							(int)TraceEventType.Error, 
							className + modName + ": " + msg);

						throw new ArgumentOutOfRangeException(msg);
					}
					break;

				case CompressionTypesSupportedType.μ_law:

					if(sampleRate == SampleRatesSupportedType.eightK)
						blockAlign = 1;
					else if(sampleRate == SampleRatesSupportedType.twentyfourK)
						blockAlign = 1;
					else
					{
						msg = "Invalid μ-law sample rate: " + sampleRate.ToString();
						Debugging.TRACE_EVENT(TraceEventType.Error, 
							(int)TraceEventType.Error, 
							className + modName + ": " + msg);

						throw new ArgumentOutOfRangeException(msg);
					}
					break;

				case CompressionTypesSupportedType.PCM:

					if(sampleRate == SampleRatesSupportedType.eightK)
						blockAlign = 2;
					else if(sampleRate == SampleRatesSupportedType.twentyfourK)
						blockAlign = 2;
					else if(sampleRate == SampleRatesSupportedType.fortyfourK)
						blockAlign = 4;
					else if(sampleRate == SampleRatesSupportedType.fortyeightK)
						blockAlign = 4;
					else
					{
						msg = "Invalid PCM-law sample rate: " + sampleRate.ToString();
						Debugging.TRACE_EVENT(TraceEventType.Error, 
							(int)TraceEventType.Error, 
							className + modName + ": " + msg);

						throw new ArgumentOutOfRangeException(msg);
					}
					break;

				default:

					// This should never happen
					Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, 
						className + modName + ": Unknown compression type: " +
						compressionType.ToString());
                    
					throw new NotSupportedException(compressionType.ToString());
			}

			return blockAlign;
        }

		public override string ToString()
		{
			string		modName = "::ToString";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, 
				(int)TraceEventType.Verbose, 
				className + modName);

			return RtpPayload.ToString();
		}
		
		/// <summary>
		/// Get the Rtp Payload from the file-name and/or file content.
		/// </summary>
		public static RtpPayloadAllType	GetRtpPayload(string audioFile)
		{
			string				modName = "::GetRtpPayload";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, 
				(int)TraceEventType.Verbose, 
				className + modName);

			try
			{
				// Check that the file exist first
				if(!File.Exists(audioFile))
					return RtpPayloadAllType.unknown;

				// The whole path is upper-cased and only its suffix is checked, so .mp3 matches
				// too. An MP3 is identified by its name alone; its contents are not read.
				string			extension = audioFile.ToUpper();

				// File is MP3
				if(extension.EndsWith(".MP3"))
					return RtpPayloadAllType.MPEG;
				
				// File is WAV
				if(extension.EndsWith(".WAV"))
				{
					// The result depends on compression code, channel count, bytes per sample and
					// sample rate together. Any other combination gives unknown.
					WaveFileInfo	wavInfo = new WaveFileInfo(audioFile);
                    
					switch(wavInfo.CompressionCode)
					{
						case CompressionCodeType.μ_law:

							if(wavInfo.NumberOfChannels == 1
								&& wavInfo.BytesPerSample == 1
								&& wavInfo.SampleRate == 8000)
							{
								// This is really μ-law, but we use the all list for communicating
								// with the GUI
								return RtpPayloadAllType.μ_law;
							}
							else if(wavInfo.NumberOfChannels == 1
								&& wavInfo.BytesPerSample == 1
								&& wavInfo.SampleRate == 24000)
							{
								// This is really μ-law, but we use the all list for communicating
								// with the GUI
								return RtpPayloadAllType.μ_law8bitMono24kHz;
							}
							else
							{
								return RtpPayloadAllType.unknown;
							}

						case CompressionCodeType.a_law:

							if(wavInfo.NumberOfChannels == 1
								&& wavInfo.BytesPerSample == 1
								&& wavInfo.SampleRate == 8000)
							{
								return RtpPayloadAllType.a_law;
							}
							else if(wavInfo.NumberOfChannels == 1
								&& wavInfo.BytesPerSample == 1
								&& wavInfo.SampleRate == 24000)
							{
								return RtpPayloadAllType.a_law8bitMono24kHz;
							}
							else
							{
								return RtpPayloadAllType.unknown;
							}

						case CompressionCodeType.PCM:

							if(wavInfo.NumberOfChannels == 1
								&& wavInfo.BytesPerSample == 2
								&& wavInfo.SampleRate == 8000)
							{
								return RtpPayloadAllType.PCM16bitBigEndianMono8kHz;
							}
							else if(wavInfo.NumberOfChannels == 1
								&& wavInfo.BytesPerSample == 2
								&& wavInfo.SampleRate == 24000)
							{
								return RtpPayloadAllType.PCM16bitBigEndianMono24kHz;
							}
							else if(wavInfo.NumberOfChannels == 2
								&& wavInfo.BytesPerSample == 2
								&& wavInfo.SampleRate == 48000)
							{
								return RtpPayloadAllType.PCM16bitBigEndianStereo48kHz;
							}
						
							// WAV files don't contain Stereo 44.1kHz (CD Stereo) samples, so assume these are from an 
							// MP3 file.  We call them PCM...
							else if(wavInfo.NumberOfChannels == 2
								&& wavInfo.BytesPerSample == 2
								&& wavInfo.SampleRate == 44100)
							{
								return RtpPayloadAllType.PCM;
							}
						
							// None found
							else
							{
								return RtpPayloadAllType.unknown;
							}

						default:

							return RtpPayloadAllType.unknown;
					}
				}
			}
			catch(Exception ex)
			{
				// Status and error messages
				Debugging.TRACE_EVENT(TraceEventType.Error, (int)TraceEventType.Error, 
					className + modName + ": " + ex.Message);
			}

			// Unknown
			return RtpPayloadAllType.unknown;
		}

		#endregion


		#region Private Methods

		#region RTP Header

		/// <summary>
		/// Initialize the RTP header
		/// </summary>
		private void			initializeRtpHeader()
		{
			string				modName = "::initializeRtpHeader";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, 
				(int)TraceEventType.Verbose, 
				className + modName);

			// Without RTP framing the first 16 bytes are zeroed instead; this is the largest
			// header this class writes.
			int					index = 0;
            
			// Clear the header
			if(NetworkProtocol != NetworkProtocolType.sip)
			{
				// Clear all of the header bytes
				while(index < RTP_MP3_HEADER_SIZE)
					Buffer[index++] = 0;
			}
			// RTP is the network proto, so we need to fill out the header
			else
			{
				RtpVersion = 2;
				RtpPadding = false;
				RtpExtension = false;
				RtpCsrcCount = 0;
				// The marker flags the first packet; UpdateRtpHeader clears it.
				RtpMarker = true;
				// RtpCsrcCount and RtpExtension must be set before this line, because the payload
				// setter recomputes DataOffset from them. With count 0 and no extension it comes
				// to 12.
				RtpPayload = RtpPayloadType.unknown;
				RtpSequenceNumber = 0;
				RtpTimeStamp = 0;
				RtpSynchronizationSource = SSRC_ID;

				// Clear the rest of the header
				index = RTP_HEADER_SIZE;
				// Bytes 12 to 15 are the extra bytes of the MP3 header (16 − 12), so an MPEG
				// payload at offset 16 follows zeros.
				Buffer[index++] = 0;
				Buffer[index++] = 0;
				Buffer[index++] = 0;
				Buffer[index]	= 0;
			}
		}

		/// <summary>
		/// Add the RTP version field
		/// </summary>
		private void			setRtpVersion(byte version)
		{
			string				modName = "::setRtpVersion";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, 
				(int)TraceEventType.Verbose, 
				className + modName);
            
			// Only the low two bits of version are kept, placed in bits 7–6, so version 2 gives
			// 0x80.
			int		shifted = version << 6;
            
			Buffer[RTP_VERSION_INDEX] &= 0x3F;					// '00111111'
			Buffer[RTP_VERSION_INDEX] |= (byte)(shifted & 0xC0);	// '11000000'
		}
        
		/// <summary>
		/// Return the RTP version field
		/// </summary>
		private byte			getRtpVersion()
		{
			string				modName = "::getRtpVersion";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			int					shifted = Buffer[RTP_VERSION_INDEX] >> 6;
			byte				value = (byte)(shifted & 0x03);

			return value;
		}

		/// <summary>
		/// Set the RTP Padding flag
		/// </summary>
		private void			setRtpPadding(bool padding)
		{
			string				modName = "::setRtpPadding";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// If true, set the bit
			if(padding)
				Buffer[RTP_PADDING_INDEX] |= 0x20;				// '00100000'
			// Clear the bit
			else
				Buffer[RTP_PADDING_INDEX] &= 0xDF;				// '11011111'
		}
        
		/// <summary>
		/// Return the RTP padding bit
		/// </summary>
		private bool			getRtpPadding()
		{
			string				modName = "::getRtpPadding";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			bool				flag = false;
			int					masked = Buffer[RTP_PADDING_INDEX] & 0x20; // '00100000'

			if(masked == 0x20)
				flag = true;

			return flag;
		}
		
		/// <summary>
		/// Set/Clear the RTP Extension flag
		/// </summary>
		private void			setRtpExtension(bool extension)
		{
			string				modName = "::setRtpExtension";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// If true, set the bit
			if(extension)
				Buffer[RTP_EXTENSION_INDEX] |= 0x10;		// '00010000'
			// Clear the bit
			else
				Buffer[RTP_EXTENSION_INDEX] &= 0xEF;			// '11101111'
		}
        
		/// <summary>
		/// Return the RTP Extension bit
		/// </summary>
		private bool			getRtpExtension()
		{
			string				modName = "::getRtpExtension";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			bool				flag = false;
			int					masked = Buffer[RTP_EXTENSION_INDEX] & 0x10;	// '00010000'

			if(masked == 0x10)
				flag = true;

			return flag;
		}
        
		/// <summary>
		/// If extension bit is SET, then the extension header is in this current packet
		/// </summary>
		private ushort			getRtpExtensionHeaderLength()
		{
			string				modName = "::getRtpExtensionHeaderLength";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// We don't have an extension header
			if(!RtpExtension)
				return 0;
            
			// The length field follows the 16-bit profile defined field
			int		lengthFieldOffset = 2;
			// The extension header starts right after the CSRC list: a 16-bit profile field, then
			// a 16-bit length in 32-bit words, both big-endian. Adding 2 skips the profile field.
			// The length does not count the 4-byte word that holds these two fields, so one word
			// is added back below. A length of 3 gives (3 + 1) × 4 = 16 bytes, and 0 gives 4.
			int		extensionHeaderIndex = 
				RTP_CONTRIBUTING_SOURCE_INDEX + getRtpCsrcIdentifierLength() + lengthFieldOffset;
            
			// Get the Defined byte
			int		definedByte = (ushort)(Buffer[extensionHeaderIndex + 1] 
				| (Buffer[extensionHeaderIndex]) << 8);

            // This is the count of 32-bit words that follow the first word of this header and contain the
            // contents of header extensions.  A value of 0 is valid.
            definedByte++;

			// This i (one based) the length of the extension header in bytes
			return (ushort)(definedByte * 4);
        }

		/// <summary>
		/// Set the number of CSRC used
		/// </summary>
		private void			setRtpCsrcCount(byte csrcCount)
		{
			string				modName = "::setRtpCsrcCount";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);
            
			// Only the low four bits are kept, so a count of 17 is stored as 1.
			Buffer[RTP_CSRC_COUNT_INDEX] &= 0xF0;				// '11110000'
			Buffer[RTP_CSRC_COUNT_INDEX] |= (byte)(0x0F & csrcCount);	// '00001111'
		}
        
		/// <summary>
		/// Return the number of CSRC used
		/// </summary>
		private byte			getRtpCsrcCount()
		{
			string				modName = "::getRtpCsrcCount";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			int					masked = Buffer[RTP_CSRC_COUNT_INDEX] & 0x0F;
			byte				value = (byte)(masked);

			return value;
		}
        
		/// <summary>
		/// Return the CSRC identifier length based on the CSRC count.
		/// </summary>
		private short			getRtpCsrcIdentifierLength()
		{
			string				modName = "::getRtpCsrcIdentifierLength";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// Each CSRC entry is 4 bytes, so counts 0 to 15 give 0 to 60 bytes.
			return (short)(RtpCsrcCount * 4);
		}
        
		/// <summary>
		/// Set/Clear the RTP marker flag
		/// </summary>
		private void			setRtpMarker(bool marker)
		{
			string				modName = "::setRtpMarker";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// If true, set the bit
			if(marker)
				Buffer[RTP_MARKER_INDEX] |= 0x80;						// '10000000'
			// Clear the bit
			else
				Buffer[RTP_MARKER_INDEX] &= 0x7F;					// '01111111'
		}
        
		/// <summary>
		/// Return the RTP marker bit
		/// </summary>
		private bool			getRtpMarker()
		{
			string				modName = "::getRtpMarker";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			bool				flag = false;
			int					masked = Buffer[RTP_MARKER_INDEX] & 0x80;	// '10000000'

			if(masked == 0x80)
				flag = true;

			return flag;
		}

		/// <summary>
		/// Set the RTP payload type
		/// </summary>
		private void			setRtpPayload(RtpPayloadType payload)
		{
			string				modName = "::setRtpPayload";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// Added zero'd payload
			Buffer[RTP_PAYLOAD_TYPE_INDEX] &= 0x80;					// '10000000'
			// The marker bit is kept. Only the low seven bits of the enum value are stored, so
			// values above 127 lose their top bit.
			Buffer[RTP_PAYLOAD_TYPE_INDEX] |= (byte)((byte)payload & 0x7F);	// '01111111'
		}
        
		/// <summary>
		/// Return the RTP payload type
		/// </summary>
		private RtpPayloadType	getRtpPayload()
		{
			string				modName = "::getRtpPayload";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			RtpPayloadType		payload;
			byte				value = (byte)(Buffer[RTP_PAYLOAD_TYPE_INDEX] & 0x7F);

			try
			{
				payload = (RtpPayloadType)value;
			}
			catch (System.Exception)
			{
				payload = RtpPayloadType.unknown;
			}

			return payload;
		}

		/// <summary>
		/// Set the RTP sequence number
		/// </summary>
		private void			setRtpSequenceNumber(ushort sequenceNumber)
		{
			string				modName = "::setRtpSequenceNumber";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			setUInt16(RTP_SEQUENCE_NUMBER_INDEX, sequenceNumber);
		}
        
		/// <summary>
		/// Return the RTP sequence number 
		/// </summary>
		private ushort			getRtpSequenceNumber()
		{
			string				modName = "::getRtpSequenceNumber";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);
            
			return getUInt16(RTP_SEQUENCE_NUMBER_INDEX);
		}

		/// <summary>
		/// Set the RTP time-stamp
		/// </summary>
		private void			setRtpTimeStamp(uint timeStamp)
		{
			string				modName = "::setRtpTimeStamp";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			setUInt32(RTP_TIME_STAMP_INDEX, timeStamp);
		}
        
		/// <summary>
		/// Return the RTP time-stamp
		/// </summary>
		private uint			getRtpTimeStamp()
		{
			string				modName = "::getRtpTimeStamp";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);
            
			return getUInt32(RTP_TIME_STAMP_INDEX);
		}

		/// <summary>
		/// Set the RTP synchronization source
		/// </summary>
		private void			setRtpSynchronizationSource(uint synchronizationSource)
		{
			string				modName = "::setRtpTimeStamp";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			setUInt32(RTP_SYNCHRONIZATION_SOURCE_INDEX, synchronizationSource);
		}
        
		/// <summary>
		/// Return the RTP synchronization source 
		/// </summary>
		private uint			getRtpSynchronizationSource()
		{
			string				modName = "::getRtpSynchronizationSource";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);
            
			return getUInt32(RTP_SYNCHRONIZATION_SOURCE_INDEX);
		}
		
		/// <summary>
		/// Calculate the offset where the audio data begins
		/// </summary>
		private void			setRtpDataOffset()
		{
			// For RTP, MPEG always starts at RTP_MP3_HEADER_SIZE. Other payloads start at 12 + 4 ×
			// CSRC count + extension length; for example, 2 CSRCs and an extension with length 1
			// give 12 + 8 + 8 = 28. Other protocols carry no header, so audio starts at 0. Setting
			// RtpCsrcCount or RtpExtension alone does not call this; only the RtpPayload setter
			// and the byte[] constructor do.
			string				modName = "::setRtpDataOffset";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// RTP protocol
			if(NetworkProtocol == NetworkProtocolType.sip)
			{
				// MP3 payload RTP header always uses this offset
				if(RtpPayload == RtpPayloadType.MPEG)
					DataOffset = RTP_MP3_HEADER_SIZE;
				// Raw audio is sent with a valid RTP header
				else
					DataOffset = RTP_CONTRIBUTING_SOURCE_INDEX 
						+ getRtpCsrcIdentifierLength() + getRtpExtensionHeaderLength();
			}
			// TCP protocol
			else
			{
				DataOffset = 0;
			}
		}
        
		#endregion


		#region Utility Routines

		/// <summary>
		/// Set a 16-bit value at the startIndex.
		/// </summary>
		private void			setUInt16(int startIndex, ushort value)
		{
			string				modName = "::setUInt16";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// Values are written in network byte order, most significant byte first, so 0x1234
			// becomes 0x12, 0x34.
			Buffer[startIndex++] = (byte)((value >> 8) & 0xFF);
			Buffer[startIndex]   = (byte)(value & 0xFF);
		}
        
		/// <summary>
		/// Return a 16-bit value at the startIndex
		/// </summary>
		private ushort			getUInt16(int startIndex)
		{
			string				modName = "::getUInt16";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			ushort				value = 0;

			value  = (ushort)((Buffer[startIndex++] << 8) & 0xFF00);
			value |= (ushort)((Buffer[startIndex])	     &   0xFF);

			return value;
		}

		/// <summary>
		/// Set a 32-bit value at the startIndex
		/// </summary>
		private void			setUInt32(int startIndex, uint value)
		{
			string				modName = "::setUInt32";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// Most significant byte first: 0x01020304 is written as 01 02 03 04.
			Buffer[startIndex++] = (byte)((value >> 24) & 0xFF);
			Buffer[startIndex++] = (byte)((value >> 16) & 0xFF);
			Buffer[startIndex++] = (byte)((value >> 8) & 0xFF);
			Buffer[startIndex]   = (byte)(value & 0xFF);
		}
        
		/// <summary>
		/// Return a 32-bit value at the startIndex
		/// </summary>
		private uint			getUInt32(int startIndex)
		{
			string				modName = "::getUInt32";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			uint				value = 0;

			value  = (uint)((Buffer[startIndex++] << 24) & 0xFF000000);
			value |= (uint)((Buffer[startIndex++] << 16) &   0xFF0000);
			value |= (uint)((Buffer[startIndex++] << 8)  &     0xFF00);
			value |= (uint)((Buffer[startIndex])	     &       0xFF);

			return value;
		}
		
		/// <summary>
		/// Initialize routine for contructor
		/// </summary>
		private void			initializeProperties()
		{
			string				modName = "::initializeProperties";
			Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)TraceEventType.Verbose, 
				className + modName);

			// The default is file, so no header is written and DataOffset stays 0 until a protocol
			// is set.
			networkProtocol = NetworkProtocolType.file;
			// 2897 is MAX_MP3_FRAME_SIZE plus RTP_MP3_HEADER_SIZE: 2881 + 16. This also covers
			// MAX_PCM_FRAME_SIZE plus the 12-byte header, 1212.
			Buffer = new byte[MAX_FRAME_SIZE];
			DataOffset = 0;
		}
        
		#endregion

		#endregion
	}
}
