/*
 * Finds spots along the doll's route where she could stop and look around a doorway, frame or wall
 * edge, then works out the crouch and lean for that look. CollectPeekCandidates scans the
 * lookahead samples in path order. For each sample it checks for doors, the gap overhead and the
 * wall beside her, and it keeps openings and wall edges in _peekCandidates. A candidate's
 * SampleIndex points back into the same duck sample buffers, which TryResolvePeekStop and
 * PeekStopOnSampledPath read to place the stop. FitServerPeekLean sizes the crouch and lean with
 * sphere casts and leaves its measurements in _peekFit* fields and _peekCastSaturated for the
 * refusal logs. Those logs are limited to one per encounter and target, and one per 1 m spot.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace SyroLix {
    public sealed partial class CreepyDollAI : EnemyAI
    {
        // Walks the sampled path ahead and collects the places she could stop and peek from:
        // openings she can duck under (or open doors), and wall edges on the target's side.
        private int CollectPeekCandidates(float crownHeight, Vector3 targetFace, out PeekSearchEnd end, out float endAhead, out DoorLock endDoor, out int sampleCount)
        {
            // Defaults report a search that ran to the end of the path and found nothing, so every
            // early return below has well-defined outputs.
            end = PeekSearchEnd.PathEnd;
            endAhead = 0f;
            endDoor = null;
            sampleCount = 0;
            // With no usable flat heading there is nothing to sample: zero candidates, PathEnd and
            // a sample count of 0.
            if (!TryGetDoorwayClearanceDirection(out Vector3 direction))
            {
                return 0;
            }

            BodyRestPose rest = CurrentBodyRest();
            float headLead = HushdollPerception.PeekHeadLeadMeters(in rest);
            // The lookahead runs 3.5 m past her root plus the rest head lead, the same far edge
            // the candidate window uses. For example, a 0.4 m head lead samples 3.9 m of path.
            int samples = BuildDuckLookaheadSamples(transform.position, direction, 3.5f + headLead);
            sampleCount = samples;
            int mask = ResolveLineOfSightMask();
            // A lintel more than 0.3 m above her crown is out of reach of the upward probe, so
            // MeasurePeekAperture reports it as open (infinite).
            float overheadLimit = crownHeight + 0.3f;
            int count = 0;
            Vector3 previousPoint = transform.position;
            Vector3 previousAxis = direction;
            // At the first sample previousSide is 0, so the wall-edge branch, which needs a
            // nonzero side equal to the previous one, cannot fire there.
            float previousSideDistance = float.NaN;
            float previousSide = 0f;
            // The loop also stops once the candidate array is full, so later samples are never
            // inspected.
            for (int i = 0; i < samples && count < _peekCandidates.Length; i++)
            {
                Vector3 point = _duckSampleBuffer[i];
                Vector3 sampleAxis = _duckSampleAxisBuffer[i];
                float ahead = _duckSampleAheadBuffer[i];
                // Doors are searched 1.2 m above the sample, the same height PeekDoorCrossesRoute
                // casts at.
                DoorLock door = FindPeekDoor(point + Vector3.up * 1.2f, out AnimatedObjectTrigger trigger, out bool saturated);
                // A full overlap buffer means a nearer door may have been missed, so the search
                // stops and returns only the candidates found before this sample.
                if (saturated)
                {
                    end = PeekSearchEnd.DoorSearchSaturated;
                    endAhead = ahead;
                    return count;
                }

                // A door counts as open only when it has an AnimatedObjectTrigger whose boolValue
                // is true. A door without that component is treated as closed.
                bool doorOpen = door != null && trigger != null && trigger.boolValue;
                if (door != null && !doorOpen)
                {
                    // A closed door only matters if the segment from the previous sample to this
                    // one actually passes through it. A closed door off to one side is dropped and
                    // the sample is treated as an ordinary one.
                    if (PeekDoorCrossesRoute(door, previousPoint, point))
                    {
                        // A closed door on the route ends the search; candidates right in front of it go too.
                        while (count > 0 && FlatDistance(_peekCandidates[count - 1].Point, point) <= 2f)
                        {
                            // Candidates are stored in path order, so popping from the end removes
                            // those nearest the door first. Popping stops at the first one more
                            // than 2 m away, even if an earlier one lies closer.
                            count--;
                        }
                        end = PeekSearchEnd.ClosedDoor;
                        endAhead = ahead;
                        endDoor = door;
                        return count;
                    }
                    // Clearing the door keeps a closed door that is not on the route from being
                    // attached to a candidate made at this sample.
                    door = null;
                }

                // Right-hand perpendicular of the previous heading: a heading of (0,0,1) gives
                // (1,0,0).
                Vector3 previousRight = new Vector3(previousAxis.z, 0f, -previousAxis.x);
                // The signed lateral offset of the target, measured against the heading that led
                // into this sample.
                float targetSide = Vector3.Dot(FlatOf(targetFace - point), previousRight);
                // A 0.25 m dead band treats a target nearly straight ahead as having no side,
                // which disables the wall probe and wall edges for this sample.
                float side = targetSide > 0.25f ? 1f : targetSide < -0.25f ? -1f : 0f;
                // The wall is probed 2 m up and up to 1.5 m toward the target's side. NaN marks a
                // sample with no side to compare.
                float sideDistance = side != 0f ? MeasurePeekSide(point, previousRight * side, 2f, 1.5f, mask) : float.NaN;
                // The ahead distance must fall in the window built from 1 m and 3.5 m with the
                // head lead, and a new candidate must be more than 1 m flat from the last one.
                // Side measurements above still run for every sample, so edge comparisons always
                // use the immediately preceding sample.
                if (HushdollPerception.PeekCandidateInWindow(ahead, headLead, 1f, 3.5f)
                    && (count == 0 || FlatDistance(point, _peekCandidates[count - 1].Point) > 1f))
                {
                    // Gap overhead and half-widths are measured across this sample's own axis, at
                    // 1.2 m height and up to 0.8 m each way.
                    float apertureHeight = MeasurePeekAperture(point, sampleAxis, overheadLimit, mask);
                    Vector3 sampleRight = new Vector3(sampleAxis.z, 0f, -sampleAxis.x);
                    float leftWidth = MeasurePeekSide(point, -sampleRight, 1.2f, 0.8f, mask);
                    float rightWidth = MeasurePeekSide(point, sampleRight, 1.2f, 0.8f, mask);
                    // An open door qualifies even when its measured frame does not.
                    if (HushdollPerception.PeekOpeningQualifies(apertureHeight, crownHeight, 0.3f, DoorwayDuckMinimumClearanceHeight, leftWidth, rightWidth, 0.8f) || doorOpen)
                    {
                        // The width is the sum of both half-widths. If either side is unobstructed
                        // within 0.8 m, the width is infinite.
                        _peekCandidates[count++] = new PeekCandidate
                        {
                            Kind = PeekCandidateKind.Opening,
                            Point = point,
                            Axis = sampleAxis,
                            AheadMeters = ahead,
                            SampleIndex = i,
                            ApertureHeight = apertureHeight,
                            ApertureWidth = leftWidth + rightWidth,
                            Door = door
                        };
                    }
                    else if (side != 0f && side == previousSide && HushdollPerception.PeekWallEdgeQualifies(previousSideDistance, sideDistance, 1.5f))
                    {
                        _peekCandidates[count++] = new PeekCandidate
                        {
                            Kind = PeekCandidateKind.WallEdge,
                            Point = point,
                            Axis = previousAxis,
                            AheadMeters = ahead,
                            SampleIndex = i,
                            ApertureHeight = float.PositiveInfinity,
                            ApertureWidth = float.PositiveInfinity,
                            Door = null
                        };
                    }
                }

                // The previous-sample state is carried forward for every sample, whether or not a
                // candidate was made.
                previousPoint = point;
                previousAxis = sampleAxis;
                previousSideDistance = sideDistance;
                previousSide = side;
            }
            // Getting here means no door stopped the search, so end stays PathEnd.
            return count;
        }

        private bool PeekDoorCrossesRoute(DoorLock door, Vector3 from, Vector3 to)
        {
            // The cast height matches the 1.2 m used by FindPeekDoor.
            Vector3 lift = Vector3.up * 1.2f;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Consecutive samples at the same spot cannot cross anything, and dividing by their
            // distance would be meaningless.
            if (distance < 0.0001f)
            {
                return false;
            }
            // Triggers are included because door colliders may be triggers. The door layer is
            // combined with the line-of-sight layers.
            int hitCount = Physics.RaycastNonAlloc(from + lift, delta / distance, _peekDoorRouteHits, distance, PeekDoorLayerMask | ResolveLineOfSightMask(), QueryTriggerInteraction.Collide);
            // If every hit slot is filled, a crossing may be hidden among unseen hits, so it is
            // counted as one. This ends the search rather than walking into a door.
            if (hitCount >= _peekDoorRouteHits.Length)
            {
                return true;
            }
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = _peekDoorRouteHits[i].collider;
                // A hit counts only when it belongs to this particular door, found through its
                // DoorLock parent.
                if (collider != null && collider.GetComponentInParent<DoorLock>() == door)
                {
                    return true;
                }
            }
            return false;
        }

        // Height of the lintel over the sample, measured from chest height just inside the frame.
        private float MeasurePeekAperture(Vector3 sample, Vector3 sampleAxis, float overheadLimit, int mask)
        {
            // The probe starts at chest height and reaches up to overheadLimit above the sample.
            // If the chest is already above that limit, there is nothing to measure.
            float reach = overheadLimit - DoorwayDuckChestProbeHeight;
            if (reach <= 0f)
            {
                return float.PositiveInfinity;
            }
            // The ray starts a small inset along the axis so it tests the frame itself rather than
            // the open space in front of it.
            if (!Physics.Raycast(sample + sampleAxis * DoorwayLintelProbeInset + Vector3.up * DoorwayDuckChestProbeHeight, Vector3.up, out RaycastHit hit, reach, mask, QueryTriggerInteraction.Ignore)
                || hit.collider == null
                || hit.collider.transform.IsChildOf(transform)
                || hit.distance <= 0.0001f)
            {
                return float.PositiveInfinity;
            }
            // The height is measured from the sample's floor point, not from the chest, which
            // makes it comparable to crownHeight.
            return hit.point.y - sample.y;
        }

        private float MeasurePeekSide(Vector3 sample, Vector3 side, float height, float maximumMeters, int mask)
        {
            // The distance to the nearest non-self collider along the side direction. Infinity
            // means nothing was found within maximumMeters.
            if (!Physics.Raycast(sample + Vector3.up * height, side, out RaycastHit hit, maximumMeters, mask, QueryTriggerInteraction.Ignore)
                || hit.collider == null
                || hit.collider.transform.IsChildOf(transform))
            {
                return float.PositiveInfinity;
            }
            return hit.distance;
        }

        private DoorLock FindPeekDoor(Vector3 point, out AnimatedObjectTrigger trigger, out bool saturated)
        {
            trigger = null;
            // Uses a 1 m sphere. Trigger colliders are included so door volumes are found.
            int overlapCount = Physics.OverlapSphereNonAlloc(point, 1f, _peekOverlapBuffer, PeekDoorLayerMask, QueryTriggerInteraction.Collide);
            // A full buffer is reported through saturated, but the nearest door among the
            // colliders that were returned is still computed.
            saturated = overlapCount >= _peekOverlapBuffer.Length;
            DoorLock nearest = null;
            float nearestSqr = float.PositiveInfinity;
            for (int i = 0; i < overlapCount; i++)
            {
                Collider collider = _peekOverlapBuffer[i];
                if (collider == null) continue;
                DoorLock door = collider.GetComponentInParent<DoorLock>();
                if (door == null || !door.isActiveAndEnabled) continue;
                // Nearness is measured to each collider's bounds, not its pivot, so a large door
                // frame is judged by its closest face.
                float distanceSqr = (collider.ClosestPointOnBounds(point) - point).sqrMagnitude;
                if (distanceSqr >= nearestSqr) continue;
                nearest = door;
                nearestSqr = distanceSqr;
            }
            if (nearest != null)
            {
                // The trigger is looked up only on the DoorLock's own object. If it is elsewhere,
                // trigger stays null and the door reads as closed.
                trigger = nearest.GetComponent<AnimatedObjectTrigger>();
            }
            return nearest;
        }

        private bool TryResolvePeekStop(float aheadMeters, int sampleIndex, float apertureHeight, out Vector3 stop, out float walkMeters, out bool onNavMesh)
        {
            stop = Vector3.zero;
            walkMeters = float.NaN;
            onNavMesh = false;
            // Without an active agent on the navmesh there is no stop, and onNavMesh stays false
            // so the log can say why.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }
            // The back-off is capped at aheadMeters, so the stop never lands behind her root. For
            // example, a candidate 3.0 m ahead with a 1.35 m back-off puts the stop at 1.65 m
            // along the samples.
            float backMeters = Mathf.Min(PeekStopBackMeters(apertureHeight), aheadMeters);
            // The interpolated path point must have navmesh within 1 m, using the agent's own area
            // mask.
            if (!NavMesh.SamplePosition(PeekStopOnSampledPath(aheadMeters - backMeters, sampleIndex), out NavMeshHit hit, 1f, agent.areaMask))
            {
                return false;
            }
            onNavMesh = true;
            stop = hit.position;
            // The walk is taken as the larger of straight flat distance and path distance, so a
            // winding path is not underestimated.
            walkMeters = Mathf.Max(FlatDistance(transform.position, stop), aheadMeters - backMeters);
            // onNavMesh is already true here, so a false return now means the walk failed the
            // reachability test rather than the navmesh lookup.
            return HushdollPerception.PeekStopReachable(walkMeters, WalkSpeedMin, 2.5f, 0.8f);
        }

        private Vector3 PeekStopOnSampledPath(float aheadMeters, int lastSampleIndex)
        {
            // The walk starts at her position at 0 m and accumulates along the stored cumulative
            // ahead distances.
            Vector3 previous = transform.position;
            float previousAhead = 0f;
            for (int i = 0; i <= lastSampleIndex; i++)
            {
                float sampleAhead = _duckSampleAheadBuffer[i];
                if (aheadMeters <= sampleAhead)
                {
                    // Linear blend inside the bracketing segment: with samples at 1.0 m and 2.0 m
                    // ahead, a query of 1.4 m lands 40% of the way to the second.
                    float t = (aheadMeters - previousAhead) / (sampleAhead - previousAhead);
                    return Vector3.Lerp(previous, _duckSampleBuffer[i], t);
                }
                previous = _duckSampleBuffer[i];
                previousAhead = sampleAhead;
            }
            // A distance past lastSampleIndex clamps to that sample.
            return previous;
        }

        // How far short of the opening she stops: a fixed margin, her rest head lead and the crouch's forward throw.
        private float PeekStopBackMeters(float apertureHeight)
        {
            // The crouch is chosen from the drop alone, so the back-off covers the full head throw
            // that crouch would produce.
            float crouch = PeekCrouchForAperture(apertureHeight, out _);
            float throwMeters = HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadForwardThrowMetres, crouch);
            float margin = 0.85f;
            BodyRestPose rest = CurrentBodyRest();
            // For example, with a 0.3 m head lead and a 0.2 m throw, she stops 0.85 + 0.3 + 0.2 =
            // 1.35 m short of the opening.
            return margin + HushdollPerception.PeekHeadLeadMeters(in rest) + throwMeters;
        }

        private float PeekCrouchForAperture(float apertureHeight, out float requiredDrop)
        {
            // 3.79 m is the fallback head height used until a standing head height has been
            // recorded.
            float headHeight = _hasStandingHeadHeight ? _standingHeadHeight : 3.79f;
            // requiredDrop is computed even without a ready animator, so the refusal log can still
            // report it.
            requiredDrop = HushdollPerception.RequiredCrownDrop(headHeight + DoorwayDuckCrownAboveHeadBone, apertureHeight, DoorwayDuckClearanceMargin);
            // Without the animator contract she cannot crouch, so the fitted amount is 0.
            if (!AnimatorContractReady())
            {
                return 0f;
            }
            // No forward-room limit is applied here; FitServerPeekLean refits it against measured
            // clearance.
            return HushdollPerception.FitPeekCrouchAmount(requiredDrop, float.PositiveInfinity);
        }

        private Vector3 PeekStandingEye(Vector3 root, Vector3 axis)
        {
            BodyRestPose rest = CurrentBodyRest();
            float headHeight = _hasStandingHeadHeight ? _standingHeadHeight : 3.79f;
            // Height comes from the head height. Only the rest head's sideways (X) and forward (Z)
            // offsets are added, turned into world space by the axis.
            return root + Vector3.up * headHeight + BodyFrameToWorld(new PerceptionPoint(rest.Head.X, 0f, rest.Head.Z), axis);
        }

        private Vector3 PeekCrouchedEye(Vector3 root, Vector3 axis, float crouchAmount)
        {
            // Adds the crouch table's forward head throw and subtracts its head drop, both read at
            // crouchAmount.
            return PeekStandingEye(root, axis)
                + axis * HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadForwardThrowMetres, crouchAmount)
                - Vector3.up * HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadDropMetres, crouchAmount);
        }

        private float ServerPeekAchievableDropMeters()
        {
            if (!AnimatorContractReady())
            {
                return 0f;
            }
            // The crown drop at full crouch (1) is the most she can lower. It is 0 when the
            // animator cannot crouch, and it is reported as the cap in LowOpening logs.
            return HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableCrownDropMetres, 1f);
        }

        // Fits the crouch the opening asks for against the room in front of her head, then the lean
        // toward the target against what her head and chest can travel, and returns the resulting eye.
        private void FitServerPeekLean(Vector3 root, Vector3 axis, Vector3 targetFace, float apertureHeight, out Vector3 eye, out float crouchAmount, out bool headUnderLintel, out float leanMeters, out float leanPitchDegrees, out float leanRollDegrees)
        {
            BodyRestPose rest = CurrentBodyRest();
            float headRadius = HushdollPerception.PeekHeadCastRadius(DoorwayDuckCrownAboveHeadBone);
            // The skin is added to every cast length and removed from clearances, so a fitted pose
            // keeps 5 cm from scenery.
            float skin = 0.05f;
            Vector3 right = new Vector3(axis.z, 0f, -axis.x);
            Vector3 standingEye = PeekStandingEye(root, axis);
            // The head centre is midway between the head and crown bones, and the chest midway
            // between upper spine and neck. Both are placed relative to the standing eye.
            PerceptionPoint headCentreRest = HushdollPerception.Midpoint(rest.Head, rest.Crown);
            PerceptionPoint chestRest = HushdollPerception.Midpoint(rest.UpperSpine, rest.Neck);
            Vector3 headCentre = standingEye + BodyFrameToWorld(RestOffset(rest.Head, headCentreRest), axis);
            Vector3 chest = standingEye + BodyFrameToWorld(RestOffset(rest.Head, chestRest), axis);
            // These diagnostics are reset on each fit, so the refusal logs always describe the
            // latest call.
            _peekCastSaturated = false;
            _peekFitThrowClear = float.PositiveInfinity;

            float crouch = PeekCrouchForAperture(apertureHeight, out float requiredDrop);
            _peekFitRequiredDrop = requiredDrop;
            if (crouch > 0f)
            {
                float throwMeters = HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadForwardThrowMetres, crouch);
                float dropMeters = HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadDropMetres, crouch);
                // The throw is tested twice: at standing head height, ignoring whatever the head
                // already touches, and after the drop, where a start overlap means no room. The
                // tighter result wins.
                float throwClearHigh = PeekClearTravel(headCentre, headRadius, axis, throwMeters + skin, true);
                float throwClearLow = PeekClearTravel(headCentre - Vector3.up * dropMeters, headRadius, axis, throwMeters + skin, false);
                _peekFitThrowClear = Mathf.Min(throwClearHigh, throwClearLow);
                // The crouch is refitted so the forward throw stays within the smaller clearance
                // minus skin.
                crouch = HushdollPerception.FitPeekCrouchAmount(requiredDrop, _peekFitThrowClear - skin);
            }

            Vector3 crouchOffset = axis * HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadForwardThrowMetres, crouch)
                - Vector3.up * HushdollPerception.CrouchTableValue(HushdollTuning.CrouchTableHeadDropMetres, crouch);
            Vector3 crouchedEye = standingEye + crouchOffset;
            Vector3 crouchedHead = headCentre + crouchOffset;
            // The chest carries only part of the crouch offset, as given by CrouchCarriedShare for
            // its rest position.
            Vector3 crouchedChest = chest + crouchOffset * HushdollPerception.CrouchCarriedShare(in rest, chestRest);

            Vector3 leanAxis = axis;
            Vector3 toTarget = FlatOf(targetFace - crouchedEye);
            if (toTarget.sqrMagnitude > 0.0001f)
            {
                // The lean turns toward the target but never more than 40° either way from the
                // heading. A target directly above or below keeps the heading.
                leanAxis = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(axis, toTarget, Vector3.up), -40f, 40f), Vector3.up) * axis;
            }
            // The lean direction is split into forward and sideways shares of the body frame,
            // which the rest-pose solvers take separately.
            float forwardShare = Vector3.Dot(leanAxis, axis);
            float sideShare = Vector3.Dot(leanAxis, right);
            float wantedLean = HushdollPerception.PeekLeanReach(in rest, forwardShare, sideShare, 0.9f);
            float chestShare = HushdollPerception.PeekLeanTravelShare(in rest, forwardShare * wantedLean, sideShare * wantedLean, chestRest, BodySegment.UpperSpine);
            // The head and chest (a 0.4 m sphere) are each swept by the distance they would
            // travel. A start overlap counts as zero room here.
            float headClear = PeekClearTravel(crouchedHead, headRadius, leanAxis, wantedLean + skin, false);
            float chestClear = PeekClearTravel(crouchedChest, 0.4f, leanAxis, wantedLean * chestShare + skin, false);
            float lean = HushdollPerception.FitPeekLean(wantedLean, headClear, chestClear, chestShare, skin);
            _peekFitWantedLean = wantedLean;
            _peekFitHeadClear = headClear;
            _peekFitChestClear = chestClear;

            // If no pitch and roll reproduce the lean, she peeks without leaning.
            if (!HushdollPerception.SolvePeekLean(in rest, forwardShare * lean, sideShare * lean, out float pitch, out float roll))
            {
                pitch = 0f;
                roll = 0f;
            }
            // The angles are quantized toward zero before the eye offset is computed, so the eye
            // matches the posture actually applied and never exceeds the fitted lean.
            leanPitchDegrees = QuantizePostureDegreesTowardZero(pitch);
            leanRollDegrees = QuantizePostureDegreesTowardZero(roll);
            HushdollPerception.PeekEyeOffset(in rest, leanPitchDegrees, leanRollDegrees, out float eyeForward, out float eyeSide, out float eyeDrop);
            eye = crouchedEye + axis * eyeForward + right * eyeSide - Vector3.up * eyeDrop;
            // leanMeters is only the horizontal eye shift from leaning. It does not include the
            // crouch throw.
            leanMeters = Mathf.Sqrt(eyeForward * eyeForward + eyeSide * eyeSide);
            crouchAmount = crouch;
            // headUnderLintel reports whether the fitted crouch meets the required drop, which can
            // fail once clearance has cut the crouch.
            headUnderLintel = HushdollPerception.CrouchClearsOpening(requiredDrop, crouch);
        }

        private static Vector3 BodyFrameToWorld(PerceptionPoint offset, Vector3 forward)
        {
            // Body frame convention: X is to her right, Y is up and Z is forward, with right taken
            // as (forward.z, 0, -forward.x).
            return new Vector3(forward.z, 0f, -forward.x) * offset.X + Vector3.up * offset.Y + forward * offset.Z;
        }

        private static PerceptionPoint RestOffset(PerceptionPoint from, PerceptionPoint to)
        {
            // Component-wise difference, giving the vector from one rest point to another in
            // body-frame terms.
            return new PerceptionPoint(to.X - from.X, to.Y - from.Y, to.Z - from.Z);
        }

        // How far a sphere can travel before it meets solid scenery; a full buffer counts as blocked.
        private float PeekClearTravel(Vector3 origin, float radius, Vector3 direction, float maxDistance, bool ignoreStartOverlaps)
        {
            // Zero distance or no direction gives no clearance, not the full request.
            if (maxDistance <= 0f || direction.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }
            int mask = ResolveLineOfSightMask();
            if (!ignoreStartOverlaps)
            {
                // Unless start overlaps are ignored, any blocking collider already touching the
                // sphere means zero travel.
                int overlapCount = Physics.OverlapSphereNonAlloc(origin, radius, _peekOverlapBuffer, mask, QueryTriggerInteraction.Ignore);
                // A full buffer may hide blockers, so it sets _peekCastSaturated and reports zero
                // travel; the refusal logs show this as a full cast buffer.
                if (overlapCount >= _peekOverlapBuffer.Length)
                {
                    _peekCastSaturated = true;
                    return 0f;
                }
                for (int i = 0; i < overlapCount; i++)
                {
                    if (PeekCastBlocks(_peekOverlapBuffer[i]))
                    {
                        return 0f;
                    }
                }
            }
            int hitCount = Physics.SphereCastNonAlloc(origin, radius, direction.normalized, _peekCastHits, maxDistance, mask, QueryTriggerInteraction.Ignore);
            if (hitCount >= _peekCastHits.Length)
            {
                _peekCastSaturated = true;
                return 0f;
            }
            // With no blocking hit, the full requested distance, skin included, comes back.
            float clear = maxDistance;
            for (int i = 0; i < hitCount; i++)
            {
                if (!PeekCastBlocks(_peekCastHits[i].collider)) continue;
                // Hits at distance zero are start overlaps. They stop the cast only when overlaps
                // are not ignored; otherwise they are skipped.
                if (_peekCastHits[i].distance <= 0.0001f)
                {
                    if (!ignoreStartOverlaps)
                    {
                        return 0f;
                    }
                }
                else if (_peekCastHits[i].distance < clear)
                {
                    clear = _peekCastHits[i].distance;
                }
            }
            return clear;
        }

        private bool PeekCastBlocks(Collider collider)
        {
            // Her own colliders and anything under a player never block a peek.
            return collider != null
                && !collider.transform.IsChildOf(transform)
                && collider.GetComponentInParent<PlayerControllerB>() == null;
        }

        // Refusal logs are kept once per encounter state and target.
        private void BeginPeekDiagnosticEncounter(ulong targetClientId)
        {
            // Nothing is reset while both the encounter entry time and the target are the same as
            // before.
            if (_serverPeekRefusalEncounterTime == _encounterStateEnteredTime && _serverPeekRefusalTargetId == targetClientId)
            {
                return;
            }
            _serverPeekRefusalEncounterTime = _encounterStateEnteredTime;
            _serverPeekRefusalTargetId = targetClientId;
            // Clearing the count and the search flag allows fresh per-spot and search logs for the
            // new encounter or target.
            _serverPeekRefusalLoggedCount = 0;
            _serverPeekSearchRefusalLogged = false;
        }

        private bool ClaimPeekRefusalLog(Vector3 point)
        {
            for (int i = 0; i < _serverPeekRefusalLoggedCount; i++)
            {
                // Spots within 1 m flat of one already logged are not logged again.
                if (FlatDistance(point, _serverPeekRefusalLogged[i]) <= 1f)
                {
                    return false;
                }
            }
            // Once the array is full, no further candidate refusals are logged until the next
            // encounter reset.
            if (_serverPeekRefusalLoggedCount >= _serverPeekRefusalLogged.Length)
            {
                return false;
            }
            _serverPeekRefusalLogged[_serverPeekRefusalLoggedCount++] = point;
            return true;
        }

        private void LogPeekSearchRefusal(PeekRefusal refusal, PlayerControllerB target, float endAhead, DoorLock endDoor, int sampleCount)
        {
            // Only the first search refusal per encounter is logged, whatever its reason.
            if (_serverPeekSearchRefusalLogged)
            {
                return;
            }
            _serverPeekSearchRefusalLogged = true;
            // Without DebugLogs, a one-line summary is written with no measurements.
            if (!DebugLogs)
            {
                LogHeadStateEvent(string.Format("peek search: player={0}: ", target.actualClientId)
                    + HushdollPerception.DescribePeekRefusal(refusal) + ".");
                return;
            }

            BodyRestPose rest = CurrentBodyRest();
            float headLead = HushdollPerception.PeekHeadLeadMeters(in rest);
            string detail;
            switch (refusal)
            {
                case PeekRefusal.ClosedDoorOnRoute:
                    detail = string.Format("door '{0}' {1:0.0} m ahead", endDoor != null ? endDoor.name : "?", endAhead);
                    break;
                case PeekRefusal.SearchSaturated:
                    detail = string.Format("{0} colliders around the sample {1:0.0} m ahead", _peekOverlapBuffer.Length, endAhead);
                    break;
                default:
                    // The window bounds shown are 1 m and 3.5 m plus the current rest head lead.
                    detail = string.Format("{0} path samples, window ", sampleCount)
                        + string.Format("{0:0.0}-{1:0.0} m ", 1f + headLead, 3.5f + headLead)
                        + string.Format("ahead of her root (rest head leads by {0:0.00} m)", headLead);
                    break;
            }
            LogHeadStateEvent(string.Format("peek search: player={0}, state={1}: ", target.actualClientId, _encounterState)
                + HushdollPerception.DescribePeekRefusal(refusal) + " (" + detail + ").");
        }

        private void LogPeekCandidateRefusal(PeekRefusal refusal, PlayerControllerB target, in PeekCandidate candidate, in PeekPlan plan)
        {
            // The spot is claimed before the DebugLogs check, so even a short log uses up that
            // spot.
            if (!ClaimPeekRefusalLog(candidate.Point))
            {
                return;
            }
            // The short form names only the kind of candidate and the reason.
            if (!DebugLogs)
            {
                string kind = candidate.Kind == PeekCandidateKind.WallEdge ? "wall edge" : candidate.Door != null ? "door" : "frame";
                LogHeadStateEvent(string.Format("peek refused: {0}, player={1}: ", kind, target.actualClientId)
                    + HushdollPerception.DescribePeekRefusal(refusal) + ".");
                return;
            }

            string detail;
            switch (refusal)
            {
                case PeekRefusal.StopUnreachable:
                    detail = !plan.StopOnNavMesh
                        ? "no navmesh within 1 m of the stop point"
                        : string.Format("walk {0:0.00} m at {1:0.00} m/s against a ", plan.StopWalkMeters, agent != null ? agent.speed : 0f)
                            + string.Format("{0:0.00} s budget", 2f);
                    break;
                case PeekRefusal.LowOpening:
                    // These values come from the _peekFit fields and _peekCastSaturated, so this
                    // must follow the FitServerPeekLean call for this candidate.
                    detail = string.Format("required drop {0:0.00} m, cap {1:0.00} m, ", _peekFitRequiredDrop, ServerPeekAchievableDropMeters())
                        + string.Format("crouch {0:0.00}, throw clearance {1}", plan.Crouch, FormatPeekMeters(_peekFitThrowClear))
                        + (_peekCastSaturated ? ", cast buffer full" : "");
                    break;
                case PeekRefusal.LeanTooShort:
                    detail = string.Format("lean {0:0.00} of {1:0.00} m needed, reach ", plan.Lean, 0.25f)
                        + string.Format("{0:0.00} m, head clear {1}, chest clear ", _peekFitWantedLean, FormatPeekMeters(_peekFitHeadClear))
                        + string.Format("{0}, crouch {1:0.00}", FormatPeekMeters(_peekFitChestClear), plan.Crouch)
                        + (_peekCastSaturated ? ", cast buffer full" : "");
                    break;
                case PeekRefusal.ViewWithoutLean:
                    // The eye height is recomputed for the crouch alone, with no lean.
                    detail = string.Format("eye {0:0.00} m, ", PeekCrouchedEye(plan.Stop, candidate.Axis, plan.Crouch).y - plan.Stop.y)
                        + "walking on is enough";
                    break;
                default:
                    detail = string.Format("lean {0:0.00} m, pitch {1:0.0}, roll {2:0.0} deg, crouch {3:0.00}, ", plan.Lean, plan.Pitch, plan.Roll, plan.Crouch)
                        + string.Format("eye {0:0.00} m, blocked by ", plan.Eye.y - plan.Stop.y)
                        + "'" + (plan.ViewBlocker != null ? plan.ViewBlocker.name : "?") + "'";
                    break;
            }
            // The stop distance is appended only when a navmesh stop was found.
            LogHeadStateEvent(string.Format("peek refused: {0} {1:0.0} m ahead, ", DescribePeekCandidate(in candidate), candidate.AheadMeters)
                + string.Format("player={0}: {1} ({2}", target.actualClientId, HushdollPerception.DescribePeekRefusal(refusal), detail)
                + (plan.StopOnNavMesh ? string.Format(", stop {0:0.0} m away", FlatDistance(transform.position, plan.Stop)) : "")
                + ").");
        }

        private static string DescribePeekCandidate(in PeekCandidate candidate)
        {
            if (candidate.Kind == PeekCandidateKind.WallEdge)
            {
                return "wall edge";
            }
            // Infinite widths or heights print as "open", for example "frame open x 2.10 m".
            return (candidate.Door != null ? "door" : "frame") + " " + FormatPeekMeters(candidate.ApertureWidth) + " x " + FormatPeekMeters(candidate.ApertureHeight) + " m";
        }

        private string DescribePeekOpening()
        {
            // Same format as DescribePeekCandidate, but built from the stored _serverPeek fields
            // of the peek in progress.
            if (_serverPeekIsWallEdge)
            {
                return "wall edge";
            }
            return (_serverPeekDoor != null ? "door" : "frame") + " " + FormatPeekMeters(_serverPeekApertureWidth) + " x " + FormatPeekMeters(_serverPeekApertureHeight) + " m";
        }

        private static string FormatPeekMeters(float meters)
        {
            // Values the finite check rejects, such as the infinities the probes return for open
            // space, print as "open".
            if (!HushdollPerception.IsFinite(meters))
            {
                return "open";
            }
            return meters.ToString("0.00");
        }

        private static Vector3 FlatOf(Vector3 vector)
        {
            // Removes height so distances and directions are measured on the floor plane.
            vector.y = 0f;
            return vector;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return FlatOf(a - b).magnitude;
        }

        private Vector3 PeekLeanEyeOffset()
        {
            // Angles under 0.01° on both axes count as no lean.
            if (Mathf.Abs(_peekLeanPitchDegrees) < 0.01f && Mathf.Abs(_peekLeanRollDegrees) < 0.01f)
            {
                return Vector3.zero;
            }
            BodyRestPose rest = CurrentBodyRest();
            HushdollPerception.PeekEyeOffset(in rest, _peekLeanPitchDegrees, _peekLeanRollDegrees, out float eyeForward, out float eyeSide, out float eyeDrop);
            // Uses her live transform axes rather than a supplied axis, so the offset follows her
            // current facing.
            return transform.forward * eyeForward + transform.right * eyeSide - Vector3.up * eyeDrop;
        }

        // Flat direction she is heading in: the agent's steering first, then the target she walks to, then her facing.
        private bool TryGetDoorwayClearanceDirection(out Vector3 direction)
        {
            // Sources are tried in order: steering velocity, the steering target, then actual
            // velocity. Each must exceed 0.01 in squared length.
            direction = Vector3.zero;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                if (agent.desiredVelocity.sqrMagnitude > 0.01f)
                {
                    direction = agent.desiredVelocity;
                }
                else if (agent.hasPath)
                {
                    direction = agent.steeringTarget - transform.position;
                }
                else if (agent.velocity.sqrMagnitude > 0.01f)
                {
                    direction = agent.velocity;
                }
            }
            // Height is cleared after each source, so a mostly vertical vector falls through to
            // the next source.
            direction.y = 0f;
            // Her chase target is used only while she is moving toward that player.
            if (direction.sqrMagnitude < 0.001f && movingTowardsTargetPlayer && targetPlayer != null)
            {
                direction = targetPlayer.transform.position - transform.position;
            }
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = transform.forward;
            }
            direction.y = 0f;
            // This is false only when even her forward axis is vertical.
            if (direction.sqrMagnitude < 0.001f)
            {
                return false;
            }
            direction.Normalize();
            return true;
        }

        private bool DoorwayProbeHitsBlockingGeometry(Vector3 origin, Vector3 direction, float distance, out RaycastHit hit)
        {
            if (!Physics.SphereCast(origin, DoorwayDuckCastRadius, direction, out hit, distance, ResolveLineOfSightMask(), QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // A hit at distance zero is a start overlap and does not count as blocking.
            if (hit.distance <= 0.0001f)
            {
                return false;
            }
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform))
            {
                return false;
            }
            // Players never count as blocking geometry for the doorway probe.
            if (hit.collider.GetComponentInParent<PlayerControllerB>() != null)
            {
                return false;
            }
            return true;
        }

        private PlayerControllerB FindPlayerByClientId(ulong clientId)
        {
            // ulong.MaxValue is treated as no client, and a missing round or player list also
            // yields null.
            if (clientId == ulong.MaxValue || StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }
            // A linear scan that returns the first player with a matching client id.
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player != null && player.actualClientId == clientId)
                {
                    return player;
                }
            }
            return null;
        }

        // A player held in her own animation still counts as targetable by her.
        private bool PlayerIsTargetableByHushdoll(PlayerControllerB player, bool cannotBeInShip = false)
        {
            if (player == null)
            {
                return false;
            }
            // Any player not held by her is checked unchanged.
            if (player.inAnimationWithEnemy != this)
            {
                return PlayerIsTargetable(player, cannotBeInShip, false, true);
            }
            // Her hold on the player is cleared just for the check, so being held by her cannot
            // disqualify the player.
            player.inAnimationWithEnemy = null;
            try
            {
                return PlayerIsTargetable(player, cannotBeInShip, false, true);
            }
            finally
            {
                // The finally block restores her hold even if the check throws.
                player.inAnimationWithEnemy = this;
            }
        }

        internal static PlayerControllerB StrictLocalPlayer()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            if (manager == null)
            {
                // Null before the network manager exists. The returned local player can itself
                // still be null.
                return null;
            }
            return manager.localPlayerController;
        }
    }
}
