using System;

namespace LorriLia;

internal readonly struct ToyNoticeLimits
{
    internal readonly float SightRange;
    internal readonly float CloseRange;
    internal readonly float CrouchSpeed;
    internal readonly float CrouchRange;
    internal readonly float WalkSpeed;
    internal readonly float WalkRange;
    internal readonly float SprintSpeed;
    internal readonly float SprintRange;

    internal ToyNoticeLimits(
        float sightRange, float closeRange, float crouchSpeed, float crouchRange,
        float walkSpeed, float walkRange, float sprintSpeed, float sprintRange)
    {
        SightRange = sightRange;
        CloseRange = closeRange;
        CrouchSpeed = crouchSpeed;
        CrouchRange = crouchRange;
        WalkSpeed = walkSpeed;
        WalkRange = walkRange;
        SprintSpeed = sprintSpeed;
        SprintRange = sprintRange;
    }
}

/// <summary>What hearing a sound does to one kind: where it looks, and what it walks to.</summary>
internal readonly struct ToyNoiseReaction
{
    internal readonly bool Mark;
    internal readonly bool Investigate;

    internal ToyNoiseReaction(bool mark, bool investigate)
    {
        Mark = mark;
        Investigate = investigate;
    }
}

internal static class ToySensesLogic
{
    internal const float StillStepMetres = 0.025908f;

    internal const float TowardNearMetres = 28.575f;
    internal const float TowardDetourMetres = 47.625f;

    internal static bool IsNoticed(ToyNotice notice)
        => notice == ToyNotice.Forced || notice == ToyNotice.Close || notice == ToyNotice.Alerted
           || notice == ToyNotice.Lit || notice == ToyNotice.Marked || notice == ToyNotice.SpeedBand;

    /// <summary>
    /// How a sighting resolves, in order of precedence.
    /// </summary>
    internal static ToyNotice Notice(
        bool vetoed, bool forced, bool alerted, float distance, bool lineOfSight, bool toyStunned, bool fleeStunner,
        bool lit, bool marked, float speed, in ToyNoticeLimits limits)
    {
        // Precedence matters: each check below shadows the later ones, so reordering changes who
        // notices whom.
        if (vetoed)
        {
            return ToyNotice.Vetoed;
        }

        // Forced still needs sight and range; without them it falls through to the ordinary
        // checks.
        if (forced && lineOfSight && distance <= limits.SightRange)
        {
            return ToyNotice.Forced;
        }

        // Fleeing a stunner outranks even a player at close range.
        if (toyStunned && fleeStunner)
        {
            return ToyNotice.Stunned;
        }

        if (lineOfSight && distance < limits.CloseRange)
        {
            return ToyNotice.Close;
        }

        // Any other stun yields only after a close-range sighting has had its turn.
        if (toyStunned)
        {
            return ToyNotice.Stunned;
        }

        // Alerted skips sight and range checks entirely.
        if (alerted)
        {
            return ToyNotice.Alerted;
        }

        if (!lineOfSight || distance > limits.SightRange)
        {
            return ToyNotice.None;
        }

        if (lit)
        {
            return ToyNotice.Lit;
        }

        if (marked)
        {
            return ToyNotice.Marked;
        }

        return InSpeedBand(speed, distance, in limits) ? ToyNotice.SpeedBand : ToyNotice.None;
    }

    /// <summary>Whether the recorded stunner is still the controlled, living player.</summary>
    internal static bool StillFleeStunner(ulong recordedClientId, ulong clientId, bool controlled, bool dead)
        => controlled && !dead && clientId == recordedClientId;

    /// <summary>One-shot judging with a re-entry guard; <paramref name="judge"/> takes the toy whose hold it ignores.</summary>
    internal static bool JudgeWithOwnHoldAside<THolder, TPlayer>(
        ref THolder hold, THolder self, TPlayer player, Func<THolder, TPlayer, bool> judge)
        where THolder : class
    {
        // When the hold is someone else's, the judge runs without touching it.
        if (!ReferenceEquals(hold, self))
        {
            return judge(self, player);
        }

        // The hold is cleared for the call and restored in finally, so it comes back even when
        // judge throws.
        hold = default;
        try
        {
            return judge(self, player);
        }
        finally
        {
            hold = self;
        }
    }

    internal static bool InSpeedBand(float speed, float distance, in ToyNoticeLimits limits)
    {
        if (speed <= limits.CrouchSpeed)
        {
            return distance < limits.CrouchRange;
        }

        if (speed <= limits.WalkSpeed)
        {
            return distance < limits.WalkRange;
        }

        // Above the sprint speed the player is noticed at any distance inside sight range.
        return !(speed <= limits.SprintSpeed) || distance < limits.SprintRange;
    }

    internal static bool ChaseExpired(float now, float lastNoticedAt, float memorySeconds)
        => now - lastNoticedAt >= memorySeconds;

    /// <summary>
    /// The nearest noticed target, but the current one is kept unless another is closer by more than
    /// the given margin.
    /// </summary>
    internal static int ChooseTarget(int count, bool[] noticed, float[] distance, int current, float switchMargin)
    {
        int nearest = -1;
        for (int i = 0; i < count; i++)
        {
            // Ties keep the lower index, since only a strictly shorter distance replaces the
            // nearest.
            if (noticed[i] && (nearest < 0 || distance[i] < distance[nearest]))
            {
                nearest = i;
            }
        }

        // The current target stays unless the nearest beats it by more than the margin. Example:
        // current at 10, nearest at 8, margin 3 keeps current.
        return nearest >= 0 && current >= 0 && current < count && noticed[current]
               && distance[nearest] + switchMargin >= distance[current]
            ? current
            : nearest;
    }

    /// <summary>
    /// The flashlight stun: inside the stun range and angle, and with a clear line between.
    /// </summary>
    internal static bool FlashlightStuns(
        bool stateAllows, float distance, float facingAngle, bool lineOfSight, bool mayBeStunned,
        float stunRange, float stunAngle)
        => stateAllows
           && distance <= stunRange
           && facingAngle < stunAngle
           && lineOfSight
           && mayBeStunned;

    /// <summary>A whole number drawn the way the mod's rolls are, clamped to the inclusive range.</summary>
    internal static int RandomWhole(int min, int max, double unit)
    {
        if (min > max)
        {
            (min, max) = (max, min);
        }

        // Built in double so max - min + 1 can't overflow int; the clamp covers a unit of 1 or
        // outside [0, 1).
        int value = (int)Math.Floor(unit * ((double)max - min + 1d)) + min;
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Which patrol walk a wander starts the kind on; <paramref name="hasPlayerPoint"/> is whether a
    /// player is up to aim at.
    /// </summary>
    internal static ToyPatrolPlan ChoosePatrolPlan(bool kindPatrolsToward, bool hasPlayerPoint, float playerPointDistance)
    {
        if (!kindPatrolsToward || !hasPlayerPoint)
        {
            return ToyPatrolPlan.Random;
        }

        // A near player gets a detour first rather than a straight walk at them.
        return playerPointDistance < TowardNearMetres
            ? ToyPatrolPlan.DetourThenTowardPlayer
            : ToyPatrolPlan.TowardPlayer;
    }

    /// <summary>
    /// The speed a tick's displacement implies, with near-zero distances reading as zero movement.
    /// </summary>
    internal static float SampleSpeed(float distance, float elapsed, float stillStep)
    {
        // A displacement under the still step reads as standing, hiding jitter from the speed
        // bands.
        if (elapsed <= 0f || distance < stillStep)
        {
            return 0f;
        }

        return distance / elapsed;
    }

    internal static bool PatrolRuns(float pathLength, float runPathLength)
        => pathLength > runPathLength;

    /// <summary>
    /// The kind's speed with the multiplier applied, capped.
    /// </summary>
    internal static float GaitSpeed(float kindSpeed, float multiplier)
        => Math.Min(kindSpeed * Math.Max(0f, multiplier), 16f);

    /// <summary>
    /// Swings a heading toward a target, taking the short way round and never more than
    /// <paramref name="maxDegrees"/> per call.
    /// </summary>
    internal static float TurnToward(float currentYaw, float targetYaw, float maxDegrees)
    {
        // C# % keeps the dividend's sign, so step is in (-360, 360) before the wrap to (-180,
        // 180].
        float step = (targetYaw - currentYaw) % 360f;
        if (step > 180f)
        {
            step -= 360f;
        }
        else if (step <= -180f)
        {
            step += 360f;
        }

        // A negative turn limit would swap the clamp bounds, so it is floored at zero.
        float turn = Math.Max(0f, maxDegrees);
        step = Math.Max(-turn, Math.Min(turn, step));

        float yaw = (currentYaw + step) % 360f;
        if (yaw < 0f)
        {
            yaw += 360f;
        }

        // A float whose wrap deficit rounds to 360 would read as a full turn.
        return yaw >= 360f ? 0f : yaw;
    }

    /// <summary>
    /// What hearing a sound does to a toy: the player beside it marks it unless ignored or already
    /// marked; a toy that walks to sounds investigates.
    /// </summary>
    internal static ToyNoiseReaction ReactToNoise(bool playerBeside, bool targetable, bool ignored, bool alreadyMarked, bool walksToSounds)
    {
        // A player beside but untargetable suppresses investigation too.
        if (playerBeside && !targetable)
        {
            return default; // neither marks nor investigates
        }

        return new ToyNoiseReaction(
            mark: playerBeside && !ignored && !alreadyMarked, investigate: walksToSounds);
    }

    /// <summary>
    /// Which hiding spot is picked: the spots within <paramref name="maxToyDistance"/> of the toy,
    /// ordered by farthest from the threat first then nearest the toy, are tested for hiddenness in
    /// that order until one is hidden or the cap is spent. Otherwise the first reachable spot comes
    /// back, or -1 where none was reachable.
    /// </summary>
    internal static int ChooseHidingSpot<TPoint>(int count, float[] threatDistance, float[] toyDistance, float maxToyDistance, int[] order, Func<int, TPoint, bool> hidden, ReachableSpot<TPoint> reachable, int maxHiddenTests, out bool isHidden, out TPoint point)
    {
        isHidden = false;
        point = default;
        // The order array is scratch space for the sorted spots and must hold at least count
        // entries.
        if (order.Length < count)
        {
            return -1;
        }

        int candidates = 0;
        for (int spot = 0; spot < count; spot++)
        {
            if (toyDistance[spot] > maxToyDistance)
            {
                continue;
            }

            // A linear insertion avoids allocating a comparer delegate on the frame.
            int slot = candidates++;
            // Order is farthest from the threat first, with ties going to the spot nearest the
            // toy.
            while (slot > 0 && HidesBefore(spot, order[slot - 1], threatDistance, toyDistance))
            {
                order[slot] = order[slot - 1];
                slot--;
            }

            order[slot] = spot;
        }

        int first = -1;
        TPoint firstPoint = default;
        int tested = 0;
        for (int i = 0; i < candidates; i++)
        {
            // Once a reachable spot is known and the hidden tests are spent, nothing more can change.
            if (first >= 0 && tested >= maxHiddenTests)
            {
                break;
            }

            int spot = order[i];
            if (!reachable(spot, out TPoint start))
            {
                continue;
            }

            if (first < 0)
            {
                first = spot;
                firstPoint = start;
            }

            // With the hidden tests spent, the loop continues only to find a first reachable spot.
            if (tested >= maxHiddenTests)
            {
                continue;
            }

            tested++;
            if (hidden(spot, start))
            {
                isHidden = true;
                point = start;
                return spot;
            }
        }

        // No hidden spot was found; isHidden stays false and the first reachable spot is returned,
        // or -1.
        point = firstPoint;
        return first;
    }

    /// <summary>
    /// The reachable point whose distance from the owner is nearest <paramref name="target"/>, preferring
    /// the farther of two candidates at equal distance.
    /// </summary>
    internal static int ChoosePointNear(int count, float[] distance, float target, int[] order, Func<int, bool> reachable)
    {
        if (order.Length < count)
        {
            return -1;
        }

        for (int candidate = 0; candidate < count; candidate++)
        {
            int slot = candidate;
            // Equal distance from target prefers the larger distance, so the farther point wins.
            while (slot > 0 && IsNearer(candidate, order[slot - 1], distance, target))
            {
                order[slot] = order[slot - 1];
                slot--;
            }

            order[slot] = candidate;
        }

        // The request is the expensive part of this walk.
        for (int i = 0; i < count; i++)
        {
            if (reachable(order[i]))
            {
                return order[i];
            }
        }

        return -1;
    }

    private static bool HidesBefore(int a, int b, float[] threatDistance, float[] toyDistance)
        => threatDistance[a] != threatDistance[b]
            ? threatDistance[a] > threatDistance[b]
            : toyDistance[a] < toyDistance[b];

    private static bool IsNearer(int a, int b, float[] distance, float target)
    {
        float da = Math.Abs(distance[a] - target);
        float db = Math.Abs(distance[b] - target);
        return da != db ? da < db : distance[a] > distance[b];
    }
}
