/*
 * Estimates how lit a point is from the round's powered lights and drives the robot's reactions to
 * what its senses report. Cues from `_senses` enter through `React`, which sends a glimpse to an
 * investigation, a scan to verification, and hunts or searches to `SenseOutcome`. `SenseOutcome`
 * ends every decision in `BeginHunt` or `BeginSearch`. `StepInvestigation`, `UpdateVerify` and
 * `UpdateAmbush` are per-tick follow-ups that read the shared `_senseLook`, `_senseMove` and
 * `_step` fields. Sleeping bodies can hear noises or see the hunted player and claim a hand-over,
 * using buffers and delegates that `StartSleeperSenses` must allocate first. Log lines are
 * rate-limited or change-gated through the per-slot `_senseTrace` records.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex;

public sealed partial class Type05AI
{
    /// <summary>
    /// Ambient lux at a point, summed over the powered point and spot lights whose straight
    /// line to the point is clear.
    /// </summary>
    private static float AmbientLux(Vector3 point, out int lights, out int occluded)
    {
        // Both counters are set before the early return, so callers get zeros rather than stale
        // values when there is no round or light list.
        lights = 0;
        occluded = 0;
        RoundManager round = RoundManager.Instance;
        if (round == null || round.allPoweredLights == null) return 0f;
        List<Light> poweredLights = round.allPoweredLights;
        // The shadow ray uses the round's collider, room and default mask, so only level geometry
        // can occlude a lamp.
        int layers = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        float sum = 0f;
        // The sum is capped so a bright room cannot stall the tick.
        for (int i = 0; i < poweredLights.Count && sum < 10f; i++)
        {
            Light light = poweredLights[i];
            // The negated comparison also skips a light whose intensity is NaN, not only zero or
            // negative ones.
            if (light == null || !light.isActiveAndEnabled || !(light.intensity > 0f)) continue;
            LightType type = light.type;
            if (type != LightType.Point && type != LightType.Spot) continue;
            Transform lamp = light.transform;
            Vector3 from = point - lamp.position;
            float distance = from.magnitude;
            // Spot lights also pass the angle between the lamp's forward axis and the direction to
            // the point, so a point outside the cone can score low even when it is close.
            float lux = type == LightType.Spot
                ? Type05AmbientLight.Spot(light.intensity, distance, light.range, Vector3.Angle(lamp.forward, from), light.spotAngle)
                : Type05AmbientLight.Point(light.intensity, distance, light.range);
            // Lights below the threshold are neither counted as lit nor as occluded, so the two
            // counters cover only lights strong enough to matter.
            if (lux < Type05AmbientLight.TraceLux) continue; // cannot reach the threshold unoccluded
            // The shadow ray stops short of the lamp, so the lamp's own colliders never occlude it.
            float span = distance - LampShadowNearPlane;
            // The end point is the sample point moved span metres toward the lamp. A lamp 5 m away
            // is traced for 5 m minus the near plane. When the point lies inside the near plane,
            // no ray is cast and the light counts as unblocked.
            if (span > 0f && Physics.Linecast(point, point - from * (span / distance), layers, QueryTriggerInteraction.Ignore))
            {
                occluded++;
                continue;
            }
            // Only unblocked lights add to the count and the sum, so `lights` plus `occluded` is
            // the number of lights that reached the trace threshold before the loop stopped.
            lights++;
            sum += lux;
        }
        // The cap is checked before each light, so the result can pass 10. Lights giving 6 and 7
        // lux return 13, and any later lights are not read.
        return sum;
    }

    /// <summary>
    /// Writes a light reading for one player slot only when it differs enough from the last logged
    /// one, and at most once per second after the first entry.
    /// </summary>
    private void LogLight(int slot, double ruleNow, bool ambientRead, float lux, int lights, int occluded, float ambient,
        bool powerOff, bool playerLight, in Type05SightSample sample, bool centreTested, float lit)
    {
        ref SenseTrace trace = ref _senseTrace[slot];
        // A reading counts as changed when it is the first one, when lit moves by at least 0.1, or
        // when either the player-light or power flag flips.
        bool changed = !trace.LightLogged
            || Math.Abs(lit - trace.LoggedLit) >= 0.1f
            || playerLight != trace.LoggedPlayerLight
            || powerOff != trace.LoggedPowerOff;
        // A change inside the one-second window is dropped without updating the trace. If lit 0.3
        // was logged at 5.0 s and 0.5 arrives at 5.4 s, the 6.0 s tick still compares against 0.3
        // and logs.
        if (!changed || (trace.LightLogged && ruleNow - trace.LightLoggedAt < 1d)) return;

        trace.LightLogged = true;
        trace.LightLoggedAt = ruleNow;
        trace.LoggedLit = lit;
        trace.LoggedPlayerLight = playerLight;
        trace.LoggedPowerOff = powerOff;
        // When the ambient sum was not read this tick, the lux figures are replaced with a fixed
        // phrase instead of printing stale numbers.
        string read = ambientRead
            ? FormattableString.Invariant($"lux {lux:F3} from {lights} lights ({occluded} occluded)")
            : "lux not read";
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense light robot {NetworkObjectId} at {ruleNow:F3} slot {slot}: {read}, ambient {ambient:F3}, power {(powerOff ? "off" : "on")}, player light {(playerLight ? "on" : "off")}, lamp {sample.Distance:F2} m {sample.GazeAngle:F1} deg line {LineText(sample.CentreLineClear, centreTested)}, lit {lit:F3}"));
    }

    /// <summary>
    /// Logs each slot's sight reading only when its gauge changes band or its rated flag flips, so
    /// a slowly filling gauge writes at most a few lines.
    /// </summary>
    private void LogSight(double ruleNow)
    {
        for (int slot = 0; slot < _senseTrace.Length; slot++)
        {
            Type05SightGauge gauge = _senses.Gauge(slot);
            // Bands split the gauge at 0.35 and 1: a value of 0.5 is band 1, and 1.2 is band 2.
            int band = gauge.Value >= 1f ? 2 : gauge.Value >= 0.35f ? 1 : 0;
            ref SenseTrace trace = ref _senseTrace[slot];
            if (gauge.Rated == trace.LoggedRated && band == trace.LoggedBand) continue;

            trace.LoggedRated = gauge.Rated;
            trace.LoggedBand = band;
            string reading;
            // Full sample details are printed only for a slot whose last read succeeded. Otherwise
            // the trace's read result is turned into a short reason.
            if (trace.Read == SightRead.Read)
            {
                Type05SightSample sample = _senses.Sample(slot);
                reading = FormattableString.Invariant(
                    $"distance {sample.Distance:F2} m, gaze {sample.GazeAngle:F1} deg, body {sample.BodyAngle:F1} deg, hidden {Flag(trace.Hidden)}, eye line {LineText(sample.EyeLineClear, !trace.Hidden)}, centre line {LineText(sample.CentreLineClear, trace.CentreTested)}, lit {sample.Lit:F3}, crouch {Flag(sample.Crouching)}, speed {sample.HorizontalSpeed:F2} m/s, rate {_senses.Rate(slot):F3}, central {Flag(_senses.Central(slot))}");
            }
            else
            {
                reading = ReadText(trace.Read);
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] sense sight robot {NetworkObjectId} at {ruleNow:F3} slot {slot} {State.SensePhase}: {reading}; gauge {gauge.Value:F3}, rated {Flag(gauge.Rated)}, guard {Flag(_senses.Guarded(slot))}"));
        }
    }

    /// <summary>
    /// The default branch covers every remaining value, so any read result other than the three
    /// named ones is reported as beyond sight range. `LogSight` never passes a successful read
    /// here.
    /// </summary>
    private static string ReadText(SightRead read)
    {
        switch (read)
        {
            case SightRead.NotTargetable:
                return "not targetable";
            case SightRead.NonFinite:
                return "refused: a reading is not finite";
            case SightRead.NoPreviousPosition:
                return "unread: no position a tick ago";
            default:
                return "beyond the sight range: no lines cast";
        }
    }

    /// <summary>
    /// An untested line is reported as such, so a skipped cast is not mistaken for a blocked one.
    /// </summary>
    private static string LineText(bool clear, bool tested)
    {
        if (!tested) return "untested";
        return clear ? "clear" : "blocked";
    }

    /// <summary>
    /// Gives lowercase text independent of culture, unlike `bool.ToString`, which yields "True" and
    /// "False".
    /// </summary>
    internal static string Flag(bool value) => value ? "true" : "false";

    /// <summary>
    /// Routes one sense cue for a player slot into the matching behaviour. While hunting, only a
    /// retarget is possible; in other phases a glimpse starts an investigation, a scan starts
    /// verification or a hunt, and hunt or search cues go straight to `SenseOutcome`.
    /// </summary>
    private void React(Type05SenseCue cue, int slot, bool identify, double clipNow, double ruleNow)
    {
        // A refused glimpse is logged once until another cue arrives, so a saturated gauge
        // does not flood the log.
        if (cue == Type05SenseCue.GlimpseRefused)
        {
            if (!_glimpseRefusalLogged)
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] sense glimpse refused robot {NetworkObjectId} at {ruleNow:F3} slot {slot} {State.SensePhase}: {(_senses.RobotMayGlimpse ? "the pause between glimpses still runs" : "it chases a player")}"));
            _glimpseRefusalLogged = true;
            return;
        }
        // Any cue other than a refused glimpse, including `None`, re-arms the one-time refusal
        // log.
        _glimpseRefusalLogged = false;

        // During a hunt, every cue except a hunt sighting of a different slot that `HuntRetargets`
        // accepts is ignored, and no director stimulus is raised.
        if (State.SensePhase == Type05SensePhase.Hunting)
        {
            if (cue == Type05SenseCue.Hunt && slot != _hunt.Slot && HuntRetargets(slot))
            {
                DirectorStimulus(ruleNow);
                LogSeen(slot, cue, identify, ruleNow);
                Retarget(slot, identify, ruleNow);
                HuntSighting(slot, ruleNow);
            }
            return;
        }

        // Any real cue notifies the director before its branch runs, even one that ends in a
        // glimpse or a verification.
        if (cue != Type05SenseCue.None) DirectorStimulus(ruleNow);

        switch (cue)
        {
            case Type05SenseCue.Glimpse:
                Glimpse(slot, clipNow, ruleNow);
                return;
            case Type05SenseCue.Scan:
                LogSeen(slot, cue, identify, ruleNow);
                // With scanning turned off in the config, a scan cue skips verification and hunts
                // at once, marking the player identified.
                if (Plugin.ModConfig.Scan.Value)
                {
                    StartVerify(slot, clipNow, ruleNow);
                    return;
                }
                // Both the sight result and identify are passed as true here, whatever identify
                // value the cue carried.
                SenseOutcome(Type05SightReaction.Hunt, slot, ToVector(_senses.Feet(slot)), true, true, "sight", clipNow);
                HuntSighting(slot, ruleNow);
                return;
            case Type05SenseCue.Hunt:
            case Type05SenseCue.Search:
                LogSeen(slot, cue, identify, ruleNow);
                SenseOutcome(cue == Type05SenseCue.Hunt ? Type05SightReaction.Hunt : Type05SightReaction.Search,
                    slot, ToVector(_senses.Feet(slot)), true, identify, "sight", clipNow);
                if (cue == Type05SenseCue.Hunt) HuntSighting(slot, ruleNow);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Logs the sighting that led to a scan, hunt, search or retarget, recomputing visibility from
    /// the slot's last sample for the record.
    /// </summary>
    private void LogSeen(int slot, Type05SenseCue cue, bool identify, double ruleNow)
    {
        Type05Point feet = _senses.Feet(slot);
        float feetDistance = _senses.FeetDistance(slot);
        bool identified = _senses.IsIdentified(slot);
        bool recentHunt = _senses.RecentHunt;
        Type05SightSample sample = _senses.Sample(slot);
        bool visible = Type05Sight.Visible(in sample, in _sensesSettings);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense seen robot {NetworkObjectId} at {ruleNow:F3} slot {slot} {State.SensePhase}: feet ({feet.X:F2}, {feet.Y:F2}, {feet.Z:F2}) {feetDistance:F2} m away, identified {Flag(identified)}, recent hunt {Flag(recentHunt)}, visible {Flag(visible)}: {cue}, identify {Flag(identify)}"));
    }

    /// <summary>
    /// Turns a glimpse into a clue position. The feet are reduced to a grid clue by
    /// `Type05Sight.GlimpseClue`, and that clue is snapped to the agent's navmesh areas when
    /// possible.
    /// </summary>
    private void Glimpse(int slot, double clipNow, double ruleNow)
    {
        Type05Point feet = _senses.Feet(slot);
        Type05Point grid = Type05Sight.GlimpseClue(feet);
        Type05Point clue = grid;
        // If no navmesh point lies within the search radius, the unsnapped grid point is kept as
        // the clue.
        bool snapped = NavMesh.SamplePosition(ToVector(grid), out NavMeshHit hit, Type05BodyTuning.Metres(80f), agent.areaMask);
        if (snapped) clue = ToPoint(hit.position);

        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense glimpse robot {NetworkObjectId} at {ruleNow:F3} slot {slot} {State.SensePhase}: feet ({feet.X:F2}, {feet.Y:F2}, {feet.Z:F2}), grid ({grid.X:F2}, {grid.Y:F2}, {grid.Z:F2}), clue ({clue.X:F2}, {clue.Y:F2}, {clue.Z:F2}), snapped {Flag(snapped)}, gauge {_senses.Gauge(slot).Value:F3}"));
        // A glimpse while searching feeds the running search. In any other phase it opens a fresh
        // investigation.
        if (State.SensePhase == Type05SensePhase.Searching)
        {
            SearchClue("glimpse", slot, true, _senses.ClientId(slot), clue, clipNow);
            return;
        }
        EnterClue(slot, clue, clipNow, ruleNow);
    }

    /// <summary>
    /// Offers the clue to `_senses`, shows it, and stops the body. The stop reason tells a new
    /// investigation from one that replaced an earlier clue.
    /// </summary>
    private void EnterClue(int slot, Type05Point clue, double clipNow, double ruleNow)
    {
        Type05ClueOffer offer = _senses.OfferGlimpse(slot, clue, ruleNow);
        PresentClue(offer, slot, clue, ruleNow);
        StopForSense(SenseNext.FreshStop, offer == Type05ClueOffer.Started ? "glimpse" : "glimpse replaced", clipNow);
    }

    private void PresentClue(Type05ClueOffer offer, int slot, Type05Point clue, double ruleNow)
    {
        // The look target is raised above the clue so the head aims at roughly body height rather
        // than the floor.
        _senseLook = ToVector(clue) + Vector3.up * Type05BodyTuning.Metres(40f);
        _senseHasLook = true;
        // The phase becomes `Investigating` with slot -1 and time 0, so an investigation is not
        // tied to a player slot.
        WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Investigating, -1, 0d));
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense investigate {offer} robot {NetworkObjectId} at {ruleNow:F3} slot {slot}: clue ({clue.X:F2}, {clue.Y:F2}, {clue.Z:F2}), stop until {_senses.StopUntil:F3}, look ({_senseLook.x:F2}, {_senseLook.y:F2}, {_senseLook.z:F2}), robot step {_step}"));
    }

    /// <summary>
    /// Advances an investigation one tick. `_senses` decides whether to search, walk or turn, from
    /// the robot's position, its flat facing and whether the last route ended.
    /// </summary>
    private void StepInvestigation(double clipNow, bool routeEnded)
    {
        Vector3 forward = transform.forward;
        Type05InvestigateAction action = _senses.InvestigateStep(ToPoint(transform.position), forward.x, forward.z,
            RuleNow, routeEnded, out bool turn);
        // Reaching a search is handled in any motion step. Sight result and identify are both
        // false because no player was seen at the clue.
        if (action == Type05InvestigateAction.Search)
        {
            SenseOutcome(Type05SightReaction.Search, _senses.ClueSlot, ToVector(_senses.Clue), false, false,
                routeEnded ? "route ended" : "at the clue", clipNow);
            return;
        }
        // Walk and turn orders are acted on only while the robot stands for the sense, so a walk
        // or turn in progress is not restarted every tick.
        if (_step != MotionStep.SenseStand) return;
        if (action == Type05InvestigateAction.Walk)
        {
            StartClueWalk(clipNow);
            return;
        }
        // When the action is neither search nor walk, the robot only turns, and only if `_senses`
        // asked for a turn.
        if (turn) TurnTowardClue(clipNow);
    }

    /// <summary>
    /// Starts walking to the clue. If no complete route exists, the investigation is stepped again
    /// with the route treated as ended instead of walking.
    /// </summary>
    private void StartClueWalk(double clipNow)
    {
        bool complete = RouteTo(ToVector(_senses.Clue)) == NavMeshPathStatus.PathComplete;
        Vector3 clue = ToVector(_senses.Clue);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense investigate walk robot {NetworkObjectId} at {RuleNow:F3}: clue ({clue.x:F2}, {clue.y:F2}, {clue.z:F2}) {Vector3.Distance(transform.position, clue):F2} m away, route {(complete ? "complete" : "none")}"));
        // `RouteTo` updates the stored stop and corners only for a complete route, so a partial
        // route must not start a walk.
        if (!complete)
        {
            StepInvestigation(clipNow, true);
            return;
        }
        // Walk speed and head look are reread from the config at each clue walk, so config changes
        // apply on the next walk.
        _walkSpeed = Plugin.ModConfig.WalkSpeed.Value;
        _headLook = Plugin.ModConfig.HeadLook.Value;
        _glanced = false;
        _legClip = Type05Clip.Walk;
        _senseMove = SenseMove.Walk;
        BeginLegStats(0);
        _wantedYaw = LegHeading();
        // The body first turns toward the first leg's heading and then walks, with leg stats reset
        // for leg 0.
        ContinueTurn(clipNow);
    }

    /// <summary>
    /// Plans a navmesh path from the robot's snapped position to `goal` into the shared `_path`. It
    /// returns `PathInvalid` when the start cannot be snapped or the path cannot be calculated.
    /// </summary>
    private NavMeshPathStatus RouteTo(Vector3 goal)
    {
        int areaMask = agent.areaMask;
        // The start is snapped within the node radius first, because a body standing slightly off
        // the mesh would otherwise fail path calculation.
        if (!NavMesh.SamplePosition(transform.position, out NavMeshHit start, Type05BodyTuning.Metres(NodeSnapUnits), areaMask)
            || !NavMesh.CalculatePath(start.position, goal, areaMask, _path))
            return NavMeshPathStatus.PathInvalid;
        // Partial paths report their status but leave `_stop` and `_cornerCount` as they were.
        // Only a complete path replaces the stored route.
        if (_path.status == NavMeshPathStatus.PathComplete)
        {
            _stop = goal;
            _cornerCount = ReadCorners(_path);
        }
        return _path.status;
    }

    private void TurnTowardClue(double clipNow)
    {
        Vector3 toward = ToVector(_senses.TurnTarget) - transform.position;
        // Yaw follows Unity's convention, where 0 faces +Z and 90 faces +X. A clue 1 m along +X
        // and 1 m along +Z gives 45°.
        _wantedYaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
        _senseMove = SenseMove.Turn;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense investigate turn robot {NetworkObjectId} at {RuleNow:F3}: from yaw {transform.eulerAngles.y:F1} toward {_wantedYaw:F1}"));
        ContinueTurn(clipNow);
    }

    /// <summary>
    /// Starts verifying a player. It leaves any running search, aims the look at the player's
    /// camera, picks a random scan movie, and stands the body.
    /// </summary>
    private void StartVerify(int slot, double clipNow, double ruleNow)
    {
        // A search in progress is ended and logged before verification, so the two phases never
        // overlap.
        if (State.SensePhase == Type05SensePhase.Searching)
        {
            EndSearchAction("scan", clipNow, true);
            LogSearchEnd("scan", "verify", ruleNow);
        }
        _senses.BeginVerify(slot, clipNow);
        _senseLook = StartOfRound.Instance.allPlayerScripts[slot].gameplayCamera.transform.position;
        _senseHasLook = true;
        _verifyGraceLogged = false;
        // The movie byte both goes into the clip plan and names the scanner cue, so the picture
        // and the sound match.
        byte movie = Type05ScanPlan.PickMovie(_random);
        WriteSense(Type05ClipPlan.WithScan(Type05ClipPlan.WithSense(State, Type05SensePhase.Verifying, slot, clipNow),
            movie, Plugin.ModConfig.HuntScanBrightness.Value));
        PlayCueHost(Type05ScanPlan.CueName(movie), 1f, 1f, Type05CueGroup.Scanner, Type05FootSide.None);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense verify start robot {NetworkObjectId} at {ruleNow:F3} slot {slot} client {_senses.VerifyClientId} (server time {clipNow:F3}): look ({_senseLook.x:F2}, {_senseLook.y:F2}, {_senseLook.z:F2}), robot step {_step}"));
        // The body stands still for the whole scan, rather than taking the fresh stop used for
        // glimpses.
        StopForSense(SenseNext.Stand, "scan", clipNow);
    }

    /// <summary>
    /// Advances verification each tick. The first phase query passes no sighting, so while scanning
    /// or in grace the target is not read at all.
    /// </summary>
    private void UpdateVerify(double clipNow)
    {
        Type05VerifyPhase phase = _senses.VerifyPhase(clipNow, false, false, out _);
        if (phase == Type05VerifyPhase.Scanning) return;
        if (!_verifyGraceLogged)
        {
            _verifyGraceLogged = true;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] sense verify grace robot {NetworkObjectId} at {RuleNow:F3} slot {_senses.VerifySlot} (server time {clipNow:F3}): elapsed {clipNow - _senses.VerifyStartTime:F3} s"));
        }
        // The grace message is logged once on entering grace. Later grace ticks return here
        // without reading the player.
        if (phase == Type05VerifyPhase.Grace) return;

        int slot = _senses.VerifySlot;
        ulong clientId = _senses.VerifyClientId;
        TargetReadout target = default;
        // The target is read only if `_senses` still holds it. A read that comes back lost or
        // invalid leaves the target invalid and not visible.
        bool valid = _senses.HoldsVerifyTarget && ReadTarget(slot, clientId, out target) == TargetRead.Read;
        bool visible = valid && Type05Sight.Visible(in target.Sample, in _sensesSettings);
        // The second query, now with real visibility and validity, decides between hunting and any
        // other result. Every result other than `Hunt` becomes a search.
        phase = _senses.VerifyPhase(clipNow, visible, valid, out bool identify);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense verify end robot {NetworkObjectId} at {RuleNow:F3} slot {slot} (server time {clipNow:F3}): elapsed {clipNow - _senses.VerifyStartTime:F3} s, target valid {Flag(valid)}, visible {Flag(visible)}: {phase}, identify {Flag(identify)}"));
        SenseOutcome(phase == Type05VerifyPhase.Hunt ? Type05SightReaction.Hunt : Type05SightReaction.Search,
            slot, visible ? target.Feet : ToVector(_senses.VerifyFeet), true, identify, "verify", clipNow);
        if (visible) ActualSighting(slot, clientId, ToPoint(target.Feet), RuleNow);
    }

    /// <summary>
    /// Reports whether the last stored sample for a slot showed the given client visibly. It
    /// returns false for a bad slot, an unread slot, or a slot now held by another client.
    /// </summary>
    private bool LastSaw(int slot, ulong clientId)
    {
        if (_senses == null || slot < 0 || slot >= _senses.Slots || !_senses.Read(slot) || _senses.ClientId(slot) != clientId)
            return false;
        Type05SightSample sample = _senses.Sample(slot);
        return Type05Sight.Visible(in sample, in _sensesSettings);
    }

    /// <summary>
    /// Reads a player as a sight target. It returns `Lost` when the slot or client no longer holds
    /// a live controlled player, `Invalid` when the player cannot be targeted or viewed, and `Read`
    /// otherwise.
    /// </summary>
    private TargetRead ReadTarget(int slot, ulong clientId, out TargetReadout target)
    {
        target = default;
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null || slot < 0 || slot >= players.Length) return TargetRead.Lost;
        PlayerControllerB player = players[slot];
        // A changed client id means the slot was reused by another player, so the old target
        // counts as lost rather than switching silently.
        if (player == null || player.actualClientId != clientId || !player.isPlayerControlled || player.isPlayerDead)
            return TargetRead.Lost;
        if (!CatchTargetable(slot, player)) return TargetRead.Invalid;

        Transform camera = player.gameplayCamera.transform;
        target.Player = player;
        target.Eyes = camera.position;
        target.Feet = player.transform.position;
        target.Aim = camera.forward;
        Transform eye = SightEye;
        Vector3 eyeForward = eye.forward;
        Vector3 bodyForward = transform.forward;
        // The view is aimed at the midpoint between feet and eyes. The chased slot is flagged so
        // `TryView` can treat the current quarry differently.
        if (!Type05SightObservation.TryView(ToPoint(eye.position), eyeForward.x, eyeForward.y, eyeForward.z,
                bodyForward.x, bodyForward.y, bodyForward.z, ToPoint(0.5f * (target.Feet + target.Eyes)),
                slot == _senses.ChasedSlot, out target.Sample))
            return TargetRead.Invalid;
        // Beyond sight range the read still succeeds, but no line checks are cast and the sample
        // keeps its default line flags.
        if (target.Sample.Distance > _sensesSettings.SightRange) return TargetRead.Read;

        // The eye-line check is only cast when the camera check passes, so a hidden player costs
        // one cast instead of two.
        bool hidden = !CheckLineOfSightForPosition(target.Eyes, SightCallWidth, int.MaxValue, -1f, camera);
        bool eyeLine = !hidden && CheckLineOfSightForPosition(target.Eyes, SightCallWidth, int.MaxValue, -1f, eye);
        Type05SightObservation.SetLines(ref target.Sample, hidden, eyeLine, false);
        return TargetRead.Read;
    }

    /// <summary>
    /// Records a sight decision in `_senses` and starts a hunt or a search at `position` for the
    /// player involved.
    /// </summary>
    private void SenseOutcome(Type05SightReaction outcome, int slot, Vector3 position, bool sightResult, bool identify,
        string reason, double clipNow)
    {
        Type05SensePhase phase = State.SensePhase;
        bool hunt = outcome == Type05SightReaction.Hunt;
        // During verification the client comes from the verify record. Otherwise it comes from the
        // slot, and slot -1 gets `ulong.MaxValue` as the value for no client.
        ulong clientId = phase == Type05SensePhase.Verifying
            ? _senses.VerifyClientId
            : slot != -1 ? _senses.ClientId(slot) : ulong.MaxValue;
        // The outcome is recorded before the log line, so the logged guard state already reflects
        // this decision.
        _senses.Outcome(slot, sightResult, identify);
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] sense outcome robot {NetworkObjectId} at {RuleNow:F3} slot {slot} {phase}: {outcome} at ({position.x:F2}, {position.y:F2}, {position.z:F2}) ({reason}), sight result {Flag(sightResult)}, identify {Flag(identify)}, guard {(_senses.Guarded(slot) ? "armed" : "none")}; next {(hunt ? "hunt" : "search")}"));
        if (hunt)
        {
            BeginHunt(slot, clientId, position, reason, clipNow);
            return;
        }
        BeginSearch(slot, clientId, position, reason, false, clipNow);
    }

    /// <summary>
    /// Prepares the sleeping-body senses once. It sizes the proximity tracks to the player array,
    /// or zero when there is no round.
    /// </summary>
    private void StartSleeperSenses()
    {
        StartOfRound round = StartOfRound.Instance;
        // Body line checks share this 16-entry hit buffer, so hits past the sixteenth on one ray
        // are not seen.
        _bodyHits = new RaycastHit[16];
        _proximityTracks = new ProximityTrack[round != null ? round.allPlayerScripts.Length : 0];
        // Method-group delegates are cached here, so each hearing or reach check does not allocate
        // a new delegate.
        _bodyHears = BodyHears;
        _bodyReaches = BodyReaches;
    }

    /// <summary>
    /// Sleeping bodies sense for the robot only after the first wake and while the ledger is ready.
    /// </summary>
    private bool SleepersSense
        => FirstWakeDone && _ledger != null && _ledger.Ready;

    /// <summary>
    /// Phases in which the robot is going about its routine and may hand over to a sleeping body
    /// that heard a noise.
    /// </summary>
    private static bool WorkPhase(Type05Phase phase)
        => phase == Type05Phase.Idle || phase == Type05Phase.Walking || phase == Type05Phase.Turning || phase == Type05Phase.Working;

    /// <summary>
    /// Removes the robot's yaw from its eye offset. With the robot at yaw 90 and its eye 1 m along
    /// +X, the result is 1 m along +Z, the offset when unturned.
    /// </summary>
    private Vector3 EyeOffset()
        => Quaternion.Euler(0f, -transform.eulerAngles.y, 0f) * (SightEye.position - transform.position);

    /// <summary>
    /// Places that unturned eye offset on a sleeping body. A body at yaw 180 turns the +Z offset to
    /// -Z before adding its position.
    /// </summary>
    private static Vector3 BodyEye(in Type05BodyState shown, Vector3 eyeOffset)
        => new Vector3(shown.X, shown.Y, shown.Z) + Quaternion.Euler(0f, shown.Yaw, 0f) * eyeOffset;

    /// <summary>
    /// Casts from `from` to `to` and treats the line as clear when only the given body's own
    /// colliders are hit, or nothing is hit.
    /// </summary>
    private bool BodyLineClear(int body, Vector3 from, Vector3 to, int mask)
    {
        Vector3 line = to - from;
        float length = line.magnitude;
        // A zero or non-finite length counts as clear, which also keeps the normalising division
        // from running.
        if (!(length > 0f)) return true;

        // When the body cannot be found, no collider is excused, so any hit blocks the line.
        Transform own = BrataVex.World.Type05Body.TryGet(body, out BrataVex.World.Type05Body found) ? found.transform : null;
        int hitCount = Physics.RaycastNonAlloc(from, line / length, _bodyHits, length, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
        {
            // Only the body's own colliders may stand on the line.
            if (own == null || !_bodyHits[i].collider.transform.IsChildOf(own)) return false;
        }
        return true;
    }

    /// <summary>
    /// Lets a sleeping body claim a noise the robot would otherwise handle. It returns true
    /// whenever a hearer other than the current body was picked, even if the hand-over is refused.
    /// </summary>
    private bool SleeperHears(in Type05Noise noise, double clipNow)
    {
        // Sleepers only hear while the robot has no sense phase and is in a work phase. Body
        // impacts and noises with non-finite position or loudness are refused.
        if (!SleepersSense
            || noise.Source == Type05NoiseSource.BodyImpact
            || State.SensePhase != Type05SensePhase.None
            || !WorkPhase(State.Phase)
            || !Type05SightObservation.Finite(noise.Position)
            || !float.IsFinite(noise.Loudness))
            return false;

        Type05SensesSettings settings = HearingSettings();
        float range = Type05Hearing.Range(noise.Loudness, noise.Kind, in settings);
        // The noise and settings are stored before picking, because the cached hearing delegate
        // receives only a body index.
        _heardNoise = noise;
        _heardSettings = settings;
        int hearer = Type05HandoverRules.PickHearer(_ledger, noise.Position, ToPoint(transform.position), range, clipNow,
            _handoverIndices, _handoverSquared, _bodyHears);
        // The current body never hands over to itself, and no hearer in range means the robot
        // handles the noise normally.
        if (hearer < 0 || hearer == _ledger.Current) return false;

        double ruleNow = RuleNow;
        float distance = Vector3.Distance(transform.position, ToVector(noise.Position));
        LogChoose(Type05HandoverKind.Sound, hearer, ruleNow, FormattableString.Invariant(
            $"source {noise.Source}, current distance {distance:F2}, candidate distance {_heardDistance:F2}, wall {Flag(_heardWall)}"));
        if (TryHandover(Type05HandoverKind.Sound, hearer, ruleNow, clipNow))
        {
            _hasHandoverNoise = true;
            _handoverNoise = noise;
        }
        else
        {
            // A refused hand-over still consumes the noise: it is logged as ignored and true is
            // returned, so the caller does not react to it as well.
            IgnoreNoise(in noise, ruleNow, distance, range, false, false, "a sleeping body heard it; the hand-over was refused");
        }
        return true;
    }

    /// <summary>
    /// While hunting or verifying, hands over to a sleeping body that heard the tracked player's
    /// own noise. Any of the listed conditions ends the check silently.
    /// </summary>
    private void HuntedNoiseHandover(in Type05Noise noise, double clipNow)
    {
        if (!SleepersSense || !noise.HasClient || noise.Source == Type05NoiseSource.BodyImpact) return;

        Type05SensePhase sensePhase = State.SensePhase;
        // Only a noise from the same slot and client as the hunt or verification counts. In any
        // other sense phase nothing is tracked.
        bool tracked = sensePhase == Type05SensePhase.Hunting
            ? _hunt.Active && noise.Slot == _hunt.Slot && noise.ClientId == _hunt.ClientId
            : sensePhase == Type05SensePhase.Verifying && noise.Slot == _senses.VerifySlot && noise.ClientId == _senses.VerifyClientId;
        Type05Phase phase = State.Phase;
        double ruleNow = RuleNow;
        // Hand-overs wait out the gap since the last transfer and are never made while attacking
        // or waking.
        if (!tracked
            || phase == Type05Phase.Attacking
            || phase == Type05Phase.Waking
            || !Type05HandoverRules.GapOver(_lastTransferAt, ruleNow)
            || !Type05SightObservation.Finite(noise.Position)
            || !float.IsFinite(noise.Loudness))
            return;

        _heardNoise = noise;
        _heardSettings = HearingSettings();
        float distanceSqr = (transform.position - ToVector(noise.Position)).sqrMagnitude;
        int candidate = Type05HandoverRules.HuntedNoiseCandidate(_ledger, noise.Position, Plugin.ModConfig.ProximityWake.Value,
            distanceSqr, clipNow, _bodyHears, _bodyReaches);
        if (candidate < 0) return;

        // The hearing check is run again for the chosen candidate right before the log reads the
        // heard distance and wall.
        BodyHears(candidate);
        LogChoose(Type05HandoverKind.HuntedSound, candidate, ruleNow, FormattableString.Invariant(
            $"source {noise.Source}, current distance {Mathf.Sqrt(distanceSqr):F2}, candidate distance {_heardDistance:F2}, wall {Flag(_heardWall)}"));
        if (TryHandover(Type05HandoverKind.HuntedSound, candidate, ruleNow, clipNow))
        {
            _hasHandoverNoise = true;
            _handoverNoise = noise;
        }
    }

    /// <summary>
    /// Returns a player's speed since the last proximity reading for that slot and stores the new
    /// reading. The first reading, or the first after the slot's client changes, gives 0.
    /// </summary>
    private float ProximitySpeed(int slot, ulong client, Vector3 feet, double ruleNow)
    {
        ref ProximityTrack track = ref _proximityTracks[slot];
        Type05Point point = ToPoint(feet);
        float speed = 0f;
        if (track.Known && track.Client == client)
            Type05SightObservation.TryPlanarSpeed(track.Feet, track.At, point, ruleNow, out speed);
        // The track is overwritten whether or not a speed was computed, so the next call measures
        // from this reading.
        track.Known = true;
        track.Client = client;
        track.Feet = point;
        track.At = ruleNow;
        return speed;
    }

    /// <summary>
    /// Tests whether a sleeping body at `eye`, facing `yaw`, would see the player. The body and eye
    /// forward are the same level direction, so a yaw of 90 faces +X.
    /// </summary>
    private bool BodySees(Vector3 eye, float yaw, Vector3 feet, Vector3 eyes, bool eyeLine)
    {
        float radians = yaw * Mathf.Deg2Rad;
        float sin = Mathf.Sin(radians);
        float cos = Mathf.Cos(radians);
        if (!Type05SightObservation.TryView(ToPoint(eye), sin, 0f, cos, sin, 0f, cos, ToPoint(0.5f * (feet + eyes)), false,
                out Type05SightSample sample))
            return false;
        Type05SightObservation.SetLines(ref sample, false, eyeLine, false);
        return Type05Sight.Visible(in sample, in _sensesSettings);
    }

    /// <summary>
    /// Continues a sighting after a hand-over. If `_senses` refuses the observation, it falls back
    /// to a search at the carried point with no slot.
    /// </summary>
    private void ResumeSighting(int slot, ulong client, in TargetReadout target, Vector3 carriedPoint, double ruleNow, double clipNow)
    {
        float distance = Vector3.Distance(transform.position, target.Feet);
        if (!_senses.Observe(slot, in target.Sample, ToPoint(target.Feet), distance))
        {
            BeginSearch(-1, client, carriedPoint, "handover", false, clipNow);
            return;
        }
        // The fresh decision is fed back through `React`. A scan decision stays a scan, and every
        // other decision becomes a hunt cue.
        Type05SightReaction reaction = Type05Verify.Decide(distance, _senses.IsIdentified(slot), _senses.RecentHunt, true, out bool identify);
        React(reaction == Type05SightReaction.Scan ? Type05SenseCue.Scan : Type05SenseCue.Hunt, slot, identify, clipNow, ruleNow);
    }

    /// <summary>
    /// Holds the robot still after a transfer so `UpdateAmbush` can decide whether to watch or
    /// return to work.
    /// </summary>
    private void BeginAmbushHold(double ruleNow, double clipNow)
    {
        LogAmbush("begin", "transfer", ruleNow);
        _ambushHolding = true;
        StandForSense(clipNow);
    }

    /// <summary>
    /// Runs the ambush hold each tick. It returns true when the ambush is watching, or when it
    /// ended and work restarted this tick, and false when it has nothing to do.
    /// </summary>
    private bool UpdateAmbush(double ruleNow, double clipNow)
    {
        if (!_ambushHolding) return false;

        if (_ambushLive)
        {
            Type05Config config = Plugin.ModConfig;
            // End reasons are checked in order: time, config, a sense phase, a busy door, then
            // leaving the stand when no sense turn is running.
            string reason = ruleNow >= _ambushUntil ? "expired"
                : !config.Ambush.Value || !config.SearchTactics.Value ? "disabled"
                : State.SensePhase != Type05SensePhase.None ? "sight"
                : DoorBusy ? "door"
                : _step != MotionStep.SenseStand && _senseMove != SenseMove.Turn ? "work"
                : null;
            // With no end reason, the ambush watches only while the body stands. During a sense
            // turn it returns false and waits.
            if (reason == null) return _step == MotionStep.SenseStand && WatchAmbush(clipNow);
            EndAmbush(reason, ruleNow);
        }

        // A hold with an unfinished turn toward a sense target and no sense phase stays armed
        // until the turn ends.
        bool sensing = State.SensePhase != Type05SensePhase.None;
        if (!sensing && _senseMove == SenseMove.Turn && (_step == MotionStep.Turn || _step == MotionStep.SmoothTurn))
            return false;
        _ambushHolding = false;
        // Work restarts only from a standing body with no sense phase. Otherwise the hold is
        // dropped and the current behaviour continues.
        if (_step != MotionStep.SenseStand || sensing) return false;
        StartWork(clipNow);
        return true;
    }
}
