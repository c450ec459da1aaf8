using System;

namespace BeldaRa.Motion;

/// <summary>
/// Turns the root's observed pose, frame by frame, into a filtered motion sample. A gap longer
/// than the reset gap, a jump beyond the teleport distance or a rate beyond the observed limits
/// asks the caller for a reset instead of feeding the filter.
/// </summary>
public sealed class ObservedMotionSampler
{
    private readonly float _filterSeconds;
    private readonly float _resetGap;
    private readonly float _teleportDistance;
    private readonly float _maxAcceleration;
    private float _maxSpeed;
    private float _maxYawRate;

    public ObservedMotionSampler(float filterSeconds, float resetGap, float teleportDistance, float maxSpeed,
        float maxAcceleration, float maxYawRate)
    {
        _filterSeconds = MotionMath.Valid(filterSeconds, 0.08f, 0.001f, 1f);
        _resetGap = MotionMath.Valid(resetGap, 0.3f, 0.01f, 1f);
        _teleportDistance = MotionMath.Valid(teleportDistance, 2f, 0.01f, 100f);
        _maxSpeed = MotionMath.Valid(maxSpeed, 8f, 0.01f, 100f);
        _maxAcceleration = MotionMath.Valid(maxAcceleration, 30f, 0.01f, 200f);
        _maxYawRate = MotionMath.Valid(maxYawRate, 8f, 0.01f, 100f);
        Reset(Vec3.Zero, 0f);
    }

    public MotionSample Current { get; private set; }

    /// <summary>Starts again at rest at this pose.</summary>
    public void Reset(Vec3 position, float headingRadians)
    {
        Current = new MotionSample
        {
            Position = position.IsFinite ? position : Vec3.Zero,
            HeadingRadians = MotionMath.IsFinite(headingRadians) ? headingRadians : 0f,
        };
    }

    /// <summary>Raises the speed and yaw limits so motion inside the gait's envelope is never refused.</summary>
    public void EnsureEnvelope(MovementEnvelope envelope)
    {
        MovementEnvelope limits = envelope.Validated();
        _maxSpeed = Math.Max(_maxSpeed, limits.MaximumSpeed);
        _maxYawRate = Math.Max(_maxYawRate, limits.YawRate);
    }

    public MotionSample Sample(Vec3 position, float headingRadians, float deltaSeconds)
    {
        MotionSample previous = Current;
        Vec3 displacement = position - previous.Position;
        bool continuous = position.IsFinite && MotionMath.IsFinite(headingRadians) &&
            MotionMath.IsFinite(deltaSeconds) && deltaSeconds > 0f && deltaSeconds <= _resetGap &&
            displacement.Length <= _teleportDistance;
        Vec3 observedVelocity = continuous ? displacement / deltaSeconds : Vec3.Zero;
        float observedYawRate = continuous ? MotionMath.WrapAngle(headingRadians - previous.HeadingRadians) / deltaSeconds : 0f;
        if (!continuous || observedVelocity.Length > _maxSpeed || Math.Abs(observedYawRate) > _maxYawRate)
        {
            Reset(position, headingRadians);
            MotionSample reset = Current;
            reset.RequiresReset = true;
            return reset;
        }

        // First-order low pass: with a 0.08 s filter, one 1/60 s frame moves about 19% of the way.
        float alpha = 1f - MathF.Exp(-deltaSeconds / _filterSeconds);
        Vec3 velocity = previous.Velocity + (observedVelocity - previous.Velocity) * alpha;
        float yawRate = previous.YawRate + (observedYawRate - previous.YawRate) * alpha;
        Vec3 acceleration = Vec3.ClampMagnitude((velocity - previous.Velocity) / deltaSeconds, _maxAcceleration);
        Vec3 error = observedVelocity - velocity;
        Current = new MotionSample
        {
            Position = position,
            Velocity = velocity,
            Acceleration = acceleration,
            HeadingRadians = headingRadians,
            YawRate = yawRate,
            HasObservedRates = true,
            ObservedVelocity = observedVelocity,
            ObservedYawRate = observedYawRate,
            ObservedHeadingRadians = headingRadians,
            ObservedVelocityError = new Vec3(Math.Abs(error.X), Math.Abs(error.Y), Math.Abs(error.Z)),
            ObservedYawRateError = Math.Abs(observedYawRate - yawRate),
        };
        return Current;
    }
}
