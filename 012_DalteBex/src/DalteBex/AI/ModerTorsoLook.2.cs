using UnityEngine;

namespace DalteBex.AI
{
    /// <summary>Bends the torso toward the locked target by splitting the gaze rotation across three spine bones.</summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(-1100)]
    public sealed class ModerTorsoLook : MonoBehaviour
    {
        /// <summary>
        /// Squared-length floor below which a flattened direction is treated as having no heading.
        /// </summary>
        private const float MinSqrMagnitude = 0.0001f;
        // How many passes the solve takes at turning the eye onto the target.
        private const int SolveIterations = 3;

        [SerializeField] private Transform torsoSpine1;
        [SerializeField] private Transform torsoSpine2;
        [SerializeField] private Transform torsoSpine3;
        [SerializeField] private Transform eye;
        // When set, its length times the lowering of the stare-down.
        [SerializeField] private AnimationClip stareDownClip;

        private ModerAI _ai;
        /// <summary>
        /// Fade weight for the whole look, stepped each frame toward on or off by ModerLookLogic.
        /// </summary>
        private float _weight;
        /// <summary>
        /// Yaw and pitch in degrees, kept across frames so the capped turn speed can chase the
        /// solved angles.
        /// </summary>
        private float _yaw;
        private float _pitch;

        private void Awake()
        {
            _ai = GetComponentInParent<ModerAI>();
        }

        /// <summary>
        /// Runs in LateUpdate so the bend is applied on top of the pose the animator wrote this
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_ai == null)
                return;

            // Fall back to the AI's own references when none are assigned here.
            Transform spine3 = torsoSpine3 != null ? torsoSpine3 : _ai.TorsoSpine3;
            Transform aim = eye != null ? eye : _ai.eye;
            if (spine3 == null || aim == null)
                return;

            // One rotation is split across three bones, so no single bone twists on its own.
            // Spine3 takes its own share plus whatever a missing smaller bone would have
            // carried, so the shares always sum to one.
            float share1 = torsoSpine1 != null ? 0.25f : 0f;
            float share2 = torsoSpine2 != null ? 0.35f : 0f;
            // With every bone present this is 0.4; with spine1 missing it is 0.65; with both
            // missing it is 1.
            float share3 = 0.4f + (0.25f - share1) + (0.35f - share2);
            Transform target = _ai.LookTarget;
            float delta = Time.deltaTime;

            float lowerSeconds = stareDownClip != null && stareDownClip.length > 0f
                ? stareDownClip.length
                : ModerAI.StareDownSeconds;
            float lowerFraction = ModerLookLogic.LowerFraction(
                Time.time, _ai.StareLowerStart, lowerSeconds);
            _weight = ModerLookLogic.StepWeight(
                _weight, target != null, lowerFraction, delta);

            Transform body = _ai.transform;
            Vector3 up = body.up;
            Vector3 gaze = aim.forward;
            Vector3 gazeFlat = Vector3.ProjectOnPlane(gaze, up);
            // A gaze pointing straight along up has no flat heading, so yaw cannot be measured and
            // the solve is skipped.
            bool gazeFlatOk = gazeFlat.sqrMagnitude >= MinSqrMagnitude;

            float solvedYaw;
            float solvedPitch;
            if (target != null && gazeFlatOk && TrySolve(
                    target.position, spine3, aim, up, gaze, gazeFlat, share1, share2, share3,
                    out solvedYaw, out solvedPitch))
            {
                // The turn speed is capped so the pose follows the target as one continuous slow turn.
                const float maxTurnSpeed = 90f;
                // At 90 degrees per second and 0.02 seconds per frame, each angle moves at most
                // 1.8 degrees this frame.
                float step = maxTurnSpeed * delta;
                _yaw = Mathf.MoveTowards(_yaw, solvedYaw, step);
                _pitch = Mathf.MoveTowards(_pitch, solvedPitch, step);
            }

            // Once fully faded out the angles are zeroed, so the next fade-in starts from a
            // straight torso.
            if (_weight <= 0f)
            {
                _yaw = 0f;
                _pitch = 0f;
                return;
            }

            // When the gaze has no flat heading, the body's forward supplies the pitch axis
            // instead.
            Vector3 right = gazeFlatOk
                ? Vector3.Cross(up, gazeFlat).normalized
                : Vector3.Cross(up, Vector3.ProjectOnPlane(body.forward, up)).normalized;

            // The fade scales the angles rather than blending the rotations.
            float applied = ModerLookLogic.AppliedWeight(_weight);
            Quaternion look = Look(_yaw * applied, _pitch * applied, up, right);

            // Each rotation is applied on top of the animated pose, in world space, before the
            // child bone below it.
            if (share1 > 0f)
                torsoSpine1.rotation = Share(look, share1) * torsoSpine1.rotation;
            if (share2 > 0f)
                torsoSpine2.rotation = Share(look, share2) * torsoSpine2.rotation;
            // Spine3 always turns, since its share covers any missing bones.
            spine3.rotation = Share(look, share3) * spine3.rotation;
        }

        /// <summary>
        /// Finds the clamped yaw and pitch that turn the eye toward the target.
        /// </summary>
        private bool TrySolve(
            Vector3 targetPosition, Transform spine3, Transform aim,
            Vector3 up, Vector3 gaze, Vector3 gazeFlat,
            float share1, float share2, float share3,
            out float yaw, out float pitch)
        {
            Vector3 right = Vector3.Cross(up, gazeFlat).normalized;
            // A missing bone's pivot is never read, because its share of zero skips it in
            // TurnedEye.
            Vector3 pivot1 = share1 > 0f ? torsoSpine1.position : Vector3.zero;
            Vector3 pivot2 = share2 > 0f ? torsoSpine2.position : Vector3.zero;
            Vector3 pivot3 = spine3.position;
            Vector3 eyePosition = aim.position;

            // Pitch is the gaze's elevation change.
            float gazeElevation = Elevation(gaze, up);

            // Each pass aims from the eye's position under the last one, since turning about
            // the spine pivots also moves the eye.
            Vector3 solved = eyePosition;
            yaw = 0f;
            pitch = 0f;
            for (int pass = 0; pass < SolveIterations; pass++)
            {
                Vector3 toTarget = targetPosition - solved;
                Vector3 toTargetFlat = Vector3.ProjectOnPlane(toTarget, up);
                // A target at the eye, or straight above or below it, gives no heading to turn
                // toward, so no solve.
                if (toTarget.sqrMagnitude < MinSqrMagnitude || toTargetFlat.sqrMagnitude < MinSqrMagnitude)
                    return false;

                // Yaw is limited to 112.5 degrees either way and pitch to 80 down and 20 up,
                // relative to the current gaze.
                yaw = Mathf.Clamp(Vector3.SignedAngle(gazeFlat, toTargetFlat, up), -112.5f, 112.5f);
                pitch = Mathf.Clamp(Elevation(toTarget, up) - gazeElevation, -80f, 20f);

                // The last pass has no later pass to use a moved eye, so it skips the cost of
                // turning it.
                if (pass + 1 < SolveIterations)
                    solved = TurnedEye(Look(yaw, pitch, up, right), pivot1, share1, pivot2, share2, pivot3, share3, eyePosition);
            }

            return true;
        }

        private static Quaternion Look(float yaw, float pitch, Vector3 up, Vector3 right)
        {
            // Pitch turns about right first, then yaw about up; a positive pitch raises the gaze.
            return Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(-pitch, right);
        }

        /// <summary>
        /// Turns the eye about three pivots, each by its share of the look and carrying the parts above it.
        /// </summary>
        private static Vector3 TurnedEye(
            Quaternion look, Vector3 pivot1, float share1, Vector3 pivot2, float share2,
            Vector3 pivot3, float share3, Vector3 eyePosition)
        {
            // Lower pivots turn first and carry every higher pivot and the eye with them, matching
            // the bone hierarchy.
            if (share1 > 0f)
            {
                Quaternion turn1 = Share(look, share1);
                pivot2 = TurnAbout(pivot2, pivot1, turn1);
                pivot3 = TurnAbout(pivot3, pivot1, turn1);
                eyePosition = TurnAbout(eyePosition, pivot1, turn1);
            }

            if (share2 > 0f)
            {
                Quaternion turn2 = Share(look, share2);
                pivot3 = TurnAbout(pivot3, pivot2, turn2);
                eyePosition = TurnAbout(eyePosition, pivot2, turn2);
            }

            return TurnAbout(eyePosition, pivot3, Share(look, share3));
        }

        private static Quaternion Share(Quaternion look, float share)
        {
            // Unclamped slerp from identity gives that fraction of the look, e.g. a share of 0.4
            // of 50 degrees is 20.
            return Quaternion.SlerpUnclamped(Quaternion.identity, look, share);
        }

        private static Vector3 TurnAbout(Vector3 point, Vector3 pivot, Quaternion turn)
        {
            return pivot + turn * (point - pivot);
        }

        private static float Elevation(Vector3 direction, Vector3 up)
        {
            // Degrees above the plane normal to up: 0 for flat, 90 straight up, -90 straight down.
            return 90f - Vector3.Angle(direction, up);
        }
    }
}
