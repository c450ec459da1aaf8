/*
 * Asks an interactions API, located by name at runtime, to stop a player's interaction animations
 * with its "Interrupted" reason. The lookup runs once, on first use, and its results are cached in
 * static fields. Any exception from the lookup or the call is logged through LogPossession and not
 * rethrown.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using PriveZa.AI;

// Reflection, not a hard reference: the interactions mod is optional; absent it, nothing is stopped.
namespace PriveZa.Patches
{
    internal static class PossessionInteractionBridge
    {
        private static bool _resolved;
        private static MethodInfo _tryStopPlayerInteractions;
        private static object _interruptedReason;

        internal static void TryStopInteractions(PlayerControllerB player)
        {
            if (player == null) return;

            try
            {
                if (!_resolved) Resolve();
                if (_tryStopPlayerInteractions != null)
                    _tryStopPlayerInteractions.Invoke(null, new object[] { player, _interruptedReason });
            }
            catch (Exception e)
            {
                PoltergeistAI.LogPossession("Interaction-API arbitration failed: " + e.Message);
            }
        }

        private static void Resolve()
        {
            // Set before the lookup, so a failed or partial lookup is never retried; later calls
            // then skip the invoke.
            _resolved = true;
            Type api = Type.GetType("ZENRIRIXInteractions.InteractionAnimationApi.LCInteractionAnimationAPI, ZENRIRIXInteractions");
            Type reason = Type.GetType("ZENRIRIXInteractions.InteractionAnimationApi.InteractionAnimationStopReason, ZENRIRIXInteractions");
            if (api == null || reason == null) return;
            // Parsed once and reused as the second argument on every invoke.
            _interruptedReason = Enum.Parse(reason, "Interrupted");
            _tryStopPlayerInteractions = api.GetMethod("TryStopPlayerInteractions",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(PlayerControllerB), reason }, null);
        }
    }
}
