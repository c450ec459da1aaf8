using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// One point in world space, in metres, on Unity axes (Y up).
/// </summary>
internal readonly struct Type05Point
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public Type05Point(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static float Distance(Type05Point a, Type05Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var dz = b.Z - a.Z;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public static float PlanarDistance(Type05Point a, Type05Point b)
    {
        var dx = b.X - a.X;
        var dz = b.Z - a.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    public static Type05Point Lerp(Type05Point a, Type05Point b, float t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    /// <summary>The angle between two planar directions, in degrees.</summary>
    public static float PlanarAngle(float ax, float az, float bx, float bz)
    {
        // Taking the absolute cross gives an unsigned angle in [0, 180], so left and right turns
        // compare alike.
        var cross = ax * bz - az * bx;
        var dot = ax * bx + az * bz;
        return MathF.Atan2(MathF.Abs(cross), dot) * (180f / MathF.PI);
    }
}

/// <summary>
/// How a large change of heading is played: a turn that big plays the
/// matching rotate clip along with the spin.
/// </summary>
internal static class Type05TurnPlan
{
    /// <summary>
    /// Whether a turn is large enough to play a rotate clip.
    /// </summary>
    public static bool NeedsClip(float remaining) => Math.Abs(remaining) >= Type05BodyTuning.TurnClipThreshold;

    /// <summary>
    /// The part of a large turn one rotate clip can carry.
    /// </summary>
    public static float Step(float remaining) => Math.Clamp(remaining, -Type05BodyTuning.TurnClipMaxStep, Type05BodyTuning.TurnClipMaxStep);

    public static Type05Clip ClipFor(float step) => step > 0f ? Type05Clip.RotateRight : Type05Clip.RotateLeft;

    /// <summary>
    /// Where the robot's yaw stands once <paramref name="elapsed"/>
    /// seconds into its rotate clip, wrapped to [0, 360).
    /// </summary>
    public static float YawAt(float fromYaw, float step, float elapsed, float clipLength)
    {
        // A zero or negative clip length counts as finished, so the full step applies at once.
        var t = clipLength > 0f ? Math.Clamp(elapsed / clipLength, 0f, 1f) : 1f;
        return Wrap(fromYaw + step * t);
    }

    /// <summary>Whether a turn is too large to make on the spot.</summary>
    public static bool NeedsGlance(float remaining) => Math.Abs(remaining) > Type05BodyTuning.GlanceAbove;

    /// <summary>
    /// Float modulo keeps the sign of its input, hence the +360; the final check guards against
    /// -tiny + 360 rounding up to exactly 360.
    /// </summary>
    private static float Wrap(float yaw)
    {
        var wrapped = yaw % 360f;
        if (wrapped < 0f) wrapped += 360f;
        return wrapped >= 360f ? 0f : wrapped;
    }
}

/// <summary>
/// Both foot positions of a walk clip at one sample time.
/// </summary>
internal readonly struct Type05FootSample
{
    public readonly Type05Point Left;
    public readonly Type05Point Right;

    public Type05FootSample(Type05Point left, Type05Point right)
    {
        Left = left;
        Right = right;
    }
}

internal static class Type05WalkPhase
{
    /// <summary>
    /// How far a cycle has to advance this frame, in cycles. The ground
    /// sweep is primary; rotation joins it only while the body is visibly
    /// turning, when the cycle would otherwise freeze.
    /// </summary>
    public static float Step(float distance, float stride, float turnedDeg, float dt, float clipLength)
    {
        var forDistance = stride > 0f ? distance / stride : 0f;
        var degrees = Math.Abs(turnedDeg);
        // Turning joins in only at 25°/s or more, and its share is capped at 1.25 clip cycles per
        // second.
        if (dt > 0f && degrees / dt >= Type05BodyTuning.TurnStepFloorRate)
        {
            // For example, 9° in 0.1 s on a 1 s clip gives min(0.1, 0.125) = 0.1 cycle.
            var forTurn = Math.Min(degrees / Type05BodyTuning.TurnStepDegreesPerCycle, Type05BodyTuning.TurnStepCycleScale * dt / clipLength);
            forDistance = Math.Max(forDistance, forTurn);
        }
        return forDistance;
    }

    public static float Advance(float phase, float step, bool loops)
    {
        if (!loops) return Clamp(phase + step);
        return Wrap(phase + step);
    }

    /// <summary>
    /// The ground a clip's standing foot swept in one full cycle. Near zero
    /// means the sweep carries no distance and the cycle has to be paced by
    /// time instead.
    /// </summary>
    public static float MeasureStride(IReadOnlyList<Type05FootSample> samples)
    {
        float along = 0f;
        float across = 0f;
        for (var i = 0; i + 1 < samples.Count; i++)
        {
            // The lower foot is taken as the one on the ground; on a tie the left one counts.
            var leftStands = samples[i].Left.Y <= samples[i].Right.Y;
            var from = leftStands ? samples[i].Left : samples[i].Right;
            var to = leftStands ? samples[i + 1].Left : samples[i + 1].Right;
            // Summing signed steps lets back-and-forth slipping cancel, so only the net sweep
            // counts.
            along += to.X - from.X;
            across += to.Z - from.Z;
        }
        return MathF.Sqrt(along * along + across * across);
    }

    /// <summary>
    /// Where the cycle stands now, predicted from the phase a measured
    /// anchor read at an earlier time.
    /// </summary>
    public static float Predict(float anchorPhase, double anchorTime, float rate, double now, bool loops)
    {
        var phase = anchorPhase + rate * (now - anchorTime);
        // Taking the remainder in double before the float cast keeps precision when now -
        // anchorTime grows large.
        return loops ? Wrap((float)(phase % 1d)) : Clamp((float)phase);
    }

    /// <summary>Signed shortest arc from <paramref name="b"/> to <paramref name="a"/>.</summary>
    public static float Error(float a, float b) => a - b - MathF.Floor(a - b + 0.5f);

    /// <summary>
    /// Whether a measured anchor has drifted clear of the prediction, held
    /// back from the small corrections so the steps do not flicker.
    /// </summary>
    public static bool AnchorStale(float local, float predicted) =>
        Math.Abs(Error(local, predicted)) > Type05BodyTuning.WalkAnchorTolerance;

    private static float Wrap(float phase)
    {
        // Floor-based wrapping maps negatives forward, so -0.25 becomes 0.75.
        var wrapped = phase - MathF.Floor(phase);
        return wrapped >= 1f ? 0f : wrapped;
    }

    private static float Clamp(float phase) => Math.Clamp(phase, 0f, 1f);
}

internal readonly struct Type05StopCandidate
{
    public readonly Type05Point Point;
    public readonly float PathLength;

    public Type05StopCandidate(Type05Point point, float pathLength)
    {
        Point = point;
        PathLength = pathLength;
    }
}

/// <summary>
/// The idle work loop: wander a loop, stopping at roughly 1–4 useful
/// points on the way around, then pick a new origin.
/// </summary>
internal sealed class Type05WorkLoop
{
    private readonly List<Type05Point> _loopPoints = new();
    private readonly List<Type05Point> _trail = new();
    private readonly List<(Type05Point Point, double At)> _skipped = new();

    public int Target { get; private set; }

    public int Done { get; private set; }

    public bool Complete => Done >= Target;

    /// <summary>
    /// Whether the loop should be held back a moment before standing
    /// somewhere new. Only a loop that has not stopped yet is held back.
    /// </summary>
    public float NoStopDelay => Done < 1 ? Type05BodyTuning.NoStopRetrySeconds : 0f;

    public void Begin(Type05Point start, Random random)
    {
        // Draws 1 to 4 stops inclusive.
        Target = random.Next(Type05BodyTuning.StopCountMin, Type05BodyTuning.StopCountMax + 1);
        Done = 0;
        _loopPoints.Clear();
        _loopPoints.Add(start);
        PushTrail(start);
    }

    /// <summary>
    /// A Fisher-Yates prefix over sample indices: enough distinct draws for
    /// one selection without shuffling every sample.
    /// </summary>
    public static void SampleOrder(int count, Random random, List<int> order)
    {
        order.Clear();
        for (var i = 0; i < count; i++) order.Add(i);
        // Only the first min(count, 12) slots are shuffled; the rest are dropped, so at most 12
        // distinct indices return.
        var wanted = Math.Min(count, Type05BodyTuning.StopSamples);
        for (var i = 0; i < wanted; i++)
        {
            // j ranges over i..count-1, keeping each prefix draw uniform over the indices left.
            var j = i + random.Next(count - i);
            (order[i], order[j]) = (order[j], order[i]);
        }
        order.RemoveRange(wanted, count - wanted);
    }

    /// <summary>
    /// The candidate farthest from everything recently visited, penalised
    /// when it is behind the robot. Returns -1 when nothing qualifies.
    /// </summary>
    public int Choose(
        IReadOnlyList<Type05StopCandidate> candidates,
        Type05Point robot,
        float forwardX,
        float forwardZ,
        double now)
    {
        var minDistance = Type05BodyTuning.Metres(Type05BodyTuning.StopSpacingUnits);
        var maxPath = Type05BodyTuning.Metres(Type05BodyTuning.StopSearchUnits);
        var best = -1;
        var bestScore = float.NegativeInfinity;
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            // Written as a negation so a NaN path length is rejected too, as is the negative value
            // for an unreachable point.
            if (!(candidate.PathLength >= 0f)) continue;

            if (candidate.PathLength > maxPath) continue;
            if (Type05Point.Distance(candidate.Point, robot) <= minDistance) continue;
            if (NearAny(_loopPoints, candidate.Point, minDistance)) continue;
            if (IsSkipped(candidate.Point, now)) continue;

            // With an empty trail the score stays infinite; Begin always pushes the start point,
            // so that only happens before Begin.
            var score = float.PositiveInfinity;
            for (var t = 0; t < _trail.Count; t++)
                score = Math.Min(score, Type05Point.Distance(candidate.Point, _trail[t]));
            // A candidate behind the robot (cosine below -0.2) keeps half its score, so it wins
            // only when clearly farther from the trail.
            if (IsBehind(robot, forwardX, forwardZ, candidate.Point)) score *= 0.5f;

            // Negated so a NaN score never wins; on equal scores the first candidate stays.
            if (!(score > bestScore)) continue;
            best = i;
            bestScore = score;
        }
        return best;
    }

    public void Reached(Type05Point stop)
    {
        Done++;
        _loopPoints.Add(stop);
        PushTrail(stop);
    }

    public void Skip(Type05Point stop, double now)
    {
        // Expired entries are pruned only here, walking backwards so RemoveAt leaves unvisited
        // indices in place.
        for (var i = _skipped.Count - 1; i >= 0; i--)
        {
            if (now - _skipped[i].At >= Type05BodyTuning.SkipSeconds) _skipped.RemoveAt(i);
        }

        _skipped.Add((stop, now));
    }

    private void PushTrail(Type05Point point)
    {
        // The trail keeps the last 6 points, dropping the oldest first.
        if (_trail.Count == Type05BodyTuning.TrailLength) _trail.RemoveAt(0);
        _trail.Add(point);
    }

    private static bool IsBehind(Type05Point robot, float forwardX, float forwardZ, Type05Point point)
    {
        var dx = point.X - robot.X;
        var dz = point.Z - robot.Z;
        // Both lengths go under one square root; a zero forward or a point right on the robot
        // never counts as behind.
        var length = MathF.Sqrt((dx * dx + dz * dz) * (forwardX * forwardX + forwardZ * forwardZ));
        return length > 0f && (forwardX * dx + forwardZ * dz) / length < Type05BodyTuning.BackwardDot;
    }

    private bool IsSkipped(Type05Point point, double now)
    {
        var radius = Type05BodyTuning.Metres(Type05BodyTuning.SkipRadiusUnits);
        for (var i = 0; i < _skipped.Count; i++)
        {
            // Skipped spots within about 1.6 m stay barred for 60 s.
            if (now - _skipped[i].At < Type05BodyTuning.SkipSeconds &&
                Type05Point.Distance(point, _skipped[i].Point) <= radius) return true;
        }

        return false;
    }

    private static bool NearAny(List<Type05Point> points, Type05Point point, float spacing)
    {
        for (var i = 0; i < points.Count; i++)
        {
            if (Type05Point.Distance(point, points[i]) < spacing) return true;
        }

        return false;
    }
}
