/*
 * Holds the plugin's identity strings, the in-game bestiary text, and the shared vocabulary for
 * the Moder monster's AI: mood weights and attack ranges, enums for states, actions, idle
 * activities, vigils, locomotion, animation events, stare stages, dispositions, grab outcomes and
 * door-approach steps, and plain structs that carry per-tick perception and progress values. None
 * of these types holds behaviour; they only name values and group fields. Every enum takes
 * implicit values from 0 in declaration order, so inserting or reordering members changes the
 * integers behind any value that is cast or stored.
 */
namespace DalteBex
{
    /// <summary>
    /// Being const, these strings are copied into any assembly that references them when it
    /// compiles, so a change only takes effect there after it is rebuilt.
    /// </summary>
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = "zenririx.lethalcompany.moder";
        public const string PLUGIN_NAME = "ZENRIRIX Moder";
        public const string PLUGIN_VERSION = "2.0.0";
    }

    internal static class ModerBestiary
    {
        /// <summary>
        /// Bestiary text shown in game. The double newlines separate paragraphs.
        /// </summary>
        internal const string Text =
            "Moder\n\n" +
            "Danger level: high\n\n" +
            "Employees have reported a towering, antlered creature watching them from the edge of the forest. Its resemblance to a deer is superficial. Witnesses describe a second pair of arms beneath the head, and human remains caught in its antlers.\n\n" +
            "The creature follows at a distance, sometimes standing motionless and staring for several minutes. This is not evidence of a peaceful temperament. Survivors have referred to it as a 'deer-god'; the Company does not recognize this classification.\n\n" +
            "Keep your distance. A closed ship door has not always prevented entry.\n\n";
    }
}

namespace DalteBex.AI
{
    /// <summary>
    /// Tuning numbers for the mood roll and for attack distances, grouped so they can be changed in
    /// one place.
    /// </summary>
    internal static class ModerDefaults
    {
        /// <summary>
        /// Mood roll weights. They add up to 100, so each one reads as a percentage.
        /// </summary>
        internal const int HuntWeight = 60;
        /// <summary>
        /// If one weight changes, the others must change too, or the sum of 100 that lets each
        /// weight read as a percentage no longer holds.
        /// </summary>
        internal const int StalkWeight = 20;
        internal const int StareWeight = 15;
        internal const int SiegeWeight = 5;

        /// <summary>
        /// Range thresholds in world units. The stare charge range is the larger of the two, so a
        /// charge out of a stare can begin from farther away than a close attack.
        /// </summary>
        internal const float CloseAttackRange = 4f;
        internal const float StareChargeRange = 10f;
    }

    /// <summary>
    /// Wander is 0 and Flee is 7 by declaration order; any code that casts these states to integers
    /// depends on that order.
    /// </summary>
    internal enum ModerState
    {
        Wander,
        Stalk,
        Stare,
        Chase,
        Charge,
        Grab,
        Siege,
        Flee
    }

    /// <summary>
    /// Stare appears both here and in ModerState, but the two enums are separate types with
    /// separate values and cannot be mixed without a cast.
    /// </summary>
    internal enum ModerAction
    {
        Grab,
        LiftCrush,
        Throw,
        AntlerHit,
        DoorRip,
        Stare,
        Hit
    }

    internal enum ModerIdleActivity
    {
        None,
        Patrol,
        Vigil,
        Investigate
    }

    internal enum ModerVigilKind
    {
        Landmark,
        ShipWatch,
        Noise
    }

    internal enum ModerVigilFacing
    {
        NextLandmark,
        Ship,
        Noise
    }

    /// <summary>
    /// Locomotion modes follow declaration order, so Idle is 0 and WalkBack is 6.
    /// </summary>
    internal enum ModerLocomotion
    {
        Idle,
        Walk,
        Prowl,
        Run,
        Charge,
        Trot,
        WalkBack
    }

    /// <summary>
    /// Named moments within animations, such as a grab making contact, a throw releasing or a door
    /// opening, each with its own value.
    /// </summary>
    internal enum ModerAnimEvent
    {
        Step,
        GrabContact,
        PinReach,
        Crush,
        Drop,
        ThrowPickup,
        ThrowRelease,
        AntlerPin,
        DoorStart,
        DoorStrain,
        DoorOpen,
        StareUp
    }

    /// <summary>
    /// Tracks the best distance reached on a path leg and when progress last happened.
    /// </summary>
    internal struct ModerLeg
    {
        /// <summary>
        /// Used together with ProgressTime: comparing the current time with ProgressTime tells how
        /// long a leg has gone without beating BestDistance.
        /// </summary>
        internal float BestDistance;

        internal float ProgressTime;
    }

    /// <summary>
    /// Per-tick snapshot of what the monster perceives and the outcomes of its actions.
    /// </summary>
    internal struct ModerSenses
    {
        /// <summary>
        /// A value type, so each copy is independent; a method that receives it by value and writes
        /// to its fields leaves the caller's copy unchanged. In a default instance every bool is
        /// false and every number is 0.
        /// </summary>
        internal ModerMood Mood;

        internal bool RollPending;
        internal bool HasTarget;
        internal bool TargetVisible;
        internal float TargetDistance;
        internal float SecondsSinceTargetSeen;

        internal bool PlayerInReach;
        internal bool ChargeReady;
        internal bool ChargeLineClear;
        internal float NearestPlayerDistance;

        internal float LookedAtSeconds;
        internal bool StareReared;
        internal bool StareHoldDone;

        /// <summary>
        /// StareRoll and ThrowRoll are doubles, while the distances and timers in this struct are
        /// floats.
        /// </summary>
        internal double StareRoll;
        internal bool StareApproachFailed;
        internal bool ChargeEnded;

        internal bool ActionDone;
        internal bool Threw;
        internal double ThrowRoll;
        internal bool AtOpenDoor;
        internal bool SiegeFailed;

        internal bool FleeArrived;

        internal bool QuarrySheltered;

        internal bool ShipEntryEnded;
        internal bool ShipQuarryReachable;
        internal bool TargetInShipRoom;

        internal bool ShipEncounterActive;
        internal bool ShipDoorwayBlocked;

        internal ModerStareStage StareStage;
        internal ModerIdleActivity Idle;

        internal bool CloseTargetPresent;
        internal float CloseTargetDistance;
        internal bool NearestApproaching;
        internal bool NearestLooking;

        internal bool DynamicDirector;
        internal float Agitation;
        internal bool StareBrokenCleanly;
        internal bool BluffCharge;
        internal bool NonLethalGrab;
        internal bool CloseTargetAppeased;
        internal bool CloseTargetAggressive;
    }

    /// <summary>How far a siege's approach to the hangar door has come, for its stall clock.</summary>
    internal struct ModerSiegeProgress
    {
        /// <summary>
        /// A default instance has Initialized false, so a fresh progress record reads as not
        /// started, and its zeroed BestDistance, BestYawError and StallSince carry no meaning until
        /// Initialized is set.
        /// </summary>
        internal bool Initialized;
        internal float BestDistance;
        internal float BestYawError;
        internal float StallSince;
    }

    /// <summary>The director's agitation bands.</summary>
    internal enum ModerDisposition
    {
        /// <summary>
        /// By declaration order Curious is 0, Mischievous is 1 and Hostile is 2.
        /// </summary>
        Curious,
        Mischievous,
        Hostile
    }

    /// <summary>What a grab ends in.</summary>
    internal enum ModerGrabOutcome
    {
        Crush,
        LethalThrow,
        StareAndDrop,
        SurvivableToss
    }

    internal enum ModerStareStage
    {
        Approach,
        Rising,
        Holding,
        Lowering,
        Done
    }

    /// <summary>
    /// Conditions that decide whether Siege can be chosen.
    /// </summary>
    internal struct ModerSiegeGate
    {
        /// <summary>
        /// Each field holds one condition for Siege. A default instance has every flag false and
        /// SiegeWeight set to 0.
        /// </summary>
        internal bool SiegeEnabled;
        internal int SiegeWeight;
        internal bool DoorPointKnown;
        internal bool DoorsClosed;
        internal bool ShipLanded;
        internal bool ShipLeaving;
        internal bool CoolingDown;
    }

    internal enum ModerDoorApproach
    {
        Walk,
        Turn,
        Ready,
        Recover,
        Abort
    }
}
