using System;
using System.Reflection;
using GameNetcodeStuff;
using ObnoTec.Shared;

namespace DalteBex;

/// <summary>
/// Optional bridge to the BloodFX mod's gib API, bound by reflection against
/// the public ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi surface. Absent mod
/// = no dependency and vanilla death visuals. Drifted surface = warn once and
/// keep vanilla.
/// </summary>
internal static class ModerBloodFxBridge
{
    internal const string PluginGuid  = "com.zenririx.bloodfx";
    internal const string SourceKeyCrush = "ModerCrush";
    internal const int GibKindSplit = 3;

    private const string GibApiTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi";

    /// <summary>
    /// Set before any lookup in Resolve, so binding is tried at most once per session, even when it
    /// finds nothing or throws. A failed bind is never retried.
    /// </summary>
    private static bool _resolved;
    private static Func<bool>? _isAvailable;
    private static Func<PlayerControllerB, string, int, bool>? _requestGib;

    /// <summary>
    /// Forwards a request to BloodFX, which reports whether a request was
    /// submitted. Any surface error disables the bridge so Moder's own crush
    /// still lands.
    /// </summary>
    internal static bool RequestGib(PlayerControllerB? victim, string sourceKey, int kind)
    {
        try
        {
            if (!_resolved)
            {
                Resolve();
            }

            // Both delegates must be bound, and IsAvailable is asked again on every call, so the
            // bridge can report false while BloodFX is loaded.
            if (_requestGib is null || _isAvailable?.Invoke() != true)
            {
                return false;
            }

            return _requestGib(victim!, sourceKey, kind);
        }
        catch (Exception exception)
        {
            // _resolved stays true while the delegates are cleared. Every later call then returns
            // false at the check above without rebinding, so this warning is written once.
            _isAvailable = null;
            _requestGib  = null;

            Plugin.Log?.LogWarning($"[Moder] Disabled optional BloodFX gib bridge: {exception.GetBaseException().Message}");
            return false;
        }
    }

    private static void Resolve()
    {
        _resolved = true;

        if (!LoadedPlugins.TryGetAssembly(PluginGuid, out Assembly? apiAssembly))
        {
            return;
        }

        // With throwOnError false, a missing type gives null instead of an exception. That leads
        // to the incompatible-surface warning below.
        Type? api = apiAssembly!.GetType(GibApiTypeName, throwOnError: false);

        PropertyInfo? availableProperty =
            api?.GetProperty("IsAvailable", BindingFlags.Public | BindingFlags.Static);
        MethodInfo? availableMethod =
            availableProperty?.PropertyType == typeof(bool) ? availableProperty.GetGetMethod() : null;
        // Only an exact (PlayerControllerB, string, int) overload is bound. A drifted signature
        // gives null.
        MethodInfo? requestMethod = api?.GetMethod(
            "RequestGib",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(PlayerControllerB), typeof(string), typeof(int) },
            null);

        if (availableMethod is null || requestMethod is null
            || requestMethod.ReturnType != typeof(bool))
        {
            Plugin.Log?.LogWarning($"[Moder] BloodFX is installed but {GibApiTypeName} is missing or incompatible; the crush keeps the vanilla death.");
            return;
        }

        // Delegates are built once, so later calls avoid reflective Invoke. CreateDelegate needs
        // the exact signatures checked above.
        _isAvailable = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), availableMethod);
        _requestGib  = (Func<PlayerControllerB, string, int, bool>)Delegate.CreateDelegate(
            typeof(Func<PlayerControllerB, string, int, bool>),
            requestMethod);

        Plugin.Log?.LogInfo($"[Moder] BloodFX gib bridge bound ({GibApiTypeName}).");
    }
}
