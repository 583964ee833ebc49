/*
 * Holds compile-time string constants that name the product and vendor and give its version, in
 * one static class with no logic. Because they are const, C# copies their values into any code
 * that uses them at compile time, so changing one takes effect there only after that code is
 * rebuilt.
 */
namespace ProductInfos
{
	internal static class ProductAssembliesInfos
	{
		public const string g_sAssemblyProduct = "Obnenex2";

		public const string g_sAssemblyDisplayProductName = "Obnenex 2+ Audio Driver";

		public const string g_sAssemblyTechno = "Obnenex";

		public const string g_sAssemblyProductType = "APO";

		public const string g_sAssemblyCompany = "Obnenex";

		public const string g_sAssemblyWebSite = "www.vendor.example";

		/// <summary>
		/// The three part constants give the same numbers as g_sAssemblyVersion and
		/// g_sAssemblyShortVersion, and g_sAssemblyFileVersion adds a fourth part. Nothing links
		/// them, so change them together.
		/// </summary>
		public const string g_sAssemblyVersionMajor = "2";

		public const string g_sAssemblyVersionMinor = "5";

		public const string g_sAssemblyVersionPatch = "35";

		public const string g_sAssemblyVersion = "2.5.35";

		public const string g_sAssemblyShortVersion = "2.5.35";

		public const string g_sAssemblyTrademark = "Obnenex";

		public const string g_sAssemblyCopyright = "Copyright Obnenex© 2013";

		public const string g_sAssemblyFileVersion = "2.5.35.60682";

		public const string g_sAssemblyAppUserModelID = "Obnenex.Obnenex2";
	}
}
