/*
 * Pure rules for three reveals: a watcher figure that stands and is looked at (optionally placed
 * over the shoulder), a doorway figure, and an arm that reaches out and swipes. Placement checks,
 * plus cost and score functions, filter and rank candidate spots. The Step methods advance a
 * WatcherStand in place, once per update, and StepWatcherStand folds its dwell, stare, blink and
 * on-screen timers into one WatcherExit by fixed priority. ArmPoseAt and the dissolve and
 * afterimage functions turn elapsed time into pose, visibility and alpha. NaN, infinite and
 * negative inputs are mapped to neutral values rather than passed on.
 */
using System;
using System.Runtime.CompilerServices;

namespace PriveZa.AI;

/// <summary>
/// Pose of the reaching arm at one moment of its reveal.
/// </summary>
internal readonly struct ArmPose
{
    /// <summary>
    /// Visible is false only in the default pose. Reach01 runs from 0 to 1, and SwipeDegrees from
    /// −35 to +35.
    /// </summary>
    public readonly bool Visible;
    public readonly float Reach01;
    public readonly float SwipeDegrees;

    public ArmPose(bool visible, float reach01, float swipeDegrees)
    {
        Visible = visible;
        Reach01 = reach01;
        SwipeDegrees = swipeDegrees;
    }
}

/// <summary>
/// Placement, timing and fade rules for the watcher, doorway and arm reveals.
/// </summary>
internal static class RevealHauntPolicy
{
    internal const float WatcherMinDistance = 4f;
    internal const float WatcherMaxDistance = 15f;
    internal const float WatcherIdealDistance = 8f;
    internal const float WatcherDwellMinSeconds = 0.6f;
    internal const float WatcherDwellMaxSeconds = 1.5f;
    internal const float WatcherLookHalfAngle = 20f;
    internal const float WatcherMaterializeSeconds = 0.35f;
    internal const float WatcherTimeoutMargin = 0.1f;
    internal const float WatcherBlinkLookAwaySeconds = 0.4f;
    internal const float WatcherStareResetLookAwaySeconds = 0.4f;
    internal const float DefaultWatcherStareMinSeconds = 2f;
    internal const float DefaultWatcherStareMaxSeconds = 3f;
    internal const float DefaultWatcherProximityMeters = 3f;
    internal const float WatcherUnseenDissolveSeconds = 6f;
    internal const float WatcherYieldUnseenSeconds = 1f;
    /// <summary>
    /// WatcherExitDue ends a stand with Timeout once 0.6 s or less of the reveal remain.
    /// </summary>
    private const float WatcherTimeoutLead = 0.6f;
    /// <summary>
    /// Cost weights for WatcherStandCost. Being off screen adds 1000 and each source value adds
    /// 100, both far above the distance deviation possible in the 4–15 m range. So screen
    /// visibility outranks source, and source outranks distance.
    /// </summary>
    private const float WatcherSourceStep = 100f;
    private const float WatcherOffScreenStep = 1000f;
    internal const float OverShoulderMinDistance = 3.5f;
    internal const float OverShoulderMaxDistance = 5f;
    internal const float OverShoulderIdealDistance = 4f;
    internal const float OverShoulderHalfAngle = 35f;
    internal const float DoorwayMinDistance = 2f;
    internal const float DoorwayMaxDistance = 4f;
    internal const float DoorwayConeHalfAngle = 40f;
    internal const float DoorwayScreamWaitSeconds = 1.2f;
    internal const float DoorwayDoorRadius = 1.5f;
    private const float DoorwayIdealDistance = 3f;
    private const float DoorwayNearDoorBonus = 3f;
    internal const float ArmMinLateral = 1f;
    internal const float ArmMaxLateral = 2f;
    internal const float ArmMinForward = -0.5f;
    internal const float ArmMaxForward = 1.5f;
    internal const float ArmMaxNormalY = 0.3f;
    internal const float ArmMinFacing = 0.5f;
    internal const float ArmReachMeters = 0.75f;
    internal const float ArmSwipeHalfAngle = 35f;
    internal const float ArmExtendSeconds = 0.25f;
    internal const float ArmSwipeSeconds = 0.35f;
    internal const float ArmRetractSeconds = 0.3f;
    /// <summary>
    /// ArmSeconds is the sum of the extend, swipe and retract times (0.25 + 0.35 + 0.3), and
    /// ArmSwipeEnd is the sum of the first two (0.6).
    /// </summary>
    internal const float ArmSeconds = 0.9f;
    internal const float ArmPlannedSeconds = 1f;
    internal const float ArmKnockChance = 0.3f;
    internal const float ArmKnockRadius = 2.2f;
    private const float ArmSwipeEnd = 0.6f;
    internal const float DissolveSeconds = 0.5f;
    internal const float AfterimageSeconds = 0.4f;
    internal const float AfterimageSpawnWindow = 0.15f;
    internal const int AfterimageCount = 3;
    private const float AfterimageDelaySeconds = 0.05f;
    private const float AfterimageStartAlpha = 0.45f;
    private const float AfterimageAlphaStep = 0.25f;
    private const float AfterimageDriftStep = 0.12f;

    /// <summary>
    /// Middle of the swipe, 0.25 + 0.35/2 = 0.425 s, where ArmPoseAt gives a swipe angle of 0°.
    /// </summary>
    internal static float ArmKnockAt => 0.425f;

    /// <summary>
    /// Accepts 4–15 m inclusive with line of sight; non-finite distances are rejected.
    /// </summary>
    internal static bool WatcherPlacementOk(float horizontalDistance, bool lineOfSight)
    {
        return lineOfSight
            && Finite(horizontalDistance)
            && horizontalDistance >= WatcherMinDistance
            && horizontalDistance <= WatcherMaxDistance;
    }

    /// <summary>
    /// Lower cost is better. An on-screen spot with source value 1 at 10 m costs 0 + 100 + 2 = 102,
    /// and the same spot off screen costs 1102. Non-finite distances cost infinity and never win.
    /// </summary>
    internal static float WatcherStandCost(WatcherStandSource source, float horizontalDistance, bool onTargetScreen)
    {
        if (!Finite(horizontalDistance))
        {
            return float.PositiveInfinity;
        }
        float screenCost = onTargetScreen ? 0f : WatcherOffScreenStep;
        return screenCost + (int)source * WatcherSourceStep + Math.Abs(horizontalDistance - WatcherIdealDistance);
    }

    internal static bool OverShoulderPlacementOk(float horizontalDistance, float bearingFromBehindDegrees, bool lineOfSight)
    {
        return lineOfSight
            && Finite(horizontalDistance)
            && Finite(bearingFromBehindDegrees)
            && horizontalDistance >= OverShoulderMinDistance
            && horizontalDistance <= OverShoulderMaxDistance
            && Math.Abs(bearingFromBehindDegrees) <= OverShoulderHalfAngle;
    }

    /// <summary>
    /// Lower cost is better. A bearing of 17.5° at 4.5 m costs 0.5 + 0.5 = 1, so one metre off the
    /// ideal distance weighs the same as the full 35° half-angle.
    /// </summary>
    internal static float OverShoulderStandCost(float horizontalDistance, float bearingFromBehindDegrees)
    {
        if (!Finite(horizontalDistance) || !Finite(bearingFromBehindDegrees))
        {
            return float.PositiveInfinity;
        }
        return Math.Abs(bearingFromBehindDegrees) / OverShoulderHalfAngle
            + Math.Abs(horizontalDistance - OverShoulderIdealDistance);
    }

    /// <summary>
    /// Linear map of the roll: 0 gives 0.6 s and 1 gives 1.5 s. A non-finite roll falls back to
    /// 0.5, which gives 1.05 s.
    /// </summary>
    internal static float WatcherDwellTarget(float roll01)
    {
        return WatcherDwellMinSeconds + (WatcherDwellMaxSeconds - WatcherDwellMinSeconds) * ClampRoll01(roll01);
    }

    internal static bool WatcherLookedAt(float angleFromCameraForwardDegrees, bool inViewport, bool lineOfSight)
    {
        return inViewport
            && lineOfSight
            && Finite(angleFromCameraForwardDegrees)
            && Math.Abs(angleFromCameraForwardDegrees) <= WatcherLookHalfAngle;
    }

    /// <summary>
    /// Dwell builds in real time while the figure is looked at and drains twice as fast otherwise,
    /// never below 0. Bad dwell or dt values count as 0.
    /// </summary>
    internal static float NextDwell(float dwell, bool lookedAt, float dt)
    {
        float current = Finite(dwell) && dwell > 0f ? dwell : 0f;
        float step = Finite(dt) && dt > 0f ? dt : 0f;
        return lookedAt ? current + step : Math.Max(0f, current - 2f * step);
    }

    internal static bool WatcherBlinkRollDue(bool contact, bool armed, float lookAwaySeconds)
    {
        return contact
            && armed
            && Finite(lookAwaySeconds)
            && lookAwaySeconds >= WatcherBlinkLookAwaySeconds;
    }

    /// <summary>
    /// Returns true at most once per look-away. While in contact, looking at the figure re-arms the
    /// blink, and a continuous look-away of 0.4 s or more disarms it and reports that a roll is
    /// due. Losing contact resets both the timer and the arm.
    /// </summary>
    internal static bool StepWatcherBlink(bool contact, bool lookedAt, float dt, ref bool armed, ref float lookAwaySeconds)
    {
        if (!contact || lookedAt)
        {
            lookAwaySeconds = 0f;
            armed = contact;
            return false;
        }

        float away = Finite(lookAwaySeconds) && lookAwaySeconds > 0f ? lookAwaySeconds : 0f;
        float step = Finite(dt) && dt > 0f ? dt : 0f;
        lookAwaySeconds = away + step;
        if (!WatcherBlinkRollDue(contact, armed, lookAwaySeconds))
        {
            return false;
        }

        armed = false;
        return true;
    }

    /// <summary>
    /// The bounds may come in either order: a roll of 0.25 between 2 and 3 s gives 2.25 s. A
    /// non-positive or non-finite bound gives infinity, which WatcherStareDue rejects, so the stare
    /// exit never fires.
    /// </summary>
    internal static float WatcherStareDissolveTarget(float minSeconds, float maxSeconds, float roll01)
    {
        if (!Finite(minSeconds) || !Finite(maxSeconds) || minSeconds <= 0f || maxSeconds <= 0f)
        {
            return float.PositiveInfinity;
        }
        float low = Math.Min(minSeconds, maxSeconds);
        float high = Math.Max(minSeconds, maxSeconds);
        return low + (high - low) * ClampRoll01(roll01);
    }

    /// <summary>
    /// Stare time accrues only while the figure is looked at and pauses during short glances away.
    /// It resets to 0 only once the look-away passes 0.4 s, and any look zeroes the look-away
    /// timer.
    /// </summary>
    internal static void StepWatcherStare(bool lookedAt, float dt, ref float stareSeconds, ref float lookAwaySeconds)
    {
        float stare = Finite(stareSeconds) && stareSeconds > 0f ? stareSeconds : 0f;
        float away = Finite(lookAwaySeconds) && lookAwaySeconds > 0f ? lookAwaySeconds : 0f;
        float step = Finite(dt) && dt > 0f ? dt : 0f;
        if (lookedAt)
        {
            stare += step;
            away = 0f;
        }
        else
        {
            away += step;
            if (away > WatcherStareResetLookAwaySeconds)
            {
                stare = 0f;
            }
        }
        stareSeconds = stare;
        lookAwaySeconds = away;
    }

    internal static bool WatcherStareDue(bool contact, float stareSeconds, float targetSeconds)
    {
        return contact && Finite(stareSeconds) && Finite(targetSeconds) && stareSeconds >= targetSeconds;
    }

    /// <summary>
    /// A non-positive or non-finite radius disables the approach exit.
    /// </summary>
    internal static bool WatcherWithinProximity(float distance, float proximityMeters)
    {
        return Finite(distance) && Finite(proximityMeters) && proximityMeters > 0f && distance <= proximityMeters;
    }

    internal static bool WatcherUnseenDue(float unseenSeconds)
    {
        return Finite(unseenSeconds) && unseenSeconds >= WatcherUnseenDissolveSeconds;
    }

    /// <summary>
    /// Yield needs 1 s unseen plus another contact waiting, whereas the Unseen exit alone needs 6
    /// s.
    /// </summary>
    internal static bool WatcherYieldDue(float unseenSeconds, bool contactWaiting)
    {
        return contactWaiting && Finite(unseenSeconds) && unseenSeconds >= WatcherYieldUnseenSeconds;
    }

    /// <summary>
    /// Exits are checked in fixed priority: approach, stare, blink, yield, unseen, then timeout. A
    /// figure the player is close enough to therefore exits as Approach even when other exits are
    /// also due.
    /// </summary>
    internal static WatcherExit WatcherExitDue(
        float distance,
        float proximityMeters,
        float revealSecondsLeft,
        bool stareDue,
        bool blinkVanish,
        bool yieldDue,
        bool unseenDue)
    {
        if (WatcherWithinProximity(distance, proximityMeters))
        {
            return WatcherExit.Approach;
        }
        if (stareDue)
        {
            return WatcherExit.Stare;
        }
        if (blinkVanish)
        {
            return WatcherExit.Blink;
        }
        if (yieldDue)
        {
            return WatcherExit.Yield;
        }
        if (unseenDue)
        {
            return WatcherExit.Unseen;
        }
        if (!Finite(revealSecondsLeft) || revealSecondsLeft <= WatcherTimeoutLead)
        {
            return WatcherExit.Timeout;
        }
        return WatcherExit.None;
    }

    internal static bool WatcherExitMayLunge(WatcherExit exit)
    {
        return exit == WatcherExit.Timeout;
    }

    /// <summary>
    /// True when a stand that was not let go ended by timing out, going unseen or yielding without
    /// ever being on screen. A NaN on-screen time also counts as never shown, because the test is
    /// !(x &gt; 0).
    /// </summary>
    internal static bool WatcherStandWentUnseen(WatcherExit exit, float onScreenSeconds, bool letGo)
    {
        return !letGo
            && (exit == WatcherExit.Timeout || exit == WatcherExit.Unseen || exit == WatcherExit.Yield)
            && !(onScreenSeconds > 0f);
    }

    /// <summary>
    /// Without floorForced the draw stays weighted. With it, an unseen previous stand puts the
    /// watcher last, and otherwise first.
    /// </summary>
    internal static RevealDrawOrder RevealDrawOrderFor(bool floorForced, bool lastStandUnseen)
    {
        if (!floorForced)
        {
            return RevealDrawOrder.Weighted;
        }
        return lastStandUnseen ? RevealDrawOrder.WatcherLast : RevealDrawOrder.WatcherFirst;
    }

    /// <summary>
    /// The unseen flag carries over unless a reveal was planned under WatcherLast order.
    /// </summary>
    internal static bool UnseenStandAfterPlan(bool lastStandUnseen, RevealDrawOrder order, bool planned)
    {
        return lastStandUnseen && (!planned || order != RevealDrawOrder.WatcherLast);
    }

    /// <summary>
    /// ShownSeconds always advances. On screen, the step adds to OnScreenSeconds and zeroes
    /// UnseenSeconds; off screen, only the part of the step past 0.35 s counts as unseen. For
    /// example, shownBefore 0.3 and dt 0.1 give ShownSeconds 0.4 and add 0.05 s unseen.
    /// </summary>
    internal static void StepWatcherOnScreen(ref WatcherStand stand, bool onScreen, float dt)
    {
        float step = Finite(dt) && dt > 0f ? dt : 0f;
        float shownBefore = Finite(stand.ShownSeconds) && stand.ShownSeconds > 0f ? stand.ShownSeconds : 0f;
        stand.ShownSeconds = shownBefore + step;
        if (onScreen)
        {
            stand.OnScreenSeconds += step;
            stand.UnseenSeconds = 0f;
            return;
        }

        // Time before the figure has fully materialized does not count as unseen.
        stand.UnseenSeconds += Math.Max(0f, stand.ShownSeconds - Math.Max(shownBefore, WatcherMaterializeSeconds));
    }

    /// <summary>
    /// Order matters here. Dwell updates first and may latch Contact, so the stare, blink and exit
    /// checks in the same step already see the new contact; Contact is never cleared here.
    /// Over-shoulder stands skip blinks entirely. A blink vanishes only when the roll is below
    /// vanishOnLookAwayChance, and the roll is ignored on steps where no blink is due.
    /// </summary>
    internal static WatcherExit StepWatcherStand(
        ref WatcherStand stand,
        bool lookedAt,
        bool onScreen,
        bool contactWaiting,
        float distance,
        float revealSecondsLeft,
        float dt,
        float blinkRoll01,
        float vanishOnLookAwayChance)
    {
        stand.Dwell = NextDwell(stand.Dwell, lookedAt, dt);
        if (!stand.Contact && stand.Dwell >= stand.DwellTarget)
        {
            stand.Contact = true;
        }

        StepWatcherStare(lookedAt, dt, ref stand.StareSeconds, ref stand.StareAwaySeconds);

        bool blinkVanish = false;
        if (!stand.OverShoulder)
        {
            blinkVanish = StepWatcherBlink(stand.Contact, lookedAt, dt, ref stand.BlinkArmed, ref stand.BlinkAwaySeconds)
                && Finite(blinkRoll01)
                && Finite(vanishOnLookAwayChance)
                && blinkRoll01 < vanishOnLookAwayChance;
        }

        StepWatcherOnScreen(ref stand, onScreen, dt);

        return WatcherExitDue(
            distance,
            stand.ProximityMeters,
            revealSecondsLeft,
            WatcherStareDue(stand.Contact, stand.StareSeconds, stand.StareTarget),
            blinkVanish,
            WatcherYieldDue(stand.UnseenSeconds, contactWaiting),
            WatcherUnseenDue(stand.UnseenSeconds));
    }

    /// <summary>
    /// Returns the stare budget unchanged, or NaN for a negative or non-finite budget.
    /// </summary>
    internal static float WatcherPlannedSeconds(float stareBudgetSeconds)
    {
        if (!Finite(stareBudgetSeconds) || !(stareBudgetSeconds >= 0f))
        {
            return float.NaN;
        }
        return stareBudgetSeconds;
    }

    internal static bool DoorwayPlacementOk(float landingDistance, float coneAngleDegrees, bool lineOfSight, bool screamReady)
    {
        return lineOfSight
            && screamReady
            && Finite(landingDistance)
            && Finite(coneAngleDegrees)
            && landingDistance >= DoorwayMinDistance
            && landingDistance <= DoorwayMaxDistance
            && Math.Abs(coneAngleDegrees) <= DoorwayConeHalfAngle;
    }

    /// <summary>
    /// Higher is better, unlike the watcher costs. Cone and distance each score 0–1, so the 3-point
    /// near-door bonus outweighs both together. Example: 20° at 3.5 m scores 0.5 + 0.5 = 1, or 4
    /// near a door.
    /// </summary>
    internal static float DoorwayScore(float landingDistance, float coneAngleDegrees, bool nearDoor)
    {
        if (!Finite(landingDistance) || !Finite(coneAngleDegrees))
        {
            return float.NegativeInfinity;
        }
        float coneScore = 1f - Clamp01(Math.Abs(coneAngleDegrees) / DoorwayConeHalfAngle);
        float distanceScore = 1f - Clamp01(Math.Abs(landingDistance - DoorwayIdealDistance) / (DoorwayMaxDistance - DoorwayIdealDistance));
        return (nearDoor ? DoorwayNearDoorBonus : 0f) + coneScore + distanceScore;
    }

    /// <summary>
    /// Total doorway time is hop + emerge + the fixed 1.2 s scream wait + sink. Any negative or
    /// non-finite part yields NaN.
    /// </summary>
    internal static float DoorwayPlannedSeconds(float hopSeconds, float emergeSeconds, float sinkSeconds)
    {
        if (!Finite(hopSeconds)
            || !Finite(emergeSeconds)
            || !Finite(sinkSeconds)
            || hopSeconds < 0f
            || emergeSeconds < 0f
            || sinkSeconds < 0f)
        {
            return float.NaN;
        }
        return hopSeconds + emergeSeconds + DoorwayScreamWaitSeconds + sinkSeconds;
    }

    /// <summary>
    /// The lateral offset is compared as an absolute value, so a spot on either side qualifies.
    /// </summary>
    internal static bool ArmPlacementOk(float lateral, float forward, float normalY, float facingDot)
    {
        return Finite(lateral)
            && Finite(forward)
            && Finite(normalY)
            && Finite(facingDot)
            && Math.Abs(lateral) >= ArmMinLateral
            && Math.Abs(lateral) <= ArmMaxLateral
            && forward >= ArmMinForward
            && forward <= ArmMaxForward
            && Math.Abs(normalY) <= ArmMaxNormalY
            && facingDot >= ArmMinFacing;
    }

    /// <summary>
    /// Three phases, each eased by SmoothStep01: extend from reach 0 to 1 at −35° for 0.25 s, swipe
    /// from −35° to +35° at full reach until 0.6 s, then retract to 0 at +35° until 0.9 s. Times
    /// outside [0, 0.9), or non-finite ones, give the invisible default pose.
    /// </summary>
    internal static ArmPose ArmPoseAt(float elapsed)
    {
        if (!Finite(elapsed) || elapsed < 0f || elapsed >= ArmSeconds)
        {
            return default;
        }
        if (elapsed < ArmExtendSeconds)
        {
            return new ArmPose(true, SmoothStep01(elapsed / ArmExtendSeconds), -ArmSwipeHalfAngle);
        }
        if (elapsed < ArmSwipeEnd)
        {
            float swipe = SmoothStep01((elapsed - ArmExtendSeconds) / ArmSwipeSeconds);
            return new ArmPose(true, 1f, -ArmSwipeHalfAngle + 2f * ArmSwipeHalfAngle * swipe);
        }
        return new ArmPose(true, 1f - SmoothStep01((elapsed - ArmSwipeEnd) / ArmRetractSeconds), ArmSwipeHalfAngle);
    }

    /// <summary>
    /// Rolls in [0, 0.3) pass, so a uniform roll in [0, 1) allows a knock 30% of the time.
    /// </summary>
    internal static bool ArmKnockRollAllows(float roll)
    {
        return Finite(roll) && roll >= 0f && roll < ArmKnockChance;
    }

    /// <summary>
    /// An invalid duration or elapsed time reports 1, finished, rather than a partial fade.
    /// </summary>
    internal static float DissolveProgress(double elapsed, float duration)
    {
        if (!Finite(duration) || duration <= 0f || double.IsNaN(elapsed) || double.IsInfinity(elapsed))
        {
            return 1f;
        }
        return (float)Math.Clamp(elapsed / duration, 0d, 1d);
    }

    /// <summary>
    /// Visibility falls from 1 to 0 as progress runs from 0 to 1, staggered by part: drape over
    /// 0–0.6, hands over 0.1–0.7 and head over 0.55–1, so the head fades last. Non-finite progress
    /// gives 0.
    /// </summary>
    internal static float RendererVisibility(PassengerRendererRole role, float progress)
    {
        if (!Finite(progress))
        {
            return 0f;
        }
        float t = Clamp01(progress);
        switch (role)
        {
            case PassengerRendererRole.Head:
                return 1f - SmoothStep(0.55f, 1f, t);
            case PassengerRendererRole.Hands:
                return 1f - SmoothStep(0.1f, 0.7f, t);
            default:
                return 1f - SmoothStep(0f, 0.6f, t);
        }
    }

    /// <summary>
    /// Exact, case-sensitive name match. Any other name, null included, is treated as Drape.
    /// </summary>
    internal static PassengerRendererRole RoleForRendererName(string name)
    {
        if (string.Equals(name, "PassengerSkin", StringComparison.Ordinal))
        {
            return PassengerRendererRole.Head;
        }
        if (string.Equals(name, "Hand_LP.133", StringComparison.Ordinal))
        {
            return PassengerRendererRole.Hands;
        }
        return PassengerRendererRole.Drape;
    }

    /// <summary>
    /// Afterimages spawn only within the half-open window [0, 0.15) s after the dissolve starts.
    /// </summary>
    internal static bool AfterimagesDue(double elapsedSinceDissolve)
    {
        return !double.IsNaN(elapsedSinceDissolve)
            && !double.IsInfinity(elapsedSinceDissolve)
            && elapsedSinceDissolve >= 0d
            && elapsedSinceDissolve < AfterimageSpawnWindow;
    }

    /// <summary>
    /// Image i starts i × 0.05 s late, lives 0.4 s and fades linearly from 0.45 × (1 − 0.25i),
    /// which is 0.45, 0.3375 or 0.225. Example: image 1 at age 0.25 has local age 0.2 and alpha
    /// 0.3375 × 0.5 ≈ 0.169.
    /// </summary>
    internal static float AfterimageAlpha(int index, float age)
    {
        if (index < 0 || index >= AfterimageCount || !Finite(age))
        {
            return 0f;
        }
        float localAge = age - index * AfterimageDelaySeconds;
        if (localAge < 0f || localAge >= AfterimageSeconds)
        {
            return 0f;
        }
        return AfterimageStartAlpha * (1f - AfterimageAlphaStep * index) * (1f - localAge / AfterimageSeconds);
    }

    /// <summary>
    /// Drift grows linearly over the same per-image lifetime to (i + 1) × 0.12, that is 0.12, 0.24
    /// or 0.36, and then holds. Before an image starts, its drift is 0.
    /// </summary>
    internal static float AfterimageDrift(int index, float age)
    {
        if (index < 0 || index >= AfterimageCount || !Finite(age))
        {
            return 0f;
        }
        return (index + 1) * AfterimageDriftStep * Clamp01((age - index * AfterimageDelaySeconds) / AfterimageSeconds);
    }

    /// <summary>
    /// Rescales x between the edges into [0, 1] before easing, so edge1 must differ from edge0.
    /// </summary>
    private static float SmoothStep(float edge0, float edge1, float x)
    {
        return SmoothStep01((x - edge0) / (edge1 - edge0));
    }

    /// <summary>
    /// Cubic ease 3t² − 2t³ with zero slope at both ends; the input is clamped first.
    /// </summary>
    private static float SmoothStep01(float t)
    {
        t = Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    private static float Clamp01(float value)
    {
        return Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// A non-finite roll falls back to the midpoint 0.5 rather than to an extreme.
    /// </summary>
    private static float ClampRoll01(float value)
    {
        if (!Finite(value))
        {
            return 0.5f;
        }
        return Math.Clamp(value, 0f, 1f);
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Mutable state of one watcher stand, advanced in place through ref by the Step methods.
    /// </summary>
    internal struct WatcherStand
    {
        public bool OverShoulder;
        public bool Contact;
        public bool BlinkArmed;
        public float DwellTarget;
        public float StareTarget;
        public float ProximityMeters;
        public float Dwell;
        public float StareSeconds;
        public float StareAwaySeconds;
        public float BlinkAwaySeconds;
        public float ShownSeconds;
        public float OnScreenSeconds;
        public float UnseenSeconds;

        /// <summary>
        /// Only the targets and settings are filled in. All timers start at 0, and Contact and
        /// BlinkArmed start false, so no blink can fire before the figure has been looked at during
        /// contact.
        /// </summary>
        internal static WatcherStand Begin(
            bool overShoulder,
            float dwellRoll01,
            float stareMinSeconds,
            float stareMaxSeconds,
            float stareRoll01,
            float proximityMeters)
        {
            return new WatcherStand
            {
                OverShoulder = overShoulder,
                DwellTarget = WatcherDwellTarget(dwellRoll01),
                StareTarget = WatcherStareDissolveTarget(stareMinSeconds, stareMaxSeconds, stareRoll01),
                ProximityMeters = proximityMeters,
            };
        }
    }
}
