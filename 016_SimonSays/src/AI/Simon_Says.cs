/*
 * Turns a creature's head bone toward a look target given by its SimonSaysAI component, and opens
 * its jaw in time with the loudness of its voice audio, layered over the animated pose. Each
 * frame, Update undoes last frame's procedural offsets. LateUpdate then measures yaw and pitch
 * from the animated head direction to the target, passes them through SimonHeadLookLogic for
 * fading, clamping and rate limiting, rotates the head, and then rotates the jaw.
 * SimonHeadLookLogic is static math with no Unity state. OnDisable restores the pose and zeroes
 * all smoothed state, so re-enabling starts from rest.
 */
using System;
using UnityEngine;

namespace SimonSays.AI
{
    [DisallowMultipleComponent]
    public sealed class SimonHeadLook : MonoBehaviour
    {
        /// <summary>
        /// Squared length below which a direction is treated as degenerate, that is, shorter than
        /// 0.01 units.
        /// </summary>
        private const float MinSqrMagnitude = 0.0001f;
        private const float MaxProceduralJawDegrees = 18f;
        private const float JawSmoothSpeed = 24f;
        private SimonSaysAI? _ai;
        private Transform? _head;
        private Transform? _jaw;
        /// <summary>
        /// Head-local direction matching the root's forward at Awake, so later frames read the
        /// head's animated facing.
        /// </summary>
        private Vector3 _headLocalForward;
        /// <summary>
        /// Pre-offset local rotations, only meaningful while the matching applied flag is set.
        /// </summary>
        private Quaternion _animatedHeadLocalRotation;
        private Quaternion _animatedJawLocalRotation;
        private bool _headPoseApplied;
        private bool _jawPoseApplied;
        private float _yaw;
        private float _pitch;
        /// <summary>
        /// Targets keep their last valid solve when the target is lost, while the falling weight
        /// eases the head back to zero.
        /// </summary>
        private float _targetYaw;
        private float _targetPitch;
        private float _weight;
        private float _jawOpenDegrees;
        /// <summary>
        /// Reused buffer for GetOutputData, so sampling allocates nothing per frame.
        /// </summary>
        private readonly float[] _audioSamples = new float[512];

        private void Awake()
        {
            _ai = GetComponent<SimonSaysAI>();
            // Depth-first search that returns the first transform whose name matches exactly,
            // including the root.
            _head = FindChildByName(transform, "head");
            if (_head == null)
            {
                Plugin.Log.LogWarning("[SimonSays] Head look disabled: prefab has no 'head' bone.");
                // Disabling stops Update and LateUpdate for this component.
                enabled = false;
                return;
            }
            _jaw = FindChildByName(_head, "jaw");
            _headLocalForward = _head.InverseTransformDirection(transform.forward);
        }

        // Restoring the animated head/jaw before the animator samples this frame's
        // pose keeps procedural look from feeding back into the animator's
        // transform hierarchy on consecutive frames.
        private void Update() => RestoreAnimatedPose();

        private void LateUpdate()
        {
            if (_ai == null || _head == null) return;

            var target = _ai.HeadLookTarget;
            var dt = Time.deltaTime;
            // Weight ramps linearly toward 1 with a target and toward 0 without one, over
            // FadeSeconds.
            _weight = SimonHeadLookLogic.StepWeight(_weight, target != null, dt);

            var up = _ai.transform.up;
            var headForward = _head.TransformDirection(_headLocalForward);
            // Flattened onto the plane perpendicular to the AI's up axis; a head pointing straight
            // up or down has no usable yaw reference.
            var animatedFlat = Vector3.ProjectOnPlane(headForward, up);
            var hasAnimatedDir = animatedFlat.sqrMagnitude >= MinSqrMagnitude;

            if (target != null && hasAnimatedDir)
            {
                var toTarget = target.position - _head.position;
                var desiredFlat = Vector3.ProjectOnPlane(toTarget, up);
                if (toTarget.sqrMagnitude >= MinSqrMagnitude && desiredFlat.sqrMagnitude >= MinSqrMagnitude)
                {
                    _targetYaw = Vector3.SignedAngle(animatedFlat, desiredFlat, up);
                    var animatedElevation = Vector3.Angle(headForward, up);
                    var desiredElevation = Vector3.Angle(toTarget, up);
                    // Elevations are measured from up, so a level head (90) and a target 30
                    // degrees above horizontal (60) give a pitch of +30, which clamps to 25.
                    _targetPitch = animatedElevation - desiredElevation;
                }
            }

            SimonHeadLookLogic.StepAppliedAngles(
                ref _yaw,
                ref _pitch,
                _targetYaw,
                _targetPitch,
                _weight,
                dt);

            // Pitch axis must be horizontal; the head bone forward could shift before the solve.
            var pitchAxis = hasAnimatedDir
                ? Vector3.Cross(up, animatedFlat).normalized
                : Vector3.Cross(up, _ai.transform.forward).normalized;
            // With zero offsets nothing is captured, so the next restore leaves the animator's
            // pose alone.
            if (_yaw != 0f || _pitch != 0f)
            {
                // Negative pitch about the horizontal right-pointing axis tilts the head upward in
                // Unity's left-handed rotation, and pre-multiplying applies both turns in world
                // space.
                var lookRot = Quaternion.AngleAxis(_yaw, up) * Quaternion.AngleAxis(-_pitch, pitchAxis);
                // The local rotation is captured before the write so that Update can undo exactly
                // this frame's offset.
                _animatedHeadLocalRotation = _head.localRotation;
                _headPoseApplied = true;
                _head.rotation = lookRot * _head.rotation;
            }

            ApplyProceduralJawTalk(dt);
        }

        private void ApplyProceduralJawTalk(float delta)
        {
            if (_jaw == null || _ai == null || delta <= 0f) return;

            var voiceLevel = 0f;
            var source = _ai.VoiceSource;
            // The procedural jaw is skipped while the animator's own talking clip drives the jaw,
            // so the jaw does not move twice.
            if (source != null && source.isPlaying && !_ai.IsAnimatorRunningTalkingClip)
            {
                var rms = SampleVoiceRms(source);
                // An RMS of 0.012 or less gives 0, 0.152 gives 1, and 0.082 gives 0.5, which is a
                // 9 degree target.
                voiceLevel = Mathf.Clamp01((rms - 0.012f) / 0.14f);
            }

            var targetOpen = voiceLevel * MaxProceduralJawDegrees;
            // Frame-rate independent smoothing: at 60 fps each frame closes about 33% of the
            // remaining gap.
            _jawOpenDegrees = Mathf.Lerp(_jawOpenDegrees, targetOpen, 1f - Mathf.Exp(-JawSmoothSpeed * delta));
            // Snapping tiny openings to zero avoids capturing and rewriting the jaw pose for
            // invisible motion.
            if (_jawOpenDegrees < 0.15f)
            {
                _jawOpenDegrees = 0f;
                return;
            }

            var up = _ai.transform.up;
            // Read after the head rotation so that the jaw hinges about the head's current
            // sideways axis.
            var headForwardAfterLook = _head!.TransformDirection(_headLocalForward);
            var axis = Vector3.Cross(up, headForwardAfterLook);
            if (axis.sqrMagnitude < MinSqrMagnitude) axis = _ai.transform.right;
            else axis.Normalize();

            _animatedJawLocalRotation = _jaw.localRotation;
            _jawPoseApplied = true;
            _jaw.rotation = Quaternion.AngleAxis(_jawOpenDegrees, axis) * _jaw.rotation;
        }

        private float SampleVoiceRms(AudioSource source)
        {
            try
            {
                // Reads channel 0; any exception is treated as silence.
                source.GetOutputData(_audioSamples, 0);
                var sum = 0f;
                for (var i = 0; i < _audioSamples.Length; i++)
                {
                    var sample = _audioSamples[i];
                    sum += sample * sample;
                }
                return Mathf.Sqrt(sum / _audioSamples.Length);
            }
            catch
            {
                return 0f;
            }
        }

        private void OnDisable()
        {
            // Restore runs before the state is zeroed, so the bones return to their animated
            // rotations.
            RestoreAnimatedPose();
            _yaw = 0f;
            _pitch = 0f;
            _targetYaw = 0f;
            _targetPitch = 0f;
            _weight = 0f;
            _jawOpenDegrees = 0f;
        }

        private void RestoreAnimatedPose()
        {
            if (_headPoseApplied && _head != null)
                _head.localRotation = _animatedHeadLocalRotation;
            if (_jawPoseApplied && _jaw != null)
                _jaw.localRotation = _animatedJawLocalRotation;
            _headPoseApplied = false;
            _jawPoseApplied = false;
        }

        private static Transform? FindChildByName(Transform root, string name)
        {
            if (root.name == name) return root;
            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindChildByName(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }

    internal static class SimonHeadLookLogic
    {
        /// <summary>
        /// Limits in degrees; positive pitch looks up.
        /// </summary>
        internal const float MaxYaw = 75f;
        internal const float MaxPitchDown = 35f;
        internal const float MaxPitchUp = 25f;
        /// <summary>At most this many yaw/pitch degrees apply per second regardless of frame rate.</summary>
        internal const float DegreesPerSecond = 120f;
        internal const float FadeSeconds = 0.25f;

        internal static float ClampYaw(float yaw) => Math.Max(-MaxYaw, Math.Min(MaxYaw, yaw));

        internal static float ClampPitch(float pitch) => Math.Max(-MaxPitchDown, Math.Min(MaxPitchUp, pitch));

        internal static void StepAppliedAngles(
            ref float yaw,
            ref float pitch,
            float targetYaw,
            float targetPitch,
            float weight,
            float deltaTime)
        {
            // The eased weight scales both goals, so losing the target pulls the angles back
            // toward zero.
            var applied = AppliedWeight(weight);
            var yawGoal = ClampYaw(targetYaw) * applied;
            var pitchGoal = ClampPitch(targetPitch) * applied;

            var dy = yawGoal - yaw;
            var dp = pitchGoal - pitch;
            // Squared distance in combined yaw-pitch space, so diagonal motion is capped as a
            // whole rather than per axis.
            var distance = dy * dy + dp * dp;
            var maxDelta = DegreesPerSecond * Math.Max(0f, deltaTime);
            if (distance <= maxDelta * maxDelta)
            {
                yaw = yawGoal;
                pitch = pitchGoal;
                return;
            }

            // Moves exactly maxDelta along a straight line: dy 30 and dp 40 give distance 50, and
            // with maxDelta 2 (60 fps) the fraction is 0.04, so yaw moves 1.2 and pitch moves 1.6.
            var fraction = (float)(maxDelta / Math.Sqrt(distance));
            yaw += dy * fraction;
            pitch += dp * fraction;
        }

        internal static float StepWeight(float current, bool hasTarget, float deltaTime)
        {
            current = Math.Max(0f, Math.Min(1f, current));
            // The clamp repairs out-of-range input before stepping; a negative deltaTime is
            // treated as zero.
            return MoveTowards(current, hasTarget ? 1f : 0f, Math.Max(0f, deltaTime) / FadeSeconds);
        }

        internal static float AppliedWeight(float weight)
        {
            weight = Math.Max(0f, Math.Min(1f, weight));
            // Smoothstep 3w² - 2w³ eases both ends: 0.25 maps to 0.15625, and 0.5 maps to 0.5.
            return weight * weight * (3f - 2f * weight);
        }

        private static float MoveTowards(float current, float target, float maxDelta)
        {
            var delta = target - current;
            // Snaps to the target when it is within reach, so the value never overshoots.
            return Math.Abs(delta) <= maxDelta ? target : current + Math.Sign(delta) * maxDelta;
        }
    }
}
