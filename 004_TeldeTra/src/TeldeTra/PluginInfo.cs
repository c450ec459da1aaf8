/*
 * Constant identifier, display name and version strings for the plugin.
 */
namespace TeldeTra
{
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = "zenririx.lethalcompany.beetlebull";
        public const string PLUGIN_NAME = "ZENRIRIX Beetle Bull";
        public const string PLUGIN_VERSION = "2.0.0";
    }
}
