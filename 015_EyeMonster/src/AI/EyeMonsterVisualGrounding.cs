/*
 * Drives the local pose of the visual child. While the body is alive and visible, it samples floor
 * heights at most every 0.05 s and passes them to EyeGroundConform.Solve for pitch, roll and
 * target lift, then eases the current lift and tilt toward those targets and adds a small movement
 * jitter from EyeLocomotion. The first successful sample snaps straight to the targets.
 * RestoreBasePose clears all state and puts back the local pose captured at construction.
 */
using UnityEngine;

namespace EyeMonster.AI;

/// <summary>
/// Lifts the eye body so its feet rest on the floor and tilts it to the ground's slope.
/// Five downward probes (centre, front, back, left and right) are sampled every 50 ms;
/// lift and tilt are damped toward the solved targets. A dead body is posed once and
/// then left alone.
/// </summary>
internal sealed class EyeMonsterVisualGrounding
{
    private readonly Transform _root;
    private readonly Transform _visualRoot;
    private readonly Renderer _body;
    /// <summary>
    /// The rest pose is captured once; Apply always offsets from it rather than from the current
    /// pose.
    /// </summary>
    private readonly Vector3 _basePosition;
    private readonly Quaternion _baseRotation;
    /// <summary>
    /// Spreads jitter phases across instances. For example, id 1 gives 0.618034 × 2π ≈ 3.88 rad,
    /// and id 2 gives frac(1.236068) = 0.236068 × 2π ≈ 1.48 rad.
    /// </summary>
    private readonly float _phaseSeed;

    /// <summary>
    /// Static buffer shared by all instances; each probe considers at most 8 hits.
    /// </summary>
    private static readonly RaycastHit[] ProbeHits = new RaycastHit[8];
    private float _nextProbeTime;
    private float _targetLift;
    private float _lift;
    private float _jitterWeight;
    /// <summary>
    /// Stays false until a sample succeeds. Until then, lift and tilt remain at zero and identity.
    /// </summary>
    private bool _seeded;
    private bool _corpsePosed;
    private Quaternion _targetTilt = Quaternion.identity;
    private Quaternion _tilt = Quaternion.identity;

    public EyeMonsterVisualGrounding(Transform root, Transform visualRoot, Renderer body, int instanceId)
    {
        _root = root;
        _visualRoot = visualRoot;
        _body = body;
        _basePosition = visualRoot.localPosition;
        _baseRotation = visualRoot.localRotation;
        _phaseSeed = Mathf.Repeat(instanceId * 0.618034f, 1f) * 2f * Mathf.PI;
    }

    public void Tick(bool alive, bool moving, float deltaTime)
    {
        if (_visualRoot == null || _root == null)
        {
            return;
        }

        if (!alive)
        {
            // Pose the corpse on the floor once, without jitter.
            if (_corpsePosed)
            {
                return;
            }

            _corpsePosed = true;
            _jitterWeight = 0f;
            // An already seeded body keeps its current lift and tilt. Otherwise one sample is
            // tried. If that fails, the corpse stays at zero lift, and _corpsePosed prevents a
            // retry.
            if (!_seeded && Sample())
            {
                Snap();
            }

            Apply(0f, 0f, 0f);
            return;
        }

        // A null _body skips this check, so probing continues.
        if (_body != null && !_body.isVisible)
        {
            // Off screen: hold the last pose rather than probing for an unseen body.
            return;
        }

        // The probe time advances only when sampling succeeds, so a failed sample is retried on
        // the next frame.
        if (Time.time >= _nextProbeTime && Sample())
        {
            _nextProbeTime = Time.time + 0.05f;
            if (!_seeded)
            {
                Snap();
            }
        }

        if (_seeded)
        {
            // Lift moves at up to 2 m/s, about 0.033 m per frame at 60 fps. Tilt eases
            // exponentially: at 60 fps it closes 1 − e^−0.1 ≈ 9.5% of the remaining gap each
            // frame.
            _lift = Mathf.MoveTowards(_lift, _targetLift, 2f * deltaTime);
            _tilt = Quaternion.Slerp(_tilt, _targetTilt, 1f - Mathf.Exp(-6f * deltaTime));
        }

        _jitterWeight = EyeLocomotion.StepJitterWeight(_jitterWeight, moving, deltaTime);
        EyeLocomotion.JitterOffset(Time.time, _phaseSeed, 0.01f * _jitterWeight,
            out var jitterX, out var jitterY, out var jitterZ);
        Apply(jitterX, jitterY, jitterZ);
    }

    /// <summary>
    /// Also clears _corpsePosed and _nextProbeTime, so a revived body probes on its next Tick and a
    /// later death poses it again.
    /// </summary>
    public void RestoreBasePose()
    {
        _lift = 0f;
        _targetLift = 0f;
        _tilt = Quaternion.identity;
        _targetTilt = Quaternion.identity;
        _jitterWeight = 0f;
        _seeded = false;
        _corpsePosed = false;
        _nextProbeTime = 0f;
        if (_visualRoot == null)
        {
            return;
        }

        _visualRoot.localPosition = _basePosition;
        _visualRoot.localRotation = _baseRotation;
    }

    private void Snap()
    {
        _seeded = true;
        _lift = _targetLift;
        _tilt = _targetTilt;
    }

    private void Apply(float jitterX, float jitterY, float jitterZ)
    {
        // The body always sits 0.03 below the solved lift.
        _visualRoot.localPosition = _basePosition + new Vector3(
            jitterX,
            _lift - 0.03f + jitterY,
            jitterZ);
        _visualRoot.localRotation = _baseRotation * _tilt;
    }

    // Five probes 0.6 m apart: centre, front, back, left and right of the flattened
    // forward direction.
    private bool Sample()
    {
        var round = StartOfRound.Instance;
        if (round == null)
        {
            return false;
        }

        // Flattening fails when the root faces straight up or down, because no horizontal forward
        // is left.
        var forward = _root.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        forward.Normalize();
        var forwardOffset = forward * 0.6f;
        // This is forward rotated 90° about y: forward (0,0,1) gives (1,0,0). So +sideOffset is
        // the right side and −sideOffset the left.
        var sideOffset = new Vector3(forward.z, 0f, -forward.x) * 0.6f;
        // The walkable-surface mask is used when non-zero; otherwise the general room mask is.
        var mask = round.walkableSurfacesMask != 0 ? round.walkableSurfacesMask : round.collidersAndRoomMaskAndDefault;
        var origin = _root.position;

        var centreHit = Probe(origin, mask, out var centreY);
        var frontHit = Probe(origin + forwardOffset, mask, out var frontY);
        var backHit = Probe(origin - forwardOffset, mask, out var backY);
        var leftHit = Probe(origin - sideOffset, mask, out var leftY);
        var rightHit = Probe(origin + sideOffset, mask, out var rightY);

        EyeGroundConform.Solve(
            frontHit, frontY,
            backHit, backY,
            leftHit, leftY,
            rightHit, rightY,
            centreHit, centreY,
            origin.y,
            out var pitch, out var roll, out _targetLift);
        _targetTilt = Quaternion.Euler(-pitch, 0f, -roll);
        return true;
    }

    // Nearest floor hit below the point that does not belong to the body itself.
    private bool Probe(Vector3 point, int mask, out float groundY)
    {
        // The ray starts 1 m above the point and spans 2.5 m, covering floors from 1 m above to
        // 1.5 m below it.
        var hitCount = Physics.RaycastNonAlloc(
            point + (Vector3.up * 1f),
            Vector3.down,
            ProbeHits,
            2.5f,
            mask,
            QueryTriggerInteraction.Ignore);
        groundY = 0f;
        var nearest = float.PositiveInfinity;
        for (var index = 0; index < hitCount; index++)
        {
            var collider = ProbeHits[index].collider;
            var distance = ProbeHits[index].distance;
            // Skips the body's own colliders and keeps the closest remaining hit. When nothing
            // qualifies, groundY stays 0 and the method returns false.
            if (collider == null || distance >= nearest || collider.transform.IsChildOf(_root))
            {
                continue;
            }

            nearest = distance;
            groundY = ProbeHits[index].point.y;
        }

        return nearest < float.PositiveInfinity;
    }
}
