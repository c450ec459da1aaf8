using BeldaRa.Motion;

namespace BeldaRa.AI;

/// <summary>
/// Whether the root is seen to move, judged once a frame from its horizontal speed. The latch
/// turns on above 0.15 m/s and off below 0.05 m/s, so a slowing walk does not flicker between
/// the idle and walk clips.
/// </summary>
internal struct ObservedGaitLatch
{
    internal const float StartSpeed = 0.15f;
    internal const float StopSpeed = 0.05f;

    private bool _seeded;
    private int _frame;
    private Vec3 _last;

    internal bool Moving { get; private set; }
    internal float Speed { get; private set; }

    internal void Sample(int frame, Vec3 rootPosition, float deltaSeconds)
    {
        if (_seeded && frame == _frame) return;
        _frame = frame;
        if (!_seeded || !rootPosition.IsFinite || !MotionMath.IsFinite(deltaSeconds) || deltaSeconds <= 0f)
        {
            _seeded = rootPosition.IsFinite;
            _last = rootPosition;
            return;
        }
        Vec3 step = rootPosition - _last;
        _last = rootPosition;
        Speed = new Vec3(step.X, 0f, step.Z).Length / deltaSeconds;
        Moving = Moving ? Speed > StopSpeed : Speed > StartSpeed;
    }

    /// <summary>Forgets the last position, so a deliberate shift is not read as speed.</summary>
    internal void Reset() => this = default;
}
