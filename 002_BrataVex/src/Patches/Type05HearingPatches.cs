/*
 * Feeds in-game noises to the robot's hearing through Harmony patches on player, shovel, shotgun,
 * landmine and flashlight methods. Each patch reads the static listener at call time, so it is
 * inert until a listener exists. Player noises pass a source kind, the player, a world position
 * and crouch and sprint flags. Dropped items also pass their network object id. The shovel patches
 * are applied only when their HarmonyPrepare can read NGO's RPC stage field.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using BrataVex.World;

namespace BrataVex.Patches;

// The in-world noises the hearing model listens to. Each patch hands its noise to
// Type05AI.NoiseMind (Type05AI.Listening for explosions) and does nothing while that is null.
[HarmonyPatch(typeof(PlayerControllerB))]
static class Type05PlayerHearingPatches
{
    [HarmonyPatch(nameof(PlayerControllerB.PlayFootstepSound))]
    [HarmonyPostfix]
    static void PlayFootstepSoundPostfix(PlayerControllerB __instance)
    {
        Type05AI mind = Type05AI.NoiseMind;
        if (mind == null)
            return;

        // The owning client reads its own sprint flag. For other players, sprinting is inferred
        // from the "Sprinting" tag on body animator layer 0.
        bool sprinting = __instance.IsOwner
            ? __instance.isSprinting
            : __instance.playerBodyAnimator.GetCurrentAnimatorStateInfo(0).IsTag("Sprinting");

        mind.HearPlayer(Type05NoiseSource.Footstep, __instance, __instance.transform.position, __instance.isCrouching, sprinting);
    }

    [HarmonyPatch(nameof(PlayerControllerB.PlayHitGroundAudio))]
    [HarmonyPostfix]
    static void PlayHitGroundAudioPostfix(PlayerControllerB __instance, bool hitHard)
    {
        Type05AI mind = Type05AI.NoiseMind;
        // Only hard landings count; soft landings are ignored.
        if (mind == null || !hitHard)
            return;

        mind.HearPlayer(Type05NoiseSource.HardLanding, __instance, __instance.transform.position, __instance.isCrouching, false);
    }

    [HarmonyPatch(nameof(PlayerControllerB.SetObjectAsNoLongerHeld))]
    [HarmonyPostfix]
    static void SetObjectAsNoLongerHeldPostfix(PlayerControllerB __instance, GrabbableObject dropObject)
    {
        Type05AI mind = Type05AI.NoiseMind;
        // Only items with a drop sound are heard. The position is targetFloorPosition converted
        // from the parent's local space to world space, which is where the item lands rather than
        // where the player stands.
        if (mind == null || dropObject == null || dropObject.itemProperties == null || dropObject.itemProperties.dropSFX == null)
            return;

        mind.HearPlayer(
            Type05NoiseSource.DroppedItem,
            __instance,
            dropObject.transform.parent.TransformPoint(dropObject.targetFloorPosition),
            false,
            false,
            dropObject.NetworkObjectId);
    }
}

// A shovel hit is heard only in the stage that executes the RPC. When the installed NGO version
// no longer exposes the stage field, these patches stand down with one log line.
[HarmonyPatch(typeof(Shovel))]
static class Type05ShovelHearingPatches
{
    /// <summary>
    /// Both names are resolved by reflection at runtime; the enum member is parsed by its name, not
    /// a fixed number.
    /// </summary>
    const string StageField = "__rpc_exec_stage";
    const string ExecuteStage = "Execute";

    /// <summary>
    /// Caches the outcome so repeated Prepare calls do the reflection and logging only once.
    /// </summary>
    static bool _prepared;
    static AccessTools.FieldRef<NetworkBehaviour, int> _stage;
    static int _execute;

    [HarmonyPrepare]
    static bool Prepare()
    {
        if (_prepared)
            return _stage != null;

        _prepared = true;
        FieldInfo field = typeof(NetworkBehaviour).GetField(StageField, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Anything other than an enum field is treated as unreadable and sets the failure text
        // used in the warning.
        string failure = field == null || !field.FieldType.IsEnum ? "no such enum field" : null;
        if (failure == null)
        {
            try
            {
                _execute = Convert.ToInt32(Enum.Parse(field.FieldType, ExecuteStage));
                // The enum field is read through an int field reference and compared with the
                // parsed Execute value converted to int. Any exception here is caught and kept as
                // the failure reason.
                _stage = AccessTools.FieldRefAccess<NetworkBehaviour, int>(field);
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
        }

        if (_stage == null)
            Plugin.Log.LogWarning($"[Type05] hearing: NetworkBehaviour.{StageField} cannot be read ({failure}); shovel hits are not heard this session.");

        // Returning false tells Harmony to skip every patch in this class.
        return _stage != null;
    }

    [HarmonyPatch(nameof(Shovel.HitShovelServerRpc))]
    [HarmonyPrefix]
    static void HitShovelServerRpcPrefix(Shovel __instance)
    {
        Type05AI mind = Type05AI.NoiseMind;
        // Matching the Execute stage means only the executing pass of the RPC reports a hit. The
        // prefix returns void, so the original always runs.
        if (mind == null || _stage(__instance) != _execute)
            return;

        PlayerControllerB holder = __instance.playerHeldBy;
        // The noise is placed at the holder, not at the point the shovel struck.
        if (holder != null)
            mind.HearPlayer(Type05NoiseSource.ShovelHit, holder, holder.transform.position, false, false);
    }
}

[HarmonyPatch(typeof(ShotgunItem))]
static class Type05ShotgunHearingPatches
{
    // A shot is heard when a player, not an enemy, holds the gun.
    [HarmonyPatch(nameof(ShotgunItem.ShootGun))]
    [HarmonyPostfix]
    static void ShootGunPostfix(ShotgunItem __instance)
    {
        Type05AI mind = Type05AI.NoiseMind;
        if (mind == null)
            return;

        PlayerControllerB holder = __instance.playerHeldBy;
        // A held-by-enemy gun is skipped even when playerHeldBy is set.
        if (holder != null && !__instance.isHeldByEnemy)
            mind.HearPlayer(Type05NoiseSource.Shotgun, holder, holder.transform.position, false, false);
    }
}

// Explosions go through Landmine.SpawnExplosion; only those with a large enough damage range are heard.
[HarmonyPatch(typeof(Landmine))]
static class Type05ExplosionHearingPatches
{
    [HarmonyPatch(nameof(Landmine.SpawnExplosion))]
    [HarmonyPostfix]
    static void SpawnExplosionPostfix(Vector3 explosionPosition, float damageRange)
    {
        // Explosions use Listening rather than NoiseMind, and only those whose damage range
        // reaches the tuning threshold are passed on.
        Type05AI mind = Type05AI.Listening;
        if (mind != null && damageRange >= Type05BodyTuning.Metres(64f))
            mind.HearExplosion(explosionPosition);
    }
}

[HarmonyPatch(typeof(FlashlightItem))]
static class Type05FlashlightHearingPatches
{
    [HarmonyPatch(nameof(FlashlightItem.ItemActivate))]
    [HarmonyPostfix]
    static void ItemActivatePostfix(FlashlightItem __instance)
    {
        // No on/off state is checked, so every activation of the flashlight, in either direction,
        // is reported.
        Type05AI mind = Type05AI.NoiseMind;
        if (mind == null)
            return;

        PlayerControllerB holder = __instance.playerHeldBy;
        if (holder != null)
            mind.HearPlayer(Type05NoiseSource.Flashlight, holder, holder.transform.position, false, false);
    }
}
