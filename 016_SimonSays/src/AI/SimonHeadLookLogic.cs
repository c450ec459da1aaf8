/*
 * Pure math for the head look. A weight fades linearly between 0 and 1 over FadeSeconds and is
 * eased with smoothstep. The eased weight scales the clamped target angles, and the applied angles
 * chase that goal at a capped combined speed. The caller keeps all state and passes it in each
 * frame.
 */
using System;

namespace SimonSays.AI;

// Unity-independent so the authored limits and fade curve are testable.
internal static class SimonHeadLookLogic
{
    internal const float MaxYaw = 75f;
    internal const float MaxPitchDown = 35f;
    internal const float MaxPitchUp = 25f;
    internal const float DegreesPerSecond = 120f;
    internal const float FadeSeconds = 0.25f;

    internal static float ClampYaw(float yaw) => Math.Max(-MaxYaw, Math.Min(MaxYaw, yaw));
    internal static float ClampPitch(float pitch) => Math.Max(-MaxPitchDown, Math.Min(MaxPitchUp, pitch));

    // Moves the applied angles toward the clamped, weighted goal, limited to
    // DegreesPerSecond of combined angular travel per step.
    internal static void StepAppliedAngles(ref float yaw, ref float pitch, float targetYaw, float targetPitch, float weight, float deltaTime)
    {
        var applied = AppliedWeight(weight);
        var goalYaw = ClampYaw(targetYaw) * applied;
        var goalPitch = ClampPitch(targetPitch) * applied;
        var dYaw = goalYaw - yaw;
        var dPitch = goalPitch - pitch;
        var distance2 = dYaw * dYaw + dPitch * dPitch;
        var maxDelta = DegreesPerSecond * Math.Max(0f, deltaTime);
        // Example: from (0, 0) toward (40, 30) with deltaTime 0.1, the step is 12 and the distance
        // is 50. The scale of 0.24 gives (9.6, 7.2), so both axes arrive together.
        if (distance2 <= maxDelta * maxDelta)
        {
            yaw = goalYaw;
            pitch = goalPitch;
            return;
        }

        var scale = (float)(maxDelta / Math.Sqrt(distance2));
        yaw += dYaw * scale;
        pitch += dPitch * scale;
    }

    internal static float StepWeight(float current, bool hasTarget, float deltaTime)
    {
        current = Math.Max(0f, Math.Min(1f, current));
        // A full fade takes FadeSeconds. For example, deltaTime 0.05 moves the weight by 0.2.
        return MoveTowards(current, hasTarget ? 1f : 0f, Math.Max(0f, deltaTime) / FadeSeconds);
    }

    // Ease-in-out on the fade.
    internal static float AppliedWeight(float weight)
    {
        weight = Math.Max(0f, Math.Min(1f, weight));
        // Smoothstep: 0.5 maps to 0.5 and 0.25 maps to 0.15625.
        return weight * weight * (3f - 2f * weight);
    }

    private static float MoveTowards(float current, float target, float maxDelta)
    {
        var delta = target - current;
        return Math.Abs(delta) <= maxDelta ? target : current + Math.Sign(delta) * maxDelta;
    }
}
