/*
 * Pure timing rules for a kill sequence measured in seconds at 30 frames per second. They cover
 * which cues fall between two sampled times, the alpha of a screen fade, when a proximity kill may
 * start, when the host ends a kill, and what the victim side does next. Nothing is stored, so
 * equal inputs give equal answers.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RalraTec;

internal static class BoiledOneKillTimeline
{
    private const float FramesPerSecond = 30f;
    /// <summary>
    /// 150 frames is 5 seconds; HostEndsKill uses it as the hard limit on a kill.
    /// </summary>
    internal const float ClipSeconds = 150f / 30f;
    internal const float SpeakSeconds = 4f / 30f;
    internal const float HeartbeatSeconds = 19f / 30f;
    internal const float HorrorFxSeconds = 109f / 30f;
    internal const float KillPlayerSeconds = 132f / 30f;
    internal const float EndCameraSeconds = 139f / 30f;
    internal const float FadeHoldSeconds = 18f / 30f;
    internal const float FadeClearSeconds = 30f / 30f;
    /// <summary>
    /// Equals FadeHoldSeconds plus FadeClearSeconds (18 + 30 = 48 frames): a full-black hold
    /// followed by a one-second linear clear.
    /// </summary>
    internal const float FadeSeconds = 48f / 30f;
    /// <summary>
    /// Callers pass squared distance, so ProximityKillDue squares this before comparing.
    /// </summary>
    internal const float ProximityMetres = 1.7145001f;
    internal const float ProximityRetrySeconds = 0.5f;

    /// <summary>
    /// Each cue fires when its time lies in the half-open span (previousSeconds, seconds]. For
    /// example, previous 0.1 and seconds 0.2 crosses only Speak at about 0.133. Down at 0 fires
    /// only when previousSeconds is below zero.
    /// </summary>
    internal static BoiledOneKillCues CuesDue(float previousSeconds, float seconds)
    {
        BoiledOneKillCues due = BoiledOneKillCues.None;
        if (Crossed(0f, previousSeconds, seconds)) due |= BoiledOneKillCues.Down;
        if (Crossed(SpeakSeconds, previousSeconds, seconds)) due |= BoiledOneKillCues.Speak;
        if (Crossed(HeartbeatSeconds, previousSeconds, seconds)) due |= BoiledOneKillCues.Heartbeat;
        if (Crossed(HorrorFxSeconds, previousSeconds, seconds)) due |= BoiledOneKillCues.HorrorFx;
        return due;
    }

    internal static float FadeAlpha(float secondsSinceFadeStart)
    {
        // The negated comparison also returns 0 for NaN. At 1.0 s the alpha is (1.6 - 1.0) / 1.0 =
        // 0.6.
        if (!(secondsSinceFadeStart >= 0f) || secondsSinceFadeStart >= FadeSeconds) return 0f;
        if (secondsSinceFadeStart <= FadeHoldSeconds) return 1f;
        return (FadeSeconds - secondsSinceFadeStart) / FadeClearSeconds;
    }

    internal static bool ProximityKillDue(BoiledOnePhase phase, bool isPresent,
        bool targetInShip, float sqrDistanceMetres, float secondsSinceRefusal)
        => phase == BoiledOnePhase.Haunting && isPresent && !targetInShip
            && sqrDistanceMetres <= ProximityMetres * ProximityMetres
            && secondsSinceRefusal >= ProximityRetrySeconds;

    internal static bool HostEndsKill(float seconds, bool targetLost, bool targetInShip)
        => targetLost || targetInShip || seconds >= ClipSeconds;

    internal static BoiledOneVictimStep VictimStep(float seconds, bool killed, bool stillKilling,
        bool playerDead, bool playerControlled, bool playerInShip)
    {
        // Once the player is killed, the abort checks no longer apply; the victim holds until
        // EndCameraSeconds (about 4.63 s) and then finishes.
        if (killed) return seconds >= EndCameraSeconds
            ? BoiledOneVictimStep.Finish : BoiledOneVictimStep.Hold;
        if (!stillKilling || playerDead || !playerControlled || playerInShip)
            return BoiledOneVictimStep.Abort;
        return seconds >= KillPlayerSeconds ? BoiledOneVictimStep.Kill : BoiledOneVictimStep.Hold;
    }

    internal static bool StopsHeldItemAtStart(bool holdToUse, bool inUse, bool releaseActs)
        => holdToUse && inUse && !releaseActs;

    /// <summary>
    /// A cue exactly at previousSeconds is excluded, so calls sharing a boundary fire each cue
    /// once.
    /// </summary>
    private static bool Crossed(float cueSeconds, float previousSeconds, float seconds)
        => previousSeconds < cueSeconds && cueSeconds <= seconds;
}
