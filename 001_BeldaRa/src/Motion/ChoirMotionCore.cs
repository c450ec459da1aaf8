/*
 * Holds the tuning data and small value types for a procedural body-and-leg motion system.
 * ChoirMotionSettings.Default builds a preset and passes it through Validated. Validated clamps
 * the numeric fields into fixed ranges, replaces NaN or infinite floats with fallbacks, and copies
 * the shared ResetGap into the spring and gait sub-settings. DampedSpring moves an offset toward a
 * target in bounded substeps, limited by offset and speed caps. MovementEnvelope tests whether an
 * observed velocity and yaw rate fit the speed limits. The remaining structs carry leg geometry,
 * contact requests, ground hits, foot state and support-plane results.
 */
using System;
using UnityEngine;

namespace BeldaRa.Motion;

[Serializable]
public struct ChoirMotionSettings
{
    public LayerMask GroundMask;
    public int MaxRaycastsPerFrame;
    public int RaycastBufferSize;
    public float RaycastStartHeight;
    public float RaycastDepth;
    public float GroundClearance;
    public float MotionFilterSeconds;
    public float ResetGap;
    public float TeleportDistance;
    public float MaxObservedSpeed;
    public float MaxObservedYawRate;
    public float MaxAcceleration;
    public float MaxSupportHeight;
    public float MaxSupportTiltDegrees;
    public float SupportResponseSeconds;
    public float AccelerationBendDegrees;
    public float TurnBendDegrees;
    public float IdleBendDegrees;
    public float IdleFrequency;
    public float IdlePhaseStride;
    public float IdleRollRatio;
    public float LobeGain;
    public float TwigGain;
    public SpringSettings SpineSpring;
    public SpringSettings LobeSpring;
    public SpringSettings TwigSpring;
    public GaitSettings Gait;
    public MovementEnvelope WalkEnvelope;
    public MovementEnvelope RunEnvelope;
    /// <summary>
    /// ValidateSpring uses this to cap MaxSubstep at half an authored frame: 0.5 / 30 ≈ 0.0167 s.
    /// </summary>
    public const float AuthoredFramesPerSecond = 30f;
    public float WalkStanceTravelBudget;
    public float RunStanceTravelBudget;

    public float WalkMinCadenceCyclesPerSecond;
    public float RunMinCadenceCyclesPerSecond;
    public float WalkMaxCadenceCyclesPerSecond;
    public float RunMaxCadenceCyclesPerSecond;

    /// <summary>
    /// A new GaitProfile is built on every read from the walk fields, plus StepDistance and
    /// MaxAirborne from Gait; the body lean limit reuses MaxSupportTiltDegrees.
    /// </summary>
    public GaitProfile WalkProfile => new()
    {
        Envelope = WalkEnvelope,
        StanceTravelBudget = WalkStanceTravelBudget,
        MinCadenceCyclesPerSecond = WalkMinCadenceCyclesPerSecond,
        MaxCadenceCyclesPerSecond = WalkMaxCadenceCyclesPerSecond,
        StepDistance = Gait.StepDistance,
        MaxBodyForwardLeanDegrees = MaxSupportTiltDegrees,
        MaxAirborne = Gait.MaxAirborne
    };

    public GaitProfile RunProfile
    {
        get
        {
            // Starting from WalkProfile makes step distance, lean limit and MaxAirborne identical
            // for both gaits; only the envelope, stance budget and cadence bounds are replaced.
            GaitProfile profile = WalkProfile;
            profile.Envelope = RunEnvelope;
            profile.StanceTravelBudget = RunStanceTravelBudget;
            profile.MinCadenceCyclesPerSecond = RunMinCadenceCyclesPerSecond;
            profile.MaxCadenceCyclesPerSecond = RunMaxCadenceCyclesPerSecond;
            return profile;
        }
    }

    public static ChoirMotionSettings Default
    {
        get
        {
            // The three springs start as SpringSettings.Default and are overridden below. Their
            // MaxSubstep stays 1/120, and their ResetGap is replaced by this struct's ResetGap
            // inside Validated.
            ChoirMotionSettings settings = new()
            {
                GroundMask = 0, MaxRaycastsPerFrame = 4, RaycastBufferSize = 16,
                RaycastStartHeight = 0.69f, RaycastDepth = 1.7249999f, GroundClearance = 0.005f,
                MotionFilterSeconds = 0.08f, ResetGap = 0.3f, TeleportDistance = 2f, MaxObservedSpeed = 8f,
                MaxObservedYawRate = 8f, MaxAcceleration = 30f,
                MaxSupportHeight = 0.23f, MaxSupportTiltDegrees = 15f, SupportResponseSeconds = 0.1f,
                AccelerationBendDegrees = 0.5f, TurnBendDegrees = 2f, IdleBendDegrees = 0.7f,
                IdleFrequency = 0.3f, IdlePhaseStride = 0.7f, IdleRollRatio = 0.5f, LobeGain = 1.8f,
                TwigGain = 0.3f, SpineSpring = SpringSettings.Default, LobeSpring = SpringSettings.Default,
                TwigSpring = SpringSettings.Default, Gait = GaitSettings.Default.Scaled(1.15f),
                WalkEnvelope = MovementEnvelope.Walk, RunEnvelope = MovementEnvelope.Run,
                WalkStanceTravelBudget = 0.4968f,
                RunStanceTravelBudget = 0.4968f,
                WalkMinCadenceCyclesPerSecond = 1.1f, RunMinCadenceCyclesPerSecond = 1.1f,
                WalkMaxCadenceCyclesPerSecond = 6f, RunMaxCadenceCyclesPerSecond = 16f
            };
            // These offsets (8, 14, 6) are far above SpringSettings.Default's 0.3 but still inside
            // ValidateSpring's 0..45 range. A MaxSpeed of 100 sits exactly at its upper bound.
            settings.SpineSpring.Stiffness = 45f; settings.SpineSpring.Damping = 9f;
            settings.SpineSpring.MaxOffset = 8f; settings.SpineSpring.MaxSpeed = 90f;
            settings.LobeSpring.Stiffness = 18f; settings.LobeSpring.Damping = 4.5f;
            settings.LobeSpring.MaxOffset = 14f; settings.LobeSpring.MaxSpeed = 100f;
            settings.TwigSpring.Stiffness = 65f; settings.TwigSpring.Damping = 10f;
            settings.TwigSpring.MaxOffset = 6f; settings.TwigSpring.MaxSpeed = 90f;
            // The preset goes through the same clamps as inspector-edited values, so both paths
            // yield comparable settings.
            return settings.Validated();
        }
    }

    public ChoirMotionSettings Validated()
    {
        // Fields are read from the original and written into the copy. The ResetGap clamp must run
        // before the spring and gait calls, because they receive result.ResetGap rather than the
        // raw value.
        ChoirMotionSettings result = this;
        result.MaxRaycastsPerFrame = Mathf.Clamp(MaxRaycastsPerFrame, 1, 32);
        result.RaycastBufferSize = Mathf.Clamp(RaycastBufferSize, 1, 128);
        result.RaycastStartHeight = Clamp(RaycastStartHeight, 0.01f, 10f, 0.69f);
        result.RaycastDepth = Clamp(RaycastDepth, 0.01f, 20f, 1.7249999f);
        result.GroundClearance = Clamp(GroundClearance, 0f, 0.1f, 0.005f);
        result.MotionFilterSeconds = Clamp(MotionFilterSeconds, 0.001f, 1f, 0.08f);
        result.ResetGap = Clamp(ResetGap, 0.02f, 1f, 0.3f);
        result.TeleportDistance = Clamp(TeleportDistance, 0.05f, 100f, 2f);
        result.MaxAcceleration = Clamp(MaxAcceleration, 0.01f, 200f, 30f);
        result.MaxSupportHeight = Clamp(MaxSupportHeight, 0f, 1f, 0.23f);
        result.MaxSupportTiltDegrees = Clamp(MaxSupportTiltDegrees, 0f, 45f, 15f);
        result.SupportResponseSeconds = Clamp(SupportResponseSeconds, 0.001f, 2f, 0.1f);
        result.AccelerationBendDegrees = Clamp(AccelerationBendDegrees, 0f, 10f, 0.5f);
        result.TurnBendDegrees = Clamp(TurnBendDegrees, 0f, 20f, 2f);
        result.IdleBendDegrees = Clamp(IdleBendDegrees, 0f, 10f, 0.7f);
        result.IdleFrequency = Clamp(IdleFrequency, 0f, 5f, 0.3f);
        result.IdlePhaseStride = Clamp(IdlePhaseStride, 0f, MathF.PI * 2f, 0.7f);
        result.IdleRollRatio = Clamp(IdleRollRatio, 0f, 2f, 0.5f);
        result.LobeGain = Clamp(LobeGain, 0f, 5f, 1.8f);
        result.TwigGain = Clamp(TwigGain, 0f, 5f, 0.3f);
        result.SpineSpring = ValidateSpring(SpineSpring, result.ResetGap);
        result.LobeSpring = ValidateSpring(LobeSpring, result.ResetGap);
        result.TwigSpring = ValidateSpring(TwigSpring, result.ResetGap);
        result.Gait = ValidateGait(Gait, result.ResetGap);
        result.WalkEnvelope = WalkEnvelope.Validated();
        result.RunEnvelope = RunEnvelope.Validated();
        result.WalkStanceTravelBudget = Clamp(WalkStanceTravelBudget, 0.01f, 10f, 0.4968f);
        result.RunStanceTravelBudget = Clamp(RunStanceTravelBudget, 0.01f, 10f, 0.4968f);
        result.WalkMinCadenceCyclesPerSecond = Clamp(WalkMinCadenceCyclesPerSecond, 0.1f, 16f, 1.1f);
        result.RunMinCadenceCyclesPerSecond = Clamp(RunMinCadenceCyclesPerSecond, 0.1f, 16f, 1.1f);
        // Using the clamped minimum as the lower bound keeps max >= min. For example, WalkMin 8
        // with WalkMax 6 gives a max of 8. The NaN fallback is also raised to at least the
        // minimum.
        result.WalkMaxCadenceCyclesPerSecond = Clamp(WalkMaxCadenceCyclesPerSecond, result.WalkMinCadenceCyclesPerSecond, 16f, Mathf.Max(6f, result.WalkMinCadenceCyclesPerSecond));
        result.RunMaxCadenceCyclesPerSecond = Clamp(RunMaxCadenceCyclesPerSecond, result.RunMinCadenceCyclesPerSecond, 16f, Mathf.Max(16f, result.RunMinCadenceCyclesPerSecond));
        // The observed-speed cap never falls below either envelope's fastest speed. With defaults,
        // the clamped 8 loses to the run forward speed of 9, so 9 is kept. The yaw-rate cap keeps
        // 8, since π is smaller.
        result.MaxObservedSpeed = Mathf.Max(Mathf.Max(result.WalkEnvelope.MaximumSpeed, result.RunEnvelope.MaximumSpeed), Clamp(MaxObservedSpeed, 0.01f, 100f, 8f));
        result.MaxObservedYawRate = Mathf.Max(Mathf.Max(result.WalkEnvelope.YawRate, result.RunEnvelope.YawRate), Clamp(MaxObservedYawRate, 0.01f, 100f, 8f));
        return result;
    }

    /// <summary>
    /// The hard-coded fallbacks here (45, 9, 8, 90) apply only to NaN or infinite input. Finite
    /// values are clamped, and ResetGap is overwritten regardless of its input.
    /// </summary>
    private static SpringSettings ValidateSpring(SpringSettings value, float resetGap)
    {
        value.Stiffness = Clamp(value.Stiffness, 0.01f, 500f, 45f);
        value.Damping = Clamp(value.Damping, 0f, 100f, 9f);
        value.MaxOffset = Clamp(value.MaxOffset, 0f, 45f, 8f);
        value.MaxSpeed = Clamp(value.MaxSpeed, 0.01f, 100f, 90f);
        value.MaxSubstep = Clamp(value.MaxSubstep, 0.001f, 0.5f / AuthoredFramesPerSecond, 1f / 120f);
        value.ResetGap = resetGap;
        return value;
    }

    private static GaitSettings ValidateGait(GaitSettings value, float resetGap)
    {
        // Fallbacks come from the same scaled default as the preset, so a NaN StepDistance becomes
        // 0.22 × 1.15 = 0.253.
        GaitSettings fallback = GaitSettings.Default.Scaled(1.15f);
        value.StepDistance = Clamp(value.StepDistance, 0.01f, 3f, fallback.StepDistance);
        value.HeadingThreshold = Clamp(value.HeadingThreshold, 0.01f, MathF.PI, fallback.HeadingThreshold);
        value.SwingSeconds = Clamp(value.SwingSeconds, 0.05f, 2f, fallback.SwingSeconds);
        value.SwingHeight = Clamp(value.SwingHeight, 0f, 1f, fallback.SwingHeight);
        value.ReachMargin = Clamp(value.ReachMargin, 0.001f, 1f, fallback.ReachMargin);
        // A zero fraction counts as unset, so it maps to the default rather than being clamped up
        // to 0.01.
        value.NeutralReachFraction = GaitSettings.ValidNeutralReachFraction(value.NeutralReachFraction);
        value.ResetGap = resetGap;
        value.ContactRefreshSeconds = Clamp(value.ContactRefreshSeconds, 0.02f, 2f, fallback.ContactRefreshSeconds);
        value.MaxGroundSlopeRadians = Clamp(value.MaxGroundSlopeRadians, 0f, 1.4f, fallback.MaxGroundSlopeRadians);
        value.MaxContactError = Clamp(value.MaxContactError, 0.001f, 0.2f, fallback.MaxContactError);
        // Integers cannot be NaN, so a plain clamp to 1..4 is enough here.
        value.MaxAirborne = Mathf.Clamp(value.MaxAirborne, 1, 4);
        return value;
    }

    /// <summary>
    /// Non-finite input returns the fallback unclamped. Finite input is clamped to [minimum,
    /// maximum].
    /// </summary>
    private static float Clamp(float value, float minimum, float maximum, float fallback) =>
        float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, minimum, maximum);
}

[Serializable]
public struct SpringSettings
{
    public float Stiffness;
    public float Damping;
    public float MaxOffset;
    public float MaxSpeed;
    public float MaxSubstep;
    public float ResetGap;

    /// <summary>
    /// DampedSpring.Step falls back to these values whenever a field of the settings it is given
    /// fails validation.
    /// </summary>
    public static SpringSettings Default => new()
    {
        Stiffness = 48, Damping = 7, MaxOffset = 0.3f, MaxSpeed = 3,
        MaxSubstep = 1f / 120f, ResetGap = 0.3f
    };
}

/// <summary>
/// As a mutable struct, it must be stepped through a field or variable. Calling Step on a copy
/// advances only that copy.
/// </summary>
public struct DampedSpring
{
    public Vec3 Offset { get; private set; }
    public Vec3 Velocity { get; private set; }

    public void Reset(Vec3 offset)
    {
        Offset = offset.IsFinite ? offset : Vec3.Zero;
        Velocity = Vec3.Zero;
    }

    public void Step(Vec3 target, float deltaSeconds, SpringSettings settings)
    {
        // Each setting is re-read through MotionMath.Valid with the SpringSettings.Default value
        // as fallback. This lets Step accept settings that never went through ValidateSpring.
        float maximumOffset = MotionMath.Valid(settings.MaxOffset, SpringSettings.Default.MaxOffset, 0f, 100f);
        // The target is bounded first, so any reset below also snaps to a target within MaxOffset.
        target = Vec3.ClampMagnitude(target, maximumOffset);
        // Non-finite state is replaced by the target before anything else, so it cannot spread
        // into later frames.
        if (!Offset.IsFinite || !Velocity.IsFinite) Reset(target);
        // A zero, negative or non-finite delta leaves the spring unchanged after the clamp and
        // repair above.
        if (!MotionMath.IsFinite(deltaSeconds) || deltaSeconds <= 0f) return;
        float resetGap = MotionMath.Valid(settings.ResetGap, SpringSettings.Default.ResetGap, 0.01f, 1f);
        // A gap longer than resetGap, such as a frame hitch, snaps to the target with zero
        // velocity instead of integrating a large jump.
        if (deltaSeconds > resetGap) { Reset(target); return; }
        float stiffness = MotionMath.Valid(settings.Stiffness, SpringSettings.Default.Stiffness, 0f, 10000f);
        float damping = MotionMath.Valid(settings.Damping, SpringSettings.Default.Damping, 0f, 1000f);
        float maximumSpeed = MotionMath.Valid(settings.MaxSpeed, SpringSettings.Default.MaxSpeed, 0f, 100f);
        float substepLimit = MotionMath.Valid(settings.MaxSubstep, SpringSettings.Default.MaxSubstep, 0.0001f, 0.5f / 30f);
        // The substep is also held to 0.5 / max(√stiffness, damping) for stability. With stiffness
        // 45 and damping 9 this gives 0.0556, so the 1/120 setting wins. With stiffness 500 and
        // damping 100 it drops to 0.005.
        substepLimit = Math.Min(substepLimit, 0.5f / Math.Max(1f, Math.Max((float)Math.Sqrt(stiffness), damping)));
        // For example, a 0.02 s delta with a 1/120 limit gives ceil(2.4) = 3 substeps of about
        // 0.0067 s each.
        int steps = (int)Math.Ceiling(deltaSeconds / substepLimit);
        // Substeps can reach 0.0001 s and resetGap can reach 1 s, which would need up to 10000
        // iterations. A 0.3 s delta at 0.0001 s needs 3000 steps, so it snaps to the target
        // instead.
        if (steps > 2048) { Reset(target); return; }
        float dt = deltaSeconds / steps;
        for (int i = 0; i < steps; i++)
        {
            // Velocity is updated first and the position then uses the new velocity (semi-implicit
            // Euler). Velocity is capped at maximumSpeed on each substep.
            Velocity = Vec3.ClampMagnitude(Velocity + ((target - Offset) * stiffness - Velocity * damping) * dt, maximumSpeed);
            Vec3 position = Offset + Velocity * dt;
            Offset = Vec3.ClampMagnitude(position, maximumOffset);
            // When the unclamped position went past the limit, only the outward radial part of the
            // velocity is removed. This keeps the spring from pressing against the boundary while
            // leaving inward and tangential motion intact.
            if (position.LengthSquared > maximumOffset * maximumOffset)
            {
                Vec3 outward = Offset.NormalizedOr(Vec3.Zero);
                float radial = Vec3.Dot(Velocity, outward);
                if (radial > 0f) Velocity -= outward * radial;
            }
        }
    }
}

public readonly struct LegDefinition
{
    public readonly Vec3 HomeLocal;
    public readonly Vec3 HipLocal;
    public readonly float MaxReach;
    public readonly float MinReach;
    public LegDefinition(Vec3 homeLocal, Vec3 hipLocal, float maxReach, float minReach = 0f)
    {
        HomeLocal = homeLocal.IsFinite ? homeLocal : Vec3.Zero;
        HipLocal = hipLocal.IsFinite ? hipLocal : Vec3.Zero;
        MaxReach = MotionMath.Valid(maxReach, 1f, 0.001f, 100f);
        // MinReach is kept strictly below MaxReach. With maxReach 1, a minReach of 2 is clamped to
        // 0.99999.
        MinReach = MotionMath.Valid(minReach, 0f, 0f, MaxReach - 0.00001f);
    }
}

[Serializable]
public struct GaitSettings
{
    public float StepDistance;
    public float HeadingThreshold;
    public float SwingSeconds;
    public float SwingHeight;
    public float ReachMargin;
    public float NeutralReachFraction;
    public float ResetGap;
    public float ContactRefreshSeconds;
    public float MaxGroundSlopeRadians;
    public float MaxContactError;
    public int MaxAirborne;

    public static GaitSettings Default => new()
    {
        StepDistance = 0.22f, HeadingThreshold = 0.3f, SwingSeconds = 0.24f, SwingHeight = 0.12f,
        ReachMargin = 0.08f, NeutralReachFraction = 0.85f, ResetGap = 0.3f, ContactRefreshSeconds = 0.2f,
        MaxGroundSlopeRadians = 0.7f, MaxContactError = 0.03f, MaxAirborne = 4
    };

    public GaitSettings Scaled(float factor)
    {
        GaitSettings result = this;
        result.StepDistance *= factor; result.SwingHeight *= factor; result.ReachMargin *= factor;
        return result;
    }

    /// <summary>
    /// Zero maps to the default 0.85. Other values go through MotionMath.Valid with range 0.01..1.
    /// </summary>
    public static float ValidNeutralReachFraction(float fraction) =>
        fraction == 0f ? Default.NeutralReachFraction : MotionMath.Valid(fraction, Default.NeutralReachFraction, 0.01f, 1f);
}

[Serializable]
public struct MovementEnvelope
{
    public float ForwardSpeed;
    public float SidewaysSpeed;
    public float ReverseSpeed;
    public float YawRate;
    public static MovementEnvelope Walk => new() { ForwardSpeed = 2, SidewaysSpeed = 1.5f, ReverseSpeed = 1.5f, YawRate = MathF.PI / 2 };
    public static MovementEnvelope Run => new() { ForwardSpeed = 9, SidewaysSpeed = 1.5f, ReverseSpeed = 1.5f, YawRate = MathF.PI };
    /// <summary>
    /// This is the largest of the three directional speeds. Validated uses it to raise
    /// MaxObservedSpeed.
    /// </summary>
    public float MaximumSpeed => Math.Max(ForwardSpeed, Math.Max(SidewaysSpeed, ReverseSpeed));

    /// <summary>
    /// Every field falls back to the walk values, including when validating the run envelope.
    /// </summary>
    public MovementEnvelope Validated() => new()
    {
        ForwardSpeed = MotionMath.Valid(ForwardSpeed, 2, 0.01f, 100),
        SidewaysSpeed = MotionMath.Valid(SidewaysSpeed, 1.5f, 0.01f, 100),
        ReverseSpeed = MotionMath.Valid(ReverseSpeed, 1.5f, 0.01f, 100),
        YawRate = MotionMath.Valid(YawRate, MathF.PI / 2, 0.01f, 100)
    };

    /// <summary>
    /// Rejects non-finite inputs and negative tolerances. Velocity is then rotated into body axes,
    /// with heading 0 meaning forward is +Z. Each axis has its error allowance subtracted and is
    /// divided by its speed limit. The two axes combine as an ellipse, and the yaw fraction is
    /// added linearly.
    /// </summary>
    public bool Contains(Vec3 velocity, float headingRadians, float yawRate,
        Vec3 velocityError = default, float yawRateError = 0f)
    {
        if (!velocity.IsFinite || !MotionMath.IsFinite(headingRadians) || !MotionMath.IsFinite(yawRate) ||
            !velocityError.IsFinite || velocityError.X < 0f || velocityError.Z < 0f ||
            !MotionMath.IsFinite(yawRateError) || yawRateError < 0f) return false;
        double sine = Math.Sin(headingRadians);
        double cosine = Math.Cos(headingRadians);
        double forwardMetre = velocity.X * sine + velocity.Z * cosine;
        double lateralMetre = velocity.X * cosine - velocity.Z * sine;
        // error propagates through the body-forward basis rows of the same transform.
        double forwardError = Math.Abs(sine) * velocityError.X + Math.Abs(cosine) * velocityError.Z;
        double lateralError = Math.Abs(cosine) * velocityError.X + Math.Abs(sine) * velocityError.Z;
        // Zero forward speed counts as forward motion. Backward motion is scaled by ReverseSpeed.
        // For Walk, 1 m/s backward gives 1 / 1.5 ≈ 0.667.
        double longitudinal = Math.Max(0, Math.Abs(forwardMetre) - forwardError) /
            (forwardMetre >= 0d ? ForwardSpeed : ReverseSpeed);
        double lateral = Math.Max(0, Math.Abs(lateralMetre) - lateralError) / SidewaysSpeed;
        double yawDeficit = Math.Max(0d, Math.Abs(yawRate) - yawRateError) / YawRate;
        // Walk example: heading 0, velocity (0, 0, 1) and yaw π/4 give 1/2 + 0.5 = 1.0, which is
        // inside. The 0.0001 slack absorbs rounding at the boundary.
        return Math.Sqrt(longitudinal * longitudinal + lateral * lateral) + yawDeficit <= 1.0001d;
    }
}

public readonly struct ContactRequest
{
    public readonly int LegIndex;
    public readonly Vec3 DesiredPosition;
    public readonly bool IsValidation;
    public ContactRequest(int legIndex, Vec3 desiredPosition, bool isValidation)
    { LegIndex = legIndex; DesiredPosition = desiredPosition; IsValidation = isValidation; }
}

public readonly struct GroundContact
{
    public readonly Vec3 Position;
    public readonly Vec3 Normal;
    public GroundContact(Vec3 position, Vec3 normal) { Position = position; Normal = normal; }
}

public readonly struct FootState
{
    public readonly Vec3 Position;
    public readonly Vec3 ContactPosition;
    public readonly Vec3 ContactNormal;
    public readonly FootPhase Phase;
    public readonly FootRecovery Recovery;
    public readonly float SwingProgress;
    public readonly int ContactRevision;
    /// <summary>
    /// Only the Stance phase reports contact; every other FootPhase reads as no contact.
    /// </summary>
    public bool HasContact => Phase == FootPhase.Stance;
    internal FootState(Vec3 position, Vec3 contactPosition, Vec3 normal, FootPhase phase,
        FootRecovery recovery, float progress, int revision)
    { Position = position; ContactPosition = contactPosition; ContactNormal = normal;
      Phase = phase; Recovery = recovery; SwingProgress = progress; ContactRevision = revision; }
}

public readonly struct SupportPlane
{
    public readonly Vec3 Normal;
    public readonly float HeightOffset;
    public readonly int ContactCount;
    /// <summary>
    /// Being internal, only this assembly can build support planes; outside code only reads them.
    /// </summary>
    internal SupportPlane(Vec3 normal, float heightOffset, int contactCount)
    { Normal = normal; HeightOffset = heightOffset; ContactCount = contactCount; }
}
