/*
 * Bundles into one immutable value every input that Type05HandoverRules.Veto checks, so a veto is
 * decided from this struct alone.
 */
namespace BrataVex;

// Everything one handover veto reads.
internal readonly struct Type05HandoverInputs
{
    /// <summary>
    /// Kind decides which Phase and Sense values pass, and whether the handover counts as
    /// voluntary.
    /// </summary>
    public readonly Type05HandoverKind Kind;
    public readonly bool Awake;
    public readonly bool RoundOpen;
    public readonly bool Dead;
    public readonly bool Stunned;
    public readonly bool CatchBusy;
    public readonly bool DoorBusy;
    public readonly bool ScanActive;
    public readonly bool PropPresent;
    public readonly Type05Phase Phase;
    public readonly Type05SensePhase Sense;
    /// <summary>
    /// Now and DepletedAt are compared only for Depleted and Destroyed kinds: with DepletedAt 10.0,
    /// a Now of 10.3 gives Settling and 10.5 passes.
    /// </summary>
    public readonly double Now;
    public readonly double DepletedAt;
    /// <summary>
    /// Like PropPresent, this is read only for voluntary kinds.
    /// </summary>
    public readonly bool RetireSpotOk;

    public Type05HandoverInputs(
        Type05HandoverKind kind,
        bool awake,
        bool roundOpen,
        bool dead,
        bool stunned,
        bool catchBusy,
        bool doorBusy,
        bool scanActive,
        bool propPresent,
        Type05Phase phase,
        Type05SensePhase sense,
        double now,
        double depletedAt,
        bool retireSpotOk)
    {
        Kind = kind;
        Awake = awake;
        RoundOpen = roundOpen;
        Dead = dead;
        Stunned = stunned;
        CatchBusy = catchBusy;
        DoorBusy = doorBusy;
        ScanActive = scanActive;
        PropPresent = propPresent;
        Phase = phase;
        Sense = sense;
        Now = now;
        DepletedAt = depletedAt;
        RetireSpotOk = retireSpotOk;
    }
}
