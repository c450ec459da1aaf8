using System;
using System.Reflection;
using GameNetcodeStuff;
using PriveZa.AI;

namespace PriveZa.Patches;

/// <summary>
///     Reflective seam to the Interaction API (ZENRIRIXInteractions) so a puppeted worker's
///     interactions are stopped through the API's own controller. If the mod is absent
///     nothing happens; a failing call is only logged.
/// </summary>
internal static class PossessionInteractionBridge
{
    private static bool _resolved;
    private static MethodInfo _tryStopPlayerInteractions;
    private static object _interruptedReason;

    /// <summary>
    /// Resolution runs once, on first call. If it finds nothing, later calls do nothing.
    /// </summary>
    internal static void TryStopInteractions(PlayerControllerB player)
    {
        if (player == null) return;
        try
        {
            // Resolve marks itself resolved before the lookup, so a throw during resolution is
            // never retried.
            if (!_resolved) Resolve();
            if (_tryStopPlayerInteractions != null)
                _tryStopPlayerInteractions.Invoke(null, new[] { (object)player, _interruptedReason });
        }
        catch (Exception e)
        {
            PoltergeistAI.LogPossession("Interaction-API arbitration failed: " + e.Message);
        }
    }

    private static void Resolve()
    {
        _resolved = true;
        // The leading comma makes these assembly-qualified names, so Type.GetType returns null
        // when that assembly is not loaded.
        const string interactionsAssemblyName = ", ZENRIRIXInteractions";
        Type apiType = Type.GetType(
            "ZENRIRIXInteractions.InteractionAnimationApi.LCInteractionAnimationAPI" + interactionsAssemblyName);
        Type reasonType = Type.GetType(
            "ZENRIRIXInteractions.InteractionAnimationApi.InteractionAnimationStopReason"
            + interactionsAssemblyName);
        if (apiType == null || reasonType == null) return;

        _interruptedReason = Enum.Parse(reasonType, "Interrupted");
        _tryStopPlayerInteractions = apiType.GetMethod(
            "TryStopPlayerInteractions",
            BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(PlayerControllerB), reasonType }, null);
    }
}
