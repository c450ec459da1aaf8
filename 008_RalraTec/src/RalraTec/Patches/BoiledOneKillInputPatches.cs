/*
 * Harmony prefixes that swallow a player's input while BoiledOneVictimHold reports that it holds
 * that player. In that case each prefix returns false, which makes Harmony skip the game's
 * handler; otherwise it returns true and the handler runs as usual. The patched handlers cover
 * jumping, crouching, interacting, emotes, dropping items, scrolling slots, the utility slot, item
 * use and its release, secondary and tertiary use, inspecting, and Q/E item interaction, so a held
 * player cannot act through any of them.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace RalraTec.Patches
{
    [HarmonyPatch]
    internal static class BoiledOneKillInputPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        [HarmonyPrefix]
        private static bool JumpPerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
        [HarmonyPrefix]
        private static bool CrouchPerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyPrefix]
        private static bool InteractPerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ClickHoldInteraction")]
        [HarmonyPrefix]
        private static bool ClickHoldInteractionPrefix(PlayerControllerB __instance)
        {
            if (!BoiledOneVictimHold.HoldsLocalPlayer(__instance))
            {
                return true;
            }

            // Skipping the handler alone would leave the flag as it was. Clearing it stops a hold
            // interaction that began before the hold from still counting as held.
            __instance.isHoldingInteract = false;
            return false;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PerformEmote")]
        [HarmonyPrefix]
        private static bool PerformEmotePrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
        [HarmonyPrefix]
        private static bool DiscardPerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
        [HarmonyPrefix]
        private static bool ScrollMousePerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "UseUtilitySlot_performed")]
        [HarmonyPrefix]
        private static bool UseUtilitySlotPerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        /// <summary>
        /// Priority.First makes this prefix run before prefixes with lower priority on
        /// ActivateItem_performed.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static bool ActivateItemPerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_canceled")]
        [HarmonyPrefix]
        private static bool ActivateItemCanceledPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ItemSecondaryUse_performed")]
        [HarmonyPrefix]
        private static bool ItemSecondaryUsePerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ItemTertiaryUse_performed")]
        [HarmonyPrefix]
        private static bool ItemTertiaryUsePerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "InspectItem_performed")]
        [HarmonyPrefix]
        private static bool InspectItemPerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "QEItemInteract_performed")]
        [HarmonyPrefix]
        private static bool QEItemInteractPerformedPrefix(PlayerControllerB __instance)
        {
            return !BoiledOneVictimHold.HoldsLocalPlayer(__instance);
        }
    }
}
