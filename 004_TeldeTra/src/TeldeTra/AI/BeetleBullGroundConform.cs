/*
 * Tilts and lifts the bull's visual child so it follows uneven ground. Each LateUpdate casts four
 * downward rays at the front, rear, left and right of the parent's position. Pitch and roll come
 * from the height differences between opposite rays, and lift comes from their average minus the
 * ground under the centre. The child's local rotation and position then ease toward those targets.
 * Living bulls skip all of this while the body is not visible. A dead bull keeps its pose once one
 * has been set.
 */
using UnityEngine;

namespace TeldeTra.AI;

public sealed class BeetleBullGroundConform : MonoBehaviour
{
    private BeetleBullAI _owner;
    private SkinnedMeshRenderer _body;
    private Transform _root;
    private Vector3 _basePosition;
    private float _lift;
    private bool _seeded;

    /// <summary>
    /// Probe offsets from the root's centre, in metres; each span is the distance between opposite
    /// probes, used as the base of the slope angle.
    /// </summary>
    private const float HalfLength = 1.5f;
    private const float HalfWidth = 1.1f;
    private const float LengthSpan = HalfLength + HalfLength;
    private const float WidthSpan = HalfWidth + HalfWidth;
    private const float RayStartHeight = 2.5f;
    private const float RayLength = 6f;
    private const float MaxTiltDegrees = 22f;
    private const float MaxLift = 0.6f;
    private const float TiltRate = 6f;
    private const float LiftSpeed = 4f;

    private void Start()
    {
        // The parent is the reference frame: rays use its position and heading, and this
        // transform's local pose is written relative to it.
        _root = transform.parent;
        _owner = GetComponentInParent<BeetleBullAI>();
        if (_owner != null)
        {
            _body = _owner.bodyRenderer;
        }

        if (_body == null)
        {
            _body = GetComponentInChildren<SkinnedMeshRenderer>(true);
        }

        // Lift is always added to this original offset, so it never builds up from frame to frame.
        _basePosition = transform.localPosition;
    }

    private void LateUpdate()
    {
        if (_root == null || StartOfRound.Instance == null)
        {
            return;
        }

        bool dead = _owner != null && _owner.isEnemyDead;
        // A bull that died before its first pose still gets one conformed pose; after that, the
        // pose is frozen.
        if (dead && _seeded)
        {
            return;
        }

        // Off-screen living bulls skip the raycasts and keep their last pose.
        if (!dead && _body != null && !_body.isVisible)
        {
            return;
        }

        StartOfRound start = StartOfRound.Instance;
        // Falls back to the general collider mask when walkableSurfacesMask is 0.
        int mask = start.walkableSurfacesMask != 0 ? start.walkableSurfacesMask : start.collidersAndRoomMaskAndDefault;
        Vector3 position = _root.position;
        Vector3 forward = _root.forward;
        forward.y = 0f;
        // A root facing almost straight up or down has no usable horizontal heading, so the pose
        // is left as it is.
        if (forward.sqrMagnitude < 0.0001f)
        {
            return;
        }

        forward.Normalize();
        // Forward turned 90 degrees clockwise seen from above: forward (0,0,1) gives right
        // (1,0,0).
        Vector3 right = new(forward.z, 0f, -forward.x);
        bool frontSampled = Probe(position + forward * HalfLength, mask, out float frontY);
        bool rearSampled = Probe(position - forward * HalfLength, mask, out float rearY);
        bool leftSampled = Probe(position - right * HalfWidth, mask, out float leftY);
        bool rightSampled = Probe(position + right * HalfWidth, mask, out float rightY);
        // Example: front ground 0.5 m above rear gives atan2(0.5, 3), about 9.5 degrees. If either
        // probe of a pair misses, that axis is 0. Both angles are clamped to ±22.
        float pitch = frontSampled && rearSampled
            ? Mathf.Atan2(frontY - rearY, LengthSpan) * Mathf.Rad2Deg : 0f;
        float roll = leftSampled && rightSampled
            ? Mathf.Atan2(leftY - rightY, WidthSpan) * Mathf.Rad2Deg : 0f;
        pitch = Mathf.Clamp(pitch, -MaxTiltDegrees, MaxTiltDegrees);
        roll = Mathf.Clamp(roll, -MaxTiltDegrees, MaxTiltDegrees);
        // Lift is applied only when all four probes hit. Corners averaging 0.2 m above the
        // centre's ground raise the child 0.2 m, clamped to ±0.6. If the centre ray misses, the
        // root's own height stands in.
        float targetLift = 0f;
        if (frontSampled && rearSampled && leftSampled && rightSampled)
        {
            float anchorGround = Probe(position, mask, out float anchorY) ? anchorY : position.y;
            targetLift = Mathf.Clamp(
                (frontY + rearY + leftY + rightY) * 0.25f - anchorGround,
                -MaxLift,
                MaxLift);
        }

        // Negated so the side or end over higher ground is raised; in Unity, a positive X angle
        // pitches the nose down.
        Quaternion target = Quaternion.Euler(-pitch, 0f, -roll);
        float delta = Time.deltaTime;
        // The first pose snaps into place. Later frames move lift by at most 4 m per second and
        // slerp rotation by 1 − e^(−6·dt), about 9.5% of the remaining angle per frame at 60 fps,
        // so settling time does not depend on frame rate.
        if (!_seeded)
        {
            _seeded = true;
            _lift = targetLift;
            transform.localRotation = target;
        }
        else
        {
            _lift = Mathf.MoveTowards(_lift, targetLift, LiftSpeed * delta);
            transform.localRotation = Quaternion.Slerp(
                transform.localRotation, target, 1f - Mathf.Exp(-TiltRate * delta));
        }

        transform.localPosition = _basePosition + new Vector3(0f, _lift, 0f);
    }

    /// <summary>
    /// Rays start 2.5 m above the point and run 6 m, so ground from 2.5 m above to 3.5 m below it
    /// is found. Triggers are ignored, and groundY is 0 on a miss, so callers must check the return
    /// value.
    /// </summary>
    private static bool Probe(Vector3 point, int mask, out float groundY)
    {
        if (Physics.Raycast(
                point + Vector3.up * RayStartHeight,
                Vector3.down,
                out RaycastHit hit,
                RayLength,
                mask,
                QueryTriggerInteraction.Ignore))
        {
            groundY = hit.point.y;
            return true;
        }

        groundY = 0f;
        return false;
    }
}
