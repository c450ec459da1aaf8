using System;

namespace BrataVex;

// The rules for choosing and shaping a Type-05 throw, as plain functions and
// value types with no game reference.
internal static class Type05ThrowRules
{
    // 16 headings: straight ahead, then alternating sides in 22.5-degree
    // steps, and last straight back.
    public static float HeadingOffset(int i)
    {
        // The unsigned cast also turns a negative index into a large one, so one comparison
        // rejects both ends.
        if ((uint)i >= 16u) throw new ArgumentOutOfRangeException(nameof(i), i, "The heading index runs 0 to 15.");
        if (i == 15) return 180f;
        // Integer division pairs the indices: 1 and 2 give 22.5, 3 and 4 give 45, up to 13 and 14
        // at 157.5; odd indices turn positive, even ones negative.
        var opening = 22.5f * ((i + 1) / 2);
        return (i & 1) == 1 ? opening : -opening;
    }

    // The arc is this many segments, one every 12 degrees.
    public static int ArcSteps(float delta) => (int)Math.Ceiling(Math.Abs(delta) / 12f);

    // The same turn the other way around, if it stays within 270 degrees.
    public static bool TryAlternate(float delta, out float alternate)
    {
        // A turn of 100 becomes -260, and -300 becomes 60.
        alternate = delta >= 0f ? delta - 360f : delta + 360f;
        return Math.Abs(alternate) <= 270f;
    }

    // Turns toward the aim by at most one step of the turn rate, with the
    // frame time held between 0 and 0.1 s.
    public static float TurnToward(float current, float aim, float degreesPerSecond, float dt)
    {
        // With 90 degrees a second and a frame of 0.5 s, the step is 9 degrees, not 45.
        var step = degreesPerSecond * Math.Min(0.1f, Math.Max(0f, dt));
        // Clamping the remaining gap stops the turn at the aim instead of passing it.
        return current + Math.Max(-step, Math.Min(step, aim - current));
    }

    // Lowers the lift so the arc's peak, v^2 / 2g, stays under the headroom.
    public static float CapLift(float lift, float headroom)
        => Math.Min(lift, (float)Math.Sqrt(30.48f * Math.Max(0f, headroom - 0.1016f)));

    // Rise to the peak and fall until the given drop below the launch,
    // never shorter than 0.2 s.
    public static float Airtime(float lift, float fall)
    {
        const float g = 15.24f;
        // The positive root of the fall equation: with lift 0 and fall 0 this gives 0, so the
        // floor of 0.2 s applies.
        return Math.Max(0.2f, (lift + (float)Math.Sqrt(lift * lift + 2f * g * fall)) / g);
    }

    public static float LaunchSpeed(float range, float airtime, float cap)
        => Math.Min(cap, range / airtime);

    public static float Travel(float speed, float airtime) => speed * airtime;

    // The time up and down plus 0.35 s, kept between 0.35 s and 2 s.
    public static float SimDuration(float lift)
        => Math.Max(0.35f, Math.Min(2f, (2f * lift) / 15.24f + 0.35f));

    /// <summary>
    /// With the 2 s ceiling this is at most 27 samples.
    /// </summary>
    public static int SampleCount(float duration) => (int)Math.Ceiling(duration / 0.075f);

    /// <summary>
    /// A flight that lands within 0.2032 of its planned travel counts as full.
    /// </summary>
    public static bool FullFlight(bool landing, float distance, float travel)
        => landing && distance >= travel - 0.2032f;

    // A full flight beats any partial; between partials the nearer landing
    // wins; between full ones the truer heading; between ties the earlier one.
    public static bool Beats(bool full, float distance, float turn, bool bestFull, float bestDistance, float bestTurn)
    {
        // Only a difference in fullness decides here; equal fullness falls through.
        if (full != bestFull) return full;
        // Among partial flights a greater distance wins, and equal distances fall through to the
        // heading test.
        if (!full && distance != bestDistance) return distance > bestDistance;
        // Strict comparison keeps the earlier heading when the turns are equal.
        return Math.Abs(turn) < Math.Abs(bestTurn);
    }

    /// <summary>
    /// Never negative, so a blocked path gives zero range rather than a negative one.
    /// </summary>
    public static float AvailableRange(float distance, float escape) => Math.Max(0f, distance + escape - 0.2032f);

    /// <summary>
    /// Travel up to 0.0508 past the available range is tolerated.
    /// </summary>
    public static bool Overshoots(float travel, float available) => travel > available + 0.0508f;

    public static float InwardReach(float toAxis, float agentRadius)
        => Math.Min(0.6096f, Math.Max(0f, toAxis - agentRadius));

    /// <summary>
    /// A reach of 0.6096 gives six steps of 0.1016.
    /// </summary>
    public static int InwardSteps(float reach) => (int)Math.Ceiling(reach / 0.1016f);

    /// <summary>
    /// The last offset is clamped so it never passes the reach.
    /// </summary>
    public static float InwardOffset(int i, float reach) => Math.Min(i * 0.1016f, reach);
}

// One throw's search over the sixteen headings, handed out four at a time,
// keeping the best one considered.
internal struct Type05ThrowPlan
{
    public void Begin(float baseYaw)
    {
        // Resetting the whole struct clears any earlier aim, wait and settled state.
        this = default;
        _baseYaw = baseYaw;
        // -1 marks that no heading has been kept yet.
        _bestHeading = -1;
    }

    public float BaseYaw => _baseYaw;

    // Hands out the next headings, at most four.
    public int TakeHeadings(out int first)
    {
        first = _next;
        // Sixteen headings hand out as four batches of four; once all are out, count is 0.
        var count = Math.Min(4, 16 - _next);
        _next += count;
        return count;
    }

    public void Consider(int heading, bool planned, bool full, float distance, float turn)
    {
        // Unplanned headings and NaN distances are never kept, so a search can end with no aim.
        if (!planned || float.IsNaN(distance)) return;
        if (!_hasBest || Type05ThrowRules.Beats(full, distance, turn, _bestFull, _bestDistance, _bestTurn))
        {
            _hasBest = true;
            _bestHeading = heading;
            _bestFull = full;
            _bestDistance = distance;
            _bestTurn = turn;
        }
    }

    public void Settle(double now)
    {
        // Settling happens only once, and only after all sixteen headings have been handed out.
        if (_settled || _next < 16) return;
        _settled = true;
        if (_hasBest)
        {
            HasAim = true;
            return;
        }
        // With no usable heading, the plan waits 0.15 s before a restart is allowed.
        _waiting = true;
        _retryAt = now + 0.15;
    }

    public bool TryRestart(double now, float currentYaw)
    {
        if (!_waiting || now < _retryAt) return false;
        // Restarting searches again from the current yaw, not the old base.
        Begin(currentYaw);
        return true;
    }

    public bool HasAim { get; private set; }
    public int AimHeading => HasAim ? _bestHeading : -1;
    /// <summary>
    /// Only meaningful while HasAim is true; otherwise it is just the base yaw plus zero.
    /// </summary>
    public float AimYaw => _baseYaw + _bestTurn;
    public bool Waiting => _waiting;
    public double RetryAt => _retryAt;

    float _baseYaw;
    int _next;
    bool _hasBest;
    int _bestHeading;
    bool _bestFull;
    float _bestDistance;
    float _bestTurn;
    bool _settled;
    bool _waiting;
    double _retryAt;
}
