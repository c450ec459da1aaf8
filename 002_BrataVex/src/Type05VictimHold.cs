/*
 * Runs one robot's catch of a player on every client, attached as a component to that robot. On
 * the caught player's own client, OnControl and OnEffect apply the robot's catch messages after
 * checks against a per-serial ledger. They lock input, point the camera at the robot's eye, fly
 * the body along a thrown arc, land it, deal damage and slow it briefly. On every client,
 * LateUpdate pins the held player under the robot's grab socket and StepPose drives the victim's
 * body pose from the robot's networked catch state. Static fields link all live instances: only
 * one may hold the local player, only one may slow it, and teleports close every pose on the
 * teleported player. Bind must run before any message arrives, and Release or a component shutdown
 * undoes the hold, slow, pin and pose.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Unity.Netcode;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BrataVex
{
    /// <summary>
    /// Execution order 10000 makes these Update and LateUpdate calls run after most other scripts.
    /// The socket pin and camera aim are therefore written last in the frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)]
    internal sealed class Type05VictimHold : MonoBehaviour
    {
        /// <summary>
        /// Key passed to PlayerInputLock Acquire, Release and IsHeld, so this class only touches
        /// its own claim on the lock.
        /// </summary>
        internal const string LockHolder = "Type05Catch";
        /// <summary>
        /// Range that the kept pitch is clamped to when HandBackView writes cameraUp back.
        /// </summary>
        private const float CameraUpMin = -80f;
        private const float CameraUpMax = 60f;
        /// <summary>
        /// Added to the computed look value before it is stored as oldCameraUp, so the stored old
        /// value differs from the current look by a clear margin.
        /// </summary>
        private const float StaleSentLookMargin = 90f;
        /// <summary>
        /// Squared distance, equal to 0.5 units, that the camera's local position may move between
        /// Update and LateUpdate before AimCamera decides other code is moving the camera and stops
        /// aiming.
        /// </summary>
        private const float ExternalCameraMoveSqr = 0.25f;
        /// <summary>
        /// Launch only snaps the body to the sent origin when the gap is above this size and no
        /// larger than MaxOriginStep.
        /// </summary>
        private const float MinOriginStep = 0.001f;
        private const float MaxOriginStep = 1.0f;
        private const double LaunchLeadSeconds = 1.0;
        /// <summary>
        /// Caps one frame of flight at 0.1 s, so a long frame hitch cannot move the body in a
        /// single large jump.
        /// </summary>
        private const float FlightFrameSeconds = 0.10f;
        /// <summary>
        /// Largest physics substep of the flight. For example, a 0.1 s frame gives Ceiling(1.33) =
        /// 2 steps of 0.05 s each.
        /// </summary>
        private const float FlightSubstepSeconds = 0.075f;
        private const int HeadBurstAnimation = 1;
        /// <summary>
        /// Longest time the pose keeps a dead player posed while no dead body owned by that player
        /// exists yet.
        /// </summary>
        private const float DeathPoseCapSeconds = 0.5f;
        /// <summary>
        /// The landing ray starts 0.2 above the feet and is 0.35 long, so it finds ground up to
        /// 0.15 below the feet.
        /// </summary>
        private const float LandRayRaise = 0.2f;
        private const float LandRayLength = 0.35f;
        /// <summary>
        /// Harmony field refs read and write these private fields of PlayerControllerB directly, by
        /// reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> CameraUp =
            AccessTools.FieldRefAccess<PlayerControllerB, float>("cameraUp");
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> OldCameraUp =
            AccessTools.FieldRefAccess<PlayerControllerB, float>("oldCameraUp");
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> PreviousYRot =
            AccessTools.FieldRefAccess<PlayerControllerB, float>("previousYRot");
        /// <summary>
        /// Every bound instance not yet destroyed. ReleaseEvery and ClosePosesOf walk this list to
        /// act across robots.
        /// </summary>
        private static readonly List<Type05VictimHold> Live = new();
        /// <summary>
        /// Instance whose hold currently owns the local player. A newer Control message supersedes
        /// it.
        /// </summary>
        private static Type05VictimHold _activeHold;
        /// <summary>
        /// Instance whose landing slow is active, so a teleport or a new catch can end it from
        /// outside.
        /// </summary>
        private static Type05VictimHold _slowHold;
        /// <summary>
        /// Player inside a teleport. BeginTeleport returns the outer value so nested teleports can
        /// restore it.
        /// </summary>
        private static PlayerControllerB _teleporting;
        /// <summary>
        /// Player that ReturnFromGeometry is teleporting. BeginTeleport ignores this player so the
        /// hold's own return does not count as a teleport.
        /// </summary>
        private static PlayerControllerB _returning;

        private Type05AI _robot;
        private ulong _robotId;
        /// <summary>
        /// Grab socket that the held player's head is pinned under.
        /// </summary>
        private Transform _socket;
        /// <summary>
        /// Player currently pinned at the socket by Present, or null.
        /// </summary>
        private PlayerControllerB _shown;
        /// <summary>
        /// Highest catch serial ever pinned. Present never pins a serial at or below this again.
        /// </summary>
        private int _shownSerial;
        /// <summary>
        /// Head height and floor height taken once when pinning starts. Every later frame uses
        /// these to place the root.
        /// </summary>
        private float _shownHeadHeight;
        private float _shownFloor;
        /// <summary>
        /// Records which effects were applied for which serial. TryApply lets each effect through
        /// once, and Cancel drops a serial when its hold ends.
        /// </summary>
        private Type05CatchLedger _ledger;

        // Local victim hold.
        private bool _holding;
        /// <summary>
        /// Local player under the hold. It is cleared in LetGo, so callers that need it afterwards
        /// read it first.
        /// </summary>
        private PlayerControllerB _local;
        private int _holdSerial;
        private ulong _holdClientId;
        /// <summary>
        /// Feet position at the moment of the catch. ReturnFromGeometry teleports the player back
        /// here.
        /// </summary>
        private Vector3 _standFeet;
        /// <summary>
        /// Frame number and camera local position sampled in Update, compared in LateUpdate by
        /// AimCamera in the same frame.
        /// </summary>
        private int _cameraSampleFrame = -1;
        /// <summary>
        /// Camera state at the catch, restored by HandBackView when no aimed pitch is kept.
        /// </summary>
        private Quaternion _savedCameraRotation;
        private float _savedCameraYaw;
        private float _savedCameraRoll;
        private float _savedCameraUp;
        /// <summary>
        /// Last pitch, in degrees, that AimCamera pointed at the robot eye. It is only valid once
        /// _hasPitch is set.
        /// </summary>
        private bool _hasPitch;
        private float _pitch;
        /// <summary>
        /// Limits the external-camera yield log to one line per hold.
        /// </summary>
        private bool _yieldLogged;
        private Vector3 _cameraSample;
        private bool _launched;
        /// <summary>
        /// The landing position was inside geometry, which lets LetGo try a return teleport.
        /// </summary>
        private bool _launchBlocked;
        /// <summary>
        /// Server time of the launch. CatchRules compare it to decide when landing may count and
        /// when the throw must end.
        /// </summary>
        private double _launchTime;
        private int _launchDamage;
        /// <summary>
        /// Flight state: start position, horizontal velocity per second, current vertical speed and
        /// time spent flying.
        /// </summary>
        private Vector3 _flightOrigin;
        private Vector3 _flightHorizontal;
        private float _flightVertical;
        private float _flightTime;
        private bool _landed;
        private double _landedAt;
        /// <summary>
        /// Slow bookkeeping. A serial of 0 means no slow is active, and EndSlow undoes exactly one
        /// hindrance step.
        /// </summary>
        private PlayerControllerB _slowed;
        private ulong _slowClientId;
        private int _slowSerial;
        private double _slowStart;
        /// <summary>
        /// Drives the posed body. _play is the timeline position for a serial, and a serial of 0
        /// means no pose is active.
        /// </summary>
        private readonly Type05VictimPose _pose = new();
        private Type05VictimPlay _play;
        private PlayerControllerB _posed;
        /// <summary>
        /// Time of the first frame the posed player was seen dead, or -1 if not yet seen.
        /// </summary>
        private float _posedDeadAt = -1f;
        /// <summary>
        /// Clip elapsed time when the posed body touched ground, or -1 if it has not landed.
        /// </summary>
        private double _posedLandedElapsed = -1.0;

        /// <summary>
        /// Height of the head above the player's root, for example a head at y 11.6 over a root at
        /// 10.0 gives 1.6.
        /// </summary>
        internal static float HeadHeight(PlayerControllerB player)
        {
            return player.playerGlobalHead.position.y - player.transform.position.y;
        }
        /// <summary>
        /// Puts the root so the head sits at the socket, without going below the floor. For
        /// example, socket y 5.0, head height 1.6 and floor 4.0 give max(3.4, 4.0) = 4.0.
        /// </summary>
        internal static Vector3 HeldRoot(Vector3 socket, float headHeight, float floorY)
        {
            return new Vector3(socket.x, Math.Max(socket.y - headHeight, floorY),
                socket.z);
        }

        /// <summary>
        /// Attaches this instance to a robot and socket, and clears any pose, pin and ledger state
        /// left from an earlier binding. The instance is added to Live only once, however often
        /// Bind runs.
        /// </summary>
        internal void Bind(Type05AI robot, Transform socket)
        {
            ClosePose(0, "bind");
            _play = default;
            _robot = robot;
            _robotId = robot.NetworkObjectId;
            _socket = socket;
            _shown = null;
            _shownSerial = 0;
            _ledger.Reset();
            if (!Live.Contains(this))
            {
                Live.Add(this);
            }
        }

        /// <summary>
        /// Marks a player as teleporting and returns the previous value, which the caller must pass
        /// to EndTeleport. A teleport ends any slow on that player and closes poses of that player
        /// in every hold. The hold's own return teleport is excluded.
        /// </summary>
        internal static PlayerControllerB BeginTeleport(PlayerControllerB player)
        {
            PlayerControllerB previous = _teleporting;
            _teleporting = player == _returning ? null : player;
            if (_teleporting != null)
            {
                if (_slowHold != null && _slowHold._slowed == _teleporting)
                {
                    _slowHold.EndSlow("teleport");
                }
                ClosePosesOf(_teleporting, null, "teleport");
            }
            return previous;
        }
        internal static void EndTeleport(PlayerControllerB outer)
        {
            _teleporting = outer;
        }

        internal static bool Teleporting(PlayerControllerB player)
        {
            return player != null && player == _teleporting;
        }

        /// <summary>
        /// Walks backwards so entries for destroyed components can be removed while looping.
        /// </summary>
        internal static void ReleaseEvery(string reason)
        {
            for (int index = Live.Count - 1; index >= 0; index--)
            {
                Type05VictimHold hold = Live[index];
                if (hold == null)
                {
                    Live.RemoveAt(index);
                    continue;
                }
                hold.Release(reason);
            }
        }

        /// <summary>
        /// Starts the local hold for a serial, only on the victim's client. Refusal reasons are
        /// checked in order: local checks, then the ledger, then the input lock. Any refusal sends
        /// Refused back to the robot. Any other active hold or slow ends before the lock is taken.
        /// </summary>
        internal void OnControl(int serial, int slot, ulong clientId)
        {
            if (_robot == null || !ObnoTec.Shared.VictimRpc.IsLocalVictim(clientId))
            {
                return;
            }
            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            Type05State state = _robot.State;
            string refusal = LocalRefusal(serial, slot, local);
            if (refusal == null && !_ledger.TryApply(
                serial, Type05CatchEffect.Control, state.CatchSerial,
                state.CatchStage))
            {
                refusal = "ledger";
            }
            if (refusal == null)
            {
                if (_activeHold != null)
                {
                    _activeHold.LetGoAndReport("superseded");
                }
                if (_slowHold != null)
                {
                    _slowHold.EndSlow("caught");
                }
                // If the lock cannot be taken, the ledger entry is cancelled, so that serial is
                // not left recorded as applied.
                if (!ObnoTec.Shared.PlayerInputLock.Acquire(local, LockHolder))
                {
                    _ledger.Cancel(serial);
                    refusal = "lock";
                }
            }
            LogApply(serial, Type05CatchEffect.Control, clientId, refusal);
            if (refusal != null)
            {
                _robot.SendCatchStatus(serial, Type05CatchStatus.Refused);
                return;
            }

            // From here the hold owns the player. CheckHold runs every LateUpdate and AimCamera
            // runs until launch.
            _holding = true;
            _local = local;
            _holdSerial = serial;
            _holdClientId = clientId;
            _standFeet = local.transform.position;
            _launched = false;
            _launchBlocked = false;
            _landed = false;
            _hasPitch = false;
            _yieldLogged = false;
            _cameraSampleFrame = -1;
            _activeHold = this;

            // Marks the player as held by this robot. CheckHold drops the hold as "claimed" if
            // anything replaces this owner.
            local.inSpecialInteractAnimation = true;
            local.inAnimationWithEnemy = _robot;
            local.ResetFallGravity();
            _savedCameraUp = CameraUp(local);
            Transform camera = local.gameplayCamera.transform;
            _savedCameraRotation = camera.localRotation;
            Vector3 euler = _savedCameraRotation.eulerAngles;
            _savedCameraYaw = euler.y;
            _savedCameraRoll = euler.z;
        }

        /// <summary>
        /// Applies Launch, Kill or Damage to the held victim, only on the victim's client. Refusals
        /// are logged but, unlike OnControl, send no status.
        /// </summary>
        internal void OnEffect(int serial, int slot, ulong clientId,
            Type05CatchEffect effect, Vector3 origin, float yaw, float speed,
            float lift, double launchTime, int damage)
        {
            if (_robot == null || !ObnoTec.Shared.VictimRpc.IsLocalVictim(clientId))
            {
                return;
            }
            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            string refusal = LocalRefusal(serial, slot, local);
            if (refusal == null && effect == Type05CatchEffect.Launch)
            {
                double now = _robot.ServerNow;
                // Accepts launch times from 8 s before to 1 s after server now. The negated form
                // also refuses NaN, because every comparison with NaN is false.
                if (!(launchTime >= now - 8.0 && launchTime <= now + 1.0))
                {
                    refusal = "time";
                }
            }
            Type05State state = _robot.State;
            if (refusal == null && !_ledger.TryApply(
                serial, effect, state.CatchSerial, state.CatchStage))
            {
                refusal = "ledger";
            }
            LogApply(serial, effect, clientId, refusal);
            if (refusal != null)
            {
                return;
            }
            if (effect == Type05CatchEffect.Launch)
            {
                Launch(local, origin, yaw, speed, lift, launchTime, damage);
                return;
            }
            if (effect == Type05CatchEffect.Kill)
            {
                Kill(local, serial);
                return;
            }
            // Any effect other than Launch or Kill deals the given damage straight away.
            TakeDamage(local, serial, damage, "message");
        }

        /// <summary>
        /// Kills the held player. The cause is Crushing or Unknown, as CatchRules decide from
        /// whether the blood effect was seen and whether a head crush ran. The death force is also
        /// derived from the robot's rotation.
        /// </summary>
        private void Kill(PlayerControllerB local, int serial)
        {
            bool headCrush = Type05BloodFxBridge.TryHeadCrush(
                local, out bool seen, out bool blood, out int mask);
            Quaternion launchRotation = _robot.transform.rotation;
            CauseOfDeath cause = Type05CatchRules.ExecutionKill(
                seen, headCrush, launchRotation.x,
                launchRotation.y, launchRotation.z, launchRotation.w,
                    out (float forceX, float forceY, float forceZ) force)
                ? CauseOfDeath.Crushing : CauseOfDeath.Unknown;
            local.KillPlayer(new Vector3(
                force.forceX, force.forceY, force.forceZ), true, cause, 1,
                Vector3.zero, false);
            bool dead = local.isPlayerDead;
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] catch kill robot {_robotId} serial {serial} " +
                $"peer {local.actualClientId} installed {Type05AI.Flag(seen)} " +
                $"bloodfx {Type05AI.Flag(blood)} mask {mask} requested " +
                $"{Type05AI.Flag(headCrush)} cause {cause} velocity " +
                $"{force.forceX:F2},{force.forceY:F2},{force.forceZ:F2} " +
                $"dead {Type05AI.Flag(dead)}"));
            // If the game did not mark the player dead, the hold ends and the robot is told
            // KillRefused.
            if (!dead)
            {
                LetGoAndReport("kill-refused", Type05CatchStatus.KillRefused);
            }
        }

        internal void CancelLocal()
        {
            // Stale-target request failure. Do not restore the old assignment.
            StopPresenting();
            // Raising _shownSerial to the current serial keeps Present from pinning this
            // assignment again.
            int last = (_robot != null && _robot.IsSpawned) ?
                _robot.State.CatchSerial : 0;
            _shownSerial = Math.Max(_shownSerial, last);
            string reason = Teleporting(_local) ? "teleport" : "cancel";
            ClosePose(last, reason);
            LetGoAndReport(reason);
        }

        /// <summary>
        /// Full teardown in a fixed order: the hold is ended without a report, then the slow, then
        /// the pin, then the pose.
        /// </summary>
        internal void Release(string reason)
        {
            LetGo(reason);
            EndSlow("release");
            StopPresenting();
            ClosePose(0, reason);
        }

        /// <summary>
        /// The pose is stepped every frame. The camera sample and flight run only while this
        /// instance holds the local player.
        /// </summary>
        private void Update()
        {
            StepPose();
            if (!_holding || _local == null)
            {
                return;
            }
            // Saved so LateUpdate can see whether other code moved the camera after this Update.
            _cameraSampleFrame = Time.frameCount;
            _cameraSample = _local.gameplayCamera.transform.localPosition;
            if (_launched)
            {
                Fly(_local);
            }
        }

        /// <summary>
        /// Runs checks, then pinning, then placement on the socket, then camera aim. Each step sees
        /// the state the step before it left.
        /// </summary>
        private void LateUpdate()
        {
            if (_robot == null || !_robot.IsSpawned)
            {
                return;
            }
            Type05State state = _robot.State;
            if (_holding)
            {
                CheckHold(state);
            }
            CheckSlow(state);
            Present(state);
            // While the pose follows the socket, it is placed there with the clip's weight. After
            // leaving the socket, a weight above 0 keeps the last placement.
            if (_play.Serial != 0 && _play.Socket && _socket != null)
            {
                _pose.Place(_socket.position, _play.SocketWeight);
            }
            else if (_play.Serial != 0 && !_play.Socket && _play.SocketWeight > 0f)
            {
                _pose.PlaceKept(_play.SocketWeight);
            }
            if (_holding && !_launched)
            {
                AimCamera();
            }
        }

        private void OnDisable()
        {
            Release("disable");
        }

        private void OnDestroy()
        {
            Release("destroy");
            Live.Remove(this);
        }

        /// <summary>
        /// Returns the first failed check as a reason string, or null if the local player can take
        /// the effect.
        /// </summary>
        private static string LocalRefusal(int serial, int slot, PlayerControllerB local)
        {
            if (serial <= 0)
            {
                return "serial";
            }
            if (local == null ||
                ObnoTec.Shared.VictimRpc.FromSlot(slot) != local)
            {
                return "slot";
            }
            if (local.isPlayerDead)
            {
                return "dead";
            }
            if (!local.isPlayerControlled)
            {
                return "uncontrolled";
            }
            return null;
        }

        /// <summary>
        /// Picks one drop reason in priority order: dead, control lost or client changed, claimed
        /// by another owner, stale serial. After launch with no drop, CatchRules can end the throw
        /// as landed or cap.
        /// </summary>
        private void CheckHold(in Type05State state)
        {
            PlayerControllerB local = _local;
            string drop = local == null || local.isPlayerDead ? "dead" :
                !local.isPlayerControlled || local.actualClientId !=
                    _holdClientId ? "control" :
                local.inAnimationWithEnemy != _robot ? "claimed" :
                Type05CatchRules.Stale(_holdSerial, state.CatchSerial,
                    state.CatchStage) ? "stale" : null;
            Type05ThrowRelease release = drop == null && _launched ?
                Type05CatchRules.ThrowRelease(_robot.ServerNow, _launchTime,
                    _landed, _landedAt) : Type05ThrowRelease.None;
            drop = release == Type05ThrowRelease.None ? drop :
                release == Type05ThrowRelease.Landed ? "landed" : "cap";
            // Serial and player are read before LetGo, because LetGo clears the hold.
            int serial = _holdSerial;
            if (drop == "claimed")
            {
                // Only a claim by another owner reports Cancelled to the robot. Other drops let go
                // without sending a status.
                LetGoAndReport(drop);
            }
            else if (drop != null)
            {
                LetGo(drop);
            }
            else
            {
                // The lock is taken again every frame the hold stays valid.
                ObnoTec.Shared.PlayerInputLock.Acquire(local, LockHolder);
            }
            if (Type05CatchRules.Slows(release))
            {
                // Both land and cap end the hold.
                BeginSlow(local, serial);
            }
        }

        /// <summary>
        /// Adds one step of movement hindrance and records the player, client and server time, so
        /// CheckSlow can end it later.
        /// </summary>
        private void BeginSlow(PlayerControllerB player, int serial)
        {
            player.isMovementHindered++;
            _slowHold = this;
            _slowed = player;
            _slowClientId = player.actualClientId;
            _slowSerial = serial;
            _slowStart = _robot.ServerNow;
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] victim slow begin robot {_robotId} serial {serial} " +
                $"seconds {1.5:F1}"));
        }

        /// <summary>
        /// Ends the slow on the first matching reason: death, player gone or not local, catch
        /// record moved past this serial or out of Thrown, or the CatchRules timeout.
        /// </summary>
        private void CheckSlow(in Type05State state)
        {
            if (_slowSerial == 0)
            {
                return;
            }
            PlayerControllerB player = _slowed;
            string end = player != null && player.isPlayerDead ? "death" :
                player == null || !player.isPlayerControlled ||
                    player.actualClientId != _slowClientId || !IsLocal(player) ?
                        "left" : state.CatchSerial != _slowSerial ||
                            state.CatchStage != Type05CatchStage.Thrown ?
                                "record" : Type05CatchRules.SlowOver(
                                    _robot.ServerNow, _slowStart) ? "timeout" : null;
            if (end != null)
            {
                EndSlow(end);
            }
        }

        /// <summary>
        /// A no-op when no slow is active, so repeated calls take off only one step of hindrance.
        /// </summary>
        private void EndSlow(string reason)
        {
            if (_slowSerial == 0)
            {
                return;
            }
            PlayerControllerB player = _slowed;
            int serial = _slowSerial;
            _slowed = null;
            _slowSerial = 0;
            if (_slowHold == this)
            {
                _slowHold = null;
            }
            if (player != null)
            {
                // Overlapping local throws owe one decrement each; compatibility
                // mods may also set raw zero between frames, so clamp at zero.
                player.isMovementHindered = Math.Max(player.isMovementHindered - 1, 0);
            }
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] victim slow end robot {_robotId} serial {serial} " +
                $"reason {reason}"));
        }

        /// <summary>
        /// Resolves the recorded catch slot to a player. Returns null unless the client id matches
        /// and the player is controlled and alive.
        /// </summary>
        private static PlayerControllerB CatchPlayer(in Type05State state)
        {
            PlayerControllerB player = ObnoTec.Shared.VictimRpc
                .FromSlot(state.CatchSlot);
            if (player == null || player.actualClientId != state.CatchClientId ||
                !player.isPlayerControlled || player.isPlayerDead)
            {
                return null;
            }
            return player;
        }

        /// <summary>
        /// Pins the caught player under the socket while the catch stage is Held. The local player
        /// is pinned only while this instance holds it at that serial before launch.
        /// </summary>
        private void Present(in Type05State state)
        {
            int serial = state.CatchSerial;
            PlayerControllerB player = null;
            if (state.CatchStage == Type05CatchStage.Held && serial > 0 &&
                _socket != null)
            {
                player = CatchPlayer(in state);
                if (player != null && IsLocal(player) &&
                    (!_holding || _holdSerial != serial || _launched))
                {
                    // Thrown/Landed own local positions.
                    player = null;
                }
            }
            // If the player or the serial changed, the old pin is dropped before any new one
            // starts.
            if (_shown != null && (player != _shown || serial != _shownSerial))
            {
                StopPresenting();
            }
            if (player == null)
            {
                return;
            }
            if (_shown == null)
            {
                if (serial <= _shownSerial)
                {
                    // The held assignment was never seen. Never reintroduce it.
                    return;
                }
                _shown = player;
                _shownSerial = serial;
                // A posed player uses the pose's rest head height instead of measuring the head
                // now.
                _shownHeadHeight = player == _posed ? _pose.RestHeadHeight :
                    HeadHeight(player);
                _shownFloor = player.transform.position.y;
                player.inSpecialInteractAnimation = true;
                player.inAnimationWithEnemy = _robot;
                Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"[Type05] catch present robot {_robotId} serial {serial} " +
                    $"victimActual {state.CatchClientId} peer {Peer} anchor " +
                    $"{"Socket_Grab_R"} headHeight {_shownHeadHeight:F2} " +
                    $"floorClamped {Type05AI.Flag(_socket.position.y - _shownHeadHeight < _shownFloor)}"));
            }
            // Faces the player opposite the robot's yaw, so for a robot at yaw 30 the player faces
            // 210.
            player.transform.SetPositionAndRotation(
                HeldRoot(_socket.position, _shownHeadHeight, _shownFloor),
                Quaternion.Euler(0f, _robot.transform.eulerAngles.y + 180f, 0f));
        }

        /// <summary>
        /// Clears the animation flags only if this robot still owns them. The locally held player's
        /// flags are left for LetGo to clear.
        /// </summary>
        private void StopPresenting()
        {
            PlayerControllerB player = _shown;
            _shown = null;
            if (player == null || (_holding && player == _local) ||
                player.inAnimationWithEnemy != _robot)
            {
                return;
            }
            player.inAnimationWithEnemy = null;
            player.inSpecialInteractAnimation = false;
        }

        /// <summary>
        /// Moves the pose timeline forward from the robot's catch state each frame. It closes the
        /// pose when clips or timelines are not ready, or when the pose body is lost.
        /// </summary>
        private void StepPose()
        {
            if (_robot == null || !_robot.IsSpawned || !Type05VictimClips.Ready ||
                Plugin.CatchTimelines == null)
            {
                ClosePose(0, "unready");
                return;
            }
            if (_play.Serial != 0 && !_pose.Live)
            {
                ClosePose(0, "lost");
            }

            Type05State state = _robot.State;
            int serial = state.CatchSerial;
            double elapsed = _robot.ServerNow - state.ClipStartTime;
            // For a remote posed player, ground contact after 0.15 s into GrabEnd records the
            // landing time once.
            if (_play.Serial == serial && _play.Clip == Type05VictimClip.GrabEnd &&
                _play.Time > 0.15 && _posedLandedElapsed < 0.0 && _posed != null &&
                !IsLocal(_posed) && OnFloor(_posed))
            {
                // Contact evidence: a grounded body after fall/ground start;
                // normal SetCatchStage remains the only state authority.
                _posedLandedElapsed = elapsed;
            }
            PlayerControllerB player = CatchPlayer(in state);
            bool observerHeld = player != null && IsLocal(player);
            bool landed = _play.Serial == serial && _posedLandedElapsed >= 0.0;
            Type05VictimInput input = new()
            {
                Phase = state.Phase,
                RobotClip = state.Clip,
                Elapsed = elapsed,
                Serial = serial,
                Stage = state.CatchStage,
                Valid = player != null && (_play.Serial != serial || player == _posed) &&
                    (!observerHeld || (_holding && _holdSerial == serial) || landed),
                Dying = PosedDying(),
                LandedElapsed = landed ? _posedLandedElapsed : -1.0,
            };
            int previous = _play.Serial;
            bool term = _play.Step(in input, Plugin.CatchTimelines);
            // The timeline left its previous serial, so that pose ends with the reason that fits
            // best.
            if (previous != 0 && _play.Serial != previous)
            {
                EndPose(previous, serial != previous ? "serial" :
                    _posed != null && _posed.isPlayerDead ? "dying-copied" :
                    landed ? "landed" : "ended");
            }
            // The body is only posed on frames when Step returns true.
            if (!term)
            {
                return;
            }
            // A new serial takes the body from any other hold's pose first. If Begin fails, the
            // timeline closes so the same serial is not posed.
            if (_play.Serial != previous)
            {
                ClosePosesOf(player, this, "superseded");
                if (!_pose.Begin(player))
                {
                    int failed = _play.Serial;
                    _play.Close(failed);
                    EndPose(failed, "begin-failed");
                    return;
                }
                _posed = player;
                Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"[Type05] victim pose begin robot {_robotId} serial {serial} " +
                    $"peer {Peer} victimActual {state.CatchClientId} clip {_play.Clip} " +
                    $"time {_play.Time:F2}"));
            }
            _pose.Pose(in _play);
        }

        private static void ClosePosesOf(PlayerControllerB player, Type05VictimHold except,
            string reason)
        {
            // One process can contain both host-robot captures; close by player,
            // not by whichever robot id owns the current send.
            for (int index = 0; index < Live.Count; index++)
            {
                Type05VictimHold hold = Live[index];
                if (hold != null && hold != except && hold._posed == player)
                {
                    hold.ClosePose(hold._play.Serial, reason);
                }
            }
        }

        /// <summary>
        /// True only while the posed player is dead, has no dead body of its own yet, and has been
        /// dead under 0.5 s. For example, dead at 10.0 gives true at 10.3 and false at 10.6.
        /// </summary>
        private bool PosedDying()
        {
            PlayerControllerB player = _posed;
            if (player == null || !player.isPlayerDead)
            {
                return false;
            }
            float now = Time.unscaledTime;
            if (_posedDeadAt < 0f)
            {
                _posedDeadAt = now;
            }
            DeadBodyInfo body = player.deadBody;
            return (body == null || body.playerScript != player) &&
                now - _posedDeadAt < DeathPoseCapSeconds;
        }

        /// <summary>
        /// Casts down from 0.2 above the feet using the player's capsule mask and ignoring
        /// triggers.
        /// </summary>
        private static bool OnFloor(PlayerControllerB player)
        {
            return Physics.Raycast(player.transform.position + Vector3.up * LandRayRaise,
                Vector3.down, LandRayLength, Type05PlayerCapsule.MaskOf(player),
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Closes the timeline at the given serial. A pose is ended and logged only if one was
        /// active.
        /// </summary>
        private void ClosePose(int serial, string reason)
        {
            int active = _play.Serial;
            // Failed/stale requests must not free the authoritative carrier;
            // valid restore/ownership cleanup may clamp to the known serial.
            _play.Close(serial);
            if (active != 0)
            {
                EndPose(active, "close:" + reason);
            }
        }

        /// <summary>
        /// Ends the body pose and clears posed-player tracking, so the next serial starts fresh.
        /// </summary>
        private void EndPose(int serial, string reason)
        {
            _pose.End();
            _posed = null;
            _posedDeadAt = -1f;
            _posedLandedElapsed = -1.0;
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] victim pose end robot {_robotId} serial {serial} " +
                $"peer {Peer} reason {reason}"));
        }

        /// <summary>
        /// Pitches the camera at the robot's eye while keeping the saved yaw and roll. If other
        /// code moved the camera this frame, it yields and logs once.
        /// </summary>
        private void AimCamera()
        {
            Transform eye = _robot.eye;
            if (eye == null)
            {
                return;
            }
            Transform camera = _local.gameplayCamera.transform;
            if (_cameraSampleFrame == Time.frameCount &&
                (camera.localPosition - _cameraSample).sqrMagnitude >
                    ExternalCameraMoveSqr)
            {
                if (!_yieldLogged)
                {
                    _yieldLogged = true;
                    Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"[Type05] catch yield robot {_robotId} serial " +
                        $"{_holdSerial} peer {Peer} external camera"));
                }
                return;
            }
            Vector3 delta = eye.position - camera.position;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            // A target 1 up and 1 across gives Atan2(1, 1) = 45 degrees. It is written as -45,
            // because a negative x rotation looks up.
            _pitch = Mathf.Atan2(delta.y, horizontal) * Mathf.Rad2Deg;
            _hasPitch = true;
            camera.localEulerAngles = new Vector3(-_pitch, _savedCameraYaw,
                _savedCameraRoll);
        }

        /// <summary>
        /// Starts ballistic flight from the sent origin with a yaw heading, horizontal speed and
        /// upward lift. If the body is within 0.001 to 1.0 of the origin and the sweep is clear, it
        /// moves onto the origin first.
        /// </summary>
        private void Launch(PlayerControllerB local, Vector3 origin, float yaw,
            float speed, float lift, double launchTime, int damage)
        {
            _launched = true;
            _launchTime = launchTime;
            _launchDamage = damage;
            _landed = false;
            _flightTime = 0f;
            local.ResetFallGravity();
            Physics.SyncTransforms();
            CharacterController controller = local.thisController;
            Type05PlayerCapsule capsule = Type05PlayerCapsule.Of(local);
            // Use the local event-order position as the exact initial anchor;
            // the net transform may still be a confirmed or predicted value.
            Vector3 anchor = local.transform.position;
            Vector3 correction = origin - anchor;
            float distance = correction.magnitude;
            if (controller.enabled && distance > MinOriginStep &&
                distance <= MaxOriginStep &&
                !capsule.Sweep(anchor, origin, out _))
            {
                controller.Move(correction);
            }
            _flightOrigin = local.transform.position;
            // Records whether the start position overlaps geometry. LetGo uses this to decide
            // whether to teleport the player back.
            _launchBlocked = capsule.Blocked(_flightOrigin);
            float radians = yaw * Mathf.Deg2Rad;
            // Yaw 0 heads along +z and yaw 90 along +x, each scaled by speed.
            _flightHorizontal = new Vector3(Mathf.Sin(radians), 0f,
                Mathf.Cos(radians)) * speed;
            _flightVertical = lift;
        }

        private void Fly(PlayerControllerB local)
        {
            // The real Move authors landing. Wall contact zeroes only the
            // horizontal flight velocity.
            CharacterController controller = local.thisController;
            float delta = Math.Min(Time.deltaTime, FlightFrameSeconds);
            if (delta <= 0f || !controller.enabled)
            {
                return;
            }
            // Splits the capped frame into equal substeps of at most 0.075 s.
            int steps = (int)Math.Ceiling(delta / FlightSubstepSeconds);
            float step = delta / steps;
            const float gravity = 15.24f;
            bool mayLand = Type05CatchRules.MayLand(_robot.ServerNow, _launchTime);
            for (int index = 0; index < steps; index++)
            {
                _flightTime += step;
                Vector3 velocity = _flightHorizontal * step;
                // Moves by the exact distance under constant gravity for the step. For example,
                // with lift 5 and step 0.05, the body rises (5 - 0.381) * 0.05 = 0.231 and the
                // speed becomes 4.238.
                velocity.y = (_flightVertical - 0.5f * gravity * step) * step;
                _flightVertical -= gravity * step;
                CollisionFlags flags = controller.Move(velocity);
                bool sideBlocked = (flags & CollisionFlags.Sides) != 0;
                // Side contact stops horizontal travel for the rest of the flight. Head or floor
                // contact only zeroes vertical speed moving into that contact.
                if (sideBlocked)
                {
                    _flightHorizontal = Vector3.zero;
                }
                if ((flags & CollisionFlags.Above) != 0 && _flightVertical > 0f)
                {
                    _flightVertical = 0f;
                }
                bool below = (flags & CollisionFlags.Below) != 0;
                if (below && _flightVertical < 0f)
                {
                    _flightVertical = 0f;
                }
                // Landing counts once, only after CatchRules allow it, and only with 0.15 s of
                // flight and ground contact.
                if (!_landed && mayLand && (below || controller.isGrounded) &&
                    _flightTime >= 0.15f)
                {
                    Land(local);
                }
            }
        }

        /// <summary>
        /// Records the landing and matches the pose's landing time when this hold posed the same
        /// player. It tells the robot Landed, and applies launch damage once through the ledger.
        /// </summary>
        private void Land(PlayerControllerB local)
        {
            _landed = true;
            _landedAt = _robot.ServerNow;
            _flightHorizontal = Vector3.zero;
            Type05State state = _robot.State;
            if (_play.Serial == _holdSerial && _posed == local)
            {
                _posedLandedElapsed = _landedAt - state.ClipStartTime;
            }
            Vector3 displacement = local.transform.position - _flightOrigin;
            displacement.y = 0f;
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] catch landed robot {_robotId} serial {_holdSerial} " +
                $"peer {Peer} distance {displacement.magnitude:F2} flight {_flightTime:F2}"));
            _robot.SendCatchStatus(_holdSerial, Type05CatchStatus.Landed);
            if (_launchDamage > 0 && _ledger.TryApply(_holdSerial,
                Type05CatchEffect.Damage, state.CatchSerial,
                state.CatchStage))
            {
                TakeDamage(local, _holdSerial, _launchDamage, "landing");
            }
        }

        private void TakeDamage(PlayerControllerB local, int serial, int amount, string at)
        {
            // Only victim Client A can run this local-damage operation.
            local.DamagePlayer(amount, true, true, CauseOfDeath.Crushing, 0, false,
                Vector3.zero);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] victim damage robot {_robotId} serial {serial} amount {amount} at {at}"));
        }

        /// <summary>
        /// Ends the local hold. It clears statics, the ledger and owned animation flags, gives the
        /// view back, frees the input lock, and may teleport back to the catch spot. A no-op if not
        /// holding.
        /// </summary>
        private void LetGo(string reason)
        {
            if (!_holding)
            {
                return;
            }
            PlayerControllerB local = _local;
            int serial = _holdSerial;
            // Computed before _launched is cleared, because it depends on the flight state.
            bool tryReturn = Type05CatchRules.ReturnsFromGeometry(_launched,
                _launchBlocked, Teleporting(local));
            _holding = false;
            _launched = false;
            _local = null;
            if (_activeHold == this)
            {
                _activeHold = null;
            }
            _ledger.Cancel(serial);
            bool returned = false;
            if (local != null)
            {
                if (local.inAnimationWithEnemy == _robot)
                {
                    local.inAnimationWithEnemy = null;
                    local.inSpecialInteractAnimation = false;
                }
                else if (local.isPlayerDead && local.inAnimationWithEnemy == null)
                {
                    // Client B already owns the native death presentation.
                    local.inSpecialInteractAnimation = false;
                }
                HandBackView(local);
                local.ResetFallGravity();
                ObnoTec.Shared.PlayerInputLock.Release(local, LockHolder);
                // Syncs transforms so the capsule check in ReturnFromGeometry sees the current
                // position.
                Physics.SyncTransforms();
                returned = tryReturn && ReturnFromGeometry(local);
            }
            if (_shown != null && _shown == local)
            {
                // Client B can outlive the Client-A hold as a visual socket copy.
                StopPresenting();
            }
            bool lockOwned = local != null && ObnoTec.Shared.PlayerInputLock.IsHeld(local, LockHolder);
            bool pinned = local != null && _shown == local;
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] catch release robot {_robotId} serial {serial} " +
                $"reason {reason} peer {Peer} lockOwned {Type05AI.Flag(lockOwned)} " +
                $"pin {Type05AI.Flag(pinned)} returned {Type05AI.Flag(returned)} pendingEffects 0"));
        }

        /// <summary>
        /// Teleports the player back to the catch position, only when still alive, local, the same
        /// client, unclaimed, and stuck in geometry. _returning keeps BeginTeleport from treating
        /// this as an outside teleport.
        /// </summary>
        private bool ReturnFromGeometry(PlayerControllerB player)
        {
            if (player.isPlayerDead || !player.isPlayerControlled || !IsLocal(player) ||
                player.actualClientId != _holdClientId ||
                player.inAnimationWithEnemy != null ||
                !Type05PlayerCapsule.Of(player).Blocked(player.transform.position))
            {
                return false;
            }
            _returning = player;
            try
            {
                // Native friendly-fire teleport: authorized, capsule-safe,
                // no paired DamagePlayer(0), no owner invoke, no snap condition.
                player.TeleportPlayer(_standFeet, false, 0f, false, true);
            }
            finally
            {
                _returning = null;
            }
            return true;
        }

        /// <summary>
        /// Keeps the aimed pitch, clamped to -80..60, when the player is local and alive. For
        /// example, pitch 75 becomes -75 and is clamped to -75, while pitch -70 becomes 70 and is
        /// clamped to 60. Otherwise the saved camera state comes back.
        /// </summary>
        private void HandBackView(PlayerControllerB player)
        {
            Transform camera = player.gameplayCamera.transform;
            bool local = !player.isPlayerDead && player.isPlayerControlled && IsLocal(player);
            if (local && _hasPitch)
            {
                float keep = Mathf.Clamp(-_pitch, CameraUpMin, CameraUpMax);
                ref float cameraUp = ref CameraUp(player);
                cameraUp = keep;
                camera.localEulerAngles = new Vector3(keep, _savedCameraYaw, _savedCameraRoll);
                // Snap-head turn-compass state is separate from gameplayCamera.
                // Unparented means it already shares the camera transform.
                Transform compass = player.smoothLookTurnCompass;
                if (compass != null && compass.parent == null)
                {
                    compass.rotation = camera.rotation;
                }
            }
            else
            {
                ref float cameraUp = ref CameraUp(player);
                cameraUp = _savedCameraUp;
                camera.localRotation = _savedCameraRotation;
            }
            // Rewrites oldCameraUp from cameraUp, body yaw and previous yaw plus a margin, so it
            // differs from the current look after the hand-back.
            if (local)
            {
                ref float oldCameraUp = ref OldCameraUp(player);
                oldCameraUp = CameraUp(player) +
                    player.thisPlayerBody.eulerAngles.y - PreviousYRot(player) +
                    StaleSentLookMargin;
            }
        }

        private void LogApply(int serial, Type05CatchEffect effect, ulong clientId,
            string refusal)
        {
            Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Type05] catch effect-apply robot {_robotId} serial {serial} " +
                $"effect {effect} peer {Peer} victimActual {clientId} " +
                $"localVictim 1 applied {Type05AI.Flag(refusal == null)} reason {refusal ?? "ok"}"));
        }

        /// <summary>
        /// Ends the hold and sends the robot a status for the held serial, Cancelled unless told
        /// otherwise. Nothing is sent if no hold was active.
        /// </summary>
        private void LetGoAndReport(string reason, Type05CatchStatus status = Type05CatchStatus.Cancelled)
        {
            if (!_holding)
            {
                return;
            }
            int serial = _holdSerial;
            LetGo(reason);
            if (_robot != null)
            {
                _robot.SendCatchStatus(serial, status);
            }
        }

        internal static bool IsLocal(PlayerControllerB player)
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            return manager != null && player == manager.localPlayerController;
        }

        /// <summary>
        /// Local network client id for logs, or 0 when no network manager exists.
        /// </summary>
        private static ulong Peer => NetworkManager.Singleton == null ? 0UL :
            NetworkManager.Singleton.LocalClientId;
    }
}
