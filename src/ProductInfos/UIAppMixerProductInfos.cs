/*
 * Holds one compile-time boolean flag, set false, for internal speakers.
 */
namespace ProductInfos
{
	internal static class UIAppMixerProductInfos
	{
		public const bool g_bEnableInternalSpeakers = false;
	}
}
