using PriveZa;
using System;
using System.Collections.Generic;

namespace PriveZa.AI;

/// <summary>
/// Immutable aggression settings for the Passenger lunge attack. The
/// sanitizing constructor replaces non-finite input with defaults and clamps
/// the rest into safe ranges.
/// </summary>
internal readonly struct PassengerLungeSettings
{
    /// <summary>Master switch for the lunge attack.</summary>
    public readonly bool Enabled;

    /// <summary>Minimum seconds between lunges, successful or aborted.</summary>
    public readonly float CooldownSeconds;

    /// <summary>
    /// Targeted center distance must fall inside [MinRange, MaxRange] to begin.
    /// </summary>
    public readonly float MinRange;

    /// <summary>See MinRange.</summary>
    public readonly float MaxRange;

    /// <summary>
    /// Linear speed of the straight pass through the player, metres per second.
    /// </summary>
    public readonly float Speed;

    /// <summary>
    /// Seconds between the attack ending and the Passenger recalling.
    /// </summary>
    public readonly float ReappearDelay;

    /// <summary>
    /// Whole-number claw swipes across the player during the pass.
    /// </summary>
    public readonly int SwipeCount;

    /// <summary>
    /// Body hit points of one swipe.
    /// </summary>
    public readonly int SwipeDamage;

    /// <summary>
    /// Sanitizes numeric inputs and swaps inverted bounds. Speed is clamped
    /// above a positive floor so the flight duration distance / speed stays
    /// finite; cooldown is at least one second; reappear delay keeps a small
    /// positive floor.
    /// </summary>
    public PassengerLungeSettings(bool enabled, float cooldownSeconds, float minRange, float maxRange, float speed, float reappearDelay, int swipeCount, int swipeDamage)
    {
        Enabled = enabled;
        CooldownSeconds = Sanitise(cooldownSeconds, PassengerLungePolicy.DefaultCooldownSeconds, 1f, 600f);
        MinRange = Sanitise(minRange, PassengerLungePolicy.DefaultMinRange, 2f, 15f);
        // MaxRange clamps into [3, 16] while MinRange clamps into [2, 15], so the two can still
        // cross and need the check below.
        float maxClamped = Sanitise(maxRange, PassengerLungePolicy.DefaultMaxRange, 3f, 16f);
        // A clamped MaxRange below MinRange is raised to MinRange, so the band is never inverted;
        // e.g. min 10, max 3 gives [10, 10].
        MaxRange = maxClamped < MinRange ? MinRange : maxClamped;
        Speed = Sanitise(speed, PassengerLungePolicy.DefaultSpeed, 4f, 40f);
        ReappearDelay = Sanitise(reappearDelay, PassengerLungePolicy.DefaultReappearDelay, 0.3f, 5f);
        // SwipeCount stays in [1, 5]; SwipeDamage stays in [0, 50], and zero means swipes land
        // without hurting.
        SwipeCount = Math.Clamp(swipeCount, PassengerLungePolicy.MinSwipeCount, PassengerLungePolicy.MaxSwipeCount);
        SwipeDamage = Math.Clamp(swipeDamage, 0, PassengerLungePolicy.MaxSwipeDamage);
    }

    /// <summary>Built-in defaults with the lunge attack enabled.</summary>
    public static PassengerLungeSettings Default => new(
        PassengerLungePolicy.DefaultEnabled,
        PassengerLungePolicy.DefaultCooldownSeconds,
        PassengerLungePolicy.DefaultMinRange,
        PassengerLungePolicy.DefaultMaxRange,
        PassengerLungePolicy.DefaultSpeed,
        PassengerLungePolicy.DefaultReappearDelay,
        PassengerLungePolicy.DefaultSwipeCount,
        PassengerLungePolicy.DefaultSwipeDamage);

    private static float Sanitise(float value, float fallback, float min, float max)
    {
        // NaN and infinities are replaced; out-of-range values are clamped.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            // A non-finite value takes the fallback unclamped, so defaults must already lie inside
            // the range.
            return fallback;
        }
        return Math.Clamp(value, min, max);
    }
}

/// <summary>
/// What a remote view should do with a tracked Passenger while a lunge runs.
/// </summary>
internal readonly struct PassengerLungeView
{
    /// <summary>False when no lunge owns the enemy and the model is normal.</summary>
    public readonly bool Active;

    /// <summary>True while the model must not be drawn at all.</summary>
    public readonly bool Hidden;

    /// <summary>
    /// Progress through the current animation segment, 0..1.
    /// </summary>
    public readonly float Progress;

    /// <summary>
    /// Emergence opacity, 0..1; negative means "no fade" (full model).
    /// </summary>
    public readonly float Fade;

    public PassengerLungeView(bool active, bool hidden, float progress, float fade = -1f)
    {
        Active = active;
        Hidden = hidden;
        Progress = progress;
        Fade = fade;
    }
}

/// <summary>
/// Pure core of the Passenger lunge loop: a server-decided dart toward a
/// targeted living player that sweeps its claws across the player during a
/// straight pass before the form vanishes.
///
/// Geometry: StrikePoint marks where the pass begins, PassStartDistance
/// before the player; PassEndPoint extends the same straight line
/// PassOvershoot through the player. The swipe moments are evenly spaced
/// across the pass.
/// </summary>
internal static class PassengerLungePolicy
{
    // Settings defaults.
    public const bool DefaultEnabled = true;
    public const float DefaultCooldownSeconds = 20f;
    public const float DefaultMinRange = 5f;
    public const float DefaultMaxRange = 12f;
    public const float DefaultSpeed = 14f;
    public const float DefaultReappearDelay = 1.2f;

    // Phase durations (seconds).
    public const float VanishSeconds = 0.35f;
    public const float WithdrawVanishSeconds = 0.3f;
    public const float MinFlightSeconds = 0.3f;
    public const float MaxFlightSeconds = 0.9f;
    public const float PassStartDistance = 2.5f;
    public const float PassOvershoot = 1.5f;
    public const float PassLength = PassStartDistance + PassOvershoot;
    public const float PassSeconds = 0.6f;
    public const float PassHideSeconds = 0.3f;
    public const float MaterializeSeconds = 0.12f;
    public const float ConcealSeconds = 0.5f;
    public const float PassDissolveSeconds = 0.2f;

    /// <summary>Sentinel for "no fade": the model is drawn at full presence.</summary>
    public const float NoFade = -1f;

    /// <summary>
    /// Height of the claw root above the model root, used to put the claws
    /// on the contact line.
    /// </summary>
    public const float LungeClawHeight = 1.25f;

    /// <summary>
    /// Ceiling on the lift above the contact line.
    /// </summary>
    public const float MaxBodyLift = 2.5f;

    /// <summary>Name of the lunge reveal clip.</summary>
    public const string LungeFlightClip = "lunge_flight";

    /// <summary>
    /// The lunge_flight clip is made of a lead-in, the pass, and a lead-out.
    /// </summary>
    public const int LungeFlightLeadInFrames = 6;
    public const int LungeFlightPassFrames = 30;
    public const int LungeFlightLeadOutFrames = 10;
    public const float LungeFlightClipFrameRate = 30f;

    /// <summary>Whole lunge_flight clip at <see cref="LungeFlightClipFrameRate"/>.</summary>
    public const float LungeFlightClipSeconds = (LungeFlightLeadInFrames + LungeFlightPassFrames + LungeFlightLeadOutFrames) / LungeFlightClipFrameRate;

    /// <summary>
    /// The pass part of the clip at <see cref="LungeFlightClipFrameRate"/>.
    /// </summary>
    public const float LungeFlightPassClipSeconds = LungeFlightPassFrames / LungeFlightClipFrameRate;

    /// <summary>
    /// Clip seconds played per second of phase time, so the clip's pass part
    /// spans exactly <see cref="PassSeconds"/>.
    /// </summary>
    public const float LungeClipRate = LungeFlightPassClipSeconds / PassSeconds;

    public const float ScreamTailSeconds = 0.3f;

    public const float PassClearanceExtra = 1.0f;

    // Swipes: swipe_count whole-number hits across the player during the pass.
    /// <summary>Player-centered radius within which a claw connects during a pass.</summary>
    public const float SwipeRadius = 1.1f;

    /// <summary>
    /// Extra reach added to the swipe radius and to both ends of the pass.
    /// </summary>
    public const float SwipeSlack = 0.25f;

    /// <summary>Maximum vertical difference between the line and the target point.</summary>
    public const float SwipeVerticalTolerance = 1.5f;

    public const int DefaultSwipeCount = 3;
    public const int MinSwipeCount = 1;
    public const int MaxSwipeCount = 5;
    public const int DefaultSwipeDamage = 10;
    public const int MaxSwipeDamage = 50;

    /// <summary>Frames of the lunge_flight clip at which the claws make contact.</summary>
    public static readonly int[] ClawContactFrames = { 11, 21, 31 };

    /// <summary>
    /// Fixed request fan: 0, +45, -45, +90, -90, +135, -135, 180 degrees
    /// around the player, each at radius 4, 5.5, or 7.
    /// </summary>
    public const int ReappearAngleCount = 8;
    private static readonly float[] ReappearAngles =
        { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };

    public static readonly float[] ReappearRadii = { 4f, 5.5f, 7f };
    private const float ReappearToleranceMeters = 0.01f;
    private const float ReappearDistanceWeight = 0.1f;

    // Degenerate geometry guards.
    private const float DegenerateMeters = 0.001f;
    // Minimum duration used as a divisor, so valid-but-tiny durations do not
    // produce an astronomically large (or infinite) progress.
    private const float MinProgressDuration = 0.01f;

    // Yaw publication debounce.
    /// <summary>Turn size above which a published yaw is refreshed immediately.</summary>
    public const float YawPublishDegrees = 8f;

    /// <summary>Minimum interval between small-turn yaw refreshes.</summary>
    public const float YawPublishSeconds = 0.25f;

    private const float YawPublishMinDegrees = 0.5f;

    /// <summary>
    /// A target jump of at least this many meters from the start snapshot
    /// aborts the lunge rather than chasing a teleport.
    /// </summary>
    public const float TargetTeleportMeters = 8f;

    /// <summary>Accepted reappear distance band and its preferred distance.</summary>
    public const float ReappearMinDistance = 4f;
    public const float ReappearMaxDistance = 7f;
    public const float ReappearPreferredDistance = 5.5f;

    public static bool InRange(float distance, float minRange, float maxRange)
    {
        return IsFinite(distance) && IsFinite(minRange) && IsFinite(maxRange) &&
               distance >= minRange && distance <= maxRange;
    }

    public static float FlightSeconds(float distance, float speed)
    {
        if (!IsFinite(distance) || distance < 0f)
        {
            // Negative or non-finite distances get the shortest flight instead of a negative or
            // NaN duration.
            return MinFlightSeconds;
        }

        float usable = IsFinite(speed) && speed > 0f ? speed : DefaultSpeed;
        // Flight time is distance over speed, held in [0.3, 0.9] s; e.g. 8 m at 14 m/s gives about
        // 0.57 s, and 16 m gives 0.9 s.
        return Math.Clamp(distance / usable, MinFlightSeconds, MaxFlightSeconds);
    }

    /// <summary>
    /// Linear progress 0..1 through a segment.
    /// duration is floored at MinProgressDuration.
    /// </summary>
    public static float FlightProgress(double elapsed, float duration)
    {
        if (double.IsNaN(elapsed) || elapsed <= 0.0)
        {
            return 0f;
        }

        // The 0.01 s floor keeps a zero or tiny duration from giving an infinite ratio; a
        // non-finite duration uses the floor too, so progress jumps to 1 almost at once.
        float usable = IsFinite(duration) ? Math.Max(MinProgressDuration, duration) : MinProgressDuration;
        return (float)Math.Clamp(elapsed / usable, 0.0, 1.0);
    }

    /// <summary>
    /// The pass segment's start point: where the straight line comes within
    /// PassStartDistance of the player's center. Deterministic from the two
    /// authoritative points, so server and client agree.
    /// </summary>
    public static LungeVec StrikePoint(
        LungeVec start,
        LungeVec target)
    {
        if (!IsFinite(start.X) || !IsFinite(start.Y) || !IsFinite(start.Z) ||
            !IsFinite(target.X) || !IsFinite(target.Y) || !IsFinite(target.Z))
        {
            return start;
        }

        float dx = start.X - target.X;
        float dz = start.Z - target.Z;
        float horizontal = (float)Math.Sqrt(dx * dx + dz * dz);
        if (horizontal < DegenerateMeters)
        {
            // Starting on top of the player: fall back to the start point.
            return start;
        }

        // The point lies PassStartDistance back from the player along the start direction, at the
        // player's height; e.g. a start 10 m away gives a point 2.5 m from the player on that
        // line.
        float scale = PassStartDistance / horizontal;
        return new LungeVec(
            target.X + dx * scale,
            target.Y,
            target.Z + dz * scale);
    }

    /// <summary>
    /// The pass's end point: the straight line extended PassOvershoot past
    /// the player's centre, at the player's height. The zero-length guard
    /// falls back to the start point.
    /// </summary>
    public static LungeVec PassEndPoint(
        LungeVec start,
        LungeVec target)
    {
        if (!IsFinite(start.X) || !IsFinite(start.Y) || !IsFinite(start.Z) ||
            !IsFinite(target.X) || !IsFinite(target.Y) || !IsFinite(target.Z))
        {
            return start;
        }

        float dx = target.X - start.X;
        float dz = target.Z - start.Z;
        float horizontal = (float)Math.Sqrt(dx * dx + dz * dz);
        if (horizontal < DegenerateMeters)
        {
            return start;
        }

        // This point lies PassOvershoot beyond the player, so the pass is 2.5 + 1.5 = 4 m long on
        // a non-degenerate line.
        float scale = PassOvershoot / horizontal;
        return new LungeVec(
            target.X + dx * scale,
            target.Y,
            target.Z + dz * scale);
    }

    /// <summary>
    /// Seconds into the pass at which swipe <paramref name="index"/> (0-based,
    /// of count) lands: instants evenly spaced across PassSeconds, each in
    /// the middle of its share.
    /// </summary>
    public static float SwipeInstant(int index, int count)
    {
        int total = Math.Clamp(count, MinSwipeCount, MaxSwipeCount);
        int i = Math.Clamp(index, 0, total - 1);
        // Each swipe sits at the middle of its share; with 3 swipes over 0.6 s they land at 0.1,
        // 0.3 and 0.5 s.
        return (i + 0.5f) / total * PassSeconds;
    }

    /// <summary>
    /// Pass time of a lunge_flight clip frame, scaled from the clip's pass
    /// part to <see cref="PassSeconds"/>.
    /// </summary>
    public static float ClawContactPassSeconds(int frame)
    {
        // Frames before the lead-in end give negative times; e.g. frame 21 gives (21 - 6) / 30 /
        // 1.0 * 0.6 = 0.3 s.
        return (frame - LungeFlightLeadInFrames) /
               LungeFlightClipFrameRate /
               LungeFlightPassClipSeconds *
               PassSeconds;
    }

    /// <summary>How many swipe instants are due after passElapsed seconds of the pass.</summary>
    public static int SwipesDue(double passElapsed, int count)
    {
        if (double.IsNaN(passElapsed) || passElapsed < 0.0)
        {
            return 0;
        }

        int total = Math.Clamp(count, MinSwipeCount, MaxSwipeCount);
        int due = 0;
        // SwipeInstant rises with the index, so counting stops at the first instant still in the
        // future.
        while (due < total && SwipeInstant(due, total) <= passElapsed)
        {
            due++;
        }
        return due;
    }

    /// <summary>
    /// A swipe lands when the target is within the vertical tolerance of the
    /// interpolated pass height and the straight pass segment, extended by
    /// SwipeSlack at both ends, comes within SwipeRadius + SwipeSlack of it.
    /// </summary>
    public static bool SwipeLands(
        LungeVec passStart,
        LungeVec passEnd,
        float passProgress,
        LungeVec target)
    {
        if (!IsFinite(passStart.X) || !IsFinite(passStart.Y) || !IsFinite(passStart.Z) ||
            !IsFinite(passEnd.X) || !IsFinite(passEnd.Y) || !IsFinite(passEnd.Z) ||
            !IsFinite(target.X) || !IsFinite(target.Y) || !IsFinite(target.Z) ||
            !IsFinite(passProgress))
        {
            return false;
        }

        // Progress is clamped so the height used stays between the two pass heights.
        float p = Math.Clamp(passProgress, 0f, 1f);
        float y = passStart.Y + (passEnd.Y - passStart.Y) * p;
        if (Math.Abs(target.Y - y) > SwipeVerticalTolerance)
        {
            return false;
        }

        float hitRadius = SwipeRadius + SwipeSlack;
        float ex = passEnd.X - passStart.X;
        float ez = passEnd.Z - passStart.Z;
        float length = (float)Math.Sqrt(ex * ex + ez * ez);
        float tx = target.X - passStart.X;
        float tz = target.Z - passStart.Z;
        if (length < DegenerateMeters)
        {
            // A pass of near zero length is tested as a point, by plain distance to the start.
            return tx * tx + tz * tz <= hitRadius * hitRadius;
        }

        // Closest approach to the line, planar.
        float t = (tx * ex + tz * ez) / length;
        // The magnitude of the 2D cross product over the length gives the perpendicular distance,
        // tested against 1.1 + 0.25 = 1.35 m.
        float cross = Math.Abs(tx * ez - tz * ex) / length;
        return cross <= hitRadius && t >= -SwipeSlack && t <= length + SwipeSlack;
    }

    /// <summary>
    /// Swipe count is the hard ceiling of hits per attempt.
    /// </summary>
    public static int MaxHits(int swipeCount)
    {
        return Math.Clamp(swipeCount, MinSwipeCount, MaxSwipeCount);
    }

    /// <summary>
    /// Full revealed-phase duration from hop seconds and flight seconds.
    /// A negative or non-finite hopSeconds yields NaN.
    /// </summary>
    public static float RevealPlannedSeconds(float hopSeconds, float flightSeconds)
    {
        if (!IsFinite(hopSeconds) || hopSeconds < 0f)
        {
            return float.NaN;
        }

        float flight = ClampedFlight(flightSeconds);
        // e.g. hop 0.5 and flight 0.6 give 0.5 + 0.6 + 0.12 + 0.6 + 0.2 + 0.3 = 2.32 s.
        return hopSeconds + flight + MaterializeSeconds + PassSeconds + PassDissolveSeconds + 0.3f;
    }

    /// <summary>
    /// Horizontal distance between two ground points, ignoring height.
    /// </summary>
    public static float HorizontalDistance(LungeVec a, LungeVec b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Whether a freshly computed Y rotation is worth publishing again: a
    /// YawPublishDegrees change publishes immediately, and a small turn waits
    /// for YawPublishSeconds since the last publish.
    /// </summary>
    public static bool ShouldPublishYaw(float publishedYaw, float yaw, float secondsSincePublish)
    {
        if (!IsFinite(publishedYaw) || !IsFinite(yaw))
        {
            return false;
        }

        // The shortest signed delta treats 359 and 1 degrees as 2 degrees apart, not 358.
        float turned = Math.Abs(ShortestDelta(publishedYaw, yaw));
        if (turned >= YawPublishDegrees)
        {
            return true;
        }

        // Small turns also need more than 0.5 degrees of change, so jitter below that never
        // triggers a refresh.
        return IsFinite(secondsSincePublish)
               && secondsSincePublish >= YawPublishSeconds
               && turned > YawPublishMinDegrees;
    }

    // --- Wire ---------------------------------------------------------------

    /// <summary>
    /// True while a lunge owns the enemy.
    /// </summary>
    public static bool Active(PassengerLungePhase phase) =>
        phase != PassengerLungePhase.None;

    /// <summary>
    /// Whether a remote view derives its start state hidden: travel mode 2
    /// or an explicit hidden flag.
    /// </summary>
    public static bool StartsHidden(byte transitMode, bool transitHidden) =>
        transitMode == 2 || transitHidden;

    /// <summary>
    /// Phases whose vanilla visual must be suppressed for every client.
    /// </summary>
    public static bool SuppressesPhaseVisual(PassengerLungePhase phase)
    {
        return phase == PassengerLungePhase.Vanish
               || phase == PassengerLungePhase.Flight
               || phase == PassengerLungePhase.Pass
               || phase == PassengerLungePhase.Dissolve
               || phase == PassengerLungePhase.Withdraw
               || phase == PassengerLungePhase.Reappear;
    }

    /// <summary>
    /// Phases that restore the enemy body at their entry.
    /// </summary>
    public static bool RestoresAtStart(PassengerLungePhase phase) =>
        phase == PassengerLungePhase.Vanish || phase == PassengerLungePhase.Flight;

    /// <summary>
    /// Whether ending a lunge restores the agent. A dead or despawned enemy
    /// leaves no live agent to restore.
    /// </summary>
    public static bool RestoresAgent(PassengerLungeEndReason reason)
    {
        return reason != PassengerLungeEndReason.Died &&
               reason != PassengerLungeEndReason.Despawned;
    }

    /// <summary>
    /// Whether ending a lunge in this phase for this reason conceals the
    /// body again.
    /// </summary>
    public static bool ReconcealsOnEnd(PassengerLungePhase phase, PassengerLungeEndReason reason)
    {
        switch (reason)
        {
            case PassengerLungeEndReason.Completed:
            case PassengerLungeEndReason.TargetLost:
            case PassengerLungeEndReason.SegmentBlocked:
                // Pass and Reappear are left out, so ending during a visible phase keeps the body
                // shown.
                return phase == PassengerLungePhase.Vanish ||
                       phase == PassengerLungePhase.Flight ||
                       phase == PassengerLungePhase.Dissolve ||
                       phase == PassengerLungePhase.Withdraw;
            default:
                return false;
        }
    }

    /// <summary>
    /// Completed lunges start the full cooldown; aborts start half, so a
    /// blocked Passenger does not lose a whole cadence window to one dart.
    /// </summary>
    public static float CooldownAfter(
        PassengerLungeEndReason reason,
        float cooldownSeconds)
    {
        float usable = IsFinite(cooldownSeconds) ? Math.Max(0f, cooldownSeconds) : DefaultCooldownSeconds;
        // Any reason other than Completed halves the wait; e.g. 20 s becomes 10 s. A negative
        // cooldown becomes 0.
        return reason == PassengerLungeEndReason.Completed ? usable : usable * 0.5f;
    }

    /// <summary>
    /// How long the withdrawal takes: the vanish plus the configured
    /// reappear delay.
    /// </summary>
    public static float WithdrawSeconds(in PassengerLungeSettings settings) =>
        WithdrawVanishSeconds + settings.ReappearDelay;

    /// <summary>
    /// Duration budget for a phase.
    /// </summary>
    public static float PhaseSeconds(
        PassengerLungePhase phase,
        float flightSeconds,
        in PassengerLungeSettings settings)
    {
        switch (phase)
        {
            case PassengerLungePhase.Vanish: return VanishSeconds;
            case PassengerLungePhase.Flight: return ClampedFlight(flightSeconds);
            case PassengerLungePhase.Pass: return PassSeconds;
            case PassengerLungePhase.Withdraw: return WithdrawVanishSeconds;
            case PassengerLungePhase.Dissolve: return PassDissolveSeconds;
            case PassengerLungePhase.Reappear: return MaterializeSeconds;
            // Dive takes its duration as given, with no flight clamp, and gives 0 for invalid
            // input.
            case PassengerLungePhase.Dive: return IsFinite(flightSeconds) && flightSeconds > 0f ? flightSeconds : 0f;
            default: return 0f;
        }
    }

    private static float ClampedFlight(float flightSeconds)
    {
        if (!IsFinite(flightSeconds))
        {
            return MinFlightSeconds;
        }

        return Math.Clamp(flightSeconds, MinFlightSeconds, MaxFlightSeconds);
    }

    /// <summary>
    /// True when the lunge reveal clip is actually offered behind its
    /// controller state, so the player never calls CrossFade on a missing
    /// state.
    /// </summary>
    public static bool LungeFlightClipPresent(
        bool hasState,
        IEnumerable<string>? clipNames)
    {
        if (!hasState || clipNames == null)
        {
            return false;
        }

        foreach (string name in clipNames)
        {
            if (string.Equals(name, LungeFlightClip, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // --- Reveal clip ------------------------------------------------------

    /// <summary>
    /// True once the revealed flight has a fixed line height.
    /// </summary>
    public static bool LineFixed(float lineY) => IsFinite(lineY);

    /// <summary>
    /// Phases in which the body is lifted onto the contact line.
    /// </summary>
    public static bool LiftsBody(PassengerLungePhase phase)
    {
        switch (phase)
        {
            case PassengerLungePhase.Flight:
            case PassengerLungePhase.Reappear:
            case PassengerLungePhase.Pass:
            case PassengerLungePhase.Dissolve:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Body lift that puts the claw root on the contact line, clamped to
    /// [0; MaxBodyLift].
    /// </summary>
    public static float BodyLift(float lineY, float rootY)
    {
        if (!IsFinite(lineY) || !IsFinite(rootY))
        {
            return 0f;
        }

        return Math.Clamp(lineY - rootY - LungeClawHeight, 0f, MaxBodyLift);
    }

    /// <summary>
    /// The one animation state each lunge phase wants.
    /// </summary>
    public static PassengerLungeAnim AnimationFor(
        PassengerLungePhase phase,
        bool lineFixed)
    {
        switch (phase)
        {
            case PassengerLungePhase.Flight: return PassengerLungeAnim.HoldStart;
            case PassengerLungePhase.Reappear: return PassengerLungeAnim.LeadIn;
            case PassengerLungePhase.Pass: return PassengerLungeAnim.Play;
            case PassengerLungePhase.Dissolve:
                return lineFixed ? PassengerLungeAnim.LeadOut : PassengerLungeAnim.Untouched;
            case PassengerLungePhase.Withdraw: return PassengerLungeAnim.Idle;
            default: return PassengerLungeAnim.Untouched;
        }
    }

    /// <summary>
    /// True for the pose states the lunge animation owns.
    /// </summary>
    public static bool AnimatesBody(PassengerLungeAnim anim)
    {
        return anim == PassengerLungeAnim.HoldStart
               || anim == PassengerLungeAnim.LeadIn
               || anim == PassengerLungeAnim.Play
               || anim == PassengerLungeAnim.LeadOut;
    }

    /// <summary>
    /// Clip time a pose may hold: the whole clip for a one-shot clip, one
    /// frame short of its end for a looping clip so it never wraps back to
    /// its first pose.
    /// </summary>
    public static float LungeClipHoldSeconds(float clipSeconds, float frameRate, bool looping)
    {
        if (!IsFinite(clipSeconds) || clipSeconds <= 0f)
        {
            return 0f;
        }

        if (!looping)
        {
            return clipSeconds;
        }

        // One frame at 30 fps is about 0.033 s, so a 1.53 s looping clip holds at about 1.5 s.
        float frame = 1f / (IsFinite(frameRate) && frameRate > 0f ? frameRate : LungeFlightClipFrameRate);
        return Math.Max(0f, clipSeconds - frame);
    }

    /// <summary>
    /// The pass end, in seconds, clamped to [0, PassSeconds]. NaN means the
    /// value is absent.
    /// </summary>
    public static float PassEndClipSeconds(double passElapsed)
    {
        return double.IsNaN(passElapsed) ? float.NaN : (float)Math.Clamp(passElapsed, 0.0, PassSeconds);
    }

    /// <summary>
    /// The clip time an animation pose shows, converted from phase time at
    /// <see cref="LungeClipRate"/> and capped at the hold time.
    /// </summary>
    public static float LungeClipSeconds(
        PassengerLungeAnim anim,
        double elapsed,
        float passEndSeconds,
        float holdSeconds)
    {
        float hold = IsFinite(holdSeconds) && holdSeconds > 0f ? holdSeconds : 0f;
        double raw;
        switch (anim)
        {
            case PassengerLungeAnim.LeadIn: raw = PhaseClock(elapsed); break;
            case PassengerLungeAnim.Play:
                // Play begins after the Reappear lead-in, so its clip time starts at
                // MaterializeSeconds.
                raw = MaterializeSeconds + PhaseClock(elapsed);
                break;
            case PassengerLungeAnim.LeadOut:
            {
                float pass = IsFinite(passEndSeconds) && passEndSeconds >= 0f
                    ? Math.Min(passEndSeconds, PassSeconds)
                    : PassSeconds;
                // LeadOut resumes where the pass stopped, using the full pass when the recorded
                // end is missing or negative.
                raw = MaterializeSeconds + pass + PhaseClock(elapsed);
                break;
            }
            default: return 0f;
        }

        // With 30 pass frames at 30 fps over 0.6 s the rate is about 1.67 clip seconds per phase
        // second.
        return (float)Math.Min(raw * LungeClipRate, hold);
    }

    private static double PhaseClock(double elapsed)
    {
        return double.IsNaN(elapsed) || elapsed <= 0.0 ? 0.0 : elapsed;
    }

    /// <summary>
    /// The remote view for a phase: hidden while vanishing, in flight and
    /// withdrawing, fading out through Dissolve and fading in on Reappear.
    /// </summary>
    public static PassengerLungeView Derive(
        PassengerLungePhase phase,
        double elapsed,
        float duration)
    {
        switch (phase)
        {
            case PassengerLungePhase.Vanish:
                return new PassengerLungeView(true, true, 0f);
            case PassengerLungePhase.Flight:
                return new PassengerLungeView(true, true, FlightProgress(elapsed, duration), NoFade);
            case PassengerLungePhase.Pass:
            {
                float pass = FlightProgress(elapsed, duration);
                return new PassengerLungeView(true, false, pass, NoFade);
            }
            case PassengerLungePhase.Dissolve:
            {
                float dis = FlightProgress(elapsed, duration);
                // Once Dissolve finishes the model is hidden outright, not left at zero fade.
                return dis >= 1f ? new PassengerLungeView(true, true, 1f, NoFade) : new PassengerLungeView(true, false, dis, dis);
            }
            case PassengerLungePhase.Withdraw:
                return new PassengerLungeView(true, true, 1f, NoFade);
            case PassengerLungePhase.Reappear:
            {
                float create = FlightProgress(elapsed, duration);
                return new PassengerLungeView(true, false, create, FadeIn(elapsed, duration));
            }
            case PassengerLungePhase.Dive:
                return new PassengerLungeView(true, false, FlightProgress(elapsed, duration), NoFade);
            default: return new PassengerLungeView(false, false, 0f);
        }
    }

    private static float FadeIn(double elapsed, float window)
    {
        float t = FlightProgress(elapsed, window);
        // Fade runs from 1 down to 0 over the window and then switches to NoFade once the model is
        // fully present.
        return t >= 1f ? NoFade : 1f - t;
    }

    /// <summary>
    /// True for a Dissolve phase with a valid clip hold.
    /// </summary>
    public static bool IsPassDissolve(PassengerLungePhase phase, float clipHold)
    {
        return phase == PassengerLungePhase.Dissolve && IsFinite(clipHold) && clipHold >= 0f;
    }

    /// <summary>
    /// Eye flare, 0..1: rising through Reappear, fully open during Pass,
    /// and closing through a pass dissolve.
    /// </summary>
    public static float EyeFlare(
        PassengerLungePhase phase,
        double elapsed,
        float duration,
        bool passDissolve)
    {
        // NaN elapsed ("no clock") means eyes shut, not open.
        if (double.IsNaN(elapsed))
        {
            return 0f;
        }

        switch (phase)
        {
            case PassengerLungePhase.Reappear:
                return FlightProgress(elapsed, duration);
            case PassengerLungePhase.Pass:
                return 1f;
            case PassengerLungePhase.Dissolve:
                return passDissolve
                    ? 1f - FlightProgress(elapsed, duration)
                    : 0f;
            default:
                return 0f;
        }
    }

    // --- Reappear search --------------------------------------------------

    /// <summary>
    /// Horizontal displacement for a reappear request: angleIndex follows the
    /// fixed rotation sequence of the fan, rotating the reversed forward
    /// vector (forwardX, forwardZ, any non-zero magnitude) about the up axis;
    /// radiusIndex picks 4, 5.5, or 7. A zero-length forward falls back to +Z.
    /// </summary>
    public static LungeVec ReappearOffset(
        float forwardX,
        float forwardZ,
        int angleIndex,
        int radiusIndex)
    {
        UnitForward(forwardX, forwardZ, out float ux, out float uz);
        // Out-of-range angle and radius indices clamp to the nearest end of the fan rather than
        // throwing.
        float degrees = ReappearAngles[Math.Clamp(angleIndex, 0, ReappearAngles.Length - 1)];
        float angle = degrees * (float)(Math.PI / 180.0);
        // Negate the forward before rotating so index 0 lands straight behind.
        float bx = -ux;
        float bz = -uz;
        float cos = (float)Math.Cos(angle);
        float sin = (float)Math.Sin(angle);
        // This is a standard 2D rotation of the backward vector by the chosen angle.
        float rx = bx * cos - bz * sin;
        float rz = bx * sin + bz * cos;
        float radius = ReappearRadii[Math.Clamp(radiusIndex, 0, ReappearRadii.Length - 1)];
        return new LungeVec(rx * radius, 0f, rz * radius);
    }

    /// <summary>
    /// Score for one reappear candidate; higher is better. Candidates behind
    /// the player score highest, with a small penalty for straying from the
    /// preferred distance. Returns -inf for a candidate off the NavMesh,
    /// without line of sight, with an invalid offset, or outside [4, 7].
    /// </summary>
    public static float ReappearScore(
        float offsetX,
        float offsetZ,
        float forwardX,
        float forwardZ,
        bool onNavMesh,
        bool lineOfSight)
    {
        if (!onNavMesh || !lineOfSight || !IsFinite(offsetX) || !IsFinite(offsetZ))
        {
            return float.NegativeInfinity;
        }

        float distance = (float)Math.Sqrt(offsetX * offsetX + offsetZ * offsetZ);
        // The 0.01 m tolerance lets 4 m and 7 m offsets pass despite float rounding.
        if (distance < ReappearMinDistance - ReappearToleranceMeters ||
            distance > ReappearMaxDistance + ReappearToleranceMeters)
        {
            return float.NegativeInfinity;
        }

        UnitForward(forwardX, forwardZ, out float ux, out float uz);
        // The first term is 1 straight behind the player and -1 straight ahead; e.g. 7 m directly
        // behind scores 1 - 0.1 * 1.5 = 0.85.
        return Math.Clamp(-(ux * offsetX + uz * offsetZ) / distance, -1f, 1f) -
               ReappearDistanceWeight * Math.Abs(distance - ReappearPreferredDistance);
    }

    /// <summary>
    /// Index of the best candidate, or -1 when none is acceptable. Strict
    /// greater-than keeps the earliest index on ties.
    /// </summary>
    public static int PickBest(IReadOnlyList<float> scores)
    {
        if (scores == null)
        {
            return -1;
        }

        int best = -1;
        float bestScore = float.NegativeInfinity;
        for (int i = 0; i < scores.Count; i++)
        {
            float value = scores[i];
            // -inf and NaN scores mark rejected candidates and are never picked.
            if (!IsFinite(value))
            {
                continue;
            }

            if (best < 0 || value > bestScore)
            {
                best = i;
                bestScore = value;
            }
        }
        return best;
    }

    // --- Internals ---------------------------------------------------------

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// XZ unit vector for a direction, falling back to +Z when the input is
    /// degenerate, so a vertically-aligned facing vector never divides by zero.
    /// </summary>
    private static void UnitForward(float forwardX, float forwardZ, out float x, out float z)
    {
        float length = IsFinite(forwardX) && IsFinite(forwardZ)
            ? (float)Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ)
            : 0f;
        if (length < DegenerateMeters)
        {
            x = 0f;
            z = 1f;
            return;
        }

        x = forwardX / length;
        z = forwardZ / length;
    }

    private static float WrapDegrees(float degrees)
    {
        float wrapped = degrees % 360f;
        if (wrapped < 0f)
        {
            wrapped += 360f;
        }
        // A tiny negative input can wrap to exactly 360 after adding 360, so it is folded to 0.
        return wrapped >= 360f ? 0f : wrapped;
    }

    /// <summary>
    /// Smallest signed rotation from <paramref name="from"/> to
    /// <paramref name="to"/>, both in degrees, result in (-180, 180].
    /// </summary>
    private static float ShortestDelta(float from, float to)
    {
        float delta = WrapDegrees(to - from);
        return delta > 180f ? delta - 360f : delta;
    }
}
