using System;
using System.Linq;

namespace NAudio.Wave.SampleProviders
{
    /// <summary>
    /// ChannelVolumeSampleProvider; uses an ISampleProvider as data core to read data from and adds volume per channel
    /// </summary>
	public class ChannelVolumeSampleProvider : ISampleProvider
	{
		/// <summary>
        /// Source Sample Provider
		/// </summary>
		private readonly ISampleProvider source;

		/// <summary>
        /// Max sample per channel
		/// </summary>
		private readonly float[] maxSamples;

		/// <summary>
        /// Sample count
		/// </summary>
		private int sampleCount;

		/// <summary>
        /// Volume per channel
		/// </summary>
		private float[] channelsVolumes;

		/// <summary>
        /// Number of Channels
		/// </summary>
        public int Channels { get; private set; }

		/// <summary>
        /// Data core
        /// </summary>
		public ISampleProvider Source
		{
			get
			{
				return source;
			}
		}
	    
		/// <summary>
		/// Number of samples per notification
		/// </summary>
		public int SamplesPerNotification { get; set; }


#pragma warning disable 67
		/// <summary>
		/// Stream volume event (not raised by this provider)
		/// </summary>
		public event EventHandler<StreamVolumeEventArgs> StreamVolume;
#pragma warning restore 67

		/// <summary>
		/// Initialises a new instance of ChannelVolumeSampleProvider
		/// </summary>
		/// <param name="source">base sample provider source</param>
		public ChannelVolumeSampleProvider(ISampleProvider source)
			: this(source, source.WaveFormat.SampleRate / 10) // 100 ms of data
		{
		}

        /// <summary>
        /// Initialises a new instance of ChannelVolumeSampleProvider
        /// </summary>
        /// <param name="source">base sample provider source</param>
        /// <param name="samplesPerNotification">number of samples per notification</param>
		public ChannelVolumeSampleProvider(ISampleProvider source, int samplesPerNotification)
		{
			this.source = source;
            Channels = source.WaveFormat.Channels;
			
			maxSamples = new float[Channels];
		    this.SamplesPerNotification = samplesPerNotification;

		    channelsVolumes = new float[Channels];
            for (var i = 0; i < Channels; i++)
		    {
                // Starting at 1 means Read passes data through unchanged until a volume is
                // changed.
                channelsVolumes[i] = 1; // full volume
		    }
		}

        /// <summary>
        /// WaveFormat of this ISampleProvider
        /// </summary>
        public WaveFormat WaveFormat
		{
			get { return source.WaveFormat; }
		}

        /// <summary>
        /// Volumes of each channel
        /// </summary>
	    public float[] ChannelsVolumes
	    {
            // Returns the live array, not a copy: callers set volumes by writing its elements, and
            // the next Read picks them up.
            get{ return channelsVolumes; }
            private set { this.channelsVolumes = value; }
	    }

		/// <summary>
        /// Reads audio data from the Source and stores it in the buffer affecting volume change per channel
		/// </summary>
        /// <param name="buffer">Buffer to read into</param>
        /// <param name="offset">Offset within buffer to write to</param>
        /// <param name="count">Number of samples desired</param>
        /// <returns>Number of samples read</returns>
	    public int Read(float[] buffer, int offset, int count)
	    {
	        var samplesRead = source.Read(buffer, offset, count);
            
            // Exact unity on every channel skips the per-sample pass, leaving samples untouched;
            // any other value, even 0.999f, scales all channels.
            if (this.channelsVolumes.Any(x => !x.Equals(1)))
            {
                // Steps one interleaved frame at a time, so the source is expected to return whole
                // frames: 2 channels, 6 samples gives frames at 0, 2, 4.
                for (var i = 0; i < samplesRead; i += this.Channels)
                {
                    for (var channel = 0; channel < this.Channels; channel++)
                    {
                        // Channel c of the frame starting at i sits at offset + i + c.
                        buffer[offset + i + channel] *= channelsVolumes[channel];
                    }
                }
            }
	        return samplesRead;
	    }
	}
}
