/*
 * Turns the head bone toward the AI's HeadLookTarget on top of animation. Each frame, Update first
 * restores the local rotation saved before the last offset. LateUpdate then measures yaw and pitch
 * from the head's current facing to the target, lets SimonHeadLookLogic fade and rate-limit them,
 * and applies the result as a world-space rotation. Saving and restoring around each offset keeps
 * offsets from piling up on frames where nothing else rewrites the bone.
 */
using UnityEngine;

namespace SimonSays.AI;

// Adds authored head motion in LateUpdate after Animator and AnimationState
// writers have finished. The stored pose is whatever survived to that point.
[DisallowMultipleComponent]
public sealed class SimonHeadLook : MonoBehaviour
{
    private const float MinSqrMagnitude = 0.0001f;

    private SimonSaysAI? _ai;
    private Transform? _head;
    private Vector3 _headLocalForward;
    private Quaternion _animatedLocalRotation;
    private bool _poseApplied;
    private float _yaw;
    private float _pitch;
    private float _targetYaw;
    private float _targetPitch;
    private float _weight;

    private void Awake()
    {
        _ai = GetComponent<SimonSaysAI>();
        _head = FindHead(transform);
        if (_head == null)
        {
            Plugin.Log.LogWarning("[SimonSays] Head look disabled: prefab has no 'head' bone.");
            enabled = false;
            return;
        }
        // Records which head-local direction matched the body's forward at Awake. That direction
        // is then used as the head's facing whatever the bone's own axes are.
        _headLocalForward = _head.InverseTransformDirection(transform.forward);
    }

    private void Update() => RestoreAnimatedPose();

    private void LateUpdate()
    {
        if (_ai == null || _head == null)
        {
            return;
        }

        var target = _ai.HeadLookTarget;
        var deltaTime = Time.deltaTime;
        // Weight fades even when no new angles are measured, so losing the target eases the head
        // back toward zero.
        _weight = SimonHeadLookLogic.StepWeight(_weight, target != null, deltaTime);

        var up = _ai.transform.up;
        var currentForward = _head.TransformDirection(_headLocalForward);
        var currentPlaneForward = Vector3.ProjectOnPlane(currentForward, up);
        // If the head faces along up, yaw is undefined. The previous target angles are kept, and
        // the pitch axis falls back to the body's forward.
        var validFacing = currentPlaneForward.sqrMagnitude >= MinSqrMagnitude;

        if (target != null && validFacing)
        {
            var targetVector = target.position - _head.position;
            var targetPlaneVector = Vector3.ProjectOnPlane(targetVector, up);
            if (targetVector.sqrMagnitude >= MinSqrMagnitude && targetPlaneVector.sqrMagnitude >= MinSqrMagnitude)
            {
                _targetYaw = Vector3.SignedAngle(currentPlaneForward, targetPlaneVector, up);
                // Positive means up. A level head and a target 30° above the horizon give 90 - 60
                // = 30.
                _targetPitch = Vector3.Angle(currentForward, up) - Vector3.Angle(targetVector, up);
            }
        }

        SimonHeadLookLogic.StepAppliedAngles(ref _yaw, ref _pitch, _targetYaw, _targetPitch, _weight, deltaTime);
        // With zero offset nothing is applied, so _poseApplied stays false and the next Update
        // restores nothing.
        if (_yaw == 0f && _pitch == 0f)
        {
            return;
        }

        var yawAxis = up;
        var pitchAxis = validFacing
            ? Vector3.Cross(up, currentPlaneForward).normalized
            : Vector3.Cross(up, _ai.transform.forward).normalized;
        var worldRotation = Quaternion.AngleAxis(_yaw, yawAxis) * Quaternion.AngleAxis(-_pitch, pitchAxis);

        // Saves the animated pose before offsetting, so the next Update undoes exactly this
        // frame's addition.
        _animatedLocalRotation = _head.localRotation;
        _poseApplied = true;
        _head.rotation = worldRotation * _head.rotation;
    }

    private void OnDisable()
    {
        RestoreAnimatedPose();
        // Clears angles, targets and weight, so a re-enabled component starts from the animated
        // pose.
        _yaw = _pitch = 0f;
        _targetYaw = _targetPitch = 0f;
        _weight = 0f;
    }

    private void RestoreAnimatedPose()
    {
        if (_poseApplied && _head != null)
        {
            _head.localRotation = _animatedLocalRotation;
        }
        _poseApplied = false;
    }

    /// <summary>
    /// Depth-first search for the first transform named 'head', including the root itself.
    /// </summary>
    private static Transform? FindHead(Transform root)
    {
        if (root.name == "head")
        {
            return root;
        }
        for (var i = 0; i < root.childCount; i++)
        {
            var found = FindHead(root.GetChild(i));
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
