using System;
using System.Collections.Generic;

namespace BrataVex;

// The pure decisions for one handover, given everything its vetoes read as inputs.
internal static class Type05HandoverRules
{
    // The radius grows from the minimum toward the maximum with distance, reaching the maximum at
    // twice the maximum radius.
    public static float TransferRadius(float distance, float minRadius, float maxRadius)
    {
        // Example with min 2, max 6: distance 0 gives 2, distance 6 gives 4, and 12 or more gives
        // 6.
        float t = Math.Clamp(distance / (2.0f * maxRadius), 0.0f, 1.0f);
        return minRadius * (1.0f - t) + maxRadius * t;
    }

    public static bool PursuitLongEnough(double since, double now, float delay)
    {
        // Strictly longer than the delay, with three seconds as the floor, e.g. a delay of 1 still
        // needs more than 3 s.
        return now - since > Math.Max(3.0, delay);
    }

    // Only a chase that lasted longer than the delay (and at least three seconds) earns three
    // seconds of searching.
    public static bool EarlySearchUntil(double chaseSince, bool hadChase, double now, float delay, out double until)
    {
        bool qualifies = hadChase && PursuitLongEnough(chaseSince, now, delay);
        until = qualifies ? now + 3.0 : Double.NegativeInfinity;
        return qualifies;
    }

    public static bool InWindow(double now, double until)
    {
        // Inclusive bound; NegativeInfinity from EarlySearchUntil is never in window.
        return now <= until;
    }

    // A complete path wins over an incomplete one, and over a complete one only when it is shorter.
    public static bool CloserPath(bool currentComplete, float currentLength, bool candidateComplete, float candidateLength)
    {
        return candidateComplete && (!currentComplete || candidateLength < currentLength);
    }

    // One Work transfer picks one eligible target by `roll`; a negative roll still lands on a valid
    // index.
    public static int PickWork(Type05BodyLedger ledger, double now, int roll, int[] scratch)
    {
        int count = 0;
        // At most scratch.Length candidates are gathered; eligible bodies beyond that are never
        // chosen.
        for (int body = 0; body < ledger.Count && count < scratch.Length; body++)
        {
            if (ledger.Eligible(body, now))
            {
                scratch[count++] = body;
            }
        }

        if (count == 0)
        {
            return -1;
        }

        int chosen = roll % count;
        // C# remainder keeps the sign of the roll, e.g. roll -1 with 3 candidates gives -1, moved
        // to index 2.
        return scratch[chosen < 0 ? chosen + count : chosen];
    }

    // Standing close or running gives the body a clue even without sight.
    public static bool Notices(float distance, bool crouching, float planarSpeed, bool inSight)
    {
        // Within 3.048 m, or moving faster than 1.524 m/s while standing.
        return distance < 3.048f || (!crouching && planarSpeed > 1.524f) || inSight;
    }

    // Squared comparison: inside the radius, closer than the best so far, and clearly closer than
    // the leader (0.65 of its squared distance).
    public static bool ProximityCandidate(float squared, float leaderSquared, float radius, float bestSquared)
    {
        // Example: a leader at squared 100 leaves only candidates below 65, about 8.06 m against
        // 10 m.
        return squared < radius * radius && squared < bestSquared && squared < 0.65f * leaderSquared;
    }

    // The full per-player candidate test: the comparison, line of sight and noticing.
    public static bool ProximityPair(float squared, float leaderSquared, float radius, float bestSquared, bool lineOfSight, bool notices)
    {
        return ProximityCandidate(squared, leaderSquared, radius, bestSquared) && lineOfSight && notices;
    }

    public static bool GapOver(double lastTransfer, double now)
    {
        // Inclusive: a transfer exactly 1.25 s later is allowed.
        return now - lastTransfer >= 1.25;
    }

    // The last observation carried forward: no older than eight seconds, moving at least 0.508 m/s,
    // projected 0.8 s ahead and capped at 3.556 m.
    public static bool Prediction(bool hasObservation, Type05Point point, bool hasVelocity, float vx, float vz, double observedAt, double now, out Type05Point predicted)
    {
        predicted = point;
        if (!hasObservation || !hasVelocity || now - observedAt > 8.0)
        {
            return false;
        }

        // 0.258064 is 0.508 squared, so slower movement gives no prediction.
        if (vx * vx + vz * vz < 0.258064f)
        {
            return false;
        }

        float dx = vx * 0.8f;
        float dz = vz * 0.8f;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        // Example: 5 m/s over 0.8 s is 4 m, scaled back to 3.556 m.
        if (length > 3.556f)
        {
            float scale = 3.556f / length;
            dx *= scale;
            dz *= scale;
        }

        predicted = new Type05Point(point.X + dx, point.Y, point.Z + dz);
        return true;
    }

    // The body lies near the predicted point, not too far above or below it, and ahead of the
    // observation along the direction of travel.
    public static bool AmbushFits(Type05Point body, Type05Point predicted, Type05Point observed, float vx, float vz)
    {
        float px = body.X - predicted.X;
        float py = body.Y - predicted.Y;
        float pz = body.Z - predicted.Z;
        // 37.161217 is 6.096 squared; negated comparisons also reject NaN distances.
        if (!(px * px + py * py + pz * pz < 37.161217f) || !(MathF.Abs(py) < 2.032f))
        {
            return false;
        }

        float length = MathF.Sqrt(vx * vx + vz * vz);
        // Zero or NaN speed has no direction of travel, so no ambush fits.
        if (!(length > 0.0f))
        {
            return false;
        }

        // Ahead of that observation by more than half a metre.
        return ((body.X - observed.X) * vx + (body.Z - observed.Z) * vz) / length > 0.508f;
    }

    public static bool AmbushSaves(bool currentComplete, float currentLength, bool candidateComplete, float candidateLength)
    {
        // Ambush needs a margin of 0.762 m over the current complete path, stricter than
        // CloserPath.
        return candidateComplete && (!currentComplete || candidateLength + 0.762f < currentLength);
    }

    // The next ambush is due and the last transfer is at least three seconds old.
    public static bool AmbushDue(double now, double nextAmbush, double lastTransfer)
    {
        return now >= nextAmbush && now - lastTransfer >= 3.0;
    }

    // A watch point more than 0.762 horizontal metres away whose yaw error is strictly above 15
    // degrees.
    public static bool AmbushTurn(float planarToWatch, float yawDifferenceDegrees)
    {
        return planarToWatch > 0.762f && Math.Abs(yawDifferenceDegrees) > 15.0f;
    }

    // The shut-down body that recovers first, the nearest one on an exact tie.
    public static int NearestCooling(Type05BodyLedger ledger, Type05Point from, double now)
    {
        int best = -1;
        double bestUntil = Double.PositiveInfinity;
        float bestSquared = Single.PositiveInfinity;
        for (int body = 0; body < ledger.Count; body++)
        {
            if (body == ledger.Current || !ledger.Survives(body))
            {
                continue;
            }

            var state = ledger.Record(body);
            if (state.Shown.Mode != Type05BodyMode.Shutdown || !(state.RecoverAt > now))
            {
                continue;
            }

            float squared = SquaredDistance(from, state.Shown);
            // The earliest recovery wins; distance breaks only exact ties.
            if (best < 0 || state.RecoverAt < bestUntil || (state.RecoverAt == bestUntil && squared < bestSquared))
            {
                best = body;
                bestUntil = state.RecoverAt;
                bestSquared = squared;
            }
        }

        return best;
    }

    // The nearest body that can take the mind now.
    public static int NearestEligible(Type05BodyLedger ledger, Type05Point from, double now)
    {
        int best = -1;
        float bestSquared = Single.PositiveInfinity;
        for (int body = 0; body < ledger.Count; body++)
        {
            if (!ledger.Eligible(body, now))
            {
                continue;
            }

            float squared = SquaredDistance(from, ledger.Record(body).Shown);
            if (squared < bestSquared)
            {
                best = body;
                bestSquared = squared;
            }
        }

        return best;
    }

    // The sleeper that takes a noise: the eligible bodies within range of it, nearest first, that
    // stand clearly closer than the robot (the 0.65 advantage on squared distances); the first of
    // them that hears it wins. The robot keeps the noise (Current) when no body is that much
    // closer, and -1 means no candidate heard it.
    public static int PickHearer(Type05BodyLedger ledger, Type05Point noise, Type05Point robot, float range, double now, int[] indices, float[] squared, Func<int, bool> hears)
    {
        int count = 0;
        float rangeSquared = range * range;
        for (int body = 0; body < ledger.Count && count < indices.Length; body++)
        {
            float distance = SquaredDistance(noise, ledger.Record(body).Shown);
            if (ledger.Eligible(body, now) && distance < rangeSquared)
            {
                count = Insert(indices, squared, count, body, distance);
            }
        }

        float robotSquared = SquaredDistance(noise, robot);
        bool closer = false;
        for (int i = 0; i < count; i++)
        {
            if (!(squared[i] < 0.65f * robotSquared))
            {
                break;
            }

            closer = true;
            if (hears(indices[i]))
            {
                return indices[i];
            }
        }

        return closer ? -1 : ledger.Current;
    }

    // The sleeper that takes the hunt when the hunted player makes a noise: within the proximity
    // wake distance of it, closer than the robot by the hunted-noise scale (1.4 in distance), and
    // able both to hear it and to walk there; the nearest such body, or -1.
    public static int HuntedNoiseCandidate(Type05BodyLedger ledger, Type05Point noise, float proximityWake, float currentDistSqr, double now, Func<int, bool> hears, Func<int, bool> reaches)
    {
        int best = -1;
        float bestSquared = Single.PositiveInfinity;
        for (int body = 0; body < ledger.Count; body++)
        {
            if (!ledger.Eligible(body, now))
            {
                continue;
            }

            float squared = SquaredDistance(noise, ledger.Record(body).Shown);
            if (squared < proximityWake * proximityWake && squared * 1.96f < currentDistSqr && squared < bestSquared
                && hears(body) && reaches(body))
            {
                best = body;
                bestSquared = squared;
            }
        }

        return best;
    }

    // The spot is refused when it overlaps, or when it is close to the door both horizontally and
    // vertically.
    public static bool RetireSpotOk(
        float doorPlanar,
        float doorVertical,
        bool overlaps)
    {
        // Negated comparisons mean a NaN distance does not count as close to the door.
        return (!(doorPlanar < 2.159f) || !(doorVertical < 2.54f)) && !overlaps;
    }

    public static bool IsVoluntary(Type05HandoverKind kind)
    {
        return kind is not Type05HandoverKind.Depleted and not Type05HandoverKind.Destroyed;
    }

    // Order: first wake, round, bodily state, the busy agents, then the handover's own phase and
    // sense, the settling delay, and last, for a voluntary handover, the retire spot and the current
    // body's prop.
    public static Type05HandoverVeto Veto(in Type05HandoverInputs inputs)
    {
        bool voluntary = IsVoluntary(inputs.Kind);

        // The order fixes which veto is reported when several apply.
        if (!inputs.Awake) return Type05HandoverVeto.FirstWake;
        if (!inputs.RoundOpen) return Type05HandoverVeto.RoundClosed;
        if (inputs.Dead) return Type05HandoverVeto.Dead;
        if (inputs.Stunned) return Type05HandoverVeto.Stunned;
        if (inputs.CatchBusy) return Type05HandoverVeto.Catch;
        if (inputs.DoorBusy) return Type05HandoverVeto.Door;
        if (inputs.ScanActive) return Type05HandoverVeto.Scan;

        if (!PhaseAllows(inputs.Kind, inputs.Phase)) return Type05HandoverVeto.Phase;
        if (!SenseAllows(inputs.Kind, inputs.Sense)) return Type05HandoverVeto.Sense;

        // An involuntary handover waits half a second after the body was depleted.
        if (!voluntary && inputs.Now - inputs.DepletedAt < 0.5)
        {
            return Type05HandoverVeto.Settling;
        }

        if (voluntary)
        {
            if (!inputs.RetireSpotOk)
            {
                return Type05HandoverVeto.RetireSpot;
            }

            if (!inputs.PropPresent)
            {
                return Type05HandoverVeto.CurrentGone;
            }
        }

        return Type05HandoverVeto.None;
    }

    // Depletion opens only in Shutdown, destruction only while Dying, and every other kind in Idle,
    // Walking, Turning or Working.
    private static bool PhaseAllows(Type05HandoverKind kind, Type05Phase phase)
    {
        switch (kind)
        {
            case Type05HandoverKind.Depleted:
                return phase == Type05Phase.Shutdown;

            case Type05HandoverKind.Destroyed:
                return phase == Type05Phase.Dying;

            default:
                // Kinds not listed in SenseAllows pass its check; only the phase limits them.
                return phase is Type05Phase.Idle or Type05Phase.Walking or Type05Phase.Turning or Type05Phase.Working;
        }
    }

    private static bool SenseAllows(Type05HandoverKind kind, Type05SensePhase sense)
    {
        switch (kind)
        {
            case Type05HandoverKind.Chase:
                return sense == Type05SensePhase.Hunting;

            case Type05HandoverKind.SearchIntercept:
            case Type05HandoverKind.Ambush:
                return sense == Type05SensePhase.Searching;

            case Type05HandoverKind.Work:
            case Type05HandoverKind.Sound:
                return sense == Type05SensePhase.None;

            case Type05HandoverKind.HuntedSound:
                return sense is Type05SensePhase.Hunting or Type05SensePhase.Verifying;

            default:
                return true;
        }
    }

    // The agent that must be live once this round wakes: hunt a visible target; investigate an
    // audible clue; search when a target is lost without a clue or a search is running; keep a live
    // ambush; else work.
    public static Type05WakeNext WakeNext(bool hasTarget, bool targetVisible, bool soundClue, bool searching, bool ambushLive)
    {
        if (hasTarget)
        {
            if (targetVisible)
            {
                return Type05WakeNext.Hunt;
            }

            // A hidden target with a sound clue is investigated rather than searched.
            return soundClue ? Type05WakeNext.Investigate : Type05WakeNext.Search;
        }

        if (soundClue)
        {
            return Type05WakeNext.Investigate;
        }

        if (searching)
        {
            return Type05WakeNext.Search;
        }

        return ambushLive ? Type05WakeNext.Ambush : Type05WakeNext.Work;
    }

    // The Type-05 clip lengths are fixed by the rig.
    // Index 38 is WakeReverse, 24 Shutdown, and 25..26 the destruction fall.
    public static Type05BodyPose PoseFor(Type05BodyMode mode, double clipStart, double now, IReadOnlyList<float> lengths)
    {
        double age = Math.Max(0.0, now - clipStart);
        switch (mode)
        {
            case Type05BodyMode.Resting:
                // The wake clip plays backwards, then the sleep pose is held.
                {
                    double length = lengths[38];
                    // Time counts down from the clip length to zero while playing in reverse.
                    return age < length
                        ? new Type05BodyPose(Type05Clip.WakeReverse, (float)Math.Clamp(length - age, 0.0, length), true)
                        : new Type05BodyPose(Type05Clip.Sleep, 0.0f, false);
                }

            case Type05BodyMode.Shutdown:
                {
                    double length = lengths[24];
                    // Ends frozen on the last frame once the age passes the length.
                    return new Type05BodyPose(Type05Clip.Shutdown, (float)Math.Min(age, length), age < length);
                }

            case Type05BodyMode.Destroyed:
                {
                    // The fall-start length is the offset at which the fall-end clip begins.
                    double fallStart = lengths[25];
                    if (age < fallStart)
                    {
                        return new Type05BodyPose(Type05Clip.FallStart, (float)age, true);
                    }

                    double fallEnd = lengths[26];
                    double inside = age - fallStart;
                    return new Type05BodyPose(Type05Clip.FallEnd, (float)Math.Min(inside, fallEnd), inside < fallEnd);
                }

            default:
                return new Type05BodyPose(Type05Clip.Sleep, 0.0f, false);
        }
    }

    // Checks a reported impact in order: sender, point, player distance, relay rate, first wake,
    // visibility and destruction.
    public static Type05BodyImpact ImpactAccepted(bool senderAlive, Type05Point point, Type05Point centre, Type05Point player, double sinceRelay, bool firstWakeDone, bool shown, bool destroyed)
    {
        if (!senderAlive)
        {
            return Type05BodyImpact.Sender;
        }

        // The point must be finite and within 2 m of the body centre.
        if (!Type05SightObservation.Finite(point) || Type05Point.Distance(point, centre) > 2.0f)
        {
            return Type05BodyImpact.Point;
        }

        if (Type05Point.Distance(player, centre) > 4.0f)
        {
            return Type05BodyImpact.Distance;
        }

        // A new relay within 0.25 s of the last is refused.
        if (sinceRelay < 0.25)
        {
            return Type05BodyImpact.Rate;
        }

        if (!firstWakeDone)
        {
            return Type05BodyImpact.BeforeFirstWake;
        }

        if (!shown)
        {
            return Type05BodyImpact.Hidden;
        }

        return destroyed ? Type05BodyImpact.Destroyed : Type05BodyImpact.Ok;
    }

    // An impact relays when it was accepted, or turned away only for the first wake, visibility or
    // destruction.
    public static bool ImpactRelays(Type05BodyImpact verdict)
    {
        // Sender, point, distance and rate verdicts never relay.
        return verdict is Type05BodyImpact.Ok or Type05BodyImpact.BeforeFirstWake or Type05BodyImpact.Hidden or Type05BodyImpact.Destroyed;
    }

    // Which gate turned the impact away, as debug text.
    public static string ImpactText(Type05BodyImpact verdict)
    {
        return verdict switch
        {
            Type05BodyImpact.Ok => "ok",
            Type05BodyImpact.BeforeFirstWake => "before-first-wake",
            Type05BodyImpact.Sender => "sender",
            Type05BodyImpact.Point => "point",
            Type05BodyImpact.Distance => "distance",
            Type05BodyImpact.Hidden => "hidden",
            Type05BodyImpact.Destroyed => "destroyed",
            _ => "rate",
        };
    }

    private static float SquaredDistance(Type05Point point, in Type05BodyState shown)
    {
        float x = shown.X - point.X;
        float y = shown.Y - point.Y;
        float z = shown.Z - point.Z;
        return x * x + y * y + z * z;
    }

    // Three-dimensional squared distance.
    private static float SquaredDistance(Type05Point a, Type05Point b)
    {
        float x = b.X - a.X;
        float y = b.Y - a.Y;
        float z = b.Z - a.Z;
        return x * x + y * y + z * z;
    }

    // Insertion sort into the two parallel arrays; ties keep the earlier entry.
    private static int Insert(int[] indices, float[] squared, int count, int index, float distance)
    {
        int i = count;
        // Strict comparison keeps equal distances after earlier entries; the arrays need room for
        // count + 1.
        while (i > 0 && squared[i - 1] > distance)
        {
            squared[i] = squared[i - 1];
            indices[i] = indices[i - 1];
            i--;
        }

        squared[i] = distance;
        indices[i] = index;
        return count + 1;
    }

}
