/*
 * Harmony patches on PlayerControllerB that, while a possession lock holds, block the local
 * worker's own actions and hand movement and look to the lock. Each action prefix asks
 * LocalPlayerIsPossessed and returns false to skip the game's method. The Update and LateUpdate
 * postfixes instead identify the victim through VictimRpc.IsVictimLocal and call the lock's drive
 * methods after the game's own work each frame.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using ObnoTec.Shared;
using PriveZa.AI;

namespace PriveZa.Patches;

/// <summary>
///     Locks the local possessed worker out of jumping, crouching, interacting, emoting,
///     dropping and using held items, and drives the puppet's movement and look while the
///     possession lock holds.
/// </summary>
[HarmonyPatch]
internal static class PossessionInputPatches
{
    private static bool LocalPlayerIsPossessed(PlayerControllerB player)
    {
        // The LiveCount check returns first, so with no Passenger alive no component lookup runs
        // on every input.
        if (PoltergeistAI.LiveCount == 0) return false;
        if (player == null || GameNetworkManager.Instance == null) return false;
        // Only the local controller is blocked; other players' copies run their methods unchanged.
        if (player != GameNetworkManager.Instance.localPlayerController) return false;

        PoltergeistPossessionLock held = player.GetComponent<PoltergeistPossessionLock>();
        // A missing component, or one whose Holds is false, lets input through.
        return held != null && held.Holds;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    [HarmonyPrefix]
    private static bool JumpPerformedPrefix(PlayerControllerB __instance)
    {
        // A false return from a Harmony prefix skips the original, so the jump never starts.
        return !LocalPlayerIsPossessed(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
    [HarmonyPrefix]
    private static bool CrouchPerformedPrefix(PlayerControllerB __instance)
    {
        return !LocalPlayerIsPossessed(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), "ClickHoldInteraction")]
    [HarmonyPrefix]
    private static bool ClickHoldInteractionPrefix(PlayerControllerB __instance)
    {
        if (!LocalPlayerIsPossessed(__instance)) return true;
        // Release the held interaction so the worker cannot keep working.
        __instance.isHoldingInteract = false;
        // Returning false skips the game's ClickHoldInteraction for this call.
        return false;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
    [HarmonyPrefix]
    private static bool InteractPerformedPrefix(PlayerControllerB __instance)
    {
        return !LocalPlayerIsPossessed(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.PerformEmote))]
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

    // Priority.First so the held item is not used before this prefix runs.
    [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    private static bool ActivateItemPerformedPrefix(PlayerControllerB __instance)
    {
        return !LocalPlayerIsPossessed(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(PlayerControllerB __instance)
    {
        if (PoltergeistAI.LiveCount == 0 || __instance == null) return;
        // Both postfixes do nothing unless VictimRpc reports this controller as the local victim.
        if (!VictimRpc.IsVictimLocal(__instance)) return;

        PoltergeistPossessionLock held = __instance.GetComponent<PoltergeistPossessionLock>();
        // Movement is driven only while Holds is true, after the game's Update has already run.
        if (held != null && held.Holds)
            held.DrivePuppetMovement();
    }

    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    [HarmonyPostfix]
    private static void LateUpdatePostfix(PlayerControllerB __instance)
    {
        if (PoltergeistAI.LiveCount == 0 || __instance == null) return;
        if (!VictimRpc.IsVictimLocal(__instance)) return;

        PoltergeistPossessionLock held = __instance.GetComponent<PoltergeistPossessionLock>();
        if (held == null) return;

        // Unconditional: a lock that ended this frame must not leave the offset behind.
        held.RemoveSceneCameraOffset();
        // Look is driven after the offset is removed and after the game's LateUpdate, and only
        // while the lock still holds.
        if (held.Holds) held.DrivePuppetLook();
    }
}
