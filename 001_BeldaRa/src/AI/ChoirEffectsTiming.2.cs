using System;

namespace BeldaRa.AI
{
    /// <summary>
    /// Pure rules of the Choir's effects: the idle roll, masked spawn
    /// admission, random delays, chatter and breath eligibility, audio-cue
    /// freshness and the jaw pulse's amplitude.
    /// </summary>
    internal static class ChoirEffectsTiming
    {
        /// <summary>
        /// A pending cue lapses once it is older than this.
        /// </summary>
        internal const double AudioCueWindowSeconds = 0.25;

        /// <summary>
        /// The gating roll: passes when the sample lies below the chance. A
        /// chance of 1 or more always passes, and a sample outside [0, 1]
        /// never does.
        /// </summary>
        internal static bool RollMasked(float chance, float sample)
        {
            // A NaN sample fails both range checks, so it never passes.
            return sample >= 0.0f && sample <= 1.0f
                && (chance >= 1.0f || sample < Math.Max(0.0f, chance));
        }

        /// <summary>
        /// Masked spawn admission: the count cap, the remaining power budget,
        /// and the suppression flag.
        /// </summary>
        internal static bool MaskedFits(int numberSpawned, int maxCount,
            float currentPower, float maxPower, float powerLevel,
            bool spawningDisabled)
        {
            // A power level that exactly fills the budget is admitted. For example, max 10,
            // current 7 and level 3 passes.
            return !spawningDisabled && numberSpawned < maxCount
                && !(powerLevel > (maxPower - currentPower));
        }

        /// <summary>
        /// One draw from the delay interval, its maximum held at least at the
        /// minimum. The sample is clamped to [0, 1].
        /// </summary>
        internal static float Delay(float minimum, float maximum, float sample)
        {
            // Min 1, max 3 and sample 0.5 give 2. Min 2 with max 1 always gives 2.
            return minimum + ((Math.Max(minimum, maximum) - minimum) * Math.Max(0.0f, Math.Min(1.0f, sample)));
        }

        /// <summary>
        /// Whether a phase voices its chatter: Idle and Stalk.
        /// </summary>
        internal static bool CanChatter(ChoirPhase phase)
        {
            return phase == ChoirPhase.Idle || phase == ChoirPhase.Stalk;
        }

        /// <summary>
        /// Whether chatter may be armed: Idle, or Stalk outside a stalk run.
        /// </summary>
        internal static bool ChatterEligible(ChoirPhase phase, bool stalkRun)
        {
            // && binds tighter than ||, so stalkRun only restricts Stalk.
            return phase == ChoirPhase.Idle || phase == ChoirPhase.Stalk && !stalkRun;
        }

        /// <summary>Breath eligibility: moving during a Stalk run.</summary>
        internal static bool BreathEligible(ChoirPhase phase, bool stalkRun, bool moving)
        {
            return phase == ChoirPhase.Stalk && stalkRun && moving;
        }

        /// <summary>True while a queued audio cue is still within its window.</summary>
        internal static bool AudioCueFresh(double now, double cueAt)
        {
            // A cue time later than now gives a negative age and counts as fresh.
            return now - cueAt < ChoirEffectsTiming.AudioCueWindowSeconds;
        }

        /// <summary>
        /// One tick of the jaw pulse's amplitude: the block's RMS gained by 8
        /// and capped at 1, approached exponentially at a rate of 12 per second.
        /// </summary>
        internal static float JawAmplitude(float[] samples, float previous, float deltaTime)
        {
            double sum = 0.0;
            for (int i = 0; i < samples.Length; i++) sum += samples[i] * samples[i];
            // An RMS of 0.05 gives a target of 0.4. An empty block divides 0 by 0, giving NaN.
            float target = (float)Math.Min(1.0, Math.Sqrt(sum / samples.Length) * 8.0);
            // A deltaTime of 0 or less returns previous unchanged. At 1/60 s, about 18% of the gap
            // is closed.
            return previous + ((target - previous) * (float)(1.0 - Math.Exp(-12f * Math.Max(0f, deltaTime))));
        }
    }
}
