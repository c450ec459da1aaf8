namespace BeldaRa.AI;

using UnityEngine;

// The gates and the rolls behind the chatter and breath sounds, kept in plain
// data so they run without the game.
internal static class ChoirEffectsTiming
{
    // How long a published audio cue counts as current.
    internal const double AudioCueWindowSeconds = 0.25;

    internal static bool RollMasked(float chance, float sample)
    {
        // A sample outside [0, 1] never passes. A chance of 1 or more always passes, and 0 or less
        // never does. With chance 0.3, a sample of 0.29 passes and 0.3 fails.
        return sample >= 0f && sample <= 1f && (chance >= 1f || sample < System.Math.Max(0f, chance));
    }

    // Spawn gate: spawning enabled, under the count cap, within the power budget.
    internal static bool MaskedFits(int numberSpawned, int maxCount, float currentPower,
        float maxPower, float powerLevel, bool spawningDisabled)
    {
        return !spawningDisabled
            && numberSpawned < maxCount
            && !(powerLevel > maxPower - currentPower);
    }

    // A delay between minimum and maximum picked by a sample in [0, 1].
    internal static float Delay(float minimum, float maximum, float sample)
    {
        // A maximum below the minimum yields the minimum. Example: 2 to 6 with sample 0.25 gives
        // 3.
        return minimum + (System.Math.Max(minimum, maximum) - minimum) * System.Math.Max(0f, System.Math.Min(1f, sample));
    }

    // Chatter is confined to the idle and Stalk phases.
    internal static bool CanChatter(ChoirPhase phase)
    {
        return phase == ChoirPhase.Roam || phase == ChoirPhase.Stalk;
    }

    // As CanChatter, but not while running in Stalk nor while stunned.
    internal static bool ChatterEligible(ChoirPhase phase, bool stalkRun, bool stunned = false)
    {
        return !stunned && (phase == ChoirPhase.Roam || (phase == ChoirPhase.Stalk && !stalkRun));
    }

    // Breath is confined to running and moving in Stalk, and not while stunned.
    internal static bool BreathEligible(ChoirPhase phase, bool stalkRun, bool moving, bool stunned = false)
    {
        return !stunned && phase == ChoirPhase.Stalk && stalkRun && moving;
    }

    internal static bool AudioCueFresh(double now, double cueAt)
    {
        return now - cueAt < AudioCueWindowSeconds;
    }

    // The jaw amplitude: the RMS of the current audio samples, scaled by 8 and
    // capped at 1, eased toward at a fixed rate.
    internal static float JawAmplitude(float[] samples, float previous, float deltaTime)
    {
        double sum = 0d;
        for (int index = 0; index < samples.Length; index++)
        {
            sum += samples[index] * samples[index];
        }

        // Example: an RMS of 0.05 gives 0.4. Any RMS of 0.125 or more caps at 1.
        float target = (float)System.Math.Min(1d, System.Math.Sqrt(sum / samples.Length) * 8d);
        // The eased fraction is 1 - e^(-12·dt). At dt 1/60 that is about 0.18 of the gap per
        // frame, and a negative dt leaves the value unchanged.
        return previous + (target - previous) * (float)(1d - System.Math.Exp(-12f * System.Math.Max(0f, deltaTime)));
    }
}
