/*
 * Runs the host-side haunt director for one Poltergeist and plans its possession dive. The host
 * opens and closes encounters from the behaviour state and samples visibility and the escalation
 * clock every 0.2 s. It starts ambient haunts and writes a sequenced `_directorNet` snapshot that
 * every peer reads back in `TickDirectorPresentation`. Dive planning runs a fixed chain: config
 * and busy gates, then `BuildDiveCandidates` fills the parallel `_diveCandidates` and
 * `_diveCandidatePlayers` lists, `PickDiveCandidate` walks them, and a launch is chosen from a
 * navmesh ring around the victim or from the current spot. `BeginPossessionDive` then hands off to
 * a coroutine.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        // ---------- Passenger director ----------
        //
        // The host owns the encounter, its escalation clock and the ambient haunts.  Clients only
        // read the replicated snapshot and never run their own gameplay state machine.

        private void TickDirectorServer()
        {
            // Only a spawned object may write the replicated snapshot, so an unspawned instance
            // neither opens encounters nor advances any clock.
            if (!IsSpawned) return;
            double now = DirectorClock;
            // An encounter opens when the behaviour state leaves index 0 with a valid target, and
            // closes as soon as the state returns to 0. A valid target is not needed to keep it
            // open.
            if (!_directorCounter.Active)
            {
                if (currentBehaviourStateIndex != 0 && TargetIsValid())
                    DirectorBeginEncounter(now);
            }
            else if (currentBehaviourStateIndex == 0)
            {
                DirectorEndEncounter("disengaged");
            }

            // Sampling is throttled to once per 0.2 s of DirectorClock; a tick at 10.05 schedules
            // the next sample at about 10.25. The phase, dive and ambient checks below still run
            // on every tick in between.
            if (now >= _directorSampleAt)
            {
                _directorSampleAt = now + 0.2f;
                // This runs even with no active encounter, so the escalation clock is ticked with
                // active = false and can register a loss.
                TickDirectorClock(now);
            }
            if (!_directorCounter.Active) return;

            // The phase is republished only when it changes, because PublishDirector also resets
            // the phase start, the reveal beat and budget, and bumps the snapshot Sequence.
            var next = HauntDirectorPolicy.NextServerPhase(_directorPhase, DirectorCommittedActive,
                _transit.Value.Mode == TransitMode.Hidden);
            if (next != _directorPhase) PublishDirector(next);

            // A launched dive rearms the hidden window once, on the tick it is first seen.
            bool diving = _diveActive;
            // Edge detection on the dive flag. `_directorSawDive` holds last tick's value, so the
            // rearm fires once per false-to-true change. DirectorBeginEncounter seeds it with a
            // dive already in flight so that dive is not counted.
            if (diving && !_directorSawDive)
                DirectorRearm(HauntBeatCategory.Possession, "possession dive launched", false, true);
            _directorSawDive = diving;

            // Ambient haunts need all four conditions: the Hidden director phase, a running clock,
            // a due cadence slot and an escalation phase that permits ambients.
            if (_directorPhase == DirectorPhase.Hidden && _hauntClock.Running && _hauntCadence.AmbientDue(now)
                && HauntEscalationPolicy.PhaseAllowsAmbient(_hauntClock.Phase))
                TickDirectorAmbient(now);
            // Clutter is ticked on every active tick, whatever the director phase.
            TickDirectorClutter();
        }

        private void DirectorBeginEncounter(double now)
        {
            // Roam memory is reset on every encounter start, including a re-engagement that keeps
            // the running clock.
            ResetRoamMemory("encounter");
            _directorCounter.Begin(now);
            // The dive flag is seeded to the current value, so a dive already in flight does not
            // trigger the rearm in TickDirectorServer.
            _directorSawDive = _diveActive;
            _revealStandUnseen = _hauntYieldedToContact = false;
            LogPhase($"Director encounter {_directorCounter.Index} began target={targetPlayer.playerUsername}");
            // DirectorEndEncounter does not stop the escalation clock, so a re-engagement finds it
            // running. Only the cadence is told to re-engage, and no new hidden window is opened.
            if (_hauntClock.Running)
            {
                // A re-engagement keeps the running escalation clock.
                _hauntCadence.Reengage();
                _contactLungePending = false;
                return;
            }

            // On a fresh start the clock takes three random draws and the cadence two. The share
            // is cleared so its fraction covers only this run. The escalation byte is then
            // published so peers see the first phase.
            var settings = EscalationSettings();
            _hauntClock.Start(settings, now, UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
            _hauntCadence.Start(settings, now, UnityEngine.Random.value, UnityEngine.Random.value);
            _hauntShare.Clear();
            DirectorStartHiddenWindow(now, settings);
            PublishDirectorEscalation();
            LogRevealHaunt(
                $"Director phase None -> A at 0 s (A {_hauntClock.PhaseASeconds:F0} s, B {_hauntClock.PhaseBSeconds:F0} s, " +
                $"C {_hauntClock.PhaseCSeconds:F0} s; first ambient in {_hauntCadence.AmbientDueAt - now:F0} s, " +
                $"first reveal in {_hauntCadence.FirstRevealDueAt - now:F0} s, hidden window {_hauntWindowSeconds:F0} s)");
        }

        private void TickDirectorClock(double now)
        {
            bool active = _directorCounter.Active;
            // Visibility is sampled only while an encounter is active, and before the
            // running-clock check, so the visibility counter is fed even when no clock is running.
            bool seen = active && SampleDirectorVisibility(now);
            if (!_hauntClock.Running) return;

            var settings = EscalationSettings();
            bool wasHeld = _hauntClock.Held;
            // The clock is ticked with the active flag and reports whether its phase advanced,
            // dropped or stayed the same.
            var change = _hauntClock.Tick(now, active);
            // This runs when the encounter is active and the clock was not held before this tick.
            // The last loss length is applied to the cadence, and a fresh hidden window is opened.
            if (active && !wasHeld)
            {
                double lost = _hauntClock.LastLossSeconds;
                _hauntCadence.Defer(lost);
                DirectorStartHiddenWindow(now, settings);
                LogRevealHaunt($"Director reacquired after a {lost:F0} s loss: due times deferred, " +
                               $"hidden window {_hauntWindowSeconds:F0} s");
            }
            // Any phase change, up or down, resyncs the cadence to the new phase with one random
            // draw and republishes the escalation byte. The two branches below differ only in
            // their log text.
            if (change != HauntClockChange.None)
            {
                _hauntCadence.SyncPhase(settings, _hauntClock.Phase, now, UnityEngine.Random.value);
                PublishDirectorEscalation();
                if (change == HauntClockChange.Advanced)
                {
                    LogRevealHaunt($"Director phase {_hauntClock.PreviousPhase} -> {_hauntClock.Phase} " +
                                   $"at {_hauntClock.ActiveSeconds:F0} s");
                }
                else
                {
                    LogRevealHaunt($"Director phase {_hauntClock.PreviousPhase} -> {_hauntClock.Phase} " +
                                   $"dropped after a {_hauntClock.LastLossSeconds:F0} s loss " +
                                   $"(clock back to {_hauntClock.ActiveSeconds:F0} s)");
                }
            }

            // Phase D: a lone worker earns no possession attempt.  Checked once a second while in D.
            bool phaseD = active && _hauntClock.Phase == HauntPhase.D;
            // Outside phase D this block runs on every sample and parks the next-check time at
            // negative infinity, so the first sample in D checks at once. Inside D it rechecks
            // every second.
            if (!phaseD || now >= _directorLoneCheckAt)
            {
                _directorLoneCheckAt = phaseD ? now + 1d : double.NegativeInfinity;
                bool lone = phaseD && DirectorLoneWorker();
                // Leaving D forces lone to false. That clears the flag silently, because the
                // resume message is only logged while still in phase D.
                if (lone != _directorLoneWorker)
                {
                    _directorLoneWorker = lone;
                    if (lone)
                        LogRevealHaunt("Director: lone worker in phase D: no possession attempt; contacts are a lunge or a lift");
                    else if (phaseD)
                        LogRevealHaunt("Director: a teammate is in reach again; possession attempts resume");
                }
            }
            // The share sampler sees every clock sample, including inactive ones, along with the
            // on-screen result from this sample.
            _hauntShare.Sample(now, active, _hauntClock.Phase, seen);
        }

        private bool SampleDirectorVisibility(double now)
        {
            var transit = _transit.Value;
            // A hidden transit still counts as present when its pattern and stage both equal 14.
            // Its seen point is then 0.375 m out from WallA along NormalA, not at the body.
            bool wallStand = transit.Mode == TransitMode.Hidden && transit.Pattern == 14 && transit.Stage == 14;
            // Present also requires a live body that is not lunge-hidden, no possessed player, and
            // a behaviour state other than index 5.
            bool present = !isEnemyDead && (transit.Mode != TransitMode.Hidden || wallStand) && !_lungeHidden
                && _possessedClientId.Value == NoPossessedPlayer && currentBehaviourStateIndex != 5;
            var seenPoint = wallStand ? transit.WallA + transit.NormalA * 0.375f : DirectorBodySeenPoint();
            bool extra = false;
            // When not present, the screen test is skipped and extra stays false, but the counter
            // still receives the sample.
            bool onScreen = present && AnyWorkerOnScreen(seenPoint, out extra);
            _directorCounter.Sample(now, present, onScreen, extra);
            // The beat-shown flag is latched by presence, not by being on screen, and is never
            // cleared here.
            if (present && _ghostActive && _hauntBeatClaimed)
                _hauntBeatShown = true;
            return onScreen;
        }

        /// <summary>
        /// Offsets the transform upward by the chest height plus the current flight altitude.
        /// </summary>
        private Vector3 DirectorBodySeenPoint() =>
            transform.position + Vector3.up * (PhaseChestHeight + FlightAltitudeNow);

        private void TickDirectorAmbient(double now)
        {
            var settings = DirectorSettings();
            var escalation = EscalationSettings();
            // The cadence is rearmed first, so the next due time moves forward even if no worker
            // is found or nothing fires.
            _hauntCadence.RearmAmbient(escalation, now, UnityEngine.Random.value);
            // Falls back to the nearest live worker when the target is invalid; with no worker at
            // all the slot is consumed and nothing runs.
            var worker = TargetIsValid() ? targetPlayer : DirectorNearestWorker();
            if (worker == null) return;

            uint available = 0u;
            // Only haunt values 1 to 6 are considered; the weights array is indexed by haunt
            // value, and a zero weight excludes a haunt before its availability is checked.
            for (int i = 1; i <= 6; i++)
            {
                var haunt = (AmbientHaunt)i;
                if (settings.AmbientWeights[i] > 0f && AmbientHauntAvailable(haunt, worker))
                    available |= HauntDirectorPolicy.MaskOf(haunt);
            }

            SyncSoundStreakEncounter();
            // Read before the pick, so a skip is attributed to the streak only when sound was
            // already blocked.
            bool soundBlocked = !_soundStreak.SoundAllowed;
            var picked = HauntDirectorPolicy.PickAmbient(settings, _soundStreak.AmbientMask(available), UnityEngine.Random.value);
            // A skip is counted only when sound was blocked and nothing could be picked. A picked
            // haunt that fails to run updates neither streak counter.
            bool skipped = soundBlocked && picked == AmbientHaunt.None;
            bool fired = picked != AmbientHaunt.None && TryRunAmbientHaunt(picked, worker);
            if (skipped)
            {
                _soundStreak.NoteSkipped();
            }
            else if (fired)
            {
                // GhostHaunt is the one haunt counted as a sound; every other fired haunt resets
                // toward non-sound.
                if (picked == AmbientHaunt.GhostHaunt) _soundStreak.NoteSound();
                else _soundStreak.NoteNonSound();
            }
            LogPhase($"Director haunt {picked} on {worker.playerUsername}: fired={fired}" +
                     $"{(skipped ? " skipped (sound streak)" : "")}, phase {_hauntClock.Phase}, " +
                     $"next in {_hauntCadence.AmbientDueAt - now:F1}s");
        }

        /// <summary>
        /// Compares squared distances to avoid square roots. With equal distances the earlier slot
        /// wins, and dead or uncontrolled players are ignored. Returns null when there are no
        /// players.
        /// </summary>
        private PlayerControllerB DirectorNearestWorker()
        {
            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null) return null;

            var ghost = transform.position;
            PlayerControllerB nearest = null;
            float best = float.PositiveInfinity;
            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                float sqr = (p.transform.position - ghost).sqrMagnitude;
                if (sqr < best)
                {
                    best = sqr;
                    nearest = p;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Host-only. The local phase bookkeeping is reset even when not spawned, but the snapshot
        /// is written only when spawned. Sequence is one more than the replicated value. Flags
        /// survive only for Reveal. The current escalation phase rides along.
        /// </summary>
        private void PublishDirector(DirectorPhase phase, byte flags = 0)
        {
            if (!IsServer) return;
            _directorPhase = phase;
            _directorPhaseStart = DirectorClock;
            _directorRevealBeat = RevealBeat.None;
            _directorRevealBudget = 0f;
            var snapshot = new PassengerDirectorNet
            {
                Phase = (byte)phase,
                Sequence = _directorNet.Value.Sequence + 1,
                Flags = phase == DirectorPhase.Reveal ? flags : (byte)0,
                Escalation = (byte)_hauntClock.Phase,
            };
            if (IsSpawned) _directorNet.Value = snapshot;
        }

        /// <summary>
        /// Copies the snapshot and writes it back only when the escalation byte actually differs,
        /// bumping Sequence so peers see a new value.
        /// </summary>
        private void PublishDirectorEscalation()
        {
            if (!IsServer || !IsSpawned) return;
            var snapshot = _directorNet.Value;
            byte escalation = (byte)_hauntClock.Phase;
            if (snapshot.Escalation == escalation) return;
            snapshot.Sequence++;
            snapshot.Escalation = escalation;
            _directorNet.Value = snapshot;
        }

        /// <summary>
        /// Ending an encounter logs the counter summary with the escalation phase and share
        /// fraction, but leaves the escalation clock running for a later re-engagement.
        /// </summary>
        private void DirectorEndEncounter(string reason)
        {
            if (!IsServer) return;
            if (_directorCounter.Active)
            {
                var summary = _directorCounter.End(DirectorClock);
                Plugin.Log?.LogInfo(EncounterVisibilityCounter.Format(summary, _hauntClock.Phase.ToString(),
                    _hauntShare.Fraction, _hauntShare.MeasuredSeconds));
                LogPhase($"Director encounter {summary.Index} ended: {reason}");
            }
            // Publishing only when the phase is not already None avoids a redundant Sequence bump.
            if (_directorPhase != DirectorPhase.None)
                PublishDirector(DirectorPhase.None);
        }

        /// <summary>
        /// Resets the escalation clock, cadence, share, hidden window, beat claims and the
        /// lone-worker check. It then publishes whatever phase the cleared clock reports.
        /// </summary>
        private void ClearDirectorEscalation()
        {
            _hauntClock.Clear();
            _hauntCadence.Clear();
            _hauntShare.Clear();
            _hauntWindowStart = double.NegativeInfinity;
            _hauntWindowSeconds = 0f;
            _hauntBeat = HauntBeatCategory.None;
            _hauntBeatClaimed = _hauntThrowPending = false;
            _directorSawDive = _directorLoneWorker = _contactLungePending = false;
            _directorLoneCheckAt = double.NegativeInfinity;
            _revealStandUnseen = _hauntYieldedToContact = false;
            PublishDirectorEscalation();
        }

        /// <summary>
        /// DirectorEndEncounter runs before the state wipe, while `_directorPhase` still holds the
        /// old value. A replicated snapshot still carrying a phase or escalation is then
        /// overwritten with None.
        /// </summary>
        private void ResetDirectorOnServerSpawn()
        {
            if (!IsServer) return;
            DirectorEndEncounter("spawned");
            ClearDirectorServerState();
            var snapshot = _directorNet.Value;
            if (snapshot.Phase == 0 && snapshot.Escalation == 0) return;
            LogPhase($"Director snapshot cleared at spawn: phase={(DirectorPhase)snapshot.Phase} " +
                     $"escalation={snapshot.Escalation}");
            PublishDirector(DirectorPhase.None);
        }

        /// <summary>
        /// Only the escalation clear is host-gated; the counter index, claims, phase fields and
        /// reveal state are reset on any peer.
        /// </summary>
        private void ClearDirectorServerState()
        {
            _directorCounter.ResetIndex();
            _directorClaims.Clear();
            _directorPhase = DirectorPhase.None;
            _directorPhaseStart = _directorSampleAt = 0d;
            _directorRevealBeat = RevealBeat.None;
            _directorRevealBudget = 0f;
            if (IsServer) ClearDirectorEscalation();
            ClearRevealHauntState(false);
        }

        /// <summary>
        /// On despawn the ambient haunt state is reset outright, whereas death only restores the
        /// ambient presentation.
        /// </summary>
        private void DirectorOnDespawn()
        {
            DirectorEndEncounter("despawned");
            if (IsServer) ClearDirectorEscalation();
            ResetAmbientHauntState();
            ClearRevealHauntState(false);
        }

        private void DirectorOnDeath()
        {
            DirectorEndEncounter("died");
            if (IsServer) ClearDirectorEscalation();
            RestoreAmbientHauntPresentation();
            ClearRevealHauntState(false);
        }

        /// <summary>
        /// Static round counters are zeroed and every Poltergeist in the scene is reset. The host
        /// gates inside DirectorEndEncounter and ClearDirectorServerState keep a client from
        /// publishing anything.
        /// </summary>
        internal static void ResetDirectorRoundState()
        {
            _directorScrapThrowsThisRound = 0;
            _directorLiftsThisRound = 0;
            foreach (var poltergeist in FindObjectsByType<PoltergeistAI>(FindObjectsSortMode.None))
            {
                if (poltergeist == null) continue;
                poltergeist.DirectorEndEncounter("round reset");
                poltergeist.ClearDirectorServerState();
                poltergeist.ResetAmbientHauntState();
            }
        }

        /// <summary>
        /// Runs on every peer. The replicated phase is derived from the snapshot, and leaving
        /// Hidden restores the ambient presentation.
        /// </summary>
        private void TickDirectorPresentation()
        {
            var previous = _directorPeerPhase;
            var snapshot = _directorNet.Value;
            _directorPeerPhase = IsSpawned ? HauntDirectorPolicy.DerivePhase(snapshot.Phase) : DirectorPhase.None;
            if (previous == DirectorPhase.Hidden && _directorPeerPhase != DirectorPhase.Hidden)
                RestoreAmbientHauntPresentation();

            // Escalation changes are stored on every peer but logged only on clients, since the
            // host already logged its own change.
            var escalation = IsSpawned ? HauntEscalationPolicy.PhaseFromByte(snapshot.Escalation) : HauntPhase.None;
            if (escalation == _directorPeerEscalation) return;
            if (!IsServer)
                LogRevealHaunt($"Director phase {_directorPeerEscalation} -> {escalation} (replicated)");
            _directorPeerEscalation = escalation;
        }

        // ---------- Possession dive: the passenger-specific movement ----------

        internal static event Action<PoltergeistAI, PassengerPossessionImpact> PossessionImpact;

        /// <summary>
        /// Converts a Unity vector into the policy's own vector type for the route-end calculation.
        /// </summary>
        private static LungeVec DiveVec(Vector3 v) => new(v.x, v.y, v.z);

        /// <summary>
        /// Settings are read from the config on every call, so a changed value applies to the next
        /// plan.
        /// </summary>
        private static PassengerDiveSettings DiveSettingsNow() =>
            new(
                Cfg.PossessionEnabled.Value,
                Cfg.DiveMinRange.Value,
                Cfg.DiveMaxRange.Value,
                Cfg.DiveSpeed.Value,
                Cfg.MaxPossessionsPerWorkerPerRound.Value,
                Cfg.PossessionCooldownPerPlayerSeconds.Value);

        /// <summary>
        /// Plans first and starts the dive only with a complete plan; a refused plan rearms the
        /// Possession beat with the refusal text.
        /// </summary>
        private bool TryBeginPossessionDive()
        {
            // A phased scene never steals a hunt dive, and review depth keys on may-possess.
            if (!DirectorAllowsStalkingDive())
                return false;
            // A refused plan must feed the encounter's reaction decision.
            if (!TryPlanPossessionDive(false, out PossessionDivePlan plan, out var refusal))
            {
                DirectorRearm(HauntBeatCategory.Possession,
                    "refused: stalking dive, no dive cleared: " + refusal, true, true);
                return false;
            }
            // Relocate tells the dive routine whether the body must first move to the ring launch
            // point.
            BeginPossessionDive(plan.Victim, plan.Launch, plan.Relocate, plan.Distance, plan.Settings);
            return true;
        }

        /// <summary>
        /// Gates run in order: host and config, the enabled switch, busy checks, candidate choice,
        /// then the launch. The refusal string names the first gate that failed.
        /// </summary>
        private bool TryPlanPossessionDive(bool fromReveal,
            out PossessionDivePlan plan, out string refusal)
        {
            plan = new PossessionDivePlan();
            refusal = null;
            if (!IsServer || Cfg == null)
            {
                refusal = IsServer ? "no config" : "not the host";
                return false;
            }
            var settings = DiveSettingsNow();
            if (!settings.Enabled)
            {
                refusal = "disabled";
                return false;
            }
            // A stalking dive needs behaviour state index 1. A reveal-driven plan may ignore an
            // active ghost pass, but every other busy condition applies to both callers.
            if (isEnemyDead
                // The authored reveal's named loser may glimpse the spin; that is still Seeking.
                // A stalking dive never launches from Seeking.
                || currentBehaviourStateIndex != 1
                // A ghost pass owns the stepping.  A phased peer or an ending scene owns a sweep;
                // a lunge or a transit owns the pose and the position of the enemy.
                || (_ghostActive && !fromReveal) || _phaseActive || _phaseApproaching
                || _phaseRoutine != null || currentBehaviourStateIndex == 5
                || _possessedClientId.Value != NoPossessedPlayer
                || _scrapThrowActive || _liftActive || _lungeActive || _wasStunned
                // A stunned Passenger cannot commit to a launch, and a navigation started inside
                // one could outlive the stun.
                || ObnoTec.Shared.EnemyStun.IsStunned(this)
                || Time.time < _flightHitUntil
                // A tracking windup already owns the pose; never inside its own hazard
                || _clawStage == ClawStage.Windup || _clawStage == ClawStage.Contact)
            {
                refusal = "busy";
                LogLungeLimited(ref _diveGateLogAt, $"Possession dive skip gate={PassengerDiveGate.Busy}");
                return false;
            }

            // Building must precede picking, because PickDiveCandidate indexes the lists that
            // BuildDiveCandidates fills.
            int preferred = BuildDiveCandidates();
            int chosen = PickDiveCandidate(settings, preferred, fromReveal, out string skippedRefusal);
            if (chosen < 0)
            {
                // When the target player had a candidate, the refusal reports that candidate's
                // gate and distance; otherwise it only says no target was found.
                if (preferred >= 0)
                {
                    var browsed = _diveCandidates[preferred];
                    refusal = $"gate={PassengerDivePolicy.Evaluate(browsed, settings)} " +
                              $"target={targetPlayer.playerUsername} dist={browsed.Distance:F1}";
                    LogLungeLimited(ref _diveGateLogAt,
                        "Possession dive skip " + refusal);
                }
                else refusal = "no target among the workers";
                // Appends the first per-worker refusal gathered while picking, if any.
                if (skippedRefusal != null) refusal += "; refused " + skippedRefusal;
                return false;
            }

            var victim = _diveCandidatePlayers[chosen];
            var candidate = _diveCandidates[chosen];
            var gate = PassengerDivePolicy.Evaluate(candidate, settings);
            if (candidate.HostDummy)
            {
                LogDiveHostDummy(ref _diveDummyPickLogAt, fromReveal,
                    $"Possession dive picked host dummy slot={victim.playerClientId} " +
                    $"fromReveal={fromReveal} gate={gate}");
            }
            // A TooClose gate first tries a ring launch. The from-here check runs only when no
            // ring point was found, and it skips the range and sight tests.
            bool tooClose = gate == PassengerDiveGate.TooClose;
            var launch = transform.position;
            PassengerLaunchRejections launchRejections = default;
            bool ring = tooClose && TryPickDiveLaunch(victim, settings, out launch, out launchRejections);
            float clearDistance = 0f;
            string clearBlocker = null;
            bool clear = !ring && DiveFromHereClear(victim, settings, false, out clearDistance, out clearBlocker);
            // A plan that cannot move is refused here.
            var choice = PassengerDivePolicy.ChooseLaunch(tooClose, ring, clear);
            if (choice == PassengerDiveLaunch.Refused)
            {
                // A too-close refusal lists the ring rejection counts and the here-blocker;
                // otherwise only the route blocker is reported.
                if (tooClose)
                {
                    refusal = PassengerDivePolicy.NoLaunchRefusal(
                        victim.playerUsername, clearDistance, launchRejections, clearBlocker);
                    LogLungeDebug("Possession dive skip: " + refusal);
                }
                else
                {
                    refusal = "route: " + clearBlocker;
                    LogLungeLimited(ref _diveGateLogAt,
                        "Possession dive skip route victim=" + victim.playerUsername +
                        ": " + clearBlocker);
                }
                return false;
            }
            if (choice == PassengerDiveLaunch.HereFallback)
            {
                LogLunge(PassengerDivePolicy.LaunchFallbackLine(
                    victim.playerUsername, launchRejections, clearDistance));
            }

            // Distance is the candidate's distance from the current position, even when the launch
            // is a ring point.
            bool ringLaunch = choice == PassengerDiveLaunch.Ring;
            var start = ringLaunch ? launch : transform.position;
            plan = new PossessionDivePlan
            {
                Victim = victim,
                Launch = start,
                Relocate = ringLaunch,
                Distance = candidate.Distance,
                Settings = settings,
            };
            return true;
        }

        // One snapshot of the workers per choice, so every gate is judged on the same data.
        // Returns the index of the browse target's candidate, -1 if it has none.
        private int BuildDiveCandidates()
        {
            // The two lists stay in step, so index i in `_diveCandidates` describes the player at
            // index i in `_diveCandidatePlayers`.
            _diveCandidates.Clear();
            _diveCandidatePlayers.Clear();
            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null) return -1;

            int targetIndex = -1;
            var ghost = transform.position;
            float now = Time.time;
            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                // Dead or uncontrolled players are left out entirely rather than added as invalid
                // candidates.
                if (p == null || p.isPlayerDead || !p.isPlayerControlled) continue;

                bool targetable = PlayerIsTargetable(p, false, false, true);
                // The sight raycast runs only for valid candidates. Inside needs the worker in the
                // factory, the ghost not outside, and the worker not in ship safety. A missing
                // cooldown entry reads as 0.
                bool valid = targetable && ReservationRefusal(p) == null;
                var workerPosition = p.transform.position;
                var candidate = new PassengerDiveCandidate
                {
                    Valid = valid,
                    Inside = p.isInsideFactory && !isOutside && !TargetInShipSafety(p),
                    LineOfSight = valid && DiveSightClear(p),
                    Distance = Vector3.Distance(ghost, workerPosition),
                    PossessionsThisRound = PassengerDiveRoundCap.Count(p.playerClientId),
                    Now = now,
                    CooldownUntil = _repossessionAllowedAt.TryGetValue(
                        p.playerClientId, out float allowedAt) ? allowedAt : 0f,
                    HostDummy = ObnoTec.Shared.VictimRpc.IsHostDummy(p),
                };
                // Taken before Add, so it equals the index the new candidate receives.
                if (p == targetPlayer) targetIndex = _diveCandidates.Count;
                _diveCandidates.Add(candidate);
                _diveCandidatePlayers.Add(p);
            }
            return targetIndex;
        }

        // Walks the candidates in policy order, setting aside one that cannot run the dive for its
        // own reason instead of abandoning the whole choice to it.
        // The refusals are collected so a browse that finds a host dummy still explains why a
        // human worker was skipped.  EVERY refused candidate is marked given-up, not just the
        // index returned: Pick only avoids a set it is handed, so a fallback that left them
        // fresh would re-pick the very same refusals.
        private int PickDiveCandidate(in PassengerDiveSettings settings, int preferred, bool fromReveal, out string refused)
        {
            // The loop is bounded by the candidate count and marks one more candidate refused on
            // each failed try. With three candidates where the first two fail the worker gate, the
            // third try returns the third.
            refused = null;
            // Every candidate receives its own try before the call returns.
            for (int tries = 0; tries < _diveCandidates.Count; tries++)
            {
                int chosen = PassengerDivePolicy.Pick(_diveCandidates, settings, preferred);
                if (chosen < 0) return -1;
                var victim = _diveCandidatePlayers[chosen];
                string worker = PossessionGateRefusal(victim);
                if (worker == null) return chosen;
                // Only the first refusal is kept for the message; later refusals still mark their
                // candidates.
                if (refused == null) refused = victim.playerUsername + ": " + worker;
                var spent = _diveCandidates[chosen];
                if (spent.HostDummy)
                {
                    LogDiveHostDummy(ref _diveDummyRefusedLogAt, fromReveal,
                        $"Possession dive refused host dummy slot={victim.playerClientId} " +
                        $"fromReveal={fromReveal}: {worker}");
                }
                // Marked refused so the next Pick passes over it.
                spent.Refused = true;
                // Stored back into the list so the next Pick sees the Refused flag on that
                // element.
                _diveCandidates[chosen] = spent;
            }
            return -1;
        }

        // Host-dummy visibility.  A reveal that skips the only sight-worthy dummy is especially easy
        // to misread as nondeterminism, and the optional reveal cooldown otherwise hides the refusal.
        private static void LogDiveHostDummy(ref float nextAt, bool fromReveal, string message)
        {
            // Reveal-driven messages always log. Others are throttled to one per 10 s per
            // timestamp, and a reveal log also pushes that timestamp forward.
            if (!fromReveal && Time.time < nextAt) return;
            nextAt = Time.time + 10f;
            LogLunge(message);
        }

        // The victim's head view now, checked the same way as the ring's sight check.
        private bool DiveSightClear(PlayerControllerB player)
        {
            // Falls back to 1.5 m above the body without an eye transform, and to 1.4 m above the
            // victim without a gameplay camera.
            var from = eye != null ? eye.position : transform.position + Vector3.up * 1.5f;
            var to = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : player.transform.position + Vector3.up * 1.4f;
            return !IsWorldPathBlocked(from, to, player);
        }

        // Same-room launches from the navmesh ring around the victim, nearest ring first.
        // Band up to 1.5 m: height agreement on a slanted floor is about a step, not about a case.
        private bool TryPickDiveLaunch(PlayerControllerB victim, in PassengerDiveSettings settings,
            out Vector3 launch, out PassengerLaunchRejections rejections)
        {
            launch = transform.position;
            rejections = default;
            // Without a navmesh agent there is no area mask to sample, so no ring point can be
            // found.
            if (agent == null) return false;

            var victimPos = victim.transform.position;
            var victimEye = DiveVictimEye(victim);
            // Uses the flat bearing from the victim to the ghost. When they are within 0.1 m
            // horizontally, it uses the reverse of GhostViewForward for the victim.
            var toGhost = transform.position - victimPos;
            toGhost.y = 0f;
            if (toGhost.sqrMagnitude < 0.01f) toGhost = -GhostViewForward(victim);
            float baseAngle = Mathf.Atan2(toGhost.x, toGhost.z) * Mathf.Rad2Deg;

            int solved = 0;
            for (int k = 0; k < 12; k++)
            {
                // Bearings alternate around the ghost side at 30° steps: k=0 gives 0°, 1 gives
                // +30°, 2 gives -30°, and so on up to k=11, which gives +180°. The twelve bearings
                // cover the circle once.
                int step = (k + 1) / 2;
                float angle = baseAngle + ((k & 1) == 1 ? step : -step) * 30f;
                var direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                // All four ring radii are tried on one bearing before the next bearing, so
                // bearings closer to the ghost's current side are preferred.
                for (int ring = 0; ring < 4; ring++)
                {
                    var candidate = victimPos + direction * PassengerDivePolicy.RelocateRadius(settings, ring);
                    // Sampling within 1 m of the ideal point; each failed filter below counts its
                    // own rejection reason.
                    if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 1f, agent.areaMask))
                    {
                        rejections.Nav++;
                        continue;
                    }
                    if (Mathf.Abs(hit.position.y - victimPos.y) > 1.5f)
                    {
                        // Adjacent floor or slope, not the victim's floor
                        rejections.Floor++;
                        continue;
                    }
                    candidate = hit.position;
                    // Measured from the snapped point, so snapping can push an otherwise good
                    // radius out of the min to max range.
                    float distance = Vector3.Distance(candidate, victimPos);
                    if (distance < settings.MinRange || distance > settings.MaxRange)
                    {
                        rejections.Range++;
                        continue;
                    }
                    if (IsWorldPathBlocked(candidate + Vector3.up * PhaseChestHeight, victimEye, victim))
                    {
                        rejections.Sight++;
                        continue;
                    }
                    // Checked after the cheaper range and sight filters and before the route
                    // check.
                    if (!ArrivalIsSafe(candidate, 0f, false))
                    {
                        rejections.Arrival++;
                        continue;
                    }
                    // Route checks are the costly part: only a budget of them runs per choice.
                    if (++solved > 24)
                    {
                        rejections.Budget = 1;
                        return false;
                    }
                    // The route end and blocker are discarded here; only pass or fail matters for
                    // a ring point.
                    if (!DiveRouteFrom(candidate, victimPos, out var _, out string _))
                    {
                        rejections.Route++;
                        continue;
                    }
                    launch = candidate;
                    return true;
                }
            }
            return false;
        }

        // Launch here: optionally the range and the sight of the target, then an honest route to it.
        private bool DiveFromHereClear(PlayerControllerB victim, in PassengerDiveSettings settings,
            bool checkSight, out float distance, out string blocker)
        {
            // The distance is always reported, even when a later check fails, so callers can show
            // it in their refusal text.
            var start = transform.position;
            var target = victim.transform.position;
            distance = Vector3.Distance(start, target);
            if (checkSight && distance > settings.MaxRange)
            {
                blocker = $"beyond the dive range ({settings.MaxRange:F1} m)";
                return false;
            }
            if (checkSight && IsWorldPathBlocked(
                start + Vector3.up * PhaseChestHeight, DiveVictimEye(victim), victim))
            {
                blocker = "no sight of the victim";
                return false;
            }
            // The route is checked against the policy's dive end, not the victim's position.
            if (!DiveRouteFrom(start, target, out var end, out blocker)) return false;
            // The dive needs some length left once the end is sampled.
            float length = Vector3.Distance(start, end);
            if (PassengerDivePolicy.DiveSeconds(length, settings.Speed) <= 0f)
            {
                blocker = $"too short to dive ({length:F2} m)";
                return false;
            }
            return true;
        }

        private static Vector3 DiveVictimEye(PlayerControllerB victim) =>
            victim.gameplayCamera != null
                ? victim.gameplayCamera.transform.position
                : victim.transform.position + Vector3.up * PuppetLookEyeHeight;

        // The dive end, still on the NavMesh.  Reports why a dive could not run: an end off the
        // NavMesh or a blocked route.
        private bool DiveRouteFrom(Vector3 launch, Vector3 victim, out Vector3 end, out string blocker)
        {
            // The policy computes the dive end from the launch and the victim, and the end is
            // snapped to the navmesh within 1 m. A missing agent reports the same off-navmesh
            // reason.
            var route = PassengerDivePolicy.RouteEnd(DiveVec(launch), DiveVec(victim));
            end = new Vector3(route.X, route.Y, route.Z);
            if (agent == null || !NavMesh.SamplePosition(end, out NavMeshHit hit, 1f, agent.areaMask))
            {
                blocker = "dive end off the NavMesh";
                return false;
            }
            end = hit.position;
            return DiveRouteClear(launch, end, out blocker);
        }

        // A walkable path is not an honest body corridor: it may step down onto a lower floor or
        // follow a ramp.  The body can only take level, clear steps.
        private bool DiveRouteClear(Vector3 from, Vector3 to, out string blocker)
        {
            // Any height change over 0.8 m between start and end is refused before any segment is
            // traced.
            if (Mathf.Abs(from.y - to.y) > 0.8f)
            {
                blocker = "dive route leaves the floor";
                return false;
            }
            // Splits the line into segments of at most 12 m: 30 m gives ceil(2.5) = 3 segments of
            // 10 m, and zero length still gives one.
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / 12f));
            var previous = from;
            for (int i = 1; i <= n; i++)
            {
                // The last step uses the exact end point rather than a lerp value.
                var next = i == n ? to : Vector3.Lerp(from, to, i / (float)n);
                if (!LungeSegmentClear(previous, next, false, out blocker))
                    return false;
                previous = next;
            }
            blocker = null;
            return true;
        }

        private void BeginPossessionDive(PlayerControllerB victim, Vector3 launch, bool relocate,
            float distance, in PassengerDiveSettings settings)
        {
            // The dive reuses the lunge state; its id is one past the replicated LungeId, so peers
            // see a new lunge.
            _lungeActive = true;
            _lungeId = _lungeNet.Value.LungeId + 1;
            _lungeTarget = victim;
            _lungeTargetSlot = (int)victim.playerClientId;
            _lungeTargetLastPosition = victim.transform.position;
            _lungeStart = transform.position;
            _lungeSettings = LungeSettingsNow();

            // Clears committing and the refusal fields so no value left from an earlier dive
            // reaches this one.
            _diveActive = true;
            _diveCommitting = false;
            _diveVictimId = victim.playerClientId;
            _diveLaunch = launch;
            _diveSettings = settings;
            _diveRefusal = PassengerLungeEndReason.None;
            _diveRefusalWhy = null;

            // A dive is a navigation, and the only one: a ghost-pass transit must stop, or its
            // driver would fight the body for the position.
            if (_ghostNavigating) CancelGhostPlanning();
            // A windup shown over a worker and then abandoned by a start-gate clear a beat later is a
            // lie; a peer that replicated the pose must see it cancelled before the dive pose.
            CancelClawAttack();
            // The move flag is saved before the agent is suspended, so the value captured is the
            // one from before the dive.
            _lungeSavedMove = moveTowardsDestination;
            // Both before the instant stop, or the agent's arrival trace fights the next body write
            SuspendAgentForTraversal();
            // A still-published reveal transit would end the dive posed mid-swing and hidden as soon
            // as the victim faces away.
            if (_transit.Value.Mode != TransitMode.None)
                PublishTransit(TransitMode.None, transform.position, transform.position, 0f,
                    default, default, default, default);
            // The body faces the target before the dive coroutine starts; the routine handle is
            // kept in `_lungeRoutine`.
            FaceLungeTarget();

            LogLunge($"Possession dive start id={_lungeId} victim={victim.playerUsername} " +
                     $"dist={distance:F1} relocate={relocate} launch={launch:F2}");
            _lungeRoutine = StartCoroutine(PossessionDiveRoutine(relocate));
        }
    }
}
