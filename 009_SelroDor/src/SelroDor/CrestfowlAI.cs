/*
 * Runs one bird split between host and clients. On the host, DoAIInterval refreshes the perception
 * list with Sense and then ticks the current state, while ServerFrame runs every frame for motion
 * that must be smooth (riding, backing off, the lunge, flight, nav mesh recovery) and ends with
 * Publish writing a fresh snapshot. One-shot effects go from SendCue through CueClientRpc to
 * PlayCue on every client; the rider's own client sends its quantised input only when it changes.
 * Present runs everywhere from the snapshot and observed motion. Every state change goes through
 * EnterState, which resets that state's fields and the nav path.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace SelroDor
{
    /// <summary>
    /// The Crestfowl. The host runs the wild, calm and ridden state machine: the rule classes
    /// (CrestfowlWildLogic, CrestfowlCalmLogic, CrestfowlEcosystemLogic, CrestfowlRideLogic,
    /// CrestfowlAirLogic) decide, this class applies their answers each frame and replicates the
    /// result as a <see cref="CrestfowlSnapshot"/>. The rider's client samples its input and sends
    /// it to the host; every client seats the rider and presents the bird (animator, sounds, eyes).
    /// </summary>
    public sealed class CrestfowlAI : EnemyAI
    {
        /// <summary>The player's reach for interacting with something in front of them.</summary>
        private const float MountReach = 3f;

        /// <summary>How far back the rush check looks: "half a second ago".</summary>
        private const float RushLookbackSeconds = 0.5f;

        /// <summary>
        /// Each player keeps a ring of this many timed distance samples, one per Sense. The rush
        /// check needs a sample at least RushLookbackSeconds old, so the ring must span that long:
        /// if Sense ran every 0.2 s, the four stored samples would be 0.2, 0.4, 0.6 and 0.8 s old
        /// and the 0.6 s one would be used.
        /// </summary>
        private const int DistanceHistory = 4;

        /// <summary>
        /// Present moves the glide loop's volume by dt / 0.25 each frame, so a full fade in or out
        /// takes a quarter second.
        /// </summary>
        private const float GlideFadeSeconds = 0.25f;

        /// <summary>
        /// Prefab references. beakTip, attackOrigin, headBone and the dismount points each have a
        /// fallback when unset; the mount and ride paths use mountTrigger and rideLock directly, so
        /// a ridable prefab needs both set.
        /// </summary>
        public Transform visualRoot;
        public Transform headBone;
        public Transform beakTip;
        public Transform seatAnchor;
        public Transform riderGripLeft;
        public Transform riderGripRight;
        public Transform attackOrigin;
        public Transform dismountLeft;
        public Transform dismountRight;
        public Transform dismountBack;
        /// <summary>
        /// footstepSource plays steps and landings; glideSource holds the glide loop that Present
        /// fades in and out.
        /// </summary>
        public AudioSource footstepSource;
        public AudioSource glideSource;
        /// <summary>
        /// The collider a local player's view ray must hit to mount; Present enables it only while
        /// the bird is alive, mountable and unridden.
        /// </summary>
        public Collider mountTrigger;
        /// <summary>
        /// Holds the seated rider on every client; CrestfowlRideLock.Of(player) tells whether a
        /// player already sits on some bird.
        /// </summary>
        public CrestfowlRideLock rideLock;

        /// <summary>Presentation one-shots the host sends to every client.</summary>
        private enum Cue : byte
        {
            /// <summary>
            /// Each cue travels as its byte, which is its position in this list counting from 0,
            /// and PlayCue casts it back.
            /// </summary>
            JumpTakeoff,
            DoubleJumpFlap,
            Land,
            Attack,
            QuirkShake,
            BuckOff,
            IdlePeck,
            IdlePreen,
            Balk,
            Scream,
            Hiss,
        }

        /// <summary>One perception pass over one player.</summary>
        private struct Seen
        {
            internal PlayerControllerB Player;
            /// <summary>
            /// False for a player riding any bird, so riders of this or another bird never provoke
            /// it.
            /// </summary>
            internal bool Targetable;
            internal bool LineOfSight;
            internal bool Crouching;
            internal bool HoldingScrap;
            internal bool Sheltered;
            internal bool Sprinting;
            internal float Distance;
            internal float Angle;
            internal float Speed;
            /// <summary>
            /// The distance from the newest sample at least RushLookbackSeconds old, or the current
            /// distance while there is none, which makes the approach read as zero.
            /// </summary>
            internal float DistanceHalfSecondAgo;
        }

        /// <summary>
        /// Written only by the host in Publish; every change reaches ApplySnapshot through
        /// OnValueChanged, and the read-only properties below read it on any client.
        /// </summary>
        private readonly NetworkVariable<CrestfowlSnapshot> _net = new NetworkVariable<CrestfowlSnapshot>(CrestfowlSnapshot.Initial);
        /// <summary>
        /// The snapshot ApplySnapshot last handled, kept to spot a new MountSerial.
        /// </summary>
        private CrestfowlSnapshot _applied = CrestfowlSnapshot.Initial;

        /// <summary>
        /// These start at their defaults; Start replaces all but _airSettings from Plugin.ModConfig
        /// when it exists.
        /// </summary>
        private WildSettings _wild = WildSettings.Default;
        private CalmSettings _calm = CalmSettings.Default;
        private AngerSettings _anger = AngerSettings.Default;
        private RideSettings _rideSettings = RideSettings.Default;
        private AirSettings _airSettings = AirSettings.Default;
        private float _walkSpeed = CrestfowlConfig.DefaultWildWalkSpeed;
        private float _chaseSpeed = CrestfowlConfig.DefaultWildChaseSpeed;
        private int _attackDamage = CrestfowlConfig.DefaultWildAttackDamage;

        // Perception.
        private readonly List<Seen> _seen = new List<Seen>();
        /// <summary>
        /// Indexed like StartOfRound.allPlayerScripts. Only GrowPlayerTracking assigns them, all
        /// together, so their lengths always match.
        /// </summary>
        private Vector3[] _lastPlayerPos = new Vector3[0];
        private bool[] _lastPlayerPosValid = new bool[0];
        private float[,] _distanceHistory = new float[0, DistanceHistory];
        private float[,] _distanceHistoryAt = new float[0, DistanceHistory];
        private int[] _distanceHistoryNext = new int[0];
        /// <summary>
        /// Time of the last AI interval, the source of the state ticks' dt. EnterState also sets
        /// it, so the first tick after a state change measures only from the change.
        /// </summary>
        private float _lastTick;
        /// <summary>
        /// Kept apart from _lastTick because EnterState does not move it, so player speeds in Sense
        /// use the real gap between two passes.
        /// </summary>
        private float _lastSenseAt;
        /// <summary>
        /// Read by TickFlee for the flee's age and by TickInspect for the approach timeout.
        /// </summary>
        private float _stateEnteredAt;

        // Threat display, chase and attack.
        private PlayerControllerB _threatPlayer;
        private EnemyAI _threatEnemy;
        private Vector3 _threatPosition;
        /// <summary>
        /// Accumulated by CrestfowlWildLogic.TickThreat through a ref and zeroed on entering the
        /// display.
        /// </summary>
        private float _warnedSeconds;
        /// <summary>
        /// Shared by the display and the chase; EnterState zeroes it on entering either.
        /// </summary>
        private float _lostSightSeconds;
        /// <summary>
        /// _cornered is written each frame by DisplayFrame and read at the next interval by
        /// TickThreat; _backingOff is written by TickThreat and read each frame by DisplayFrame.
        /// </summary>
        private bool _cornered;
        private bool _backingOff;
        private float _nextHissAt;
        private PlayerControllerB _chaseTarget;
        private float _attackStartedAt;
        /// <summary>
        /// Negative infinity makes the time since the last attack infinite, so the first attack
        /// waits on no cooldown.
        /// </summary>
        private float _lastAttackAt = float.NegativeInfinity;
        /// <summary>
        /// Set once the kick has been judged, so the clip event and the timer in AttackFrame never
        /// both land it.
        /// </summary>
        private bool _attackResolved;

        // Roaming, fleeing, inspecting and settling.
        private bool _hasRoamGoal;
        private float _idleUntil;
        private float _roamLegStartedAt;
        private float _nextIdleActionAt;
        /// <summary>
        /// Where the threat was; PickFleeGoal aims away from it and EndsFlee is given the distance
        /// from it.
        /// </summary>
        private Vector3 _fleeFrom;
        private float _nextHopAt;
        /// <summary>
        /// The item being inspected; _pecking turns true once it is in reach, and only then does
        /// taking it start a chase.
        /// </summary>
        private GrabbableObject _offering;
        private float _inspectedSeconds;
        private bool _pecking;
        private float _nextOfferingScanAt;
        /// <summary>
        /// Items inspected to the end or given up on; nothing here removes them, so each item draws
        /// this bird at most once.
        /// </summary>
        private readonly HashSet<GrabbableObject> _inspectedItems = new HashSet<GrabbableObject>();
        /// <summary>
        /// The settle countdown and its starting length; their ratio is published as calm progress.
        /// </summary>
        private float _settleLeft;
        private float _settleTotal;

        // Other creatures.
        private float _nextEcosystemScanAt;
        private float _nextPredatorWarnAt;
        /// <summary>
        /// True while ridden near a predator; the away drift fires only when it turns from false to
        /// true.
        /// </summary>
        private bool _skittish;

        // Riding and the air.
        private RideSimState _ride;
        private AirSimState _air;
        /// <summary>
        /// The rider's last quantised input as RiderInputServerRpc received it; RideFrame
        /// dequantises it every frame.
        /// </summary>
        private sbyte _inStrafe;
        private sbyte _inForward;
        private byte _inFlags;
        /// <summary>
        /// Set on the press edge of jump and consumed once by RideFrame, so holding jump takes off
        /// only once.
        /// </summary>
        private bool _jumpQueued;
        /// <summary>
        /// NoRider or the rider's index in allPlayerScripts, published so clients can seat that
        /// player.
        /// </summary>
        private sbyte _riderSlot = CrestfowlSnapshot.NoRider;
        private ulong _riderClientId;
        /// <summary>
        /// Bumped on every mount; it feeds the ride seed and lets ApplySnapshot greet a new mount
        /// even by the same rider.
        /// </summary>
        private ushort _mountSerial;
        private float _rideStartedAt;
        /// <summary>
        /// Main entrance cached at mount; a zero vector means the round has none and turns the
        /// entrance keep-out off.
        /// </summary>
        private Vector3 _entrance;
        private bool _galloping;
        private bool _edgeLeft;
        private bool _edgeRight;
        private float _nextGallopNoiseAt;
        private float _nextScrapScanAt;
        private float _nextBalkAt;
        /// <summary>
        /// Quirk of the previous ride step, so the shake cue plays only when a new quirk begins.
        /// </summary>
        private BirdQuirk _lastQuirk;
        /// <summary>
        /// Ground height at the first takeoff, the fallback for GroundHeight while airborne; a
        /// double jump keeps it.
        /// </summary>
        private float _takeoffGroundY;
        /// <summary>
        /// While set, RecoverFrame walks the bird back toward the nav mesh until _recoverUntil.
        /// </summary>
        private bool _recovering;
        private float _recoverUntil;

        // The rider's client.
        private sbyte _sentStrafe;
        private sbyte _sentForward;
        private byte _sentFlags = byte.MaxValue;

        // Presentation.
        private Vector3 _lastPosition;
        private float _lastYaw;
        /// <summary>
        /// Fan raise from 0 to 1, eased toward its target in Present.
        /// </summary>
        private float _fan;
        /// <summary>
        /// Start of the last blink and time of the next, both driven by PresentEyes.
        /// </summary>
        private float _blinkStartedAt = float.NegativeInfinity;
        private float _nextBlinkAt;
        /// <summary>
        /// Eye look values eased toward the focus by PresentEyes.
        /// </summary>
        private float _lookX;
        private float _lookY;
        private float _nextFocusAt;
        /// <summary>
        /// The point the eyes track, null for straight ahead; a glance overrides it until
        /// _glanceUntil.
        /// </summary>
        private Vector3? _focus;
        private Vector3 _glancePoint;
        private float _glanceUntil;
        /// <summary>
        /// The last clip of each channel, handed to CrestfowlSounds.PickRandom by ref.
        /// </summary>
        private AudioClip _lastStep;
        private AudioClip _lastSfx;
        private AudioClip _lastVoice;

        internal static bool DebugLogsEnabled => Plugin.ModConfig != null && Plugin.ModConfig.DebugLogs.Value;

        /// <summary>
        /// Casts the base class's behaviour state index, which only EnterState sets here, through
        /// SwitchToBehaviourState.
        /// </summary>
        internal CrestfowlState State => (CrestfowlState)currentBehaviourStateIndex;

        /// <summary>
        /// Read from the replicated snapshot, so host and clients read the same flags.
        /// </summary>
        internal bool IsAirborne => _net.Value.HasFlag(CrestfowlSnapshot.FlagAirborne);

        internal bool IsGliding => _net.Value.HasFlag(CrestfowlSnapshot.FlagGliding);

        /// <summary>Smoothed planar speed, negative when moving backward.</summary>
        internal float PresentedSpeed { get; private set; }

        /// <summary>Smoothed turn rate as a fraction of a full walking turn, -1 (left) to 1 (right).</summary>
        internal float PresentedTurn { get; private set; }

        /// <summary>
        /// Logs only when the config exists with DebugLogs on and the plugin log exists.
        /// </summary>
        internal void Dbg(string message)
        {
            if (DebugLogsEnabled)
            {
                Plugin.Log?.LogInfo("[Crestfowl] " + message);
            }
        }

        public override void Start()
        {
            // Config is read before the snapshot is applied. Subscribing and then applying the
            // current value once lets a client that joins during a ride seat the rider at once.
            base.Start();
            CrestfowlConfig config = Plugin.ModConfig;
            if (config != null)
            {
                _wild = config.ToWildSettings();
                _calm = config.ToCalmSettings();
                _anger = config.ToAngerSettings();
                _rideSettings = config.ToRideSettings();
                // Walk speed is floored at 0.1; chase speed, damage and health are taken as
                // configured.
                _walkSpeed = Mathf.Max(0.1f, config.WildWalkSpeed.Value);
                _chaseSpeed = config.WildChaseSpeed.Value;
                _attackDamage = config.WildAttackDamage.Value;
                enemyHP = config.Health.Value;
            }

            _net.OnValueChanged += (previous, now) => ApplySnapshot(now);
            ApplySnapshot(_net.Value);
            _lastPosition = transform.position;
            _lastYaw = transform.eulerAngles.y;
            _nextBlinkAt = Time.time + Random.Range(CrestfowlTuning.BlinkMinSeconds, CrestfowlTuning.BlinkMaxSeconds);
            // Only the host picks the first state and runs the state machine.
            if (IsServer)
            {
                EnterState(CrestfowlState.WildRoam);
            }
        }

        public override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            // A dead bird skips input and host logic but still presents, so the death pose and
            // stopped glide show.
            if (!isEnemyDead)
            {
                LocalPlayerFrame();
                if (IsServer)
                {
                    ServerFrame(dt);
                }
            }

            Present(dt);
        }

        // ---------------------------------------------------------------- host: the AI tick

        public override void DoAIInterval()
        {
            // dt runs from the previous interval or state change; it is taken before the early
            // return, so a stun does not pile up into one large dt afterwards.
            float dt = Time.time - _lastTick;
            _lastTick = Time.time;
            // While dead, stunned or outside a round only the base interval runs; Sense is
            // skipped, so _seen keeps its last contents.
            if (isEnemyDead || StartOfRound.Instance == null || stunNormalizedTimer > 0f)
            {
                base.DoAIInterval();
                return;
            }

            // Sense runs before every state tick, and all of them read _seen.
            Sense(Time.time - _lastSenseAt);
            _lastSenseAt = Time.time;
            switch (State)
            {
                case CrestfowlState.WildRoam:
                    // A reaction to a player wins over an offering, and an offering over roaming.
                    if (!ReactToPlayers() && !ScanOfferings())
                    {
                        Roam();
                    }

                    break;
                case CrestfowlState.ThreatDisplay:
                    TickThreat(dt);
                    break;
                case CrestfowlState.Flee:
                    TickFlee();
                    break;
                case CrestfowlState.AggroChase:
                    TickChase(dt);
                    break;
                case CrestfowlState.InspectOffering:
                    TickInspect(dt);
                    break;
                case CrestfowlState.PostRideSettle:
                    ReactToPlayers();
                    break;
            }

            base.DoAIInterval();
        }

        private void Sense(float dt)
        {
            _seen.Clear();
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            GrowPlayerTracking(players.Length);
            float now = Time.time;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                {
                    _lastPlayerPosValid[i] = false;
                    continue;
                }

                Vector3 position = player.transform.position;
                // Planar speed from the move since the last pass: 3 m in 0.2 s reads 15 m/s. The
                // first pass after a gap, or a zero dt, reads 0.
                float speed = _lastPlayerPosValid[i] && dt > 0f ? Planar(position - _lastPlayerPos[i]) / dt : 0f;
                _lastPlayerPos[i] = position;
                _lastPlayerPosValid[i] = true;

                float distance = Vector3.Distance(transform.position, position);
                float before = distance;
                float beforeAt = float.NegativeInfinity;
                // Finds the newest sample at least RushLookbackSeconds old. Unfilled slots hold
                // negative infinity: they pass the age test but never beat beforeAt, which also
                // starts at negative infinity, so they are never chosen.
                for (int k = 0; k < DistanceHistory; k++)
                {
                    float at = _distanceHistoryAt[i, k];
                    if (now - at >= RushLookbackSeconds && at > beforeAt)
                    {
                        beforeAt = at;
                        before = _distanceHistory[i, k];
                    }
                }

                // The new sample is written after the search, so it cannot serve as its own
                // lookback.
                int slot = _distanceHistoryNext[i];
                _distanceHistory[i, slot] = distance;
                _distanceHistoryAt[i, slot] = now;
                _distanceHistoryNext[i] = (slot + 1) % DistanceHistory;

                // Both vectors are flattened, so Angle is the horizontal angle off the bird's
                // facing.
                Vector3 toPlayer = position - transform.position;
                toPlayer.y = 0f;
                Vector3 forward = transform.forward;
                forward.y = 0f;
                GrabbableObject held = player.currentlyHeldObjectServer;
                // Without a camera the head is taken 1.6 m above the feet.
                Vector3 head = player.gameplayCamera != null ? player.gameplayCamera.transform.position : position + Vector3.up * 1.6f;
                _seen.Add(new Seen
                {
                    Player = player,
                    Targetable = PlayerIsTargetable(player) && CrestfowlRideLock.Of(player) == null,
                    LineOfSight = !Physics.Linecast(EyePosition, head, mask, QueryTriggerInteraction.Ignore),
                    Crouching = player.isCrouching,
                    HoldingScrap = held != null && held.itemProperties != null && held.itemProperties.isScrap,
                    Sheltered = player.isInHangarShipRoom || player.isInsideFactory,
                    Sprinting = CrestfowlCalmLogic.IsSprinting(speed, _anger),
                    Distance = distance,
                    Angle = Vector3.Angle(forward, toPlayer),
                    Speed = speed,
                    DistanceHalfSecondAgo = before,
                });
            }
        }

        /// <summary>
        /// Only grows. Growing replaces every array and drops all history, so speeds read 0 and no
        /// rush is read until samples build up again; each timestamp starts at negative infinity.
        /// </summary>
        private void GrowPlayerTracking(int count)
        {
            if (_lastPlayerPos.Length >= count)
            {
                return;
            }

            _lastPlayerPos = new Vector3[count];
            _lastPlayerPosValid = new bool[count];
            _distanceHistory = new float[count, DistanceHistory];
            _distanceHistoryAt = new float[count, DistanceHistory];
            _distanceHistoryNext = new int[count];
            for (int i = 0; i < count; i++)
            {
                for (int k = 0; k < DistanceHistory; k++)
                {
                    _distanceHistoryAt[i, k] = float.NegativeInfinity;
                }
            }
        }

        /// <summary>
        /// The calm states' reading of the players: a rush earns a display (or flight from a
        /// display); a wild bird displays at a player it notices who is not wary holding; an
        /// inspecting bird at one who disrupts it. A settled bird reacts only to rushes and voices.
        /// </summary>
        private bool ReactToPlayers()
        {
            // Players go in allPlayerScripts order and the first to meet a rule decides; rush is
            // checked before notice, and a true result stops the caller from scanning offerings or
            // roaming.
            for (int i = 0; i < _seen.Count; i++)
            {
                Seen s = _seen[i];
                if (!s.Targetable)
                {
                    continue;
                }

                if (CrestfowlCalmLogic.IsRush(s.Sprinting, s.Crouching, s.Distance, s.DistanceHalfSecondAgo, State, _anger))
                {
                    Dbg(s.Player.playerUsername + " rushes it.");
                    return React(CrestfowlCalmLogic.OnRush(State), s.Player);
                }

                if (State == CrestfowlState.WildRoam
                    && !CrestfowlCalmLogic.IsWaryHold(s.Crouching, s.HoldingScrap, s.Speed, s.Distance, _calm)
                    && CrestfowlWildLogic.Notices(true, s.Distance, s.Angle, s.LineOfSight, s.Crouching, s.Speed, _wild))
                {
                    Dbg("Noticed " + s.Player.playerUsername + ".");
                    return React(AngerReaction.ThreatDisplay, s.Player);
                }

                if (State == CrestfowlState.InspectOffering
                    && CrestfowlCalmLogic.IsDisruption(false, s.Sprinting, s.Crouching, s.Distance, _calm))
                {
                    return React(AngerReaction.ThreatDisplay, s.Player);
                }
            }

            return false;
        }

        /// <summary>
        /// Only ThreatDisplay and Flee act; any other reaction returns false so the caller keeps
        /// looking.
        /// </summary>
        private bool React(AngerReaction reaction, PlayerControllerB player)
        {
            switch (reaction)
            {
                case AngerReaction.ThreatDisplay:
                    _threatPlayer = player;
                    _threatEnemy = null;
                    EnterState(CrestfowlState.ThreatDisplay);
                    return true;
                case AngerReaction.Flee:
                    FleeFrom(player.transform.position);
                    return true;
                default:
                    return false;
            }
        }

        private void Roam()
        {
            if (!_hasRoamGoal)
            {
                if (Time.time < _idleUntil)
                {
                    IdleAction(CrestfowlTuning.RoamIdleActionMinSeconds, CrestfowlTuning.RoamIdleActionMaxSeconds);
                    return;
                }

                PickRoamGoal();
                return;
            }

            // Arrival counts within the agent's stopping distance plus ArriveSlack on the ground
            // plane.
            if (Planar(transform.position - destination) <= agent.stoppingDistance + CrestfowlTuning.ArriveSlack
                || Time.time - _roamLegStartedAt > CrestfowlTuning.RoamLegTimeoutSeconds)
            {
                _hasRoamGoal = false;
                StopMoving();
                _idleUntil = Time.time + Random.Range(CrestfowlTuning.RoamIdleMinSeconds, CrestfowlTuning.RoamIdleMaxSeconds);
            }
        }

        /// <summary>A random outside node clear of the ship and the main entrance, in a few tries.</summary>
        private void PickRoamGoal()
        {
            // With no nodes it idles for the longest roam idle and tries again after.
            if (allAINodes == null || allAINodes.Length == 0)
            {
                _idleUntil = Time.time + CrestfowlTuning.RoamIdleMaxSeconds;
                return;
            }

            // Without ship bounds the ship is taken at the world origin.
            Vector3 ship = StartOfRound.Instance.shipBounds != null ? StartOfRound.Instance.shipBounds.bounds.center : Vector3.zero;
            Vector3 entrance = RoundManager.FindMainEntrancePosition(true, true);
            Vector3 goal = transform.position;
            // If no try clears both ship and entrance, the last node tried is used anyway; if
            // every pick is null the goal stays at the bird's own position.
            for (int attempt = 0; attempt < CrestfowlTuning.RoamGoalAttempts; attempt++)
            {
                GameObject node = allAINodes[Random.Range(0, allAINodes.Length)];
                if (node == null)
                {
                    continue;
                }

                goal = node.transform.position;
                if (Planar(goal - ship) >= CrestfowlTuning.RoamShipClearance
                    && Planar(goal - entrance) >= CrestfowlTuning.RoamEntranceClearance)
                {
                    break;
                }
            }

            agent.speed = _walkSpeed;
            SetDestinationToPosition(goal);
            _hasRoamGoal = true;
            _roamLegStartedAt = Time.time;
        }

        private bool ScanOfferings()
        {
            // Offerings are looked for only when enabled and at most once per scan interval.
            if (!_calm.ScrapOfferingEnabled || Time.time < _nextOfferingScanAt)
            {
                return false;
            }

            _nextOfferingScanAt = Time.time + CrestfowlTuning.EcosystemScanIntervalSeconds;
            GrabbableObject best = null;
            float bestDistance = float.MaxValue;
            // Walks every grabbable in the scene; the nearest one IsOffering accepts wins.
            foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
            {
                if (_inspectedItems.Contains(item))
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, item.transform.position);
                if (distance < bestDistance
                    && CrestfowlCalmLogic.IsOffering(item.itemProperties != null && item.itemProperties.isScrap, item.isHeld,
                        item.isPocketed, item.isInShipRoom, item.isInFactory, item.hasHitGround, item.deactivated, distance, _calm))
                {
                    best = item;
                    bestDistance = distance;
                }
            }

            if (best == null)
            {
                return false;
            }

            _offering = best;
            // EnterState clears the path, so the destination is set after it.
            EnterState(CrestfowlState.InspectOffering);
            SetDestinationToPosition(best.transform.position);
            Dbg("Inspects the offering " + best.name + ".");
            return true;
        }

        private void TickInspect(float dt)
        {
            GrabbableObject item = _offering;
            // Checks run in order: item gone, item taken, a player reaction, then reach; each ends
            // the tick.
            if (item == null || item.deactivated)
            {
                EnterState(CrestfowlState.WildRoam);
                return;
            }

            if (item.isHeld || item.isPocketed)
            {
                // Robbed of the scrap it was pecking: it kicks the thief.
                if (_pecking && item.playerHeldBy != null)
                {
                    Dbg(item.playerHeldBy.playerUsername + " took the scrap it was pecking.");
                    StartChase(item.playerHeldBy);
                }
                else
                {
                    EnterState(CrestfowlState.WildRoam);
                }

                return;
            }

            if (ReactToPlayers())
            {
                return;
            }

            Vector3 reachFrom = beakTip != null ? beakTip.position : transform.position;
            Vector3 toItem = item.transform.position - reachFrom;
            // In reach either by the beak, within InspectReach across and InspectVerticalReach up
            // or down, or by the body having arrived at about the item's level, within
            // InspectGroundSearch.
            bool inReach = (Planar(toItem) <= CrestfowlTuning.InspectReach && Mathf.Abs(toItem.y) <= CrestfowlTuning.InspectVerticalReach)
                || (Planar(item.transform.position - transform.position) <= agent.stoppingDistance + CrestfowlTuning.ArriveSlack
                    && Mathf.Abs(item.transform.position.y - transform.position.y) <= CrestfowlTuning.InspectGroundSearch);
            if (!inReach)
            {
                // An item still out of reach after InspectApproachTimeoutSeconds is marked
                // inspected, so it is not chosen again.
                if (Time.time - _stateEnteredAt > CrestfowlTuning.InspectApproachTimeoutSeconds)
                {
                    _inspectedItems.Add(item);
                    EnterState(CrestfowlState.WildRoam);
                    return;
                }

                SetDestinationToPosition(item.transform.position);
                return;
            }

            if (!_pecking)
            {
                _pecking = true;
                StopMoving();
            }

            // Inspection time grows by the interval's dt only while in reach; leaving reach keeps
            // the total rather than resetting it.
            _inspectedSeconds += dt;
            if (CrestfowlCalmLogic.InspectionDone(_inspectedSeconds, _calm))
            {
                _inspectedItems.Add(item);
                EnterState(CrestfowlState.WildRoam);
            }
        }

        private void TickThreat(float dt)
        {
            // A second provocation by anyone else during the display is flight.
            for (int i = 0; i < _seen.Count; i++)
            {
                Seen other = _seen[i];
                if (other.Player != _threatPlayer && other.Targetable
                    && CrestfowlCalmLogic.IsRush(other.Sprinting, other.Crouching, other.Distance, other.DistanceHalfSecondAgo, State, _anger))
                {
                    React(CrestfowlCalmLogic.OnRush(State), other.Player);
                    return;
                }
            }

            ThreatVerdict verdict;
            _backingOff = false;
            // The player branch needs the player in this pass; one who dropped out of the list
            // falls through to StandDown, because _threatPlayer is still set and blocks the
            // creature branch.
            if (_threatPlayer != null && TryGetSeen(_threatPlayer, out Seen t))
            {
                _threatPosition = t.Player.transform.position;
                _lostSightSeconds = t.LineOfSight ? 0f : _lostSightSeconds + dt;
                bool wary = CrestfowlCalmLogic.IsWaryHold(t.Crouching, t.HoldingScrap, t.Speed, t.Distance, _calm);
                bool rushing = CrestfowlCalmLogic.IsRush(t.Sprinting, t.Crouching, t.Distance, t.DistanceHalfSecondAgo, State, _anger);
                // Shelter is passed as sheltered or untargetable, so a player who mounts a bird
                // counts as sheltered.
                verdict = CrestfowlWildLogic.TickThreat(ref _warnedSeconds, wary, rushing, _cornered, t.Crouching,
                    t.Sheltered || !t.Targetable, t.Distance, _lostSightSeconds, dt, _wild);
                // It steps back from a threat that is closing in.
                _backingOff = !wary && t.Distance < t.DistanceHalfSecondAgo;
            }
            else if (_threatPlayer == null && _threatEnemy != null && !_threatEnemy.isEnemyDead)
            {
                _threatPosition = _threatEnemy.transform.position;
                // A creature is seen by a line to a point 1 m above its feet.
                bool seen = HasLineOfSight(_threatPosition + Vector3.up);
                _lostSightSeconds = seen ? 0f : _lostSightSeconds + dt;
                // A creature is never wary, rushing, crouching or sheltered, so its verdict rests
                // on distance, sight and time.
                verdict = CrestfowlWildLogic.TickThreat(ref _warnedSeconds, false, false, _cornered, false, false,
                    Vector3.Distance(transform.position, _threatPosition), _lostSightSeconds, dt, _wild);
            }
            else
            {
                verdict = ThreatVerdict.StandDown;
            }

            switch (verdict)
            {
                case ThreatVerdict.StandDown:
                    Dbg("Stands down.");
                    EnterState(CrestfowlState.WildRoam);
                    break;
                case ThreatVerdict.Escalate:
                    // Cornered or crowded by a player it kicks; a creature it only flees.
                    if (_threatPlayer != null)
                    {
                        StartChase(_threatPlayer);
                    }
                    else
                    {
                        FleeFrom(_threatPosition);
                    }

                    break;
                case ThreatVerdict.Flee:
                    FleeFrom(_threatPosition);
                    break;
            }
        }

        private void TickFlee()
        {
            // On arrival while the flee is not over, a new goal is picked from the current threat
            // point, so a long flight runs in legs.
            bool arrived = Planar(transform.position - destination) <= agent.stoppingDistance + CrestfowlTuning.ArriveSlack;
            if (CrestfowlWildLogic.EndsFlee(Time.time - _stateEnteredAt, Planar(transform.position - _fleeFrom), arrived, _wild))
            {
                EnterState(CrestfowlState.WildRoam);
            }
            else if (arrived)
            {
                PickFleeGoal();
            }
        }

        private void TickChase(float dt)
        {
            // A target missing from _seen passes float.MaxValue as its distance and adds to lost
            // sight.
            bool found = TryGetSeen(_chaseTarget, out Seen t);
            bool valid = found && t.Targetable;
            _lostSightSeconds = valid && t.LineOfSight ? 0f : _lostSightSeconds + dt;
            if (CrestfowlWildLogic.DropsChase(valid, found && t.Sheltered, found ? t.Distance : float.MaxValue, _lostSightSeconds, _wild))
            {
                Dbg("Drops the chase.");
                EnterState(CrestfowlState.WildRoam);
                return;
            }

            Vector3 to = _chaseTarget.transform.position - transform.position;
            // Planar distance and height difference are tested apart, along with sight and time
            // since the last attack.
            if (CrestfowlWildLogic.CanAttack(Planar(to), to.y, t.LineOfSight, Time.time - _lastAttackAt, _wild))
            {
                EnterState(CrestfowlState.Attack);
                return;
            }

            agent.speed = _chaseSpeed;
            SetDestinationToPosition(_chaseTarget.transform.position);
        }

        private void StartChase(PlayerControllerB player)
        {
            // EnterState clears the path first, so speed and destination are set after it.
            _chaseTarget = player;
            _threatPlayer = player;
            EnterState(CrestfowlState.AggroChase);
            agent.speed = _chaseSpeed;
            SetDestinationToPosition(player.transform.position);
        }

        private void FleeFrom(Vector3 from)
        {
            // The threat point is updated even while fleeing; the current goal stands until
            // arrival, when PickFleeGoal reads the new point.
            _fleeFrom = from;
            if (State == CrestfowlState.Flee)
            {
                return;
            }

            Dbg("Flees.");
            EnterState(CrestfowlState.Flee);
        }

        /// <summary>A goal straight away from the threat, turned aside when the nav mesh has none there.</summary>
        private void PickFleeGoal()
        {
            Vector3 away = transform.position - _fleeFrom;
            away.y = 0f;
            // Standing on the threat point, the bird flees backward.
            if (away.sqrMagnitude < 0.01f)
            {
                away = -transform.forward;
            }

            away.Normalize();
            // Tries straight away, then 45 and 90 degrees to each side; a point counts only if the
            // nav mesh has one within FleeNavMeshSearch at least FleeMinEscapeDistance away. If
            // none fits, no new destination is set.
            float[] turns = { 0f, 45f, -45f, 90f, -90f };
            foreach (float turn in turns)
            {
                Vector3 goal = transform.position + Quaternion.Euler(0f, turn, 0f) * away * CrestfowlTuning.FleeGoalDistance;
                if (NavMesh.SamplePosition(goal, out NavMeshHit hit, CrestfowlTuning.FleeNavMeshSearch, NavMesh.AllAreas)
                    && Planar(hit.position - transform.position) >= CrestfowlTuning.FleeMinEscapeDistance)
                {
                    agent.speed = _wild.FleeSpeed;
                    SetDestinationToPosition(hit.position);
                    return;
                }
            }
        }

        // ---------------------------------------------------------------- host: every frame

        private void ServerFrame(float dt)
        {
            // A stunned bird on the ground stands where it is, ridden or not; a ridden one keeps its rider.
            bool stunned = stunNormalizedTimer > 0f && !_air.Airborne;
            // The agent is stopped, not disabled, so it resumes its path when the stun ends.
            if (agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = stunned;
            }

            // A stunned bird still publishes each frame, so its flags stay current.
            if (stunned)
            {
                Publish();
                return;
            }

            // Called every frame but throttles itself to the scan interval.
            ScanCreatures();
            switch (State)
            {
                case CrestfowlState.Ridden:
                    RideFrame(dt);
                    break;
                case CrestfowlState.ThreatDisplay:
                    DisplayFrame(dt);
                    break;
                case CrestfowlState.Attack:
                    AttackFrame(dt);
                    break;
                case CrestfowlState.Flee:
                    TryWildHop();
                    break;
                case CrestfowlState.PostRideSettle:
                    // The settle counts down per frame; on expiry the bird goes back to roaming.
                    _settleLeft = CrestfowlCalmLogic.TickSettle(_settleLeft, dt);
                    if (CrestfowlCalmLogic.SettleExpired(_settleLeft))
                    {
                        EnterState(CrestfowlState.WildRoam);
                    }
                    else
                    {
                        IdleAction(CrestfowlTuning.SettleIdleActionMinSeconds, CrestfowlTuning.SettleIdleActionMaxSeconds);
                    }

                    break;
                case CrestfowlState.InspectOffering:
                    if (_pecking)
                    {
                        // While pecking it turns toward the item, or keeps its heading when the
                        // item is gone.
                        FaceTowards(_offering != null ? _offering.transform.position : transform.position + transform.forward, dt);
                        // Idle cues come at half to one settle minimum apart while pecking, faster
                        // than while settling.
                        IdleAction(CrestfowlTuning.SettleIdleActionMinSeconds * 0.5f, CrestfowlTuning.SettleIdleActionMinSeconds);
                    }

                    break;
            }

            // A ridden bird steps its air in RideFrame with the rider's input; every other state
            // uses the wild air step here.
            if (State != CrestfowlState.Ridden && _air.Airborne)
            {
                AirStepResult step = CrestfowlAirLogic.StepWild(ref _air, transform.eulerAngles.y, State == CrestfowlState.Flee, _airSettings, dt);
                MoveAirborne(step);
            }

            if (_recovering)
            {
                RecoverFrame(dt);
            }

            // Publish runs last so the snapshot holds this frame's result.
            Publish();
        }

        private void DisplayFrame(float dt)
        {
            FaceTowards(_threatPosition, dt);
            // Backing off probes behind: a wall or the nav mesh's end there corners the bird.
            Vector3 back = -transform.forward;
            // Cornered when a ray from 0.5 m up hits something within the probe distance plus the
            // agent radius behind, or when no nav mesh lies within 0.5 m of the point that far
            // back.
            _cornered = Physics.Raycast(transform.position + Vector3.up * 0.5f, back, CrestfowlTuning.ThreatBackOffProbeDistance + agent.radius,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                || !NavMesh.SamplePosition(transform.position + back * CrestfowlTuning.ThreatBackOffProbeDistance, out _, 0.5f, NavMesh.AllAreas);
            if (_backingOff && !_cornered)
            {
                MoveBy(back * CrestfowlTuning.ThreatBackOffSpeed * dt);
            }

            // The hiss repeats every HissIntervalSeconds; EnterState puts the first one interval
            // after the scream.
            if (Time.time >= _nextHissAt)
            {
                _nextHissAt = Time.time + CrestfowlTuning.HissIntervalSeconds;
                SendCue(Cue.Hiss);
            }
        }

        private void AttackFrame(float dt)
        {
            // Time since the attack began: the lunge runs until AttackHitSeconds, the hit is
            // judged then at the latest, and the state ends at AttackSeconds.
            float t = Time.time - _attackStartedAt;
            if (_chaseTarget != null)
            {
                FaceTowards(_chaseTarget.transform.position, dt);
            }

            if (t < CrestfowlTuning.AttackHitSeconds)
            {
                MoveBy(transform.forward * CrestfowlTuning.AttackLungeSpeed * dt);
            }
            else if (!_attackResolved)
            {
                // The clip's AttackHit event lands it first when the animator plays the clip.
                ResolveAttackHit();
            }

            if (t < CrestfowlTuning.AttackSeconds)
            {
                return;
            }

            // The cooldown counts from the end of the attack, not its start.
            _lastAttackAt = Time.time;
            bool found = TryGetSeen(_chaseTarget, out Seen s);
            // With no target left, float.MaxValue is passed as the distance.
            if (CrestfowlWildLogic.ChasesAfterAttack(found && s.Targetable, found && s.Sheltered,
                    _chaseTarget != null ? Vector3.Distance(transform.position, _chaseTarget.transform.position) : float.MaxValue, _wild))
            {
                StartChase(_chaseTarget);
            }
            else
            {
                EnterState(CrestfowlState.WildRoam);
            }
        }

        private void ResolveAttackHit()
        {
            _attackResolved = true;
            PlayerControllerB target = _chaseTarget;
            if (target == null || target.isPlayerDead)
            {
                return;
            }

            // The reach test runs from attackOrigin, or 1 m above the feet, to 1 m above the
            // target's feet, allowing AttackHitSlack beyond the attack range.
            Vector3 origin = attackOrigin != null ? attackOrigin.position : transform.position + Vector3.up;
            Vector3 chest = target.transform.position + Vector3.up;
            if (Vector3.Distance(origin, chest) > _wild.AttackRange + CrestfowlTuning.AttackHitSlack)
            {
                return;
            }

            Vector3 push = chest - transform.position;
            push.y = 0f;
            // The push is the planar direction to the target scaled to AttackPushPlanar, plus
            // AttackPushUp straight up.
            push = push.normalized * CrestfowlTuning.AttackPushPlanar + Vector3.up * CrestfowlTuning.AttackPushUp;
            // Damage is applied only on the target's own client, in KickClientRpc.
            KickClientRpc(PlayerIndex(target), _attackDamage, push);
        }

        private void TryWildHop()
        {
            if (_air.Airborne || _recovering || Time.time < _nextHopAt)
            {
                return;
            }

            // The next hop is scheduled before the headroom test, so a blocked hop waits a full
            // cooldown.
            _nextHopAt = Time.time + Random.Range(CrestfowlTuning.WildFleeHopCooldownMinSeconds, CrestfowlTuning.WildFleeHopCooldownMaxSeconds);
            // Anything within WildHopMinHeadroom above a point 1 m up blocks the hop.
            if (Physics.Raycast(transform.position + Vector3.up, Vector3.up, CrestfowlTuning.WildHopMinHeadroom,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                return;
            }

            // Over a ledge ahead the hop glides down; on flat ground it is a plain leap.
            Vector3 ahead = transform.position + transform.forward * CrestfowlTuning.WildLedgeProbeForward;
            // Over nothing, GroundHeight answers the bird's own height, a drop of 0 and so a plain
            // leap; a drop beyond WildLedgeMaxDrop also leaps.
            float drop = transform.position.y - GroundHeight(ahead, transform.position.y);
            bool ledge = drop >= CrestfowlTuning.WildLedgeDropThreshold && drop <= CrestfowlTuning.WildLedgeMaxDrop;
            // Launches at the agent's current speed, or FleeSpeed when the agent is off.
            CrestfowlAirLogic.StartWildHop(ref _air, agent.enabled ? agent.speed : _wild.FleeSpeed, ledge, _airSettings);
            TakeOff(false);
        }

        // ---------------------------------------------------------------- riding

        private void RideFrame(float dt)
        {
            // A missing or dead rider ends the ride without a dismount point.
            PlayerControllerB rider = rideLock.Rider;
            if (rider == null || rider.isPlayerDead)
            {
                EndRide(false);
                return;
            }

            RiderInput input = CrestfowlRideLogic.DequantizeInput(_inStrafe, _inForward, _inFlags);
            Vector3 forward = Quaternion.Euler(0f, _ride.YawDegrees, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, _ride.YawDegrees, 0f) * Vector3.right;
            // Ledges are probed diagonally, ahead-left and ahead-right at the ledge probe
            // distance, and the results go to the ride step and to context quirks.
            _edgeLeft = IsLedge(transform.position + (forward - right).normalized * CrestfowlTuning.WildLedgeProbeForward);
            _edgeRight = IsLedge(transform.position + (forward + right).normalized * CrestfowlTuning.WildLedgeProbeForward);
            ScanRideScrap(right);

            // A queued jump is spent even when refused, so a refused press is not retried.
            if (_jumpQueued)
            {
                _jumpQueued = false;
                if (!_recovering && CrestfowlAirLogic.TryConsumeJump(ref _air, ref _ride.Stamina, ref _ride.Exhausted, _ride.Speed, _airSettings, out bool doubleJump))
                {
                    TakeOff(doubleJump);
                }
            }

            // In the air the rider's input drives the air step, and the ground rules below
            // (keep-outs, quirk cue, gallop noise) are skipped.
            if (_air.Airborne)
            {
                _galloping = false;
                AirStepResult air = CrestfowlAirLogic.StepRidden(ref _air, ref _ride.Stamina, ref _ride.Exhausted,
                    input.Forward, input.Strafe, input.JumpHeld, _ride.YawDegrees, _airSettings, dt);
                _ride.YawDegrees = air.NewYawDegrees;
                _ride.Speed = _air.PlanarSpeed;
                MoveAirborne(air);
                return;
            }

            RideStepResult step = CrestfowlRideLogic.Step(ref _ride, input, _rideSettings, dt, _edgeLeft, _edgeRight);
            _galloping = step.IsGalloping;
            Vector3 move = Quaternion.Euler(0f, step.NewYawDegrees, 0f) * Vector3.forward * step.ForwardDisplacement;
            float stepX = move.x;
            float stepZ = move.z;
            // It keeps out of the ship's box and of the clearance its roam keeps from the main entrance
            // (the game answers zero when the round has none).
            bool balked = _entrance != Vector3.zero && CrestfowlRideLogic.KeepOutOfCircle(transform.position.x, transform.position.z, ref stepX, ref stepZ,
                _entrance.x, _entrance.z, CrestfowlTuning.RoamEntranceClearance);
            Collider ship = StartOfRound.Instance.shipBounds;
            if (ship != null)
            {
                Bounds b = ship.bounds;
                // Both keep-outs clip the step in place; balked reports either.
                balked |= CrestfowlRideLogic.KeepOutOfBox(transform.position.x, transform.position.z, ref stepX, ref stepZ, b.min.x, b.min.z, b.max.x, b.max.z);
            }

            // The balk cue plays at most once per KeepOutBalkCooldownSeconds however long the bird
            // presses against an edge.
            if (balked && Time.time >= _nextBalkAt)
            {
                _nextBalkAt = Time.time + CrestfowlTuning.KeepOutBalkCooldownSeconds;
                SendCue(Cue.Balk);
            }

            MoveBy(new Vector3(stepX, 0f, stepZ));
            // Yaw is set directly on the transform, not through the agent.
            transform.rotation = Quaternion.Euler(0f, step.NewYawDegrees, 0f);

            // The cue plays when a new quirk other than None starts, not for as long as it lasts.
            if (step.ActiveQuirk != _lastQuirk && step.ActiveQuirk != BirdQuirk.None)
            {
                Dbg("Quirk: " + step.ActiveQuirk + ".");
                SendCue(Cue.QuirkShake);
            }

            _lastQuirk = step.ActiveQuirk;
            if (_galloping && Time.time >= _nextGallopNoiseAt)
            {
                _nextGallopNoiseAt = Time.time + CrestfowlTuning.GallopNoiseIntervalSeconds;
                // The gallop noise carries the bird's own noise id, which DetectNoise ignores, so
                // it cannot startle itself.
                RoundManager.Instance?.PlayAudibleNoise(transform.position, CrestfowlTuning.GallopNoiseRange, CrestfowlTuning.GallopNoiseLoudness,
                    0, false, CrestfowlTuning.CrestfowlNoiseId);
            }
        }

        /// <summary>Scrap passing close by draws a ridden bird aside: a drift toward it.</summary>
        private void ScanRideScrap(Vector3 right)
        {
            // At most one scan per RideScrapScanIntervalSeconds.
            if (Time.time < _nextScrapScanAt)
            {
                return;
            }

            _nextScrapScanAt = Time.time + CrestfowlTuning.RideScrapScanIntervalSeconds;
            // The first eligible item found decides, not the nearest.
            foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
            {
                if (item.itemProperties == null || !item.itemProperties.isScrap || item.isHeld || item.isPocketed || item.isInShipRoom
                    || Vector3.Distance(item.transform.position, transform.position) > CrestfowlTuning.RideScrapQuirkRange)
                {
                    continue;
                }

                // The dot with the bird's right picks the side; an item dead ahead counts as
                // right.
                BirdQuirk toward = Vector3.Dot(item.transform.position - transform.position, right) >= 0f ? BirdQuirk.DriftRight : BirdQuirk.DriftLeft;
                CrestfowlRideLogic.TriggerContextQuirk(ref _ride, toward, CrestfowlRideLogic.DriftDefaultSeconds, _rideSettings, _edgeLeft, _edgeRight);
                return;
            }
        }

        private void BeginRide(PlayerControllerB rider)
        {
            // Mounting during a display makes a startled mount that starts with a hesitation.
            bool startled = State == CrestfowlState.ThreatDisplay;
            _mountSerial++;
            _riderSlot = (sbyte)PlayerIndex(rider);
            _riderClientId = rider.actualClientId;
            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // The ride's seed is combined from the map seed, this object's network id and the
            // mount serial.
            _ride = CrestfowlRideLogic.CreateInitial(transform.eulerAngles.y,
                CrestfowlRideLogic.CombineSeed(seed, NetworkObjectId, _mountSerial), _rideSettings);
            if (startled)
            {
                CrestfowlRideLogic.TriggerContextQuirk(ref _ride, BirdQuirk.Hesitate, CrestfowlRideLogic.StartledMountHesitateSeconds,
                    _rideSettings, false, false, true);
            }

            _lastQuirk = _ride.ActiveQuirk;
            // Input from an earlier rider is cleared so it cannot carry into this ride.
            _inStrafe = 0;
            _inForward = 0;
            _inFlags = 0;
            _jumpQueued = false;
            _skittish = false;
            _rideStartedAt = Time.time;
            _entrance = RoundManager.FindMainEntrancePosition(true, true);
            EnterState(CrestfowlState.Ridden);
            Dbg(rider.playerUsername + " mounts" + (startled ? " a startled bird." : "."));
            // The snapshot changes here, inside the mount request, rather than at the end of the
            // next ServerFrame.
            Publish();
        }

        /// <summary>Ends the ride: a dismount puts the rider down at a free dismount point; either way the bird settles.</summary>
        private void EndRide(bool dismount)
        {
            // Only a dismount with a seated rider sends a landing point; otherwise clearing the
            // slot leaves each client's ReleaseSoon to let go.
            if (dismount && rideLock.Rider != null)
            {
                PickDismount(out Vector3 feet);
                DismountClientRpc(feet, transform.eulerAngles.y);
            }

            _riderSlot = CrestfowlSnapshot.NoRider;
            _galloping = false;
            _skittish = false;
            // A dead bird keeps its state instead of settling.
            if (!isEnemyDead)
            {
                EnterState(CrestfowlState.PostRideSettle);
            }

            Publish();
        }

        private void PickDismount(out Vector3 feet)
        {
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // Tries left, right, then back: the first with nav mesh within 1 m and a free capsule
            // from 0.5 to 1.5 m up, radius 0.35, wins. With none, the rider goes 2.5 m behind the
            // bird, unchecked.
            foreach (Transform point in new[] { dismountLeft, dismountRight, dismountBack })
            {
                if (point != null && NavMesh.SamplePosition(point.position, out NavMeshHit hit, 1f, NavMesh.AllAreas)
                    && !Physics.CheckCapsule(hit.position + Vector3.up * 0.5f, hit.position + Vector3.up * 1.5f, 0.35f, mask, QueryTriggerInteraction.Ignore))
                {
                    feet = hit.position;
                    return;
                }
            }

            feet = transform.position - transform.forward * 2.5f;
        }

        internal void OnRiderTeleported(PlayerControllerB player)
        {
            // Runs on any client: the lock lets go locally, and the host also ends the ride
            // without a dismount point.
            if (rideLock == null || rideLock.Rider != player)
            {
                return;
            }

            rideLock.Release();
            if (IsServer && State == CrestfowlState.Ridden)
            {
                EndRide(false);
            }
        }

        // ---------------------------------------------------------------- the air

        private void TakeOff(bool doubleJump)
        {
            // Only the first jump records the ground and turns the agent off; from then on MoveBy
            // and MoveAirborne move the transform directly.
            if (!doubleJump)
            {
                _takeoffGroundY = transform.position.y;
                if (agent.enabled)
                {
                    agent.enabled = false;
                }
            }

            SendCue(doubleJump ? Cue.DoubleJumpFlap : Cue.JumpTakeoff);
        }

        /// <summary>
        /// One air step against the world: the body's capsule sweeps the forward move and a wall
        /// stops it, the head's probe stops a rise at a ceiling, and the feet land on walkable ground.
        /// </summary>
        private void MoveAirborne(AirStepResult step)
        {
            if (!_air.Airborne)
            {
                return;
            }

            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 from = transform.position;
            Vector3 heading = Quaternion.Euler(0f, step.NewYawDegrees, 0f) * Vector3.forward;
            float forward = step.ForwardDisplacement;
            // The body capsule sweeps only a forward move; a hit cuts the move to just short of
            // the wall and zeroes planar speed.
            if (forward > 0f && Physics.CapsuleCast(from + Vector3.up * CrestfowlTuning.AirCapsuleBottomOffset, from + Vector3.up * CrestfowlTuning.AirCapsuleTopOffset,
                    CrestfowlTuning.AirCapsuleRadius, heading, out RaycastHit wall, forward, mask, QueryTriggerInteraction.Ignore))
            {
                forward = Mathf.Max(0f, wall.distance - wall.collider.contactOffset);
                _air.PlanarSpeed = 0f;
            }

            float rise = step.VerticalDisplacement;
            // Only a rise is probed; a ceiling hit stops it short and zeroes vertical speed.
            if (rise > 0f && Physics.SphereCast(from + Vector3.up * CrestfowlTuning.AirCeilingProbeHeight, CrestfowlTuning.AirCeilingProbeRadius, Vector3.up,
                    out RaycastHit ceiling, rise, mask, QueryTriggerInteraction.Ignore))
            {
                rise = Mathf.Max(0f, ceiling.distance - ceiling.collider.contactOffset);
                _air.VerticalVelocity = 0f;
            }

            Vector3 position = from + heading * forward + Vector3.up * rise;
            // Over nothing walkable the ground is taken at the takeoff height.
            float ground = GroundHeight(position, _takeoffGroundY);
            transform.rotation = Quaternion.Euler(0f, step.NewYawDegrees, 0f);
            // It lands only when falling or level, after AirTakeoffGraceSeconds in the air, and at
            // or below the ground; the grace keeps a takeoff from landing at once.
            if (_air.VerticalVelocity <= 0f && _air.AirSeconds >= CrestfowlTuning.AirTakeoffGraceSeconds && position.y <= ground)
            {
                position.y = ground;
                transform.position = position;
                Land();
                return;
            }

            transform.position = position;
        }

        private void Land()
        {
            // The impact is taken from the air state before ResetOnLand runs.
            float impact = CrestfowlAirLogic.ComputeLandingImpact(_air.VerticalVelocity, _air.Gliding);
            CrestfowlAirLogic.ResetOnLand(ref _air);
            // With nav mesh within AirNavRecoverySnap the agent comes back at once; farther off,
            // the bird walks back in RecoverFrame.
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, CrestfowlTuning.AirNavRecoverySnap, NavMesh.AllAreas))
            {
                agent.enabled = true;
                agent.Warp(hit.position);
            }
            else
            {
                _recovering = true;
                _recoverUntil = Time.time + CrestfowlTuning.AirNavRecoveryMaxSeconds;
            }

            // The impact travels with the cue for the landing's loudness and the seat's reaction.
            SendCue(Cue.Land, impact);
        }

        /// <summary>Off the nav mesh after a landing: walk back onto it, or snap there when time is up.</summary>
        private void RecoverFrame(float dt)
        {
            // Walks toward the nearest nav point at AirNavRecoverySpeed while farther than
            // AirNavRecoverySnap and time remains; otherwise the agent returns, warped to that
            // point or, with none found, to where the bird stands.
            bool found = NavMesh.SamplePosition(transform.position, out NavMeshHit hit, CrestfowlTuning.FleeNavMeshSearch, NavMesh.AllAreas);
            if (found && Time.time < _recoverUntil && Vector3.Distance(hit.position, transform.position) > CrestfowlTuning.AirNavRecoverySnap)
            {
                transform.position = Vector3.MoveTowards(transform.position, hit.position, CrestfowlTuning.AirNavRecoverySpeed * dt);
                return;
            }

            _recovering = false;
            agent.enabled = true;
            agent.Warp(found ? hit.position : transform.position);
        }

        // ---------------------------------------------------------------- other creatures, noise, hits

        private void ScanCreatures()
        {
            // At most one scan per EcosystemScanIntervalSeconds, and none outside a round.
            if (Time.time < _nextEcosystemScanAt || RoundManager.Instance == null)
            {
                return;
            }

            _nextEcosystemScanAt = Time.time + CrestfowlTuning.EcosystemScanIntervalSeconds;
            EcosystemReaction best = EcosystemReaction.None;
            EnemyAI bestCreature = null;
            EnemyAI apex = null;
            foreach (EnemyAI other in RoundManager.Instance.SpawnedEnemies)
            {
                if (other == null || other == this)
                {
                    continue;
                }

                bool same = other is CrestfowlAI;
                // Creatures are classed by type name, daytime flag, state, kind and death; Ignore
                // skips them.
                CreatureTier tier = CrestfowlEcosystemLogic.Classify(other.GetType().Name, other.enemyType != null && other.enemyType.isDaytimeEnemy,
                    other.currentBehaviourStateIndex, same, other.isEnemyDead);
                if (tier == CreatureTier.Ignore)
                {
                    continue;
                }

                float distance = Planar(other.transform.position - transform.position);
                bool seen = HasLineOfSight(other.transform.position + Vector3.up);
                // Ridden, only the skittish test counts, and the last creature passing it becomes
                // apex.
                if (State == CrestfowlState.Ridden)
                {
                    if (CrestfowlEcosystemLogic.IsRiddenSkittish(tier, distance, seen))
                    {
                        apex = other;
                    }

                    continue;
                }

                EcosystemReaction reaction = CrestfowlEcosystemLogic.EvaluateWild(tier, same, distance, seen, State);
                // The strictly-greater test makes the highest reaction in EcosystemReaction's
                // order win, with the first creature found at that level keeping it.
                if (reaction > best)
                {
                    best = reaction;
                    bestCreature = other;
                }
            }

            if (State == CrestfowlState.Ridden)
            {
                if (apex != null && !_skittish)
                {
                    // It shies away from the predator.
                    Vector3 right = Quaternion.Euler(0f, _ride.YawDegrees, 0f) * Vector3.right;
                    // It drifts to the side away from the predator, the opposite of the scrap
                    // drift.
                    BirdQuirk away = Vector3.Dot(apex.transform.position - transform.position, right) >= 0f ? BirdQuirk.DriftLeft : BirdQuirk.DriftRight;
                    CrestfowlRideLogic.TriggerContextQuirk(ref _ride, away, CrestfowlRideLogic.DriftDefaultSeconds, _rideSettings, _edgeLeft, _edgeRight);
                    Dbg("Skittish near " + apex.GetType().Name + ".");
                }

                _skittish = apex != null;
                return;
            }

            switch (best)
            {
                case EcosystemReaction.Flee:
                    // The warning scream plays at most once per PredatorWarnCooldownSeconds while
                    // the flight goes on.
                    if (Time.time >= _nextPredatorWarnAt)
                    {
                        _nextPredatorWarnAt = Time.time + CrestfowlTuning.PredatorWarnCooldownSeconds;
                        SendCue(Cue.Scream);
                    }

                    if (State != CrestfowlState.Flee)
                    {
                        Dbg("Flees from " + bestCreature.GetType().Name + ".");
                    }

                    FleeFrom(bestCreature.transform.position);
                    break;
                case EcosystemReaction.Display:
                    // An ongoing display keeps its first source; another creature does not replace
                    // it.
                    if (State != CrestfowlState.ThreatDisplay)
                    {
                        Dbg("Displays at " + bestCreature.GetType().Name + ".");
                        _threatPlayer = null;
                        _threatEnemy = bestCreature;
                        _threatPosition = bestCreature.transform.position;
                        EnterState(CrestfowlState.ThreatDisplay);
                    }

                    break;
                case EcosystemReaction.Glance:
                    Glance(bestCreature.transform.position);
                    break;
            }
        }

        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
            // Clients return after the base call, and the bird's own scream and gallop are ignored
            // by their noise id.
            if (!IsServer || isEnemyDead || noiseID == CrestfowlTuning.CrestfowlNoiseId)
            {
                return;
            }

            float distance = Vector3.Distance(transform.position, noisePosition);
            if (State == CrestfowlState.Ridden)
            {
                // A ridden bird ignores voices, but a startling bang makes it balk.
                if (CrestfowlWildLogic.Startles(noiseLoudness, distance, _wild) && CrestfowlRideLogic.ForceHesitate(ref _ride, _rideSettings))
                {
                    Dbg("Balks at a loud noise.");
                }

                return;
            }

            // The nearest living player within NoiseBlameRange of the sound is blamed, whoever
            // made it.
            PlayerControllerB speaker = NearestPlayer(noisePosition, CrestfowlTuning.NoiseBlameRange);
            if (speaker != null && React(CrestfowlCalmLogic.OnLoudVoice(State, noiseLoudness, distance, _anger), speaker))
            {
                Dbg(speaker.playerUsername + " is too loud.");
                return;
            }

            // Only a calm or displaying bird bolts at a bang; a fleeing or fighting one carries on.
            bool calm = State == CrestfowlState.WildRoam || State == CrestfowlState.InspectOffering
                || State == CrestfowlState.PostRideSettle || State == CrestfowlState.ThreatDisplay;
            if (calm && CrestfowlWildLogic.Startles(noiseLoudness, distance, _wild))
            {
                FleeFrom(noisePosition);
            }
            else if (CrestfowlWildLogic.HearsNoise(noiseLoudness, distance, _wild))
            {
                Glance(noisePosition);
            }
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }

            // Health drops on every client that runs this, but only the owner kills, and only the
            // host picks the reaction.
            enemyHP -= force;
            Trigger(CrestfowlBundleNames.TriggerHit);
            PlayVoice(CrestfowlSounds.Hurt);
            if (enemyHP <= 0)
            {
                if (IsOwner)
                {
                    KillEnemyOnOwnerClient();
                }

                return;
            }

            if (!IsServer)
            {
                return;
            }

            // Without a hitter the blow is taken to come from 2 m behind.
            Vector3 from = playerWhoHit != null ? playerWhoHit.transform.position : transform.position - transform.forward * 2f;
            if (State == CrestfowlState.Ridden)
            {
                // Within BuckGraceSeconds of mounting, a hit only makes it hesitate.
                if (Time.time - _rideStartedAt < CrestfowlTuning.BuckGraceSeconds)
                {
                    CrestfowlRideLogic.ForceHesitate(ref _ride);
                    return;
                }

                Dbg("Bucks its rider off.");
                SendCue(Cue.BuckOff);
                // The rider is set down first; FleeFrom then moves the bird out of settling into
                // Flee.
                EndRide(true);
                FleeFrom(from);
                return;
            }

            // Struck by a player, it kicks back; struck by anything else, it bolts.
            if (playerWhoHit != null && CrestfowlCalmLogic.IsDisruption(true, false, playerWhoHit.isCrouching,
                    Vector3.Distance(transform.position, playerWhoHit.transform.position), _calm))
            {
                StartChase(playerWhoHit);
            }
            else
            {
                FleeFrom(from);
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            // Read before base.KillEnemy so a repeated call does nothing after the base call.
            bool wasDead = isEnemyDead;
            base.KillEnemy(destroy);
            if (wasDead)
            {
                return;
            }

            // An airborne bird drops straight to the ground below, or to its takeoff height over
            // nothing.
            if (_air.Airborne)
            {
                CrestfowlAirLogic.ResetOnLand(ref _air);
                transform.position = new Vector3(transform.position.x, GroundHeight(transform.position, _takeoffGroundY), transform.position.z);
            }

            // The host sets the rider down at a dismount point.
            if (IsServer && rideLock != null && rideLock.Rider != null)
            {
                EndRide(true);
            }

            if (creatureAnimator != null)
            {
                creatureAnimator.SetBool(CrestfowlBundleNames.ParamDead, true);
                creatureAnimator.SetTrigger(CrestfowlBundleNames.TriggerDeath);
            }

            if (glideSource != null)
            {
                glideSource.Stop();
            }

            Publish();
        }

        // ---------------------------------------------------------------- the local player

        /// <summary>The rider's client sends its input; any other local player may mount with Interact.</summary>
        private void LocalPlayerFrame()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || rideLock == null)
            {
                return;
            }

            // The rider's client only sends input and dismount requests; it never mounts here.
            if (rideLock.IsLocalRider)
            {
                Vector2 move = Action("Move")?.ReadValue<Vector2>() ?? Vector2.zero;
                CrestfowlRideLogic.QuantizeInput(move.x, move.y, Action("Sprint")?.IsPressed() ?? false,
                    out sbyte strafe, out sbyte forward, out byte flags, Action("Jump")?.IsPressed() ?? false);
                // Sent only when a quantised value changes, so a held stick sends nothing more.
                if (strafe != _sentStrafe || forward != _sentForward || flags != _sentFlags)
                {
                    _sentStrafe = strafe;
                    _sentForward = forward;
                    _sentFlags = flags;
                    RiderInputServerRpc(strafe, forward, flags);
                }

                if (Action("Interact")?.WasPressedThisFrame() ?? false)
                {
                    DismountServerRpc();
                }

                return;
            }

            // A mount needs a live local player with a camera, riding nothing, pressing Interact
            // this frame while the trigger is enabled.
            if (mountTrigger == null || !mountTrigger.enabled || local.isPlayerDead || local.gameplayCamera == null
                || CrestfowlRideLock.Of(local) != null || !(Action("Interact")?.WasPressedThisFrame() ?? false))
            {
                return;
            }

            Transform camera = local.gameplayCamera.transform;
            // The view ray must hit the trigger within MountReach.
            if (mountTrigger.Raycast(new Ray(camera.position, camera.forward), out _, MountReach))
            {
                // Resetting the sent flags makes the first input after mounting go out.
                _sentFlags = byte.MaxValue;
                RequestMountServerRpc(PlayerIndex(local));
            }
        }

        private static InputAction Action(string name)
        {
            // Null when settings, player input or the action asset are missing; callers then read
            // no input.
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            InputActionAsset actions = settings != null && settings.playerInput != null ? settings.playerInput.actions : null;
            return actions != null ? actions.FindAction(name, false) : null;
        }

        [ServerRpc(RequireOwnership = false)]
        private void RequestMountServerRpc(int playerIndex)
        {
            PlayerControllerB player = PlayerAt(playerIndex);
            // The host checks everything again: a live bird on the ground in a mountable state, a
            // free seat, a player riding nothing, and the player's point 1 m up within MountReach
            // of the trigger's closest point.
            if (isEnemyDead || player == null || player.isPlayerDead || _air.Airborne || rideLock.Rider != null
                || !CrestfowlCalmLogic.CanMountState(State) || CrestfowlRideLock.Of(player) != null
                || Vector3.Distance(mountTrigger.ClosestPoint(player.transform.position + Vector3.up), player.transform.position + Vector3.up) > MountReach)
            {
                return;
            }

            BeginRide(player);
        }

        [ServerRpc(RequireOwnership = false)]
        private void RiderInputServerRpc(sbyte strafe, sbyte forward, byte flags)
        {
            // Input outside a ride is dropped.
            if (State != CrestfowlState.Ridden)
            {
                return;
            }

            bool jumpHeld = CrestfowlRideLogic.DequantizeInput(strafe, forward, flags).JumpHeld;
            // A jump is queued only on the change from released to held.
            if (jumpHeld && !CrestfowlRideLogic.DequantizeInput(_inStrafe, _inForward, _inFlags).JumpHeld)
            {
                _jumpQueued = true;
            }

            _inStrafe = strafe;
            _inForward = forward;
            _inFlags = flags;
        }

        [ServerRpc(RequireOwnership = false)]
        private void DismountServerRpc()
        {
            // No dismount in the air.
            if (State == CrestfowlState.Ridden && !_air.Airborne)
            {
                EndRide(true);
            }
        }

        [ClientRpc]
        private void DismountClientRpc(Vector3 feet, float yaw)
        {
            if (rideLock != null)
            {
                rideLock.ReleaseAt(feet, yaw);
            }
        }

        [ClientRpc]
        private void KickClientRpc(int playerIndex, int damage, Vector3 push)
        {
            PlayerControllerB player = PlayerAt(playerIndex);
            // Every client gets the kick, but only the target's own client applies it.
            if (player != null && GameNetworkManager.Instance != null && player == GameNetworkManager.Instance.localPlayerController)
            {
                player.DamagePlayer(damage, true, true, CauseOfDeath.Kicking, 0, false, push);
            }
        }

        [ClientRpc]
        private void CueClientRpc(byte cue, float value)
        {
            PlayCue((Cue)cue, value);
        }

        // ---------------------------------------------------------------- replication

        private void Publish()
        {
            // Flags pack the booleans clients need; the rider's client id is 0 without a rider,
            // and the quirk is None outside a ride.
            byte flags = 0;
            if (_galloping) flags |= CrestfowlSnapshot.FlagGalloping;
            if (_skittish) flags |= CrestfowlSnapshot.FlagSkittish;
            if (_air.Airborne) flags |= CrestfowlSnapshot.FlagAirborne;
            if (_air.Gliding) flags |= CrestfowlSnapshot.FlagGliding;
            if (_recovering) flags |= CrestfowlSnapshot.FlagRecovering;
            _net.Value = new CrestfowlSnapshot
            {
                State = (byte)State,
                CalmByte = CrestfowlCalmLogic.ToCalmByte(CalmProgress()),
                RiderSlot = _riderSlot,
                RiderClientId = _riderSlot >= 0 ? _riderClientId : 0UL,
                MountSerial = _mountSerial,
                ActiveQuirk = (byte)(State == CrestfowlState.Ridden ? _ride.ActiveQuirk : BirdQuirk.None),
                Flags = flags,
            };
        }

        private float CalmProgress()
        {
            switch (State)
            {
                case CrestfowlState.Ridden:
                    return 1f;
                case CrestfowlState.PostRideSettle:
                    // Settle reads as the fraction left: 3 s of 12 remaining gives 0.25;
                    // inspection reads as the fraction done.
                    return _settleTotal > 0f ? _settleLeft / _settleTotal : 0f;
                case CrestfowlState.InspectOffering:
                    return _inspectedSeconds / Mathf.Max(_calm.InspectSeconds, 0.01f);
                default:
                    return 0f;
            }
        }

        /// <summary>Every client seats or releases the rider the snapshot names and greets a new mount.</summary>
        private void ApplySnapshot(CrestfowlSnapshot snapshot)
        {
            // The previous snapshot is kept to compare MountSerial.
            CrestfowlSnapshot before = _applied;
            _applied = snapshot;
            if (rideLock == null)
            {
                return;
            }

            // A slot whose player is gone counts as no rider.
            PlayerControllerB rider = snapshot.RiderSlot >= 0 ? PlayerAt(snapshot.RiderSlot) : null;
            if (rider != null && rideLock.Rider != rider)
            {
                rideLock.Seat(rider);
            }
            else if (rider == null && rideLock.Rider != null)
            {
                // The dismount RPC may come after this snapshot: the seat waits out its grace for
                // ReleaseAt to put the rider down, and lets go by itself if none comes.
                rideLock.ReleaseSoon();
            }

            // A new serial with a rider present plays the bow and trill once per mount.
            if (rider != null && snapshot.MountSerial != before.MountSerial)
            {
                Trigger(CrestfowlBundleNames.TriggerCalmBow);
                PlayVoice(CrestfowlSounds.CalmTrill);
            }
        }

        // ---------------------------------------------------------------- presentation

        private void SendCue(Cue cue, float value = 0f)
        {
            // Only the host sends cues; calls on clients do nothing.
            if (IsServer)
            {
                CueClientRpc((byte)cue, value);
            }
        }

        private void PlayCue(Cue cue, float value)
        {
            switch (cue)
            {
                case Cue.JumpTakeoff:
                    Trigger(CrestfowlBundleNames.TriggerJumpTakeoff);
                    PlaySfx(CrestfowlSounds.WingFlap);
                    break;
                case Cue.DoubleJumpFlap:
                    Trigger(CrestfowlBundleNames.TriggerDoubleJumpFlap);
                    PlaySfx(CrestfowlSounds.WingFlap);
                    break;
                case Cue.Land:
                    Trigger(CrestfowlBundleNames.TriggerLand);
                    // Landing loudness is 0.5 plus the impact, clamped to 0 to 1.
                    PlayStep(CrestfowlSounds.Land, Mathf.Clamp01(0.5f + value));
                    if (rideLock != null)
                    {
                        rideLock.OnBirdLanded(value);
                    }

                    break;
                case Cue.Attack:
                    Trigger(CrestfowlBundleNames.TriggerAttack);
                    PlayVoice(CrestfowlSounds.Attack);
                    break;
                case Cue.QuirkShake:
                    Trigger(CrestfowlBundleNames.TriggerQuirkShake);
                    PlayVoice(CrestfowlSounds.Quirk);
                    break;
                case Cue.BuckOff:
                    Trigger(CrestfowlBundleNames.TriggerBuckOff);
                    PlayVoice(CrestfowlSounds.Buck);
                    break;
                case Cue.IdlePeck:
                    Trigger(CrestfowlBundleNames.TriggerIdlePeck);
                    break;
                case Cue.IdlePreen:
                    Trigger(CrestfowlBundleNames.TriggerIdlePreen);
                    break;
                case Cue.Balk:
                    Trigger(CrestfowlBundleNames.TriggerBalk);
                    break;
                case Cue.Scream:
                    PlayVoice(CrestfowlSounds.ThreatScream);
                    break;
                case Cue.Hiss:
                    PlayVoice(CrestfowlSounds.Hiss);
                    break;
            }
        }

        /// <summary>The animator's clip events: footsteps by surface, wing and peck sounds, the kick's hit frame.</summary>
        internal void OnClipEvent(string evt, float weight)
        {
            switch (evt)
            {
                case CrestfowlBundleNames.FootstepEvent:
                    // No footsteps while airborne, judged from the snapshot.
                    if (!IsAirborne)
                    {
                        PlayStep(CrestfowlSounds.StepClips(CrestfowlSounds.SurfaceFromTag(GroundTag())), weight);
                    }

                    break;
                case CrestfowlBundleNames.AttackHitEvent:
                    // Only the host judges the hit, and only once per attack.
                    if (IsServer && State == CrestfowlState.Attack && !_attackResolved)
                    {
                        ResolveAttackHit();
                    }

                    break;
                case CrestfowlBundleNames.WingRustleEvent:
                    PlaySfx(CrestfowlSounds.FeatherRustle, weight);
                    break;
                case CrestfowlBundleNames.WingFlapEvent:
                    PlaySfx(CrestfowlSounds.WingFlap, weight);
                    break;
                case CrestfowlBundleNames.PeckEvent:
                    PlaySfx(CrestfowlSounds.Peck, weight);
                    break;
                case CrestfowlBundleNames.BodyFallEvent:
                    PlayStep(CrestfowlSounds.Land, weight);
                    break;
            }
        }

        private void Present(float dt)
        {
            if (dt > 0f)
            {
                // Speed is the planar distance moved per second, negative when the move points
                // behind the facing.
                Vector3 delta = transform.position - _lastPosition;
                delta.y = 0f;
                float yaw = transform.eulerAngles.y;
                float speed = delta.magnitude / dt * (Vector3.Dot(delta, transform.forward) < 0f ? -1f : 1f);
                // Turn is the yaw change per second over FullTurnDegreesPerSecond, clamped to -1
                // and 1.
                float turn = Mathf.Clamp(Mathf.DeltaAngle(_lastYaw, yaw) / dt / CrestfowlTuning.FullTurnDegreesPerSecond, -1f, 1f);
                // k = 1 - exp(-MotionSmoothing·dt) keeps smoothing independent of frame rate: two
                // 0.01 s frames leave the same remainder as one 0.02 s frame, since exp(-s·0.01)²
                // = exp(-s·0.02).
                float k = 1f - Mathf.Exp(-CrestfowlTuning.MotionSmoothing * dt);
                PresentedSpeed = Mathf.Lerp(PresentedSpeed, speed, k);
                PresentedTurn = Mathf.Lerp(PresentedTurn, turn, k);
                _lastYaw = yaw;
            }

            // Position is recorded every frame, yaw only when dt is positive.
            _lastPosition = transform.position;
            if (mountTrigger != null)
            {
                // Enabled only while alive, in a mountable state and unridden, so a local ray
                // cannot hit it otherwise.
                mountTrigger.enabled = !isEnemyDead && CrestfowlCalmLogic.CanMountState(State) && (rideLock == null || rideLock.Rider == null);
            }

            if (glideSource != null)
            {
                // Volume eases toward 1 while gliding and toward 0 otherwise; the loop starts as
                // gliding begins and stops only once faded out.
                glideSource.volume = Mathf.MoveTowards(glideSource.volume, IsGliding ? 1f : 0f, dt / GlideFadeSeconds);
                if (IsGliding && !glideSource.isPlaying && glideSource.clip != null)
                {
                    glideSource.Play();
                }
                else if (!IsGliding && glideSource.volume <= 0f && glideSource.isPlaying)
                {
                    glideSource.Stop();
                }
            }

            Animator animator = creatureAnimator;
            if (animator == null)
            {
                return;
            }

            CrestfowlState state = State;
            // Full fan in a display, FanChasing during chase and attack, folded otherwise; raising
            // and folding each have their own duration.
            float fanTarget = state == CrestfowlState.ThreatDisplay ? 1f
                : state == CrestfowlState.AggroChase || state == CrestfowlState.Attack ? CrestfowlTuning.FanChasing : 0f;
            _fan = Mathf.MoveTowards(_fan, fanTarget, dt / (fanTarget > _fan ? CrestfowlTuning.FanRaiseSeconds : CrestfowlTuning.FanFoldSeconds));
            animator.SetFloat(CrestfowlBundleNames.ParamSpeed, PresentedSpeed);
            animator.SetFloat(CrestfowlBundleNames.ParamTurn, PresentedTurn);
            animator.SetFloat(CrestfowlBundleNames.ParamFan, _fan);
            animator.SetFloat(CrestfowlBundleNames.ParamCalmed, CrestfowlCalmLogic.FromCalmByte(_net.Value.CalmByte));
            animator.SetBool(CrestfowlBundleNames.ParamRidden, state == CrestfowlState.Ridden);
            animator.SetBool(CrestfowlBundleNames.ParamInspecting, state == CrestfowlState.InspectOffering);
            animator.SetBool(CrestfowlBundleNames.ParamFleeing, state == CrestfowlState.Flee);
            animator.SetBool(CrestfowlBundleNames.ParamAirborne, IsAirborne);
            animator.SetBool(CrestfowlBundleNames.ParamGliding, IsGliding);
            animator.SetBool(CrestfowlBundleNames.ParamStunned, stunNormalizedTimer > 0f);
            animator.SetBool(CrestfowlBundleNames.ParamDead, isEnemyDead);
            int shiver = animator.GetLayerIndex(CrestfowlBundleNames.FanShiverLayer);
            if (shiver >= 0)
            {
                // The shiver layer plays only when the fan's target is the chase value.
                animator.SetLayerWeight(shiver, fanTarget == CrestfowlTuning.FanChasing ? CrestfowlTuning.FanShiverChasing : 0f);
            }

            // Ridden, the crest comes in with the pace, in full from the crest speed up.
            int crest = animator.GetLayerIndex(CrestfowlBundleNames.CrestLayer);
            if (crest >= 0)
            {
                animator.SetLayerWeight(crest, state == CrestfowlState.Ridden ? Mathf.Clamp01(Mathf.Abs(PresentedSpeed) / CrestfowlTuning.CrestSpeed) : 0f);
            }

            PresentEyes(animator, dt);
        }

        private void PresentEyes(Animator animator, float dt)
        {
            float now = Time.time;
            CrestfowlState state = State;
            bool staring = state == CrestfowlState.ThreatDisplay || state == CrestfowlState.AggroChase || state == CrestfowlState.Attack;
            if (now >= _nextBlinkAt)
            {
                _blinkStartedAt = now;
                // The next blink comes after this blink's length plus a random gap, scaled by
                // StareBlinkScale while staring.
                _nextBlinkAt = now + CrestfowlEyeLogic.BlinkSeconds
                    + Random.Range(CrestfowlTuning.BlinkMinSeconds, CrestfowlTuning.BlinkMaxSeconds) * (staring ? CrestfowlTuning.StareBlinkScale : 1f);
            }

            // Dead, the lid stays shut; stunned, it is at least StunnedLidClosure closed.
            float lid = isEnemyDead ? 1f : CrestfowlEyeLogic.BlinkClosure(now - _blinkStartedAt);
            if (stunNormalizedTimer > 0f)
            {
                lid = Mathf.Max(lid, CrestfowlTuning.StunnedLidClosure);
            }

            // The focus is re-picked every EyeFocusIntervalSeconds; a live glance wins over the
            // nearest face.
            if (now >= _nextFocusAt)
            {
                _nextFocusAt = now + CrestfowlTuning.EyeFocusIntervalSeconds;
                _focus = now < _glanceUntil ? _glancePoint : NearestFocus();
            }

            float targetX = 0f;
            float targetY = 0f;
            if (_focus.HasValue && !isEnemyDead)
            {
                // The look is measured in the head's local space, falling back to eye and then the
                // body.
                Transform head = headBone != null ? headBone : eye != null ? eye : transform;
                Vector3 local = head.InverseTransformDirection(_focus.Value - head.position);
                CrestfowlEyeLogic.Look(local.x, local.y, local.z, CrestfowlTuning.EyeFullYawDegrees, CrestfowlTuning.EyeFullPitchDegrees,
                    out targetX, out targetY);
            }

            // Both look axes ease at EyeTurnPerSecond.
            _lookX = Mathf.MoveTowards(_lookX, targetX, CrestfowlTuning.EyeTurnPerSecond * dt);
            _lookY = Mathf.MoveTowards(_lookY, targetY, CrestfowlTuning.EyeTurnPerSecond * dt);
            animator.SetFloat(CrestfowlBundleNames.ParamBlink, lid);
            animator.SetFloat(CrestfowlBundleNames.ParamLookX, _lookX);
            animator.SetFloat(CrestfowlBundleNames.ParamLookY, _lookY);
        }

        /// <summary>The nearest other player's face within focus range.</summary>
        private Vector3? NearestFocus()
        {
            if (StartOfRound.Instance == null)
            {
                return null;
            }

            Vector3? best = null;
            float bestDistance = CrestfowlTuning.EyeFocusRange;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                // The bird's own rider is skipped, so it never stares at whoever sits on it.
                if (player == null || player.isPlayerDead || !player.isPlayerControlled || (rideLock != null && player == rideLock.Rider))
                {
                    continue;
                }

                Vector3 face = player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.6f;
                float distance = Vector3.Distance(EyePosition, face);
                // Ties go to the later player in the list.
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = face;
                }
            }

            return best;
        }

        private void Glance(Vector3 point)
        {
            _glancePoint = point;
            _glanceUntil = Time.time + Random.Range(CrestfowlTuning.GlanceMinSeconds, CrestfowlTuning.GlanceMaxSeconds);
            // Forces a re-pick on the next frame so the glance shows at once.
            _nextFocusAt = Time.time;
        }

        private void IdleAction(float minSeconds, float maxSeconds)
        {
            if (Time.time < _nextIdleActionAt)
            {
                return;
            }

            _nextIdleActionAt = Time.time + Random.Range(minSeconds, maxSeconds);
            // Peck or preen at even odds; through SendCue this does nothing on clients.
            SendCue(Random.value < 0.5f ? Cue.IdlePeck : Cue.IdlePreen);
        }

        private void Trigger(string name)
        {
            if (creatureAnimator != null)
            {
                creatureAnimator.SetTrigger(name);
            }
        }

        private void PlayVoice(AudioClip[] clips)
        {
            // Each channel keeps its own last clip for PickRandom.
            AudioClip clip = CrestfowlSounds.PickRandom(clips, ref _lastVoice);
            if (clip != null && creatureVoice != null)
            {
                creatureVoice.PlayOneShot(clip);
            }
        }

        private void PlaySfx(AudioClip[] clips, float volume = 1f)
        {
            AudioClip clip = CrestfowlSounds.PickRandom(clips, ref _lastSfx);
            if (clip != null && creatureSFX != null)
            {
                creatureSFX.PlayOneShot(clip, volume);
            }
        }

        private void PlayStep(AudioClip[] clips, float volume)
        {
            AudioClip clip = CrestfowlSounds.PickRandom(clips, ref _lastStep);
            if (clip != null && footstepSource != null)
            {
                footstepSource.PlayOneShot(clip, volume);
            }
        }

        /// <summary>The tag of the ground under the feet, or null over nothing.</summary>
        private string GroundTag()
        {
            // The ray starts AirGroundProbeUp above the feet and reaches 1 m below them; a miss
            // gives null.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.walkableSurfacesMask : Physics.DefaultRaycastLayers;
            return Physics.Raycast(transform.position + Vector3.up * CrestfowlTuning.AirGroundProbeUp, Vector3.down, out RaycastHit hit,
                CrestfowlTuning.AirGroundProbeUp + 1f, mask, QueryTriggerInteraction.Ignore) ? hit.collider.tag : null;
        }

        // ---------------------------------------------------------------- helpers

        private void EnterState(CrestfowlState next)
        {
            CrestfowlState previous = State;
            // Re-entering the same state still runs every reset below, as when an attack goes
            // straight back into a chase.
            SwitchToBehaviourState((int)next);
            _stateEnteredAt = Time.time;
            _lastTick = Time.time;
            // Every entry clears the path, so callers set speed and destination after EnterState.
            StopMoving();
            switch (next)
            {
                case CrestfowlState.WildRoam:
                    _hasRoamGoal = false;
                    _idleUntil = Time.time + Random.Range(CrestfowlTuning.RoamIdleMinSeconds, CrestfowlTuning.RoamIdleMaxSeconds);
                    _threatPlayer = null;
                    _threatEnemy = null;
                    break;
                case CrestfowlState.ThreatDisplay:
                    _warnedSeconds = 0f;
                    _lostSightSeconds = 0f;
                    _cornered = false;
                    _nextHissAt = Time.time + CrestfowlTuning.HissIntervalSeconds;
                    // The scream's noise carries the bird's own id, which its DetectNoise ignores.
                    SendCue(Cue.Scream);
                    RoundManager.Instance?.PlayAudibleNoise(transform.position, CrestfowlTuning.ScreamNoiseRange, CrestfowlTuning.ScreamNoiseLoudness,
                        0, false, CrestfowlTuning.CrestfowlNoiseId);
                    break;
                case CrestfowlState.Flee:
                    _nextHopAt = Time.time + Random.Range(CrestfowlTuning.WildFleeHopCooldownMinSeconds, CrestfowlTuning.WildFleeHopCooldownMaxSeconds);
                    PickFleeGoal();
                    break;
                case CrestfowlState.AggroChase:
                    _lostSightSeconds = 0f;
                    break;
                case CrestfowlState.Attack:
                    _attackStartedAt = Time.time;
                    _attackResolved = false;
                    SendCue(Cue.Attack);
                    break;
                case CrestfowlState.InspectOffering:
                    agent.speed = CrestfowlTuning.InspectWalkSpeed;
                    _inspectedSeconds = 0f;
                    _pecking = false;
                    break;
                case CrestfowlState.PostRideSettle:
                    // StartSettle gives the settle length, and the countdown starts full.
                    _settleTotal = CrestfowlCalmLogic.StartSettle(_calm);
                    _settleLeft = _settleTotal;
                    break;
            }

            if (previous != next)
            {
                Dbg(previous + " -> " + next + ".");
            }
        }

        private void StopMoving()
        {
            // Clears the base class's movement flags as well as the path.
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.ResetPath();
            }
        }

        private void MoveBy(Vector3 offset)
        {
            // With an active agent the move stays on the nav mesh; with the agent off, airborne or
            // recovering, the transform moves directly.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.Move(offset);
            }
            else
            {
                transform.position += offset;
            }
        }

        private void FaceTowards(Vector3 point, float dt)
        {
            Vector3 to = point - transform.position;
            to.y = 0f;
            // Points within 1 cm on the ground plane give no facing, so no turn.
            if (to.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to),
                    CrestfowlTuning.StandingTurnDegreesPerSecond * dt);
            }
        }

        /// <summary>No nav mesh near the point within the drop threshold: a ledge.</summary>
        private static bool IsLedge(Vector3 point)
        {
            // A ledge is a point with no nav mesh within WildLedgeDropThreshold.
            return !NavMesh.SamplePosition(point, out _, CrestfowlTuning.WildLedgeDropThreshold, NavMesh.AllAreas);
        }

        /// <summary>The walkable ground under a point, or the fallback height over nothing or a slope too steep to stand on.</summary>
        private static float GroundHeight(Vector3 point, float fallback)
        {
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.walkableSurfacesMask : Physics.DefaultRaycastLayers;
            // The sphere cast runs from AirGroundProbeUp above down to WildLedgeMaxDrop below;
            // ground whose normal is steeper than AirWalkableNormalMinY allows yields the
            // fallback.
            return Physics.SphereCast(point + Vector3.up * CrestfowlTuning.AirGroundProbeUp, CrestfowlTuning.AirGroundProbeRadius, Vector3.down, out RaycastHit hit,
                CrestfowlTuning.WildLedgeMaxDrop + CrestfowlTuning.AirGroundProbeUp, mask, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= CrestfowlTuning.AirWalkableNormalMinY ? hit.point.y : fallback;
        }

        private bool HasLineOfSight(Vector3 point)
        {
            // False when there is no round.
            return StartOfRound.Instance != null
                && !Physics.Linecast(EyePosition, point, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Falls back to 2 m above the feet.
        /// </summary>
        private Vector3 EyePosition => eye != null ? eye.position : transform.position + Vector3.up * 2f;

        private bool TryGetSeen(PlayerControllerB player, out Seen seen)
        {
            for (int i = 0; i < _seen.Count; i++)
            {
                // A null player never matches, so callers get a default Seen with every flag false
                // and distance 0.
                if (_seen[i].Player == player && player != null)
                {
                    seen = _seen[i];
                    return true;
                }
            }

            seen = default;
            return false;
        }

        private PlayerControllerB NearestPlayer(Vector3 point, float range)
        {
            PlayerControllerB best = null;
            float bestDistance = range;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                {
                    continue;
                }

                float distance = Vector3.Distance(player.transform.position, point);
                // Range is inclusive, and ties go to the later player.
                if (distance <= bestDistance)
                {
                    best = player;
                    bestDistance = distance;
                }
            }

            return best;
        }

        private static PlayerControllerB PlayerAt(int index)
        {
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            // Out-of-range indexes, including -1, give null.
            return players != null && index >= 0 && index < players.Length ? players[index] : null;
        }

        private static int PlayerIndex(PlayerControllerB player)
        {
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            // -1 when the player is not in the list.
            return players != null ? System.Array.IndexOf(players, player) : -1;
        }

        private static float Planar(Vector3 v)
        {
            // Length on the ground plane, ignoring height.
            return Mathf.Sqrt(v.x * v.x + v.z * v.z);
        }
    }
}
