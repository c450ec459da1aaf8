using System;

namespace BrataVex
{
    /// <summary>
    /// Light arithmetic: inverse-square irradiance with a smooth range
    /// falloff, normalised against a 10 lux ceiling.
    /// </summary>
    internal static class Type05AmbientLight
    {
        /// <summary>The lux that normalises to 1.</summary>
        public const float FullLux = 10f;

        /// <summary>Share of <see cref="FullLux" /> for a trace light.</summary>
        public const float TraceShare = 0.01f;

        public const float FixtureClearance = 0.2f;

        private const float MinDistanceSquared = 0.0001f;

        /// <summary>
        /// 0.1 lux.
        /// </summary>
        public static float TraceLux => TraceShare * FullLux;

        /// <summary>
        /// Point irradiance on a lit surface, zero at and beyond
        /// <paramref name="range" />.
        /// </summary>
        public static float Point(float candela, float distance, float range)
        {
            // Non-finite input, no light, or a distance at or past the range gives 0.
            if (!float.IsFinite(candela) || !float.IsFinite(distance) || !float.IsFinite(range) || candela <= 0f || distance >= range)
            {
                return 0f;
            }

            float reach = distance / range;
            // A smooth falloff to zero at the range. At half the range, 1 - 0.0625 = 0.9375, which
            // squares to about 0.879.
            float inner = Math.Clamp(1f - reach * reach * reach * reach, 0f, 1f);
            // The floor of 0.0001, a distance of 0.01 m, keeps a light at the surface from
            // dividing by zero.
            return candela / Math.Max(distance * distance, MinDistanceSquared) * inner * inner;
        }

        /// <summary>Zero once <paramref name="offAxis" /> passes the spot's half angle.</summary>
        public static float Spot(float candela, float distance, float range, float offAxis, float spotAngle)
        {
            // Compares against half the spot angle, so a 60° spot cuts off past 30° off axis.
            if (!float.IsFinite(offAxis) || !float.IsFinite(spotAngle) || offAxis > spotAngle / 2f)
            {
                return 0f;
            }

            return Point(candela, distance, range);
        }

        /// <summary>Lux as a 0..1 share of <see cref="FullLux" />.</summary>
        public static float Normalize(float lux)
        {
            return Math.Clamp(lux / FullLux, 0f, 1f);
        }
    }
}
