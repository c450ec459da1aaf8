using GameNetcodeStuff;
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Video;
using ObnoTec.Shared;
using BrataVex.World;

namespace BrataVex
{
    // The spawned robot.
    public sealed partial class Type05AI : EnemyAI
    {
        // Close the approach. A walk dropped for a sense stop continues in
        // ContinueAfterStop; sense-started walks report their own arrival;
        // otherwise the robot starts work at the stop.
        private void FinishWalk(double clipNow)
        {
            // The flag is read and cleared before any branch runs, so a clue move seen during this
            // walk never carries over to the next arrival, whichever branch takes it.
            bool resettled = _clueMoved;
            _clueMoved = false;
            // A dropped walk wins over every sense move. StopForSense already chose what follows,
            // so the destination is not reported and no work starts here.
            if (_walkDropped != SenseNext.None)
            {
                SenseNext next = _walkDropped;
                _walkDropped = SenseNext.None;
                LogLeg(_walkEnd);
                ContinueAfterStop(next, clipNow);
                return;
            }
            if (_senseMove == SenseMove.Door)
            {
                LogLeg(_walkEnd);
                _senseMove = SenseMove.None;
                DoorWalkEnded(_walkEnd, clipNow);
                return;
            }
            if (_senseMove == SenseMove.Walk)
            {
                LogLeg(_walkEnd);
                _senseMove = SenseMove.None;
                _step = MotionStep.SenseStand; // held until the phrase ends
                StepInvestigation(clipNow, !resettled);
                return;
            }
            if (_senseMove == SenseMove.Hunt)
            {
                LogLeg(_walkEnd);
                _senseMove = SenseMove.None;
                _step = MotionStep.SenseStand; // held until the phrase ends
                HuntFromStand(clipNow, "leg end");
                return;
            }
            if (_senseMove == SenseMove.Search)
            {
                LogLeg(_walkEnd);
                _senseMove = SenseMove.None;
                _step = MotionStep.SenseStand; // held until the phrase ends
                // A stimulus during the walk moved the clue; the fresh clue
                // walk departs now instead of reporting this destination.
                if (resettled)
                {
                    StartSearchWalk(clipNow);
                }
                else
                {
                    SearchWalkEnded(_walkEnd, clipNow);
                }
                return;
            }
            // A non-null end reason means the walk stopped short. The stop counts as skipped, not
            // reached, and the robot heads for the next one without working.
            if (_walkEnd != null)
            {
                // The skip is recorded against the stop that was aimed at, not the position the
                // robot ended up at.
                _loop.Skip(ToPoint(_stop), RuleNow);
                LogLeg(_walkEnd);
                NextStop(clipNow);
                return;
            }
            // Only a walk that really arrived gets here. The stop is the body's actual position,
            // which the loop records and the distance log measures from.
            Vector3 stop = transform.position;
            _loop.Reached(ToPoint(stop));
            Type05Clip work = Type05ClipPlan.PickWork(_random);
            Type05State current = State;
            ShownPose(in current, clipNow, out Type05Clip poseClip, out float poseTime);
            WritePhase(Type05ClipPlan.BeginWorking(current, clipNow, work, poseClip, poseTime));
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] stop {_loop.Done}/{_loop.Target} at ({stop.x:F2}, {stop.y:F2}, {stop.z:F2}), {Vector3.Distance(_lastStop, stop):F2} m from the last, work {Type05ClipPlan.StateName(work)}"));
            _lastStop = stop;
            LogLeg(null);
            // Withdrawal is told about the arrival before the step changes to Work.
            if (_withdrawLeg)
            {
                WithdrawalArrived(stop);
            }
            // Work is set last, so nothing called above can observe the robot as already working.
            _step = MotionStep.Work;
        }

        // A work clip ends at its clip boundary; then the next stop begins,
        // with a new loop once the last one is complete.
        private void UpdateWork(double clipNow)
        {
            Type05State state = State;
            // Finish is the clip's boundary. Example: a start of 10.0 s and a clip length of 2.5 s
            // give 12.5 s.
            double finish = state.ClipStartTime + Plugin.ClipLengths[state.Clip];
            if (clipNow < finish)
            {
                return;
            }
            if (_loop.Complete)
            {
                // When the handover is scheduled, the loop is not restarted here.
                if (ScheduleWorkHandover(finish))
                {
                    return;
                }
                BeginLoop();
            }
            // The next stop starts at the boundary, not at clipNow. This keeps a late frame from
            // shifting the schedule that every peer derives from the snapshot.
            NextStop(finish);
        }

        private void StopAgent()
        {
            // Speed and rotation are set even when the agent is off the navmesh, where the path
            // calls below cannot run.
            agent.speed = 0f;
            // Rotation is set by the script, not by the agent.
            agent.updateRotation = false;
            if (!agent.isOnNavMesh)
            {
                return;
            }
            if (SenseHoldsPath)
            {
                // Hunt and search hold the agent through the shared stun helper.
                EnemyStun.HoldAgent(this);
                return;
            }
            // The agent is stopped, its velocity zeroed and its path dropped, so it cannot drift
            // for a frame after the stop.
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
            agent.ResetPath();
        }

        private bool SenseHoldsPath => State.SensePhase == Type05SensePhase.Hunting || State.SensePhase == Type05SensePhase.Searching;

        private void EnterIdle(double start)
        {
            Type05State state = State;
            // An idle robot is left alone, so its idle clip does not restart and no extra snapshot
            // write is made.
            if (state.Phase == Type05Phase.Idle)
            {
                return;
            }
            ShownPose(in state, start, out Type05Clip clip, out float time);
            WritePhase(Type05ClipPlan.BeginIdle(state, start, clip, time));
        }

        // Drops a held look target.
        private void ClearLook()
        {
            Type05State state = State;
            if (state.HasLookTarget)
            {
                // The write happens only when a target is held, so clearing an empty look costs
                // nothing.
                WriteLook(Type05ClipPlan.WithLook(state, false, 0f, 0f, 0f));
            }
        }

        // --- Sensing (pure machine owns the rules; this class owns motion) ---

        // A stimulus stops the current motion: a walk or its settle records
        // what comes next for its own arrival; anything else continues at once.
        private void StopForSense(SenseNext next, string reason, double clipNow)
        {
            switch (_step)
            {
                case MotionStep.Walk:
                    EndWalk(reason);
                    _walkDropped = next;
                    break;
                case MotionStep.Settle:
                case MotionStep.Hold:
                    // ??= keeps the first reason. A settle or hold that was already ended keeps
                    // its original cause.
                    _walkEnd ??= reason;
                    // The next action waits for FinishWalk, so the settle or hold completes before
                    // the sense reaction starts.
                    _walkDropped = next;
                    break;
                case MotionStep.Turn:
                case MotionStep.SmoothTurn:
                    // A turn is frozen where it stands before continuing, so the body does not
                    // snap to the turn's target yaw.
                    StopTurn(clipNow);
                    ContinueAfterStop(next, clipNow);
                    break;
                default:
                    ContinueAfterStop(next, clipNow);
                    break;
            }
        }

        // Damage: stop whatever motion is running, close the leg, and put the
        // body to sleep.
        private void AbortStep(double clipNow)
        {
            switch (_step)
            {
                case MotionStep.Turn:
                case MotionStep.SmoothTurn:
                    StopTurn(clipNow);
                    break;
                case MotionStep.Walk:
                case MotionStep.Settle:
                case MotionStep.Hold:
                    // A held leg already has its end.
                    if (_step != MotionStep.Hold)
                    {
                        _leg.End = RuleNow;
                    }
                    LogLeg("damage");
                    // The body stopped at an unplanned place, so the position is pushed at once
                    // instead of waiting for the threshold.
                    ForceTransformSend();
                    break;
            }
            // All pending walk and sense continuations are dropped, so no arrival can restart
            // motion while the robot is asleep.
            _walkDropped = SenseNext.None;
            _senseMove = SenseMove.None;
            _walkEnd = null;
            _clueMoved = false;
            StopAgent();
            _step = MotionStep.Asleep;
            // Any ambush ends with the damage, and its hold flag is cleared after that.
            EndAmbush("damage", RuleNow);
            _ambushHolding = false;
        }

        private void StopTurn(double clipNow)
        {
            if (_step == MotionStep.Turn)
            {
                // Freeze exactly where the body is this frame.
                Type05State state = State;
                // The clamp covers clipNow falling before the clip start, which would otherwise
                // sample a negative clip time.
                float clipTime = (float)Math.Max(0d, clipNow - state.ClipStartTime);
                float yaw = Type05TurnPlan.YawAt(state.TurnYaw, state.TurnStep, clipTime, Plugin.ClipLengths[state.Clip]);
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
            ForceTransformSend();
            CloseTurn();
        }

        // After a stop: a busy door continues first; then stand, hunt, or the
        // next stop of the loop.
        private void ContinueAfterStop(SenseNext next, double clipNow)
        {
            // The sense move is cleared first, so the branches below start from no pending sense
            // walk.
            _senseMove = SenseMove.None;
            // A door in progress finishes before any sense reaction or loop step.
            if (DoorBusy)
            {
                DoorContinue(clipNow);
                return;
            }
            if (next == SenseNext.Stand)
            {
                StandForSense(clipNow);
                return;
            }
            if (next == SenseNext.Hunt)
            {
                HuntFromStand(clipNow, "hunt begin");
                return;
            }
            // A finished loop is renewed before NextStop picks from it.
            if (_loop.Complete)
            {
                BeginLoop();
            }
            NextStop(clipNow);
        }

        // Stops the agent and stands idle for the sense beat.
        private void StandForSense(double start)
        {
            StopAgent();
            EnterIdle(start);
            _step = MotionStep.SenseStand;
        }

        // The clip and clip-local time shown right now.
        private void ShownPose(in Type05State state, double start, out Type05Clip clip, out float time)
        {
            Type05ClipPlan.Pose(in state, start, _walkPhase, Plugin.ClipLengths, out clip, out time);
        }

        // Rewrites a walk's anchor (at most every 0.25 s) only when the
        // prediction from the synced anchor has drifted from the shown phase.
        private void UpdateWalkAnchor()
        {
            Type05State state = State;
            // The anchor is only rewritten for the leg currently shown, and at most once per 0.25
            // s. This caps the write rate of the synced state.
            if (state.Phase != Type05Phase.Walking || state.Clip != _shownLegClip || state.ClipStartTime != _shownLegStart || RuleNow - _lastAnchorWrite < 0.25d)
            {
                return;
            }
            // Chase-start clips predict locally. All other clips use the shared, global phase.
            float predicted = Type05WalkPhase.Predict(state.WalkPhase, state.WalkAnchorTime, state.WalkRate, _walkPhaseTime, !Type05ClipPlan.IsChaseStart((Type05Clip)state.Clip));
            if (!Type05WalkPhase.AnchorStale(_walkPhase, predicted))
            {
                return;
            }
            // The rate is in strides per second. Example: 1.5 m/s planar at a time scale of 1 over
            // a 0.75 m stride gives 2.0.
            float rate = Planar(agent.velocity) * Time.timeScale / Plugin.WalkStrides[state.Clip];
            WriteAnchor(Type05ClipPlan.Reanchor(state, _walkPhaseTime, _walkPhase, rate));
            _lastAnchorWrite = RuleNow;
        }

        // Sends the position now and makes the next yaw check send too.
        private void ForceTransformSend()
        {
            // The threshold is zeroed for a single call so the send cannot be skipped as too
            // small, and it is restored right after.
            float threshold = updatePositionThreshold;
            updatePositionThreshold = 0f;
            SyncPositionToClients();
            updatePositionThreshold = threshold;
            // Offsetting the remembered yaw by 180 degrees makes vanilla's next yaw comparison see
            // a change and send. The flag stops HoldTurnYaw from overwriting this offset.
            VanillaPreviousYaw(this) = transform.eulerAngles.y + 180f;
            _yawSendForced = true;
        }

        // Snapshot writes, counted per kind for the leg line.
        private void WritePhase(Type05State state)
        {
            WriteState(state);
            _leg.PhaseWrites++;
        }

        private void WriteAnchor(Type05State state)
        {
            WriteState(state);
            _leg.AnchorWrites++;
        }

        private void WriteLook(Type05State state)
        {
            WriteState(state);
            _leg.LookWrites++;
        }

        private void WriteSense(Type05State state)
        {
            WriteState(state);
            _leg.SenseWrites++;
        }

        // --- Trace calipers (decisions never read trace state) ---

        private void OpenTurn(float yaw, bool clip)
        {
            if (!_turn.Open)
            {
                // A trace opens only once per turn. Later clip or smooth segments add to the same
                // trace.
                _turn = new TurnTrace { Open = true, Sense = _senseMove != SenseMove.None, StartYaw = yaw };
            }
            _turn.WantedYaw = _wantedYaw;
            // Clip segments are counted. One smooth segment is enough to mark the turn as mixed or
            // smooth.
            if (clip)
            {
                _turn.Clips++;
            }
            else
            {
                _turn.Smooth = true;
            }
        }

        private void CloseTurn()
        {
            if (!_turn.Open)
            {
                return;
            }
            // A turn still waiting on messages is logged before it is replaced, so no turn goes
            // unreported.
            if (_closingTurn.Open)
            {
                LogTurn(); // an unobserved turn still logs
            }
            _turn.EndYaw = transform.eulerAngles.y;
            _closingTurn = _turn;
            _turn = default;
        }

        // Counts a rotation message against the turn it belongs to.
        private void CountRotationMessage()
        {
            // Messages count against the turn that is closing first, since they arrive after its
            // close.
            if (_closingTurn.Open)
            {
                _closingTurn.Messages++;
            }
            else if (_turn.Open)
            {
                _turn.Messages++;
            }
        }

        // One line per closed turn.
        private void LogTurn()
        {
            TurnTrace trace = _closingTurn;
            _closingTurn = default;
            // Zero clips means smooth only. Clips plus a smooth segment gives "clip+smooth".
            string style = trace.Clips == 0 ? "smooth" : trace.Smooth ? "clip+smooth" : "clip";
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] turn done {(trace.Sense ? "sense" : "work")} {style} ({trace.Clips} clips) from yaw {trace.StartYaw:F1} to {trace.EndYaw:F1} (wanted {trace.WantedYaw:F1}): rotation messages {trace.Messages}, snapshot writes {trace.Writes}"));
        }

        // --- Walking ---

        private void TrackLeg(double ruleNow, Vector3 position, float speed)
        {
            _leg.Distance += Planar(position - _leg.LastPosition);
            _leg.LastPosition = position;
            _leg.OffMeshLink |= agent.isOnOffMeshLink;
            _leg.MaxSpeed = Mathf.Max(_leg.MaxSpeed, speed);
            // A corner factor below 1 means the agent is slowing for a corner, and only those
            // frames set the corner minimum.
            if (_cornerFactor < 1f)
            {
                _leg.CornerMinSpeed = Mathf.Min(_leg.CornerMinSpeed, speed);
            }
            // Seconds from the walk start to the first full-speed frame.
            if (_leg.FullSpeedSeconds < 0f && speed >= FullSpeedShare * _walkSpeed)
            {
                _leg.FullSpeedSeconds = (float)(ruleNow - _leg.WalkStart);
            }
            // The nearest body is updated only when this frame comes closer than any earlier one.
            if (BrataVex.World.Type05Body.TryNearestPlanar(position, out int body, out float distance)
                && distance < _leg.NearestDistance)
            {
                _leg.NearestBody = body;
                _leg.NearestDistance = distance;
            }
        }

        // The leg line: what the walk did and what it cost; skipped legs say
        // why.
        private void LogLeg(string skipped)
        {
            // moved is the walking time. held is the time from the walk's end until this log.
            float moved = (float)(_leg.End - _leg.Start);
            float held = (float)(RuleNow - _leg.End);
            int writes = _leg.PhaseWrites + _leg.AnchorWrites + _leg.LookWrites + _leg.SenseWrites;
            // Example: 4.0 s moving plus 1.0 s held with 10 writes gives 2.00 writes per second.
            float perSecond = moved + held;
            float stride = Plugin.WalkStrides[(int)_legClip];
            string brake = skipped != null ? " skipped (" + skipped + ")" : string.Empty;
            // Infinity means no corner frame was seen, and it prints as "-".
            string corner = float.IsInfinity(_leg.CornerMinSpeed) ? "-" : _leg.CornerMinSpeed.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            string accel = _leg.FullSpeedSeconds < 0f ? "-" : _leg.FullSpeedSeconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            string domain = _leg.NearestBody != -1 ? FormattableString.Invariant($"{_leg.NearestBody} {_leg.NearestDistance:F2} m") : "none";
            // With no elapsed time, the rate is 0 instead of a division by zero.
            float writeRate = perSecond > 0f ? writes / perSecond : 0f;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] leg {_leg.Number} to stop {_leg.Stop}/{_leg.Target}{brake}: {_leg.Distance:F2} m in {moved:F2} s, held {held:F2} s, speed {_leg.MaxSpeed:F2}/{corner} m/s, 0 to full speed in {accel} s, clip {Type05ClipPlan.StateName(_legClip)} stride {stride:F3} m, playback x{(_leg.MaxSpeed / stride) * Plugin.ClipLengths[(int)_legClip]:F2}, writes {writes} ({writeRate:F2}/s: anchor {_leg.AnchorWrites}, look {_leg.LookWrites}), nearest dormant body {domain}, link {(_leg.OffMeshLink ? "true" : "false")}"));
        }

        // --- Personality (server authority; clients receive the result) ---

        private void OnNetworkSpawnPersonality()
        {
            // Only the server keeps personality and memory. Clients receive only the result.
            if (!IsServer || _declined)
            {
                return;
            }
            _personality = new Type05Personality();
            _memory = new Type05SearchMemory();
        }

        // Server despawn: clear the plan, the search action and the per-enemy
        // memories.
        private void OnNetworkDespawnPersonality()
        {
            // Each owner clears before its reference is dropped, so no per-enemy data outlives the
            // robot.
            _plan?.Clear();
            ResetSearchAction();
            _searchHasGoal = false;
            _plan = null;
            _world = null;
            _personality?.Clear();
            _memory?.Clear();
            _personality = null;
            _memory = null;
            _selectionFactors = null;
        }

        private static bool PersonalityPart(bool part) =>
            part && Plugin.ModConfig.Personality.Value && Plugin.ModConfig.SearchTactics.Value;

        // Zero unless personality, search tactics and the damage part are on.
        private float Temper()
        {
            if (!PersonalityPart(Plugin.ModConfig.PersonalityDamage.Value))
            {
                return 0f;
            }
            return Type05Personality.Temper(State.ReactorHealth, _reactorMax);
        }

        // Temper sets the sense cadence and sight threshold; a change is
        // logged once.
        private void ApplyTemper(double ruleNow)
        {
            float temper = Temper();
            _senses.CadenceSeconds = Type05Personality.CadenceSeconds(temper);
            _senses.SightThreshold = Type05Personality.SightThreshold(1f, temper);
            // The cadence and threshold are applied every call, but the log line is written only
            // when temper changes.
            if (temper == _loggedTemper)
            {
                return;
            }
            _loggedTemper = temper;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] personality temper robot {NetworkObjectId} at {ruleNow:F3} reactor {State.ReactorHealth:F2}/{_reactorMax:F2} temper {temper:F2} cadence {_senses.CadenceSeconds:F3} threshold {_senses.SightThreshold:F2}"));
        }

        // Per-slot selection factors from recognition, or 1 when recognition
        // is off.
        private void FillSelectionFactors(double ruleNow)
        {
            bool recognition = PersonalityPart(Plugin.ModConfig.PersonalityRecognition.Value);
            for (int i = 0; i < _selectionFactors.Length; i++)
            {
                // The slot count comes from _selectionFactors. A factor of 1 leaves target
                // selection unweighted.
                _selectionFactors[i] = recognition ? _personality.SelectionFactor(i, _senses.ClientId(i), ruleNow) : 1f;
            }
        }

        // A visible hunt sample counts as a real sighting.
        private void HuntSighting(int slot, double ruleNow)
        {
            Type05SightSample sample = _senses.Sample(slot);
            // A hunt sample counts only when it passes the same sight test as normal sensing.
            if (Type05Sight.Visible(in sample, in _sensesSettings))
            {
                ActualSighting(slot, _senses.ClientId(slot), _senses.Feet(slot), ruleNow);
            }
        }

        // Side effects of a real sighting: the director stimulus, search
        // memory, personality learning and, on recognition, a cue and a log
        // line. Callers establish sight.
        private void ActualSighting(int slot, ulong clientId, Type05Point feet, double ruleNow)
        {
            DirectorStimulus(ruleNow);
            Type05Config config = Plugin.ModConfig;
            if (config.SearchTactics.Value)
            {
                SightMemory(slot, clientId, feet, ruleNow);
            }
            if (PersonalityPart(config.PersonalityLearning.Value))
            {
                _personality.Watch(slot, clientId, feet, ruleNow);
            }
            if (!PersonalityPart(config.PersonalityRecognition.Value))
            {
                return;
            }
            bool wasRecognized = _personality.Recognized(slot, clientId, ruleNow);
            // The method stops here when the sighting does not count, or when the target was
            // already recognized and this sighting adds nothing new.
            if (!_personality.Sighted(slot, clientId, ruleNow, out bool newlyRecognized) || (wasRecognized && !newlyRecognized))
            {
                return;
            }
            // The cue plays only on first recognition. A refresh is logged without sound.
            if (newlyRecognized)
            {
                PlayCueHost(LookingCue, PersonalityLookVolume, 1f, Type05CueGroup.Personality, Type05FootSide.None);
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] personality recognition robot {NetworkObjectId} at {ruleNow:F3} slot {slot} client {clientId} until {_personality.RecognizedUntil:F3} factor {Type05Personality.ChaseFactor(Temper(), true):F2} cue {Flag(newlyRecognized)}"));
        }

        // Sight enters the search memory as an observation and as a sighting
        // with the target's crouch.
        private void SightMemory(int slot, ulong clientId, Type05Point feet, double ruleNow)
        {
            Type05Config config = Plugin.ModConfig;
            if (config.InvestigationMemory.Value)
            {
                _memory.Observe(_world, feet, Type05Certainty.Sight, 0f, false, ruleNow);
            }
            _memory.Sighted(_world, slot, clientId, feet, StartOfRound.Instance.allPlayerScripts[slot].isCrouching, config.HidingMemory.Value, ruleNow);
            // An observation stamped with this exact time was made by this call, so it is logged
            // once.
            if (_memory.HasObservation && _memory.ObservationTime == ruleNow)
            {
                LogObservation(slot, clientId, ruleNow);
            }
        }

        // --- Hit reaction ---

        // A landed hit: recognition records the hitter's impact; a heard hit
        // becomes a noise clue along the hitter's aim.
        private void HitNotice(
            GameNetcodeStuff.PlayerControllerB hitter,
            int hitID,
            bool depletes
        )
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }
            double ruleNow = RuleNow;
            // The slot bound check keeps hitterSlot usable as an index into allPlayerScripts.
            bool hitterValid = hitter != null && hitter.isPlayerControlled && !hitter.isPlayerDead && hitter.playerClientId < (ulong)round.allPlayerScripts.Length;
            int hitterSlot = hitterValid ? (int)hitter.playerClientId : -1;
            // An invalid hitter reports slot -1 and client 0.
            ulong hitterClient = (ulong)(hitterValid ? hitter.actualClientId : 0);
            if (hitterValid && PersonalityPart(Plugin.ModConfig.PersonalityRecognition.Value))
            {
                int attacks = _personality.Impact(hitterSlot, hitterClient, ruleNow);
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] personality impact robot {NetworkObjectId} at {ruleNow:F3} slot {hitterSlot} client {hitterClient} attacks {attacks}"));
            }
            // A hitter the robot just saw gives no hearing clue, because sight already places
            // them.
            bool linkedSeen = hitterValid && LastSaw(hitterSlot, hitterClient);
            Type05HitEvidence hitEvidence = Type05Hearing.HitEvidence(depletes, linkedSeen);
            string clue = hitEvidence switch
            {
                Type05HitEvidence.Seen => "none (seen)",
                Type05HitEvidence.None => "none (depletes)",
                _ => "none (not hearing)",
            };
            if (hitEvidence == Type05HitEvidence.Heard && Type05DamageRules.Hears(State.Phase))
            {
                // Without a valid hitter or camera the aim is zero, and the clue rests on the
                // robot's position alone.
                Vector3 aim = hitterValid && hitter.gameplayCamera != null
                    ? hitter.gameplayCamera.transform.forward
                    : Vector3.zero;
                Type05Point heard = Type05Hearing.HitClue(
                    ToPoint(transform.position),
                    aim.x,
                    aim.z
                );
                Type05Noise noise = Type05NoiseTable.Describe(
                    Type05NoiseSource.Hit,
                    hitterSlot,
                    heard,
                    false,
                    false
                );
                // A valid hit noise is tagged with the hitter's client.
                Type05Noise admitted = hitterValid ? noise.FromClient(hitterClient) : noise;
                Admit(round, in admitted, 0ul);
                clue = FormattableString.Invariant($"({heard.X:F2}, {heard.Y:F2}, {heard.Z:F2})");
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] sense hit robot {NetworkObjectId} at {ruleNow:F3} slot {hitterSlot} client {hitterClient} hitID {hitID} visible {Flag(linkedSeen)} clue {clue}"));
        }

        // --- Presentation ---

        // Animator state hashes, in Type05Clip order.
        private static int[] ClipStateHashes()
        {
            // The size 39 must cover every Type05Clip value, because the array is indexed by the
            // clip.
            int[] hashes = new int[39];
            for (int i = 0; i < hashes.Length; i++)
            {
                hashes[i] = Animator.StringToHash(Type05ClipPlan.StateName((Type05Clip)i));
            }
            return hashes;
        }

        internal static Type05Point ToPoint(Vector3 position) => new Type05Point(position.x, position.y, position.z);

        private static Vector3 ToVector(Type05Point point) => new Vector3(point.X, point.Y, point.Z);

        private static float Planar(Vector3 vector) => Mathf.Sqrt((vector.x * vector.x) + (vector.z * vector.z));

        // Freezes the animator and finds the head bone.
        private void StartPresentation()
        {
            if (creatureAnimator != null)
            {
                // The animator stays frozen. PoseAnimator sets every frame's pose explicitly.
                creatureAnimator.speed = 0f;
            }
            _headBone = Plugin.FindChildRecursive(transform, "bone_head");
            ResetPresentation();
        }

        // A new round begins at the flat pose with no walk history.
        internal void ResetPresentation()
        {
            _lastPosition = transform.position;
            _lastYaw = transform.eulerAngles.y;
            _walkPhase = 0f;
            _walkPhaseTime = 0d;
            _shownLegClip = -1;
            _shownLegStart = 0d;
            _walkExit = default;
            _lookWeight = 0f;
            _lookTrack = default;
        }

        // Attaches the plasma torch to the right palm, scaled against the
        // visual root, hidden until welding.
        private void OnNetworkSpawnTorch()
        {
            GameObject prefab = Plugin.PlasmaTorchPrefab;
            Transform palm = prefab != null ? Plugin.FindChildRecursive(transform, "bone_arm_palm_r") : null;
            if (palm == null)
            {
                return;
            }
            Transform visual = transform.Find("VisualRoot");
            Vector3 enemyScale = visual != null ? visual.lossyScale : Vector3.one;
            Vector3 palmScale = palm.lossyScale;
            Vector3 localScale = prefab.transform.localScale;
            _torch = UnityEngine.Object.Instantiate(prefab, palm, false);
            _torch.name = "Type05PlasmaTorch";
            Transform torch = _torch.transform;
            torch.localPosition = Vector3.zero;
            torch.localRotation = Quaternion.identity;
            // The palm's world scale is divided out and the body's visual scale is multiplied in.
            // Example: prefab scale 1, visual 2 and palm 0.5 give a local 4, which is 2 in world
            // space.
            torch.localScale = new Vector3(
                localScale.x * enemyScale.x / palmScale.x,
                localScale.y * enemyScale.y / palmScale.y,
                localScale.z * enemyScale.z / palmScale.z);
            _torch.SetActive(false);
        }

        // The torch shows while welding.
        private void ApplyTorch(in Type05State state)
        {
            bool welding = state.Phase == Type05Phase.Welding;
            // SetActive is called only when the state changes.
            if (_torch != null && _torch.activeSelf != welding)
            {
                _torch.SetActive(welding);
            }
        }

        private void OnNetworkDespawnTorch()
        {
            if (_torch != null)
            {
                UnityEngine.Object.Destroy(_torch);
            }
            _torch = null;
        }

        // --- Default clip state machine integration ---

        private void UpdatePresentation()
        {
            Type05State state = State;
            double now = ServerNow;
            if (state.Phase == Type05Phase.Turning)
            {
                HoldTurnYaw(in state, now);
            }
            Vector3 position = transform.position;
            float yaw = transform.eulerAngles.y;
            float moved = Planar(position - _lastPosition);
            float turned = Mathf.DeltaAngle(_lastYaw, yaw);
            _lastPosition = position;
            _lastYaw = yaw;
            // Leaving a shown leg keeps its exit for the blend out.
            if (_shownLegClip != -1
                && (state.Phase != Type05Phase.Walking || state.Clip != _shownLegClip || state.ClipStartTime != _shownLegStart))
            {
                _walkExit = new Type05WalkExit(state.ClipStartTime, _shownLegClip, _walkPhase);
                _shownLegClip = -1;
            }
            if (state.Phase == Type05Phase.Walking)
            {
                AdvanceWalkPhase(in state, now, moved, turned);
            }
            PoseAnimator(in state, now);
        }

        // While turning, every peer holds the clip's yaw from the snapshot and
        // feeds it to vanilla's yaw sync.
        private void HoldTurnYaw(in Type05State state, double now)
        {
            float clipTime = (float)Math.Max(0d, now - state.ClipStartTime);
            float yaw = Type05TurnPlan.YawAt(state.TurnYaw, state.TurnStep, clipTime, Plugin.ClipLengths[state.Clip]);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            VanillaTargetYaw(this) = yaw;
            // Only the owner feeds its previous yaw, so vanilla sees no change and does not resend
            // every turning frame. A forced send keeps its offset.
            if (IsOwner && !_yawSendForced)
            {
                VanillaPreviousYaw(this) = yaw;
            }
        }

        // A new leg takes its phase from the synced anchor; later frames
        // advance it from the body's observed travel.
        private void AdvanceWalkPhase(in Type05State state, double now, float moved, float turned)
        {
            bool global = !Type05ClipPlan.IsChaseStart((Type05Clip)state.Clip);
            // A new clip or start marks a new leg, which is seeded from the synced anchor so all
            // peers begin in phase.
            if (state.Clip != _shownLegClip || state.ClipStartTime != _shownLegStart)
            {
                _shownLegClip = state.Clip;
                _shownLegStart = state.ClipStartTime;
                _walkPhase = Type05WalkPhase.Predict(state.WalkPhase, state.WalkAnchorTime, state.WalkRate, now, global);
                BeginWalkAudio(in state, _walkPhase);
            }
            else
            {
                float estimatedRate = Type05WalkPhase.Step(moved, Plugin.WalkStrides[state.Clip], turned, Time.deltaTime, Plugin.ClipLengths[state.Clip]);
                float mixerPhase = Type05WalkPhase.Advance(_walkPhase, estimatedRate, global);
                // The walk audio advances with the phase.
                AdvanceWalkAudio(global ? estimatedRate : mixerPhase - _walkPhase);
                _walkPhase = mixerPhase;
            }
            _walkPhaseTime = now;
        }

        // The pose is sampled by script: the animator plays the sampled clip
        // (or the blend) at its exact time, updates once, and is frozen again.
        private void PoseAnimator(in Type05State state, double now)
        {
            if (creatureAnimator == null)
            {
                return;
            }
            Type05ClipSample sample = Type05ClipPlan.Sample(in state, now, _walkPhase, Plugin.ClipLengths, in _walkExit);
            // Speed is briefly 1 so Update(0f) evaluates the state without advancing time.
            creatureAnimator.speed = 1f;
            if (sample.Blending)
            {
                // The outgoing clip first, then the cross-fade to the incoming
                // one at its blend progress.
                creatureAnimator.PlayInFixedTime(ClipStates[(int)sample.From], 0, sample.FromTime);
                // The outgoing clip must be evaluated before the cross-fade, or the fade would
                // start from a stale pose.
                creatureAnimator.Update(0f);
                creatureAnimator.CrossFadeInFixedTime(ClipStates[(int)sample.To], sample.BlendSeconds, 0, sample.ToTime, sample.BlendProgress);
                creatureAnimator.Update(0f);
            }
            else
            {
                creatureAnimator.PlayInFixedTime(ClipStates[(int)sample.To], 0, sample.ToTime);
                creatureAnimator.Update(0f);
            }
            creatureAnimator.speed = 0f;
        }

        // --- Head tracking ---

        // Head look and scan run after the animator pose.
        private void LateUpdate()
        {
            LookAtTarget();
            UpdateScan();
        }

        // Rotates the head bone toward the held look target, weighted in and
        // out, on top of the animated pose.
        private void LookAtTarget()
        {
            if (_headBone == null || eye == null)
            {
                return;
            }
            Type05State state = State;
            bool wanted = state.HasLookTarget && Type05HeadLook.ClipAllowsLook((Type05Clip)state.Clip);
            _lookWeight = Type05HeadLook.StepWeight(_lookWeight, wanted, Time.deltaTime);
            // A weight of zero resets the track, so the next look starts from the current head
            // direction.
            if (_lookWeight <= 0f)
            {
                _lookTrack = default;
                return;
            }
            // The track retargets from where it currently points.
            double now = Time.timeAsDouble;
            Vector3 origin = eye.position;
            Vector3 forward = eye.forward;
            if (wanted)
            {
                // With no earlier track, the look starts from a point 5 m straight ahead of the
                // eye.
                Type05Point previous = _lookTrack.HasTarget ? _lookTrack.Point(now) : ToPoint(origin + forward * 5f);
                _lookTrack.Retarget(new Type05Point(state.LookX, state.LookY, state.LookZ), previous, now);
            }
            Vector3 toTarget = ToVector(_lookTrack.Point(now)) - origin;
            // Rotating about the axis perpendicular to both views swings the
            // head by the angle to the target.
            Vector3 axis = Vector3.Cross(forward, toTarget);
            // Nearly parallel views give a near-zero axis that cannot be normalized, so the head
            // is left as animated.
            if (axis.sqrMagnitude < MinLookAxis)
            {
                return;
            }
            float angle = Type05HeadLook.CorrectionAngle(Vector3.Angle(forward, toTarget), _lookWeight);
            _headBone.rotation = Quaternion.AngleAxis(angle, axis.normalized) * _headBone.rotation;
        }

        // --- Scanner ---

        // A spot light under the scanner with the scan texture as its cookie;
        // a missing movie or scanner is logged and adds nothing.
        private void OnNetworkSpawnScan()
        {
            VideoClip[] clips = ScanClips();
            for (int i = 0; i < clips.Length; i++)
            {
                // One missing movie stops the whole scanner setup.
                if (clips[i] == null)
                {
                    Type05State held = State;
                    Type05ScanKey key = Type05ScanPlan.Key(in held);
                    LogScanFailure(in key, "assets", "missing " + ScanMoviePaths[i]);
                    return;
                }
            }
            Transform scanner = Plugin.FindChildRecursive(transform, ScannerName);
            if (scanner == null)
            {
                Type05State held = State;
                Type05ScanKey key = Type05ScanPlan.Key(in held);
                LogScanFailure(in key, "attachment", "no scanner under the robot");
                return;
            }
            _scanTexture = new RenderTexture(ScanTextureSize, ScanTextureSize, 0, RenderTextureFormat.ARGB32)
            {
                name = "Type05ScanCookie",
                useMipMap = false,
                wrapMode = TextureWrapMode.Clamp,
            };
            _scanTexture.Create();
            GameObject lightObject = new GameObject("Type05ScanLight");
            lightObject.transform.SetParent(scanner, false);
            _scanLight = lightObject.AddComponent<Light>();
            _scanLight.type = LightType.Spot;
            _scanLight.shadows = LightShadows.Soft;
            // The light starts disabled, and UpdateScan is what turns it on.
            _scanLight.enabled = false;
            _scanLightData = lightObject.AddComponent<HDAdditionalLightData>();
            _scanLightData.spotLightShape = SpotLightShape.Pyramid;
            _scanLightData.aspectRatio = 1f;
            _scanLightData.enableSpotReflector = true;
            _scanLightData.EnableShadows(true);
            _scanLightData.shadowNearPlane = Type05ScanPlan.ShadowNearPlaneMetres;
            _scanLightData.volumetricDimmer = 0f;
            _scanLightData.SetCookie(_scanTexture);
            _scanner = scanner;
        }

        // Loads the scan movies once from the mod's asset bundle; a null entry
        // is a missing movie.
        private static VideoClip[] ScanClips()
        {
            // The cache is static and shared by every robot. Null entries stay cached too, so a
            // missing movie is not looked up again.
            if (_scanClips != null)
            {
                return _scanClips;
            }
            _scanClips = new VideoClip[2];
            for (int i = 0; i < _scanClips.Length; i++)
            {
                VideoClip clip = Plugin.ModAssets != null ? Plugin.ModAssets.LoadAsset<VideoClip>(ScanMoviePaths[i]) : null;
                _scanClips[i] = clip;
                if (clip != null)
                {
                    Plugin.Log.LogInfo(FormattableString.Invariant(
                        $"[Type05] scan assets movie {i + 1} name {clip.name} size {clip.width}x{clip.height} frames {clip.frameCount} fps {clip.frameRate:F6} length {clip.length:F6} audio tracks {clip.audioTrackCount}"));
                }
            }
            return _scanClips;
        }

    }
}
