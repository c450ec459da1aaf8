using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SelroDor.Patches
{
    /// <summary>
    /// Ride-time behavior on the rider's PlayerControllerB: item use and jumping are
    /// locked while riding, a teleport notifies the ridden creature, and the ride's
    /// camera is applied before the player's LateUpdate.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class CrestfowlPlayerPatches
    {
        /// <summary>A riding player cannot use items.</summary>
        [HarmonyPatch("CanUseItem")]
        [HarmonyPrefix]
        private static bool CanUseItemPrefix(PlayerControllerB __instance, ref bool __result)
        {
            // Not riding: the original runs. Riding: CanUseItem reports false and the original is
            // skipped.
            if (CrestfowlRideLock.Of(__instance) == null)
            {
                return true;
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// Tells the ridden creature that its rider is being teleported.
        /// </summary>
        [HarmonyPatch(nameof(PlayerControllerB.TeleportPlayer))]
        [HarmonyPrefix]
        private static void TeleportPlayerPrefix(PlayerControllerB __instance)
        {
            CrestfowlRideLock ride = CrestfowlRideLock.Of(__instance);
            // A rider without a bird reference teleports without notifying anything.
            if (ride != null && ride.bird != null)
            {
                ride.bird.OnRiderTeleported(__instance);
            }
        }

        /// <summary>
        /// A riding player does not jump.
        /// </summary>
        [HarmonyPatch("Jump_performed")]
        [HarmonyPrefix]
        private static bool JumpPerformedPrefix(PlayerControllerB __instance)
        {
            // Returning false skips the original jump handler while riding.
            return CrestfowlRideLock.Of(__instance) == null;
        }

        /// <summary>
        /// Applies the ride's camera before the player's own LateUpdate runs.
        /// </summary>
        [HarmonyPatch("LateUpdate")]
        [HarmonyPrefix]
        private static void LateUpdatePrefix(PlayerControllerB __instance)
        {
            // A prefix runs before the original LateUpdate on every frame, ridden or not.
            CrestfowlRideLock.ApplyPreLateUpdateCamera(__instance);
        }

    }
}
