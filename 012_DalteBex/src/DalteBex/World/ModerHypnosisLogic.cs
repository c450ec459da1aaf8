using System;

namespace DalteBex.World;

/// <summary>
/// Tunables for fixation. The defaults hold the fixed gameplay values; the mod settings
/// supply range, break angle, immunity, pull speed and mouse resistance.
/// </summary>
internal readonly struct ModerHypnosisTuning
{
    internal readonly bool Enabled;
    internal readonly float MaxRange;
    internal readonly float AcquireConeDegrees;
    internal readonly float OnsetGraceSeconds;
    internal readonly float BreakAngleDegrees;
    internal readonly float OcclusionBreakSeconds;
    internal readonly float ImmunitySeconds;
    internal readonly float PullDegreesPerSecond;
    internal readonly float MouseResistanceAway;
    internal readonly float MouseResistanceToward;
    internal readonly float FearRate;
    internal readonly float FearCap;
    internal readonly float InsanityPerSecond;

    internal ModerHypnosisTuning(
        bool enabled,
        float maxRange,
        float acquireConeDegrees,
        float onsetGraceSeconds,
        float breakAngleDegrees,
        float occlusionBreakSeconds,
        float immunitySeconds,
        float pullDegreesPerSecond,
        float mouseResistanceAway,
        float mouseResistanceToward,
        float fearRate,
        float fearCap,
        float insanityPerSecond)
    {
        Enabled = enabled;
        MaxRange = maxRange;
        AcquireConeDegrees = acquireConeDegrees;
        OnsetGraceSeconds = onsetGraceSeconds;
        BreakAngleDegrees = breakAngleDegrees;
        OcclusionBreakSeconds = occlusionBreakSeconds;
        ImmunitySeconds = immunitySeconds;
        PullDegreesPerSecond = pullDegreesPerSecond;
        MouseResistanceAway = mouseResistanceAway;
        MouseResistanceToward = mouseResistanceToward;
        FearRate = fearRate;
        FearCap = fearCap;
        InsanityPerSecond = insanityPerSecond;
    }
}

/// <summary>
/// Pure yaw/pitch and cone helpers for hypnosis, working in degrees.
/// Yaw is <c>atan2(dx, dz)</c> in the Y-up, +Z-forward world; camera-up is the negated
/// elevation angle, clamped to the range [-80°, 60°].
/// </summary>
internal static class ModerHypnosisLogic
{
    internal const float DefaultAcquireConeDegrees = 30f;
    internal const float DefaultOnsetGraceSeconds = 0.25f;
    internal const float DefaultOcclusionBreakSeconds = 0.15f;
    internal const float DefaultFearRate = 0.45f;
    internal const float DefaultFearCap = 0.82f;
    internal const float DefaultInsanityPerSecond = 4f;
    internal const float CameraUpMin = -80f;
    internal const float CameraUpMax = 60f;
    internal const float CenterDeadzoneDegrees = 2f;

    private const float RadToDeg = 57.29578f;

    /// <summary>
    /// How much the continuous pull weakens toward the break angle. It tapers
    /// quadratically from full strength dead ahead to <c>1 - PullTaperStrength</c> at the
    /// break angle.
    /// </summary>
    private const float PullTaperStrength = 0.65f;

    internal static ModerHypnosisTuning DefaultTuning =>
        new(
            enabled: true,
            maxRange: 35f,
            acquireConeDegrees: DefaultAcquireConeDegrees,
            onsetGraceSeconds: DefaultOnsetGraceSeconds,
            breakAngleDegrees: CameraUpMax,
            occlusionBreakSeconds: DefaultOcclusionBreakSeconds,
            immunitySeconds: 5f,
            pullDegreesPerSecond: 26f,
            mouseResistanceAway: 0.22f,
            mouseResistanceToward: 0.55f,
            fearRate: DefaultFearRate,
            fearCap: DefaultFearCap,
            insanityPerSecond: DefaultInsanityPerSecond);

    /// <summary>
    /// Advance the hypnosis state machine one frame. Returns the transition that
    /// occurred.
    /// </summary>
    internal static ModerHypnosisTransition StepState(
        ref ModerHypnosisState state,
        in ModerHypnosisSample sample,
        in ModerHypnosisTuning tuning,
        float deltaTime)
    {
        // A negative, NaN or infinite time step counts as zero, so the timers can never run
        // backward or blow up.
        float dt = deltaTime > 0f && !float.IsNaN(deltaTime) && !float.IsInfinity(deltaTime)
            ? deltaTime
            : 0f;

        // NaN > MaxRange is false, so a NaN distance needs its own check to be rejected.
        if (!tuning.Enabled || !sample.Offered || !sample.PlayerValid ||
            sample.Distance > tuning.MaxRange || float.IsNaN(sample.Distance))
        {
            bool wasEngaged = state.Engaged;
            state.Engaged = false;
            state.OnsetSeconds = 0f;
            state.OcclusionSeconds = 0f;
            state.EngagedSeconds = 0f;
            // ImmuneUntil is left untouched here. Only a fight break grants immunity.
            return wasEngaged ? ModerHypnosisTransition.BrokenByInvalid : ModerHypnosisTransition.None;
        }

        if (!state.Engaged)
        {
            // While immune, the onset timer is held at zero, so a glance that is still running
            // does not carry over.
            if (sample.Now < state.ImmuneUntil)
            {
                state.OnsetSeconds = 0f;
                return ModerHypnosisTransition.None;
            }

            if (sample.HasLineOfSight && sample.AngleToEyesDegrees <= tuning.AcquireConeDegrees)
            {
                state.OnsetSeconds += dt;
                // With the 0.25 s default, the eyes must stay in the cone for about 15 frames at
                // 60 fps before engaging.
                if (state.OnsetSeconds >= tuning.OnsetGraceSeconds)
                {
                    state.Engaged = true;
                    state.OnsetSeconds = 0f;
                    state.OcclusionSeconds = 0f;
                    state.EngagedSeconds = 0f;
                    return ModerHypnosisTransition.Acquired;
                }
            }
            else
            {
                state.OnsetSeconds = 0f;
            }

            return ModerHypnosisTransition.None;
        }

        // ---------------- Engaged breaks ----------------
        state.EngagedSeconds += dt;

        // The angle break is checked before line of sight. When both happen, the fight break wins
        // and grants immunity.
        if (sample.AngleToEyesDegrees >= tuning.BreakAngleDegrees)
        {
            state.Engaged = false;
            state.OnsetSeconds = 0f;
            state.OcclusionSeconds = 0f;
            state.EngagedSeconds = 0f;
            // Math.Max keeps a negative immunity setting from putting ImmuneUntil in the past.
            state.ImmuneUntil = sample.Now + Math.Max(0f, tuning.ImmunitySeconds);
            return ModerHypnosisTransition.BrokenByFight;
        }

        if (!sample.HasLineOfSight)
        {
            state.OcclusionSeconds += dt;
            // Short occlusions are tolerated. With the default, line of sight must be lost for
            // 0.15 s in a row.
            if (state.OcclusionSeconds >= tuning.OcclusionBreakSeconds)
            {
                state.Engaged = false;
                state.OnsetSeconds = 0f;
                state.OcclusionSeconds = 0f;
                state.EngagedSeconds = 0f;
                return ModerHypnosisTransition.BrokenByLos;
            }
        }
        else
        {
            // A single visible frame resets the occlusion timer.
            state.OcclusionSeconds = 0f;
        }

        return ModerHypnosisTransition.None;
    }

    /// <summary>
    /// Gentle resistance, never a hard lock: scales each mouse axis independently.
    /// Input that turns toward the eyes uses the milder toward-scale; all other input,
    /// including any axis within <see cref="CenterDeadzoneDegrees"/> of the eyes, uses
    /// the away-scale.
    /// </summary>
    internal static void ScaleLookInput(
        float inputX,
        float inputY,
        float yawErrorDeg,
        float pitchErrorDeg,
        float resistAway,
        float resistToward,
        out float outX,
        out float outY)
    {
        float awayScale = Clamp01(resistAway);
        // The toward scale is never below the away scale, so input toward the eyes is never damped
        // more than input away from them.
        float towardScale = Math.Max(awayScale, Clamp01(resistToward));

        // The game negates mouse pitch before applying it, so positive input always
        // decreases camera-up and therefore pitches the player's view downward.
        bool yawAway = Math.Abs(yawErrorDeg) >= CenterDeadzoneDegrees && inputX * yawErrorDeg > 0f;
        // Camera-up grows when looking down, and positive input lowers it. So -inputY * pitchError
        // > 0 means the input moves camera-up toward the target.
        bool pitchAway = Math.Abs(pitchErrorDeg) >= CenterDeadzoneDegrees && -inputY * pitchErrorDeg > 0f;
        outX = inputX * (yawAway ? towardScale : awayScale);
        outY = inputY * (pitchAway ? towardScale : awayScale);
    }

    /// <summary>
    /// Direction from the player to the monster's eyes, expressed as body yaw and gameplay
    /// camera-up (degrees). Yaw: <c>atan2(dx, dz)</c>. Camera-up: the negated elevation
    /// angle, clamped to [-80°, 60°]. Returns false for a zero or NaN vector.
    /// </summary>
    internal static bool TargetAnglesFromVector(
        float dx,
        float dy,
        float dz,
        out float targetYaw,
        out float targetCameraUp)
    {
        float horizSq = dx * dx + dz * dz;
        // The squared-length limit of 1e-6 rejects vectors shorter than 0.001 units.
        if (horizSq + dy * dy < 1e-6f || float.IsNaN(dx) || float.IsNaN(dy) || float.IsNaN(dz))
        {
            targetYaw = 0f;
            targetCameraUp = 0f;
            return false;
        }

        float horiz = (float)Math.Sqrt(horizSq);
        // With eyes straight above or below, yaw has no meaning and is reported as 0.
        targetYaw = horiz > 1e-4f ? (float)Math.Atan2(dx, dz) * RadToDeg : 0f;
        float targetPitch = (float)Math.Atan2(dy, horiz) * RadToDeg;
        // Eyes above give a positive elevation and so a negative camera-up. For example, dy 1 and
        // horizontal 1 gives 45° elevation and camera-up -45.
        targetCameraUp = Clamp(-targetPitch, CameraUpMin, CameraUpMax);
        return true;
    }

    /// <summary>
    /// Move yaw and camera-up toward the target by at most
    /// <c>pullDegPerSec * taper * deltaTime</c> along the shortest rotation through
    /// (yawError, pitchError). A step that reaches or passes the target snaps to it.
    /// Without a positive pull or time step the current angles are returned unchanged.
    /// </summary>
    internal static void ComputeRefocusStep(
        float currentYaw,
        float currentCameraUp,
        float targetYaw,
        float targetCameraUp,
        float angleToEyesDeg,
        float breakAngleDeg,
        float pullDegPerSec,
        float deltaTime,
        out float nextYaw,
        out float nextCameraUp)
    {
        float safeCurrentUp = Clamp(currentCameraUp, CameraUpMin, CameraUpMax);

        float safeTarget = Clamp(targetCameraUp, CameraUpMin, CameraUpMax);
        // Writing !(x > 0) also rejects NaN, which a plain x <= 0 would let through.
        if (!(pullDegPerSec > 0f) || !(deltaTime > 0f))
        {
            nextYaw = currentYaw;
            nextCameraUp = safeCurrentUp;
            return;
        }

        float yawError = DeltaAngle(currentYaw, targetYaw);
        float pitchError = safeTarget - safeCurrentUp;
        // Yaw and pitch are stepped as one vector, so both axes reach the target in the same
        // frame.
        float distance = (float)Math.Sqrt(yawError * yawError + pitchError * pitchError);
        if (distance <= 1e-4f)
        {
            nextYaw = targetYaw;
            nextCameraUp = safeTarget;
            return;
        }

        float taper = PullTaperFactor(angleToEyesDeg, breakAngleDeg);
        float budget = pullDegPerSec * taper * deltaTime;
        // Example: 26°/s, taper 1 and dt 0.02 give a 0.52° budget. Any smaller remaining error
        // snaps to the target.
        if (budget >= distance)
        {
            nextYaw = targetYaw;
            nextCameraUp = safeTarget;
            return;
        }

        float ratio = budget / distance;
        nextYaw = currentYaw + yawError * ratio;
        nextCameraUp = Clamp(safeCurrentUp + pitchError * ratio, CameraUpMin, CameraUpMax);
    }

    /// <summary>
    /// How strongly the refocusing pull bears at the current gaze offset, as a
    /// multiplier in <c>[1 - PullTaperStrength, 1]</c>: full strength dead ahead,
    /// falling off quadratically toward the break angle.
    /// </summary>
    internal static float PullTaperFactor(float angleToEyesDeg, float breakAngleDeg)
    {
        // Math.Max keeps a zero or negative break angle from dividing by zero. Example: angle 30
        // and break 60 give u 0.5 and a factor of 1 - 0.65 * 0.25 = 0.8375.
        float u = Clamp01(angleToEyesDeg / Math.Max(1f, breakAngleDeg));
        return 1f - PullTaperStrength * u * u;
    }

    /// <summary>
    /// Shortest signed angle from <c>current</c> to <c>target</c> in degrees, in
    /// <c>(-180, 180]</c>.
    /// </summary>
    internal static float DeltaAngle(float current, float target)
    {
        // C# % keeps the dividend's sign, so diff lands in (-360, 360) before folding. Example:
        // current 350 and target 10 give -340, which becomes 20.
        float diff = (target - current) % 360f;
        if (diff > 180f)
        {
            diff -= 360f;
        }
        else if (diff <= -180f)
        {
            diff += 360f;
        }

        return diff;
    }

    private static float Clamp01(float value)
    {
        // NaN maps to 0, so a bad resistance setting gives full damping, not NaN input.
        if (float.IsNaN(value) || value <= 0f)
        {
            return 0f;
        }
        return value >= 1f ? 1f : value;
    }

    private static float Clamp(float value, float min, float max)
    {
        // NaN maps to min, so a NaN angle can never escape the clamp.
        if (float.IsNaN(value) || value <= min)
        {
            return min;
        }
        return value >= max ? max : value;
    }
}
