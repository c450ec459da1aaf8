/*
 * Harmony prefixes that skip DoorLock's trigger-stay handling and its door haunt while
 * BoiledOneDoorHold holds that door. They also skip an animated trigger's client-only bool change
 * whenever BlocksPicture returns true for that trigger and the target value.
 */
using HarmonyLib;

namespace RalraTec.Patches
{
    [HarmonyPatch]
    internal static class BoiledOneDoorPatches
    {
        [HarmonyPatch(typeof(DoorLock), "OnTriggerStay")]
        [HarmonyPrefix]
        private static bool OnTriggerStayPrefix(DoorLock __instance)
        {
            return !BoiledOneDoorHold.IsHeld(__instance);
        }

        [HarmonyPatch(typeof(DoorLock), "TryDoorHaunt")]
        [HarmonyPrefix]
        private static bool TryDoorHauntPrefix(DoorLock __instance)
        {
            return !BoiledOneDoorHold.IsHeld(__instance);
        }

        [HarmonyPatch(typeof(AnimatedObjectTrigger), "SetBoolOnClientOnly")]
        [HarmonyPrefix]
        private static bool SetBoolOnClientOnlyPrefix(AnimatedObjectTrigger __instance, bool setTo)
        {
            return !BoiledOneDoorHold.BlocksPicture(__instance, setTo);
        }
    }
}
