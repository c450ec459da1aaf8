using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using ObnoTec.Shared;
using PriveZa.AI;

namespace PriveZa.Patches
{
    // The input half of the possession hold: vanilla entry points are skipped for the local
    // possessed player (jump, crouch, interact, emote, discard, hold-to-activate, item use), and
    // the victim's Update/LateUpdate hand movement and look over to the puppet drive.
    [HarmonyPatch]
    internal static class PossessionInputPatches
    {
        /// <summary>
        /// True only for the local player, while a Passenger exists and that player's lock reports
        /// Holds. Remote players are never blocked here.
        /// </summary>
        private static bool LocalPlayerIsPossessed(PlayerControllerB player)
        {
            // LiveCount of 0 skips the GetComponent lookup on the common path.
            if (PoltergeistAI.LiveCount == 0 || player == null
                || GameNetworkManager.Instance == null
                || player != GameNetworkManager.Instance.localPlayerController)
            {
                return false;
            }

            PoltergeistPossessionLock hold = player.GetComponent<PoltergeistPossessionLock>();
            return hold != null && hold.Holds;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        [HarmonyPrefix]
        private static bool JumpPerformedPrefix(PlayerControllerB __instance)
        {
            // A Harmony prefix that returns false skips vanilla, so the jump input is dropped.
            return !LocalPlayerIsPossessed(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
        [HarmonyPrefix]
        private static bool CrouchPerformedPrefix(PlayerControllerB __instance)
        {
            return !LocalPlayerIsPossessed(__instance);
        }

        // Hold-to-activate stays latched on this client: clear the flag and skip vanilla.
        [HarmonyPatch(typeof(PlayerControllerB), "ClickHoldInteraction")]
        [HarmonyPrefix]
        private static bool ClickHoldInteractionPrefix(PlayerControllerB __instance)
        {
            if (!LocalPlayerIsPossessed(__instance))
            {
                return true;
            }

            // Skipping vanilla alone would leave isHoldingInteract set, and the hold would resume
            // when possession ends.
            __instance.isHoldingInteract = false;
            return false;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyPrefix]
        private static bool InteractPerformedPrefix(PlayerControllerB __instance)
        {
            return !LocalPlayerIsPossessed(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PerformEmote")]
        [HarmonyPrefix]
        private static bool PerformEmotePrefix(PlayerControllerB __instance)
        {
            return !LocalPlayerIsPossessed(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
        [HarmonyPrefix]
        private static bool DiscardPerformedPrefix(PlayerControllerB __instance)
        {
            return !LocalPlayerIsPossessed(__instance);
        }

        // Runs after vanilla Update; on the victim's client the puppet drive moves the body.
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(PlayerControllerB __instance)
        {
            // Only the victim's own client drives the body. Other clients see the result through
            // normal player sync.
            if (PoltergeistAI.LiveCount == 0 || __instance == null
                || !VictimRpc.IsVictimLocal(__instance))
            {
                return;
            }

            PoltergeistPossessionLock hold =
                __instance.GetComponent<PoltergeistPossessionLock>();
            if (hold != null && hold.Holds)
            {
                // Runs after vanilla movement, so the puppet drive has the last write this frame.
                hold.DrivePuppetMovement();
            }
        }

        // The camera owes the same look as the body: after vanilla LateUpdate the scene camera
        // offset is removed, and while the hold lasts the puppet drives the look.
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPostfix]
        private static void LateUpdatePostfix(PlayerControllerB __instance)
        {
            if (PoltergeistAI.LiveCount == 0 || __instance == null
                || !VictimRpc.IsVictimLocal(__instance))
            {
                return;
            }

            PoltergeistPossessionLock hold =
                __instance.GetComponent<PoltergeistPossessionLock>();
            // Without the lock component there is no camera offset to remove and no look to drive.
            if (hold == null)
            {
                return;
            }

            // The offset is removed even when Holds is false, so none is left on the camera after
            // the hold ends.
            hold.RemoveSceneCameraOffset();

            // Outside the hold the stock camera owns the head again.
            if (hold.Holds)
            {
                hold.DrivePuppetLook();
            }
        }

        // Priority.First: the item use is refused before any other prefix acts on it.
        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static bool ActivateItemPerformedPrefix(PlayerControllerB __instance)
        {
            // Refusing at Priority.First means item use never reaches other mods' prefixes while
            // possessed.
            return !LocalPlayerIsPossessed(__instance);
        }
    }
}
