/*
 * Read-only queries over ChoirState and ChoirPhase for code outside the reducer. They answer which
 * phases play an authored pose, ignore stuns, hold the strike yaw or rest on the shift point, and
 * whether the round is live. They check whether a capture report or kill matches the current
 * capture, and map a phase and elapsed time to an animation clip and normalized time. None of them
 * change state.
 */
using System;

namespace BeldaRa.AI;

internal static partial class ChoirStateReducer
{
    /// <summary>
    /// ClipTime returns this normalized time for SneezeWait.
    /// </summary>
    private const float HeldClipEnd = 0.999999f;

    /// <summary>
    /// Strike uses an authored pose and holds the strike yaw, but does not ignore stuns; the
    /// reducer marks a stunned strike refused instead.
    /// </summary>
    internal static bool UsesAuthoredPose(ChoirPhase phase) => phase == ChoirPhase.Strike
        || phase == ChoirPhase.Devour
        || phase == ChoirPhase.Recover
        || phase == ChoirPhase.Stumble
        || WallMiss(phase)
        || phase == ChoirPhase.SneezeWait
        || phase == ChoirPhase.Sneeze
        || phase == ChoirPhase.Dead;

    internal static bool IgnoresStun(ChoirPhase phase) => phase == ChoirPhase.Devour
        || phase == ChoirPhase.Recover
        || phase == ChoirPhase.Stumble
        || WallMiss(phase)
        || phase == ChoirPhase.SneezeWait
        || phase == ChoirPhase.Sneeze;

    internal static bool HoldsStrikeYaw(ChoirPhase phase) => phase == ChoirPhase.Strike
        || phase == ChoirPhase.Devour
        || phase == ChoirPhase.Recover
        || phase == ChoirPhase.Stumble
        || WallMiss(phase);

    internal static bool RestsOnShift(ChoirPhase phase) => phase == ChoirPhase.Devour
        || phase == ChoirPhase.Recover
        || phase == ChoirPhase.Stumble
        || WallMiss(phase)
        || phase == ChoirPhase.SneezeWait
        || phase == ChoirPhase.Sneeze;

    /// <summary>
    /// Groups the wall-hit miss and its recovery for the phase sets above.
    /// </summary>
    internal static bool WallMiss(ChoirPhase phase) => phase == ChoirPhase.RunWall
        || phase == ChoirPhase.RunRecover;

    internal static bool Eating(ChoirPhase phase) => phase == ChoirPhase.Devour
        || phase == ChoirPhase.Recover;

    /// <summary>
    /// During the ship phase or while loading the round is never live. Once every player is dead,
    /// only Devour keeps it live; otherwise it stays live until the ship leaves.
    /// </summary>
    internal static bool RoundLive(bool inShipPhase, bool newGameIsLoading,
        bool allPlayersDead, bool shipIsLeaving, ChoirPhase phase)
    {
        if (inShipPhase || newGameIsLoading) return false;
        return allPlayersDead ? phase == ChoirPhase.Devour : !shipIsLeaving;
    }

    /// <summary>
    /// Example: with Capture 7 and victim player#2, only slot 2 with capture 7 is accepted. Soldier
    /// victims and capture 0 never match.
    /// </summary>
    internal static bool AcceptCaptureReport(ChoirState state, ulong victimSlot, uint capture)
    {
        return Eating(state.Phase)
            && capture != 0
            && state.Victim == ChoirVictim.Player(victimSlot)
            && state.Capture == capture;
    }

    internal static bool KillPending(ChoirState state) => Eating(state.Phase)
        && state.KillRequested
        && state.Capture != 0
        && !state.Victim.IsNone;

    /// <summary>
    /// During Devour this derives the snap owed from the clock, so a reader between reducer ticks
    /// sees the current count, never less than the stored one.
    /// </summary>
    internal static int EffectiveSnap(ChoirState state, double now)
    {
        if (state.Phase != ChoirPhase.Devour) return state.SnapIndex;
        return Math.Max(ChoirTiming.SnapsAt(now - state.StartedAt), state.SnapIndex);
    }

    /// <summary>
    /// Only horizontal distance counts. Example: origin (0,0,0) and landing (3,0,4) travel 5,
    /// giving a shortfall of −2.5; overshoot is negative.
    /// </summary>
    internal static float StrikeShortfall(ChoirState state, Motion.Vec3 landing)
    {
        var dx = landing.X - state.StrikeOriginX;
        var dz = landing.Z - state.StrikeOriginZ;
        return ChoirTiming.StrikeTravel - (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Roam, Stalk and every unlisted phase, including Dead and Dormant, report untimed.
    /// </summary>
    internal static ChoirClip Clip(ChoirPhase phase, bool moving, bool stalkRun, out bool timed)
    {
        timed = true;
        switch (phase)
        {
            case ChoirPhase.Roam:
                timed = false;
                return moving ? ChoirClip.WalkBase : ChoirClip.Idle;
            case ChoirPhase.Stalk:
                timed = false;
                return moving ? (stalkRun ? ChoirClip.Run : ChoirClip.WalkBase) : ChoirClip.Idle;
            case ChoirPhase.Strike:
                return ChoirClip.Strike;
            case ChoirPhase.Devour:
                return ChoirClip.Devour;
            case ChoirPhase.Recover:
            case ChoirPhase.SneezeWait:
                return ChoirClip.Recover;
            case ChoirPhase.Stumble:
                return ChoirClip.Stumble;
            case ChoirPhase.RunWall:
                return ChoirClip.RunWall;
            case ChoirPhase.RunRecover:
                return ChoirClip.RunRecover;
            case ChoirPhase.Sneeze:
                return ChoirClip.Sneeze;
            default:
                timed = false;
                return ChoirClip.Idle;
        }
    }

    // The sneeze wait has no length of its own, so it holds the last frame of the recover clip.
    internal static float ClipTime(ChoirPhase phase, float elapsed, float duration)
    {
        if (phase == ChoirPhase.SneezeWait) return HeldClipEnd;
        // Example: 0.3 s into a 14-frame Strike (13/30 ≈ 0.433 s) gives about 0.69. A zero
        // duration gives 0.
        return duration > 0 ? Math.Max(0, Math.Min(1, elapsed / duration)) : 0;
    }

    internal static string MissLabel(ChoirMissReason reason)
    {
        // None and any unlisted reason fall to "none".
        return reason switch
        {
            ChoirMissReason.OutsideBox => "outside-box",
            ChoirMissReason.Lateral => "lateral",
            ChoirMissReason.Invalid => "invalid",
            ChoirMissReason.Linecast => "linecast",
            ChoirMissReason.Stunned => "stunned",
            ChoirMissReason.Lost => "lost",
            _ => "none",
        };
    }
}
