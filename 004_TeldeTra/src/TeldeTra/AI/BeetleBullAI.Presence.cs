using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace TeldeTra.AI
{
    // The aliveness layer. It sits above the grazing routine and pauses grazing for a
    // rest, a stretch, a sparring bout or a dust bath, then carries on. The server
    // decides, and idle ambient clips play on every client. Sleeping is rationed across
    // the herd and rotated at night around a standing watch.
    public sealed partial class BeetleBullAI
    {
        // Only the server may break up a pairing: a partner lost, a herd change, leaving
        // Graze, a stun, a fleeing herd, nightfall, another interruption or a player
        // close by. Every break is immediate.
        private string SparInterruptReasonServer(BeetleBullAI partner, bool night)
        {
            // The checks run in priority order, and the first match names the reason that gets
            // logged. A null return means the pairing may continue.
            if (!IsSpawned || isEnemyDead || !partner.IsSpawned || partner.isEnemyDead)
            {
                return "partner unavailable";
            }
            if (_herd == null || partner._herd != _herd)
            {
                return "herd changed";
            }
            if (currentBehaviourStateIndex != StateGraze || partner.currentBehaviourStateIndex != StateGraze)
            {
                return "left Graze";
            }
            if (EnemyStun.IsStunned(this) || EnemyStun.IsStunned(partner))
            {
                return "stunned";
            }
            if (HerdFleeingServer())
            {
                return "herd flees";
            }
            if (night)
            {
                return "nightfall";
            }
            // These checks cover either bull being down, listening or reacting. Any of them breaks
            // the pair, because the bout needs both bulls free.
            if (IsLyingServer || partner.IsLyingServer || IsListeningServer || partner.IsListeningServer
                || _reaction != Reaction.None || partner._reaction != Reaction.None)
            {
                return "interrupted";
            }
            // The 3 m radius is checked from each bull, so a player near either partner ends the
            // bout.
            if (AnyPlayerWithinServer(3f) || partner.AnyPlayerWithinServer(3f))
            {
                return "player nearby";
            }
            return null;
        }

        // Sends the same clip to both bulls with the sparring flag set, so a client
        // that renders the sparring set piece ignores it.
        private void SparFallbackPairServer(BeetleBullAI partner, AmbientAction action)
        {
            // Bit 7 marks the sparring fallback and the low seven bits carry the clip, so the
            // action value must stay below 0x80. For example, HeadShake is sent as its own value
            // plus 128.
            byte wire = (byte)((byte)action | 0x80);
            AmbientClientRpc(wire);
            partner.AmbientClientRpc(wire);
        }

        // A social ambient turn may not play over an escape or a stun: the turn is
        // cancelled on the bull that holds it.
        private void CancelSocialAmbientServer(string reason)
        {
            if (!IsServer)
            {
                return;
            }
            if (_reaction == Reaction.Curious)
            {
                EndReactionServer(false, reason);
            }
            if (_sparPartner != null)
            {
                (_sparInitiator ? this : _sparPartner).EndSparringServer(reason, false);
            }
            if (_dustBathEndTime > 0f)
            {
                _dustBathEndTime = 0f;
                // A cancelled bath frees the bull now, but the minimum gap still spaces out the
                // next ambient turn.
                _ambientBusyUntil = Time.time;
                _ambientGapEnd = Time.time + AmbientMinGap;
                if (IsSpawned)
                {
                    // Action 0 (None) tells clients to cancel the local dust bath and reset the
                    // pending triggers.
                    AmbientClientRpc(0);
                }
            }
        }

        // Ends a pairing. Completion sends both bulls a head shake, then each steps back
        // and grazes again. An interrupted pair clears its clips and stays where it stands.
        private void EndSparringServer(string reason, bool completed)
        {
            BeetleBullAI partner = _sparPartner;
            if (partner == null)
            {
                return;
            }
            // Only the initiator changed its agent's stopping distance, so only the initiator
            // restores it.
            if (_sparInitiator && agent != null)
            {
                // Restore the graze stopping distance before the pair grazes again.
                agent.stoppingDistance = _sparStoppingDistance;
            }
            if (completed)
            {
                // Completion relies on the head-shake clip to clear the sparring pose on clients
                // without the set piece. Clients that render the set piece drop it because of the
                // fallback bit.
                SparFallbackPairServer(partner, AmbientAction.HeadShake);
            }
            else
            {
                if (IsSpawned)
                {
                    AmbientClientRpc(0);
                }
                if (partner.IsSpawned)
                {
                    partner.AmbientClientRpc(0);
                }
            }
            // Both sides are cleared together, so neither bull is left pointing at a former
            // partner. After this, the partner's own EndSparringServer call returns early.
            _sparPartner = partner._sparPartner = null;
            _sparInitiator = partner._sparInitiator = false;
            // Clearing the synced flag ends the set piece on every client.
            _sparring.Value = partner._sparring.Value = false;
            FinishSparringMemberServer(completed);
            partner.FinishSparringMemberServer(completed);
            Plugin.Log?.LogInfo($"[BeetleBull] bulls {NetworkObjectId} and {partner.NetworkObjectId} break off sparring ({reason})");
        }

        private void FinishSparringMemberServer(bool completed)
        {
            // Zeroing the spar timers marks this bull as not sparring for every timed check.
            _sparEndTime = _sparKickTime = _sparSetupEndTime = 0f;
            // The cooldown runs from 90 to 180 s, which keeps the same pair from
            // sparring again at once.
            _sparCooldownUntil = Time.time + BullRandom(90f, 180f);
            _ambientIdle = false;
            _ambientGapEnd = Time.time + AmbientMinGap;
            // A bull that is dead, despawned or out of Graze keeps its cooldown but gets no
            // step-back.
            if (isEnemyDead || !IsSpawned || currentBehaviourStateIndex != StateGraze)
            {
                return;
            }
            StandStill();
            if (!completed || EnemyStun.IsStunned(this) || HerdFleeingServer())
            {
                // Interrupted: both stay put where it ended.
                return;
            }
            // Each bull takes a step back, so the scene reads as bulls settling to graze
            // after sparring.
            BackAwayServer(BullRandom(1.0f, 1.5f) + 0.8f);
            // The step-back reaction starts only if BackAwayServer actually found a path and set
            // the bull moving.
            if (_moving)
            {
                BeginReactionServer(Reaction.StepBack, 2.5f, _moveTarget);
            }
        }

        // A merge dissolves both herds: their pairings end here, on the server, so a
        // bull never wakes the next tick wearing a partner from another herd.
        private static void CancelHerdSocialAmbientServer(Herd herd)
        {
            List<BeetleBullAI> members = herd.Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI member = members[i];
                if (member != null)
                {
                    member.CancelSocialAmbientServer("herd merged");
                }
            }
        }

        // Server: stand from a lying pose, playing the 2 s up-clip. Clears the sleeping
        // flag, and a sleeping bull lingers a moment longer before it is free again.
        private void StandUpServer(string reason)
        {
            if (!_lying.Value)
            {
                return;
            }
            float now = Time.time;
            // The sleeping state is read before lying is cleared, because the stand-up length
            // depends on it.
            bool wasSleeping = _sleeping.Value;
            _lying.Value = false;
            if (wasSleeping)
            {
                _sleeping.Value = false;
            }
            // EndRestServer decides whether the rest ran its full length or was cut short, which
            // drives the retry backoff or the next midday hour.
            EndRestServer(now);
            _standUpStartTime = now;
            // The up-clip lasts 2 s, and 2.4 s when waking from sleep.
            _standUpEndTime = now + 2f + (wasSleeping ? 0.4f : 0f);
            // Max keeps any longer busy period that is already pending.
            _ambientBusyUntil = Mathf.Max(_ambientBusyUntil, _standUpEndTime);
            _ambientGapEnd = _ambientBusyUntil + AmbientMinGap;
            AmbientClientRpc((byte)AmbientAction.StandUp);
            if (DebugLogsEnabled)
            {
                Dbg($"#{NetworkObjectId}: stands up ({reason}).");
            }
        }

        // Lie-down admission: never at night when night rest runs, never while the herd
        // migrates or its leader is walking or out of Graze, and only under the rest cap.
        private bool CanLieDownServer()
        {
            // Night lying is handled by the rotation in TickNightRestServer, never by ad hoc
            // lie-downs.
            if (NightRest && IsNight())
            {
                return false;
            }
            Herd herd = _herd;
            if (herd == null)
            {
                return true;
            }
            if (herd.Migrating)
            {
                return false;
            }
            BeetleBullAI leader = herd.Leader;
            // A leader that is dead or has left the herd does not block rest.
            if (leader != this && leader != null && leader.IsLivingMemberOf(herd)
                && (leader._moving || leader.currentBehaviourStateIndex != StateGraze))
            {
                return false;
            }
            int living;
            // The count here includes bulls still standing up, so a bull rising does not free a
            // slot until its clip ends.
            return CountHerdDownServer(herd, out living) < RestCapServer(living);
        }

        private static int CountHerdDownServer(Herd herd, out int living, bool includeStandingUp = true)
        {
            living = 0;
            int down = 0;
            List<BeetleBullAI> members = herd.Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI member = members[i];
                if (member == null || !member.IsLivingMemberOf(herd))
                {
                    continue;
                }
                living++;
                // With includeStandingUp, a bull whose up-clip is still playing counts as down.
                // Otherwise only the synced lying flag counts.
                if (includeStandingUp ? member.IsLyingServer : member._lying.Value)
                {
                    down++;
                }
            }
            return down;
        }

        // At most half of a herd's living members may lie down at once. Odd herds round
        // the cap up, so one-bull herds may rest.
        private static int RestCapServer(int living)
        {
            // For example, one living bull gives a cap of 1, four give 2 and five give 3. Zero
            // living bulls give a cap of 0.
            return (living + 1) / 2;
        }

        // Wakes lying bulls until the herd is back under its rest cap.
        private static void ReconcileRestCapServer(Herd herd, string reason)
        {
            // Standing-up bulls are left out here, because they are already rising and must not be
            // woken twice.
            int living, down = CountHerdDownServer(herd, out living, false);
            int cap = RestCapServer(living);
            List<BeetleBullAI> members = herd.Members;
            // Bulls are woken in herd order, so those earliest in the member list rise first.
            for (int i = 0; i < members.Count && down > cap; i++)
            {
                BeetleBullAI member = members[i];
                if (member != null && member.IsLivingMemberOf(herd) && member._lying.Value)
                {
                    member.StandUpServer("rest cap");
                    down--;
                    Plugin.Log?.LogInfo($"[BeetleBull] bull {member.NetworkObjectId} (herd {herd.Id}) wakes: rest cap after {reason} ({down}/{living} down)");
                }
            }
        }

        // Midday rest: a rare scheduled lie, tick driven and cheap, kept away from any
        // busy bull and from nearby players.
        private void TickMiddayRestServer(float now, bool night)
        {
            if (!MiddayRest || night || now < _nextRestCheckTime)
            {
                return;
            }
            // The 0.5 s throttle keeps the clock and player checks off every frame.
            _nextRestCheckTime = now + 0.5f;
            float hour = ClockHour();
            // The window runs from 10:00 up to MiddayRestEndHour. ClockHour returns -1 with no
            // clock, and that value falls outside the window.
            if (hour < 10f || hour >= MiddayRestEndHour)
            {
                return;
            }
            if (!_middayRestScheduled)
            {
                // First eligible day hour: a slightly staggered target, so a herd's
                // bulls do not all rest at the same instant.
                _middayRestScheduled = true;
                // Each member index adds 0.6 h: member 0 rests at once, member 2 about 1.2 h
                // later.
                _nextMiddayRestHour = hour + HerdMemberIndexServer() * 0.6f;
                if (DebugLogsEnabled)
                {
                    Dbg($"#{NetworkObjectId}: first midday rest due at {ClockText(_nextMiddayRestHour)}.");
                }
            }
            // A pending response to a downed player suppresses resting.
            if (hour < _nextMiddayRestHour || now < _restRetryTime || _hasDownResponse)
            {
                return;
            }
            if (!CanStartAmbientServer(AmbientAction.LieDown) || _separating
                || LivelinessBusyServer || IsListeningServer || AnyPlayerWithinServer(HeadUpRange))
            {
                return;
            }
            StartRestServer(RestKind.Midday, BullRandom(MiddayRestSecondsMin, MiddayRestSecondsMax));
        }

        // Night rest: the nightly rotation; only the night watch stands.
        private void TickNightRestServer(float now, bool night)
        {
            Herd herd = _herd;
            // Any of these conditions tears down the whole rotation, so it restarts from nothing
            // when conditions return.
            if (!NightRest || !night || herd == null || currentBehaviourStateIndex != StateGraze || HerdFleeingServer()
                || _listenActive)
            {
                _nightStill = false;
                _nightWatch = null;
                _watchSuccessor = null;
                return;
            }
            // While moving, the watch and its successor are kept, because only the stillness timer
            // resets.
            if (_moving)
            {
                // Walking: no watch changes and no sleeps.
                _nightStill = false;
                return;
            }
            if (!_nightStill)
            {
                _nightStill = true;
                // A herd that has just stopped waits 10 s before settling, so a short pause does
                // not start the rotation.
                _nextNightRestCheckTime = now + 10f;
            }
            if (now < _nextNightRestCheckTime)
            {
                return;
            }
            // A check interval of 1 to 3 s, rerolled each time, spreads the work across frames.
            _nextNightRestCheckTime = now + Random.Range(1f, 3f);
            // Membership repair: the watch may be gone after a merge or death clear.
            if (_nightWatch != null && !_nightWatch.IsLivingMemberOf(herd))
            {
                _nightWatch = null;
            }
            if (_watchSuccessor != null && !_watchSuccessor.IsLivingMemberOf(herd))
            {
                _watchSuccessor = null;
            }
            // No watch yet: pick one.
            if (_nightWatch == null)
            {
                // PickNightWatchServer never returns null: at worst this bull stands up to keep
                // the watch.
                _nightWatch = PickNightWatchServer(herd);
                _watchSuccessor = null;
                _nextWatchChangeTime = now + Random.Range(60f, NightWatchSecondsMax);
                if (DebugLogsEnabled)
                {
                    Dbg($"Herd {herd.Id} settles for the night; #{_nightWatch.NetworkObjectId} keeps watch.");
                }
            }
            // Hand-off: once the woken successor is up it takes the watch, unless a stun
            // caught it, in which case the current watch carries on.
            if (_watchSuccessor != null)
            {
                // The hand-off happens only once the successor has fully stood, including its
                // up-clip, so the old watch lies down no earlier.
                if (!_watchSuccessor.IsLyingServer)
                {
                    if (EnemyStun.IsStunned(_watchSuccessor))
                    {
                        if (DebugLogsEnabled)
                        {
                            Dbg($"#{_watchSuccessor.NetworkObjectId} was stunned standing up; #{_nightWatch.NetworkObjectId} keeps the night watch.");
                        }
                        _watchSuccessor = null;
                        _nextWatchChangeTime = now + Random.Range(60f, NightWatchSecondsMax);
                    }
                    else
                    {
                        if (DebugLogsEnabled)
                        {
                            Dbg($"#{_watchSuccessor.NetworkObjectId} takes the night watch from #{_nightWatch.NetworkObjectId}.");
                        }
                        _nightWatch = _watchSuccessor;
                        _watchSuccessor = null;
                        _nextWatchChangeTime = now + Random.Range(60f, NightWatchSecondsMax);
                    }
                }
            }
            else if (now >= _nextWatchChangeTime)
            {
                BeetleBullAI successor = NextNightSleeperServer(herd, _nightWatch);
                if (successor != null)
                {
                    // A night watch change is not a cut-short rest, so it takes no
                    // retry backoff.
                    successor._restKind = RestKind.None;
                    successor.StandUpServer("woken for the night watch");
                    _watchSuccessor = successor;
                }
                else
                {
                    // With no eligible sleeper, the current watch simply serves another 60 s to
                    // NightWatchSecondsMax.
                    _nextWatchChangeTime = now + Random.Range(60f, NightWatchSecondsMax);
                }
            }
            // One bull at a time lies to rest; the stand-up interval in between doubles
            // as the spacing between lie-downs.
            int living;
            // A bull still standing up counts as down here, so lie-downs stay spaced by the
            // stand-up interval.
            int down = CountHerdDownServer(herd, out living);
            if (down >= RestCapServer(living))
            {
                return;
            }
            BeetleBullAI sleeper = null;
            List<BeetleBullAI> members = herd.Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI member = members[i];
                // The watch and the incoming successor are never put to sleep.
                if (member == null || member == _nightWatch || member == _watchSuccessor
                    || !member.IsLivingMemberOf(herd) || !member.CanStartNightSleepServer(now))
                {
                    continue;
                }
                // Stagger instead of letting the whole herd drop at one instant.
                if (sleeper == null || member._standUpEndTime < sleeper._standUpEndTime)
                {
                    sleeper = member;
                }
            }
            if (sleeper != null)
            {
                // A seconds value of 0 does not matter here, because a night rest has no end time
                // (float.MaxValue).
                sleeper.StartRestServer(RestKind.Night, 0f);
            }
        }

        // The night watch: this bull if it stands, otherwise the first standing member.
        // With nobody standing, this bull gets up to keep the watch.
        private BeetleBullAI PickNightWatchServer(Herd herd)
        {
            if (!_lying.Value)
            {
                return this;
            }
            List<BeetleBullAI> members = herd.Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI member = members[i];
                if (member != null && member.IsLivingMemberOf(herd) && !member._lying.Value)
                {
                    return member;
                }
            }
            // The rest kind is cleared first, so taking the watch is not treated as a cut-short
            // rest.
            _restKind = RestKind.None;
            StandUpServer("takes the night watch");
            return this;
        }

        // The night watch is handed to the next sleeping night rester after the watch
        // in herd order, so every bull takes its turn on watch.
        private static BeetleBullAI NextNightSleeperServer(Herd herd, BeetleBullAI watch)
        {
            List<BeetleBullAI> members = herd.Members;
            int count = members.Count;
            // If the watch is not in the list, the index stays -1 and the scan starts from index
            // 0.
            int watchIndex = -1;
            for (int i = 0; i < count; i++)
            {
                if (members[i] == watch)
                {
                    watchIndex = i;
                    break;
                }
            }
            // The scan wraps once around the whole list starting after the watch. The watch itself
            // is skipped.
            for (int step = 1; step <= count; step++)
            {
                BeetleBullAI member = members[(watchIndex + step) % count];
                if (member == null || member == watch || !member.IsLivingMemberOf(herd)
                    || member._restKind != RestKind.Night || !member._lying.Value)
                {
                    continue;
                }
                if (EnemyStun.IsStunned(member))
                {
                    if (DebugLogsEnabled)
                    {
                        Dbg($"#{member.NetworkObjectId}: stunned sleeper skipped for the night watch of herd {herd.Id}.");
                    }
                    continue;
                }
                return member;
            }
            return null;
        }

        private bool CanStartNightSleepServer(float now)
        {
            return currentBehaviourStateIndex == StateGraze
                && !EnemyStun.IsStunned(this)
                && !IsLyingServer
                && !_moving
                && !_separating
                && now >= _ambientBusyUntil && now >= _ambientGapEnd && now >= _restRetryTime
                && _reaction == Reaction.None && !_listenActive && !_eveningMooPending && !_hasDownResponse;
        }

        // A night rest holds the herd in place while its leader grazes without
        // listening and the herd is not fleeing.
        private bool NightRestHoldsServer(bool night)
        {
            if (!NightRest || !night)
            {
                return false;
            }
            // ResolveLeaderServer is used here without a null check, so it has to return a leader.
            BeetleBullAI leader = ResolveLeaderServer();
            return leader.currentBehaviourStateIndex == StateGraze
                && !leader._listenActive
                && !HerdFleeingServer();
        }

        private void StartRestServer(RestKind kind, float seconds)
        {
            PlayAmbientServer(AmbientAction.LieDown, false,
                kind == RestKind.Night ? " (night rest)" : " (midday rest)");
            _restKind = kind;
            // A night rest never expires on its own: only a watch change or an interruption ends
            // it. A midday rest ends after the lie-down clip plus its length.
            _lieEndTime = kind == RestKind.Night ? float.MaxValue : _ambientBusyUntil + seconds;
            _restEndTime = _lieEndTime;
            _sleeping.Value = true;
        }

        // A rest that ran its full length schedules the next midday rest two to three
        // hours later. A rest cut short goes into a 60 s backoff so it does not
        // instantly rest again.
        private void EndRestServer(float now)
        {
            RestKind kind = _restKind;
            _restKind = RestKind.None;
            if (kind == RestKind.None)
            {
                return;
            }
            // A rest is cut short when the bull stands before its planned end. Night rests always
            // land here, because their end is float.MaxValue.
            if (now < _restEndTime)
            {
                _restRetryTime = now + 60f;
                if (DebugLogsEnabled)
                {
                    Dbg($"#{NetworkObjectId}: {kind} rest cut short; it may rest again in {60f:0} s.");
                }
                return;
            }
            // The next rest is due 2 to 3 in-game hours later, measured from the hour the bull
            // stands.
            _nextMiddayRestHour = ClockHour() + Random.Range(2f, 3f);
            if (DebugLogsEnabled)
            {
                Dbg($"#{NetworkObjectId}: next midday rest due at {ClockText(_nextMiddayRestHour)}.");
            }
        }

        // Night rest state does not survive a regroup: any in-flight rest ends, the
        // sleeping flag clears and the night rotation forgets its watch.
        private void ResetRestServer()
        {
            _restKind = RestKind.None;
            _nightStill = false;
            _nightWatch = null;
            _watchSuccessor = null;
            if (IsSpawned && _sleeping.Value)
            {
                _sleeping.Value = false;
            }
        }

        // Server-judged: is an ordinary outside player within the given range of this bull?
        private bool AnyPlayerWithinServer(float range)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
            {
                return false;
            }
            // Squared distances avoid a square root per player. For example, a 3 m range compares
            // against 9.
            float limit = range * range;
            Vector3 here = transform.position;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (!IsOrdinaryOutsidePlayer(player))
                {
                    continue;
                }
                if ((player.transform.position - here).sqrMagnitude <= limit)
                {
                    return true;
                }
            }
            return false;
        }

        private int HerdMemberIndexServer()
        {
            Herd herd = _herd;
            if (herd == null)
            {
                return 0;
            }
            List<BeetleBullAI> members = herd.Members;
            for (int i = 0; i < members.Count; i++)
            {
                if (members[i] == this)
                {
                    return i;
                }
            }
            return 0;
        }

        // In-game clock hour: TimeOfDay starts at 06:00.
        private static float ClockHour()
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null)
            {
                return -1f;
            }
            // For example, a normalised time of 0.5 over 18 hours gives 6 + 9 = 15.0, which is
            // 15:00.
            return 6f + tod.normalizedTimeOfDay * tod.numberOfHours;
        }

        private static string ClockText(float hour)
        {
            // For example, 13.75 h becomes 825 minutes and is shown as 13:45. Negative hours clamp
            // to 00:00.
            int minutes = Mathf.Max(0, Mathf.RoundToInt(hour * 60f));
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }

        // The evening volley: when a war moo is called, one herd member may reply a
        // beat later, like cattle taking the call from each other across the herd.
        private void TryScheduleMooEchoServer()
        {
            Herd herd = _herd;
            // Only 40% of calls produce an echo at all.
            if (herd == null || Random.value >= 0.4f)
            {
                return;
            }
            BeetleBullAI chosen = null;
            int candidates = 0;
            List<BeetleBullAI> members = herd.Members;
            for (int i = 0; i < members.Count; i++)
            {
                BeetleBullAI member = members[i];
                if (member == null || member == this || !member.IsLivingMemberOf(herd) || !member.CanEchoMooServer())
                {
                    continue;
                }
                // Reservoir sampling: uniform over the eligible members, no list churn.
                candidates++;
                // The k-th eligible member replaces the choice with probability 1/k, so each of
                // the n members ends up chosen with probability 1/n.
                if (Random.Range(0, candidates) == 0)
                {
                    chosen = member;
                }
            }
            if (chosen != null)
            {
                // The echo fires 1 to 3 s later. A negative _mooEchoTime means no echo is pending.
                chosen._mooEchoTime = Time.time + Random.Range(1f, 3f);
            }
        }

        private bool CanEchoMooServer()
        {
            return _mooEchoTime < 0f
                && currentBehaviourStateIndex == StateGraze
                && !EnemyStun.IsStunned(this)
                && !IsLyingServer
                && !_moving
                && !_grazing.Value;
        }

        // Length of each ambient clip in seconds.
        private static float AmbientClipSeconds(AmbientAction action)
        {
            switch (action)
            {
                case AmbientAction.IdleKick: return IdleKickClipSeconds;
                case AmbientAction.HeadShake: return HeadShakeClipSeconds;
                case AmbientAction.Sniff: return SniffClipSeconds;
                case AmbientAction.Scratch: return ScratchClipSeconds;
                case AmbientAction.Flutter: return FlutterClipSeconds;
                case AmbientAction.Moo: return MooClipSeconds;
                case AmbientAction.LieDown: return LieDownClipSeconds;
                case AmbientAction.StandUp: return StandUpClipSeconds;
                // The dust bath lasts 3.5 s, and the local timeline ends on the
                // same value.
                case AmbientAction.DustBath: return 3.5f;
                default: return 0f;
            }
        }

        // Client: plays an idle ambient clip, including lying down and standing up.
        [ClientRpc]
        private void AmbientClientRpc(byte action)
        {
            NetworkManager networkManager = NetworkManager;
            // Stale RPCs that arrive during shutdown or after disconnect are dropped.
            if (networkManager == null || !networkManager.IsListening)
            {
                return;
            }
            if (isEnemyDead)
            {
                return;
            }
            // This call primes the parameter cache, so _hasSparringParameter is current before the
            // fallback bit is read. Without it, the first RPC on a fresh animator would read a
            // stale flag.
            HasAnimatorParameter(SparringHash);
            if ((action & 0x80) != 0)
            {
                // The no-contact fallback: only a bull that could not render the set
                // piece takes it, so nothing plays twice.
                if (_hasSparringParameter)
                {
                    return;
                }
                // This strips the fallback bit so the value below compares equal to the plain clip
                // enum.
                action = (byte)(action & ~0x80);
            }
            var clip = (AmbientAction)action;
            if (clip == AmbientAction.FleeBellow)
            {
                PlayFleeBellowVoice();
                return;
            }
            if (clip == AmbientAction.None)
            {
                CancelDustBathLocal();
                ResetAnimatorTriggerGuarded(HeadShakeHash);
                ResetAnimatorTriggerGuarded(IdleKickHash);
                return;
            }
            if (clip == AmbientAction.DustBath)
            {
                StartDustBathLocal();
                return;
            }
            if (clip == AmbientAction.CuriousSniff)
            {
                // Long nose-down sniff; controllers without it fall back to the plain sniff.
                if (!SetAnimatorTriggerGuarded(CuriousSniffHash))
                {
                    SetAnimatorTriggerGuarded(SniffHash);
                }
                return;
            }
            if (clip == AmbientAction.BackOff)
            {
                // Curious retreat beat.
                SetAnimatorTriggerGuarded(BackOffHash);
                return;
            }
            int hash = AmbientTriggerHash(clip);
            if (hash == 0)
            {
                return;
            }
            if (clip == AmbientAction.StandUp)
            {
                // The up-clip has no exit: never let a stale lie-down reverse animate over it.
                ResetAnimatorTriggerGuarded(LieDownHash);
            }
            else if (clip == AmbientAction.LieDown)
            {
                // A stand-up must not trigger a visible down-up-down bob.
                ResetAnimatorTriggerGuarded(StandUpHash);
            }
            if (!SetAnimatorTriggerGuarded(hash) && clip == AmbientAction.Moo)
            {
                // Fallback-only: a controller without ambient states keeps the moo audible.
                PlayMooVoice();
            }
        }

        private static int AmbientTriggerHash(AmbientAction action)
        {
            switch (action)
            {
                case AmbientAction.IdleKick: return IdleKickHash;
                case AmbientAction.HeadShake: return HeadShakeHash;
                case AmbientAction.Sniff: return SniffHash;
                case AmbientAction.Scratch: return ScratchHash;
                case AmbientAction.Flutter: return FlutterHash;
                case AmbientAction.Moo: return MooHash;
                case AmbientAction.LieDown: return LieDownHash;
                case AmbientAction.StandUp: return StandUpHash;
                default: return 0;
            }
        }

        // Animation event: the moo voice of the moo clip.
        internal void OnMooVoiceEvent()
        {
            if (!isEnemyDead)
            {
                PlayMooVoice();
            }
        }

        // Animation event: a hoof kick puffs dust and plays the kick sound.
        internal void OnKickDustEvent()
        {
            if (isEnemyDead)
            {
                return;
            }
            if (kickDustFx != null)
            {
                kickDustFx.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                kickDustFx.Play(true);
            }
            if (kickDustClip != null && creatureSFX != null)
            {
                CreatureAudioSetup.TransmitOneShot(creatureSFX, kickDustClip, 0.6f);
            }
        }

        // Client: one cow moo, rate limited to one per second.
        private void PlayMooVoice()
        {
            if (creatureVoice == null)
            {
                return;
            }
            float now = Time.time;
            // Two moo sources, the animation event and the fallback path, cannot stack within 1 s.
            if (now - _lastMooVoiceTime < 1f)
            {
                return;
            }
            _lastMooVoiceTime = now;
            PlayVoiceWithJaw(PickMooClip(), 1f, JawCue.Call);
        }

        // Client: roll in the dust. One Animator trigger, or without the dust-bath
        // parameter a timed script fallback.
        private void StartDustBathLocal()
        {
            _dustBathLocalStart = Time.time;
            _dustBathFallbackStage = 0;
            if (_hasDustBathParameter)
            {
                // Here the trigger is set directly, because _hasDustBathParameter already proved
                // the parameter exists.
                creatureAnimator.SetTrigger(DustBathHash);
            }
            else
            {
                SetAnimatorTriggerGuarded(ScratchHash);
                // The fallback gives the first shake immediately. Its bursts follow on the tick
                // timeline.
                OnDustShakeEvent();
            }
        }

        private void TickAmbientPresentation()
        {
            // This refreshes the parameter cache each tick, so the sparring and dust-bath flags
            // follow an animator swap.
            HasAnimatorParameter(SparringHash);
            TickSparringClacksLocal();
            if (_dustBathLocalStart < 0f)
            {
                return;
            }
            // The local bath ends on the client itself when the bull leaves Graze or is stunned,
            // without waiting for an RPC.
            if (isEnemyDead || EnemyStun.IsStunned(this) || currentBehaviourStateIndex != StateGraze)
            {
                // A defence or stun supersedes the turn: the clip stops, no events play.
                CancelDustBathLocal();
                return;
            }
            float elapsed = Time.time - _dustBathLocalStart;
            if (!_hasDustBathParameter)
            {
                // Fallback-only: burst -> flutter -> burst beats for controllers
                // without the dust-bath state.
                if (_dustBathFallbackStage == 0 && elapsed >= 0.6f)
                {
                    OnDustBurstEvent();
                    _dustBathFallbackStage = 1;
                }
                if (_dustBathFallbackStage == 1 && elapsed >= 1.2f)
                {
                    SetAnimatorTriggerGuarded(FlutterHash);
                    _dustBathFallbackStage = 2;
                }
                if (_dustBathFallbackStage == 2 && elapsed >= 1.4f)
                {
                    OnDustBurstEvent();
                    _dustBathFallbackStage = 3;
                }
            }
            // Once past the clip length, the bath counts as finished, so later burst events are
            // ignored.
            if (elapsed >= 3.5f)
            {
                _dustBathLocalStart = -1f;
            }
        }

        // Cancel: clean reset into the idle pose.
        private void CancelDustBathLocal()
        {
            if (_dustBathLocalStart < 0f)
            {
                return;
            }
            _dustBathLocalStart = -1f;
            _dustBathFallbackStage = 0;
            if (_hasDustBathParameter)
            {
                creatureAnimator.ResetTrigger(DustBathHash);
            }
            ResetAnimatorTriggerGuarded(ScratchHash);
            ResetAnimatorTriggerGuarded(FlutterHash);
            if (creatureAnimator != null && !isEnemyDead
                && !EnemyStun.IsStunned(this) && currentBehaviourStateIndex == StateGraze)
            {
                AnimatorStateInfo now = creatureAnimator.GetCurrentAnimatorStateInfo(0);
                // The idle pose is forced only if a bath state is actually showing. Otherwise
                // another clip might be cut.
                if (now.IsName("DustBath") || now.IsName(AnimScratch) || now.IsName(AnimFlutter))
                {
                    creatureAnimator.Play(IdleStateHash, 0, 0f);
                }
            }
        }

        // Animation event on the dust burst of the bath clip, also driven by the
        // fallback timeline: a puff of dust.
        internal void OnDustBurstEvent()
        {
            // A late animation event after a cancel or a stun makes no dust.
            if (isEnemyDead || _dustBathLocalStart < 0f
                || EnemyStun.IsStunned(this) || currentBehaviourStateIndex != StateGraze)
            {
                return;
            }
            if (dustBathFx != null)
            {
                // Stopping first restarts the burst cleanly, even if the previous puff is still
                // emitting.
                dustBathFx.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                dustBathFx.Play(true);
            }
            else if (kickDustFx != null)
            {
                // Fallback: reuse the hoof kick burst.
                kickDustFx.Emit(40);
            }
            else if (!_missingDustFxLogged)
            {
                _missingDustFxLogged = true;
                Plugin.Log?.LogInfo("[BeetleBull] optional DustBathFx and KickDustFx missing; dust bath particles skipped.");
            }
        }

        private void ResetAmbientTriggers()
        {
            CancelDustBathLocal();
            ResetAnimatorTriggerGuarded(IdleKickHash);
            ResetAnimatorTriggerGuarded(MooHash);
            ResetAnimatorTriggerGuarded(HeadShakeHash);
            ResetAnimatorTriggerGuarded(SniffHash);
            ResetAnimatorTriggerGuarded(ScratchHash);
            ResetAnimatorTriggerGuarded(FlutterHash);
            ResetAnimatorTriggerGuarded(LieDownHash);
            ResetAnimatorTriggerGuarded(StandUpHash);
            ResetAnimatorTriggerGuarded(CuriousSniffHash);
            ResetAnimatorTriggerGuarded(BackOffHash);
        }

        // Client rest: lying is a synced pose, so a late joiner finds the bull down and
        // jumps straight into the lying idle state.
        private bool ReplayLyingAnimatorState()
        {
            // If the controller has no lie-idle state, this returns false so the caller can choose
            // another pose.
            if (!_lying.Value || creatureAnimator == null
                || !creatureAnimator.HasState(0, LieIdleStateHash))
            {
                return false;
            }
            creatureAnimator.Play(LieIdleStateHash, 0, 0f);
            return true;
        }

        private bool SetAnimatorTriggerGuarded(int hash)
        {
            if (!HasAnimatorParameter(hash))
            {
                return false;
            }
            creatureAnimator.SetTrigger(hash);
            return true;
        }

        private void ResetAnimatorTriggerGuarded(int hash)
        {
            if (HasAnimatorParameter(hash))
            {
                creatureAnimator.ResetTrigger(hash);
            }
        }

        private void SetAnimatorBoolGuarded(int hash, bool value)
        {
            if (HasAnimatorParameter(hash))
            {
                creatureAnimator.SetBool(hash, value);
            }
        }

        private void SetAnimatorFloatGuarded(int hash, float value)
        {
            if (HasAnimatorParameter(hash))
            {
                creatureAnimator.SetFloat(hash, value);
            }
        }

        // Cached per animator instance: the parameter table is read once.
        private bool HasAnimatorParameter(int hash)
        {
            Animator current = creatureAnimator;
            if (current == null)
            {
                return false;
            }
            // The cache is rebuilt only when the animator instance changes. A controller with no
            // parameters is never cached, so it is probed again on each call and the flags keep
            // their last values.
            if (_parameterCacheAnimator != current)
            {
                // An animator that is not yet initialised can report zero parameters. Leaving the
                // cache unset lets a later call read the real table.
                if (current.parameterCount == 0)
                {
                    return false;
                }
                // The flags are cleared with the set, so a swapped controller never inherits
                // another controller's capabilities.
                _animatorParameters.Clear();
                _hasSparringParameter = false;
                _hasDustBathParameter = false;
                _hasCuriousParameter = false;
                foreach (AnimatorControllerParameter parameter in current.parameters)
                {
                    _animatorParameters.Add(parameter.nameHash);
                    // The name must match and the type must be right: a same-named parameter of
                    // another type does not count.
                    if (parameter.nameHash == SparringHash && parameter.type == AnimatorControllerParameterType.Bool)
                    {
                        _hasSparringParameter = true;
                    }
                    if (parameter.nameHash == DustBathHash && parameter.type == AnimatorControllerParameterType.Trigger)
                    {
                        _hasDustBathParameter = true;
                    }
                    if (parameter.nameHash == CuriousHash && parameter.type == AnimatorControllerParameterType.Bool)
                    {
                        _hasCuriousParameter = true;
                    }
                }
                _parameterCacheAnimator = current;
                LogMissingAmbientParametersOnce();
            }
            return _animatorParameters.Contains(hash);
        }

        // The additive fallback is intended, but a rebundle that loses a liveliness
        // parameter also loses the animations tied to it.
        private void LogMissingAmbientParametersOnce()
        {
            // This warning fires at most once per bull, even across animator swaps.
            if (_missingParametersLogged)
            {
                return;
            }
            string missing = null;
            for (int i = 0; i < AmbientParameterNames.Length; i++)
            {
                string name = AmbientParameterNames[i];
                if (!_animatorParameters.Contains(Animator.StringToHash(name)))
                {
                    missing = missing == null ? name : missing + ", " + name;
                }
            }
            if (missing == null)
            {
                return;
            }
            _missingParametersLogged = true;
            Plugin.Log?.LogWarning("[BeetleBullAI] The animator controller has no " + missing
                + " parameter(s); those animations are skipped until beetlebull.bundle is rebuilt with them.");
        }
    }
}
