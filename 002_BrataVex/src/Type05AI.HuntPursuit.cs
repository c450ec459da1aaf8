/*
 * Turns heard noises, player voices and sightings into the robot's investigation and pursuit
 * behaviour. A pending hearing goes through StartPendingNoise and BuildClue, which blur and snap
 * the heard position, and then through EnterNoise, which stops the robot or redirects a clue walk
 * already under way. UpdateVoice runs on every peer and checks the local speaker twice a second.
 * It reports to the server, where AcceptVoice feeds the director and the hearing state. BeginHunt
 * and Retarget set up the shared _hunt state, and UpdateHunt steps it once per rule tick through
 * sight, momentum and push until EndHunt hands over to a search. StartHuntLeg, RebuildHuntPath and
 * UpdateHuntLeg move the NavMesh agent, sharing _path, the corner cursor and _huntRetryAt.
 */
using DunGen;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Dissonance;
using ObnoTec.Shared;
using GameNetcodeStuff;
using Object = UnityEngine.Object;

namespace BrataVex
{
    public sealed partial class Type05AI
    {
        /// <summary>
        /// Gets the clue in three stages: Type05Hearing blurs the true position by range and
        /// settings using the robot's own _random, a blurred point is snapped onto the NavMesh, and
        /// ChooseClue picks between the true, raw and snapped points. Every stage is logged in one
        /// line.
        /// </summary>
        private Type05Point BuildClue(
            Type05Point position, float range, in Type05SensesSettings settings, double ruleNow)
        {
            // The out flag reports whether the heard point was offset. It decides whether a
            // NavMesh sample is taken at all.
            Type05Point raw = Type05Hearing.RawHeardPosition(
                ToPoint(transform.position), position, range, in settings,
                _random, out bool offset);
            bool hasNav = false;
            Type05Point navPoint = default;
            // The && short-circuits, so an unoffset clue never queries the NavMesh. The sample
            // radius is 96 body-metres and follows the agent's area mask, so the snapped point is
            // one this agent can stand on.
            if (offset && NavMesh.SamplePosition(
                ToVector(raw), out NavMeshHit hit, Type05BodyTuning.Metres(96f), agent.areaMask))
            {
                hasNav = true;
                navPoint = ToPoint(hit.position);
            }
            Type05Point clue = Type05Hearing.ChooseClue(position, offset, hasNav, navPoint);
            // Three log states: "not asked" when there was no offset, the snapped coordinates on a
            // hit, and "none" on a miss.
            string navText = !offset
                ? "not asked"
                : hasNav ? FormattableString.Invariant($"found ({navPoint.X:F2}, {navPoint.Y:F2}, {navPoint.Z:F2})") : "none";
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] sense noise clue robot {NetworkObjectId} at {ruleNow:F3}: true ({position.X:F2}, {position.Y:F2}, {position.Z:F2}), raw ({raw.X:F2}, {raw.Y:F2}, {raw.Z:F2}) offset {Flag(offset)}, navmesh {navText}, clue ({clue.X:F2}, {clue.Y:F2}, {clue.Z:F2})"));
            return clue;
        }

        private void EnterNoise(Type05ClueOffer offer, int slot, Type05Point clue, double clipNow, double ruleNow)
        {
            // The clue is presented before any motion change, so StopForSense and the redirect
            // both see the new _senses.Clue.
            PresentClue(offer, slot, clue, ruleNow);
            // A Started offer makes the robot stop and stand. Any other offer only redirects a
            // clue walk already under way, and RedirectClueWalk returns at once when no such walk
            // exists.
            if (offer == Type05ClueOffer.Started)
            {
                StopForSense(SenseNext.Stand, "noise", clipNow);
            }
            else
            {
                RedirectClueWalk(clipNow);
            }
        }

        // A clue heard while a clue walk is going: the robot walks on to the new
        // clue rather than standing for it.
        private void RedirectClueWalk(double clipNow)
        {
            // Only a live clue walk that has not already been dropped is redirected. Any other
            // motion is left as it is.
            if (_senseMove != SenseMove.Walk || _walkDropped != SenseNext.None)
            {
                return;
            }
            // While settling or holding, the path is not swapped. _clueMoved records the new clue
            // so the walk can head on to it once it ends.
            if (_step is MotionStep.Settle or MotionStep.Hold)
            {
                _clueMoved = true;
                LogRedirect("the walk ends first, then walks on to it");
                return;
            }
            // Only a complete route counts. A partial or invalid one falls back to
            // StepInvestigation below.
            bool route = RouteTo(ToVector(_senses.Clue)) == NavMeshPathStatus.PathComplete;
            if (_step == MotionStep.Walk)
            {
                // The short-circuit skips SetPath unless the route is complete and the agent is on
                // the NavMesh. The log then tells the three outcomes apart.
                bool walking = route && agent.isOnNavMesh && agent.SetPath(_path);
                LogRedirect(walking ? "route complete, walking on" : route ? "path refused" : "route none");
                // A walk that cannot take the new path is handed to StepInvestigation with its
                // flag set, and nothing below runs.
                if (!walking) { StepInvestigation(clipNow, true); return; }
                // One timestamp restarts corner sampling and the deadline together. The cursor
                // starts at corner 1 because the first corner of a NavMesh path is the agent's own
                // position.
                double restart = RuleNow;
                _cornerCursor = 1;
                _cornerFactor = 1f;
                _cornerSampleAt = restart;
                // The deadline is rebuilt from the remaining distance to _stop and the current
                // walk speed, so a farther clue gets a longer allowance.
                _deadline = restart + Type05Gait.ApproachDeadline(
                    Vector3.Distance(transform.position, _stop), _walkSpeed);
            }
            else
            {
                // The robot is not yet walking this leg here, so only the heading is re-aimed with
                // LegHeading. The path takes effect when the walk begins.
                if (!route) { LogRedirect("route none"); StepInvestigation(clipNow, true); return; }
                _wantedYaw = LegHeading();
                LogRedirect(FormattableString.Invariant($"route complete, heading {_wantedYaw:F1}"));
            }
        }

        private void LogRedirect(string what)
        {
            Vector3 clue = ToVector(_senses.Clue);
            // Logs the clue, its distance from the robot and the current motion step, next to the
            // outcome text.
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] sense investigate redirect robot {NetworkObjectId} at {RuleNow:F3}: clue ({clue.x:F2}, {clue.y:F2}, {clue.z:F2}) {Vector3.Distance(transform.position, clue):F2} m away, step {_step}: {what}"));
        }

        // One heard clue: roughly where, when it arrived, how loud.
        private bool StartPendingNoise(double start)
        {
            // Returns false when there is no hearing state or nothing pending, so the caller can
            // go on to other work.
            if (_hearing == null || !_hearing.Pending.Active) { return false; }
            Type05Noise noise = _hearing.Pending.Noise;
            float range = _hearing.Pending.Range;
            float distance = _hearing.Pending.Distance;
            bool wall = _hearing.Pending.Wall;
            // The pending slot is cleared before the clue is built, so each heard noise is
            // consumed exactly once.
            _hearing.Pending = default;
            double ruleNow = RuleNow;
            Type05Point clue = BuildClue(noise.Position, range, in _sensesSettings, ruleNow);
            // OfferNoise picks the verdict, whose name goes into the log. EnterNoise then acts on
            // it, with start passed through as the clip time.
            Type05ClueOffer offer = _senses.OfferNoise(noise.Slot, clue, noise.Loudness, ruleNow);
            LogNoise(in noise, ruleNow, distance, range, true, wall, offer.ToString());
            EnterNoise(offer, noise.Slot, clue, start, ruleNow);
            return true;
        }

        // A player talking is a noise. Cheap guards first: the stage, the local
        // player and a check twice a second; the server decides.
        private void UpdateVoice()
        {
            // Unspawned or dormant robots never poll the voice chat.
            if (!IsSpawned || State.Phase == Type05Phase.Dormant) { return; }
            double ruleNow = RuleNow;
            if (ruleNow < _nextVoiceCheck) { return; }
            // The next check is set before the other guards run, so a muted or silent check still
            // uses its slot. For example, a check at 10.2 blocks calls up to 10.7.
            _nextVoiceCheck = ruleNow + 0.5;
            GameNetworkManager manager = GameNetworkManager.Instance;
            PlayerControllerB local = manager != null ? manager.localPlayerController : null;
            StartOfRound round = StartOfRound.Instance;
            DissonanceComms comms = round != null ? round.voiceChatModule : null;
            // Only a living, controlled local player with an active, unmuted voice module is
            // considered.
            if (local == null || !local.isPlayerControlled || local.isPlayerDead
                || comms == null || comms.IsMuted || !comms.enabled) { return; }
            VoicePlayerState voice = comms.FindPlayer(comms.LocalPlayerName);
            if (voice == null || !voice.IsSpeaking) { return; }
            // A host judges its own voice directly. A client sends an RPC, and the server reads
            // the sender from the RPC parameters.
            if (IsServer) { AcceptVoice(NetworkManager.LocalClientId); }
            else { ReportVoiceServerRpc(); }
        }

        private static Type05Point VoicePoint(PlayerControllerB player)
        {
            // The voice point is derived from both the player's feet and the camera position
            // through Type05Hearing.VoicePosition.
            return Type05Hearing.VoicePosition(
                ToPoint(player.transform.position), ToPoint(player.gameplayCamera.transform.position));
        }

        /// <summary>
        /// RequireOwnership is false, so any client can report its own voice. The client id comes
        /// from the receive parameters, not from data the client sends.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ReportVoiceServerRpc(ServerRpcParams rpcParams = default)
        {
            AcceptVoice(rpcParams.Receive.SenderClientId);
        }

        // The server's verdict on a voice: a living, owned speaker feeds the
        // director; then the voice is heard as a noise, or refused with a
        // rate-limited log line.
        private void AcceptVoice(ulong sender)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) { return; }
            PlayerControllerB[] players = round.allPlayerScripts;
            // An unknown client id gives -1. The unsigned cast on the next line turns -1 into
            // 4294967295, so a single comparison rejects both negative and out-of-range indices
            // and leaves player null.
            int raw = round.ClientPlayerList.TryGetValue(sender, out int index) ? index : -1;
            PlayerControllerB player = (uint)raw < (uint)players.Length ? players[raw] : null;
            bool present = player != null;
            // Listening == this marks the robot that takes the hearing path. The director is fed
            // only by a robot that is not Listening.
            bool local = Listening == this;
            if (!local && _directorRunning && present && player.isPlayerControlled && !player.isPlayerDead && VictimRpc.SenderOwnsSlot(sender, player))
            {
                // Voices are always described as neither crouched nor sprinting. The noise is
                // stamped with the player's actual client id before the director receives it.
                Type05Noise noise = Type05NoiseTable.Describe(
                    Type05NoiseSource.Voice, raw, VoicePoint(player),
                    crouched: false, sprinting: false);
                DirectorNoise(noise.FromClient(player.actualClientId), RuleNow);
            }
            // A robot that is not Listening and has no hearing state stops after the director
            // step.
            if (_hearing == null && !local) { return; }
            Type05HearingState hearing = Hearing(round);
            double ruleNow = RuleNow;
            // Every refusal reason is worked out here, including a missing player; Accepted is
            // the only verdict that touches player.
            Type05VoiceVerdict verdict = hearing.Voice.Decide(
                listening: local,
                found: present,
                slot: raw,
                controlled: present && player.isPlayerControlled,
                dead: present && player.isPlayerDead,
                ownsSlot: VictimRpc.SenderOwnsSlot(sender, player),
                senderClientId: sender,
                now: ruleNow);
            // Only an accepted voice is heard. It goes through HearPlayer at the voice point with
            // a zero key.
            if (verdict == Type05VoiceVerdict.Accepted)
            {
                HearPlayer(Type05NoiseSource.Voice, player, ToVector(VoicePoint(player)),
                    crouched: false, sprinting: false, key: 0UL);
            }
            else if (hearing.VoiceLines.Allow(hearing.VoiceLineKey(verdict, raw), ruleNow))
            {
                Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] sense voice refused robot {NetworkObjectId} at {ruleNow:F3} client {sender} slot {raw}: {verdict}"));
            }
        }

        // A stranger starts a real hunt: a search in progress ends, the chase
        // start is queued, and the robot stops where it is to take it up.
        private void BeginHunt(int slot, ulong clientId, Vector3 feet, string source, double clipNow)
        {
            double ruleNow = RuleNow;
            // A search in progress is closed before the hunt state is overwritten, and is logged
            // as ended by sight.
            if (State.SensePhase == Type05SensePhase.Searching)
            {
                EndSearchAction("sight", clipNow, true);
                LogSearchEnd("sight", "hunt", ruleNow);
            }
            _personality.EndRecognition();
            _hunt.Begin(slot, clientId, ToPoint(feet), ruleNow);
            // _chaseSince is read again by EndHunt to set the early search window. Retarget does
            // not reset it, so a retargeted chase keeps its first start time.
            _chaseSince = ruleNow;
            _senses.ChasedSlot = slot;
            // Queues a chase start from the movement-variant setting and the current planar speed.
            // Its clip is stored in _chaseStartClip for StartHuntLeg to use on the first leg.
            _chaseStartPending = _hunt.QueueChaseStart(Plugin.ModConfig.MovementVariants.Value, Planar(agent.velocity), ruleNow, out _chaseStartClip);
            // Head looks during pursuit need both the PursuitLook and HeadLook settings on.
            _huntLooks = Plugin.ModConfig.PursuitLook.Value && Plugin.ModConfig.HeadLook.Value;
            // A retry time of zero lets the first leg start at once, because RuleNow is never
            // below it.
            _huntRetryAt = 0d;
            _huntHeld = false;
            _huntFacing = false;
            ResetHuntLines();
            ReadNewTarget(slot, clientId, ruleNow);
            WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Hunting, targetSlot: slot, verifyStartTime: 0d));
            LogHuntBegin(source, ruleNow, clipNow);
            // The stop is queued with SenseNext.Hunt, so the hunt leg follows once the robot has
            // come to a stand.
            StopForSense(SenseNext.Hunt, source, clipNow);
        }

        /// <summary>
        /// Compares the stranger's sampled distance with _huntSightDistance. For example, with the
        /// target seen at 12 m, a stranger at 8 m takes over and one at 15 m does not. An unseen
        /// target can always be replaced.
        /// </summary>
        private bool HuntRetargets(int slot)
        {
            if (_hunt.Visible)
            {
                // While the target is in sight, only a nearer stranger draws the
                // hunt away.
                return _senses.Sample(slot).Distance < _huntSightDistance;
            }
            return true;
        }

        // The hunt moves to another stranger mid pursuit.
        private void Retarget(int slot, bool identify, double ruleNow)
        {
            ulong clientId = _senses.ClientId(slot);
            Type05Point feet = _senses.Feet(slot);
            // The new slot is marked identified, and the caller's identify flag is passed through
            // as the sight result.
            _senses.Outcome(slot, identify: true, sightResult: identify);
            _personality.EndRecognition();
            // Unlike BeginHunt, no chase start is queued and the robot is not stopped. The current
            // motion carries on toward the new target, and the retry and held flags are left
            // alone.
            _hunt.Begin(slot, clientId, feet, ruleNow);
            _senses.ChasedSlot = slot;
            ResetHuntLines();
            ReadNewTarget(slot, clientId, ruleNow);
            WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Hunting, targetSlot: slot, verifyStartTime: 0d));
            LogHuntBegin("retarget", ruleNow, ServerNow);
        }

        private void ResetHuntLines()
        {
            _huntTargetRead = false;
            // Infinity makes any finite stranger distance count as nearer until the next read of
            // the target.
            _huntSightDistance = float.PositiveInfinity;
            _huntReady = false;
            _huntLossLogged = false;
            _huntMomentumLogged = false;
            _huntSpeedLogged = false;
            _huntSpeedSettlePending = false;
        }

        private void ReadNewTarget(int slot, ulong clientId, double ruleNow)
        {
            // The look is set only when looks are enabled, the target was read and it is visible
            // by sight settings.
            bool targeted = ReadTarget(slot, clientId, out Type05AI.TargetReadout target) == Type05AI.TargetRead.Read;
            if (targeted) { ReadHuntTarget(in target, transform.position); }
            _senseHasLook = _huntLooks && targeted && Type05Sight.Visible(in target.Sample, in _sensesSettings);
            if (_senseHasLook) { _senseLook = target.Eyes; }
            // Stamping the write time makes UpdateHuntLook wait a quarter second before it changes
            // this look.
            _lastLookWrite = ruleNow;
        }

        // The pursuit, once per rule tick: follow a visible target, keep going on
        // momentum after losing sight, push on at the end of the trail, and end
        // the hunt with a search where it was lost.
        private void UpdateHunt(Type05SlotChange change, double ruleNow, double clipNow)
        {
            // Any change to the hunted slot ends the hunt as lost, before the target is read.
            if (change != Type05SlotChange.None)
            {
                EndHunt(Type05HuntEnd.TargetLost, ruleNow, clipNow);
                return;
            }
            Type05AI.TargetRead targetRead = ReadTarget(_hunt.Slot, _hunt.ClientId, out Type05AI.TargetReadout target);
            if (targetRead == Type05AI.TargetRead.Lost)
            {
                EndHunt(Type05HuntEnd.TargetLost, ruleNow, clipNow);
                return;
            }
            Vector3 robot = transform.position;
            bool visible = targetRead == Type05AI.TargetRead.Read && Type05Sight.Visible(in target.Sample, in _sensesSettings);
            // The sight distance stays infinite unless the target was read, whether it is visible
            // or not. HuntRetargets compares strangers against it.
            _huntSightDistance = targetRead == Type05AI.TargetRead.Read
                ? target.Sample.Distance : float.PositiveInfinity;
            bool onGoal = visible;
            if (visible)
            {
                _hunt.Sighted(ToPoint(target.Feet), ruleNow);
                ActualSighting(_hunt.Slot, _hunt.ClientId, ToPoint(target.Feet), ruleNow);
                _huntLossLogged = false;
                _huntMomentumLogged = false;
            }
            // A handover that takes place ends this tick. It is only tried while the target is
            // visible.
            if (visible && ChaseHandover(target.Feet, ruleNow, clipNow))
            {
                return;
            }
            // The low grab takes over the tick while active. If it ended the hunt itself, nothing
            // more runs.
            bool active = UpdateLowGrab(targetRead == Type05AI.TargetRead.Read, visible, in target, ruleNow, clipNow);
            if (active && !_hunt.Active) { return; }
            if (!visible && !active)
            {
                float momentumSeconds = Plugin.ModConfig.ChaseMomentumSeconds.Value;
                // Unseen chooses the next step from the time since the last sighting, the momentum
                // window, whether the target is still targetable and the robot's position.
                Type05HuntStep step = _hunt.Unseen(ruleNow, momentumSeconds, targetRead == Type05AI.TargetRead.Read, ToPoint(robot));
                if (!_huntLossLogged)
                {
                    _huntLossLogged = true;
                    // Logged once per loss of sight. A new sighting clears the flag.
                    Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] hunt lost robot {NetworkObjectId} at {ruleNow:F3} slot {_hunt.Slot} client {_hunt.ClientId}: seen {_hunt.SeenAt:F3}, fresh {_hunt.FreshAt:F3}, momentum until {_hunt.SeenAt + momentumSeconds:F3}, {(targetRead == Type05AI.TargetRead.Read ? "targetable" : "not targetable")}"));
                }
                // Logs once when momentum gives way to guarding, following or pushing. The &&
                // applies to the whole pattern test.
                if (step is Type05HuntStep.Guard or Type05HuntStep.Follow or Type05HuntStep.Push && !_huntMomentumLogged)
                {
                    _huntMomentumLogged = true;
                    LogTrail("momentum-ended", targetRead == Type05AI.TargetRead.Read ? "momentum" : "not targetable", ruleNow);
                }
                switch (step)
                {
                    case Type05HuntStep.Momentum:
                    {
                        // Momentum still counts as on the goal, so the readout is recorded below
                        // as if seen.
                        onGoal = true;
                        if (SnapTrail(target.Feet, out Vector3 tracked))
                        {
                            // On momentum the trail keeps tracking the target's feet.
                            _hunt.Track(ToPoint(tracked), ruleNow);
                        }
                        break;
                    }
                    case Type05HuntStep.Push:
                        // A push with no usable point ends the hunt with the reason _hunt gives.
                        if (!TakePush(ruleNow)) { EndHunt(_hunt.EndReason, ruleNow, clipNow); return; }
                        break;
                    case Type05HuntStep.Ended:
                        EndHunt(_hunt.EndReason, ruleNow, clipNow);
                        return;
                }
            }
            // Guard and Follow fall through with onGoal false, so the recorded feet are left as
            // they were.
            _huntTargetRead = onGoal;
            if (onGoal) { ReadHuntTarget(in target, robot); }
            UpdateHuntSpeed(ruleNow);
            UpdateHuntLook(visible, target.Eyes, ruleNow);
            // Catch readiness is skipped while the low grab is active.
            if (!active) { UpdateHuntReady(visible, in target, robot, ruleNow, clipNow); }
        }

        // Records the target's feet and hands its aim to the hunt.
        private void ReadHuntTarget(in Type05AI.TargetReadout target, Vector3 robot)
        {
            _huntTargetRead = true;
            _huntTargetFeet = target.Feet;
            // The hunt gets the target's aim vector, its feet and the robot's position, from which
            // it works out AimsAway and its trail.
            _hunt.Entitle(target.Aim.x, target.Aim.y, target.Aim.z, ToPoint(target.Feet), ToPoint(robot));
        }

        // The chase speed: the configured hunt speed, scaled by the robot's
        // temper and whether it recognizes the target.
        private float HuntLegSpeed(double ruleNow, out float factor)
        {
            // Recognition counts only when that part of the personality is enabled.
            bool recognized = PersonalityPart(Plugin.ModConfig.PersonalityRecognition.Value) && _personality.Recognized(_hunt.Slot, _hunt.ClientId, ruleNow);
            factor = Type05Personality.ChaseFactor(Temper(), recognized);
            // The configured speed is adjusted by whether the target aims away and by the
            // personality factor.
            return Type05HuntMind.ChaseSpeed(Plugin.ModConfig.HuntSpeed.Value, _hunt.AimsAway, factor);
        }

        // Applies the chase speed to a hunt walk and logs each change, then once
        // more when it has held for a second.
        private void UpdateHuntSpeed(double ruleNow)
        {
            float current = HuntLegSpeed(ruleNow, out float factor);
            if (_senseMove == SenseMove.Hunt)
            {
                // The speed is written only during a hunt move. In other moves it is still
                // computed for logging.
                _walkSpeed = current;
            }
            // Any change in aim or factor restarts the settle timer. For example, after a change
            // at 20.0, "settled" is logged on the first tick at or after 21.0 if nothing changes
            // again.
            if (!_huntSpeedLogged || _hunt.AimsAway != _huntSpeedAway || factor != _huntSpeedFactor)
            {
                _huntSpeedLogged = true;
                _huntSpeedAway = _hunt.AimsAway;
                _huntSpeedFactor = factor;
                _huntSpeedChangedAt = ruleNow;
                _huntSpeedSettlePending = true;
                LogHuntSpeed("change", current, factor, ruleNow);
            }
            else if (_huntSpeedSettlePending && ruleNow - _huntSpeedChangedAt >= 1d)
            {
                _huntSpeedSettlePending = false;
                LogHuntSpeed("settled", current, factor, ruleNow);
            }
        }

        // Looks at the target while visible, else at a point ahead along the
        // walk; the look is written at most four times a second.
        private void UpdateHuntLook(bool visible, Vector3 eyes, double ruleNow)
        {
            // Limits look writes to one every 0.25 s of rule time.
            if (ruleNow - _lastLookWrite < 0.25) { return; }
            bool hasLook = false;
            Vector3 look = default;
            if (_huntLooks)
            {
                if (visible)
                {
                    hasLook = true;
                    look = eyes;
                }
                else
                {
                    hasLook = TrailLook(out look);
                }
            }
            Type05State state = State;
            // The write is skipped when the look's presence is unchanged and either there is no
            // look or WriteStale finds the stored point still good enough from the eye.
            if (hasLook == state.HasLookTarget
                && (!hasLook || !Type05HeadLook.WriteStale(ToPoint(SightEye.position), new Type05Point(state.LookX, state.LookY, state.LookZ), ToPoint(look))))
            {
                return;
            }
            _senseHasLook = hasLook;
            if (hasLook) { _senseLook = look; }
            // WriteLook reads the _senseHasLook and _senseLook values set just above.
            WriteLook(state);
            _lastLookWrite = ruleNow;
        }

        private bool TrailLook(out Vector3 point)
        {
            point = default;
            // A trail look needs a hunt walk moving faster than 5 body-metres planar. A standing
            // or slow robot has no look ahead.
            if (_step != MotionStep.Walk || _senseMove != SenseMove.Hunt || Planar(agent.velocity) <= Type05BodyTuning.Metres(5f))
            {
                return false;
            }
            Vector3 origin = SightEye.position;
            Type05Point ahead = Type05Gait.PointAlong(_ahead, Type05BodyTuning.Metres(120f));
            // The point lies 120 body-metres along _ahead, kept at eye height, and is allowed only
            // within the head's turning limits from the body's forward.
            point = new Vector3(ahead.X, origin.y, ahead.Z);
            Vector3 forward = transform.forward;
            return Type05HeadLook.TargetAllowed(Type05Point.PlanarAngle(forward.x, forward.z, point.x - origin.x, point.z - origin.z));
        }

        // The readiness to catch: a visible target in reach, logged once per
        // stretch, then offered to the catch.
        private void UpdateHuntReady(bool visible, in Type05AI.TargetReadout target, Vector3 robot, double ruleNow, double clipNow)
        {
            // Distance is infinite when unseen, so InReach gets no stale distance.
            float distance = visible ? Vector3.Distance(robot, target.Feet) : float.PositiveInfinity;
            bool ready = Type05HuntMind.InReach(visible, distance);
            if (!ready)
            {
                _huntReady = false;
                // Leaving reach clears the stored catch refusal, so a new stretch starts clean.
                _catchRefusal = null;
                return;
            }
            if (!_huntReady)
            {
                _huntReady = true;
                Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] hunt ready robot {NetworkObjectId} at {ruleNow:F3} slot {_hunt.Slot} client {_hunt.ClientId}: distance {distance:F2} m, visible true"));
            }
            // The catch is offered on every tick in reach, not only on the first.
            TryAdmitCatch(visible, distance, clipNow);
        }

        private void EndHunt(Type05HuntEnd reason, double ruleNow, double clipNow)
        {
            string text = EndText(reason);
            LogTrail("ended", text, ruleNow);
            // The last known position and the client id are taken before ClearHandle, and the
            // search below uses them.
            Vector3 last = ToVector(_hunt.LastKnown);
            ulong fled = _hunt.ClientId;
            if (PersonalityPart(Plugin.ModConfig.PersonalityLearning.Value) && _personality.LearnEscape(_world, ruleNow))
            {
                Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] personality escape robot {NetworkObjectId} at {ruleNow:F3} client {fled}: learned"));
            }
            // The escape is reported to the director only when the hunt still has a flight
            // heading.
            if (_hunt.TryFlight(out float heading, out float missing))
            {
                DirectorEscape(ruleNow);
            }
            _hunt.ClearHandle();
            _pickupFailure = null;
            // Writes _earlySearchUntil from the chase start time and the transfer delay.
            Type05HandoverRules.EarlySearchUntil(_chaseSince, hadChase: true, ruleNow, Plugin.ModConfig.TransferDelay.Value, out _earlySearchUntil);
            // The search is started with slot -1 at the last known position, with the end reason
            // as its label.
            BeginSearch(-1, fled, last, text, afterHunt: true, clipNow);
        }

        private static string EndText(Type05HuntEnd reason)
        {
            switch (reason)
            {
                case Type05HuntEnd.TargetLost: return "target lost";
                case Type05HuntEnd.TargetInvalid: return "target invalid";
                case Type05HuntEnd.NoRoute: return "no route";
                case Type05HuntEnd.ColdTrail: return "cold trail";
                case Type05HuntEnd.TrailTooLong: return "trail too long";
                case Type05HuntEnd.EndOfTrail: return "end of trail";
                case Type05HuntEnd.NoPoint: return "no point";
                case Type05HuntEnd.LowGrabGaveUp: return "low grab gave up";
                // Any value not listed maps to "none".
                default: return "none";
            }
        }

        // The refusal reason a hearing is dismissed under; null where the hunt
        // accepts the noise as a new trail.
        private string HuntIgnores(in Type05Noise noise, double ruleNow)
        {
            // Returns null only for the hunted target's own noise at least 0.3 s after the last
            // sighting. For example, seen at 5.0, a noise at 5.2 is refused and one at 5.4 becomes
            // trail.
            if (!_hunt.Active || !noise.HasClient || noise.Slot != _hunt.Slot || noise.ClientId != _hunt.ClientId)
            {
                return "hunting";
            }
            return ruleNow - _hunt.SeenAt < 0.3 ? "hunting, seen under 0.3 s ago" : null;
        }

        // A heard noise snapped onto the NavMesh extends the trail; one with no
        // mesh nearby is ignored.
        private void HearTrail(in Type05Noise noise, Type05Point clue, double ruleNow, float distance, float range, bool wall)
        {
            // The snap must succeed and the hunt must accept the point. Either failure is logged
            // as ignored.
            if (!SnapTrail(ToVector(clue), out Vector3 snapped) || !_hunt.Heard(ToPoint(snapped), ruleNow))
            {
                IgnoreNoise(in noise, ruleNow, distance, range, wallTested: true, wall, "hunting, no NavMesh near the clue");
                return;
            }
            LogNoise(in noise, ruleNow, distance, range, true, wall, "Hunt trail");
            LogTrail("sound", noise.Source.ToString(), ruleNow);
        }

        // End of trail: push on along the flight heading, trying the farthest
        // point with a complete route first.
        private bool TakePush(double ruleNow)
        {
            Vector3 origin = transform.position;
            Vector3 point = default;
            // The two TryFlight outputs are the x and z of the push direction. The tries go at
            // 140, then 100, then 60 body-metres, and the first snapped point with a complete
            // route wins.
            bool found = _hunt.TryFlight(out float heading, out float missing)
                && (PushPoint(origin, heading, missing, 140f, out point)
                    || PushPoint(origin, heading, missing, 100f, out point)
                    || PushPoint(origin, heading, missing, 60f, out point));
            // A failed push tells the caller to end the hunt. When nothing was found, the point
            // passed is the default zero vector.
            if (!_hunt.Push(found, ToPoint(point)))
            {
                return false;
            }
            LogTrail("push", "end of trail", ruleNow);
            float distance = Vector3.Distance(origin, point);
            _hunt.PathBuilt(ToPoint(point), distance, ruleNow);
            LogHuntPath("push", point, distance, NavMeshPathStatus.PathComplete, ruleNow);
            // A zero retry lets a standing robot start the push leg at once.
            _huntRetryAt = 0d;
            // Only a walking hunt swaps its path here. Otherwise the next leg picks up the new
            // goal.
            if (_step == MotionStep.Walk && _senseMove == SenseMove.Hunt)
            {
                TakeHuntPath(ruleNow);
            }
            return true;
        }

        private bool PushPoint(Vector3 origin, float x, float z, float units, out Vector3 point)
        {
            // The direction is scaled by the body-metre length before snapping, and the point must
            // also be reachable with a complete route.
            return SnapTrail(origin + new Vector3(x, 0f, z) * Type05BodyTuning.Metres(units), out point)
                && RouteTo(point) == NavMeshPathStatus.PathComplete;
        }

        private bool SnapTrail(Vector3 raw, out Vector3 snapped)
        {
            // On a miss the raw point is returned with false. Even a hit must pass SnapAccepted,
            // which compares the raw and snapped points.
            snapped = raw;
            if (!NavMesh.SamplePosition(raw, out NavMeshHit hit, Type05BodyTuning.Metres(100f), agent.areaMask))
            {
                return false;
            }
            snapped = hit.position;
            return Type05HuntMind.SnapAccepted(ToPoint(raw), ToPoint(snapped));
        }

        // From a stand: start a hunt leg when the retry time has come, else stand.
        private void HuntFromStand(double clipNow, string reason)
        {
            // A leg is started only when the robot is not at the low grab goal and the retry time
            // has come. A failed start falls back to standing.
            if (!LowGrabAtGoal && RuleNow >= _huntRetryAt && StartHuntLeg(clipNow, reason)) { return; }
            StandForSense(clipNow);
        }

        // The stand tick faces the goal and retries the leg once the retry time
        // has come.
        private void StepHuntStand(double clipNow)
        {
            if (LowGrabAtGoal)
            {
                // At the low grab goal the robot only faces the low feet and never retries a leg.
                FaceHuntPoint(_lowFeet);
                return;
            }
            FaceHuntPoint(ToVector(_hunt.LastKnown));
            if (RuleNow >= _huntRetryAt)
            {
                StartHuntLeg(clipNow, "retry");
            }
        }

        private bool StartHuntLeg(double clipNow, string reason)
        {
            double start = RuleNow;
            // A non-complete status first tries an interception route. Only when that also fails
            // is the route failure recorded, which sets the next retry.
            NavMeshPathStatus refusal = RebuildHuntPath(reason, start);
            if (refusal != NavMeshPathStatus.PathComplete)
            {
                if (InterceptRoute(refusal, ToVector(_hunt.LastKnown), "hunt", walking: false, clipNow))
                {
                    return true;
                }
                HuntRouteFailed(start);
                return false;
            }
            // Each leg starts with the hunt's gait clip, replaced by the queued chase start only
            // on the first leg and only when allowed at the distance.
            _legClip = _hunt.GaitClip;
            if (_chaseStartPending)
            {
                // A queued chase start is used on the first leg only, when it is
                // allowed at the target's distance.
                _chaseStartPending = false;
                float distance = Vector3.Distance(transform.position, _huntTargetFeet);
                if (Type05HuntMind.ChaseStartAllowed(_huntTargetRead, distance))
                {
                    _legClip = _chaseStartClip;
                }
            }
            // Sets the leg speed from the start time. UpdateHuntSpeed keeps it current on later
            // ticks.
            _walkSpeed = HuntLegSpeed(start, out float factor);
            _headLook = Plugin.ModConfig.HeadLook.Value;
            _glanced = false;
            _huntHeld = false;
            _huntFacing = false;
            _senseMove = SenseMove.Hunt;
            // Leg stats start with no stop point, since a hunt leg follows a moving goal.
            BeginLegStats(stop: 0);
            _wantedYaw = LegHeading();
            ContinueTurn(clipNow);
            return true;
        }

        private void HuntRouteFailed(double ruleNow)
        {
            // RouteFailed reports whether the failure ended the trail, which is logged. The retry
            // time comes from _hunt either way.
            if (_hunt.RouteFailed(ruleNow, Plugin.ModConfig.ChaseMomentumSeconds.Value))
            {
                LogTrail("failed", "no route", ruleNow);
            }
            _huntRetryAt = _hunt.NextPathAt;
        }

        // The hunt's path builder: the low watch's goal as it is, else the last
        // known position snapped onto the NavMesh.
        private NavMeshPathStatus RebuildHuntPath(string reason, double ruleNow)
        {
            bool lowPath = LowGrabActive;
            // _lowPath records which goal the current path serves, so UpdateHuntLeg can rebuild
            // once the low grab ends.
            _lowPath = lowPath;
            Type05Point goal = lowPath ? _lowWatch.Goal : _hunt.LastKnown;
            Vector3 feet = ToVector(goal);
            NavMeshPathStatus status;
            Vector3 direct;
            // The low goal is routed as given. The hunt goal is snapped first, and a failed snap
            // counts as PathInvalid.
            if (lowPath) { status = RouteTo(feet); }
            else
            {
                status = SnapTrail(feet, out direct) ? RouteTo(direct) : NavMeshPathStatus.PathInvalid;
            }
            // The distance is measured to the unsnapped goal and recorded with it.
            float distance = Vector3.Distance(transform.position, feet);
            _hunt.PathBuilt(goal, distance, ruleNow);
            LogHuntPath(reason, feet, distance, status, ruleNow);
            // A complete route is swapped into a walking hunt. A refused swap is reported as
            // PathInvalid, so callers treat it as a route failure.
            if (status == NavMeshPathStatus.PathComplete && _step == MotionStep.Walk
                && _senseMove == SenseMove.Hunt && !TakeHuntPath(ruleNow))
            {
                return NavMeshPathStatus.PathInvalid;
            }
            return status;
        }

        // A rebuild during the walk swaps the path and restarts the cursor at
        // the first corner.
        private bool TakeHuntPath(double ruleNow)
        {
            // The cursor is left unchanged unless the agent is on the NavMesh and takes the path.
            if (!agent.isOnNavMesh || !agent.SetPath(_path))
            {
                return false;
            }
            _cornerCursor = 1;
            _cornerFactor = 1f;
            _cornerSampleAt = ruleNow;
            return true;
        }

        // The hunt walk: ends the chase start at its handover, yields to the low
        // watch at its goal, rebuilds the path when it is lost or the goal moved,
        // and holds facing the goal within tolerance.
        private void UpdateHuntLeg(double clipNow)
        {
            double ruleNow = RuleNow;
            Vector3 robot = transform.position;
            Type05State current = State;
            // The chase start ends only while the clip shown is still the one this leg wrote,
            // matched by clip and start time, and ChaseStartEnds agrees from the walk phase, time
            // walked and target distance.
            if (Type05ClipPlan.IsChaseStart((Type05Clip)current.Clip)
                && current.Clip == _shownLegClip && current.ClipStartTime == _shownLegStart
                && Type05HuntMind.ChaseStartEnds(_walkPhase, ruleNow - _leg.WalkStart, _huntTargetRead, Vector3.Distance(robot, _huntTargetFeet)))
            {
                EndChaseStart(in current, clipNow, ruleNow);
            }
            if (LowGrabAtGoal)
            {
                EndWalk("low grab");
                return;
            }
            bool low = LowGrabActive;
            // A path counts as usable only when it is on the NavMesh, present and complete.
            bool routable = agent.isOnNavMesh && agent.hasPath && agent.pathStatus == NavMeshPathStatus.PathComplete;
            // During the low grab the path is rebuilt when _stop no longer matches its goal.
            // Otherwise it is rebuilt when the path was built for the low grab or the hunt says a
            // repath is due.
            if (!routable || (low ? _stop != LowGrabGoal : _lowPath || _hunt.RepathDue(_hunt.LastKnown, ruleNow)))
            {
                NavMeshPathStatus refusal = RebuildHuntPath(!routable ? "path lost" : !low && _lowPath ? "low grab ended" : "goal moved", ruleNow);
                if (refusal != NavMeshPathStatus.PathComplete)
                {
                    // Interception is tried only outside the low grab. Any other refusal records
                    // the failure and ends the walk.
                    if (!low && InterceptRoute(refusal, ToVector(_hunt.LastKnown), "hunt", walking: true, clipNow))
                    {
                        return;
                    }
                    HuntRouteFailed(ruleNow);
                    EndWalk("no route");
                    return;
                }
            }
            float goalDistance = Vector3.Distance(robot, _huntTargetFeet);
            // Holding is never used during the low grab. The current held flag is passed in along
            // with visibility and distance.
            if (!low && Type05HuntMind.HoldsAtTolerance(_hunt.Visible, goalDistance, _huntHeld))
            {
                if (!_huntHeld)
                {
                    _huntHeld = true;
                    // Rotation is taken from the agent so FaceHuntPoint can turn the body. Release
                    // restores it.
                    agent.updateRotation = false;
                    LogApproach("hold", goalDistance);
                }
                // The agent is held again on every held tick, not only on the first.
                EnemyStun.HoldAgent(this);
                FaceHuntPoint(ToVector(_hunt.LastKnown));
                return;
            }
            // Releases once, on the first tick out of tolerance, and then the walk goes on.
            if (_huntHeld)
            {
                _huntHeld = false;
                _huntFacing = false;
                EnemyStun.ReleaseAgent(this);
                agent.updateRotation = true;
                LogApproach("release", goalDistance);
            }
            UpdateWalk();
        }

        // Hands the chase start over to the hunt gait from the pose now shown,
        // at a rate matched to the current speed.
        private void EndChaseStart(in Type05State state, double clipNow, double ruleNow)
        {
            // The hunt gait starts from the pose and timer now shown, so there is no visible jump.
            ShownPose(in state, clipNow, out Type05Clip shown, out float shownTimer);
            Type05Clip swing = _hunt.GaitClip;
            // The rate is the planar speed times the time scale over the clip's stride. For
            // example, a speed of 4 at time scale 1 with a stride of 2 gives 2.
            float nominal = Planar(agent.velocity) * Time.timeScale / Plugin.WalkStrides[(int)swing];
            _legClip = swing;
            WritePhase(Type05ClipPlan.BeginWalking(state, clipNow, swing, shown, shownTimer, 0f, nominal));
            // The anchor write time is stamped with the phase write.
            _lastAnchorWrite = ruleNow;
        }

        // Turns the body toward a point at a bounded rate, and sends the
        // transform once the turn is done.
        private void FaceHuntPoint(Vector3 point)
        {
            Vector3 off = point - transform.position;
            float current = transform.eulerAngles.y;
            float desired = Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg;
            // The robot turns only when the point is more than 0.1 m away on the plane and at
            // least 2° off, at up to 180° per second, which is 3° a frame at 60 fps.
            if (Planar(off) > 0.1f && Mathf.Abs(Mathf.DeltaAngle(current, desired)) >= 2f)
            {
                _huntFacing = true;
                transform.rotation = Quaternion.Euler(0f, Mathf.MoveTowardsAngle(current, desired, 180f * Time.deltaTime), 0f);
                return;
            }
            // The transform is sent once, on the first aligned tick after a turn, and not on every
            // still tick.
            if (!_huntFacing)
            {
                return;
            }
            _huntFacing = false;
            ForceTransformSend();
        }

        // Fear rides the chase only: the chased local player who can see the
        // robot grows afraid.
        private void UpdateFear()
        {
            if (!IsSpawned || GameNetworkManager.Instance == null)
            {
                return;
            }
            Type05State state = State;
            if (state.SensePhase != Type05SensePhase.Hunting)
            {
                return;
            }
            PlayerControllerB chased = GameNetworkManager.Instance.localPlayerController;
            // Only the local player whose client id matches the hunted slot, alive and controlled,
            // can grow afraid.
            if (chased == null || state.TargetSlot != (int)chased.playerClientId || !chased.isPlayerControlled || chased.isPlayerDead)
            {
                return;
            }
            // The sight test aims at a point raised by CornerPassRadius above the robot's origin.
            if (chased.HasLineOfSightToPosition(transform.position + Vector3.up * CornerPassRadius, 80f, 25, 5f, -1))
            {
                chased.IncreaseFearLevelOverTime(0.8f, 1f);
            }
        }
    }
}
