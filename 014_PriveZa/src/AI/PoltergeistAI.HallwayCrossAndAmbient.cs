using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        private void FinishGhostSequence()
        {
            if (!_ghostActive) return;
            // A sequence that stops without a recorded failure counts as interrupted only if it
            // can no longer continue and it either never finished its route or is left mid-phase,
            // dead, or with an ineligible target.
            if (_ghostFailure == null && !GhostCanContinue &&
                (!_ghostCompletedRoute || _phaseActive || isEnemyDead || !WallTargetEligible(targetPlayer)))
            {
                _ghostFailure = "target/evidence/ability no longer eligible";
                _ghostOutcome += "; interrupted";
            }
            _ghostActive = false;
            _ghostRoutine = null;
            EndGhostNavigation();
            if (_lungeFromReveal) AbortLunge(PassengerLungeEndReason.Ghost); // the sequence owns the body; no charge or leap under it
            // Only a failed route may consume the director-chosen outcome; a successful complete sequence leaves the haunt phase intact.
            ClearRevealHauntState(_ghostFailure == null);
            // A failure cancels any pending haunt throw, so the beat below is always ended for a
            // failed sequence.
            if (_ghostFailure != null) _hauntThrowPending = false;
            // A pending throw still owns the beat; otherwise the beat ends here, with the failure
            // or a generic reason.
            if (!_hauntThrowPending) DirectorBeatEnd(_hauntBeatShown, _ghostFailure ?? "the sequence ended before its beat did");
            CancelClawAttack();
            // Read before the state switches below, so a ghost that ended while hiding (state 5)
            // keeps its hiding state, path and transit.
            bool wasHiding = currentBehaviourStateIndex == 5;
            // Ending mid-phase on the server needs a bounded return point; without one the monster
            // is despawned and the rest of the cleanup is skipped.
            if (_phaseActive && !isEnemyDead && IsServer && IsSpawned)
            {
                if (TryFindVanishReturn(_prePhasePosition, out Vector3 ghostVanishRestore))
                {
                    FinishPhase(ghostVanishRestore, ghostVanishRestore, PhaseSource.Wall);
                    CommitGhostArrival();
                }
                else
                {
                    LogGhost("no safe bounded return");
                    DespawnBlockedWall("ghost sequence ended mid-traversal with no safe bounded return");
                    return;
                }
            }
            if (!isEnemyDead && !_phaseActive && !wasHiding && agent != null)
            {
                // Every redirected ghost route sets either direct hidden traversal or agent-owned travel.
                // The safety return must own the normal agent path again, including a failed hallway state.
                ReturnAgentToNavMesh(transform.position, transform.position);
            }
            moveTowardsDestination = _ghostSavedMove;
            if (IsServer && IsSpawned && !wasHiding) PublishTransit(TransitMode.None, transform.position, transform.position, 0f);
            ClearWallPresentation(); // ghost traversal can borrow the wall presenter; never leave that stale emerge tween alive
            // Walls stay unavailable until both the ghost's solid window passes and a short delay
            // elapses: 0.35 s after success, the longer forward arm after failure.
            _wallReadyAt = _wallDecisionAt = Mathf.Max(_ghostSolidUntil, Time.time + (_ghostFailure == null ? 0.35f : ArmPreferredForward));
            _phaseCooldownTimer = 0f;
            if (!isEnemyDead && !wasHiding)
            {
                if (TargetIsValid()) SwitchToBehaviourState(1);
                else ReturnToRoaming();
                StopAgentPath();
            }
            LogGhost(_ghostFailure == null ? "sequence complete" : "sequence aborted: " + _ghostFailure);
            _ghostStage = GhostStage.None; if (IsServer && IsSpawned) SetGhostStage(GhostStage.None); _ghostOutcome = "none";
        }

        private void AbortGhostSequence()
        {
            CancelGhostPlanning();
            // Planning is cancelled even when no sequence runs, so a pending plan cannot start one
            // after the interrupt.
            if (!_ghostActive) return;
            _ghostFailure = "interrupted";
            // The handle is cleared before stopping so FinishGhostSequence sees no live routine.
            var routine = _ghostRoutine;
            _ghostRoutine = null;
            if (routine != null) StopCoroutine(routine);
            FinishGhostSequence();
        }
        private void BeginGhostHitReaction(PlayerControllerB attacker)
        {
            // These aborts run before the ghost sequence ends, so its cleanup finds no throw, lift
            // or lunge still holding the body.
            AbortScrapThrow(ScrapThrowAbortReason.TargetLost); // a hit must not leave her floating mid-throw under the stagger
            EndLift(PassengerLiftEndReason.TargetLost);        // nor mid-carry
            AbortLunge(PassengerLungeEndReason.Hit);           // nor mid-leap
            AbortGhostSequence();
            if (_phaseApproaching && _approachSource == PhaseSource.Wall) CancelWallApproach("hit reaction");
            _phaseApproaching = false;
            CancelClawAttack();
            StopFacilitySearch();
            StopAgentPath();
            if (WallTargetEligible(attacker))
            {
                targetPlayer = attacker;
                RememberGhostTarget(attacker, "damage");
            }
            // Arrival is held off for 0.7 s, the stagger window.
            _arrivalReadyAt = Time.time + 0.7f;
            if (TargetIsValid()) SwitchToBehaviourState(1);
            else ReturnToRoaming();
            LogGhost("damaged: solid stagger, retain threat");
        }

        // ---- hallway cross: her avatar crosses the corridor ahead of the target, from inside one side wall to inside the other.
        internal static void ResetHallwayCrossCooldowns() { HallwayCrossCooldowns.Clear(); }

        private bool TryPlanHallwayCross(Vector3 hiddenPoint, out HallwayCrossLine line, out string failure)
        {
            line = default;
            var subject = targetPlayer;
            if (Cfg == null || !Cfg.HallwayCrossEnabled.Value)
            {
                failure = HallwayCrossNotDue;
                return false;
            }
            if (!WallTargetEligible(subject) || subject.gameplayCamera == null) { failure = "no eligible target"; return false; }

            var gaze = GhostViewForward(subject);
            // Horizontal right-hand axis of the gaze; the two wall probes go along it, one each
            // way.
            var lateral = Vector3.Cross(Vector3.up, gaze);
            var eye = subject.gameplayCamera.transform.position;
            var body = subject.transform.position;
            float near = Cfg.HallwayCrossMinDistance.Value, far = Cfg.HallwayCrossMaxDistance.Value;
            float maxSide = Cfg.HallwayCrossMaxSideDistance.Value;
            const float sideProbe = 3.5f; // each side: the wall must be within reach and not a far open room
            GetPhaseBodyDimensions(out float radius, out _);
            // One random slant per plan keeps the five candidate distances consistent with each
            // other.
            float slantShare = Random.value;
            failure = "no corridor";
            // Five candidate distances between the configured near and far; the first one that
            // passes every check wins, and the last failure is reported.
            for (int tenth = 0; tenth < 5; tenth++)
            {
                float line_ = HallwayCrossPolicy.LineCandidate(near, far, tenth, 5, slantShare);
                var at = body + gaze * line_;
                // The line itself must be something she can be seen standing at, around.
                if (Physics.Linecast(eye, at + Vector3.up * PhaseChestHeight, GeometryMask, QueryTriggerInteraction.Ignore))
                { failure = $"view blocked at {line_:F1}m"; continue; }
                // The crossing's floor must sit at the target's own height.
                if (!TryGhostFloor(at, out var floor) || Mathf.Abs(floor.y - body.y) > 0.8f)
                { failure = $"no floor at {line_:F1}m"; continue; }
                var center = floor + Vector3.up * PhaseChestHeight;
                bool leftHit = TryFindPhaseSurface(center, -lateral, sideProbe, out var left);
                bool rightHit = TryFindPhaseSurface(center, lateral, sideProbe, out var right);
                failure = HallwayCrossPolicy.CorridorFailure(HallwayProbe(leftHit, left), HallwayProbe(rightHit, right), maxSide);
                if (failure != null) { failure += $" at {line_:F1}m"; continue; }
                bool entryLeft = Random.value < 0.5f;
                var entry = entryLeft ? left : right; var exit = entryLeft ? right : left;
                var axis = Flat(entry.normal); var exitAxis = Flat(exit.normal);
                var entryWall = entry.point - Vector3.up * PhaseChestHeight;
                var exitWall = exit.point - Vector3.up * PhaseChestHeight;
                // Each endpoint sits one body radius plus 0.1 m behind its wall surface, so the
                // avatar starts and ends fully inside the wall.
                var start = entryWall - axis * (radius + 0.1f);
                var end = exitWall - exitAxis * (radius + 0.1f);
                // Both endpoints lie just inside the flanking walls and must be hidden from the target's eye.
                if (!HallwayCrossPolicy.StartInRange(Vector3.Distance(hiddenPoint, start)))
                { failure = $"start {Vector3.Distance(hiddenPoint, start):F1}m from her hidden point"; continue; }
                // Here a blocked sight line is required: the linecast must hit geometry so the
                // start stays hidden.
                if (!Physics.Linecast(eye, start + Vector3.up * PhaseChestHeight, GeometryMask, QueryTriggerInteraction.Ignore))
                { failure = $"start not inside the {(entryLeft ? "left" : "right")} wall at {line_:F1}m"; continue; }
                if (!Physics.Linecast(eye, end + Vector3.up * PhaseChestHeight, GeometryMask, QueryTriggerInteraction.Ignore))
                { failure = $"end not inside the {(entryLeft ? "right" : "left")} wall at {line_:F1}m"; continue; }
                line = new HallwayCrossLine
                {
                    EntryWall = entryWall,
                    EntryNormal = axis,
                    ExitWall = exitWall,
                    ExitNormal = exitAxis,
                    Start = start,
                    End = end,
                    Line = line_,
                    Width = left.distance + right.distance,
                    EntryLeft = entryLeft,
                };
                failure = null;
                return true;
            }
            return false;
        }

        // A probe that hit nothing yields an empty RaycastHit: it is passed on as no wall at all.
        private static HallwayWallProbe HallwayProbe(bool hit, RaycastHit surface)
            => hit ? new HallwayWallProbe(true, surface.distance, surface.normal.x, surface.normal.y, surface.normal.z) : default;

        /// <summary>
        /// Wall normals are flattened to the horizontal; a near-vertical normal (squared length at
        /// most 0.0001) stays unnormalised rather than dividing by almost zero.
        /// </summary>
        private static Vector3 Flat(Vector3 normal) { normal.y = 0f; return normal.sqrMagnitude > 0.0001f ? normal.normalized : normal; }

        // A drive-by may start only while its line is still ahead of the target and in open view.
        private string HallwayLineFailure(HallwayCrossLine line)
        {
            var subject = targetPlayer;
            if (!WallTargetEligible(subject) || subject.gameplayCamera == null) return "target lost";
            // The line is checked at the corridor midpoint, not at either endpoint, since both
            // endpoints are meant to be hidden.
            var center = (line.EntryWall + line.ExitWall) * 0.5f; // the corridor's midpoint between the two walls
            var alongLine = center - subject.transform.position;
            alongLine.y = 0f;
            var forward = GhostViewForward(subject);
            float ahead = Vector3.Dot(alongLine, forward);
            float angle = Vector3.Angle(forward, alongLine);
            if (!HallwayCrossPolicy.LineStillAhead(ahead, angle, Cfg.HallwayCrossMinDistance.Value, Cfg.HallwayCrossMaxDistance.Value))
                return $"target moved (line {ahead:F1}m ahead, {angle:F0} deg off the view)";
            if (Physics.Linecast(subject.gameplayCamera.transform.position, center + Vector3.up * PhaseChestHeight,
                    GeometryMask, QueryTriggerInteraction.Ignore))
                return "view to the line blocked";
            return null;
        }

        private void ReportHallwayCrossSkipped(string origin, string failure)
        {
            // Reports are limited to one every 5 s, and the not-due case is never logged.
            if (failure == null || failure == HallwayCrossNotDue || Time.time < _hallwayCrossReportAt) return;
            _hallwayCrossReportAt = Time.time + 5f;
            LogPhase("HallwayCross skipped (" + origin + "): " + failure + ".");
        }

        // One crossing: the target's cooldown is claimed once; a line the target moved away from may be re-planned once.
        private IEnumerator GhostHallwayCrossLeg(HallwayCrossLine line, string origin)
        {
            _hallwayCrossed = false;
            // The cooldown is claimed per player before any travel, so even a later stand-down
            // spends that player's drive-by.
            var stillKey = targetPlayer.playerClientId;
            if (!HallwayCrossCooldowns.TryClaim(stillKey, Time.time, Cfg.HallwayCrossCooldownMin.Value,
                Cfg.HallwayCrossCooldownMax.Value, Random.value, out float readyAt))
            { ReportHallwayCrossSkipped("claimed", $"target {stillKey} already had a drive-by"); yield break; }
            int relocations = 0;
            while (true)
            {
                yield return GhostHiddenTravel(line.Start);
                if (!GhostCanContinue) yield break;
                var failure = HallwayLineFailure(line);
                if (failure == null) break;
                // Lost the clean line on the way round: re-plan ONCE from where she stands now; otherwise stand down cleanly.
                if (relocations >= 1 || !TryPlanHallwayCross(transform.position, out line, out var replanFailure))
                { ReportHallwayCrossSkipped(origin, failure); yield break; }
                relocations++;
            }
            yield return GhostHallwayCross(line, readyAt);
        }

        // Hidden travel to the crossing's start, timed by its distance.
        private IEnumerator GhostHiddenTravel(Vector3 to)
        {
            var realStart = transform.position;
            float dur = HallwayCrossPolicy.HiddenTravelSeconds(Vector3.Distance(realStart, to));
            if (_ghostStage != GhostStage.Hidden) SetGhostStage(GhostStage.Hidden);
            PublishTransit(TransitMode.Hidden, realStart, to, dur);
            SetTransitHidden(true);
            float until = Time.time + dur;
            // While hidden she follows the published transit point each frame, so server position
            // matches what peers interpolate.
            while (GhostCanContinue && Time.time < until) { transform.position = TransitHiddenPoint(); yield return null; }
            // The final snap is skipped when the sequence stopped, leaving her where the transit
            // left her.
            if (GhostCanContinue) transform.position = to;
        }

        // The visible leg: a straight crossing between the two wall planes.
        private IEnumerator GhostHallwayCross(HallwayCrossLine line, float readyAt)
        {
            var subject = targetPlayer;
            RememberGhostTarget(subject, "hallway cross");
            _ghostPattern = GhostPattern.HallwayCross;
            var flat = line.End - line.Start; flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(flat);
            transform.position = line.Start;
            float length = Vector3.Distance(line.Start, line.End);
            // The crossing never outruns 14 m/s; within that floor it uses the configured speed,
            // cut short to the director's remaining reveal time.
            float duration = Mathf.Max(HallwayCrossPolicy.CrossSeconds(length, 14f),
                                       Mathf.Min(HallwayCrossPolicy.CrossSeconds(length, Cfg.HallwayCrossSpeed.Value), DirectorRevealSecondsLeft()));
            SetGhostStage(GhostStage.Cross);
            PublishTransit(TransitMode.Cross, line.Start, line.End, duration,
                line.EntryWall, line.EntryNormal, line.ExitWall, line.ExitNormal);
            SetTransitHidden(false);
            LogPhase($"HallwayCross: target={subject.playerClientId}, line={line.Line:F1}m, width={line.Width:F2}m, " +
                     $"entry={(line.EntryLeft ? "Left" : "Right")}, from={line.Start:F2}, to={line.End:F2}, duration={duration:F2}s");
            GetPhaseBodyDimensions(out float bodyRadius, out _);
            bool emerged = false; // past the entry wall's plane
            bool entered = false; // within a body radius of the exit wall: the audible arrival point
            float elapsed = 0f;
            while (elapsed < duration && GhostCanContinue)
            {
                // Elapsed is clamped to the duration, so the last frame lands exactly on the end
                // point.
                elapsed = Mathf.Min(duration, elapsed + Time.deltaTime);
                transform.position = Vector3.Lerp(line.Start, line.End, elapsed / duration);
                // Emergence fires once the body is within 0.15 m of the entry plane's outside.
                if (!emerged && Vector3.Dot(transform.position - line.EntryWall, line.EntryNormal) >= -0.15f)
                {
                    emerged = true;
                    AnnounceEmergenceAudio(line.EntryWall);
                }
                if (!entered && Vector3.Dot(transform.position - line.ExitWall, line.ExitNormal) <= bodyRadius)
                {
                    entered = true;
                    AnnouncePhaseAudio();
                }
                yield return null;
            }
            if (!GhostCanContinue) yield break;
            // A short frame sequence could skip the arrival threshold; the arrival audio still
            // plays once at the end.
            if (!entered) AnnouncePhaseAudio();
            RememberGhostWall(line.EntryWall, line.EntryNormal);
            RememberGhostWall(line.ExitWall, line.ExitNormal);
            LogGhost($"hallway cross reached the {(line.EntryLeft ? "right" : "left")} wall; " +
                     $"next drive-by for target {subject.playerClientId} at {readyAt:F1}");
            _hallwayCrossed = true;
        }

        // Server only: an ambient haunt needs a live, controlled target while she is hidden in the wall pattern.
        private bool AmbientHauntGuard(PlayerControllerB subject)
        {
            // Pattern matching on the synced transit value: ambient haunts run only while she is
            // hidden in a wall.
            return IsServer && IsSpawned && !isEnemyDead && Cfg != null && subject != null && !subject.isPlayerDead
                && subject.isPlayerControlled
                && _transit.Value is { Mode: TransitMode.Hidden, Pattern: (byte)GhostPattern.Haunting };
        }

        private bool AmbientHauntAvailable(AmbientHaunt kind, PlayerControllerB subject)
        {
            if (!AmbientHauntGuard(subject)) return false;
            switch (kind)
            {
                case AmbientHaunt.LightFlicker:
                case AmbientHaunt.LightsOut:
                    // a flicker for a target nothing flickers near is a wasted fire
                    return Cfg.LightFlickerEnabled.Value && ExtrasPolicy.CooldownReady(Time.time, _flickerReadyAt)
                        && HasHauntLights(subject.transform.position, kind == AmbientHaunt.LightsOut);
                case AmbientHaunt.DoorClose:
                    return Cfg.DoorSlamEnabled.Value && ExtrasPolicy.CooldownReady(Time.time, _doorSlamReadyAt)
                        && _doorSlamCoroutine == null && TryPickSlamDoor(subject.transform.position, out _);
                case AmbientHaunt.ItemNudge:
                    return TryPickNudge(GhostYawPublishSeconds, out _, out _);
                case AmbientHaunt.Pulse:
                    return HasPulseAudience(subject);
                case AmbientHaunt.GhostHaunt:
                    return PassengerLooseCues.Pool(PassengerCue.GhostHaunt).Length != 0;
                default: return false;
            }
        }

        // The guards run exactly the `AmbientHauntAvailable` checks the picker used.
        private bool TryRunAmbientHaunt(AmbientHaunt kind, PlayerControllerB subject)
        {
            switch (kind)
            {
                case AmbientHaunt.LightFlicker:
                case AmbientHaunt.LightsOut:
                    if (!AmbientHauntAvailable(kind, subject)) return false;
                    AmbientLightsClientRpc(subject.transform.position, kind == AmbientHaunt.LightsOut);
                    _flickerReadyAt = ExtrasPolicy.ReadyAt(Time.time, Cfg.LightFlickerCooldownSeconds.Value);
                    return true;
                case AmbientHaunt.DoorClose:
                    // The door is picked again because picking is random; the index used is the
                    // one from this pick.
                    if (!AmbientHauntAvailable(kind, subject) || !TryPickSlamDoor(subject.transform.position, out int slamIndex)) return false;
                    // the cooldown charges on the started close: picking rolls dice, so a rule that charges only a
                    // close that actually runs would turn every denied pick into a fresh shot at the same budget
                    _doorSlamReadyAt = ExtrasPolicy.ReadyAt(Time.time, Cfg.DoorSlamCooldownSeconds.Value);
                    _doorSlamCoroutine = StartCoroutine(DoorSlamRoutine(_slamDoors[slamIndex], _slamDoorTriggers[slamIndex]));
                    return true;
                case AmbientHaunt.ItemNudge:
                    if (!AmbientHauntAvailable(kind, subject) || !TryPickNudge(HauntPolicy.NudgeDistance(Random.value), out GrabbableObject nudged, out Vector3 nudgeOrigin))
                        return false;
                    // The item's current position is sent so every peer shows the same landing
                    // spot.
                    Vector3 nudgeTo = nudged.transform.position; // the landing spot resolved SERVER-side; the rpc displays exactly it
                    ApplyAmbientNudge(nudged, nudgeTo, nudgeOrigin); // the server leg
                    AmbientNudgeClientRpc(nudged.NetworkObject, nudgeTo, nudgeOrigin);
                    return true;
                case AmbientHaunt.Pulse:
                    if (!AmbientHauntAvailable(kind, subject)) return false;
                    AmbientPulseClientRpc((int)subject.playerClientId, TransitHiddenPoint(), HauntDirectorPolicy.PulseSeconds(Random.value));
                    return true;
                case AmbientHaunt.GhostHaunt: // the whisper: voice alone at her hidden point, no cooldown
                    if (!AmbientHauntAvailable(kind, subject)) return false;
                    AmbientVoiceClientRpc((byte)AmbientHaunt.GhostHaunt, TransitHiddenPoint() + Vector3.up * PhaseChestHeight, NextLooseTake(PassengerCue.GhostHaunt, ref _lastGhostHauntTake));
                    return true;
                default:
                    return false;
            }
        }

        // the next take from a cue's pool, chosen by the shared pick that avoids an immediate repeat
        private static int NextLooseTake(PassengerCue cue, ref int last)
        {
            int take = PassengerCuePolicy.NextPoolIndex(PassengerLooseCues.Pool(cue).Length, last, Random.value);
            // A negative result (empty pool) leaves the last take as it was.
            if (take >= 0) last = take;
            return take;
        }

        // Floor clutter during the hidden director phase: a scrape at an unseen point around the target, on the clutter clock's cadence.
        private void TickDirectorClutter()
        {
            var cfg = Cfg;
            bool routed = _directorPhase == DirectorPhase.Hidden && _hauntClock.Running && cfg != null && cfg.ClutterEnabled.Value;
            SyncSoundStreakEncounter();
            // Tick returns true only when the clutter clock is due this frame.
            if (!_clutterClock.Tick(routed, _hauntClock.Phase, Time.deltaTime, Random.value)) return;
            if (!_soundStreak.SoundAllowed)
            {
                _soundStreak.NoteSkipped();
                _clutterClock.Rearm(_hauntClock.Phase, Random.value);
                LogPhase($"Director clutter: skipped (sound streak), phase {_hauntClock.Phase}, next in {_clutterClock.RemainingSeconds:F0} s");
                return;
            }
            var subject = TargetIsValid() ? targetPlayer : DirectorNearestWorker();
            // Retry rather than rearm: a missing target or empty pool does not spend a full
            // clutter interval.
            if (!AmbientHauntGuard(subject) || PassengerLooseCues.Pool(PassengerCue.Clutter).Length == 0) { _clutterClock.Retry(); return; }
            bool fired = TryPickClutterPoint(subject, out Vector3 clutterPoint);
            if (fired)
            {
                // Voice index 7 marks clutter; the sound plays 0.3 m above the floor point.
                AmbientVoiceClientRpc(7, clutterPoint + Vector3.up * 0.3f, NextLooseTake(PassengerCue.Clutter, ref _lastClutterTake));
                _soundStreak.NoteSound();
                _clutterClock.Rearm(_hauntClock.Phase, Random.value);
            }
            else _clutterClock.Retry();
            string spot = fired ? $"{HorizontalDistance(clutterPoint, subject.transform.position):F1} m" : "no unseen floor point";
            LogPhase($"Director clutter on {subject.playerUsername} at {spot}: fired={fired}, phase {_hauntClock.Phase}, next in {_clutterClock.RemainingSeconds:F0} s");
        }

        // A new encounter must not carry an old sound streak forward.
        private void SyncSoundStreakEncounter()
        {
            // The streak is reset only when the director's encounter index changes.
            if (_soundStreakEncounter == _directorCounter.Index) return;
            _soundStreakEncounter = _directorCounter.Index;
            _soundStreak.Clear();
        }

        // An unseen floor point around the target, NavMesh-sampled so the point is reachable.
        private bool TryPickClutterPoint(GameNetcodeStuff.PlayerControllerB subject, out Vector3 point)
        {
            point = default;
            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null) return false;
            var origin = subject.transform.position;
            // Up to eight random candidates; none that is on the NavMesh within 1.5 m, in the
            // distance band and unseen by every player means no clutter this tick.
            for (int tries = 0; tries < 8; tries++)
            {
                PassengerClutterPolicy.CandidateOffset(Random.value, Random.value, out float dx, out float dz);
                if (!NavMesh.SamplePosition(origin + new Vector3(dx, 0f, dz), out var hit, 1.5f, NavMesh.AllAreas)) continue;
                if (!PassengerClutterPolicy.InBand(HorizontalDistance(hit.position, origin))) continue;
                if (!NudgeUnseen(hit.position, players)) continue;
                point = hit.position;
                return true;
            }
            return false;
        }

        private void RestoreAmbientHauntPresentation()
        {
            StopDoorSlam();
            StopAmbientLightsOut();
            StopAmbientPulse();
            StopAmbientVoices();
        }

        private void ResetAmbientHauntState()
        {
            // Object cleanup first: a held light/door/lying scrap must not outlive the visit.
            RestoreAmbientHauntPresentation();
            // Zeroed ready times make every ambient haunt available at once on the next visit.
            _flickerReadyAt = _doorSlamReadyAt = _lightsRefreshAt = _slamDoorsScanAt = 0f;
            _slamDoors = null;
            _slamDoorTriggers = null;
            _slamDoorsStale = false;
            _clutterClock.Reset();
            _soundStreak.Clear();
            _soundStreakEncounter = 0;
            // -1 means no previous take, so the first pick may choose any index.
            _lastGhostHauntTake = _lastClutterTake = -1;
        }

        // A peer presents an ambient haunt only while she is hidden in the wall pattern.
        private bool AmbientPeerLive => IsSpawned && !isEnemyDead && Cfg != null
            && _transit.Value is { Mode: TransitMode.Hidden, Pattern: (byte)GhostPattern.Haunting };

        // Some powered light near the point is on, or for a lights-out already held dark by another selection.
        private bool HasHauntLights(Vector3 point, bool lightsOut)
        {
            List<Animator> lights = PoweredHauntLights();
            if (lights == null) return false;
            for (int i = 0; i < lights.Count; i++)
            {
                var light = lights[i];
                if (!HauntLightNear(light, point, lightsOut)) continue;
                if (light.GetBool(LightOnBool) || lightsOut && AmbientDarkLights.ContainsKey(light)) return true;
            }
            return false;
        }

        // A flicker reaches lights within range; a lights-out selects the lights of the same room.
        private static bool HauntLightNear(Animator light, Vector3 point, bool lightsOut)
        {
            if (light == null || !light.isActiveAndEnabled) return false;
            var offset = light.transform.position - point;
            if (!lightsOut) return ExtrasPolicy.FlickerLightInRange(offset.sqrMagnitude);
            // Room selection weighs horizontal and vertical distance separately, so lights on
            // another floor can be excluded.
            return HauntPolicy.RoomLightSelected(offset.x * offset.x + offset.z * offset.z, offset.y);
        }

        [ClientRpc]
        private void AmbientLightsClientRpc(Vector3 point, bool lightsOut)
        {
            if (!AmbientPeerLive || !Cfg.LightFlickerEnabled.Value || !ExtrasPolicy.CooldownReady(Time.time, _flickerReadyAt)) return;
            // Each peer charges its own flicker clock on receipt, so a repeated rpc within the
            // cooldown is dropped locally as well as on the server.
            if (Cfg != null) _flickerReadyAt = ExtrasPolicy.ReadyAt(Time.time, Cfg.LightFlickerCooldownSeconds.Value);
            if (!lightsOut)
            {
                if (FlickerPoweredLightsNear(point, out Vector3 cue)) PlayCue(PassengerCue.FlickerTick, cue);
                return;
            }
            // Restoring first releases this instance's earlier leases, so its own count of holders
            // stays at most one per light and the list below starts empty.
            StopAmbientLightsOut(); // restore an earlier lights-out first, then darken the fresh selection
            List<Animator> lights = PoweredHauntLights();
            for (int i = 0; lights != null && i < lights.Count; i++)
            {
                var light = lights[i];
                if (!HauntLightNear(light, point, true) || _ambientDarkLights.Contains(light)) continue;
                // A light already held dark by another selection joins its lease even though it
                // reads off now; a fresh lease is only taken on a light that is currently on, so a
                // light that was already off is never turned on later.
                if (!AmbientDarkLights.TryGetValue(light, out var hold))
                {
                    if (!light.GetBool(LightOnBool)) continue;
                    hold = new LightHauntLease();
                    AmbientDarkLights.Add(light, hold);
                }
                hold.Users++;
                _ambientDarkLights.Add(light);
                light.SetBool(LightOnBool, false);
            }
            // With nothing darkened there is no cue, listener or timer to release later.
            if (_ambientDarkLights.Count == 0) return;
            PlayCue(PassengerCue.LightOut, NearestLight(_ambientDarkLights, point)); // a remote sees its own source dark: the haunt must speak there too
            _ambientLightRound = RoundManager.Instance;
            // A power switch during the two-second hold releases the lights without restoring
            // them, so the haunt never relights a facility whose power was just cut.
            _ambientLightRound.onPowerSwitch.AddListener(AmbientPowerChanged);
            _ambientLightsOut = StartCoroutine(AmbientLightsOutRoutine());
        }

        private static Vector3 NearestLight(List<Animator> lights, Vector3 point)
        {
            var nearest = point; var bestDist = float.PositiveInfinity;
            for (int i = 0; i < lights.Count; i++)
            {
                if (lights[i] == null) continue;
                var at = lights[i].transform.position;
                float d = (at - point).sqrMagnitude;
                if (d < bestDist) { bestDist = d; nearest = at; }
            }
            return nearest;
        }

        private IEnumerator AmbientLightsOutRoutine()
        {
            // A lights-out lasts 2 s before the lights are handed back.
            yield return new WaitForSeconds(2f);
            // The handle is cleared first so the stop call below does not stop this routine.
            _ambientLightsOut = null;
            StopAmbientLightsOut();
        }

        private void AmbientPowerChanged(bool on) => StopAmbientLightsOut(false);

        // Turns a darkened light back on once no selection holds it any more, unless the power changed
        // since or is off for good: then it is left as it is.
        private void StopAmbientLightsOut(bool restore = true)
        {
            if (_ambientLightsOut != null) StopCoroutine(_ambientLightsOut);
            _ambientLightsOut = null;
            if (_ambientLightRound != null) _ambientLightRound.onPowerSwitch.RemoveListener(AmbientPowerChanged);
            bool power = _ambientLightRound != null && !_ambientLightRound.powerOffPermanently;
            for (int i = 0; i < _ambientDarkLights.Count; i++)
            {
                var light = _ambientDarkLights[i];
                if (!AmbientDarkLights.TryGetValue(light, out var hold)) continue;
                // A lease stays restorable only while every holder releasing it wanted a restore
                // and the power was on; one power-change release or permanent power-off leaves the
                // light as it is for good.
                hold.Restore &= restore && power;
                // Shared leases: a light darkened by several lights-out selections is only
                // restored by the last holder, so one instance ending early cannot relight a light
                // another instance still holds dark.
                if (--hold.Users != 0) continue;
                if (light != null && hold.Restore) light.SetBool(LightOnBool, true);
                AmbientDarkLights.Remove(light);
            }
            _ambientDarkLights.Clear();
            _ambientLightRound = null;
        }
    }
}
