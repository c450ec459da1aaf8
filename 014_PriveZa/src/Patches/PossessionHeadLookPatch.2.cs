/*
 * After each player's vanilla Update, and only while some possessed pose is active, hands that
 * player to PoltergeistPossessedPose to scale the look vanilla just applied.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using PriveZa.AI;

namespace PriveZa.Patches
{
    [HarmonyPatch]
    internal static class PossessionHeadLookPatch
    {
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(PlayerControllerB __instance)
        {
            if (!PoltergeistPossessedPose.AnyActive || __instance == null)
            {
                return;
            }

            PoltergeistPossessedPose.ScaleVanillaLook(__instance);
        }
    }
}
