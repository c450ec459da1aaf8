using GameNetcodeStuff;

namespace RalraTec;

/// The haunt phases; Dormant (0) is the level start, so a default state is dormant.
public enum BoiledOnePhase : byte
{
    Dormant = 0,
    Haunting,
    Resting,
    Killing
}

/// The haunt as the creature's other components see it (BoiledOneAI fills it).
internal interface IBoiledOneHaunt
{
    BoiledOnePhase Phase { get; }
    PlayerControllerB Target { get; }
    bool TargetInShip { get; }
    bool IsLocalTarget { get; }
    bool IsPresent { get; }
    bool TryBeginKill(BoiledOneKillTrigger trigger);
    void EndKill();
}

/// One teleport spot, measured from the target, with the world checks already made.
internal struct BoiledOnePlacementCandidate
{
    public float OffsetX;
    public float OffsetY;
    public float OffsetZ;
    public float ViewX;
    public float ViewZ;
    public bool OnNavMesh;
    public bool InShip;
    public bool LineClear;
    public bool BodyRoom;
}

/// The first check a candidate fails, in the order BoiledOneHauntPlacement.Check makes them.
internal enum BoiledOnePlacementVerdict
{
    Accepted,
    OffNavMesh,
    OutsideSquare,
    InView,
    TooClose,
    InShip,
    LineBlocked,
    NoBodyRoom
}

/// What the victim's hold does this frame.
internal enum BoiledOneVictimStep
{
    Hold,
    Kill,
    Finish,
    Abort
}
