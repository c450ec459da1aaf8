using System;

namespace SelroDor;

/// <summary>
/// The Crestfowl's reaction to the things a passer-by may actually do,
/// kept pure so the behaviour is decided once and both sides obey the same
/// answer.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>Wary holding: a still crouch, or (with the toggle on) a still
/// scrap hold inside the band, is acceptance.</item>
/// <item>Disruption: a hit, sprinting at it, or standing inside personal
/// space is hostility.</item>
/// <item>Offering acceptance: a scrap item set down close by starts an
/// inspection that must run its clock.</item>
/// <item>Deliberate loudness: a raised voice inside range counts as the
/// noise it is.</item>
/// <item>Reading a threat: a closing sprint, or standing close to a
/// displaying bird, is a rush.</item>
/// </list>
/// </remarks>
internal static class CrestfowlCalmLogic
{
    /// <summary>
    /// Whether the Crestfowl may be mounted in this state.
    /// </summary>
    internal static bool CanMountState(CrestfowlState state)
    {
        // ThreatDisplay is mountable along with the three calm states. Every other state refuses a
        // mount.
        switch (state)
        {
            case CrestfowlState.WildRoam:
            case CrestfowlState.InspectOffering:
            case CrestfowlState.PostRideSettle:
            case CrestfowlState.ThreatDisplay:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Whether this tick is wary holding: close, still, and deliberately
    /// restrained, a crouch or a still scrap hold behind the toggle.
    /// </summary>
    internal static bool IsWaryHold(bool crouching, bool holdingScrap, float planarSpeed, float distance,
        in CalmSettings settings)
    {
        // Both band ends are inclusive. Outside the band neither pose counts, so a player
        // crouching closer than WaryMinRange is not wary holding.
        if (distance < settings.WaryMinRange || distance > settings.WaryMaxRange)
            return false;
        if (crouching && planarSpeed <= settings.StillSpeed)
            return true;
        // A still scrap hold counts only with offerings switched on. It passes the same
        // still-speed test as a crouch.
        return settings.ScrapOfferingEnabled && holdingScrap && planarSpeed <= settings.StillSpeed;
    }

    /// <summary>
    /// Whether this tick counts as disruption: a hit, a sprint inside the
    /// disrupt range, or standing inside personal space.
    /// </summary>
    internal static bool IsDisruption(bool hitBird, bool sprinting, bool crouching, float distance,
        in CalmSettings settings)
    {
        // A hit counts at any distance, crouched or not.
        if (hitBird)
            return true;
        if (sprinting && distance < settings.DisruptRange)
            return true;
        // Crouching exempts only the personal-space rule. A crouched sprint inside the disrupt
        // range still counts as disruption.
        return !crouching && distance < settings.PersonalSpace;
    }

    /// <summary>
    /// Whether an item should start an offering: a scrap item lying on the
    /// ground outside the ship and the facility, not held, pocketed or
    /// deactivated, close by.
    /// </summary>
    internal static bool IsOffering(bool isScrap, bool held, bool pocketed, bool inShipRoom, bool inFactory,
        bool hasHitGround, bool deactivated, float distance, in CalmSettings settings)
    {
        // Every condition must hold, and the range test is inclusive. With offerings switched off,
        // no item ever starts an inspection.
        return settings.ScrapOfferingEnabled
            && isScrap && !held && !pocketed && !inShipRoom && !inFactory
            && hasHitGround && !deactivated && distance <= settings.OfferingRange;
    }

    /// <summary>
    /// Whether the inspection has run its clock.
    /// </summary>
    internal static bool InspectionDone(float inspectedSeconds, in CalmSettings settings)
    {
        return inspectedSeconds >= settings.InspectSeconds;
    }

    /// <summary>
    /// The post-ride settle length for the controller to set when the ride
    /// ends, never negative.
    /// </summary>
    internal static float StartSettle(in CalmSettings settings)
    {
        // A negative configured length becomes 0, so the first SettleExpired check already reports
        // the settle as over.
        return Math.Max(0f, settings.PostRideSettleSeconds);
    }

    /// <summary>
    /// One tick of the settle clock: counted down by <paramref name="dt"/>;
    /// a non-positive step leaves it untouched.
    /// </summary>
    internal static float TickSettle(float remainingSeconds, float dt)
    {
        // The !(dt > 0f) form rejects a NaN step as well as zero and negative steps.
        if (!(dt > 0f))
            return remainingSeconds;
        // The result is not floored at zero and may go negative, which SettleExpired treats as
        // expired.
        return remainingSeconds - dt;
    }

    /// <summary>
    /// Whether the settle clock ran out and the Crestfowl may wander again.
    /// </summary>
    internal static bool SettleExpired(float remainingSeconds)
    {
        return remainingSeconds <= 0f;
    }

    /// <summary>
    /// Codec: a 0..1 calm progress quantized to one byte.
    /// </summary>
    internal static byte ToCalmByte(float progress)
    {
        // Out-of-range progress is clamped first. For example 0.5 gives 127.5, which rounds to
        // even 128 and decodes as about 0.502. One step is about 0.0039.
        float clamped = progress < 0f ? 0f : (progress > 1f ? 1f : progress);
        return (byte)Math.Round(clamped * 255f);
    }

    /// <summary>
    /// Codec: back from the byte.
    /// </summary>
    internal static float FromCalmByte(byte value)
    {
        // 0 and 255 decode to exactly 0 and 1.
        return value / 255f;
    }

    /// <summary>
    /// The reaction a raised voice earns: a display from a calm state, flight
    /// from one already displaying, nothing when too quiet, too far or
    /// switched off.
    /// </summary>
    internal static AngerReaction OnLoudVoice(CrestfowlState state, float loudness, float distance,
        in AngerSettings settings)
    {
        // Loudness, range and the switch must all pass, and both thresholds are inclusive.
        if (settings.VoiceAngersIt && loudness >= settings.VoiceAngerLoudness && distance <= settings.VoiceAngerRange)
        {
            // Any state not listed here falls through to Ignore.
            switch (state)
            {
                case CrestfowlState.WildRoam:
                case CrestfowlState.InspectOffering:
                case CrestfowlState.PostRideSettle:
                    return AngerReaction.ThreatDisplay;
                case CrestfowlState.ThreatDisplay:
                    return AngerReaction.Flee;
            }
        }

        return AngerReaction.Ignore;
    }

    /// <summary>
    /// Whether the measured planar speed counts as sprinting.
    /// </summary>
    internal static bool IsSprinting(float planarSpeed, in AngerSettings settings)
    {
        // Inclusive, so moving at exactly SprintSpeed counts as sprinting.
        return planarSpeed >= settings.SprintSpeed;
    }

    /// <summary>
    /// Whether this tick counts as a rush: a sprint that closed the gap
    /// inside the rush range, or, during a display, standing inside personal
    /// space.
    /// </summary>
    internal static bool IsRush(bool sprinting, bool crouching, float distanceNow, float distanceHalfSecondAgo,
        CrestfowlState state, in AngerSettings settings)
    {
        // During a display, a standing player inside personal space is a rush even when still.
        // Otherwise the display falls through to the sprint test. States outside these four are
        // never a rush.
        switch (state)
        {
            case CrestfowlState.ThreatDisplay:
                if (!crouching && distanceNow < settings.PersonalSpace)
                    return true;
                break;
            case CrestfowlState.WildRoam:
            case CrestfowlState.InspectOffering:
            case CrestfowlState.PostRideSettle:
                break;
            default:
                return false;
        }

        // The difference is how far the player closed in the last half second. For example 8 m
        // down to 5 m closes 3 m, which counts when RushClosingMetres is at most 3 and 5 m is
        // within RushRange. Backing away gives a negative value and never counts.
        return sprinting
            && distanceHalfSecondAgo - distanceNow >= settings.RushClosingMetres
            && distanceNow <= settings.RushRange;
    }

    /// <summary>
    /// The reaction a rush earns: a display from a calm state, flight from
    /// one already displaying.
    /// </summary>
    internal static AngerReaction OnRush(CrestfowlState state)
    {
        // This is the same escalation as OnLoudVoice without its gates: a second provocation
        // during a display becomes flight.
        switch (state)
        {
            case CrestfowlState.ThreatDisplay:
                return AngerReaction.Flee;
            case CrestfowlState.WildRoam:
            case CrestfowlState.InspectOffering:
            case CrestfowlState.PostRideSettle:
                return AngerReaction.ThreatDisplay;
            default:
                return AngerReaction.Ignore;
        }
    }
}
