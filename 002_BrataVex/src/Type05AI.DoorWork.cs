/*
 * Drives a robot through work at doors and through the handover of its mind to another body. A
 * door operation begins at an approach stand and, for a seal, may first pass a close stage that
 * re-issues Close until the leaf settles; it then turns to face the leaf and welds until the work
 * timer and the leaf rules allow a commit. A cut also backs away from the leaf before it commits.
 * A commit ends the door state and resumes normal stepping; a seal on an observed target also arms
 * a trap, and the trap orders a cut of that door once it falls due. Door waits started by contact
 * retry the opening and can end the current walk on timeout, and the ledger tracks every body's
 * pose, blood and removal for the depletion handover.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.AI;
using BrataVex.World;

namespace BrataVex;

// Door work (seal, cut and the retreat after it), trap service, waits at doors opened by contact,
// and the body ledger with the depletion handover and its wake.
public sealed partial class Type05AI
{
    // -- doors ----------------------------------------------------------------

    private void DoorContinue(double clipNow)
    {
        // Cleared on every call; only the branches that walk or turn set it back to Door, so a
        // stand or work tick never keeps a stale door move.
        _senseMove = SenseMove.None;
        // The group is looked up again on every tick, so a door that left the map ends the
        // operation here rather than later.
        Type05DoorGroup group = Type05DoorMap.Find(_doorOp.Door);
        if (group == null)
        {
            AbandonDoorWork("leaf-removed", clipNow);
            return;
        }

        switch (_doorOp.Stage)
        {
            case Type05DoorStage.Approach:
                // Close enough to the stand counts as arrived, so the agent is not walked onto the
                // exact point.
                if (Vector3.Distance(transform.position, _doorStand) <= Type05BodyTuning.Metres(24f))
                {
                    LeaveApproach(group, clipNow);
                    return;
                }
                // The route is recomputed on every approach tick; any result other than a complete
                // path, whether partial or invalid, abandons the operation.
                if (RouteTo(_doorStand) != NavMeshPathStatus.PathComplete)
                {
                    AbandonDoorWork("no-stand-route", clipNow);
                    return;
                }
                WalkForDoor(clipNow);
                return;
            case Type05DoorStage.Position:
                FaceDoor(group, clipNow);
                return;
            // Retreat re-measures clearance on each tick, so a walk that has already opened enough
            // room commits the cut without finishing the walk.
            case Type05DoorStage.Retreat:
                Retreat(group, clipNow);
                return;
            // During work the step is pinned to Door so that StepDoor, not the walking code,
            // advances the weld.
            case Type05DoorStage.Work:
                _step = MotionStep.Door;
                return;
            // Close and any other stage stand idle while StepDoor polls the leaf.
            default:
                StandAtDoor(clipNow);
                return;
        }
    }

    /// <summary>
    /// Shared by the approach and the retreat: a walking leg at the configured speed, heading to
    /// the current route's leg, with the turn started at once.
    /// </summary>
    private void WalkForDoor(double clipNow)
    {
        _legClip = Type05Clip.Walk;
        _walkSpeed = Plugin.ModConfig.WalkSpeed.Value;
        _headLook = Plugin.ModConfig.HeadLook.Value;
        _glanced = false;
        _senseMove = SenseMove.Door;
        BeginLegStats(0);
        _wantedYaw = LegHeading();
        ContinueTurn(clipNow);
    }

    /// <summary>
    /// Idles in place with the step set to Door, which hands each later tick to StepDoor.
    /// </summary>
    private void StandAtDoor(double clipNow)
    {
        StopAgent();
        EnterIdle(clipNow);
        _step = MotionStep.Door;
    }

    /// <summary>
    /// Ends the approach: a seal first publishes the door operation with zero elapsed work, and a
    /// cut goes straight to facing the leaf.
    /// </summary>
    private void LeaveApproach(Type05DoorGroup group, double clipNow)
    {
        if (_doorOp.Mode == Type05DoorMode.Seal)
        {
            WriteSense(Type05ClipPlan.WithDoorOp(State, _doorOp.Mode, _doorOp.Door, _doorOp.Epoch, 0d, (float)_doorOp.Duration));
            // A seal can only start on a leaf that is present, shut and still; otherwise the close
            // stage runs first and StepDoor re-issues Close every 0.8 seconds of rule time.
            if (!group.Shut || group.LeafMoving || !group.LeafPresent)
            {
                EnterDoorStage(Type05DoorStage.Close);
                group.Close();
                _doorCloseAt = RuleNow + 0.8;
                // NaN marks that the leaf has not yet been seen shut since the close began;
                // StepDoor sets it on the first shut reading.
                _doorShutAt = double.NaN;
                StandAtDoor(clipNow);
                return;
            }
        }

        EnterDoorStage(Type05DoorStage.Position);
        FaceDoor(group, clipNow);
    }

    /// <summary>
    /// Faces against the room normal scaled by the stand side, so the robot looks back at the leaf
    /// from its stand.
    /// </summary>
    private void FaceDoor(Type05DoorGroup group, double clipNow)
    {
        Vector3 facing = group.RoomNormal * -_doorSide;
        // Yaw is measured from +Z toward +X; with RoomNormal (0,0,1) and side 1 the facing is
        // (0,0,-1), and Atan2(0,-1) gives 180 degrees.
        _wantedYaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
        _senseMove = SenseMove.Door;
        ContinueTurn(clipNow);
    }

    /// <summary>
    /// Starts welding once the robot faces the leaf; the pose being shown at start is handed to the
    /// weld phase so the clip carries on from it instead of restarting.
    /// </summary>
    private void DoorFaced(double start)
    {
        EnterDoorStage(Type05DoorStage.Work);
        StopAgent();
        Type05State state = State;
        ShownPose(in state, start, out Type05Clip clip, out float clipTime);
        WritePhase(Type05ClipPlan.BeginWelding(state, start, _doorOp.Mode, _doorOp.Door, _doorOp.Epoch, (float)_doorOp.Duration, clip, clipTime));
        _step = MotionStep.Door;
    }

    private void StepDoor(double clipNow)
    {
        // An operation that is no longer active hands control to whatever DoorNext picks.
        if (!_doorOp.Active)
        {
            ContinueAfterStop(DoorNext(), clipNow);
            return;
        }

        Type05DoorGroup group = Type05DoorMap.Find(_doorOp.Door);
        if (group == null)
        {
            // A vanished group is left alone here; DoorContinue is where it gets abandoned.
            return;
        }

        double now = RuleNow;
        switch (_doorOp.Stage)
        {
            case Type05DoorStage.Close:
            {
                // While the leaf still reads open, the shut time is cleared and Close is re-sent
                // every 0.8 seconds, so a leaf that bounces open must settle again from zero.
                if (!group.Shut)
                {
                    _doorShutAt = double.NaN;
                    if (now >= _doorCloseAt)
                    {
                        group.Close();
                        _doorCloseAt = now + 0.8;
                    }
                    return;
                }

                // Only the first shut reading is stamped, so now minus this time measures how long
                // the leaf has stayed shut.
                if (double.IsNaN(_doorShutAt))
                {
                    _doorShutAt = now;
                }

                bool present = group.LeafPresent;
                bool moving = group.LeafMoving;
                // CloseSettle returns null to keep waiting; any outcome it names is logged and
                // moves the robot on to face the door, so the settle rules decide what counts as
                // done.
                string outcome = Type05DoorRules.CloseSettle(present, moving, now - _doorShutAt);
                if (outcome == null)
                {
                    return;
                }

                Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] door-settle robot={NetworkObjectId} group={_doorOp.Door} epoch={_doorOp.Epoch} outcome={outcome} shut={now - _doorShutAt:F2} present={Flag(present)} moving={Flag(moving)}"));
                EnterDoorStage(Type05DoorStage.Position);
                FaceDoor(group, clipNow);
                return;
            }
            case Type05DoorStage.Work:
                // The weld cue is replayed whenever the operation marks it due, so the sound keeps
                // going for the length of the work.
                if (_doorOp.CueDue(now))
                {
                    PlayCueHost(WeldCue, 1f, 1f, Type05CueGroup.Weld, Type05FootSide.None);
                }
                // Both the work timer and the mode's rule about whether the leaf is present must
                // agree; until then the robot keeps welding.
                if (_doorOp.WorkDone(now) && Type05DoorRules.WorkCommits(_doorOp.Mode, group.LeafPresent))
                {
                    EndWork(group, clipNow);
                }
                return;
        }
    }

    private void EndWork(Type05DoorGroup group, double clipNow)
    {
        // The weld cue group is stopped only if a cue was actually sent.
        if (_doorOp.CueSent)
        {
            StopCueGroupHost(Type05CueGroup.Weld);
        }

        if (_doorOp.Mode == Type05DoorMode.Seal)
        {
            CommitSeal(group, clipNow);
            return;
        }

        // A cut ends the door state before retreating, and the actual cut is committed only after
        // the retreat, in CommitCut.
        EndDoorState(false, clipNow);
        EnterDoorStage(Type05DoorStage.Retreat);
        Retreat(group, clipNow);
    }

    /// <summary>
    /// The operation is completed and the retry list cleared before the host weld, so a failed weld
    /// does not leave the operation open.
    /// </summary>
    private void CommitSeal(Type05DoorGroup group, double clipNow)
    {
        double now = RuleNow;
        _doorOp.Complete();
        _sealRetry.Clear();
        // The weld is anchored on the seam at the robot's height; a zero result means no weld was
        // made, and the log marks it as not committed.
        int weld = HostCommitWeld(group, group.SeamAnchor(transform.position.y));
        LogDoorDone(weld != 0, weld);
        // The trap is armed only for a weld that was made and a target that was seen, and it
        // records that target's slot and client so ServeTrap can follow it.
        if (weld != 0 && _memory.HasObservation)
        {
            _trap.Begin(group.Id, _memory.ObservedSlot, _memory.ObservedClient, now);
            _trapDueLogged = false;
            LogTrap("wait", "sealed");
        }

        ResumeSearchClock();
        EndDoorState(false, clipNow);
        ContinueAfterStop(DoorNext(), clipNow);
    }

    /// <summary>
    /// Picks the largest clearance that can be reached: commit if the robot already has the full
    /// clearance, otherwise walk toward it, and only when no full-distance route exists accept or
    /// walk toward the smaller one.
    /// </summary>
    private void Retreat(Type05DoorGroup group, double clipNow)
    {
        float floorY = transform.position.y;
        // Clearance is the signed distance past the leaf's face, less the stand offset used by
        // CutStand; for example Depth times side 2.0 with half thickness 0.1 gives 2.0 - 0.1 -
        // 0.6096 = 1.2904, enough to commit at once.
        float clearance = group.Depth(transform.position) * _doorSide - group.HalfThickness - 0.6096f;
        if (clearance >= 1.0668f)
        {
            CommitCut(group, clipNow);
            return;
        }
        if (RetreatRoute(group, floorY, 1.0668f))
        {
            WalkForDoor(clipNow);
            return;
        }
        if (clearance >= 0.762f)
        {
            CommitCut(group, clipNow);
            return;
        }
        if (RetreatRoute(group, floorY, 0.762f))
        {
            WalkForDoor(clipNow);
            return;
        }

        // Neither clearance could be met or reached, so the operation is dropped without a cut.
        AbandonDoorWork("no-retreat", clipNow);
    }

    /// <summary>
    /// The retreat target sits on the robot's own side at the stand offset plus the wanted
    /// clearance, and it counts only with a complete route to it.
    /// </summary>
    private bool RetreatRoute(Type05DoorGroup group, float floorY, float distance)
    {
        return DoorPoint(group, _doorSide, floorY, 0.6096f + distance, out Vector3 point)
            && RouteTo(point) == NavMeshPathStatus.PathComplete;
    }

    private void CommitCut(Type05DoorGroup group, double clipNow)
    {
        // As with the seal, the operation is completed before the host is asked to commit, and the
        // result is logged either way.
        _doorOp.Complete();
        bool committed = HostCommitCut(group);
        LogDoorDone(committed, 0);
        SearchCutEnded(committed);
        // A trap on the door just cut is released, since its purpose was this cut.
        if (_trap.Active && _trap.Door == group.Id)
        {
            ClearTrap("cut");
        }

        ResumeSearchClock();
        EndDoorState(false, clipNow);
        ContinueAfterStop(DoorNext(), clipNow);
    }

    /// <summary>
    /// A null end means the walk arrived; any other end string is the reason the walk stopped, and
    /// it cancels the operation.
    /// </summary>
    private void DoorWalkEnded(string end, double clipNow)
    {
        _step = MotionStep.Door;
        if (!_doorOp.Active)
        {
            ContinueAfterStop(DoorNext(), clipNow);
            return;
        }

        Type05DoorGroup group = Type05DoorMap.Find(_doorOp.Door);
        if (end != null || group == null)
        {
            CancelDoorOperation(end != null ? "walk " + end : "leaf-removed");
            EndDoorState(false, clipNow);
            ContinueAfterStop(DoorNext(), clipNow);
            return;
        }

        // Arriving at the stand ends the approach.
        if (_doorOp.Stage == Type05DoorStage.Approach)
        {
            LeaveApproach(group, clipNow);
            return;
        }

        // Any other door walk is the retreat, and reaching its point commits the cut without
        // measuring the clearance again.
        CommitCut(group, clipNow);
    }

    /// <summary>
    /// Places a point off the leaf's centre along the room normal on the given side, then snaps it
    /// to the NavMesh within the node snap radius.
    /// </summary>
    private bool DoorPoint(Type05DoorGroup group, float side, float floorY, float distance, out Vector3 point)
    {
        point = group.Centre + group.RoomNormal * (side * (group.HalfThickness + distance));
        point.y = floorY;
        // A snapped point that lands in the leaf's thickness or on the far side is refused, so a
        // stand never ends up across the door.
        if (!NavMesh.SamplePosition(point, out NavMeshHit hit, Type05BodyTuning.Metres(NodeSnapUnits), agent.areaMask)
            || group.Depth(hit.position) * side <= group.HalfThickness)
        {
            return false;
        }

        point = hit.position;
        return true;
    }

    /// <summary>
    /// Near points are accepted without a path query; farther ones need a complete path from the
    /// robot's snapped position, built in the shared _doorPath buffer.
    /// </summary>
    private bool DoorReachable(Vector3 point)
    {
        Vector3 position = transform.position;
        if (Vector3.Distance(position, point) <= Type05BodyTuning.Metres(24f))
        {
            return true;
        }

        int areaMask = agent.areaMask;
        return NavMesh.SamplePosition(position, out NavMeshHit hit, Type05BodyTuning.Metres(NodeSnapUnits), areaMask)
            && NavMesh.CalculatePath(hit.position, point, areaMask, _doorPath)
            && _doorPath.status == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Checks that cutting would help: a point one unit past the leaf on the far side must have a
    /// complete path to the snapped goal.
    /// </summary>
    private bool FarRoute(Type05DoorGroup group, float side, float floorY, Vector3 goal)
    {
        int areaMask = agent.areaMask;
        return DoorPoint(group, -side, floorY, 1f, out Vector3 farPoint)
            && NavMesh.SamplePosition(goal, out NavMeshHit hit, Type05BodyTuning.Metres(NodeSnapUnits), areaMask)
            && NavMesh.CalculatePath(farPoint, hit.position, areaMask, _doorPath)
            && _doorPath.status == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Returns null when usable, otherwise a refusal reason; the stand sits at the stand offset
    /// from the leaf on the given side.
    /// </summary>
    private string CutStand(Type05DoorGroup group, float side, float floorY, out Vector3 stand)
    {
        if (!DoorPoint(group, side, floorY, 0.6096f, out stand))
        {
            return "no-stand";
        }
        if (!DoorReachable(stand))
        {
            return "no-stand-route";
        }

        return null;
    }

    /// <summary>
    /// Only a partial route can lead to a cut; the last corner of the path is taken as the place
    /// where the route stops at a door.
    /// </summary>
    private bool InterceptRoute(NavMeshPathStatus status, Vector3 goal, string site, bool walking, double clipNow)
    {
        if (status != NavMeshPathStatus.PathPartial || !RouteCutAllowed)
        {
            return false;
        }

        int corners = ReadCorners(_path);
        return corners > 0 && TryRouteCut(_corners[corners - 1], goal, site, walking, clipNow);
    }

    private bool TryRouteCut(Vector3 end, Vector3 goal, string site, bool walking, double clipNow)
    {
        double now = RuleNow;
        // While a trap is active and not yet expired, its door is skipped, so the robot does not
        // cut the door it is holding shut.
        ulong skipDoor = _trap.Active && now < _trap.Expires ? _trap.Door : 0UL;
        Type05DoorGroup group = Type05DoorMap.RouteDoor(end, skipDoor);
        if (group == null)
        {
            return false;
        }

        // The stand side is the side of the leaf on which the partial route stopped.
        float side = group.Depth(end) >= 0f ? 1f : -1f;
        string refusal = CutStand(group, side, end.y, out Vector3 stand);
        // A stand that is fine still fails if the goal cannot be reached from beyond the leaf.
        if (refusal == null && !FarRoute(group, side, end.y, goal))
        {
            refusal = "far-side-partial";
        }
        if (refusal != null)
        {
            LogRouteRefusal(group, site, refusal, now);
            return false;
        }

        // The cause records whether the blocking door is welded or only locked.
        BeginDoorWork(Type05DoorMode.Cut, group.Welded ? Type05DoorCause.WeldedRoute : Type05DoorCause.LockedRoute, group, stand, side, clipNow);
        // A robot that is walking is stopped first and resumes into door work through the stand;
        // otherwise the door step runs at once.
        if (walking)
        {
            StopForSense(SenseNext.Stand, "door", clipNow);
        }
        else
        {
            DoorContinue(clipNow);
        }

        return true;
    }

    /// <summary>
    /// Runs only when _pickReachable is zero and route cuts are allowed, and tries each candidate
    /// whose path was partial in order; the first door that can be cut wins.
    /// </summary>
    private bool CutTowardStop(double start)
    {
        if (_pickReachable != 0 || !RouteCutAllowed)
        {
            return false;
        }

        for (int i = 0; i < _candidates.Count; i++)
        {
            if (_candidatePartial[i])
            {
                int corners = ReadCorners(_candidatePaths[i]);
                if (corners > 0 && TryRouteCut(_corners[corners - 1], ToVector(_candidates[i].Point), "work", false, start))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // -- trap -----------------------------------------------------------------

    private void ServeTrap(double ruleNow, double clipNow)
    {
        // Called on every tick; it does nothing without a trap.
        if (!_trap.Active)
        {
            return;
        }

        Type05DoorGroup group = Type05DoorMap.Find(_trap.Door);
        // A door that is gone, not spawned or missing its leaf drops the host's door hold and
        // releases the trap.
        if (group == null || !group.Spawned || !group.LeafPresent)
        {
            HostDropDoor(_trap.Door, "leaf-removed");
            ClearTrap("leaf-removed");
            return;
        }

        bool targetValid = ReadTarget(_trap.Slot, _trap.Client, out _) != TargetRead.Lost;
        // Only a sighting of the trap's own target counts toward keeping the trap.
        bool seen = _memory.HasObservation && _memory.ObservedSlot == _trap.Slot && _memory.ObservedClient == _trap.Client;
        double expiresBefore = _trap.Expires;
        bool due = _trap.Due(ruleNow, targetValid, seen, seen ? _memory.ObservationTime : 0d);
        // A changed expiry means Due moved the deadline after a sighting; this is logged at most
        // once a second.
        if (_trap.Expires != expiresBefore && ruleNow >= _trapLogAt)
        {
            _trapLogAt = ruleNow + 1d;
            LogTrap("wait", "sight");
        }
        if (!due)
        {
            return;
        }

        // The due log is written once per trap; the flag is reset when a trap begins or is
        // cleared.
        if (!_trapDueLogged)
        {
            _trapDueLogged = true;
            LogTrap("cut-due", targetValid ? "expired" : "target-invalid");
        }

        Vector3 position = transform.position;
        float side = group.Depth(position) >= 0f ? 1f : -1f;
        // The cut stand is taken on the side where the robot now stands; a refusal is logged under
        // a throttle and the trap tries again on the next call.
        string refusal = CutStand(group, side, position.y, out Vector3 stand);
        if (refusal != null)
        {
            LogRouteRefusal(group, "trap", refusal, ruleNow);
            return;
        }

        BeginDoorWork(Type05DoorMode.Cut, Type05DoorCause.ExpiredTrap, group, stand, side, clipNow);
        StopForSense(SenseNext.Stand, "door", clipNow);
    }

    /// <summary>
    /// Inactive traps are ignored, so repeated releases neither log nor clear twice.
    /// </summary>
    private void ClearTrap(string reason)
    {
        if (!_trap.Active)
        {
            return;
        }

        LogTrap("released", reason);
        _trap.Clear();
        _trapDueLogged = false;
    }

    // -- seal -----------------------------------------------------------------

    private void CheckSeal(double ruleNow, bool operational, double clipNow)
    {
        // Gathers every precondition into one facts value so the door rules can refuse before any
        // door is examined.
        Type05Config config = Plugin.ModConfig;
        Type05SensePhase sense = State.SensePhase;
        bool hasSighting = _memory != null && _memory.HasObservation;
        bool pursuing = sense == Type05SensePhase.Hunting || sense == Type05SensePhase.Searching;
        Type05SealFacts facts = new Type05SealFacts
        {
            DoorsOn = config.DoorInteraction.Value,
            SealingOn = config.DoorSealing.Value,
            TacticsOn = config.SearchTactics.Value,
            Operational = operational,
            OperationActive = _doorOp.Active,
            TrapActive = _trap.Active,
            CatchBusy = CatchBusy,
            Sense = sense,
            HasSighting = hasSighting,
            SightingTargetValid = hasSighting && pursuing && !_trap.Active
                && ReadTarget(_memory.ObservedSlot, _memory.ObservedClient, out _) != TargetRead.Lost,
            SightingAge = hasSighting ? ruleNow - _memory.ObservationTime : double.PositiveInfinity,
        };
        if (Type05DoorRules.SealRefusal(in facts) != null)
        {
            // Clearing the logged set after a refusal makes the next pass that reaches the doors
            // log every outcome again.
            _sealLoggedCount = 0;
            return;
        }

        Vector3 robot = transform.position;
        int count = Type05DoorMap.SealCandidates(robot, _sealCandidates);
        Type05Point observation = _memory.ObservationPoint;
        Type05Point robotPoint = ToPoint(robot);
        // Tiles are looked up only when there is a candidate door, and -1 marks them unused
        // otherwise.
        int observationTile = count > 0 ? Type05LevelFacts.TileOf(ToVector(observation)) : -1;
        int robotTile = count > 0 ? Type05LevelFacts.TileOf(robot) : -1;
        for (int i = 0; i < count; i++)
        {
            Type05DoorGroup group = _sealCandidates[i];
            Vector3 stand = robot;
            string reason;
            // A hold (grace, retry or an earlier refusal for this door with this observation and
            // robot point) is reported as the reason without being recorded again.
            string hold = Type05DoorRules.SealDoorHold(_sealGrace, in _sealRetry, _sealRefusals, group.Id, observation, robotPoint, ruleNow);
            if (hold != null)
            {
                reason = hold;
            }
            else
            {
                // Both the last observation and the robot must lie in the door's room tile before
                // the geometry of the seal is checked.
                reason = observationTile != group.RoomTile
                    ? "observation-not-in-room"
                    : robotTile != group.RoomTile
                        ? "robot-not-in-room"
                        : Type05DoorRules.SealGeometry(ToPoint(group.Centre), ToPoint(group.RoomNormal), robotPoint, observation, Plugin.RobotAgentRadius, group.HalfThickness);
                // A seal always stands on side 1 of the leaf, the same side given to BeginDoorWork
                // below.
                if (reason == null && CutStand(group, 1f, robot.y, out stand) != null)
                {
                    reason = "no-stand";
                }
                if (reason != null)
                {
                    // New refusals are stored with the observation and robot point so SealDoorHold
                    // can repeat them without redoing the checks.
                    _sealRefusals.Refuse((int)group.Id, observation, robotPoint, ruleNow);
                }
            }

            NoteSealCheck(i, group, reason, sense, facts.SightingAge, robot);
            if (reason == null)
            {
                // Only the outcomes up to the chosen door are kept as logged for this pass.
                EndSealCheckLog(i + 1);
                BeginDoorWork(Type05DoorMode.Seal, Type05DoorCause.Room, group, stand, 1f, clipNow);
                StopForSense(SenseNext.Stand, "door", clipNow);
                return;
            }
        }

        EndSealCheckLog(count);
    }

    /// <summary>
    /// Stores this pass's outcome at its index and logs it only if the last logged pass did not
    /// already show the same outcome for this door.
    /// </summary>
    private void NoteSealCheck(int index, Type05DoorGroup group, string reason, Type05SensePhase sense, double sightAge, Vector3 robot)
    {
        string outcome = reason ?? "allowed";
        _sealCheckGroups[index] = group.Id;
        _sealCheckOutcomes[index] = outcome;
        for (int i = 0; i < _sealLoggedCount; i++)
        {
            if (_sealLoggedGroups[i] == group.Id && string.Equals(_sealLoggedOutcomes[i], outcome))
            {
                return;
            }
        }

        // A grace hold is shown together with the seconds left on it.
        string shown = reason == "grace"
            ? FormattableString.Invariant($"grace-{_sealGrace.SecondsLeft(group.Id, RuleNow):F1}s")
            : reason ?? "-";
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] door-seal-check robot={NetworkObjectId} group={group.Id} sense={sense} target={_memory.ObservedSlot}/{_memory.ObservedClient} sightAge={sightAge:F2} distance={Vector3.Distance(robot, group.Centre):F2} room={group.RoomTile} allow={Flag(reason == null)} reason={shown}"));
    }

    /// <summary>
    /// Copies this pass into the logged set, so the next pass logs only doors whose outcome
    /// changed.
    /// </summary>
    private void EndSealCheckLog(int count)
    {
        for (int i = 0; i < count; i++)
        {
            _sealLoggedGroups[i] = _sealCheckGroups[i];
            _sealLoggedOutcomes[i] = _sealCheckOutcomes[i];
        }

        _sealLoggedCount = count;
    }

    // -- senses during door work ----------------------------------------------

    private void DropNoises()
    {
        // Drains the whole hearing queue, passing each noise to IgnoreNoise with no distances, so
        // nothing heard during door work is left queued for later.
        if (_hearing == null)
        {
            return;
        }

        double now = RuleNow;
        while (_hearing.TryDequeue(out Type05Noise noise))
        {
            IgnoreNoise(in noise, now, float.NaN, float.NaN, false, false, "door work");
        }
    }

    /// <summary>
    /// Prefers the hunt target while hunting and otherwise the last observed target; with neither,
    /// nothing is watched.
    /// </summary>
    private void WatchDuringDoorWork(double ruleNow)
    {
        bool hunting = State.SensePhase == Type05SensePhase.Hunting && _hunt.Active;
        int slot;
        ulong clientId;
        if (hunting)
        {
            slot = _hunt.Slot;
            clientId = _hunt.ClientId;
        }
        else if (_memory != null && _memory.HasObservation)
        {
            slot = _memory.ObservedSlot;
            clientId = _memory.ObservedClient;
        }
        else
        {
            return;
        }

        // A sample counts only when the target is fully read and passes the sight test under the
        // current senses settings.
        if (ReadTarget(slot, clientId, out TargetReadout readout) != TargetRead.Read
            || !Type05Sight.Visible(in readout.Sample, in _sensesSettings))
        {
            return;
        }

        Type05Point feet = ToPoint(readout.Feet);
        if (hunting)
        {
            _hunt.Sighted(feet, ruleNow);
        }

        ActualSighting(slot, clientId, feet, ruleNow);
    }

    // -- door waits -----------------------------------------------------------

    internal bool DoorContact(DoorLock door)
    {
        // Contact with the door of the robot's own active operation does not start a wait, and
        // false tells the caller no wait began.
        Type05DoorGroup group = Type05DoorMap.Of(door);
        if (group == null || _senses == null || (_doorOp.Active && group.Id == _doorOp.Door))
        {
            return false;
        }

        _waitGroup = group;
        _waitStart = RuleNow;
        _waitAttempts = 0;
        // The open picture is kept so StepDoorWait can tell when the leaf's shown state changes.
        _waitPicture = group.OpenPicture;
        _doorWait.Begin(_waitStart);
        return true;
    }

    internal void DoorContactEnded(DoorLock door)
    {
        if (_waitGroup != null && _waitGroup.Contains(door))
        {
            EndDoorWait("left");
        }
    }

    /// <summary>
    /// Expects a wait to be active; a door that despawned, lost its leaf, locked or is held by a
    /// weld ends the wait at once.
    /// </summary>
    private void StepDoorWait(double ruleNow)
    {
        Type05DoorGroup group = _waitGroup;
        if (!group.Spawned || !group.LeafPresent || group.Locked || Type05WeldHold.Holds(group.Primary))
        {
            EndDoorWait("held");
            return;
        }

        bool picture = group.OpenPicture;
        bool pictureChanged = picture != _waitPicture;
        _waitPicture = picture;
        // Step gets whether the leaf is open and whether its picture changed since the last tick,
        // and returns what to do.
        switch (_doorWait.Step(ruleNow, !group.Shut, pictureChanged))
        {
            case Type05DoorWaitStep.Retry:
                _waitAttempts++;
                group.Open();
                LogDoorWait("retry", ruleNow);
                return;
            case Type05DoorWaitStep.Opened:
                EndDoorWait("open");
                return;
            // A timed-out wait also ends the current walk through DoorStuck.
            case Type05DoorWaitStep.Timeout:
                EndDoorWait("timeout");
                DoorStuck();
                return;
            default:
                return;
        }
    }

    private void EndDoorWait(string outcome)
    {
        // Logging comes before clearing the group, because LogDoorWait reads the group's id.
        LogDoorWait(outcome, RuleNow);
        _waitGroup = null;
    }

    private void DoorStuck()
    {
        // Only a walk is ended; other steps keep going.
        if (_step != MotionStep.Walk)
        {
            return;
        }

        // A hunt walk also marks the hunt route as failed.
        if (_senseMove == SenseMove.Hunt)
        {
            HuntRouteFailed(RuleNow);
        }

        EndWalk("door stuck");
    }

    // -- door logs ------------------------------------------------------------

    private void LogObservation(int slot, ulong clientId, double ruleNow)
    {
        // The same target is logged at most once a second, and a different target is logged at
        // once.
        if (slot == _observationLogSlot && clientId == _observationLogClient && ruleNow < _observationLogAt + 1d)
        {
            return;
        }

        _observationLogSlot = slot;
        _observationLogClient = clientId;
        _observationLogAt = ruleNow;
        Type05Point point = _memory.ObservationPoint;
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] door-observation robot={NetworkObjectId} target={slot}/{clientId} point=({point.X:F2},{point.Y:F2},{point.Z:F2}) seen={ruleNow:F3} source=sight"));
    }

    private void LogTrap(string action, string reason)
    {
        // The last sight is shown only when memory holds the trap's own target.
        string lastSight = _memory != null && _memory.HasObservation && _memory.ObservedSlot == _trap.Slot && _memory.ObservedClient == _trap.Client
            ? _memory.ObservationTime.ToString("F3", CultureInfo.InvariantCulture)
            : "-";
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] door-trap robot={NetworkObjectId} group={_trap.Door} target={_trap.Slot}/{_trap.Client} lastSight={lastSight} expires={_trap.Expires:F3} action={action} reason={reason}"));
    }

    private void LogDoorDone(bool committed, int weld)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] door-op done robot={NetworkObjectId} group={_doorOp.Door} epoch={_doorOp.Epoch} mode={_doorOp.Mode} cause={_doorOp.Cause} weld={weld} committed={Flag(committed)}"));
    }

    private void LogRouteRefusal(Type05DoorGroup group, string site, string reason, double ruleNow)
    {
        // The same door and reason are logged again only after five seconds.
        if (group.Id == _routeLogGroup && string.Equals(reason, _routeLogReason) && ruleNow < _routeLogAt + 5d)
        {
            return;
        }

        _routeLogGroup = group.Id;
        _routeLogReason = reason;
        _routeLogAt = ruleNow;
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] door-op refused robot={NetworkObjectId} group={group.Id} site={site} reason={reason}"));
    }

    private void LogDoorWait(string outcome, double ruleNow)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] door-wait robot={NetworkObjectId} group={_waitGroup.Id} elapsed={ruleNow - _waitStart:F2} attempt={_waitAttempts} outcome={outcome}"));
    }

    // -- handover -------------------------------------------------------------

    private void StartLedger(int body)
    {
        // A ledger that refuses the body count or index is dropped, and the handover stays off for
        // this robot.
        int bodyCount = Type05Wake.Rules.BodyCount;
        Type05Config config = Plugin.ModConfig;
        _ledger = new Type05BodyLedger();
        _ledger.Begin(bodyCount, body, config.PlateHealth.Value, config.ReactorHealth.Value);
        if (!_ledger.Ready)
        {
            Plugin.Log.LogWarning(FormattableString.Invariant($"[Type05] handover ledger robot {NetworkObjectId} at {RuleNow:F3}: refused for body {body} of {bodyCount} (at most {8}); the mind stays in its body"));
            _ledger = null;
            return;
        }

        // The scratch arrays are allocated only after the ledger is ready, so a refused ledger
        // allocates none of them.
        _handoverIndices = new int[8];
        _handoverSquared = new float[8];
        _retireHits = new Collider[16];
        _eligibleLogged = new bool[8];
        _rejectKey = new int[9];
        _rejectAt = new double[9];
        for (int i = 0; i < bodyCount; i++)
        {
            if (Type05Bodies.TryGetPose(i, out Vector3 position, out float yaw))
            {
                _ledger.SetPose(i, ToPoint(position), yaw);
            }

            bool present = Type05Body.TryGet(i, out Type05Body found);
            if (present)
            {
                _ledger.SetBlood(i, found.State.BloodLevel);
            }

            // Every body other than the current one that is absent or not dormant is marked
            // removed and cannot take the handover.
            if (i != body && (!present || !Type05Wake.Rules.IsDormant(i)))
            {
                _ledger.MarkRemoved(i);
            }
        }

        StartSleeperSenses();
    }

    /// <summary>
    /// Stops everything the body was doing before a handover and keeps only whether a real search
    /// was running, so it can be resumed afterwards.
    /// </summary>
    private void CancelBodyWork(double ruleNow, double clipNow)
    {
        Type05SensePhase sense = State.SensePhase;
        _handoverSearching = sense == Type05SensePhase.Searching && _searchSource == Type05SearchSource.Real;
        if (sense == Type05SensePhase.Searching)
        {
            EndSearchAction("handover", clipNow, false);
            // A search that was not real is closed with a failed outcome and logged as ending for
            // the handover.
            if (!_handoverSearching)
            {
                _senses.Outcome(-1, false, false);
                LogSearchEnd("handover", "handover", ruleNow);
            }
        }
        else if (sense == Type05SensePhase.Investigating || sense == Type05SensePhase.Verifying)
        {
            _senses.Outcome(-1, false, false);
        }

        _withdrawLeg = false;
        DoorEvent(Type05DoorEvent.Handover, "handover");
        // Walk and settle legs are closed at this time, while a hold leaves its end as it was; all
        // three are logged.
        if (_step == MotionStep.Walk || _step == MotionStep.Settle || _step == MotionStep.Hold)
        {
            if (_step != MotionStep.Hold)
            {
                _leg.End = ruleNow;
            }

            LogLeg("handover");
        }

        CloseTurn();
        _walkDropped = SenseNext.None;
        _senseMove = SenseMove.None;
        _walkEnd = null;
        _clueMoved = false;
        _cornerCount = 0;
        _cornerCursor = 0;
        _deadline = 0d;
        _workHandoverAt = double.PositiveInfinity;
        agent.speed = 0f;
        agent.updateRotation = false;
        // Unity's agent stop and path reset are called only on the NavMesh, where they are valid.
        if (agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
            agent.ResetPath();
        }

        // Asleep keeps the motion step from acting until the handover resumes it.
        _step = MotionStep.Asleep;
        _hunt.DropTrail();
        _chaseStartPending = false;
        _huntRetryAt = 0d;
        _huntHeld = false;
        _huntFacing = false;
        _huntTargetRead = false;
        _huntSightDistance = float.PositiveInfinity;
        _senses.ResetSight();
        Array.Clear(_senseTrace, 0, _senseTrace.Length);
        _senseHasLook = false;
        _senseLook = default;
        _personality.ClearAction();
    }

    /// <summary>
    /// Runs each tick once the ledger is ready; it writes the eligibility log before the phase
    /// gate, so the log keeps updating while the robot is alive.
    /// </summary>
    private void UpdateDepletionHandover(double clipNow)
    {
        if (_ledger == null || !_ledger.Ready)
        {
            return;
        }

        LogEligibleBodies(clipNow);
        Type05Phase phase = State.Phase;
        // Only shutdown or dying start a handover, and only half a second of clip time after
        // depletion.
        if ((phase != Type05Phase.Shutdown && phase != Type05Phase.Dying) || clipNow - _depletedAt < 0.5)
        {
            return;
        }

        Type05HandoverKind kind = phase == Type05Phase.Shutdown ? Type05HandoverKind.Depleted : Type05HandoverKind.Destroyed;
        double ruleNow = RuleNow;
        if (Refused(kind, ruleNow, clipNow))
        {
            return;
        }

        // Distances are measured from where the player hit, if a player caused the depletion, and
        // otherwise from the robot.
        Type05Point from = ToPoint(_depletedByPlayer ? _depletedByPoint : transform.position);
        int chosen = Type05HandoverRules.NearestEligible(_ledger, from, clipNow);
        // Only a destroyed body falls back to bodies that are still cooling; a depleted one waits
        // for a fully eligible body.
        bool cooling = chosen < 0 && kind == Type05HandoverKind.Destroyed;
        if (cooling)
        {
            chosen = Type05HandoverRules.NearestCooling(_ledger, from, clipNow);
        }
        if (chosen < 0)
        {
            Reject(kind, HandoverReject.NoCandidate, ruleNow);
            return;
        }

        LogChoose(kind, chosen, ruleNow, FormattableString.Invariant($"from ({from.X:F2}, {from.Y:F2}, {from.Z:F2}) of {(_depletedByPlayer ? "the hitter" : "the robot")}, cooling {Flag(cooling)}"));
        TryHandover(kind, chosen, ruleNow, clipNow);
    }

    /// <summary>
    /// Returns false when no wake is running, and true both while it runs and on the tick it ends,
    /// when the robot resumes with the wake's end time as its clip start.
    /// </summary>
    private bool UpdateHandoverWake(double clipNow)
    {
        if (!_handoverWake)
        {
            return false;
        }
        if (clipNow < _handoverWakeEnd)
        {
            return true;
        }

        _handoverWake = false;
        ResumeAfterHandover(RuleNow, _handoverWakeEnd);
        return true;
    }
}
