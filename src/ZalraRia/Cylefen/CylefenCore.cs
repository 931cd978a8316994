/*
 * Fixed identity strings for the plugin: GUID, product name, version, family and a token prefix.
 */
namespace ZalraRia.Cylefen
{
    public static class CylefenCore
    {
        public const string PluginGuid = "com.cyribex.cylefen";
        public const string ProductName = "Cylefen";
        public const string ProductVersion = "0.5.9";
        public const string Family = "Hearth";
        public const string TokenPrefix = "cyribex_cylefen_";
    }
}
