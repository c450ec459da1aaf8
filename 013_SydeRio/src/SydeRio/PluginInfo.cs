/*
 * Constant identifier, display name and version strings for the plugin, fixed at compile time.
 */
namespace SydeRio
{
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID    = "zenririx.lethalcompany.locust";
        public const string PLUGIN_NAME    = "ZENRIRIX Locust";
        public const string PLUGIN_VERSION = "2.0.0";
    }
}
