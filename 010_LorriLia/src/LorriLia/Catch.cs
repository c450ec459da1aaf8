namespace LorriLia
{
    /// <summary>How a toy's catch is choreographed once a player is in reach.</summary>
    internal enum ToyCatchRule
    {
        /// <summary>Hit up to the victim's remaining survivable hits, then execute.</summary>
        HitsThenExecute,

        /// <summary>Every hit executes.</summary>
        AlwaysExecute,
    }

    /// <summary>Whether the toy may begin a catch.</summary>
    internal enum ToyCatchGate : byte
    {
        /// <summary>
        /// Only Open lets a catch start; the other two mean the toy is mid-flinch or mid-swing.
        /// </summary>
        Open,
        Flinching,
        Swinging,
    }

    /// <summary>What a resolved catch does this tick.</summary>
    internal enum ToyCatchOutcome
    {
        Refuse,
        Hit,
        Execute,
    }

    /// <summary>Which authored attack the catch contact answers through.</summary>
    internal enum ToyCatchPath
    {
        /// <summary>
        /// Touch, Masked, Mannequin, Dash and Lunge select which authored attack handles the
        /// contact.
        /// </summary>
        Touch,
        Masked,
        Mannequin,
        Dash,
        Lunge,
    }

    /// <summary>Why a resolved catch did what it did.</summary>
    internal enum ToyCatchReason
    {
        Hit,
        HitBusy,
        ExecuteRule,
        ExecuteThreshold,
        ExecuteLethal,

        // The refusals: nothing is dealt.
        NotTargetable,
        HitGap,
        NoDamage,
    }
}
