/*
 * Pure checks that decide whether a catch may start and whether a caught player has gone.
 */
using UnityEngine;

namespace SydeRio;

internal static class HuntCatchRules
{
    internal const float ReleaseSeconds = 0.3f;
    internal const float RecatchGraceSeconds = 2f;
    // The length of the Jumpscare clip, which is the catch's animation length.
    internal static float JumpscareSeconds => HuntGait.ClipLength(HuntClip.Jumpscare);

    /// <summary>
    /// The horizontal distance is held to CatchReach, and the vertical distance to the standing
    /// height even while crouched.
    /// </summary>
    internal static bool CanBegin(
        LocustState state, bool stunned, bool catchInProgress, bool victimAlive, bool victimJustReleased,
        bool victimTargetable, float horizontalDistance, float verticalDistance, in HuntBody body)
    {
        return (state == LocustState.Roam || state == LocustState.Chase) &&
               !stunned && !catchInProgress && victimAlive && !victimJustReleased && victimTargetable &&
               horizontalDistance <= body.CatchReach && verticalDistance <= body.StandHeight;
    }

    /// <summary>
    /// A player who is neither controlled nor dead counts as gone; a dead player does not.
    /// </summary>
    internal static bool VictimLeft(bool isPlayerControlled, bool isPlayerDead) => !isPlayerControlled && !isPlayerDead;
}
