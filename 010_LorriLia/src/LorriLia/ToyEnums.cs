/*
 * Shared enums that describe a toy: its kind, tier, state, gait, patrol plan, shake strength and
 * audio source role, and why a notice, swing or execution turned out as it did.
 */
namespace LorriLia
{
    /// <summary>Why an execution stopped.</summary>
    internal enum ToyExecutionEnd
    {
        /// <summary>
        /// None is the zero value here, as in ToySwingEnd, ToySwingMiss and ToyNotice, so an unset
        /// field reads as no reason.
        /// </summary>
        None,
        VictimGone,
        VictimDied,
        VictimLeft,
        ToyDied,
        StateChanged,
        RoundEnding,
        Escaped,
        NotTargetable,
        TimedOut,
        Teleported,
        Despawned,
    }

    internal enum ToyGait : byte
    {
        /// <summary>
        /// Walk is the zero value, so a default gait is walking.
        /// </summary>
        Walk,
        Run,
    }

    internal enum ToyKind : byte
    {
        /// <summary>
        /// Kinds are stored as bytes by position; inserting or reordering entries changes the value
        /// of every later kind, so any stored byte would then name another kind.
        /// </summary>
        Mono,
        BoBiGo,
        Plushnee,
        Toplush,
        Bear,
        Mike,
        Mosci,
        MouseMask,
        Lionmion,
        Spiderplush,
        Mannequin,
        Pulp,
    }

    /// <summary>Why a toy noticed, or did not notice, a player.</summary>
    internal enum ToyNotice : byte
    {
        None,
        Vetoed,
        Forced,
        Close,
        Stunned,
        Alerted,
        Lit,
        Marked,
        SpeedBand,
    }

    internal enum ToyPatrolPlan : byte
    {
        Random,
        TowardPlayer,
        DetourThenTowardPlayer,
    }

    internal enum ToyShake : byte
    {
        Small,
        Big,
        Long,
        VeryStrong,
    }

    /// <summary>
    /// Unlike most enums in this file, this one keeps the default int backing.
    /// </summary>
    internal enum ToySourceKind
    {
        CreatureSfx,
        CreatureVoice,
        Footsteps,
        Whisper,
        Hit,
        SkillVoice,
        MiniPulp,
    }

    internal enum ToyState : byte
    {
        /// <summary>
        /// Roaming is the zero value, so a default ToyState reads as roaming.
        /// </summary>
        Roaming,
        Investigating,
        Chasing,
        Peeking,
        Fleeing,
        Stunned,
        Executing,
        Dead,
    }

    /// <summary>Why a swing stopped.</summary>
    internal enum ToySwingEnd : byte
    {
        None,
        Despawned,
        Died,
        Stunned,
        Fled,
        Flinched,
        Executing,
        StateLeft,
        Dashing,
        SkillRefuses,
        VictimLeft,
        RoundEnding,
    }

    /// <summary>Why a swing missed.</summary>
    internal enum ToySwingMiss : byte
    {
        None,
        NotTargetable,
        HitGap,
        OutOfReach,
        OutsideCone,
        NoLineOfSight,
        TooFarToExecute,
    }

    internal enum ToyTier : byte
    {
        Common,
        Special,
    }
}
