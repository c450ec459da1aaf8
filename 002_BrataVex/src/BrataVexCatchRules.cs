/*
 * Decides how the robot catches a player: whether to execute, slap or throw, which refusal code
 * ends an admission or a pick-up, when a throw counts as landed or capped, and whether a status
 * report fits the current stage. For the floor pick-up, Type05LowGrabGoals finds and caches a goal
 * point near the victim's feet by sampling rings through IType05SearchWorld. Type05LowGrabWatch
 * times walking to a mode and goal given to Aim, then waiting there, and reports Failed or GaveUp.
 * Type05LowGrabGoals.Fail records a refused approach so the next Find steers clear of that point.
 * Every timed rule compares a caller-supplied now against a Type05CatchTuning constant; none reads
 * a clock itself.
 */
using System;

namespace BrataVex;

internal static class Type05CatchRules
{
    /// <summary>
    /// Returns the unsigned shortest angle between two yaws, from 0 to 180. C# % keeps the
    /// dividend's sign, so Abs folds negative results: for yaws 10 and 350, (10 - 350) % 360 is
    /// -340, Abs gives 340, and since that is over 180 the result is 20.
    /// </summary>
    public static float YawDifference(float yawA, float yawB)
    {
        float difference = Math.Abs((yawA - yawB) % 360f);
        return difference <= 180f ? difference : 360f - difference;
    }

    public static float DirectionYaw(float dx, float dz)
    {
        // Atan2(dx, dz) measures from +Z toward +X, so (1, 0) gives 90 and (0, -1) gives 180. A
        // negative result is shifted up by 360, so (-1, 0) gives -90 and then 270.
        float yaw = (float)(Math.Atan2(dx, dz) * (180.0 / Math.PI));
        if (yaw < 0f) yaw += 360f;
        // Float rounding of a tiny negative angle plus 360 can land on exactly 360, which is
        // folded to 0 so the result stays in [0, 360).
        return yaw >= 360f ? 0f : yaw;
    }

    /// <summary>
    /// The test is strict, so a difference of exactly BehindDegrees still counts as in front.
    /// </summary>
    public static bool Behind(float yawDifference) =>
        yawDifference > Type05CatchTuning.BehindDegrees;

    public static Type05CatchAction Select(
        float yawDifference,
        bool low,
        bool underCover,
        bool execute,
        bool contextual,
        bool standingBlocked,
        Random random)
    {
        // Execute outranks everything unless the victim is under cover. The && short-circuits, so
        // the Random is drawn only when the victim is behind: one draw decides whether to slap (a
        // 1 in 2 chance) and a second picks the side.
        if (execute && !underCover) return Type05CatchAction.Execute;
        if (Behind(yawDifference) && random.Next(2) == 0)
            return random.Next(2) == 0 ? Type05CatchAction.SlapLeft : Type05CatchAction.SlapRight;

        // A low throw is chosen outright when low is set. It is also the fallback for a standing
        // throw, but only when contextual attacks are on and the standing throw is blocked.
        Type05CatchAction action = low ? Type05CatchAction.LowThrow : Type05CatchAction.Throw;
        return contextual && action == Type05CatchAction.Throw && standingBlocked
            ? Type05CatchAction.LowThrow
            : action;
    }

    public static bool ExecutionCandidate(
        bool fatal,
        bool killOnFirstGrab,
        bool afterThrow,
        bool survived,
        int health,
        int healthPercent) =>
        fatal && (killOnFirstGrab || (afterThrow && survived) || health <= healthPercent);

    /// <summary>
    /// Every one of the five actions maps to a clip; any other value throws, so an added action
    /// must be added here too.
    /// </summary>
    public static Type05Clip Clip(Type05CatchAction action) => action switch
    {
        Type05CatchAction.Throw => Type05Clip.GrabThrow,
        Type05CatchAction.LowThrow => Type05Clip.GrabLow,
        Type05CatchAction.SlapLeft => Type05Clip.SlapLeft,
        Type05CatchAction.SlapRight => Type05Clip.SlapRight,
        Type05CatchAction.Execute => Type05Clip.KillGrab,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "The action has no clip.")
    };

    public static bool Holds(Type05CatchAction action) =>
        action is Type05CatchAction.Throw or Type05CatchAction.LowThrow or Type05CatchAction.Execute;

    public static bool Throws(Type05CatchAction action) =>
        action is Type05CatchAction.Throw or Type05CatchAction.LowThrow;

    public static bool SoundsWait(Type05CatchStage stage, Type05CatchAction action) =>
        stage == Type05CatchStage.Reserved && Holds(action);

    /// <summary>
    /// The host's checks, in order, returning the first refusal:
    /// what an attempt found in its way.
    /// </summary>
    public static string AdmitRefusal(
        bool busy,
        bool eventsLoaded,
        bool identity,
        bool dead,
        bool controlled,
        bool claimed,
        bool spared,
        bool sensed,
        bool inReach)
    {
        // Checks run in a fixed order and the first match wins, so a busy robot reports "busy"
        // even if its target is also dead. A null return means the attempt is admitted.
        if (busy) return "busy";
        if (!eventsLoaded) return "events";
        if (!identity) return "identity";
        if (dead) return "dead";
        if (!controlled) return "uncontrolled";
        if (claimed) return "claimed";
        if (spared) return "spared";
        if (!sensed) return "unseen";
        if (!inReach) return "reach";
        return null;
    }

    public static string PickupRefusal(
        bool identity,
        bool dead,
        bool controlled,
        bool claimed,
        Type05Point admittedRoot,
        Type05Point feet,
        bool lowGrab,
        bool spaceClear)
    {
        // Repeats the identity, dead, control and claim checks from admission, then tests reach
        // again from the admitted root to the feet now. A low grab uses the planar-plus-rise
        // LowReach test; any other grab passes the 3D distance to Type05HuntMind.InReach. Free
        // space is checked last, and null means the pick-up may go ahead.
        if (!identity) return "identity";
        if (dead) return "dead";
        if (!controlled) return "uncontrolled";
        if (claimed) return "claimed";
        if (!(lowGrab
            ? Type05LowGrabRules.LowReach(admittedRoot, feet)
            : Type05HuntMind.InReach(true, Type05Point.Distance(admittedRoot, feet))))
            return "reach";
        if (!spaceClear) return "space";
        return null;
    }

    public static bool PickupRetryHeld(float victimMoved, float robotMoved) =>
        victimMoved <= Type05CatchTuning.PickupRetryMoveMetres
        && robotMoved <= Type05CatchTuning.PickupRetryMoveMetres;

    public static bool MayLand(double now, double launch) =>
        now > launch + Type05CatchTuning.MayLandAfterSeconds;

    public static bool ReturnsFromGeometry(bool launched, bool launchBlocked, bool teleported) =>
        !teleported && (!launched || launchBlocked);

    public static bool RecoveryOver(double now, double launch, bool landed, double landedAt) =>
        (landed && now > landedAt + Type05CatchTuning.LandedRecordSeconds)
        || now > launch + Type05CatchTuning.LaunchCapSeconds;

    public static Type05ThrowRelease ThrowRelease(
        double now, double launch, bool landed, double landedAt)
    {
        // A landing counts only if it came more than MayLandAfterSeconds after launch. With launch
        // 10 and landedAt 10.1 it falls through, and Cap is returned once now passes 18.
        if (landed && MayLand(landedAt, launch)) return Type05ThrowRelease.Landed;
        if (now > launch + Type05CatchTuning.LaunchCapSeconds) return Type05ThrowRelease.Cap;
        return Type05ThrowRelease.None;
    }

    // Only a genuine landing earns the victim the slowdown: a cap release is
    // their recovery ending too, and gets them nothing to be slowed from.
    public static bool Slows(Type05ThrowRelease release) =>
        release == Type05ThrowRelease.Landed;

    public static bool SlowOver(double now, double start) =>
        now > start + Type05CatchTuning.LandedSlowSeconds;

    public static bool Stale(int serial, int snapshotSerial, Type05CatchStage snapshotStage) =>
        snapshotSerial > serial
        || (snapshotSerial == serial && snapshotStage == Type05CatchStage.None);

    public static ulong SearchClient(int slot, ulong recordedClientId) =>
        slot == -1 ? ulong.MaxValue : recordedClientId;

    public static bool StatusAccepted(
        Type05CatchStage stage,
        Type05CatchStatus status,
        bool landed,
        double now,
        double launch,
        bool killSent)
    {
        // Refused and Cancelled are taken only while Held or Thrown. Landed is taken once, while
        // Thrown, and only after MayLand. KillRefused is taken only while Held and after a kill
        // was sent. Every other status is rejected.
        switch (status)
        {
            case Type05CatchStatus.Refused or Type05CatchStatus.Cancelled:
                return stage is Type05CatchStage.Held or Type05CatchStage.Thrown;
            case Type05CatchStatus.Landed:
                return stage == Type05CatchStage.Thrown && !landed && MayLand(now, launch);
            case Type05CatchStatus.KillRefused:
                return stage == Type05CatchStage.Held && killSent;
            default:
                return false;
        }
    }

    /// <summary>
    /// The head crush, read out of the host before it is asked for.
    /// </summary>
    public static bool TryHeadCrush<T>(
        Func<string, int> query, Func<T, string, int, bool> request,
        T victim, out int mask)
    {
        // The mask stays -1 when either delegate is null or when query throws. If request throws
        // after query succeeded, the mask keeps the queried value while the method still returns
        // false, because every exception is swallowed.
        mask = -1;
        if (query == null || request == null) return false;
        try
        {
            mask = query(Type05CatchTuning.HeadCrushKey);
            return request(victim, Type05CatchTuning.HeadCrushKey,
                Type05CatchTuning.HeadCrushKind);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // The robot's strike direction, rotated by its own rotation and scaled
    // to the strike's speed.
    public static (float X, float Y, float Z) KillPunchVelocity(
        float qx, float qy, float qz, float qw)
    {
        var (dx, dy, dz) = Type05CatchTuning.KillPunchDirection;
        // Rotates the direction by the quaternion using v + w·t + q×t with t = 2(q×v), then scales
        // it; this is a true rotation only for a unit quaternion. The identity (0, 0, 0, 1) makes
        // t zero and returns about (1.07, -1.59, 13.06).
        float tx = 2f * (qy * dz - qz * dy);
        float ty = 2f * (qz * dx - qx * dz);
        float tz = 2f * (qx * dy - qy * dx);
        return ((dx + qw * tx + (qy * tz - qz * ty)) * Type05CatchTuning.KillPunchSpeed,
                (dy + qw * ty + (qz * tx - qx * tz)) * Type05CatchTuning.KillPunchSpeed,
                (dz + qw * tz + (qx * ty - qy * tx)) * Type05CatchTuning.KillPunchSpeed);
    }

    public static bool ExecutionKill(
        bool bloodFxInstalled,
        bool crushRequested,
        float qx,
        float qy,
        float qz,
        float qw,
        out (float X, float Y, float Z) velocity)
    {
        // The shove is computed when a crush was requested or when no blood effects are installed.
        // With blood effects present and no crush it is zero. The return value only echoes
        // crushRequested.
        velocity = crushRequested || !bloodFxInstalled
            ? KillPunchVelocity(qx, qy, qz, qw)
            : (0f, 0f, 0f);
        return crushRequested;
    }

    /// <summary>
    /// Being spared overrides being targetable.
    /// </summary>
    public static bool Targetable(bool targetable, bool spared) => targetable && !spared;
}

/// <summary>
/// The Type 05's floor pick-up state, one plain value.
/// Take the struct by ref: it is a handful of small facts, not behaviour.
/// </summary>
internal struct Type05LowGrabWatch
{
    public Type05LowMode Mode;
    public bool HasGoal;
    public Type05Point Goal;
    public bool Watching;
    /// <summary>
    /// Only meaningful while Watching is true; it is reset each time watching starts again.
    /// </summary>
    public double WatchSince;
    public bool Walking;
    /// <summary>
    /// Only meaningful while Walking is true; it is reset each time walking starts again.
    /// </summary>
    public double WalkSince;

    public void StopWatch() => Watching = false;

    public void Grabbed()
    {
        Watching = false;
        Walking = false;
    }

    public bool Aim(Type05LowMode mode, Type05Point goal)
    {
        // A retarget is a change of mode, a first goal, or a goal shift of more than
        // LowGoalShiftMetres. Only a retarget resets both timers. A smaller shift still updates
        // Goal but keeps the running clocks.
        bool retargeted = mode != Mode || !HasGoal
            || Type05Point.Distance(goal, Goal) > Type05CatchTuning.LowGoalShiftMetres;
        if (retargeted)
        {
            Watching = false;
            Walking = false;
        }
        Mode = mode;
        Goal = goal;
        HasGoal = true;
        return retargeted;
    }

    public Type05LowStep Step(float distance, double now, float watchSeconds)
    {
        // Beyond LowArriveMetres the robot walks. Only Approach mode times the walk, failing
        // LowApproachWalkSeconds after the first Walk step; walking in Post mode is untimed.
        if (distance > Type05CatchTuning.LowArriveMetres)
        {
            if (Mode == Type05LowMode.Approach)
            {
                Watching = false;
                if (!Walking)
                {
                    Walking = true;
                    WalkSince = now;
                }
                if (now - WalkSince > Type05CatchTuning.LowApproachWalkSeconds)
                {
                    Walking = false;
                    return Type05LowStep.Failed;
                }
            }
            return Type05LowStep.Walk;
        }
        // The wait clock starts on the first step in range. An Approach that arrives at now 5
        // returns Wait until now passes 6.5, then Failed.
        if (!Watching)
        {
            Watching = true;
            WatchSince = now;
        }
        if (Mode == Type05LowMode.Approach
            && now - WatchSince > Type05CatchTuning.LowApproachWaitSeconds)
        {
            Watching = false;
            return Type05LowStep.Failed;
        }
        if (Mode == Type05LowMode.Post && now - WatchSince > watchSeconds)
        {
            Watching = false;
            // Clearing Mode means the next Aim, even with Post again, counts as a retarget and
            // starts with fresh clocks.
            Mode = Type05LowMode.None;
            return Type05LowStep.GaveUp;
        }
        return Type05LowStep.Wait;
    }
}

/// <summary>
/// The cycle's memories, one plain value: the live goal it found, its
/// recompute clock, and the failed point that stops it reaching the same
/// tile forever.
/// </summary>
internal struct Type05LowGrabGoals
{
    public bool Has;
    public int Slot;
    public ulong ClientId;
    public Type05Point From;
    /// <summary>
    /// The hold deadline; past it the goal is always recomputed.
    /// </summary>
    public double Until;
    /// <summary>
    /// The earliest recompute; before it the goal is reused without checks.
    /// </summary>
    public double Next;
    public Type05LowMode Mode;
    public Type05Point Goal;
    public bool HasFailed;
    public Type05Point FailedPoint;
    public double FailedUntil;

    /// <summary>The failed point still bars its neighbourhood.</summary>
    public bool Remembers(double now) => HasFailed && now < FailedUntil;

    public Type05LowMode Find(
        IType05SearchWorld world,
        int slot,
        ulong clientId,
        Type05Point robot,
        Type05Point feet,
        double now)
    {
        // A cached goal may be reused only for the same slot and client id. Found at now 10, it is
        // reused unconditionally until 10.4, and until 11.5 only while the feet have moved less
        // than the mode's limit from From.
        bool sameTarget = Has && Slot == slot && ClientId == clientId;
        if (sameTarget && Type05LowGrabRules.GoalReused(
                Mode, now, Until, Next, Type05Point.Distance(From, feet)))
            return Mode;
        // Failure memory carries over only for the same target and only while unexpired. For a new
        // target HasFailed drops to false, though FailedPoint itself is left in place.
        HasFailed = sameTarget && Remembers(now);
        Mode = Type05LowGrabRules.FindGoal(
            world, robot, feet, HasFailed, FailedPoint, out Goal);
        Has = true;
        Slot = slot;
        ClientId = clientId;
        From = feet;
        Until = now + Type05CatchTuning.LowGoalHoldSeconds;
        Next = now + Type05CatchTuning.LowGoalRecomputeSeconds;
        return Mode;
    }

    /// <summary>
    /// A refused approach remembers its goal and re-finds from scratch.
    /// </summary>
    public void Fail(double now)
    {
        // Only an Approach goal can fail; Post, None and an empty cache are ignored.
        if (!Has || Mode != Type05LowMode.Approach) return;
        HasFailed = true;
        FailedPoint = Goal;
        FailedUntil = now + Type05CatchTuning.LowFailedSeconds;
        // With both clocks at negative infinity, GoalReused returns false on the next Find,
        // forcing a fresh search that avoids FailedPoint for LowFailedSeconds.
        Until = double.NegativeInfinity;
        Next = double.NegativeInfinity;
    }
}

internal static class Type05LowGrabRules
{
    public static bool Allowed(bool enabled, bool hasWorld, bool excluded) =>
        enabled && hasWorld && !excluded;

    /// <summary>
    /// The victim must be under cover and within LowGrabRangeMetres, inclusive.
    /// </summary>
    public static bool Holds(bool underCover, float distance) =>
        underCover && distance <= Type05CatchTuning.LowGrabRangeMetres;

    public static bool Excluded(
        int slot,
        ulong clientId,
        double now,
        int gaveUpSlot,
        ulong gaveUpClientId,
        double until) =>
        slot == gaveUpSlot && clientId == gaveUpClientId && now < until;

    public static Type05LowSense Sense(
        bool visible, double sinceSeen, float momentum, float distance, bool lineClear)
    {
        // Visible wins. Next, a sighting within momentum plus LowGrabRecentSeconds counts as
        // Recent: with momentum 1, a sighting 1.4 s ago is Recent. Otherwise the victim is sensed
        // only when closer than LowGrabSenseMetres with a clear line.
        if (visible) return Type05LowSense.Visible;
        if (sinceSeen <= momentum + Type05CatchTuning.LowGrabRecentSeconds) return Type05LowSense.Recent;
        return distance < Type05CatchTuning.LowGrabSenseMetres && lineClear
            ? Type05LowSense.Reach
            : Type05LowSense.None;
    }

    public static bool Committed(bool sameTarget, double now, double committedAt) =>
        sameTarget && now - committedAt <= Type05CatchTuning.LowGrabCommitSeconds;

    public static Type05LowBasis Basis(
        Type05LowSense sense, bool sameTarget, double now, double committedAt)
    {
        // Any live sense gives Live, whatever the target. Without one, the basis is remembered
        // only while the same target stays within its commit window.
        if (sense != Type05LowSense.None) return Type05LowBasis.Live;
        return Committed(sameTarget, now, committedAt)
            ? Type05LowBasis.Remembered
            : Type05LowBasis.None;
    }

    public static bool LowReach(Type05Point root, Type05Point feet) =>
        Type05Point.PlanarDistance(root, feet) <= Type05CatchTuning.LowReachMetres
        && Math.Abs(feet.Y - root.Y) <= Type05CatchTuning.LowReachRiseMetres;

    public static bool Reaches(Type05Point root, Type05Point feet, bool lineClear) =>
        lineClear && LowReach(root, feet);

    public static bool LineClear(IType05SearchWorld world, Type05Point root, Type05Point feet) =>
        world.Clear(
            new Type05Point(root.X, root.Y + Type05CatchTuning.LowLineFromMetres, root.Z),
            new Type05Point(feet.X, feet.Y + Type05CatchTuning.LowLineToMetres, feet.Z));

    public static bool PostFits(Type05Point candidate, Type05Point feet) =>
        Math.Abs(candidate.Y - feet.Y) <= Type05CatchTuning.LowReachRiseMetres
        && Type05Point.PlanarDistance(candidate, feet) >= Type05CatchTuning.LowGoalMinMetres;

    public static bool ApproachFits(Type05Point candidate, Type05Point feet) =>
        PostFits(candidate, feet)
        && Type05Point.PlanarDistance(candidate, feet) <= Type05CatchTuning.LowApproachMaxMetres;

    public static bool NearFailed(Type05Point candidate, bool failed, Type05Point failedPoint) =>
        failed && Type05Point.Distance(candidate, failedPoint) < Type05CatchTuning.LowFailedNearMetres;

    public static float PostScore(Type05Point candidate, Type05Point feet, Type05Point robot) =>
        Type05Point.Distance(candidate, feet)
        + Type05CatchTuning.LowPostRobotShare * Type05Point.Distance(candidate, robot);

    public static bool GoalReused(
        Type05LowMode mode, double now, double until, double next, float moved)
    {
        // Before next the goal is always reused; at or after until it never is. In between, a Post
        // goal tolerates LowPostMovedMetres of feet movement and an Approach goal
        // LowApproachMovedMetres, so an Approach whose feet moved 0.5 is recomputed.
        if (now < next) return true;
        if (now >= until) return false;
        float limit = mode == Type05LowMode.Post
            ? Type05CatchTuning.LowPostMovedMetres
            : Type05CatchTuning.LowApproachMovedMetres;
        return moved < limit;
    }

    public static Type05LowMode FindGoal(
        IType05SearchWorld world,
        Type05Point robot,
        Type05Point feet,
        bool failed,
        Type05Point failedPoint,
        out Type05Point goal)
    {
        // The approach ring is tried first, with the failed point excluded. The post ring is
        // searched only when no approach point passes, and it ignores the failed point. On None,
        // goal is left at its default.
        if (Pick(world, robot, feet, false, failed, failedPoint, out goal))
            return Type05LowMode.Approach;
        return Pick(world, robot, feet, true, false, default, out goal)
            ? Type05LowMode.Post
            : Type05LowMode.None;
    }

    static bool Pick(
        IType05SearchWorld world,
        Type05Point robot,
        Type05Point feet,
        bool post,
        bool failed,
        Type05Point failedPoint,
        out Type05Point goal)
    {
        // Samples each heading at each radius around the feet, at the feet's height. Every sample
        // is snapped by world.Admit and filtered, and the two lowest-scoring points are kept as
        // best and second.
        float[] radii = post ? Type05CatchTuning.LowPostRadii : Type05CatchTuning.LowApproachRadii;
        int found = 0;
        Type05Point best = default;
        Type05Point second = default;
        float bestScore = 0f;
        float secondScore = 0f;
        // With 16 directions this is a 22.5 degree step, giving 48 approach samples or 64 post
        // samples.
        float step = 2f * MathF.PI / Type05CatchTuning.LowGrabDirections;

        for (int heading = 0; heading < Type05CatchTuning.LowGrabDirections; heading++)
        {
            float angle = heading * step;
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            foreach (float radius in radii)
            {
                Type05Point sample = new(feet.X + cos * radius, feet.Y, feet.Z + sin * radius);
                // Any non-default result from Admit rejects the sample.
                if (world.Admit(sample,
                        Type05CatchTuning.LowSnapMetres,
                        Type05CatchTuning.LowSnapMetres,
                        Type05CatchTuning.LowGoalMinMetres,
                        out Type05Point admitted) != default)
                    continue;

                bool fits = post
                    ? PostFits(admitted, feet)
                    : ApproachFits(admitted, feet)
                        && !NearFailed(admitted, failed, failedPoint)
                        && LineClear(world, admitted, feet);
                if (!fits) continue;

                float score = post
                    ? PostScore(admitted, feet, robot)
                    : Type05Point.Distance(admitted, robot);
                // A score equal to the best falls through to the second branch. When found is 1,
                // any point that did not beat the best becomes second, whatever its score.
                if (found == 0 || score < bestScore)
                {
                    second = best;
                    secondScore = bestScore;
                    best = admitted;
                    bestScore = score;
                }
                else if (found == 1 || score < secondScore)
                {
                    second = admitted;
                    secondScore = score;
                }
                found++;
            }
        }

        goal = default;
        // Only the best and then the second are checked for a path; later candidates are never
        // tried. Only the bool matters, since the path length is discarded.
        if (found > 0 && world.PathLength(robot, best, out _))
            goal = best;
        else if (found > 1 && world.PathLength(robot, second, out _))
            goal = second;
        else
            return false;
        return true;
    }
}
