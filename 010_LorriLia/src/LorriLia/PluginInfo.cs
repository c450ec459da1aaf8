/*
 * Constants giving the plugin's identifier, display name and version string.
 */
namespace LorriLia
{
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = "zenririx.lethalcompany.toyzombies";
        public const string PLUGIN_NAME = "ZENRIRIX Toy Zombies";
        public const string PLUGIN_VERSION = "2.0.0";
    }
}
