/*
 * Keeps a player seated on a crestfowl mount. Each instance holds at most one rider and pins that
 * rider's root under the bird's seat anchor every LateUpdate. It poses the body and hands through
 * the pose and reach helpers. For the local player it also takes over input, look limits and
 * camera offsets. A static list of occupied seats lets callers find a player's seat and keeps a
 * player on one bird at a time. Seat sets all of this up and enables the component; Release undoes
 * it, writing back the saved player settings and showing the stowed item again.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using ObnoTec.Shared;

namespace SelroDor
{
    /// <summary>
    /// A high execution order makes this component's Update and LateUpdate run after scripts with a
    /// lower order, so the seat placement written in LateUpdate comes after theirs in the same
    /// frame.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(10000)]
    public sealed class CrestfowlRideLock : MonoBehaviour
    {
        /// <summary>
        /// Holds every instance that currently has a rider. Seat adds to it and Release removes
        /// from it; Of searches it linearly.
        /// </summary>
        static readonly List<CrestfowlRideLock> Seated = new List<CrestfowlRideLock>();
        /// <summary>
        /// Supplies the seat anchor, grips, speed, turn and airborne state; LateUpdate releases the
        /// rider while this is null.
        /// </summary>
        public CrestfowlAI bird;
        const string SpineName = "spine";
        /// <summary>
        /// Looked up with Transform.Find under the body animator; when it is not found _head stays
        /// null and ApplyHeadTrackOffset does nothing.
        /// </summary>
        const string HeadPath = "spine/spine.001/spine.002/spine.003/spine.004";
        // Horizontal look range, in degrees either side of the mount's forward.
        internal const float HorizontalLookClamp = 75f;
        /// <summary>
        /// Assigned to maxVerticalClamp in ApplyLocal, while LookDownClamp goes to
        /// minVerticalClamp.
        /// </summary>
        const float LookUpClamp = -65f;
        const float LookDownClamp = 45f;
        // Height from the rig root to the hips node, used when the hips bone
        // was not found.
        const float FallbackHipsHeight = 1.1f;
        // How long a seat whose rider was marked for release is kept before it
        // lets go.
        const float OrphanGraceSeconds = 1f;
        // Interval between logged worst-case reach accounts.
        const float ReachLogSeconds = 1f;

        /// <summary>
        /// _reach is only started when _pose.Begin succeeds, and both are stopped in Release.
        /// </summary>
        readonly CrestfowlRiderPose _pose = new CrestfowlRiderPose();
        readonly CrestfowlRiderReach _reach = new CrestfowlRiderReach();
        GameNetcodeStuff.PlayerControllerB _rider;
        bool _local;
        Transform _hips;
        Transform _head;
        GrabbableObject _stowedItem;
        /// <summary>
        /// Holds the Time.time at which ReleaseSoon was called; positive infinity means no release
        /// is pending. For example, ReleaseSoon at t = 10 makes the first LateUpdate at t ≥ 11
        /// release the seat.
        /// </summary>
        float _orphanedAt = float.PositiveInfinity;
        /// <summary>
        /// Ramps from 0 to 1 over 0.25 s after seating and scales both the body pose and the hand
        /// reach.
        /// </summary>
        float _poseWeight;
        float _poseLean;
        float _worstMiss;
        float _nextReachLogAt;
        /// <summary>
        /// The saved fields are copied in ApplyLocal and written back in RestoreLocal, so they only
        /// matter for the local rider.
        /// </summary>
        bool _savedInSpecialInteractAnimation;
        bool _savedDisableMoveInput;
        bool _savedDisableLookInput;
        bool _savedDisableInteract;
        bool _savedDisableSyncInAnimation;
        bool _savedSnapToServerPosition;
        bool _savedClampLooking;
        float _savedHorizontalClamp;
        float _savedMinVerticalClamp;
        float _savedMaxVerticalClamp;
        bool _savedArmsEnabled;
        /// <summary>
        /// Each applied flag and value records the exact local offset added to the camera
        /// container, so the same amount can be taken off again.
        /// </summary>
        bool _headTrackApplied;
        Vector3 _appliedHeadTrackPos;
        bool _bounceApplied;
        Vector3 _appliedBouncePos;
        Quaternion _appliedBounceRot = Quaternion.identity;
        /// <summary>
        /// Bounce phase in radians, advanced by ApplyCameraBounce and wrapped to stay bounded.
        /// </summary>
        float _bouncePhase;
        float _landDip;
        Vector3 _smoothBouncePos;
        Vector3 _smoothBounceEuler;

        internal GameNetcodeStuff.PlayerControllerB Rider => _rider;
        internal bool IsLocalRider => _local && _rider != null;
        // Called when the bird lands; `impact` in [0,1] deepens the camera's
        // landing dip for the local rider.
        internal void OnBirdLanded(float impact)
        {
            // Only the local rider's camera uses the dip. An impact of 1.4 clamps to 1, and a
            // later smaller landing cannot lower a dip that has not yet decayed.
            if (_local)
                _landDip = Mathf.Max(_landDip, Mathf.Clamp01(impact));
        }
        internal static CrestfowlRideLock Of(GameNetcodeStuff.PlayerControllerB player)
        {
            for (int i = 0; i < Seated.Count; i++)
                if (Seated[i]._rider == player) return Seated[i];
            return null;
        }
        internal static void ReleaseAll()
        {
            // Walks backwards because each Release removes its entry from Seated.
            for (int i = Seated.Count - 1; i >= 0; i--) Seated[i].Release();
        }
        // Head tracking for the local rider, applied before the camera's own
        // late update.
        internal static void ApplyPreLateUpdateCamera(GameNetcodeStuff.PlayerControllerB player)
        {
            CrestfowlRideLock lockState = Of(player);
            // Only the local rider's seat adds head tracking; remote riders get nothing here.
            if (lockState != null && lockState.IsLocalRider) lockState.ApplyHeadTrackOffset(player);
        }
        /// <summary>
        /// Stays disabled until Seat, so Update and LateUpdate never run without a rider.
        /// </summary>
        void Awake() => enabled = false;
        /// <summary>
        /// Destroying the component releases the rider, so the saved input and camera settings are
        /// restored.
        /// </summary>
        void OnDestroy() => Release();
        internal void Seat(GameNetcodeStuff.PlayerControllerB rider)
        {
            // Re-seating the same rider only cancels a pending release; otherwise this seat's
            // previous rider is let go first.
            if (rider == null) return;
            if (_rider == rider) { _orphanedAt = float.PositiveInfinity; return; }
            Release();
            // A player can sit on only one bird at a time.
            CrestfowlRideLock other = Of(rider);
            // Releasing the other seat first keeps the Seated list to a single entry per player.
            if (other != null) other.Release();
            _rider = rider;
            _local = GameNetworkManager.Instance != null && rider == GameNetworkManager.Instance.localPlayerController;
            _orphanedAt = float.PositiveInfinity;
            Transform body = rider.playerBodyAnimator != null ? rider.playerBodyAnimator.transform : null;
            // The hips bone is searched only as a direct child named "spine"; if it is missing,
            // LateUpdate uses FallbackHipsHeight instead.
            _hips = body != null ? body.Find(SpineName) : null;
            _head = body != null ? body.Find(HeadPath) : null;
            _poseWeight = 0f; _poseLean = 0f;
            _worstMiss = 0f; _nextReachLogAt = 0f;
            if (_pose.Begin(rider))
                _reach.Begin(rider);
            // The held item is hidden but not dropped. Release shows it again only if the rider
            // still holds it and it is not pocketed.
            _stowedItem = rider.currentlyHeldObjectServer;
            if (_stowedItem != null) _stowedItem.EnableItemMeshes(false);
            if (_local) ApplyLocal(rider);
            // Added to Seated and enabled last, after all state is ready for Update and
            // LateUpdate.
            Seated.Add(this); enabled = true;
        }
        internal void ReleaseSoon()
        {
            // Does not restart the timer if a release is already pending. Re-seating the same
            // rider cancels it.
            if (_rider != null && float.IsPositiveInfinity(_orphanedAt))
                _orphanedAt = Time.time;
        }
        // Dismount onto a chosen spot: the local rider is put down at the given
        // feet position and yaw before the seat is released.
        internal void ReleaseAt(Vector3 feet, float yaw)
        {
            // Only the local rider moves its own transform here; a dead rider is left where it is.
            if (IsLocalRider && !_rider.isPlayerDead)
                _rider.transform.SetPositionAndRotation(feet, Quaternion.Euler(0f, yaw, 0f));
            Release();
        }
        internal void Release()
        {
            GameNetcodeStuff.PlayerControllerB rider = _rider;
            // Casting to object compares the reference itself, bypassing Unity's overloaded ==. A
            // destroyed player still gets its seat cleaned up, while the later rider == null check
            // catches that destroyed case.
            if ((object)rider == null) return;
            bool wasLocal = _local;
            // Clearing _rider first makes any repeated Release return at the guard above.
            _rider = null; _local = false; _hips = null; _head = null;
            _orphanedAt = float.PositiveInfinity; enabled = false; Seated.Remove(this);
            if (wasLocal) ClearAppliedCameraOffsets(rider);
            _reach.End();
            _pose.End();
            // For a destroyed player only this component's own state is reset; the item and the
            // player settings are not touched.
            if (rider == null)
            {
                _stowedItem = null;
                return;
            }
            if (_stowedItem != null && rider.currentlyHeldObjectServer == _stowedItem
                && !_stowedItem.isPocketed) _stowedItem.EnableItemMeshes(true);
            _stowedItem = null;
            if (wasLocal) RestoreLocal(rider);
        }
        void Update()
        {
            // Removes last frame's camera offsets first. ApplyHeadTrackOffset and
            // ApplyCameraBounce add fresh ones later, so the offsets do not build up from frame to
            // frame.
            if (_local && _rider != null)
                ClearAppliedCameraOffsets(_rider);
            if (!_pose.Live) return;
            float dt = Time.deltaTime;
            // At 60 fps the weight rises by 1/15 per frame, reaching 1 after 15 frames.
            _poseWeight = Mathf.MoveTowards(_poseWeight, 1f, dt / 0.25f);
            float lean = bird != null ? CrestfowlRideLogic.RiderLean(
                bird.PresentedSpeed, 3f, 11f) : 0f;
            // The lean eases toward its speed-based target at 1/0.6 per second, so a full change
            // of 1 takes 0.6 s.
            _poseLean = Mathf.MoveTowards(_poseLean, lean, dt / 0.6f);
            _pose.Pose(_poseWeight, _poseLean);
        }
        void LateUpdate()
        {
            GameNetcodeStuff.PlayerControllerB rider = _rider;
            // Any of these ends the ride: missing rider or bird, death, loss of player control, an
            // enemy animation holding the player, or a pending release older than
            // OrphanGraceSeconds.
            if (rider == null || bird == null || rider.isPlayerDead || !rider.isPlayerControlled
                || rider.inAnimationWithEnemy != null || Time.time - _orphanedAt >= OrphanGraceSeconds)
            { Release(); return; }
            // HoldLocal reasserts the input flags every frame while riding.
            if (_local) HoldLocal(rider);
            Transform seat = bird.seatAnchor != null ? bird.seatAnchor : bird.transform;
            Transform root = rider.transform;
            // Only the bird's yaw is copied, so the rider stays upright when the bird pitches or
            // rolls.
            root.rotation = Quaternion.Euler(0f, bird.transform.eulerAngles.y, 0f);
            Vector3 hipsOffset = _hips != null
                ? _hips.position - root.position : Vector3.up * FallbackHipsHeight;
            // Places the root so the hips land on the seat. With hips 1.1 m above the root and the
            // seat at y = 5, the root ends at y = 3.9.
            root.position = seat.position - hipsOffset;
            if (_local)
            {
                ApplyCameraBounce(rider, Time.deltaTime);
                // Publish the seated position and keep fall damage from building
                // up while riding.
                rider.serverPlayerPosition = root.localPosition;
                rider.ResetFallGravity();
            }
            // Hands follow the saddle grips once the root is in its final place.
            if (_pose.Live)
            {
                // Runs after the root is placed so the grips and hands are compared in their final
                // positions. The returned miss is in metres; LogReach reports it ×100 as
                // centimetres.
                float miss = _reach.Hold(bird.riderGripLeft, bird.riderGripRight,
                    bird.transform.rotation, _poseWeight);
                if (CrestfowlAI.DebugLogsEnabled && _poseWeight >= 1f) LogReach(miss);
            }
        }
        void LogReach(float miss)
        {
            // Keeps the worst miss since the last log. A log is written at most once per
            // ReachLogSeconds, and then the worst value is reset.
            _worstMiss = Mathf.Max(_worstMiss, miss);
            if (Time.time < _nextReachLogAt) return;
            bird.Dbg(string.Format(
                "Rider's hands: at most {0:0.0} cm off their grips in the last second; "
                + "lean {1:0.00} at {2:0.0} m/s.",
                _worstMiss * 100f, _poseLean, bird.PresentedSpeed));
            _worstMiss = 0f; _nextReachLogAt = Time.time + ReachLogSeconds;
        }
        void ApplyLocal(GameNetcodeStuff.PlayerControllerB rider)
        {
            // Stops any special trigger animation or emote before the saved state is read, so
            // those are not restored on dismount.
            rider.CancelSpecialTriggerAnimations();
            // No emote while riding.
            if (rider.performingEmote) rider.StopPerformingEmoteServerRpc();
            _savedInSpecialInteractAnimation = rider.inSpecialInteractAnimation;
            _savedDisableMoveInput = rider.disableMoveInput;
            _savedDisableLookInput = rider.disableLookInput;
            _savedDisableInteract = rider.disableInteract;
            _savedDisableSyncInAnimation = rider.disableSyncInAnimation;
            _savedSnapToServerPosition = rider.snapToServerPosition;
            _savedClampLooking = rider.clampLooking;
            _savedHorizontalClamp = rider.horizontalClamp;
            _savedMinVerticalClamp = rider.minVerticalClamp;
            _savedMaxVerticalClamp = rider.maxVerticalClamp;
            _savedArmsEnabled = rider.thisPlayerModelArms != null && rider.thisPlayerModelArms.enabled;
            if (rider.isCrouching) rider.Crouch(false);
            // Look starts straight ahead; RestoreLocal folds whatever horizontal offset builds up
            // into the body's yaw.
            rider.ladderCameraHorizontal = 0f;
            rider.horizontalClamp = HorizontalLookClamp;
            rider.maxVerticalClamp = LookUpClamp;
            rider.minVerticalClamp = LookDownClamp;
            // First-person arms are hidden while mounted.
            if (rider.thisPlayerModelArms != null) rider.thisPlayerModelArms.enabled = false;
            _headTrackApplied = false; _appliedHeadTrackPos = Vector3.zero;
            _bounceApplied = false; _appliedBouncePos = Vector3.zero; _appliedBounceRot = Quaternion.identity;
            _bouncePhase = 0f; _landDip = 0f; _smoothBouncePos = Vector3.zero;
            _smoothBounceEuler = Vector3.zero;
            // Applies the riding flags at once instead of waiting for the next LateUpdate.
            HoldLocal(rider);
            ShowControlTips();
        }
        void ApplyHeadTrackOffset(GameNetcodeStuff.PlayerControllerB rider)
        {
            if (rider == null || _head == null || rider.cameraContainerTransform == null) return;
            // Removing any earlier offsets first keeps a second call in the same frame from
            // stacking another delta.
            if (_headTrackApplied) ClearAppliedCameraOffsets(rider);
            Transform camera = rider.cameraContainerTransform;
            Transform root = rider.transform;
            // The gap from camera to head bone is split along the rider root's right, up and
            // forward axes. The helper turns it into a delta weighted by _poseWeight.
            Vector3 error = _head.position - camera.position;
            float right, up, forward;
            CrestfowlAirLogic.ComputeRiderHeadTrackDelta(
                Vector3.Dot(error, root.right), Vector3.Dot(error, root.up),
                Vector3.Dot(error, root.forward), _poseWeight,
                out right, out up, out forward);
            Vector3 worldDelta = root.right * right + root.up * up + root.forward * forward;
            // A negligible delta is not applied, and _headTrackApplied stays false, so there is
            // nothing to remove later.
            if (worldDelta.sqrMagnitude <= 1e-08f) return;
            Transform parent = camera.parent;
            // localPosition is in the parent's space, so the world-space delta is converted into
            // it first.
            Vector3 localDelta = parent != null ? parent.InverseTransformVector(worldDelta) : worldDelta;
            camera.localPosition += localDelta;
            _appliedHeadTrackPos = localDelta;
            _headTrackApplied = true;
        }

        // Removes the bounce and head-track offsets this component added to the
        // camera container.
        void ClearAppliedCameraOffsets(GameNetcodeStuff.PlayerControllerB rider)
        {
            Transform camera = rider != null ? rider.cameraContainerTransform : null;
            if (_bounceApplied)
            {
                if (camera != null)
                {
                    camera.localPosition -= _appliedBouncePos;
                    // The rotation was multiplied on the right, so its inverse is multiplied on
                    // the right to undo it.
                    camera.localRotation = camera.localRotation * Quaternion.Inverse(_appliedBounceRot);
                }
                _bounceApplied = false; _appliedBouncePos = Vector3.zero; _appliedBounceRot = Quaternion.identity;
            }
            if (_headTrackApplied)
            {
                if (camera != null) camera.localPosition -= _appliedHeadTrackPos;
                _headTrackApplied = false; _appliedHeadTrackPos = Vector3.zero;
            }
        }
        /// <summary>
        /// Removes only the bounce and leaves any head-track offset in place.
        /// </summary>
        void ClearAppliedCameraBounce(GameNetcodeStuff.PlayerControllerB rider)
        {
            if (!_bounceApplied) return;
            Transform camera = rider != null ? rider.cameraContainerTransform : null;
            if (camera != null)
            {
                camera.localPosition -= _appliedBouncePos;
                camera.localRotation = camera.localRotation * Quaternion.Inverse(_appliedBounceRot);
            }
            _bounceApplied = false; _appliedBouncePos = Vector3.zero; _appliedBounceRot = Quaternion.identity;
        }
        void ApplyCameraBounce(GameNetcodeStuff.PlayerControllerB rider, float dt)
        {
            if (rider.cameraContainerTransform == null || bird == null || dt <= 0f) return;
            // Uses full intensity when no config is loaded; zero or below switches the bounce off
            // and clears its smoothing state.
            float intensity = Plugin.ModConfig != null ? Plugin.ModConfig.RiderCameraBounce.Value : 1f;
            if (intensity <= 0f)
            {
                ClearAppliedCameraBounce(rider);
                _smoothBouncePos = Vector3.zero; _smoothBounceEuler = Vector3.zero;
                return;
            }
            float speed = bird.PresentedSpeed;
            // On the ground the frequency follows speed: at 5.75 m/s the ratio is 0.5 and the
            // frequency is 1.55 cycles per second. In the air it stays at 1.
            float speedRatio = Mathf.Clamp01(Mathf.Abs(speed) / 11.5f);
            float baseFrequency = bird.IsAirborne ? 1f : Mathf.Lerp(1.05f, 2.05f, speedRatio);
            _bouncePhase += dt * baseFrequency * 3.14159265f * 2f;
            // 314.159265 is 100π, which is 50 whole cycles, so the wrap keeps the phase bounded
            // without skipping through a cycle.
            if (_bouncePhase > 314.159265f) _bouncePhase -= 314.159265f;
            // The landing dip decays by 3 per second, so a full dip of 1 is gone after about a
            // third of a second.
            _landDip = Mathf.MoveTowards(_landDip, 0f, dt * 3f);
            float bobY, roll, sideX, pitchX;
            CrestfowlAirLogic.ComputeRideCameraBounce(
                _bouncePhase, speed, bird.PresentedTurn, bird.IsAirborne, bird.IsGliding,
                _landDip, intensity, out bobY, out sideX, out pitchX, out roll);
            const float responsiveness = 14f;
            // Frame-rate-independent smoothing. At dt = 1/60 the response is about 0.21, so the
            // offset covers about 21% of the remaining gap each frame.
            float response = 1f - Mathf.Exp(-responsiveness * dt);
            _smoothBouncePos = Vector3.Lerp(_smoothBouncePos,
                new Vector3(sideX, bobY, 0f), response);
            _smoothBounceEuler = Vector3.Lerp(_smoothBounceEuler,
                new Vector3(pitchX, 0f, roll), response);
            Transform camera = rider.cameraContainerTransform;
            Transform root = rider.transform;
            Transform cameraParent = camera.parent;
            // The bounce only shifts sideways and vertically along the rider root's axes, never
            // forward.
            Vector3 localPositionDelta = root.right * _smoothBouncePos.x + root.up * _smoothBouncePos.y;
            Vector3 cameraLocalPositionDelta = cameraParent != null
                ? cameraParent.InverseTransformVector(localPositionDelta) : localPositionDelta;
            Quaternion cameraLocalRotationDelta = Quaternion.Euler(_smoothBounceEuler);
            camera.localPosition += cameraLocalPositionDelta;
            camera.localRotation = camera.localRotation * cameraLocalRotationDelta;
            // These exact deltas are stored so ClearAppliedCameraOffsets can subtract them next
            // frame.
            _appliedBouncePos = cameraLocalPositionDelta; _appliedBounceRot = cameraLocalRotationDelta;
            _bounceApplied = true;
            // A visor that is not under the camera container is moved along with
            // its target point so it stays in front of the bouncing view.
            if (rider.localVisor != null && !rider.localVisor.IsChildOf(camera))
            {
                Transform visorTarget = rider.localVisorTargetPoint != null ? rider.localVisorTargetPoint
                    : rider.gameplayCamera != null ? rider.gameplayCamera.transform : null;
                if (visorTarget != null) rider.localVisor.SetPositionAndRotation(visorTarget.position, visorTarget.rotation);
            }
        }
        /// <summary>
        /// Called from ApplyLocal and from every LateUpdate of the local rider. Look input stays
        /// enabled, and clampLooking makes the seat's look limits take effect.
        /// </summary>
        static void HoldLocal(GameNetcodeStuff.PlayerControllerB rider)
        {
            rider.inSpecialInteractAnimation = true;
            rider.disableMoveInput = true; rider.disableLookInput = false;
            rider.disableInteract = true; rider.disableSyncInAnimation = true;
            rider.snapToServerPosition = false;
            rider.clampLooking = true;
        }
        void RestoreLocal(GameNetcodeStuff.PlayerControllerB rider)
        {
            // While an enemy animation holds the player, its special-interact state is left set.
            if (rider.inAnimationWithEnemy == null) rider.inSpecialInteractAnimation = _savedInSpecialInteractAnimation;
            rider.disableMoveInput = _savedDisableMoveInput; rider.disableLookInput = _savedDisableLookInput;
            rider.disableInteract = _savedDisableInteract; rider.disableSyncInAnimation = _savedDisableSyncInAnimation;
            rider.snapToServerPosition = _savedSnapToServerPosition;
            rider.clampLooking = _savedClampLooking;
            rider.horizontalClamp = _savedHorizontalClamp;
            rider.minVerticalClamp = _savedMinVerticalClamp;
            rider.maxVerticalClamp = _savedMaxVerticalClamp;
            // Take the camera offsets applied while riding back off.
            ClearAppliedCameraOffsets(rider);
            _landDip = 0f;
            _smoothBouncePos = Vector3.zero;
            _smoothBounceEuler = Vector3.zero;
            if (!rider.isPlayerDead)
            {
                // Fold the horizontal look offset into the body's yaw.
                rider.transform.Rotate(0f, rider.ladderCameraHorizontal, 0f);
                // Clear the camera's local yaw.
                if (rider.gameplayCamera != null)
                {
                    Vector3 cameraLocal = rider.gameplayCamera.transform.localEulerAngles;
                    // Only the camera's local yaw is zeroed; pitch and roll are kept.
                    rider.gameplayCamera.transform.localEulerAngles = new Vector3(cameraLocal.x, 0f, cameraLocal.z);
                }
                if (rider.thisPlayerModelArms != null) rider.thisPlayerModelArms.enabled = _savedArmsEnabled;
                // Toggle the character controller so it picks up the new position.
                if (rider.thisController != null && rider.thisController.enabled)
                {
                    rider.thisController.enabled = false;
                    // Disabling and re-enabling the controller makes it pick up the dismount
                    // position set on the transform.
                    rider.thisController.enabled = true;
                }
            }
            rider.ladderCameraHorizontal = 0f;
            // Publishes the final dismount position and clears accumulated fall speed so landing
            // from the saddle deals no damage.
            rider.serverPlayerPosition = rider.transform.localPosition;
            rider.ResetFallGravity();
            ClearControlTips(rider);
        }

        static void ShowControlTips()
        {
            // Does nothing when no HUD exists. Otherwise it replaces the current tips with the
            // riding controls.
            HUDManager hud = HUDManager.Instance;
            if (hud == null) return;
            hud.ClearControlTips();
            // Key labels are looked up by action name.
            hud.ChangeControlTipMultiple(new[] {
                "Dismount : [" + LocalActionLabel.Of("Interact") + "]",
                "Gallop : [" + LocalActionLabel.Of("Sprint") + "]",
                "Jump / Glide : [" + LocalActionLabel.Of("Jump") + "]",
            });
        }

        static void ClearControlTips(GameNetcodeStuff.PlayerControllerB rider)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null) return;
            hud.ClearControlTips();
            // The item held through the ride gets its own tips back.
            if (!rider.isPlayerDead && rider.currentlyHeldObjectServer != null)
                rider.currentlyHeldObjectServer.SetControlTipsForItem();
        }
    }
}
