using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace ObnoTec.Shared
{
    /// <summary>Finds other loaded plug-ins by guid, for optional bridges that bind by reflection.</summary>
    internal static class LoadedPlugins
    {
        /// <summary>The assembly of the loaded plug-in with this guid; false when it is not loaded.</summary>
        internal static bool TryGetAssembly(string guid, [NotNullWhen(true)] out Assembly? assembly)
        {
            assembly = Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null
                ? info.Instance.GetType().Assembly
                : null;
            return assembly != null;
        }
    }
}
