/*
 * Picks the poltergeist's facing and smoothed ground speed, drives its animator and presentation
 * audio, and gates its haunting on a server-side director. The facing and speed helpers read the
 * nav agent each frame. Animator writes go through one name-to-hash cache, so a parameter the
 * controller lacks is skipped. Phase-walk rejections build up in counters that a timed summary
 * logs and then resets. The director methods turn config into policy inputs, claim reveals and
 * committed actions, and re-arm beat cadences and hidden windows; most of them do nothing or
 * return false or zero off the server.
 */
using System;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        /// <summary>
        /// Checks in a fixed priority order: backpedaling faces the flee threat, an active phase
        /// faces the phase end, and only then does FacingPolicy choose. The first two vectors keep
        /// their height difference, while the target and path vectors are flattened. The result is
        /// not normalized.
        /// </summary>
        private Vector3 ResolveFacingDirection()
        {
            // Backpedaling backs away while still looking at the threat it flees.
            if (IsBackpedaling)
            {
                return _fleeThreat - transform.position;
            }

            // The phase check comes after backpedaling, so a fleeing backpedal overrides a phase
            // heading.
            if (_phaseActive)
            {
                return _phaseEnd - transform.position; // hold the departure heading through the phase
            }

            // A remembered target is only tracked outside Fleeing. Seeking is possible only when
            // nothing is tracked and the state is Roaming.
            bool tracked = currentBehaviourStateIndex != StateFleeing && GhostTargetRemembered;
            // Fleeing with a remembered target gives tracked=false and seeking=false, so
            // FacingPolicy can only pick path, travel or hold.
            bool seeking = !tracked && currentBehaviourStateIndex == StateRoaming;
            Vector3 toTarget = GhostTargetPosition - transform.position;
            toTarget.y = 0f;
            // Left at zero when the agent has no path, which gives FacingPolicy a zero squared
            // length for the path option.
            Vector3 toPathForward = Vector3.zero;
            if (AgentReady && agent.hasPath)
            {
                // steeringTarget is the next corner of the path, so this faces along the current
                // path leg rather than at the final destination.
                toPathForward = agent.steeringTarget - transform.position;
                toPathForward.y = 0f;
            }

            // Zero when the agent is not ready or is nearly still; the squared lengths let
            // FacingPolicy skip the options that have no usable direction.
            Vector3 fallback = CurrentTravelDirection();
            switch (FacingPolicy.Resolve(tracked, seeking, toTarget.sqrMagnitude, toPathForward.sqrMagnitude, fallback.sqrMagnitude))
            {
                case FacingIntent.Target: return toTarget;
                case FacingIntent.Path: return toPathForward;
                case FacingIntent.Travel: return fallback;
                // Any intent without a case keeps the current forward vector, so the body does not
                // snap.
                default: return transform.forward; // blind hold: freeze the current heading
            }
        }

        /// <summary>
        /// Returns the flattened actual velocity, then the flattened desired velocity, then zero.
        /// The 0.04 squared threshold is 0.2 m/s, so 0.15 m/s of real drift gives way to the
        /// agent's intended direction.
        /// </summary>
        private Vector3 CurrentTravelDirection()
        {
            // An agent that is off the mesh or not ready reports nothing, and the caller falls
            // back further.
            if (!AgentReady) return Vector3.zero;

            Vector3 moving = agent.velocity;
            moving.y = 0f;
            if (moving.sqrMagnitude > 0.04f) return moving;

            Vector3 intended = agent.desiredVelocity;
            intended.y = 0f;
            return intended.sqrMagnitude > 0.04f ? intended : Vector3.zero;
        }

        /// <summary>
        /// Measures speed from how far the transform moved, not from the agent, so warps and pushes
        /// count too. The first sample after _lastSpeedSamplePosition was set elsewhere may be
        /// large.
        /// </summary>
        private void UpdateObservedSpeed(float dt)
        {
            // A zero or negative dt would divide by zero or reverse the blend, so that frame is
            // skipped and its position is not stored.
            if (dt <= 0f) return;

            Vector3 position = transform.position;
            Vector3 delta = position - _lastSpeedSamplePosition;
            // Stored before any rejection, so the next frame measures from here even when this
            // sample is thrown out.
            _lastSpeedSamplePosition = position;
            delta.y = 0f;

            float sampled = delta.magnitude / dt;
            // A snap counts as standing still for this frame rather than as a huge speed spike.
            if (sampled > MaxPlausibleSpeed) sampled = 0f; // teleport/catch-up snap, not locomotion

            // Frame-rate dependent smoothing. At dt=0.02 the blend is 0.24, so moving 0.1 m (5
            // m/s) from a stored 0 gives 1.2 m/s. At any dt of 1/12 s or more the blend clamps to
            // 1 and the sample replaces the value outright.
            float blend = Mathf.Clamp01(dt * 12f);
            _observedSpeed = Mathf.Lerp(_observedSpeed, sampled, blend);
        }

        // ------------------------------------------------------------------
        // Animation
        // ------------------------------------------------------------------

        private bool IsBackpedaling => currentBehaviourStateIndex == StateFleeing && _backpedalTimer > 0f;

        /// <summary>
        /// Must run every frame before anything reads IsBackpedaling, because the state change is
        /// only seen by comparing with _lastObservedState.
        /// </summary>
        private void TickBackpedalBeat(float dt)
        {
            // The timer is armed only on the frame the state changes. Staying in a state
            // afterwards only counts it down, and leaving Fleeing clears it to zero.
            if (currentBehaviourStateIndex != _lastObservedState)
            {
                _lastObservedState = currentBehaviourStateIndex;
                // Arms on entering Fleeing only.
                _backpedalTimer = currentBehaviourStateIndex == StateFleeing && Cfg != null ? LungeDoorProbeHeight : 0f;
            }
            else if (_backpedalTimer > 0f)
            {
                // May go below zero. IsBackpedaling only tests for greater than zero, so that is
                // harmless.
                _backpedalTimer -= dt;
            }
        }

        /// <summary>
        /// Only isPhasing can be true here; every other locomotion bool is forced off each call.
        /// </summary>
        private void TickLocomotionAnimation()
        {
            // Skipping without an animator also keeps the parameter cache from being built early
            // with no controller.
            if (creatureAnimator == null) return;

            // Phasing plays only in Phasing, and never while a vertical animation or a lunge body
            // animation owns the rig.
            bool phasing = currentBehaviourStateIndex == StatePhasing && !VerticalAnimationActive && !LungeBodyAnimating;

            // Parameters missing from the controller are skipped silently through TryGetParameter.
            SetAnimatorBool("isPhasing", phasing);
            SetAnimatorBool("isPossessing", false);
            SetAnimatorBool("isRetreating", false);
            SetAnimatorBool("isMoving", false);
            SetAnimatorBool("isRunning", false);
        }

        /// <summary>
        /// Playback speed is pinned to 1 whether or not the controller has the locomotionRate
        /// float; when that float exists it is also set to 1. The dt argument is not read.
        /// </summary>
        private void TickAnimatorPlaybackSpeed(float dt)
        {
            if (creatureAnimator == null) return;

            if (TryGetParameter("locomotionRate", AnimatorControllerParameterType.Float, out int locomotionRateHash))
            {
                creatureAnimator.speed = 1f;
                creatureAnimator.SetFloat(locomotionRateHash, 1f);
                return;
            }

            creatureAnimator.speed = 1f;
        }

        // ------------------------------------------------------------------
        // Animator parameter cache
        // ------------------------------------------------------------------

        private void SetAnimatorBool(string name, bool value)
        {
            // Writes only when the name exists with the Bool type; a name that matches with
            // another type is ignored.
            if (TryGetParameter(name, AnimatorControllerParameterType.Bool, out int hash))
                creatureAnimator.SetBool(hash, value);
        }

        private void SetAnimatorInt(string name, int value)
        {
            if (TryGetParameter(name, AnimatorControllerParameterType.Int, out int hash))
                creatureAnimator.SetInteger(hash, value);
        }

        private void SetAnimatorTrigger(string name)
        {
            if (TryGetParameter(name, AnimatorControllerParameterType.Trigger, out int hash))
                creatureAnimator.SetTrigger(hash);
        }

        /// <summary>
        /// Builds the cache lazily on the first lookup. A name that is missing or has a different
        /// parameter type returns false with hash 0, so callers never pass a stale or wrong hash to
        /// the animator.
        /// </summary>
        private bool TryGetParameter(string name, AnimatorControllerParameterType type, out int hash)
        {
            hash = 0;
            if (!_animatorParamsCached) CacheAnimatorParameters();

            if (!_animatorParams.TryGetValue(name, out CachedAnimatorParam cached) || cached.Type != type)
                return false;

            hash = cached.Hash;
            return true;
        }

        private void CacheAnimatorParameters()
        {
            // The flag is set before the null checks, so a missing controller leaves an empty
            // cache. Later lookups then fail fast and do not rescan until _animatorParamsCached is
            // cleared.
            _animatorParamsCached = true;
            _animatorParams.Clear();
            if (creatureAnimator == null || creatureAnimator.runtimeAnimatorController == null) return;

            foreach (AnimatorControllerParameter param in creatureAnimator.parameters)
                _animatorParams[param.name] = new CachedAnimatorParam { Hash = param.nameHash, Type = param.type };

            LogDebug($"Cached {_animatorParams.Count} animator parameter(s).");
        }

        /// <summary>
        /// Both sources sit at chest height, and the phase cue carries further, with a 30 m max
        /// distance against 18 m for the swipe.
        /// </summary>
        private void EnsurePresentationAudioSources()
        {
            Vector3 chestHeight = Vector3.up * PhaseChestHeight;
            _swipeSource = FindOrCreatePresentationAudioSource("PassengerSwipe", chestHeight, 1.5f, 18f);
            _phaseSource = FindOrCreatePresentationAudioSource("PassengerPhase", chestHeight, 2f, 30f);
            // The face's own sources are created where they play.
        }

        /// <summary>
        /// Reuses a child with the given name, so calling this again does not add duplicates.
        /// Position and audio settings are applied again on every call, including to a source that
        /// already existed.
        /// </summary>
        private AudioSource FindOrCreatePresentationAudioSource(string childName, Vector3 localPosition, float minDistance, float maxDistance)
        {
            Transform child = transform.Find(childName);
            if (child == null)
            {
                child = new GameObject(childName).transform;
                // worldPositionStays=false, so the localPosition set next is measured from the
                // creature.
                child.SetParent(transform, false);
            }

            child.localPosition = localPosition;

            AudioSource source = child.GetComponent<AudioSource>();
            if (source == null)
                source = child.gameObject.AddComponent<AudioSource>();

            // The shared world-audio setup runs first; the loop, volume and doppler values after
            // it override whatever it set for those fields.
            Plugin.ConfigureWorldAudioSource(source, minDistance, maxDistance);
            source.loop = false;
            source.volume = 1f;
            source.dopplerLevel = 0f; // presentation one-shots never swing in pitch
            return source;
        }

        // A cue source is made the first time a cue plays and reused after it.
        private AudioSource FaceCueSource(ref AudioSource source, string childName)
        {
            // Fills the caller's field through ref, so the lookup and setup happen once per field
            // until it becomes null again.
            if (source == null)
                source = FindOrCreatePresentationAudioSource(childName, Vector3.up * FaceHeight, 2f, 30f);
            return source;
        }

        // Silences a cue still sounding when its state ends.
        private void StopPresentationAudio()
        {
            // The jaw closes before the sources stop. Face cue sources that were never created are
            // still null and are skipped.
            CloseJaw();
            if (_swipeSource != null) _swipeSource.Stop();
            if (_phaseSource != null) _phaseSource.Stop();
            if (_howlSource != null) _howlSource.Stop();
            if (_hurtSource != null) _hurtSource.Stop();
        }

        // PlayOneShot overlays a cue on one still sounding.
        private static void PlayRandomClip(AudioSource source, AudioClip[] clips, float volumeScale)
        {
            // A missing source, a null array or an empty array plays nothing.
            if (source == null || clips == null || clips.Length == 0) return;

            // Unity's integer Random.Range excludes the upper bound, so every index from 0 to
            // Length-1 can be picked.
            AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (clip != null)
                source.PlayOneShot(clip, Mathf.Clamp01(volumeScale));
        }

        /// <summary>
        /// Always returns false, so a phase check can reject and return in one statement. Every
        /// reason is counted, but only those IsPhaseEvaluation accepts make the next summary due.
        /// </summary>
        private bool RejectPhase(PhaseReject reason)
        {
            _phaseRejectCounts[(int)reason]++;
            if (IsPhaseEvaluation(reason))
                _phaseDiagPending = true;
            return false;
        }

        // Keeps the best path ratio seen since the last summary.
        private void RecordPhaseRatio(float observed, float threshold)
        {
            // Infinite or NaN ratios would take over the maximum for good, so they are dropped.
            if (float.IsInfinity(observed) || float.IsNaN(observed))
                return;
            // A ratio must be strictly higher to replace the best, and its threshold is stored
            // with it. With best 1.2, an observed 1.5 against 1.8 stores the pair 1.5 and 1.8.
            // Because the best resets to 0, a ratio of 0 or below is never kept.
            if (observed <= _phaseDiagBestRatio)
                return;
            _phaseDiagBestRatio = observed;
            _phaseDiagBestRatioThreshold = threshold;
        }

        // Widens the range of out-of-band distances seen since the last summary.
        private void RecordPhaseBand(float distance)
        {
            // Min starts at float.MaxValue after a reset, so the first distance becomes both ends
            // of the range.
            _phaseDiagBandMin = Mathf.Min(_phaseDiagBandMin, distance);
            _phaseDiagBandMax = Mathf.Max(_phaseDiagBandMax, distance);
        }

        // Logs a summary at most once per interval, only when the diagnostics are on
        // and something was evaluated since the last one.
        private void TickPhaseDiagnostics(float dt)
        {
            if (Cfg == null || !Cfg.PhaseDiagnostics.Value) return;

            // The timer counts down even while nothing is pending.
            _phaseDiagnosticsTimer -= dt;
            if (_phaseDiagnosticsTimer > 0f) return;

            // The interval never drops below 2 s, whatever the config says.
            _phaseDiagnosticsTimer = Mathf.Max(2f, Cfg.PhaseDiagnosticsSeconds.Value);
            // With nothing pending the counts are kept rather than reset, so rejections that never
            // reached evaluation keep adding up into the next summary.
            if (!_phaseDiagPending) return;

            LogPhase(BuildPhaseDiagnosticsSummary());
            // Clearing after every log makes each summary cover one interval only.
            ResetPhaseDiagnostics();
        }

        private string BuildPhaseDiagnosticsSummary()
        {
            int evaluations = 0;
            // Only reasons from NoTarget up to Count are counted as evaluations; the ones before
            // NoTarget are listed as never evaluated.
            for (int reason = (int)PhaseReject.NoTarget; reason < (int)PhaseReject.Count; reason++)
                evaluations += _phaseRejectCounts[reason];

            var summary = new StringBuilder(192);
            summary.Append("Phase diagnostics: ").Append(evaluations).Append(" evaluation(s), ")
                .Append(_phaseRejectCounts[(int)PhaseReject.Started]).Append(" started.");
            AppendPhaseCounts(summary, " Rejected: ", (int)PhaseReject.NoTarget, (int)PhaseReject.Count);
            // Throttled up to NoTarget are the checks that turned the attempt away before it
            // looked at any target.
            AppendPhaseCounts(summary, " Never evaluated: ", (int)PhaseReject.Throttled, (int)PhaseReject.NoTarget);

            // The ratio and band details are printed only when their rejection happened in this
            // interval, so unset sentinel values are not printed.
            if (_phaseRejectCounts[(int)PhaseReject.PathNotWorse] > 0)
                summary.Append(" Best path ratio ").Append(_phaseDiagBestRatio.ToString("F2"))
                    .Append(" against a ").Append(_phaseDiagBestRatioThreshold.ToString("F2")).Append(" threshold.");
            if (_phaseRejectCounts[(int)PhaseReject.OutOfBand] > 0)
                summary.Append(" Out-of-band distances ").Append(_phaseDiagBandMin.ToString("F1"))
                    .Append('-').Append(_phaseDiagBandMax.ToString("F1"))
                    .Append("m against a ").Append(4f.ToString("F1")).Append('-')
                    .Append(18f.ToString("F1")).Append("m band.");

            return summary.ToString();
        }

        private void AppendPhaseCounts(StringBuilder summary, string label, int from, int to)
        {
            bool any = false;
            // from is inclusive and to is exclusive, the same as the ranges the summary passes in.
            for (int reason = from; reason < to; reason++)
            {
                // Started sits inside the counted ranges but is a success, so it is left out of both
                // rejection lists.
                if (reason == (int)PhaseReject.Started || _phaseRejectCounts[reason] == 0) continue;
                // The label goes before the first entry and commas before the rest; a range with
                // no counts adds nothing, not even the label.
                summary.Append(any ? ", " : label).Append(PhaseRejectLabel((PhaseReject)reason))
                    .Append(' ').Append(_phaseRejectCounts[reason]);
                any = true;
            }

            if (any) summary.Append('.');
        }

        private void ResetPhaseDiagnostics()
        {
            // Clears every counter, Started included.
            Array.Clear(_phaseRejectCounts, 0, _phaseRejectCounts.Length);
            _phaseDiagBestRatio = 0f;
            _phaseDiagBestRatioThreshold = 0f;
            _phaseDiagBandMin = float.MaxValue;
            _phaseDiagBandMax = 0f;
            _phaseDiagPending = false;
        }

        private static string PhaseRejectLabel(PhaseReject reason)
        {
            switch (reason)
            {
                case PhaseReject.Throttled: return "throttled";
                case PhaseReject.Disabled: return "disabled";
                case PhaseReject.Busy: return "already-phasing";
                case PhaseReject.Cooldown: return "cooldown";
                case PhaseReject.NoAnchor: return "no-anchor";
                case PhaseReject.NoAgent: return "agent-off-mesh";
                case PhaseReject.NoTarget: return "no-target";
                case PhaseReject.OutOfBand: return "out-of-band";
                case PhaseReject.NoNavPoint: return "destination-off-mesh";
                case PhaseReject.DestinationTooFar: return "destination-too-far";
                case PhaseReject.TravelTooShort: return "travel-too-short";
                case PhaseReject.NoWall: return "no-wall-on-line";
                case PhaseReject.NoClearLanding: return "no-body-cleared-landing";
                case PhaseReject.PathNotWorse: return "path-not-worse";
                // Reasons without a label here, Started among them, fall back to the enum name.
                default: return reason.ToString();
            }
        }

        private static void LogError(string message)
        {
            // The null-conditional call skips logging when Plugin.Log is not set.
            Plugin.Log?.LogError($"[PoltergeistAI] {message}");
        }

        internal static void LogDebug(string message)
        {
            // Debug lines need the config to be loaded and the DebugLogs switch on.
            if (Plugin.ModConfig != null && Plugin.ModConfig.DebugLogs.Value)
                Plugin.Log?.LogInfo($"[PoltergeistAI] {message}");
        }

        internal static void LogPhase(string message)
        {
            if (Plugin.ModConfig != null && Plugin.ModConfig.PhaseDiagnostics.Value)
                Plugin.Log?.LogInfo($"[PoltergeistAI] {message}");
        }

        internal static void LogPossessionVerbose(string message)
        {
            if (Plugin.ModConfig == null || !Plugin.ModConfig.PossessionDiagnostics.Value)
                return;

            // Drops a line that repeats the one just logged. The remembered line is static, so
            // consecutive repeats are filtered across every instance and not per creature.
            if (string.Equals(message, _lastVerbosePossessionLine, StringComparison.Ordinal))
                return;

            _lastVerbosePossessionLine = message;
            Plugin.Log?.LogInfo($"[PoltergeistAI] {message}");
        }

        internal static void LogPossession(string message)
        {
            if (Plugin.ModConfig != null && Plugin.ModConfig.PossessionDiagnostics.Value)
                Plugin.Log?.LogInfo($"[PoltergeistAI] {message}");
        }

        /// <summary>
        /// The director runs on the same clock as the scrap-throw timing, not on Time.time.
        /// </summary>
        private double DirectorClock => ScrapThrowNow();
        private DirectorPhase DirectorServerPhase => _directorPhase;

        /// <summary>
        /// Every client sees false, so director checks built on this are server-only.
        /// </summary>
        private bool DirectorEncounterActive => IsServer && _directorCounter.Active;

        /// <summary>
        /// True while a scrap throw, a lift, a lunge not started by a reveal, a possession state or
        /// a possessed player is in progress. A lunge that came from a reveal does not count as
        /// committed.
        /// </summary>
        private bool DirectorCommittedActive =>
            _scrapThrowActive || _liftActive
            || (_lungeActive && !_lungeFromReveal)
            || currentBehaviourStateIndex == StatePossessing
            || _possessedClientId.Value != NoPossessedPlayer;

        // A stalking dive needs a due possession beat in Phase D and open possession gates.
        internal bool DirectorAllowsStalkingDive()
        {
            // Checked in phase D and with the possession cadence due before the costlier gates.
            if (_hauntClock.Phase != HauntPhase.D || !_hauntCadence.Due(HauntBeatCategory.Possession, DirectorClock))
                return false;
            return DirectorPossessionGatesOpen();
        }

        private bool DirectorPossessionGatesOpen()
        {
            // Possession is blocked while a lunge is still owed, and also when the target has no
            // reachable teammate.
            return !DirectorLungeOwed() && !DirectorLoneWorker();
        }

        // A possession waits for a lunge the encounter still owes.
        private bool DirectorLungeOwed()
        {
            // Without config the lunge is never treated as owed.
            return Cfg != null && HauntEscalationPolicy.LungeOwed(
                _hauntCadence.PossessionAwaitsLunge,
                LungeSettingsNow().Enabled,
                Cfg.WallPhasingEnabled.Value);
        }

        // True when the target has no reachable teammate for a possession.
        private bool DirectorLoneWorker()
        {
            PlayerControllerB player = targetPlayer;
            // With no config or no target this returns false, so the lone-worker gate stays open.
            // PossessionDebugAllowSolo also opens it.
            return Cfg != null
                && player != null
                && !Cfg.PossessionDebugAllowSolo.Value
                && !HasReachablePossessionTeammate(player);
        }

        // Contact is open from Phase C while a contact beat runs or is due.
        private bool DirectorContactOpen()
        {
            // The >= test lets every phase from C onward in, assuming the enum runs A to D in
            // order. A contact beat already running keeps contact open even after its cadence is
            // no longer due.
            return _hauntClock.Phase >= HauntPhase.C
                && (_hauntBeat == HauntBeatCategory.Contact || _hauntCadence.Due(HauntBeatCategory.Contact, DirectorClock));
        }

        // Maps the player-facing tuning onto the director's functional inputs: each feature's
        // own master switch still vetoes it, and its weight is its relative share.
        private HauntDirectorSettings DirectorSettings()
        {
            // Without config the fixed defaults are used and the weight array is left alone.
            PoltergeistConfig cfg = Cfg;
            if (cfg == null)
                return HauntDirectorSettings.Defaults;

            // The shared weight array is refilled in place on every call rather than allocated
            // anew.
            float[] weights = _directorWeights;
            bool lights = cfg.LightFlickerEnabled.Value;
            // LightFlicker and LightsOut share the LightFlickerEnabled switch, so turning it off
            // zeroes both weights.
            weights[(int)AmbientHaunt.LightFlicker] = lights ? cfg.LightFlickerWeight.Value : 0f;
            weights[(int)AmbientHaunt.DoorClose] = cfg.DoorSlamEnabled.Value ? cfg.DoorCloseWeight.Value : 0f;
            weights[(int)AmbientHaunt.LightsOut] = lights ? cfg.LightsOutWeight.Value : 0f;
            // ItemNudge, Pulse and GhostHaunt have no switch here; only their weights can remove
            // them.
            weights[(int)AmbientHaunt.ItemNudge] = cfg.ItemNudgeWeight.Value;
            weights[(int)AmbientHaunt.Pulse] = cfg.PulseWeight.Value;
            weights[(int)AmbientHaunt.GhostHaunt] = cfg.GhostHauntWeight.Value;

            return new HauntDirectorSettings(
                cfg.VisibleFloorFraction.Value,
                cfg.VisibleCeilingFraction.Value,
                cfg.RevealMaxSeconds.Value,
                cfg.HiddenWindowMinSeconds.Value,
                cfg.HiddenWindowMaxSeconds.Value,
                cfg.AmbientIntervalMinSeconds.Value,
                cfg.AmbientIntervalMaxSeconds.Value,
                cfg.ScrapThrowsPerRound.Value,
                cfg.LiftsPerRound.Value,
                weights,
                cfg.RevealMinSeconds.Value,
                cfg.StareMinSeconds.Value,
                cfg.StareMaxSeconds.Value,
                cfg.StareVanishOnLookAwayChance.Value,
                cfg.TranslucentRevealChance.Value);
        }

        /// <summary>
        /// Maps the phase lengths, hidden-window bounds, visible-share bounds and beat intervals
        /// into one settings value for the escalation policy. Returns the defaults when no config
        /// is loaded.
        /// </summary>
        private HauntEscalationSettings EscalationSettings()
        {
            PoltergeistConfig cfg = Cfg;
            if (cfg == null)
                return HauntEscalationSettings.Defaults;

            var settings = new HauntEscalationSettings(
                cfg.PhaseAMinSeconds.Value,
                cfg.PhaseAMaxSeconds.Value,
                cfg.PhaseBMinSeconds.Value,
                cfg.PhaseBMaxSeconds.Value,
                cfg.PhaseCMinSeconds.Value,
                cfg.PhaseCMaxSeconds.Value,
                cfg.PhaseDropAfterSeconds.Value,
                cfg.HiddenWindowMinSeconds.Value,
                cfg.HiddenWindowMaxSeconds.Value,
                cfg.HiddenWindowFloorCutSeconds.Value,
                cfg.VisibleFloorFraction.Value,
                cfg.VisibleCeilingFraction.Value,
                cfg.AmbientIntervalMinSeconds.Value,
                cfg.AmbientIntervalMaxSeconds.Value,
                cfg.RevealIntervalMinSeconds.Value,
                cfg.RevealIntervalMaxSeconds.Value,
                cfg.ContactIntervalMinSeconds.Value,
                cfg.ContactIntervalMaxSeconds.Value,
                cfg.PossessionIntervalMinSeconds.Value,
                cfg.PossessionIntervalMaxSeconds.Value);
            return settings;
        }

        // Enters hiding and returns the seconds left in the current hidden window.
        private float DirectorEnterHidden()
        {
            // Off the server, or with no encounter, this publishes nothing and returns 0.
            if (!IsServer || !_directorCounter.Active)
                return 0f;

            // Hidden is published before the window math, so even a window with no finite end
            // still publishes the phase.
            PublishDirector(DirectorPhase.Hidden, 0);

            HauntEscalationSettings s = EscalationSettings();
            double windowEnds = HauntEscalationPolicy.HiddenWindowEndsAt(
                in s,
                _hauntClock.Phase,
                _hauntWindowStart,
                _hauntWindowSeconds,
                _hauntShare.State(in s));
            // A window end that is not finite gives 0, not an endless wait.
            if (!HauntEscalationPolicy.Finite(windowEnds))
                return 0f;

            // Clamped at zero. A window ending at 130 s seen at 100 s gives 30 s; seen at 140 s it
            // gives 0.
            return (float)Math.Max(0d, windowEnds - DirectorClock);
        }

        // One server call per creature reveal. A refused reveal spends nothing;
        // a granted one is counted once.
        private bool DirectorTryClaimReveal(
            RevealBeat beat, float plannedSeconds, float budgetSeconds, out RevealRefusal refusal)
        {
            // Refusal is None on every path that refuses before the policy runs: not the server,
            // or no encounter.
            refusal = RevealRefusal.None;
            if (!IsServer)
                return false;

            if (!_directorCounter.Active)
            {
                LogRevealHaunt($"Director reveal claim: {beat} budget={budgetSeconds:F1}s planned={plannedSeconds:F1}s translucent=False -> no encounter");
                LogPhase($"Director reveal {beat} refused: no encounter");
                return false;
            }

            HauntDirectorSettings settings = DirectorSettings();
            double now = DirectorClock;
            // The higher of the two reveal counters; here it only feeds the log lines.
            int sameMinuteReveals = Math.Max(
                _directorClaims.CountInWindow(now),
                _directorCounter.RevealsInWindow(now));

            float visibleSeconds = _hauntShare.VisibleSeconds;
            float measuredSeconds = _hauntShare.MeasuredSeconds;
            refusal = HauntDirectorPolicy.RevealAllowed(
                in settings,
                beat,
                visibleSeconds,
                measuredSeconds,
                plannedSeconds,
                budgetSeconds);

            // A refusal returns before anything is recorded or published, so it does not use up
            // the claim window.
            if (refusal != RevealRefusal.None)
            {
                LogRevealHaunt($"Director reveal claim: {beat} budget={budgetSeconds:F1}s planned={plannedSeconds:F1}s translucent=False -> {refusal}");
                LogPhase($"Director reveal {beat} refused: {refusal} planned={plannedSeconds:F1}s reveals={sameMinuteReveals} visible={visibleSeconds:F1}s of {measuredSeconds:F1}s");
                return false;
            }

            // Bit 0 of the flags marks a translucent reveal; the flags go out with the Reveal
            // phase.
            byte flags = HauntDirectorPolicy.RevealFlags(in settings, beat, UnityEngine.Random.value);
            // Recorded only once granted, so each granted reveal adds exactly one claim.
            _directorClaims.Record(now);
            PublishDirector(DirectorPhase.Reveal, flags);

            _directorRevealBeat = beat;
            // The granted budget is kept for DirectorRevealSecondsLeft, which measures it from
            // _directorPhaseStart.
            _directorRevealBudget = budgetSeconds;
            bool translucent = (flags & 1) != 0;
            LogRevealHaunt($"Director reveal claim: {beat} budget={budgetSeconds:F1}s planned={plannedSeconds:F1}s translucent={translucent} -> granted");
            LogPhase($"Director reveal {beat} granted: planned={plannedSeconds:F1}s reveals={sameMinuteReveals + 1} visible={visibleSeconds:F1}s of {measuredSeconds:F1}s");
            return true;
        }

        // The longest this reveal may keep going: what is left of the budget the director granted.
        private float DirectorRevealSecondsLeft()
        {
            // Outside a Reveal phase there is no granted budget, so the configured maximum
            // applies.
            if (_directorPhase != DirectorPhase.Reveal)
                return DirectorSettings().RevealMaxSeconds;
            return HauntDirectorPolicy.RevealSecondsLeft(
                _directorRevealBudget, (float)(DirectorClock - _directorPhaseStart));
        }

        // Whether the creature should hide now.
        private bool DirectorConcealDue()
        {
            if (!IsServer)
                return false;
            // Clients always get false; the server asks the policy with encounter, commitment and
            // wall-phasing state.
            return HauntDirectorPolicy.ConcealDue(
                _directorCounter.Active,
                DirectorCommittedActive,
                Cfg != null && Cfg.WallPhasingEnabled.Value);
        }

        // Starts a committed action only when the director allows it; a start outside a
        // contact beat re-arms Contact.
        private bool TryBeginDirected(CommittedAction action, BeatStaging staging = BeatStaging.Ideal)
        {
            if (!IsServer || Cfg == null)
                return false;

            // Only scrap throws and lifts have per-round counters; any other action passes -1.
            int startsThisRound = action == CommittedAction.ScrapThrow
                ? _directorScrapThrowsThisRound
                : action == CommittedAction.Lift ? _directorLiftsThisRound : -1;

            HauntDirectorSettings settings = DirectorSettings();
            // The policy applies per-round caps and contact-window rules before any starting work
            // is done.
            if (!HauntDirectorPolicy.CommittedAllowed(in settings, action, DirectorContactOpen(), startsThisRound))
                return false;

            uint contactMask = HauntEscalationPolicy.MaskOf(HauntContact.ScrapThrow);
            // A scrap throw also needs the escalation policy to offer scrap throws in this phase;
            // in phase D the lone-worker flag goes into that check.
            if (action == CommittedAction.ScrapThrow
                && HauntEscalationPolicy.ContactsOffered(
                    contactMask, _hauntClock.Phase, _hauntClock.Phase == HauntPhase.D && DirectorLoneWorker()) == 0)
                return false;

            if (action == CommittedAction.ScrapThrow)
            {
                // Counters rise only after a start succeeds, so a failed start does not use up the
                // round's quota.
                if (!TryBeginScrapThrow(staging))
                    return false;
                _directorScrapThrowsThisRound++;
            }
            else
            {
                // Every action that is not a scrap throw goes to TryBeginLift; Ideal staging also
                // sets its second argument.
                if (!TryBeginLift(staging, staging == BeatStaging.Ideal))
                    return false;
                _directorLiftsThisRound++;
            }

            LogPhase($"Director {action} started ({startsThisRound + 1} this round, staging={HauntDirectorPolicy.StagingName(staging)})");
            // A started committed action is itself a contact; it does not get a second
            // independent clock.
            if (_hauntBeat != HauntBeatCategory.Contact)
                DirectorRearm(HauntBeatCategory.Contact, $"{action} started outside a beat", refused: false);
            return true;
        }

        // The beat that is due now, if any.
        private HauntBeatCategory DirectorDueBeat(out bool preferWatcher)
        {
            // preferWatcher is cleared first so every early return leaves it false.
            preferWatcher = false;
            if (!DirectorEncounterActive || !_hauntClock.Running)
                return HauntBeatCategory.None;

            double now = DirectorClock;
            HauntPhase phase = _hauntClock.Phase;
            HauntEscalationSettings s = EscalationSettings();
            // Computes the due flags for contact, possession and lunge once, for both NextBeat and
            // this method's checks.
            DirectorBeatInputs(now, phase, out bool contactWaiting, out bool possession, out bool lungeOwed);

            HauntBeatCategory beat = HauntEscalationPolicy.NextBeat(
                in s,
                phase,
                now,
                _hauntWindowStart,
                _hauntWindowSeconds,
                _hauntCadence,
                _hauntShare.State(in s),
                contactWaiting,
                possession,
                lungeOwed,
                out preferWatcher);

            // When a reveal had yielded to a contact that is no longer waiting, the reveal is
            // skipped this time: the flag is cleared, a new hidden window starts and no beat is
            // returned.
            if (_hauntYieldedToContact && beat == HauntBeatCategory.Reveal)
            {
                _hauntYieldedToContact = false;
                preferWatcher = false;
                DirectorStartHiddenWindow(now, s);
                LogRevealHaunt($"Director: the contact a Watcher yielded to no longer waits; hidden window {_hauntWindowSeconds:F0} s");
                return HauntBeatCategory.None;
            }

            return beat;
        }

        private void DirectorBeatInputs(double now, HauntPhase phase, out bool contact,
            out bool possession, out bool lungeOwed)
        {
            // Possession is due only in phase D with its cadence due and a target that could be
            // possessed now.
            possession = phase == HauntPhase.D
                && _hauntCadence.Due(HauntBeatCategory.Possession, now)
                && DirectorPossessionPossible();
            // A lunge counts as owed only while a possession is due, so outside phase D it never
            // forces a contact.
            lungeOwed = possession && DirectorLungeOwed();
            // An owed lunge makes contact due even when the contact cadence is not. In phase D
            // with possession due and a lunge owed, contact is true whenever some contact is still
            // offered.
            contact = phase >= HauntPhase.C
                && (lungeOwed || _hauntCadence.Due(HauntBeatCategory.Contact, now))
                && DirectorContactMask() != 0;
        }

        // Whether a contact is waiting to be delivered.
        private bool DirectorContactWaiting()
        {
            if (!DirectorEncounterActive || !_hauntClock.Running)
                return false;

            HauntPhase phase = _hauntClock.Phase;
            // Phases that do not allow Contact return false before any cadence work.
            if (!HauntEscalationPolicy.PhaseAllows(phase, HauntBeatCategory.Contact))
                return false;

            double now = DirectorClock;
            DirectorBeatInputs(now, phase, out bool contactDue, out bool possessionDue, out bool lungeOwed);
            return HauntEscalationPolicy.ContactWaiting(
                phase,
                now,
                _hauntCadence.ContactDueAt,
                _hauntCadence.PossessionDueAt,
                contactDue,
                possessionDue,
                lungeOwed);
        }

        // What Contact can still deliver this beat.
        private uint DirectorContactMask()
        {
            if (Cfg == null)
                return 0;

            HauntDirectorSettings settings = DirectorSettings();
            uint mask = 0;

            // Each contact is offered only when enabled and off cooldown. The lunge and lift
            // cooldowns use Time.time, while the scrap throw uses the director clock.
            if (LungeSettingsNow().Enabled && Time.time >= _lungeCooldownUntil)
                mask |= HauntEscalationPolicy.MaskOf(HauntContact.Lunge);
            // Scrap throws and lifts are also capped by how many the director has started this
            // round.
            if (Cfg.ScrapThrowEnabled.Value
                && _directorScrapThrowsThisRound < settings.ScrapThrowsPerRound
                && ScrapThrowNow() >= _scrapThrowReadyAt)
                mask |= HauntEscalationPolicy.MaskOf(HauntContact.ScrapThrow);
            if (Cfg.LiftEnabled.Value
                && _directorLiftsThisRound < settings.LiftsPerRound
                && Time.time >= _liftCooldownUntil)
                mask |= HauntEscalationPolicy.MaskOf(HauntContact.Lift);

            HauntPhase phase = _hauntClock.Phase;
            // The raw availability mask is then narrowed by phase, and by lone-worker status in
            // phase D.
            return HauntEscalationPolicy.ContactsOffered(
                mask,
                phase,
                phase == HauntPhase.D && DirectorLoneWorker());
        }

        // Whether the current target could be possessed now.
        private bool DirectorPossessionPossible()
        {
            PlayerControllerB player = targetPlayer;
            if (Cfg == null || player == null)
                return false;

            PassengerDiveSettings dive = DiveSettingsNow();
            // Checks the dive switch and the per-player per-round cap, keyed by playerClientId.
            if (!dive.Enabled || !PassengerDiveRoundCap.Allows(player.playerClientId, dive.MaxPerWorkerPerRound))
                return false;
            // A player still under a repossession cooldown cannot be possessed again yet.
            if (_repossessionAllowedAt.TryGetValue(player.playerClientId, out float allowedAt) && Time.time < allowedAt)
                return false;
            return !DirectorLoneWorker();
        }

        // Records the chosen beat and logs why it was chosen.
        private void DirectorBeatChosen(HauntBeatCategory category, bool preferWatcher)
        {
            // The beat and yield flag are set on every instance; only the server goes on to log.
            _hauntBeat = category;
            _hauntYieldedToContact = false;
            if (!IsServer)
                return;

            double now = DirectorClock;
            HauntEscalationSettings s = EscalationSettings();
            // Marks the first reveal once the cadence's first-reveal time has passed, for the log
            // line.
            bool firstReveal = category == HauntBeatCategory.Reveal
                && now >= _hauntCadence.FirstRevealDueAt;
            bool lungeFirst = category == HauntBeatCategory.Contact && DirectorLungeOwed();
            // Notes when the reveal draw puts the Watcher last because the last stand went unseen.
            bool watcherLast = RevealHauntPolicy.RevealDrawOrderFor(preferWatcher, _revealStandUnseen)
                == RevealDrawOrder.WatcherLast;

            LogRevealHaunt($"Director beat {category} chosen: phase {_hauntClock.Phase}, window "
                + $"{now - _hauntWindowStart:F0}/{_hauntWindowSeconds:F0} s, "
                + $"share {_hauntShare.Fraction * 100f:0}% of {_hauntShare.MeasuredSeconds:F0} s ({_hauntShare.State(in s)})"
                + (firstReveal ? ", the encounter's first reveal" : "")
                + (lungeFirst ? ", lunge first (owed before a possession)" : "")
                + (watcherLast ? ", Watcher last (the last stand went unseen)" : (preferWatcher ? ", Watcher first" : ""))
                + ", target=" + (targetPlayer != null ? targetPlayer.playerUsername : "none"));
        }

        // Ends the current beat and re-arms it. A reveal that yielded to a waiting contact
        // does not start a new hidden window.
        private void DirectorBeatEnd(bool delivered, string detail)
        {
            // A pending contact lunge reports whether it flew.
            if (_contactLungePending)
            {
                // The pending lunge is reported even when no beat is active, so a lunge outcome is
                // never lost.
                _contactLungePending = false;
                DirectorNoteLunge(_lungeFlew);
            }

            HauntBeatCategory beat = _hauntBeat;
            // With no active beat there is nothing to re-arm.
            if (beat == HauntBeatCategory.None)
                return;

            _hauntBeat = HauntBeatCategory.None;
            // Clearing the claimed flag lets the next beat be claimed again.
            _hauntBeatClaimed = false;

            // A reveal that yielded skips the new hidden window, so the waiting contact can follow
            // at once.
            bool yieldedToContact = beat == HauntBeatCategory.Reveal && _hauntYieldedToContact;
            DirectorRearm(beat, (delivered ? "delivered: " : "refused: ") + detail
                + (yieldedToContact ? ", yielded to a waiting contact" : ""), refused: !delivered,
                startWindow: !yieldedToContact);
        }

        // Tells the cadence whether a lunge flew, and logs when a possession stops waiting for one.
        private void DirectorNoteLunge(bool delivered)
        {
            // Only the server with a running clock updates the cadence.
            if (!IsServer || !_hauntClock.Running)
                return;

            bool possessionWaited = _hauntCadence.PossessionAwaitsLunge;
            _hauntCadence.NoteLunge(delivered);
            // Logs only on the switch from waiting to not waiting, through either a lunge that
            // flew or enough refusals.
            if (possessionWaited && !_hauntCadence.PossessionAwaitsLunge)
                LogRevealHaunt(delivered
                    ? "Director: the encounter's first lunge flew; possession may follow"
                    : $"Director: the lunge was refused {_hauntCadence.LungeRefusals} times in a row; possession no longer waits for one");
        }

        // Re-arms a beat, refused or delivered, and optionally starts a new hidden window.
        private void DirectorRearm(HauntBeatCategory category, string what, bool refused, bool startWindow = true)
        {
            if (!IsServer || !_hauntClock.Running)
                return;

            double now = DirectorClock;
            HauntEscalationSettings s = EscalationSettings();
            // A refused beat re-arms on the policy's refused schedule, and a delivered one on the
            // normal interval, each with a fresh random draw.
            if (refused)
                _hauntCadence.RearmRefused(in s, category, _hauntClock.Phase, now, UnityEngine.Random.value);
            else
                _hauntCadence.Rearm(in s, category, _hauntClock.Phase, now, UnityEngine.Random.value);

            if (startWindow)
                DirectorStartHiddenWindow(now, s);

            double dueAt = _hauntCadence.DueAt(category);
            bool armed = HauntEscalationPolicy.Finite(dueAt);
            // Marks the first possession refusal as a short retry in the log.
            bool shortRetry = armed && refused
                && category == HauntBeatCategory.Possession
                && _hauntCadence.PossessionRefusals == 1;
            // A due time that is not finite means the category has no next time armed.
            LogRevealHaunt($"Director beat {category} {what}; next {category} "
                + (armed ? $"in {dueAt - now:F0} s" + (shortRetry ? " (short retry)" : "") : "not armed")
                + (startWindow ? $", hidden window {_hauntWindowSeconds:F0} s" : ", no new hidden window"));
        }

        /// <summary>
        /// Starts a new hidden window now, with a random length drawn inside the configured bounds.
        /// </summary>
        private void DirectorStartHiddenWindow(double now, in HauntEscalationSettings s)
        {
            _hauntWindowStart = now;
            _hauntWindowSeconds = HauntEscalationPolicy.HiddenWindowSeconds(
                in s, UnityEngine.Random.value);
        }
    }
}
