using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DalteBex.World;

/// <summary>
/// The player's look as the game keeps it: body yaw on the player's body transform, camera pitch
/// ("camera up") in a private field, and the timer that decides when the look is sent to others.
/// </summary>
internal static class PlayerLook
{
    private static readonly AccessTools.FieldRef<PlayerControllerB, float>? CameraUp = TryField("cameraUp");
    private static readonly AccessTools.FieldRef<PlayerControllerB, float>? SendInterval = TryField("updatePlayerLookInterval");
    private static bool _warned;

    internal static Transform BodyOf(PlayerControllerB player)
    {
        return player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
    }

    /// <summary>True when something other than the player's own look moved the camera since the sample.</summary>
    internal static bool CameraMovedByAnotherOwner(Transform camera, Vector3 sampledLocalPosition)
    {
        return (camera.localPosition - sampledLocalPosition).sqrMagnitude > 0.0001f;
    }

    internal static bool TryReadCameraUp(PlayerControllerB player, ManualLogSource? log, out float cameraUp)
    {
        cameraUp = 0f;
        if (CameraUp == null)
        {
            Warn(log);
            return false;
        }

        cameraUp = CameraUp(player);
        return true;
    }

    internal static void WriteCameraUp(PlayerControllerB player, ManualLogSource? log, float cameraUp)
    {
        if (CameraUp == null)
        {
            Warn(log);
            return;
        }

        CameraUp(player) = cameraUp;
    }

    /// <summary>Makes the next look update go out at once, so others see the pulled look.</summary>
    internal static void InvalidateSentLook(PlayerControllerB player, ManualLogSource? log)
    {
        if (SendInterval == null)
        {
            Warn(log);
            return;
        }

        SendInterval(player) = float.MaxValue;
    }

    private static AccessTools.FieldRef<PlayerControllerB, float>? TryField(string name)
    {
        try
        {
            return AccessTools.Field(typeof(PlayerControllerB), name) != null
                ? AccessTools.FieldRefAccess<PlayerControllerB, float>(name)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void Warn(ManualLogSource? log)
    {
        if (_warned)
        {
            return;
        }

        _warned = true;
        log?.LogWarning("[Moder] The player's look fields were not found; hypnosis reads the camera instead.");
    }
}

/// <summary>Hypnosis resists the local player's mouse look.</summary>
[HarmonyPatch(typeof(PlayerControllerB), "CalculateNormalLookingInput")]
internal static class PlayerLookInputPatch
{
    private static void Prefix(PlayerControllerB __instance, ref Vector2 inputVector)
    {
        ModerHypnosisController.ScaleLocalLookInput(__instance, ref inputVector);
    }
}
