/*
 * Turns up to three spine bones after animation each frame so the torso looks at a combat target,
 * otherwise eases toward an ambient look point, and always adds a lean while the agent turns. Each
 * source has its own weight and angles, stepped at a fixed rate per second. The combined yaw,
 * pitch and roll become one rotation that is split across the bones in fixed shares. TrySolve
 * refines the aim, because turning the torso moves the eye.
 */
using UnityEngine;

namespace DalteBex.AI;

[DisallowMultipleComponent]
[DefaultExecutionOrder(-1100)]
public sealed class ModerTorsoLook : MonoBehaviour
{
    private const float MinSqrMagnitude = 0.0001f;
    private const int SolveIterations = 3;

    [SerializeField] private Transform torsoSpine1;
    [SerializeField] private Transform torsoSpine2;
    [SerializeField] private Transform torsoSpine3;
    [SerializeField] private Transform eye;
    [SerializeField] private AnimationClip stareDownClip;

    private ModerAI _ai;
    private float _weight;
    private float _yaw;
    private float _pitch;
    private float _ambientWeight;
    private float _ambientYaw;
    private float _ambientPitch;
    private float _leanYaw;
    private float _leanRoll;

    private void Awake()
    {
        _ai = GetComponentInParent<ModerAI>();
    }

    private void LateUpdate()
    {
        if (_ai == null)
        {
            return;
        }

        // Serialized bones win; otherwise the bones on ModerAI are used. Without spine3 or an eye
        // nothing is applied.
        Transform spine = torsoSpine3 != null ? torsoSpine3 : _ai.TorsoSpine3;
        Transform aim = eye != null ? eye : _ai.eye;
        if (spine == null || aim == null)
        {
            return;
        }

        float share1 = torsoSpine1 != null ? 0.25f : 0f;
        float share2 = torsoSpine2 != null ? 0.35f : 0f;
        // The shares always sum to 1; a missing bone's share moves to spine3. Without spine1, for
        // example, share3 is 0.4 + 0.25 = 0.65.
        float share3 = 0.4f + (0.25f - share1) + (0.35f - share2);

        Transform target = _ai.LookTarget;
        float dt = Time.deltaTime;
        float stareLength = stareDownClip != null && stareDownClip.length > 0f
            ? stareDownClip.length
            : ModerAI.StareDownSeconds;
        float loweredFraction = ModerLookLogic.LowerFraction(Time.time, _ai.StareLowerStart, stareLength);
        _weight = ModerLookLogic.StepWeight(_weight, target != null,
            loweredFraction, dt);

        Transform body = _ai.transform;
        Vector3 up = body.up;
        Vector3 gaze = aim.forward;
        Vector3 gazeFlat = Vector3.ProjectOnPlane(gaze, up);
        // A gaze pointing almost straight along up has no usable flat direction, so solving is
        // skipped.
        bool hasGaze = gazeFlat.sqrMagnitude >= MinSqrMagnitude;

        if (target != null && hasGaze &&
            TrySolve(target.position, spine, aim, up, gaze, gazeFlat, share1, share2, share3,
                112.5f, 80f, 20f, out float wantedYaw, out float wantedPitch))
        {
            float maxTurn = 90f * dt;
            _yaw = Mathf.MoveTowards(_yaw, wantedYaw, maxTurn);
            _pitch = Mathf.MoveTowards(_pitch, wantedPitch, maxTurn);
        }
        // Clearing the angles when the weight reaches zero makes the next target start from a
        // neutral pose.
        if (_weight <= 0f)
        {
            _yaw = 0f;
            _pitch = 0f;
        }

        // The ambient look only begins once the combat look has fully faded, so the two do not
        // fight.
        bool noCombatTarget = target == null && _weight <= 0.01f;
        Vector3 ambientTarget = default;
        bool hasAmbientTarget = noCombatTarget && _ai.TryGetAmbientLookPoint(out ambientTarget);
        _ambientWeight = ModerLookLogic.StepAmbientWeight(_ambientWeight, hasAmbientTarget, dt);
        if (hasAmbientTarget && hasGaze &&
            TrySolve(ambientTarget, spine, aim, up, gaze, gazeFlat, share1, share2, share3,
                35f, 20f, 15f, out float ambientYaw, out float ambientPitch))
        {
            float ambientMax = 45f * dt;
            _ambientYaw = Mathf.MoveTowards(_ambientYaw, ambientYaw, ambientMax);
            _ambientPitch = Mathf.MoveTowards(_ambientPitch, ambientPitch, ambientMax);
        }
        if (_ambientWeight <= 0f)
        {
            _ambientYaw = 0f;
            _ambientPitch = 0f;
        }

        ModerLookLogic.ComputeTurnLean(_ai.CurrentYawRate, _ai.CurrentSpeed, noCombatTarget && _ai.AllowTurnLean,
            out float leanYawWanted, out float leanRollWanted);
        // The lean is stepped every frame, so it relaxes back to zero when the lean is disallowed.
        float leanMax = 75f * dt;
        _leanYaw = Mathf.MoveTowards(_leanYaw, leanYawWanted, leanMax);
        _leanRoll = Mathf.MoveTowards(_leanRoll, leanRollWanted, leanMax);

        float appliedCombat = _weight > 0f ? ModerLookLogic.AppliedWeight(_weight) : 0f;
        float appliedAmbient = _ambientWeight > 0f ? _ambientWeight : 0f;
        float totalYaw = _yaw * appliedCombat + _ambientYaw * appliedAmbient + _leanYaw;
        float totalPitch = _pitch * appliedCombat + _ambientPitch * appliedAmbient;
        float totalRoll = _leanRoll;
        // Negligible totals leave the animated pose untouched.
        if (Mathf.Abs(totalYaw) <= 0.01f && Mathf.Abs(totalPitch) <= 0.01f && Mathf.Abs(totalRoll) <= 0.01f)
        {
            return;
        }

        Vector3 worldForward = hasGaze
            ? gazeFlat.normalized
            : Vector3.ProjectOnPlane(body.forward, up).normalized;
        Vector3 worldRight = Vector3.Cross(up, worldForward).normalized;
        Quaternion look = Look(totalYaw, totalPitch, totalRoll, up, worldRight, worldForward);

        // Each share is a world-space rotation multiplied onto the bone's current rotation.
        // Because the lower bones carry the upper ones, the eye ends up turned by roughly the
        // whole look.
        if (share1 > 0f)
        {
            torsoSpine1.rotation = Share(look, share1) * torsoSpine1.rotation;
        }

        if (share2 > 0f)
        {
            torsoSpine2.rotation = Share(look, share2) * torsoSpine2.rotation;
        }

        spine.rotation = Share(look, share3) * spine.rotation;
    }

    /// <summary>
    /// Recomputes yaw and pitch from the eye to the target three times. Between iterations it moves
    /// the eye to where the partial look would carry it, correcting the parallax from the eye
    /// sitting away from the spine pivots. Returns false if the target is at the eye or straight
    /// above or below it.
    /// </summary>
    private bool TrySolve(Vector3 targetPosition, Transform spine3, Transform aim, Vector3 up, Vector3 gaze,
        Vector3 gazeFlat, float share1, float share2, float share3, float maxYaw, float maxPitchDown,
        float maxPitchUp, out float yaw, out float pitch)
    {
        Vector3 xAxis = Vector3.Cross(up, gazeFlat).normalized;
        Vector3 pivot1 = share1 > 0f ? torsoSpine1.position : Vector3.zero;
        Vector3 pivot2 = share2 > 0f ? torsoSpine2.position : Vector3.zero;
        Vector3 pivot3 = spine3.position;
        Vector3 eyePosition = aim.position;
        // The pitch is taken relative to the eye's current elevation, so an animated head tilt is
        // not added twice.
        float gazeE = Elevation(gaze, up);

        Vector3 eyeSeen = eyePosition;
        yaw = 0f;
        pitch = 0f;
        for (int i = 0; i < SolveIterations; i++)
        {
            Vector3 toTarget = targetPosition - eyeSeen;
            Vector3 toTargetFlat = Vector3.ProjectOnPlane(toTarget, up);
            if (toTarget.sqrMagnitude < MinSqrMagnitude || toTargetFlat.sqrMagnitude < MinSqrMagnitude)
            {
                return false;
            }

            yaw = Mathf.Clamp(Vector3.SignedAngle(gazeFlat, toTargetFlat, up), -maxYaw, maxYaw);
            pitch = Mathf.Clamp(Elevation(toTarget, up) - gazeE, -maxPitchDown, maxPitchUp);

            if (i + 1 < SolveIterations)
            {
                Quaternion candidate = Look(yaw, pitch, 0f, up, xAxis, gazeFlat.normalized);
                eyeSeen = TurnedEye(candidate, pivot1, share1, pivot2, share2, pivot3, share3, eyePosition);
            }
        }

        return true;
    }

    private static Quaternion Look(float yaw, float pitch, float roll, Vector3 up, Vector3 right, Vector3 forward)
    {
        // The pitch is negated about the right axis so that positive pitch raises the gaze,
        // matching the sign of Elevation. Roll about forward is added only when it is noticeable.
        Quaternion look = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(-pitch, right);
        return Mathf.Abs(roll) > 0.01f ? look * Quaternion.AngleAxis(roll, forward) : look;
    }

    /// <summary>
    /// Replays the bone hierarchy on plain positions. Turning spine1 also carries spine2, spine3
    /// and the eye; turning spine2 carries spine3 and the eye; spine3 carries only the eye.
    /// </summary>
    private static Vector3 TurnedEye(Quaternion look, Vector3 pivot1, float share1, Vector3 pivot2, float share2,
        Vector3 pivot3, float share3, Vector3 eyePosition)
    {
        if (share1 > 0f)
        {
            Quaternion q = Share(look, share1);
            pivot2 = TurnAbout(pivot2, pivot1, q);
            pivot3 = TurnAbout(pivot3, pivot1, q);
            eyePosition = TurnAbout(eyePosition, pivot1, q);
        }
        if (share2 > 0f)
        {
            Quaternion q = Share(look, share2);
            pivot3 = TurnAbout(pivot3, pivot2, q);
            eyePosition = TurnAbout(eyePosition, pivot2, q);
        }
        return TurnAbout(eyePosition, pivot3, Share(look, share3));
    }

    private static Quaternion Share(Quaternion look, float share)
    {
        // Unclamped slerp from identity yields that fraction of the whole rotation.
        return Quaternion.SlerpUnclamped(Quaternion.identity, look, share);
    }

    private static Vector3 TurnAbout(Vector3 point, Vector3 pivot, Quaternion turn)
    {
        return pivot + turn * (point - pivot);
    }

    private static float Elevation(Vector3 direction, Vector3 up)
    {
        // Degrees above the plane normal to up: positive above the horizon, negative below.
        return 90f - Vector3.Angle(direction, up);
    }
}
