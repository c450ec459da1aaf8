/*
 * Holds the engine-free rules for a passenger throwing scrap at a player. Evaluate gates a throw
 * attempt, the item and path checks decide what may be picked up, and the cooldown and search
 * helpers schedule retries. FlightSeconds, LeadPoint and LaunchVelocity turn a target into a
 * launch velocity that ArcPoint replays, stepped in 20 ms ticks by StepsDue up to MaxSteps. The
 * remaining methods map the throw phase and item parenting to what is shown, released, attached
 * and played as a whoosh.
 */
using System;

namespace PriveZa.AI;

/// <summary>A plain float triple so the arc math compiles without the engine.</summary>
internal readonly struct ThrowVec
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public ThrowVec(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static ThrowVec operator +(ThrowVec a, ThrowVec b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static ThrowVec operator -(ThrowVec a, ThrowVec b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static ThrowVec operator *(ThrowVec a, float k) => new(a.X * k, a.Y * k, a.Z * k);

    public static ThrowVec Lerp(ThrowVec a, ThrowVec b, float t)
    {
        // A NaN fraction yields a, and t outside 0..1 is clamped, so Lerp never extrapolates past
        // either end.
        float tt = float.IsNaN(t) ? 0f : Math.Clamp(t, 0f, 1f);
        return a + ((b - a) * tt);
    }
}

internal static class PassengerThrowPolicy
{
    internal const float MinCooldownSeconds = 20f;
    internal const float MinRange = 4f;
    internal const float RetryAfterFailedApproachSeconds = 10f;
    internal const float MaxApproachPathMeters = 6f;
    internal const float FallbackItemSearchRadius = 25f;
    internal const float FallbackApproachPathMax = 25f;
    internal const float PickupReachMeters = 1.4f;
    internal const float ApproachTimeoutSeconds = 4f;
    internal const float FallbackApproachTimeoutSeconds = 17f;
    internal const float SearchIntervalSeconds = 5f;
    internal const float PickupSeconds = 0.4f;
    internal const float AimSeconds = 0.25f;
    internal const float WindupSeconds = 0.3f;
    internal const float ShimmerTailSeconds = 0.3f;
    internal const float ShimmerAlpha = 0.1f;
    internal const float MaxFlightSeconds = 2.5f;
    internal const float SimStepSeconds = 0.02f;
    // The float step counts do not sum to an exact integer, so the total is rounded.
    internal static readonly int MaxSteps =
        (int)Math.Round(WindupSeconds / SimStepSeconds + MaxFlightSeconds / SimStepSeconds);

    internal const float HitRadius = 0.3f;
    internal const float MaxLeadMeters = 2.5f;

    internal const float MinFlightSeconds = 0.3f;
    internal const float MaxAimFlightSeconds = 0.85f;
    internal const float ThrowSpeedMetersPerSecond = 16f;
    internal const int MaxWhooshSlots = 31;
    internal static float StepTime(int step) => step * SimStepSeconds;

    internal static float PresentedFlightSeconds(double sinceLaunch)
    {
        // MaxSteps is round(15 + 125) = 140, so the presented flight time is clamped to 0..2.8 s;
        // a NaN or non-positive sinceLaunch gives 0.
        return !(sinceLaunch > 0) ? 0f : (float)Math.Min(sinceLaunch, StepTime(MaxSteps));
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing one names the result, so a dead enemy
    /// reports Dead even while it is cooling down. A NaN distance fails the negated range test and
    /// reports TooClose.
    /// </summary>
    internal static ScrapThrowGate Evaluate(in ScrapThrowGateInput input)
    {
        if (!input.Enabled)
        {
            return ScrapThrowGate.Disabled;
        }

        if (!input.Alive)
        {
            return ScrapThrowGate.Dead;
        }

        if (!input.Revealed)
        {
            return ScrapThrowGate.Hidden;
        }

        if (input.Possessing)
        {
            return ScrapThrowGate.Possessing;
        }

        if (input.Stunned)
        {
            return ScrapThrowGate.Stunned;
        }

        if (input.Busy)
        {
            return ScrapThrowGate.Busy;
        }

        if (!CooldownElapsed(input.Now, input.ReadyAt))
        {
            return ScrapThrowGate.Cooling;
        }

        if (!input.HasTarget)
        {
            return ScrapThrowGate.NoTarget;
        }

        if (!input.TargetInside)
        {
            return ScrapThrowGate.TargetOutside;
        }

        if (!(input.TargetDistance >= MinRange))
        {
            return ScrapThrowGate.TooClose;
        }

        if (!(input.TargetDistance <= input.MaxRange))
        {
            return ScrapThrowGate.TooFar;
        }

        if (!input.HasLineOfSight)
        {
            return ScrapThrowGate.NoLineOfSight;
        }

        return ScrapThrowGate.Ok;
    }

    internal static double ReadyAfterThrow(double now, float configuredCooldown)
    {
        // The configured cooldown can only lengthen the wait: 12 s becomes 20, 30 stays 30, and
        // NaN falls back to 20.
        return now + (float.IsNaN(configuredCooldown) ? MinCooldownSeconds : Math.Max(MinCooldownSeconds, configuredCooldown));
    }

    internal static double ReadyAfterFailedApproach(double now)
    {
        return now + RetryAfterFailedApproachSeconds;
    }

    internal static bool CooldownElapsed(double now, double readyAt)
    {
        return now >= readyAt;
    }

    internal static bool SearchDue(double now, double nextSearchAt)
    {
        return now >= nextSearchAt;
    }

    internal static double NextSearchAt(double now)
    {
        return now + SearchIntervalSeconds;
    }

    internal static bool SearchAllowed(
        bool fallback,
        double now,
        double nextSearchAt)
    {
        // A fallback search skips the 5 s search timer entirely.
        return fallback || SearchDue(now, nextSearchAt);
    }

    internal static float ItemSearchRadius(bool fallback)
    {
        return fallback ? FallbackItemSearchRadius : 7.4f;
    }

    internal static float ApproachTimeout(bool fallback)
    {
        return fallback ? FallbackApproachTimeoutSeconds : ApproachTimeoutSeconds;
    }

    internal static bool ItemEligible(in ScrapItemFacts facts, bool fallback)
    {
        return ItemFiltersPass(in facts) && PathAcceptable(facts.PathComplete, facts.PathLength, fallback);
    }

    // Every rule short of the path gate.
    internal static bool ItemFiltersPass(in ScrapItemFacts facts)
    {
        return facts.Active
            && facts.IsScrap
            && facts.GrabbableToEnemies
            && !facts.Deactivated
            && !facts.ItemUsedUp
            && !facts.IsHeld
            && !facts.HeldByPlayerOnServer
            && !facts.IsHeldByEnemy
            && !facts.IsPocketed
            && !facts.HasParentObject
            && facts.InFactory
            && !facts.InShipRoom
            && !facts.InElevator
            && !facts.Reserved
            && !facts.DockedApparatus;
    }

    internal static bool PathAcceptable(bool complete, float length, bool fallback)
    {
        // Length must lie in 0..6 m normally or 0..25 m in fallback; an incomplete path or a NaN
        // length fails.
        return complete
            && length >= 0f
            && length <= (fallback ? FallbackApproachPathMax : MaxApproachPathMeters);
    }

    // Proportional to how far the item must go, clamped to MinFlightSeconds..MaxAimFlightSeconds.
    internal static float FlightSeconds(float horizontalDistance)
    {
        // Zero, negative, NaN and negative infinity give the shortest flight, and positive
        // infinity gives the longest. Otherwise 8 m at 16 m/s gives 0.5 s, 2 m (0.125 s) is raised
        // to 0.3, and 20 m (1.25 s) is cut to 0.85.
        if (!(horizontalDistance > 0f) || float.IsInfinity(horizontalDistance))
        {
            return float.IsPositiveInfinity(horizontalDistance) ? MaxAimFlightSeconds : MinFlightSeconds;
        }

        return Math.Clamp(horizontalDistance / ThrowSpeedMetersPerSecond, MinFlightSeconds, MaxAimFlightSeconds);
    }

    // v solving origin + v t + (0, 1/2 g t^2, 0) = aim at t seconds.
    internal static ThrowVec LaunchVelocity(ThrowVec origin, ThrowVec aim, float gravityY, float flightSeconds)
    {
        // A non-positive, NaN or infinite time falls back to 0.3 s so the division below stays
        // finite.
        float t = flightSeconds > 0f && !float.IsInfinity(flightSeconds)
            ? flightSeconds
            : MinFlightSeconds;
        ThrowVec halfDropDisplacement = new(0f, .5f * gravityY * t * t, 0f);
        // Example with gravity -9.81 and t = 0.5: aiming 8 m along X from the origin gives a drop
        // term of -1.226, so the velocity is (16, 2.4525, 0). ArcPoint at 0.5 s then returns (8,
        // 0, 0).
        ThrowVec velocity = aim - origin - halfDropDisplacement;
        return velocity * (1f / t);
    }

    // Gravity-accrual airborne model (no drag).
    internal static ThrowVec ArcPoint(ThrowVec origin, ThrowVec velocity, float gravityY, float t)
    {
        return origin + (velocity * t) + new ThrowVec(0f, .5f * gravityY * t * t, 0f);
    }

    // Horizontal lead only, capped at MaxLeadMeters; leadSeconds may be 0 to force no lead.
    internal static ThrowVec LeadPoint(ThrowVec targetPos, ThrowVec targetVelocity, float leadSeconds)
    {
        if (!(leadSeconds > 0f))
        {
            return targetPos;
        }

        float dx = targetVelocity.X * leadSeconds;
        float dz = targetVelocity.Z * leadSeconds;
        // A non-finite offset leaves the aim on the target rather than producing a NaN point.
        if (float.IsNaN(dx) || float.IsNaN(dz) || float.IsInfinity(dx) || float.IsInfinity(dz))
        {
            return targetPos;
        }

        float magnitude = (float)Math.Sqrt(dx * dx + dz * dz);
        // Only the horizontal offset is scaled: velocity (4, 0, 3) with a 1 s lead gives a 5 m
        // offset, which is scaled by 0.5 to (2, 1.5). Y stays at the target's height.
        if (magnitude > MaxLeadMeters)
        {
            float k = MaxLeadMeters / magnitude;
            dx *= k;
            dz *= k;
        }

        return new ThrowVec(targetPos.X + dx, targetPos.Y, targetPos.Z + dz);
    }

    // How many 20 ms steps are owed after stepsDone of them, `elapsed` seconds in.
    // Never negative: asking about an earlier instant has nothing owed.
    internal static int StepsDue(double elapsed, int stepsDone)
    {
        if (!(elapsed > 0d))
        {
            return 0;
        }

        // The epsilon keeps an elapsed time that is an exact step multiple from flooring one step
        // short. For example, 0.1 s owes 5 steps, so with 3 done this returns 2; the owed count is
        // capped at MaxSteps.
        int owed = (int)Math.Min(Math.Floor(elapsed / SimStepSeconds + 1e-9), MaxSteps);
        return Math.Max(0, owed - stepsDone);
    }

    internal static bool IsThrowVictim(bool hasTarget, ulong targetClientId, ulong candidateClientId, bool candidateAlive)
    {
        return hasTarget && candidateAlive && candidateClientId == targetClientId;
    }

    // A throw resolves once.
    internal static bool TryRegisterHit(ref bool hitDone)
    {
        // The first call with the flag clear sets it and returns true; every later call with the
        // same flag returns false.
        if (hitDone)
        {
            return false;
        }

        hitDone = true;
        return true;
    }

    internal static bool AbortReleasesItem(ScrapThrowPhase phase, ScrapThrowAbortReason reason)
    {
        // An aborted throw releases the item only while it is held or flying, and not when the
        // abort reason is ItemLost.
        return (phase == ScrapThrowPhase.Holding || phase == ScrapThrowPhase.Flight)
            && reason != ScrapThrowAbortReason.ItemLost;
    }

    internal static ScrapThrowLocalView LocalView(ScrapThrowPhase phase, double now, double launchTime)
    {
        // During Flight the item still shows in hand until now reaches launchTime. Released shows
        // it settled, and any other phase shows nothing.
        return phase switch
        {
            ScrapThrowPhase.Holding => ScrapThrowLocalView.InHand,
            ScrapThrowPhase.Flight => now >= launchTime
                ? ScrapThrowLocalView.InFlight
                : ScrapThrowLocalView.InHand,
            ScrapThrowPhase.Released => ScrapThrowLocalView.Settled,
            _ => ScrapThrowLocalView.Nothing,
        };
    }

    internal static bool ShimmerActive(
        ScrapThrowPhase phase,
        double now,
        double launchTime,
        double shimmerUntil)
    {
        // Shimmer covers the whole hold, lasts 0.3 s past launch during flight, and after release
        // runs until shimmerUntil.
        return phase switch
        {
            ScrapThrowPhase.Holding => true,
            ScrapThrowPhase.Flight => now < launchTime + ShimmerTailSeconds,
            ScrapThrowPhase.Released => now < shimmerUntil,
            _ => false,
        };
    }

    internal static bool ItemFree(bool heldByPlayer, bool hasParent, bool parentIsOurCarrier)
    {
        // An item held by a player is never free, and one with a parent is free only when that
        // parent is our carrier.
        return !heldByPlayer && (!hasParent || parentIsOurCarrier);
    }

    internal static ScrapAttachStep AttachStep(bool resolved, bool startRan, bool itemFree)
    {
        // Attaching waits until both the resolve and the start have happened. After that, an item
        // that is not free is skipped rather than waited on.
        if (!resolved || !startRan)
        {
            return ScrapAttachStep.Wait;
        }

        return itemFree ? ScrapAttachStep.Attach : ScrapAttachStep.Skip;
    }

    internal static bool ReleaseOwesSettle(bool liveChange, bool trackedPending, bool attached)
    {
        return attached || trackedPending || liveChange;
    }

    internal static bool ShouldSettleOnRelease(bool liveChange, bool trackedPending, bool attached, bool itemFree)
    {
        // A settle is owed if the item was attached, a tracked change is pending, or a live change
        // happened, but it is only done when the item is free.
        return itemFree && ReleaseOwesSettle(liveChange, trackedPending, attached);
    }

    internal static ScrapCarryLoss ClassifyCarry(
        bool onOurCarrier,
        bool heldByPlayer,
        bool hasParent,
        bool parentIsPlayerHolder,
        bool parentIsHoarder)
    {
        // Order matters here: a player holding the item counts as Freed even while it is still on
        // our carrier.
        if (heldByPlayer)
        {
            return ScrapCarryLoss.Freed;
        }

        if (onOurCarrier)
        {
            return ScrapCarryLoss.StillOurs;
        }

        if (!hasParent || parentIsPlayerHolder)
        {
            return ScrapCarryLoss.Freed;
        }

        return parentIsHoarder ? ScrapCarryLoss.ToHoarder : ScrapCarryLoss.ToEnemy;
    }

    internal static bool ClearsEnemyFlag(ScrapCarryLoss loss)
    {
        // The enemy flag is cleared when the item was freed or went to a hoarder, but not when
        // another enemy took it.
        return loss == ScrapCarryLoss.Freed || loss == ScrapCarryLoss.ToHoarder;
    }

    internal static bool CloseEnemyHook(bool paired, ScrapCarryLoss loss)
    {
        return paired && loss == ScrapCarryLoss.Freed;
    }

    internal static bool WhooshMayPlay(ScrapThrowPhase phase, double shimmerUntil)
    {
        // During Released, a shimmerUntil of 0 or less blocks the whoosh.
        return phase == ScrapThrowPhase.Flight
            || (phase == ScrapThrowPhase.Released && shimmerUntil > 0d);
    }

    internal static bool ShouldStartWhoosh(
        bool enemyDead,
        sbyte variant,
        bool startedThisLaunch,
        double sinceLaunch,
        float clipLength)
    {
        // The whoosh starts at most once per launch, needs a living enemy and a non-negative
        // variant, and starts only while sinceLaunch lies in 0..clipLength.
        return !enemyDead
            && variant >= 0
            && !startedThisLaunch
            && sinceLaunch >= 0d
            && sinceLaunch < clipLength;
    }

    // Picks a present slot by roll01, avoiding the previous slot when another is available.
    internal static int NextWhooshSlot(int presentMask, int previousSlot, float roll01)
    {
        // Counts set bits for slots 0..30 only, so the mask's sign bit is never read.
        int presentCount = 0;
        for (int slot = 0; slot < MaxWhooshSlots; slot++)
        {
            if (WhooshSlotPresent(presentMask, slot))
            {
                presentCount++;
            }
        }

        if (presentCount == 0)
        {
            return -1;
        }

        // The previous slot is excluded only when it is present and another slot exists; a
        // previousSlot of -1 excludes nothing.
        bool skipPrevious = presentCount > 1 && WhooshSlotPresent(presentMask, previousSlot);
        int choices = skipPrevious ? presentCount - 1 : presentCount;
        float roll = float.IsNaN(roll01) || float.IsInfinity(roll01)
            ? 0.5f
            : Math.Clamp(roll01, 0f, 1f);
        // The roll is clamped so 1.0 maps to the last choice, and NaN or infinity uses 0.5.
        // Example: mask 0b1011 (slots 0, 1, 3), previous 1, roll 0.6 gives 3 present, 2 choices
        // and pick 1. Slot 0 is passed over, slot 1 is skipped, and slot 3 is returned.
        int pick = (int)Math.Min(choices - 1, (double)roll * choices);
        for (int slot = 0; slot < MaxWhooshSlots; slot++)
        {
            if (!WhooshSlotPresent(presentMask, slot))
            {
                continue;
            }

            if (skipPrevious && slot == previousSlot)
            {
                continue;
            }

            // The post-decrement counts down through the eligible slots and returns the one
            // reached when pick hits zero.
            if (pick-- == 0)
            {
                return slot;
            }
        }

        return -1;
    }

    private static bool WhooshSlotPresent(int presentMask, int slot)
    {
        return slot >= 0
            && slot < MaxWhooshSlots
            && (presentMask & (1 << slot)) != 0;
    }
}
