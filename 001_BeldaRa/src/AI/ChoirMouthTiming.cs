/*
 * Turns a jaw weight into a chatter weight: zero when the phase cannot chatter or the weight is
 * NaN, otherwise clamped, so 1.4 gives 1.
 */
namespace BeldaRa.AI;

internal static class ChoirMouthTiming
{
    internal const float JawOpenNormalized = 0.3846154f;

    internal static float ChatterWeight(ChoirPhase phase, float jawWeight)
    {
        if (!ChoirEffectsTiming.CanChatter(phase) || float.IsNaN(jawWeight)) return 0f;
        return System.Math.Max(0f, System.Math.Min(1f, jawWeight));
    }
}
