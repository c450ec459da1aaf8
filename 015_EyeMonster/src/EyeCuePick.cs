using System;

namespace EyeMonster
{
    /// <summary>
    /// Picks the next clip of a family. Uniform among the clips that are not the one just played,
    /// which is what keeps back-to-back repeats, and so clip-leading-silence stutters, away.
    /// Pure C#, no Unity.
    /// </summary>
    internal static class EyeCuePick
    {
        /// <summary>
        /// Returns -1 when the pool is empty. A previous outside 0..count-1 counts as no previous.
        /// </summary>
        public static int Pick(int count, int previous, float random01)
        {
            if (count <= 0)
            {
                return -1;
            }
            if (count == 1)
            {
                return 0;
            }
            // Also catches NaN, which fails every comparison.
            if (!(random01 > 0f))
            {
                random01 = 0f;
            }
            if (random01 >= 1f)
            {
                // Largest float below 1, so random01 * choices stays under choices.
                random01 = 0.99999994f;
            }
            bool hasPrevious = previous >= 0 && previous < count;
            int choices = hasPrevious ? count - 1 : count;
            int slot = Math.Min((int)(random01 * choices), choices - 1);
            // Skips over the previous clip. For example, count 4, previous 1, random01 0.5 gives
            // choices 3 and slot 1, which becomes clip 2.
            return hasPrevious && slot >= previous ? slot + 1 : slot;
        }
    }
}
