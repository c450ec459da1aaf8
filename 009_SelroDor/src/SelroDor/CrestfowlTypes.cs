namespace SelroDor;

/// <summary>
/// The Crestfowl's behaviour states. Plugin builds one behaviour state per name in this order and
/// only index 1 raises the animator's Threat bool, so ThreatDisplay must stay second. The value
/// travels as a byte in <see cref="CrestfowlSnapshot.State"/>.
/// </summary>
internal enum CrestfowlState : byte
{
    WildRoam,
    ThreatDisplay,
    Flee,
    AggroChase,
    Attack,
    InspectOffering,
    PostRideSettle,
    Ridden,
}

/// <summary>A ridden bird's quirk; travels as a byte in <see cref="CrestfowlSnapshot.ActiveQuirk"/>.</summary>
internal enum BirdQuirk : byte
{
    None,
    Hesitate,
    DriftLeft,
    DriftRight,
}

/// <summary>What a raised voice or a rush earns.</summary>
internal enum AngerReaction
{
    Ignore,
    ThreatDisplay,
    Flee,
}

/// <summary>How another creature ranks for a Crestfowl.</summary>
internal enum CreatureTier
{
    Ignore,
    Benign,
    MidTier,
    ApexPredator,
}

/// <summary>A wild Crestfowl's reaction to another creature, weakest first.</summary>
internal enum EcosystemReaction
{
    None,
    Glance,
    Display,
    Flee,
}

/// <summary>One tick's end evaluation of a threat display.</summary>
internal enum ThreatVerdict
{
    Hold,
    StandDown,
    Escalate,
    Flee,
}

/// <summary>The footstep sets.</summary>
internal enum CrestfowlSurface
{
    Grass,
    Dirt,
    Hard,
    Snow,
}

/// <summary>Every evolving piece of the riding simulation; see <see cref="CrestfowlRideLogic"/>.</summary>
internal struct RideSimState
{
    internal float Speed;
    internal float YawDegrees;
    internal float Stamina;
    internal bool Exhausted;
    internal uint RngState;
    internal float ContextQuirkCooldown;
    internal BirdQuirk ActiveQuirk;
    internal float QuirkRemaining;
    internal float CounterSteerHeld;
}

/// <summary>The airborne state of a jump, hop or glide; see <see cref="CrestfowlAirLogic"/>.</summary>
internal struct AirSimState
{
    internal bool Airborne;
    internal bool Gliding;
    internal bool WildGlide;
    internal float VerticalVelocity;
    internal float PlanarSpeed;
    internal float AirSeconds;
    internal byte JumpsUsed;
}
