/*
 * Runs the doll's walk tics and its looping spatial audio beds, and holds much of the class's
 * per-instance state, replicated variables and animator hashes. The server counts down a tic
 * interval drawn from configured ranges, which it swaps for a shorter range once the doll has been
 * watched long enough, and fires a ClientRpc when the interval elapses. Each peer re-checks
 * whether it still presents the walk, then plays a spark, a cue and an optional animator trigger,
 * and starts a glitch on up to five looped beds. That glitch captures each bed's volume and pitch,
 * rewrites them every tick while a sample is available, and restores them when it ends, is
 * cancelled or is reset. The servo whine runs beside this, playing only while the replicated state
 * is dark and moving.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SyroLix
{
    public sealed partial class CreepyDollAI : EnemyAI
    {
        /// <summary>
        /// Static, so every doll instance shares these name lists, caches and the sample buffer;
        /// the dictionaries map a Type to the members found for it.
        /// </summary>
        private static readonly string[] VoiceSpeakingMemberNames = { "IsSpeaking", "isSpeaking", "Speaking", "speaking" };
        private static readonly string[] VoiceAmplitudeMemberNames = { "Amplitude", "amplitude" };
        /// <summary>
        /// A single 64-sample buffer shared by all instances rather than one per doll.
        /// </summary>
        private static readonly float[] VoiceOutputSamples = new float[64];
        private static readonly Dictionary<Type, MemberInfo[]> VoiceSpeakingMembers =
            new Dictionary<Type, MemberInfo[]>();
        private static readonly Dictionary<Type, MemberInfo[]> VoiceAmplitudeMembers =
            new Dictionary<Type, MemberInfo[]>();
        private static readonly Dictionary<Type, FieldInfo> VoiceSettingsStateFields =
            new Dictionary<Type, FieldInfo>();
        /// <summary>
        /// Array.Empty returns one cached empty array, so this shared value never allocates.
        /// </summary>
        private static readonly MemberInfo[] NoVoiceMembers = Array.Empty<MemberInfo>();

        /// <summary>
        /// Parallel to _ticGlitchChannels and indexed by the same slot number 0 to 4 that
        /// TicGlitchSlotSource maps to a bed. Every loop below hard-codes 5, so adding a bed means
        /// changing both lengths, those loops and the switch together.
        /// </summary>
        private readonly AudioSource[] _ticGlitchSources = new AudioSource[5];
        private readonly HushdollTicGlitchChannel[] _ticGlitchChannels = new HushdollTicGlitchChannel[5];

        // The mechanical whine is presentation-local: every peer hears it from its own clock
        // and nothing crosses the wire. The sources are created lazily.
        private void EnsureStareDownSources()
        {
            // Unity's null check is also true for a destroyed component, so a source that was
            // destroyed is rebuilt here as well as one never made.
            if (_stareDownHumSource == null)
            {
                // Both loops start silent and stopped because CreateStareDownLoopSource sets their
                // volume to 0. The hum sits at height 2 and fades out linearly by 12 m, while the
                // clatter carries to 30 m.
                _stareDownHumSource = CreateStareDownLoopSource(
                    "StareDownHum",
                    HushdollLooseAudio.StalkHum,
                    2f,
                    minDistance: 2f,
                    maxDistance: 12f);
            }

            if (_stareDownClatterSource == null)
            {
                _stareDownClatterSource = CreateStareDownLoopSource(
                    "StareDownClatter",
                    HushdollLooseAudio.LopeClatter,
                    StareDownClatterSourceHeight,
                    minDistance: 2f,
                    maxDistance: 30f);
            }
        }

        private void TickServoWhine()
        {
            // Every condition must hold: spawned, not despawning, alive, replicated dark, and
            // replicated speed above 0.05. If any one fails, the whine stops.
            bool shouldWhine = IsSpawned && !_networkDespawning && !isEnemyDead &&
                               ReplicatedDark && ReplicatedLocomotionSpeed > 0.05f;
            if (!shouldWhine)
            {
                StopServoWhine();
                return;
            }

            // While the loop is already playing, no new clip is picked, so one clip holds until
            // the next stop.
            if (_servoWhineSource != null && _servoWhineSource.isPlaying)
            {
                return;
            }

            // If there is no clip for the cue, the method returns before a source is created, so a
            // missing asset costs nothing.
            AudioClip clip = HushdollLooseAudio.PickCue(HushdollCue.ServoWhineLoop);
            if (clip == null)
            {
                return;
            }

            // The source is created once, with the first clip. Later restarts reuse it and only
            // swap the clip below.
            if (_servoWhineSource == null)
            {
                // Body-hugging: local height, minDistance 1 so the voice reads as touching her.
                _servoWhineSource = CreateStareDownLoopSource(
                    ServoWhineObjectName,
                    clip,
                    2f,
                    minDistance: 1f,
                    maxDistance: 6f);
            }

            _servoWhineSource.clip = clip;
            // Sources are created at volume 0, so the level must be raised here. Restarting at 1
            // also clears any level a tic glitch left on this bed, which is slot 3.
            _servoWhineSource.volume = 1f;
            _servoWhineSource.Play();
        }

        private void StopServoWhine()
        {
            // Only stops playback. The child object is kept, so the next start reuses it.
            if (_servoWhineSource != null && _servoWhineSource.isPlaying)
            {
                _servoWhineSource.Stop();
            }
        }

        private AudioSource CreateStareDownLoopSource(string objectName, AudioClip clip, float localHeight, float minDistance, float maxDistance)
        {
            // The new child object is parented with worldPositionStays false, so localPosition
            // places it along the doll's own up axis at the given height.
            var source = new GameObject(objectName);
            source.transform.SetParent(transform, false);
            source.transform.localPosition = new Vector3(0f, localHeight, 0f);
            var audioSource = source.AddComponent<AudioSource>();
            audioSource.clip = clip;
            audioSource.loop = true;
            audioSource.playOnAwake = false;
            // Callers must set the volume themselves; TickServoWhine does this before Play.
            audioSource.volume = 0f;
            // spatialBlend 1 makes the sound fully 3D. Linear rolloff reaches silence at
            // maxDistance, and a doppler level of 0 keeps the pitch steady as the doll moves.
            audioSource.spatialBlend = 1f;
            audioSource.minDistance = minDistance;
            audioSource.maxDistance = maxDistance;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.dopplerLevel = 0f;
            // Audio parity may already have been applied to the existing sources before this one
            // was created. In that case the new source gets the same treatment here, and it is
            // logged if that succeeds.
            if (_audioParityApplied && ApplySourceAudioParity(audioSource, out bool routeApplied))
            {
                LogLateRoutedSource(audioSource);
            }

            return audioSource;
        }

        /// <summary>
        /// Each setting falls back to its default when the config or the entry is missing. The
        /// defaults are tics on, a 4 to 8 s interval, a 10 s stare threshold, and a 2 to 4 s stare
        /// interval.
        /// </summary>
        private bool WalkTicsEnabled => Plugin.ModConfig?.WalkTics?.Value ?? true;

        private float WalkTicIntervalMin => Plugin.ModConfig?.WalkTicIntervalMin?.Value ?? 4f;

        private float WalkTicIntervalMax => Plugin.ModConfig?.WalkTicIntervalMax?.Value ?? 8f;

        private float WalkTicStareSeconds => Plugin.ModConfig?.WalkTicStareSeconds?.Value ?? 10f;

        private float WalkTicStareIntervalMin => Plugin.ModConfig?.WalkTicStareIntervalMin?.Value ?? 2f;

        private float WalkTicStareIntervalMax => Plugin.ModConfig?.WalkTicStareIntervalMax?.Value ?? 4f;

        // Server-side decision to fire a tic; every peer that presents the walk plays it.
        private void TickServerWalkTic()
        {
            // Only the server counts and decides; clients only receive PlayWalkTicClientRpc.
            if (!IsServer || !IsSpawned || _networkDespawning)
            {
                return;
            }

            // Measured server speed feeds both the eligibility test and the debug log line.
            float actualSpeed = ResolveServerActualSpeed();
            bool eligible = HushdollWalkTics.ServerEligible(
                alive: !isEnemyDead,
                networkLive: IsSpawned && !_networkDespawning,
                low: ServerRushLow,
                stunned: stunNormalizedTimer > 0f || _encounterState == EncounterState.Stunned,
                executing: ServerExecutionActive || _serverExecutionAgentFrozen,
                clawing: _isClawing,
                horizontalSpeed: actualSpeed);

            bool enabled = WalkTicsEnabled;
            // Random.value is drawn only when tics are enabled, the doll is eligible and the
            // counter wants a new interval, so the random stream is not consumed every frame.
            // Otherwise 0 is passed.
            float unitRoll = enabled && eligible && _serverWalkTics.NeedsInterval
                ? Random.value
                : 0f;
            float watchedSeconds = _serverWatched.WatchedSeconds(Time.time);
            // Compares how long the doll has been watched, up to the current time, against
            // WalkTicStareSeconds (10 s by default) to choose which interval range applies.
            bool stareBoosted = HushdollWalkTics.StareBoosted(watchedSeconds, WalkTicStareSeconds);
            float rangeMinimum;
            float rangeMaximum;
            if (stareBoosted)
            {
                // The stare range passes explicit fallbacks of 2 and 4 s. The normal range relies
                // on the sanitizers' own defaults, and each maximum is sanitized against its
                // already-sanitized minimum.
                rangeMinimum = HushdollWalkTics.SanitizeMinimum(WalkTicStareIntervalMin, fallback: 2f);
                rangeMaximum = HushdollWalkTics.SanitizeMaximum(
                    WalkTicStareIntervalMax, rangeMinimum, fallback: 4f);
            }
            else
            {
                rangeMinimum = HushdollWalkTics.SanitizeMinimum(WalkTicIntervalMin);
                rangeMaximum = HushdollWalkTics.SanitizeMaximum(WalkTicIntervalMax, rangeMinimum);
            }

            // Returns true only on the frame the interval elapses. That is the single point where
            // a tic is sent.
            bool fire = _serverWalkTics.Tick(
                enabled,
                eligible,
                Time.deltaTime,
                unitRoll,
                rangeMinimum,
                rangeMaximum);
            if (!fire)
            {
                return;
            }

            // Builds the formatted strings only when debug logging is on.
            // FormattableString.Invariant keeps decimal points culture-independent.
            if (DebugLogs)
            {
                string boost = stareBoosted
                    ? FormattableString.Invariant(
                        $"stare boost: watched {watchedSeconds:0.0} s, range {rangeMinimum:0.##}-{rangeMaximum:0.##} s")
                    : FormattableString.Invariant(
                        $"normal range {rangeMinimum:0.##}-{rangeMaximum:0.##} s");
                Plugin.Log?.LogInfo(
                    "[CreepyDollAI][tic] " +
                    FormattableString.Invariant(
                        $"walk tic after {_serverWalkTics.LastTicWalkedSeconds:0.00} s of upright walking in {_encounterState} at {actualSpeed:0.00} m/s ({boost})"));
            }

            // A ClientRpc runs on every client, including a host's own client side, so the
            // server's peer presents the tic too.
            PlayWalkTicClientRpc();
        }

        [ClientRpc]
        private void PlayWalkTicClientRpc()
        {
            // Presence re-check at playback: the interval was rolled on the server and crossed
            // the wire, so the peer re-asks whether this walk is still presentable here and now.
            bool presenting = HushdollWalkTics.PeerPresents(
                networkLive: IsSpawned && !_networkDespawning,
                alive: !isEnemyDead,
                stunned: ReplicatedEncounterState == EncounterState.Stunned ||
                         stunNormalizedTimer > 0f,
                executionPresenting: _localExecutionPresenting,
                low: ReplicatedLow,
                family: _localLocomotionFamily);
            // A peer that isn't presenting this walk skips the whole tic: no spark, cue, glitch or
            // trigger.
            if (!presenting)
            {
                return;
            }

            ParticleSystem sparks = ResolveWalkTicSparks();
            if (sparks != null)
            {
                // withChildren false plays only this particle system and not any systems nested
                // below it.
                sparks.Play(withChildren: false);
            }

            PlayCueLocal(HushdollCue.TicSpark, 1f);
            // Starts after the cue is issued. Whether the cue's own source is glitched depends on
            // whether it plays through one of the five looped beds.
            StartTicGlitchLocal();
            // The trigger is set only when the controller is known to declare it; otherwise the
            // tic is spark and sound alone.
            if (WalkTicTriggerPresent())
            {
                creatureAnimator.SetTrigger(AnimTic);
            }
        }

        // The rig's eye spark rig lays each spark particle as a child object named Sparks;
        // walk tics borrow that exact system, a small bright burst instead of a stun flare.
        private ParticleSystem ResolveWalkTicSparks()
        {
            // Once resolved, the cached result is returned even when it is null, so a missing
            // Sparks child is searched for only once.
            if (_walkTicSparksResolved)
            {
                return _walkTicSparks;
            }

            if (_stunSpark == null)
            {
                _stunSpark = FindStunSpark();
            }

            // Without a stun spark the method returns without marking itself resolved, so the
            // lookup is retried on the next tic.
            if (_stunSpark == null)
            {
                return null;
            }

            // Marked resolved before the search, so the debug line below is written at most once
            // per doll.
            _walkTicSparksResolved = true;
            Transform rig = _stunSpark.transform;
            // The loop stops at the first direct child named exactly Sparks (ordinal,
            // case-sensitive). Grandchildren are not searched.
            for (int i = 0; i < rig.childCount && _walkTicSparks == null; i++)
            {
                Transform child = rig.GetChild(i);
                if (string.Equals(child.name, "Sparks", StringComparison.Ordinal))
                {
                    _walkTicSparks = child.GetComponent<ParticleSystem>();
                }
            }

            if (_walkTicSparks == null)
            {
                Plugin.Log?.LogDebug(
                    "[CreepyDollAI] No Sparks particle system under " +
                    GetTransformPath(rig) +
                    "; walk tics play without their spark.");
            }

            return _walkTicSparks;
        }

        // Consult the controller lazily at fire time: an asset without a tic trigger
        // degrades to the spark and crackle alone rather than to no tic at all.
        private bool WalkTicTriggerPresent()
        {
            // _walkTicTriggerPresence is three-valued: 0 means not yet checked, 1 means present,
            // and -1 means absent. A cached result still needs the animator to exist.
            if (_walkTicTriggerPresence != 0)
            {
                return _walkTicTriggerPresence > 0 && creatureAnimator != null;
            }

            // When there is no animator, the static visual test mode is on, or the contract isn't
            // ready, the method answers false without caching. The check is then retried on a
            // later tic.
            if (creatureAnimator == null || StaticVisualTestMode || !AnimatorContractReady())
            {
                return false;
            }

            AnimatorControllerParameter[] parameters = creatureAnimator.parameters;
            // Set to absent before scanning, so a controller with no matching parameter stays at
            // -1.
            _walkTicTriggerPresence = -1;
            for (int i = 0; i < parameters.Length; i++)
            {
                // A match needs both the Trigger type and the Tic hash; a Float or Bool parameter
                // named Tic doesn't count.
                if (parameters[i].type == AnimatorControllerParameterType.Trigger &&
                    parameters[i].nameHash == AnimTic)
                {
                    _walkTicTriggerPresence = 1;
                    break;
                }
            }

            // Logged once per doll, because later calls return from the cached value above.
            Plugin.Log?.LogInfo(
                "[CreepyDollAI][tic] controller '" +
                creatureAnimator.runtimeAnimatorController.name +
                (_walkTicTriggerPresence > 0
                    ? "' has the Tic trigger: walk tics spasm her head and arms."
                    : "' has no Tic trigger: walk tics play the spark and crackle only."));
            return _walkTicTriggerPresence > 0;
        }

        private void ResetWalkTics()
        {
            // Clears the server's interval countdown. This touches only server state, but it is
            // harmless on a client.
            _serverWalkTics.Reset();
            // Cancelling also restores every held bed to its captured level and pitch.
            CancelTicGlitch();
            // The trigger is reset only when it is known to exist and the animator is initialized.
            // This clears a tic that was queued but not yet consumed.
            if (_walkTicTriggerPresence > 0 &&
                creatureAnimator != null &&
                creatureAnimator.isInitialized)
            {
                creatureAnimator.ResetTrigger(AnimTic);
            }
        }

        // Presentation-only audio distortion on the beds that are already playing rather
        // than a burst of new voices: the tic fizzes over their levels and pitch. The beds'
        // authored levels are captured up front and restored on the way out; nothing is
        // replicated.
        private void StartTicGlitchLocal()
        {
            // When Start declines, no beds are captured and the method returns.
            if (!_ticGlitch.Start(WalkTicsEnabled, Time.time))
            {
                return;
            }

            for (int slot = 0; slot < 5; slot++)
            {
                // A slot still held from an earlier tic that passes KeepTicGlitchSlot keeps its
                // baseline. When the check fails, the slot has just been restored or released and
                // is reconsidered below as if new.
                if (_ticGlitchChannels[slot].Held &&
                    KeepTicGlitchSlot(slot))
                {
                    continue;
                }

                AudioSource bed = TicGlitchSlotSource(slot);
                // Skips missing or silent beds and any bed that is also one of the one-shot
                // carriers, such as constantAudioSource if it were the same object as creatureSFX.
                if (bed == null || !bed.isPlaying || IsTicGlitchOneShotCarrier(bed))
                {
                    continue;
                }

                _ticGlitchSources[slot] = bed;
                // Hands the channel the bed's current volume and pitch, and the slot becomes held
                // from here on.
                _ticGlitchChannels[slot].Observe(bed.volume, bed.pitch);
            }

            // Applies the first sample immediately, so the glitch is heard on the same frame as
            // the spark. The return value counts the beds it wrote.
            int playing = ApplyTicGlitchSample(Time.time, Time.deltaTime);
            if (DebugLogs)
            {
                Plugin.Log?.LogInfo(
                    "[CreepyDollAI][tic] " +
                    (playing > 0
                        ? $"bed glitch over {playing} playing bed(s)"
                        : "no bed playing: nothing to glitch"));
            }
        }

        private void TickTicGlitch()
        {
            if (!_ticGlitch.Active)
            {
                return;
            }

            // Uses the same conditions as the peer presence check, minus the locomotion family. So
            // a tic already under way keeps glitching through a change of gait but stops on
            // despawn, death, stun, execution or going low.
            bool continues = HushdollTicGlitch.Continues(
                networkLive: IsSpawned && !_networkDespawning,
                alive: !isEnemyDead,
                stunned: ReplicatedEncounterState == EncounterState.Stunned ||
                         stunNormalizedTimer > 0f,
                executionPresenting: _localExecutionPresenting,
                low: ReplicatedLow);
            if (!continues)
            {
                // Cancels the glitch state and puts every held bed back.
                CancelTicGlitch();
                return;
            }

            ApplyTicGlitchSample(Time.time, Time.deltaTime);
        }

        private void CancelTicGlitch()
        {
            _ticGlitch.Cancel();
            RestoreTicGlitchBeds();
        }

        // Failure safety: if restoring the beds throws too, the warning is logged only once.
        private void CancelTicGlitchAfterFailure()
        {
            // Cancellation can itself throw. The exception is swallowed so the failure path can't
            // throw again.
            try
            {
                CancelTicGlitch();
            }
            catch (Exception exception)
            {
                // The flag is per doll and never cleared, so only the first restore failure is
                // warned about.
                if (_ticGlitchFailureRestoreLogged)
                {
                    return;
                }

                _ticGlitchFailureRestoreLogged = true;
                Plugin.Log?.LogWarning(
                    "[CreepyDollAI][tic] Restoring the beds after a failed Update failed too " +
                    "(logged once): " + exception);
            }
        }

        private int ApplyTicGlitchSample(float now, float frameSeconds)
        {
            float volumeLog;
            float pitchLog;
            // When no sample remains, the glitch is over, and every held bed is restored.
            if (!_ticGlitch.TrySample(
                    now,
                    frameSeconds,
                    out volumeLog,
                    out pitchLog))
            {
                RestoreTicGlitchBeds();
                return 0;
            }

            int glitching = 0;
            for (int slot = 0; slot < 5; slot++)
            {
                if (!_ticGlitchChannels[slot].Held)
                {
                    continue;
                }

                // KeepTicGlitchSlot may restore or release the slot, and then it is skipped this
                // frame.
                if (!KeepTicGlitchSlot(slot))
                {
                    continue;
                }

                AudioSource bed = _ticGlitchSources[slot];
                // The channel sees the live values just before each write and the written values
                // just after. This lets it notice changes that other code made to the bed between
                // samples.
                _ticGlitchChannels[slot].Observe(bed.volume, bed.pitch);
                bed.volume = _ticGlitchChannels[slot].VolumeFor(volumeLog);
                bed.pitch = _ticGlitchChannels[slot].PitchFor(pitchLog);
                _ticGlitchChannels[slot].Wrote(bed.volume, bed.pitch);
                glitching++;
            }

            // If no bed was written, the glitch state is cancelled at once rather than running out
            // its time. Slots that failed their check have already been handled by
            // KeepTicGlitchSlot.
            if (glitching == 0)
            {
                _ticGlitch.Cancel();
            }

            return glitching;
        }

        // Decides whether a held slot keeps glitching, is restored and dropped, or is released.
        private bool KeepTicGlitchSlot(int slot)
        {
            AudioSource bed = _ticGlitchSources[slot];
            // Unity's null check, so a destroyed source counts as invalid as well as a missing
            // one.
            bool valid = bed != null;
            // sameSource checks whether the captured bed is still the object that the slot now
            // maps to. If a bed was replaced, for example a recreated hum source, the old object
            // no longer matches.
            TicGlitchSlotStep step = HushdollTicGlitch.SlotStep(
                alive: valid,
                playing: valid && bed.isPlaying,
                sameSource: valid && ReferenceEquals(bed, TicGlitchSlotSource(slot)));
            if (step == TicGlitchSlotStep.RestoreAndDrop)
            {
                RestoreTicGlitchSlot(slot);
                return false;
            }

            if (step == TicGlitchSlotStep.Apply)
            {
                return true;
            }

            // Any step other than RestoreAndDrop or Apply clears the slot and releases its channel
            // without writing the old levels back.
            _ticGlitchSources[slot] = null;
            _ticGlitchChannels[slot].Release();
            return false;
        }

        private void RestoreTicGlitchBeds()
        {
            for (int slot = 0; slot < 5; slot++)
            {
                // Restores only slots that are held; empty slots are left alone.
                if (_ticGlitchChannels[slot].Held)
                {
                    RestoreTicGlitchSlot(slot);
                }
            }
        }

        private void RestoreTicGlitchSlot(int slot)
        {
            AudioSource bed = _ticGlitchSources[slot];
            // The reference is cleared before restoring, so the slot reads as free even when the
            // bed has been destroyed.
            _ticGlitchSources[slot] = null;
            if (bed == null)
            {
                // A destroyed bed can't be written to, so the channel is only released.
                _ticGlitchChannels[slot].Release();
                return;
            }

            float volume;
            float pitch;
            // The channel works out the values to write back from the bed's current volume and
            // pitch.
            _ticGlitchChannels[slot].Restore(bed.volume, bed.pitch, out volume, out pitch);
            bed.volume = volume;
            bed.pitch = pitch;
        }

        // Only the looped beds; the one-shot carriers are excluded below.
        private AudioSource TicGlitchSlotSource(int slot)
        {
            // The slot number is a fixed index, and the glitch arrays are sized 5 to match these
            // cases; any other index has no bed.
            switch (slot)
            {
                case 0: return _sirenSongSource;
                case 1: return _stareDownHumSource;
                case 2: return _stareDownClatterSource;
                case 3: return _servoWhineSource;
                case 4: return constantAudioSource;
                default: return null;
            }
        }

        /// <summary>
        /// Uses a reference comparison rather than Unity's overloaded equality, so this is a pure
        /// identity test against the four one-shot sources.
        /// </summary>
        private bool IsTicGlitchOneShotCarrier(AudioSource source)
        {
            return ReferenceEquals(source, creatureSFX) ||
                   ReferenceEquals(source, creatureVoice) ||
                   ReferenceEquals(source, stepAudioSource) ||
                   ReferenceEquals(source, idleAudioSource);
        }

        /// <summary>
        /// Public, so Unity serializes them from the asset. Empty arrays rather than null mean an
        /// unassigned list reads as zero clips.
        /// </summary>
        public AudioClip[] stepClips = Array.Empty<AudioClip>();
        public AudioClip[] stepClipsConcrete = Array.Empty<AudioClip>();
        public AudioClip[] stepClipsMetal = Array.Empty<AudioClip>();
        public AudioClip[] stepClipsWood = Array.Empty<AudioClip>();
        public AudioClip[] idleClips = Array.Empty<AudioClip>();
        public AudioClip[] folleyClips = Array.Empty<AudioClip>();

        public AISearchRoutine facilitySearch = new AISearchRoutine();
        /// <summary>
        /// ulong.MaxValue marks "no client" for every client id field here, and
        /// float.NegativeInfinity marks "never", so any elapsed-time check passes the first time.
        /// </summary>
        private ulong _encounterTargetClientId = ulong.MaxValue;
        private ulong _serverNearestWatcherClientId = ulong.MaxValue;
        private ulong _serverPursuitClientId = ulong.MaxValue;
        private string _serverPursuitSource = "none";
        /// <summary>
        /// Fixed-capacity buffers are allocated once per doll and reused rather than reallocated on
        /// each query.
        /// </summary>
        private readonly Vector3[] _serverNavigationCorners = new Vector3[64];
        private ulong _serverNavigationTargetId = ulong.MaxValue;
        private float _serverNavigationRepathTime = float.NegativeInfinity;
        private ulong _serverSlashTargetClientId = ulong.MaxValue;
        private float _clawWindupSeenTime = float.NegativeInfinity;
        private float _eyeNoticeEdgeTime = float.NegativeInfinity;
        private float _eyeStunEdgeTime = float.NegativeInfinity;
        private float _eyeGlowAppliedScale = 1f;
        private float _eyeGlowWrittenScale = 1f;
        /// <summary>
        /// -1 means no flicker sample has been taken yet.
        /// </summary>
        private int _eyeFlickerSample = -1;
        private float _eyeFlickerValue = 1f;
        private ulong _serverObservationClientId = ulong.MaxValue;
        private readonly RaycastHit[] _lineOfSightHits = new RaycastHit[32];
        private readonly Vector3[] _bodyProbePoints = new Vector3[3];
        private int _lastFolleyClipIndex = -1;
        private int _stepsUntilIdleBeat = -1;
        private float _serverLastSnapTime = float.NegativeInfinity;
        /// <summary>
        /// The empty look target: LookKindNone with the no-client id. The network default below and
        /// _serverLookTarget use the same pair.
        /// </summary>
        private HushdollLookTarget _serverPendingLook = new HushdollLookTarget
        {
            Kind = LookKindNone,
            ClientId = ulong.MaxValue
        };
        private Quaternion _headRestToRoot = Quaternion.identity;
        private Quaternion _neckRestToRoot = Quaternion.identity;
        private string _headRestPoseSource = "none";

        private int _ticGazeLayerIndex = -1;
        private Quaternion _headTicRestLocal = Quaternion.identity;
        private Quaternion _neckTicRestLocal = Quaternion.identity;
        /// <summary>
        /// Each replicated field here is read by everyone but written only by the server, so
        /// clients follow the server's values and can't change them.
        /// </summary>
        private readonly NetworkVariable<byte> _networkCrouchSteps = new NetworkVariable<byte>(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<byte> _networkEncounterState = new NetworkVariable<byte>(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> _networkStepSeed = new NetworkVariable<int>(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// default gives the zero value of the settings struct until the server writes real
        /// settings.
        /// </summary>
        private readonly NetworkVariable<HushdollSharedSettings> _networkSharedSettings =
            new NetworkVariable<HushdollSharedSettings>(
                default,
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private ulong _serverReportedForeignOwner = ulong.MaxValue;

        private readonly NetworkVariable<HushdollLookTarget> _networkLookTarget =
            new NetworkVariable<HushdollLookTarget>(
                new HushdollLookTarget
                {
                    Kind = LookKindNone,
                    ClientId = ulong.MaxValue
                },
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private HushdollLookTarget _serverLookTarget = new HushdollLookTarget
        {
            Kind = LookKindNone,
            ClientId = ulong.MaxValue
        };
        private readonly NetworkVariable<HushdollPeekState> _networkPeekState =
            new NetworkVariable<HushdollPeekState>(
                default,
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private ulong _serverPeekTargetClientId = ulong.MaxValue;
        private ulong _serverPeekCooldownClientId = ulong.MaxValue;
        private readonly Vector3[] _serverPeekRefusalLogged = new Vector3[4];
        /// <summary>
        /// -1 marks that no refusal has been logged for an encounter yet.
        /// </summary>
        private float _serverPeekRefusalEncounterTime = -1f;
        private ulong _serverPeekRefusalTargetId = ulong.MaxValue;
        private readonly PeekCandidate[] _peekCandidates = new PeekCandidate[3];
        private readonly RaycastHit[] _peekCastHits = new RaycastHit[16];
        private readonly Collider[] _peekOverlapBuffer = new Collider[32];
        private readonly RaycastHit[] _peekDoorRouteHits = new RaycastHit[8];
        private readonly Vector3[] _duckPathCornerBuffer = new Vector3[16];
        private readonly Vector3[] _duckSampleBuffer = new Vector3[24];
        private readonly Vector3[] _duckSampleAxisBuffer = new Vector3[24];
        private readonly float[] _duckSampleAheadBuffer = new float[24];
        private float _idleScanHoldScale = 1f;

        private readonly HushdollFootfallScheduler _footfallScheduler = new HushdollFootfallScheduler();
        private readonly FootfallContact[] _footfallFired = new FootfallContact[4];

        private float _upperBodyColliderHeight = -1f;
        private ulong _serverLastPlantedClientId = ulong.MaxValue;
        private float _serverLastPlantCompletedTime = float.NegativeInfinity;

        /// <summary>
        /// Starts dirty, so the first darkness check builds the light caches before it uses them.
        /// </summary>
        private bool _serverDarkCacheDirty = true;
        private readonly List<DarknessLightSource> _serverDarkSceneLights = new List<DarknessLightSource>();
        private readonly List<DarknessLightSource> _serverDarkPlayerLights = new List<DarknessLightSource>();
        private readonly List<DarknessLightSource> _serverDarkItemLights = new List<DarknessLightSource>();
        private readonly List<ValueTuple<GrabbableObject, int>> _serverDarkRegisteredItems =
            new List<ValueTuple<GrabbableObject, int>>();
        /// <summary>
        /// Integer id sets give one-entry-per-id membership alongside the lists they track.
        /// </summary>
        private readonly HashSet<int> _serverDarkRegisteredItemIds = new HashSet<int>();
        private readonly HashSet<int> _serverDarkPoweredLightIds = new HashSet<int>();
        private readonly List<Light> _serverDarkItemLightScratch = new List<Light>();
        private readonly List<DarknessCandidate> _serverDarkCandidates = new List<DarknessCandidate>();
        private readonly List<DarknessLightSource> _serverDarkCandidateSources = new List<DarknessLightSource>();
        private readonly DarknessPair[] _serverDarkNearestPairs = new DarknessPair[8];
        private readonly NetworkVariable<HushdollExecutionState> _networkExecution =
            new NetworkVariable<HushdollExecutionState>(
                default,
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private int _serverAnchorRefusalKey = -1;
        private readonly NetworkVariable<HushdollLocomotionState> _networkLocomotion =
            new NetworkVariable<HushdollLocomotionState>(
                default,
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);
        private readonly HushdollLocomotionOwner _locomotionOwner = new HushdollLocomotionOwner();
        /// <summary>
        /// int.MinValue can't equal a real frame count, so the first check never matches a stale
        /// frame.
        /// </summary>
        private int _serverFacingTargetFrame = int.MinValue;

        private int _upperBodyLayerIndex = -1;

        /// <summary>
        /// 1 is the neutral rate until a low-gait rate is computed.
        /// </summary>
        private float _localLowRate = 1f;

        // Parameter name hashes resolved once; the Animator's string overloads hash per call.
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
        /// <summary>
        /// AnimStateTic and AnimTic hash the same "Tic" string, so they are equal. AnimLow and
        /// AnimStateLow are equal too, though one names a parameter and the other a state.
        /// </summary>
        private static readonly int AnimStateTic = Animator.StringToHash("Tic");
        private static readonly int AnimSpeed = Animator.StringToHash("Speed");
        private static readonly int AnimLow = Animator.StringToHash("Low");
        private static readonly int AnimCrouchAmount = Animator.StringToHash("CrouchAmount");
        private static readonly int AnimDropToLope = Animator.StringToHash("DropToLope");
        private static readonly int AnimRiseFromLope = Animator.StringToHash("RiseFromLope");
        private static readonly int AnimClaw = Animator.StringToHash("Claw");
        private static readonly int AnimNotice = Animator.StringToHash("Notice");
        private static readonly int AnimStunFreeze = Animator.StringToHash("StunFreeze");
        private static readonly int AnimHitSnap = Animator.StringToHash("HitSnap");
        private static readonly int AnimHush = Animator.StringToHash("Hush");
        private static readonly int AnimCatch = Animator.StringToHash("Catch");
        private static readonly int AnimLowRate = Animator.StringToHash("LowRate");
        private static readonly int AnimStateUpright = Animator.StringToHash("Upright");
        private static readonly int AnimStateLow = Animator.StringToHash("Low");
        private static readonly int AnimStateNotice = Animator.StringToHash("Notice");
        private static readonly int AnimStateTurnL = Animator.StringToHash("TurnL");
        private static readonly int AnimStateTurnR = Animator.StringToHash("TurnR");
        private static readonly int AnimStateDropToLope = Animator.StringToHash("DropToLope");
        private static readonly int AnimStateRiseFromLope = Animator.StringToHash("RiseFromLope");
        private static readonly int AnimStateHush = Animator.StringToHash("Hush");
        private static readonly int AnimStateCatch = Animator.StringToHash("Catch");
        private static readonly int AnimStateEmpty = Animator.StringToHash("Empty");
        private static readonly int AnimStateClaw = Animator.StringToHash("Claw");
        /// <summary>
        /// Pairs each required parameter name with the type the controller must declare for it. Tic
        /// is not in this list and is checked on its own by WalkTicTriggerPresent.
        /// </summary>
        private static readonly (string Name, AnimatorControllerParameterType Type)[] AnimatorContractParameters =
        {
            ("Speed", AnimatorControllerParameterType.Float),
            ("Low", AnimatorControllerParameterType.Bool),
            ("CrouchAmount", AnimatorControllerParameterType.Float),
            ("DropToLope", AnimatorControllerParameterType.Trigger),
            ("RiseFromLope", AnimatorControllerParameterType.Trigger),
            ("Claw", AnimatorControllerParameterType.Trigger),
            ("Hush", AnimatorControllerParameterType.Trigger),
            ("Catch", AnimatorControllerParameterType.Trigger),
            ("Notice", AnimatorControllerParameterType.Trigger),
            ("StunFreeze", AnimatorControllerParameterType.Trigger),
            ("HitSnap", AnimatorControllerParameterType.Trigger),
            ("LowRate", AnimatorControllerParameterType.Float)
        };
        private static readonly int AnimTic = Animator.StringToHash("Tic");
        /// <summary>
        /// Eight horizontal unit directions 45 degrees apart, going from +X around through +Z.
        /// 0.70710677 is the square root of one half, so the diagonals have length 1 too.
        /// </summary>
        private static readonly Vector3[] NavigationRecoveryDirections =
        {
            new Vector3(1f, 0f, 0f),
            new Vector3(0.70710677f, 0f, 0.70710677f),
            new Vector3(0f, 0f, 1f),
            new Vector3(-0.70710677f, 0f, 0.70710677f),
            new Vector3(-1f, 0f, 0f),
            new Vector3(-0.70710677f, 0f, -0.70710677f),
            new Vector3(0f, 0f, -1f),
            new Vector3(0.70710677f, 0f, -0.70710677f)
        };
    }
}
