/*
 * Holds one compile-time constant string naming a UI theme for other code.
 */
namespace ProductInfos
{
    static class Obnenex2UIInfos
    {
        public const string g_sObnenex2UITheme = "ThemeCassini";
    }
}
