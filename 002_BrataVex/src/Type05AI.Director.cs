/*
 * Decides, for this robot, when its director sends it toward players, and keeps a network-synced
 * ledger of welded and cut doors. StepDirector is the per-tick entry point. It handles a stopped
 * director first, then any pending withdrawal, then an availability gate; after that it revisits a
 * due cold trail or, failing that, sends a hint search near a selected player. Withdrawals are
 * queued by PendWithdrawal, resolved once by ApplyWithdrawal, and turned into a stop point by
 * WithdrawalStop. The door ledger is a NetworkList that only the server writes; every change to it
 * triggers ReconcileDoors on each peer.
 */
using System;
using System.Globalization;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using BrataVex.World;

namespace BrataVex
{
    public sealed partial class Type05AI : EnemyAI
    {
        /// <summary>
        /// Returns clientId only when a running director has a slot for that client, and otherwise
        /// ulong.MaxValue, which ClientText prints as "none". PromoteOrder stores the result as the
        /// owner that RecordColdTrail later attaches to a trail.
        /// </summary>
        private ulong TrailOwner(ulong clientId)
        {
            if (_director == null || !_directorRunning || _director.SlotOf(clientId) < 0) return ulong.MaxValue;
            return clientId;
        }

        /// <summary>
        /// True for six phases, including Attacking and Inspecting, which DirectorAvailable's own
        /// phase check does not allow.
        /// </summary>
        private static bool DirectorActive(Type05Phase phase)
        {
            return phase == Type05Phase.Idle || phase == Type05Phase.Walking || phase == Type05Phase.Turning
                   || phase == Type05Phase.Working || phase == Type05Phase.Attacking || phase == Type05Phase.Inspecting;
        }

        /// <summary>
        /// A slot counts as engaged only when both slot and client id match the live hunt, the
        /// pending verification or the live catch. A slot now held by a different client therefore
        /// does not match.
        /// </summary>
        internal bool Engages(int slot, ulong clientId)
        {
            if (_hunt != null && _hunt.Active && _hunt.Slot == slot && _hunt.ClientId == clientId) return true;
            if (_senses != null && _senses.Verifying && _senses.VerifySlot == slot && _senses.VerifyClientId == clientId) return true;
            return _catchLive && _catchSlot == slot && _catchClientId == clientId;
        }

        /// <summary>
        /// Snapshots pursuit for the director. A catch takes precedence over hunting, and hunting
        /// over verifying, when choosing Slot and ClientId; with none of them, Slot stays -1 and
        /// ClientId stays ulong.MaxValue. InvestigatingReal also covers searches from any source
        /// except Hint, so cold-trail and real searches count.
        /// </summary>
        private Type05DirectorPursuit DirectorPursuit(Type05State state, bool active)
        {
            bool catching = CatchHolds;
            Type05SensePhase phase = state.SensePhase;
            var pursuit = new Type05DirectorPursuit
            {
                Pursuing = catching || phase == Type05SensePhase.Hunting || phase == Type05SensePhase.Verifying,
                Slot = -1,
                ClientId = ulong.MaxValue,
                Available = active && phase == Type05SensePhase.None && !catching && !DoorBusy,
                InvestigatingReal = phase == Type05SensePhase.Investigating
                                    || (phase == Type05SensePhase.Searching && _searchSource != Type05SearchSource.Hint)
            };
            if (catching)
            {
                pursuit.Slot = _catchSlot;
                pursuit.ClientId = _catchClientId;
            }
            else if (phase == Type05SensePhase.Hunting && _hunt != null && _hunt.Active)
            {
                pursuit.Slot = _hunt.Slot;
                pursuit.ClientId = _hunt.ClientId;
            }
            else if (phase == Type05SensePhase.Verifying && _senses != null && _senses.Verifying)
            {
                pursuit.Slot = _senses.VerifySlot;
                pursuit.ClientId = _senses.VerifyClientId;
            }
            // FeetDistance is queried only when the target was last seen; otherwise PursuitRate
            // gets positive infinity as the distance.
            bool seen = LastSaw(pursuit.Slot, pursuit.ClientId);
            pursuit.Rate = Type05DirectorRules.PursuitRate(catching, seen,
                seen ? _senses.FeetDistance(pursuit.Slot) : float.PositiveInfinity);
            return pursuit;
        }

        /// <summary>
        /// Queues a withdrawal from the director's stored anchor for the slot, falling back to the
        /// player's current feet. When there is neither an anchor nor a player, nothing is queued.
        /// The deadline is now plus the withdrawal length of the profile for this strength.
        /// </summary>
        private void PendWithdrawal(int slot, PlayerControllerB player, int strength, double now)
        {
            bool fromAnchor = _director.TryGetAnchor(slot, out Type05Point from);
            if (!fromAnchor)
            {
                if (player == null) return;
                from = ToPoint(player.transform.position);
            }
            _withdrawPending = true;
            _withdrawPendingFrom = from;
            Type05DirectorProfile profile = Type05DirectorTuning.Profile(strength);
            _withdrawPendingUntil = now + Type05DirectorTuning.WithdrawalSeconds(in profile);
            _withdrawSlot = slot;
            _withdrawClient = _director.Client(slot);
            // Snapshot of the stimulus counter. ApplyWithdrawal compares it with _stimuli to tell
            // whether DirectorStimulus ran while the withdrawal was pending.
            _withdrawStimuli = _stimuli;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director withdraw pending robot {NetworkObjectId} at {now:F3} slot {slot} client {_withdrawClient}: from {PointText(from)} ({(fromAnchor ? "anchor" : "feet")}), until {_withdrawPendingUntil:F3}"));
        }

        /// <summary>
        /// When the director has been stopped, it waits until door work ends, clears the flag and
        /// ends any search that is not Real (hint or cold-trail orders). It then returns without
        /// issuing anything that tick. A pending withdrawal also uses up the whole tick.
        /// </summary>
        private void StepDirector(double clipNow)
        {
            if (_directorStopped)
            {
                if (DoorBusy) return;
                _directorStopped = false;
                if (State.SensePhase == Type05SensePhase.Searching && _searchSource != Type05SearchSource.Real)
                    EndSearch("director off", clipNow);
                return;
            }
            // Director timing uses RuleNow; clipNow is only passed on to search and stop calls.
            double now = RuleNow;
            if (_withdrawPending)
            {
                ApplyWithdrawal(now, clipNow);
                return;
            }
            // Nothing is issued before NextHint, while the director reports relief, or while the
            // robot is busy.
            if (!DirectorAvailable(now) || now < _director.NextHint || _director.Relieved(now)) return;
            Type05Config config = Plugin.ModConfig;
            // A cold trail, when enabled and actually begun, takes this tick's slot; a hint is
            // tried only otherwise.
            if (config.ColdTrails.Value && VisitTrail(now, config, clipNow)) return;
            SendHint(now, config, clipNow);
        }

        /// <summary>
        /// Allows director orders only from the Idle, Walking, Turning or Working phases. There
        /// must be no sense phase, catch, door work, stun, reboot, pending sense move, dropped walk
        /// or pending hearing event. The director's own Quiet check at this time decides last.
        /// </summary>
        private bool DirectorAvailable(double now)
        {
            if (_director == null || !_directorRunning) return false;
            Type05State state = State;
            Type05Phase phase = state.Phase;
            if (phase != Type05Phase.Idle && phase != Type05Phase.Walking
                && phase != Type05Phase.Turning && phase != Type05Phase.Working) return false;
            if (_step == MotionStep.Asleep || _step == MotionStep.SenseStand
                || state.SensePhase != Type05SensePhase.None || CatchBusy || DoorBusy
                || EnemyStun.IsStunned(this) || _rebooting
                || _senseMove != SenseMove.None || _walkDropped != SenseNext.None) return false;
            if (_hearing != null && _hearing.Pending.Active) return false;
            return _director.Quiet(now);
        }

        /// <summary>
        /// Runs once per queued withdrawal, because the pending flag is cleared first. Past the
        /// deadline it is always dropped. If a new stimulus arrived and a sense phase is active,
        /// the withdrawal is stored in the director but current behaviour is left alone. Otherwise
        /// it acts only on behaviour tied to the same client. Example: a withdrawal for client 3
        /// while a hint search ordered for client 5 runs gives a null effect and is dropped.
        /// </summary>
        private void ApplyWithdrawal(double now, double clipNow)
        {
            _withdrawPending = false;
            Type05SensePhase phase = State.SensePhase;
            ulong client = _withdrawClient;
            bool late = now >= _withdrawPendingUntil;
            bool superseded = _stimuli != _withdrawStimuli && phase != Type05SensePhase.None;
            string effect = null;
            // The superseded branch needs no door work; with door work it falls through and ends
            // up dropped.
            if (!late && superseded && !DoorBusy)
            {
                effect = "stored only (superseded by a real clue)";
            }
            else if (!late && !CatchBusy && !DoorBusy)
            {
                // Hunting and Verifying match no branch, so a withdrawal arriving in those phases
                // is dropped.
                if (phase == Type05SensePhase.Searching)
                {
                    if (_searchSource != Type05SearchSource.Real)
                        effect = _orderClient == client ? "order ends" : null;
                    else
                        effect = _searchClientId == client ? "search cut" : null;
                }
                else if (phase == Type05SensePhase.Investigating)
                {
                    effect = _senses.ClueSlot == _withdrawSlot && _senses.ClientId(_withdrawSlot) == client
                        ? "investigation given up" : null;
                }
                else if (phase == Type05SensePhase.None)
                {
                    effect = "work";
                }
            }
            if (effect == null)
            {
                // The dropped reason is reported in this priority: late, then catching, then door
                // work, then the sense phase name.
                string robot = late ? "late" : CatchBusy ? "catching" : DoorBusy ? "door work" : phase.ToString();
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] director withdraw dropped robot {NetworkObjectId} at {now:F3} client {client}: from {PointText(_withdrawPendingFrom)}, until {_withdrawPendingUntil:F3}, robot {robot}"));
                return;
            }
            // From here WithdrawalActive and WithdrawalFrom make WithdrawalStop look for points
            // away from this origin until the deadline.
            _director.BeginWithdrawal(_withdrawPendingFrom, _withdrawPendingUntil);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director withdraw applied robot {NetworkObjectId} at {now:F3} client {client}: {effect}, from {PointText(_withdrawPendingFrom)}, until {_withdrawPendingUntil:F3}"));
            // A superseded withdrawal only shapes later stop choices; the current clue is kept.
            if (superseded) return;
            if (phase == Type05SensePhase.Searching)
            {
                if (_searchSource != Type05SearchSource.Real)
                {
                    EndSearch("withdraw", clipNow);
                    return;
                }
                // A real search is not ended, only shortened, by passing a time six seconds after
                // now.
                _hunt.ShortenSearch(now + 6d);
                return;
            }
            if (phase == Type05SensePhase.Investigating)
            {
                // Gives up the investigation with no slot, clears the sense state, then forces a
                // fresh stop so the next stop can be a withdrawal point.
                _senses.Outcome(-1, false, false);
                WriteSense(Type05ClipPlan.EndSense(State));
                StopForSense(SenseNext.FreshStop, "withdraw", clipNow);
                return;
            }
            // Only moving, turning, glancing or hole-waiting steps are interrupted; other steps
            // keep running.
            if (_step == MotionStep.Glance || _step == MotionStep.Turn || _step == MotionStep.SmoothTurn
                || _step == MotionStep.HoleWait || _step == MotionStep.Walk)
            {
                StopForSense(SenseNext.FreshStop, "withdraw", clipNow);
            }
        }

        /// <summary>
        /// Chooses a stop away from the withdrawal origin. It collects AI nodes within 38.1 m of
        /// the robot, visits them in random order, and tests at most 12 of them. Each is snapped to
        /// the NavMesh within the node snap distance, and its distance from the origin is recorded.
        /// PickWithdrawal chooses among these using the robot's current distance, and the pick
        /// counts only if RouteTo reports a complete path. Example: a robot 10 m from the origin
        /// logs a required distance of 17.62 m.
        /// </summary>
        private bool WithdrawalStop()
        {
            double now = RuleNow;
            if (_director == null || !_director.WithdrawalActive(now) || allAINodes == null) return false;
            Vector3 position = transform.position;
            Type05Point from = _director.WithdrawalFrom;
            Vector3 fromPosition = ToVector(from);
            float distance = Vector3.Distance(position, fromPosition);
            _nodesInRange.Clear();
            for (int i = 0; i < allAINodes.Length; i++)
            {
                // Null nodes are skipped; range is measured from the robot, not from the
                // withdrawal origin.
                if (allAINodes[i] != null && Vector3.Distance(allAINodes[i].transform.position, position) <= 38.1f)
                    _nodesInRange.Add(i);
            }
            Type05WorkLoop.SampleOrder(_nodesInRange.Count, _random, _sampleOrder);
            // Capping the samples at 12 bounds the NavMesh queries made per call.
            int sampled = Math.Min(_sampleOrder.Count, 12);
            float snap = Type05BodyTuning.Metres(NodeSnapUnits);
            int areaMask = agent.areaMask;
            int found = 0;
            for (int i = 0; i < sampled; i++)
            {
                Vector3 node = allAINodes[_nodesInRange[_sampleOrder[i]]].transform.position;
                if (NavMesh.SamplePosition(node, out NavMeshHit hit, snap, areaMask))
                {
                    _withdrawNodes[found] = hit.position;
                    _withdrawAway[found] = Vector3.Distance(hit.position, fromPosition);
                    found++;
                }
            }
            int pick = Type05DirectorRules.PickWithdrawal(distance, _withdrawAway, found);
            float required = distance + 7.62f;
            if (pick >= 0 && RouteTo(_withdrawNodes[pick]) == NavMeshPathStatus.PathComplete)
            {
                float route = 0f;
                // Route length is the sum of consecutive corner segments, which is 0 when there
                // are fewer than two corners.
                for (int i = 1; i < _cornerCount; i++)
                    route += Vector3.Distance(_corners[i - 1], _corners[i]);
                _noStopLogged = false;
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] director withdraw selected robot {NetworkObjectId} at {now:F3}: from {PointText(from)}, distance {distance:F2} m, required {required:F2} m, point ({_stop.x:F2}, {_stop.y:F2}, {_stop.z:F2}) {Vector3.Distance(_stop, fromPosition):F2} m away, route {route:F2} m, until {_director.WithdrawalUntil:F3}"));
                return true;
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director withdraw unavailable robot {NetworkObjectId} at {now:F3}: from {PointText(from)}, distance {distance:F2} m, required {required:F2} m, {found} of {sampled} sampled nodes on the NavMesh, {(pick < 0 ? "none far enough" : "route none")}, until {_director.WithdrawalUntil:F3}"));
            return false;
        }

        /// <summary>
        /// Only ends the travel leg; the withdrawal itself stays active until the director's
        /// WithdrawalUntil.
        /// </summary>
        private void WithdrawalArrived(Vector3 position)
        {
            _withdrawLeg = false;
            if (_director == null) return;
            Type05Point from = _director.WithdrawalFrom;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director withdraw arrived robot {NetworkObjectId} at {RuleNow:F3}: ({position.x:F2}, {position.y:F2}, {position.z:F2}) {Vector3.Distance(position, ToVector(from)):F2} m from {PointText(from)}, until {_director.WithdrawalUntil:F3}"));
        }

        /// <summary>
        /// Expires old trails, then asks for a due one. The deferred count is logged only when it
        /// changes, so a constant backlog is not logged every tick. An unreachable trail is
        /// reported back with TrailFailed and yields false, which lets StepDirector try a hint this
        /// tick. An accepted trail starts a ColdTrail order for the trail's owner and schedules the
        /// next revisit.
        /// </summary>
        private bool VisitTrail(double now, Type05Config config, double clipNow)
        {
            int expired = _director.ExpireTrails(now);
            if (expired > 0)
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] cold trail expired robot {NetworkObjectId} at {now:F3}: {expired} trails, count {_director.TrailCount}"));
            }
            int trail = _director.DueTrail(now, out int deferred);
            if (deferred != _trailsDeferred)
            {
                _trailsDeferred = deferred;
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] cold trail deferred robot {NetworkObjectId} at {now:F3}: {deferred} due trails wait for a calm owner, count {_director.TrailCount}"));
            }
            if (trail < 0) return false;
            // Point and owner are copied before TrailFailed or TrailAccepted are called, and the
            // logs use these copies.
            Type05Point point = _director.TrailPoint(trail);
            ulong owner = _director.TrailOwner(trail);
            if (!RevisitPoint(point, out Type05Point target, out float length))
            {
                _director.TrailFailed(trail, now);
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] cold trail failed robot {NetworkObjectId} at {now:F3}: point {PointText(point)}, owner {ClientText(owner)}, no reachable NavMesh point, due {_director.TrailDue(trail):F3}, count {_director.TrailCount}"));
                return false;
            }
            _director.TrailAccepted(trail);
            float approach = Type05DirectorRules.ApproachSeconds(length, config.WalkSpeed.Value);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] cold trail accepted robot {NetworkObjectId} at {now:F3}: point {PointText(point)} -> {PointText(target)}, owner {ClientText(owner)}, path {length:F2} m, count {_director.TrailCount}"));
            BeginOrder(Type05SearchSource.ColdTrail, target, approach, owner, now, clipNow);
            _director.RevisitBegun(now, config.DirectorIntervalSeconds.Value);
            return true;
        }

        /// <summary>
        /// Snaps the trail point to the NavMesh within sqrt(5.16128), about 2.27 m. The snapped
        /// point must lie within 2.032 m horizontally and 1.016 m vertically of the trail, and must
        /// be reachable by path from the robot. A hit between 2.032 m and 2.27 m away horizontally
        /// is therefore rejected.
        /// </summary>
        private bool RevisitPoint(Type05Point trail, out Type05Point point, out float length)
        {
            point = default;
            length = 0f;
            if (!NavMesh.SamplePosition(ToVector(trail), out NavMeshHit hit, Mathf.Sqrt(5.16128f), agent.areaMask))
                return false;
            point = ToPoint(hit.position);
            return Type05Point.PlanarDistance(trail, point) <= 2.032f
                   && Math.Abs(point.Y - trail.Y) <= 1.016f
                   && _world.PathLength(ToPoint(transform.position), point, out length);
        }

        /// <summary>
        /// Builds a selectable mask per director slot, where slot i is allPlayerScripts[i]. The
        /// player must be controlled, alive, inside the factory and targetable. It must also still
        /// be the director's client for that slot, and not the player being caught. Up to three
        /// slots are tried, each excluded after its attempt; the first hint point found starts a
        /// Hint order and returns.
        /// </summary>
        private void SendHint(double now, Type05Config config, double clipNow)
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            int count = Math.Min(players.Length, _director.Slots);
            for (int i = 0; i < _directorSelectable.Length; i++)
            {
                // Slots beyond the player array or the director's slot count are never selectable.
                PlayerControllerB player = i < count ? players[i] : null;
                _directorSelectable[i] = player != null && player.isPlayerControlled && !player.isPlayerDead
                                         && player.actualClientId == _director.Client(i) && player.isInsideFactory
                                         && PlayerIsTargetable(player, false, false, true)
                                         && !(_catchLive && _catchSlot == i && _catchClientId == player.actualClientId);
                _directorTried[i] = false;
            }
            bool adaptive = config.AdaptivePressure.Value && config.SearchTactics.Value;
            int strength = config.DirectorStrength.Value;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                int slot = _director.Select(now, adaptive, _directorSelectable, _directorTried);
                if (slot < 0)
                {
                    _director.NoPlayer(now);
                    // The no-player message is logged once until a selection succeeds again, which
                    // resets the flag.
                    if (!_directorNoPlayer)
                    {
                        Plugin.Log.LogInfo(FormattableString.Invariant(
                            $"[Type05] director attempt no player robot {NetworkObjectId} at {now:F3}: retrying every 2 s until a player is selectable"));
                    }
                    _directorNoPlayer = true;
                    return;
                }
                _directorNoPlayer = false;
                _directorTried[slot] = true;
                ulong client = _director.Client(slot);
                Type05Point feet = ToPoint(players[slot].transform.position);
                _director.Zone(slot, feet, now, config.DirectorRadius.Value, strength, adaptive, out Type05DirectorZone zone);
                float radius = zone.Radius;
                bool found = HintPoint(zone.Anchor, radius, feet, out Type05Point point, out float length);
                if (!found)
                {
                    // Second try with a widened radius: 1.8 times, capped at 22.86 m. Example: 10
                    // m becomes 18 m, while 15 m would give 27 m and is capped.
                    radius = Math.Min(22.86f, radius * 1.8f);
                    found = HintPoint(zone.Anchor, radius, feet, out point, out length);
                }
                if (!found)
                {
                    _director.ZoneFailed(slot, now);
                    Plugin.Log.LogInfo(FormattableString.Invariant(
                        $"[Type05] director attempt failed robot {NetworkObjectId} at {now:F3} slot {slot} client {client}: no hint point within {radius:F2} m of {PointText(zone.Anchor)}, zone failures {_director.ZoneFailures(slot)}, excluded until {_director.ZoneFailureUntil(slot):F3}"));
                    continue;
                }
                // Time since the slot's last encounter, read before Assigned is called and used
                // only in the hint log.
                double quiet = now - _director.LastEncounter(slot);
                _director.Assigned(slot, now, config.DirectorIntervalSeconds.Value, strength);
                float approach = Type05DirectorRules.ApproachSeconds(length, config.WalkSpeed.Value);
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] director hint robot {NetworkObjectId} at {now:F3} slot {slot} client {client}: anchor {PointText(zone.Anchor)} ({(zone.FromNoise ? "noise" : "grid")}), point {PointText(point)}, radius {radius:F2} m, anchor distance {Type05Point.Distance(point, zone.Anchor):F2} m, player distance {Type05Point.Distance(point, feet):F2} m, quiet {quiet:F1} s, interval {_director.NextHint - now:F2} s, path {length:F2} m, approach {approach:F1} s"));
                BeginOrder(Type05SearchSource.Hint, point, approach, client, now, clipNow);
                _director.HintBegun(slot, now);
                return;
            }
            // Reached only after three failed zone attempts.
            _director.AttemptsFailed(now);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director attempt failed robot {NetworkObjectId} at {now:F3}: 3 attempts, failures {_director.FailedAttempts}, next {_director.NextHint:F3}"));
        }

        /// <summary>
        /// Makes up to 12 random probes around the anchor. Each is at a uniform angle and at
        /// between 0.25 and 1 times the radius, at the anchor's height; for example, radius 8 gives
        /// 2 to 8 m. A probe is snapped within 2.032 m and must pass HintPointOk. The first
        /// candidate with a path wins. The search stops early after four candidates passed the
        /// check but had no path.
        /// </summary>
        private bool HintPoint(Type05Point anchor, float radius, Type05Point feet, out Type05Point point, out float length)
        {
            point = default;
            length = 0f;
            int areaMask = agent.areaMask;
            Type05Point from = ToPoint(transform.position);
            int valid = 0;
            for (int i = 0; i < 12 && valid < 4; i++)
            {
                double angle = _random.NextDouble() * 2d * Math.PI;
                float distance = radius * (0.25f + 0.75f * (float)_random.NextDouble());
                var probe = new Vector3(anchor.X + distance * (float)Math.Cos(angle), anchor.Y,
                    anchor.Z + distance * (float)Math.Sin(angle));
                if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 2.032f, areaMask)) continue;
                Type05Point candidate = ToPoint(hit.position);
                if (!Type05DirectorRules.HintPointOk(candidate, anchor, radius, feet)) continue;
                valid++;
                if (_world.PathLength(from, candidate, out length))
                {
                    point = candidate;
                    return true;
                }
            }
            // Resets length because a failed PathLength call may have written to it.
            length = 0f;
            return false;
        }

        /// <summary>
        /// Records the owner so ApplyWithdrawal can match "order ends". The search starts with slot
        /// -1 and no client, since no real clue exists yet, and is tagged with its source and
        /// approach time.
        /// </summary>
        private void BeginOrder(Type05SearchSource source, Type05Point point, float approach, ulong owner, double now, double clipNow)
        {
            _orderClient = owner;
            string reason = source == Type05SearchSource.Hint ? "director hint" : "cold trail";
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director order begin robot {NetworkObjectId} at {now:F3}: {source}, point {PointText(point)}, approach {approach:F1} s, for client {ClientText(owner)}"));
            BeginSearch(-1, ulong.MaxValue, ToVector(point), reason, false, clipNow, source, approach);
        }

        /// <summary>
        /// Converts a hint or cold-trail search into a Real one for the client whose clue took
        /// over. After this, withdrawals match _searchClientId, and a stopped director no longer
        /// ends the search.
        /// </summary>
        private void PromoteOrder(ulong clientId, string clue, double now)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director order promote robot {NetworkObjectId} at {now:F3}: {_searchSource} by {clue}, client {ClientText(clientId)}"));
            _searchSource = Type05SearchSource.Real;
            _searchClientId = clientId;
            _searchTrailOwner = TrailOwner(clientId);
            _searchRestartDue = false;
        }

        /// <summary>
        /// Stores the hunt's search point as a trail owned by _searchTrailOwner. A false return
        /// means a duplicate. The stored log reads the due time of the last trail entry.
        /// </summary>
        private void RecordColdTrail(double now)
        {
            if (_director == null || !_directorRunning || !Plugin.ModConfig.ColdTrails.Value) return;
            Type05Point point = _hunt.SearchPoint;
            ulong owner = _searchTrailOwner;
            if (!_director.RecordTrail(point, owner, now, _random.NextDouble(), out bool evicted))
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] cold trail duplicate robot {NetworkObjectId} at {now:F3}: point {PointText(point)}, owner {ClientText(owner)}, count {_director.TrailCount}"));
                return;
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] cold trail stored robot {NetworkObjectId} at {now:F3}: point {PointText(point)}, owner {ClientText(owner)}, due {_director.TrailDue(_director.TrailCount - 1):F3}, count {_director.TrailCount}{(evicted ? ", oldest evicted" : "")}"));
        }

        /// <summary>
        /// Counts stimuli even when the director is not running, as long as it exists;
        /// ApplyWithdrawal uses the counter to detect a newer clue.
        /// </summary>
        private void DirectorStimulus(double now)
        {
            if (_director == null) return;
            _director.Stimulus(now);
            _stimuli++;
        }

        /// <summary>
        /// Only noises attributed to a client reach the director. Their range comes from the
        /// current hearing settings and the noise's loudness and kind.
        /// </summary>
        private void DirectorNoise(in Type05Noise noise, double now)
        {
            if (_director == null || !_directorRunning || !noise.HasClient) return;
            Type05SensesSettings settings = HearingSettings();
            _director.Noise(noise.Slot, noise.ClientId, noise.Kind,
                Type05Hearing.Range(noise.Loudness, noise.Kind, in settings), noise.Position, now);
        }

        /// <summary>
        /// Escapes are recorded only with both AdaptivePressure and SearchTactics enabled, the same
        /// pair that makes SendHint adaptive.
        /// </summary>
        private void DirectorEscape(double now)
        {
            Type05Config config = Plugin.ModConfig;
            if (_director == null || !_directorRunning || !config.AdaptivePressure.Value || !config.SearchTactics.Value) return;
            _director.Escaped(now, true);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director escape robot {NetworkObjectId} at {now:F3}: escapes {_director.Escapes}"));
        }

        private void LogRecord(int slot, Type05DirectorTrack track, ulong before, ulong clientId, PlayerControllerB player, double now)
        {
            // "died" needs a non-null dead player; a missing player counts as having left.
            string why = player == null || !player.isPlayerDead ? "left" : "died";
            string change;
            switch (track)
            {
                case Type05DirectorTrack.Removed:
                    change = FormattableString.Invariant($"removed client {before} ({why})");
                    break;
                case Type05DirectorTrack.Created:
                    change = FormattableString.Invariant($"created client {clientId}");
                    break;
                // Any track other than Removed or Created is logged as a replacement of the slot's
                // client.
                default:
                    change = FormattableString.Invariant($"removed client {before} (replaced), created client {clientId}");
                    break;
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] director record robot {NetworkObjectId} at {now:F3} slot {slot}: {change}"));
            int orphaned = _director.OrphanedTrails;
            if (orphaned > 0)
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] cold trail orphaned robot {NetworkObjectId} at {now:F3} slot {slot}: {orphaned} trails of client {before} lost their owner, count {_director.TrailCount}"));
            }
        }

        private static string ClientText(ulong clientId)
        {
            // ulong.MaxValue is the no-client value used throughout the director code.
            return clientId != ulong.MaxValue ? clientId.ToString(CultureInfo.InvariantCulture) : "none";
        }

        private static string PointText(Type05Point point)
        {
            return FormattableString.Invariant($"({point.X:F2}, {point.Y:F2}, {point.Z:F2})");
        }

        /// <summary>
        /// Clears the trap only when an active trap is on the door whose weld vanished.
        /// </summary>
        private void OnHostWeldVanished(ulong door, int weldId, string reason)
        {
            if (_trap.Active && _trap.Door == door) ClearTrap(reason);
        }

        /// <summary>
        /// The ledger is readable by everyone and writable only by the server. Refusal log times
        /// start at negative infinity, so any comparison treats them as long past.
        /// </summary>
        private void AwakeDoorLedger()
        {
            _doorLedger = new NetworkList<Type05DoorRecord>(null, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
            Array.Fill(_pressRefusalLogAt, double.NegativeInfinity);
        }

        /// <summary>
        /// Reconciles at once if the list already holds entries when spawning, since no change
        /// event fires for those. Only the server builds the door map.
        /// </summary>
        private void OnNetworkSpawnDoorLedger()
        {
            _doorLedger.OnListChanged += OnDoorLedgerChanged;
            if (_doorLedger.Count > 0) ReconcileDoors();
            if (IsServer) Type05DoorMap.EnsureBuilt();
        }

        private void OnNetworkDespawnDoorLedger()
        {
            _doorLedger.OnListChanged -= OnDoorLedgerChanged;
            // The handler is removed before doors held here are released.
            ReleaseDoorsHere("despawn");
        }

        private void OnDoorLedgerChanged(NetworkListEvent<Type05DoorRecord> change)
        {
            ReconcileDoors();
        }

        /// <summary>
        /// Handles reconcile and seal-guard work that was flagged to run on the next update.
        /// </summary>
        private void UpdateDoorLedger()
        {
            if (_doorReconcile) ReconcileDoors();
            if (_sealGuardPending)
            {
                Type05State state = State;
                ApplySealGuard(in state);
            }
        }

        /// <summary>
        /// Server-only. It refuses and returns 0 unless this robot and the group are spawned and
        /// the group has geometry. Status 1 marks a weld, with clamped integrity as both current
        /// and maximum. The door is dropped from other robots before this ledger writes it.
        /// </summary>
        internal int HostCommitWeld(Type05DoorGroup group, Vector3 seamLocal)
        {
            if (!IsServer || !IsSpawned || group == null || !group.Spawned || !group.HasGeometry) return 0;
            int integrity = Type05DoorRules.ClampIntegrity(Plugin.ModConfig.WeldIntegrity.Value);
            Type05DoorRecord record = NewRecord(group, seamLocal);
            record.Status = 1;
            record.Integrity = (ushort)integrity;
            record.MaxIntegrity = (ushort)integrity;
            DropFromOtherRobots(group.Id, "weld");
            WriteDoorRecord(group.Id, record, "weld");
            return record.WeldId;
        }

        /// <summary>
        /// Reads any existing record before overwriting it, to keep its seam and learn whether it
        /// was a weld; a new record gets a zero seam. Status 2 marks a cut, and a replaced weld is
        /// reported as vanished after the write.
        /// </summary>
        internal bool HostCommitCut(Type05DoorGroup group)
        {
            if (!IsServer || !IsSpawned || group == null || !group.Spawned) return false;
            DropFromOtherRobots(group.Id, "cut");
            int index = IndexOfDoor(group.Id);
            bool welded = index >= 0 && _doorLedger[index].Status == 1;
            int weldId = index >= 0 ? _doorLedger[index].WeldId : 0;
            Type05DoorRecord record = NewRecord(group, index >= 0 ? _doorLedger[index].Seam : Vector3.zero);
            record.Status = 2;
            WriteDoorRecord(group.Id, record, "cut");
            if (welded) OnHostWeldVanished(group.Id, weldId, "cut");
            return true;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited. Only welds (status
        /// 1) are removed, and cut records stay.
        /// </summary>
        internal void HostReleaseWelds(string reason)
        {
            if (!IsServer || _doorLedger == null) return;
            for (int i = _doorLedger.Count - 1; i >= 0; i--)
            {
                Type05DoorRecord record = _doorLedger[i];
                if (record.Status != 1) continue;
                ulong door = DoorId(in record);
                _doorLedger.RemoveAt(i);
                LogLedger(door, in record, "removed", reason);
                OnHostWeldVanished(door, record.WeldId, reason);
            }
        }

        /// <summary>
        /// Removes the door's record whatever its status. The vanished-weld handling runs only if
        /// that record was a weld.
        /// </summary>
        internal void HostDropDoor(ulong door, string reason)
        {
            if (!IsServer || _doorLedger == null) return;
            int index = IndexOfDoor(door);
            if (index < 0) return;
            Type05DoorRecord record = _doorLedger[index];
            _doorLedger.RemoveAt(index);
            LogLedger(door, in record, "removed", reason);
            if (record.Status == 1) OnHostWeldVanished(door, record.WeldId, reason);
        }

        /// <summary>
        /// Matches the door against either the main or the twin reference of each weld record.
        /// Because the list is readable everywhere, this also works off the server.
        /// </summary>
        internal bool Welded(DoorLock door)
        {
            if (door == null || _doorLedger == null) return false;
            for (int i = 0; i < _doorLedger.Count; i++)
            {
                Type05DoorRecord record = _doorLedger[i];
                if (record.Status != 1) continue;
                if ((record.Door.TryGet(out DoorLock main, NetworkManager) && main == door)
                    || (record.Twin.TryGet(out DoorLock twin, NetworkManager) && twin == door))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// weldId is 0 whenever the door has no weld record.
        /// </summary>
        internal bool TryWeldOf(ulong door, out int weldId)
        {
            int index = IndexOfDoor(door);
            bool welded = index >= 0 && _doorLedger[index].Status == 1;
            weldId = welded ? _doorLedger[index].WeldId : 0;
            return welded;
        }

        /// <summary>
        /// Silently does nothing unless this robot, the door and the round are present and spawned.
        /// Otherwise it asks the server, passing the round's map seed along with the weld id.
        /// </summary>
        internal void SendWeldPress(DoorLock door, int weldId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (!IsSpawned || door == null || !door.IsSpawned || round == null) return;
            RequestWeldPressServerRpc(new NetworkBehaviourReference(door), weldId, round.randomMapSeed, default(ServerRpcParams));
        }
    }
}
