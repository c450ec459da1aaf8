/*
 * Drives a stalking enemy through a numbered state machine in which it hides, appears at chosen
 * watch spots near one target player, and later moves on to attack and pursuit states. Every peer
 * runs Update to apply replicated snapshots and facing, handle the damage-stun freeze, and tick
 * local fear, animation speed and footsteps. Only the server goes on to pick targets, run the
 * state switch, resync visibility and publish presentation. `HitEnemy`, `DetectNoise` and
 * `KillEnemy` feed damage, heard noises and death into that same state and network data. Each
 * engine callback catches and logs its own exceptions instead of rethrowing, so a failed step
 * leaves the object alive for the next frame.
 */
using System;
using Dawn;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using ObnoTec.Shared;
using Unity.Collections;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace ZenmeVex.AI
{
    public sealed partial class DreadweaverAI : EnemyAI
    {
        /// <summary>
        /// These values are stored in `currentBehaviourStateIndex` and dispatched by the switch in
        /// Update; `StateHit` and `StateDead` have no case there, so in those states Update runs no
        /// per-state tick.
        /// </summary>
        public const int StateHiddenAcquireTarget = 0;
        public const int StateHiddenFindWatch = 1;
        public const int StateSightingVisible = 2;
        public const int StateHiddenBetweenSightings = 3;
        public const int StateHiddenPreAttackDelay = 4;
        public const int StateAttackSetup = 5;
        public const int StateCrawlAdvance = 6;
        public const int StatePursuit = 7;
        public const int StateAttackVanishReposition = 8;
        public const int StateHit = 9;
        public const int StateDead = 10;

        /// <summary>
        /// Same value as the `unchecked((ulong)-1)` that `HitEnemy` stores in `_lastHitByClientId`
        /// when no player caused the hit.
        /// </summary>
        private const ulong NoTargetClientId = ulong.MaxValue;
        private const float EyeHeight = 1.65f;
        private const float RevealUnseenHalfAngle = 35f;
        /// <summary>
        /// `TickHiddenFindWatch` reveals early only when no player would see the creature's focus
        /// point within this narrow cone, so a player glancing a little to the side does not stop
        /// the reveal.
        /// </summary>
        private const float DirectRevealHalfAngle = 12f;
        private const float AttackRevealUnseenHalfAngle = 45f;
        private const float ShortCornerMaxPathDistance = 16f;
        /// <summary>
        /// `ValidateWatchPosition` takes max(2.6, this value) as player clearance for most
        /// presentations, so with 2.4 the clearance it actually uses is 2.6 m.
        /// </summary>
        private const float ShortApproachVanishDistance = 2.4f;
        /// <summary>
        /// After a watch spot is placed, the reveal waits at most this long, then happens even
        /// while a player is looking straight at it.
        /// </summary>
        private const float DirectRevealDelaySeconds = 0.75f;
        private const float ReengageCamoPreviewSeconds = 0.72f;
        private const int MaxRapidReengagements = 3;
        private const float WatchSearchRelaxSeconds = 5f;
        private const float LongSearchRelaxSeconds = 8f;
        /// <summary>
        /// Placement or validation failures in `TickHiddenFindWatch` restart the stalk cycle only
        /// once more than this many seconds have passed since the phase was entered.
        /// </summary>
        private const float RevealSearchTimeoutSeconds = 12f;
        private const int MaxAttackPlacementRetries = 3;
        private const float SightingSeenCloseThreshold = 1.1f;
        private const float WatchLosGraceSeconds = 2.5f;
        private const float MinDistanceFromLastVanish = 8f;
        private const float VisibilityResyncInterval = 6f;
        private const float PresentationSyncInterval = 0.08f;
        private const float PresentationYawThreshold = 1.25f;
        private const float RevealFacingLockSeconds = 0.8f;
        private const float RevealReadableFraction = 0.72f;
        private const float VanishColliderDisableFraction = 0.6f;
        private const float ReplicatedFacingTurnSpeed = 540f;
        private const float AnimationCrossFadeSeconds = 0.18f;
        private const float SightingMinimumStareSeconds = 0.85f;
        /// <summary>
        /// Path-length cap for `CornerReveal` spots in `ValidateWatchPosition`, applied to a
        /// complete navmesh path to the target as well as a loose straight-line limit.
        /// </summary>
        private const float CornerPresentationMaxPathDistance = 23f;
        /// <summary>
        /// Path-length cap for `DeadEndBehind` spots, slightly longer than the corner cap because
        /// those spots must also stay at least 3.5 m from the target.
        /// </summary>
        private const float DeadEndBehindMaxPathDistance = 26f;
        /// <summary>
        /// Used as the config default for `SightingIntervalMin` before its 8 to 120 clamp.
        /// </summary>
        private const float RequiredSightingIntervalMinSeconds = 45f;
        /// <summary>
        /// Fallback for `SightingIntervalMax` when no config value is loaded, and also when
        /// `ResolveIntervalMax` rejects a configured maximum that is too close to the minimum.
        /// </summary>
        private const float RequiredSightingIntervalFallbackMaxSeconds = 65f;
        private const float AttackReadyDelayMinSeconds = 15f;
        private const float AttackReadyDelayMaxSeconds = 30f;
        private const float ExitDodgeSeconds = 0.42f;
        private const float ExitDodgeVisibleSeconds = 0.16f;
        private const float ExitDodgeCamoSeconds = 0.24f;
        private const float LongSightingDodgeChance = 0.12f;
        private const float MediumSightingDodgeChance = 0.06f;
        private const float ExitDodgeDistance = 6.5f;
        private const float PlacementClearanceRadius = 0.82f;
        private const float PlacementClearanceHeight = 2.45f;
        private const float DefaultAttackDamageDelay = 0.48f;
        private const float AttackStuckRecoverySeconds = 7f;
        private const float AttackSoftPathRepairSeconds = 1.6f;
        private const float AttackPathRepairCooldownSeconds = 1.4f;
        private const float AttackProgressCheckIntervalSeconds = 0.35f;
        private const float AttackProgressMinDistance = 0.18f;
        private const float AttackWalkIntroSeconds = 3f;
        private const float StalkLightFlickerInitialMinSeconds = 12f;
        private const float StalkLightFlickerInitialMaxSeconds = 24f;
        private const float StalkLightFlickerDurationSeconds = 1.15f;
        private const int StalkLightFlickerBudgetMin = 2;
        private const int StalkLightFlickerBudgetMax = 3;
        private const int MaxStalkFlickerLights = 10;
        private const int MaxStalkFlickerAnimators = 8;
        private const int MaxPoweredLightSightingCandidates = 16;
        private const float PoweredLightCandidateSearchPadding = 8f;
        private const float PoweredLightCandidateSampleRadius = 4.5f;
        private const float PoweredLightAffinityRadius = 9f;
        private const float PoweredLightAffinityMaxScore = 4.75f;
        private const float StalkDoorSlamInitialMinSeconds = 24f;
        private const float StalkDoorSlamInitialMaxSeconds = 40f;
        private const float DoorSlamOpenSeconds = 0.2f;
        private const float DoorSlamClosedSeconds = 0.16f;
        private const int DoorSlamCycles = 3;
        private const float DamageStunFreezeSeconds = 0.78f;
        private const float FootstepPhaseOffset = 0.08f;
        private const int FootstepsPerLocomotionCycle = 2;
        private const float PerceptionCheckInterval = 0.1f;
        private const float StalkTargetGraceSeconds = 30f;
        private const float PoweredLightsRefreshIntervalSeconds = 10f;
        /// <summary>
        /// `DetectNoise` passes this floor and `NoiseHearingRange` to `_noiseMemory.Record`,
        /// together with the creature's focus point as the listening position.
        /// </summary>
        private const float NoiseMinLoudness = 0.5f;
        private const float NoiseHearingRange = 20f;
        private const float NoiseMemorySeconds = 3f;
        private const float NoiseReseedCooldown = 4f;
        /// <summary>
        /// `DetectNoise` drops a noise whose `timesPlayedInOneSpot` is above this, so a sound
        /// repeated more than 10 times at one spot stops being recorded.
        /// </summary>
        private const int NoiseMaxRepeatsInOneSpot = 10;
        private const float NoiseNearLastKnownRadius = 12f;

        private const int OneShotInitialAttack = 0;
        private const int OneShotDirectionalCamo = 1;

        private const string CamoShellName = "_DreadweaverCamoShell";

        /// <summary>
        /// Animation codes go to `PlayAnimationLocal` and `PlayAnimationServer` and are replicated
        /// through `_networkAnimationCode`; only 50 and 51 count as death codes in
        /// `IsDeathAnimation`.
        /// </summary>
        private const int AnimIdle1 = 0;
        private const int AnimIdle2 = 1;
        private const int AnimIdle3 = 2;
        private const int AnimIdle4 = 3;
        private const int AnimWalk1 = 4;
        private const int AnimWalk2 = 5;
        private const int AnimWalkBack = 6;
        private const int AnimWalkLeft = 7;
        private const int AnimWalkLeft2 = 8;
        private const int AnimWalkRight = 9;
        private const int AnimRun = 10;
        private const int AnimCrawl = 11;
        private const int AnimDodgeLeft = 12;
        private const int AnimDodgeRight = 13;
        private const int AnimDodgeForward = 14;
        private const int AnimDodgeBackward = 15;
        private const int AnimTurnLeft = 16;
        private const int AnimTurnRight = 17;
        private const int AnimWeaveFear = 18;
        private const int AnimAttackBase = 20;
        private const int AnimTakingDamage1 = 40;
        private const int AnimTakingDamage2 = 41;
        private const int AnimDeath1 = 50;
        private const int AnimDeath2 = 51;

        /// <summary>
        /// Evaluated on each access, so it reads the config every time; with no config loaded it
        /// uses 1.5, and the result is kept within 0.5 to 4.
        /// </summary>
        private float StalkMoveSpeed => Mathf.Clamp(Plugin.ModConfig?.StalkMoveSpeed.Value ?? 1.5f, 0.5f, 4f);
        private float CrawlSpeed => Mathf.Clamp(Plugin.ModConfig?.CrawlSpeed.Value ?? 2.1f, 0.8f, 4f);
        /// <summary>
        /// Attack walking never drops below the stalk speed, and crawl speed is scaled by 0.85.
        /// With the defaults, max(1.5, 2.1 * 0.85 = 1.785) gives 1.785, which then falls
        /// inside the 1.25 to 3.2 clamp.
        /// </summary>
        private float AttackWalkSpeed => Mathf.Clamp(Mathf.Max(StalkMoveSpeed, CrawlSpeed * 0.85f), 1.25f, 3.2f);
        /// <summary>
        /// Config value, or 5.15 with no config loaded, kept within 2 to 9.
        /// </summary>
        private float AttackSpeed => Mathf.Clamp(Plugin.ModConfig?.AttackSpeed.Value ?? 5.15f, 2f, 9f);
        private float TurnSpeed => 420f;
        private float Acceleration => 18f;
        private float SpotHalfAngle => 25f;
        private float CreatureSightRange => 60f;
        /// <summary>
        /// Config value, or 45 s with no config loaded, clamped to 8 to 120 s;
        /// `SightingIntervalMax` is derived from this value.
        /// </summary>
        private float SightingIntervalMin => Mathf.Clamp(Plugin.ModConfig?.SightingIntervalMinSeconds.Value ?? RequiredSightingIntervalMinSeconds, 8f, 120f);
        /// <summary>
        /// For example, with the default minimum of 45 and a configured maximum of 65,
        /// `ResolveIntervalMax` returns 65; with a configured maximum of 40 it returns max(46, 65)
        /// = 65.
        /// </summary>
        private float SightingIntervalMax => ResolveIntervalMax(
            Plugin.ModConfig?.SightingIntervalMaxSeconds.Value ?? RequiredSightingIntervalFallbackMaxSeconds,
            SightingIntervalMin,
            RequiredSightingIntervalFallbackMaxSeconds,
            150f);
        private float SightingRetryMin => 15f;
        private float SightingRetryMax => 30f;
        private float StalkLightFlickerRadius => 18f;
        private float StalkLightFlickerIntervalMin => 40f;
        private float StalkLightFlickerIntervalMax => 70f;
        private float StalkDoorSlamRadius => 14f;
        private float StalkDoorSlamIntervalMin => 35f;
        private float StalkDoorSlamIntervalMax => 70f;
        /// <summary>
        /// Config value, or 15 s with no config loaded, clamped to 5 to 60 s.
        /// </summary>
        private float AttackDelayMin => Mathf.Clamp(Plugin.ModConfig?.AttackDelayMinSeconds.Value ?? AttackReadyDelayMinSeconds, 5f, 60f);
        /// <summary>
        /// The configured maximum is clamped to run from `AttackDelayMin` up to 90, so it can never
        /// fall below the minimum; for example, a minimum of 20 and a configured maximum of 10 give
        /// 20.
        /// </summary>
        private float AttackDelayMax => Mathf.Max(AttackDelayMin, Mathf.Clamp(Plugin.ModConfig?.AttackDelayMaxSeconds.Value ?? AttackReadyDelayMaxSeconds, AttackDelayMin, 90f));
        private float AttackRevealMin => 8f;
        private float AttackRevealMax => 16f;
        private float CrawlAdvanceSeconds => 3f;
        private float AttackRange => 2.35f;
        /// <summary>
        /// Config value, or 1.8 s with no config loaded, kept within 0.5 to 6 s.
        /// </summary>
        private float AttackCooldown => Mathf.Clamp(Plugin.ModConfig?.AttackCooldown.Value ?? 1.8f, 0.5f, 6f);
        private float AttackDamageDelay => DefaultAttackDamageDelay;
        private float AttackHitHalfAngle => 60f;
        /// <summary>
        /// When no config is loaded, the default damage is 40,
        /// and it is then clamped to 1..100.
        /// </summary>
        private int AttackDamage => Mathf.Clamp(Plugin.ModConfig?.AttackDamage.Value ?? 40, 1, 100);
        private float AttackLoseDistance => 48f;
        private float AttackLostSightGraceSeconds => 12f;
        private float PursuitRepositionCooldownMin => 2f;
        private float PursuitRepositionCooldownMax => 5f;
        private float PursuitRepositionMinDistance => 10f;
        private float ChainAttackRadius => 13f;
        private float VanishFlickerSeconds => 0.65f;
        private float DecloakFlickerSeconds => 0.55f;
        /// <summary>
        /// Off unless the config enables it; it gates the spawn and reveal info logs.
        /// </summary>
        private bool DebugLogs => Plugin.ModConfig?.DebugLogs.Value ?? false;
        private bool MatchAnimationToMovement => true;
        private float AuthoredWalkSpeed => 1.9f;
        private float AuthoredCrawlSpeed => 1.9f;
        private float AuthoredRunSpeed => 3.6f;
        /// <summary>
        /// Both toggles default to enabled when no config is loaded.
        /// </summary>
        private bool CreatureSpotlightEnabled => Plugin.ModConfig?.CreatureSpotlightEnabled.Value ?? true;
        private bool FlashlightHarassEnabled => Plugin.ModConfig?.FlashlightHarassEnabled.Value ?? true;
        /// <summary>
        /// Gates network variable writes and the visibility resync RPC, so calls made before spawn
        /// or after despawn skip replication instead of sending.
        /// </summary>
        private bool CanSendRpc => NetworkObject != null && NetworkObject.IsSpawned;

        [Header("Dreadweaver anchors")]
        public Transform attackOrigin;
        public Animator visualAnimator;
        public Collider doorNavigationTrigger;
        public AudioClip initialAttackClip;

        private bool _visualsCaptured;
        private bool _camoShellsCreated;
        private bool _usingBundledCamoMaterial;
        private bool _loggedCamoFallback;
        /// <summary>
        /// Server-side visibility sequence: `KillEnemy` increments it and copies it into
        /// `_networkVisibilitySequence`, and Update's resync compares it with `_lastResyncVisSeq`.
        /// </summary>
        private int _visSeq;
        private Coroutine _flickerRoutine;
        private Coroutine _camoPreviewRoutine;
        private Coroutine _localLightFlickerRoutine;
        /// <summary>
        /// Starts at 0, so the first server Update already runs the resync check; after that it
        /// runs every `VisibilityResyncInterval` seconds.
        /// </summary>
        private float _nextVisibilityResyncTime;
        private bool _spotlightProfilePublished;
        private float _presentationReadyAt;
        private float _nextPresentationSyncTime;
        private float _lastPublishedFacingYaw;
        /// <summary>
        /// Set to -1 on declaration and again in `OnNetworkSpawn`, so each spawn starts with no
        /// reveal sequence marked as applied.
        /// </summary>
        private int _clientAppliedRevealSequence = -1;
        private float _clientFacingLockUntil;
        /// <summary>
        /// Set to `SightingStage.Long` when a new target is fixed, then passed to
        /// `TryFindSightingPosition` and `ValidateWatchPosition` to choose distance limits.
        /// </summary>
        private SightingStage _stage;
        /// <summary>
        /// Selects which rule set `ValidateWatchPosition` applies: corner, dead-end or
        /// line-of-sight.
        /// </summary>
        private SightingPresentation _pendingPresentation;
        /// <summary>
        /// Baseline for the 12 s watch-search timeout checked in
        /// `RestartStalkCycleIfWatchSearchTimedOut`.
        /// </summary>
        private float _phaseEnteredAt;
        /// <summary>
        /// One throttle shared by several states: 2 to 4 s after Start, 1.5 s between target scans,
        /// 0.65 s between watch searches, and the deadline for the hidden waits.
        /// </summary>
        private float _nextActionTime;
        /// <summary>
        /// True between teleporting to a validated watch spot and either revealing there or losing
        /// the spot in a later validation check.
        /// </summary>
        private bool _hasPendingWatchPosition;
        /// <summary>
        /// Once `Time.time` reaches this, the pending reveal happens even if a player is looking.
        /// </summary>
        private float _watchRevealDeadline;
        private float _sightingSeenDistance;
        private Vector3 _lastVanishPosition;
        private bool _hasLastVanishPosition;
        private Coroutine _sightingExitRoutine;
        private bool _isEndingSighting;
        private Coroutine _stalkDoorSlamRoutine;
        private DoorLock _stalkDoorSlamDoor;
        private float _nextStalkLightFlickerTime;
        private float _nextStalkDoorSlamTime;
        private int _remainingStalkLightFlickers;
        private Vector3 _lastAttackRevealPosition;
        private bool _hasLastAttackRevealPosition;
        private float _attackAdvanceEndTime;
        private float _nextAttackTime;
        private float _lostSightTimer;
        private float _repositionRelaxAt;
        private Vector3 _lastKnownAttackTargetPosition;
        private Vector3 _lastAttackProgressPosition;
        private float _lastAttackProgressDistance;
        private float _attackStuckTimer;
        private float _nextAttackProgressCheckTime;
        private float _nextAttackPathRepairTime;
        private Coroutine _attackRoutine;
        private Coroutine _reengageCueRoutine;
        private bool _isAttackAnimating;
        private bool _isHitStaggering;
        /// <summary>
        /// Stays non-null while a stagger runs; `HitEnemy` only starts a new stagger when this is
        /// null, so hits during a stagger still cost HP but do not restart it.
        /// </summary>
        private Coroutine _hitStaggerRoutine;
        private AttackProfile _activeAttackProfile = AttackProfiles[1];
        private bool _resolvePostTargetDownAfterSwing;
        private float _attackMovementReadyAt;
        private bool _pursuitSpotlightProfileApplied;
        private int _rapidReengagementCount;
        private int _attackPlacementRetries;
        private float _nextLocalFearTime;
        private float _lastLocalMovementAnimTime;
        private float _animationLockUntil;
        private float _damageStunUntil;
        private string _currentAnimationName = string.Empty;
        private float _currentAnimationNormalizedTime;
        private bool _damageStunFrozen;
        private bool _wasStunned;
        private bool _agentHeldForFreeze;
        private bool _locomotionMoving;
        private int _footstepAnimatorStateHash;
        private float _lastFootstepNormalizedTime;
        private bool _hasPlayedInitialAttackJumpscare;
        /// <summary>
        /// Static, so every instance shares this one clip.
        /// </summary>
        private static AudioClip _directionalCamoCue;

        private bool _startRan;
        private float _nextNoiseReseedTime;
        private float _nextStrikeCheckTime;
        private float _nextPerceptionTime;
        private bool _perceivedTargetSees;
        private bool _perceivedByOtherPlayer;
        private bool _perceivedLineOfSight;
        private bool _agentFixedSettingsApplied;
        private bool _referencesResolved;
        private bool _audioRouted;
        private DoorLock[] _stalkDoors;
        private NavMeshPath _pathBuffer;
        /// <summary>
        /// Static, so the refresh throttle is shared by all instances instead of tracked per
        /// creature.
        /// </summary>
        private static float _nextPoweredLightsRefreshTime;
        /// <summary>
        /// Static flag that makes the first Awake across all instances the only one to subscribe
        /// `ClearLightBaselinesOnSceneUnload`.
        /// </summary>
        private static bool _lightBaselineUnloadHooked;
        private DreadweaverSpotlight _spotlight;
        private bool _spotlightActive;
        private float _spotlightIntensity;
        private Coroutine _flashlightHarassRoutine;
        private float _nextFlashlightHarassTime;

        /// <summary>
        /// Returns the upper bound of a random interval. A configured value within 0.1 of `min`, or
        /// below it, is replaced rather than clamped.
        /// </summary>
        private static float ResolveIntervalMax(float configuredValue, float min, float fallbackMax, float hardMax)
        {
            // For example, with min 45 a configured value of 45.05 gives max(46, 65) = 65 instead
            // of an almost empty 45 to 45.05 range.
            if (configuredValue < min + 0.1f)
            {
                return Mathf.Max(min + 1f, fallbackMax);
            }

            // Otherwise the configured value is kept within `min` to `hardMax`; for example, 200
            // with min 45 and hardMax 150 gives 150.
            return Mathf.Max(min, Mathf.Clamp(configuredValue, min, hardMax));
        }

        /// <summary>
        /// Resolves references and attack-search defaults as soon as the object exists; any
        /// exception is logged and swallowed, so Start and Update still run.
        /// </summary>
        public override void Awake()
        {
            try
            {
                base.Awake();
                ResolveReferences();
                ConfigureAttackSearchDefaults();
                // Without the static flag, every spawned creature would add another copy of the
                // scene-unload handler.
                if (!_lightBaselineUnloadHooked)
                {
                    _lightBaselineUnloadHooked = true;
                    SceneManager.sceneUnloaded += ClearLightBaselinesOnSceneUnload;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DreadweaverAI] Awake failed: {ex}");
            }
        }

        /// <summary>
        /// The server seeds the replicated model scale, while clients apply the current network
        /// snapshot at once instead of waiting for their first Update.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            _clientAppliedRevealSequence = -1;
            if (IsServer)
            {
                // Mirror the prefab-baked scale to clients so they read it on join.
                _networkModelScale.Value = transform.localScale;
            }
            else
            {
                // The forced apply brings a late-joining client in line with the server's current
                // state on spawn.
                ApplyNetworkSnapshotLocal(force: true);
            }
        }

        /// <summary>
        /// Runs on every peer. It redoes reference resolution, routes audio, captures visuals and
        /// sets HP; the server then sets up the agent, publishes presentation and starts hidden.
        /// </summary>
        public override void Start()
        {
            try
            {
                base.Start();
                Plugin.EnsureScanNode(gameObject);
                // Called again here because Awake may have failed; Update also retries it while
                // `_referencesResolved` is false.
                ResolveReferences();
                // A false result is retried on every Update until routing succeeds.
                _audioRouted = RouteAudioSources();
                ConfigureAttackSearchDefaults();
                CaptureVisuals();
                // Every peer sets HP (config value or 5), but only the server subtracts from it in
                // `HitEnemy`.
                enemyHP = Plugin.ModConfig?.Health.Value ?? 5;
                if (IsServer)
                {
                    // The agent is set to stalk speed and then stopped, so nothing moves until a
                    // state tick sends it somewhere.
                    ConfigureAgent(StalkMoveSpeed);
                    StopAgent();
                }

                // Every peer starts locally in the acquire-target state; later changes come from
                // the server.
                SetStateLocal(StateHiddenAcquireTarget);
                PlayAnimationLocal(AnimIdle1, 0.18f);
                _hasPlayedInitialAttackJumpscare = false;
                ResetFootstepTracking();
                _startRan = true;
                if (IsServer)
                {
                    RepairFacilityAINodes();
                    PublishAuthoritativePresentationServer(force: true);
                    // The creature begins hidden, and its first target scan is held back 2 to 4 s
                    // by `_nextActionTime`.
                    VanishServer(false);
                    _nextActionTime = Time.time + UnityEngine.Random.Range(2f, 4f);
                }
                else if (IsSpawned)
                {
                    ApplyNetworkSnapshotLocal(force: true);
                }

                if (DebugLogs)
                {
                    Plugin.Log?.LogInfo($"[DreadweaverAI] Spawned #{thisEnemyIndex} at {transform.position}.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DreadweaverAI] Start failed: {ex}");
            }
        }

        /// <summary>
        /// Order matters here: base update and audio routing run first, a dead creature stops, and
        /// then snapshot, facing, stun freeze and local effects run before the server-only AI and
        /// presentation publishing.
        /// </summary>
        public override void Update()
        {
            try
            {
                _ownership.Ensure(this, Plugin.Log);
                base.Update();
                if (!_audioRouted)
                {
                    _audioRouted = RouteAudioSources();
                }
                // A dead creature skips snapshot application and all ticks, leaving its death
                // animation alone.
                if (isEnemyDead)
                {
                    return;
                }
                if (!_referencesResolved)
                {
                    ResolveReferences();
                }
                // The server runs these too, so host and clients use the same path to apply
                // presentation.
                ApplyNetworkSnapshotLocal();
                ApplyReplicatedFacingLocal();

                // While the stun freeze is active, local effects and the state machine are skipped
                // for this frame, but presentation is still published.
                if (ApplyDamageStunFreeze())
                {
                    PublishAuthoritativePresentationServer();
                    return;
                }

                TickLocalFear();
                TickAnimatorPlaybackSpeed();
                TickLocalFootsteps();

                // Clients stop here. The server also stops its AI when the round is missing or
                // every player is dead.
                if (!IsServer || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
                {
                    return;
                }

                // Periodic visibility resync: send one refresh only when visibility or
                // sequence changed since the last resync.
                if (Time.time >= _nextVisibilityResyncTime)
                {
                    _nextVisibilityResyncTime = Time.time + VisibilityResyncInterval;
                    if (CanSendRpc && (_visSeq != _lastResyncVisSeq || _logicalVisible != _lastResyncVisible))
                    {
                        _lastResyncVisSeq = _visSeq;
                        _lastResyncVisible = _logicalVisible;
                        ResyncVisibilityClientRpc(_logicalVisible, _visSeq);
                    }
                }

                // A stagger pauses the state switch and environment scares but keeps presentation
                // publishing.
                if (_isHitStaggering)
                {
                    PublishAuthoritativePresentationServer();
                    return;
                }

                // Door and light scares are ticked before the state switch on every server frame
                // that is not staggered.
                TickStalkingEnvironmentScares();

                switch (currentBehaviourStateIndex)
                {
                    case StateHiddenAcquireTarget:
                        TickHiddenAcquireTarget();
                        break;
                    case StateHiddenFindWatch:
                        TickHiddenFindWatch();
                        break;
                    case StateSightingVisible:
                        TickSightingVisible(Time.deltaTime);
                        break;
                    // Both hidden waits share `TickHiddenWait` and differ only in the state they
                    // enter when `_nextActionTime` passes.
                    case StateHiddenBetweenSightings:
                        TickHiddenWait(StateHiddenFindWatch);
                        break;
                    case StateHiddenPreAttackDelay:
                        TickHiddenWait(StateAttackSetup);
                        break;
                    case StateAttackSetup:
                        TickAttackSetup();
                        break;
                    case StateCrawlAdvance:
                        TickCrawlAdvance(Time.deltaTime);
                        break;
                    case StatePursuit:
                        TickPursuit(Time.deltaTime);
                        break;
                    case StateAttackVanishReposition:
                        TickAttackVanishReposition();
                        break;
                }

                // Runs after the state tick, so locomotion animation reflects movement chosen this
                // frame.
                TickAuthoritativeLocomotionAnimation();
                PublishAuthoritativePresentationServer();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DreadweaverAI] Update failed: {ex}");
            }
        }

        /// <summary>
        /// Only wraps the base interval, so a base exception is logged instead of escaping.
        /// </summary>
        public override void DoAIInterval()
        {
            try
            {
                base.DoAIInterval();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DreadweaverAI] DoAIInterval failed: {ex}");
            }
        }

        /// <summary>
        /// Base handling runs first. Then, if still alive, this peer starts the stun freeze, and
        /// the server applies damage, dies or starts a stagger.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            try
            {
                base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
                if (isEnemyDead)
                {
                    return;
                }
                BeginDamageStunFreeze();
                if (IsServer)
                {
                    // At least 1 HP is lost even for force 0 or a negative force; for example,
                    // with the default 5 HP and force 1, the fifth hit brings HP to 0 and calls
                    // `DieFromDamage`.
                    enemyHP -= Mathf.Max(1, force);
                    if (enemyHP <= 0)
                    {
                        DieFromDamage();
                        return;
                    }

                    // When no player did the hit, the all-bits-set id is stored, the same as
                    // `NoTargetClientId`.
                    _lastHitByClientId = playerWhoHit != null ? playerWhoHit.actualClientId : unchecked((ulong)-1);

                    if (_hitStaggerRoutine == null)
                    {
                        // Routines that a hit interrupts are stopped before the stagger coroutine
                        // starts, so they cannot run alongside it.
                        StopHitInterruptedRoutines();
                        _hitStaggerRoutine = StartCoroutine(HitStaggerRoutine());
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DreadweaverAI] HitEnemy failed: {ex}");
            }
        }

        /// <summary>
        /// Only the server records noise, and only while it is alive, not stunned or staggering, in
        /// pursuit or attack reposition, and not playing a re-engage cue.
        /// </summary>
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            try
            {
                base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
                // The repeat limit drops a sound once it has played more than 10 times at one
                // spot.
                if (!IsServer || isEnemyDead || ObnoTec.Shared.EnemyStun.IsStunned(this) || _isHitStaggering || timesPlayedInOneSpot > NoiseMaxRepeatsInOneSpot)
                {
                    return;
                }

                if (currentBehaviourStateIndex != StatePursuit && currentBehaviourStateIndex != StateAttackVanishReposition)
                {
                    return;
                }

                if (_reengageCueRoutine != null)
                {
                    return;
                }

                // The memory gets the 0.5 loudness floor and the 20 m range, measured from the
                // creature's focus point.
                _noiseMemory.Record(noisePosition, noiseLoudness, NoiseMinLoudness, GetCreatureFocusPoint(), NoiseHearingRange);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DreadweaverAI] DetectNoise failed: {ex}");
            }
        }

        /// <summary>
        /// Sets the creature visible, stops its routines and agent, and moves to `StateDead`; the
        /// server also bumps the visibility sequence so clients show the body. The death animation
        /// is played after base death handling.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            try
            {
                if (IsServer)
                {
                    StopSearchIfNeeded();
                    DisableCreatureSpotlightServer();
                }

                // The death code is resolved before any routines or state are changed.
                int deathAnimationCode = ResolveDeathAnimation();

                _logicalVisible = true;
                StopRoutinesAndRestoreBody();
                StopAgent();

                if (IsServer)
                {
                    // Server-side visibility values are bumped and written to the network
                    // variables only when `CanSendRpc` allows it.
                    _visSeq++;
                    if (CanSendRpc)
                    {
                        _networkVisible.Value = true;
                        _networkVisibilitySequence.Value = _visSeq;
                    }
                    SetStateServer(StateDead);
                }
                else
                {
                    SetStateLocal(StateDead);
                }

                // `creatureAnimator` is null while `base.KillEnemy` runs, and the finally block
                // puts it back even if the base call throws.
                Animator activeAnimator = creatureAnimator;
                creatureAnimator = null;
                try
                {
                    base.KillEnemy(destroy);
                }
                finally
                {
                    creatureAnimator = activeAnimator;
                }

                // Set again after the base call, so the flag is true here whatever the base method
                // did.
                isEnemyDead = true;
                if (IsServer)
                {
                    PlayAnimationServer(deathAnimationCode, 0.08f);
                }
                else if (_currentAnimationCode != deathAnimationCode)
                {
                    PlayAnimationLocal(deathAnimationCode, 0.08f);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DreadweaverAI] KillEnemy failed: {ex}");
            }
        }

        /// <summary>
        /// The server picks 50 or 51 at random; a client keeps its current death code, else uses
        /// the replicated code if it is a death code, else falls back to `AnimDeath1`.
        /// </summary>
        private int ResolveDeathAnimation()
        {
            if (IsServer)
            {
                return UnityEngine.Random.value < 0.5f ? AnimDeath1 : AnimDeath2;
            }

            if (IsDeathAnimation(_currentAnimationCode))
            {
                return _currentAnimationCode;
            }

            // For example, a client currently playing walk code 4 whose replicated code is 51
            // returns 51; if the replicated code were 10, it would return 50.
            int replicatedDeathAnimation = _networkAnimationCode.Value;
            return IsDeathAnimation(replicatedDeathAnimation) ? replicatedDeathAnimation : AnimDeath1;
        }

        private static bool IsDeathAnimation(int animationCode)
        {
            return animationCode == AnimDeath1 || animationCode == AnimDeath2;
        }

        /// <summary>
        /// Runs on the server every 1.5 s. When `ChooseFixationTarget` returns a player, that
        /// player is fixed, the stage resets to Long, and the watch search begins.
        /// </summary>
        private void TickHiddenAcquireTarget()
        {
            if (Time.time < _nextActionTime)
            {
                return;
            }

            _nextActionTime = Time.time + 1.5f;
            PlayerControllerB target = ChooseFixationTarget();
            if (target == null)
            {
                return;
            }

            SetFixationTarget(target, "new stalking target");
            _stage = SightingStage.Long;
            EnterPhase(StateHiddenFindWatch);
        }

        /// <summary>
        /// The target check comes before the timer, so a lost target is handled even partway
        /// through the wait; `HoldStalkThroughTargetGap` can delay the restart.
        /// </summary>
        private void TickHiddenWait(int nextState)
        {
            if (RequireStalkTarget() == null)
            {
                if (!HoldStalkThroughTargetGap())
                {
                    RestartStalkCycle("target lost while hidden");
                }
                return;
            }

            if (Time.time < _nextActionTime)
            {
                return;
            }
            EnterPhase(nextState);
        }

        /// <summary>
        /// Works in two steps. First it searches for, places and teleports to a validated watch
        /// spot every 0.65 s; then it rechecks that spot on each perception tick and reveals there
        /// once it is unwatched or its deadline has passed.
        /// </summary>
        private void TickHiddenFindWatch()
        {
            PlayerControllerB target = RequireStalkTarget();
            if (target == null)
            {
                if (!HoldStalkThroughTargetGap())
                {
                    RestartStalkCycle("target lost while finding watch position");
                }
                return;
            }

            if (!_hasPendingWatchPosition)
            {
                if (Time.time < _nextActionTime)
                {
                    return;
                }
                _nextActionTime = Time.time + 0.65f;

                // Neither a failed search nor a failed validation restarts the cycle at once; the
                // restart only happens after 12 s in this phase.
                if (!TryFindSightingPosition(target, _stage, out Vector3 position))
                {
                    RestartStalkCycleIfWatchSearchTimedOut();
                    return;
                }
                // Validation uses the resolved root position rather than the raw candidate, so the
                // check matches where the body will actually stand.
                Vector3 placed = ResolveRootPlacement(position);
                Vector3 focusPoint = GetPlayerFocusPoint(target);
                if (!ValidateWatchPosition(target, _stage, placed))
                {
                    RestartStalkCycleIfWatchSearchTimedOut();
                    return;
                }
                TeleportFacing(placed, focusPoint);
                _hasPendingWatchPosition = true;
                _watchRevealDeadline = Time.time + DirectRevealDelaySeconds;
                return;
            }

            if (!PerceptionDue())
            {
                return;
            }
            // A spot that was valid can become invalid as players move; the pending flag is
            // cleared so the next call searches again.
            if (!ValidateWatchPosition(target, _stage, transform.position))
            {
                _hasPendingWatchPosition = false;
                RestartStalkCycleIfWatchSearchTimedOut();
                return;
            }

            // The reveal happens when no player looks within 12 degrees of the creature, or
            // unconditionally once 0.75 s have passed since placement.
            bool directReveal =
                !AnyPlayerWouldSeePosition(GetCreatureFocusPoint(), DirectRevealHalfAngle) ||
                Time.time >= _watchRevealDeadline;
            if (!directReveal)
            {
                return;
            }

            TeleportFacing(transform.position, GetPlayerFocusPoint(target));
            // Uses max(0.08, 0.55 x 0.75), which is a 0.4125 s decloak flicker with the current
            // values.
            RevealServer(Mathf.Max(0.08f, DecloakFlickerSeconds * 0.75f));
            PlayStalkingRevealSoundServer(target);
            PlayAnimationServer(ChooseSightingIntroAnimation(), 0.2f, GetSightingIntroNormalizedTime());
            EnterPhase(StateSightingVisible);
            if (DebugLogs)
            {
                Plugin.Log?.LogInfo($"[DreadweaverAI] {_stage}/{_pendingPresentation} sighting revealed at {transform.position}.");
            }
        }

        private void RestartStalkCycleIfWatchSearchTimedOut()
        {
            // For example, if the phase was entered at t=10, failures before t=22 only retry, and
            // the first failure after that restarts the cycle.
            if (Time.time - _phaseEnteredAt > RevealSearchTimeoutSeconds)
            {
                RestartStalkCycle("no stalking presentation found");
            }
        }

        /// <summary>
        /// Player clearance is applied first. Corner and dead-end presentations then need a short
        /// complete navmesh path and skip the line-of-sight test, while all other presentations
        /// need a distance band and a clear line of sight.
        /// </summary>
        private bool ValidateWatchPosition(PlayerControllerB target, SightingStage stage, Vector3 rootPosition)
        {
            GetStageParameters(stage, out float minDistance, out float maxDistance, out _, out float clearanceDistance);
            float distance = Vector3.Distance(rootPosition, target.transform.position);
            // Only a non-Short `DeadEndBehind` uses the stage's own clearance; every other case
            // uses 2.6 m.
            float clearance = _pendingPresentation == SightingPresentation.DeadEndBehind && stage != SightingStage.Short
                ? clearanceDistance
                : Mathf.Max(2.6f, ShortApproachVanishDistance);
            if (TooCloseToAnyPlayer(rootPosition, clearance))
            {
                return false;
            }
            if (_pendingPresentation == SightingPresentation.CornerReveal)
            {
                // For example, with maxDistance 8 the straight-line limit is max(18, 13) = 18 m,
                // and the navmesh path must still be 23 m or less.
                return distance <= Mathf.Max(maxDistance + 10f, 13f) &&
                       HasShortCompletePath(rootPosition, target.transform.position, CornerPresentationMaxPathDistance);
            }

            if (_pendingPresentation == SightingPresentation.DeadEndBehind)
            {
                // With maxDistance 8 this accepts 3.5 to max(20, 18) = 20 m in a straight line and
                // a path of 26 m or less.
                return distance >= 3.5f &&
                       distance <= Mathf.Max(maxDistance + 12f, 18f) &&
                       HasShortCompletePath(rootPosition, target.transform.position, DeadEndBehindMaxPathDistance);
            }

            // The band is wider than the stage range; for example, minDistance 10 and maxDistance
            // 20 accept 6 to 27 m.
            if (distance < minDistance * 0.6f || distance > maxDistance * 1.35f)
            {
                return false;
            }

            return HasClearLineOfSight(GetCandidateSightPoint(rootPosition), GetPlayerFocusPoint(target), target.transform);
        }
    }
}
