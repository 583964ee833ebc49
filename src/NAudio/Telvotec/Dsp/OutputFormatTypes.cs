namespace NAudio.Telvotec.Dsp
{
    /// <summary>
    /// defines audio output formats
    /// </summary>
    public enum OutputFormatTypes
    {
        /// <summary>
        /// PCM; Sample Rate: 8000 Hz; Bit Depth: 16; mono
        /// </summary>
        Pcm8000Hz16bitMono = 0,

        /// <summary>
        /// PCM; Sample Rate: 24000 Hz; Bit Depth: 16; mono
        /// </summary>
        Pcm24000Hz16bitMono = 1,

        /// <summary>
        /// PCM; Sample Rate: 44100 Hz; Bit Depth: 16; stereo
        /// </summary>
        Pcm44100Hz16bitStereo = 2,

        /// <summary>
        /// PCM; Sample Rate: 48000 Hz; Bit Depth: 16; stereo
        /// </summary>
        Pcm48000Hz16bitStereo = 3,

        /// <summary>
        /// wav to mp3
        /// </summary>
        Mp3 = 4,

        /// <summary>
        /// same as input format
        /// </summary>
        SameAsInput = 5
    }
}
