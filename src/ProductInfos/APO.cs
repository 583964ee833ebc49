/*
 * Holds two braced GUID strings as compile-time constants.
 */
namespace ProductInfos
{
    static class APO
    {
        public const string g_sAPO_LFX = "{C10F9441-C4E5-4F58-B02E-73893A873C8F}";
        /// <summary>
        /// Matches the GUID above except for the first group's final digit.
        /// </summary>
        public const string g_sAPO_GFX = "{C10F9442-C4E5-4F58-B02E-73893A873C8F}";
    };
}
