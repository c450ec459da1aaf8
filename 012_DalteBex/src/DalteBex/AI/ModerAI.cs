/*
 * Holds the tuning constants and per-instance state for the Moder enemy, and the networked
 * handshake for grabbing, throwing, crushing and antler-pinning players. Detection and requests
 * start on the client that sees the contact. ServerRpcs then check state, reach and line of sight
 * again before writing the shared network variables HeldPlayerIndex, the two pinned-player slots
 * and PinnedBodiesMask. A change to the held index is applied locally by locking the new victim to
 * the creature and releasing the previous one. ClientRpcs deliver the results: a kill, a stab or a
 * launch impulse on the victim's own client.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using DalteBex.World;
using ObnoTec.Shared;

namespace DalteBex.AI;

public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
        /// <summary>
        /// Distances are in world units and angles in degrees; timings ending in Seconds are
        /// compared against Time.time elsewhere.
        /// </summary>
        private const float SightRange = 60f;
        private const float SightHalfAngle = 70f;
        private const float ProximityAwareness = 12f;
        private const float LookConeDegrees = 15f;
        private const int LookRange = 120;
        private const float TurnDegreesPerSecond = 120f;
        private const float DefaultAcceleration = 12f;
        private const float ChargeAcceleration = 40f;
        private const float ChargeOvershoot = 8f;
        private const float ChargeAheadDegrees = 35f;
        private const float ChargeCooldownSeconds = 8f;
        private const float ChargeArriveDistance = 2f;
        private const float ChargeSlackSeconds = 1.5f;
        private const float FleeArriveDistance = 6f;
        private const float FleeTimeoutSeconds = 40f;
        private const float FleeFallbackDistance = 60f;
        private const float StalkRepathSeconds = 6f;
        private const float StalkCircleMinStep = 8f;
        private const float StalkSeenPenalty = 30f;
        private const float StalkFlankAheadBonus = 18f;
        private const float StalkShipwardBonus = 10f;
        private const float StalkNodeEyeHeight = 3f;
        private const float StareTrotThresholdDistance = 26f;
        private const float StarePreFaceTimeoutSeconds = 2f;
        private const float StarePreFaceAlignedDegrees = 45f;
        private const float CallMinSeconds = 25f;
        private const float CallMaxSeconds = 40f;
        private const float FallbackEyeHeight = 4.5f;
        private const float FallbackAimHeight = 1.45f;
        private const float PlayerEyeHeight = 1.6f;
        private const float StareApproachExtraSeconds = 10f;
        private const float StareApproachPathCheckSeconds = 1f;

        // ------------------------------------------------------ Territory

        private const int NoLandmark = -1;
        private const int ShipEdgeLandmark = -2;
        private const int NoiseLandmark = -3;
        private const float RingRetrySeconds = 10f;
        private const float RingNodeMinDistance = 5f;
        private const float LandmarkSampleRadius = 1.75f;
        private const float NoiseSampleRadius = 5f;
        private const float NoiseEnemyRadius = 3f;
        private const int NoiseOcclusionMask = 256;

        /// <summary>
        /// The territory fields below hold state that persists between calls, such as whether the
        /// ring is built and when it may next be retried (RingRetrySeconds).
        /// </summary>
        private Vector3 _territoryAnchor;
        private bool _ringBuilt;
        private float _nextRingBuildTime;
        private bool _shipEdgeKnown;
        private Vector3 _shipEdgePoint;
        private float _shipEdgeFromAnchor;
        private int _pickNumber;

        private bool _legActive;
        private Vector3 _legTarget;
        private ModerLeg _leg;

        private bool _vigilActive;
        private float _vigilStart;
        private float _vigilDuration;
        private bool _vigilTurned;
        private float _vigilYaw;

        private bool _noisePending;
        private Vector3 _pendingNoise;
        private Vector3 _investigatedNoise;

        private const float DoorSlamCooldownSeconds = 6f;
        private const float DoorSlamSenseRange = 40f;

        private const float OfferingMaxDistanceFromModer = 14f;
        private const float OfferingMaxPlayerDistance = 28f;
        private const float OfferingInspectSeconds = 2.6f;

        private const float ScrapNudgeScanInterval = 5f;
        private const float ScrapNudgeCooldownSeconds = 45f;
        private const float ScrapNudgeSearchRadius = 14f;
        private const float ScrapNudgePlayerSafeRadius = 8f;
        private const float ScrapNudgeMinOffset = 1.2f;
        private const float ScrapNudgeMaxOffset = 2.2f;

        private const float WalkBackDurationSeconds = 4.5f;
        private const float WalkBackDistance = 14f;

        /// <summary>
        /// These hold stare progress across frames: how long line of sight has been lost, and the
        /// deadline for turning to face before staring.
        /// </summary>
        private bool _stareBrokenCleanly;
        private bool _stareCleanBreakApplied;
        private float _stareLostLosSeconds;
        private bool _starePreFaceActive;
        private float _starePreFaceDeadline;

        private bool _wasShipDoorsClosed;
        private int _shipHarassmentCount;
        private bool _siegeHarassment;
        private bool _siegeFromQuarryHandover;
        private bool _nonLethalGrab;
        private bool _walkBackActive;
        private float _walkBackUntil;
        private PlayerControllerB _walkBackFacePlayer;
        private GrabbableObject[,] _trackedPlayerItems;
        private bool[,] _trackedItemWasScrap;
        private int _trackedPlayerCapacity;
        private int _trackedSlotCapacity;

        private bool _offeringInspectActive;
        private float _offeringInspectUntil;
        private Vector3 _offeringInspectPosition;

        private float _nextScrapScanTime;
        private float _nextScrapNudgeTime;
        private GrabbableObject _nudgeTargetItem;
        private bool _nudgeInspecting;
        private float _nudgeInspectUntil;
        private float _stareStageDeadline;
        private float _stareNextPathCheck;
        private int _stareUpMark;

        private Vector3 _chargeEnd;
        private float _chargeDeadline;
        private bool _chargeHit;
        private float _chargeHitTime;
        private bool _bluffBraked;
        private float _nextChargeTime;
        private PlayerControllerB _lastStareTarget;
        private bool _actionDone;
        private bool _threw;
        private double _throwRoll;
        private Vector3 _stalkDestination;
        private float _nextStalkRepathTime;
        private Vector3 _fleeDestination;
        private float _fleeDeadline;
        private float _nextCallTime;
        private bool _siegeDoorway;

        /// <summary>
        /// These animation timings are counted in frames and turned into seconds by Seconds(). For
        /// example, 180 frames is 3 s, with the stare event at frame 90, or 1.5 s.
        /// </summary>
        private const int StareUpFrames = 180;
        private const int StareUpEventFrame = 90;
        private const int StareDownFrames = 36;

        /// <summary>
        /// At 60 frames per second, a grab lasts 1.2 s with contact at 0.6 s, and lift-and-crush
        /// lasts 4.5 s with the crush at 3.5 s and the drop at 3.6 s. A throw lasts 1.6 s with its
        /// release at 1 s.
        /// </summary>
        private const float ClipFrameRate = 60f;
        private const int GrabFrames = 72;
        private const int GrabContactFrame = 36;
        private const int LiftCrushFrames = 270;
        private const int CrushFrame = 210;
        private const int DropFrame = 216;
        private const int ThrowFrames = 96;
        private const int ThrowPickupFrame = 14;
        private const int ThrowReleaseFrame = 60;
        private const int AntlerHitFrames = 36;
        private const float EventSlackSeconds = 0.5f;
        /// <summary>
        /// CanServerGrab adds this to Config.GrabReach. A victim the requesting side found just
        /// inside reach can drift up to 0.65 units farther before the server check and still be
        /// grabbed.
        /// </summary>
        private const float GrabServerSlack = 0.65f;
        /// <summary>
        /// DistanceToBody treats a player as a vertical segment this tall, starting at the feet.
        /// </summary>
        private const float GrabBodyHeight = 1.8f;
        private const float ThrowElevationDegrees = 35f;
        /// <summary>
        /// CanServerPin refuses a pin when the player stands more than 8 units from the creature's
        /// root.
        /// </summary>
        private const float PinServerReach = 8f;
        private const float PinAttachWindowSeconds = 2f;
        /// <summary>
        /// OnAntlerTouch uses this to throttle requests, so continuous trigger contact sends at
        /// most one pin request per half second.
        /// </summary>
        private const float PinRequestCooldownSeconds = 0.5f;
        private const int DeadBodyLimbIndex = 5;
        private bool _victimOnHand;
        private const float SiegeTimeoutSeconds = 180f;
        /// <summary>
        /// At 60 frames per second, the door rip lasts 5 s and the door opens at about 4.2 s.
        /// </summary>
        private const int DoorRipFrames = 300;
        private const int DoorOpenFrame = 252;
        private const float DoorAlignmentSeconds = 0.2f;
        private const float DoorReachFallbackDistance = 2.4f;
        private const float ShipDoorSearchInterval = 5f;
        private const float DoorPoseTolerance = 1f;
        private const float PathClearanceSkin = 0.05f;
        /// <summary>
        /// These are animator parameter names on the ship door, matched by exact string.
        /// </summary>
        private const string ShipDoorClosedBool = "Closed";
        private const string ShipDoorPryBool = "PryingOpenDoor";
        private const string ShipDoorPryFloat = "pryOpenDoor";
        private HangarShipDoor _shipDoor;
        private float _siegeDeadline;
        private bool _siegeMoving;
        private ModerSiegeProgress _siegeProgress;
        private bool _siegeRecoveryUsed;
        private bool _siegeFailed;
        private bool _siegeBackingOut;
        private Vector3 _siegeBackoutRoot;
        private Vector3 _siegeRoot;
        private float _siegeYaw;
        private float _shipEntryUntil;
        private bool _siegeOpenedDoor;
        private bool _shipPursuing;
        private bool _shipExiting;
        private bool _doorRipLocal;
        private int _doorRipLocalId;
        private int _doorRipFinishedId;
        private int _doorRipLastId;
        private float _doorRipStartLocal;
        private Vector3 _doorRipRoot;
        private float _doorRipYaw;
        private Vector3 _doorRipAlignFrom;
        private Quaternion _doorRipRotationFrom;
        private bool _doorRipAligned;
        private float _nextSiegeTime;
        private bool[] _sheltered;
        private EnemyAI _retaliationFaceEnemy;
        private PlayerControllerB _retaliationFacePlayer;
        private float _retaliationFaceUntil;

        private bool _turnModelPosed;
        private byte _turnSerial;
        private sbyte _lastTurnDirection;
        private ModerState _turnStartState;
        private float _turnStartWantedYaw;
        private float _turnWantedYaw;

        private const float MovingSpeedThreshold = 0.3f;
        private const float MaxObservedSpeed = 30f;
        private const float RemoteSpeedSmoothing = 8f;
        private const float PivotYawRate = 15f;
        private const float PivotMoveSpeed = 0.6f;
        private const float YawRateSmoothing = 12f;
        private const float MaxObservedYawRate = 720f;
        private const float StepPitchMin = 0.92f;
        private const float StepPitchMax = 1.08f;
        private const float StepWalkVolume = 0.8f;
        private const float StepRunVolume = 1f;
        private const float StepMinPace = 0.5f;
        private const int MaxStepVariants = 4;
        private const float StepRunBassThreshold = 1f;
        private const float BreathLoopVolume = 0.35f;
        private const string EyeMaterialName = "M_DeerGod_Eyes";
        private const string StepKindRun = "run";
        private const int NoAction = -1;
        private const float ActionCancelFadeSeconds = 0.2f;
        private const float EyeFlareEmissionBoost = 0.85f;
        private const float EyeFlareLightBoost = 0.65f;
        private const float EyeFlareBlendSpeed = 3f;
        private const float AmbientLookRange = 32f;
        private const float AmbientLookHalfAngle = 78f;

        /// <summary>
        /// The fields initialised with null! only silence nullable warnings until Unity fills them
        /// from the prefab. The ? references below may stay unset, and code such as
        /// GrabHandPosition, VictimSocket and ThrowLaunch falls back when they are null.
        /// </summary>
        [SerializeField] private Animator animator = null!;
        [SerializeField] private AudioSource footsteps = null!;
        public AudioSource? footstepBass;
        [SerializeField] private Light? eyeLight;
        [SerializeField] private Transform? grabPoint;
        [SerializeField] private Transform? scanPoint;
        [SerializeField] private Transform? antlerSocketL;
        [SerializeField] private Transform? antlerSocketR;
        [SerializeField] private Transform? eyeL;
        [SerializeField] private Transform? eyeR;
        [SerializeField] private Transform? torsoHandR;
        [SerializeField] private Transform? torsoSpine3;
        [SerializeField] private Collider? antlerTriggerL;
        [SerializeField] private Collider? antlerTriggerR;
        [SerializeField] private Transform? doorReach;
        [SerializeField] private Collider? torsoHitbox;
        [SerializeField] private ModerAnimEvents? animEvents;

        private Coroutine? _actionRoutine;
        private PlayerControllerB? _senseTarget;
        private PlayerControllerB? _stalkNearest;
        private PlayerControllerB? _looker;
        private PlayerControllerB? _faceTarget;
        private PlayerControllerB? _closeTarget;
        private Vector3 _approachPosition;
        private float _approachTime;
        private bool _rollPending;

        private float _lastTargetTime;
        private float _lastSeenTime;
        private float _lastIntervalTime;
        private float _lookedAtSeconds;

        private ModerStareStage _stareStage;
        private double _stareRoll;

        private Vector3 _lastLocomotionPosition;
        private bool _hasLocomotionPosition;
        private float _remoteSpeed;
        private float _lastYaw;
        private bool _hasLastYaw;
        private float _yawRate;
        private float _lastObservedSpeed;
        private bool _animatorParamsCached;
        private bool _hasForwardSpeedParam;
        private bool _hasTurnRateParam;
        private bool _hasWalkBackParam;
        private bool _hasTrotParam;
        private bool _hasTurn180Params;
        private float _eyeFlareBlend;
        private bool _audioRouted;
        private bool _stareDroneLocal;
        private AudioClip? _lastWalkStep;
        private AudioClip? _lastRunStep;
        private bool _alertPlayed;
        private PlayerControllerB? _lookPlayer;

        /// <summary>
        /// Returns true only for a non-null player while the creature is alive and the replicated
        /// held slot resolves to that exact player. A held index of -1 means the hand is empty.
        /// </summary>
        internal bool IsHolding(PlayerControllerB player)
        {
            return player != null && !isEnemyDead && HeldPlayerIndex.Value >= 0
                && VictimRpc.FromSlot(HeldPlayerIndex.Value) == player;
        }

        /// <summary>
        /// Picks the attach point in order: the right-hand bone once _victimOnHand is set and the
        /// bone exists, then grabPoint, then the root transform. ApplyHeldPlayerIndexLocal clears
        /// _victimOnHand on every held-index change, so a new victim starts on grabPoint or the
        /// root.
        /// </summary>
        internal Transform? VictimSocket => _victimOnHand && torsoHandR != null ? torsoHandR : (grabPoint != null ? grabPoint : transform);

        /// <summary>
        /// Adds half a turn so the held victim faces back toward the creature. A body yaw of 30
        /// gives 210; values can exceed 360, which is the same heading.
        /// </summary>
        internal float VictimYaw => transform.eulerAngles.y + 180f;

        /// <summary>
        /// Resolves the held slot to a player, with no alive or null checks beyond the -1 sentinel.
        /// </summary>
        private PlayerControllerB? HeldPlayer => HeldPlayerIndex.Value < 0 ? null : VictimRpc.FromSlot(HeldPlayerIndex.Value);

        /// <summary>
        /// Dividing by the float constant gives float division, so GrabContactFrame 36 becomes 0.6
        /// s rather than truncating to 0.
        /// </summary>
        private static float Seconds(int frames) => frames / ClipFrameRate;

        /// <summary>
        /// Unlike IsHolding, this skips the null-player and death checks and only compares slots.
        /// </summary>
        private bool IsHeldSlot(PlayerControllerB player) => HeldPlayerIndex.Value >= 0
            && VictimRpc.FromSlot(HeldPlayerIndex.Value) == player;

        /// <summary>
        /// Resets all per-attack flags first, so a throw decision or a non-lethal flag from an
        /// earlier grab cannot carry into this one. Movement is halted before the target is set and
        /// the coroutine starts. The coroutine handle is kept in _actionRoutine.
        /// </summary>
        private void BeginGrab(PlayerControllerB target)
        {
            _actionDone = false;
            _threw = false;
            _nonLethalGrab = false;
            _throwRoll = 0d;
            _thrown = ModerPlayer.None;
            Halt();
            targetPlayer = target;
            _actionRoutine = StartCoroutine(GrabRoutine(target));
        }

        /// <summary>
        /// Picks the nearest grabbable, visible player to the hand. The limit starts at the
        /// configured reach and shrinks to each accepted distance, so later candidates must be at
        /// least as close, and ties go to the later player. With reach 3 and players at 2.5 then
        /// 1.8, the second is chosen. Returns null when nobody qualifies.
        /// </summary>
        private PlayerControllerB? ResolveGrabVictim()
        {
            Vector3 reach = GrabHandPosition;
            float limit = Config.GrabReach.Value;
            PlayerControllerB chosen = null;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsGrabbable(player)) continue;
                float distance = DistanceToBody(reach, player);
                if (distance > limit || !HasLineOfSight(player)) continue;
                chosen = player;
                limit = distance;
            }
            return chosen;
        }

        /// <summary>
        /// Without a hand bone, this falls back to a point 3 units ahead of the root.
        /// </summary>
        private Vector3 GrabHandPosition => torsoHandR != null ? torsoHandR.position : transform.position + transform.forward * 3f;

        /// <summary>
        /// Clamps the query height into the player's body span, then measures to that point. With
        /// feet at y=0 and a hand at y=5, the distance is measured to y=1.8. A hand between y=0 and
        /// y=1.8 gives a purely horizontal distance.
        /// </summary>
        private static float DistanceToBody(Vector3 point, PlayerControllerB player)
        {
            Vector3 feet = player.transform.position;
            float y = Mathf.Clamp(point.y, feet.y, feet.y + GrabBodyHeight);
            return Vector3.Distance(point, new Vector3(feet.x, y, feet.z));
        }

        /// <summary>
        /// Builds the throw velocity from the flattened hand direction. If the hand bone is
        /// missing, too vertical to flatten, or points behind the body (negative dot product), the
        /// body's flat forward is used instead. The speed is split by the elevation angle: speed 20
        /// at 35 degrees gives about 16.4 horizontal and 11.5 upward, with a total magnitude of 20.
        /// </summary>
        private Vector3 ThrowLaunch(float speed, float elevationDegrees)
        {
            Vector3 forward = transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            Vector3 hand = torsoHandR != null ? torsoHandR.forward : forward;
            hand.y = 0f;
            if (hand.sqrMagnitude < 0.0001f || Vector3.Dot(hand.normalized, forward) < 0f)
            {
                hand = forward;
            }
            else
            {
                hand.Normalize();
            }
            float elevation = elevationDegrees * Mathf.Deg2Rad;
            return hand * (speed * Mathf.Cos(elevation)) + Vector3.up * (speed * Mathf.Sin(elevation));
        }

        /// <summary>
        /// A player on a ladder is never grabbable, even if otherwise targetable.
        /// </summary>
        private bool IsGrabbable(PlayerControllerB player) => IsTargetable(player) && !player.isClimbingLadder;

        /// <summary>
        /// Runs only on the server while in the Grab state with an empty hand, so a second request
        /// during the same grab is rejected. The reach check uses the server's own hand position
        /// plus GrabServerSlack, and line of sight is rechecked.
        /// </summary>
        private bool CanServerGrab(PlayerControllerB player)
        {
            if (!IsServer || isEnemyDead || State != ModerState.Grab || HeldPlayerIndex.Value >= 0) return false;
            if (!IsGrabbable(player)) return false;
            return DistanceToBody(GrabHandPosition, player) <= Config.GrabReach.Value + GrabServerSlack && HasLineOfSight(player);
        }

        /// <summary>
        /// Accepts the call only when the sender's client id is 0, the server's own id in Netcode,
        /// so requests from remote clients are dropped. Writing HeldPlayerIndex replicates the grab
        /// to every client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void RequestGrabServerRpc(int playerIndex, ServerRpcParams rpcParams = default)
        {
            if (!IsServer || rpcParams.Receive.SenderClientId != 0ul) return;

            PlayerControllerB player = VictimRpc.FromSlot(playerIndex);
            if (!CanServerGrab(player)) return;
            HeldPlayerIndex.Value = playerIndex;
            if (Verbose) Plugin.Log?.LogInfo("[ModerAI] Grabbed " + PlayerName(player) + ".");
        }

        /// <summary>
        /// Does nothing when the player has no slot, the network object is not spawned, or the
        /// creature is dead.
        /// </summary>
        internal void RequestReleaseHeld(PlayerControllerB player)
        {
            int index = SlotOf(player);
            if (index >= 0 && IsSpawned && !isEnemyDead) ReleaseHeldServerRpc(index);
        }

        /// <summary>
        /// Rejects the call unless the index matches the current hold and the sender passes
        /// SenderOwnsSlot for that victim. Clearing the hold also clears _hypnosisEngaged. Outside
        /// the Grab state that is all. During a grab, the action routine is stopped on the server
        /// and cancelled on clients, a follow-up target is picked, and the next state comes from
        /// the current mood.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ReleaseHeldServerRpc(int playerIndex, ServerRpcParams rpcParams = default)
        {
            if (!IsServer || !IsSpawned || isEnemyDead || playerIndex < 0 || HeldPlayerIndex.Value != playerIndex) return;
            PlayerControllerB victim = VictimRpc.FromSlot(playerIndex);
            if (!VictimRpc.SenderOwnsSlot(rpcParams.Receive.SenderClientId, victim)) return;
            HeldPlayerIndex.Value = -1;
            _hypnosisEngaged.Value = false;
            if (Verbose) Plugin.Log?.LogInfo("[ModerAI] " + PlayerName(victim) + " was teleported out of the hand.");
            if (State != ModerState.Grab)
            {
                return;
            }
            StopActionRoutine();
            CancelActionClientRpc();
            _senseTarget = FollowUpTarget();
            EnterState(ModerMoodLogic.ReleasedGrabOutcome((ModerMood)Mood.Value));
        }

        /// <summary>
        /// Acts only when LocalVictimFromSlot yields a living player, so repeated or late calls do
        /// nothing. It requests gore before killing the player with the crushing cause and zero
        /// body velocity.
        /// </summary>
        [ClientRpc]
        private void CrushVictimClientRpc(ulong playerSlot, ClientRpcParams clientRpcParams = default)
        {
            PlayerControllerB? player = VictimRpc.LocalVictimFromSlot(playerSlot);
            if (player == null || player.isPlayerDead) return;
            ModerBloodFxBridge.RequestGib(player, "ModerCrush", 3);
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing, 0);
        }

        /// <summary>
        /// The victim lock is released before the impulse is set on externalForceAutoFade, so the
        /// launch applies to a player already detached from the hand. Dead or unresolved players
        /// are ignored.
        /// </summary>
        [ClientRpc]
        private void ThrowVictimClientRpc(ulong playerSlot, Vector3 launch, ClientRpcParams clientRpcParams = default)
        {
            PlayerControllerB? player = VictimRpc.LocalVictimFromSlot(playerSlot);
            if (player == null || player.isPlayerDead) return;
            ModerVictimLock.Release(player, this);
            player.externalForceAutoFade = launch;
        }

        /// <summary>
        /// Clears the hold when the held slot no longer maps to a controlled, living player, or
        /// when the creature has left the Grab state.
        /// </summary>
        private void ValidateHeldPlayer()
        {
            int held = HeldPlayerIndex.Value;
            if (held < 0) return;
            PlayerControllerB player = VictimRpc.FromSlot(held);
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || State != ModerState.Grab)
            {
                HeldPlayerIndex.Value = -1;
            }
        }

        private void OnHeldPlayerIndexChanged(int previous, int next) => ApplyHeldPlayerIndexLocal(previous, next);

        /// <summary>
        /// Releases the previous victim only when the slot actually changed, then clears
        /// _victimOnHand on every change. For example, 2 to -1 releases slot 2 and holds nobody,
        /// while 2 to 4 releases 2 and locks 4. No new victim is locked once the creature is dead.
        /// </summary>
        private void ApplyHeldPlayerIndexLocal(int previous, int next)
        {
            if (previous >= 0 && previous != next) ReleaseHeldLocal(previous);
            _victimOnHand = false;
            if (next < 0 || isEnemyDead) return;
            PlayerControllerB player = VictimRpc.FromSlot(next);
            if (player != null) ModerVictimLock.Hold(player, this);
        }

        private void ReleaseHeldLocal(int playerIndex)
        {
            if (playerIndex < 0) return;
            PlayerControllerB player = VictimRpc.FromSlot(playerIndex);
            if (player != null) ModerVictimLock.Release(player, this);
        }

        /// <summary>
        /// Runs on the side that detects antler contact. It ignores bluff charges, players who are
        /// dead or not player-controlled, and contacts not local to the victim. Requests are
        /// throttled by _pinRequestBlockedUntil. The touched side (0 for left, otherwise right) is
        /// only a preference; the server picks the actual side.
        /// </summary>
        internal void OnAntlerTouch(PlayerControllerB? player, int side)
        {
            if (isEnemyDead || State != ModerState.Charge || _bluffCharging.Value || player == null || player.isPlayerDead || !player.isPlayerControlled) return;
            if (!VictimRpc.IsVictimLocal(player) || Time.time < _pinRequestBlockedUntil) return;
            int index = SlotOf(player);
            if (index < 0) return;
            _pinRequestBlockedUntil = Time.time + PinRequestCooldownSeconds;
            RequestAntlerPinServerRpc(index, side);
        }

        private float _pinRequestBlockedUntil;

        /// <summary>
        /// After CanServerPin passes, the kill is sent to the victim's owner whether or not a side
        /// is free. If ChoosePinSide returns a negative value, the body is not pinned. Only the
        /// first hit while _chargeHit is unset halts the charge and plays the antler-hit action;
        /// later victims are killed without replaying it.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void RequestAntlerPinServerRpc(int playerIndex, int side, ServerRpcParams rpcParams = default)
        {
            PlayerControllerB player = VictimRpc.FromSlot(playerIndex);
            if (!CanServerPin(player, playerIndex, rpcParams.Receive.SenderClientId)) return;

            int chosen = ModerMoodLogic.ChoosePinSide(PinnedBodiesMask.Value, side);
            KillPinnedVictimClientRpc((ulong)playerIndex, VictimRpc.TargetOwner(player));
            if (chosen >= 0)
            {
                SetPinnedPlayer(chosen, playerIndex);
                PinnedBodiesMask.Value = ModerMoodLogic.WithPin(PinnedBodiesMask.Value, chosen);
            }
            if (!_chargeHit)
            {
                _chargeHit = true;
                _chargeHitTime = Time.time;
                Halt();
                PlayActionServer(ModerAction.AntlerHit);
            }
            if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Antler hit {PlayerName(player)} (touched side {side}, pinned side {chosen}).");
        }

        /// <summary>
        /// Also rejects bluff charges, senders that do not own the victim's slot, untargetable
        /// players, and slots already pinned, so one player cannot fill both sides.
        /// </summary>
        private bool CanServerPin(PlayerControllerB player, int playerIndex, ulong senderClientId)
        {
            if (!IsServer || isEnemyDead || State != ModerState.Charge || _bluffCharging.Value || player == null) return false;
            if (!VictimRpc.SenderOwnsSlot(senderClientId, player) || !IsTargetable(player)) return false;
            if (IsPinnedSlot(playerIndex)) return false;
            return Vector3.Distance(player.transform.position, transform.position) <= PinServerReach;
        }

        /// <summary>
        /// Sent only to the victim's owner through TargetOwner. It kills a living local victim with
        /// the stabbing cause and zero body velocity.
        /// </summary>
        [ClientRpc]
        private void KillPinnedVictimClientRpc(ulong playerSlot, ClientRpcParams clientRpcParams = default)
        {
            PlayerControllerB? player = VictimRpc.LocalVictimFromSlot(playerSlot);
            if (player == null || player.isPlayerDead) return;
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Stabbing, 0);
        }

        /// <summary>
        /// Side 0 reads the left slot; any other value reads the right.
        /// </summary>
        private int PinnedPlayer(int side) => side == 0 ? _pinnedPlayerLeft.Value : _pinnedPlayerRight.Value;

        /// <summary>
        /// Mirrors PinnedPlayer: 0 writes left, anything else writes right.
        /// </summary>
        private void SetPinnedPlayer(int side, int playerIndex)
        {
            if (side == 0) _pinnedPlayerLeft.Value = playerIndex;
            else _pinnedPlayerRight.Value = playerIndex;
        }

        /// <summary>
        /// May return null, because both antler sockets are optional references.
        /// </summary>
        private Transform PinSocket(int side) => side == 0 ? antlerSocketL : antlerSocketR;
}
