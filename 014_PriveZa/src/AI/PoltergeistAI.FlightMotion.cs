using System;

namespace PriveZa.AI;

// Suspended passenger presentation: visual lift offset, forward-motion tilt,
// suspension sway, and the round-end restore.
public partial class PoltergeistAI
{
    // Server-only check that no flight altitude is present at the given site.
    private void CheckFlightGate(string site)
    {
        if (!IsServer) return;
        float heightNow = FlightAltitudeNow;
        if (heightNow > 0f)
        {
            Plugin.Log?.LogWarning($"[Passenger] Flight gate violated at {site}: altitude={heightNow:F3}");
        }
    }

    // Round-end clear: publishes a cleared flight, ends travel pass-through and
    // restores the visual bases on every instance.
    internal static void ResetFlightRoundState()
    {
        // Includes inactive-state instances only as far as FindObjectsByType returns them;
        // destroyed entries can still appear as null and are skipped.
        PoltergeistAI[] all = UnityEngine.Object.FindObjectsByType<PoltergeistAI>(
            UnityEngine.FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] == null) continue;
            double now = all[i].FlightClock;
            // The cleared flight is derived from the currently published curve, so the clear
            // carries forward whatever the curve already holds at this clock time.
            PassengerFlightCurve curve = all[i]._flightNet.Value.ToCurve();
            all[i].PublishFlight(PassengerFlightPolicy.Cleared(in curve, now));
            all[i].EndTravelPassThrough(now);
            all[i].RestoreFlightBases();
        }
    }

    // Presentation of the flight altitude (or the lunge body lift) as a vertical
    // offset on the captured anchors; written only on a meaningful change.
    private void TickFlightOffset()
    {
        if (!IsSpawned) return;
        if (!_flightBasesCaptured)
        {
            CaptureFlightBases();
        }
        _flightPresentedAltitude = FlightAltitudeNow;
        float target = TryLungeBodyLift(out float liftAltitude)
            ? liftAltitude
            : _flightPresentedAltitude;
        // The second clause forces a final write of exactly zero even when the remaining offset is
        // within the write epsilon, so a landed body never keeps a tiny residual lift.
        if (MathF.Abs(target - _flightAppliedAltitude) > FlightOffsetWriteEpsilon ||
            (target == 0f && _flightAppliedAltitude != 0f))
        {
            ApplyFlightOffset(target);
        }
    }

    // One-time base capture. Capture order is traversal order; the bases are
    // never re-read, so the anchor and base lists stay parallel.
    private void CaptureFlightBases()
    {
        // Set before any anchor is added so a failure partway through never triggers a second
        // capture that would append duplicate, already-offset bases.
        _flightBasesCaptured = true;
        TryResolveVisualRoot();
        AddFlightAnchor(eye);
        AddFlightAnchor(attackOrigin);
        ScanNodeProperties[] sites = GetComponentsInChildren<ScanNodeProperties>(true);
        for (int i = 0; i < sites.Length; i++) AddFlightAnchor(sites[i].transform);
        UnityEngine.Collider[] colliders = GetComponentsInChildren<UnityEngine.Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            // The ghost query body is excluded so its position is never shifted by the flight
            // offset.
            if (colliders[i] == _ghostQueryBody) continue;
            // Colliders on children move with their anchor; capsule colliders on the
            // root itself get the same offset applied to their cached centers.
            if (colliders[i].transform != transform)
            {
                AddFlightAnchor(colliders[i].transform);
            }
            else if (colliders[i] is UnityEngine.CapsuleCollider capsule)
            {
                // Root capsules cannot be moved through a transform, so their center is offset
                // instead; body and base lists are appended together and stay index-aligned.
                _flightBodies.Add(capsule);
                _flightBodyBases.Add(capsule.center);
            }
        }
    }

    private void AddFlightAnchor(UnityEngine.Transform anchor)
    {
        // Resolve to a direct child of this transform.
        while (anchor != null && anchor.parent != transform)
        {
            anchor = anchor.parent;
        }
        // The visual root is skipped because it is posed separately by tilt and sway; Contains
        // keeps a shared ancestor from being offset twice.
        if (anchor == null || anchor == _visualRoot || _flightAnchors.Contains(anchor))
        {
            return;
        }
        _flightAnchors.Add(anchor);
        // The base is read once here; reading it later would include an applied offset and
        // accumulate lift.
        _flightAnchorBases.Add(anchor.localPosition);
    }

    private void ApplyFlightOffset(float altitude)
    {
        _flightAppliedAltitude = altitude;
        _flightOffsetLocal = UnityEngine.Vector3.up * altitude;
        for (int i = 0; i < _flightAnchors.Count; i++)
        {
            // Anchors destroyed after capture are skipped rather than removed, keeping indices
            // aligned with the base list.
            if (_flightAnchors[i] != null)
            {
                _flightAnchors[i].localPosition = _flightAnchorBases[i] + _flightOffsetLocal;
            }
        }
        for (int i = 0; i < _flightBodies.Count; i++)
        {
            if (_flightBodies[i] != null)
            {
                _flightBodies[i].center = _flightBodyBases[i] + _flightOffsetLocal;
            }
        }
    }

    // Round-end reset: zero the presented altitude and, if bases were captured,
    // the applied offset.
    private void RestoreFlightBases()
    {
        _flightPresentedAltitude = 0f;
        if (_flightBasesCaptured)
        {
            ApplyFlightOffset(0f);
        }
    }

    // Smoothed yaw rate, forward speed and forward acceleration from the body's
    // facing and its local forward displacement.
    private void TickFlightMotion(float dt, UnityEngine.Vector3 delta)
    {
        float yaw = transform.eulerAngles.y;
        if (dt > 0f)
        {
            float time = GhostYawPublishSeconds;
            // The first sample has no previous yaw, so the rate is zero instead of a jump from an
            // uninitialised angle.
            float sampledYawRate = _flightMotionSampled
                ? UnityEngine.Mathf.DeltaAngle(_flightLastYaw, yaw) / dt : 0f;
            float yawRate = UnityEngine.Mathf.Clamp(sampledYawRate, -120f, 120f);
            float sampledForwardSpeed = transform.InverseTransformDirection(delta).z / dt;
            // A teleport-sized displacement reads as zero speed so a warp does not produce a large
            // tilt spike.
            float forwardSpeed = MathF.Abs(sampledForwardSpeed) > MaxPlausibleSpeed ? 0f : sampledForwardSpeed;
            float nextForward = PassengerFlightPolicy.Smooth(_flightForwardSpeed, forwardSpeed, dt, time);
            // Acceleration also starts at zero on the first sample; later values are clamped to ±6
            // before smoothing.
            float nextAcceleration = _flightMotionSampled
                ? (nextForward - _flightForwardSpeed) / dt : 0f;
            nextAcceleration = UnityEngine.Mathf.Clamp(nextAcceleration, -6f, 6f);
            _flightForwardSpeed = nextForward;
            _flightYawRate = PassengerFlightPolicy.Smooth(_flightYawRate, yawRate, dt, time);
            _flightForwardAcceleration = PassengerFlightPolicy.Smooth(
                _flightForwardAcceleration, nextAcceleration, dt, time);
            _flightMotionSampled = true;
        }
        // Yaw is recorded even when dt is zero so the next sample measures from the current
        // facing.
        _flightLastYaw = yaw;
    }

    // Untilted → the current localRotation is the lean. Tilted → the lean
    // retained by the last FlightTilted call.
    private UnityEngine.Quaternion UntiltedVisualRootRotation()
    {
        // While untilted the live rotation carries no tilt, so it is the lean itself; once tilted
        // it must come from the stored lean to avoid compounding.
        if (!_flightTiltApplied)
        {
            return _visualRoot.localRotation;
        }
        return _flightLean;
    }

    // Tilt composition: roll from the yaw rate and pitch from the forward
    // acceleration, scaled by the presentation weight times the blend weight.
    private UnityEngine.Quaternion FlightTilted(UnityEngine.Quaternion lean, float blend)
    {
        float wgt = PassengerFlightPolicy.PresentationWeight(
            _flightPresentedAltitude) * blend;
        float maximum = Cfg != null ? Cfg.FlightTiltDegrees.Value : 12f;
        float roll = PassengerFlightPolicy.RollDegrees(_flightYawRate, maximum, wgt);
        float pitch = PassengerFlightPolicy.PitchDegrees(_flightForwardAcceleration, maximum, wgt);
        _flightTiltApplied = roll != 0f || pitch != 0f;
        if (!_flightTiltApplied)
        {
            return lean;
        }
        // Stored only when a tilt is applied, matching the branch that reads it back.
        _flightLean = lean;
        // Pitch and roll are applied on top of the lean in the visual root's local frame.
        return UnityEngine.Quaternion.Euler(pitch, 0f, roll) * lean;
    }

    // Lateral suspension sway: a right-axis position offset whose magnitude is
    // owned by PassengerFlightPolicy.SwayOffset. Returns the unmodified position
    // when the sway is zero.
    private UnityEngine.Vector3 FlightSwayed(UnityEngine.Vector3 position, float time, float blend)
    {
        float wgt = PassengerFlightPolicy.PresentationWeight(
            _flightPresentedAltitude) * blend;
        float amplitude = Cfg != null ? Cfg.FlightSwayMeters.Value : 0.15f;
        float sway = PassengerFlightPolicy.SwayOffset(
            time, _suspensionPhase,
            PassengerFlightPolicy.SwayPeriod(_suspensionPhase),
            amplitude, wgt);
        if (sway == 0f)
        {
            return position;
        }
        return position + UnityEngine.Vector3.right * sway;
    }
}
