/*
 * Server-driven enemy that roams, spots a player in its sight cone, drives up to them and plays a
 * round-based "Simon says" game before vanishing. On the host, DoAIInterval runs roaming and
 * approaching; on arrival EncounterRoutine takes over and moves on through punishment or departure
 * to the vanish and despawn. Each round is broadcast with SpeakRoundClientRpc. Every machine
 * builds and plays the sentence, but only the target's own machine judges input against the
 * sentence's DSP clock and reports through ReportRoundOutcomeServerRpc. The host checks the sender
 * and the timing of that report. The networked _targetSlot and the focus rpcs drive each machine's
 * spotlight or focus presentation.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using SimonSays.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SimonSays.AI
{
    /// <summary>
    /// One instance runs on every machine. Only server branches move Simon, roll rounds and decide
    /// outcomes. Clients mirror the target, play speech, present the spotlight and, on the target's
    /// machine alone, judge the player's response.
    /// </summary>
    public class SimonSaysAI : EnemyAI
    {
        // Two AudioSources: SFX for swings and effects, voice for the lines.
        private AudioSource _sfxSource;
        /// <summary>
        /// Awake fills this from the "CreatureVoice" child, or else from the base class's
        /// creatureVoice, so either field can stand in for the other.
        /// </summary>
        private AudioSource _voiceSource;
        /// <summary>
        /// Volume scale passed to every PlayOneShot on the voice source: intro, commands, chime,
        /// congratulations and goodbye.
        /// </summary>
        private const float VoiceVolume = 1.35f;
        private const float SfxVolume = 1.15f;
        /// <summary>
        /// Seconds between BeginFocusClientRpc and the intro line; the wait ends early if the
        /// target becomes invalid.
        /// </summary>
        private const float FocusLeadIn = 0.8f;

        /// <summary>
        /// Looped on loopSource while the host reports the agent moving; SetWheelsLoopClientRpc
        /// starts and stops it.
        /// </summary>
        public AudioClip wheelsRollLoopClip;
        public AudioClip jesterSwingClip;
        /// <summary>
        /// Configured by ConfigureVoiceMix and RouteAudioSources like the two creature sources, and
        /// stopped on vanish and in CleanupEffects.
        /// </summary>
        public AudioSource loopSource;
        /// <summary>
        /// Server-side memory of the last loop state sent, so SetWheelsLoopClientRpc goes out only
        /// when movement starts or stops rather than every frame; VanishClientRpc clears it too.
        /// </summary>
        private bool _wheelsLoopDesired;

        // The target's PlayerControllerB.playerClientId for this encounter
        // (-1 = nobody). _targetPlayerSlot is the server's private copy;
        // observers mirror through _targetSlot.OnValueChanged.
        private int _targetPlayerSlot = -1;

        // Synced encounter announcement. Only the host writes it (WriteTargetSlot).
        private readonly NetworkVariable<int> _targetSlot =
            new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        /// <summary>
        /// This machine's current presentation, derived by SimonTargetSlotLogic from slot values;
        /// ApplyPresentationSlot rebuilds the effects only when the derived value differs from this
        /// one.
        /// </summary>
        private SimonTargetSlotLogic.Presentation _presentation =
            SimonTargetSlotLogic.Initial;

        /// <summary>
        /// Server-only: filled by DetectNoise while roaming, consumed by TryReseedSearchAtNoise,
        /// and cleared when a target is acquired so an old noise cannot pull Simon away later.
        /// </summary>
        private readonly ObnoTec.Shared.NoiseMemory _noiseMemory =
            new ObnoTec.Shared.NoiseMemory();
        /// <summary>
        /// Ensure is called at the top of every Update, before the vanished check, so it keeps
        /// running even after the fade.
        /// </summary>
        private readonly ObnoTec.Shared.ServerOwnershipGuard _ownership =
            new ObnoTec.Shared.ServerOwnershipGuard();

        /// <summary>
        /// The host's running EncounterRoutine, or DepartRoutine after an abort; kept so
        /// StopEncounterRoutine and AbortEncounter can stop it.
        /// </summary>
        private Coroutine _stateCoroutine;
        /// <summary>
        /// At most one speech coroutine runs per machine: every new speech first calls StopSpeech,
        /// which stops this one.
        /// </summary>
        private Coroutine _speechCoroutine;
        /// <summary>
        /// -1 while paths succeed; otherwise the Time.time of the first failure in an unbroken run
        /// of failures.
        /// </summary>
        private float _pathFailingSince = -1f;
        /// <summary>
        /// Set on arrival so later AI intervals stop approaching. AbortEncounter also sets it,
        /// which keeps DoApproaching from starting a second encounter.
        /// </summary>
        private bool _encounterStarted;
        /// <summary>
        /// Once true, DoAIInterval, DetectNoise and the punish beats all stop, and DepartRoutine
        /// refuses to run a second time.
        /// </summary>
        private bool _encounterFinished;
        /// <summary>
        /// Server truth while approaching; clients mirror it through MirrorTarget and clear it
        /// through ClearTargetPlayerClientRpc.
        /// </summary>
        private bool _hasTarget;
        /// <summary>
        /// Start of the approach, measured against the 25 second budget in DoApproaching.
        /// </summary>
        private float _approachStartedAt;

        // Per player cooldown after an abandoned approach, in Time.time. Stops
        // Simon from re-acquiring a player he cannot reach every AI interval.
        private float[] _approachCooldownUntil;

        // Noise memory: only loud enough noises within hearing range are
        // remembered, and the search is reseeded at most once per cooldown.
        private const float NoiseMinLoudness = 0.5f;
        private const float NoiseHearingRange = 20f;
        private const float NoiseMemorySeconds = 3f;
        /// <summary>
        /// Earliest Time.time for the next reseed. It starts at 0, so the first remembered noise
        /// can reseed at once.
        /// </summary>
        private float _nextNoiseReseedTime;
        private const float NoiseReseedCooldown = 4f;

        // After this many repeats at one spot, further DetectNoise calls at it
        // are discarded outright.
        private const int NoiseMaxRepeatsInOneSpot = 10;

        // Simon's sight gate: the player must be within SightWidth degrees of
        // the eye's forward axis, closer than SightRange, and have an
        // unobstructed line of sight.
        private const float SightWidth = 70f;
        /// <summary>
        /// Compared against the squared distance (900) in FindTargetInSight, so no square root is
        /// taken.
        /// </summary>
        private const float SightRange = 30f;

        /// <summary>
        /// False until every audio source has been configured; Update keeps calling
        /// RouteAudioSources until it turns true.
        /// </summary>
        private bool _audioRouted;

        // Server-side state of the round currently awaiting a report.
        private int _awaitingRoundIndex = -1;
        /// <summary>
        /// Set by an accepted report, which ends the host's wait loop for the round early.
        /// </summary>
        private bool _roundReported;
        private bool _roundComplied;
        /// <summary>
        /// Set when a report arrives sooner than the round could be decided. The round still counts
        /// as reported, but EncounterRoutine then releases the game instead of scoring it.
        /// </summary>
        private bool _roundImplausible;
        /// <summary>
        /// realtimeSinceStartup when the round's rpc went out; the report timing guard measures
        /// against the same clock.
        /// </summary>
        private float _roundBegan;
        private float _roundSpeechSeconds;
        private float _roundWindow;
        private bool _roundSimonSaid;
        /// <summary>
        /// A report is accepted when elapsed plus this tolerance reaches the floor. For example,
        /// with 2.0 s of speech in a Simon round, a complied report at 1.8 s gives 1.8 + 0.25 =
        /// 2.05 ≥ 2.0 and is accepted; at 1.7 s it is flagged implausible.
        /// </summary>
        private const float ReportClockTolerance = 0.25f;

        // Local judge state, armed only on the target's machine.
        private bool _judging;
        /// <summary>
        /// The round being judged locally, kept so RunLocalObedienceCheck knows which words to
        /// activate and when.
        /// </summary>
        private SimonRound _judgeRound;
        /// <summary>
        /// Sent with the verdict. CloseWindowClientRpc resets it to -1, so a verdict sent after the
        /// window closed fails the host's index check.
        /// </summary>
        private int _judgeRoundIndex = -1;
        private bool _judgeReported;
        private PlayerControllerB _judgedPlayer;
        /// <summary>
        /// Holds the word offsets FirstAt and SecondAt used to activate each action at the moment
        /// it is spoken.
        /// </summary>
        private SimonCommandAudio.Sentence _localSentence;
        /// <summary>
        /// AudioSettings.dspTime at playback start. Word activation and the end of speech are
        /// measured from it, which keeps the judge aligned with the audio rather than the frame
        /// clock.
        /// </summary>
        private double _speechStartedAt;
        private bool _firstActivated;
        private bool _secondActivated;
        /// <summary>
        /// Keeps a jump counted from takeoff until the player is grounded again, so a jump is not
        /// lost between frames.
        /// </summary>
        private bool _jumpLatched;
        /// <summary>
        /// Set by VanishClientRpc. After that Update and DoAIInterval return at once, and hits and
        /// the wheels loop make no more sound.
        /// </summary>
        private bool _vanished;
        /// <summary>
        /// Net signed yaw since the turn word was spoken, built from clamped per-frame deltas in
        /// UpdateTurnAroundTracking.
        /// </summary>
        private float _yawNet;
        private float _lastYaw;
        private bool _turnAroundFired;
        /// <summary>
        /// Tracks, as an action bitmask, which commanded actions were activated, completed or
        /// violated. Begin, Activate and Observe feed it; Complete and Violated are read back.
        /// </summary>
        private readonly SimonCommandJudge _inputJudge = new SimonCommandJudge();

        /// <summary>
        /// Exists only on bystander machines; the target's own machine uses SimonSaysFocusEffect
        /// instead.
        /// </summary>
        private SpotlightController _observerSpotlight;
        private static readonly Color PunishSpotlightColor = new Color(1f, 0.06f, 0.04f);
        /// <summary>
        /// Host-side guard passed to DecideKill, so the kill rpc is sent at most once per instance.
        /// </summary>
        private bool _punishKillSent;
        /// <summary>
        /// Per-machine guard, so the black hole effect starts at most once even if the kill rpc
        /// arrives twice.
        /// </summary>
        private bool _punishKillApplied;

        // Walk animation driven by measured ground speed.
        private Vector3 _lastAnimPosition;
        /// <summary>
        /// False until the first sample, so the first measured delta is not taken from an unset
        /// position.
        /// </summary>
        private bool _animInitialized;
        private float _smoothedSpeed;
        private bool _walkAnimOn;

        // Config, null while no host plugin is loaded.
        private static SimonSaysConfig Cfg => Plugin.ModConfig;

        /// <summary>
        /// Falls back to 3.5 when no config or entry is loaded. The same value is reapplied on
        /// every roaming and approaching interval, so a config change takes hold without a respawn.
        /// </summary>
        private float ApproachSpeed => Cfg?.ApproachSpeed?.Value ?? 3.5f;
        // Fixed arrival radius: Simon's conversation distance, not a setting.
        private const float ArrivalStopDistance = 3.5f;
        // The chime beat every passed round allows before the next command cue.
        private const float PassChimeBeat = 0.35f;
        /// <summary>
        /// Lower bound on how long Simon stands still in DepartRoutine; the goodbye clip can
        /// stretch it.
        /// </summary>
        private float RetreatDuration => Cfg?.RetreatDuration?.Value ?? 3f;
        private bool DebugLogs => Cfg?.DebugLogs?.Value ?? false;

        /// <summary>
        /// Passed to both the observer spotlight and the focus effect when a presentation is built.
        /// </summary>
        private float SpotlightLumens => Cfg?.SpotlightLumens?.Value ?? 2000f;
        private float SpotlightVolumetricDimmer => Cfg?.SpotlightVolumetricDimmer?.Value ?? 1.5f;

        // Gap between consecutive clips in SpeakRoutine.
        private float WordGap => 0.04f;

        // Only during the live encounter: the target's camera, so Simon keeps
        // eye contact.
        internal Transform HeadLookTarget
        {
            // Returns null when Simon is dead, vanished, not presenting, or in DEPARTING or any
            // state numbered after it, so eye contact ends as the goodbye starts.
            get
            {
                if (!isActiveAndEnabled || isEnemyDead || _vanished ||
                    !_presentation.Presents || currentBehaviourStateIndex >= (int)SimonState.DEPARTING)
                    return null;
                // Resolves the presented slot rather than targetPlayer, so on clients it follows
                // what the host announced.
                PlayerControllerB player = ObnoTec.Shared.VictimRpc.FromSlot(_presentation.Slot);
                if (player == null || player.isPlayerDead || player.gameplayCamera == null)
                    return null;
                return player.gameplayCamera.transform;
            }
        }

        // Logging
        private void DLog(string m)
        {
            // Goes to the plugin log only when the DebugLogs config entry is on; with no config
            // loaded it stays silent.
            if (DebugLogs) Plugin.Log.LogInfo($"[SimonSays] {m}");
        }

        // AudioClip.length without touching a null clip.
        private static float ClipLen(AudioClip c)
            => c != null ? c.length : 0f;

        /// <summary>
        /// Links the prefab's named audio children with the base class audio fields and finds the
        /// animator and eye. A failure is logged rather than thrown, so the rest of the spawn can
        /// continue.
        /// </summary>
        public override void Awake()
        {
            try
            {
                base.Awake();

                // Locate the sound sources by name on the prefab.
                Transform sfxTf = transform.Find("CreatureSFX");
                // Find searches only direct children, so the sources must sit one level below the
                // root.
                if (sfxTf != null) _sfxSource = sfxTf.GetComponent<AudioSource>();
                Transform voiceTf = transform.Find("CreatureVoice");
                if (voiceTf != null) _voiceSource = voiceTf.GetComponent<AudioSource>();

                // Wire the base fields and the found sources to each other,
                // whichever side is missing.
                if (creatureSFX == null && _sfxSource != null) creatureSFX = _sfxSource;
                // After these four lines both pairs agree wherever either side existed. For
                // example, with no "CreatureSFX" child but creatureSFX assigned, _sfxSource takes
                // creatureSFX.
                if (creatureVoice == null && _voiceSource != null) creatureVoice = _voiceSource;
                if (_sfxSource == null) _sfxSource = creatureSFX;
                if (_voiceSource == null) _voiceSource = creatureVoice;

                // Falls back to an Animator on the root itself when the base field was left empty.
                if (creatureAnimator == null)
                    creatureAnimator = GetComponent<Animator>();

                // The prefab names its view origin "Eye".
                if (eye == null)
                {
                    // The eye is the origin for sight checks and hearing; without it
                    // FindTargetInSight finds nobody and hearing falls back to the root.
                    Transform eyeTf = transform.Find("Eye");
                    if (eyeTf != null) eye = eyeTf;
                }

                // Runs here and again in Start. ConfigureSource only writes fixed values, so the
                // repeat is harmless and also reaches sources that were filled in between.
                ConfigureVoiceMix();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.Awake: {e}");
            }
        }

        /// <summary>
        /// Configures the agent for roaming, seeds the walk animation and, on the server, enters
        /// ROAMING. Like Awake, it logs failures instead of throwing.
        /// </summary>
        public override void Start()
        {
            try
            {
                base.Start();
                Plugin.EnsureScanNode(gameObject);

                ConfigureVoiceMix();
                // Retried from Update until every source reports configured.
                _audioRouted = RouteAudioSources();

                if (agent != null)
                {
                    // Roaming uses a zero stopping distance; DoApproaching replaces it with the
                    // arrival margin.
                    agent.speed = ApproachSpeed;
                    agent.stoppingDistance = 0f;
                    // An area mask of 0 matches no NavMesh area; -1 sets every bit, so all areas
                    // are walkable.
                    if (agent.areaMask == 0)
                        agent.areaMask = -1;
                    // Lets him walk off-mesh links such as ladders.
                    agent.autoTraverseOffMeshLink = true;
                    // Keeps a positive door speed: the enemy type's own multiplier when it has
                    // one, otherwise 1.
                    if (openDoorSpeedMultiplier <= 0f)
                        openDoorSpeedMultiplier = enemyType != null && enemyType.doorSpeedMultiplier > 0f
                            ? enemyType.doorSpeedMultiplier
                            : 1f;
                }

                // Seeds the walk animation's reference position, so the first UpdateWalkAnimation
                // measures a real step rather than a jump from the origin.
                _lastAnimPosition = transform.position;
                _animInitialized = true;

                // SwitchToBehaviourClientRpc is a ClientRpc: only the server sends it.
                if (IsServer)
                    SwitchToBehaviourClientRpc((int)SimonState.ROAMING);

                // Debug line reporting whether the agent landed on the NavMesh and which area mask
                // and door speed it ended with.
                DLog($"spawned. IsServer={IsServer} agentOnNavMesh={agent != null && agent.isOnNavMesh} " +
                     $"areaMask={(agent!=null?agent.areaMask:0)} doorSpeed={openDoorSpeedMultiplier}");

                // Debug aid only: logs the level's enemy power as counted with Simon present, for
                // comparison with the value logged in OnDestroy.
                if (IsServer && RoundManager.Instance != null && enemyType != null)
                {
                    DLog($"inside enemy power with Simon spawned: " +
                         $"{RoundManager.Instance.currentEnemyPower} (PowerLevel {enemyType.PowerLevel})");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.Start: {e}");
            }
        }

        /// <summary>
        /// Subscribes to the networked slot and then replays its current value once. A client that
        /// spawns after the host already announced a target still mirrors it and presents at once.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            try
            {
                _targetSlot.OnValueChanged += OnTargetSlotChanged;
                // -1 as the previous value, the slot's idle value, since no earlier value has been
                // seen on this machine.
                OnTargetSlotChanged(-1, _targetSlot.Value);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.OnNetworkSpawn: {e}");
            }
        }

        /// <summary>
        /// Unsubscribes before base teardown and ends the presentation, so no spotlight or focus
        /// effect outlives the network object.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            try
            {
                _targetSlot.OnValueChanged -= OnTargetSlotChanged;
                EndPresentation();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.OnNetworkDespawn: {e}");
            }
            base.OnNetworkDespawn();
        }

        /// <summary>
        /// Runs on every machine: the ownership guard, base update, audio routing retries and walk
        /// animation. Only the server decides the wheels loop.
        /// </summary>
        public override void Update()
        {
            try
            {
                // Called before the vanished check, so it keeps running every frame after the fade
                // too.
                _ownership.Ensure(this, Plugin.Log);
                if (_vanished) return;
                // Skipped after vanish, so base-class movement and sync stop along with the body.
                base.Update();
                // Retried each frame until RouteAudioSources succeeds for every source.
                if (!_audioRouted) _audioRouted = RouteAudioSources();
                UpdateWalkAnimation();

                // The server drives the wheels loop from the agent's velocity.
                if (IsServer)
                {
                    // A squared speed above 0.01 means faster than 0.1 m/s.
                    bool moving = agent != null && agent.velocity.sqrMagnitude > 0.01f;
                    if (moving != _wheelsLoopDesired)
                    {
                        _wheelsLoopDesired = moving;
                        // Sent only on a change, so the loop toggles once per start or stop of
                        // movement.
                        SetWheelsLoopClientRpc(moving);
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.Update: {e}");
            }
        }

        /// <summary>
        /// Drives the walk bool from the root's measured horizontal speed. It works the same on
        /// every machine, whatever moves the transform there.
        /// </summary>
        private void UpdateWalkAnimation()
        {
            if (creatureAnimator == null) return;
            if (!_animInitialized)
            {
                _lastAnimPosition = transform.position;
                _animInitialized = true;
                return;
            }
            // Only horizontal motion counts, so climbing or a height snap does not trigger the
            // walk cycle on its own.
            Vector3 delta = transform.position - _lastAnimPosition;
            delta.y = 0f;
            _lastAnimPosition = transform.position;
            // A zero deltaTime gives speed 0 rather than a division by zero.
            float speed = Time.deltaTime > 0f ? delta.magnitude / Time.deltaTime : 0f;
            // Exponential smoothing that does not depend on frame rate. At 60 fps the factor is 1
            // − e^(−8·0.0167) ≈ 0.125, so the value moves about an eighth of the way toward the
            // measured speed each frame.
            _smoothedSpeed = Mathf.Lerp(_smoothedSpeed, speed, 1f - Mathf.Exp(-8f * Time.deltaTime));
            // Hysteresis keeps the walk cycle from flickering near standstill.
            if (_walkAnimOn && _smoothedSpeed < 0.1f) _walkAnimOn = false;
            else if (!_walkAnimOn && _smoothedSpeed > 0.22f) _walkAnimOn = true;
            // Written every frame, but it changes only when the 0.1 / 0.22 hysteresis thresholds
            // are crossed.
            creatureAnimator.SetBool("isWalking", _walkAnimOn);
        }

        /// <summary>
        /// Server-side roaming and approaching. The encounter states are driven by coroutines
        /// instead, so the switch covers only these two.
        /// </summary>
        public override void DoAIInterval()
        {
            try
            {
                if (_vanished) return;
                // base.DoAIInterval runs on every machine; everything after it is server-only.
                base.DoAIInterval();
                if (!IsServer) return;
                if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead) return;
                // After the encounter ends Simon only waits for the vanish, so he never roams
                // again.
                if (_encounterFinished) return;

                // The encounter states after APPROACHING match no case here; EncounterRoutine
                // advances through them.
                switch ((SimonState)currentBehaviourStateIndex)
                {
                    case SimonState.ROAMING:
                        DoRoaming();
                        break;
                    case SimonState.APPROACHING:
                        DoApproaching();
                        break;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.DoAIInterval: {e}");
            }
        }

        /// <summary>
        /// base.HitEnemy is not called. A hit only plays the swing clip, and only when playHitSFX
        /// is set and Simon has not vanished.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            try
            {
                if (playHitSFX && !_vanished)
                    ObnoTec.Shared.CreatureAudioSetup.TransmitOneShot(creatureSFX, jesterSwingClip, SfxVolume);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.HitEnemy: {e}");
            }
        }

        /// <summary>
        /// Stops the host's encounter and announces the death, then tears down local effects. It
        /// ends either in the base class's destroying kill or in a plain despawn by the server.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            try
            {
                if (IsServer)
                {
                    // Stopped before the slot is written, so the coroutine cannot announce
                    // anything after the death.
                    StopEncounterRoutine();
                    WriteTargetSlot(SimonTargetSlotLogic.HostEvent.SimonDeath);
                }
                // Runs on every machine that receives the kill, ending speech, judging, the loop
                // and the presentation.
                CleanupEffects();
                // Only a destroyable enemy type takes the base path with destroy set.
                if (destroy && enemyType != null && enemyType.canBeDestroyed)
                {
                    base.KillEnemy(true);
                    return;
                }
                // Otherwise the server despawns the object directly, without calling
                // base.KillEnemy.
                if (IsServer) DespawnSelf();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.KillEnemy: {e}");
            }
        }

        /// <summary>
        /// Base handling runs on every machine first. After that, only the server remembers noises,
        /// and only while roaming with the encounter not finished.
        /// </summary>
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            try
            {
                base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
                // For example, a noise reported with timesPlayedInOneSpot 11 is dropped, while 10
                // still counts.
                if (!IsServer || _vanished || _encounterFinished || timesPlayedInOneSpot > NoiseMaxRepeatsInOneSpot)
                    return;
                // Noise only matters while he is still roaming.
                if (currentBehaviourStateIndex != (int)SimonState.ROAMING) return;
                // Hearing is measured from the eye when there is one, otherwise from the root.
                Transform ear = eye != null ? eye : transform;
                // Record itself applies the 0.5 loudness floor and the 20 m hearing range measured
                // from the ear position.
                _noiseMemory.Record(noisePosition, noiseLoudness, NoiseMinLoudness, ear.position, NoiseHearingRange);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.DetectNoise: {e}");
            }
        }

        // ── Behavior implementations ────────────────────────────────

        private void DoRoaming()
        {
            // Stays idle when there is no agent or a target is already held, until AbandonApproach
            // clears it.
            if (agent == null || _hasTarget) return;
            agent.speed = ApproachSpeed;
            agent.stoppingDistance = 0f;

            // Sight is checked before noise, so a visible player always wins over a remembered
            // sound.
            PlayerControllerB target = FindTargetInSight();
            if (target != null)
            {
                BeginApproach(target);
                return;
            }

            // A reseed replaces the current search for this interval, so the fallback search start
            // below is skipped.
            if (TryReseedSearchAtNoise()) return;

            // Starts a fresh search around the current position whenever none is running.
            if ((currentSearch == null) || !currentSearch.inProgress)
                StartSearch(transform.position);
        }

        // The first living, targetable player inside the sight cone with line
        // of sight, or null.
        private PlayerControllerB FindTargetInSight()
        {
            // Without an eye there is no sight origin, so nobody is found.
            if (eye == null) return null;
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 eyePos = eye.position;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];
                if (p == null || p.gameplayCamera == null) continue;
                // Players on approach cooldown are skipped next, so an abandoned target cannot be
                // picked again within 30 s.
                if (!PlayerIsTargetable(p, false, false, true)) continue;
                if (OnApproachCooldown(p)) continue;

                // Measured to the player's camera, so both range and angle use head position.
                Vector3 toPlayer = p.gameplayCamera.transform.position - eyePos;
                if (toPlayer.sqrMagnitude >= SightRange * SightRange) continue;
                // Vector3.Angle spans 0 to 180 degrees, so 70 here makes a cone 140 degrees wide
                // around the eye's forward axis.
                if (Vector3.Angle(eye.forward, toPlayer) >= SightWidth) continue;
                // Checked from both ends.
                if (Physics.Linecast(eyePos, p.gameplayCamera.transform.position,
                                     mask, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.Linecast(p.gameplayCamera.transform.position, eyePos,
                                     mask, QueryTriggerInteraction.Ignore)) continue;

                // The first qualifying player in allPlayerScripts order wins, not the nearest.
                return p;
            }
            return null;
        }

        // Restarts the search at a remembered noise, at most once per cooldown.
        private bool TryReseedSearchAtNoise()
        {
            // Even within the cooldown the memory is kept, so the noise can still be used once the
            // cooldown runs out.
            if (Time.time < _nextNoiseReseedTime) return false;
            // TryTake yields a noise no older than 3 seconds, if one is held.
            if (!_noiseMemory.TryTake(NoiseMemorySeconds, out Vector3 noise)) return false;

            // With a 4 s cooldown, noises arriving every second reseed at most at t = 0, 4, 8 and
            // so on.
            _nextNoiseReseedTime = Time.time + NoiseReseedCooldown;
            StopSearch(currentSearch, true);
            // Restarts the search centred on the noise, passing the current search object as the
            // second argument.
            StartSearch(noise, currentSearch);
            return true;
        }

        /// <summary>
        /// Server-side capture of a target: stops searching, records the slot and the approach
        /// start, then tells clients the target before switching state.
        /// </summary>
        private void BeginApproach(PlayerControllerB player)
        {
            StopSearch(currentSearch, true);
            // Cleared so a noise heard before the chase cannot reseed the search after an
            // abandoned approach.
            _noiseMemory.Clear();

            // The slot is the player's playerClientId; every later rpc and the networked slot use
            // this number.
            _targetPlayerSlot = (int)player.playerClientId;
            _hasTarget = true;
            targetPlayer = player;
            _approachStartedAt = Time.time;
            _pathFailingSince = -1f;

            DLog($"acquired target {player.playerUsername}");
            // The target is announced before the state switch, so clients have it mirrored when
            // APPROACHING begins.
            SetTargetPlayerClientRpc(_targetPlayerSlot);
            SwitchToBehaviourClientRpc((int)SimonState.APPROACHING);
        }

        /// <summary>
        /// One server interval of the approach: check the target, the 25 s budget and the path,
        /// then start the encounter when the target is in range.
        /// </summary>
        private void DoApproaching()
        {
            // Once the encounter has started, or with no target held, approach intervals do
            // nothing.
            if (_encounterStarted || !_hasTarget) return;

            // Abort if the target is no longer valid ...
            if (!TargetStillValid() || !PlayerIsTargetable(targetPlayer, false, false, true))
            {
                // Covers death, disconnection, leaving Simon's side of the building and becoming
                // untargetable.
                AbandonApproach("target is no longer targetable");
                return;
            }
            // ... or the approach budget ran out.
            if (Time.time - _approachStartedAt > 25f)
            {
                // 25 s after BeginApproach the chase ends, even if a path exists.
                AbandonApproach("approach budget spent");
                return;
            }
            // Without an agent there is nothing to steer, but the validity and budget checks above
            // still run.
            if (agent == null) return;

            agent.speed = ApproachSpeed;
            // AgentStoppingDistance derives the agent's stop from the 3.5 m arrival radius; per
            // the note below, the agent stops a margin inside it.
            agent.stoppingDistance = SimonEncounterMath.AgentStoppingDistance(ArrivalStopDistance);

            // A success clears the failure run. A failure either starts the run or, after 1 s of
            // failures with no success in between, gives up. For example, failures at 10.0 s, 10.2
            // s and 11.0 s abandon the approach at 11.0 s.
            if (SetDestinationToPosition(targetPlayer.transform.position, true))
                _pathFailingSince = -1f;
            else if (_pathFailingSince < 0f)
                _pathFailingSince = Time.time;
            else if (Time.time - _pathFailingSince >= 1f)
            {
                // Gives the target back with a cooldown rather than retrying each interval.
                AbandonApproach("no path to the target");
                return;
            }

            // Arrival is judged on the flat within 3.5 m, with a height gap of at most 2.4 m; the
            // agent stops a margin inside that distance, so it arrives within it.
            Vector3 toTarget = targetPlayer.transform.position - transform.position;
            // The full offset is passed, and WithinApproachRange checks it against the flat and
            // height limits noted above.
            if (!SimonEncounterMath.WithinApproachRange(toTarget.x, toTarget.y, toTarget.z,
                    ArrivalStopDistance))
                return;

            // Set before the coroutine starts, so the next AI interval returns at the first check.
            _encounterStarted = true;
            if (currentSearch != null && currentSearch.inProgress)
                StopSearch(currentSearch, true);
            // Hold station for the whole encounter.
            HoldStationForEncounter();
            // The handle is kept so StopEncounterRoutine and AbortEncounter can stop the
            // encounter.
            _stateCoroutine = StartCoroutine(EncounterRoutine());
        }

        // Gives the target back and returns Simon to roaming.
        private void AbandonApproach(string reason)
        {
            // Puts the lost target on a 30 s cooldown, clears the server's target, announces the
            // abort through the slot, resets the stop distance, and returns every machine to
            // ROAMING.
            DLog($"giving up the approach: {reason}");
            if (targetPlayer != null)
                StartApproachCooldown(targetPlayer);
            _hasTarget = false;
            targetPlayer = null;
            _targetPlayerSlot = -1;
            // Written while _targetPlayerSlot is already -1, so HostSlotAfter receives the cleared
            // slot.
            WriteTargetSlot(SimonTargetSlotLogic.HostEvent.Abort);
            if (agent != null) agent.stoppingDistance = 0f;
            // Clients drop their mirrored target; the host ignores the rpc because it already
            // cleared its own.
            ClearTargetPlayerClientRpc();
            SwitchToBehaviourClientRpc((int)SimonState.ROAMING);
        }

        /// <summary>
        /// Sized to the current player array and reallocated when that length changes, which also
        /// drops every cooldown set before.
        /// </summary>
        private void StartApproachCooldown(PlayerControllerB player)
        {
            PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
            if (_approachCooldownUntil == null || _approachCooldownUntil.Length != all.Length)
                _approachCooldownUntil = new float[all.Length];
            int slot = (int)player.playerClientId;
            // Slots outside the array are skipped, so an out-of-range id never throws.
            if (slot >= 0 && slot < _approachCooldownUntil.Length)
                _approachCooldownUntil[slot] = Time.time + 30f;
        }

        /// <summary>
        /// True while Time.time is before the player's stored expiry; unknown slots and an
        /// unallocated array mean no cooldown.
        /// </summary>
        private bool OnApproachCooldown(PlayerControllerB player)
        {
            int slot = (int)player.playerClientId;
            return _approachCooldownUntil != null && slot >= 0 &&
                slot < _approachCooldownUntil.Length &&
                Time.time < _approachCooldownUntil[slot];
        }

        // Stands Simon still for the encounter.
        private void HoldStationForEncounter()
        {
            // Also clears the base class's steering toward the target, which
            // would otherwise re-assign the destination and undo the stop.
            movingTowardsTargetPlayer = false;
            // Clears the base class's destination steering as well, for the same reason as the
            // comment above.
            moveTowardsDestination = false;
            // Unity rejects path and stop calls on an agent that is disabled or off the NavMesh,
            // so those agents only get the flags cleared.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            agent.ResetPath();
            // Velocity is zeroed along with the path, so the agent does not glide on after the
            // stop.
            agent.velocity = Vector3.zero;
            agent.isStopped = true;
        }

        // True while the held target is still the living, controlled player on
        // Simon's side of the building and, on the server, still connected.
        private bool TargetStillValid()
        {
            // isInsideFactory must equal !isOutside, so a player who changes building side drops
            // out. NetworkManager.ConnectedClients is only available on the server, hence the
            // IsServer short-circuit in the last clause.
            return _hasTarget
                && targetPlayer != null
                && !targetPlayer.isPlayerDead
                && targetPlayer.isPlayerControlled
                && targetPlayer.isInsideFactory == !isOutside
                && (!IsServer ||
                    (NetworkManager != null &&
                     NetworkManager.ConnectedClients.ContainsKey(targetPlayer.actualClientId)));
        }

        // Waits out a pause, but ends early the moment the target is no longer valid.
        private IEnumerator WaitWhileTargetValid(float seconds)
        {
            // Returns the same way whether the time ran out or the target was lost, so callers
            // must check TargetStillValid again afterwards.
            float until = Time.time + seconds;
            while (Time.time < until && TargetStillValid()) yield return null;
        }

        // Points Simon at the target on the horizontal plane (yaw only).
        private void FaceTarget()
        {
            // Rotation is yaw only, and it is skipped when the target is within 0.1 m
            // horizontally, so LookRotation never gets a near-zero vector.
            if (targetPlayer == null) return;
            Vector3 aim = targetPlayer.transform.position - transform.position;
            aim.y = 0f;
            // Applied once at encounter start; nothing in this class re-aims Simon afterwards.
            if (aim.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(aim);
        }

        // The host owns the encounter clock and advances through the states.
        private IEnumerator EncounterRoutine()
        {
            // Host timeline: focus, intro, roll the round sequence, then for each round speak,
            // wait for the report or a timeout, and score. Any loss of target, missing report or
            // implausible timing leads to DepartRoutine.
            FaceTarget();
            SwitchToBehaviourClientRpc((int)SimonState.ZONING_IN);
            // The slot is written before the rpc, so late joiners see the focus through the
            // networked value too.
            WriteTargetSlot(SimonTargetSlotLogic.HostEvent.FocusStart);
            BeginFocusClientRpc(_targetPlayerSlot);
            yield return WaitWhileTargetValid(FocusLeadIn);

            // The intro is skipped when the target was lost during the lead-in; the game loop
            // below then departs at its first check.
            if (TargetStillValid())
            {
                PlayIntroClientRpc();
                // The wait is the intro length plus 1.2 s; a missing clip makes it just 1.2 s.
                yield return WaitWhileTargetValid(ClipLen(Plugin.LetsPlayClip) + 1.2f);
            }

            // Three rounds when no config is loaded.
            int rounds = Cfg != null ? Cfg.Rounds : 3;
            var sequence = new List<SimonRound>(rounds);
            // Up to 32 rolls of the whole sequence. For 3 rounds at chance 0.6, one roll is
            // all-Simon with probability 0.216 and all-trap with 0.064, so most sequences settle
            // on the first try.
            for (int guard = 0; guard < 32; guard++)
            {
                sequence.Clear();
                bool anySimon = false, anyTrap = false;
                for (int i = 0; i < rounds; i++)
                {
                    // The third argument is false on every roll here.
                    SimonRound r = SimonSaysWords.Roll(
                        Cfg != null ? Cfg.SimonChance : 0.6f,
                        Cfg != null ? Cfg.TwoActionChance : 0.5f,
                        false);
                    sequence.Add(r);
                    // Tracks whether the roll holds at least one Simon round and at least one
                    // trap.
                    anySimon |= r.SimonSaid;
                    anyTrap |= !r.SimonSaid;
                }
                // Reroll until the sequence mixes both kinds, unless the chance
                // is at an extreme.
                float odds = Cfg != null ? Cfg.SimonChance : 0.6f;
                // Accepts the roll at once for a single round or an extreme chance, since a mix is
                // then impossible or not wanted.
                if (rounds < 2 || odds <= 0f || odds >= 1f || (anySimon && anyTrap)) break;
            }
            float simonOdds = Cfg != null ? Cfg.SimonChance : 0.6f;
            // If 32 rolls still gave a one-sided sequence, one random round is rerolled with the
            // opposite kind forced. Random.Range with ints excludes the maximum, so idx falls in
            // 0..rounds−1.
            if (rounds > 1 && simonOdds > 0f && simonOdds < 1f)
            {
                bool allSimon = sequence.TrueForAll(r => r.SimonSaid);
                bool allTrap = sequence.TrueForAll(r => !r.SimonSaid);
                if (allSimon || allTrap)
                {
                    int idx = Random.Range(0, rounds);
                    // A chance of 0 is passed when every round was Simon and 1 when every round
                    // was a trap, forcing the other kind.
                    sequence[idx] = SimonSaysWords.Roll(
                        allSimon ? 0f : 1f,
                        Cfg != null ? Cfg.TwoActionChance : 0.5f,
                        false);
                }
            }

            for (int i = 0; i < rounds; i++)
            {
                // Checked before every round; a lost target gets the TargetLost announcement and a
                // departure.
                if (!TargetStillValid())
                {
                    EndFocusForAll(SimonTargetSlotLogic.HostEvent.TargetLost);
                    yield return DepartRoutine();
                    yield break;
                }

                SimonRound round = sequence[i];
                // Simon rounds get Window (4 s by default); traps get the shorter TrapWindow (0.85
                // s by default).
                float window = round.SimonSaid
                    ? (Cfg != null ? Cfg.Window : 4f)
                    : (Cfg != null ? Cfg.TrapWindow : 0.85f);

                SimonCommandAudio.Sentence sentence = null;
                // The host builds the sentence too, because the clip length sets its own timing
                // guard and timeout; each client builds its own copy in SpeakCommandRoutine.
                try { sentence = SimonCommandAudio.Build(round); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError($"[SimonSays] Cannot compose command: {e}");
                }

                // An unbuildable sentence releases the game.
                if (sentence == null)
                {
                    // Without a sentence the host cannot time the round, so it ends the game
                    // rather than waiting out a timeout.
                    EndFocusForAll(SimonTargetSlotLogic.HostEvent.Abort);
                    yield return DepartRoutine();
                    yield break;
                }

                DLog($"round {i + 1}/{rounds}: {round}");
                // The report-guard state is filled before SpeakRoundClientRpc, so any report for
                // index i is checked against this round's values.
                _awaitingRoundIndex = i;
                _roundReported = _roundComplied = _roundImplausible = false;
                _roundSpeechSeconds = sentence.Clip.length;
                _roundWindow = window;
                _roundSimonSaid = round.SimonSaid;
                SwitchToBehaviourClientRpc((int)SimonState.WAITING_FOR_RESPONSE_BEFORE_SPEAKING);
                // realtimeSinceStartup is the same clock used by ReportRoundOutcomeServerRpc, so
                // the two measure identical elapsed time.
                float roundBegan = Time.realtimeSinceStartup;
                _roundBegan = roundBegan;

                // The round travels packed into one int; each client unpacks it and rebuilds the
                // same sentence.
                SpeakRoundClientRpc(round.Pack(), i, window);

                bool judgingState = false;
                // Timeout is clip length + window + 2.5 s. For example, a 2 s clip with a 4 s
                // window gives up after 8.5 s without a report.
                while (!_roundReported &&
                       Time.realtimeSinceStartup - roundBegan < sentence.Clip.length + window + 2.5f)
                {
                    // Losing the target breaks out at once; the check after the loop then
                    // announces TargetLost.
                    if (!TargetStillValid()) break;
                    // Switch to judging once the command has been spoken.
                    if (!judgingState && Time.realtimeSinceStartup - roundBegan >= sentence.Clip.length)
                    {
                        // JUDGING_RESPONSE is sent once, the first frame after the clip length has
                        // passed.
                        judgingState = true;
                        SwitchToBehaviourClientRpc((int)SimonState.JUDGING_RESPONSE);
                    }
                    yield return null;
                }
                // Clears _judging and the judge index on every machine.
                CloseWindowClientRpc();
                // Closed only after the close rpc, so a report sent exactly at
                // the timeout still counts.
                _awaitingRoundIndex = -1;

                // Any of the three ends the game without scoring: lost target, no report by the
                // timeout, or a report that came too early.
                if (!TargetStillValid() || !_roundReported || _roundImplausible)
                {
                    if (!_roundReported)
                        Plugin.Log.LogWarning("[SimonSays] Round report timed out; releasing the encounter.");
                    EndFocusForAll(TargetStillValid()
                        ? SimonTargetSlotLogic.HostEvent.NoResponse
                        : SimonTargetSlotLogic.HostEvent.TargetLost);
                    yield return DepartRoutine();
                    yield break;
                }

                // complied means the player did the commanded action. A Simon round passes when
                // they did; a trap round passes when they did not. For example, complied = true in
                // a trap round fails.
                bool passed = round.SimonSaid ? _roundComplied : !_roundComplied;
                DLog($"round {i + 1}: {(passed ? "PASS" : "FAIL")}");
                // A failed round hands over to the punishment sequence, which departs on its own,
                // so the encounter ends here.
                if (!passed)
                {
                    yield return PunishRoutine(i + 1);
                    yield break;
                }
                // Sent for every passed round, including the last.
                PlayPassChimeClientRpc();
                // The chime beat, then, after a genuine command only, the extra pause. A trap
                // pass needs no more: the window itself was the silence.
                if (i + 1 < rounds)
                    yield return WaitWhileTargetValid(PassChimeBeat + (round.SimonSaid
                        ? (Cfg != null ? Cfg.RoundPause : 0.05f) : 0f));
            }

            // A short hold after the last chime, before congratulations.
            yield return WaitWhileTargetValid(0.55f);
            if (!TargetStillValid())
            {
                EndFocusForAll(SimonTargetSlotLogic.HostEvent.TargetLost);
                yield return DepartRoutine();
                yield break;
            }

            // Victory path: congratulations, then departure.
            SwitchToBehaviourClientRpc((int)SimonState.SUCCESS);
            // SUCCESS is announced before the line plays, so clients switch state first.
            PlayCongratulationsClientRpc();
            // The clip length plus 0.9 s, or 0.9 s when the clip is missing.
            yield return WaitWhileTargetValid(ClipLen(Plugin.CongratulationsClip) + 0.9f);
            if (!TargetStillValid())
                EndFocusForAll(SimonTargetSlotLogic.HostEvent.TargetLost);
            yield return DepartRoutine();
        }

        /// <summary>
        /// Walks the punishment beats in timeline order. Each wait is only the gap from the
        /// previous beat's scheduled time, so the beats keep their offsets from the start. It then
        /// ends the focus and departs.
        /// </summary>
        private IEnumerator PunishRoutine(int roundNumber)
        {
            float elapsed = 0f;
            var beat = SimonSaysEncounterTimeline.PunishBeat.RedSnap;
            while (beat != SimonSaysEncounterTimeline.PunishBeat.Done)
            {
                float wait = SimonSaysEncounterTimeline.PunishBeatAt(beat) - elapsed;
                // A zero or negative gap runs the beat in the same frame.
                if (wait > 0f) yield return new WaitForSeconds(wait);
                // Set to the scheduled time rather than a measured one, so frame overshoot in one
                // wait is not added to the next gap.
                elapsed = SimonSaysEncounterTimeline.PunishBeatAt(beat);

                // Checked after every pause: an encounter that already ended
                // must not still run a beat.
                if (_encounterFinished)
                {
                    Plugin.Log.LogInfo($"[SimonSays] Punish: stopped before {beat}; " +
                        "the encounter already ended.");
                    yield break;
                }

                // NextPunishBeat eventually returns Done, which ends the loop.
                RunPunishBeat(beat, roundNumber);
                beat = SimonSaysEncounterTimeline.NextPunishBeat(beat);
            }

            // The focus ends with FocusEnd only after every beat has run.
            EndFocusForAll(SimonTargetSlotLogic.HostEvent.FocusEnd);
            yield return DepartRoutine();
        }

        /// <summary>
        /// Host side of one beat: the red snap switches to FAILURE and turns spotlights red, the
        /// blackout dims them, and the kill beat tries to send the kill.
        /// </summary>
        private void RunPunishBeat(SimonSaysEncounterTimeline.PunishBeat beat, int roundNumber)
        {
            switch (beat)
            {
                case SimonSaysEncounterTimeline.PunishBeat.RedSnap:
                    SwitchToBehaviourClientRpc((int)SimonState.FAILURE);
                    PlayerFailedClientRpc();
                    Plugin.Log.LogInfo($"[SimonSays] Punish: {TargetName()} failed round {roundNumber}; spotlight red, " +
                        $"kill due in {SimonSaysEncounterTimeline.PunishKillAt:F1} s.");
                    break;
                case SimonSaysEncounterTimeline.PunishBeat.Blackout:
                    PunishBlackoutClientRpc();
                    // The logged duration is the fixed literal 0.3.
                    Plugin.Log.LogInfo($"[SimonSays] Punish: blackout for {0.3f:F1} s.");
                    break;
                case SimonSaysEncounterTimeline.PunishBeat.Kill:
                    SendPunishKill();
                    break;
            }
        }

        /// <summary>
        /// Re-checks, at the moment of the kill, that the round, the encounter and the target are
        /// all still live. DecideKill combines these with the already-sent flag, and only its Kill
        /// verdict sends the rpc.
        /// </summary>
        private void SendPunishKill()
        {
            // Re-checks the round, the encounter and the target at the kill itself.
            StartOfRound start = StartOfRound.Instance;
            // RoundLive judges the ship and game flags; with no StartOfRound instance the round
            // counts as not live.
            bool roundLive = start != null
                && SimonSaysEncounterTimeline.RoundLive(start.shipHasLanded, start.inShipPhase,
                    start.shipIsLeaving, start.newGameIsLoading, start.allPlayersDead);
            bool encounterLive = !_encounterFinished && !isEnemyDead
                && NetworkObject != null && NetworkObject.IsSpawned;
            int targetPlayerSlot = targetPlayer != null ? (int)targetPlayer.playerClientId : -1;
            // The target must be valid and its slot must still resolve back to this same player
            // object.
            bool targetLive = TargetStillValid()
                && ObnoTec.Shared.VictimRpc.FromSlot(targetPlayerSlot) == targetPlayer;

            // _punishKillSent is passed in, so a second call on this instance yields
            // AlreadyKilled.
            var verdict = SimonSaysEncounterTimeline.DecideKill(
                _punishKillSent, encounterLive, roundLive, targetLive);
            if (verdict != SimonSaysEncounterTimeline.KillVerdict.Kill)
            {
                Plugin.Log.LogInfo($"[SimonSays] Punish: no kill for {TargetName()} ({DescribeNoKill(verdict)}).");
                return;
            }

            // Marked before the rpc goes out, so the guard holds even if the send throws.
            _punishKillSent = true;
            // The second argument fills the rpc's ClientRpcParams, built by VictimRpc.TargetOwner
            // from the target player.
            KillFailedTargetClientRpc((ulong)targetPlayerSlot,
                ObnoTec.Shared.VictimRpc.TargetOwner(targetPlayer));
            Plugin.Log.LogInfo($"[SimonSays] Punish: kill sent for {TargetName()} (slot {targetPlayerSlot}, " +
                $"owner client {targetPlayer.OwnerClientId}).");
        }

        // Names the verdict for the kill-skip log.
        private string DescribeNoKill(SimonSaysEncounterTimeline.KillVerdict verdict)
        {
            // The default branch re-runs TargetStillValid's conditions in the same order to name
            // the first that failed. If all of them hold, the only remaining cause is a slot that
            // resolved to another player.
            switch (verdict)
            {
                case SimonSaysEncounterTimeline.KillVerdict.AlreadyKilled: return "kill already sent";
                case SimonSaysEncounterTimeline.KillVerdict.EncounterStopped: return "encounter stopped";
                case SimonSaysEncounterTimeline.KillVerdict.RoundEnding: return "round ending";
                default:
                    if (!_hasTarget || targetPlayer == null) return "no target";
                    if (targetPlayer.isPlayerDead) return "target already dead";
                    if (!targetPlayer.isPlayerControlled) return "target not controlled";
                    if (targetPlayer.isInsideFactory == isOutside) return "target left his side of the building";
                    if (NetworkManager == null || !NetworkManager.ConnectedClients.ContainsKey(targetPlayer.actualClientId))
                        return "target disconnected";
                    return "target slot does not resolve";
            }
        }

        /// <summary>
        /// Log helper; falls back to "no target" when no player is held.
        /// </summary>
        private string TargetName()
            => targetPlayer != null ? targetPlayer.playerUsername : "no target";

        /// <summary>
        /// Runs at most once: announces DEPARTING, closes any window, says goodbye and holds still.
        /// Then it announces the vanish, sends the vanish rpc and despawns after the fade time.
        /// </summary>
        private IEnumerator DepartRoutine()
        {
            // The flag is set at once, so a second caller returns and DoAIInterval, DetectNoise
            // and the punish beats stop.
            if (_encounterFinished) yield break;
            _encounterFinished = true;
            SwitchToBehaviourClientRpc((int)SimonState.DEPARTING);
            CloseWindowClientRpc();
            PlayGoodbyeClientRpc();
            // Simon stands still through the goodbye whatever state he was in.
            HoldStationForEncounter();
            // He stays put through the goodbye.
            float holdUntil = Time.time + Mathf.Max(RetreatDuration,
                ClipLen(Plugin.GoodbyeClip) + 0.2f);
            // With a valid target the hold can end early on target loss; the remainder is then
            // waited out below anyway.
            if (TargetStillValid())
            {
                // If the target is lost mid-hold, the focus ends right away with TargetLost.
                yield return WaitWhileTargetValid(holdUntil - Time.time);
                if (!TargetStillValid()) EndFocusForAll(SimonTargetSlotLogic.HostEvent.TargetLost);
            }
            // Makes the total hold the larger of RetreatDuration and goodbye length + 0.2 s. For
            // example, 3 s against a 2.5 s clip gives 3 s; if the target is lost after 1 s, the
            // remaining 2 s are waited here.
            float settle = holdUntil - Time.time;
            if (settle > 0f) yield return new WaitForSeconds(settle);

            // Stopped again in case anything re-set a destination during the hold.
            HoldStationForEncounter();
            // The slot write is followed by the rpc, which every machine uses to start the smoke
            // and the fade.
            WriteTargetSlot(SimonTargetSlotLogic.HostEvent.Vanish);
            VanishClientRpc(transform.position);
            Plugin.Log.LogInfo($"[SimonSays] Vanish: smoke at {transform.position}; fade " +
                $"{SimonSaysEncounterTimeline.VanishFadeStart:F1}-{SimonSaysEncounterTimeline.VanishRenderersOffAt:F1} s, " +
                $"despawn in {SimonSaysEncounterTimeline.VanishDespawnAfter:F1} s.");
            // The fade runs on clients during this wait; despawn comes only after it.
            yield return new WaitForSeconds(SimonSaysEncounterTimeline.VanishDespawnAfter);
            DespawnSelf();
        }

        /// <summary>
        /// Server-only and only while spawned, so a repeat call or a client call does nothing.
        /// Despawn(true) also destroys the object, and failures are logged.
        /// </summary>
        private void DespawnSelf()
        {
            try
            {
                if (IsServer && NetworkObject != null && NetworkObject.IsSpawned)
                    NetworkObject.Despawn(true);
            }
            catch (System.Exception e) { Plugin.Log.LogError($"despawn failed: {e}"); }
        }

        /// <summary>
        /// Marks the encounter finished before stopping the coroutine, so any route that checks the
        /// flag stays stopped.
        /// </summary>
        private void StopEncounterRoutine()
        {
            _encounterFinished = true;
            if (_stateCoroutine != null)
            {
                StopCoroutine(_stateCoroutine);
                _stateCoroutine = null;
            }
        }

        // Sentence-build failure: the host releases the game directly, a client
        // asks the host to.
        private void AbortForCommandAudio()
        {
            // Host side: only while an encounter is running and not yet finished.
            if (IsServer)
            {
                if (!_encounterStarted || _encounterFinished) return;
                Plugin.Log.LogWarning("[SimonSays] Releasing the game: a command sentence could " +
                    "not be composed on the host.");
                // A client cannot end the encounter itself, so it asks the host, which checks that
                // the sender owns the target.
                AbortEncounter();
            }
            else AbortEncounterServerRpc();
        }

        // Stage-boundary failure: released the same way, the host directly, a client through
        // the host.
        internal void AbortStageEncounter(SimonAbortReason reason)
        {
            // Unlike AbortForCommandAudio, no started or finished check happens here; the host's
            // AbortEncounter returns if the encounter already finished.
            Plugin.Log.LogWarning($"[SimonSays] Releasing the game: stage boundary reported {reason}.");
            if (IsServer) AbortEncounter();
            else AbortEncounterServerRpc();
        }

        // The Intro and Commanding states fire the "command" trigger, whose authored clip moves
        // the jaw itself; procedural jaw talk stays off while it runs.
        internal bool IsAnimatorRunningTalkingClip =>
            creatureAnimator != null && creatureAnimator.enabled
            && creatureAnimator.runtimeAnimatorController != null
            && currentBehaviourState != null && currentBehaviourState.IsAnimTrigger
            && currentBehaviourState.parameterString == "command";

        /// <summary>
        /// Any client may call this, so the handler only honours it from the target's owner during
        /// a running encounter.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void AbortEncounterServerRpc(ServerRpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            // Sender id comes from the rpc parameters, not from an argument the client chooses.
            if (!_encounterStarted || _encounterFinished || !SentByTargetOwner(sender)) return;
            Plugin.Log.LogWarning("[SimonSays] Releasing the game: a command sentence could " +
                $"not be composed on client {sender}.");
            AbortEncounter();
        }

        /// <summary>
        /// Host release: stops the running routine, ends the focus with Abort and starts
        /// DepartRoutine in its place. Marking the encounter started keeps DoApproaching from
        /// opening another one if the abort came during the approach.
        /// </summary>
        private void AbortEncounter()
        {
            if (_encounterFinished) return;
            _encounterStarted = true;
            // The old routine is stopped first, so it cannot keep announcing rounds alongside the
            // departure.
            if (_stateCoroutine != null)
            {
                StopCoroutine(_stateCoroutine);
                _stateCoroutine = null;
            }
            EndFocusForAll(SimonTargetSlotLogic.HostEvent.Abort);
            // Stored in _stateCoroutine so a later kill or disable can stop the departure too.
            _stateCoroutine = StartCoroutine(DepartRoutine());
        }

        // The host's announcement of the encounter's state to every machine.
        private void WriteTargetSlot(SimonTargetSlotLogic.HostEvent reason)
        {
            // HostSlotAfter maps the event and the current slot to the announced value, given the
            // player count.
            if (!IsServer) return;
            int slot = SimonTargetSlotLogic.HostSlotAfter(
                reason, _targetPlayerSlot, PlayerSlotCount());
            // Written only when it differs, so repeated events send no redundant network update.
            if (_targetSlot.Value != slot)
                _targetSlot.Value = slot;
        }

        /// <summary>
        /// Announces through the networked slot and also tells every connected machine directly to
        /// end its presentation.
        /// </summary>
        private void EndFocusForAll(SimonTargetSlotLogic.HostEvent reason)
        {
            WriteTargetSlot(reason);
            EndFocusClientRpc();
        }

        // Only the target's owner may report; the sender id is stamped by the server.
        private bool SentByTargetOwner(ulong sender)
            => _hasTarget && targetPlayer != null
               && SimonTargetSlotLogic.SenderOwnsTarget(
                      _targetPlayerSlot, sender, targetPlayer.OwnerClientId);

        /// <summary>
        /// 0 when no StartOfRound or player array exists yet.
        /// </summary>
        private static int PlayerSlotCount()
        {
            StartOfRound start = StartOfRound.Instance;
            return start != null && start.allPlayerScripts != null
                ? start.allPlayerScripts.Length
                : 0;
        }

        /// <summary>
        /// Clients mirror the target. The host also runs ClientRpcs, but it returns here because it
        /// already holds the real target.
        /// </summary>
        [ClientRpc]
        public void SetTargetPlayerClientRpc(int playerSlot)
        {
            try
            {
                if (IsServer) return;
                MirrorTarget(playerSlot);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SetTargetPlayerClientRpc: {e}");
            }
        }

        /// <summary>
        /// The host skips it, as it cleared its own target before sending.
        /// </summary>
        [ClientRpc]
        public void ClearTargetPlayerClientRpc()
        {
            if (IsServer) return;
            _hasTarget = false;
            targetPlayer = null;
            _targetPlayerSlot = -1;
        }

        /// <summary>
        /// Marks a target as held even when the slot does not resolve yet; targetPlayer then keeps
        /// its previous value.
        /// </summary>
        private void MirrorTarget(int playerSlot)
        {
            _targetPlayerSlot = playerSlot;
            _hasTarget = true;
            PlayerControllerB resolved = ObnoTec.Shared.VictimRpc.FromSlot(playerSlot);
            if (resolved != null) targetPlayer = resolved;
        }

        /// <summary>
        /// Clients mirror the target first, then every machine applies the slot. The networked slot
        /// triggers the same path, and when the resulting presentation equals the current one,
        /// nothing is rebuilt.
        /// </summary>
        [ClientRpc]
        public void BeginFocusClientRpc(int playerSlot)
        {
            try
            {
                if (!IsServer) MirrorTarget(playerSlot);
                ApplyPresentationSlot(playerSlot);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"BeginFocusClientRpc: {e}");
            }
        }

        /// <summary>
        /// Ends the presentation on every machine, without waiting for the networked slot to
        /// arrive.
        /// </summary>
        [ClientRpc]
        public void EndFocusClientRpc()
        {
            try { EndPresentation(); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"EndFocusClientRpc: {e}");
            }
        }

        /// <summary>
        /// Clients mirror any announced target; -1 does not clear a mirrored target, which only
        /// ClearTargetPlayerClientRpc does. The host skips mirroring because it set the value
        /// itself.
        /// </summary>
        private void OnTargetSlotChanged(int previous, int next)
        {
            try
            {
                if (!IsServer && next != -1) MirrorTarget(next);
                ApplyPresentationSlot(next);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.OnTargetSlotChanged: {e}");
            }
        }

        /// <summary>
        /// Presentation changes only when OnSlot yields a value different from the current one, so
        /// duplicate announcements are harmless.
        /// </summary>
        private void ApplyPresentationSlot(int slot)
        {
            var next = SimonTargetSlotLogic.OnSlot(_presentation, slot, PlayerSlotCount());
            if (!next.Equals(_presentation)) Present(next);
        }

        /// <summary>
        /// Present with the Ended value tears down the effects, and no new one is spawned.
        /// </summary>
        private void EndPresentation() => Present(SimonTargetSlotLogic.Ended);

        /// <summary>
        /// Always tears down this machine's effects first, then rebuilds for the new presentation:
        /// the observer spotlight on bystanders, the focus effect on the target's machine. A slot
        /// that does not resolve leaves nothing shown.
        /// </summary>
        private void Present(SimonTargetSlotLogic.Presentation presentation)
        {
            _presentation = presentation;
            EndFocusLocal();
            PlayerControllerB player = ObnoTec.Shared.VictimRpc.FromSlot(presentation.Slot);
            if (player == null) return;

            PlayerControllerB local = StartOfRound.Instance != null
                ? StartOfRound.Instance.localPlayerController
                : null;
            // -1 when there is no local player, for example before the local controller exists.
            int localPlayerSlot = local != null ? (int)local.playerClientId : -1;
            // The target gets the focus effect; bystanders get the observer light.
            switch (SimonTargetSlotLogic.ChoosePresenter(presentation, localPlayerSlot))
            {
                // A bystander's light follows the target's transform.
                case SimonTargetSlotLogic.Presenter.Observer:
                    _observerSpotlight = SpotlightController.SpawnForTarget(
                        player.transform, SpotlightLumens, SpotlightVolumetricDimmer);
                    break;
                // Only the presenter values handled here spawn anything; any other choice leaves
                // this machine with no effect.
                case SimonTargetSlotLogic.Presenter.FocusEffect:
                    SimonSaysFocusEffect.Begin(this, player, SpotlightLumens,
                        SpotlightVolumetricDimmer);
                    break;
            }
        }

        /// <summary>
        /// Each owner is cleared separately; the observer spotlight field is nulled so a second
        /// teardown does nothing.
        /// </summary>
        private void EndFocusLocal()
        {
            SimonSaysFocusEffect.EndFor(this);
            if (_observerSpotlight != null)
            {
                _observerSpotlight.Despawn();
                _observerSpotlight = null;
            }
        }

        /// <summary>
        /// Colours whichever presentation exists on this machine, the observer spotlight or the
        /// focus effect, without needing to know which one it is.
        /// </summary>
        internal void ApplySpotlightPresentation(Color color, float intensityScale)
        {
            if (_observerSpotlight != null)
            {
                _observerSpotlight.SetColor(color);
                _observerSpotlight.SetIntensityScale(intensityScale);
            }
            SimonSaysFocusEffect.ApplySpotlightPresentation(this, color, intensityScale);
        }

        /// <summary>
        /// Back to the warm colour at full intensity.
        /// </summary>
        internal void ResetSpotlightPresentation()
        {
            ApplySpotlightPresentation(SpotlightController.WarmColor, 1f);
        }

        // Client RPCs for audio. They are broadcast to all machines; only the
        // target's machine arms a judge.

        [ClientRpc]
        public void PlayIntroClientRpc()
        {
            // Each voice rpc cuts off any line still playing, including an unfinished command.
            try { SpeakClips(new List<AudioClip> { Plugin.LetsPlayClip }); }
            catch (System.Exception e) { Plugin.Log.LogError($"PlayIntroClientRpc: {e}"); }
        }

        /// <summary>
        /// Every machine plays the command; only the target's machine judges inside
        /// SpeakCommandRoutine.
        /// </summary>
        [ClientRpc]
        public void SpeakRoundClientRpc(int packedRound, int roundIndex, float window)
        {
            try
            {
                // StopSpeech also clears _judging, so a judge from the previous round cannot
                // overlap this one.
                StopSpeech();
                _speechCoroutine = StartCoroutine(
                    SpeakCommandRoutine(SimonRound.Unpack(packedRound), roundIndex, window));
            }
            catch (System.Exception e) { Plugin.Log.LogError($"SpeakRoundClientRpc: {e}"); }
        }

        // Closes the judge on every machine at the window's end.
        [ClientRpc]
        public void CloseWindowClientRpc()
        {
            // A verdict sent after this carries index -1, which ReportRoundOutcomeServerRpc
            // rejects because it matches no awaited round.
            _judging = false;
            _judgeRoundIndex = -1;
        }

        [ClientRpc]
        public void PlayCongratulationsClientRpc()
        {
            try { SpeakClips(new List<AudioClip> { Plugin.CongratulationsClip }); }
            catch (System.Exception e) { Plugin.Log.LogError($"PlayCongratulationsClientRpc: {e}"); }
        }

        // A passed round: the chime, and both spotlights pulse in the pass colour.
        [ClientRpc]
        public void PlayPassChimeClientRpc()
        {
            try
            {
                // The pulse lasts PassChimeBeat, the same beat the host waits before its pause.
                SpeakClips(new List<AudioClip> { Plugin.PassChimeClip });
                SimonSaysFocusEffect.PulseSpotlights(this, SpotlightController.PassPulseColor,
                    PassChimeBeat);
            }
            catch (System.Exception e) { Plugin.Log.LogError($"PlayPassChimeClientRpc: {e}"); }
        }

        [ClientRpc]
        public void PlayGoodbyeClientRpc()
        {
            try { SpeakClips(new List<AudioClip> { Plugin.GoodbyeClip }); }
            catch (System.Exception e) { Plugin.Log.LogError($"PlayGoodbyeClientRpc: {e}"); }
        }

        [ClientRpc]
        public void PlayerFailedClientRpc()
        {
            try
            {
                // Judging stops and speech is cut before the spotlight turns red.
                _judging = false;
                StopSpeech();
                // The spotlight turns red for the punishment.
                if (_presentation.Presents)
                    ApplySpotlightPresentation(PunishSpotlightColor,
                        SimonSaysEncounterTimeline.PunishSpotlightScale(
                            SimonSaysEncounterTimeline.PunishBeat.RedSnap));
            }
            catch (System.Exception e) { Plugin.Log.LogError($"PlayerFailedClientRpc: {e}"); }
        }

        [ClientRpc]
        public void PunishBlackoutClientRpc()
        {
            // The scale comes from the blackout beat, applied only while this machine presents.
            try
            {
                // Only this encounter's spotlight dims; level lights are untouched.
                if (_presentation.Presents)
                    ApplySpotlightPresentation(PunishSpotlightColor,
                        SimonSaysEncounterTimeline.PunishSpotlightScale(
                            SimonSaysEncounterTimeline.PunishBeat.Blackout));
            }
            catch (System.Exception e) { Plugin.Log.LogError($"PunishBlackoutClientRpc: {e}"); }
        }

        /// <summary>
        /// Every machine receiving the rpc resolves the slot to a local player. The effect starts
        /// only if that player is alive, controlled and not already killed by this instance.
        /// </summary>
        [ClientRpc]
        public void KillFailedTargetClientRpc(ulong playerSlot, ClientRpcParams clientRpcParams = default)
        {
            try
            {
                PlayerControllerB local =
                    ObnoTec.Shared.VictimRpc.LocalVictimFromSlot(playerSlot);
                // A slot that does not resolve to a local player, or a player already dead, is
                // logged and ignored.
                if (local == null || local.isPlayerDead || !local.isPlayerControlled || _punishKillApplied)
                {
                    DLog($"punish kill for slot {playerSlot} ignored on this machine");
                    return;
                }
                _punishKillApplied = true;
                Plugin.Log.LogInfo($"[SimonSays] Punish kill applied: {local.playerUsername} (slot {playerSlot}).");

                // Starts BlackHoleEffect on the local player.
                BlackHoleEffect.BeginFor(local);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"KillFailedTargetClientRpc: {e}");
            }
        }

        /// <summary>
        /// Runs on every machine once: freezes Simon, ends speech, presentation and loop, disables
        /// animator and colliders, spawns smoke and starts the fade.
        /// </summary>
        [ClientRpc]
        public void VanishClientRpc(Vector3 position)
        {
            try
            {
                // A repeat vanish call is ignored.
                if (_vanished) return;
                _vanished = true;
                _judging = false;
                // Local movement stop as well, matching the host's hold.
                HoldStationForEncounter();

                // Sever lingering local audio and spotlight ownership first.
                EndPresentation();
                StopSpeech();
                _wheelsLoopDesired = false;
                // Also cleared in the desired flag, so the loop cannot be restarted after the
                // vanish.
                CreatureAudio.StopLoop(loopSource);

                // Freeze the animator and colliders so the body stays still for the fade.
                if (creatureAnimator != null) creatureAnimator.enabled = false;
                // The true argument includes inactive children, so every collider under Simon is
                // disabled.
                foreach (var col in GetComponentsInChildren<Collider>(true))
                    col.enabled = false;

                // The HDRP shader option is off when no config is loaded.
                VanishSmokeEffect.SpawnAt(position, Cfg != null && Cfg.VanishSmokeForceHdrpShaders.Value);
                StartCoroutine(VanishFadeRoutine());
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"VanishClientRpc: {e}");
                // If anything above fails, the body is hidden at once instead of fading.
                HideRenderers();
            }
        }

        [ClientRpc]
        public void SetWheelsLoopClientRpc(bool on)
        {
            // After vanish, an "on" request stops the loop instead of starting it.
            if (on && !_vanished) CreatureAudio.StartLoop(loopSource, wheelsRollLoopClip);
            else CreatureAudio.StopLoop(loopSource);
        }

        /// <summary>
        /// Host acceptance of the target's verdict. It checks the sender, that this round is the
        /// one awaited and not yet reported, and that the report is not earlier than the round
        /// could be decided.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void ReportRoundOutcomeServerRpc(int roundIndex, bool complied, ServerRpcParams rpcParams = default)
        {
            try
            {
                ulong sender = rpcParams.Receive.SenderClientId;
                // Only the target's owning client may report; any other sender is dropped
                // silently.
                if (!SentByTargetOwner(sender)) return;
                // Only the round currently awaited can be reported, once.
                if (_roundReported || _awaitingRoundIndex < 0 || roundIndex != _awaitingRoundIndex) return;
                // Timing guard: a verdict cannot arrive before the round could be decided.
                float elapsed = Time.realtimeSinceStartup - _roundBegan;
                // A Simon round cannot be complied with before the speech ends; a trap can be
                // broken at any time, so its floor is 0; "not complied" needs speech plus window.
                // For example, a 2 s clip with a 0.85 s trap window puts a not-complied floor at
                // 2.85 s.
                float floor = complied
                    ? (_roundSimonSaid ? _roundSpeechSeconds : 0f)
                    : _roundSpeechSeconds + _roundWindow;
                // The tolerance absorbs clock differences between the two machines.
                if (elapsed + ReportClockTolerance < floor)
                {
                    // Still recorded as reported below, so the host's wait ends at once and the
                    // release branch runs.
                    _roundImplausible = true;
                    Plugin.Log.LogWarning($"[SimonSays] Round {roundIndex} report (complied={complied}) came {elapsed:F2}s in, " +
                        $"before it could be decided ({floor:F2}s); releasing the game.");
                }
                // The first accepted report wins; the check above rejects any later one for this
                // round.
                _roundReported = true;
                _roundComplied = complied;
                DLog($"target reported round {roundIndex}: complied={complied}");
            }
            catch (System.Exception e) { Plugin.Log.LogError($"ReportRoundOutcomeServerRpc: {e}"); }
        }

        // ── Vanish fade (visual only) ────────────────────────────────

        // Everything the fade rewrites, gathered once when it starts.
        private sealed class VanishFade
        {
            /// <summary>
            /// One entry per material slot carrying _BaseColor or _EmissiveColor, with its starting
            /// colours.
            /// </summary>
            internal VanishTint[] Tints;
            /// <summary>
            /// One entry per direct child of the root that holds renderers, with its starting local
            /// position and scale.
            /// </summary>
            internal VanishPart[] Parts;
            /// <summary>
            /// World down expressed in the root's local space, so sinking follows the world
            /// vertical even if the root is tilted.
            /// </summary>
            internal Vector3 SinkLocal;
            // Reused across frames.
            internal readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Shader property ids are cached once; TryApplyVanishFade writes these properties each
        /// frame.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

        /// <summary>
        /// Applies the fade each frame until the timeline says renderers go off, then hides them. A
        /// failed preparation or frame hides at once.
        /// </summary>
        private IEnumerator VanishFadeRoutine()
        {
            VanishFade fade = PrepareVanishFade();
            float startedAt = Time.time;
            float elapsed = 0f;
            // A null preparation skips the loop, so the body is hidden right away.
            while (fade != null && SimonSaysEncounterTimeline.VanishRenderersVisible(elapsed))
            {
                if (!TryApplyVanishFade(fade, elapsed)) break;
                yield return null;
                // Measured from the fade's start, so it follows Time.time without accumulating
                // per-frame error.
                elapsed = Time.time - startedAt;
            }
            // Renderers are hidden in every case; the despawn follows later on the host.
            HideRenderers();
        }

        // Collects every material slot with a base or emissive colour, and the
        // root's direct children that carry the renderers.
        private VanishFade PrepareVanishFade()
        {
            // Reads sharedMaterials only for colours. The fade writes through property blocks, so
            // the shared material assets stay untouched.
            try
            {
                var tints = new List<VanishTint>();
                var parts = new List<VanishPart>();
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null) continue;
                    Material[] materials = renderer.sharedMaterials;
                    for (int slot = 0; slot < materials.Length; slot++)
                    {
                        Material mat = materials[slot];
                        if (mat == null) continue;
                        bool hasBase = mat.HasProperty(BaseColorId);
                        bool hasEmissive = mat.HasProperty(EmissiveColorId);
                        // Slots with neither colour property are left alone.
                        if (!hasBase && !hasEmissive) continue;
                        tints.Add(new VanishTint
                        {
                            Renderer = renderer,
                            Slot = slot,
                            HasBase = hasBase,
                            Base = hasBase ? mat.GetColor(BaseColorId) : Color.black,
                            HasEmissive = hasEmissive,
                            Emissive = hasEmissive ? mat.GetColor(EmissiveColorId) : Color.black
                        });
                    }
                    // A skinned mesh is moved by its bones, so its part is found from the bone
                    // hierarchy. A renderer on the root itself resolves to no part.
                    Transform part = ChildOfRootAbove(VanishAnchor(renderer));
                    // Several renderers under one child add that child only once.
                    if (part != null && !parts.Exists(p => p.Transform == part))
                    {
                        parts.Add(new VanishPart
                        {
                            Transform = part,
                            Position = part.localPosition,
                            Scale = part.localScale
                        });
                    }
                }
                // Prepared once, so the per-frame fade does not search the hierarchy again.
                return new VanishFade
                {
                    Tints = tints.ToArray(),
                    Parts = parts.ToArray(),
                    SinkLocal = transform.InverseTransformVector(Vector3.down)
                };
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.PrepareVanishFade: {e}");
                return null;
            }
        }

        // The node's ancestor that is a direct child of the root (or null).
        private Transform ChildOfRootAbove(Transform node)
        {
            while (node != null && node.parent != transform) node = node.parent;
            // Climbs until the parent is the root. Passing the root, or a node outside it, climbs
            // past it and returns null.
            return node;
        }

        // The bone a skinned mesh is driven by: rootBone first, then the first
        // bone; the renderer's own transform otherwise.
        private static Transform VanishAnchor(Renderer renderer)
        {
            // Non-skinned renderers move with their own transform.
            if (!(renderer is SkinnedMeshRenderer smr)) return renderer.transform;
            if (smr.rootBone != null) return smr.rootBone;
            Transform[] bones = smr.bones;
            // The first bone is used only when it exists; otherwise the renderer's own transform.
            return bones is { Length: > 0 } && bones[0] != null ? bones[0] : renderer.transform;
        }

        // One frame of a prepared fade; false stops the fade.
        private static bool TryApplyVanishFade(VanishFade fade, float elapsed)
        {
            try
            {
                // A multiplier for the starting colours: 1 leaves them as they were, lower values
                // darken.
                float tint = SimonSaysEncounterTimeline.VanishTint(elapsed);
                MaterialPropertyBlock block = fade.Block;
                for (int i = 0; i < fade.Tints.Length; i++)
                {
                    VanishTint t = fade.Tints[i];
                    if (t.Renderer == null) continue;
                    // The shared block is cleared per slot, so values from the previous slot do
                    // not leak into this one.
                    block.Clear();
                    // Only the RGB darkens; alpha keeps the material's own value.
                    if (t.HasBase)
                    {
                        Color c = t.Base * tint;
                        // Alpha is restored after the multiply, so transparency is unchanged.
                        c.a = t.Base.a;
                        block.SetColor(BaseColorId, c);
                    }
                    if (t.HasEmissive) block.SetColor(EmissiveColorId, t.Emissive * tint);
                    // Per-slot property blocks leave the other slots of the same renderer alone.
                    t.Renderer.SetPropertyBlock(block, t.Slot);
                }

                // Shrink and sink each part.
                float scale = SimonSaysEncounterTimeline.VanishScale(elapsed);
                // Sink depth from the timeline, along the precomputed local down.
                Vector3 sink = fade.SinkLocal * SimonSaysEncounterTimeline.VanishSinkMetres(elapsed);
                for (int i = 0; i < fade.Parts.Length; i++)
                {
                    VanishPart p = fade.Parts[i];
                    if (p.Transform == null) continue;
                    // Scaling the position as well pulls each part toward the root pivot as it
                    // shrinks. For example, a part at local (0, 1, 0) with scale 0.5 and a 0.2 m
                    // sink in an unscaled, upright root ends at (0, 0.3, 0).
                    p.Transform.localPosition = p.Position * scale + sink;
                    p.Transform.localScale = p.Scale * scale;
                }
                // False only after an exception, which ends the fade loop early.
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.TryApplyVanishFade: {e}");
                return false;
            }
        }

        /// <summary>
        /// Starting state of one material slot, kept so each frame scales the original colour
        /// rather than the previous frame's.
        /// </summary>
        private struct VanishTint
        {
            public Renderer Renderer;
            public int Slot;
            public bool HasBase;
            public Color Base;
            public bool HasEmissive;
            public Color Emissive;
        }

        /// <summary>
        /// Starting local pose of one root child, kept for the same reason.
        /// </summary>
        private struct VanishPart
        {
            public Transform Transform;
            public Vector3 Position;
            public Vector3 Scale;
        }

        /// <summary>
        /// Includes inactive children, so nothing stays visible after the fade.
        /// </summary>
        private void HideRenderers()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
        }

        // The voice source every speech coroutine plays through.
        internal AudioSource VoiceSource => _voiceSource != null ? _voiceSource : creatureVoice;

        /// <summary>
        /// Stops any current speech first; an empty or null list only stops it.
        /// </summary>
        private void SpeakClips(List<AudioClip> clips)
        {
            StopSpeech();
            if (clips == null || clips.Count == 0) return;
            _speechCoroutine = StartCoroutine(SpeakRoutine(clips));
        }

        /// <summary>
        /// Also ends local judging. Both voice fields are stopped, the second only when it is a
        /// different source, and the speech coroutine is cancelled.
        /// </summary>
        private void StopSpeech()
        {
            _judging = false;
            if (_voiceSource != null) _voiceSource.Stop();
            if (creatureVoice != null && creatureVoice != _voiceSource) creatureVoice.Stop();
            if (_speechCoroutine != null) { StopCoroutine(_speechCoroutine); _speechCoroutine = null; }
        }

        /// <summary>
        /// Plays the clips back to back, waiting each clip's length and a 0.04 s gap between clips
        /// but not after the last. Null clips are skipped without a gap wait of their own.
        /// </summary>
        private IEnumerator SpeakRoutine(List<AudioClip> clips)
        {
            AudioSource src = VoiceSource;
            if (src == null) { yield break; }

            float gap = WordGap;
            for (int i = 0; i < clips.Count; i++)
            {
                if (clips[i] == null) continue;
                if (src == null) yield break;
                src.PlayOneShot(clips[i], VoiceVolume);
                yield return new WaitForSeconds(clips[i].length);
                if (i < clips.Count - 1 && gap > 0f) yield return new WaitForSeconds(gap);
            }
            // Cleared on normal completion so StopSpeech does not stop a finished coroutine.
            _speechCoroutine = null;
        }

        // Command window: plays the sentence and, on the target's machine,
        // judges the response.
        private IEnumerator SpeakCommandRoutine(SimonRound round, int index, float window)
        {
            // Each machine builds its own sentence from the unpacked round, independently of the
            // host's.
            SimonCommandAudio.Sentence sentence = null;
            try { sentence = SimonCommandAudio.Build(round); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[SimonSays] Cannot compose command on this client: {e}");
            }

            // Non-null only on the machine whose local player is the announced target.
            PlayerControllerB localTarget = LocalJudgedTarget();
            bool judgingTarget = localTarget != null;

            // An unbuildable sentence cannot be judged: the host releases the game.
            if (sentence == null)
            {
                // Only the target's machine asks for the abort; bystanders just skip the line.
                if (judgingTarget) AbortForCommandAudio();
                _speechCoroutine = null;
                yield break;
            }
            // Kept in a field because RunLocalObedienceCheck reads the word offsets from it.
            _localSentence = sentence;

            // With no source the window still expires on the host's clock.
            AudioSource source = VoiceSource;
            // With no voice source this machine neither plays nor judges, and the host's timeout
            // closes the round.
            if (source == null) { yield break; }

            // Taken before judging is armed, so word activation times start from the same instant
            // as playback.
            _speechStartedAt = AudioSettings.dspTime;

            // Only the target arms a judge.
            if (judgingTarget)
                BeginLocalJudging(round, index, localTarget);

            // PlayOneShot starts the clip without replacing other one-shots on the source.
            source.PlayOneShot(_localSentence.Clip, VoiceVolume);
            // The end of speech on the DSP clock, used to open the response window.
            double speechEnd = _speechStartedAt + _localSentence.Clip.length;
            while (AudioSettings.dspTime < speechEnd)
            {
                if (judgingTarget)
                {
                    // Judging starts during the speech, so acting on a word before the sentence
                    // ends already counts or violates. A report during speech cuts the sentence
                    // off.
                    RunLocalObedienceCheck();
                    if (_judgeReported) { source.Stop(); _speechCoroutine = null; yield break; }
                }
                yield return null;
            }

            // The response window opens when the speech ends.
            if (judgingTarget)
            {
                // The window is clamped to 0.5–30 s. For example, the 0.85 s trap default is
                // unchanged, while a configured 0.2 s becomes 0.5 s.
                double deadline = AudioSettings.dspTime + Mathf.Clamp(window, 0.5f, 30f);
                while (!_judgeReported)
                {
                    RunLocalObedienceCheck();
                    if (_judgeReported) break;
                    // Only Simon rounds end early on completion; a trap runs its whole window and
                    // then reports not complied.
                    if (round.SimonSaid && _inputJudge.Complete)
                    {
                        ReportOutcome(true);
                        break;
                    }
                    if (AudioSettings.dspTime >= deadline)
                    {
                        // Reaching the deadline reports that the action was not done, which fails
                        // a Simon round and passes a trap.
                        ReportOutcome(false);
                        break;
                    }
                    yield return null;
                }
            }

            _speechCoroutine = null;
        }

        /// <summary>
        /// Resolves the held slot and returns the player only when VictimRpc counts them as local
        /// to this machine.
        /// </summary>
        private PlayerControllerB LocalJudgedTarget()
        {
            PlayerControllerB judged = _hasTarget
                ? ObnoTec.Shared.VictimRpc.FromSlot(_targetPlayerSlot)
                : null;
            return ObnoTec.Shared.VictimRpc.IsVictimLocal(judged) ? judged : null;
        }

        /// <summary>
        /// Resets every per-round judge flag, snapshots the starting yaw and jump state, and gives
        /// the judge a baseline of actions already in progress.
        /// </summary>
        private void BeginLocalJudging(SimonRound round, int roundIndex, PlayerControllerB judged)
        {
            _judgeRound = round;
            _judgeRoundIndex = roundIndex;
            _judgeReported = false;
            _judging = true;
            _firstActivated = _secondActivated = _turnAroundFired = false;
            _yawNet = 0f;
            _judgedPlayer = judged;
            _lastYaw = LocalYaw(judged);
            // A player already airborne at the start begins latched, so that jump does not
            // register as a new one.
            _jumpLatched = judged != null && (judged.isFallingFromJump ||
                (judged.playerBodyAnimator != null && judged.playerBodyAnimator.GetBool("Jumping")));

            // The current mask is the baseline, so actions already held when the round begins can
            // be told apart from new ones.
            _inputJudge.Begin(
                (int)round.First, (int)round.Second, round.HasSecond, round.Ordered, round.SimonSaid,
                ReadActionMask(judged));
        }

        /// <summary>
        /// One bit per ActionType value 0 to 3. For example, if actions 1 and 3 are active the mask
        /// is 0b1010 = 10.
        /// </summary>
        private int ReadActionMask(PlayerControllerB local)
        {
            int mask = 0;
            for (int r = 0; r < 4; r++)
                if (IsPlayerDoingAction(local, (ActionType)r, this)) mask |= 1 << r;
            return mask;
        }

        /// <summary>
        /// Tells the judge the word is now spoken, so its action starts counting from here.
        /// </summary>
        private void ActivateWord(ActionType action, PlayerControllerB local)
        {
            _inputJudge.Activate((int)action);
            // A turn only counts from the moment its word is spoken.
            if (action == ActionType.TurnAround)
            {
                _yawNet = 0f;
                _lastYaw = LocalYaw(local);
            }
        }

        // Runs on the target's machine every frame until reported. Words
        // activate at their time in the sentence.
        private void RunLocalObedienceCheck()
        {
            // Per-frame local judging: activates each word at its spoken offset, tracks turning
            // once a turn word is active, feeds the judge the current action mask, and reports as
            // soon as the judge flags a violation.
            if (!_judging || _judgeReported) return;
            PlayerControllerB local = _judgedPlayer;
            if (local == null || local.isPlayerDead) return;

            // Seconds since playback began on the DSP clock, compared to the sentence's word
            // offsets.
            double elapsed = AudioSettings.dspTime - _speechStartedAt;
            // Each word activates once, on the first frame at or after its offset.
            if (!_firstActivated && elapsed >= _localSentence.FirstAt)
            {
                _firstActivated = true;
                ActivateWord(_judgeRound.First, local);
            }
            if (_judgeRound.HasSecond && !_secondActivated && elapsed >= _localSentence.SecondAt)
            {
                _secondActivated = true;
                ActivateWord(_judgeRound.Second, local);
            }

            // Yaw is tracked only after a turn word has been spoken.
            if ((_firstActivated && _judgeRound.First == ActionType.TurnAround) ||
                (_secondActivated && _judgeRound.Second == ActionType.TurnAround))
                UpdateTurnAroundTracking(local);

            _inputJudge.Observe(ReadActionMask(local));
            // A violation is reported as complied, which fails a trap round.
            if (_inputJudge.Violated) ReportOutcome(true);
        }

        // Stops the judging and sends the verdict to the server.
        private void ReportOutcome(bool complied)
        {
            // Flags are set before the rpc, so the judge loops end on this frame whatever the send
            // does.
            _judgeReported = true;
            _judging = false;
            ReportRoundOutcomeServerRpc(_judgeRoundIndex, complied);
        }

        /// <summary>
        /// Adds each frame's signed yaw change to a net total and marks the turn done at 150
        /// degrees either way.
        /// </summary>
        private void UpdateTurnAroundTracking(PlayerControllerB local)
        {
            if (_turnAroundFired) return;
            if (!_judgeRound.Names(ActionType.TurnAround)) return;
            float yaw = LocalYaw(local);
            // DeltaAngle handles wraparound: going from 350 to 10 degrees counts as +20, not −340.
            float d = Mathf.DeltaAngle(_lastYaw, yaw);
            _lastYaw = yaw;
            // Each frame counts at most 45 degrees. A single 180 degree snap adds only 45, while
            // four frames of 40 degrees reach 160 and fire.
            d = Mathf.Clamp(d, -45f, 45f);
            _yawNet += d;

            // 150 degrees of net yaw in either direction completes the turn.
            float threshold = 150f;
            if (Mathf.Abs(_yawNet) >= threshold)
                _turnAroundFired = true;
        }

        /// <summary>
        /// Uses the camera's yaw when there is a camera, else the body's; no player gives 0.
        /// </summary>
        private static float LocalYaw(PlayerControllerB player)
        {
            if (player == null) return 0f;
            Transform view = player.gameplayCamera != null
                ? player.gameplayCamera.transform
                : player.transform;
            return view.eulerAngles.y;
        }

        // Whether the player is performing the action. With a context, a jump
        // stays latched until the player is grounded again, and a turn counts
        // once the tracked yaw has fired.
        public static bool IsPlayerDoingAction(
            PlayerControllerB player, ActionType action, SimonSaysAI context = null)
        {
            // Reads the live action state for one player. Without a context, jump is the raw
            // airborne state and a turn never counts.
            try
            {
                if (player == null) return false;
                switch (action)
                {
                    case ActionType.Jump:
                        bool jumping = player.isFallingFromJump
                            || (player.playerBodyAnimator != null
                                && player.playerBodyAnimator.GetBool("Jumping"));
                        // With a context, a detected jump latches and the latch clears only when
                        // the controller is grounded, so the jump spans the whole airtime.
                        if (context == null) return jumping;
                        if (jumping) context._jumpLatched = true;
                        else if (player.thisController != null && player.thisController.isGrounded)
                            context._jumpLatched = false;
                        return context._jumpLatched;
                    case ActionType.Crouch:
                        return player.isCrouching;
                    case ActionType.Dance:
                        return player.performingEmote;
                    case ActionType.TurnAround:
                        // Turning is not readable from the player alone; it needs the context's
                        // completed yaw tracking.
                        return context != null && context._turnAroundFired;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"IsPlayerDoingAction: {e}");
            }
            return false;
        }

        /// <summary>
        /// Sets the same 3D falloff on every source the class uses. Sources shared between fields
        /// are simply configured twice.
        /// </summary>
        private void ConfigureVoiceMix()
        {
            ConfigureSource(_sfxSource);
            ConfigureSource(_voiceSource);

            ConfigureSource(creatureSFX);
            ConfigureSource(creatureVoice);
            ConfigureSource(loopSource);
        }
        /// <summary>
        /// Fully spatial sound with logarithmic falloff from 2 m out to 35 m and no stereo spread.
        /// </summary>
        private static void ConfigureSource(AudioSource source)
        {
            if (source == null) return;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 2f;
            source.maxDistance = 35f;
            source.spread = 0f;
        }

        // True when every source was configured; retried from Update until then.
        private bool RouteAudioSources()
        {
            // The single & evaluates every call even after a false, so each source is attempted on
            // every retry.
            return ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_sfxSource, true)
                & ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_voiceSource, true)
                & ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(creatureSFX, true)
                & ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(creatureVoice, true)
                & ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(loopSource, true);
        }

        /// <summary>
        /// Local teardown shared by kill, disable and destroy: stops judging and round acceptance,
        /// removes the presentation, speech and wheel loop.
        /// </summary>
        private void CleanupEffects()
        {
            _judging = false;
            _awaitingRoundIndex = -1;
            EndPresentation();
            StopSpeech();
            CreatureAudio.StopLoop(loopSource);
        }

        /// <summary>
        /// Also stops the encounter, so a disabled object leaves no coroutine or effect behind.
        /// </summary>
        private void OnDisable()
        {
            StopEncounterRoutine();
            CleanupEffects();
        }

        /// <summary>
        /// The debug log runs only on the server and shows enemy power after release.
        /// </summary>
        public override void OnDestroy()
        {
            try
            {
                base.OnDestroy();
                if (RoundManager.Instance != null && RoundManager.Instance.IsServer)
                    DLog($"inside enemy power after Simon released: {RoundManager.Instance.currentEnemyPower}");
                CleanupEffects();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"SimonSaysAI.OnDestroy: {e}");
            }
        }

        // Animation event.
        public void Anim_JesterSwing()
        {
            // Called from an animation event, so it plays directly on creatureSFX on each machine
            // rather than through the hit path's transmit call.
            try
            {
                if (jesterSwingClip != null && creatureSFX != null)
                    creatureSFX.PlayOneShot(jesterSwingClip, SfxVolume);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Anim_JesterSwing: {e}");
            }
        }
    }
}
