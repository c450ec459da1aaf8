using HarmonyLib;
using Unity.Netcode;
using BrataVex.World;

namespace BrataVex.Patches;

// Round milestones that the wake and the bodies follow.
[HarmonyPatch(typeof(StartOfRound))]
static class Type05StartOfRoundPatches
{
    [HarmonyPatch(nameof(StartOfRound.OnShipLandedMiscEvents))]
    [HarmonyPostfix]
    static void OnShipLandedMiscEventsPostfix(StartOfRound __instance)
    {
        if (__instance.IsServer)
            Type05Wake.OnLanded();
    }

    [HarmonyPatch(nameof(StartOfRound.ShipLeave))]
    [HarmonyPostfix]
    static void ShipLeavePostfix(StartOfRound __instance)
    {
        if (__instance.IsServer)
            Type05Wake.OnShipLeave();
    }

    // Players revived while the ship is leaving and before the navmesh is baked again reset the bodies.
    [HarmonyPatch(nameof(StartOfRound.ReviveDeadPlayers))]
    [HarmonyPostfix]
    static void ReviveDeadPlayersPostfix(StartOfRound __instance)
    {
        RoundManager round = RoundManager.Instance;
        // Only a revive between the ship leaving and the next navmesh bake counts; other revives
        // leave the bodies alone.
        if (__instance.shipIsLeaving && round != null && !round.bakedNavMesh)
            Type05Bodies.Reset("revive", __instance.IsServer, false);
    }

    /* Session start: the spark is forgotten and the bodies are reset for the new session. */
    [HarmonyPatch(nameof(StartOfRound.Start))]
    [HarmonyPostfix]
    static void StartPostfix(StartOfRound __instance)
    {
        // Forgetting the spark comes before the reset, so the reset starts without it.
        Type05Body.ForgetSpark();
        Type05Bodies.Reset("session", __instance.IsServer, true);
    }
}
