using GameNetcodeStuff;
using HarmonyLib;
using PriveZa.AI;

namespace PriveZa.Patches;

/// <summary>
///     Scales the possessed worker's vanilla look after PlayerControllerB.Update while a
///     possessed pose is active.
/// </summary>
[HarmonyPatch]
internal static class PossessionHeadLookPatch
{
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(PlayerControllerB __instance)
    {
        // Skips the per-player work while no possessed pose is active; this runs every frame for
        // each player.
        if (!PoltergeistPossessedPose.AnyActive || __instance == null) return;
        PoltergeistPossessedPose.ScaleVanillaLook(__instance);
    }
}
