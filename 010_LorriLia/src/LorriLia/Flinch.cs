/*
 * Two byte-backed enums record why a toy's flinch stopped and what a single flinch attempt
 * decided; None, the zero value, is the default stop reason.
 */
namespace LorriLia
{
    /// <summary>Why a flinch stopped.</summary>
    internal enum ToyFlinchEnd : byte
    {
        None,
        Despawned,
        StateLeft,
        SkillPhase,
        Dashing,
        RoundEnding,
        TimeUp,
    }

    /// <summary>What one flinch attempt decided.</summary>
    internal enum ToyFlinchVerdict : byte
    {
        Flinch,
        Special,
        Killed,
        NoPlayer,
        Off,
        State,
        Dashing,
        SkillPhase,
        Flinching,
        TooSoon,
    }
}
