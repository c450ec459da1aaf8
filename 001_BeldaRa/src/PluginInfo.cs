/*
 * Compile-time constants holding the plugin's GUID, display name and version string.
 */
namespace BeldaRa;

internal static class PluginInfo
{
    public const string PLUGIN_GUID = "zenririx.lethalcompany.crookedchoir";
    public const string PLUGIN_NAME = "ZENRIRIX Crooked Choir";
    public const string PLUGIN_VERSION = "2.0.0";
}
