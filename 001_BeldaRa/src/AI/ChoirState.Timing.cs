namespace BeldaRa.AI;

internal struct ChoirState
{
    /// <summary>
    /// Any negative delay means no sneeze is prepared, since the reducer tests for &gt;= 0.
    /// </summary>
    internal const float NoSneeze = -1f;

    internal ChoirPhase Phase;
    internal ChoirVictim Victim;
    internal double StartedAt;
    internal float Duration;
    internal uint Revision;
    internal double StrikeReadyAt;
    internal bool StalkRun;
    // Where the strike launched and the heading it was given; the strike's shortfall is measured
    // from these.
    internal float StrikeOriginX;
    internal float StrikeOriginY;
    internal float StrikeOriginZ;
    internal float StrikeYaw;
    internal bool StrikeRefused;
    internal uint Capture;
    internal bool KillRequested;
    internal ChoirVictim Corpse;
    /// <summary>
    /// Closures shown so far, from 0 to DevourSnaps.
    /// </summary>
    internal byte SnapIndex;
    internal uint CompletedCapture;
    internal ChoirVictim CompletedVictim;
    // Where the last strike came to rest, carried by value like the rest of the contract.
    internal float ShiftX;
    internal float ShiftY;
    internal float ShiftZ;
    internal uint ShiftRevision;
    internal float SneezeDelay;
    internal bool SneezeSpawned;

    /// <summary>
    /// SneezeDelay must start at NoSneeze rather than 0, because 0 is a prepared sneeze with no
    /// wait.
    /// </summary>
    internal static ChoirState Initial => new ChoirState
    {
        Victim = ChoirVictim.None,
        Corpse = ChoirVictim.None,
        CompletedVictim = ChoirVictim.None,
        SneezeDelay = NoSneeze,
    };
}
