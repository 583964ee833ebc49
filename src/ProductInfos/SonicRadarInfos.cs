/*
 * Holds one compile-time constant: a fixed absolute Windows directory path.
 */
namespace ProductInfos
{
    static class SonicRadarInfos
    {

        /// <summary>
        /// Being const, this value is copied into each calling assembly when compiled.
        /// </summary>
        public const string g_sSonicRadarTheme = @"C:\Databases\Transient\2U_SnowBoarding";
    }
}
