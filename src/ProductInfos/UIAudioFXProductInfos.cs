/*
 * Holds two compile-time boolean flags, both false, for display options.
 */
namespace ProductInfos
{
	internal static class UIAudioFXProductInfos
	{
		public const bool g_bDisableDeviceManager = false;

		public const bool g_bShowBroadcastApplications = false;
	}
}
