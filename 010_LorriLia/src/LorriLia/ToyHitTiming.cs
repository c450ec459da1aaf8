namespace LorriLia
{
    // Why a flinch was started or refused.
    internal enum ToyFlinchVerdict
    {
        /// <summary>
        /// Flinch is 0, the enum's default, so an unset verdict reads as a flinch.
        /// </summary>
        Flinch = 0,
        Off = 1,
        State = 2,
        Dashing = 3,
        SkillPhase = 4,
        Flinching = 5,
        TooSoon = 6,
        Killed = 7,
        NoPlayer = 8,
        Special = 9,
    }

    // Why a flinch ended.
    internal enum ToyFlinchEnd
    {
        /// <summary>
        /// None means the flinch is still running.
        /// </summary>
        None = 0,
        Despawned = 1,
        StateLeft = 2,
        SkillPhase = 3,
        Dashing = 4,
        RoundEnding = 5,
        TimeUp = 6,
    }
}
