/*
 * Moves the "mind" between the bodies tracked by `_ledger` and runs the hearing pipeline that
 * feeds it. When a body wakes from a handover, ResumeAfterHandover checks that the carried target
 * and noise still exist, copies them, and asks Type05HandoverRules.WakeNext what to do next. It
 * then clears the carried fields and starts a hunt, search, investigation, ambush or work.
 * UpdateHandover and ChaseHandover are polled with rule and clip times; they share the half-second
 * `_handoverCheckAt` throttle and are vetoed through HandoverVeto, with throttled logging in
 * Reject. Noises enter through HearPlayer, HearExplosion or HearBodyImpact, pass Admit's throttle
 * into a bounded queue, and are handled later by DrainNoises and HearNoise. Most handover methods
 * do nothing unless `_ledger` exists and is Ready, and despawn sets it to null.
 */
using System;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;
using BrataVex.World;

namespace BrataVex
{
    public sealed partial class Type05AI : EnemyAI
    {
        /// <summary>The body a handover wakes in reads what the mind carried through the hop
        /// and decides what comes next: a hunt, a search, an investigation of a carried noise,
        /// an ambush, or work.</summary>
        private void ResumeAfterHandover(double ruleNow, double clipNow)
        {
            // What the mind is pursuing, re-read through its (possibly quit) client identity
            // before anything else.
            int carriedSlot = -1;
            ulong carriedClient = 0UL;
            // An active hunt's handle takes precedence over the separately carried target fields.
            // When neither is present, carriedSlot stays -1 and no target is read.
            if (_hunt.Active)
            {
                carriedSlot = _hunt.Slot;
                carriedClient = _hunt.ClientId;
            }
            else if (_hasCarriedTarget)
            {
                carriedSlot = _carriedTargetSlot;
                carriedClient = _carriedTargetClient;
            }
            TargetReadout readout = default;
            // The read result only matters when a slot was carried. Lost is the default, so a wake
            // with no target behaves like a lost one in the checks below.
            TargetRead read = TargetRead.Lost;
            if (carriedSlot != -1)
            {
                // ReadTarget fills readout, whose sample decides visibility below and is passed on
                // to ResumeSighting.
                read = ReadTarget(carriedSlot, carriedClient, out readout);
            }
            // A carried target that can no longer be read is dropped. The cancel is logged with
            // GoneReason, any hunt handle is cleared and the chase ended, and carriedSlot becomes
            // -1 so WakeNext sees no target.
            if (carriedSlot != -1 && read == TargetRead.Lost)
            {
                LogHandoverCancel(GoneReason(carriedSlot, carriedClient),
                    FormattableString.Invariant($"target {carriedSlot}/{carriedClient}"), ruleNow);
                if (_hunt.Active)
                {
                    _hunt.ClearHandle();
                    _senses.EndChase();
                }
                carriedSlot = -1;
            }
            // A carried noise tied to a player is dropped when that slot no longer holds the same
            // controlled, living client. Noises without a client, such as explosions and body
            // impacts, are always kept.
            if (_hasHandoverNoise && _handoverNoise.HasClient
                && !HoldsSlot(_handoverNoise.Slot, _handoverNoise.ClientId))
            {
                LogHandoverCancel(GoneReason(_handoverNoise.Slot, _handoverNoise.ClientId),
                    FormattableString.Invariant(
                        $"noise {_handoverNoise.Source} of {_handoverNoise.Slot}/{_handoverNoise.ClientId}"), ruleNow);
                _hasHandoverNoise = false;
            }
            // Visibility needs a full Read, not just a target that is not lost, plus a positive
            // sight check on the sample under the current senses settings.
            bool carryTarget = carriedSlot != -1;
            bool visible = carryTarget && read == TargetRead.Read
                && Type05Sight.Visible(readout.Sample, _sensesSettings);
            // These locals copy the carried state because ClearCarried below wipes the fields. The
            // switch still needs the noise, the search flag and the target point after that.
            bool searching = _handoverSearching;
            bool hunting = _hunt.Active;
            bool hasNoise = _hasHandoverNoise;
            Type05Noise noise = _handoverNoise;
            Vector3 targetPoint = _carriedTargetPoint;
            // Ambush is offered to WakeNext only while an ambush is live and its deadline has not
            // passed. For example, with _ambushUntil 20.0, a wake at 19.9 qualifies and a wake at
            // 20.0 does not.
            Type05WakeNext next = Type05HandoverRules.WakeNext(carryTarget,
                visible, hasNoise, searching,
                _ambushLive && ruleNow < _ambushUntil);
            ClearCarried();
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover resume robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation}: body {_ledger.Current}, next {next}, slot {carriedSlot} client {(carryTarget ? carriedClient.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none")}, visible {Flag(visible)}"));
            // Any choice other than Ambush ends a live ambush, and it is logged as expired.
            if (_ambushLive && next != Type05WakeNext.Ambush)
            {
                EndAmbush("expired", ruleNow);
            }
            // A woken body always has its head lamp lit, using the configured range and beam
            // width.
            if (!State.HeadLampOn)
            {
                WriteSense(Type05ClipPlan.WithLamp(State, true, _sensesSettings.LampRange,
                    _sensesSettings.LampBeamWidth));
            }
            // A carried search stops unless the wake continues it. The log records which choice
            // replaced it.
            if (searching && next != Type05WakeNext.Search)
            {
                _senses.Searching = false;
                LogSearchEnd("handover", next.ToString(), ruleNow);
            }
            // The hunt handle is kept only for Hunt, which uses it below, and for Search, which
            // ends the hunt or resumes its search on its own path.
            if (hunting && next != Type05WakeNext.Hunt && next != Type05WakeNext.Search)
            {
                _hunt.ClearHandle();
                _senses.EndChase();
            }
            switch (next)
            {
                case Type05WakeNext.Hunt:
                    // Hunt can be chosen without an active hunt when a carried target is read and
                    // visible. In that case the sighting restarts the pursuit from the readout and
                    // carried point.
                    if (!hunting)
                    {
                        ResumeSighting(carriedSlot, carriedClient, readout, targetPoint, ruleNow, clipNow);
                        break;
                    }
                    // Resetting _chaseSince makes ChaseHandover's minimum pursuit time count from
                    // this wake, not from the chase in the previous body.
                    _chaseSince = ruleNow;
                    _senses.ChasedSlot = carriedSlot;
                    ResetHuntLines();
                    ReadNewTarget(carriedSlot, carriedClient, ruleNow);
                    WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Hunting, carriedSlot, 0d));
                    HuntFromStand(clipNow, "handover");
                    break;
                case Type05WakeNext.Search:
                    // With a carried target, a hunt that comes back as Search is ended as
                    // TargetLost, and that path handles the rest. Without a hunt, a fresh search
                    // starts at the carried point with slot -1 and the carried client.
                    if (carryTarget)
                    {
                        if (hunting)
                        {
                            EndHunt(Type05HuntEnd.TargetLost, ruleNow, clipNow);
                            break;
                        }
                        BeginSearch(-1, carriedClient, targetPoint, "handover", false, clipNow);
                    }
                    else
                    {
                        // With no target, the hunt's own search resumes: the look is aimed at its
                        // search point and the look timer is stamped. Planning runs only when the
                        // hunt uses tactics.
                        _hunt.ResumeSearch();
                        _senseLook = SearchLook(ToVector(_hunt.SearchPoint));
                        _senseHasLook = true;
                        _lastLookWrite = ruleNow;
                        WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Searching, -1, 0d));
                        if (_hunt.Tactics)
                        {
                            PlanSearch(ruleNow);
                        }
                        StandForSense(clipNow);
                    }
                    break;
                case Type05WakeNext.Investigate:
                    // Calling Hearing creates the hearing state if this body has none yet.
                    // HearNoise's ignore logging reads _hearing.
                    Hearing(StartOfRound.Instance);
                    HearNoise(noise, clipNow);
                    // If the carried noise neither started an investigation nor set any sense
                    // phase, the body falls back to work instead of standing idle.
                    if (!_senses.Investigating && State.SensePhase == Type05SensePhase.None)
                    {
                        StartWork(clipNow);
                    }
                    break;
                case Type05WakeNext.Ambush:
                    BeginAmbushHold(ruleNow, clipNow);
                    break;
                // Every other choice, including plain work, restarts the work loop.
                default:
                    StartWork(clipNow);
                    break;
            }
        }

        /// <summary>
        /// Work means starting the loop and moving to its next stop at the given clip time.
        /// </summary>
        private void StartWork(double start)
        {
            BeginLoop();
            NextStop(start);
        }

        /// <summary>
        /// Resets every carried field to its empty value. Slot -1 is the same "no target" marker
        /// that ResumeAfterHandover checks.
        /// </summary>
        private void ClearCarried()
        {
            _handoverSearching = false;
            _hasHandoverNoise = false;
            _handoverNoise = default;
            _hasCarriedTarget = false;
            _carriedTargetSlot = -1;
            _carriedTargetClient = 0UL;
            _carriedTargetPoint = default;
        }

        /// <summary>
        /// Casting to uint makes a negative slot fail the bounds test, because -1 becomes
        /// 4294967295. The result is true only if that slot holds a controlled, living player with
        /// the same actualClientId.
        /// </summary>
        private static bool HoldsSlot(int slot, ulong clientId)
        {
            PlayerControllerB[] all = StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts : null;
            PlayerControllerB candidate = all != null && (uint)slot < (uint)all.Length ? all[slot] : null;
            return candidate != null && candidate.actualClientId == clientId
                && candidate.isPlayerControlled && !candidate.isPlayerDead;
        }

        /// <summary>
        /// Returns "identity-changed" only when the slot holds a controlled player with a different
        /// client id. An empty slot, an uncontrolled player or the same client (for example dead)
        /// gives "target-lost".
        /// </summary>
        private static string GoneReason(int slot, ulong clientId)
        {
            PlayerControllerB[] all = StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts : null;
            PlayerControllerB candidate = all != null && (uint)slot < (uint)all.Length ? all[slot] : null;
            if (candidate == null || !candidate.isPlayerControlled || candidate.actualClientId == clientId)
            {
                return "target-lost";
            }
            return "identity-changed";
        }

        /// <summary>A working body stops, idles, and waits half a second before the work
        /// handover is decided.</summary>
        private bool ScheduleWorkHandover(double start)
        {
            // Without a ready ledger there is nowhere to hand over, so nothing is scheduled and
            // the caller gets false.
            if (_ledger == null || !_ledger.Ready)
            {
                return false;
            }
            StopAgent();
            EnterIdle(start);
            // The HandoverWait step is what UpdateHandover checks when the deadline arrives.
            // Scheduled at RuleNow 10.0, the work handover runs on the first update at or after
            // 10.5.
            _step = MotionStep.HandoverWait;
            _workHandoverAt = RuleNow + 0.5;
            return true;
        }

        private bool UpdateHandover(double clipNow)
        {
            if (_ledger == null || !_ledger.Ready)
            {
                return false;
            }
            double ruleNow = RuleNow;
            if (ruleNow >= _workHandoverAt)
            {
                // The deadline is used up even if the step has changed, so a body that left
                // HandoverWait drops the work handover and moves on to the other checks.
                _workHandoverAt = double.PositiveInfinity;
                if (_step == MotionStep.HandoverWait)
                {
                    WorkHandover(ruleNow, clipNow);
                    return true;
                }
            }
            // Checks run in a fixed order (ambush, proximity, then search intercept and ambush
            // handover), and the first one that acts ends this update.
            if (UpdateAmbush(ruleNow, clipNow))
            {
                return true;
            }
            if (ProximityHandover(ruleNow, clipNow))
            {
                return true;
            }
            // Search intercepts and ambush checks below run only for real searches (not a hint's
            // or a cold trail's), and at most once each half second.
            if (State.SensePhase != Type05SensePhase.Searching || _searchSource != Type05SearchSource.Real
                || ruleNow < _handoverCheckAt)
            {
                return false;
            }
            // ChaseHandover uses the same _handoverCheckAt throttle, so the two never check more
            // than once per half second between them.
            _handoverCheckAt = ruleNow + 0.5;
            // During the early search window, a body closer to the last known point may take over.
            // The transfer radius comes from this body's distance to that point, the takeover
            // distance and twice that distance.
            if (Type05HandoverRules.InWindow(ruleNow, _earlySearchUntil))
            {
                Type05Point last = _hunt.LastKnown;
                float radius = Plugin.ModConfig.TakeoverDistance.Value;
                float transfer = Type05HandoverRules.TransferRadius(
                    Vector3.Distance(transform.position, ToVector(last)), radius, 2f * radius);
                if (CloserBodyHandover(Type05HandoverKind.SearchIntercept, last, transfer, ruleNow, clipNow))
                {
                    return true;
                }
            }
            return AmbushHandover(ruleNow, clipNow);
        }

        private void WorkHandover(double ruleNow, double clipNow)
        {
            // The decision stays "continue" when a veto refuses the handover, and it is only
            // logged.
            string decision = "continue";
            if (!Refused(Type05HandoverKind.Work, ruleNow, clipNow))
            {
                // PickWork chooses a target body from the ledger with a fresh random draw, using
                // _handoverIndices. A negative result means no body qualified.
                int to = Type05HandoverRules.PickWork(_ledger, clipNow, _random.Next(), _handoverIndices);
                if (to < 0)
                {
                    decision = "none-eligible";
                }
                else
                {
                    LogChoose(Type05HandoverKind.Work, to, ruleNow,
                        FormattableString.Invariant($"stops {_loop.Done}/{_loop.Target}"));
                    if (TryHandover(Type05HandoverKind.Work, to, ruleNow, clipNow))
                    {
                        decision = "transfer";
                    }
                }
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover work robot {NetworkObjectId} at {ruleNow:F3}: stops {_loop.Done}/{_loop.Target}, decision {decision}"));
            // Any outcome except a completed transfer (refused, none eligible or a failed
            // TryHandover) restarts work in this body, so it never stays in HandoverWait.
            if (decision != "transfer")
            {
                StartWork(clipNow);
            }
        }

        /// <summary>A running chase hands the mind to a closer body within the transfer radius.
        /// Checks run half a second apart.</summary>
        private bool ChaseHandover(Vector3 feet, double ruleNow, double clipNow)
        {
            // A chase is checked at most once per half second, and only while the ledger is ready.
            if (_ledger == null || !_ledger.Ready || ruleNow < _handoverCheckAt)
            {
                return false;
            }
            _handoverCheckAt = ruleNow + 0.5;
            Type05Config config = Plugin.ModConfig;
            // Chases shorter than the configured transfer delay are rejected. Reject throttles the
            // log so this does not repeat every half second.
            if (!Type05HandoverRules.PursuitLongEnough(_chaseSince, ruleNow,
                config.TransferDelay.Value))
            {
                Reject(Type05HandoverKind.Chase, HandoverReject.MinimumChase, ruleNow);
                return false;
            }
            float radius = config.TakeoverDistance.Value;
            // The arguments here are the distance to the target's feet, CornerPassRadius times the
            // takeover distance, and the takeover distance. This is a different combination from
            // the search intercept's.
            float transfer = Type05HandoverRules.TransferRadius(
                Vector3.Distance(transform.position, feet), CornerPassRadius * radius, radius);
            return CloserBodyHandover(Type05HandoverKind.Chase, ToPoint(feet), transfer, ruleNow, clipNow);
        }

        /// <summary>Remembers when the body was depleted; a pending handover wake is
        /// dropped.</summary>
        private void NoteDepletion(double clipNow)
        {
            // _depletedAt is passed to HandoverVeto as an input for later handover decisions.
            _depletedAt = clipNow;
            if (_ledger != null && _ledger.Ready)
            {
                PrepareMind();
            }
            // A pending handover wake is cancelled: the hunt handle is cleared, the senses get an
            // outcome with slot -1, and the carried state is wiped so a later wake starts empty.
            if (_handoverWake)
            {
                _handoverWake = false;
                _hunt.ClearHandle();
                _senses.Outcome(-1, false, false);
                ClearCarried();
            }
        }

        private void NoteDepletedBy(PlayerControllerB player)
        {
            // Slot, client and position are recorded only for a controlled, living player.
            // Otherwise just the flag becomes false and the older fields are left as they were.
            _depletedByPlayer = player != null && player.isPlayerControlled && !player.isPlayerDead;
            if (!_depletedByPlayer)
            {
                return;
            }
            // playerClientId is used as the slot index, the same way HearPlayer does.
            _depletedBySlot = (int)player.playerClientId;
            _depletedByClient = player.actualClientId;
            _depletedByPoint = player.transform.position;
        }

        /// <summary>True when another body survives for the mind to move to; false when this
        /// is the last body.</summary>
        private bool HoldsFallForHandover()
        {
            if (_ledger == null || !_ledger.Ready)
            {
                return false;
            }
            int survivors = 0;
            // Counts bodies other than the current one that the ledger reports as surviving. One
            // survivor is enough for the mind to move.
            for (int previous = 0; previous < _ledger.Count; previous++)
            {
                if (previous != _ledger.Current && _ledger.Survives(previous))
                {
                    survivors++;
                }
            }
            bool hold = survivors > 0;
            // A "last-body" result is logged on every call. "mind-moves" is logged once, until a
            // last-body result clears _finalHoldLogged again.
            if (!hold || !_finalHoldLogged)
            {
                _finalHoldLogged = hold;
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] handover final robot {NetworkObjectId} at {RuleNow:F3}: body {_ledger.Current}, survivors {survivors}, policy {(hold ? "mind-moves" : "last-body")}"));
            }
            return hold;
        }

        internal void OnBodyRemovedHandover(int body)
        {
            if (_ledger == null || !_ledger.Ready)
            {
                return;
            }
            // Ends the ambush only when the removed body is the one the mind currently occupies.
            _ledger.MarkRemoved(body);
            if (body == _ledger.Current)
            {
                EndAmbush("body-removed", RuleNow);
            }
        }

        internal void OnShipLeaveHandover()
        {
            if (_ledger == null)
            {
                return;
            }
            // A live ambush is cancelled when the round closes, and the deadline is logged.
            if (_ambushLive)
            {
                LogHandoverCancel("round-closed", FormattableString.Invariant(
                    $"ambush until {_ambushUntil:F3}"), RuleNow);
                _ambushLive = false;
            }
            // Positive infinity means no work handover is pending. Anything else is logged as
            // cancelled and set to negative infinity.
            if (double.IsPositiveInfinity(_workHandoverAt))
            {
                return;
            }
            LogHandoverCancel("round-closed", "work", RuleNow);
            _workHandoverAt = double.NegativeInfinity;
        }

        private void OnNetworkDespawnHandover()
        {
            if (_ledger == null)
            {
                return;
            }
            // Builds a comma-joined list of pending items. For example, pending work plus a live
            // ambush gives "work, ambush until 12.500". Null means nothing was pending, so nothing
            // is logged.
            string pending = double.IsPositiveInfinity(_workHandoverAt) ? null : "work";
            if (_handoverWake)
            {
                pending = (pending == null ? string.Empty : pending + ", ")
                    + FormattableString.Invariant($"wake into body {_ledger.Current}");
            }
            if (_ambushLive)
            {
                pending = (pending == null ? string.Empty : pending + ", ")
                    + FormattableString.Invariant($"ambush until {_ambushUntil:F3}");
            }
            if (pending != null)
            {
                LogHandoverCancel("actor-despawn", pending, RuleNow);
            }
            // Setting the ledger to null makes every ledger-guarded method above return early
            // after despawn. The flags and carried state are reset to their idle values.
            _ledger = null;
            _handoverWake = false;
            _workHandoverAt = double.PositiveInfinity;
            _ambushLive = false;
            _ambushHolding = false;
            ClearCarried();
        }

        private bool Refused(Type05HandoverKind kind, double ruleNow, double clipNow)
        {
            // Any veto other than None is logged through Reject. The enum value is cast straight
            // to HandoverReject for that.
            Type05HandoverVeto veto = HandoverVeto(kind, clipNow);
            if (veto == Type05HandoverVeto.None)
            {
                return false;
            }
            Reject(kind, (HandoverReject)veto, ruleNow);
            return true;
        }

        private Type05HandoverVeto HandoverVeto(Type05HandoverKind kind, double clipNow)
        {
            Type05State state = State;
            // A round counts as active only if Type05Wake reports it active and its rules are not
            // closed.
            bool roundActive = Type05Wake.RoundActive && !Type05Wake.Rules.Closed;
            bool stunned = EnemyStun.IsStunned(this);
            bool scan = ScanActive(clipNow);
            Type05Body body;
            // locatable records whether a body component exists for the ledger's current index.
            bool locatable = Type05Body.TryGet(_ledger.Current, out body);
            Type05HandoverInputs inputs = new Type05HandoverInputs(kind, FirstWakeDone, roundActive,
                isEnemyDead, stunned, CatchBusy, DoorBusy, scan, locatable,
                state.Phase, state.SensePhase, clipNow, _depletedAt, true);
            Type05HandoverVeto result = Type05HandoverRules.Veto(inputs);
            // For voluntary kinds, when the first pass gives None or CurrentGone and the spot is
            // not clear, the veto is computed again with the last input false. The door and
            // overlap check only runs when that is needed.
            if (Type05HandoverRules.IsVoluntary(kind)
                && (result == Type05HandoverVeto.None || result == Type05HandoverVeto.CurrentGone)
                && !RetireSpotClear())
            {
                inputs = new Type05HandoverInputs(kind, FirstWakeDone, roundActive, isEnemyDead,
                    stunned, CatchBusy, DoorBusy, scan, locatable, state.Phase, state.SensePhase,
                    clipNow, _depletedAt, false);
                result = Type05HandoverRules.Veto(inputs);
            }
            return result;
        }

        private bool RetireSpotClear()
        {
            Vector3 position = transform.position;
            Type05DoorMap.NearestDoor(position, out float doorMetres, out float doorSpan);
            // The spot test combines the distance to the nearest door, that door's span and
            // whether anything overlaps the body's standing capsule.
            return Type05HandoverRules.RetireSpotOk(doorMetres, doorSpan, RetireOverlaps(position));
        }

        /// <summary>True when another body or a live player stands where this body would
        /// appear after retiring.</summary>
        private bool RetireOverlaps(Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            float radius = Plugin.BodyBlockerRadius;
            // The capsule runs from the blocker bottom plus radius up to the blocker top minus
            // radius. Max keeps the top point from dropping below the bottom one when the blocker
            // is short.
            float offset = Plugin.BodyBlockerBottom + radius;
            Vector3 point1 = position + Vector3.up * offset;
            Vector3 point2 = position + Vector3.up * Mathf.Max(offset, Plugin.BodyBlockerTop - radius);
            // The players mask is used only when StartOfRound exists. Without it, only the body
            // blocker layer is tested.
            int mask = (round != null ? round.playersMask : 0) | (1 << Plugin.BodyBlockerLayer);
            // The non-allocating query writes into _retireHits, so hits beyond that buffer's
            // length are not seen.
            int count = Physics.OverlapCapsuleNonAlloc(point1, point2, radius, _retireHits, mask,
                QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; index++)
            {
                Collider hit = _retireHits[index];
                // Colliders belonging to this body are skipped.
                if (hit == null || hit.transform.IsChildOf(transform))
                {
                    continue;
                }
                PlayerControllerB player = hit.GetComponentInParent<PlayerControllerB>();
                // A player hit blocks only if that player is controlled and alive. Any other hit
                // blocks only if it belongs to a Type05Body.
                if (player != null ? player.isPlayerControlled && !player.isPlayerDead
                    : hit.GetComponentInParent<Type05Body>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        private void Reject(Type05HandoverKind kind, HandoverReject reason, double ruleNow)
        {
            Type05State state = State;
            // The log identity packs the reason into the high byte and a detail into the low byte:
            // the sense phase for Sense, the phase for Phase, otherwise None. For example, reason
            // 7 with detail 3 gives 1795.
            int detail = reason == HandoverReject.Sense ? (byte)state.SensePhase
                : reason == HandoverReject.Phase ? (byte)state.Phase
                : (byte)Type05SensePhase.None;
            int identity = ((byte)reason << 8) | detail;
            int kindIndex = (byte)kind;
            // Per kind, a repeated identity is never logged again until a different one is logged,
            // and different reasons are still held at least one second apart.
            if (identity == _rejectKey[kindIndex] || ruleNow - _rejectAt[kindIndex] < 1d)
            {
                return;
            }
            _rejectKey[kindIndex] = identity;
            _rejectAt[kindIndex] = ruleNow;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover reject robot {NetworkObjectId} at {ruleNow:F3} ({HandoverKindText(kind)}): reason {HandoverRejectText(reason, state)}"));
        }

        private void LogChoose(Type05HandoverKind kind, int to, double ruleNow, string detail)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover choose robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation} ({HandoverKindText(kind)}): body {_ledger.Current} -> {to}, {detail}"));
        }

        private void LogHandoverCancel(string reason, string pending, double ruleNow)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover cancel robot {NetworkObjectId} at {ruleNow:F3}: reason {reason}, pending {pending}"));
        }

        /// <summary>
        /// Logs the spawned enemy count, how many of them are Type05AI, the current enemy power and
        /// the type's spawn count, so totals can be compared across handovers.
        /// </summary>
        private void LogInvariant(double ruleNow)
        {
            RoundManager round = RoundManager.Instance;
            int spawned = 0;
            int owned = 0;
            float power = 0f;
            if (round != null)
            {
                spawned = round.SpawnedEnemies.Count;
                for (int index = 0; index < spawned; index++)
                {
                    if (round.SpawnedEnemies[index] is Type05AI)
                    {
                        owned++;
                    }
                }
                power = round.currentEnemyPower;
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover invariant robot {NetworkObjectId} at {ruleNow:F3} gen {_ledger.Generation}: body {_ledger.Current}, enemies {spawned}, type05 {owned}, power {power:F1}, type count {enemyType.numberSpawned}"));
        }

        /// <summary>
        /// Kinds without their own case, including Destroyed, fall through to "destroyed".
        /// </summary>
        private static string HandoverKindText(Type05HandoverKind kind)
        {
            switch (kind)
            {
                case Type05HandoverKind.Chase:
                    return "chase";
                case Type05HandoverKind.SearchIntercept:
                    return "search";
                case Type05HandoverKind.Work:
                    return "work";
                case Type05HandoverKind.Proximity:
                    return "proximity";
                case Type05HandoverKind.Sound:
                    return "sound";
                case Type05HandoverKind.HuntedSound:
                    return "hunted sound";
                case Type05HandoverKind.Ambush:
                    return "ambush";
                case Type05HandoverKind.Depleted:
                    return "depleted";
                default:
                    return "destroyed";
            }
        }

        /// <summary>
        /// Reasons without their own case fall through to "equal-or-longer". Phase and Sense
        /// reasons append the current state value.
        /// </summary>
        private static string HandoverRejectText(HandoverReject reason, in Type05State state)
        {
            switch (reason)
            {
                case HandoverReject.FirstWake:
                    return "first-wake-pending";
                case HandoverReject.RoundClosed:
                    return "round-closed";
                case HandoverReject.Dead:
                    return "dead";
                case HandoverReject.Stunned:
                    return "stunned";
                case HandoverReject.Catch:
                    return "catch";
                case HandoverReject.Door:
                    return "door";
                case HandoverReject.Scan:
                    return "scan";
                case HandoverReject.Phase:
                    return "phase " + state.Phase;
                case HandoverReject.Sense:
                    return "sense " + state.SensePhase;
                case HandoverReject.Settling:
                    return "settling";
                case HandoverReject.RetireSpot:
                    return "retire-spot";
                case HandoverReject.CurrentGone:
                    return "current-gone";
                case HandoverReject.Ineligible:
                    return "ineligible";
                case HandoverReject.NoCandidate:
                    return "no-candidate";
                case HandoverReject.MinimumChase:
                    return "minimum-chase";
                case HandoverReject.OutsideRadius:
                    return "outside-radius";
                case HandoverReject.NoCompletePath:
                    return "no-complete-path";
                default:
                    return "equal-or-longer";
            }
        }

        /// <summary>The mind, when it runs on the server, is spawned and is in a phase that
        /// hears.</summary>
        internal static Type05AI Listening
        {
            get
            {
                // The mind is returned only on the server, once spawned, and in a phase that
                // hears. Otherwise the result is null.
                Type05AI mind = Type05Wake.Mind;
                return mind != null && mind.IsServer && mind.IsSpawned && Type05DamageRules.Hears(mind.State.Phase)
                    ? mind : null;
            }
        }

        /// <summary>The mind for noises: like Listening, but also answers while the director
        /// is running.</summary>
        internal static Type05AI NoiseMind
        {
            get
            {
                // A running director also makes the mind available, so noises still reach
                // DirectorNoise in phases that do not hear.
                Type05AI mind = Type05Wake.Mind;
                return mind != null && mind.IsServer && mind.IsSpawned
                    && (mind._directorRunning || Type05DamageRules.Hears(mind.State.Phase))
                    ? mind : null;
            }
        }

        internal void HearPlayer(Type05NoiseSource source, PlayerControllerB player, Vector3 position,
            bool crouched, bool sprinting, ulong key = 0UL)
        {
            StartOfRound round = StartOfRound.Instance;
            // Noises from missing, uncontrolled or dead players are dropped, as are those from
            // players whose slot is outside allPlayerScripts.
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || round == null)
            {
                return;
            }
            int slot = (int)player.playerClientId;
            if ((uint)slot >= (uint)round.allPlayerScripts.Length)
            {
                return;
            }
            Type05Noise noise = Type05NoiseTable.Describe(source, slot, ToPoint(position), crouched, sprinting);
            // Tagging the noise with the client id lets HoldsSlot later confirm that the same
            // player still owns the slot after a handover.
            noise = noise.FromClient(player.actualClientId);
            Admit(round, noise, key);
        }

        internal void HearExplosion(Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                // Explosions carry slot -1 and no client, so a handover never drops them as gone.
                Admit(round, Type05NoiseTable.Describe(Type05NoiseSource.Explosion, -1, ToPoint(position),
                    false, false), 0UL);
            }
        }

        /// <summary>False until the senses exist.</summary>
        internal bool FirstWakeDone
        {
            // FirstWakeDone is true once _senses exists. HearingSettings and HearNoise use the
            // same null test to tell the first wake from later ones.
            get { return _senses != null; }
        }

        /// <summary>A body hitting a wall or floor is heard like any other noise; before the
        /// first wake it is silent.</summary>
        internal void HearBodyImpact(Vector3 point)
        {
            StartOfRound round = StartOfRound.Instance;
            if (FirstWakeDone && round != null)
            {
                Admit(round, Type05NoiseTable.Describe(Type05NoiseSource.BodyImpact, -1, ToPoint(point),
                    false, false), 0UL);
            }
        }

        private void Admit(StartOfRound round, in Type05Noise noise, ulong key)
        {
            double ruleNow = RuleNow;
            // The director sees every noise first, even in phases that do not hear. Throttling and
            // queueing apply only after the phase check.
            DirectorNoise(noise, ruleNow);
            if (!Type05DamageRules.Hears(State.Phase))
            {
                return;
            }
            Type05HearingState hearing = Hearing(round);
            // Throttled noises are logged as ignored with their distance and hearing range, then
            // dropped without being queued.
            if (!hearing.Throttle.Admit(noise, key, ruleNow))
            {
                IgnoreNoise(in noise, ruleNow, Vector3.Distance(transform.position, ToVector(noise.Position)),
                    Type05Hearing.Range(noise.Loudness, noise.Kind, HearingSettings()), false, false, "throttled");
                return;
            }
            // Enqueue returns false when the queue is full (32, per the warning). The warning is
            // rate-limited per source and slot through NoiseLines.
            if (!hearing.Enqueue(noise) && hearing.NoiseLines.Allow(hearing.NoiseLineKey(noise.Source, noise.Slot), ruleNow))
            {
                Plugin.Log.LogWarning(FormattableString.Invariant(
                    $"[Type05] sense noise robot {NetworkObjectId} at {ruleNow:F3} {noise.Source} slot {noise.Slot}: the queue already holds 32 noises; dropped"));
            }
        }

        private Type05HearingState Hearing(StartOfRound round)
        {
            if (_hearing != null)
            {
                return _hearing;
            }
            // Hearing state is created lazily, sized to the number of player slots, and reused
            // afterwards. Its creation logs the wall mask used for line tests.
            _hearing = new Type05HearingState(round.allPlayerScripts.Length);
            int mask = round.collidersAndRoomMask;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] sense hearing start robot {NetworkObjectId} at {RuleNow:F3}: {_hearing.Slots} slots, wall mask {mask} ({LayerNames(mask)}), wall line ends {SettleSeconds:F2} m above the noise"));
            return _hearing;
        }

        private static string LayerNames(int mask)
        {
            System.Text.StringBuilder names = new System.Text.StringBuilder();
            // Each set bit is listed as its index and layer name. For example, mask 5 (bits 0 and
            // 2) lists layers 0 and 2, separated by a comma.
            for (int layer = 0; layer < 32; layer++)
            {
                if ((mask & (1 << layer)) == 0)
                {
                    continue;
                }
                if (names.Length > 0)
                {
                    names.Append(", ");
                }
                names.Append(FormattableString.Invariant($"{layer} {LayerMask.LayerToName(layer)}"));
            }
            return names.ToString();
        }

        private Type05SensesSettings HearingSettings()
        {
            // Before the first wake, hearing uses the configured senses. After it, the body's own
            // settings apply.
            return _senses == null ? Plugin.ModConfig.Senses : _sensesSettings;
        }

        /// <summary>Takes queued noises until a handover wake is underway. A noise the sleeper
        /// takes is not heard again here.</summary>
        private void DrainNoises(double clipNow)
        {
            if (_hearing == null || StartOfRound.Instance == null)
            {
                return;
            }
            // Draining stops as soon as _handoverWake is set, which HuntedNoiseHandover may do.
            // Any noises left stay queued.
            while (!_handoverWake && _hearing.TryDequeue(out Type05Noise noise))
            {
                // A noise the sleeper takes skips both the normal hearing and the hunted-noise
                // handover.
                if (SleeperHears(noise, clipNow))
                {
                    continue;
                }
                HearNoise(noise, clipNow);
                HuntedNoiseHandover(noise, clipNow);
            }
        }

        private void HearNoise(in Type05Noise noise, double clipNow)
        {
            double ruleNow = RuleNow;
            // A non-finite position or loudness is rejected first, with NaN logged for distance
            // and range.
            if (!Type05SightObservation.Finite(noise.Position) || !float.IsFinite(noise.Loudness))
            {
                IgnoreNoise(noise, ruleNow, float.NaN, float.NaN, false, false, "not finite");
                return;
            }
            Type05SensesSettings settings = HearingSettings();
            Vector3 point = ToVector(noise.Position);
            float range = Type05Hearing.Range(noise.Loudness, noise.Kind, settings);
            float distance = Vector3.Distance(transform.position, point);
            // The first check ignores walls. The reason given follows priority: extra noises
            // turned off, then voice hearing disabled, then range.
            if (!Type05Hearing.CanHear(noise.Loudness, noise.Kind, noise.Extra, distance, false, settings))
            {
                string why = noise.Extra && !settings.ExtraNoises ? "extra noises off"
                    : noise.Kind == Type05RangeKind.Voice && settings.VoiceHearingRange <= 0f ? "voice off"
                    : "out of range";
                IgnoreNoise(noise, ruleNow, distance, range, false, false, why);
                return;
            }
            // While hunting, HuntIgnores may filter the noise; a non-null string is the reason it
            // was ignored.
            if (State.SensePhase == Type05SensePhase.Hunting)
            {
                string hunt = HuntIgnores(noise, ruleNow);
                if (hunt != null)
                {
                    IgnoreNoise(noise, ruleNow, distance, range, false, false, hunt);
                    return;
                }
            }
            // Before the first wake, a noise quieter than the pending one is ignored. After it,
            // the senses decide whether the investigation's own noise or a verification outranks
            // it.
            if (_senses == null
                ? _hearing.Pending.Active && noise.Loudness < _hearing.Pending.Noise.Loudness
                : _senses.NoiseOutranked(noise.Loudness))
            {
                IgnoreNoise(noise, ruleNow, distance, range, false, false,
                    _senses == null ? "quieter than the pending noise"
                    : _senses.Verifying ? "verifying" : "quieter than the investigation's noise");
                return;
            }
            bool wallTested = true;
            // The wall test is a line from the sight eye to a point SettleSeconds above the noise.
            // CanHear is then run again with that result, so a noise in range can still be lost
            // behind a wall.
            bool wall = Physics.Linecast(SightEye.position, point + Vector3.up * SettleSeconds,
                StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
            if (!Type05Hearing.CanHear(noise.Loudness, noise.Kind, noise.Extra, distance, wall, settings))
            {
                IgnoreNoise(noise, ruleNow, distance, range, wallTested, wall, "behind a wall");
                return;
            }
            // Without senses, noises are collected only while Waking, offered to the pending slot
            // and logged as Pending. In other phases the body is asleep and ignores them.
            if (_senses == null)
            {
                if (State.Phase != Type05Phase.Waking)
                {
                    IgnoreNoise(noise, ruleNow, distance, range, wallTested, wall, "asleep");
                    return;
                }
                Type05PendingNoise.Offer(ref _hearing.Pending, noise, range, distance, wall);
                LogNoise(noise, ruleNow, distance, range, wallTested, wall, "Pending");
                return;
            }
            // A heard noise stimulates the director and ends any ambush before the clue is built
            // from the noise position and range.
            DirectorStimulus(ruleNow);
            // A heard sound interrupts an ambush.
            EndAmbush("noise", ruleNow);
            Type05Point clue = BuildClue(noise.Position, range, settings, ruleNow);
            // The reaction depends on the sense phase: a hunt follows the trail, a search takes
            // the clue, and otherwise the senses' offer decides whether to investigate.
            if (State.SensePhase == Type05SensePhase.Hunting)
            {
                HearTrail(noise, clue, ruleNow, distance, range, wall);
                return;
            }
            if (State.SensePhase == Type05SensePhase.Searching)
            {
                LogNoise(noise, ruleNow, distance, range, wallTested, wall, "Search clue");
                HeardEvidence(noise, clue, settings.ExtraNoises, ruleNow);
                SearchClue("noise", noise.Slot, noise.HasClient, noise.ClientId,
                    clue, clipNow);
                return;
            }
            Type05ClueOffer offer = _senses.OfferNoise(noise.Slot, clue, noise.Loudness, ruleNow);
            LogNoise(noise, ruleNow, distance, range, wallTested, wall, offer.ToString());
            HeardEvidence(noise, clue, settings.ExtraNoises, ruleNow);
            EnterNoise(offer, noise.Slot, clue, clipNow, ruleNow);
        }

        /// <summary>What was heard is recorded in the search memory when search tactics and
        /// investigation memory are both on.</summary>
        private void HeardEvidence(in Type05Noise noise, Type05Point clue, bool extraNoises,
            double ruleNow)
        {
            Type05Config config = Plugin.ModConfig;
            // Sound evidence is stored only when both search tactics and investigation memory are
            // enabled in the config.
            if (config.SearchTactics.Value && config.InvestigationMemory.Value)
            {
                _memory.Observe(_world, clue, Type05Certainty.Sound, noise.Loudness, extraNoises, ruleNow);
            }
        }

        private void IgnoreNoise(in Type05Noise noise, double ruleNow, float distance, float range,
            bool wallTested, bool wall, string reason)
        {
            // Ignored noises are logged at most as often as NoiseLines allows for each source and
            // slot pair.
            if (_hearing.NoiseLines.Allow(_hearing.NoiseLineKey(noise.Source, noise.Slot), ruleNow))
            {
                LogNoise(noise, ruleNow, distance, range, wallTested, wall, "Ignored (" + reason + ")");
            }
        }

        private void LogNoise(in Type05Noise noise, double ruleNow, float distance, float range,
            bool wallTested, bool wall, string outcome)
        {
            Type05Point position = noise.Position;
            // Distance and range are in metres. The wall text comes from LineText, using whether
            // the line was clear and whether it was tested.
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] sense noise robot {NetworkObjectId} at {ruleNow:F3} {noise.Source} slot {noise.Slot} at ({position.X:F2}, {position.Y:F2}, {position.Z:F2}): loudness {noise.Loudness:F2}, distance {distance:F2} m, range {range:F2} m, wall {LineText(!wall, wallTested)}: {outcome}"));
        }
    }
}
