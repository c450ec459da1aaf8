/*
 * Server-side movement checks for the bull. They decide whether a spot has room for its body,
 * whether the route to it is wide enough, and whether the bull has stopped making progress. A
 * candidate is graded in three steps: it must sample onto the navmesh, stay far enough from
 * navmesh edges (nudged inward when close) and leave a body-sized sphere free. Ring and slot
 * searches build on that grading and cache their pick with a retry delay. TickBlockedServer
 * alternates a forward box probe and a ring buffer of positions, and either detector picks a
 * state-specific recovery. StartClearanceServer must run before any probe, because the probes read
 * the masks it fills.
 */
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace TeldeTra.AI
{
    public sealed partial class BeetleBullAI
    {
        private void StartClearanceServer()
        {
            var round = StartOfRound.Instance;
            // The round's collider, room and default mask is used, with a fixed fallback when no
            // round exists. The Railing layer is added when it is defined.
            var roundMask = round != null
                ? round.collidersAndRoomMaskAndDefault
                : VanillaCollidersAndRoomMaskAndDefault;
            var railing = LayerMask.NameToLayer("Railing");
            if (railing >= 0) roundMask |= 1 << railing;
            _clearanceMask = roundMask;

            var terrain = LayerMask.NameToLayer("Terrain");
            // The footprint mask matches the clearance mask but drops the Terrain layer, so ground
            // contact alone does not count.
            _footprintMask = terrain >= 0 ? roundMask & ~(1 << terrain) : roundMask;
        }

        private bool TrySampleNavMesh(Vector3 target, float radius, out Vector3 point)
        {
            if (NavMesh.SamplePosition(
                target, out var hit, radius, ResolveAreaMask()))
            {
                point = hit.position;
                return true;
            }
            // On failure the target comes back unchanged, and the return value tells the two cases
            // apart.
            point = target;
            return false;
        }

        private static float EdgeClearance(Vector3 point, out Vector3 edge)
        {
            // Measures across all areas. With no edge found, clearance is 0, which the callers
            // treat as too close.
            if (NavMesh.FindClosestEdge(point, out var hit, NavMesh.AllAreas))
            {
                edge = hit.position;
                return hit.distance;
            }
            edge = point;
            return 0f;
        }

        private bool TryClearPoint(Vector3 candidate, float sampleRadius,
            out Vector3 point, out float clearance)
        {
            // Only a full pass counts, so points graded Edge (0.9 to 1.6 m) are rejected here too.
            return MeasureClearPoint(candidate, sampleRadius, out point, out clearance)
                == ClearanceFault.None;
        }

        // Grades a candidate: navmesh first, then nudged off a thin edge toward
        // the open interior, then the body-volume probe. Reports which test failed.
        private ClearanceFault MeasureClearPoint(Vector3 candidate, float sampleRadius,
            out Vector3 point, out float clearance)
        {
            clearance = 0f;
            if (!TrySampleNavMesh(candidate, sampleRadius, out point))
                return ClearanceFault.NoNavMesh;

            var preferred = 1.6f;
            clearance = EdgeClearance(point, out var edge);
            // The nudge aims 0.3 m past the preferred 1.6 m. For example, a clearance of 1.0 moves
            // the point 0.9 m away from the edge.
            if (clearance < preferred)
            {
                var away = point - edge;
                away.y = 0f;
                // A point lying on the edge gives no direction to push, so it keeps its original
                // clearance.
                if (away.sqrMagnitude > 0.0001f)
                {
                    var nudged = point + away.normalized *
                        (preferred - clearance + 0.3f);
                    if (TrySampleNavMesh(nudged, 2f, out var revised))
                    {
                        var revisedClearance = EdgeClearance(revised, out _);
                        // The revised point is kept only if it is farther from an edge than the
                        // first sample.
                        if (revisedClearance > clearance)
                        {
                            point = revised;
                            clearance = revisedClearance;
                        }
                    }
                }
            }
            // Below 0.9 m the point is rejected before the physics probe runs. Between
            // that and 1.6 m it passes the probe but is still reported as Edge.
            if (clearance < 0.9f) return ClearanceFault.Edge;
            if (BodyObstructedAt(point)) return ClearanceFault.Probe;
            return clearance < preferred ? ClearanceFault.Edge : ClearanceFault.None;
        }

        // Body volume, 1.9 m above the sample.
        private bool BodyObstructedAt(Vector3 point)
        {
            // A 1.2 m sphere centred 1.9 m up tests the clearance mask, including railings.
            // Trigger colliders are ignored.
            return Physics.CheckSphere(
                point + Vector3.up * 1.9f,
                1.2f, _clearanceMask, QueryTriggerInteraction.Ignore);
        }

        private static string FaultName(ClearanceFault fault)
        {
            return fault switch
            {
                ClearanceFault.NoNavMesh => "navmesh",
                ClearanceFault.Edge      => "edge",
                ClearanceFault.Probe     => "probe",
                _                        => "clear",
            };
        }

        // The whole corridor, not just the destination, must keep
        // 0.9 m clearance; the edge query is sampled every 1.5 m along it.
        private bool PathIsClear(Vector3 from, Vector3 to, out float minClearance,
            out bool complete)
        {
            minClearance = 0f;
            complete = false;
            // One path object is created once and reused for every corridor query.
            if (_clearancePath == null) _clearancePath = new NavMeshPath();
            // The start snaps onto the navmesh within 2 m. When that fails the raw position is
            // used.
            TrySampleNavMesh(from, 2f, out var origin);
            if (!NavMesh.CalculatePath(origin, to, ResolveAreaMask(), _clearancePath) ||
                _clearancePath.status == NavMeshPathStatus.PathInvalid)
            {
                return false;
            }
            complete = _clearancePath.status == NavMeshPathStatus.PathComplete;
            // The number of corners read is limited by the size of _pathCorners.
            var cornerCount = _clearancePath.GetCornersNonAlloc(_pathCorners);
            const float sampleStep = 1.5f;
            // The first sample falls at 1.5 × ceil(1.9 / 1.5) = 3.0 m, and later ones at 4.5, 6.0
            // m and so on. The stretch at the bull's own feet is not sampled.
            var nextSample = sampleStep * Mathf.Ceil(1.9f / sampleStep);
            var travelled = 0f;
            var samples = 0;
            minClearance = float.MaxValue;
            // Sampling stops at 48 samples, which reaches about 3 + 47 × 1.5 = 73.5 m. Any path
            // beyond that is not checked.
            for (var c = 1; c < cornerCount && samples < 48; c++)
            {
                var a = _pathCorners[c - 1];
                var b = _pathCorners[c];
                var length = Vector3.Distance(a, b);
                if (length < 0.001f) continue;
                while (nextSample <= travelled + length && samples < 48)
                {
                    // The sample is placed by distance travelled into the current segment, so
                    // spacing stays 1.5 m across corners.
                    var sample = Vector3.Lerp(a, b, (nextSample - travelled) / length);
                    var clearance = EdgeClearance(sample, out _);
                    samples++;
                    nextSample += sampleStep;
                    if (clearance < minClearance) minClearance = clearance;
                    // The first narrow sample fails the whole path at once, and minClearance then
                    // holds that sample's value.
                    if (clearance < 0.9f) return false;
                }
                travelled += length;
            }
            // A path shorter than 3 m gets no samples, so its endpoint clearance is used instead.
            if (samples == 0)
            {
                minClearance = EdgeClearance(
                    cornerCount > 0 ? _pathCorners[cornerCount - 1] : to, out _);
            }
            // A partial path fails even if every sampled point is wide.
            return complete && minClearance >= 0.9f;
        }

        // Checks a trip destination; with checkPath, a trip longer than 8 m also
        // has its corridor checked.
        private bool TryClearTripServer(Vector3 target, float sampleRadius,
            bool checkPath, out Vector3 point, out string reason)
        {
            var fault = MeasureClearPoint(target, sampleRadius, out point, out _);
            if (fault != ClearanceFault.None)
            {
                reason = FaultName(fault);
                return false;
            }
            if (checkPath)
            {
                var from = transform.position;
                // Trips within 8 m skip the path query and rely on the destination check alone.
                if (PlanarDistance(from, point) > 8f &&
                    !PathIsClear(from, point, out _, out _))
                {
                    reason = "path";
                    return false;
                }
            }
            reason = FaultName(ClearanceFault.None);
            return true;
        }

        // Tries each search bearing around `angle` on the nominal ring and, when
        // there is room, on a ring 1 m closer. A candidate must be clear, stay
        // outside the graze exclusions, keep away from a recently blocked slot
        // point, and have a clear path when it is more than 8 m away.
        private bool TryFindClearRingPoint(Vector3 centre, float angle, float distance,
            float sampleRadius, out Vector3 point)
        {
            var from = transform.position;
            var shipExclusion = ShipExclusionEverywhere;
            // A bull already outside the graze exclusions must stay outside. One that starts
            // inside may accept points inside.
            var startsClear = !shipExclusion || IsClearOfGrazeExclusions(from);
            var avoiding = UnityEngine.Time.time < _slotAvoidUntil;
            const float avoidRadiusSqr = 4f;
            // A second ring 1 m closer is tried only if it stays at least 1 m from the centre. For
            // example, a distance of 1.5 searches one ring.
            var rings = distance - 1f >= 1f ? 2 : 1;
            for (var ring = 0; ring < rings; ring++)
            {
                var ringDistance = distance - ring * 1f;
                for (var i = 0; i < RingSearchBearings.Length; i++)
                {
                    var candidate = centre + SlotOffset(angle + RingSearchBearings[i], ringDistance);
                    // The candidate is pulled outside the exclusions before grading, since grading
                    // may shift it again.
                    if (shipExclusion) candidate = ClampOutsideGrazeExclusions(from, candidate);
                    if (!TryClearPoint(candidate, sampleRadius, out var clear, out _)) continue;
                    if (shipExclusion && startsClear && !IsClearOfGrazeExclusions(clear)) continue;
                    if (avoiding)
                    {
                        var dx = clear.x - _slotAvoidPoint.x;
                        var dz = clear.z - _slotAvoidPoint.z;
                        // While the avoidance window lasts, points within 2 m (4 squared) of the
                        // blocked destination are skipped.
                        if (dx * dx + dz * dz < avoidRadiusSqr) continue;
                    }
                    if (PlanarDistance(from, clear) > 8f &&
                        !PathIsClear(from, clear, out _, out _))
                    {
                        continue;
                    }
                    point = clear;
                    return true;
                }
            }
            // Failure returns the default vector. Callers must check the return value.
            point = default;
            return false;
        }

        private bool TryResolveSlotPointServer(Vector3 centre, Vector3 slot,
            out Vector3 point)
        {
            var now = UnityEngine.Time.time;
            var cacheTolerance = 1f;
            // A new search runs when there is no cached pick, when a failed pick's retry time has
            // come, or when the slot moves more than 1 m. A successful pick is reused until the
            // slot moves.
            var rawMoved = !_slotPickValid ||
                (slot - _slotPickRaw).sqrMagnitude > cacheTolerance * cacheTolerance;
            if (!_slotPickValid ||
                (!_slotPickFound && now >= _slotPickRetryTime) ||
                rawMoved)
            {
                _slotPickValid = true;
                _slotPickRaw = slot;
                var offset = slot - centre;
                offset.y = 0f;
                _slotPickFound = TryFindClearRingPoint(centre,
                    BearingDegrees(offset), offset.magnitude, 4f,
                    out _slotPickPoint);
                if (!_slotPickFound)
                {
                    // Failure waits 3 s before searching again. The retry moves earlier when the
                    // avoidance window ends first, for example at 11.5 s when now is 10 s and
                    // avoidance ends at 11.5 s.
                    _slotPickRetryTime = now + 3f;
                    if (now < _slotAvoidUntil && _slotAvoidUntil < _slotPickRetryTime)
                        _slotPickRetryTime = _slotAvoidUntil;
                    if (DebugLogsEnabled)
                    {
                        Dbg($"#{NetworkObjectId}: no clear point or path near its slot {slot} " +
                            $"(±45°, 1 m closer); stands where it is, searches again in " +
                            $"{_slotPickRetryTime - now:0.0} s.");
                    }
                }
            }
            // A cache hit returns the stored point and result without searching.
            point = _slotPickPoint;
            return _slotPickFound;
        }

        // Probes ahead every 0.25 s and samples the position every 0.5 s.
        private void TickBlockedServer()
        {
            var now = UnityEngine.Time.time;
            var probeDue = now >= _nextProbeTime;
            var sampleDue = now >= _nextStuckSampleTime;
            // Each due timer is advanced only when it fires, so the probe and sampler keep their
            // own rhythms.
            if (!probeDue && !sampleDue) return;
            if (probeDue) _nextProbeTime = now + 0.25f;
            if (sampleDue) _nextStuckSampleTime = now + 0.5f;
            if (!CanTrackBlockedServer(now))
            {
                // Leaving a trackable state clears the buffers, so a later window starts fresh
                // instead of mixing in old positions.
                ResetBlockedTrackingServer();
                return;
            }
            // When the probe triggers a repick, the stuck sample is skipped for that tick because
            // tracking has just been reset.
            if (probeDue && ProbeBlockedServer()) return;
            if (sampleDue) SampleStuckServer();
        }

        // Both detectors run only while a grazing, fleeing or recovering bull
        // walks a live path.
        private bool CanTrackBlockedServer(float now)
        {
            switch (base.currentBehaviourStateIndex)
            {
                case StateGraze:
                case StateFlee:
                case StateRecover:
                    break;
                default:
                    return false;
            }
            if (!_moving || _turningInPlace || _backAwayTime > 0f ||
                now < _blockedGraceUntil || now < _ambientBusyUntil || IsLyingServer)
            {
                return false;
            }
            if (_listenActive && _listenStaring) return false;
            if (EnemyStun.IsStunned(this) || agent == null || !agent.enabled ||
                !agent.isOnNavMesh || agent.pathPending || !agent.hasPath)
            {
                return false;
            }
            // A stopped agent is not tracked even if it still holds a path.
            return !agent.isStopped;
        }

        private void ResetBlockedTrackingServer()
        {
            // Clearing the count and head empties the position window without touching the array.
            _stuckSampleCount = 0;
            _stuckSampleHead = 0;
            _probeHitStreak = 0;
            RestoreProbeSpeedServer();
        }

        private void RestoreProbeSpeedServer()
        {
            if (!_probeSlowed) return;
            _probeSlowed = false;
            // Reapplying the current tier's motion undoes the probe's walk-speed cap.
            ConfigureAgentMotion(_agentTier);
        }

        // A ring buffer of recent positions; a full window that moved less than
        // 0.4 m counts as stuck.
        private void SampleStuckServer()
        {
            var walkPitch = 0.5f;
            // At a desired speed of 0.5 m/s or less the window is emptied, so slowing or stopping
            // on purpose never counts as stuck.
            if (agent.desiredVelocity.sqrMagnitude <= walkPitch * walkPitch)
            {
                _stuckSampleCount = 0;
                _stuckSampleHead = 0;
                return;
            }
            var position = transform.position;
            var bufferSize = _stuckSamples.Length;
            _stuckSamples[_stuckSampleHead] = position;
            _stuckSampleHead = (_stuckSampleHead + 1) % bufferSize;
            // No judgement is made until the buffer is full. A buffer of N slots covers (N − 1) ×
            // 0.5 s.
            if (_stuckSampleCount < bufferSize) _stuckSampleCount++;
            if (_stuckSampleCount < bufferSize) return;
            // The oldest sample is the slot _stuckSampleHead is about to write.
            if (PlanarDistance(_stuckSamples[_stuckSampleHead], position) <
                0.4f)
            {
                RepickBlockedServer("stuck", null, 0f);
            }
        }

        // A forward box sweep; two consecutive hits count as blocked.
        private bool ProbeBlockedServer()
        {
            var speed = _planarSpeed;
            // Below 0.5 m/s nothing is probed. The streak resets and any speed cap is lifted.
            if (speed <= 0.5f ||
                !FindProbeObstacleServer(transform.forward,
                    0.5f + speed * 0.5f,
                    out var probeHit))
            {
                _probeHitStreak = 0;
                RestoreProbeSpeedServer();
                return false;
            }
            _probeHitStreak++;
            // The first hit while trotting caps speed at walk speed. The cap lasts until a probe
            // finds nothing or tracking resets.
            if (_agentTier == MotionTier.Trot && !_probeSlowed)
            {
                _probeSlowed = true;
                agent.speed = Mathf.Min(agent.speed, WalkSpeed);
            }
            // Two hits in a row are needed, about 0.25 s apart at the probe rate.
            if (_probeHitStreak < 2) return false;
            RepickBlockedServer("probe", probeHit.collider, probeHit.distance);
            return true;
        }

        // Nearest steep obstacle ahead, ignoring the bull itself and other bulls.
        private bool FindProbeObstacleServer(Vector3 direction, float distance,
            out RaycastHit obstacle)
        {
            obstacle = default;
            var origin = transform.position + Vector3.up * 1.9f;
            // The box is 2.8 m wide, 1.6 m tall and 0.4 m deep, centred 1.9 m up and turned with
            // the bull.
            var half = new Vector3(
                1.4f,
                0.8f,
                0.2f);
            // Hits beyond the length of _probeHits are dropped.
            var count = Physics.BoxCastNonAlloc(origin, half, direction, _probeHits,
                transform.rotation, distance, _clearanceMask,
                QueryTriggerInteraction.Ignore);
            var found = false;
            for (var i = 0; i < count; i++)
            {
                var hit = _probeHits[i];
                var collider = hit.collider;
                // Hits skipped are zero-distance overlaps at the start, surfaces whose normal has
                // y ≥ 0.6 (gentle enough slopes), the bull's own colliders and any other bull.
                if (collider == null || hit.distance <= 0f || hit.normal.y >= 0.6f ||
                    collider.transform.IsChildOf(transform) ||
                    collider.GetComponentInParent<BeetleBullAI>() != null)
                {
                    continue;
                }
                if (!found || hit.distance < obstacle.distance)
                {
                    obstacle = hit;
                    found = true;
                }
            }
            return found;
        }

        private void RepickBlockedServer(string cause, Collider obstacle, float obstacleDistance)
        {
            var oldDestination = _moveTarget;
            var displacement = 0f;
            var stalledSeconds = 0f;
            if (_stuckSampleCount > 0)
            {
                // A buffer that is not yet full still starts at index 0. Once full, the oldest
                // sample sits at the head.
                var oldest = _stuckSampleCount < _stuckSamples.Length ? 0 : _stuckSampleHead;
                displacement = PlanarDistance(_stuckSamples[oldest], transform.position);
                // Elapsed time follows from the 0.5 s sample spacing, for example 4 samples give
                // 1.5 s.
                stalledSeconds = (_stuckSampleCount - 1) * 0.5f;
            }
            ResetBlockedTrackingServer();
            // Detection is paused for 1 s after a repick so the new route can get going.
            _blockedGraceUntil = UnityEngine.Time.time + 1f;

            var repick = ChooseBlockedRepickServer();
            if (DebugLogsEnabled)
            {
                string obstructionDetail = obstacle != null
                    ? $" ('{obstacle.name}' {obstacleDistance:0.0} m ahead)"
                    : string.Empty;
                Dbg($"#{NetworkObjectId}: {cause}{obstructionDetail}: moved "
                    + $"{displacement:0.00} m in {stalledSeconds:0.0} s, destination "
                    + $"{oldDestination} {PlanarDistance(transform.position, oldDestination):0.0} m off; {BlockedRepickName(repick)}.");
            }
            ApplyBlockedRepickServer(repick);
        }

        private BlockedRepick ChooseBlockedRepickServer()
        {
            // The order decides the outcome: fleeing, non-grazing and sparring come first, then
            // listening, active reactions and separation. Followers come after those, and the
            // leader's migration or graze walk comes last.
            if (base.currentBehaviourStateIndex == StateFlee) return BlockedRepick.FleeSpot;
            if (base.currentBehaviourStateIndex != StateGraze) return BlockedRepick.Stand;
            if (_sparPartner != null) return BlockedRepick.Stand;
            if (_listenActive) return BlockedRepick.StareHere;
            if (_reaction == Reaction.StepBack) return BlockedRepick.StepBackEnd;
            if (_reaction == Reaction.Curious) return BlockedRepick.CuriousEnd;
            if (_reaction == Reaction.TrotBurst) return BlockedRepick.BurstEnd;
            if (_reaction != Reaction.None) return BlockedRepick.Stand;
            if (_separating) return BlockedRepick.SeparationEnd;
            if (ResolveLeaderServer() != this) return BlockedRepick.SlotPoint;
            if (_grazePhase == GrazePhase.Walk && _herd != null && _herd.Migrating)
                return BlockedRepick.MigrationEnd;
            return _grazePhase == GrazePhase.Walk ? BlockedRepick.GrazeSpot : BlockedRepick.Stand;
        }

        private static string BlockedRepickName(BlockedRepick repick) => repick switch
        {
            BlockedRepick.GrazeSpot => "picking a new graze spot",
            BlockedRepick.FleeSpot => "re-picking its flee spot",
            BlockedRepick.SlotPoint => "taking an alternate slot point",
            BlockedRepick.StepBackEnd => "step back ends",
            BlockedRepick.BurstEnd => "trot burst ends",
            BlockedRepick.SeparationEnd => "separation step ends",
            BlockedRepick.StareHere => "stares from here",
            BlockedRepick.MigrationEnd => "migration ends, picking a new graze spot",
            BlockedRepick.CuriousEnd => "curious approach ends",
            _ => "stands",
        };

        private void ApplyBlockedRepickServer(BlockedRepick repick)
        {
            switch (repick)
            {
                case BlockedRepick.GrazeSpot:
                    StandStill();
                    BeginWalkToGrazeSpot();
                    break;
                case BlockedRepick.FleeSpot:
                    // The flee target is cleared and the next flee pick made due now, so the flee
                    // tick picks a fresh spot on its next run.
                    _fleeTargetSet = false;
                    _nextFleePickTime = UnityEngine.Time.time;
                    StandStill();
                    break;
                case BlockedRepick.SlotPoint:
                    // Remember the blocked destination so the next slot search
                    // avoids it.
                    _slotAvoidPoint = _moveTarget;
                    _slotAvoidUntil = UnityEngine.Time.time + 10f;
                    // The slot cache is invalidated so the next resolve searches again, now
                    // avoiding the blocked point for 10 s.
                    _slotPickValid = false;
                    _followerSettled = false;
                    StandStill();
                    break;
                case BlockedRepick.StepBackEnd:
                    // The follow slot is re-anchored before the reaction ends.
                    ReanchorFollowSlotServer(); EndReactionServer(true,
                        "step back blocked");
                    break;
                case BlockedRepick.BurstEnd:
                    EndReactionServer(true, "burst blocked");
                    break;
                case BlockedRepick.SeparationEnd:
                    EndSeparationServer(ResolveLeaderServer());
                    break;
                case BlockedRepick.StareHere:
                    BeginStareServer(UnityEngine.Time.time);
                    break;
                case BlockedRepick.MigrationEnd:
                    // Migration ends before a new graze walk starts.
                    EndMigrationServer(_herd, "blocked trip");
                    StandStill();
                    BeginWalkToGrazeSpot();
                    break;
                case BlockedRepick.CuriousEnd:
                    EndReactionServer(true, "blocked");
                    break;
                default:
                    StandStill();
                    break;
            }
        }

        private bool TurnFootprintBlockedServer()
        {
            // A wider 1.7 m sphere at body height tests the footprint mask. That mask excludes
            // Terrain, so terrain alone never reports this as blocked.
            return Physics.CheckSphere(transform.position +
                    Vector3.up * 1.9f,
                1.7f, _footprintMask,
                QueryTriggerInteraction.Ignore);
        }
    }

}
