using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using BrataVex.World;

namespace BrataVex.Patches;

// A robot holding a door shut. While the weld holds, the door refuses to be opened by players
// and enemies alike.
[HarmonyPatch(typeof(DoorLock), nameof(DoorLock.Awake))]
static class Type05DoorAwakePatch
{
    [HarmonyPostfix]
    static void AwakePostfix(DoorLock __instance)
    {
        Type05WeldHold.Attach(__instance);
    }
}

// The server-side RPC an enemy opens a door through is refused while the door is held.
[HarmonyPatch(typeof(DoorLock), nameof(DoorLock.OpenDoorAsEnemyServerRpc))]
static class Type05DoorEnemyOpenRpcPatch
{
    [HarmonyPrefix]
    static bool OpenDoorAsEnemyServerRpcPrefix(DoorLock __instance)
    {
        // Clients always run the RPC body; only the server decides whether the weld refuses it.
        return !__instance.IsServer || !Type05WeldHold.RefusesOpen(__instance);
    }
}

[HarmonyPatch(typeof(DoorLock), nameof(DoorLock.OpenDoorAsEnemy))]
static class Type05DoorEnemyOpenPatch
{
    [HarmonyPrefix]
    static bool OpenDoorAsEnemyPrefix(DoorLock __instance, bool setOpen)
    {
        // Closing is never refused; only a request to open is checked.
        return !setOpen || !Type05WeldHold.RefusesOpen(__instance);
    }
}

// Doors animated through an AnimatedObjectTrigger are refused the same way.
[HarmonyPatch(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.TriggerAnimation))]
static class Type05DoorPicturePlayerPatch
{
    [HarmonyPrefix]
    static bool TriggerAnimationPrefix(AnimatedObjectTrigger __instance)
    {
        return !Type05WeldHold.RefusesOpen(__instance);
    }
}

[HarmonyPatch(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.TriggerAnimationNonPlayer))]
static class Type05DoorPictureNonPlayerPatch
{
    [HarmonyPrefix]
    static bool TriggerAnimationNonPlayerPrefix(AnimatedObjectTrigger __instance)
    {
        return !Type05WeldHold.RefusesOpen(__instance);
    }
}

[HarmonyPatch(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.SetBoolOnClientOnly))]
static class Type05DoorPictureLocalPatch
{
    [HarmonyPrefix]
    static bool SetBoolOnClientOnlyPrefix(AnimatedObjectTrigger __instance, bool setTo)
    {
        // Setting the bool to false is a close and always passes.
        return !setTo || !Type05WeldHold.RefusesOpen(__instance);
    }
}

// On the server an open that the weld refuses is resynced to the clients instead of applied.
[HarmonyPatch(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.UpdateAnimServerRpc))]
static class Type05DoorPictureRpcPatch
{
    [HarmonyPrefix]
    static bool UpdateAnimServerRpcPrefix(AnimatedObjectTrigger __instance, bool setBool)
    {
        // Closes, client-side calls and doors that are not held fall through to the original.
        if (!setBool || !__instance.IsServer || !Type05WeldHold.RefusesOpen(__instance))
            return true;

        // Skipping the original alone would leave the requesting client showing the door open, so
        // the real state is sent back out.
        Type05WeldHold.ResyncRefusedOpen(__instance);
        return false;
    }
}
