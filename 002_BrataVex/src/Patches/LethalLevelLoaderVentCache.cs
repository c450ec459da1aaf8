using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BrataVex.Patches;

/// <summary>
/// LethalLevelLoader keeps the vent of a spawn roll in a static cache. A roll that spawns no robot
/// clears it, but only while the cache still holds that vent; the call is a no-op when
/// LethalLevelLoader is not loaded or the cache has since moved on.
/// </summary>
static class LethalLevelLoaderVentCache
{
    const string PluginGuid = "exampleauthor.lethallevelloader";
    const string TypeName = "LethalLevelLoader.EventPatches";
    const string FieldName = "cachedSelectedVent";

    static FieldInfo _field;
    static bool _resolved;

    internal static void Clear(EnemyVent vent)
    {
        FieldInfo field = Field();
        // Reference comparison: only the exact vent this roll used is cleared, so a newer roll's
        // cached vent is left alone.
        if (field != null && field.GetValue(null) == (object)vent)
            field.SetValue(null, null);
    }

    static FieldInfo Field()
    {
        if (_resolved)
            return _field;

        // Set before the lookup so a failed lookup is tried and logged only once per session;
        // later calls return null at once.
        _resolved = true;
        Type type = Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) && info.Instance != null
            ? info.Instance.GetType().Assembly.GetType(TypeName)
            : null;
        FieldInfo found = type != null ? AccessTools.Field(type, FieldName) : null;
        // Only a static field can be read and written with a null target, so an instance field is
        // treated as not found.
        _field = found != null && found.IsStatic ? found : null;

        Plugin.Log.LogInfo(_field != null
            ? "[Type05] LethalLevelLoader vent cache found (LethalLevelLoader.EventPatches.cachedSelectedVent); a roll that spawns no robot clears it."
            : "[Type05] LethalLevelLoader vent cache not found (LethalLevelLoader.EventPatches.cachedSelectedVent); nothing to clear.");
        return _field;
    }
}
