using UnityEngine;

namespace SelroDor;

/// <summary>
/// Grounds the bird on uneven terrain. Lives on the model root, below the AI
/// transform, and runs in LateUpdate so its tilt and lift are applied after
/// the Animator has posed the skeleton.
///
/// Visual only: it moves nothing but its own local rotation and position.
/// Pitch and roll are estimated from four rays around the footprint. While
/// the body is airborne it eases back to the prefab's own pose.
/// </summary>
public sealed class CrestfowlGroundConform : MonoBehaviour
{
    // Half the footprint, in metres.
    private const float HalfLength = 0.90f;
    private const float HalfWidth = 0.45f;

    // Casts start this far above the feet, so a toe on a raised platform still
    // meets the top surface rather than the floor beneath it.
    private const float RayStartHeight = 1.5f;
    private const float RayLength = 5f;

    private const float MaxTiltDegrees = 18f;
    private const float MaxLift = 0.6f;

    private const float TiltRate = 6f;
    private const float LiftSpeed = 3f;

    // Beyond this the rays are reporting something other than the ground under
    // the feet, and no lift is applied.
    private const float GroundTrust = 1.2f;

    // A dead bird keeps conforming this long, then stops.
    private const float DeadSettleSeconds = 1.5f;

    private CrestfowlAI _owner;
    private Renderer _body;
    private Transform _root;
    private Vector3 _basePosition;

    private float _lift;
    private bool _seeded;
    private float _deadAt = -1f;

    private void Start()
    {
        // Rays start from the parent's position and heading, not this transform's, so this
        // transform's own tilt and lift never feed back into the next cast.
        _root = transform.parent;
        _owner = GetComponentInParent<CrestfowlAI>();
        _body = GetComponentInChildren<SkinnedMeshRenderer>(true);
        _basePosition = transform.localPosition;
    }

    private void LateUpdate()
    {
        StartOfRound round = StartOfRound.Instance;
        if (_root == null || round == null)
        {
            return;
        }

        bool dead = _owner != null && _owner.isEnemyDead;
        if (!(_owner != null && _owner.IsAirborne))
        {
            if (dead)
            {
                if (_deadAt < 0f)
                {
                    _deadAt = Time.time;
                }

                // Stops only once seeded, so a bird already dead when first seen still gets one
                // grounded pose. After the settle time the last pose is held as it is.
                if (_seeded && Time.time - _deadAt > DeadSettleSeconds)
                {
                    return;
                }
            }

            // A dead or ridden bird conforms even when unseen; otherwise an
            // invisible body is skipped.
            bool ridden = _owner != null && _owner.State == CrestfowlState.Ridden;
            if (!dead && !ridden && _body != null && !_body.isVisible)
            {
                return;
            }

            // Walkable surfaces when the round defines them, otherwise the
            // general collider mask.
            int mask = round.walkableSurfacesMask != 0
                ? round.walkableSurfacesMask
                : round.collidersAndRoomMaskAndDefault;

            Vector3 origin = _root.position;
            Vector3 forward = _root.forward;
            forward.y = 0f;
            // Facing straight up or down gives no horizontal heading, so the frame is skipped and
            // the previous pose kept.
            if (forward.sqrMagnitude < 0.0001f)
            {
                return;
            }

            forward.Normalize();
            // Forward turned 90° clockwise as seen from above: forward (0,0,1) gives right
            // (1,0,0).
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);

            bool fore = Probe(origin + forward * HalfLength, mask, out float foreH);
            bool aft = Probe(origin - forward * HalfLength, mask, out float aftH);
            bool port = Probe(origin - right * HalfWidth, mask, out float portH);
            bool starboard = Probe(origin + right * HalfWidth, mask, out float starboardH);

            // Fore ground 0.3 m above aft gives atan2(0.3, 1.8) ≈ 9.5° of pitch. A miss on either
            // probe leaves that axis flat.
            float pitch = fore && aft ? Mathf.Atan2(foreH - aftH, HalfLength * 2f) * Mathf.Rad2Deg : 0f;
            float roll = port && starboard ? Mathf.Atan2(portH - starboardH, HalfWidth * 2f) * Mathf.Rad2Deg : 0f;
            pitch = Mathf.Clamp(pitch, -MaxTiltDegrees, MaxTiltDegrees);
            roll = Mathf.Clamp(roll, -MaxTiltDegrees, MaxTiltDegrees);

            float targetLift = 0f;
            // Lift needs all four hits. Mean ground 0.4 m above the root lifts 0.4; 0.9 m clamps
            // to 0.6; 1.5 m exceeds GroundTrust and gives 0.
            if (fore && aft && port && starboard)
            {
                float meanGround = (foreH + aftH + portH + starboardH) * 0.25f;
                float delta = meanGround - origin.y;
                if (Mathf.Abs(delta) <= GroundTrust)
                {
                    targetLift = Mathf.Clamp(delta, -MaxLift, MaxLift);
                }
            }

            // Negated so the nose rises when the fore ground is higher, and the port side rises
            // when the port ground is higher.
            Quaternion targetRotation = Quaternion.Euler(-pitch, 0f, -roll);
            float dt = Time.deltaTime;

            // The first grounded frame snaps straight to the target, so a freshly spawned bird
            // does not visibly settle.
            if (!_seeded)
            {
                _seeded = true;
                _lift = targetLift;
                transform.localRotation = targetRotation;
            }
            else
            {
                _lift = Mathf.MoveTowards(_lift, targetLift, LiftSpeed * dt);
                // Exponential easing is frame-rate independent. At 60 fps each frame closes about
                // 9.5% of the remaining angle.
                transform.localRotation = Quaternion.Slerp(transform.localRotation, targetRotation, 1f - Mathf.Exp(-TiltRate * dt));
            }
        }
        else
        {
            // Off the ground: ease back to the prefab's own pose.
            float dt = Time.deltaTime;
            // Marked seeded so a later touchdown eases from the flat pose instead of snapping.
            _seeded = true;
            _lift = Mathf.MoveTowards(_lift, 0f, TiltRate * dt);
            transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.identity, 1f - Mathf.Exp(-TiltRate * dt));
        }

        // Offset from the Start position, so each frame's lift replaces the last one rather than
        // adding to it.
        transform.localPosition = _basePosition + new Vector3(0f, _lift, 0f);
    }

    private static bool Probe(Vector3 point, int mask, out float groundY)
    {
        // Casts from 1.5 m above the point down 5 m, so it reaches 3.5 m below it. Trigger
        // colliders never count.
        if (Physics.Raycast(point + Vector3.up * RayStartHeight, Vector3.down, out RaycastHit hit, RayLength, mask, QueryTriggerInteraction.Ignore))
        {
            groundY = hit.point.y;
            return true;
        }

        groundY = 0f;
        return false;
    }
}
