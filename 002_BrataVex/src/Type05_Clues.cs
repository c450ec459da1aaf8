/*
 * Declares the data shapes and fixed tuning table for a lead-based search. Type05SearchInput
 * gathers positions (Origin, Robot, Eye), a forward heading, clock values, two speeds, a target
 * client and feature switches. Type05Lead holds one candidate point with its kind, score, order,
 * rank and admission outcome. The enums label a search's source, its stage, each lead's kind and
 * why a lead was turned away. Type05PressFacts and Type05LeafRecord are plain records, and nothing
 * here holds behaviour.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
namespace BrataVex
{
    /// <summary>
    /// Byte-backed, so a field of this type takes one byte; Real is value 0 and so the default.
    /// </summary>
    internal enum Type05SearchSource : byte { Real, Hint, ColdTrail }

    /// <summary>
    /// Listen is value 0, so a zeroed stage reads as Listen.
    /// </summary>
    internal enum Type05SearchStage : byte
    {
        Listen, Travel, Clear, Inspect, Ranked
    }

    /// <summary>
    /// A zero-initialised lead reads as an unadmitted Flank lead with Reject None, Score 0 and no
    /// route checked until those fields are written.
    /// </summary>
    internal struct Type05Lead
    {
        public Type05LeadKind Kind;
        public Type05Point Point;
        /// <summary>
        /// Pairs with Focus below, as HasHide pairs with Hide and RouteChecked with RouteLength; a
        /// zeroed lead has all three flags false.
        /// </summary>
        public bool HasFocus;
        public Type05Point Focus;
        public bool HasHide;
        public Type05HideKind Hide;
        public float Score;
        public int Order;
        public int Rank;
        public bool Admitted;
        public Type05LeadReject Reject;
        public bool RouteChecked;
        public float RouteLength;
    }

    /// <summary>
    /// Eight kinds; Flank is value 0, so it is the Kind of any default lead.
    /// </summary>
    internal enum Type05LeadKind : byte
    {
        Flank, Intercept, Branch, Prediction, HidingArea, PropCover, HidingSpot, Adjacent
    }

    /// <summary>
    /// None is value 0, so a default lead carries no rejection; each of the other seven values
    /// names a separate reason.
    /// </summary>
    internal enum Type05LeadReject : byte { None, NoSnap, NoRoute, Duplicate, Origin, Penalty, Near, NoFit }

    internal struct Type05SearchInput
    {
        /// <summary>
        /// NoClient is ulong.MaxValue, while a zeroed input has TargetClientId 0, so the sentinel
        /// is present only when assigned.
        /// </summary>
        public const ulong NoClient = ulong.MaxValue;
        public Type05Point Origin;
        public Type05Point Robot;
        public Type05Point Eye;
        public float ForwardX;
        public float ForwardZ;
        public double Now;
        public double SearchUntil;
        public float WalkSpeed;
        public float HuntSpeed;
        public ulong TargetClientId;
        /// <summary>
        /// Five independent switches; a zeroed input has all of them false.
        /// </summary>
        public bool InvestigationMemory;
        public bool PredictiveSearch;
        public bool HidingMemory;
        public bool SearchMemory;
        public bool PersonalityLearning;
    }

    /// <summary>
    /// Every value is const, so none can change at runtime or through configuration.
    /// </summary>
    internal static class Type05SearchTuning
    {
        /// <summary>
        /// TemperStartRatio plus TemperSpan comes to 0.95, just below 1.
        /// </summary>
        public const double TemperStartRatio = 0.55;
        public const double TemperSpan = 0.4;
        public const float ListenTemperCut = 0.3f;
        public const double CadenceSeconds = 0.1;
        public const double CadenceTemperCut = 0.03;

        public const float BaseSightThreshold = 1f;
        public const float ThresholdTemperCut = 0.22f;
        public const float ChaseTemperGain = 0.06f;
        public const float RecognizedChaseFactor = 1.08f;

        /// <summary>
        /// AttackCap 8 is a quarter of the 32 PlayerSlots.
        /// </summary>
        public const int PlayerSlots = 32;
        public const int AttackCap = 8;
        public const float AttackerSelectionFactor = 0.85f;
        public const double AttackerSeconds = 300.0;
        public const double RecognitionSeconds = 8.0;

        public const double CueUnseenSeconds = 5.0;
        public const double CueRepeatSeconds = 25.0;
        public const float HitClueMetres = 1.143f;

        public const int HistoryPoints = 8;
        public const double HistoryIntervalSeconds = 0.25;
        public const double HistoryGapSeconds = 3.0;
        public const float EscapeMinMetres = 0.635f;
        public const double EscapeMaxAgeSeconds = 3.0;
        public const double EscapeGapSeconds = 1.5;
        public const float EscapeCoverRadius = 4.572f;
        public const int EscapeCoverLimit = 24;
        public const float EscapeCoverReach = 2.54f;
        public const int HabitEscapeCap = 5;
        public const int HabitLimit = 8;
        public const int FlankMinEscapes = 2;
        public const double FlankHabitSeconds = 300.0;
        public const float FlankRadius = 7.62f;
        /// <summary>
        /// The per-kind lead counts are Flank 2, HidingArea 2, Cover 8, Branch 4, Spot 6 and
        /// Adjacent 3, 25 together, well above RankLimit 12.
        /// </summary>
        public const int FlankLeads = 2;
        public const float FlankApproachWeight = 0.45f;

        /// <summary>
        /// PropSpanMin 0.635 and PropSpanMax 6.096 bound the span; the low-prop values further down
        /// are separate from these.
        /// </summary>
        public const float PropSpanMin = 0.635f;
        public const float PropSpanMax = 6.096f;
        public const float PropHeightMin = 0.7112f;
        public const float PropPad = 0.3048f;
        public const float PropFocusHeight = 1.143f;
        /// <summary>
        /// Works out to 0.3048, well under PropFocusHeight 1.143.
        /// </summary>
        public const float PropLowFocusHeight = 1f * 0.3048f;
        public const float PropLowHeight = 1.2192f;
        public const float PropLowSpan = 0.9144f;
        public const float CoverRadius = 7.112f;
        public const int CoverLimit = 40;
        public const int CoverLeads = 8;

        public const int EvidenceLimit = 128;
        /// <summary>
        /// EvidenceDecaySeconds and SampleFadeSeconds are both 45, half of SampleKeepSeconds 90.
        /// </summary>
        public const double EvidenceDecaySeconds = 45.0;
        /// <summary>
        /// SoundStrengthBase equals SoundStrengthMin at 0.35, and SoundStrengthFlat 0.65 sits
        /// inside the 0.35 to 0.95 band set by Min and Max.
        /// </summary>
        public const float SoundStrengthBase = 0.35f;
        public const float SoundStrengthPerLoudness = 0.3f;
        public const float SoundStrengthMin = 0.35f;
        public const float SoundStrengthMax = 0.95f;
        public const float SoundStrengthFlat = 0.65f;
        public const double FailedSeconds = 8.0;
        public const float FailedPenalty = 4f;
        public const double SampleKeepSeconds = 90.0;
        public const int SampleLimit = 16;
        public const float SampleRadius = 1.143f;
        public const float SamplePenalty = 3f;
        public const double SampleFadeSeconds = 45.0;
        public const float SampleAim = 1.016f;
        public const float SampleViewDot = 0.34f;

        public const float AreaRadius = 3.048f;
        public const float AreaRise = 2.032f;
        public const int HidingAreaLimit = 64;
        /// <summary>
        /// Fifty steps of HidingVisitStep 0.1 add up to HidingVisitCap 5.
        /// </summary>
        public const float HidingVisitStep = 0.1f;
        public const float HidingVisitCap = 5f;
        public const float HidingAreaRadius = 2.286f;
        public const double HidingAreaSeconds = 300.0;
        public const float HidingAreaReach = 11.43f;
        public const int HidingAreaLeads = 2;
        public const float HidingSlowSpeed = 0.635f;
        public const double KindGateSeconds = 8.0;
        /// <summary>
        /// KindCap 3 equals three KindStep units of 1.
        /// </summary>
        public const float KindCap = 3f;
        public const float KindStep = 1f;
        public const double KindFadeSeconds = 600.0;
        public const float HideUpStart = 0.2032f;
        public const float HideUpLength = 1.6256f;
        public const float HideSideHeight = 0.762f;
        public const float HideSideLength = 1.2192f;

        public const int VisitedLimit = 64;
        public const float FallbackAgeWeight = 10f;
        public const double FallbackAgeCap = 30.0;
        public const float FallbackHeadingWeight = 25f;
        public const float FallbackHeightWeight = 3.937008f;
        public const double DirectionSeconds = 20.0;
        public const double FreshSeconds = 8.0;

        public const float PredictionSpeed = 0.508f;
        public const float PredictionSeconds = 0.8f;
        public const float PredictionReach = 3.556f;
        public const int BranchDepth = 3;
        public const int WalkLimit = 24;
        public const float BranchRadius = 17.78f;
        public const int NeighbourLimit = 12;
        public const float BranchAheadWeight = 2f;
        public const float BranchEvidenceWeight = 3f;
        /// <summary>
        /// Defined as BranchRadius, so it tracks any change to that radius; both are 17.78 now.
        /// </summary>
        public const float BranchRouteScale = BranchRadius;
        public const int BranchLeads = 4;

        public const int InterceptBranches = 6;
        public const float InterceptSpeed = 1.016f;
        public const float InterceptAhead = 1.524f;
        public const float InterceptPenaltyMax = 3f;
        public const float InterceptSaving = 0.889f;
        public const float InterceptEtaSlack = 2f;
        public const float InterceptBranchWeight = 0.3048f;

        public const float RobotSpeedFloor = 0.508f;
        public const float ObservedSpeedFloor = 1.016f;
        public const float SpotRadius = 12.7f;
        public const int SpotLeads = 6;
        public const float SpotShift = 1.524f;
        public const float SpotFocus = 0.6096f;
        public const int AdjacentLeads = 3;

        /// <summary>
        /// Base values run Flank 3, Intercept 2.5, Prediction and HidingArea 2, Branch 1.5,
        /// HidingSpot 1.2, PropCover 1, Adjacent 0.5.
        /// </summary>
        public const float FlankBase = 3f;
        public const float InterceptBase = 2.5f;
        public const float BranchBase = 1.5f;
        public const float PredictionBase = 2f;
        public const float HidingAreaBase = 2f;
        public const float PropCoverBase = 1f;
        public const float HidingSpotBase = 1.2f;
        public const float AdjacentBase = 0.5f;
        public const float ScoreEvidenceWeight = 2f;
        public const float ScorePenaltyWeight = 0.5f;
        public const float ScoreDistanceScale = 22.86f;
        public const float ScoreDirectionWeight = 0.8f;
        public const float ScoreHidingWeight = 0.6f;
        public const int RankLimit = 12;
        /// <summary>
        /// PathQueries 4 is a third of RankLimit 12.
        /// </summary>
        public const int PathQueries = 4;
        public const float AdmitRadius = 2.54f;
        public const float AdmitShift = 2.032f;
        public const float AdmitRise = 1.016f;
        /// <summary>
        /// A half-width of 0.4 gives a full width of 0.8, against a top of 2.2508.
        /// </summary>
        public const float HullHalfWidth = 0.4f;
        public const float HullTop = 2.2508f;
        public const float FallbackBakeRadius = 0.35f;
        public const float DuplicateMetres = 1.016f;
        public const float OriginMetres = 1.016f;
        public const float AdmitPenaltyMax = 3f;

        public const double TimeoutSeconds = 20.0;
        public const float KeyCell = 0.2032f;
        public const int TimeoutLimit = 16;
        public const float StepMinMetres = 1.143f;
        public const float ApproachFloorSpeed = 0.508f;
        /// <summary>
        /// ApproachPadSeconds 4 sits beside a 5 to 16 second band from ApproachMinSeconds to
        /// ApproachMaxSeconds.
        /// </summary>
        public const float ApproachPadSeconds = 4f;
        public const float ApproachMinSeconds = 5f;
        public const float ApproachMaxSeconds = 16f;
        public const double LidarRoll = 0.5;
        public const float FocusHoldLidar = 2f;
        public const int WatchBranches = 4;
        public const int WatchExits = 2;
        public const float WatchArrival = 0.762f;
        /// <summary>
        /// Watch timings: approach 9 s, stand 5 s, pause 15 s, retry 0.75 s, and WatchMinLeft 3 s.
        /// </summary>
        public const double WatchApproachSeconds = 9.0;
        public const double WatchStandSeconds = 5.0;
        public const double WatchPauseSeconds = 15.0;
        public const double WatchRetrySeconds = 0.75;
        public const double WatchMinLeft = 3.0;
        public const float WatchLookHeight = 1.27f;
        public const int SampleCorners = 4;
        public const float LookMetres = 2.54f;
        /// <summary>
        /// Glance angles run from 20 to 60 degrees, both below PauseTurnDegrees 90.
        /// </summary>
        public const float GlanceMinDegrees = 20f;
        public const float GlanceMaxDegrees = 60f;
        public const float PauseTurnDegrees = 90f;
        public const double PauseSeconds = 0.3;
    }

    /// <summary>
    /// Low is value 0 and so the default band.
    /// </summary>
    internal enum Type05RiskBand : byte { Low, Medium, High }

    /// <summary>
    /// Eight facts; a zeroed instance has every flag false and ReachDistance 0.
    /// </summary>
    internal struct Type05PressFacts
    {
        public bool WeldPresent;
        public bool WeldIdMatches;
        public bool RoundMatches;
        public bool SenderOwnsPlayer;
        public bool PlayerAlive;
        public bool Captive;
        public float ReachDistance;
        public bool LineClear;
    }

    internal enum Type05ScanMode : byte { None, Verify, Search }

    /// <summary>
    /// Volume and Pitch sit beside a separate CallerVolume and CallerPitch, so the record holds
    /// both pairs at once.
    /// </summary>
    internal struct Type05LeafRecord
    {
        public ulong EventId;
        public int Cue;
        public Type05CueGroup Group;
        public ushort Path;
        public ushort File;
        public double CueStart;
        public double Due;
        public float Volume;
        public float Pitch;
        public float CallerVolume;
        public float CallerPitch;
        public Type05LeafState State;
        public int Source;
    }

    /// <summary>
    /// Free is value 0, so a zeroed record reads as Free.
    /// </summary>
    internal enum Type05LeafState : byte
    {
        Free, Pending, Playing
    }
}
