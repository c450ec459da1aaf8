/*
 * Drives the enemy's vertical flight on the server each tick, and provides the hooks other
 * behaviour uses to bring it down. TickFlightServer reads config into settings and folds the
 * current action flags into one gate. It then probes the ceiling to update the smoothed cap
 * _flightCap, picks a desired altitude, and writes a new curve into the replicated _flightNet only
 * when the policy calls for a rewrite. Altitude is never stored: it is evaluated from that curve
 * at FlightClock. Sink, ground-request and hit paths retarget the curve to zero. Scrap pickup and
 * phase approach can park on a flag until the curve reports grounded, and ResumeFlightGroundWaits
 * picks them up at the start of a later tick.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace PriveZa.AI;

public partial class PoltergeistAI
{
    /// <summary>
    /// Uses the same clock as ScrapThrowNow, so curve start times and scrap-throw timing share one
    /// time base.
    /// </summary>
    private double FlightClock => ScrapThrowNow();
    /// <summary>
    /// Evaluated from the replicated curve at the current clock, so the value moves between curve
    /// writes without any new network traffic.
    /// </summary>
    private float FlightAltitudeNow => PassengerFlightPolicy.AltitudeAt(_flightNet.Value.ToCurve(), FlightClock);
    private float FlightClimbRate => PassengerFlightPolicy.SanitizeClimbRate(_flightClimbRate.Value);
    private bool FlightGrounded => PassengerFlightPolicy.ReadyForGroundedStart(_flightNet.Value.ToCurve(), FlightClock);

    private void TickFlightServer()
    {
        // Nothing runs before spawn or without config, because the network variables written below
        // and every settings read need both.
        if (!IsSpawned || Cfg == null)
        {
            return;
        }
        // Runs first so that a scrap pickup or phase approach waiting on landing can proceed in
        // the same tick the curve first reports grounded.
        ResumeFlightGroundWaits();
        double now = FlightClock;
        var settings = new PassengerFlightSettings(Cfg.FlightEnabled.Value, Cfg.FlightAltitudeMin.Value,
            Cfg.FlightAltitudeMax.Value, Cfg.FlightClearanceMargin.Value, Cfg.FlightClimbRate.Value);
        // Re-read every tick, so a changed setting takes effect with a round running.
        if (Mathf.Abs(_flightClimbRate.Value - settings.ClimbRate) > 0.0001f)
        {
            // Written only when the value differs beyond a small tolerance, so the replicated rate
            // is not reassigned every tick.
            _flightClimbRate.Value = settings.ClimbRate;
        }
        // The gate feeds the target, the swell band, the rewrite urgency, pass-through and speed
        // shaping below, so all of them agree within one tick.
        bool gate = PassengerFlightPolicy.GateHolds(FlightGateFacts());
        var mode = FlightModeNow();
        PassengerFlightCurve curve = _flightNet.Value.ToCurve();
        // Clearance is probed before the target is computed, so DesiredTarget sees this tick's
        // _flightCap.
        TickFlightClearance(settings, mode, curve, now);
        bool hasTarget = targetPlayer != null;
        // With no target the distance is infinite, which makes the two DesiredTarget calls
        // identical and leaves distanceDriven false.
        float distanceToTarget = hasTarget ? Vector3.Distance(transform.position, targetPlayer.transform.position) : float.PositiveInfinity;
        float desired = PassengerFlightPolicy.DesiredTarget(mode, settings, gate, distanceToTarget, Cfg.StandOff.Value, _flightCap);
        PassengerFlightPolicy.SwellBand(mode, settings, gate, _flightCap, out float swellBottom, out float swellTop);
        // The second call uses an infinite distance to isolate the distance term. For example, if
        // it gives 2.0 m and the real call gives 1.2 m, the lowering came from distance to the
        // target.
        bool distanceDriven = PassengerFlightPolicy.DesiredTarget(mode, settings, gate, float.PositiveInfinity,
            Cfg.StandOff.Value, _flightCap) > desired;
        // A gate, or a descent caused by distance, is applied quickly; any other descent, such as
        // one for a low ceiling, eases at the climb rate.
        bool immediate = gate || distanceDriven && desired < curve.Target;
        // The last write time is passed in, so a steady target does not republish the curve every
        // tick.
        if (PassengerFlightPolicy.ShouldRewrite(curve, desired, swellBottom, swellTop, now, _flightLastWrite, immediate))
        {
            // The period is derived from NetworkObjectId, so one instance keeps the same swell
            // period across rewrites.
            float period = PassengerFlightPolicy.SwellPeriod((int)NetworkObjectId);
            // Sampled from the old curve before publishing, so the clamp log compares the wanted
            // altitude against where the enemy actually was.
            float altitudeNow = PassengerFlightPolicy.AltitudeAt(curve, now);
            PublishFlight(PassengerFlightPolicy.Retarget(curve, now, desired, swellBottom, swellTop, period, immediate,
                settings.ClimbRate));
            if (PassengerFlightPolicy.ClimbClampLogged(altitudeNow, desired, immediate) && Time.time >= _climbClampLogAt)
            {
                // The climb-clamp message is rate-limited to one every 2 seconds.
                _climbClampLogAt = Time.time + 2f;
                Plugin.Log?.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[Passenger] travel altitude clamped: want {0:+0.0;-0.0} m, rate {1:0.0} m/s",
                    desired - altitudeNow, settings.ClimbRate));
            }
        }
        // Logs only on a transition, by remembering the last logged mode.
        if (mode != _flightLoggedMode)
        {
            LogDebug($"Passenger flight mode {_flightLoggedMode} -> {mode}: target={desired:F2} m, cap={_flightCap:F2} m, gate={gate}.");
            _flightLoggedMode = mode;
        }
        TickTravelPassThrough(mode, gate, now);
        // Speed is shaped only with flight enabled, no gate, and outside a ghost-escape window or
        // lunge.
        TickFlightSpeed(mode, settings.Enabled && !gate && !FlightShapingExcluded);
    }

    private PassengerFlightGateFacts FlightGateFacts()
    {
        // A snapshot of every action that should block or override flight; each flag is read fresh
        // on each call.
        return new PassengerFlightGateFacts
        {
            Attacking = InAttackAnimation(),
            ClawActive = _clawStage == ClawStage.Windup || _clawStage == ClawStage.Contact,
            ScrapThrow = _scrapThrowActive,
            Lift = _liftActive,
            Possessing = currentBehaviourStateIndex == (int)State.Possessing || _possessedClientId.Value != NoPossessedPlayer,
            Ghost = _ghostActive,
            Phasing = _phaseActive || _phaseRoutine != null || currentBehaviourStateIndex == (int)State.Phasing,
            PhaseApproach = _phaseApproaching,
            Transit = _transit.Value.Mode != TransitMode.None,
            Concealed = _transitHidden,
            Vertical = VerticalAnimationActive,
            Stunned = _wasStunned || EnemyStun.IsStunned(this),
            HitReaction = Time.time < _flightHitUntil,
            Dead = isEnemyDead,
            GroundRequested = Time.time < _flightGroundUntil,
            Lunging = _lungeNet.Value.Phase != (byte)PassengerLungePhase.None || _lungeActive,
        };
    }

    /// <summary>
    /// Applies the same test as the pass-through step, without its server check; Cfg is required
    /// because FlightModeNow reads it for Tailing.
    /// </summary>
    private bool TravelsVisiblyNow => Cfg != null && PassengerFlightPolicy.TravelsThroughObstacles(
        FlightModeNow(), PassengerFlightPolicy.GateHolds(FlightGateFacts()));

    private PassengerFlightMode FlightModeNow()
    {
        // Tailing counts as Chase only when the requested speed has reached chase speed and chase
        // speed exceeds stalk speed. For example, with stalk 3 and chase 6, a request of 6 gives
        // Chase and 5 gives Stalk; if chase is not above stalk, it is always Stalk. Any unlisted
        // state is Grounded.
        switch (currentBehaviourStateIndex)
        {
            case (int)State.Roaming:
                return PassengerFlightMode.Roam;
            case (int)State.Tailing:
                float chaseSpeed = Cfg.ChaseSpeed.Value;
                return _flightRequestedSpeed >= chaseSpeed && chaseSpeed > Cfg.StalkSpeed.Value
                    ? PassengerFlightMode.Chase : PassengerFlightMode.Stalk;
            case (int)State.Fleeing:
                return PassengerFlightMode.Flee;
            default:
                return PassengerFlightMode.Grounded;
        }
    }

    private void TickFlightClearance(PassengerFlightSettings settings, PassengerFlightMode mode,
        PassengerFlightCurve curve, double now)
    {
        bool usablePath = AgentReady && agent.hasPath && !agent.pathPending;
        // The probe is skipped until its interval has passed, unless the steering corner has changed.
        Vector3 cornerNow = usablePath ? agent.steeringTarget : _flightProbedCorner;
        // Without a usable path cornerNow equals the stored corner, so only the 0.5 s interval can
        // trigger a probe.
        if (Time.time < _flightProbeAt && cornerNow == _flightProbedCorner)
        {
            return;
        }
        _flightProbeAt = Time.time + 0.5f;
        _flightProbedCorner = cornerNow;
        float headBottom = PassengerFlightPolicy.HeadTop(FaceHeight);
        float reach = PassengerFlightPolicy.ClearanceCastHeight(headBottom, settings);
        float margin = settings.ClearanceMargin;
        // Spacing in metres between ceiling samples, and the length of the behind and ahead
        // offsets.
        float swell = 1f;

        Vector3 root = transform.position;
        // The horizontal agent velocity sets the direction of the behind and ahead samples, with
        // the facing used instead when nearly still.
        Vector3 forward = AgentReady ? agent.velocity : Vector3.zero;
        forward.y = 0f;
        bool moving = forward.sqrMagnitude >= JawClosedOpenness;
        if (!moving)
        {
            forward = transform.forward;
            forward.y = 0f;
        }
        // Becomes a zero vector when there is no horizontal direction, in which case the behind
        // sample lands on the root.
        forward = forward.sqrMagnitude > 1e-6f ? forward.normalized * swell : Vector3.zero;

        // A reused buffer; every write below is bounded by its length.
        float[] samples = _flightCapSamples;
        int n = 0;
        samples[n++] = FlightClearanceAt(root - forward, headBottom, reach, margin);
        samples[n++] = FlightClearanceAt(root, headBottom, reach, margin);
        if (usablePath)
        {
            // The lookahead uses the higher of the curve altitude and the mode's state altitude,
            // with agent speed floored at 0.5.
            float altitudeNow = Mathf.Max(PassengerFlightPolicy.AltitudeAt(curve, now),
                PassengerFlightPolicy.StateAltitude(mode, settings));
            float look = PassengerFlightPolicy.ClearanceLookahead(Mathf.Max(agent.speed, 0.5f), altitudeNow, settings.ClimbRate);
            int corners = agent.path.GetCornersNonAlloc(_flightPathCorners);
            Vector3 walk = root;
            float walked = 0f;
            float at = swell;
            // Walks the path corners, taking one sample every swell metres of path distance from
            // the root until the lookahead or a full buffer. With legs of 1.5 m and 2 m and a
            // lookahead of 3, samples fall at 1 m on the first leg, then 0.5 m and 1.5 m into the
            // second.
            for (int i = 0; i < corners && at <= look && n < samples.Length; i++)
            {
                Vector3 to = _flightPathCorners[i];
                // On a zero-length leg, at already exceeds walked, so the inner loop is skipped
                // and the division never sees zero.
                float legLength = Vector3.Distance(walk, to);
                while (at <= walked + legLength && at <= look && n < samples.Length)
                {
                    samples[n++] = FlightClearanceAt(Vector3.Lerp(walk, to, (at - walked) / legLength), headBottom, reach, margin);
                    at += swell;
                }
                walked += legLength;
                walk = to;
            }
        }
        // With no path samples, a third value is added: one step ahead when moving, otherwise the
        // root sample repeated.
        if (n == 2)
        {
            samples[n++] = moving ? FlightClearanceAt(root + forward, headBottom, reach, margin) : samples[1];
        }

        // The vote counter persists between probes through ref, so the cap changes only as NextCap
        // accepts the filtered value.
        _flightCap = PassengerFlightPolicy.NextCap(_flightCap, PassengerFlightPolicy.FilteredCap(samples, n), ref _flightCapVotes);
    }

    private float FlightClearanceAt(Vector3 root, float headTop, float reach, float margin)
    {
        return PassengerFlightPolicy.ClearanceCap(
            CastStructuralCeilingFrom(root, reach, out float distance), distance, headTop, margin);
    }

    /// <summary>
    /// Server only. It tests a capsule spanning the flight band at the current spot and, if that is
    /// clear, at a point ahead on the path. The result is latched and mirrored into
    /// _travelPassThrough.
    /// </summary>
    private void TickTravelPassThrough(PassengerFlightMode mode, bool gate, double now)
    {
        bool wanted = IsServer && PassengerFlightPolicy.TravelsThroughObstacles(mode, gate);
        if (!wanted)
        {
            EndTravelPassThrough(now);
            return;
        }
        PassengerFlightPolicy.PassThroughCapsule(FlightAltitudeNow, CurrentCeilingLowering(), PassengerFlightPolicy.HeadTop(FaceHeight),
            out float bottom, out float top);
        Vector3 root = transform.position;
        Collider hit = PassThroughOverlap(root, bottom, top);
        // The look-ahead probe runs only when the current spot is clear and the path is usable.
        if (hit == null && AgentReady && agent.hasPath && !agent.pathPending)
        {
            Vector3 flatVelocity = agent.velocity;
            flatVelocity.y = 0f;
            float speed = flatVelocity.magnitude;
            Vector3 toSteer = agent.steeringTarget - root;
            float toSteerDistance = toSteer.magnitude;
            if (speed >= 0.1f && toSteerDistance > FlightOffsetWriteEpsilon)
            {
                // Capped at the distance to the steering corner, so the probe never passes it.
                float leap = Mathf.Min(speed * GhostYawPublishSeconds, toSteerDistance);
                Vector3 probe = root + toSteer * (leap / toSteerDistance);
                // Snaps to the navmesh within 1 m when possible; otherwise the raw point is used.
                if (NavMesh.SamplePosition(probe, out NavMeshHit mesh, 1f, agent.areaMask))
                {
                    probe = mesh.position;
                }
                hit = PassThroughOverlap(probe, bottom, top);
            }
        }
        // On the rising edge the hit's name and layer are saved for the later log; on the falling
        // edge the latched duration is logged.
        bool wasOn = _passThroughLatch.On;
        bool on = PassengerFlightPolicy.StepPassThrough(ref _passThroughLatch, hit != null, now);
        if (on && !wasOn)
        {
            _passThroughName = hit != null ? hit.name : null;
            _passThroughLayer = hit != null ? LayerName(hit.gameObject.layer) : null;
        }
        else if (!on && wasOn)
        {
            LogTravelPassThrough(_passThroughLatch.OffAt - _passThroughLatch.Since);
        }
        // The network variable is written only on change.
        if (_travelPassThrough.Value != on)
        {
            _travelPassThrough.Value = on;
        }
    }

    private Collider PassThroughOverlap(Vector3 root, float bottom, float top)
    {
        // Results are limited to the size of _passThroughHits; the enemy's own children and
        // Body-kind colliders are skipped, and the first other collider wins.
        int count = Physics.OverlapCapsuleNonAlloc(root + Vector3.up * bottom, root + Vector3.up * top,
            0.3f, _passThroughHits, PassThroughMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider hit = _passThroughHits[i];
            if (hit == null || hit.transform.IsChildOf(transform))
            {
                continue;
            }
            if (ObstacleKind(hit) != PassengerObstacleKind.Body)
            {
                return hit;
            }
        }
        return null;
    }

    private void EndTravelPassThrough(double now)
    {
        // Logs the duration if latched, then resets the latch. The flag is cleared only on a
        // spawned server and only when it is set.
        if (_passThroughLatch.On)
        {
            LogTravelPassThrough(now - _passThroughLatch.Since);
        }
        _passThroughLatch = PassengerFlightPolicy.FreshPassThrough();
        if (IsServer && IsSpawned && _travelPassThrough.Value)
        {
            _travelPassThrough.Value = false;
        }
    }

    private void LogTravelPassThrough(double seconds)
    {
        // Rate-limited to one message every 2 seconds; messages inside that window are dropped.
        if (Time.time < _passThroughLogAt)
        {
            return;
        }
        _passThroughLogAt = Time.time + 2f;
        Plugin.Log?.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "[Passenger] travel pass-through: {0} {1} for {2:0.0} s", _passThroughName, _passThroughLayer, seconds));
    }

    private bool FlightShapingExcluded => Time.time < _ghostEscapeUntil || _lungeActive;

    /// <summary>
    /// Either ramps speed up toward the request or brakes it by the remaining path distance,
    /// depending on the mode.
    /// </summary>
    private void TickFlightSpeed(PassengerFlightMode mode, bool allowed)
    {
        if (agent == null)
        {
            return;
        }
        bool ramping = allowed && PassengerFlightPolicy.Ramps(mode);
        bool braking = allowed && PassengerFlightPolicy.Brakes(mode);
        if (!ramping)
        {
            _flightRamping = false;
        }
        // When neither applies, the requested speed is restored only if this method had shaped it,
        // so speeds set elsewhere are not overwritten each tick.
        if (!ramping && !braking)
        {
            if (_flightSpeedShaped)
            {
                agent.speed = _flightRequestedSpeed;
            }
            _flightSpeedShaped = false;
            return;
        }
        float requested = _flightRequestedSpeed;
        float shaped;
        if (ramping)
        {
            float stalk = Cfg.StalkSpeed.Value;
            // The ramp start speed and time are captured once on entering the ramp. Leaving
            // ramping clears _flightRamping, so the next ramp starts fresh from the current
            // velocity.
            if (!_flightRamping)
            {
                _flightRamping = true;
                _flightRampFrom = PassengerFlightPolicy.RampStart(agent.velocity.magnitude, stalk, requested);
                _flightRampAt = Time.time;
            }
            shaped = PassengerFlightPolicy.RampedSpeed(_flightRampFrom, requested, Time.time - _flightRampAt,
                PassengerFlightPolicy.RampRate(stalk, Cfg.ChaseSpeed.Value));
        }
        else
        {
            shaped = PassengerFlightPolicy.BrakedSpeed(requested, FlightStopDistance());
        }
        agent.speed = shaped;
        _flightSpeedShaped = true;
    }

    private float FlightStopDistance()
    {
        // Infinity without a usable path, so braking has no distance to stop within.
        if (!AgentReady || !agent.hasPath || agent.pathPending)
        {
            return float.PositiveInfinity;
        }
        return Mathf.Max(0f, agent.remainingDistance - agent.stoppingDistance);
    }

    private void PublishFlight(PassengerFlightCurve next)
    {
        if (!IsServer)
        {
            return;
        }
        // _flightLastWrite advances even when the object is not spawned, so rewrite timing stays
        // consistent.
        if (IsSpawned)
        {
            _flightNet.Value = PassengerFlightNet.FromCurve(next);
        }
        _flightLastWrite = next.StartTime;
    }

    private void SinkFlight(string site)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }
        double now = FlightClock;
        EndTravelPassThrough(now);
        PassengerFlightCurve curve = _flightNet.Value.ToCurve();
        // Skipped if the current curve already grounds within 0.4 s.
        if (PassengerFlightPolicy.GroundedTime(curve) <= now + 0.4f)
        {
            return;
        }
        LogDebug($"Passenger flight sinks for {site} from {PassengerFlightPolicy.AltitudeAt(curve, now):F2} m.");
        // Retargets to zero with a flat swell band and the immediate flag.
        PublishFlight(PassengerFlightPolicy.Retarget(curve, now, 0f, 0f, 0f, 0f, true, FlightClimbRate));
    }

    private void RequestFlightGround(string site)
    {
        if (!IsServer)
        {
            return;
        }
        // Opens a window during which GroundRequested holds the gate, so later ticks do not lift
        // the enemy again while it sinks.
        _flightGroundUntil = Time.time + FlightGroundRequestSeconds;
        SinkFlight(site);
    }

    private void HoldFlightForHit()
    {
        // The hit reaction holds the gate for 0.7 s.
        _flightHitUntil = Time.time + 0.7f;
        SinkFlight("hit");
    }

    private IEnumerator WaitForFlightGround(string site)
    {
        if (FlightGrounded)
        {
            yield break;
        }
        RequestFlightGround(site);
        // Waits at most 0.8 s for landing. On timeout it publishes a cleared curve and yields a
        // further 0.15 s before finishing.
        float giveUpAt = Time.time + 0.8f;
        while (!FlightGrounded)
        {
            if (Time.time >= giveUpAt)
            {
                Plugin.Log?.LogWarning(string.Format(
                    "[Passenger] Flight ground wait at {0} timed out at altitude={1:F3}; landing him at once.",
                    site, FlightAltitudeNow));
                PublishFlight(PassengerFlightPolicy.Cleared(_flightNet.Value.ToCurve(), FlightClock));
                float sentAt = Time.time;
                while (Time.time < sentAt + 0.15f)
                {
                    yield return null;
                }
                yield break;
            }
            yield return null;
        }
    }

    private bool HoldForFlightGround(ref bool awaiting, string site)
    {
        // A non-blocking form: the caller is told to wait, and ResumeFlightGroundWaits clears the
        // flag once grounded.
        awaiting = !FlightGrounded;
        if (awaiting)
        {
            RequestFlightGround(site);
        }
        return awaiting;
    }

    private void ResumeFlightGroundWaits()
    {
        if (!(_scrapPickupAwaitingGround || _approachAwaitingGround) || !FlightGrounded)
        {
            return;
        }
        // The flags stay set when these checks fail, so a later tick retries.
        if (!IsOwner || _wasStunned || EnemyStun.IsStunned(this) || StartOfRound.Instance == null
            || StartOfRound.Instance.allPlayersDead)
        {
            return;
        }
        if (_scrapPickupAwaitingGround)
        {
            _scrapPickupAwaitingGround = false;
            // The scrap pickup resumes only if the throw is still in its Approach stage.
            if (_scrapThrowActive && _scrapThrowStage == ScrapThrowStage.Approach)
            {
                TickScrapThrowApproach(ScrapThrowNow());
            }
        }
        // Computed after the scrap resume, so a scrap throw still active at this point blocks the
        // phase approach.
        bool phaseUp = !_scrapThrowActive && !_liftActive && Time.time >= _arrivalReadyAt;
        if (_approachAwaitingGround)
        {
            _approachAwaitingGround = false;
            if (phaseUp && _phaseApproaching)
            {
                TickPhaseApproach();
            }
        }
    }
}
