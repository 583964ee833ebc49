namespace NAudio.Telvotec.mp3info
{
    /// <summary>
    /// defines wave file chunk identifiers
    /// </summary>
    public enum ChunkIdType
    {
        /// <summary>
        /// RIFF
        /// </summary>
        RIFF = 1380533830,

        /// <summary>
        /// fmt
        /// </summary>
        FMT = 1718449184,

        /// <summary>
        /// data
        /// </summary>
        DATA = 1684108385,

        /// <summary>
        /// fact
        /// </summary>
        FACT = 1717658484,

        /// <summary>
        /// silence chunk
        /// </summary>
        slnt = 1936486004,

        /// <summary>
        /// cue list chunk
        /// </summary>
        cue = 1668637984,

        /// <summary>
        /// playlist chunk
        /// </summary>
        plst = 1886155636,

        /// <summary>
        /// list chunk
        /// </summary>
        LIST = 1818848884,

        /// <summary>
        /// adtl subchunk
        /// </summary>
        labl = 1818321516,

        /// <summary>
        /// adtl subchunk
        /// </summary>
        note = 1852798053,

        /// <summary>
        /// adtl subchunk
        /// </summary>
        ltxt = 1819572340,

        /// <summary>
        /// adtl subchunk
        /// </summary>
        smpl = 1936552044,

        /// <summary>
        /// unknown
        /// </summary>
        UNKNOWN = 0,

        /// <summary>
        /// RIFF - JUNK
        /// </summary>
        JUNK = 1247104587,

        /// <summary>
        /// RIFF - PAD
        /// </summary>
        PAD = 1346454560
    };
}
