/*
 * Shared motion types: contact query outcomes, foot phases, combinable recovery flags, gait
 * limits, reset reasons, per-frame motion samples, a ground contact query interface and a
 * three-bone leg binding. Contact queries can defer as well as hit or miss. Samples carry
 * predicted position, velocity, acceleration and heading, plus observed rates and errors that are
 * meaningful when HasObservedRates is set.
 */
using System;

namespace BeldaRa.Motion;

public enum ContactQueryResult
{
    Deferred,
    Miss,
    Hit
}

public enum FootPhase
{
    Stance,
    Swing,
    Recovery,
    /// <summary>
    /// Reported for a foot the motion is not driving: before seeding or while suspended.
    /// </summary>
    Air
}

/// <summary>
/// The values are single bits, so causes combine; for example, Unreachable with ContactLost is 3.
/// </summary>
[Flags]
public enum FootRecovery
{
    None = 0,
    Unreachable = 1 << 0,
    ContactLost = 1 << 1,
    QueryDeferred = 1 << 2,
    Reseed = 1 << 3,
    EnvelopeExceeded = 1 << 4
}

[Serializable]
public struct GaitProfile
{
    public MovementEnvelope Envelope;
    public float StanceTravelBudget;
    public float MinCadenceCyclesPerSecond;
    public float MaxCadenceCyclesPerSecond;
    public float StepDistance;
    public float MaxBodyForwardLeanDegrees;
    /// <summary>
    /// This is an integer count, unlike the float distance and cadence limits above it.
    /// </summary>
    public int MaxAirborne;
}

public enum ChoirMotionResetReason : byte
{
    None,
    First,
    Gap,
    Teleport,
    Visibility,
    Handback,
    Suspension,
    InvalidPose
}

public struct MotionSample
{
    public Vec3 Position;
    public Vec3 Velocity;
    public Vec3 Acceleration;
    public float HeadingRadians;
    public float YawRate;
    public bool RequiresReset;
    public bool HasObservedRates;
    public Vec3 ObservedVelocity;
    public float ObservedYawRate;
    public float ObservedHeadingRadians;
    public Vec3 ObservedVelocityError;
    public float ObservedYawRateError;
}

public interface IContactQuery
{
    /// <summary>
    /// Deferred is a separate outcome from Miss, so callers must handle a result that is not yet
    /// available as well as a hit or a miss.
    /// </summary>
    ContactQueryResult Query(ContactRequest request, out GroundContact contact);
}

[Serializable]
public struct ChoirLegBinding
{
    public UnityEngine.Transform Hip;
    public UnityEngine.Transform Knee;
    public UnityEngine.Transform Tip;
}
