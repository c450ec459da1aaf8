using System;

namespace LorriLia
{
    // The Skills B difficulty range for a toy.
    internal static class SkillsBDifficulty
    {
        /// <summary>
        /// Tables indexed by difficulty hold five entries, Min through Max.
        /// </summary>
        internal const int Min = 1;
        internal const int Max = 5;
        internal const int Default = 3;

        internal static int Clamp(int difficulty)
        {
            return Math.Max(Min, Math.Min(Max, difficulty));
        }
    }
}
