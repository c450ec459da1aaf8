/*
 * Decides whether a noise reaches a listener and where the listener places it. Range and CanHear
 * settle audibility, with walls shrinking the usable range by noise kind. RawHeardPosition then
 * scatters the true source by an error that grows with distance and reports whether it moved it.
 * ChooseClue may swap that scattered point for a navigation point. HitClue and KeepsRunningSearch
 * supply the clue after being hit and the test for whether a search continues.
 */
using System;

namespace BrataVex;

internal static class Type05Hearing
{
    /// <summary>
    /// Voice and gunfire use fixed ranges from settings whatever the loudness; every other kind
    /// scales HearingRange by loudness, so a HearingRange of 20 and loudness 0.55 gives 11.
    /// </summary>
    public static float Range(float loudness, Type05RangeKind kind, in Type05SensesSettings settings)
    {
        return kind switch
        {
            Type05RangeKind.Voice => settings.VoiceHearingRange,
            Type05RangeKind.Gunfire => settings.GunfireHearingRange,
            _ => settings.HearingRange * loudness,
        };
    }

    public static bool CanHear(float loudness, Type05RangeKind kind, bool extra, float distance, bool wallBlocked, in Type05SensesSettings settings)
    {
        // Silent noises, extra noises while ExtraNoises is off, and voices when the voice range is
        // not positive are rejected before any range is computed.
        if (loudness <= 0f || (extra && !settings.ExtraNoises) ||
            (kind == Type05RangeKind.Voice && settings.VoiceHearingRange <= 0f))
        {
            return false;
        }

        float range = Range(loudness, kind, in settings);
        // Behind a wall, gunfire keeps 70% of its range and every other kind 45%: a range of 11
        // shrinks to 4.95, so a blocked noise at distance 5 is missed.
        float wallFactor = kind == Type05RangeKind.Gunfire ? 0.7f : 0.45f;
        return distance < range && (!wallBlocked || distance < range * wallFactor);
    }

    public static Type05HitEvidence HitEvidence(bool depletes, bool attackerVisible)
    {
        if (depletes)
        {
            return Type05HitEvidence.None;
        }

        return attackerVisible ? Type05HitEvidence.Seen : Type05HitEvidence.Heard;
    }

    public static Type05Point HitClue(Type05Point robotFeet, float aimX, float aimZ)
    {
        float length = MathF.Sqrt(aimX * aimX + aimZ * aimZ);
        // A zero or non-finite aim length would make the division below meaningless, so the clue
        // falls back to the robot's feet.
        if (length <= 0f || !float.IsFinite(length))
        {
            return robotFeet;
        }

        // The step is scaled to a fixed length of 1.143 against the aim direction on the XZ plane,
        // keeping Y. An aim of (3, 4) has length 5, so the clue sits 0.6858 and 0.9144 back from
        // the feet.
        float back = 1.143f / length;
        return new Type05Point(robotFeet.X - aimX * back, robotFeet.Y, robotFeet.Z - aimZ * back);
    }

    public static Type05Point VoicePosition(Type05Point speakerFeet, Type05Point speakerCamera)
    {
        return speakerFeet;
    }

    public static Type05Point RawHeardPosition(
        Type05Point listenerFeet,
        Type05Point source,
        float range,
        in Type05SensesSettings settings,
        Random random,
        out bool offset)
    {
        offset = false;
        if (!settings.SoundClues)
        {
            return source;
        }

        float distance = Type05Point.Distance(listenerFeet, source);
        // The error is the distance-to-range ratio, clamped to 0..1, times 15% of the distance
        // capped at Metres(120). A source at half the range is off by 7.5% of its distance.
        float error = Math.Clamp(distance / Math.Max(Type05BodyTuning.Metres(1f), range), 0f, 1f) *
            Math.Min(Type05BodyTuning.Metres(120f), 0.15f * distance);
        // Small errors are discarded, so nearby sounds are placed exactly and offset stays false.
        if (error < Type05BodyTuning.Metres(8f))
        {
            return source;
        }

        // The error is applied in a random direction on the horizontal plane; height is kept.
        float angle = (float)(random.NextDouble() * (Math.PI * 2d));
        offset = true;
        return new Type05Point(source.X + MathF.Cos(angle) * error, source.Y, source.Z + MathF.Sin(angle) * error);
    }

    public static Type05Point ChooseClue(Type05Point truePosition, bool offset, bool navFound, Type05Point navPoint)
    {
        // The navigation point replaces the true position only for a scattered clue, and only when
        // the two heights are within Metres(48).
        return offset && navFound && Math.Abs(navPoint.Y - truePosition.Y) < Type05BodyTuning.Metres(48f) ? navPoint : truePosition;
    }

    public static bool KeepsRunningSearch(bool inspecting, bool routedWalk, IType05SearchWorld world, Type05Point robotFeet, Type05Point clue)
    {
        // Only an inspecting or routed robot is affected, and only when PathLength reports false
        // for the clue.
        return (inspecting || routedWalk) && !world.PathLength(robotFeet, clue, out _);
    }
}
