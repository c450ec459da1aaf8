/*
 * Runs this enemy's search steps and its per-tick senses. StepRanked picks the next search move.
 * It ends the search at its deadline and replans when a kept clue is waiting. It then tries a
 * watch step, then a ranked lead or a fallback point, which it checks, routes and walks to. If the
 * route fails it tries a route cut, then a watch, then a pause turn. SearchClue feeds new evidence
 * into _hunt and redirects a walk already under way. UpdateSenses drains or drops noises, reads
 * every player slot through ReadPlayers and ReadPlayer, advances the hunt or the search by sense
 * phase, then ends the sense tick and reacts to its cue. CreateSenses must run before StartSenses
 * and UpdateSenses; despawn nulls the shared minds.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using BrataVex.World;
using Random = System.Random;

namespace BrataVex {
    public sealed partial class Type05AI : EnemyAI {
        /// <summary>
        /// Aims a quarter turn to the right of the current heading and starts a PauseTurn from
        /// there. Facing 350 degrees gives a wanted yaw of 440, which is not wrapped here.
        /// </summary>
        private void PauseRight(double start) {
            _wantedYaw = transform.eulerAngles.y + 90f;
            LookAlongWantedYaw();
            TurnSearch(SearchAct.PauseTurn, start);
        }

        /// <summary>
        /// Places the look point 2.54 units from the eye along _wantedYaw, at eye height, because
        /// the rotation is about y only. A yaw of 0 gives eye + (0, 0, 2.54).
        /// </summary>
        private void LookAlongWantedYaw() {
            _senseLook = SightEye.position + Quaternion.Euler(0, _wantedYaw, 0) *
                Vector3.forward * 2.54f;
            _senseHasLook = true;
        }

        /// <summary>
        /// The yaw comes from Atan2(x, z), so 0 faces +z and 90 faces +x. When Planar of the offset
        /// is under 0.1, the current yaw is kept so that a target almost on top of the robot does
        /// not snap the heading to an arbitrary angle.
        /// </summary>
        private void TurnToward(Vector3 target) {
            Vector3 d = target - transform.position;
            _wantedYaw = Planar(d) < 0.1f ? transform.eulerAngles.y
                : Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Starts a search turn. It takes a fresh action generation from _hunt, writes the look
        /// into State and stamps _lastLookWrite, then switches the motion to Turn from start.
        /// </summary>
        private void TurnSearch(SearchAct act, double start) {
            _searchAct = act;
            _searchGeneration = _hunt.NextAction();
            WriteLook(State);
            _lastLookWrite = RuleNow;
            _senseMove = SenseMove.Turn;
            ContinueTurn(start);
        }

        /// <summary>
        /// Chooses and starts the next search step. The act and cut are cleared first so that a
        /// stale value does not carry into the new step. resume is true only when a route cut ended
        /// as Retry while walking to a lead or fallback point; the same lead is then walked again
        /// instead of pulling a new one.
        /// </summary>
        private void StepRanked(double clipNow) {
            double ruleNow = RuleNow;
            _searchAct = SearchAct.None;
            bool resume = _searchCut == SearchCut.Retry
                && (_searchWalk == SearchWalk.Lead || _searchWalk == SearchWalk.Fallback);
            _searchCut = SearchCut.None;
            // The deadline is checked before any planning, so an expired search never starts new
            // work.
            if (_hunt.SearchExpired(ruleNow)) {
                EndSearch("deadline", clipNow);
                return;
            }
            if (_hunt.TakeKeptClue()) {
                // A clue that interrupted this point is newer evidence.
                // Replace the old work queue instead of treating it as a gap in the old one.
                resume = false;
                _plan.CancelWatch();
                _searchHasGoal = false;
                PlanSearch(ruleNow);
            }
            // The origin is the current goal when one is held, otherwise the hunt's search point.
            Type05Point origin = StepOrigin();
            var input = SearchInput(origin, ruleNow);
            // A watch already in progress, or an empty lead queue, hands the step to the watch
            // logic first. Both checks are skipped on resume so that a retried lead is not
            // displaced.
            if (!resume && _plan.Watching &&
                StepWatch(_plan.WatchStep(in input), clipNow)) return;
            if (!resume && _plan.QueueCount == 0 && StepWatch(_plan.WatchStep(in input), clipNow)) return;
            Type05Lead lead;
            bool ranked;
            if (resume) {
                lead = _searchLead;
                ranked = _searchWalk == SearchWalk.Lead;
            } else {
                ranked = _plan.NextLead(ruleNow, out lead);
                if (!ranked) {
                    // With no ranked lead left, the plan picks a fallback point using _random. The
                    // point is wrapped in a lead whose other fields keep their defaults.
                    _plan.Fallback(in input, origin, _random, out Type05Point point);
                    lead = new Type05Lead { Point = point };
                }
            }
            // Walkable returns a reject reason and the route length in metres that sets the
            // approach time below.
            var reject = _plan.Walkable(input.Robot, lead.Point, out float metres);
            // LeadChecked returns true only when a route cut has taken over the step.
            if (LeadChecked(in lead, ranked, reject, metres, in input, clipNow, ruleNow)) return;
            // A rejected lead gets exactly one replacement, always taken from the ranked queue,
            // even when the first candidate was a fallback point.
            if (reject != Type05LeadReject.None && _plan.NextLead(ruleNow, out lead)) {
                ranked = true;
                reject = _plan.Walkable(input.Robot, lead.Point, out metres);
                if (LeadChecked(in lead, true, reject, metres, in input, clipNow, ruleNow)) return;
            }
            // Only an accepted lead reaches routing. A full path walks to it with an approach time
            // derived from the route length and the walk speed.
            if (reject == Type05LeadReject.None) {
                Vector3 p = ToVector(lead.Point);
                _searchLead = lead;
                _searchHasGoal = true;
                _searchGoal = p;
                if (!ranked) Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] search fallback robot {NetworkObjectId} at {ruleNow:F3} point ({p.x:F2}, {p.y:F2}, {p.z:F2})"));
                var status = RouteSearch(p);
                if (status == NavMeshPathStatus.PathComplete) {
                    GoSearch(ranked ? SearchWalk.Lead : SearchWalk.Fallback, p,
                        Type05BodyTuning.Metres(39.37008f),
                        ruleNow + Type05SearchPlan.ApproachSeconds(metres, input.WalkSpeed), clipNow);
                    return;
                }
                // On a partial or missing path, a route cut is tried. Otherwise the aim is set
                // with a zero radius, the failed approach is recorded, and control falls through
                // to clear the goal below.
                if (CutTowardLead(in lead, ranked, status, clipNow, ruleNow)) return;
                AimSearchWalk(ranked ? SearchWalk.Lead : SearchWalk.Fallback, p, 0f, ruleNow);
                FailedApproach("route none", ruleNow);
            }
            // Reached when no lead was usable or its approach failed. The goal is dropped, a watch
            // step is tried, and as the last resort the robot pauses and turns right.
            _searchHasGoal = false;
            if (StepWatch(_plan.WatchStep(in input), clipNow)) return;
            PauseRight(clipNow);
        }

        /// <summary>
        /// Logs ranked leads. Only a NoRoute reject, and only when RouteCutAllowed, leads to a cut
        /// attempt. When no cut happens, a ranked lead is reported as a failed approach to the
        /// plan. Returning false lets the caller try the next lead or skip walking.
        /// </summary>
        private bool LeadChecked(in Type05Lead lead, bool ranked, Type05LeadReject reject,
            float metres, in Type05SearchInput input, double clipNow, double ruleNow) {
            if (ranked) LogLead(in lead, reject, metres, ruleNow);
            if (reject != Type05LeadReject.NoRoute) return false;
            if (RouteCutAllowed && CutTowardLead(in lead, ranked,
                    RouteSearch(ToVector(lead.Point)), clipNow, ruleNow)) return true;
            if (ranked) _plan.ApproachFailed(lead.Point, input.InvestigationMemory, false, ruleNow);
            return false;
        }

        /// <summary>
        /// On a successful cut, stores the lead and goal. StepOrigin then uses this goal as its
        /// origin, and a later Retry reuses this lead.
        /// </summary>
        private bool CutTowardLead(in Type05Lead lead, bool ranked, NavMeshPathStatus route,
            double clipNow, double ruleNow) {
            Vector3 goal = ToVector(lead.Point);
            if (!CutTowardSearch(ranked ? SearchWalk.Lead : SearchWalk.Fallback, goal,
                Type05BodyTuning.Metres(39.37008f), ruleNow, route, walking: false, clipNow)) return false;
            _searchLead = lead;
            _searchHasGoal = true;
            _searchGoal = goal;
            return true;
        }

        /// <summary>
        /// Succeeds only if InterceptRoute accepts the route. The cut is left Running while a door
        /// is busy and is marked Failed at once otherwise. SearchCutEnded later turns Running into
        /// Retry or Failed.
        /// </summary>
        private bool CutTowardSearch(SearchWalk kind, Vector3 goal, float radius, double until,
            NavMeshPathStatus route, bool walking, double clipNow) {
            if (!InterceptRoute(route, goal, "search", walking, clipNow)) return false;
            AimSearchWalk(kind, goal, radius, until);
            _searchCut = DoorBusy ? SearchCut.Running : SearchCut.Failed;
            return true;
        }

        /// <summary>
        /// Only a Running cut changes. A cut already marked Failed when it started stays Failed, so
        /// StepRanked will not resume it.
        /// </summary>
        private void SearchCutEnded(bool cut) {
            if (_searchCut == SearchCut.Running) _searchCut = cut ? SearchCut.Retry : SearchCut.Failed;
        }

        private Type05Point StepOrigin() {
            if (!_searchHasGoal) return _hunt.SearchPoint;
            return ToPoint(_searchGoal);
        }

        /// <summary>
        /// Carries out one watch step from the plan and returns false for any other step value, so
        /// the caller can go on to leads.
        /// </summary>
        private bool StepWatch(Type05WatchStep step, double clipNow) {
            double ruleNow = RuleNow;
            Type05Point watch = _plan.WatchPoint;
            Type05Point look = _plan.WatchLook;
            switch (step) {
                case Type05WatchStep.Walk:
                    LogWatch(ruleNow);
                    Vector3 watchPoint = ToVector(watch);
                    // A full path walks to the watch point within 0.762 until WatchUntil. If
                    // neither a path nor a cut is possible, the robot holds in place as a
                    // WatchHold instead.
                    NavMeshPathStatus status = RouteSearch(watchPoint);
                    if (status == NavMeshPathStatus.PathComplete) {
                        GoSearch(SearchWalk.Watch, watchPoint, 0.762f, _plan.WatchUntil, clipNow);
                        return true;
                    }
                    if (CutTowardSearch(SearchWalk.Watch, watchPoint, 0.762f,
                        _plan.WatchUntil, status, walking: false, clipNow)) return true;
                    AimSearchWalk(SearchWalk.Watch, watchPoint, 0f, _plan.WatchUntil);
                    FailedApproach("route none", ruleNow);
                    _searchAct = SearchAct.WatchHold;
                    StandForSense(clipNow);
                    return true;
                // Turn points the look at the watch look point and rotates the body toward it.
                // Hold writes the same look but stands without turning.
                case Type05WatchStep.Turn:
                    LogWatch(ruleNow);
                    _senseLook = ToVector(look);
                    _senseHasLook = true;
                    TurnToward(_senseLook);
                    TurnSearch(SearchAct.WatchTurn, clipNow);
                    return true;
                case Type05WatchStep.Hold:
                    _senseLook = ToVector(look);
                    _senseHasLook = true;
                    WriteLook(State);
                    _lastLookWrite = ruleNow;
                    _searchAct = SearchAct.WatchHold;
                    StandForSense(clipNow);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Logs the clear time and shows the flight direction from TryFlight, if one exists. With
        /// no flight direction it just stands.
        /// </summary>
        private void ShowClear(double clipNow) {
            double ruleNow = RuleNow;
            bool flight = _hunt.TryFlight(out float flightX, out float flightZ);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] search clear robot {NetworkObjectId} at {ruleNow:F3}: until {_hunt.ClearAt:F3}, flight {(flight ? FormattableString.Invariant($"({flightX:F2}, {flightZ:F2})") : "none")}"));
            if (!flight) {
                StandForSense(clipNow);
                return;
            }
            // The look point is pushed far out from the eye along the flight direction. The yaw
            // uses the same Atan2(x, z) convention, so a flight of (1, 0) gives 90 degrees.
            _senseLook = FlightLook(flightX, flightZ);
            _senseHasLook = true;
            WriteLook(State);
            _lastLookWrite = ruleNow;
            _wantedYaw = Mathf.Atan2(flightX, flightZ) * Mathf.Rad2Deg;
            _senseMove = SenseMove.Turn;
            ContinueTurn(clipNow);
        }

        /// <summary>
        /// Applies a new clue. The search stage is read before _hunt is updated, because the clue
        /// can change it.
        /// </summary>
        private void SearchClue(string source, int slot, bool hasClient, ulong clientId,
            Type05Point clue, double clipNow) {
            double ruleNow = RuleNow;
            double oldUntil = _hunt.Until;
            bool listen = _hunt.Stage == Type05SearchStage.Listen;
            // When the current inspect or routed walk should keep running, the clue is only kept,
            // and StepRanked takes it later through TakeKeptClue. Otherwise it replaces the search
            // point at once.
            bool keep = Type05Hearing.KeepsRunningSearch(
                Inspecting, RoutedSearchWalk, _world, ToPoint(transform.position), clue);
            bool accepted = keep ? _hunt.KeepClue(clue, ruleNow, _searchSeconds)
                : _hunt.SearchClue(clue, ruleNow, _searchSeconds);
            // Searching is set even when the clue is rejected.
            _senses.Searching = true;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] search clue robot {NetworkObjectId} at {ruleNow:F3} slot {slot} client {(hasClient ? clientId.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none")}: source {source}, accepted {Flag(accepted)}{(keep && accepted ? (Inspecting ? ", inspect kept (no route)" : ", walk kept (no route)") : "")}, point ({clue.X:F2}, {clue.Y:F2}, {clue.Z:F2}), until {oldUntil:F3} -> {_hunt.Until:F3}"));
            // An accepted clue during a search whose source is not Real promotes the order. When
            // no client is known, ulong.MaxValue stands for the missing client id.
            if (accepted && _searchSource != Type05SearchSource.Real)
                PromoteOrder(hasClient ? clientId : ulong.MaxValue, source, ruleNow);
            // Rejected or kept clues stop here. Only a replacing clue cancels the current action,
            // watch and goal, replans when tactics are on, and turns the look toward the new
            // point.
            if (!accepted || keep) return;
            CancelSearchAction("clue", clipNow, idle: true);
            _plan.CancelWatch();
            _searchHasGoal = false;
            if (_hunt.Tactics) PlanSearch(ruleNow);
            if (listen) LogListen("end", source == "sight" ? "sight" : "clue", ruleNow);
            LookAtSearchPoint(ruleNow);
            RedirectSearch(clipNow);
        }

        /// <summary>
        /// Moves the robot toward the updated search point without waiting for the next step. A
        /// dropped walk or an existing sense stand is left alone.
        /// </summary>
        private void RedirectSearch(double clipNow) {
            if (_walkDropped != SenseNext.None || _step == MotionStep.SenseStand) return;
            if (_senseMove == SenseMove.Search) {
                // While settling or holding, the change is only flagged in _clueMoved for later
                // handling.
                if (_step == MotionStep.Settle || _step == MotionStep.Hold) {
                    _clueMoved = true;
                    return;
                }
                // A walk in progress is rerouted in place as Travel. The corner tracking and the
                // approach deadline are reset for the new path, and the deadline is based on the
                // distance to _stop at the walk speed.
                if (_step == MotionStep.Walk) {
                    Vector3 p = ToVector(_hunt.SearchPoint);
                    AimSearchWalk(SearchWalk.Travel, p, Type05BodyTuning.Metres(39.37008f), double.NaN);
                    var status = RouteSearch(p);
                    if (status == NavMeshPathStatus.PathComplete
                        && agent.isOnNavMesh && agent.SetPath(_path)) {
                        double now = RuleNow;
                        _cornerCursor = 1;
                        _cornerFactor = 1f;
                        _cornerSampleAt = now;
                        _deadline = now + Type05Gait.ApproachDeadline(
                            Vector3.Distance(transform.position, _stop), _walkSpeed);
                        return;
                    }
                    if (CutTowardSearch(SearchWalk.Travel, p, Type05BodyTuning.Metres(39.37008f),
                        double.NaN, status, walking: true, clipNow)) return;
                    EndWalk("route none");
                    return;
                }
            }
            // Any other motion state stops and stands for the sense.
            StopForSense(SenseNext.Stand, "search clue", clipNow);
        }

        /// <summary>
        /// Ends the search. Only a deadline expiry of a Real search records a cold trail. The sense
        /// outcome is reported with slot -1, and the stop uses FreshStop.
        /// </summary>
        private void EndSearch(string reason, double clipNow) {
            if (reason == "deadline" && _searchSource == Type05SearchSource.Real)
                RecordColdTrail(RuleNow);
            EndSearchAction(reason, clipNow, idle: true);
            _senses.Outcome(-1, false, false);
            WriteSense(Type05ClipPlan.EndSense(State));
            LogSearchEnd(reason, "work", RuleNow);
            StopForSense(SenseNext.FreshStop, reason, clipNow);
        }

        /// <summary>
        /// Like CancelSearchAction, but also clears the plan, so no queued leads or watch survive.
        /// </summary>
        private void EndSearchAction(string reason, double clipNow, bool idle) {
            CancelSearchAction(reason, clipNow, idle);
            _plan.Clear();
            _searchHasGoal = false;
        }

        /// <summary>
        /// Cancels the current search action. Advancing _hunt.NextAction gives a new generation, so
        /// work started under the old one is no longer current.
        /// </summary>
        private void CancelSearchAction(string reason, double clipNow, bool idle) {
            _hunt.NextAction();
            // The scanner cue is stopped only if it was sent and its 3.003 second window has not
            // yet passed.
            if (_scanCueSent && clipNow < _scanCueStart + 3.003)
                StopCueGroupHost(Type05CueGroup.Scanner);
            // The interrupted inspect is logged before ResetSearchAction, because the reset clears
            // _searchAct and would hide it.
            if (Inspecting)
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] search inspect robot {NetworkObjectId} at {RuleNow:F3} interrupted ({reason})"));
            ResetSearchAction();
            Type05State state = State;
            // Only an idle cancel during the Inspecting phase clears the scan and restarts the
            // idle clip from the pose currently shown.
            if (!idle || state.Phase != Type05Phase.Inspecting) return;
            state = Type05ClipPlan.WithSearchScan(state, 0, 0f, 0d);
            ShownPose(in state, clipNow, out Type05Clip clip, out float offset);
            WritePhase(Type05ClipPlan.BeginIdle(state, clipNow, clip, offset));
        }

        private void ResetSearchAction() {
            _searchAct = SearchAct.None;
            _scanCueDue = false;
            _scanCueSent = false;
            _searchCut = SearchCut.None;
        }

        /// <summary>
        /// Inspect and FocusHold both count as inspecting.
        /// </summary>
        private bool Inspecting => _searchAct == SearchAct.Inspect || _searchAct == SearchAct.FocusHold;
        private bool RoutedSearchWalk => _senseMove == SenseMove.Search;

        /// <summary>
        /// The scan counts as active while its movie time is running or while it is still ahead.
        /// </summary>
        private bool ScanActive(double clipNow) {
            Type05State state = State;
            return Type05ScanPlan.MovieTime(in state, IsSpawned, clipNow, out _)
                || Type05ScanPlan.Ahead(in state, IsSpawned, clipNow);
        }

        private void LookAtSearchPoint(double ruleNow) {
            _senseLook = SearchLook(ToVector(_hunt.SearchPoint));
            _senseHasLook = true;
            WriteLook(State);
            _lastLookWrite = ruleNow;
        }

        /// <summary>
        /// Raises the floor point by Metres(40f), so the robot looks above the spot rather than at
        /// the ground.
        /// </summary>
        private static Vector3 SearchLook(Vector3 point) =>
            point + Vector3.up * Type05BodyTuning.Metres(40f);

        private Vector3 AheadLook() => SearchLook(transform.position +
            transform.forward * 2.54f);
        /// <summary>
        /// Projects the flight direction from the eye, scaled by Metres(120f).
        /// </summary>
        private Vector3 FlightLook(float x, float z) =>
            SightEye.position + new Vector3(x, 0f, z) * Type05BodyTuning.Metres(120f);

        /// <summary>
        /// Runs takes precedence, then the request, then the scan and search-lidar flags. For
        /// example, requested with scan on but search lidar off gives "search lidar off".
        /// </summary>
        private static string LidarReason(bool requested, bool runs, bool scan, bool searchLidar) {
            if (runs) return "runs";
            if (!requested) return "not requested";
            return scan ? (searchLidar ? "scan running" : "search lidar off") : "scan off";
        }

        private void LogInspect(SearchInspect kind, string clip, double start, double end,
            bool requested, bool allowed, string reason, double ruleNow) {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] search inspect robot {NetworkObjectId} at {ruleNow:F3} {InspectText(kind)} clip {clip} start {start:F3} end {end:F3} lidar requested {Flag(requested)} allowed {Flag(allowed)} ({reason})"));
        }

        private void LogLead(in Type05Lead lead, Type05LeadReject reject, float metres,
            double ruleNow) {
            Type05Point p = lead.Point;
            string action = reject == Type05LeadReject.None
                ? FormattableString.Invariant($"complete ({metres:F2} m)")
                : "rejected (" + RejectText(reject) + ")";
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] search lead robot {NetworkObjectId} at {ruleNow:F3} rank {lead.Rank} kind {KindText(lead.Kind)} score {lead.Score:F2} point ({p.X:F2}, {p.Y:F2}, {p.Z:F2}) route {action}"));
        }

        private void LogWatch(double ruleNow) {
            Type05Point p = _plan.WatchPoint;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] search watch robot {NetworkObjectId} at {ruleNow:F3} point ({p.X:F2}, {p.Y:F2}, {p.Z:F2}) until {_plan.WatchUntil:F3}"));
        }

        private void LogSearchEnd(string reason, string next, double ruleNow) {
            if (_hunt.Stage == Type05SearchStage.Listen) LogListen("end", reason, ruleNow);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] search end robot {NetworkObjectId} at {ruleNow:F3} ({reason}): point ({_hunt.SearchPoint.X:F2}, {_hunt.SearchPoint.Y:F2}, {_hunt.SearchPoint.Z:F2}), next {next}"));
        }

        private void LogListen(string what, string reason, double ruleNow) {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] search listen robot {NetworkObjectId} at {ruleNow:F3} {what} ({reason}): until {_hunt.ListenUntil:F3}"));
        }

        private static string InspectText(SearchInspect kind) => kind switch {
            SearchInspect.Focus => "focus", SearchInspect.Initial => "initial", _ => "lead"
        };

        private static string WalkText(SearchWalk kind) => kind switch {
            SearchWalk.Travel => "point", SearchWalk.Lead => "lead", SearchWalk.Fallback => "fallback", _ => "watch"
        };

        private static string KindText(Type05LeadKind kind) => kind switch {
            Type05LeadKind.Flank => "flank", Type05LeadKind.Intercept => "intercept",
            Type05LeadKind.Branch => "branch", Type05LeadKind.Prediction => "predict",
            Type05LeadKind.HidingArea => "hiding", Type05LeadKind.PropCover => "cover",
            Type05LeadKind.HidingSpot => "spot", _ => "adjacent"
        };

        private static string RejectText(Type05LeadReject reject) => reject switch {
            Type05LeadReject.NoSnap => "no snap", Type05LeadReject.NoRoute => "no route",
            Type05LeadReject.Duplicate => "duplicate", Type05LeadReject.Origin => "origin",
            Type05LeadReject.Penalty => "penalty", Type05LeadReject.Near => "too near",
            Type05LeadReject.NoFit => "no fit", _ => "none"
        };

        private Transform SightEye => eye != null ? eye : transform;

        /// <summary>
        /// The slot count comes from allPlayerScripts, or 0 without a StartOfRound.
        /// _selectionFactors is the same array as DistanceFactors, so values written into it are
        /// seen by _senses. The breaker is looked up only once, here.
        /// </summary>
        private void CreateSenses() {
            int slots = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts.Length : 0;
            _senses = new Type05SenseMind(slots);
            _senseTrace = new SenseTrace[slots];
            _selectionFactors = new float[slots];
            _senses.DistanceFactors = _selectionFactors;
            _hunt = new Type05HuntMind();
            _breaker = FindObjectOfType<BreakerBox>();
            _sensesSettings = Plugin.ModConfig.Senses;
            _senses.Settings = _sensesSettings;
        }

        /// <summary>
        /// Resets the action, plan, sight and hunt, and clears every trace. It rereads the settings
        /// and writes the head lamp on with the configured range and width.
        /// </summary>
        private void StartSenses() {
            _personality.ClearAction();
            _plan.Clear();
            ResetSearchAction();
            _searchHasGoal = false;
            _senses.ResetSight();
            _hunt.Clear();
            System.Array.Clear(_senseTrace, 0, _senseTrace.Length);
            _sensesSettings = Plugin.ModConfig.Senses;
            _senses.Settings = _sensesSettings;
            WriteSense(Type05ClipPlan.WithLamp(State, true,
                _sensesSettings.LampRange, _sensesSettings.LampBeamWidth));
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] sense start robot {NetworkObjectId} at {RuleNow:F3}: {_senses.Slots} slots, tick {_senses.CadenceSeconds:F2} s, breaker {(_breaker != null ? "found" : "none")}, lamp {_sensesSettings.LampRange:F2} m {_sensesSettings.LampBeamWidth:F1} deg"));
        }

        /// <summary>
        /// The hunt cancel is logged before the hunt is cleared. The minds are then nulled, and
        /// UpdateSenses returns early on a null _senses.
        /// </summary>
        private void OnNetworkDespawnSenses() {
            if (_hunt != null) { LogHuntCancel("despawn"); _hunt.Clear(); }
            _senses?.Clear();
            _senses = null;
            _senseTrace = null;
            _breaker = null;
            _hunt = null;
            _hearing?.Clear();
            _hearing = null;
        }

        /// <summary>
        /// Runs one sense update. Noises are handled before the null check, so the queue is drained
        /// or dropped even when no tick runs.
        /// </summary>
        private void UpdateSenses(double clipNow) {
            bool busy = DoorBusy;
            // A noise heard while a door is being worked on is dropped.
            if (busy) DropNoises(); else DrainNoises(clipNow);
            if (_senses == null || _handoverWake) return;
            // Verification advances only while no door is busy.
            if (_senses.Verifying && !busy)
                UpdateVerify(clipNow);
            double ruleNow = RuleNow;
            ApplyTemper(ruleNow);
            // BeginTick gates the tick on its cadence, so the rest runs only on tick frames.
            if (StartOfRound.Instance == null || !_senses.BeginTick(ruleNow)) return;
            // Settings are reread on every tick. The lamp is rewritten only when its range or
            // width differs, and Equals keeps NaN values from counting as a change on every tick.
            _sensesSettings = Plugin.ModConfig.Senses;
            _senses.Settings = _sensesSettings;
            Type05State headLamp = State;
            if (!headLamp.HeadLampRange.Equals(_sensesSettings.LampRange)
                || !headLamp.HeadLampBeamWidth.Equals(_sensesSettings.LampBeamWidth))
                WriteSense(Type05ClipPlan.WithLamp(headLamp, true,
                    _sensesSettings.LampRange, _sensesSettings.LampBeamWidth));
            Type05SlotChange changed = ReadPlayers(ruleNow);
            if (busy) {
                // Sight still runs while the robot works the door.
                WatchDuringDoorWork(ruleNow);
            } else if (State.SensePhase == Type05SensePhase.Hunting) {
                UpdateHunt(changed, ruleNow, clipNow);
                // An attack or handover started by the hunt returns before EndTick, so no cue is
                // taken on that tick.
                if (State.Phase == Type05Phase.Attacking || _handoverWake) return;
            } else if (State.SensePhase == Type05SensePhase.Searching) {
                UpdateSearch(ruleNow, clipNow);
            }
            Type05SensePhase current = State.SensePhase;
            // RecentHunt is fed true while verifying or hunting, or while searching from a Real
            // source.
            _senses.RecentHunt = _hunt.RecentHunt(
                current == Type05SensePhase.Verifying || current == Type05SensePhase.Hunting
                || (current == Type05SensePhase.Searching && _searchSource == Type05SearchSource.Real), ruleNow);
            FillSelectionFactors(ruleNow);
            Type05SenseCue cue = _senses.EndTick(out int slot, out bool fromLamp);
            LogSight(ruleNow);
            if (!busy) React(cue, slot, fromLamp, clipNow, ruleNow);
        }

        /// <summary>
        /// Updates every player slot up to the smaller of the player count and the slot count. It
        /// returns the change seen on the chased slot, or None.
        /// </summary>
        private Type05SlotChange ReadPlayers(double ruleNow) {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            Transform eye = SightEye;
            Vector3 robotFeet = transform.position;
            // Re-read each tick rather than latched at spawn: the rule can change mid-round,
            // and a breaker already off at spawn must still unblock a monster spawned with power on.
            bool powerOff = PowerOff();
            int count = Math.Min(players.Length, _senses.Slots);
            Type05SlotChange chase = Type05SlotChange.None;
            for (int i = 0; i < count; i++) {
                PlayerControllerB player = players[i];
                bool occupied = player != null;
                Type05SlotChange change = _senses.TrackPlayer(
                    i, occupied && player.isPlayerControlled, occupied && player.isPlayerDead,
                    occupied ? player.actualClientId : 0UL);
                // Any slot change wipes that slot's trace and hearing memory. Personality memory
                // is forgotten only on Left, Replaced or Arrived.
                if (change != Type05SlotChange.None) {
                    _senseTrace[i] = default;
                    _hearing?.Forget(i);
                    if (change == Type05SlotChange.Left || change == Type05SlotChange.Replaced
                        || change == Type05SlotChange.Arrived) _personality.Forget(i);
                    if (i == _senses.ChasedSlot) chase = change;
                    Plugin.Log.LogInfo(FormattableString.Invariant(
                        $"[Type05] sense forget robot {NetworkObjectId} at {ruleNow:F3} slot {i}: {change}"));
                }
                // Empty or non-targetable slots are marked NotTargetable without any sight work.
                _senseTrace[i].Read = occupied && CatchTargetable(i, player)
                    ? ReadPlayer(i, player, eye, robotFeet, powerOff, ruleNow)
                    : SightRead.NotTargetable;
            }
            return chase;
        }

        /// <summary>
        /// Builds and stores one sight sample for a slot. The centre point is halfway between the
        /// player's feet and camera.
        /// </summary>
        private SightRead ReadPlayer(int slot, PlayerControllerB player, Transform sightEye,
            Vector3 robotFeet, bool powerOff, double ruleNow) {
            Transform camera = player.gameplayCamera.transform;
            Vector3 cameraPosition = camera.position;
            Vector3 playerFeet = player.transform.position;
            Vector3 centre = .5f * (playerFeet + cameraPosition);
            // Speed is taken before the view test, but a failed view returns NonFinite first, so
            // NoPreviousPosition appears only for a finite view.
            bool haveSpeed = _senses.TrySpeed(slot, ToPoint(playerFeet), out float movedMetres);
            Vector3 eyePosition = sightEye.position;
            Vector3 look = sightEye.forward;
            Vector3 front = transform.forward;
            if (!Type05SightObservation.TryView(ToPoint(eyePosition), look.x, look.y, look.z,
                    front.x, front.y, front.z, ToPoint(centre),
                    slot == _senses.ChasedSlot, out Type05SightSample sample))
                return SightRead.NonFinite;
            if (!haveSpeed) return SightRead.NoPreviousPosition;
            // Warns once per robot, when it is inside and a camera is above InsideSightCeiling.
            if (!isOutside && cameraPosition.y > InsideSightCeiling && !_sightCeilingLogged) {
                _sightCeilingLogged = true;
                Plugin.Log.LogWarning(FormattableString.Invariant(
                    $"[Type05] sense robot {NetworkObjectId} at {ruleNow:F3} slot {slot}: the player's camera is at y {cameraPosition.y:F2}, above {InsideSightCeiling:F0}, where vanilla's sight sees nothing for an enemy inside"));
            }
            Type05SensesSettings settings = _sensesSettings;
            if (sample.Distance > settings.SightRange) return SightRead.BeyondRange;
            // The first cast passes the player's camera transform as the eye argument, and the
            // second uses the sight eye. The second runs only when the first is clear.
            bool viewHidden = !CheckLineOfSightForPosition(cameraPosition,
                SightCallWidth, int.MaxValue, -1f, camera);
            bool eyeClear = !viewHidden
                && CheckLineOfSightForPosition(cameraPosition, SightCallWidth, int.MaxValue, -1f, sightEye);
            bool lampOn = PlayerLightOn(player);
            // Counts as lamp-lit when the player has no light of their own and stands within the
            // lamp range and half the beam width. A width of 60 allows gaze up to 30 degrees.
            bool centreLamp = settings.SightLight && !lampOn
                && sample.Distance < settings.LampRange
                && sample.GazeAngle <= settings.LampBeamWidth / 2f;
            // The third cast, to the centre, runs only when the view is not hidden and either the
            // eye line is blocked or the lamp case applies.
            bool needCentre = !viewHidden && (!eyeClear || centreLamp);
            bool centreClear = needCentre
                && CheckLineOfSightForPosition(centre, SightCallWidth, int.MaxValue, -1f, sightEye);
            Type05SightObservation.SetLines(ref sample, viewHidden, eyeClear, centreClear);
            // Ambient light is sampled only when sight light is on, the player has no light, and
            // the power is on. Otherwise the block is normalised from 0 lux.
            bool wantBlock = settings.SightLight && !lampOn && !powerOff;
            int sampleCount = 0;
            int pixelCount = 0;
            float blockLux = wantBlock ? AmbientLux(centre, out sampleCount, out pixelCount) : 0f;
            float block = Type05AmbientLight.Normalize(blockLux);
            float lit = Type05LightRule.Lit(in settings, lampOn, block, powerOff, sample.Distance,
                sample.GazeAngle, sample.CentreLineClear);
            LogLight(slot, ruleNow, wantBlock, blockLux, sampleCount, pixelCount, block, powerOff,
                lampOn, in sample, needCentre, lit);
            // If any observation is not finite, the sample is not kept.
            if (!Type05SightObservation.TryFinish(ref sample, lit,
                    player.isCrouching, movedMetres)
                || !_senses.Observe(slot, in sample, ToPoint(playerFeet),
                    Vector3.Distance(robotFeet, playerFeet)))
                return SightRead.NonFinite;
            // The trace flags are written only for a sample that was kept.
            _senseTrace[slot].Hidden = viewHidden;
            _senseTrace[slot].CentreTested = needCentre;
            return SightRead.Read;
        }

        /// <summary>
        /// Power counts as off when it is off permanently or the breaker is off. A missing breaker
        /// counts as powered.
        /// </summary>
        private bool PowerOff() {
            RoundManager rm = RoundManager.Instance;
            return (rm != null && rm.powerOffPermanently)
                || (_breaker != null && !_breaker.isPowerOn);
        }

        private static bool PlayerLightOn(PlayerControllerB player) {
            // The explicit != null after the pattern match applies Unity's null check, which the
            // is pattern does not, so a destroyed flashlight does not count.
            if (player.currentlyHeldObjectServer is FlashlightItem held
                && held != null && held.isBeingUsed) return true;
            // A pocketed flashlight counts only while it is in use, pocketed, and held by this
            // same player.
            if (player.pocketedFlashlight is FlashlightItem pocketed
                && pocketed != null && pocketed.isBeingUsed
                && pocketed.isPocketed && pocketed.playerHeldBy == player) return true;
            // Any enabled helmet light counts. A null light array means no light.
            Light[] lights = player.allHelmetLights;
            if (lights == null) return false;
            for (int i = 0; i < lights.Length; i++)
                if (lights[i] != null && lights[i].enabled) return true;
            return false;
        }
    }
}
