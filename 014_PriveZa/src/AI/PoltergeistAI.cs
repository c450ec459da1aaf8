/*
 * Holds the constants, tuning values and per-instance fields for a networked poltergeist enemy,
 * and manages its network spawn and despawn. The fields cover phasing, possession, lunges, lifts,
 * scrap throws, flight, reveals and haunting. Spawn resets the server-owned networked state and
 * then subscribes handlers to the networked variables. It also applies any possession or transit
 * value that is already set, and counts the instance in a static live total. Despawn reverses
 * this: it ends active routines, detaches the same handlers, restores presentation and releases
 * the live count last. The class also checks whether the animator is in one of its attack states
 * and reports possession timing from server time.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        /// <summary>
        /// Behaviour state ids. The sequence skips 3 and 4, so Possessing is 5 and Dead is 7;
        /// anything indexed by these values needs entries up to index 7.
        /// </summary>
        public const int StateRoaming    = 0;
        public const int StateStalking   = 1;
        public const int StatePhasing    = 2;
        public const int StatePossessing = 5;
        public const int StateFleeing    = 6;
        public const int StateDead       = 7;

        /// <summary>The behaviour states by name, indexing enemyBehaviourStates (3 and 4 are retired).</summary>
        public enum State
        {
            /// <summary>
            /// Tailing is an alias with the same value as Stalking (1). Converting State 1 to a
            /// name may produce either alias, so code should compare values rather than names.
            /// </summary>
            Roaming = StateRoaming, Stalking = StateStalking, Tailing = StateStalking, Phasing = StatePhasing,
            Possessing = StatePossessing, Fleeing = StateFleeing, Dead = StateDead
        }

        /// <summary>
        /// Transit.Mode values: 0 body local, 1 wall/underground travel, 2 hidden, 3 visible
        /// scripted move with colliders off.
        /// </summary>
        internal static class TransitMode
        {
            /// <summary>
            /// Kept as byte constants rather than an enum so they compare directly against the byte
            /// Mode field. Spawn tests the current value against None to decide whether to replay
            /// the transit handler.
            /// </summary>
            internal const byte None = 0, Wall = 1, Hidden = 2, Cross = 3;
        }

        [Header("Audio")]
        public AudioClip[]   attackWhooshClips;
        public AudioClip[]   attackImpactClips;
        public AudioClip[]   hurtClips;
        public AudioClip     deathClip;
        public AudioClip[]   throwWhooshClips;

        [Header("Rig")]
        public Transform attackOrigin;

        /// <summary>
        /// Speed limits for the observed-speed smoothing fields below, in units per second.
        /// </summary>
        const float MaxPlausibleSpeed = 25f;
        const float SpeedSmoothing    = 12f;

        float _loseTargetTimer;
        float _fleeTimer;

        float   _observedSpeed;
        Vector3 _lastSpeedSamplePosition;

        AudioSource _deathWailSource;
        bool _deathBodyRendered;
        AudioSource _swipeSource;
        AudioSource _phaseSource;
        AudioSource _howlSource;
        AudioSource _hurtSource;
        PassengerCueAudio _cueAudio;
        float _backpedalTimer;
        Material _dissipateMaterial;
        bool _deathPoofPlayed;
        bool _deathWailPlayed;
        int  _nextHitIndex;
        Transform _leftAttackHand;
        Transform _rightAttackHand;
        Vector3   _fleeAnchor;
        Vector3   _fleeThreat;
        bool _searchConfigured;

        const float PhaseChestHeight = 1.15f;
        const float WorldSfxMaxDistance = 30f;

        // ---------- phasing ----------
        const float PhaseVisualFadeSeconds   = 0.06f;
        const float PhaseEvaluateInterval    = 1f;

        float   _phaseCooldownTimer;
        float   _phaseEvaluateTimer;
        bool    _phaseActive;
        Vector3 _phaseEnd;
        Vector3 _prePhasePosition;
        bool    _moveTowardsDestinationBeforePhase;
        Coroutine _phaseRoutine;

        NavMeshPath _phasePath;
        /// <summary>
        /// Created on first access and reused afterwards, so repeated phase path queries do not
        /// allocate a new NavMeshPath each time.
        /// </summary>
        NavMeshPath PhasePath => _phasePath ?? (_phasePath = new NavMeshPath());

        float _phaseDiagnosticsTimer;
        float _phaseDiagBestRatio;
        float _phaseDiagBestRatioThreshold;
        float _phaseDiagBandMax;
        bool  _phaseDiagPending;

        /// <summary>
        /// Marks where real evaluation outcomes begin in PhaseReject's declared order.
        /// IsPhaseEvaluation compares by underlying value, so every member declared at or after
        /// NoTarget counts as an evaluation. Reordering PhaseReject changes this result.
        /// </summary>
        const PhaseReject FirstReal = PhaseReject.NoTarget;
        static bool IsPhaseEvaluation(PhaseReject reason) => reason >= FirstReal;

        // ---------- presentation ----------

        SkinnedMeshRenderer[] _bodyRenderers;
        Material[] _bodyMaterials;
        Material _phaseMaterialInstance;

        bool  _phaseVisualApplied;
        float _phaseVisualBlend;
        bool  _phasePresentationActive;
        bool  _animatorParamsCached;

        // ---------- possession ----------
        public const ulong NoPossessedPlayer = ulong.MaxValue;

        /// <summary>
        /// Set at spawn to the release point's current sequence before the change handler is
        /// attached. This lets later sequences be told apart from the one present at spawn.
        /// </summary>
        uint _appliedReleaseSequence;


        // ---------- puppet locomotion ----------
        const byte GaitHalted  = 0;
        const byte GaitWalk    = 1;
        const byte GaitSprint  = 2;

        PlayerControllerB _possessionVictim;
        Vector3 _possessionVictimLastPosition;
        const float PossessionTeleportDistance = 8f;

        /// <summary>
        /// Teleport listener and its subscription flag. Spawn subscribes on the server only, and
        /// despawn always calls the unsubscribe path.
        /// </summary>
        UnityAction<PlayerControllerB> _playerTeleportedListener;
        bool _teleportListenerSubscribed;

        const float TeammateGateCacheSeconds = 0.5f;
        PlayerControllerB _teammateGateVictim;
        float _teammateGateUntil;
        bool  _teammateGateReachable;

        bool _possessionExtensionGranted;
        float _nextPossessedAttackAt;

        Turret[]    _puppetTurrets;
        Landmine[]  _puppetMines;
        NavMeshPath _puppetPath;
        Vector3     _puppetProgressAnchor;
        float       _puppetProgressCheckedAt;
        int         _puppetStuckRewrites;

        // ---------- merge presentation ----------

        bool     _mergedRenderersHidden;
        bool     _mergedCollidersDisabled;
        Collider[] _mergedColliders;

        bool _mergeVfxActive;
        float _mergeVfxTimer;
        float _mergeVfxDuration;
        PlayerControllerB _mergeVfxVictim;
        Transform _visualRoot;
        Vector3 _visualRootRestLocalPosition;
        Vector3 _visualRootRestLocalScale;
        Quaternion _visualRootRestLocalRotation;
        bool _visualRootResolved;

        const float MergeVisorForward = 0.15f;
        float _emergeHoldTimer;
        bool _emergeFleePending;
        Vector3 _emergeFleeThreat;
        // ---------- recovery ----------

        bool _wasStunned;
        bool _agentStranded;
        const float AgentRecoverySampleRadius = 6f;

        /// <summary>
        /// Makes the static LiveCount change at most once per spawn. Spawn increments only when
        /// this is false, and ReleaseLiveCount decrements only when it is true.
        /// </summary>
        bool _countedLive;
        bool _legacyChaseStopApplied;
        // ---------- tactic ----------

        Tactic _tactic;
        float  _tacticTimer;
        Vector3 _tacticAnchor;
        bool    _tacticAnchorValid;

        /// <summary>
        /// Static, so one layer mask is shared by every poltergeist instance.
        /// </summary>
        static int  _geometryMask;

        const float TranslucentRevealAlpha = 0.4f;

        bool _possessionRefused;

        const float PuppetStopDistance          = 1.4f;
        const float PuppetWaypointMinDistance   = 1.8f;
        const float PuppetWaypointRewriteThreshold = 0.4f;
        const float PuppetProgressEpsilon       = 0.15f;
        const float PuppetProgressWindowSeconds = 1f;
        const int   PuppetMaxStuckRewrites      = 2;
        const float PuppetSprintHysteresis      = 1.5f;
        const float PuppetLookTargetRange       = 6f;
        const float PuppetLookEyeHeight         = 2.2f;
        const float PuppetLookRewriteThreshold  = 0.05f;

        const float PossessedAttackContactSeconds = 0.3f;
        const float PossessionReconcileIntervalSeconds = 0.5f;
        float _possessionReconcileTimer;
        static string _lastVerbosePossessionLine;

        // ---------- behavior director ----------

        const float DirectorSampleSeconds = 0.2f;
        /// <summary>
        /// Static, so these per-round counters are shared by every poltergeist instance, not
        /// tracked per enemy.
        /// </summary>
        static int _directorScrapThrowsThisRound;
        static int _directorLiftsThisRound;
        DirectorPhase _directorPhase;
        double  _directorPhaseStart;
        double  _directorSampleAt;
        RevealBeat _directorRevealBeat;
        float   _directorRevealBudget;
        float   _hauntWindowSeconds;
        HauntBeatCategory _hauntBeat;
        bool    _directorSawDive;
        bool    _directorLoneWorker;
        const double DirectorLoneCheckSeconds = 1.0;
        bool _contactLungePending;
        bool _hauntYieldedToContact;
        DirectorPhase _directorPeerPhase;
        HauntPhase    _directorPeerEscalation;

        // ---------- dive-in ----------

        const float DiveCrossFadeSeconds = 0.08f;
        const float DiveYawEaseDegreesPerSecond = 360f;
        const float DiveRoutePieceMeters = 12f;
        const float DiveRouteFloorDelta  = 0.8f;

        bool _diveActive;
        bool _diveCommitting;
        Vector3 _diveLaunch;
        PassengerLungeEndReason _diveRefusal;
        string _diveRefusalWhy;
        float _diveGateLogAt;
        float _diveDummyPickLogAt;
        float _diveDummyRefusedLogAt;
        int _diveSeenSequence;
        bool _diveAnimPlaying;
        bool _transitHidden;

        float _arrivalReadyAt;
        bool _phaseApproaching;
        PhasePlan _approachPlan;
        PhaseSource _approachSource;
        Vector3 _approachPoint;
        float _approachDeadline;

        NavMeshPath _encounterPath;

        PlayerControllerB _puppetTarget;
        float _puppetTargetUntil;
        float _puppetTargetCheckAt;
        float _puppetAttackHoldUntil;
        const float PuppetUnreachableBackoffSeconds = 2.5f;

        float _wallHazardsAt;

        const float ExtrasRescanSeconds = 5f;
        float _flickerReadyAt;
        float _lightsRefreshAt;

        // ---------- door slam scare ----------

        DoorLock[] _slamDoors;
        AnimatedObjectTrigger[] _slamDoorTriggers;
        bool _slamDoorsStale;
        float _slamDoorsScanAt;
        float _doorSlamReadyAt;
        Coroutine _doorSlamCoroutine;
        // ---------- flight ownership ----------

        const float FlightGroundRequestSeconds = 0.90000004f;

        const float FlightOffsetWriteEpsilon = 0.001f;

        float _flightGroundUntil;
        float _flightHitUntil;
        int   _flightCapVotes;
        float _flightProbeAt;
        Vector3 _flightProbedCorner;
        PassengerFlightMode _flightLoggedMode;
        float _flightRequestedSpeed;
        bool _flightSpeedShaped;
        bool _flightRamping;
        float _flightRampFrom;
        float _flightRampAt;

        const int FlightCapSampleCapacity = 13;

        string _passThroughName;
        string _passThroughLayer;
        static int _passThroughMask;
        bool _scrapPickupAwaitingGround;
        bool _approachAwaitingGround;
        bool  _flightBasesCaptured;
        Vector3 _flightOffsetLocal;
        float   _flightAppliedAltitude;
        float   _flightPresentedAltitude;

        // ---------- flight presentation ----------

        Quaternion _flightLean;
        bool  _flightTiltApplied;
        bool  _flightMotionSampled;
        float _flightLastYaw;
        float _flightYawRate;
        float _flightForwardSpeed;
        float _flightForwardAcceleration;

        Vector3 _ghostKnownVelocity;

        const int GhostRingAttempts = 16;

        int _ghostRecentCount;
        int _ghostRecentIndex;
        string _ghostPlanReason;

        GhostPattern _ghostLastPattern;

        const int AllFaceTiers = 7;
        const int RearSideTiers = 3;
        const int PassFaceTiers = 6;
        GhostPattern _ghostForcedPattern;

        const int GhostSurfaceRings = 3;
        const int GhostSurfaceProbesPerRing = 24;
        Vector3 _ghostSurfaceTarget;
        Vector3 _ghostSurfaceForward;

        const int GhostPassFaces = 12;
        const int GhostPassAttempts = 24;
        const int GhostPassMidpoints = 9;

        int _ghostPassProbeOffset;

        Coroutine _ghostRoutine;
        bool _ghostActive;
        bool _ghostMoveFailed;
        bool _ghostSavedMove;
        bool _ghostCompletedRoute;
        bool _ghostRepositionDue;
        uint _ghostId;
        uint _clawEpoch;
        ulong _ghostTargetId;
        GhostPattern _ghostPattern;
        GhostStage _ghostStage;
        string _ghostFailure;
        ClawStage _clawStage;

        const float GhostYawPublishDegrees = 8f;
        const float GhostYawPublishSeconds = 0.25f;
        const float BlockedRelocationSeconds = 4f;
        const float LiftHopMinMeters      = 3f;
        const float LiftHopMaxMeters      = 6f;
        const float ThrowHopMinMeters     = 5f;
        const float ThrowHopMaxMeters     = 10f;
        const int   ContactHopBearings    = 8;
        GhostPlan _ghostExecutingPlan;
        Vector3 _hauntAnchor;
        float   _hauntTravelEnd;
        float   _hauntMovedAt;
        string  _hauntDisengage;
        bool    _hauntLanded;
        bool    _hauntReconcealed;
        HauntBeatCategory _hauntDue;
        bool    _hauntPreferWatcher;
        bool _hauntBeatClaimed;
        bool _hauntBeatShown;
        bool _hauntThrowPending;

        const int HauntShadowProbes = 8;
        const float HauntDisengageSeconds        = 8f;
        const float HauntDisengageRetrySeconds   = 0.5f;
        const float GhostReplanSeconds           = 1.5f;
        float _hallwayCrossReportAt;
        bool  _hallwayCrossed;
        const float HallwayCrossReportSeconds = 5f;
        const string HallwayCrossNotDue = "disabled or target cooldown";

        ClutterClock _clutterClock;

        PassengerSoundStreak _soundStreak;
        int _soundStreakEncounter;

        const float ClutterLiftMeters               = 0.3f;
        RoundManager _ambientLightRound;
        Coroutine _ambientLightsOut;
        AudioSource _ambientGhostSource;
        AudioSource _ambientClutterSource;
        AudioSource _ambientVoice;
        Coroutine _ambientVoiceRoutine;
        Light _ambientHelmet;
        Coroutine _ambientPulse;

        // ---------- lift ----------

        const float LiftMinPeak                   = 0.05f;
        const float LiftFloorProbeRise            = 0.5f;
        const float LiftFloorProbeReach           = 1.5f;
        const float LiftRefusalLogSeconds         = 10f;
        const float ConcealedLiftMaxDistance      = 8f;
        const float LiftHiddenRestMeters          = 0.3f;

        const float LiftEntryVictimSampleMeters = 1f;
        const float LiftEntrySampleMeters       = 0.6f;
        const float LiftGroundSampleMeters      = 1f;

        const float LiftClipCrossFadeSeconds = 0.15f;

        bool _liftActive;
        bool _liftFallback;
        PlayerControllerB _liftVictim;
        double _liftPendingSince;
        float _liftCooldownUntil;
        float _liftGateLogAt;
        float _liftProbeLogAt;
        bool _liftAwaitingGround;
        Vector3 _liftStartFeet;
        float _liftStartPeak;
        float _liftStartClearance;
        Vector3 _liftEntry;
        bool _liftStartsConcealed;
        bool _liftEntryWarped;
        bool _liftOffMesh;
        bool _liftReleasing;
        bool _liftSavedMove;
        float _liftMemoryAt;
        int _liftPresentedId;
        int _liftSettledId;
        int _liftAfterimageId;
        int _liftConcealSeenId;
        PassengerLiftClips _liftClipsAvailable;
        bool               _liftClipsResolved;
        PassengerLiftClip  _liftClipPlaying;
        static PassengerLiftClipLog _liftClipLog;

        // ---------- ghost movement ----------

        static int _ghostPhysicalMask;
        static int _ghostFloorMask;
        static int _ghostEmergenceFloorMask;
        static int _ghostNativeSweepMask;
        static int _ghostVisibleTravelSweepMask;
        bool _ghostNavigating;
        Vector3 _nativeDestination;
        Vector3 _nativeProgressPosition;
        float _nativeProgressAt;
        float _nativeRepathAt;
        float _nativeSyncAt;
        float _nativeBlockedUntil;
        float _nativeAlternativeAt;
        float _nativeAlternativeUntil;
        int _nativeFailures;
        string _nativeBlocker;
        const float GhostHauntCooldownSeconds = 8f;
        const float GhostHauntRetrySeconds = 1f;

        float _ghostHauntReadyAt;
        float _explorationDecisionAt;
        GameObject[] _roamPointsSource;

        // ---------- lunge ----------

        const float LungeSkipLogSeconds = 10f;
        const float LungeSampleRadius = 1f;
        const float LungeReappearFloorDelta = 1.5f;
        const float LungeDoorProbeHeight = 1.2f;
        const float LungeFlightCrossFadeSeconds = 0.15f;
        const float LungeSwipePush = 8f;
        const float LungeSwipeLift = 2f;
        const float LungeMinPassMeters = 1f;

        const int RevealLungeRingAngles = 8;
        const int RevealLungeAttempts = 4;
        const float RevealLungeFloorDelta = 0.8f;

        static int _lungeDoorMask;

        bool _lungeActive;
        Coroutine _lungeRoutine;
        PlayerControllerB _lungeTarget;
        Vector3 _lungeTargetLastPosition;
        Vector3 _lungeStart;
        bool _lungeSavedMove;
        int _lungeId;
        PassengerLungeSettings _lungeSettings;
        PassengerLungePhase _lungePhase;
        double _lungePhaseStart;
        float _lungePhaseDuration;
        float _lungePublishedYaw;
        float _lungeYawPublishedAt;
        float _lungeCooldownUntil;
        bool  _lungeFromReveal;
        bool  _lungeReconcealing;
        bool  _lungeStartsHidden;
        bool  _lungeRoutineStarting;
        int _lungeSwipeCount;
        int _lungeSwipesDone;
        int _lungeHits;
        int _lungeDamageDealt;
        bool _lungeTargetTeleported;
        bool _lungeFlew;

        bool _lungePresenting;
        bool _lungeHidden;
        bool _lungeFlightAnimPlaying;
        int _lungePresentedId;
        PassengerLungePhase _lungePresentedPhase;
        PassengerLungeAnim _lungePresentedAnim;
        int _lungeAfterimageId;

        static int  _lungeFlightClipKnown;
        static float _lungeFlightHoldSeconds;

        MaterialPropertyBlock _lungeEyeBlock;
        Renderer _lungeEyeRenderer;
        float    _lungeEyeBaseStrength;
        float    _lungeEyeAppliedStrength;
        bool     _lungeEyeResolved;
        bool     _lungeEyeFlaring;

        float _screamOpenedAt;
        float _screamRevealAt;
        float _screamNearestDistance;
        float _screamNearestAngle;
        bool _screamNearestClear;
        bool _screamNearestCooling;
        float _ghostSolidUntil;

        float _investigateUntil;
        float _ambientTransferReadyAt;
        Vector3 _ghostKnownPosition;
        Vector3 _investigatePosition;

        Vector3 _explorationGoal;

        string _ghostRouteFailure;
        float _explorationResumeUntil;
        int _ghostRouteQueries;

        bool _possessedVoiceReported;
        bool _possessedVoiceStarted;
        bool _possessedVoiceRetracted;

        CapsuleCollider _ghostQueryBody;
        float _ghostEscapeUntil;
        float _ghostRecoveryProbeAt;
        Vector3 _ghostBlockedPosition;
        // ---------- reveal ----------

        int _ghostBadLandingIndex;
        RevealBeat _revealBeat;
        bool _revealDiveChecked;
        bool _revealDivePending;
        PossessionDivePlan _revealDivePlan;
        const float WatcherDoorSample = 1.5f;
        const float RevealFloorBand = 2f;
        bool _revealStandUnseen;
        const int WatcherBearings = 12;
        const float WatcherBearingStep = 30f;
        const float OverShoulderRadiusStep = 0.5f;
        const float OverShoulderBearingStep = 5f;
        const int OverShoulderRadiusSteps = 3;
        const int OverShoulderBearingSteps = 7;
        const float WatcherEdgePullBack = 0.5f;
        const int DoorwayRays = 9;
        const float DoorwayRayStep = 10f;
        const float ArmChestDrop = 0.5f;
        const float ArmPreferredForward = 0.75f;
        const float ArmPreferredLateral = 1.5f;
        const float DoorwayLandingReach = 0.9f;

        const float WatchCrossFadeSeconds = 0.15f;

        PassengerDissolveFx _revealDissolve;
        static bool _revealDissolveNoRenderersWarned;
        static bool _revealDissolveNoMaterialWarned;

        uint _afterimageGhostId;
        bool  _watchAnimPlaying;
        int   _watchStateKnown;
        PassengerWallArm _wallArm;
        PoltergeistWallDisturbance _wallArmFx;
        uint _wallArmSequence;
        bool _wallArmStarted;
        uint _stareSequence;

        // ---------- scrap throw ----------

        const float ScrapThrowAimHeight = 1.1f;

        const float ScrapThrowWallStandoff = 0.15f;
        const float ScrapThrowCarrierStandoff = 0.05f;

        const int   ScrapThrowMaxStepsPerFrame = 32;

        const float ScrapThrowMaxTargetSpeed = 10f;
        const float ScrapThrowTumbleDegreesPerSecond = 720f;
        const float ScrapThrowWhooshVolume = 1f;

        bool _scrapThrowActive;
        ScrapThrowStage _scrapThrowStage;
        double _scrapThrowReadyAt;
        GrabbableObject _scrapThrowItem;
        ulong _scrapThrowItemId;
        bool _scrapThrowReserved;
        Vector3 _scrapThrowNavPoint;
        double _scrapThrowApproachDeadline;
        PlayerControllerB _scrapThrowTarget;
        Vector3 _scrapThrowTargetSample;
        double _scrapThrowTargetSampleAt;
        Vector3 _scrapThrowTargetVelocity;
        int _scrapThrowStepsDone;
        bool _scrapThrowHitDone;
        NavMeshPath _scrapThrowPath;

        double _scrapThrowSearchAt;

        float _scrapThrowPathMeters;


        ScrapThrowMiss _scrapThrowMiss;
        ScrapThrowGate _scrapThrowMissGate;
        bool _scrapThrowMissFallback;
        GameObject _scrapCarrier;
        AudioSource _scrapWhooshSource;
        GrabbableObject _scrapAttachedItem;
        bool _scrapAttachedLost;
        ScrapPendingWork _scrapPending;
        ulong _scrapPendingItemId;

        bool _scrapCarrierFrozen;
        bool     _scrapCarrierHasLast;
        Vector3  _scrapCarrierLast;

        // ---------- suspension ----------

        float _suspensionPhase;
        bool  _suspensionPhaseInitialized;

        float _suspensionBlend;

        Vector3 _suspensionLastPosition;

        Vector3 _faceOffsetLocal;

        const float CeilingTravelForwardSpeed = 0.5f;

        float _ceilingLoweringFrom;
        float _ceilingLoweringTo;
        float _ceilingLoweringChangedAt;
        float _ceilingProbeAt;

        /// <summary>
        /// The only instance field here with an initializer, so it starts true on every new
        /// instance.
        /// </summary>
        bool _faceOffsetTargetFull = true;

        PassengerFaceOffset.CeilingRaycast _ceilingRaycast;

        PassengerFaceOffset.CeilingRaycast _ceilingTravelRaycast;

        static int _ceilingMask;

        static int _structuralCeilingMask;

        // ---------- passenger vertical state machine ----------

        uint _verticalAnimSequence;

        bool _verticalAnimEntered;
        float _verticalAnimStartedAt;

        int _verticalAnimState;

        int _verticalStatesMissing;
        float _ghostHiddenEnd;
        public AudioClip emergenceClip;
        public AudioClip vanishClip;
        uint _phaseAudioId;
        uint _playedPhaseAudioId;
        bool _phaseEmergenceAnnounced;

        const float JawClosedOpenness = 0.01f;

        float _jawOpenness;
        bool _jawPosed;

        AudioSource _lungeScreamSource;

        int _lungeScreamId;

        bool _lungeScreamLatched;

        WallPlan _wallPlan;
        float _wallDecisionAt;
        float _wallReadyAt;
        float _wallRoamReadyAt;
        float _wallFollowUntil;

        int _wallEntries;
        int _wallExits;
        int _wallRejected;
        int _wallReturns;
        string _breachReason;

        PoltergeistWallDisturbance _wallFxA;
        PoltergeistWallDisturbance _wallFxB;
        uint _wallFxSequence;

        // The live animator state, plus the state a crossfade is heading for:
        // between states AnimatorStateInfo still names the one being left, so a
        // startup check that only reads it misses a swing that fired on the
        // first frame of its state.
        bool InAttackAnimation()
        {
            // Without an active, enabled animator, the attack check simply reports false rather
            // than reading state info. Only layer 0 is examined.
            if (creatureAnimator == null || !creatureAnimator.isActiveAndEnabled)
                return false;

            if (IsAttackState(creatureAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash))
                return true;

            // During a crossfade, GetNextAnimatorStateInfo names the destination state. A swing
            // that has just been triggered is therefore detected before the current state switches
            // over.
            return creatureAnimator.IsInTransition(0)
                && IsAttackState(creatureAnimator.GetNextAnimatorStateInfo(0).fullPathHash);
        }

        /// <summary>
        /// Matches a full path hash against the three attack states. Any new attack state must be
        /// added here, or InAttackAnimation will not recognise it.
        /// </summary>
        static bool IsAttackState(int fullPathHash)
        {
            return fullPathHash == Attack1State || fullPathHash == Attack2State || fullPathHash == Attack3State;
        }

        NavMeshPath PuppetPath => _puppetPath ?? (_puppetPath = new NavMeshPath());

        /// <summary>
        /// These read-only accessors expose the current networked puppet and possession values to
        /// other classes in the assembly.
        /// </summary>
        internal Vector3 PuppetWaypoint => _puppetWaypoint.Value;
        internal bool PuppetWalking => _puppetGait.Value != GaitHalted;
        internal bool PuppetSprinting => _puppetGait.Value == GaitSprint;
        internal Vector3 PuppetLookPoint => _puppetLookPoint.Value;
        internal ulong PossessedPlayerClientId => _possessedClientId.Value;

        /// <summary>
        /// Seconds left in the current possession: the networked end time minus the current server
        /// time. For example, an end time of 130.5 at server time 120 gives 10.5. The result goes
        /// negative once the end time has passed.
        /// </summary>
        internal float PossessionSecondsRemaining
        {
            get
            {
                try
                {
                    // With no possessed player, this returns 0 without reading the end time.
                    if (_possessedClientId.Value == NoPossessedPlayer) return 0f;
                    return (float)(_possessionEndTime.Value - NetworkManager.ServerTime.Time);
                }
                catch
                {
                    // If reading the networked values or server time throws, this returns -999 as
                    // an out-of-range marker instead of propagating the exception.
                    return -999f;
                }
            }
        }

        internal double PossessionStartServerTime => _possessionStartTime.Value;

        /// <summary>
        /// Reports elapsed possession time through the scene policy, using the singleton's server
        /// time. When there is no NetworkManager or it is not listening, it reports false with
        /// elapsed set to 0.
        /// </summary>
        internal bool TryGetPossessionElapsed(out double elapsed)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                elapsed = 0d;
                return false;
            }
            return PassengerPossessionScenePolicy.TryPossessionElapsed(
                manager.ServerTime.Time, PossessionStartServerTime, out elapsed);
        }

        internal PassengerCueAudio CueAudio => _cueAudio;

        /// <summary>
        /// Can be null. Spawn checks it before reading FaceHeight and falls back to 2.3.
        /// </summary>
        static PoltergeistConfig Cfg => Plugin.ModConfig;

        /// <summary>
        /// True only when the agent exists, is enabled and is placed on the NavMesh. These three
        /// conditions are needed before NavMeshAgent navigation calls will work.
        /// </summary>
        bool AgentReady => agent != null && agent.enabled && agent.isOnNavMesh;

        internal static int LiveCount { get; private set; }

        void ReleaseLiveCount()
        {
            if (!_countedLive) return;
            _countedLive = false;
            // Clamped so the shared count never goes below zero, even if decrements and increments
            // get out of step.
            LiveCount = Mathf.Max(0, LiveCount - 1);
        }

        public override void OnNetworkSpawn()
        {
            // Base spawn runs first, so the inherited enemy setup is in place before this class
            // changes state or subscribes handlers.
            base.OnNetworkSpawn();
            if (_cueAudio == null) _cueAudio = GetComponent<PassengerCueAudio>();

            if (!_countedLive)
            {
                _countedLive = true;
                LiveCount++;
            }

            // The server writes the face height once per spawn. The configured value, or 2.3 when
            // there is no config, is clamped before it is published to clients.
            if (IsServer) _faceHeight.Value = PassengerFaceOffset.ClampFaceHeight(
                Cfg != null ? Cfg.FaceHeight.Value : 2.3f);

            // Clear any flight-owned fields left from a previous life.
            if (IsServer)
            {
                // Reads whatever flight value is still in the networked variable and converts it
                // to a curve. It then publishes the cleared form of that curve at the current
                // flight clock.
                var ClearedFlight = _flightNet.Value;
                PassengerFlightCurve Cleared = ClearedFlight.ToCurve();
                PublishFlight(PassengerFlightPolicy.Cleared(in Cleared, FlightClock));
            }

            // Lunge, lift and director state is reset only on the server, which owns those values.
            // Ambient haunt state is reset locally on every peer.
            if (IsServer) ResetLungeOnServerSpawn();
            if (IsServer) ResetLiftOnServerSpawn();
            if (IsServer) ResetDirectorOnServerSpawn();
            ResetAmbientHauntState();

            SeedPossessionImpactEvent();
            // Only the server listens for player teleports. Despawn calls the unsubscribe path
            // regardless, using the subscription flag.
            if (IsServer) SubscribeTeleportEvent();
            CloseJaw();

            // Resets per-life presentation state so a respawned instance does not carry a previous
            // life's stare sequence, hurt cue timing or death effects.
            _stareSequence = 0;
            _lastHurtCueAt = float.NegativeInfinity;
            _lastHurtVariant = -1;
            _deathPoofPlayed = false;
            _deathWailPlayed = false;
            _deathBodyRendered = false;

            // Value-change callbacks fire only for later changes. A transit mode already set when
            // this peer spawns is therefore applied by calling the handler directly, with a
            // default old value.
            _transit.OnValueChanged += OnTransitChanged;
            if (_transit.Value.Mode != TransitMode.None) OnTransitChanged(default, _transit.Value);

            SubscribeScrapThrow();
            SubscribeLift();

            // Captures the current release sequence before subscribing, so the handler sees only
            // changes made after spawn.
            _appliedReleaseSequence = _releasePoint.Value.Sequence;
            _releasePoint.OnValueChanged     += OnReleasePointChanged;
            _possessedClientId.OnValueChanged += OnPossessedClientIdChanged;
            SubscribePossessedVoice();
            _possessedAttackSwings.OnValueChanged += OnPossessedAttackSwingsChanged;

            // Applies the current possession as a transition from nobody. A player already
            // possessed at spawn then gets the same local setup as one possessed later. The false
            // flag is passed through to the apply routine.
            ApplyPossessedClientIdLocal(NoPossessedPlayer, _possessedClientId.Value, false);
        }

        public override void OnNetworkDespawn()
        {
            // Active scrap throws, lifts and lunges are aborted with a Despawned reason, and their
            // local state is torn down, before any handlers are detached.
            AbortScrapThrow(ScrapThrowAbortReason.Despawned);
            TeardownScrapThrowLocal("despawned");
            EndLift(PassengerLiftEndReason.Despawned);
            TeardownLiftLocal("despawned");
            AbortLunge(PassengerLungeEndReason.Despawned);
            EndLungePresentation();
            UnsubscribeTeleportEvent();
            AbortPhase();
            StopRevealPresentation();
            CloseScreamWindow("despawned");
            DirectorOnDespawn();
            ReleaseReservation();

            // Unsubscribes every handler added in OnNetworkSpawn, so a despawned instance no
            // longer reacts to networked value changes.
            _transit.OnValueChanged -= OnTransitChanged;
            // Clears the transit-hidden state after detaching the transit handler, so a later
            // transit change cannot hide the body again.
            SetTransitHidden(false);
            _possessedClientId.OnValueChanged -= OnPossessedClientIdChanged;
            UnsubscribePossessedVoice();
            _releasePoint.OnValueChanged -= OnReleasePointChanged;
            _possessedAttackSwings.OnValueChanged -= OnPossessedAttackSwingsChanged;
            // Releases the local possession lock for whichever client id is still recorded. When
            // nobody is possessed, that is the NoPossessedPlayer sentinel.
            ReleasePossessionLockLocal(_possessedClientId.Value);

            _deathBodyRendered = false;
            // Flight bases are restored and presentation audio stopped before the death effect.
            // The death poof plays only when the enemy was killed, not on an ordinary despawn.
            RestoreFlightBases();
            StopPresentationAudio();
            if (isEnemyDead) PlayDeathPoof();

            base.OnNetworkDespawn();
            // The live count is released after base despawn, as the final step.
            ReleaseLiveCount();
        }
    }
}
