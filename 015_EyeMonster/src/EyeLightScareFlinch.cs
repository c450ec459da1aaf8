using System;

namespace EyeMonster
{
    /// <summary>
    /// The light-scare flinch, as a pure function of seconds since it started: the lid snaps shut
    /// and the pupil pulses, and both ease back. Pure C#, no Unity.
    /// </summary>
    internal static class EyeLightScareFlinch
    {
        /// <summary>The lid clamps closed for this long before it recedes.</summary>
        private const float LidSeconds = 0.52f;

        /// <summary>When the flinch is over.</summary>
        public const float DurationSeconds = LidSeconds;

        public static bool IsActive(float t)
        {
            return t >= 0f && t < DurationSeconds;
        }

        /// <summary>
        /// How far the eyelid is closed, 1 shut and 0 fully open: it snaps shut and holds, then
        /// fades back open.
        /// </summary>
        public static float LidClosure(float t)
        {
            if (t < 0f || t >= DurationSeconds)
            {
                return 0f;
            }
            // Holds fully shut for the first 0.12 s.
            if (t <= 0.12f)
            {
                return 1f;
            }
            // Reopens over the remaining 0.4 s, so u reaches 1 at 0.52 s, which is
            // DurationSeconds.
            float u = (t - 0.12f) / 0.4f;
            return 1f - u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Pupil radius scale: a quick swell and relax over the first 0.3 seconds.
        /// </summary>
        public static float PupilScale(float t)
        {
            if (t < 0f || t > 0.3f)
            {
                return 1f;
            }
            // A half sine, so the pupil peaks at about 1.15 at 0.15 s and is back at 1 by 0.3 s.
            return 1f + 0.14999998f * (float)Math.Sin(Math.PI * t / 0.3f);
        }
    }
}
