using GameNetcodeStuff;
using HarmonyLib;
using BrataVex.World;

namespace BrataVex.Patches;

/// <summary>
/// Brackets a player's teleport for the victim hold; the finalizer closes it even when the
/// teleport throws.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.TeleportPlayer))]
static class Type05TeleportPatches
{
    [HarmonyPrefix]
    static void TeleportPlayerPrefix(PlayerControllerB __instance, out PlayerControllerB __state)
    {
        // __state carries the value from BeginTeleport to the finalizer, so the hold closes on the
        // same player it opened for.
        __state = Type05VictimHold.BeginTeleport(__instance);
    }

    [HarmonyFinalizer]
    static void TeleportPlayerFinalizer(PlayerControllerB __state)
    {
        Type05VictimHold.EndTeleport(__state);
    }
}
