using System;

namespace SelroDor;

/// <summary>
/// Tuning for the wild state machine — a struct with fields rather than the
/// bundle config, so a test builds one with a C# initializer and no config
/// system.
/// </summary>
internal struct WildSettings
{
    /// <summary>
    /// The forward-cone spot range, in metres.
    /// </summary>
    internal float SightRange;

    /// <summary>
    /// Half the spot cone angle in degrees.
    /// </summary>
    internal float SightHalfAngle;

    /// <summary>
    /// The omni-directional proximity radius, in metres.
    /// </summary>
    internal float ProximityRange;

    /// <summary>
    /// The planar speed at which a player inside the proximity radius is
    /// noticed from any side.
    /// </summary>
    internal float BehindSpookSpeed;

    /// <summary>
    /// The close range in metres inside which a standing player is noticed
    /// from any side at any speed.
    /// </summary>
    internal float BehindCloseRange;

    /// <summary>
    /// The raised-voice noise threshold on the 0..1 loudness scale.
    /// </summary>
    internal float NoiseLoudness;

    /// <summary>
    /// The noise detection range.
    /// </summary>
    internal float NoiseRange;

    /// <summary>
    /// How long the threat display holds on an unmoving threat before the
    /// Crestfowl flees, in seconds.
    /// </summary>
    internal float ThreatDisplaySeconds;

    /// <summary>
    /// Beyond this range the display holds without running its flee clock.
    /// </summary>
    internal float EscalateRange;

    /// <summary>
    /// A standing threat inside this range escalates the display.
    /// </summary>
    internal float PersonalSpace;

    /// <summary>
    /// A threat going farther than this stands the Crestfowl down — it
    /// relaxes and resumes.
    /// </summary>
    internal float StandDownRange;

    /// <summary>
    /// A display on a threat that is no longer seen stands down once out of
    /// sight this long, in seconds. A hidden threat is not a flight trigger.
    /// </summary>
    internal float StandDownLostSightSeconds;

    /// <summary>
    /// Planar range inside which an attack can land on a chased target.
    /// </summary>
    internal float AttackRange;

    /// <summary>
    /// Maximum vertical target difference an attack can reach.
    /// </summary>
    internal float AttackVerticalReach;

    /// <summary>
    /// Seconds between successful wild attacks.
    /// </summary>
    internal float AttackCooldownSeconds;

    /// <summary>
    /// Distance within which an attacker keeps chasing its target after an
    /// attack.
    /// </summary>
    internal float ReengageRange;

    /// <summary>
    /// Distance beyond which an aggro chase is dropped.
    /// </summary>
    internal float ChaseLeashRange;

    /// <summary>
    /// Seconds without target visibility before an aggro chase ends.
    /// </summary>
    internal float ChaseLostSightSeconds;

    /// <summary>
    /// The loudness at or above which a commotion startles the Crestfowl.
    /// </summary>
    internal float StartleLoudness;

    /// <summary>
    /// The startle radius.
    /// </summary>
    internal float StartleRange;

    /// <summary>
    /// The ground flee speed in m/s.
    /// </summary>
    internal float FleeSpeed;

    /// <summary>
    /// The flee's hard cap in seconds.
    /// </summary>
    internal float FleeDurationSeconds;

    /// <summary>
    /// Once a pathed flee reaches its goal, this distance from the threat
    /// ends it.
    /// </summary>
    internal float FleeSafeDistance;

    /// <summary>
    /// The default amplitudes.
    /// </summary>
    internal static readonly WildSettings Default = new WildSettings
    {
        SightRange = 12f,
        SightHalfAngle = 65f,
        ProximityRange = 5f,
        BehindSpookSpeed = 3.5f,
        BehindCloseRange = 2.2f,
        NoiseLoudness = 0.7f,
        NoiseRange = 16f,
        ThreatDisplaySeconds = 1.8f,
        EscalateRange = 10f,
        PersonalSpace = 2.4f,
        StandDownRange = 15f,
        StandDownLostSightSeconds = 4f,
        AttackRange = 2.6f,
        AttackVerticalReach = 1.8f,
        AttackCooldownSeconds = 0.9f,
        ReengageRange = 20f,
        ChaseLeashRange = 32f,
        ChaseLostSightSeconds = 6f,
        StartleLoudness = 0.9f,
        StartleRange = 14f,
        FleeSpeed = 9.5f,
        FleeDurationSeconds = 5.5f,
        FleeSafeDistance = 24f,
    };
}

/// <summary>
/// The Crestfowl's wild-state sensory gates and the threat display's end
/// evaluation — kept pure so tests pin them without the native types:
/// line-of-sight, noise, the display / stand-down / flee clocks, and the
/// attack and chase checks.
/// </summary>
internal static class CrestfowlWildLogic
{
    /// <summary>
    /// Length of one attack animation, in seconds.
    /// </summary>
    internal const float AttackSeconds = 0.85f;

    /// <summary>
    /// The beat inside <see cref="AttackSeconds"/> where the glide becomes a peck.
    /// </summary>
    internal const float AttackHitSeconds = 0.32f;

    /// <summary>
    /// Whether one wild perception pass notices the player: within sight
    /// range inside the forward cone with a clear line, or, from any side,
    /// inside the proximity radius when moving at the spook speed or
    /// standing within the close range.
    /// </summary>
    internal static bool Notices(bool targetable, float distance, float angleFromForward,
        bool lineOfSight, bool crouching, float planarSpeed, in WildSettings settings)
    {
        // An untargetable player is never noticed by any route.
        if (!targetable)
            return false;

        // The cone test needs line of sight. A 65-degree half-angle makes a 130-degree cone.
        if (lineOfSight && distance <= settings.SightRange && angleFromForward <= settings.SightHalfAngle)
            return true;

        // The proximity routes ignore line of sight and facing.
        if (distance <= settings.ProximityRange)
        {
            // Speed spooks even a crouching player, for example one 4 m away moving at 3.5 m/s
            // under the defaults.
            if (planarSpeed >= settings.BehindSpookSpeed)
                return true;
            // A crouching player moving below the spook speed is never noticed this way, even
            // right beside the bird.
            if (!crouching && distance < settings.BehindCloseRange)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether a noise applies at a distance: loud enough, close enough.
    /// </summary>
    internal static bool HearsNoise(float loudness, float distance, in WildSettings settings)
    {
        // Both thresholds are inclusive.
        return loudness >= settings.NoiseLoudness && distance <= settings.NoiseRange;
    }

    /// <summary>
    /// Whether a commotion startles on its own: loud enough and within the
    /// startle radius.
    /// </summary>
    internal static bool Startles(float loudness, float distance, in WildSettings settings)
    {
        // Under the defaults a startle needs 0.9 loudness within 14 m, stricter than the 0.7
        // within 16 m a noise needs.
        return loudness >= settings.StartleLoudness && distance <= settings.StartleRange;
    }

    /// <summary>
    /// One tick's threat-display end evaluation, advancing the caller's
    /// warned timer: stand down when the threat is sheltered, out of range,
    /// or out of sight too long; escalate when the bird is cornered or the
    /// threat stands inside personal space; flee from a rush; hold beyond
    /// the escalate range; otherwise run the clock (paused by wary holding)
    /// and flee once it is full.
    /// </summary>
    internal static ThreatVerdict TickThreat(ref float warnedSeconds, bool waryHold, bool rushing,
        bool cornered, bool crouching, bool sheltered, float distance,
        float lostSightSeconds, float dt, in WildSettings settings)
    {
        // Stand-down is checked first, so shelter, distance or lost sight ends the display even
        // during a rush or inside personal space.
        if (sheltered || distance > settings.StandDownRange
            || lostSightSeconds >= settings.StandDownLostSightSeconds)
            return ThreatVerdict.StandDown;
        // Escalation wins over a rush. Crouching exempts only personal space, not being cornered.
        if (cornered || (!crouching && distance < settings.PersonalSpace))
            return ThreatVerdict.Escalate;
        // A rush flees at once, without running the clock.
        if (rushing)
            return ThreatVerdict.Flee;
        // Beyond the escalate range the clock neither runs nor resets. Under the defaults that is
        // between 10 and 15 m.
        if (distance > settings.EscalateRange)
            return ThreatVerdict.Hold;

        // The timer is only ever increased here, so resetting it is the caller's job. Time warned
        // before a wary pause still counts afterwards.
        if (!waryHold && dt > 0f)
            warnedSeconds += dt;

        // For example 1.8 s at dt 0.1 takes 18 ticks without wary holding inside the escalate
        // range.
        return warnedSeconds >= settings.ThreatDisplaySeconds
            ? ThreatVerdict.Flee : ThreatVerdict.Hold;
    }

    /// <summary>
    /// Ends a wild flee: the duration cap, or a safe distance once a pathed
    /// flee has reached its goal.
    /// </summary>
    internal static bool EndsFlee(float elapsedSeconds, float distanceFromThreat, bool arrivedAtGoal,
        in WildSettings settings)
    {
        // The cap ends the flee even when the goal was never reached.
        if (elapsedSeconds >= settings.FleeDurationSeconds)
            return true;
        // Reaching the goal while still close to the threat keeps the flee running until the cap.
        return arrivedAtGoal && distanceFromThreat >= settings.FleeSafeDistance;
    }

    /// <summary>
    /// Whether a wild aggro bird may attack its target: close enough planar,
    /// close enough vertically, in line of sight, and off cooldown.
    /// </summary>
    internal static bool CanAttack(float planarDistance, float verticalDifference, bool lineOfSight,
        float secondsSinceLastAttack, in WildSettings settings)
    {
        // A target above and a target below the bird are treated alike.
        float verticalDistance = verticalDifference < 0f ? -verticalDifference : verticalDifference;
        // All limits are inclusive. Under the defaults two attacks land at least 0.9 s apart.
        return lineOfSight
            && planarDistance <= settings.AttackRange
            && verticalDistance <= settings.AttackVerticalReach
            && secondsSinceLastAttack >= settings.AttackCooldownSeconds;
    }

    /// <summary>
    /// Whether an aggro chase must drop: no valid target, the target
    /// sheltered, the target too far, or out of sight too long.
    /// </summary>
    internal static bool DropsChase(bool targetValid, bool sheltered, float distance,
        float lostSightSeconds, in WildSettings settings)
    {
        // The 32 m leash is wider than the 20 m re-engage range. A chase in progress survives at
        // 25 m, but a post-attack check at 25 m does not resume it.
        return !targetValid || sheltered || distance > settings.ChaseLeashRange
            || lostSightSeconds >= settings.ChaseLostSightSeconds;
    }

    /// <summary>
    /// Whether an attacking bird should continue toward the same target after
    /// its attack resolves: a valid, unsheltered target within the re-engage
    /// range.
    /// </summary>
    internal static bool ChasesAfterAttack(bool targetValid, bool sheltered, float distance,
        in WildSettings settings)
    {
        // The range is inclusive, and sheltering ends the pursuit whatever the distance.
        return targetValid && !sheltered && distance <= settings.ReengageRange;
    }
}
