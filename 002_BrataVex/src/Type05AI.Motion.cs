/*
 * Runs the robot's server-side movement each frame and writes a few diagnostic log lines.
 * UpdateMotion first gives damage, stun, handover, catch, doors and senses their turn, then
 * advances the current _step. A normal leg runs in this order: NextStop and PickStop fill _path,
 * _stop and the shared _corners buffer; StartLeg aims at the first corner; ContinueTurn and
 * TurnDone turn the body; StartWalk and BeginWalk hand the path to the NavMeshAgent; UpdateWalk
 * steers along it; EndWalk, UpdateSettle and Hold close the leg. _corners, _cornerCount and
 * _cornerCursor are shared by the path, heading, speed and look code, so any path query that
 * rereads corners overwrites them for every other user. A head lamp built on spawn is switched on
 * or off from the replicated state.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using BrataVex.World;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace BrataVex;

public sealed partial class Type05AI : EnemyAI
{
    private void LogHuntCancel(string reason)
    {
        // Only the Hunting and Searching phases log a cancel; every other phase returns silently.
        var phase = State.SensePhase;
        if (phase != Type05SensePhase.Hunting && phase != Type05SensePhase.Searching)
            return;
        // The null check comes first so that logging on a robot without an agent does not throw.
        bool routeHeld = agent != null && agent.isOnNavMesh && agent.hasPath;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] hunt cancel robot {NetworkObjectId} at {RuleNow:F3} {phase}: reason {reason}, target cleared {Flag(_hunt.Active)}, route held {Flag(routeHeld)}"));
    }

    private void LogApproach(string what, float distance)
        => Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] catch approach {what} robot {NetworkObjectId} distance {distance:F2}"));

    private void LogHuntBegin(string source, double ruleNow, double clipNow)
    {
        var known = _hunt.LastKnown;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] hunt begin robot {NetworkObjectId} at {ruleNow:F3} (server time {clipNow:F3}) slot {_hunt.Slot} client {_hunt.ClientId}: source {source}, known ({known.X:F2}, {known.Y:F2}, {known.Z:F2}), gait {Type05ClipPlan.StateName(_hunt.GaitClip)}, chase start {(_chaseStartPending ? Type05ClipPlan.StateName(_chaseStartClip) : "none")}, look {Flag(_huntLooks)}"));
    }

    private void LogHuntSpeed(
        string what,
        float speed,
        float factor,
        double ruleNow)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] hunt speed robot {NetworkObjectId} at {ruleNow:F3} slot {_hunt.Slot} {what}: aim dot {_hunt.AimDot:F3}, away {Flag(_hunt.AimsAway)}, hunt speed {Plugin.ModConfig.HuntSpeed.Value:F3} m/s, factor {factor:F2}, requested {speed:F3} m/s, actual {Planar(agent.velocity):F2} m/s, on NavMesh {Flag(agent.isOnNavMesh)}, on link {Flag(agent.isOnOffMeshLink)}"));
    }

    private void LogHuntPath(
        string reason,
        Vector3 goal,
        float distance,
        NavMeshPathStatus status,
        double ruleNow)
    {
        // Any status other than complete or partial, which means an invalid path, prints as none.
        string routeText = status == NavMeshPathStatus.PathComplete ? "complete"
            : status == NavMeshPathStatus.PathPartial ? "partial" : "none";
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] hunt path robot {NetworkObjectId} at {ruleNow:F3} slot {_hunt.Slot} ({reason}): goal ({goal.x:F2}, {goal.y:F2}, {goal.z:F2}) {distance:F2} m away, route {routeText}, next {_hunt.NextPathAt:F3}"));
    }

    private void LogTrail(string what, string reason, double ruleNow)
    {
        var known = _hunt.LastKnown;
        // The trail counts as started once FreshAt has caught up with SeenAt. For example, SeenAt
        // 10, FreshAt 12 and ruleNow 13 print "fresh 1.00 s ago".
        string tracking = _hunt.FreshAt >= _hunt.SeenAt
            ? FormattableString.Invariant($"fresh {ruleNow - _hunt.FreshAt:F2} s ago")
            : "trail not started";
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] hunt trail robot {NetworkObjectId} at {ruleNow:F3} slot {_hunt.Slot} client {_hunt.ClientId} event {what} ({reason}): seen {ruleNow - _hunt.SeenAt:F2} s ago, {tracking}, points {_hunt.TrailCount}, pushes {_hunt.Pushes}, sounds {_hunt.Sounds}, tracked {_hunt.Tracked}, known ({known.X:F2}, {known.Y:F2}, {known.Z:F2})"));
    }

    // A head lamp: a spot light parented to the eye, dark until the state turns it on.
    private void OnNetworkSpawnLamp()
    {
        // With no eye no lamp is built, so _lamp stays null and ApplyLamp and the despawn step do
        // nothing.
        if (eye == null) return;
        var lampObject = new GameObject("Type05HeadLamp");
        // Passing false keeps the fresh object's identity local transform, so the light sits at
        // the eye's origin and shines along the eye's forward axis.
        lampObject.transform.SetParent(eye, false);
        _lamp = lampObject.AddComponent<Light>();
        _lamp.type = LightType.Spot;
        _lamp.color = LampColor;
        _lamp.shadows = LightShadows.Soft;
        // The lamp starts dark; only ApplyLamp turns it on.
        _lamp.enabled = false;
        // HDRP reads range, spot angle and intensity from this component, so the colour is set
        // here as well as on the Light.
        _lampData = lampObject.AddComponent<HDAdditionalLightData>();
        _lampData.enableSpotReflector = true;
        _lampData.SetColor(LampColor);
        _lampData.EnableShadows(true);
        _lampData.shadowNearPlane = LampShadowNearPlane;
    }

    private void ApplyLamp(in Type05State state)
    {
        if (_lamp == null) return;
        // A lamp flagged on with a zero or negative range stays dark. Range, angle and intensity
        // are written only while it is lit, so a dark lamp keeps its last settings.
        bool on = state.HeadLampOn && state.HeadLampRange > 0f;
        if (on)
        {
            _lampData.SetRange(state.HeadLampRange);
            _lampData.SetSpotAngle(state.HeadLampBeamWidth, LampInnerPercent);
            _lampData.SetIntensity(LampLumens, LightUnit.Lumen);
        }
        _lamp.enabled = on; 
    }
    private void OnNetworkDespawnLamp()
    {
        // Destroying the GameObject also removes the HD data component, and the cleared fields
        // make ApplyLamp return early afterwards.
        if (_lamp != null) UnityEngine.Object.Destroy(_lamp.gameObject);
        _lamp = null;
        _lampData = null;
    }

    /// <summary>
    /// Server only. Each subsystem that returns true owns the frame and stops everything after it,
    /// which gives the order damage, stun, handover wake, catch. Doors and senses then run on every
    /// frame that gets this far, before the attack and wake checks. UpdateWalkAnchor runs only on
    /// frames that reach the end.
    /// </summary>
    private void UpdateMotion()
    {
        if (!IsServer || !IsSpawned) return;
        // The forced yaw send is a per-frame request, so it is cleared before anything this frame
        // can set it.
        _yawSendForced = false;
        if (_closingTurn.Open) LogTurn();
        double now = ServerNow;
        GuardCatch(now);
        UpdateDepletionHandover(now);
        if (UpdateDamage(now)) return;
        if (UpdateStun(now))
        {
            // A stunned robot still plays its due scan cues while it is inspecting.
            if (_searchAct == SearchAct.Inspect) PlayDueScanCue(now);
            return;
        }
        if (UpdateHandoverWake(now)) return;
        if (UpdateCatch(now)) return;
        UpdateDoors(now);
        UpdateSenses(now);
        if (State.Phase == Type05Phase.Attacking || _handoverWake)
            return;
        StepDirector(now);
        if (UpdateHandover(now)) return;
        switch (_step)
        {
            case MotionStep.Asleep:
                // The loop starts at the wake clip's computed end, not at now, so a late frame
                // does not shift the timeline. For example, a clip start of 5.0 and length 2.4
                // give 7.4 even if this frame sees 7.45.
                var wakeRead = State;
                float wakeLength = Plugin.ClipLengths[(int)Type05Clip.Wake];
                if (Type05ClipPlan.WakeDone(in wakeRead, now, wakeLength))
                    StartLoop(wakeRead.ClipStartTime + wakeLength);
                break;

            case MotionStep.Retry:
                // Retry waits half a second of rule time. If the loop has not finished any stop
                // yet, it restarts the loop from the current position before sampling again.
                if (RuleNow >= _stepStart + 0.5) { if (_loop.Done == 0) BeginLoop(); NextStop(now); }
                break;

            case MotionStep.Glance:
                if (now >= _glanceEnd) ContinueTurn(_glanceEnd);
                break;

            case MotionStep.Turn:
                UpdateTurn(now);
                break;

            case MotionStep.SmoothTurn:
                UpdateSmoothTurn(now);
                break;

            case MotionStep.HoleWait:
                // If no NavMesh appears under the robot within 2 s, BeginWalk is tried anyway, and
                // its warp or path check then decides.
                if (NavMeshUnderRobot() || RuleNow - _stepStart >= 2.0) BeginWalk(now);
                break;

            case MotionStep.Walk:
                if (_senseMove == SenseMove.Hunt)
                    UpdateHuntLeg(now);
                else if (_senseMove == SenseMove.Search)
                    UpdateSearchWalk();
                else
                {
                    UpdateWalk();
                    // UpdateWalk can end the walk and move _step to Settle, so an investigation is
                    // stepped only if the robot is still on a plain walk.
                    if (_step == MotionStep.Walk && _senseMove == SenseMove.Walk
                        && _senses.Investigating)
                        StepInvestigation(now, false);
                }
                break;

            case MotionStep.Settle:
                UpdateSettle(now);
                break;

            case MotionStep.Hold:
                if (now >= _holdEnd) FinishWalk(now);
                break;

            case MotionStep.Work:
                UpdateWork(now);
                break;

            case MotionStep.SenseStand:
                if (_senses.Investigating)
                    StepInvestigation(now, false);
                else if (State.SensePhase == Type05SensePhase.Hunting)
                    StepHuntStand(now);
                else if (State.SensePhase == Type05SensePhase.Searching)
                    StepSearch(now);
                break;

            case MotionStep.Door:
                StepDoor(now);
                break;

            case MotionStep.HandoverWait:
                break;
        }
        UpdateWalkAnchor();
    }

    /// <summary>
    /// Runs once, because a non-null _loop marks it done. The seed mixes the map seed with the
    /// network id so that two robots on one map differ. For example, seed 10 and id 3 give 3970 ^ 3
    /// = 3969, and the unchecked wrap keeps large values from throwing.
    /// </summary>
    private void PrepareMind()
    {
        if (_loop != null) return;
        int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        _random = new System.Random(unchecked(seed * 397 ^ (int)NetworkObjectId));
        _loop = new Type05WorkLoop();
        _path = new NavMeshPath();
        // PickStop indexes these twelve paths and flags by sample slot, so a sample order longer
        // than twelve would run past them.
        _candidatePaths = new NavMeshPath[12];
        for (int i = 0; i < _candidatePaths.Length; i++) _candidatePaths[i] = new NavMeshPath();
        _candidatePartial = new bool[12];
        _doorPath = new NavMeshPath();
        int nodeCount = allAINodes != null ? allAINodes.Length : 0;
        _candidates = new List<Type05StopCandidate>(12);
        _nodesInRange = new List<int>(nodeCount);
        _sampleOrder = new List<int>(nodeCount);
        _corners = new Vector3[InitialCornerCapacity];
        // _ahead holds the robot's own position plus every corner, hence one slot more than
        // _corners.
        _ahead = new List<Type05Point>(InitialCornerCapacity + 1);
        _world = new Type05SearchWorld(agent, NetworkObjectId);
        _plan = new Type05SearchPlan(_world, _memory, _personality);
        CreateDirector();
        CreateSenses();
        if (_ledger != null)
            LogInvariant(RuleNow);
    }

    private void StartLoop(double start)
    {
        // The mind has to exist before senses and the loop use its objects. A pending noise, when
        // one starts, takes the place of picking a stop.
        PrepareMind();
        StartSenses();
        BeginLoop();
        if (!StartPendingNoise(start)) NextStop(start);
    }

    private void BeginLoop()
    {
        _lastStop = transform.position;
        _loop.Begin(ToPoint(_lastStop), _random);
    }

    private void NextStop(double start)
    {
        // A withdrawal leg takes precedence, and PickStop is not even run when one is set.
        _withdrawLeg = WithdrawalStop();
        bool found = _withdrawLeg || PickStop();
        // When the loop ends early on an empty sample, start a fresh loop and sample again.
        if (!found && _loop.NoStopDelay <= 0f)
        {
            if (ScheduleWorkHandover(start)) return;
            BeginLoop();
            found = PickStop();
        }
        if (found)
        {
            StartLeg(start);
            return;
        }
        // With no stop found, a direct cut toward a stop is tried before the robot falls back to
        // idling.
        if (CutTowardStop(start)) return;
        // No sampled node was reachable from here; idle, then keep looking. The miss is
        // logged once so a robot that never finds a stop says so.
        _noStopLogged = true;
        StopAgent();
        EnterIdle(start);
        _step = MotionStep.Retry;
        _stepStart = RuleNow;
    }

    /// <summary>
    /// Snaps the robot onto the NavMesh, gathers every AI node within the 1200-unit limit, and
    /// queries a path to each sampled node. Only complete paths get a length; the rest keep NaN.
    /// The loop's Choose returns a candidate index, or -1 when none will do, and the elapsed
    /// milliseconds go into the log.
    /// </summary>
    private bool PickStop()
    {
        long pickStarted = Stopwatch.GetTimestamp();
        Vector3 from = transform.position;
        int areaMask = agent.areaMask;
        float take = Type05BodyTuning.Metres(NodeSnapUnits);
        float limit = Type05BodyTuning.Metres(1200f);
        int reachable = 0;
        _nodesInRange.Clear();
        _candidates.Clear();
        // If the robot cannot be snapped within the snap radius, no candidates are added and
        // Choose sees an empty list.
        if (allAINodes != null && NavMesh.SamplePosition(from, out var start, take, areaMask))
        {
            for (int i = 0; i < allAINodes.Length; i++)
                if (allAINodes[i] != null && Vector3.Distance(allAINodes[i].transform.position, from) <= limit)
                    _nodesInRange.Add(i);
            Type05WorkLoop.SampleOrder(_nodesInRange.Count, _random, _sampleOrder);
            for (int slot = 0; slot < _sampleOrder.Count; slot++)
            {
                Vector3 node = allAINodes[_nodesInRange[_sampleOrder[slot]]].transform.position;
                float length = float.NaN;
                if (NavMesh.SamplePosition(node, out var onMesh, take, areaMask))
                {
                    node = onMesh.position;
                    // A path query takes cpu, so only nodes within the pick radius are walked.
                    var candidate = _candidatePaths[slot];
                    bool walked = NavMesh.CalculatePath(start.position, node, areaMask, candidate);
                    if (walked && candidate.status == NavMeshPathStatus.PathComplete)
                    {
                        length = PathLength(candidate);
                        reachable += 1;
                    }
                    // A node that could not be snapped to the mesh is recorded as neither
                    // reachable nor partial.
                    _candidatePartial[slot] = walked && candidate.status == NavMeshPathStatus.PathPartial;
                }
                else _candidatePartial[slot] = false;
                _candidates.Add(new Type05StopCandidate(ToPoint(node), length));
            }
        }
        _pickReachable = reachable;
        var forward = transform.forward;
        int chosen = _loop.Choose(_candidates, ToPoint(from), forward.x, forward.z, RuleNow);
        double pickMs = (Stopwatch.GetTimestamp() - pickStarted) * 1000.0 / Stopwatch.Frequency;
        if (chosen < 0)
        {
            if (!_noStopLogged)
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] pick found no stop in {pickMs:F2} ms: {_nodesInRange.Count} nodes in range, {_candidates.Count} tried, {reachable} reachable; loop {_loop.Done}/{_loop.Target} {(_loop.NoStopDelay <= 0f ? "ends early" : "idles and retries")}"));
            return false;
        }
        // Clearing the flag lets the next miss be logged again.
        _noStopLogged = false;
        // The path the query filled becomes the leg; no second query, and no miss.
        (_candidatePaths[chosen], _path) = (_path, _candidatePaths[chosen]);
        // PathLength has overwritten _corners for every candidate in turn, so the corners are
        // reread from the chosen path before anything uses them.
        _stop = ToVector(_candidates[chosen].Point);
        _cornerCount = ReadCorners(_path);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] pick stop {_loop.Done + 1}/{_loop.Target} in {pickMs:F2} ms: {_nodesInRange.Count} nodes in range, {_candidates.Count} tried, {reachable} reachable, chose ({_stop.x:F2}, {_stop.y:F2}, {_stop.z:F2}) path {_candidates[chosen].PathLength:F2} m"));
        return true;
    }

    /// <summary>
    /// Sums the straight segments between corners. For example, corners (0,0,0), (3,0,0) and
    /// (3,0,4) give 3 + 4 = 7. It reuses _corners, which clobbers any corners read earlier.
    /// </summary>
    private float PathLength(NavMeshPath path)
    {
        int count = ReadCorners(path);
        float length = 0f;
        for (int i = 1; i < count; i++) length += Vector3.Distance(_corners[i - 1], _corners[i]);
        return length;
    }

    private int ReadCorners(NavMeshPath path)
    {
        // GetCornersNonAlloc stops at the buffer length, so a full buffer may be truncated. The
        // buffer doubles, for example from 8 to 16, and the query repeats until the count falls
        // below the length. _ahead grows with it.
        int count = path.GetCornersNonAlloc(_corners);
        while (count == _corners.Length)
        {
            _corners = new Vector3[_corners.Length * 2];
            _ahead.Capacity = _corners.Length + 1;
            count = path.GetCornersNonAlloc(_corners);
        }
        return count;
    }

    private void StartLeg(double start)
    {
        BeginLegStats(_loop.Done + 1);
        _legClip = Type05Clip.Walk;
        _walkSpeed = Plugin.ModConfig.WalkSpeed.Value;
        _headLook = Plugin.ModConfig.HeadLook.Value;
        // The target heading points at the first corner that lies more than 0.1 m away on the
        // plane.
        _wantedYaw = LegHeading();
        float delta = Mathf.DeltaAngle(transform.eulerAngles.y, _wantedYaw);
        // A glance happens only when head look is enabled and the turn is large enough to need
        // one.
        _glanced = _headLook && Type05TurnPlan.NeedsGlance(delta);
        if (!_glanced)
        {
            ContinueTurn(start);
            return;
        }
        // The head glances toward the new heading, clamped to its reach, before the body turns.
        float yaw = transform.eulerAngles.y + Mathf.Clamp(delta, -80f, 80f);
        // The look point is 10 m out from the eye along the clamped yaw. For example, a needed
        // turn of 120 degrees is clamped to 80.
        Vector3 point = eye.position + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 10f;
        var state = State;
        // An idle robot only needs its look written. Any other phase first begins idle from the
        // pose it is showing, so the animation continues smoothly.
        if (state.Phase == Type05Phase.Idle) WriteLook(Type05ClipPlan.WithLook(state, true, point.x, point.y, point.z));
        else
        {
            ShownPose(state, start, out var clip, out float clipStart);
            WritePhase(Type05ClipPlan.WithLook(Type05ClipPlan.BeginIdle(state, start, clip, clipStart),
                true, point.x, point.y, point.z));
        }
        _lastLookWrite = RuleNow;
        // The Glance step calls ContinueTurn at this time, 0.35 s after the start.
        _glanceEnd = start + 0.35f;
        PlayCueHost(LookingCue, volume: PersonalityLookVolume, group: Type05CueGroup.Personality);
        _step = MotionStep.Glance;
    }

    /// <summary>
    /// Atan2(x, z) gives the yaw with +z as 0 and +x as 90; a leg of (1,0,1) gives 45. If every
    /// corner is within 0.1 m, the current yaw is kept.
    /// </summary>
    private float LegHeading()
    {
        Vector3 from = transform.position;
        for (int i = 1; i < _cornerCount; i++)
        {
            Vector3 leg = _corners[i] - from;
            if (Planar(leg) > 0.1f) return Mathf.Atan2(leg.x, leg.z) * Mathf.Rad2Deg;
        }
        return transform.eulerAngles.y;
    }

    private void BeginLegStats(int stop)
    {
        // The infinite values and -1 are sentinels for minima and times that are not yet measured.
        _leg = new LegStats
        {
            Number = _leg.Number + 1, Stop = stop, Target = _loop.Target, Start = RuleNow,
            CornerMinSpeed = float.PositiveInfinity, FullSpeedSeconds = -1f,
            NearestBody = -1, NearestDistance = float.PositiveInfinity,
        };
    }

    /// <summary>
    /// Chooses among three ways to turn, using DeltaAngle's signed result from -180 to 180. A large
    /// remainder plays a turn clip for one step, and UpdateTurn calls back here when that clip
    /// ends, so a big turn is done as a chain of steps. Two degrees or more turns smoothly.
    /// Anything less is treated as done.
    /// </summary>
    private void ContinueTurn(double start)
    {
        float yaw = transform.eulerAngles.y;
        float remaining = Mathf.DeltaAngle(yaw, _wantedYaw);
        if (Type05TurnPlan.NeedsClip(remaining))
        {
            OpenTurn(yaw, clip: true);
            float step = Type05TurnPlan.Step(remaining);
            var clip = Type05TurnPlan.ClipFor(step);
            var state = State;
            ShownPose(state, start, out var fromClip, out float fromStart);
            WritePhase(Type05ClipPlan.BeginTurning(state, start, clip, yaw, step, fromClip, fromStart));
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] turn {Type05ClipPlan.StateName(clip)} {step:F1} deg from yaw {yaw:F1} toward {_wantedYaw:F1} (remaining {remaining:F1} deg)"));
            _step = MotionStep.Turn;
            return;
        }
        if (Mathf.Abs(remaining) >= 2.0f)
        {
            OpenTurn(yaw, clip: false);
            EnterIdle(start);
            _step = MotionStep.SmoothTurn;
            _stepStart = RuleNow;
            return;
        }
        TurnDone(start);
    }

    private void UpdateTurn(double clipNow)
    {
        var state = State;
        // When the clip ends, the rotation snaps to its start yaw plus its step, and the next step
        // starts at that exact end time rather than at the frame's time.
        double end = state.ClipStartTime + Plugin.ClipLengths[(int)state.Clip];
        if (clipNow < end) return;
        transform.rotation = Quaternion.Euler(0f, state.TurnYaw + state.TurnStep, 0f);
        ForceTransformSend();
        ContinueTurn(end);
    }

    private void UpdateSmoothTurn(double clipNow)
    {
        float yaw = transform.eulerAngles.y;
        // The smooth turn moves at 180 degrees per second. It stops within 2 degrees or after 1.2
        // s, whichever comes first, even if the heading is not yet reached.
        if (Mathf.Abs(Mathf.DeltaAngle(yaw, _wantedYaw)) >= 2.0f && RuleNow - _stepStart < 1.2f)
        {
            float turned = Mathf.MoveTowardsAngle(yaw, _wantedYaw, 180f * Time.deltaTime);
            transform.rotation = Quaternion.Euler(0f, turned, 0f);
            return;
        }
        ForceTransformSend();
        TurnDone(clipNow);
    }

    /// <summary>
    /// Routes by sense move once the turn is closed: a door in its positioning stage goes to
    /// DoorFaced, a pure turn goes back to standing for the sense, and any other move starts
    /// walking.
    /// </summary>
    private void TurnDone(double start)
    {
        CloseTurn();
        if (_senseMove == SenseMove.Door && _doorOp.Stage == Type05DoorStage.Position)
        {
            _senseMove = SenseMove.None;
            DoorFaced(start);
            return;
        }
        if (_senseMove != SenseMove.Turn)
        {
            StartWalk(start);
            return;
        }
        _senseMove = SenseMove.None;
        StandForSense(start);
    }

    private void StartWalk(double start)
    {
        // An agent that already drives the transform can walk at once. Otherwise the robot waits
        // in HoleWait until there is NavMesh under it.
        if (agent.updatePosition || NavMeshUnderRobot())
        {
            BeginWalk(start);
            return;
        }
        EnterIdle(start);
        _step = MotionStep.HoleWait;
        _stepStart = RuleNow;
    }

    private bool NavMeshUnderRobot()
        => NavMesh.SamplePosition(transform.position, out _, 0.1f, agent.areaMask);

    /// <summary>
    /// On the first walk the agent is warped onto the transform; the time spent in HoleWait is
    /// passed along only for the log. A failed warp or a refused path is routed by sense move:
    /// investigation, door, hunt or search each go to their own handler, and a plain leg skips its
    /// stop and retries.
    /// </summary>
    private void BeginWalk(double start)
    {
        // Start from a standstill; the walk update raises the speed.
        agent.speed = 0f;
        string failure = null;
        if (!agent.updatePosition)
        {
            if (!PlaceAgent(_step == MotionStep.HoleWait ? (float)(RuleNow - _stepStart) : 0f))
                failure = "warp failed";
        }
        if (failure == null && (!agent.isOnNavMesh || !agent.SetPath(_path)))
            failure = "path refused";
        if (failure != null)
        {
            StopAgent();
            EnterIdle(start);
            if (_senseMove == SenseMove.Walk)
            {
                _leg.End = RuleNow;
                LogLeg(failure);
                _senseMove = SenseMove.None;
                _step = MotionStep.SenseStand;
                StepInvestigation(start, true);
                return;
            }
            if (_senseMove == SenseMove.Door)
            {
                _leg.End = RuleNow;
                LogLeg(failure);
                _senseMove = SenseMove.None;
                DoorWalkEnded(failure, start);
                return;
            }
            if (_senseMove == SenseMove.Hunt || _senseMove == SenseMove.Search)
            {
                var sense = _senseMove;
                _leg.End = RuleNow;
                LogLeg(failure);
                _senseMove = SenseMove.None;
                _step = MotionStep.SenseStand;
                if (sense == SenseMove.Hunt) { HuntRouteFailed(RuleNow); return; }
                SearchWalkEnded(failure, start);
                return;
            }
            ClearLook();
            // The unreachable stop is reported to the loop as skipped, so the next pick can
            // account for it.
            _loop.Skip(ToPoint(_stop), RuleNow);
            _leg.End = RuleNow;
            LogLeg(failure);
            _step = MotionStep.Retry;
            _stepStart = RuleNow;
            return;
        }
        agent.isStopped = false;
        agent.updateRotation = true;
        // Corner 0 is the path start, so the cursor begins at the first real corner.
        _cornerCursor = 1;
        _cornerFactor = 1f;
        double now = RuleNow;
        _cornerSampleAt = now;
        // A hunt has no deadline, and a search walk ends at its own limit. Every other leg gets a
        // deadline derived from the straight distance to _stop and the walk speed.
        _deadline = _senseMove == SenseMove.Hunt ? double.PositiveInfinity
            : (_senseMove == SenseMove.Search && _searchWalk != SearchWalk.None ? _searchWalkUntil
            : now + Type05Gait.ApproachDeadline(Vector3.Distance(transform.position, _stop), _walkSpeed));
        if (_senseMove == SenseMove.Door) _doorOp.AllowApproachWalk(_deadline - now, now);
        _leg.WalkStart = now;
        _leg.LastPosition = transform.position;
        var state = State;
        ShownPose(state, start, out var clip, out float clipStart);
        var begun = Type05ClipPlan.BeginWalking(state, start, _legClip, clip, clipStart, 0f, 0f);
        // A look set by a glance carries into the walk; otherwise any old look is cleared.
        WritePhase(_glanced ? begun : Type05ClipPlan.WithLook(begun, false, 0f, 0f, 0f));
        _lastAnchorWrite = now;
        _step = MotionStep.Walk;
    }

    private bool PlaceAgent(float waited)
    {
        Vector3 position = transform.position;
        if (!agent.Warp(position))
        {
            Plugin.Log.LogWarning(FormattableString.Invariant(
                $"[Type05] first walk: warp failed after {waited:F2} s waiting for the NavMesh; the robot stays at ({position.x:F2}, {position.y:F2}, {position.z:F2})"));
            return false;
        }
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] first walk: warp placed after {waited:F2} s waiting for the NavMesh; transform to agent offset {Vector3.Distance(position, agent.nextPosition):F3} m"));
        // After the first successful warp the agent drives the position, so later walks skip the
        // warp.
        agent.updatePosition = true;
        return true;
    }

    private void UpdateWalk()
    {
        // A lost, missing or partial path ends the leg, and the reason names whether the path was
        // partial.
        if (!agent.isOnNavMesh || !agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathComplete)
        {
            EndWalk(agent.pathStatus == NavMeshPathStatus.PathPartial ? "path partial" : "path invalid");
            return;
        }
        double now = RuleNow;
        if (now >= _deadline) { EndWalk("deadline"); return; }
        Vector3 position = transform.position;
        float commanded = Planar(agent.velocity);
        TrackLeg(now, position, commanded);
        AdvanceCornerCursor(position);
        // The path still ahead: the line through the corners the agent has not reached.
        float remaining = RemainingPath(position);
        // remainingDistance is trusted only once the path is no longer pending, and the shorter of
        // the two measures is used.
        if (!agent.pathPending) remaining = Mathf.Min(remaining, agent.remainingDistance);
        // A hunt ends where it is aimed, not where the leg said; reaching the stop alone
        // must not end one.
        if (_senseMove != SenseMove.Hunt && remaining <= Type05BodyTuning.Metres(24f))
        {
            EndWalk(null);
            return;
        }
        _ahead.Clear();
        _ahead.Add(ToPoint(position));
        for (int i = _cornerCursor; i < _cornerCount; i++) _ahead.Add(ToPoint(_corners[i]));
        if (now >= _cornerSampleAt)
        {
            _cornerSampleAt = now + 0.15f;
            // The corner angle is measured from the robot through a point 35 units ahead and a
            // farther point whose distance depends on the current speed. It is resampled at most
            // every 0.15 s.
            var near = Type05Gait.PointAlong(_ahead, Type05BodyTuning.Metres(35f));
            var far = Type05Gait.PointAlong(_ahead, Type05Gait.FarSample(commanded));
            _cornerFactor = Type05Gait.CornerFactor(Type05Gait.CornerAngle(_ahead[0], near, far));
        }
        var forward = transform.forward;
        var wanted = agent.desiredVelocity;
        float heading = Type05Gait.HeadingFactor(
            Type05Point.PlanarAngle(forward.x, forward.z, wanted.x, wanted.z));
        // The speed combines the configured walk speed with the corner factor, the heading error
        // and the distance left, so the robot slows for bends, for misalignment and on arrival.
        agent.speed = Type05Gait.TargetSpeed(_walkSpeed, _cornerFactor, heading, remaining);
        if (_headLook && _senseMove == SenseMove.None)
            UpdateWalkLook(now, forward);
    }

    /// <summary>
    /// A corner counts as passed when the robot is within CornerPassRadius of it, or lies on or
    /// beyond it along the incoming segment. For example, for a segment (0,0,0) to (5,0,0), a robot
    /// at (6,0,1) has a dot product of 5 and passes. The last corner is never passed.
    /// </summary>
    private void AdvanceCornerCursor(Vector3 position)
    {
        while (_cornerCursor < _cornerCount - 1)
        {
            Vector3 corner = _corners[_cornerCursor];
            Vector3 passed = corner - _corners[_cornerCursor - 1];
            Vector3 offset = position - corner;
            if (Planar(offset) > CornerPassRadius && passed.x * offset.x + passed.z * offset.z < 0f) return;
            _cornerCursor += 1;
        }
    }

    private float RemainingPath(Vector3 position)
    {
        // Measures the distance from the robot to the next unreached corner, then adds each
        // segment after it.
        float length = Vector3.Distance(position, _corners[_cornerCursor]);
        for (int i = _cornerCursor + 1; i < _cornerCount; i++) length += Vector3.Distance(_corners[i - 1], _corners[i]);
        return length;
    }

    private void UpdateWalkLook(double ruleNow, Vector3 forward)
    {
        // Look writes are throttled to one every 0.25 s.
        if (ruleNow - _lastLookWrite < 0.25) return;
        Vector3 eyePosition = eye.position;
        var ahead = Type05Gait.PointAlong(_ahead, Type05BodyTuning.Metres(120f));
        Vector3 towards = new Vector3(ahead.X - eyePosition.x, 0f, ahead.Z - eyePosition.z);
        if (towards.sqrMagnitude < 0.01f) return;
        var state = State;
        // If the point 120 units ahead lies outside the head's allowed angle, any existing look is
        // cleared rather than strained toward it.
        if (!Type05HeadLook.TargetAllowed(Type05Point.PlanarAngle(forward.x, forward.z, towards.x, towards.z)))
        {
            if (state.HasLookTarget)
            {
                WriteLook(Type05ClipPlan.WithLook(state, false, 0f, 0f, 0f));
                _lastLookWrite = ruleNow;
            }
            return;
        }
        var goal = new Type05Point(ahead.X, eyePosition.y, ahead.Z);
        // A look that is still close enough to the goal is not rewritten, which avoids a state
        // write every 0.25 s.
        if (state.HasLookTarget && !Type05HeadLook.WriteStale(
                ToPoint(eyePosition), new Type05Point(state.LookX, state.LookY, state.LookZ), goal))
            return;
        // The written target lies 10 m out along the flat direction, at eye height.
        var point = eyePosition + towards.normalized * 10f;
        WriteLook(Type05ClipPlan.WithLook(state, true, point.x, point.y, point.z));
        _lastLookWrite = ruleNow;
    }

    private void EndWalk(string skipped)
    {
        // A null reason means the stop was reached; any other value names why the walk was cut
        // short.
        _walkEnd = skipped;
        if (agent.isOnNavMesh) agent.isStopped = true;
        _cornerFactor = 1f;
        _step = MotionStep.Settle;
        _stepStart = RuleNow;
    }

    private void UpdateSettle(double clipNow)
    {
        double now = RuleNow;
        Vector3 position = transform.position;
        float commanded = Planar(agent.velocity);
        TrackLeg(now, position, commanded);
        // Let the agent coast to a stop, but only briefly.
        if (commanded >= 0.05f && now - _stepStart < 0.3f) return;
        StopAgent();
        ForceTransformSend();
        // Re-anchoring at the settle time keeps the shown walk phase continuous with where the
        // body stopped.
        WriteAnchor(Type05ClipPlan.Reanchor(State, clipNow, _walkPhase, 0f));
        _lastAnchorWrite = now;
        _leg.End = now;
        // The hold lasts three times syncMovementSpeed past the clip time, after which the Hold
        // step calls FinishWalk.
        _holdEnd = clipNow + 3f * syncMovementSpeed;
        _step = MotionStep.Hold;
    }
}
