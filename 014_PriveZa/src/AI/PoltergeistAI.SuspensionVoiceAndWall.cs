/*
 * Drives the creature's per-frame body presentation, its voice-driven jaw, its phase and hurt
 * audio cues, and the routine wall-phasing approach. TickSuspension measures each frame's
 * displacement, passes it to flight motion, then blends a hover bob and a movement lean onto the
 * visual root, fading both out while transit, lift, death or a missing animator keep the body
 * still. Audio sources are sampled each frame into per-voice jaw samples, and those samples set
 * how far the mouth layer opens. The server sends phase cues by ClientRpc with the server time, so
 * a late client can join a clip partway through. Routine walls are planned, reached by navmesh,
 * checked again on arrival, and only then handed to the phase coroutine; any failure restores the
 * agent's stopping distance and schedules a retry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using ObnoTec;
using ObnoTec.Shared;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        private void TickSuspension(float dt)
        {
            // The last position is stored before any early return, so the displacement stays a
            // one-frame delta even while drifting is off or the merge VFX runs.
            Vector3 position = transform.position;
            Vector3 displacement = position - _suspensionLastPosition;
            _suspensionLastPosition = position;

            // Flight motion is ticked before the merge-VFX check, so it runs every frame whatever
            // the blend is.
            TickFlightMotion(dt, displacement);

            // The merge VFX owns the body for its whole run.
            if (_mergeVfxActive)
            {
                // The blend is zeroed without restoring the pose, so when the VFX ends the drift
                // fades back in from zero.
                _suspensionBlend = 0f;
                return;
            }

            // Any one of these fades the drift out: hidden transit, behaviour state 5, a lift
            // holding a face offset, death, a missing animator, or a visual root that cannot be
            // resolved. Short-circuiting means TryResolveVisualRoot runs only when every earlier
            // check is false.
            bool keepDrifting = _transitHidden
                || currentBehaviourStateIndex == 5
                || LiftHoldsFaceOffset(out _)
                || isEnemyDead
                || creatureAnimator == null
                || !TryResolveVisualRoot();
            float wasBlend = _suspensionBlend;
            // Moving at 3 per second gives a full fade in or out in about a third of a second; at
            // dt 0.02 the blend changes by 0.06 per frame.
            _suspensionBlend = Mathf.MoveTowards(_suspensionBlend, keepDrifting ? 0f : 1f, dt * 3f);
            if (_suspensionBlend <= 0f || _visualRoot == null)
            {
                // At the end of the fade-out hand the body back its rest pose;
                // while nothing drifts there is no offset to carry.
                if (wasBlend > 0f)
                {
                    RestoreVisualRoot();
                }
                else if (_visualRoot != null)
                {
                    _visualRoot.localPosition = VisualRootRestLocalPosition;
                }
                return;
            }
            if (!_suspensionPhaseInitialized)
            {
                // The phase comes from the network id, so every client computes the same value for
                // the same creature while different creatures bob out of step. For example, id
                // 12345 gives 2345 × 2π/10000 ≈ 1.473 radians. Ids that differ by a multiple of
                // 10000 share a phase.
                _suspensionPhase = (float)(NetworkObjectId % 10000UL) * (2f * Mathf.PI / 10000f);
                _suspensionPhaseInitialized = true;
            }

            float time = Time.time;
            float blend = _suspensionBlend;
            // The bob is two summed sines scaled by 0.05 and the blend. The second sine has a
            // fixed rate of 1.7, an amplitude of 0.4 and a phase offset of 1.3 × phase, so at
            // blend 0 the bob is exactly zero.
            float drift = 0.05f * blend
                * (LiftEntrySampleMeters * Mathf.Sin(time * DoorwayLandingReach + _suspensionPhase) + 0.4f * Mathf.Sin(time * 1.7f + 1.3f * _suspensionPhase));

            // The drift answers motion. Translation is local, so the lean is
            // expressed in the creature's own frame: a forward move dips the
            // nose, sideways strafe banks each way, in proportion to speed.
            Vector3 localDisplacement = transform.InverseTransformDirection(displacement);
            Vector2 planar = new(localDisplacement.x, localDisplacement.z);
            float moveMagnitude = planar.magnitude;
            Quaternion restRotation = _visualRootRestLocalRotation;
            // Below 0.0005 units of planar motion the lean is skipped, which avoids normalizing a
            // near-zero vector whose direction would be meaningless.
            if (moveMagnitude > 0.0005f)
            {
                Vector2 dir = planar / moveMagnitude;
                // The lean reaches its 6 degree maximum at an observed speed of 4.5; at speed 2.25
                // and full blend it is 3 degrees. The forward component pitches the body, and the
                // sideways component rolls it with the opposite sign.
                float leanAngle = 6f * blend * Mathf.Clamp01(_observedSpeed / 4.5f);
                restRotation = Quaternion.Euler(dir.y * leanAngle, 0f, -dir.x * leanAngle)
                    * _visualRootRestLocalRotation;
            }
            // Slerping from the current untilted rotation by dt × 6 each frame smooths the lean;
            // at dt 0.02 it closes 12% of the remaining gap. FlightTilted then adds the flight
            // tilt, scaled by the blend.
            _visualRoot.localRotation = FlightTilted(
                Quaternion.Slerp(
                    UntiltedVisualRootRotation(),
                    restRotation,
                    Mathf.Clamp01(dt * 6f)),
                blend);
            // The bob is added to the rest position before FlightSwayed applies its sway.
            _visualRoot.localPosition = FlightSwayed(
                VisualRootRestLocalPosition + Vector3.up * drift, time, blend);
        }

        /// <summary>
        /// A non-zero hash records the vertical clip being tracked; zero stands for none throughout
        /// this file.
        /// </summary>
        private bool VerticalAnimationActive => _verticalAnimState != 0;

        // The vertical phase clips ride the networked transit, so every client
        // plays them in step. A model without the states falls back to the
        // Phase presentation.
        private void TickVerticalAnimation(Transit transit)
        {
            if (creatureAnimator == null)
            {
                return;
            }

            if (_verticalAnimState != 0)
            {
                // Seeing the clip as the current state, or as the target of a transition, marks it
                // as entered. After that, the first frame it is no longer playing releases the
                // tracking.
                if (AnimatorPlaying(_verticalAnimState))
                {
                    _verticalAnimEntered = true;
                }
                else if (_verticalAnimEntered || Time.time - _verticalAnimStartedAt > 1f)
                {
                    // The clip has finished, or never started within a second.
                    _verticalAnimState = 0;
                }
            }

            // The transit sequence works as a change token: everything below runs once per new
            // transit, so at most one clip starts for each sequence even though this method ticks
            // every frame.
            if (transit.Sequence == _verticalAnimSequence)
            {
                return;
            }
            _verticalAnimSequence = transit.Sequence;

            // Hidden and Cross transits get no vertical clip, but they still use up the sequence
            // number.
            if (transit.Mode == TransitMode.Hidden || transit.Mode == TransitMode.Cross)
            {
                return;
            }
            if (transit.Mode == TransitMode.None)
            {
                // When the transit ends, a Rise or Push clip that is still playing is cut to idle
                // in 0.1 s; other vertical clips are left to finish.
                if (!isEnemyDead && (AnimatorPlaying(VerticalStateHashes[(int)VerticalMotion.Rise])
                    || AnimatorPlaying(VerticalStateHashes[(int)VerticalMotion.Push])))
                {
                    creatureAnimator.CrossFadeInFixedTime(IdleStateHash, 0.1f, 0);
                    _verticalAnimState = 0;
                }
                return;
            }
            // GhostCombatPolicy chooses the motion from the y components of the two transit
            // normals. The tracked state is cleared first, so an earlier clip is dropped even when
            // nothing new starts.
            VerticalMotion motion = GhostCombatPolicy.VerticalMotionOf(transit.NormalA.y, transit.NormalB.y);
            _verticalAnimState = 0;
            if (motion == VerticalMotion.None || isEnemyDead)
            {
                return;
            }
            int state = VerticalStateHashes[(int)motion];
            if (!creatureAnimator.HasState(0, state))
            {
                // Missing states are remembered in a bitmask indexed by motion, so each missing
                // state is logged once; motion index 2, for example, sets bit value 4.
                if ((_verticalStatesMissing & (1 << (int)motion)) == 0)
                {
                    _verticalStatesMissing |= 1 << (int)motion;
                    LogPhase($"Animator has no Base Layer.{VerticalStateNames[(int)motion]} state; using the Phase presentation for {motion}.");
                }
                return;
            }
            // Joining the transit at its elapsed time keeps every client's
            // clip in phase.
            float elapsed = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - transit.Started));
            creatureAnimator.CrossFadeInFixedTime(state, 0.05f, 0, elapsed);
            _verticalAnimState = state;
            _verticalAnimEntered = false;
            _verticalAnimStartedAt = Time.time;
        }

        private bool AnimatorPlaying(int hash)
        {
            // Only layer 0 is checked. A state counts as playing while it is current or while a
            // transition is blending into it.
            if (creatureAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash == hash)
            {
                return true;
            }
            return creatureAnimator.IsInTransition(0)
                && creatureAnimator.GetNextAnimatorStateInfo(0).fullPathHash == hash;
        }

        private bool GhostFloorSinkValid(Vector3 root, out Vector3 floor)
        {
            // Both checks must pass; GhostFloorSurface still sets the floor output even when the
            // clearance check then fails.
            return GhostFloorSurface(root, out floor) && GhostBelowFloorClear(floor);
        }

        // Solid geometry just below the floor blocks the sink, as does a
        // living player standing beneath it.
        private bool GhostBelowFloorClear(Vector3 floor)
        {
            // The upward ray starts 2.6 below the floor and travels 2.55, stopping 0.05 short of
            // the floor so the floor itself is never hit. Only a surface facing down, with normal
            // y below -0.5, blocks the sink.
            if (Physics.Raycast(
                floor - Vector3.up * 2.6f, Vector3.up, out RaycastHit tail,
                2.55f, GeometryMask, QueryTriggerInteraction.Ignore)
                && tail.normal.y < -0.5f)
            {
                return false;
            }
            // A living player within 3 units horizontally and between 4 and 0.5 below the floor
            // also blocks it.
            return !LivingPlayerInColumn(floor, floor.y - 4f, floor.y - 0.5f);
        }

        // A ceiling within reach above the body, with clear space up to it,
        // nothing facing up just above it, and no living player over it.
        private bool TryGhostCeiling(Vector3 root, out Vector3 ceiling)
        {
            // The ceiling defaults to the root, so the output holds a defined value when the
            // method returns false.
            ceiling = root;
            // The probe starts half a unit above the root and reaches 6.5 units. The hit must face
            // downward, with normal y below -0.7, and its height above the root must pass
            // GhostCombatPolicy.CeilingHeightValid.
            if (!Physics.Raycast(
                root + Vector3.up * 0.5f, Vector3.up, out RaycastHit probe,
                6.5f, GeometryMask, QueryTriggerInteraction.Ignore)
                || probe.normal.y >= -0.7f
                || !GhostCombatPolicy.CeilingHeightValid(probe.point.y - root.y))
            {
                return false;
            }
            Vector3 top = root + Vector3.up * LiftEntrySampleMeters;
            // The sphere cast sweeps the body upward from the sample height. It stops 0.1 plus the
            // 0.45 radius short of the hit, so the sphere never touches the ceiling itself. A
            // non-positive clear height skips the cast and counts as clear.
            float clearHeight = probe.point.y - 0.1f - 0.45f - top.y;
            if (clearHeight > 0f && Physics.SphereCast(
                top, 0.45f, Vector3.up, out _, clearHeight,
                GeometryMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // This mirrors the floor check: a downward ray from 2.6 above the ceiling stops 0.05
            // short of it, and any upward-facing surface there, such as a floor above, rejects the
            // ceiling.
            if (Physics.Raycast(
                probe.point + Vector3.up * 2.6f, Vector3.down, out RaycastHit clearance,
                2.55f, GeometryMask, QueryTriggerInteraction.Ignore)
                && clearance.normal.y > 0.5f)
            {
                return false;
            }
            // A living player within 3 units horizontally and up to 4 above the ceiling point also
            // rejects it.
            if (LivingPlayerInColumn(probe.point, probe.point.y, probe.point.y + 4f))
            {
                return false;
            }
            ceiling = probe.point;
            return true;
        }

        private static bool LivingPlayerInColumn(Vector3 point, float minY, float maxY)
        {
            // Without a round instance or player array the method returns true, so both callers
            // treat the column as occupied and refuse.
            PlayerControllerB[] players = StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts
                : null;
            if (players == null)
            {
                return true;
            }
            foreach (PlayerControllerB player in players)
            {
                // Null, dead and uncontrolled players are skipped.
                if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                {
                    continue;
                }
                Vector3 point2 = player.transform.position;
                float dx = point2.x - point.x;
                float dz = point2.z - point.z;
                // Comparing the squared horizontal distance against 9 gives a 3-unit radius, and
                // the vertical bounds are inclusive. A player 2 units east and 2 north is about
                // 2.83 away, so the player counts.
                if (dx * dx + dz * dz < 9f && point2.y >= minY && point2.y <= maxY)
                {
                    return true;
                }
            }
            return false;
        }

        // The mouth layer is resolved from the controller once.
        private void TickVocalPresentation()
        {
            if (creatureAnimator == null || NetworkManager == null)
            {
                return;
            }
            // -2 is the unresolved marker. GetLayerIndex returns -1 when the layer is missing, so
            // the error is logged once, and TickJaw then does nothing while the index stays
            // negative.
            if (_mouthLayer == -2)
            {
                _mouthLayer = creatureAnimator.GetLayerIndex("Mouth");
                if (_mouthLayer < 0)
                {
                    LogError("Passenger mouth layer missing: rebuild/install the matching wall-combat bundle.");
                }
            }
            TickJaw();
        }

        private void TickJaw()
        {
            if (_mouthLayer < 0)
            {
                return;
            }
            bool dead = isEnemyDead;
            // Hunting means spawned, with the body not concealed and no player possessed.
            bool hunting = IsSpawned
                && !BodyConcealed
                && _possessedClientId.Value == NoPossessedPlayer;
            // When JawLive rejects the current death, hunting and death-body state, the jaw shuts
            // at once instead of being smoothed.
            if (!PassengerJawVoices.JawLive(dead, hunting, _deathBodyRendered))
            {
                CloseJaw();
                return;
            }
            // Each voice source is sampled into its slot every frame. Howl and lunge use their
            // cue-table volume as the nominal volume; hurt and death use 1.
            SampleJawVoice(PassengerVoice.Howl, _howlSource, PassengerCueTable.Slot(PassengerCue.ScareLift).Volume);
            SampleJawVoice(PassengerVoice.Hurt, _hurtSource, 1f);
            SampleJawVoice(PassengerVoice.Death, _deathWailSource, 1f);
            SampleJawVoice(PassengerVoice.Lunge, _lungeScreamSource, PassengerCueTable.Slot(PassengerCue.ScareLunge).Volume);
            float target = PassengerJawVoices.Target(_jawVoices, dead, hunting, _deathBodyRendered);
            // JawEnvelope.Smooth moves the openness toward the target using the frame time and the
            // two time values 0.03 and 0.12.
            _jawOpenness = JawEnvelope.Smooth(_jawOpenness, target, Time.deltaTime, 0.03f, 0.12f);
            // Released and essentially shut: drop the layer so the body goes
            // back to its hold-still clip.
            if (target <= 0f && _jawOpenness < JawClosedOpenness)
            {
                CloseJaw();
                return;
            }
            // The growl state is posed at a normalized time rather than played forward. Openness
            // is scaled by 0.94 before PassengerVocalPose.RampTime turns it into that time.
            creatureAnimator.Play(MouthGrowlState, _mouthLayer,
                PassengerVocalPose.RampTime(_jawOpenness * 0.94f));
            _jawPosed = true;
        }

        // Over: back to the hold-still clip, so the mouth never freezes at
        // wherever the cry stopped.
        private void CloseJaw()
        {
            // Openness is reset even when the layer was not posed. The _jawPosed flag keeps the
            // closed state from being played again every frame.
            _jawOpenness = 0f;
            if (!_jawPosed)
            {
                return;
            }
            _jawPosed = false;
            if (creatureAnimator != null && _mouthLayer >= 0)
            {
                creatureAnimator.Play(MouthClosedState, _mouthLayer, 0f);
            }
        }

        private void SampleJawVoice(PassengerVoice voice, AudioSource source, float nominalVolume)
        {
            // The ref writes the slot in place; the array must have one slot for each voice enum
            // value.
            ref PassengerJawSample sample = ref _jawVoices[(int)voice];
            sample.Playing = source != null && source.isPlaying && source.clip != null;
            // `isPlaying` can outlive a volume-zero cancel; publish a sample
            // only while the cue's nominal volume is non-zero.
            bool audible = sample.Playing && nominalVolume > 0f;
            // When the voice is not audible, the envelope is null and the time and volume are
            // zero, so Target treats it as silent; NominalVolume and Weight are still written.
            sample.Envelope = audible ? ClipEnvelope(source.clip) : null;
            sample.Time = audible ? source.time : 0f;
            sample.Volume = audible ? source.volume : 0f;
            sample.NominalVolume = nominalVolume;
            sample.Weight = 1f;
        }

        private static float[] ClipEnvelope(AudioClip clip)
        {
            // The mappable flag reports whether the clip can be sampled. Only a sampleable clip
            // that comes back empty is logged, and the array is returned either way.
            float[] envelope = JawEnvelopeClips.Get(clip, out bool mappable);
            if (mappable && envelope.Length == 0)
            {
                // A sampleable clip that reads empty is a bad asset import,
                // not a cue that legitimately says nothing.
                LogError($"Passenger jaw: cannot read the samples of {clip.name}; the jaw stays closed while it plays.");
            }
            return envelope;
        }

        private void AnnounceVanishAudio(Vector3 position)
        {
            if (!IsServer || vanishClip == null)
            {
                return;
            }
            // Each vanish announcement takes a fresh incremented id and carries a position raised
            // by LungeDoorProbeHeight, the server time at sending, and the clip length as its
            // duration.
            PlayPhaseCueClientRpc(++_phaseAudioId, false,
                position + Vector3.up * LungeDoorProbeHeight, NetworkManager.ServerTime.Time, vanishClip.length);
        }

        private void AnnounceEmergenceAudio(Vector3 position)
        {
            if (!IsServer || _phaseEmergenceAnnounced)
            {
                return;
            }
            // The flag latches, so emergence is announced only once while it stays set. Without an
            // emergence clip the duration is zero, and StartPhaseCue then plays nothing.
            _phaseEmergenceAnnounced = true;
            PlayPhaseCueClientRpc(++_phaseAudioId, true,
                position + Vector3.up * LungeDoorProbeHeight, NetworkManager.ServerTime.Time,
                emergenceClip != null ? emergenceClip.length : 0f);
        }

        [ClientRpc]
        private void PlayPhaseCueClientRpc(
            uint id, bool emergence, Vector3 position, double started, float duration)
        {
            // Ids must rise: a repeated or older id is dropped, so a duplicated or reordered RPC
            // cannot replay a cue. A dead creature ignores cues.
            if (id <= _playedPhaseAudioId || isEnemyDead)
            {
                return;
            }
            _playedPhaseAudioId = id;
            // Elapsed is measured in server time and clamped at zero. Emergence then plays at 0.65
            // volume and vanish at 0.95.
            float elapsed = Mathf.Max(0f,
                (float)(NetworkManager.ServerTime.Time - started));

            if (emergence)
            {
                StartPhaseCue(id, emergenceClip, position, elapsed, duration, 0.65f);
            }
            else
            {
                StartPhaseCue(id, vanishClip, position, elapsed, duration, 0.95f);
            }
        }

        private void StartPhaseCue(uint id, AudioClip clip, Vector3 position, float elapsed,
            float duration, float volume)
        {
            if (clip == null)
            {
                return;
            }
            // The duration is capped at the clip length. A duration of 3 with a 2.5 s clip becomes
            // 2.5, so a client that arrives 2.6 s late plays nothing.
            duration = Mathf.Min(duration, clip.length);
            if (elapsed >= duration)
            {
                return;
            }

            LogPhase($"Passenger cue t={Time.time:F2}, enemy={NetworkObjectId}, event={id}, clip={clip.name}, position={position:F2}, elapsed={elapsed:F2}.");

            // Each cue gets its own temporary object at a fixed world position, so the sound stays
            // put while the creature moves and overlapping cues do not cut each other off.
            GameObject cueObject = new GameObject("PassengerPhaseCue");
            cueObject.transform.position = position;
            AudioSource source = cueObject.AddComponent<AudioSource>();
            Plugin.ConfigureWorldAudioSource(source, 4f, 26f);
            source.dopplerLevel = 0f;
            source.playOnAwake = false;
            source.loop = false;
            source.priority = 96;
            source.clip = clip;
            // The start offset is kept JawClosedOpenness short of the clip end, so a late start
            // still lands inside the clip.
            source.time = Mathf.Min(elapsed, clip.length - JawClosedOpenness);
            source.volume = volume;
            source.Play();
            // A small margin past the playable duration absorbs timer jitter.
            UnityEngine.Object.Destroy(cueObject, duration - elapsed + DirectorSampleSeconds);
            // The coroutine fades the cue and destroys its object. The timed Destroy above still
            // removes the object if the coroutine stops early.
            StartCoroutine(FadePhaseCue(cueObject, source, elapsed, duration, volume));
        }

        private IEnumerator FadePhaseCue(GameObject go, AudioSource source, float elapsed,
            float duration, float volume)
        {
            while (source != null && elapsed < duration)
            {
                // Volume stays full until the remaining time drops below GhostYawPublishSeconds,
                // then scales with remaining time over that window. Elapsed advances by frame
                // time, independent of source.time.
                source.volume = volume * Mathf.Clamp01((duration - elapsed) / GhostYawPublishSeconds);
                elapsed += Time.deltaTime;
                yield return null;
            }
            if (go != null)
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        private void AnnounceHurtCue(string reason)
        {
            if (!IsServer)
            {
                return;
            }
            // Clients look up their own pool and index it modulo its length, so only the variant
            // index travels over the network.
            int poolSize = HurtCuePool().Length;
            if (poolSize == 0)
            {
                return;
            }
            // Occupied means a player is possessed or the behaviour state is 5. The cue also needs
            // the creature alive and not hidden or concealed, and at least 1 s since the last hurt
            // cue.
            bool occupied = _possessedClientId.Value != NoPossessedPlayer || currentBehaviourStateIndex == 5;
            if (!PassengerCuePolicy.HurtCueEligible(!isEnemyDead, _transit.Value.Mode == TransitMode.Hidden || BodyConcealed, occupied)
                || !PassengerCuePolicy.HurtCueReady(Time.time, _lastHurtCueAt, 1f))
            {
                return;
            }
            _lastHurtCueAt = Time.time;
            // NextPoolIndex gets the pool size, the previous variant and a random value; the
            // result is stored for the next pick.
            int variant = PassengerCuePolicy.NextPoolIndex(poolSize, _lastHurtVariant, UnityEngine.Random.value);
            _lastHurtVariant = variant;
            LogDebug($"Passenger hurt cue announced: reason={reason}, variant={variant}.");
            PlayHurtCueClientRpc(variant);
        }

        private AudioClip[] HurtCuePool()
        {
            if (hurtClips == null || hurtClips.Length == 0)
            {
                // When no clips are assigned, the loose cue pool is used; it may be empty, and
                // callers check its length.
                return PassengerLooseCues.Pool(PassengerCue.Hurt);
            }
            return hurtClips;
        }

        [ClientRpc]
        private void PlayHurtCueClientRpc(int variant)
        {
            AudioClip[] pool = HurtCuePool();
            if (isEnemyDead || pool.Length == 0)
            {
                return;
            }
            // Casting to uint before the modulo keeps a negative variant from giving a negative
            // index; variant 7 with a 3-clip pool picks index 1.
            AudioClip clip = pool[(int)((uint)variant % (uint)pool.Length)];
            if (clip == null)
            {
                return;
            }
            // The howl is stopped so the hurt cue does not overlap it. The hurt source is obtained
            // through FaceCueSource by reference and restarted from the beginning.
            if (_howlSource != null)
            {
                _howlSource.Stop();
            }
            AudioSource source = FaceCueSource(ref _hurtSource, "PassengerHurt");
            source.Stop();
            source.clip = clip;
            source.volume = 1f;
            source.Play();
            LogDebug($"Passenger hurt cue t={Time.time:F2}, enemy={NetworkObjectId}, clip={clip.name}.");
        }

        private void TickLungeScream(PassengerLungePhase phase, int lungeId, double elapsed)
        {
            // The latch is bound to a lunge id, so a new lunge is unlatched again and each lunge
            // starts at most one scream. PassengerCuePolicy decides when to start it and at what
            // clip offset.
            bool latched = _lungeScreamLatched && _lungeScreamId == lungeId;
            if (!latched && PassengerCuePolicy.LungeScream(phase, elapsed, out double clipOffset))
            {
                _lungeScreamLatched = true;
                _lungeScreamId = lungeId;
                latched = true;
                StartLungeScream(lungeId, clipOffset);
            }
            if (_lungeScreamSource == null || !_lungeScreamSource.isPlaying)
            {
                return;
            }
            // While latched, the volume follows the cue volume times LungeScreamGain. An unlatched
            // source, a zero gain or a NaN gain stops it, because the negated comparison is also
            // true for NaN.
            float gain = latched ? PassengerCuePolicy.LungeScreamGain(phase, elapsed) : 0f;
            if (!(gain > 0f))
            {
                _lungeScreamSource.Stop();
                return;
            }
            _lungeScreamSource.volume = PassengerCueTable.Slot(PassengerCue.ScareLunge).Volume * gain;
        }

        private void StartLungeScream(int lungeId, double clipOffset)
        {
            // A null pick starts nothing. The slot's volume and distances are applied again each
            // time the source is reused.
            AudioClip clip = PickLooseCue(PassengerCue.ScareLunge);
            if (clip == null)
            {
                return;
            }
            PassengerCueSlot slot = PassengerCueTable.Slot(PassengerCue.ScareLunge);
            AudioSource source = FaceCueSource(ref _lungeScreamSource, "PassengerLungeScream");
            source.Stop();
            source.clip = clip;
            source.volume = slot.Volume;
            source.minDistance = slot.MinDistance;
            source.maxDistance = slot.MaxDistance;
            // The offset is clamped into 0 to length minus JawClosedOpenness, and the Max keeps
            // the upper bound valid for a clip shorter than that margin.
            source.time = Mathf.Clamp((float)clipOffset, 0f, Mathf.Max(0f, clip.length - JawClosedOpenness));
            source.Play();
            LogDebug($"Passenger lunge scream t={Time.time:F2}, enemy={NetworkObjectId}, lunge={lungeId}, clip={clip.name}, offset={clipOffset:F2}.");
        }

        private void StopLungeScream()
        {
            if (_lungeScreamSource != null)
            {
                _lungeScreamSource.Stop();
            }
        }

        private float WallPressureSeconds()
        {
            // The configured phase cooldown is scaled by a random factor between
            // ArmPreferredForward and LungeDoorProbeHeight, with a floor of 3 seconds.
            return Mathf.Max(3f, Cfg.PhaseCooldown.Value * UnityEngine.Random.Range(ArmPreferredForward, LungeDoorProbeHeight));
        }

        private bool WallTargetEligible(PlayerControllerB p)
        {
            // The target must also be within 10 units of the creature vertically and outside ship
            // safety. The `?.Holds != true` test lets a player with no possession lock component
            // pass.
            return p != null
                && p.isPlayerControlled
                && !p.isPlayerDead
                && p.isInsideFactory
                && !p.inAnimationWithEnemy
                && Mathf.Abs(p.transform.position.y - transform.position.y) <= 10f
                && !TargetInShipSafety(p)
                && p.GetComponent<PoltergeistPossessionLock>()?.Holds != true;
        }

        private bool TryRoutineWall()
        {
            // Planning is refused on clients, when the feature is disabled, while any phase, throw
            // or lift is active or queued, and until both wall cooldowns have elapsed.
            if (!IsServer || !Cfg.WallPhasingEnabled.Value || !AgentReady || _phaseActive || _phaseApproaching
                || _phaseRoutine != null || _scrapThrowActive || _liftActive
                || Time.time < _wallRoamReadyAt || Time.time < _wallReadyAt)
            {
                return false;
            }
            // The roam cooldown is set before planning, so a failed plan still waits
            // DoorwayLandingReach seconds before the next attempt.
            _wallRoamReadyAt = Time.time + DoorwayLandingReach;
            Vector3 destination = ExplorationDestination();
            // The route-query counter restarts for each attempt; up to twelve entry options are
            // collected for TryTraversalPlan to choose from toward the exploration destination.
            _ghostRouteQueries = 0;
            List<WallPlan> options = new List<WallPlan>(12);
            CollectEntryOptions(options);
            if (!TryTraversalPlan(destination, out WallPlan plan, options))
            {
                _wallRejected++;
                return false;
            }
            plan.TargetId = NoPossessedPlayer;
            plan.Target = destination;
            // Zero marks the ambient timer as unset, so the first routine wall arms it 20–30 s
            // ahead. Once due, the plan is marked hidden, TryAmbientReturn may adjust it, and the
            // timer is armed again.
            if (_ambientTransferReadyAt == 0f)
            {
                _ambientTransferReadyAt = Time.time + UnityEngine.Random.Range(20f, 30f);
            }
            if (Time.time >= _ambientTransferReadyAt)
            {
                plan.AmbientHidden = true;
                TryAmbientReturn(ref plan, destination);
                _ambientTransferReadyAt = Time.time + UnityEngine.Random.Range(20f, 30f);
            }
            return QueueWall(plan);
        }

        private bool QueueWall(WallPlan plan)
        {
            EndGhostNavigation();
            // The current stopping distance is saved so RestoreWallStoppingDistance can put it
            // back.
            _wallSavedStoppingDistance = agent.stoppingDistance;
            agent.stoppingDistance = DiveCrossFadeSeconds;
            _wallPlan = plan;
            _phaseApproaching = true;
            _approachSource = PhaseSource.Wall;
            _approachPoint = plan.Approach;
            // The deadline is the straight-line travel time at roam speed, with the speed floored
            // at 0.5, plus 0.65 s, clamped between LungeDoorProbeHeight and 3.5 s.
            _approachDeadline = Time.time + Mathf.Clamp(
                Vector3.Distance(transform.position, plan.Approach) / Mathf.Max(0.5f, Cfg.RoamSpeed.Value) + 0.65f,
                LungeDoorProbeHeight, 3.5f);
            StopFacilitySearch();
            ApplyAgentSpeed(Cfg.RoamSpeed.Value);
            MoveTo(plan.Approach);
            LogPhase($"Wall approach t={Time.time:F2}: concealed={plan.AmbientHidden}; entry={plan.Entry}, exit={plan.Exit}, target={plan.TargetId}.");
            return true;
        }

        private bool TickWallApproach()
        {
            // The steps run in order: abilities and deadline, walking to within 0.15 of the
            // approach point, waiting for ground, arrival safety, re-finding the entry surface,
            // and checking the exit. The phase starts only when every step passes.
            if (!AgentReady || isEnemyDead || !Cfg.WallPhasingEnabled.Value || Time.time > _approachDeadline)
            {
                return CancelWallApproach("ability/route/deadline");
            }
            if (Vector3.Distance(transform.position, _wallPlan.Approach) > 0.15f)
            {
                MoveTo(_wallPlan.Approach);
                return true;
            }
            if (HoldForFlightGround(ref _approachAwaitingGround, "wall entry"))
            {
                return true;
            }
            string arrivalFailure = ArrivalFailure(_wallPlan.Approach, 0f, false);
            if (arrivalFailure != null)
            {
                return CancelWallApproach("entry " + arrivalFailure);
            }
            // From chest height the probe casts opposite the planned entry normal, reaching 3
            // units toward the wall.
            if (!TryFindPhaseSurface(transform.position + Vector3.up * PhaseChestHeight, -_wallPlan.EntryNormal, 3f, out RaycastHit surface))
            {
                return CancelWallApproach("entry surface missing");
            }
            // The hit is lowered by chest height to match Entry, which TryEntryWall stores at foot
            // height. A drift of more than 1 unit means the wall has changed.
            if (Vector3.Distance(surface.point - Vector3.up * PhaseChestHeight, _wallPlan.Entry) > 1f)
            {
                return CancelWallApproach("entry surface changed");
            }
            string exitFailure = WallExitFailure(_wallPlan);
            if (exitFailure != null)
            {
                return CancelWallApproach("exit " + exitFailure);
            }
            _phaseApproaching = false;
            _phaseActive = true;
            _prePhasePosition = transform.position;
            _wallEntries++;
            // The stored routine handle also blocks TryRoutineWall, which requires _phaseRoutine
            // to be null.
            _phaseRoutine = StartCoroutine(WallRoutine());
            return true;
        }

        private bool CancelWallApproach(string why)
        {
            // Cancelling restores the stopping distance, counts a rejection and schedules a retry.
            // With a valid target it falls back to the Direct tactic. It always returns false, so
            // callers can return its result directly.
            RestoreWallStoppingDistance();
            _phaseApproaching = false;
            _wallRejected++;
            ScheduleWallRetry();
            StopAgentPath();
            if (TargetIsValid())
            {
                CommitTactic(Tactic.Direct, Vector3.Distance(transform.position, targetPlayer.transform.position));
            }
            LogPhase($"Wall approach cancelled: {why}; retry in {ArmPreferredForward:F2}s.");
            return false;
        }

        private void ScheduleWallRetry()
        {
            // Every wall timer shares one retry time ArmPreferredForward seconds ahead, and the
            // phase cooldown is set to the same span.
            _wallDecisionAt = _wallReadyAt = _wallRoamReadyAt = Time.time + ArmPreferredForward;
            _wallFollowUntil = _wallReadyAt;
            _phaseCooldownTimer = ArmPreferredForward;
        }

        private void RestoreWallStoppingDistance()
        {
            // A negative value means nothing is saved. Resetting to -1 after restoring makes a
            // second call do nothing.
            if (_wallSavedStoppingDistance >= 0f && agent != null)
            {
                agent.stoppingDistance = _wallSavedStoppingDistance;
            }
            _wallSavedStoppingDistance = -1f;
        }

        private bool TryEntryWall(out WallPlan best)
        {
            best = default;
            float bestScore = float.MaxValue;
            // Eight rays at 45 degree steps from a random start between 0 and 45 degrees cover the
            // full circle, rotated differently on each call.
            float startAngle = UnityEngine.Random.Range(0f, 45f);
            for (int i = 0; i < 8; i++)
            {
                Vector3 direction = Quaternion.Euler(0f, startAngle + i * 45, 0f) * transform.forward;
                // Surfaces whose normal y exceeds 0.35 in magnitude are skipped as not wall-like.
                if (!TryFindPhaseSurface(transform.position + Vector3.up * PhaseChestHeight, direction, 6f, out RaycastHit hit)
                    || Mathf.Abs(hit.normal.y) > 0.35f)
                {
                    continue;
                }
                Vector3 entry = hit.point - Vector3.up * PhaseChestHeight;
                if (!TryWallApproachPoint(entry, hit.normal, out Vector3 approach, out float length, false))
                {
                    continue;
                }
                // In state 0 the heading points toward the exploration destination; otherwise it
                // points toward the ghost target.
                Vector3 heading = currentBehaviourStateIndex == 0
                    ? ExplorationDestination() - transform.position
                    : GhostTargetPosition - transform.position;
                heading.y = 0f;
                float angle = Vector3.Angle(heading, approach - transform.position);
                // The score is path length, plus angle × JawClosedOpenness (or a flat 8 beyond 100
                // degrees), plus a penalty for recently used walls. The lowest score wins.
                float score = length
                    + (angle > 100f ? 8f : angle * JawClosedOpenness)
                    + RecentGhostWallPenalty(new GhostSurface { Point = entry, Normal = hit.normal });
                if (score < bestScore)
                {
                    bestScore = score;
                    best = new WallPlan { Entry = entry, EntryNormal = hit.normal, Approach = approach };
                }
            }
            // The best score stays at MaxValue only when no direction produced a candidate.
            return bestScore < float.MaxValue;
        }

        private bool TryWallApproachPoint(Vector3 wall, Vector3 normal, out Vector3 point, out float length, bool hiddenRoute = false)
        {
            point = default;
            length = 0f;
            GetPhaseBodyDimensions(out float radius, out _);
            // A navmesh point is sampled within 0.5 of a spot standing off the wall by body radius
            // plus GhostYawPublishSeconds. It is rejected if it lies more than 4 units from the
            // creature vertically or less than 0.7 radius in front of the wall along the normal.
            // It is also rejected if the arrival is unsafe, the path is incomplete, or the path
            // start is not clear at chase speed.
            if (!NavMesh.SamplePosition(wall + normal * (radius + GhostYawPublishSeconds), out NavMeshHit hit, 0.5f, agent.areaMask)
                || Mathf.Abs(hit.position.y - transform.position.y) > 4f
                || Vector3.Dot(hit.position - wall, normal) < radius * 0.7f
                || !ArrivalIsSafe(hit.position, 0f, false)
                || !NavMesh.CalculatePath(transform.position, hit.position, agent.areaMask, EncounterPath)
                || EncounterPath.status != NavMeshPathStatus.PathComplete
                || !GhostPathStartsClear(EncounterPath, Cfg.ChaseSpeed.Value, hiddenRoute))
            {
                return false;
            }
            Vector3[] corners = EncounterPath.corners;
            // Length is the sum of the path's corner-to-corner distances. Point and length are
            // filled in even when ShortEntry then rejects the pair of straight-line distance and
            // path length.
            for (int i = 1; i < corners.Length; i++)
            {
                length += Vector3.Distance(corners[i - 1], corners[i]);
            }
            point = hit.position;
            return GhostCombatPolicy.ShortEntry(Vector3.Distance(transform.position, point), length);
        }
    }
}
