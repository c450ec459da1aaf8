/*
 * Server-side doll movement logic for two behaviours: stooping under low overhead openings on her
 * path, and peeking through an opening at a player she cannot see. Each tick,
 * TickServerDoorwayDuck calls TryMeasureDoorwayDuck, which fills the shared sample buffers through
 * BuildDuckLookaheadSamples and casts upward rays from them. A found opening is latched into the
 * _serverDuckHold* fields, and later ticks keep, resize or release that hold using
 * MeasureFootprintOverheadDrop; the held drop becomes a crouch amount. The peek runs through
 * TryBeginServerPeek, then TickServerPeek moves it from Approach to Lean to Launch. EndServerPeek
 * records cooldowns and clears the peek fields, and WriteServerPeekState publishes each phase
 * change to the network variable.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SyroLix
{
    public sealed partial class CreepyDollAI : EnemyAI
    {
        // Server: crouch when her crown would clip an opening ahead.
        // Returns the crouch amount for this tick.
        private float TickServerDoorwayDuck()
        {
            // The same crown height feeds both the path measurement and the footprint measurement,
            // so both compare clearance against one value per tick.
            float crownHeight = ServerCrownHeightAboveRoot();
            // The bool result is ignored here; travelDirection is only used in the dot product
            // that asks whether the remembered point still lies ahead. TryMeasureDoorwayDuck calls
            // this again and bails out itself when it fails.
            TryGetDoorwayClearanceDirection(out Vector3 travelDirection);
            bool travelling = DollIsTravelling();
            // Minimum distance, measured along the remembered doorway's axis, that the root must
            // have passed the current lintel; only the result of that comparison is handed to
            // DoorwayDuckLatchesNewOpening.
            float holdSpan = 0.45f;

            // These defaults survive whenever the && chain below short-circuits before the
            // measurement runs, so freshSampleIndex stays -1 unless a measurement succeeded.
            float requiredDrop = 0f;
            float freshAperture = 0f;
            Vector3 freshPoint = Vector3.zero;
            Vector3 freshAxis = Vector3.zero;
            int freshSampleIndex = -1;
            Collider freshCollider = null;
            // Evaluation stops at the first false operand, so the raycasts in
            // TryMeasureDoorwayDuck only run when ducking is enabled, head height is known, she is
            // not standing up to claw, and she is travelling.
            bool wantsDuck = DoorwayDuckEnabled && _hasStandingHeadHeight &&
                             !_serverStandingToClaw && travelling &&
                             TryMeasureDoorwayDuck(crownHeight,
                                 out requiredDrop,
                                 out freshAperture,
                                 out freshPoint,
                                 out freshAxis,
                                 out freshSampleIndex,
                                 out freshCollider);
            // Latching only happens when wantsDuck is true. That guarantees freshSampleIndex is a
            // valid index into the sample buffers built by this tick's measurement.
            if (wantsDuck && HushdollPerception.DoorwayDuckLatchesNewOpening(
                    _serverDuckHoldActive, _serverDuckHoldDropMeters, requiredDrop,
                    ServerTravelPastRememberedLintel() >= holdSpan,
                    DoorwayDuckMinimumLocomotionSpeed))
            {
                // aheadMeters is the path distance at which the blocking sample was placed. The
                // floor offset is that sample's height minus the root height, e.g. a sample at y
                // 3.2 with the root at y 3.0 gives +0.20.
                LatchServerDuckHold(requiredDrop, freshAperture, freshPoint, freshAxis,
                    freshCollider, _duckSampleAheadBuffer[freshSampleIndex],
                    _duckSampleBuffer[freshSampleIndex].y - transform.position.y,
                    fromFootprint: false);
            }

            // NaN means no release happened this tick. It is only replaced when the hold is
            // released, and the duck-end log uses IsFinite to decide whether to print it.
            float playerDrop = float.NaN;
            if (_serverDuckHoldActive)
            {
                // The flat offset from root to remembered point is used twice: for the 6 m
                // distance test and, dotted with travelDirection, to tell whether the point is
                // still ahead (positive) or behind.
                Vector3 offsetPoint = FlatOf(_serverDuckLowestOverheadPoint - transform.position);
                // More than 6 m away from the remembered blocking point.
                bool blockingPointTooFar = offsetPoint.sqrMagnitude > 36f;
                // For example, with the hold axis along +z, a remembered point at z 10 and the
                // root at z 10.8, this returns 0.8.
                float travelPastLintel = ServerTravelPastRememberedLintel();
                // Release evidence is the body's current footprint.
                float footprintDrop = MeasureFootprintOverheadDrop(crownHeight,
                    out Vector3 footprintPoint, out float footprintAperture, out Collider footprintCollider);
                // Beyond 6 m the hold is dropped outright, whatever ClassifyDuckHold would decide.
                DuckHoldStep hold = blockingPointTooFar
                    ? DuckHoldStep.Release
                    : HushdollPerception.ClassifyDuckHold(
                        travelPastLintel, HushdollTuning.DoorwayDuckFootprintRearMeters,
                        0.25f, _serverDuckHoldDropMeters, footprintDrop,
                        0.009f, DoorwayDuckMinimumLocomotionSpeed,
                        travelling, Vector3.Dot(offsetPoint, travelDirection) > 0f, wantsDuck);
                // travelPastLintel is copied into playerDrop before ReleaseServerDuckHold runs.
                // After the release, ServerTravelPastRememberedLintel would return 0 because the
                // hold is no longer active.
                if (hold == DuckHoldStep.Release)
                {
                    playerDrop = travelPastLintel;
                    ReleaseServerDuckHold();
                }
                else if (hold == DuckHoldStep.ResizeToFootprint)
                {
                    // A footprint hold takes the body's flat forward as its axis. Later
                    // travel-past measurements then run along her facing, from the first blocking
                    // footprint column.
                    Vector3 bodyForward = ServerBodyForward();
                    float previousDrop = _serverDuckHoldDropMeters;
                    // This is read before LatchServerDuckHold sets the footprint flag. The log
                    // below therefore fires only on the first switch from a path hold to a
                    // footprint hold, not on every resize.
                    bool firstFootprintHold = !_serverDuckHoldFromFootprint;
                    // aheadMeters becomes the signed forward distance of the blocking column from
                    // the root, negative when it is behind her. The floor offset is 0 because
                    // footprint rays are measured from root height.
                    LatchServerDuckHold(footprintDrop, footprintAperture, footprintPoint, bodyForward,
                        footprintCollider, Vector3.Dot(FlatOf(footprintPoint - transform.position), bodyForward), 0f,
                        fromFootprint: true);
                    if (_serverDuckActive && firstFootprintHold)
                    {
                        LogHeadStateEvent($"duck hold moves to her footprint: {travelPastLintel:0.00} m past the remembered " +
                                          $"lintel, {DescribeDuckHoldSource()} still overhead, required drop " +
                                          $"{previousDrop:0.00} -> {footprintDrop:0.00} m; she stays stooped.");
                    }
                }
            }

            // With no active hold the required drop is zero, so a release on this tick feeds a
            // zero drop into the crouch mapping.
            _serverRequiredDoorwayDropMeters = _serverDuckHoldActive ? _serverDuckHoldDropMeters : 0f;
            float targetCrouch = HushdollPerception.CrouchAmountForCrownDrop(_serverRequiredDoorwayDropMeters);

            // Crouch only switches the _serverDuckActive flag and logs on transitions; while it
            // stays positive, later ticks return the new crouch amount silently.
            if (targetCrouch > 0f)
            {
                if (!_serverDuckActive)
                {
                    _serverDuckActive = true;
                    // If the required drop is beyond what the stoop can deliver,
                    // the overshoot is what makes her crown pierce the lintel.
                    float stoopOvershoot = Mathf.Max(0f,
                        _serverRequiredDoorwayDropMeters -
                        HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableCrownDropMetres, targetCrouch));
                    LogHeadStateEvent("duck begin: " +
                                      $"crown={crownHeight:0.00} m, aperture={_serverDuckHoldApertureHeight:0.00} m, " +
                                      $"required drop={_serverRequiredDoorwayDropMeters:0.00} m, crouch={targetCrouch:0.00}" +
                                      (stoopOvershoot > 0.01f
                                          ? $" (capped: {stoopOvershoot:0.00} m past the stoop's cap; the head clips the frame)"
                                          : "") +
                                      $"; {DescribeDuckHoldSource()}.");
                }
            }
            else if (_serverDuckActive)
            {
                // This branch runs on the first tick with no positive crouch after ducking.
                // playerDrop is finite only if the hold was released in this same tick.
                _serverDuckActive = false;
                LogHeadStateEvent($"duck end: crown clear of the opening (crown={crownHeight:0.00} m" +
                                  (HushdollPerception.IsFinite(playerDrop)
                                      ? $", root {playerDrop:0.00} m past it, footprint clear to " +
                                        $"{HushdollPerception.DoorwayFootprintFrontMeters(CurrentBodyRest(), DoorwayDuckCrownAboveHeadBone):0.00} m ahead"
                                      : "") +
                                  "), she stands up.");
            }
            // The crouch amount is recomputed from scratch every tick from the held drop, so
            // dropping the hold brings it back to whatever zero drop maps to.
            return targetCrouch;
        }

        /// <summary>
        /// This overwrites every hold field together, so a footprint resize fully replaces a path
        /// hold. It does not touch _serverDuckActive or _serverRequiredDoorwayDropMeters; the tick
        /// sets those afterwards.
        /// </summary>
        private void LatchServerDuckHold(float drop, float aperture, Vector3 point, Vector3 axis,
            Collider source, float aheadMeters, float floorOffset, bool fromFootprint)
        {
            _serverDuckHoldActive = true;
            _serverDuckHoldDropMeters = drop;
            _serverDuckHoldApertureHeight = aperture;
            _serverDuckLowestOverheadPoint = point;
            _serverDuckLowestOverheadAxis = axis;
            _serverDuckHoldCollider = source;
            _serverDuckHoldAheadMeters = aheadMeters;
            _serverDuckHoldFloorOffset = floorOffset;
            _serverDuckHoldFromFootprint = fromFootprint;
        }

        /// <summary>
        /// Builds log text only. A missing or destroyed collider fails Unity's object truth test
        /// and prints as '?'.
        /// </summary>
        private string DescribeDuckHoldSource()
        {
            Collider source = _serverDuckHoldCollider;
            string blocker = source
                ? "'" + source.name + "' (layer " + LayerMask.LayerToName(source.gameObject.layer) + ")"
                : "'?'";
            if (_serverDuckHoldFromFootprint)
            {
                return blocker + " over her footprint " +
                       $"{_serverDuckHoldAheadMeters:0.00} m ahead of the root";
            }
            // The format string shows an explicit sign: +0.12 above the root, -0.05 below, and
            // 0.00 for zero.
            return "overhead " + blocker + $" {_serverDuckHoldAheadMeters:0.00} m ahead on the path, sample floor " +
                   $"{_serverDuckHoldFloorOffset:+0.00;-0.00;0.00} m vs root (path sample height)";
        }

        /// <summary>
        /// Unlike ReleaseServerDuckHold on its own, this also clears the active flag, so no
        /// duck-end transition is left for the next tick to log.
        /// </summary>
        private void ClearServerDoorwayDuck()
        {
            _serverDuckActive = false;
            ReleaseServerDuckHold();
        }

        // Forget the latched doorway and the drop it required.
        private void ReleaseServerDuckHold()
        {
            // Besides the latched doorway, this also zeroes the required drop and the doorway
            // crouch amount.
            _serverDuckHoldActive = false;
            _serverDuckHoldDropMeters = 0f;
            _serverDuckHoldApertureHeight = 0f;
            _serverDuckLowestOverheadPoint = Vector3.zero;
            _serverDuckLowestOverheadAxis = Vector3.zero;
            _serverDuckHoldCollider = null;
            _serverDuckHoldAheadMeters = 0f;
            _serverDuckHoldFloorOffset = 0f;
            _serverDuckHoldFromFootprint = false;
            _serverRequiredDoorwayDropMeters = 0f;
            _serverDoorwayCrouchAmount = 0f;
        }

        /// <summary>
        /// Falls back to world forward when her forward is nearly vertical, that is when the
        /// flattened vector's squared length is 0.0001 or less (a length of 0.01 m).
        /// </summary>
        private Vector3 ServerBodyForward()
        {
            Vector3 forward = FlatOf(transform.forward);
            return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        }

        // Measured along the remembered doorway's own axis, not as straight-line
        // distance. Positive = root has come forward past where the doorway was
        // first measured.
        private float ServerTravelPastRememberedLintel()
        {
            // Returns zero with no hold. The hold-span comparison in the tick is then false for
            // any positive span.
            if (!_serverDuckHoldActive)
            {
                return 0f;
            }
            // The axis is flattened before use. A vertical or zero axis gives no usable direction,
            // so the result is 0.
            Vector3 axis = _serverDuckLowestOverheadAxis;
            axis.y = 0f;
            if (axis.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }
            // Height is removed from the offset too, so stairs or slopes do not change the
            // along-axis distance.
            Vector3 offset = transform.position - _serverDuckLowestOverheadPoint;
            offset.y = 0f;
            return Vector3.Dot(offset, axis.normalized);
        }

        // How far her crown has to drop for the body to pass under the lowest
        // overhead surface ahead on her path, and that surface's clearance height.
        private bool TryMeasureDoorwayDuck(float crownHeight,
            out float requiredDrop,
            out float apertureHeight,
            out Vector3 lowestOverheadPoint,
            out Vector3 lowestOverheadAxis,
            out int lowestSampleIndex,
            out Collider lowestCollider)
        {
            // Every out value gets a neutral default first, so each early false return leaves
            // zeros, -1 and null for the caller.
            requiredDrop = 0f;
            apertureHeight = 0f;
            lowestOverheadPoint = Vector3.zero;
            lowestOverheadAxis = Vector3.zero;
            lowestSampleIndex = -1;
            lowestCollider = null;
            if (!TryGetDoorwayClearanceDirection(out Vector3 direction))
            {
                return false;
            }

            // Without an agent, a 0.5 m radius stands in for the body width in the lookahead
            // calculation.
            float radius = agent ? agent.radius : 0.5f;
            // 0.6 and 6 are passed to DoorwayLookaheadDistance along with speed, radius and the
            // tuning minimum; the result is the distance the samples will cover.
            float lookahead = HushdollPerception.DoorwayLookaheadDistance(
                ServerDuckLocomotionSpeed(), radius, HushdollTuning.DoorwayDuckLookaheadMinimumMeters, 0.6f, 6f);
            // Reach far enough to cover the span her crown leads her root by.
            lookahead += HushdollPerception.DoorwayCrownLeadMeters(CurrentBodyRest());
            // The count is bounded by the sample buffer's length, and zero means there was nothing
            // to probe.
            int sampleCount = BuildDuckLookaheadSamples(transform.position, direction, lookahead);
            if (sampleCount <= 0)
            {
                return false;
            }

            int mask = ResolveLineOfSightMask();
            // The ray starts at chest height, so the chest height is subtracted to make it reach
            // the crown plus the margin, plus 1.5 m.
            float rayLength = crownHeight + DoorwayDuckClearanceMargin + 1.5f -
                              DoorwayDuckChestProbeHeight;
            // MaxValue and -1 mark that no sample has yet produced a qualifying hit.
            float lowestClearanceHeight = float.MaxValue;
            int nearest = -1;
            Collider nearestCollider = null;
            for (int i = 0; i < sampleCount; i++)
            {
                Vector3 point = _duckSampleBuffer[i];
                // Nudge the probe forward along the path into the lintel.
                Vector3 probeOrigin = point + _duckSampleAxisBuffer[i] * DoorwayLintelProbeInset +
                                      Vector3.up * DoorwayDuckChestProbeHeight;
                // A ray that hits nothing within reach means no overhead surface at this sample,
                // so the sample is skipped.
                if (!Physics.Raycast(probeOrigin, Vector3.up,
                        out RaycastHit hit, rayLength, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                // Hits on her own child colliders, and hits at essentially zero distance (the
                // probe starting at a surface), are ignored.
                if (!hit.collider || hit.collider.transform.IsChildOf(transform) || hit.distance <= 0.0001f)
                {
                    continue;
                }
                // Clearance is measured from this sample's own floor height, not from the root, so
                // openings up or down a slope are judged where they stand.
                float clearanceHeight = hit.point.y - point.y;
                // Clearances at or below the minimum are not treated as an opening at all.
                if (clearanceHeight <= DoorwayDuckMinimumClearanceHeight)
                {
                    continue;
                }
                // The strict comparison keeps the earlier, nearer sample when two samples have the
                // same clearance.
                if (clearanceHeight < lowestClearanceHeight)
                {
                    lowestClearanceHeight = clearanceHeight;
                    nearest = i;
                    nearestCollider = hit.collider;
                }
            }
            if (nearest < 0)
            {
                return false;
            }

            // A drop of zero or less means her crown plus the margin already fits under the lowest
            // surface.
            float drop = HushdollPerception.RequiredCrownDrop(crownHeight, lowestClearanceHeight,
                DoorwayDuckClearanceMargin);
            if (drop <= 0f)
            {
                return false;
            }
            Vector3 blockingPoint = _duckSampleBuffer[nearest];
            // Only the chosen lowest sample is lane-tested. If its lane is blocked, the whole
            // measurement fails even though another sample might have passed.
            if (DuckChestLaneBlocked(blockingPoint))
            {
                // The strip of floor her chest needs to reach the opening passes
                // through a wall, so there is no doorway to stoop under there.
                return false;
            }
            // Out values are only overwritten on success, after every rejection has been checked.
            requiredDrop = drop;
            apertureHeight = lowestClearanceHeight;
            lowestOverheadPoint = blockingPoint;
            lowestOverheadAxis = _duckSampleAxisBuffer[nearest];
            lowestSampleIndex = nearest;
            lowestCollider = nearestCollider;
            return true;
        }

        // Chest-height probe straight ahead from her feet towards the ground
        // point: true when blocking geometry lies on the strip she would occupy.
        private bool DuckChestLaneBlocked(Vector3 groundPoint)
        {
            // Points within 0.2 m of the root in plan view are treated as unblocked without
            // casting.
            Vector3 offset = FlatOf(groundPoint - transform.position);
            float reach = offset.magnitude;
            if (reach <= 0.2f)
            {
                return false;
            }
            Vector3 chestOrigin = transform.position + Vector3.up * DoorwayDuckChestProbeHeight;
            // The probe stops 0.1 m short of the point, so the lintel's own
            // wall at the opening does not count as blocking the lane.
            return DoorwayProbeHitsBlockingGeometry(chestOrigin, offset / reach,
                reach - 0.1f, out RaycastHit chestHit);
        }

        // Sample points along the agent's path corners up to the lookahead
        // distance, continuing in the travel direction past the last corner.
        private int BuildDuckLookaheadSamples(Vector3 origin, Vector3 direction, float lookahead)
        {
            // Spacing never falls below 0.1 m, which bounds the number of
            // samples on a long lookahead.
            float spacing = Mathf.Max(0.1f, DoorwayDuckSampleSpacingMeters);
            // The first sample sits one spacing ahead, not at the origin; for example, a spacing
            // of 0.25 and a lookahead of 1.0 give samples at 0.25, 0.5, 0.75 and 1.0.
            int count = 0;
            float traveled = 0f;
            float nextSampleAt = spacing;
            // Corner 0 of a NavMesh path is its start point, so the loop starts at index 1. With
            // zero or one corner the loop is skipped and the whole lookahead becomes a straight
            // run along direction.
            int cornerCount = TryGetDuckPathCorners(origin, lookahead);
            Vector3 from = origin;
            for (int i = 1; i < cornerCount; i++)
            {
                AppendDuckSamplesAlongSegment(from, _duckPathCornerBuffer[i], spacing, lookahead,
                    ref traveled, ref nextSampleAt, ref count);
                from = _duckPathCornerBuffer[i];
                // Stops early once the path already covers the lookahead or the sample buffer is
                // full.
                if (traveled >= lookahead || count >= _duckSampleBuffer.Length)
                {
                    return count;
                }
            }
            // Extends straight along the given direction for whatever lookahead remains after the
            // last corner. The loop above has already returned if traveled reached the lookahead,
            // so this length is positive.
            AppendDuckSamplesAlongSegment(from, from + direction * (lookahead - traveled), spacing, lookahead,
                ref traveled, ref nextSampleAt, ref count);
            return count;
        }

        private void AppendDuckSamplesAlongSegment(Vector3 from, Vector3 to, float spacing, float lookahead,
            ref float traveled, ref float nextSampleAt, ref int count)
        {
            // A zero-length segment is skipped without advancing traveled.
            Vector3 segment = to - from;
            float segmentLength = segment.magnitude;
            if (segmentLength < 0.0001f)
            {
                return;
            }
            // The stored axis is flattened so later probes nudge horizontally into the lintel. A
            // purely vertical segment keeps its 3D direction.
            Vector3 travelDirection = segment / segmentLength;
            Vector3 flatTravelDirection = new Vector3(travelDirection.x, 0f, travelDirection.z);
            if (flatTravelDirection.sqrMagnitude > 0.0001f)
            {
                travelDirection = flatTravelDirection.normalized;
            }

            // Sample positions are cumulative distances along the whole polyline. For example,
            // with traveled 1.0, a 0.6 m segment, the next sample at 1.25 and a spacing of 0.25,
            // points land at 0.25/0.6 and 0.5/0.6 of the segment, and 1.75 then falls past 1.6.
            while (nextSampleAt <= traveled + segmentLength && nextSampleAt <= lookahead &&
                   count < _duckSampleBuffer.Length)
            {
                Vector3 point = Vector3.Lerp(from, to, (nextSampleAt - traveled) / segmentLength);
                _duckSampleBuffer[count] = point;
                _duckSampleAxisBuffer[count] = travelDirection;
                // The path distance is stored per sample. The tick later reads it as the hold's
                // aheadMeters, at the same index as the point and axis.
                _duckSampleAheadBuffer[count] = nextSampleAt;
                count++;
                nextSampleAt += spacing;
            }
            // The whole segment length is added even when sampling stopped early, so the caller's
            // traveled check can end the walk.
            traveled += segmentLength;
        }

        private int TryGetDuckPathCorners(Vector3 origin, float lookahead)
        {
            // With no usable path, zero corners are returned and the samples run straight along
            // the travel direction.
            if (!agent || !agent.enabled || !agent.isOnNavMesh || !agent.hasPath || agent.pathPending)
            {
                return 0;
            }
            Vector3 targetOffset = agent.steeringTarget - origin;
            targetOffset.y = 0f;
            // Compared in squared flat distance, so a steering target exactly at the lookahead
            // still uses the path corners.
            if (targetOffset.sqrMagnitude > lookahead * lookahead)
            {
                // The steering target lies beyond the lookahead; corners after it
                // belong to a later segment.
                return 0;
            }
            // GetCornersNonAlloc copies at most as many corners as the buffer holds and returns
            // that count.
            return agent.path == null ? 0 : agent.path.GetCornersNonAlloc(_duckPathCornerBuffer);
        }

        // The largest crown drop needed over her current footprint, probed in
        // columns along her body's forward axis. Serves as both the latch target
        // and the release evidence for a held duck.
        private float MeasureFootprintOverheadDrop(float crownHeight,
            out Vector3 rearmostBlockedPoint, out float lowestAperture, out Collider lowestCollider)
        {
            // If no column blocks, the function returns 0 with the rearmost point at the root and
            // the aperture at infinity.
            Vector3 root = transform.position;
            rearmostBlockedPoint = root;
            lowestAperture = float.PositiveInfinity;
            lowestCollider = null;
            int mask = ResolveLineOfSightMask();
            float rayLength = crownHeight + DoorwayDuckClearanceMargin + 1.5f -
                              DoorwayDuckChestProbeHeight;
            // Despite its name, this is her flat forward direction; the columns are laid out along
            // it.
            Vector3 side = ServerBodyForward();
            float rearMeters = HushdollTuning.DoorwayDuckFootprintRearMeters;
            BodyRestPose rest = CurrentBodyRest();
            float frontHalf = HushdollPerception.DoorwayFootprintFrontMeters(rest, DoorwayDuckCrownAboveHeadBone);
            int columns = HushdollPerception.DoorwayFootprintColumnCount(rearMeters, frontHalf,
                DoorwayDuckSampleSpacingMeters);
            float maxDrop = 0f;
            bool firstBlockingColumn = false;
            // Columns are visited in index order. The first blocking column found in that order
            // becomes rearmostBlockedPoint.
            for (int c = 0; c < columns; c++)
            {
                float offset = HushdollPerception.DoorwayFootprintColumnOffset(c, columns, rearMeters, frontHalf);
                Vector3 point = root + side * offset;
                // Only columns ahead of the root get the chest-lane test, and a blocked lane ends
                // the scan for all remaining columns.
                if (offset > 0f && DuckChestLaneBlocked(point))
                {
                    // A wall stands between her and this column; columns past
                    // it must not latch an opening on the far side.
                    break;
                }
                // The ray starts at root height plus the chest probe height, not at the column's
                // own floor. Clearance here is therefore relative to root height.
                Vector3 floor = new Vector3(point.x, root.y + DoorwayDuckChestProbeHeight, point.z);
                if (!Physics.Raycast(floor, Vector3.up, out RaycastHit hit,
                        rayLength, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                if (!hit.collider || hit.collider.transform.IsChildOf(transform) || hit.distance <= 0.0001f)
                {
                    continue;
                }
                float clearanceHeight = hit.point.y - root.y;
                float columnDrop = HushdollPerception.RequiredCrownDrop(crownHeight, clearanceHeight,
                    DoorwayDuckClearanceMargin);
                // 0.009 is the same threshold the tick passes to ClassifyDuckHold, so columns that
                // count as needing no drop are skipped here too.
                if (clearanceHeight <= DoorwayDuckMinimumClearanceHeight || columnDrop <= 0.009f)
                {
                    continue;
                }
                if (!firstBlockingColumn)
                {
                    firstBlockingColumn = true;
                    rearmostBlockedPoint = point;
                }
                // The aperture and collider follow the column with the largest drop, not the first
                // one found.
                if (columnDrop > maxDrop)
                {
                    maxDrop = columnDrop;
                    lowestAperture = clearanceHeight;
                    lowestCollider = hit.collider;
                }
            }

            return maxDrop;
        }

        // ------------------------------------------------------------------
        // Doorway peek: a target she cannot see from where she is may be
        // visible through an opening, so she walks to a stop spot beside it,
        // leans out to stare at the player, then launches after them.
        private bool TryBeginServerPeek(PlayerControllerB target)
        {
            // Peeks only start on the server, while none is running, for a real target, once the
            // head and body rest data are known, outside the static visual test, and while she is
            // travelling.
            if (!IsServer || ServerPeekActive || target == null || !_hasStandingHeadHeight || !_hasBodyRest ||
                StaticVisualTestMode || !DollIsTravelling())
            {
                return false;
            }

            // The target must both be the encounter's tracked client and pass PeekTargetIsValid.
            bool isEncounterTarget = target.actualClientId == _encounterTargetClientId && PeekTargetIsValid(target);
            // The cooldown check uses the single client id and expiry time that EndServerPeek
            // stores.
            PeekRefusal refusal = HushdollPerception.ClassifyPeekState(
                _encounterState == EncounterState.Rush,
                isEncounterTarget,
                _isClawing,
                HushdollPerception.PeekCooldownElapsed(Time.time, target.actualClientId,
                    _serverPeekCooldownClientId, _serverPeekCooldownUntilTime));
            if (refusal != PeekRefusal.None)
            {
                return false;
            }

            Vector3 face = GetPlayerFocusPoint(target);
            if (Vector3.Distance(transform.position, target.transform.position) <= HeadTrackingRange &&
                HasClearLineOfSightToPlayerFace(target))
            {
                // She can already see the player; no need to peek.
                return false;
            }

            // Diagnostics open before the search, so the search and its refusals are logged under
            // this encounter.
            BeginPeekDiagnosticEncounter(target.actualClientId);
            // Fills _peekCandidates. searchEnd explains why the search stopped, which matters when
            // no usable candidate is returned.
            int candidateCount = CollectPeekCandidates(ServerCrownHeightAboveRoot(), face,
                out PeekSearchEnd searchEnd, out float searchDistance, out DoorLock closedDoor, out int doorsChecked);
            refusal = HushdollPerception.ClassifyPeekSearch(candidateCount,
                searchEnd == PeekSearchEnd.ClosedDoor,
                searchEnd == PeekSearchEnd.DoorSearchSaturated);
            if (refusal != PeekRefusal.None)
            {
                LogPeekSearchRefusal(refusal, target, searchDistance, closedDoor, doorsChecked);
                return false;
            }

            // Candidates are tried in collection order and the first one accepted starts the peek.
            // SameOpening refusals are expected repeats and are not logged.
            for (int i = 0; i < candidateCount; i++)
            {
                PeekCandidate candidate = _peekCandidates[i];
                refusal = EvaluatePeekCandidate(in candidate, target, face, out PeekPlan plan);
                if (refusal == PeekRefusal.None)
                {
                    BeginServerPeek(target, in candidate, in plan, face);
                    return true;
                }
                if (refusal != PeekRefusal.SameOpening)
                {
                    LogPeekCandidateRefusal(refusal, target, in candidate, in plan);
                }
            }
            return false;
        }

        private PeekRefusal EvaluatePeekCandidate(in PeekCandidate candidate, PlayerControllerB target,
            Vector3 face, out PeekPlan plan)
        {
            // StopWalkMeters starts as NaN, so a plan whose stop was never resolved shows NaN
            // rather than zero.
            plan = default(PeekPlan);
            plan.StopWalkMeters = float.NaN;
            // An opening within 1 m of the last peeked one is refused until the window
            // EndServerPeek set has run out.
            if (Time.time < _serverLastPeekOpeningUntilTime &&
                FlatDistance(candidate.Point, _serverLastPeekOpening) <= 1f)
            {
                return HushdollPerception.ClassifyPeekCandidate(true, false, false, false, false, false);
            }
            if (!TryResolvePeekStop(candidate.AheadMeters, candidate.SampleIndex, candidate.ApertureHeight,
                    out plan.Stop, out plan.StopWalkMeters, out plan.StopOnNavMesh))
            {
                return HushdollPerception.ClassifyPeekCandidate(false, false, false, false, false, false);
            }

            // The lean is fitted from the planned stop spot. BeginServerPeekLean fits it again
            // from where she actually stops.
            FitServerPeekLean(plan.Stop, candidate.Axis, face, candidate.ApertureHeight,
                out plan.Eye, out plan.Crouch, out bool stooped, out plan.Lean, out plan.Pitch, out plan.Roll);
            bool leanSufficient = HushdollPerception.PeekLeanSufficient(plan.Lean, 0.25f);
            // Wall-edge sight is tested from the crouched eye and only for wall-edge candidates.
            // The fitted eye is tried only when that did not already succeed, and a face within
            // 0.05 m counts as seen.
            bool wallEdgeSight = stooped && leanSufficient &&
                                 candidate.Kind == PeekCandidateKind.WallEdge &&
                                 HasClearLineOfSightFromPoint(PeekCrouchedEye(plan.Stop, candidate.Axis, plan.Crouch),
                                     face, target);
            bool eyeSight = false;
            if (stooped && leanSufficient && !wallEdgeSight)
            {
                Vector3 toFace = face - plan.Eye;
                float distance = toFace.magnitude;
                eyeSight = distance <= 0.05f ||
                           HasClearLineOfSight(plan.Eye, toFace / distance, distance, target.transform,
                               out plan.ViewBlocker);
            }
            return HushdollPerception.ClassifyPeekCandidate(false, true, stooped, leanSufficient,
                wallEdgeSight, eyeSight);
        }

        private void BeginServerPeek(PlayerControllerB target, in PeekCandidate candidate, in PeekPlan plan,
            Vector3 face)
        {
            // All peek fields are set before the approach is driven. If DriveServerPeekApproach
            // aborts, EndServerPeek reads these fields for its log and cooldowns.
            _serverPeekTargetClientId = target.actualClientId;
            _serverPeekStopPoint = plan.Stop;
            _serverPeekAxis = candidate.Axis;
            _serverPeekEyePoint = plan.Eye;
            _serverPeekLineDirection = FlatOf(face - plan.Eye);
            _serverPeekSightLostSeconds = 0f;
            _serverPeekCrouchAmount = plan.Crouch;
            _serverPeekLeanMeters = plan.Lean;
            _serverPeekApertureHeight = candidate.ApertureHeight;
            _serverPeekApertureWidth = candidate.ApertureWidth;
            _serverPeekIsWallEdge = candidate.Kind == PeekCandidateKind.WallEdge;
            _serverPeekDoor = candidate.Door;
            // The door's trigger is looked up once here. TickServerPeek then uses its boolValue to
            // tell whether the door is still open.
            _serverPeekDoorTrigger = candidate.Door != null
                ? candidate.Door.GetComponent<AnimatedObjectTrigger>()
                : null;
            _serverPeekPhaseStartTime = Time.time;
            WriteServerPeekState(PeekPhase.Approach, candidate.Point, plan.Pitch, plan.Roll);
            DriveServerPeekApproach();
            LogHeadStateEvent($"peek begin: player={target.actualClientId}, state={_encounterState}, " +
                              $"{DescribePeekOpening()} {candidate.AheadMeters:0.0} m ahead, " +
                              $"stop {FlatDistance(transform.position, plan.Stop):0.00} m away, " +
                              $"lean={plan.Lean:0.00} m (pitch {plan.Pitch:0.0}, roll {plan.Roll:0.0} deg), crouch={plan.Crouch:0.00}, " +
                              $"eye={plan.Eye.y - plan.Stop.y:0.00} m.");
        }

        private bool PeekTargetIsValid(PlayerControllerB player)
        {
            // The player's inside-factory flag must differ from the doll's outside flag, i.e. both
            // are indoors or both outdoors.
            return player != null && !player.isPlayerDead && player.isInsideFactory != isOutside &&
                   PlayerIsTargetableByHushdoll(player, true);
        }

        private bool TickServerPeekMovement()
        {
            // Returns true while the peek owns her movement in Approach and Lean. In None and
            // Launch it returns false.
            switch (ServerPeekPhase)
            {
                case PeekPhase.Approach:
                    DriveServerPeekApproach();
                    return true;
                case PeekPhase.Lean:
                    StopMovingServer();
                    return true;
                default:
                    return false;
            }
        }

        private void DriveServerPeekApproach()
        {
            movingTowardsTargetPlayer = false;
            StopSearchIfNeeded(false);
            // The agent is sent 0.6 m beyond the stop along the opening's axis, while arrival is
            // judged against the stop itself. Failing to get onto the NavMesh or to drive there
            // ends the peek as an approach timeout.
            if (!EnsureAgentOnNavMesh(8f) ||
                !TryDriveCheckedServerNavigation(_serverPeekStopPoint + _serverPeekAxis * 0.6f, true))
            {
                StopCheckedServerNavigation();
                EndServerPeek(PeekAbort.ApproachTimeout);
                return;
            }
            if (!StaticVisualTestMode && currentBehaviourStateIndex != 1)
            {
                SwitchToBehaviourState(1);
            }
        }

        private void TickServerPeek()
        {
            if (!IsServer || !ServerPeekActive)
            {
                return;
            }

            PeekPhase phase = ServerPeekPhase;
            // A missing player comes back as null, which PeekTargetIsValid rejects.
            PlayerControllerB target = FindPlayerByClientId(_serverPeekTargetClientId);
            bool targetValid = PeekTargetIsValid(target);
            // Hunting means the encounter is in Rush and aimed at this same peek target.
            bool hunting = _encounterState == EncounterState.Rush &&
                           _encounterTargetClientId == _serverPeekTargetClientId;
            // With no door (a wall-edge peek) this is false. With a door and no trigger component
            // it counts as open.
            bool doorStillOpen = _serverPeekDoor != null &&
                                 (_serverPeekDoorTrigger == null || !_serverPeekDoorTrigger.boolValue);

            // Drift and lost-sight time are only updated while the target is valid and before
            // Launch; otherwise drift stays 0 and the lost-sight timer keeps its last value.
            float gazeDriftDegrees = 0f;
            if (targetValid && phase != PeekPhase.Launch)
            {
                // Drift is measured against the line from her eye to the player
                // when the peek was planned.
                Vector3 gazeFocus = GetPlayerFocusPoint(target);
                Vector3 currentToFocus = FlatOf(gazeFocus - _serverPeekEyePoint);
                gazeDriftDegrees = currentToFocus.sqrMagnitude > 0.0001f &&
                                   _serverPeekLineDirection.sqrMagnitude > 0.0001f
                    ? Vector3.Angle(_serverPeekLineDirection, currentToFocus)
                    : 0f;
                // Any clear line of sight resets the timer, and each blocked tick adds its frame
                // time; 0.4 s is the limit passed to the abort check below.
                _serverPeekSightLostSeconds =
                    HasClearLineOfSightFromPoint(_serverPeekEyePoint, gazeFocus, target)
                        ? 0f
                        : _serverPeekSightLostSeconds + Time.deltaTime;
            }
            float phaseSeconds = Time.time - _serverPeekPhaseStartTime;
            // The literal thresholds handed over are 2.5 s for the phase time, 35 degrees of gaze
            // drift, and 0.4 s of lost sight.
            PeekAbort abort = HushdollPerception.ClassifyPeekAbort(
                phase,
                isEnemyDead,
                StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead,
                stunNormalizedTimer > 0f,
                _isClawing,
                hunting,
                targetValid,
                doorStillOpen,
                phaseSeconds,
                2.5f,
                gazeDriftDegrees,
                35f,
                _serverPeekSightLostSeconds,
                0.4f);
            if (abort != PeekAbort.None)
            {
                EndServerPeek(abort);
                return;
            }

            switch (phase)
            {
                case PeekPhase.Approach:
                    FocusHeadOnPointServer(_serverPeekState.Point + Vector3.up * _standingHeadHeight,
                        0.35f);
                    // Arrived when within 0.3 m of the stop spot, or within a metre
                    // once she has reached or passed it along the opening's axis.
                    float arrived = FlatDistance(transform.position, _serverPeekStopPoint);
                    // along is her signed flat distance past the stop along the opening's axis.
                    // For example, 0.8 m from the stop with along 0.2 counts as arrived, but 0.8 m
                    // with along -0.2 does not.
                    float along = Vector3.Dot(FlatOf(transform.position - _serverPeekStopPoint),
                        _serverPeekAxis);
                    if (arrived <= 0.3f || (along >= 0f && arrived <= 1f))
                    {
                        BeginServerPeekLean(target, phaseSeconds);
                    }
                    break;
                case PeekPhase.Lean:
                    // She holds facing out through the opening; only the gaze is on the
                    // player.
                    FacePosition(transform.position + _serverPeekAxis, Time.deltaTime, 180f);
                    FocusHeadOnPlayerServer(target, 0.35f);
                    // The hold time is drawn once, when the lean begins.
                    if (phaseSeconds >= _serverPeekHoldSeconds)
                    {
                        LaunchServerPeek(target, phaseSeconds);
                    }
                    break;
                case PeekPhase.Launch:
                    // Launch progress is her flat distance past the peek point along the axis; 0.6
                    // m or the launch time limit, as judged by PeekLaunchComplete, ends the peek
                    // normally.
                    float launchedAlong = Vector3.Dot(FlatOf(transform.position - _serverPeekState.Point),
                        _serverPeekAxis);
                    if (HushdollPerception.PeekLaunchComplete(launchedAlong, 0.6f, phaseSeconds,
                            HushdollTuning.PeekLaunchMaximumSeconds))
                    {
                        EndServerPeek(PeekAbort.None);
                    }
                    break;
            }
        }

        private void BeginServerPeekLean(PlayerControllerB target, float approachSeconds)
        {
            // The stop she actually reached may differ from the planned one, so the lean is
            // refitted from her current position.
            Vector3 face = GetPlayerFocusPoint(target);
            // Confirm the stooped line of sight from where she actually stopped,
            // and refuse when the lean cannot get her eye clear.
            FitServerPeekLean(transform.position, _serverPeekAxis, face, _serverPeekApertureHeight,
                out Vector3 eye, out float crouch, out bool stooped, out float leanMeters,
                out float leanPitch, out float leanRoll);
            if (!stooped || !HushdollPerception.PeekLeanSufficient(leanMeters, 0.25f))
            {
                EndServerPeek(PeekAbort.LeanBlocked);
                return;
            }
            // The eye point and line are refreshed, so gaze drift during the lean is measured from
            // where she actually stands.
            _serverPeekEyePoint = eye;
            _serverPeekLineDirection = FlatOf(face - eye);
            _serverPeekSightLostSeconds = 0f;
            _serverPeekCrouchAmount = crouch;
            _serverPeekLeanMeters = leanMeters;
            // The hold time is drawn at random between 0.6 s and PeekHoldMaximumSeconds, so
            // the stare length varies.
            _serverPeekHoldSeconds = HushdollPerception.PeekHoldSeconds(
                UnityEngine.Random.value, 0.6f, HushdollTuning.PeekHoldMaximumSeconds);
            // Restarting the phase timer gives the lean its own clock for the hold and abort
            // checks.
            _serverPeekPhaseStartTime = Time.time;
            WriteServerPeekState(PeekPhase.Lean, _serverPeekState.Point, leanPitch, leanRoll);
            StopMovingServer();
            // Zeroing the agent velocity as well keeps her from sliding on past the stop while
            // leaning.
            if (agent && agent.enabled && agent.isOnNavMesh)
            {
                agent.velocity = Vector3.zero;
            }
            ForceHeadSnapToPlayerServer(target, 0.35f);
            LogHeadStateEvent($"peek lean: player={target.actualClientId}, opening={DescribePeekOpening()}, " +
                              $"lean={leanMeters:0.00} m (pitch {leanPitch:0.0}, roll {leanRoll:0.0} deg), crouch={crouch:0.00}, " +
                              $"eye={eye.y - transform.position.y:0.00} m, hold={_serverPeekHoldSeconds:0.00} s, " +
                              $"approach took {approachSeconds:0.00} s.");
        }

        private void LaunchServerPeek(PlayerControllerB target, float heldSeconds)
        {
            // Launch is written with zero pitch and roll, so the lean pose is dropped as the
            // sprint starts.
            WriteServerPeekState(PeekPhase.Launch, _serverPeekState.Point, 0f, 0f);
            _serverPeekPhaseStartTime = Time.time;
            // Restart the rush stance ramp for the sprint after the player.
            _serverStanceRamp.Restart(EncounterState.Rush, Time.time);
            ApplyAgentSpeed();
            LogHeadStateEvent($"peek launch: player={target.actualClientId}, opening={DescribePeekOpening()}, " +
                              $"lean={_serverPeekLeanMeters:0.00} m, held {heldSeconds:0.00} s, crawl ramp restarted.");
            PursueServerTarget(target);
        }

        private void EndServerPeek(PeekAbort reason)
        {
            // After any end, the same player cannot be peeked for 6 s, and the same opening
            // (within 1 m) is refused for 20 s.
            const float peekCooldownSeconds = 6f;
            const float lastOpeningCooldownSeconds = 20f;
            // Calling this with no active peek does nothing, so repeated aborts neither log twice
            // nor restart the cooldowns.
            if (!ServerPeekActive)
            {
                return;
            }
            PeekPhase phase = ServerPeekPhase;
            // The target id is copied before the field is reset below.
            ulong targetClientId = _serverPeekTargetClientId;
            string label = reason == PeekAbort.None
                ? "peek end: through the opening"
                : "peek abort: " + HushdollPerception.DescribePeekAbort(reason);
            LogHeadStateEvent($"{label}: player={targetClientId}, phase={phase}, " +
                              $"opening={DescribePeekOpening()}, lean={_serverPeekLeanMeters:0.00} m, after " +
                              $"{Time.time - _serverPeekPhaseStartTime:0.00} s in {phase}, cooldown {peekCooldownSeconds:0} s.");
            // Only one client's cooldown is remembered; ending a peek on another player replaces
            // it.
            _serverPeekCooldownClientId = targetClientId;
            _serverPeekCooldownUntilTime = Time.time + peekCooldownSeconds;
            _serverLastPeekOpening = _serverPeekState.Point;
            _serverLastPeekOpeningUntilTime = Time.time + lastOpeningCooldownSeconds;
            // ulong.MaxValue marks that there is no peek target.
            _serverPeekTargetClientId = ulong.MaxValue;
            _serverPeekDoor = null;
            _serverPeekDoorTrigger = null;
            _serverPeekIsWallEdge = false;
            _serverPeekCrouchAmount = 0f;
            _serverPeekLeanMeters = 0f;
            _serverPeekSightLostSeconds = 0f;
            WriteServerPeekState(PeekPhase.None, Vector3.zero, 0f, 0f);
        }

        private void WriteServerPeekState(PeekPhase phase, Vector3 point,
            float leanPitchDegrees, float leanRollDegrees)
        {
            // The phase is stored as a byte in the state struct.
            HushdollPeekState next = new HushdollPeekState
            {
                Phase = (byte)phase,
                Point = point,
                LeanPitchDegrees = leanPitchDegrees,
                LeanRollDegrees = leanRollDegrees
            };
            // An unchanged state is not written again, so repeated identical writes do not touch
            // the network variable.
            if (next.Equals(_serverPeekState))
            {
                return;
            }
            _serverPeekState = next;
            // The server copy always updates; the network variable is only written while the
            // object is spawned and not despawning.
            if (IsSpawned && !_networkDespawning)
            {
                _networkPeekState.Value = next;
            }
        }
    }
}
