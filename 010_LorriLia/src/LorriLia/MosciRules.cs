namespace LorriLia
{
    // Mosci's rules, kept free of the game.
    internal static class MosciRules
    {
        // The stun, in seconds.
        internal const float StunSeconds = 40f / 30f;

        // Difficulty 1 through 5, easiest first.
        internal static float DashRangeMetres(int difficulty)
        {
            // Difficulty clamps to 1 through 5, so the index is always 0 to 4.
            return ToyUnits.Metres(
                DashRangeUnits[SkillsBDifficulty.Clamp(difficulty) - 1]);
        }

        internal static float DashTurnDegreesPerSecond(int difficulty)
        {
            // From 50 degrees per second at difficulty 1 up to 250 at 5.
            return 50f * SkillsBDifficulty.Clamp(difficulty);
        }

        internal static float DashSeconds(int difficulty)
        {
            // From 15 seconds at difficulty 1 down to 3 at 5.
            return 15f / SkillsBDifficulty.Clamp(difficulty);
        }

        // A dash may only start while Mosci is on his feet, not in one of
        // the skill's phases.
        internal static bool MayDash(
            bool skillEnabled,
            MosciState state,
            float targetDistanceMetres,
            int difficulty)
        {
            return skillEnabled
                && state == MosciState.None
                && targetDistanceMetres <= DashRangeMetres(difficulty);
        }

        internal static float DamageMultiplier(MosciState state)
        {
            // The dash phase alone doubles the damage.
            return state == MosciState.Dash ? 2f : 1f;
        }

        internal static bool OwnsMovement(MosciState state)
        {
            // Every state but None (standing), stun included, keeps patrol and chase out.
            return state != MosciState.None;
        }

        internal static readonly float DashSpeed = ToyUnits.DashSpeed(1200f);

        /// <summary>
        /// The reach grows with difficulty, from 250 up to 700 units.
        /// </summary>
        private static readonly float[] DashRangeUnits =
            { 250f, 320f, 450f, 550f, 700f };
    }
}
