namespace DalteBex.World;

/// <summary>One viewer's hypnosis timers, stepped by ModerHypnosisLogic.StepState.</summary>
internal struct ModerHypnosisState
{
    internal bool Engaged;
    internal float OnsetSeconds;
    internal float OcclusionSeconds;
    internal float EngagedSeconds;
    internal float ImmuneUntil;
}

/// <summary>What the viewer's client saw this frame.</summary>
internal struct ModerHypnosisSample
{
    internal bool Offered;
    internal bool PlayerValid;
    internal bool HasLineOfSight;
    internal float Now;
    internal float Distance;
    internal float AngleToEyesDegrees;
}

/// <summary>What one step of the hypnosis state changed.</summary>
internal enum ModerHypnosisTransition
{
    None,
    Acquired,
    BrokenByFight,
    BrokenByLos,
    BrokenByInvalid
}
