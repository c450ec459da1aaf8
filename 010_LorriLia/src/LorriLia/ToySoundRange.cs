using System;

namespace LorriLia
{
    /// <summary>
    /// A sound's hearing falloff: full volume inside 36 × 10^((level - 60) / 20) units, nothing past
    /// 2000 / (level > 50 ? 20 / (level - 50) : 4) units, and an inverse-distance falloff between.
    /// </summary>
    internal static class ToySoundRange
    {
        private const int ReferenceLevel = 60;
        private const double ReferenceUnits = 36d;
        internal const float FadeStart = 0.95f;
        private const double KeyRatio = 1.25d;
        internal readonly struct Key
        {
            internal readonly float Time;
            internal readonly float Value;
            internal readonly float InSlope;
            internal readonly float OutSlope;

            internal Key(float time, float value, float inSlope, float outSlope)
            {
                Time = time;
                Value = value;
                InSlope = inSlope;
                OutSlope = outSlope;
            }
        }

        /// <summary>The full-volume radius a level gives, in metres.</summary>
        internal static float FullVolumeDistance(int level)
            => ToyUnits.Metres((float)(ReferenceUnits * Math.Pow(10d, (level - ReferenceLevel) / 20d)));

        /// <summary>The radius past which hearing stops, in metres.</summary>
        internal static float CutDistance(int level)
        {
            // Levels at or below 50 share one cut. Example: level 70 gives multiplier 1, so 2000
            // units.
            float multiplier = level > 50 ? 20f / (level - 50) : 4f;
            return ToyUnits.Metres(2000f / multiplier);
        }

        /// <summary>What a perfect receiver hears at a distance and level, zero past the cut.</summary>
        internal static float Gain(int level, float distance)
        {
            if (distance > CutDistance(level))
            {
                return 0f;
            }

            float full = FullVolumeDistance(level);
            return distance <= full ? 1f : full / distance;
        }

        /// <summary>
        /// The falloff as curve keys over the normalised radius: full gain at the origin, an
        /// inverse-distance run of keys up to the fade start, and zero at the end.
        /// </summary>
        internal static Key[] RolloffKeys(int level)
        {
            double full = FullVolumeDistance(level);
            double cut = CutDistance(level);
            // Capped at the fade start so the falloff run never passes it.
            double ratio = Math.Min(full / cut, FadeStart);
            // Keys are spaced so each time is about 1.25 times the last, enough to follow the 1/x
            // curve.
            int steps = ratio < FadeStart
                ? (int)Math.Ceiling(Math.Log(FadeStart / ratio) / Math.Log(KeyRatio))
                : 0;
            // The slope of a straight line from the value at the fade start down to zero at 1.
            double atFade = -(ratio / FadeStart) / (1d - FadeStart);

            // One origin key, steps+1 falloff keys and the end key.
            Key[] keys = new Key[steps + 3];
            keys[0] = new Key(0f, 1f, 0f, 0f);
            for (int i = 0; i <= steps; i++)
            {
                // The last key is pinned to exactly the fade start, avoiding pow rounding.
                double time = i == steps ? FadeStart : ratio * Math.Pow(FadeStart / ratio, i / (double)steps);
                // The derivative of ratio/time gives the tangent slopes, so the curve stays smooth
                // between keys.
                double value = -ratio / (time * time);
                keys[i + 1] = new Key(
                    (float)time, (float)(ratio / time),
                    i == 0 ? 0f : (float)value,
                    i == steps ? (float)atFade : (float)value);
            }

            keys[steps + 2] = new Key(1f, 0f, (float)atFade, 0f);
            return keys;
        }
    }
}
