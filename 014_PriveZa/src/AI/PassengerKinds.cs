// Enums and fact structs that the passenger's code uses and no file of the first commit defines,
// written from their callers. Numeric orders the code relies on are noted.
namespace PriveZa.AI
{
    /// <summary>Lunge phases, sent as a byte in PassengerLungeNet.Phase; None (0) is no lunge.</summary>
    internal enum PassengerLungePhase : byte
    {
        None, Dwell, Vanish, Flight, Pass, Dissolve, Withdraw, Reappear, Recede, Dive
    }

    /// <summary>Why a lunge ended, sent as a byte in PassengerLungeNet.EndReason.</summary>
    internal enum PassengerLungeEndReason : byte
    {
        None, Completed, Hit, Impact, ImpactRefused, SegmentBlocked, TargetLost, Stunned, Died,
        Ghost, Transit, Possession, RoundReset, Despawned
    }

    /// <summary>
    /// Reveal beats; bit masks use 1u &lt;&lt; beat, so Lunge stays last and below 32. The director
    /// weighs the five beats under the names Hallway, Stare and Roll that the planner knows as
    /// HallwayCross, DoorwayFace and WallArm.
    /// </summary>
    internal enum RevealBeat : byte
    {
        None, HallwayCross, Watcher, Emergence, DoorwayFace, WallArm, Lunge,
        Hallway = HallwayCross, Stare = DoorwayFace, Roll = WallArm
    }

    internal enum RevealDrawOrder : byte { Weighted, WatcherFirst, WatcherLast }

    internal enum RevealRefusal : byte { None, TooLong, OverBudget }

    /// <summary>Scrap-throw phase, sent as a byte in the throw state.</summary>
    internal enum ScrapThrowPhase : byte { None, Holding, Flight, Released }

    /// <summary>The throw gate's verdict; Ok and Permitted are the same pass value.</summary>
    internal enum ScrapThrowGate : byte
    {
        Permitted, Ok = Permitted, Disabled, Dead, Hidden, Possessing, Stunned, Busy, Cooling,
        NoTarget, TargetOutside, TooClose, TooFar, NoLineOfSight
    }

    internal enum ScrapThrowAbortReason : byte
    {
        TargetLost, ItemLost, Possession, Died, Stunned, Concealed, RoundReset, Despawned
    }

    internal enum ScrapThrowLocalView : byte { Nothing, InHand, InFlight, Settled }

    internal enum ScrapCarryLoss : byte { StillOurs, Pending, Freed, ToEnemy, ToHoarder }

    internal enum ScrapAttachStep : byte { Wait, Attach, Skip }

    /// <summary>
    /// Vertical transit clip, indexing VerticalStateHashes (FloorSink, FloorRise, CeilingRise,
    /// CeilingDrop); Rise and Push name the two climbing clips.
    /// </summary>
    internal enum VerticalMotion : byte
    {
        None, FloorSink, FloorRise, CeilingRise, CeilingDrop, Rise = FloorRise, Push = CeilingRise
    }

    internal enum PossessionVictimRole : byte { LocalHuman, Remote, HostDummy, Observer }

    internal enum PossessionEndReason : byte
    {
        Expired, VictimLost, VictimHealthFloor, VictimHeldByEnemy, VictimInShipSafety,
        VictimLeftFacility, VictimTeleported, VictimInputHeldElsewhere, Stunned,
        PoltergeistDamaged, PoltergeistDied
    }

    internal enum PossessionLockBreak : byte
    {
        Holds, NotConfigured, PlayerMissing, VictimDead, VictimNotControlled, CreatureGone,
        CreatureDead, VictimChanged, TimerFailsafe
    }

    internal enum PuppetLookSource : byte { Keep, Teammate, Waypoint }

    internal enum WatcherExit : byte { None, Timeout, Unseen, Yield, Stare, Blink, Approach }

    /// <summary>Watcher stand sources in rank order (the rank is a cost step).</summary>
    internal enum WatcherStandSource : byte { Doorway, CorridorEnd, Open }

    internal enum ShareState : byte { Grace, BelowFloor, InBand, AboveCeiling }

    /// <summary>The jaw-moving voices, indexing the jaw samples (PassengerJawVoices.Count = 4).</summary>
    internal enum PassengerVoice : byte { Howl, Hurt, Death, Lunge }

    internal enum PassengerRendererRole : byte { Drape, Head, Hands }

    internal enum PassengerObstacleKind : byte { Ignored, Body, Structural }

    internal struct ScrapThrowGateInput
    {
        public bool Enabled, Alive, Revealed, Possessing, Stunned, Busy, HasTarget, TargetInside, HasLineOfSight;
        public double Now, ReadyAt;
        public float TargetDistance, MaxRange;
    }

    internal struct ScrapItemFacts
    {
        public bool Active, IsScrap, GrabbableToEnemies, Deactivated, ItemUsedUp, IsHeld,
            HeldByPlayerOnServer, IsHeldByEnemy, IsPocketed, HasParentObject, InFactory,
            InShipRoom, InElevator, Reserved, DockedApparatus, PathComplete;
        public float PathLength;
    }

    internal struct PassengerPassThroughLatch
    {
        public bool On;
        public double OffAt, Since, LastOverlap;
    }

    internal struct PassengerOwnerSceneSample
    {
        public float Pitch, Yaw, Roll, FearLevel, Vignette, Muffle;
        public bool CameraActive;
    }
}

namespace PriveZa.AI.Voice
{
    internal enum PossessedVoiceRoute : byte { None, SpatialOnly, FallbackDsp }

    /// <summary>One stage of the possessed-voice chain, processing samples in place.</summary>
    internal interface IDspStage
    {
        string Name { get; }
        int LatencySamples { get; }
        bool Enabled { get; set; }
        void Reset(int sampleRate);
        void Process(float[] buffer, int offset, int count);
    }
}
