/*
 * Controls a custom enemy built on EnemyAI. Awake and Start resolve scene references and set up
 * the nav agent, colliders, visuals, animator and looping audio, and only the server starts a
 * roaming search. Update runs a fixed per-frame order: ownership and the base update, then
 * execution ticks, then either a death teardown that returns early or a chain of perception,
 * encounter, peek, stance, locomotion, animation, audio, replication and head-posture ticks.
 * OnNetworkSpawn has the server copy its own state fields into network variables, and every peer
 * resets its local presentation state. The properties that read state return the server's field on
 * the server and the replicated network value on clients.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace SyroLix
{
    /// <summary>
    /// The Hushdoll's server-owned encounter controller.
    /// </summary>
    public sealed partial class CreepyDollAI : EnemyAI
    {
        public const int StateIdle = 0;
        public const int StateMoving = 1;

        private const float IdleBeatVolume = 0.4f;
        private const int IdleBeatMinimumSteps = 5;
        private const int IdleBeatMaximumSteps = 9;
        private const float MinimumAcceleration = 22.5f;
        private const float MinimumAngularSpeed = 120f;
        private const float MinimumGazeRange = 80f;
        private const float NavigationRadius = 0.5f;
        private const float NavigationHeight = 2f;
        private const float NavigationStoppingDistance = 0.6f;
        private const float HeadFocusHeardSeconds = 4.5f;
        private const float HeadTrackingAimDeadZoneDegrees = 0.35f;
        private const float NoisePlayerMatchRadius = 4f;
        private const float VoiceHearingMinimumAmplitude = 0.02f;
        private const float OccludedHearingRangeFraction = 0.5f;
        private const float NeckPitchShare = 0.38f;
        private const float IdleSoundMinDistance = 2f;
        private const float IdleSoundMaxDistance = 30f;
        private const float CreatureAudioSpread = 40f;
        private const float ClawHeadFocusRefreshSeconds = 0.08f;
        private const float PursuitLostSeconds = 12f;
        private const float SearchVocalIntervalSeconds = 4f;
        private const float SearchScanSpeedMultiplier = 2f;
        private const float SearchScanHoldScale = 0.5f;
        private const float InvestigateTravelTimeoutSeconds = 12f;
        private const float InvestigateArriveRadius = 1.6f;
        private const float InvestigateLookHoldSeconds = 5f;
        private const float SearchLingerSeconds = 30f;
        private const int MinLingerSearchNodes = 4;
        private const float SpotConfirmHysteresisDegrees = 8f;
        private const float SpotConfirmRangeHysteresis = 1.15f;
        private const float NoiseAcceptCooldownSeconds = 1.75f;
        private const float NoiseMinimumLoudness = 0.3f;
        private const float NoiseMinimumPerceivedLoudness = 0.04f;
        private const float SightFocusOcclusionGraceSeconds = 0.4f;
        private const float ObservationHoldSeconds = 4.5f;
        private const float ObservationPlantMaximumSeconds = 4.5f;
        private const float ObservationReplantCooldownSeconds = 10f;
        private const float DoorwayDuckCastRadius = 0.13f;
        private const float DoorwayDuckChestProbeHeight = 0.95f;
        private const float DoorwayDuckMinimumClearanceHeight = 1.25f;
        private const float DoorwayDuckMinimumLocomotionSpeed = 0.06f;
        private const float DoorwayLintelProbeInset = 0.21f;
        private const float HeadPostureSyncStepDegrees = 1.5f;
        private const float GazeAuthorityBlendPerSecond = 8f;
        private const float NeckRollShare = 0.3f;

        private const double IdleScanEpochCellSeconds = 60.0;
        private const long IdleScanBeatsPerCell = 128L;
        private const float IdleScanGlanceHoldMinSeconds = 0.6f;
        private const float IdleScanGlanceHoldMaxSeconds = 1.2f;
        private const float IdleScanDownwardPitchDegrees = 4f;
        private const float StandingHeadHeightDecayPerSecond = 0.15f;
        private const float FootstepGainCeiling = 64f;
        private const float FolleyGainQuietClip = 5.6f;
        private const string FolleyQuietClipName = "folley02";
        public Transform attackOrigin;
        public AudioSource stepAudioSource;
        public AudioSource idleAudioSource;
        public AudioSource constantAudioSource;
        public AudioClip idleBeatClip;
        public AudioClip constantClip;
        public AudioClip killClip;
        public AudioClip headSnapClip;

        /// <summary>
        /// Reflection flags for looking up instance members whether public or not, used with the
        /// cached voice field below.
        /// </summary>
        private const BindingFlags VoiceMemberFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Static, so one lookup result is shared by every instance of this enemy.
        /// </summary>
        private static FieldInfo _voicePlayerStateField;
        /// <summary>
        /// Kept apart from the field so that a lookup which finds nothing can be recorded as done,
        /// instead of being treated as never tried.
        /// </summary>
        private static bool _voicePlayerStateFieldResolved;

        /// <summary>
        /// Starts at Roam. OnNetworkSpawn sets Roam again on the server and stamps the entered
        /// time.
        /// </summary>
        private EncounterState _encounterState = EncounterState.Roam;
        private float _encounterStateEnteredTime;
        private float _nextSearchVocalTime;
        private bool _serverPendingDetected;
        private Vector3 _serverStimulusPoint = Vector3.zero;
        private WatchedDebounce _serverWatched;
        private ContactMotionSample[] _serverPlayerMotion;

        // The StartOfRound currently subscribed for teleport events; null while unsubscribed.
        private StartOfRound _serverTeleportEventSource;
        /// <summary>
        /// Created with the instance and cleared both on network spawn and on every dead frame in
        /// Update.
        /// </summary>
        private StanceRampClock _serverStanceRamp = new StanceRampClock();

        private PlayerControllerB _serverPursuitPlayer;
        private float _serverPursuitLastVisibleTime;
        private float _serverPursuitAcquiredTime;
        private Vector3 _serverPursuitLastSeenPosition = Vector3.zero;
        private bool _hasServerPursuitLastSeen;
        private bool _serverInvestigating;
        private bool _serverInvestigateLooking;
        private Vector3 _serverInvestigatePoint = Vector3.zero;
        private float _serverInvestigateStartedTime;
        private float _serverInvestigateLookUntilTime;
        private bool _serverInvestigateLingering;
        private float _serverInvestigateLingerUntilTime;

        private GameObject _roamLegNode;
        private int _roamLegPass;
        private float _roamLegStartTime;
        private float _roamLegStartDistance;
        private const float NavigationRefreshSeconds = 0.25f;
        private NavMeshPath _serverNavigationPath;
        private HushdollProgressMonitor _serverNavigationProgress;
        private ServerNavigationOwner _serverNavigationOwner = ServerNavigationOwner.None;
        private EncounterState _serverNavigationEncounterState = EncounterState.Roam;
        /// <summary>
        /// Starts at -1, which Time.time can never equal, so no real state-entry time matches it
        /// before the first assignment.
        /// </summary>
        private float _serverNavigationStateEnteredTime = -1f;
        private float _serverNavigationOwnerStartedTime;
        private byte _serverNavigationExecutionSerial;
        private float _nextServerNavigationRefreshTime;
        private Vector3 _serverNavigationRepathTarget;
        private bool _serverNavigationRepathActive;
        private float _serverNavigationRecoveryUntilTime;
        private bool _hasServerNavigationDestination;
        private bool _isClawing;
        private bool _serverClawCrouchRefusalLogged;
        private bool _serverStandingToClaw;
        private bool _serverSlashPresentationOpen;
        private int _serverSlashSequence;
        private float _serverSlashLatchedTime;
        private float _serverSlashLatchLimitSeconds;
        private Coroutine _serverClawRoutine;
        private bool _audioParityApplied;
        /// <summary>
        /// Static, so every instance shares one rolloff curve.
        /// </summary>
        private static AnimationCurve _footstepRolloffCurve;

        private const string StunSparkName = "StunSpark";
        private ParticleSystem _stunSpark;
        private bool _stunSparkMissingLogged;

        private UnityEngine.Renderer[] _eyeGlowRenderers;
        private int[] _eyeGlowSlots;
        private UnityEngine.Color _eyeGlowBaseColor;
        private bool _eyeGlowDedicated;
        private MaterialPropertyBlock _eyeGlowBlock;

        private AudioSource _constantLoopConfiguredSource;
        private AudioSource _idleAudioConfiguredSource;

        private float _nextContactTime;

        private bool _serverObservationFromNoise;

        private float _serverObservationUntilTime;

        private float _serverGazeContactSeconds;
        private float _serverGazeLastContactTime;
        private bool _serverGazeGraceLogged;
        private bool _serverSpotConfirmed;
        private int _serverSpotConfirmEpoch;
        private Vector3 _serverNoiseStimulusPoint = Vector3.zero;

        private float _serverSightLastSeenTime;

        private float _nextNoiseAcceptTime;
        private float _nextVoiceAcceptTime;
        private float _nextMovementDiagnosticTime;

        private bool _headTrackingReferencesResolved;
        private Transform _headBone;
        private Transform _neckBone;
        private Transform _lowerSpineBone;
        private Transform _upperSpineBone;
        private Transform _hipBone;
        private float _headFocusUntilTime;
        private float _headBodyFollowAllowedTime;
        private bool _serverPendingForceSnap;
        private HushdollPerception.HeadAimState _headAim;
        private float _headAimRollDegrees;
        private float _headAimRollVelocity;
        private float _headAimBodyYawDegrees;
        private bool _headAimInitialized;
        private float _headAimTargetYawDegrees;
        private bool _headAimHasLookTarget;

        /// <summary>
        /// Starts at -1 and is paired with the primed flag, which OnNetworkSpawn clears on every
        /// peer.
        /// </summary>
        private int _localSeenSnapEpoch = -1;
        private bool _localSnapEpochPrimed;
        private bool _hasHeadChainRestPose;
        private float _gazeAuthorityWeight;
        private Animator _ticGazeAnimator;
        private bool _hasHeadTicRest;
        private bool _hasNeckTicRest;
        private bool _ticRestReadDone;

        /// <summary>
        /// Assigned in Start to the base class's updatePositionThreshold before base.Start runs.
        /// </summary>
        private const float NetworkPositionSyncThreshold = 0.05f;
        /// <summary>
        /// Assigned in Start to the base class's syncMovementSpeed before base.Start runs.
        /// </summary>
        private const float NetworkPositionSmoothSeconds = 0.25f;
        private bool _networkDespawning;

        private const byte LookKindNone = 0;
        private const byte LookKindPlayer = 1;
        private const byte LookKindPoint = 2;

        private HushdollPeekState _serverPeekState;
        private float _serverPeekPhaseStartTime;
        private float _serverPeekHoldSeconds;
        private Vector3 _serverPeekStopPoint;
        private Vector3 _serverPeekAxis;
        private Vector3 _serverPeekEyePoint;
        private Vector3 _serverPeekLineDirection;
        private float _serverPeekSightLostSeconds;
        private float _serverPeekCrouchAmount;
        private float _serverPeekLeanMeters;
        private float _serverPeekApertureHeight;
        private float _serverPeekApertureWidth;
        private bool _serverPeekIsWallEdge;
        private DoorLock _serverPeekDoor;
        private AnimatedObjectTrigger _serverPeekDoorTrigger;
        private float _serverPeekCooldownUntilTime;
        private Vector3 _serverLastPeekOpening;
        private float _serverLastPeekOpeningUntilTime;
        private int _serverPeekRefusalLoggedCount;
        private bool _serverPeekSearchRefusalLogged;
        private float _peekFitRequiredDrop;
        private float _peekFitThrowClear;
        private float _peekFitWantedLean;
        private float _peekFitHeadClear;
        private float _peekFitChestClear;
        private bool _peekCastSaturated;
        private float _peekLeanPitchDegrees;
        private float _peekLeanRollDegrees;
        private float _nextHeadPostureMeasureTime;
        private float _serverDoorwayCrouchAmount;
        private bool _serverDuckActive;
        private float _serverRequiredDoorwayDropMeters;
        private bool _serverDuckHoldActive;
        private float _serverDuckHoldDropMeters;
        private float _serverDuckHoldApertureHeight;
        private Vector3 _serverDuckLowestOverheadPoint;
        private Vector3 _serverDuckLowestOverheadAxis;
        private Collider _serverDuckHoldCollider;
        private float _serverDuckHoldAheadMeters;
        private float _serverDuckHoldFloorOffset;
        private bool _serverDuckHoldFromFootprint;
        private long _idleScanBeatIndex;
        private long _idleScanCell;
        private long _idleScanBeatStep;
        private double _idleScanBeatStartTime;
        private double _idleScanBeatEndTime;
        private bool _hasIdleScanCursor;
        private bool _idleScanActive;
        private bool _footfallLastLow;

        private Transform _visualRoot;
        private float _localCrouchAmount;
        private CapsuleCollider _upperBodyCollider;
        private bool _crouchCapHeadLogged;
        private bool _localCrouchWasAtCap;

        private float _standingHeadHeight;
        private bool _hasStandingHeadHeight;
        private bool _standingHeadHeightIsBoundsSeed;
        private BodyRestPose _bodyRest;
        private bool _hasBodyRest;
        private bool _bodyRestLogged;
        private int _bodyRestAccumulatedFrames;
        private Vector3 _bodyRestAccumulatedLower;
        private Vector3 _bodyRestAccumulatedUpper;
        private Vector3 _bodyRestAccumulatedNeck;
        private Vector3 _bodyRestAccumulatedHead;
        private bool _bodyRestAccumulatedHasLowerSpine;
        private bool _bodyRestAccumulatedHasUpperSpine;

        private bool _serverObservationPlanted;
        private float _serverObservationPlantStartTime;
        private float _serverObservationPlantAlignedTime;
        private bool _serverObservationPlantSpent;

        private bool _loggedRuntimeDiagnostics;
        private float _nextHeadDiagnosticTime;

        private float _nextRoamDiagnosticTime;
        private string _lastHeadStateLogLine;
        private float _nextHeadStateLogTime;
        private bool _loggedEyeOrigin;
        private bool _serverBodyTurnInProgress;

        private int _footfallFootContacts;
        private int _footfallHandContacts;
        private float _nextFootfallDiagnosticTime;
        private static bool _audioRoutingLogged;

        private const float BodyProbeLowHeight = 0.5f;

        private const int GazeAngleProbePointCount = 2;

        private const float PeekWallEdgeMinimumLateralMeters = 0.25f;
        // Mirrors DoorLock.Awake's triggerMask.
        private const int PeekDoorLayerMask = 576;

        private const string DarknessLogPrefix = "[CreepyDollAI][dark] ";
        /// <summary>
        /// Created with the instance. ResetServerDarkness runs on spawn and
        /// ClearServerDarknessOnDeath runs on dead frames.
        /// </summary>
        private DarknessHysteresis _serverDarkness = new DarknessHysteresis();
        private float _serverDarkNextEvaluationTime;
        private float _serverDarkNextItemRefreshTime;
        private BreakerBox _serverDarkBreaker;
        private bool _serverDarkObservedHasBreaker;
        private bool _serverDarkObservedBreakerOn;
        private bool _serverDarkObservedPowerOffPermanently;
        private Vector3 _serverDarkChest;
        private Vector3 _serverDarkHead;
        private DarknessRayTest _serverDarkRayTest;

        private const string ExecutionLogPrefix = "[CreepyDollAI][combat] ";
        private const string ExecutionAbortStunned = "stunned";
        private const string ExecutionAbortVictimDead = "victim-dead";
        private const string ExecutionAbortVictimGone = "victim-gone";
        private const string ExecutionAbortCancel = "cancel";
        private const string ExecutionAbortDespawn = "despawn";
        private const float ExecutionMoveMetresPerSecond = 8f;
        private const float ExecutionTurnDegreesPerSecond = 720f;
        private const float ExecutionAbortCrossfadeSeconds = 0.25f;
        private const float ExecutionGazeSampleSeconds = 0.1f;
        private const float ExecutionAnchorSampleRadius = 2f;
        private const float ExecutionVictimSkinMeters = 0.05f;
        private const float ExecutionVictimFeetClearanceMeters = 0.3f;
        private const float ExecutionEndToleranceSeconds = 0.25f;
        private HushdollExecutionState _serverExecution;
        private byte _serverExecutionSerial;
        private float _serverExecutionStartTime;
        private bool _serverExecutionStartLow;
        private bool _serverExecutionAgentFrozen;
        private bool _serverExecutionAgentWasStopped;
        private ServerExecutionAnchorProbe _serverAnchorProbe;
        private string _serverAnchorRefusal;
        private bool _localExecutionPrimed;
        private byte _localExecutionSerial;
        private bool _localExecutionPresenting;
        private HushdollExecutionState _localExecution;
        private ExecutionAlignment _localExecutionAlignment;
        private Vector3 _localExecutionPresentedAnchor;
        private bool _localExecutionVictimPeerAnchor;
        private PlayerControllerB _localExecutionVictim;
        private bool _localExecutionVictimFlagsSet;
        private bool _localExecutionLateJoin;
        private bool _localExecutionSnapPending;
        private bool _localExecutionAnimatorPending;
        private bool _localExecutionKillSoundPlayed;
        private float _localExecutionClockStart;
        private float _localExecutionNextGazeSample;
        private Vector3 _localExecutionFocusPoint;
        private bool _localExecutionHasFocusPoint;
        private HushdollVictimHold _victimHold;
        /// <summary>
        /// Follows the same resolve-once pattern as the voice field: a static cache plus a flag
        /// that records a completed lookup.
        /// </summary>
        private static FieldInfo _targetYRotationField;
        private static bool _targetYRotationFieldResolved;

        private const string UpperBodyLayerName = "UpperBody";
        private static bool _loggedAnimatorContract;
        private float _serverFacingTargetYawDegrees;
        private int _animatorContractPresence;
        private bool _localLocomotionApplied;
        private byte _localAppliedTurnSerial;
        private float _localAnimatorSpeed;
        private LocomotionFamily _localLocomotionFamily;

        private const string SirenSongObjectName = "SirenSong";
        private const float SirenSongSourceHeight = 2f;
        /// <summary>
        /// Cleared on server spawn. Its Replica is packed into the encounter-state network value
        /// together with the state.
        /// </summary>
        private SirenSongSchedule _serverSirenSong = new SirenSongSchedule();
        private AudioSource _sirenSongSource;
        private SirenSongListener _sirenSongListener;

        private const float StareDownHumFadeSeconds = 0.3f;
        private const float StareDownClatterVolume = 0.245f;
        private const float StareDownRatchetVolume = 0.9f;
        private const float StareDownClatterReferenceSpeed = 6f;
        private const float StareDownClatterPitchMinimum = 0.75f;
        private const float StareDownClatterPitchMaximum = 1.35f;
        private const float StareDownHumSourceHeight = 2f;
        private const float StareDownClatterSourceHeight = 0.2f;
        private const string ServoWhineObjectName = "ServoWhine";
        private const float ServoWhineSourceHeight = 2f;
        private AudioSource _stareDownHumSource;
        private AudioSource _stareDownClatterSource;
        private AudioSource _servoWhineSource;
        private float _stareDownHumLevel;
        private EncounterState _stareDownObservedState;
        private bool _stareDownStateObserved;

        private HushdollWalkTics _serverWalkTics = new HushdollWalkTics();
        private ParticleSystem _walkTicSparks;
        private bool _walkTicSparksResolved;
        private int _walkTicTriggerPresence;

        private const int TicGlitchSirenSlot = 0;
        private const int TicGlitchHumSlot = 1;
        private const int TicGlitchClatterSlot = 2;
        private const int TicGlitchServoSlot = 3;
        private const int TicGlitchStaticSlot = 4;
        /// <summary>
        /// Must equal the number of slot indices above (0 through 4). Adding a slot means raising
        /// this count.
        /// </summary>
        private const int TicGlitchSlotCount = 5;
        private HushdollTicGlitch _ticGlitch;
        private bool _ticGlitchFailureRestoreLogged;

        /// <summary>
        /// Uses local config until the object is spawned and the host has published its settings.
        /// After that it returns the sanitized network copy, so a client whose own config differs
        /// still reads the host's values. Each read builds a fresh value from one of these two
        /// sources.
        /// </summary>
        private HushdollSharedSettings SharedSettings {
            get {
                // Published is set to true only by the server in OnNetworkSpawn. An unpublished
                // network value therefore means no host settings have arrived yet.
                if (!IsSpawned || !_networkSharedSettings.Value.Published) {
                    return HushdollSharedSettings.FromLocalConfig();
                }
                return _networkSharedSettings.Value.Sanitized();
            }
        }

        /// <summary>
        /// The server reads its own field directly. Clients unpack the state from the packed value
        /// that also carries the siren-song replica.
        /// </summary>
        private EncounterState ReplicatedEncounterState {
            get {
                return IsServer ? _encounterState : HushdollSirenSong.UnpackState(_networkEncounterState.Value);
            }
        }

        /// <summary>
        /// The server reads its working look target, and clients read the copy replicated from it.
        /// </summary>
        private HushdollLookTarget CurrentLookTarget {
            get {
                return IsServer ? _serverLookTarget : _networkLookTarget.Value;
            }
        }

        /// <summary>
        /// The server reads its working peek state, and clients read the replicated copy.
        /// </summary>
        private HushdollPeekState CurrentPeekState {
            get {
                return IsServer ? _serverPeekState : _networkPeekState.Value;
            }
        }

        /// <summary>
        /// Casts the raw phase number to PeekPhase, so it reads the server field only.
        /// </summary>
        private PeekPhase ServerPeekPhase {
            get {
                return (PeekPhase)_serverPeekState.Phase;
            }
        }

        /// <summary>
        /// Compares the raw phase number with 0, so it depends on how PeekPhase values are
        /// numbered.
        /// </summary>
        private bool ServerPeekActive {
            get {
                return _serverPeekState.Phase != 0;
            }
        }

        /// <summary>
        /// Compares the raw phase number with 2, so it depends on how PeekPhase values are
        /// numbered.
        /// </summary>
        private bool ServerPeekLeaning {
            get {
                return _serverPeekState.Phase == 2;
            }
        }

        /// <summary>
        /// Routed through SharedSettings, so clients get the host's published value after spawn.
        /// </summary>
        private float WalkSpeedMin {
            get {
                return SharedSettings.WalkSpeedMin;
            }
        }

        private HushdollSpeedRamps SpeedRamps {
            get {
                return SharedSettings.SpeedRamps;
            }
        }

        private float CatchBackAngle {
            get {
                return SharedSettings.CatchBackAngle;
            }
        }

        /// <summary>
        /// Returns the larger of the floor and a literal. Both are 22.5, so the result is 22.5. A
        /// literal above the floor would change the result, and one below it would have no effect.
        /// </summary>
        private float Acceleration {
            get {
                return Mathf.Max(MinimumAcceleration, 22.5f);
            }
        }

        /// <summary>
        /// Returns max(120, 150) = 150. The floor only matters if the literal drops below 120.
        /// </summary>
        private float AngularSpeed {
            get {
                return Mathf.Max(MinimumAngularSpeed, 150f);
            }
        }

        /// <summary>
        /// Getters from here down return fixed values unless they read Plugin.ModConfig, Plugin
        /// flags or SharedSettings.
        /// </summary>
        private float GazeHalfAngleDegrees {
            get {
                return 18f;
            }
        }

        private float CloseRangeGazeHalfAngleDegrees {
            get {
                return 40f;
            }
        }

        private bool HeadTrackingEnabled {
            get {
                return true;
            }
        }

        /// <summary>
        /// Returns max(80, 80) = 80. This value also caps the configured sight and pursuit ranges
        /// below.
        /// </summary>
        private float HeadTrackingRange {
            get {
                return Mathf.Max(MinimumGazeRange, 80f);
            }
        }

        private float HeadSightRange {
            get {
                // Falls back to 32 when the config object or its entry is null.
                float sightRange = Plugin.ModConfig?.SightRange?.Value ?? 32f;
                // Clamped to between 2 and HeadTrackingRange (80). For example, a configured 100
                // gives 80 and a configured 1 gives 2.
                return Mathf.Clamp(sightRange, 2f, HeadTrackingRange);
            }
        }

        private float HeadHearingRange {
            get {
                // Falls back to 20 when the config object or its entry is missing.
                float hearingRange = Plugin.ModConfig?.HearingRange?.Value ?? 20f;
                // Clamped to between 4 and 80. For example, 2 becomes 4.
                return Mathf.Clamp(hearingRange, 4f, 80f);
            }
        }

        private float HeadVisionConeDegrees {
            get {
                return 55f;
            }
        }

        private float HeadProximityAwareness {
            get {
                return 3f;
            }
        }

        private float HeadRearAwarenessRange {
            get {
                return 4.5f;
            }
        }

        private float HeadSightHoldSeconds {
            get {
                return 3.5f;
            }
        }

        private float HeadRearTurnDelaySeconds {
            get {
                return 1.2f;
            }
        }

        private float SpotConfirmSeconds {
            get {
                return 0.8f;
            }
        }

        private float SpotConfirmGraceSeconds {
            get {
                return 0.6f;
            }
        }

        private float HeadRearRegionDegrees {
            get {
                return 78f;
            }
        }

        private float HeadPitchUpLimitDegrees {
            get {
                return 47f;
            }
        }

        private float HeadPitchDownLimitDegrees {
            get {
                return 75f;
            }
        }

        private float HeadTrackSpeed {
            get {
                return 240f;
            }
        }

        private float HeadBodyFollowDelay {
            get {
                return 3f;
            }
        }

        private float HeadBodyFollowSpeed {
            get {
                return 60f;
            }
        }

        private float PursuitDropRange {
            get {
                // Falls back to 60 when no config is present.
                float pursuitRange = Plugin.ModConfig?.PursuitRange?.Value ?? 60f;
                // Clamped to between 12 and HeadTrackingRange (80). For example, a configured 10
                // gives 12.
                return Mathf.Clamp(pursuitRange, 12f, HeadTrackingRange);
            }
        }

        /// <summary>
        /// Comes from the host-published shared settings once spawned.
        /// </summary>
        private float ContactRange {
            get {
                return SharedSettings.ContactRange;
            }
        }

        /// <summary>
        /// Reads AttackCooldown from shared settings, so all peers use the host's value.
        /// </summary>
        private float ContactCooldown {
            get {
                return SharedSettings.AttackCooldown;
            }
        }

        private bool PlayClawAnimation {
            get {
                return Plugin.PlayAttackAnimation;
            }
        }

        private bool StaticVisualTestMode {
            get {
                return Plugin.StaticVisualTestMode;
            }
        }

        private bool DoorwayDuckEnabled {
            get {
                return true;
            }
        }

        private float DoorwayDuckCrownAboveHeadBone {
            get {
                return 0.382f;
            }
        }

        private float DoorwayDuckSampleSpacingMeters {
            get {
                return 0.35f;
            }
        }

        private float DoorwayDuckClearanceMargin {
            get {
                return 0.08f;
            }
        }

        private float HeadPoseAuthority {
            get {
                return 1f;
            }
        }

        private float HeadRestPitchTrimDegrees {
            get {
                return 0f;
            }
        }

        private float HeadRollLimitDegrees {
            get {
                return 18f;
            }
        }

        private bool IdleExamineEnabled {
            get {
                return true;
            }
        }

        private float IdleScanYawRangeDegrees {
            get {
                return 55f;
            }
        }

        private float IdleScanPitchRangeDegrees {
            get {
                return 12f;
            }
        }

        private float IdleScanRollDegrees {
            get {
                return 6f;
            }
        }

        private float IdleScanSpeedDegreesPerSecond {
            get {
                return 26f;
            }
        }

        private float IdleScanHoldMinSeconds {
            get {
                return 2.5f;
            }
        }

        private float IdleScanHoldMaxSeconds {
            get {
                return 6f;
            }
        }

        private float IdleScanGlanceChance {
            get {
                return 0.2f;
            }
        }

        private float FootstepVolume {
            get {
                // Falls back to 1 when the config or its entry is null.
                float footstepVolume = Plugin.ModConfig?.FootstepVolume?.Value ?? 1f;
                // Clamped to between 0 and 4. For example, a configured 5 gives 4.
                return Mathf.Clamp(footstepVolume, 0f, 4f);
            }
        }

        private float SirenSongVolume {
            get {
                // Falls back to 0.5 when no config is present.
                float sirenSongVolume = Plugin.ModConfig?.SirenSongVolume?.Value ?? 0.5f;
                // Clamp01 keeps the volume between 0 and 1. For example, 1.5 becomes 1.
                return Mathf.Clamp01(sirenSongVolume);
            }
        }

        private bool DevSnapSpawnNearPlayer {
            get {
                return false;
            }
        }

        private float DevSpawnDistance {
            get {
                return 6f;
            }
        }

        private bool DebugLogs {
            get {
                // Logging stays off whenever the config or its entry is missing.
                return Plugin.ModConfig?.DebugLogs?.Value ?? false;
            }
        }

        /// <summary>
        /// Built only from server fields (encounter state, claw flag and peek phase), so it is
        /// meaningful on the server.
        /// </summary>
        private bool ServerRushLow {
            get {
                return HushdollStareDown.LowStance(
                    _encounterState,
                    _isClawing,
                    ServerPeekPhase == PeekPhase.Approach || ServerPeekPhase == PeekPhase.Lean);
            }
        }

        public override void Awake() {
            try {
                // Also runs at the top of Start. ResolveRuntimeReferences and
                // ConfigureSearchDefaults likewise run in both methods, so these calls are made
                // more than once per instance.
                EnsureBehaviourStates();
                base.Awake();
                ResolveRuntimeReferences();
                ConfigureSearchDefaults();
            } catch (Exception ex) {
                // An exception here skips the remaining Awake steps, but it is only logged, so
                // Start still runs afterwards.
                Plugin.Log?.LogError($"[CreepyDollAI] Awake failed: {ex}");
            }
        }

        public override void Start() {
            try {
                EnsureBehaviourStates();
                // Both values are written before base.Start, so anything base.Start reads from
                // them already holds the 0.05 threshold and 0.25 smoothing time.
                updatePositionThreshold = NetworkPositionSyncThreshold;
                syncMovementSpeed = NetworkPositionSmoothSeconds;
                base.Start();
                ResolveRuntimeReferences();
                CorrectPrototypeSpawnPlacement();
                ConfigureAgent();
                ConfigureSearchDefaults();
                Plugin.EnsureCollision(gameObject, this);
                // Looked up after EnsureCollision, so it finds whatever collider that call left on
                // the object.
                _upperBodyCollider = GetComponent<CapsuleCollider>();
                _upperBodyColliderHeight = -1f;
                Plugin.EnsureScanNode(gameObject);
                // Added only when absent, so a second pass through Start does not stack duplicate
                // components.
                if (GetComponent<HushdollLocalCameraSample>() == null) {
                    gameObject.AddComponent<HushdollLocalCameraSample>();
                }
                Plugin.DisablePhysicalVisualColliders(gameObject);
                RepairFacilityAINodes();
                Plugin.RepairVisuals(gameObject, "spawned instance");
                Plugin.ApplyVisualYawOffset(gameObject, "spawned instance", true);
                SeedStandingHeadHeightFromBounds();
                // Assigned after base.Start, so this value replaces whatever HP the base setup
                // left.
                enemyHP = 999;
                isOutside = false;
                if (creatureAnimator != null) {
                    Plugin.ConfigureAnimatorForCurrentMode(creatureAnimator, "spawned instance");
                    // The locomotion reset is skipped in static visual test mode, leaving the
                    // animator as configured for that mode.
                    if (!StaticVisualTestMode) {
                        ResetAnimatorLocomotion();
                    }
                }
                EnsureConstantLoop();
                // Only the server starts roaming, from the spawn position. Clients get movement
                // through position sync.
                if (IsServer) {
                    StartRoamingSearch(transform.position);
                }
                if (DebugLogs) {
                    LogSpawnDiagnostic("Started");
                }
                LogHushdollRuntimeDiagnostics("start");
            } catch (Exception ex) {
                Plugin.Log?.LogError($"[CreepyDollAI] Start failed: {ex}");
            }
        }

        public override void Update() {
            try {
                // Runs before base.Update, so ownership is settled before the base tick.
                EnsureServerOwnership();
                base.Update();
                // Both execution ticks run before the death check, so they still run on the frame
                // the enemy is dead.
                TickServerExecution();
                TickExecutionPresentation();
                // This branch runs on every frame while dead, not once. Each teardown call inside
                // it repeats until the object goes away, and the rest of Update is skipped.
                if (isEnemyDead) {
                    EndServerPeek(PeekAbort.Killed);
                    // Server-only teardown: it clears duck and crouch, stance, darkness,
                    // locomotion ownership, published locomotion, the siren schedule and walk
                    // tics.
                    if (IsServer) {
                        ClearServerDoorwayDuck();
                        WriteServerCrouchTarget(0f);
                        _serverStanceRamp.Clear();
                        ClearServerDarknessOnDeath();
                        _locomotionOwner.Reset(true);
                        // Publishes stopped locomotion so that clients' animators also stop.
                        PublishServerLocomotion(false);
                        StopServerSirenSong();
                        _serverWalkTics.Reset();
                    }
                    // Every peer still ticks the animator so the stopped locomotion takes effect,
                    // and then silences the loops and footfalls locally.
                    TickAnimatorLocomotion();
                    CancelTicGlitch();
                    StopConstantLoop();
                    StopServoWhine();
                    ResetFootfalls();
                    return;
                }
                // References are resolved again whenever the animator or agent is missing, for
                // example when they were not found in Awake or Start.
                if (creatureAnimator == null || agent == null) {
                    ResolveRuntimeReferences();
                }
                Plugin.ApplyVisualYawOffset(gameObject, "static visual tick", false);
                TickCreatureAudio();
                UpdateEyeTransform();
                // Uses the head bone's position when it has been resolved, and otherwise the
                // computed head-tracking origin.
                VisibleThreatInsanity.Tick(this, _headBone != null ? _headBone.position : GetHeadTrackingOrigin(), Time.deltaTime);
                // Perception (darkness, then head detection) runs before the encounter tick, so
                // this frame's state decision uses fresh sight and hearing results.
                TickServerDarkness();
                TickServerHeadDetectionState();
                TickServerEncounterState();
                // Peek, stance and locomotion run after the encounter state is updated, so they
                // act on the current state.
                TickServerPeek();
                TickServerStanceRamp();
                TickServerLocomotion();
                // Animator ticks follow the locomotion tick and pick up this frame's locomotion
                // values.
                TickAnimatorLocomotion();
                TickExecutionAnimator();
                TickServerWalkTic();
                TickServerSirenSong();
                // Replication runs after all server decisions above, so the network values carry
                // this frame's state and look target.
                SyncServerReplicatedEncounter();
                SyncServerLookTarget();
                // Rotation ownership is refreshed before the body-follow and head-posture ticks
                // that turn the body.
                RefreshAgentRotationOwnership();
                TickServerBodyFollowHeadFocus();
                TickServerHeadPosture();
                LogRoamDiagnostic();
            } catch (Exception ex) {
                // Any exception skips the rest of this frame's chain. It is logged and the tic
                // glitch is cancelled, and the next frame starts over.
                Plugin.Log?.LogError($"[CreepyDollAI] Update failed: {ex}");
                CancelTicGlitchAfterFailure();
            }
        }

        public override void OnNetworkSpawn() {
            // The base spawn runs outside the try block, so its exceptions propagate, while
            // failures below are only logged.
            base.OnNetworkSpawn();
            try {
                _networkDespawning = false;
                if (IsServer) {
                    // The host's local config is marked Published before it is written, which
                    // switches SharedSettings on every peer from the local fallback to this copy.
                    HushdollSharedSettings settings = HushdollSharedSettings.FromLocalConfig();
                    settings.Published = true;
                    _networkSharedSettings.Value = settings;
                    // Seeds the network variables from the server's working fields, so clients
                    // start from the server's current values.
                    _networkLookTarget.Value = _serverLookTarget;
                    _networkPeekState.Value = _serverPeekState;
                    _networkExecution.Value = _serverExecution;
                    // Random.Range with integer arguments excludes the upper bound, so the seed
                    // lies between 1 and int.MaxValue - 1 and is never 0.
                    _networkStepSeed.Value = UnityEngine.Random.Range(1, int.MaxValue);
                    // Clears the pursuit target with the false argument before the encounter is
                    // reset to Roam.
                    ClearServerPursuitTarget(false);
                    _encounterState = EncounterState.Roam;
                    _encounterStateEnteredTime = Time.time;
                    // ulong.MaxValue is used as the value for no target client.
                    _encounterTargetClientId = ulong.MaxValue;
                    _serverPendingDetected = false;
                    _serverWatched.Clear();
                    // Uses the same ulong.MaxValue no-client value for the nearest watcher.
                    _serverNearestWatcherClientId = ulong.MaxValue;
                    _serverStanceRamp.Clear();
                    ResetServerDarkness();
                    PublishServerLocomotion(false);
                    _serverSirenSong.Clear();
                    // Packs Roam together with the replica of the siren schedule that was just
                    // cleared, so clients see both reset in one value.
                    _networkEncounterState.Value = HushdollSirenSong.Pack(EncounterState.Roam, _serverSirenSong.Replica);
                    SubscribeServerPlayerTeleported();
                }
                // Everything from here down runs on every peer, server included, and resets local
                // presentation state.
                _localSnapEpochPrimed = false;
                _localLocomotionApplied = false;
                _localLowRate = 1f;
                _localExecutionPrimed = false;
                ResetEyeGlow();
                ResetFootfalls();
                ResetWalkTics();
                StopSirenSong();
                // Every peer, server included, gets encounter-state change notifications through
                // this handler.
                _networkEncounterState.OnValueChanged += OnEncounterStateChanged;
            } catch (Exception ex) {
                Plugin.Log?.LogError($"[CreepyDollAI] OnNetworkSpawn failed: {ex}");
            }
        }
    }
}
