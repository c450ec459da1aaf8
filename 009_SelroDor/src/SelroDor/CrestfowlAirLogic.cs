using System;
using System.Runtime.CompilerServices;

namespace SelroDor;

/// <summary>
/// Tuning for the mount's air locomotion: jumps, the glide, air control, and the stamina they cost.
/// </summary>
internal struct AirSettings
{
    internal float Gravity;
    internal float TerminalFallSpeed;
    internal float JumpVelocity;
    internal float DoubleJumpVelocity;
    internal float ExhaustedHopVelocity;
    internal float GlideFallSpeed;
    internal float GlideBrakeGravityScale;
    internal float GlideForwardSpeed;
    internal float GlideMinForwardSpeed;
    internal float AirTurnRate;
    internal float AirAccel;
    internal float AirDecel;
    internal float JumpStaminaCost;
    /// <summary>
    /// Stamina drains 0.12 per second of glide, so 0.6 stamina buys 5 s.
    /// </summary>
    internal float GlideStaminaRate;
    /// <summary>
    /// The jump from the ground counts as the first, so 2 allows one jump in the air.
    /// </summary>
    internal byte MaxJumps;
    internal float MaxAirSeconds;
    internal float WildHopVelocity;
    internal float WildGlideFallSpeed;

    /// <summary>
    /// With gravity 20, a full jump at 8.2 m/s peaks at 8.2² / 40 ≈ 1.68 m after 0.41 s; the double
    /// jump reaches about 1.37 m and the exhausted hop 0.63 m.
    /// </summary>
    internal static readonly AirSettings Default = new AirSettings
    {
        Gravity = 20f,
        TerminalFallSpeed = 26f,
        JumpVelocity = 8.2f,
        DoubleJumpVelocity = 7.4f,

        // The weaker hop taken when stamina cannot pay for a full jump.
        ExhaustedHopVelocity = 5f,

        // The glide's capped fall speed, and how hard it brakes a rising bird.
        GlideFallSpeed = 2.6f,
        GlideBrakeGravityScale = 0.35f,

        // Forward speed while gliding on rider throttle.
        GlideForwardSpeed = 9.2f,
        GlideMinForwardSpeed = 5.5f,

        // Air control: yaw per second at full strafe, and speed change per second.
        AirTurnRate = 72f,
        AirAccel = 7f,
        AirDecel = 3.5f,

        // The stamina policy.
        JumpStaminaCost = 0.15f,
        GlideStaminaRate = 0.12f,
        MaxJumps = 2,

        // After this long airborne the glide no longer engages.
        MaxAirSeconds = 12f,
        WildHopVelocity = 6.4f,
        WildGlideFallSpeed = 3f,
    };
}

internal readonly struct AirStepResult
{
    internal readonly float ForwardDisplacement;
    internal readonly float VerticalDisplacement;
    internal readonly float NewYawDegrees;
    internal readonly bool IsGliding;

    internal AirStepResult(
        float forwardDisplacement,
        float verticalDisplacement,
        float newYawDegrees,
        bool isGliding)
    {
        ForwardDisplacement = forwardDisplacement;
        VerticalDisplacement = verticalDisplacement;
        NewYawDegrees = newYawDegrees;
        IsGliding = isGliding;
    }
}

internal static class CrestfowlAirLogic
{
    /// <summary>The vertical speed at or below which the glide may engage.</summary>
    internal const float GlideEngageVerticalVelocity = 0.25f;

    /// <summary>
    /// Starts a jump. From the ground it is a full jump when stamina pays for it, else a weaker
    /// hop at half the cost; in the air it is one more jump while the allowance and stamina last.
    /// </summary>
    internal static bool TryConsumeJump(
        ref AirSimState air,
        ref float stamina,
        ref bool exhausted,
        float currentGroundSpeed,
        in AirSettings settings,
        out bool isDoubleJump)
    {
        isDoubleJump = false;

        if (!air.Airborne)
        {
            // A ground jump always happens; stamina only decides between full jump and hop. With
            // 0.1 stamina the hop costs 0.075 and leaves 0.025.
            var hopping = !exhausted && stamina >= settings.JumpStaminaCost;
            if (hopping)
            {
                stamina = Math.Max(0f, stamina - settings.JumpStaminaCost);
                if (stamina <= 0f)
                {
                    exhausted = true;
                }

                air.VerticalVelocity = settings.JumpVelocity;
            }
            else
            {
                // Without stamina for a full jump, a weaker hop at half the cost.
                stamina = Math.Max(0f, stamina - (settings.JumpStaminaCost * 0.5f));
                if (stamina <= 0f)
                {
                    exhausted = true;
                }

                air.VerticalVelocity = settings.ExhaustedHopVelocity;
            }

            air.Airborne = true;
            air.Gliding = false;
            air.WildGlide = false;
            air.JumpsUsed = 1;
            air.AirSeconds = 0f;
            // Backward ground speed clamps to 0, so jumping while reversing goes straight up.
            air.PlanarSpeed = Math.Max(0f, currentGroundSpeed);
            return true;
        }

        // An air jump needs only half the cost on hand but charges the full cost, clamped at 0:
        // with 0.1 stamina it goes ahead, leaves 0 and sets exhausted.
        if (air.JumpsUsed >= settings.MaxJumps || exhausted || stamina < settings.JumpStaminaCost * 0.5f)
        {
            return false;
        }

        stamina = Math.Max(0f, stamina - settings.JumpStaminaCost);
        if (stamina <= 0f)
        {
            exhausted = true;
        }

        // Replaces rather than adds to the vertical speed, so any fall is cancelled.
        air.VerticalVelocity = settings.DoubleJumpVelocity;
        air.Gliding = false;
        air.JumpsUsed++;
        isDoubleJump = true;

        return true;
    }

    /// <summary>
    /// The wild mount's hop: launched at the wild hop velocity, carrying its forward speed, and
    /// gliding down afterwards only when <paramref name="glideOnDescent"/> is set.
    /// </summary>
    internal static void StartWildHop(
        ref AirSimState air,
        float forwardSpeed,
        bool glideOnDescent,
        in AirSettings settings)
    {
        air.Airborne = true;
        air.Gliding = false;
        air.WildGlide = glideOnDescent;
        air.VerticalVelocity = settings.WildHopVelocity;
        air.PlanarSpeed = Math.Max(0f, forwardSpeed);
        air.JumpsUsed = 1;
        air.AirSeconds = 0f;
    }

    /// <summary>
    /// One airborne frame with a rider: the glide drains stamina and cuts when stamina empties,
    /// then the vertical step with the glide/fall caps, planar speed toward the target, and the
    /// yaw step. Returns the displacements for the host to apply.
    /// </summary>
    internal static AirStepResult StepRidden(
        ref AirSimState air,
        ref float stamina,
        ref bool exhausted,
        float forwardInput,
        float strafeInput,
        bool jumpHeld,
        float currentYawDegrees,
        in AirSettings settings,
        float dt)
    {
        // The negated test also rejects a NaN dt; nothing changes, AirSeconds included.
        if (!(dt > 0f) || !air.Airborne)
        {
            return new AirStepResult(0f, 0f, Wrap360(currentYawDegrees), false);
        }

        var throttle = Clamp(forwardInput, -1f, 1f);
        var strafe = Clamp(strafeInput, -1f, 1f);
        // AirSeconds advances first, so the frame that reaches MaxAirSeconds already cannot glide.
        air.AirSeconds += dt;

        // The glide needs Jump held, a falling phase, stamina to drain and time left in the air.
        var canGlide = jumpHeld
            && air.VerticalVelocity <= CrestfowlAirLogic.GlideEngageVerticalVelocity
            && !exhausted
            && stamina > 0f
            && air.AirSeconds < settings.MaxAirSeconds;
        if (canGlide)
        {
            air.Gliding = true;
            stamina -= settings.GlideStaminaRate * dt;
            // Running dry ends the glide in the same frame, which then falls under full gravity.
            if (stamina <= 0f)
            {
                stamina = 0f;
                exhausted = true;
                air.Gliding = false;
            }
        }
        else
        {
            air.Gliding = false;
        }

        if (air.Gliding)
        {
            var cap = -settings.GlideFallSpeed;
            if (air.VerticalVelocity < cap)
            {
                // Falling faster than the cap eases back at 1.4 × gravity, 28 m/s²; from terminal
                // speed 26 to 2.6 takes about 0.84 s.
                air.VerticalVelocity = MoveTowards(air.VerticalVelocity, cap, settings.Gravity * 1.4f * dt);
            }
            else
            {
                // Rising, or falling slower than the cap, brakes at 0.35 × gravity, 7 m/s², and
                // never goes past the cap.
                air.VerticalVelocity = Math.Max(cap, air.VerticalVelocity - (settings.Gravity * settings.GlideBrakeGravityScale * dt));
            }

            // The glide treats throttle below 0.72 as 0.72: no throttle targets 6.62 m/s, full
            // throttle 9.2, reverse 5.5 × 0.45 = 2.475.
            var targetSpeed = throttle >= 0f
                ? Math.Max(settings.GlideMinForwardSpeed, settings.GlideForwardSpeed * Math.Max(throttle, 0.72f))
                : settings.GlideMinForwardSpeed * 0.45f;
            var accel = targetSpeed > air.PlanarSpeed
                ? settings.AirAccel
                : settings.AirDecel;
            air.PlanarSpeed = MoveTowards(air.PlanarSpeed, targetSpeed, accel * dt);
        }
        else
        {
            air.VerticalVelocity = Math.Max(
                -settings.TerminalFallSpeed,
                air.VerticalVelocity - (settings.Gravity * dt));

            // Thrust holds (and grows toward) the glide speed; its release bleeds it off.
            var targetSpeed = throttle > 0f
                ? Math.Max(air.PlanarSpeed, settings.GlideForwardSpeed * throttle)
                : Math.Max(0f, air.PlanarSpeed - (settings.AirDecel * dt));
            // Thrust accelerates at 0.65 × 7 = 4.55 m/s²; released throttle loses 3.5 m/s each
            // second.
            var accel = targetSpeed > air.PlanarSpeed
                ? settings.AirAccel * 0.65f
                : settings.AirDecel;
            air.PlanarSpeed = MoveTowards(air.PlanarSpeed, targetSpeed, accel * dt);
        }

        // Full strafe turns 72 degrees per second, gliding or not.
        var yaw = Wrap360(currentYawDegrees + (strafe * settings.AirTurnRate * dt));
        return new AirStepResult(air.PlanarSpeed * dt, air.VerticalVelocity * dt, yaw, air.Gliding);
    }

    /// <summary>
    /// One airborne frame of the wild mount: a held glide when the hop allows it, or plain
    /// gravity. No yaw change.
    /// </summary>
    internal static AirStepResult StepWild(
        ref AirSimState air,
        float currentYawDegrees,
        bool canGlide,
        in AirSettings settings,
        float dt)
    {
        if (!(dt > 0f) || !air.Airborne)
        {
            return new AirStepResult(0f, 0f, Wrap360(currentYawDegrees), false);
        }

        air.AirSeconds += dt;

        // Gravity until the fall starts, then the glide when allowed; otherwise the mount falls
        // and, when it may not glide, loses its forward speed.
        var gliding =
            canGlide
            && air.WildGlide
            && air.VerticalVelocity <= CrestfowlAirLogic.GlideEngageVerticalVelocity
            && air.AirSeconds < settings.MaxAirSeconds;
        // A wild glide needs both this frame's permission and the hop's own flag.
        air.Gliding = gliding;
        if (gliding)
        {
            var cap = -settings.WildGlideFallSpeed;
            if (air.VerticalVelocity < cap)
            {
                // Falling faster than the cap eases back at 1.2 × gravity, 24 m/s².
                air.VerticalVelocity = MoveTowards(air.VerticalVelocity, cap, settings.Gravity * 1.2f * dt);
            }
            else
            {
                air.VerticalVelocity = Math.Max(cap, air.VerticalVelocity - (settings.Gravity * settings.GlideBrakeGravityScale * dt));
            }
        }
        else
        {
            air.VerticalVelocity = Math.Max(
                -settings.TerminalFallSpeed,
                air.VerticalVelocity - (settings.Gravity * dt));
            // Forward speed bleeds at 5.25 m/s² only when gliding is forbidden; a rising hop that
            // may glide later keeps its speed.
            if (!canGlide)
            {
                air.PlanarSpeed = MoveTowards(air.PlanarSpeed, 0f, settings.AirDecel * 1.5f * dt);
            }
        }

        return new AirStepResult(
            air.PlanarSpeed * dt,
            air.VerticalVelocity * dt,
            Wrap360(currentYawDegrees),
            gliding);
    }

    /// <summary>
    /// The touchdown impact: a small fixed one out of a glide, otherwise growing with the
    /// drop speed.
    /// </summary>
    internal static float ComputeLandingImpact(float verticalVelocity, bool wasGliding)
    {
        if (wasGliding)
        {
            return 0.2f;
        }

        var dropSpeed = verticalVelocity < 0f ? -verticalVelocity : 0f;
        // Severity is 0 at or below 3 m/s and 1 at 18 m/s or more; a 10.5 m/s drop gives 0.5 and
        // an impact of 0.625.
        var dropSeverity = Clamp((dropSpeed - 3f) / 15f, 0f, 1f);

        // Non-glide impacts span 0.25 to 1.0, so every one of them exceeds the 0.2 glide landing.
        return CrestfowlAirLogic.GlideEngageVerticalVelocity
            + (0.75f * dropSeverity);
    }

    /// <summary>Zeroes the airborne state on landing.</summary>
    internal static void ResetOnLand(ref AirSimState air)
    {
        // PlanarSpeed is left as it was.
        air.Airborne = false;
        air.Gliding = false;
        air.WildGlide = false;
        air.VerticalVelocity = 0f;
        air.JumpsUsed = 0;
        air.AirSeconds = 0f;
    }

    /// <summary>
    /// The rider's camera bounce: a gait sine scaled by speed while walking, a soft float while
    /// gliding, a slight nose-down while airborne, and a dip on touchdown; all scaled by intensity.
    /// </summary>
    internal static void ComputeRideCameraBounce(
        float phaseRadians,
        float groundSpeed,
        float turnRateNorm,
        bool airborne,
        bool gliding,
        float landDip,
        float intensity,
        out float offsetY,
        out float offsetX,
        out float pitchDegrees,
        out float rollDegrees)
    {
        // Intensity is clamped to 0..2; zero or negative yields no motion at all.
        var scaleValue = Clamp(intensity, 0f, 2f);
        if (scaleValue <= 0f)
        {
            offsetY = 0f;
            offsetX = 0f;
            pitchDegrees = 0f;
            rollDegrees = 0f;
            return;
        }

        var absSpeed = groundSpeed < 0f ? -groundSpeed : groundSpeed;
        // Speed normalises against 11.5 m/s, so speed-scaled sway is at full size from there on.
        var speedNorm = Clamp(absSpeed / 11.5f, 0f, 1f);
        var turn = Clamp(turnRateNorm, -1f, 1f);
        var dip = Clamp(landDip, 0f, 1f);

        if (airborne)
        {
            if (gliding)
            {
                offsetY = (float)Math.Sin(phaseRadians * 0.7f) * 0.018f;
                offsetX = -turn * 0.014f;
                pitchDegrees = 1.4f + ((float)Math.Cos(phaseRadians * 0.7f) * 0.45f);
                rollDegrees = -turn * 4.2f;
            }
            else
            {
                offsetY = 0f;
                offsetX = -turn * 0.008f;
                pitchDegrees = -0.8f;
                rollDegrees = -turn * 2.4f;
            }
        }
        else if (absSpeed > GlideEngageVerticalVelocity)
        {
            // Enough of a walk speed to animate, down to a slow creep; below it the rider stands still.
            var animation = Clamp((absSpeed - GlideEngageVerticalVelocity) / 1.25f, 0f, 1f);
            // Below 0.25 m/s the rider stands still; the gait fades in fully by 1.5 m/s. The
            // vertical bob and pitch run at twice the phase rate, the side sway and roll once.
            var pitchCurve = speedNorm * speedNorm;
            offsetY = (float)Math.Sin(phaseRadians * 2.0) * (0.012f + (0.048f * pitchCurve)) * animation;
            offsetX = (float)Math.Sin(phaseRadians) * (0.008f + (0.022f * speedNorm)) * animation;
            pitchDegrees =
                (float)Math.Cos(phaseRadians * 2.0) * (0.35f + (1.45f * pitchCurve)) * animation;
            // Turn roll sits outside the animation factor, so it applies even at creep speed.
            rollDegrees =
                (-turn * (1.2f + (2.3f * speedNorm)))
                + ((float)Math.Cos(phaseRadians) * (0.3f + (0.9f * speedNorm)) * animation);
        }
        else
        {
            offsetY = 0f;
            offsetX = 0f;
            pitchDegrees = 0f;
            rollDegrees = -turn * 0.9f;
        }

        // The landing dip.
        offsetY -= dip * 0.085f;
        // The dip applies in the air too; at full dip the view drops 0.085 m and gains 3.4 degrees
        // of pitch.
        pitchDegrees += dip * 3.4f;

        // Scaling comes last, so intensity 2 doubles the dip as well.
        offsetY *= scaleValue;
        offsetX *= scaleValue;
        pitchDegrees *= scaleValue;
        rollDegrees *= scaleValue;
    }

    /// <summary>
    /// The rider's head-tracking delta: offset by a neutral up and forward bias, clamped per
    /// axis, and scaled by the pose weight.
    /// </summary>
    internal static void ComputeRiderHeadTrackDelta(
        float headDeltaRight,
        float headDeltaUp,
        float headDeltaForward,
        float poseWeight,
        out float clampedRight,
        out float clampedUp,
        out float clampedForward)
    {
        var pose = Clamp(poseWeight, 0f, 1f);
        if (pose <= 0f)
        {
            clampedRight = 0f;
            clampedUp = 0f;
            clampedForward = 0f;
            return;
        }

        // With no head motion the up bias of 0.115 exceeds the 0.08 ceiling and clamps there,
        // while forward sits at 0.065.
        const float neutralUp = 0.115f;
        var deltaRight = headDeltaRight;
        var deltaUp = headDeltaUp + neutralUp;
        var deltaForward = headDeltaForward + 0.065f;

        clampedRight = Clamp(deltaRight, -0.08f, 0.08f) * pose;
        clampedUp = Clamp(deltaUp, -0.14f, 0.08f) * pose;
        clampedForward = Clamp(deltaForward, -0.06f, 0.30f) * pose;
    }

    /// <summary>Steps current toward target by at most maxDelta.</summary>
    private static float MoveTowards(float current, float target, float maxDelta)
    {
        return Math.Abs(target - current) <= maxDelta
            ? target
            : current + (Math.Sign(target - current) * maxDelta);
    }

    private static float Wrap360(float degrees)
    {
        // C#'s % keeps the sign of the dividend, so -30 stays -30 here and becomes 330 below.
        var wrapped = degrees % 360f;
        if (wrapped < 0f)
        {
            wrapped += 360f;
        }

        // A tiny negative plus 360 can round to exactly 360f, which maps to 0.
        return wrapped >= 360f ? 0f : wrapped;
    }

    private static float Clamp(float value, float min, float max)
    {
        // A NaN fails both tests and is returned as NaN.
        return value < min ? min : value > max ? max : value;
    }
}
