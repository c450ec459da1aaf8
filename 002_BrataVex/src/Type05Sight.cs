using System;

namespace BrataVex
{
    // Sight rates, the fill multiplier, the glimpse clue grid and the visibility test.
    internal static class Type05Sight
    {
        public static float Lerp(float a, float b, float t) => (float)(a + ((double)b - a) * t);

        /// The sight range for a light level: from the lesser of 350 metres' worth and the
        /// setting in the dark, up to the setting when fully lit.
        public static float Range(float lit, in Type05SensesSettings settings) =>
            Lerp(Math.Min(Type05BodyTuning.Metres(350f), settings.SightRange), settings.SightRange, lit);

        /// Within 70 degrees of the gaze, close up, or a chased target within 70 degrees
        /// of the body's facing.
        public static bool IsCentral(in Type05SightSample sample) =>
            sample.GazeAngle <= 70 ||
            sample.Distance <= Type05BodyTuning.Metres(80f) ||
            (sample.ChasedTarget && sample.BodyAngle <= 70);

        public static float Rate(in Type05SightSample sample, in Type05SensesSettings settings, out bool central)
        {
            var range = Range(sample.Lit, settings);
            var raw = sample.Distance;
            central = false;

            if (raw > range)
                return 0;

            central = IsCentral(sample);
            // Between 70 and 100 degrees a non-central player can still be seen, but it fills at a
            // quarter of the rate.
            if (!central && sample.GazeAngle > 100)
                return 0;

            float eye;
            if (sample.EyeLineClear)
                eye = 1;
            else if (sample.CentreLineClear)
                eye = 0.6f;
            else
                return 0;

            var falloff = Math.Clamp(raw / range, 0f, 1f);
            // For example, at half the range, fully lit and with a clear eye line: Lerp(2.4, 0.35,
            // 0.5) = 1.375, times 1, times 1, giving 1.375.
            var level = Lerp(2.4f, 0.35f, falloff) * (0.25f + 0.75f * sample.Lit) * eye;

            // A close, central player with a clear eye line fills at least at 3.4.
            if (central && raw < Type05BodyTuning.Metres(125f) && eye == 1)
                return Math.Max(level, 3.4f);

            if (sample.Crouching)
                level *= 0.6f;

            if (sample.HorizontalSpeed > Type05BodyTuning.Metres(150f))
                level *= 1.25f;
            else if (sample.HorizontalSpeed < Type05BodyTuning.Metres(10f))
                level *= 0.8f;

            return central ? level : level * 0.25f;
        }

        /// Applied only to a rising gauge's increment, so the decay is untouched.
        public static float FillMultiplier(
            bool searching,
            bool chasedTarget,
            float fillMultiplier = 1f,
            float sightThreshold = 1f)
        {
            // A lower sight threshold fills faster; it is taken as no lower than 0.2.
            var multiplier = fillMultiplier / Math.Max(0.2f, sightThreshold);

            if (searching)
                multiplier *= 1.4f;

            return chasedTarget ? multiplier * 2.5f : multiplier;
        }

        /// Snaps the feet to a 48-metre grid on x and z for the glimpse clue; y is kept.
        public static Type05Point GlimpseClue(Type05Point feet)
        {
            var stride = Type05BodyTuning.Metres(48f);
            return new Type05Point(
                MathF.Floor(feet.X / stride + 0.5f) * stride,
                feet.Y,
                MathF.Floor(feet.Z / stride + 0.5f) * stride);
        }

        /// The slot whose rising gauge stands highest, at least at the glimpse level, each gauge
        /// weighed by its distance factor when there are any; a tie goes to the nearer player.
        /// clue is true when that gauge reached full sight, false for a glimpse; -1 when none.
        public static int Pick(Type05SightGauge[] gauges, Type05SightSample[] samples, out bool clue, float[]? distanceFactors)
        {
            var best = -1;
            var bestScore = 0f;
            for (var i = 0; i < gauges.Length; i++)
            {
                if (!gauges[i].Rated || gauges[i].Value < Type05SensesTuning.GlimpseLevel)
                    continue;

                var score = gauges[i].Value * (distanceFactors != null && i < distanceFactors.Length ? distanceFactors[i] : 1f);
                if (best < 0 || score > bestScore || (score == bestScore && samples[i].Distance < samples[best].Distance))
                {
                    best = i;
                    bestScore = score;
                }
            }

            clue = best >= 0 && gauges[best].Value >= Type05SensesTuning.SightLevel;
            return best;
        }

        /// Within the sight range, central and with a clear eye line.
        public static bool Visible(in Type05SightSample sample, in Type05SensesSettings settings) =>
            sample.Distance <= settings.SightRange &&
            IsCentral(sample) &&
            sample.EyeLineClear;
    }
}
