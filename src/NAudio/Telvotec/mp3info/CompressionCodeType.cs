using System.Diagnostics.CodeAnalysis;

namespace NAudio.Telvotec.mp3info
{
    /// <summary>
    /// defines audio compression codes
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly")]
    public enum CompressionCodeType
    {
        /// <summary>
        /// unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Microsoft PCM Format
        /// </summary>
        PCM = 1,

        /// <summary>
        /// Microsoft ADPCM Format
        /// </summary>
        Microsoft_ADPCM = 2,

        /// <summary>
        /// ITU G.711 a-law
        /// </summary>
        a_law = 6,

        /// <summary>
        /// ITU G.711 μ-law
        /// </summary>
        μ_law = 7,

        /// <summary>
        ///  Intel's DVI ADPCM
        /// </summary>
        IMA_ADPCM = 17,

        /// <summary>
        /// Yamaha's ADPCM
        /// </summary>
        Yamaha_ADPCM = 20,

        /// <summary>
        /// GSM 6.10
        /// </summary>
        GSM_6_10 = 49,

        /// <summary>
        /// ITU G.721 ADPCM
        /// </summary>
        ITU_G_721_ADPCM = 64,

        /// <summary>
        /// MPEG
        /// </summary>
        MPEG = 80,

        /// <summary>
        /// for experimental codecs
        /// </summary>
        Experimental = 0xFFFF
    }
}
