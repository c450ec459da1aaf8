/*
 * Holds the local victim's view through an execution. Begin captures the player's view, body yaw
 * and camera container position, takes an input lock and registers this instance as the single
 * active hold. Each LateUpdate then checks that the hold is still valid, tries the kill once when
 * the kill time for the execution kind is reached, and otherwise writes the blended pose. Release
 * restores the container and either the saved start view or the last held pose, then gives back
 * the lock. Afterwards LateUpdate only ticks an optional debug probe and disables the component
 * once the probe ends. The reflected cameraUp, oldCameraUp and previousYRot fields are looked up
 * once, cached, and shared by every instance.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using ObnoTec.Shared;

namespace SyroLix
{
    // The victim's view for every execution, run only on the victim's own
    // client. While holding it poses the body yaw, the camera pitch and the
    // camera container's position each late frame, kills the player when
    // the execution's kill time is reached, and on release either restores
    // the view captured at the start or hands back the last held pose.
    [DisallowMultipleComponent]
    // Runs after the default-order scripts, so the held pose is written
    // after the player controller's own late pass for the frame.
    [DefaultExecutionOrder(10000)]
    internal sealed class HushdollVictimHold : MonoBehaviour
    {
        /// <summary>
        /// Begin passes this holder name to Acquire, and the per-frame re-assert and Release pass
        /// it too, so a release matches the lock this hold took.
        /// </summary>
        private const string InputLockHolder = "SyroLix";

        /// <summary>
        /// Cached reflection of the player's cameraUp field. It is null when the field is missing
        /// or is not a float.
        /// </summary>
        private static FieldInfo _cameraUpField;

        /// <summary>
        /// Set on the first lookup even when it fails, so a missing field is searched for, and
        /// warned about, only once.
        /// </summary>
        private static bool _cameraUpFieldResolved;

        // The sent-look memory the owner compares its look against before
        // sending; rewritten when a release keeps the held view.
        private static FieldInfo _oldCameraUpField;

        /// <summary>
        /// Read by InvalidateSentLook as one input to the stale cameraUp value.
        /// </summary>
        private static FieldInfo _previousYRotField;

        /// <summary>
        /// Marks both sent-look fields as looked up, whether or not the lookup found them.
        /// </summary>
        private static bool _sentLookFieldsResolved;

        /// <summary>
        /// The one open hold across all instances. Begin aborts it before starting, Release clears
        /// it only while it still points at itself, and any open hold stops a running release
        /// probe.
        /// </summary>
        private static HushdollVictimHold _activeHold;

        /// <summary>
        /// Taken from the same GameObject on the first Begin. DollLive reads it, and
        /// ReleaseLivingPlayer uses it to clear the victim flags.
        /// </summary>
        private CreepyDollAI _doll;

        private PlayerControllerB _player;

        private ExecutionKind _kind;

        /// <summary>
        /// Appears only in the log lines, to tie them to one execution.
        /// </summary>
        private byte _serial;

        private ExecutionAlignment _alignment;

        private Vector3 _cameraTarget;

        /// <summary>
        /// The eye target is set 1.6 above this height, and the camera sample's height is measured
        /// from it.
        /// </summary>
        private float _anchorY;

        /// <summary>
        /// The kill is checked against this point by horizontal distance only.
        /// </summary>
        private Vector3 _serverVictimPoint;

        /// <summary>
        /// Passed in rather than read at Begin, so t = Time.time - _clockStart can already be past
        /// zero on the first held frame.
        /// </summary>
        private float _clockStart;

        /// <summary>
        /// Server time at the start, subtracted from the current server time to give the seconds
        /// that the kill plausibility check receives.
        /// </summary>
        private double _startServerTime;

        /// <summary>
        /// True from a successful Begin until Release. Every held-frame step, the camera sample and
        /// the renderer hiding depend on it.
        /// </summary>
        private bool _holding;

        /// <summary>
        /// True only when Acquire succeeded. A lock that was never taken is neither re-asserted nor
        /// released.
        /// </summary>
        private bool _inputLocked;

        /// <summary>
        /// Makes the kill time trigger at most once per hold. It also separates a death before the
        /// kill (abort) from a death after it.
        /// </summary>
        private bool _killAttempted;

        private Vector3 _savedContainerLocalPosition;

        private Quaternion _savedCameraLocalRotation;

        private float _savedCameraUp;

        /// <summary>
        /// False when cameraUp could not be read at Begin. A start-view release then leaves the
        /// field untouched.
        /// </summary>
        private bool _savedCameraUpValid;

        /// <summary>
        /// These start values are what the blend weights at zero. The pose moves from them toward
        /// the execution's targets.
        /// </summary>
        private float _startYaw;

        private float _startPitch;

        private Vector3 _startCameraPosition;

        // Camera sample written by the held pose and read through
        // TryGetCameraSample. Valid only while holding and has-camera holds.
        private bool _hasCameraSample;

        private float _sampleCameraHeight;

        private float _sampleCameraYaw;

        private float _sampleCameraPitch;

        /// <summary>
        /// Limits the external-camera yield message to one per hold. Begin resets it.
        /// </summary>
        private bool _yieldLogged;

        /// <summary>
        /// Set by the first held frame. Release passes it to ReleaseView together with the last
        /// held yaw and pitch, so a hold with no written frame can be told apart.
        /// </summary>
        private bool _hasHeldPose;

        private float _heldYaw;

        private float _heldPitch;

        /// <summary>
        /// Given the current and hidden renderer states while holding. Restore reports the saved
        /// value that is written back on release.
        /// </summary>
        private HushdollRendererHide _armsHide;

        private HushdollRendererHide _bodyHide;

        private const string ReleaseProbePrefix = "[Hushdoll.ReleaseProbe] ";

        private const float ReleaseProbeIntervalSeconds = 0.1f;

        /// <summary>
        /// One sample is taken at release and then one per 0.1 s slot, up to this count, so the
        /// probe covers about one second.
        /// </summary>
        private const int ReleaseProbeSamples = 11;

        /// <summary>
        /// Non-null only while a probe runs. Release keeps the component enabled for exactly that
        /// case.
        /// </summary>
        private PlayerControllerB _probePlayer;

        private float _probeStart;

        private int _probeNextSample;

        internal void Begin(PlayerControllerB player, ExecutionKind kind, byte serial,
            in ExecutionAlignment alignment, float anchorY, float clockStart,
            double startServerTime, Vector3 serverVictimPoint)
        {
            // An open hold on any instance, including this one, is released without a probe first.
            // This puts its player back before the saved fields below are overwritten, and it
            // happens even when this Begin then returns early.
            var prior = _activeHold;
            if (prior != null && prior._holding)
            {
                prior.Release("abort", false);
            }

            // Anything but the strict local owner with both camera pieces ends here with _holding
            // false, so LateUpdate and Release do nothing for this call.
            if (player == null || player != CreepyDollAI.StrictLocalPlayer()
                               || !player.IsOwner || player.gameplayCamera == null
                               || player.cameraContainerTransform == null)
            {
                return;
            }

            if (_doll == null)
            {
                _doll = GetComponent<CreepyDollAI>();
            }

            var camera = player.gameplayCamera.transform;

            _player = player;
            _kind = kind;
            _serial = serial;
            _alignment = alignment;
            _anchorY = anchorY;
            _clockStart = clockStart;
            _startServerTime = startServerTime;
            _serverVictimPoint = serverVictimPoint;

            // Fixed eye target, computed once: the body's position moves
            // below the camera, and a moving target would turn a short swing
            // into a long drift downward.
            Vector3 bodyPosition = player.transform.position;
            // With anchorY 2.0 and the body at (5, 2.1, 3), the target is (5, 3.6, 3).
            _cameraTarget = new Vector3(bodyPosition.x, anchorY + 1.6f,
                bodyPosition.z);

            _savedContainerLocalPosition = player.cameraContainerTransform.localPosition;
            _savedCameraLocalRotation = camera.localRotation;
            _savedCameraUpValid = TryReadCameraUp(player, out _savedCameraUp);
            _startYaw = BodyOf(player).eulerAngles.y;
            // localEulerAngles.x runs 0 to 360 with positive pointing down. DeltaAngle folds it
            // into -180 to 180 and the sign flip makes up positive, so x = 350 gives a pitch of
            // +10. ApplyHeldPose writes -pitchUp back to match.
            _startPitch = -Mathf.DeltaAngle(0f, camera.localEulerAngles.x);
            _startCameraPosition = camera.position;
            // Per-hold flags are cleared so a reused instance carries nothing from its previous
            // hold.
            _killAttempted = false;
            _hasHeldPose = false;
            _hasCameraSample = false;
            _yieldLogged = false;

            _inputLocked = PlayerInputLock.Acquire(player, InputLockHolder);

            // Cancels a probe left over from this instance's previous release.
            _probePlayer = null;

            _holding = true;
            _activeHold = this;
            // LateUpdate runs only while the component is enabled.
            enabled = true;
        }

        /// <summary>
        /// The LateUpdate paths use this form, so their releases may start the debug probe. Begin,
        /// OnDisable and OnDestroy call the two-argument form with false.
        /// </summary>
        private void Release(string reason)
        {
            Release(reason, true);
        }

        internal void Release(string reason, bool allowProbe)
        {
            if (!_holding)
            {
                return;
            }

            // Cleared before anything else, so a repeated call returns early. The OnDisable that
            // is triggered when enabled goes false also sees no open hold and does not release
            // again.
            _holding = false;
            if (_activeHold == this)
            {
                _activeHold = null;
            }

            var player = _player;
            bool dead = player == null || player.isPlayerDead;
            // Requires isPlayerControlled as well as local ownership. An uncontrolled player
            // counts as not owned here for the renderers, the view choice and the probe.
            var localOwner = player != null
                && player == CreepyDollAI.StrictLocalPlayer()
                && player.IsOwner
                && player.isPlayerControlled;
            // Whether the start view or the held view is handed back is
            // decided per execution kind.
            var release = HushdollExecution.ReleaseView(
                _kind, dead, localOwner, _hasHeldPose, _heldYaw, _heldPitch, _savedCameraUp);

            // A dead player's renderers are repainted by the spectate and
            // death paths; only restore ours while nothing else owns them.
            RestoreOwnRenderers(player, dead || !localOwner);

            // Without a player, only the log line and the field reset below remain.
            if (player != null)
            {
                // The container is restored on both branches, before the view is chosen.
                if (player.cameraContainerTransform != null)
                {
                    // Restored from what the player actually had, not
                    // from a constant.
                    player.cameraContainerTransform.localPosition = _savedContainerLocalPosition;
                }

                if (release.KeepHeldView)
                {
                    HandBackHeldView(player, in release);
                }
                else
                {
                    if (player.gameplayCamera != null)
                    {
                        player.gameplayCamera.transform.localRotation = _savedCameraLocalRotation;
                    }

                    if (_savedCameraUpValid)
                    {
                        WriteCameraUp(player, _savedCameraUp);
                    }
                }

                // The lock is given back last, after the view has been written.
                if (_inputLocked)
                {
                    PlayerInputLock.Release(player, InputLockHolder);
                }
            }

            CreepyDollAI.LogExecution(FormattableString.Invariant(
                $"exec hold release #{_serial} reason={reason} view={(release.KeepHeldView ? "held" : "start")}"));

            // Cleared so later calls see no player, lock or sample.
            _player = null;
            _inputLocked = false;
            _savedCameraUpValid = false;
            _hasCameraSample = false;

            // The probe runs only with debug logs on, for Hush, for a living local owner, and only
            // when the caller allows it.
            if (allowProbe && DebugLogs && _kind == ExecutionKind.Hush && !dead && localOwner)
            {
                StartReleaseProbe(player);
            }

            // Stays enabled only if StartReleaseProbe actually started. It does not when the doll
            // is no longer live.
            enabled = _probePlayer != null;
        }

        private void HandBackHeldView(PlayerControllerB player, in HushdollReleaseView view)
        {
            // The whole body yaw, so the player faces the way the held pose
            // left them.
            var body = BodyOf(player);
            // Pitch and roll of the body are kept, and only the yaw is replaced.
            var eulers = body.eulerAngles;
            body.eulerAngles = new Vector3(eulers.x, view.BodyYawDegrees, eulers.z);
            // The reflected cameraUp takes the handed-back pitch as well. The write is skipped
            // when the field is missing.
            WriteCameraUp(player, view.CameraUp);

            if (player.gameplayCamera != null)
            {
                var camera = player.gameplayCamera.transform;
                // Yaw and roll come from the camera rotation saved at Begin. Only the pitch axis
                // takes the handed-back value.
                var containerEulers = _savedCameraLocalRotation.eulerAngles;
                camera.localEulerAngles = new Vector3(
                    view.CameraUp, containerEulers.y, containerEulers.z);

                // A detached look compass follows the camera's world
                // rotation.
                var compass = player.smoothLookTurnCompass;
                if (compass != null && compass.parent == null)
                {
                    compass.rotation = camera.rotation;
                }
            }

            // Runs after body and camera are final, because the stale value is derived from the
            // body yaw and cameraUp just written.
            InvalidateSentLook(player);
        }

        private static void InvalidateSentLook(PlayerControllerB player)
        {
            // Re-pointing cameraUp alone changes nothing the look source
            // compares, so the sent-look memory is moved off the new view.
            if (player.thisPlayerBody == null || !ResolveSentLookFields()
                || !TryReadCameraUp(player, out float cameraUp))
            {
                // Leaves the sent-look memory unchanged when either field is missing, there is no
                // body, or cameraUp cannot be read.
                return;
            }

            // The previous sent yaw, the current cameraUp and the current body yaw go to
            // StaleSentCameraUp, which supplies the value for oldCameraUp.
            float previousBook = (float)_previousYRotField.GetValue(player);
            _oldCameraUpField.SetValue(player, HushdollExecution.StaleSentCameraUp(
                previousBook, cameraUp, player.thisPlayerBody.eulerAngles.y));
        }

        // ================================================================
        // Own-model hide (Hush)
        // ================================================================

        private void HideOwnRenderers()
        {
            // Runs every held Hush frame. Each renderer is written only when Hide returns true.
            // For the arms, 1 means enabled and the target is 0. For the body, the shadow mode is
            // passed as its integer value with shadows-only as the target.
            var arms = _player.thisPlayerModelArms;
            if (arms != null && _armsHide.Hide(arms.enabled ? 1 : 0, 0))
            {
                arms.enabled = false;
            }

            var body = _player.thisPlayerModel;
            if (body != null
                && _bodyHide.Hide((int)body.shadowCastingMode, (int)ShadowCastingMode.ShadowsOnly))
            {
                body.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }

        /// <summary>
        /// othersOwnState is passed through to Restore. A saved value is written back only when
        /// Restore returns true and the renderer still exists, so arms come back enabled for any
        /// nonzero saved value.
        /// </summary>
        private void RestoreOwnRenderers(PlayerControllerB player, bool othersOwnState)
        {
            var arms = player != null ? player.thisPlayerModelArms : null;
            if (_armsHide.Restore(othersOwnState, out int armsSaved) && arms != null)
            {
                arms.enabled = armsSaved != 0;
            }

            var body = player != null ? player.thisPlayerModel : null;
            if (_bodyHide.Restore(othersOwnState, out int bodySaved) && body != null)
            {
                body.shadowCastingMode = (ShadowCastingMode)bodySaved;
            }
        }

        // ================================================================
        // Release probe
        // ================================================================

        private static bool DebugLogs
        {
            // True only when the config, the entry and its value all exist and the value is true.
            get => Plugin.ModConfig?.DebugLogs?.Value == true;
        }

        // The release probe logs the victim's body yaw, camera angles, look
        // input and compass over the second after a Hush release.
        // Debug-logs only, bounded.
        private void StartReleaseProbe(PlayerControllerB player)
        {
            // With the doll gone or despawned the probe never starts, and Release then disables
            // the component.
            if (!DollLive)
            {
                return;
            }

            _probePlayer = player;
            _probeStart = Time.time;
            // The first sample is logged at once with t = 0. Ticks start from slot 1.
            LogReleaseProbeSample(player, 0f);
            _probeNextSample = 1;
        }

        
        private bool DollLive
        {
            // Live means present, active and enabled, and spawned on the network.
            get => _doll != null && _doll.isActiveAndEnabled && _doll.IsSpawned;
        }


        private void TickReleaseProbe()
        {
            var probed = _probePlayer;
            // The probe stops for good when a new hold opens, debug logging turns off, the doll is
            // no longer live, or the player is gone, dead or no longer the local player.
            if (_activeHold != null || !DebugLogs || !DollLive
                || probed == null || probed.isPlayerDead
                || probed != CreepyDollAI.StrictLocalPlayer())
            {
                _probePlayer = null;
                return;
            }

            float since = Time.time - _probeStart;
            if (since < _probeNextSample * ReleaseProbeIntervalSeconds)
            {
                return;
            }

            LogReleaseProbeSample(probed, since);
            // Slots missed during a slow frame are skipped, not replayed. If slot 1 is logged at
            // since = 0.35, the next slot becomes max(2, 3 + 1) = 4.
            _probeNextSample = Mathf.Max(_probeNextSample + 1,
                Mathf.FloorToInt(since / ReleaseProbeIntervalSeconds) + 1);
            // Slot 10 (about 1.0 s) is the last sample logged.
            if (_probeNextSample >= ReleaseProbeSamples)
            {
                _probePlayer = null;
            }
        }

        private void LogReleaseProbeSample(PlayerControllerB player, float since)
        {
            float bodyYaw = BodyOf(player).eulerAngles.y;
            float eulerY = float.NaN;
            float pitch = float.NaN;
            if (player.gameplayCamera != null)
            {
                var camera = player.gameplayCamera.transform;
                var forward = camera.forward;
                eulerY = camera.eulerAngles.y;
                // Pitch is the elevation of the world forward axis. A forward of (0, 0.5, 0.866)
                // gives atan2(0.5, 0.866) = 30 degrees. Without a camera, NaN is logged.
                pitch = Mathf.Atan2(forward.y,
                    new Vector2(forward.x, forward.z).magnitude) * Mathf.Rad2Deg;
            }

            var actions = player.playerActions;
            // Logs "n/a" when the player has no action set.
            string look = actions == null
                ? "n/a"
                : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"({actions.Movement.Look.ReadValue<Vector2>().x:F2},"
                    + $"{actions.Movement.Look.ReadValue<Vector2>().y:F2})");
            var compass = player.smoothLookTurnCompass;
            string compassYaw = compass != null
                ? FormattableString.Invariant($"{compass.eulerAngles.y:F1}")
                : "none";

            Plugin.Log?.LogInfo(ReleaseProbePrefix + string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"#{_serial} t={since:F2} bodyYaw={bodyYaw:F1} camYaw={eulerY:F1} camPitch={pitch:F1} "
                + $"look={look} smooth={player.smoothLookMultiplier:F1} compassYaw={compassYaw} "
                + $"lookOff={(player.disableLookInput ? 1 : 0)} "
                + $"special={(player.inSpecialInteractAnimation ? 1 : 0)}"));
        }

        // ================================================================
        // Late-update pose blend
        // ================================================================

        internal bool TryGetCameraSample(out float heightAboveAnchor, out float worldYaw, out float pitchUp)
        {
            // The outputs are always written, but they are current only when the return value is
            // true. After a release or a yield the stored values are stale.
            heightAboveAnchor = _sampleCameraHeight;
            worldYaw = _sampleCameraYaw;
            pitchUp = _sampleCameraPitch;
            return _holding && _hasCameraSample;
        }

        private void LateUpdate()
        {
            // With no open hold, only the probe is ticked, and the component disables itself once
            // the probe has ended.
            if (!_holding)
            {
                if (_probePlayer != null)
                {
                    TickReleaseProbe();
                }

                if (_probePlayer == null)
                {
                    enabled = false;
                }

                return;
            }

            // A player that is no longer the local one is aborted without clearing the doll's
            // victim flags.
            if (_player == null || _player != CreepyDollAI.StrictLocalPlayer())
            {
                Release("abort");
                return;
            }

            // The camera pieces are gone, so there is nothing safe left to
            // write.
            if (_player.gameplayCamera == null || _player.cameraContainerTransform == null)
            {
                // Unlike a plain abort, this path also clears the doll's victim flags for a living
                // local player.
                ReleaseLivingPlayer();
                return;
            }

            // A death before the kill attempt aborts the hold. A death after the attempt is
            // handled by the killed or dead release further down.
            if (_player.isPlayerDead && !_killAttempted)
            {
                // Death before the kill: nothing left to finish or restore.
                Release("abort");
                return;
            }

            // Elapsed seconds since the clock start. They drive the kill time, the blend, and the
            // yaw and pitch targets.
            float t = Time.time - _clockStart;

            if (!_killAttempted && t >= HushdollExecution.KillSeconds(_kind))
            {
                // Set before any check, so a refused or blocked kill is never tried again in this
                // hold. The distance ignores height: a gap of (3, 5, 4) counts as 5.
                _killAttempted = true;

                // The body may have moved far from the point the server
                // committed the execution at; the kill is only made where
                // it is still plausible.
                float horizontalDistance = Vector3.Scale(
                    _player.transform.position - _serverVictimPoint,
                    new Vector3(1f, 0f, 1f)).magnitude;
                // NaN when there is no NetworkManager. The plausibility check receives it as is.
                float sinceStart = SecondsSinceServerStart();
                if (!HushdollExecution.ExecutionKillPlausible(_kind, horizontalDistance, sinceStart))
                {
                    CreepyDollAI.LogExecution(FormattableString.Invariant(
                        $"exec kill refused #{_serial} {_kind} dist={horizontalDistance:F2} since={sinceStart:F2}"));
                    ReleaseLivingPlayer();
                    return;
                }

                // The refusal reason is only logged. KillPlayer is still called below.
                string refused = HushdollExecution.KillRefusalReason(
                    _player.IsOwner, _player.isPlayerDead, _player.AllowPlayerDeath());
                if (refused != null)
                {
                    CreepyDollAI.LogExecution(FormattableString.Invariant(
                        $"exec kill refused #{_serial} reason={refused}"));
                }

                _player.KillPlayer(Vector3.zero, spawnBody: true,
                    CauseOfDeath.Strangulation, 0, default, false);

                // Read right after the call. A player who is still alive with no refusal predicted
                // is logged as blocked, and the hold carries on posing without another kill
                // attempt.
                bool dead = _player.isPlayerDead;
                if (!dead && refused == null)
                {
                    CreepyDollAI.LogExecution(FormattableString.Invariant(
                        $"exec kill refused #{_serial} reason=blocked"));
                }
                CreepyDollAI.LogExecution(FormattableString.Invariant(
                    $"exec kill #{_serial} {_kind} t={t:F2} dead={(dead ? 1 : 0)}"));
                if (dead)
                {
                    Release("killed");
                    return;
                }
            }

            // Reached both without a kill attempt and after a blocked one.
            if (_player.isPlayerDead)
            {
                // Died under the hold by another path.
                Release("dead");
                return;
            }

            // The player is no longer controlled: give the view back.
            if (!_player.isPlayerControlled)
            {
                // Uncontrolled but alive is released like a living player, so the doll's flags are
                // cleared too.
                ReleaseLivingPlayer();
                return;
            }

            if (_inputLocked)
            {
                // Re-assert the lock in case something cleared it during
                // the frame.
                PlayerInputLock.Acquire(_player, InputLockHolder);
            }

            // While another system moves the camera, the hold stays open and the kill timer keeps
            // running, but no pose is written for this frame. The check repeats every frame.
            if (CameraMovedByAnotherOwner())
            {
                YieldCameraToAnotherOwner();
                return;
            }

            // The pose is written only after every release and yield check has passed for this
            // frame.
            ApplyHeldPose(t);
        }

        private void ReleaseLivingPlayer()
        {
            // Captured before Release clears _player, so the flags can still be cleared
            // afterwards.
            var player = _player;
            Release("abort");
            if (_doll != null && player != null && !player.isPlayerDead
                && player == CreepyDollAI.StrictLocalPlayer())
            {
                _doll.ReleaseLocalVictimFlags(player);
            }
        }

        private void ApplyHeldPose(float t)
        {
            if (_kind == ExecutionKind.Hush)
            {
                HideOwnRenderers();
            }

            // One blend factor weights start against target for the yaw, the pitch and the eye
            // point alike.
            float blend = HushdollExecution.HoldBlend(t);

            var body = BodyOf(_player);
            // LerpAngle takes the short way round: from 350 toward 10 at blend 0.5 it gives 0, not
            // 180.
            float bodyYaw = Mathf.LerpAngle(_startYaw,
                HushdollExecution.VictimCameraYawDegrees(_kind, in _alignment, t), blend);
            var eulers = body.eulerAngles;
            body.eulerAngles = new Vector3(eulers.x, bodyYaw, eulers.z);

            var camera = _player.gameplayCamera.transform;
            float pitchUp = Mathf.Lerp(_startPitch,
                HushdollExecution.VictimCameraPitchDegrees(_kind, t), blend);
            var containerEulers = _savedCameraLocalRotation.eulerAngles;
            // Negated because a positive local x turns the camera down. This matches the sign flip
            // at Begin.
            camera.localEulerAngles = new Vector3(-pitchUp, containerEulers.y, containerEulers.z);

            _heldYaw = bodyYaw;
            _heldPitch = pitchUp;
            _hasHeldPose = true;

            // The container is reset to its saved local position, then moved
            // so the camera lands on the blended eye point.
            var container = _player.cameraContainerTransform;
            // Holding the saved local position every frame keeps the player's own container
            // movement out of the pose.
            container.localPosition = _savedContainerLocalPosition;
            var currentEye = Vector3.Lerp(_startCameraPosition, _cameraTarget, blend);
            // The container is shifted by the gap between the wanted eye and the camera's current
            // position. With a start eye y of 1.4, a target y of 1.6 and blend 0.5, the wanted eye
            // y is 1.5.
            container.position += currentEye - camera.position;

            // The camera sample is taken from the final pose of this frame.
            var eye = camera.position;
            // Measured after the container move, so at full blend on the target this is 1.6.
            _sampleCameraHeight = eye.y - _anchorY;
            _sampleCameraYaw = camera.eulerAngles.y;
            // Pitch from the world forward axis.
            var forward = camera.forward;
            // Uses the same elevation formula as the probe, with positive meaning up.
            _sampleCameraPitch = Mathf.Atan2(forward.y,
                new Vector2(forward.x, forward.z).magnitude) * Mathf.Rad2Deg;
            _hasCameraSample = true;
        }

        // Compares the camera's local position against this frame's recorded
        // local camera sample; a difference means another system moved the
        // camera.
        private bool CameraMovedByAnotherOwner()
        {
            // Without a recorded local sample for this frame, the camera counts as unmoved.
            if (!HushdollLocalCameraSample.TryGetThisFrameLocalPosition(_player, out var frame))
            {
                return false;
            }

            var cameraLocal = _player.gameplayCamera.transform.localPosition;
            // Only the per-axis differences are passed. Whether they count as moved is decided by
            // HushdollPerception.
            return HushdollPerception.CameraMovedByAnotherOwner(
                cameraLocal.x - frame.x, cameraLocal.y - frame.y, cameraLocal.z - frame.z);
        }

        private void YieldCameraToAnotherOwner()
        {
            // The sampling ends the instant we yield.
            _hasCameraSample = false;

            // Later yields in the same hold only clear the sample.
            if (_yieldLogged)
            {
                return;
            }

            _yieldLogged = true;
            CreepyDollAI.LogExecution(FormattableString.Invariant(
                $"exec hold yield #{_serial} external camera"));
        }

        private void OnDisable()
        {
            _probePlayer = null;
            // Despawn with a hold open (level cleanup): put the player back,
            // since nothing else will.
            if (_holding)
            {
                // No probe, because the component is being disabled and could not tick one.
                Release("despawn", false);
            }
        }

        private void OnDestroy()
        {
            _probePlayer = null;
            if (_holding)
            {
                // Destroyed with a hold open: put the player back.
                Release("despawn", false);
            }
        }

        // ================================================================
        // Shared helpers
        // ================================================================

        private static Transform BodyOf(PlayerControllerB player)
        {
            // Falls back to the player's own transform when there is no separate body transform.
            return player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
        }

        
        private float SecondsSinceServerStart()
        {
            var manager = NetworkManager.Singleton;
            // NaN stands for an unknown server time when no network manager exists.
            return manager == null
                ? float.NaN
                : (float)(manager.ServerTime.Time - _startServerTime);
        }


        private static FieldInfo CameraUpField
        {
            get
            {
                if (_cameraUpFieldResolved)
                {
                    return _cameraUpField;
                }

                _cameraUpFieldResolved = true;
                var field = typeof(PlayerControllerB).GetField("cameraUp",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // A field of another type counts as missing, which keeps the float cast in
                // TryReadCameraUp valid.
                _cameraUpField = field != null && field.FieldType == typeof(float) ? field : null;
                if (_cameraUpField == null)
                {
                    Plugin.Log?.LogWarning(
                        "[CreepyDollAI][combat] PlayerControllerB.cameraUp not found: " +
                        "a released execution victim's look pitch resumes from vanilla's own value.");
                }

                return _cameraUpField;
            }
        }

        private static bool TryReadCameraUp(PlayerControllerB player, out float cameraUp)
        {
            // The out value is 0 when the field is missing, and the false return marks it as
            // unusable.
            cameraUp = 0f;
            var field = CameraUpField;
            if (field == null)
            {
                return false;
            }

            cameraUp = (float)field.GetValue(player);
            return true;
        }

        private static void WriteCameraUp(PlayerControllerB player, float cameraUp)
        {
            var field = CameraUpField;
            // Does nothing when the field could not be resolved.
            field?.SetValue(player, cameraUp);
        }

        private static bool ResolveSentLookFields()
        {
            if (_sentLookFieldsResolved)
            {
                // After the first call this just reports the cached result. The warning is written
                // only once.
                return _oldCameraUpField != null && _previousYRotField != null;
            }

            _sentLookFieldsResolved = true;
            _oldCameraUpField = FindFloatField("oldCameraUp");
            _previousYRotField = FindFloatField("previousYRot");
            if (_oldCameraUpField == null || _previousYRotField == null)
            {
                Plugin.Log?.LogWarning(
                    "[CreepyDollAI][combat] PlayerControllerB.oldCameraUp or " +
                    "previousYRot not found: a released Hush victim's kept view " +
                    "reaches other players on their next look change.");
            }

            return _oldCameraUpField != null && _previousYRotField != null;
        }

        private static FieldInfo FindFloatField(string name)
        {
            var field = typeof(PlayerControllerB).GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Only instance fields typed float are accepted. Callers cast their values to float.
            return field != null && field.FieldType == typeof(float) ? field : null;
        }
    }
}
