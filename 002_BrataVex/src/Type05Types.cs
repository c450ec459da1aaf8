/*
 * Holds the Type-05 enemy's shared constants and plain data. There are tuning classes of const
 * values for blood, doors, handover and dormant bodies. Byte-sized enums name modes, stages,
 * causes, events and outcomes, and small mutable structs group related fields. No type here has
 * behaviour, so the rules to keep are the ranges between constants and the numeric values of enum
 * members.
 */
namespace BrataVex
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Declared const so the strings can be used in attribute arguments.
    /// </summary>
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = "zenririx.lethalcompany.type05";
        public const string PLUGIN_NAME = "ZENRIRIX Type-05";
        public const string PLUGIN_VERSION = "2.0.0";
    }

    internal static class Type05Bestiary
    {
        /// <summary>
        /// Paragraphs are separated by blank lines, and the text ends with one.
        /// </summary>
        internal const string Text = "Type-05\n\nDanger level: high\n\nTall machines that stand perfectly still in the facility, like statues. Sooner or later one of them wakes. It walks slowly, but it never stops, and light and noise draw it in. It welds doors shut behind the workers it follows. Its chest plate can be shot off, but that only buys time.\n\n";
    }

    /// <summary>
    /// Const values are copied into each use when that code is built, so a change takes effect only
    /// after rebuilding the code that reads them.
    /// </summary>
    internal static class Type05BloodTuning
    {
        public const byte MaxLevel = 3;
        public const int PrintsPerKill = 8;
        /// <summary>
        /// CoatFadeSeconds and DripSeconds are double while the other timings here are float, so
        /// arithmetic mixing them widens to double.
        /// </summary>
        public const double CoatFadeSeconds = 2.0;
        public const double DripSeconds = 12.0;
        public const float DripIntervalStart = 0.14f;
        public const float DripIntervalEnd = 0.58f;

        public const float PrintLifetime = 45f;
        public const float PrintFadeSeconds = 10f;

        public const float PrintSpacing = 0.1524f;
        public const float PrintWidth = 0.304292f;
        public const float PrintLift = 0.003048f;
        public const float FloorMinNormalY = 0.65f;
        public const int PrintPoolSize = 32;
        public const int PrintFrames = 4;
        public const float PrintStrengthExponent = 0.7f;
        public const float PressureMin = 0.75f;
        public const float PressureMax = 1f;
        public const float PrintFadeInterval = 0.125f;
        public const float FootForward = 0.0938276f;
        public const float FootLateral = 0.009652f;
        public const float ProbeAboveFoot = 0.254f;
        public const float ProbeAboveRoot = 0.508f;
        public const float ProbeBelowRoot = 0.6096f;

        public const float DropLifetime = 1.45f;
        public const float DropStartSize = 0.01397f;
        public const float DropEndSize = 0.007112f;
        public const float DropGravity = 15.24f;
        public const float DropFallSpeed = 0.4064f;
        public const float DropInheritVelocity = 0.65f;
    }

    /// <summary>
    /// None is 0, so a default-initialised Type05BloodPart field reads None.
    /// </summary>
    internal enum Type05BloodPart : byte
    {
        None = 0,
        Armour,
        Head,
        GripHand,
        RightLegArmour,
        Innards,
        RightLegInnards,
    }

    /// <summary>
    /// Sleep is first, so default(Type05BodyMode) is Sleep.
    /// </summary>
    internal enum Type05BodyMode : byte
    {
        Sleep,
        Active,
        Resting,
        Shutdown,
        Destroyed,
    }

    /// <summary>
    /// Ok is 0, so a zero-initialised result reads Ok rather than any other member.
    /// </summary>
    internal enum Type05BodyImpact : byte
    {
        Ok,
        BeforeFirstWake,
        Sender,
        Point,
        Distance,
        Hidden,
        Destroyed,
        Rate,
    }

    /// <summary>
    /// This is a mutable struct, so a copy is independent; changing a field through a copy leaves
    /// the stored record unchanged.
    /// </summary>
    internal struct Type05BodyRecord
    {
        public Type05BodyState Shown;
        public float Reactor;
        public double RecoverAt;
        public bool Removed;
    }

    internal static class Type05DoorTuning
    {
        public const double SealSightMaxAge = 20.0;
        public const double SealBreakGrace = 30.0;
        public const float SealRadius = 8.89f;
        public const int SealCandidates = 2;
        public const double SealCheckInterval = 0.3;
        public const float ObservationPlaneMin = 1.143f;
        public const float RobotPlaneMin = 1.016f;
        public const float EntryClearance = 0.0508f;
        public const float RefusalCell = 0.8128f;
        public const double RefusalReset = 20.0;
        public const double RefusalBlock = 4.0;
        public const double SealRetryBackoff = 1.0;
        public const int SealRetryAttempts = 3;

        public const float StandDistance = 0.6096f;
        public const double ApproachLimit = 12.0;
        public const double CloseLimit = 7.0;
        public const double CloseSettleLimit = 2.0;
        public const double LeafGoneHold = 2.5;
        public const double PositionLimit = 8.0;
        public const double WorkMargin = 1.0;
        public const float UnweldNativeSeconds = 5.3333335f;
        public const float RetreatPreferred = 1.0668f;
        public const float RetreatFallback = 0.762f;
        public const double RetreatLimit = 8.0;

        /// <summary>
        /// Each Default here lies inside its Min and Max pair, for example WeldIntegrityDefault 200
        /// within 25 to 1000 and StrikeVolumeDefault 1 at the top of 0 to 1.
        /// </summary>
        public const float WorkSecondsDefault = 10.666667f;
        public const float WorkSecondsMin = 8f;
        public const float WorkSecondsMax = 30f;
        public const double CueLead = 7.83;

        public const int WeldIntegrityDefault = 200;
        public const int WeldIntegrityMin = 25;
        public const int WeldIntegrityMax = 1000;
        public const int PressDamage = 25;
        public const double PressCooldown = 0.28;
        public const float PressReach = 2.159f;
        public const float StrikeVolumeDefault = 1f;
        public const float StrikeVolumeMin = 0f;
        public const float StrikeVolumeMax = 1f;

        public const double TrapHold = 45.0;
        public const double TrapSightRefresh = 8.0;
        public const double DoorWaitLimit = 6.0;
        public const double DoorRetryInterval = 0.8;
        public const double DoorMotionQuiet = 0.7;
        public const double SearchPauseExtra = 8.0;
        public const float RouteDoorReach = 3.048f;
        public const float DoorwayMatchHorizontal = 1.25f;
        public const float DoorwayMatchVertical = 2f;
    }

    internal enum Type05DoorMode : byte
    {
        None,
        Seal,
        Cut,
    }

    internal enum Type05DoorStage : byte
    {
        None,
        Approach,
        Close,
        Position,
        Work,
        Retreat,
    }

    internal enum Type05DoorStatus : byte
    {
        None,
        Welded,
        Cut,
    }

    internal enum Type05DoorCause : byte
    {
        None,
        Room,
        LockedRoute,
        WeldedRoute,
        ExpiredTrap,
    }

    /// <summary>
    /// A flags enum whose six single-bit members combine with |. For example, CancelOperation |
    /// ClearTrap is 5, and every combination fits the byte base type, up to 63.
    /// </summary>
    [Flags]
    internal enum Type05DoorEffect : byte
    {
        None = 0,
        CancelOperation = 1 << 0,
        ReleaseWelds = 1 << 1,
        ClearTrap = 1 << 2,
        ClearLedger = 1 << 3,
        ClearGrace = 1 << 4,
        EndWait = 1 << 5,
    }

    /// <summary>
    /// Hurt is first, so default(Type05DoorEvent) is Hurt rather than a neutral value.
    /// </summary>
    internal enum Type05DoorEvent : byte
    {
        Hurt,
        Stun,
        Shutdown,
        Reboot,
        FinalDeath,
        Despawn,
        RoundEnd,
        LeafRemoved,
        SealingOff,
        DoorsOff,
        CatchBusy,
        Handover,
    }

    internal enum Type05DoorApply : byte
    {
        None,
        ApplyWeld,
        UpdateIntegrity,
        ReleaseWeld,
        ApplyCut,
        ReleaseAndApplyCut,
    }

    /// <summary>
    /// Wait is 0, so a default step reads Wait.
    /// </summary>
    internal enum Type05DoorWaitStep : byte
    {
        Wait,
        Retry,
        Opened,
        Timeout,
    }

    /// <summary>
    /// Sight is 0 and therefore the default certainty.
    /// </summary>
    internal enum Type05Certainty : byte
    {
        Sight,
        Verify,
        Sound,
    }

    /// <summary>
    /// None is 0 and the default; twelve further members follow it.
    /// </summary>
    internal enum Type05HandoverVeto : byte
    {
        None,
        FirstWake,
        RoundClosed,
        Dead,
        Stunned,
        Catch,
        Door,
        Scan,
        Phase,
        Sense,
        Settling,
        RetireSpot,
        CurrentGone,
    }

    internal static class Type05HandoverTuning
    {
        /// <summary>
        /// TransferDelayDefault equals its minimum of 3; the takeover and proximity-wake defaults
        /// lie strictly inside their Min and Max.
        /// </summary>
        public const float TakeoverDefault = 10.24f;
        public const float TakeoverMin = 1.016f;
        public const float TakeoverMax = 101.6f;
        public const float TransferDelayDefault = 3f;
        public const float TransferDelayMin = 3f;
        public const float TransferDelayMax = 60f;
        public const float ProximityWakeDefault = 9.144f;
        public const float ProximityWakeMin = 1.016f;
        public const float ProximityWakeMax = 30.48f;
        public const bool AmbushDefault = true;
        public const double MinPursuit = 3.0;
        public const double CheckSeconds = 0.5;
        public const double EarlySearchWindow = 3.0;
        public const double ProximityTick = 0.2;
        public const double Dwell = 0.15;
        public const double TransferGap = 1.25;
        public const float Advantage = 0.65f;
        public const float HuntedNoiseScale = 1.4f;
        public const float NoticeClose = 3.048f;
        public const float NoticeSpeed = 1.524f;
        public const double WorkDelay = 0.5;
        public const double DepletionSettle = 0.5;
        public const float ChatterVolume = 0.65f;
        public const double ChatterFresh = 0.5;
        public const float ImpactPointReach = 2f;
        public const float ImpactPlayerReach = 4f;
        public const double ImpactRelaySeconds = 0.25;
        public const float DoorPlanar = 2.159f;
        public const float DoorVertical = 2.54f;
        public const double AmbushMinSinceTransfer = 3.0;
        public const double AmbushObservationAge = 8.0;
        public const float AmbushMinSpeed = 0.508f;
        public const float AmbushLeadSeconds = 0.8f;
        public const float AmbushLeadCap = 3.556f;
        public const float AmbushRadius = 6.096f;
        public const float AmbushHeight = 2.032f;
        public const float AmbushAhead = 0.508f;
        public const int AmbushCandidates = 4;
        public const float AmbushSaving = 0.762f;
        public const double AmbushWait = 10.0;
        public const double AmbushCooldown = 12.0;
        public const float AmbushTurnDistance = 0.762f;
        public const float AmbushTurnYaw = 15f;
        public const float AmbushLookHeight = 1.2192f;
    }

    /// <summary>
    /// Chase is 0 and so the default kind; all nine members fit the byte base type.
    /// </summary>
    internal enum Type05HandoverKind : byte
    {
        Chase,
        SearchIntercept,
        Work,
        Proximity,
        Sound,
        HuntedSound,
        Ambush,
        Depleted,
        Destroyed,
    }

    /// <summary>
    /// In default(Type05DirectorInput), Valid is false, so an unset entry reads as not valid.
    /// </summary>
    internal struct Type05DirectorInput
    {
        public bool Valid;
        public ulong ClientId;
        public float RobotDistance;
        public bool Engaged;
        public bool Visible;
    }

    /// <summary>
    /// No base type is given, so the enum is int-backed; Build is 0 and the default.
    /// </summary>
    internal enum Type05DirectorPhase
    {
        Build,
        Pressure,
        Release,
        Rest,
    }

    internal static class Type05DormantTuning
    {
        /// <summary>
        /// Each default body count lies within MinBodies to MaxBodies, that is 1 to 8.
        /// </summary>
        public const int DefaultBodiesLowRisk = 2;
        public const int DefaultBodiesMediumRisk = 3;
        public const int DefaultBodiesHighRisk = 4;
        public const int MinBodies = 1;
        public const int MaxBodies = 8;
        /// <summary>
        /// The default delays of 2 to 4 sit inside the floor-to-ceiling range of 0 to 10 below.
        /// </summary>
        public const float DefaultWakeDelayMinMinutes = 2f;
        public const float DefaultWakeDelayMaxMinutes = 4f;
        // Host config's public range.
        public const float WakeDelayFloorMinutes = 0f;
        public const float WakeDelayCeilingMinutes = 10f;
    }

    internal enum Type05CurveMode : byte
    {
        Linear,
        Cubic,
        Constant,
    }

    /// <summary>
    /// None is 0, so default(Type05CueGroup) is None.
    /// </summary>
    internal enum Type05CueGroup : byte
    {
        None,
        Personality,
        Scanner,
        Weld,
        PowerState,
        Choke,
    }


    /// <summary>
    /// Path and File are ushort, so each holds 0 to 65535.
    /// </summary>
    internal struct Type05CueLeafChoice
    {
        public ushort Path;
        public ushort File;
        public float Delay;
        public float Volume;
        public float Pitch;
    }

    /// <summary>
    /// There are two members; LargeFloorFixtureBackToWall is 0 and the default.
    /// </summary>
    internal enum Type05CoreRole : byte
    {
        LargeFloorFixtureBackToWall,
        FreeStandingFloorProp,
    }

    /// <summary>
    /// This enum and Type05DirectorTrack are explicitly int-backed, unlike the byte enums around
    /// them.
    /// </summary>
    internal enum Type05ClueOffer : int
    {
        Ignored,
        Started,
        Replaced,
    }

    internal enum Type05DirectorTrack : int
    {
        None,
        Created,
        Removed,
        Replaced,
    }

    /// <summary>
    /// default(Type05DirectorPursuit) has Pursuing, Available and InvestigatingReal false, and Slot
    /// 0.
    /// </summary>
    internal struct Type05DirectorPursuit
    {
        public bool Pursuing;
        public double Rate;
        public int Slot;
        public ulong ClientId;
        public bool Available;
        public bool InvestigatingReal;
    }

    /// <summary>
    /// Members count up from Sleep = 0 with no gaps, so Walk is 3 and WakeReverse is 38. Inserting
    /// or reordering a member shifts the number of every later one, which matters wherever clip
    /// values are stored, indexed or sent as ints.
    /// </summary>
    internal enum Type05Clip : int
    {
        Sleep = 0,
        Wake,
        Idle,
        Walk,
        WalkDeep1,
        WalkDeep2,
        WalkChase1,
        WalkChase2,
        WalkLeft,
        WalkRight,
        RotateLeft,
        RotateRight,
        Work1,
        Work2,
        Work3,
        HitBodyCenter,
        HitBodyLeft,
        HitBodyRight,
        HitHead,
        HitLeg,
        HitStumbleIdle,
        HitStumbleWalk,
        HitStumbleWalk1,
        HitStumbleWalk2,
        Shutdown,
        FallStart,
        FallEnd,
        ChaseStart1,
        ChaseStart2,
        GrabThrow,
        GrabLow,
        SlapLeft,
        SlapRight,
        Inspect1,
        Inspect2,
        Inspect3,
        KillGrab,
        Unweld,
        WakeReverse,
    }

    /// <summary>
    /// Values are set explicitly, so reordering these lines does not change them.
    /// </summary>
    internal enum Type05FootSide : byte
    {
        None = 0,
        Left = 1,
        Right = 2,
    }

    /// <summary>
    /// None is 0, so a zeroed field reads None.
    /// </summary>
    internal enum Type05HitEvidence : byte
    {
        None = 0,
        Seen,
        Heard,
    }

    /// <summary>
    /// None is 0 and the default, as in the catch status, action and effect enums below.
    /// </summary>
    internal enum Type05CatchStage : byte
    {
        None = 0,
        Reserved,
        Held,
        Thrown,
    }

    internal enum Type05CatchStatus : byte
    {
        None = 0,
        Refused,
        Cancelled,
        Landed,
        KillRefused,
    }

    internal enum Type05CatchAction : byte
    {
        None = 0,
        Throw,
        LowThrow,
        SlapLeft,
        SlapRight,
        Execute,
    }

    internal enum Type05CatchEffect : byte
    {
        None = 0,
        Control,
        Pickup,
        Launch,
        Damage,
        Release,
        Kill,
    }

    internal enum Type05HideKind : byte
    {
        Open = 0,
        Covered,
        Corner,
        Under,
    }

    /// <summary>
    /// Momentum is 0, so default(Type05HuntStep) is Momentum, not Ended.
    /// </summary>
    internal enum Type05HuntStep : byte
    {
        Momentum,
        Guard,
        Follow,
        Push,
        Ended,
    }

    /// <summary>
    /// None is 0, so a hunt end that was never set reads None.
    /// </summary>
    internal enum Type05HuntEnd : byte
    {
        None,
        TargetLost,
        TargetInvalid,
        NoRoute,
        ColdTrail,
        TrailTooLong,
        EndOfTrail,
        NoPoint,
        LowGrabGaveUp,
    }
}
