/*
 * Runs a roaming enemy whose server side picks each music track, rolls whether the next one is the
 * alarm, sends alarm noises and steers summoned Harmonics to a gather point. Clients receive each
 * track choice through PlayTrackClientRpc, which also sets the behaviour state and the alarm flag
 * that the other steps read. Every frame, all peers read the music output and drive volume, pitch,
 * light, emission and bone scales from it. Hits and death add sound and gore, and only the server
 * ends the enemy's life, through KillEnemyOnOwnerClient. Once isEnemyDead is set, Update,
 * DoAIInterval, HitEnemy and KillEnemy all return early.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace RalvaVik.AI
{
    /// <summary>Behaviour states, in the order of the prefab's state list.</summary>
    internal enum HarmonicBehaviourState
    {
        Roaming = 0,
        Alarm = 1,
        /// <summary>
        /// The casts of these values are passed to SwitchToBehaviourStateOnLocalClient, so their
        /// numbers must line up with the prefab's state list.
        /// </summary>
        Dead = 2
    }

    /// <summary>
    /// The Harmonic: floats through the facility playing its idle playlist. Now and then the next
    /// track is the alarm, which draws indoor enemies within the attraction radius; other
    /// Harmonics that hear it are summoned to gather around the caller before they wander on.
    /// It breathes with its music (volume, pitch, glow, spill light, horn and pipe scale) and can
    /// be killed: hit sounds, a death pop and optional BloodFX gore.
    /// </summary>
    internal sealed class HarmonicAI : EnemyAI
    {
        // Noise id of the alarm, so a Harmonic that hears it knows it is a summon.
        private const int AlarmNoiseId = 61734;
        /// <summary>
        /// While the alarm plays, the server sends one alarm noise per second rather than one every
        /// frame.
        /// </summary>
        private const float AlarmNoiseInterval = 1f;
        /// <summary>
        /// The warning ramps from 0 to 1 over the last ten seconds of the idle track that comes
        /// before a queued alarm.
        /// </summary>
        private const float WarningLeadSeconds = 10f;
        /// <summary>
        /// A Harmonic already within this distance of the caller ignores the summon, and gather
        /// points are picked inside this radius.
        /// </summary>
        private const float GatherRadius = 4f;
        /// <summary>
        /// One colour feeds the bleed effects, the death burst and the emissive glow.
        /// </summary>
        private static readonly Color BloodTint = new Color(0.55f, 0.24f, 0.96f, 1f);

        public Transform visualRoot;
        public AudioSource musicSource;
        public AudioSource sfxSource;
        public AudioClip[] idleMusicClips = Array.Empty<AudioClip>();
        public AudioClip[] hitClips = Array.Empty<AudioClip>();
        public AudioClip alarmClip;
        public AudioClip deathPopClip;
        public AudioClip deathClip;
        public Light spillLight;
        public HDAdditionalLightData spillLightData;
        public GameObject deathEffectPrefab;

        /// <summary>
        /// A shuffled order of idle clip indices; _playlistCursor points at the next index to play.
        /// </summary>
        private readonly List<int> _playlist = new List<int>();
        private readonly List<(Transform Horn, Vector3 Scale)> _horns = new List<(Transform, Vector3)>();
        /// <summary>
        /// Each pipe bone keeps its authored scale, the index of the pipe it belongs to and its
        /// depth in that pipe's chain, from 1 to 4.
        /// </summary>
        private readonly List<(Transform Bone, Vector3 Scale, int Pipe, int Depth)> _pipeBones = new List<(Transform, Vector3, int, int)>();
        private readonly List<Material> _glowMaterials = new List<Material>();
        /// <summary>
        /// Buffer for 256 output samples that are read each frame to measure loudness.
        /// </summary>
        private readonly float[] _outputSamples = new float[256];
        private System.Random _random;
        private int _playlistCursor;
        private bool _alarmQueued;
        private bool _alarmPlaying;
        private float _breathPhase;
        private float _hornPhase;
        private float _nextAlarmNoise;
        private int _pipeCount;
        private bool _gathering;
        private Vector3 _gatherPoint;
        private float _gatherIssuedAt;

        private static bool DebugLogs => Plugin.ModConfig != null && Plugin.ModConfig.DebugLogs.Value;

        public override void Start()
        {
            base.Start();
            // XOR with the instance id gives Harmonics that start on the same tick different
            // random sequences.
            _random = new System.Random(Environment.TickCount ^ GetInstanceID());
            if (agent != null && Plugin.ModConfig != null)
            {
                // Speed never drops below 0.1, even when the configured value is zero or negative.
                agent.speed = Mathf.Max(0.1f, Plugin.ModConfig.MoveSpeed.Value);
            }

            // Health is at least 1; without a config the prefab's value is kept.
            enemyHP = Plugin.ModConfig != null ? Mathf.Max(1, Plugin.ModConfig.Health.Value) : enemyHP;
            CollectPresentationParts();
            if (IsServer)
            {
                // Only the server runs the search; clients follow the networked movement.
                StartSearch(transform.position);
            }
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead)
            {
                return;
            }

            if (IsServer)
            {
                // All track, alarm and gather decisions happen on the server, while presentation
                // below runs on every peer.
                TickMusicServer();
                TickAlarmServer();
                TickGatherServer();
            }

            TickPresentation(Time.deltaTime);
        }

        public override void DoAIInterval()
        {
            if (isEnemyDead || _gathering)
            {
                return;
            }

            base.DoAIInterval();
        }

        private void TickMusicServer()
        {
            // A new track is picked only once the current one has stopped, so tracks play back to
            // back.
            if (musicSource == null || musicSource.isPlaying)
            {
                return;
            }

            // An alarm is played as track -1; if no alarm is due and there are no idle clips,
            // nothing plays and no new roll is made.
            bool alarm = _alarmQueued && alarmClip != null;
            int track = alarm ? -1 : NextIdleTrack();
            if (!alarm && track < 0)
            {
                return;
            }

            // The roll for the track after this one is made now, so the warning can rise before it.
            float chance = Plugin.ModConfig != null ? Mathf.Clamp01(Plugin.ModConfig.AlarmChance.Value) : 0f;
            // The roll happens after every track, the alarm included, so two alarms can come in a
            // row. With a chance of 0.25, a draw of 0.2 queues one and a draw of 0.3 does not.
            _alarmQueued = alarmClip != null && _random.NextDouble() < chance;
            PlayTrackClientRpc(track, alarm);
        }

        private int NextIdleTrack()
        {
            if (idleMusicClips == null || idleMusicClips.Length == 0)
            {
                return -1;
            }

            if (_playlistCursor >= _playlist.Count)
            {
                // A fresh shuffle each time the playlist runs out.
                _playlist.Clear();
                for (int i = 0; i < idleMusicClips.Length; i++)
                {
                    // Putting each index at a random spot among the Count+1 gaps gives a uniformly
                    // random order; with 3 clips, each of the 6 orders is equally likely.
                    _playlist.Insert(_random.Next(_playlist.Count + 1), i);
                }

                _playlistCursor = 0;
            }

            // The post-increment moves the cursor on, so the next call reshuffles once it passes
            // the end.
            return _playlist[_playlistCursor++];
        }

        [ClientRpc]
        private void PlayTrackClientRpc(int idleTrack, bool alarm)
        {
            if (isEnemyDead || musicSource == null)
            {
                return;
            }

            // An idle index outside the clip array, for instance when the peers' arrays differ,
            // yields no clip and the RPC does nothing.
            AudioClip clip = alarm ? alarmClip : idleTrack >= 0 && idleTrack < idleMusicClips.Length ? idleMusicClips[idleTrack] : null;
            if (clip == null)
            {
                return;
            }

            // Every peer sets this flag, which gates the alarm noise on the server and the urgency
            // of the visuals everywhere.
            _alarmPlaying = alarm;
            // The alarm carries as far as SfxMaxDistance, the idle tracks as far as MusicMaxDistance.
            if (Plugin.ModConfig != null)
            {
                Plugin.ApplyAudioDistances(alarm ? null : musicSource, alarm ? musicSource : null);
            }

            musicSource.clip = clip;
            // Looping has to stay off, because the server only moves on once isPlaying turns
            // false.
            musicSource.loop = false;
            musicSource.Play();
            // The behaviour state follows the track: Alarm while the alarm plays, Roaming
            // otherwise.
            SwitchToBehaviourStateOnLocalClient((int)(alarm ? HarmonicBehaviourState.Alarm : HarmonicBehaviourState.Roaming));
            if (DebugLogs)
            {
                Plugin.Log.LogInfo($"[Harmonic] Playing {(alarm ? "the alarm" : "'" + clip.name + "'")} at volume {(alarm ? Plugin.ModConfig.SfxVolume : Plugin.ModConfig.MusicVolume).Value}, heard to {musicSource.maxDistance} m.");
            }
        }

        private void TickAlarmServer()
        {
            if (!_alarmPlaying || RoundManager.Instance == null || Time.time < _nextAlarmNoise)
            {
                return;
            }

            _nextAlarmNoise = Time.time + AlarmNoiseInterval;
            float radius = Plugin.ModConfig != null ? Mathf.Max(0f, Plugin.ModConfig.AlarmAttractionRadius.Value) : 0f;
            // With no config the radius is 0; the alarm's noise id is what lets other Harmonics
            // recognise the summon.
            RoundManager.Instance.PlayAudibleNoise(transform.position, radius, 1f, 0, false, AlarmNoiseId);
        }

        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
            // Another Harmonic's alarm is a summon: gather around the caller, then wander on.
            if (!IsServer || isEnemyDead || noiseID != AlarmNoiseId || _alarmPlaying || _gathering)
            {
                return;
            }

            if (HarmonicGather.IsInsideArea(noisePosition, transform.position, GatherRadius))
            {
                return;
            }

            float angle = (float)(_random.NextDouble() * Math.PI * 2.0);
            // Taking the square root of a uniform draw spreads the points evenly over the disc; a
            // draw of 0.25 puts the point halfway to the rim.
            float distance = (float)Math.Sqrt(_random.NextDouble());
            Vector2 disc = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * distance;
            _gatherPoint = HarmonicGather.CandidatePoint(noisePosition, disc, GatherRadius);
            _gathering = true;
            // The search is stopped so it does not pull the agent away from the gather point.
            StopSearch(currentSearch);
            IssueGather();
        }

        private void IssueGather()
        {
            // The time of the last order is kept so that Evaluate can ask for a fresh one at
            // intervals.
            _gatherIssuedAt = Time.time;
            SetDestinationToPosition(_gatherPoint);
        }

        private void TickGatherServer()
        {
            if (!_gathering)
            {
                return;
            }

            // Any other result leaves the current destination in place.
            switch (HarmonicGather.Evaluate(transform.position, _gatherPoint, _gatherIssuedAt, Time.time))
            {
                case GatherReissue.Arrived:
                    _gathering = false;
                    if (DebugLogs)
                    {
                        Plugin.Log.LogInfo("[Harmonic] Gathered at the summon; wandering on.");
                    }

                    // The search starts over from wherever the Harmonic ended up.
                    StartSearch(transform.position);
                    break;
                case GatherReissue.Interval:
                    IssueGather();
                    break;
            }
        }

        private void CollectPresentationParts()
        {
            Transform root = visualRoot != null ? visualRoot : transform;
            // Inactive children are included, so parts hidden at start still get animated.
            foreach (Transform part in root.GetComponentsInChildren<Transform>(true))
            {
                // The horn test runs first, so a part named both Pipe and Horn counts only as a
                // horn.
                if (part.name.IndexOf("Horn", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _horns.Add((part, part.localScale));
                }
                else if (part.name.StartsWith("Pipe", StringComparison.OrdinalIgnoreCase) && part.parent != null &&
                         !part.parent.name.StartsWith("Pipe", StringComparison.OrdinalIgnoreCase))
                {
                    // A pipe's bone chain: depth 1 is the pipe itself, then each nested bone.
                    int depth = 1;
                    // The walk follows only the first child and stops after four bones; a chain of
                    // six nested bones gives entries at depths 1 to 4.
                    for (Transform bone = part; bone != null && depth <= 4; bone = bone.childCount > 0 ? bone.GetChild(0) : null, depth++)
                    {
                        _pipeBones.Add((bone, bone.localScale, _pipeCount, depth));
                    }

                    // The counter gives each pipe its index and ends up as the number of pipes.
                    _pipeCount++;
                }
            }

            // The glow goes to the Harmonic's own copy of each material, not the shared one.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.sharedMaterial != null)
                {
                    // The renderer gets its own copy, so the emissive changes do not spread to
                    // other objects that share the material.
                    renderer.sharedMaterial = new Material(renderer.sharedMaterial);
                    _glowMaterials.Add(renderer.sharedMaterial);
                }
            }
        }

        private float WarningAmount()
        {
            // A warning shows only while an idle track plays with an alarm already queued next.
            if (!_alarmQueued || _alarmPlaying || musicSource == null || musicSource.clip == null || !musicSource.isPlaying)
            {
                return 0f;
            }

            float remaining = musicSource.clip.length - musicSource.time;
            // With 4 seconds left the warning is 1 - 4/10 = 0.6; with more than 10 seconds left it
            // clamps to 0.
            return Mathf.Clamp01(1f - remaining / WarningLeadSeconds);
        }

        private void TickPresentation(float deltaTime)
        {
            float warning = WarningAmount();
            // Urgency is 1 for the whole alarm and follows the warning ramp before it.
            float urgency = _alarmPlaying ? 1f : warning;
            float cycle = HarmonicModulation.CycleSeconds(warning, _alarmPlaying);
            _breathPhase = HarmonicModulation.AdvancePhase(_breathPhase, deltaTime, cycle);
            // Horns and pipes share the cycle length but keep separate phases, advanced by
            // different helpers.
            _hornPhase = HarmonicBreath.AdvancePhase(_hornPhase, deltaTime, cycle);
            float wave = HarmonicModulation.Wave01(_breathPhase);

            bool hasSignal = false;
            float loudness = 0f;
            if (musicSource != null && musicSource.isPlaying)
            {
                musicSource.GetOutputData(_outputSamples, 0);
                float sum = 0f;
                for (int i = 0; i < _outputSamples.Length; i++)
                {
                    sum += _outputSamples[i] * _outputSamples[i];
                }

                // RMS of the samples times four: if every sample is 0.1, the RMS is 0.1 and the
                // loudness is 0.4.
                loudness = Mathf.Sqrt(sum / _outputSamples.Length) * 4f;
                // Below this threshold the output counts as silence, so glow and pipes get no
                // signal flag.
                hasSignal = loudness > 0.0001f;
                // The alarm is a sound effect at SfxVolume; the idle tracks are music at MusicVolume.
                float baseVolume = Plugin.ModConfig != null ? (_alarmPlaying ? Plugin.ModConfig.SfxVolume : Plugin.ModConfig.MusicVolume).Value : 1f;
                // Volume and pitch are set again every frame, so changes to the config volumes
                // apply while a track is already playing.
                musicSource.volume = baseVolume * HarmonicModulation.MusicVolumeMultiplier(wave, warning, _alarmPlaying);
                musicSource.pitch = HarmonicModulation.MusicPitchMultiplier(wave, warning, _alarmPlaying);
            }

            float glow = HarmonicModulation.GlowSwell(wave, loudness, hasSignal);
            float lumens = HarmonicModulation.SpillLightLumens(glow, urgency);
            if (spillLight != null)
            {
                // The Light and its HDRP data both get the same lumen value.
                spillLight.intensity = lumens;
            }

            if (spillLightData != null)
            {
                spillLightData.intensity = lumens;
            }

            float nits = HarmonicModulation.EmissionNits(glow, urgency);
            foreach (Material material in _glowMaterials)
            {
                // Each copied material has its emissive colour set to the tint scaled by the nits
                // value.
                material.SetColor("_EmissiveColor", BloodTint * nits);
            }

            // The breath factors scale each bone's authored scale.
            float hornScale = HarmonicBreath.ScaleFactor(_hornPhase);
            foreach (var (horn, scale) in _horns)
            {
                horn.localScale = scale * hornScale;
            }

            foreach (var (bone, scale, pipe, depth) in _pipeBones)
            {
                float swell = HarmonicModulation.PipeSwell(_breathPhase, pipe, _pipeCount, loudness, hasSignal, urgency);
                HarmonicModulation.PipeBoneScale(depth, swell, out float axial, out float radial);
                // Axial scales local x and radial scales y and z, each multiplied into the bone's
                // authored scale.
                bone.localScale = Vector3.Scale(scale, new Vector3(axial, radial, radial));
            }
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Hits on a dead Harmonic are ignored, so they give no sound, blood or damage.
            if (isEnemyDead)
            {
                return;
            }

            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (hitClips != null && hitClips.Length > 0 && sfxSource != null)
            {
                float sfxVolume = Plugin.ModConfig != null ? Plugin.ModConfig.SfxVolume.Value : 1f;
                // The hit clip is picked at random and played at the SFX volume, or at full volume
                // without a config.
                sfxSource.PlayOneShot(hitClips[_random.Next(hitClips.Length)], sfxVolume);
            }

            // Blood sprays away from the attacker, or straight up when there is none.
            Vector3 direction = playerWhoHit != null ? (transform.position - playerWhoHit.transform.position).normalized : Vector3.up;
            HarmonicBloodFxBridge.PlayCreatureBleed(GetInstanceID(), transform.position + Vector3.up * 0.6f, direction, BloodTint, 2, 1f);
            // Each hit removes at least 1 HP, so a hit with force 0 still counts as 1.
            enemyHP -= Mathf.Max(1, force);
            if (enemyHP <= 0 && IsServer)
            {
                // Only the server starts the kill; other peers just lower their local HP.
                KillEnemyOnOwnerClient();
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            // This guard keeps a second kill from replaying the death sounds and effects.
            if (isEnemyDead)
            {
                return;
            }

            base.KillEnemy(destroy);
            SwitchToBehaviourStateOnLocalClient((int)HarmonicBehaviourState.Dead);
            // Clearing these flags stops the alarm noise and the gather checks on the server.
            _alarmPlaying = false;
            _gathering = false;
            StopSearch(currentSearch);
            if (musicSource != null)
            {
                musicSource.Stop();
            }

            float sfxVolume = Plugin.ModConfig != null ? Plugin.ModConfig.SfxVolume.Value : 1f;
            if (sfxSource != null)
            {
                if (deathPopClip != null)
                {
                    sfxSource.PlayOneShot(deathPopClip, sfxVolume);
                }

                if (deathClip != null)
                {
                    sfxSource.PlayOneShot(deathClip, sfxVolume);
                }
            }

            Vector3 center = transform.position + Vector3.up * 0.6f;
            if (deathEffectPrefab != null)
            {
                // The death effect instance is destroyed after five seconds.
                Destroy(Instantiate(deathEffectPrefab, center, Quaternion.identity), 5f);
            }

            HarmonicBloodFxBridge.PlayCreatureBurstCloud(GetInstanceID(), center, BloodTint, 1f);
            // The pop leaves nothing behind: the body is hidden and stops moving.
            if (visualRoot != null)
            {
                // With the body hidden, the horns, pipes and glow are no longer seen, and Update
                // stops animating them anyway.
                visualRoot.gameObject.SetActive(false);
            }

            if (agent != null)
            {
                agent.enabled = false;
            }

            if (spillLight != null)
            {
                spillLight.enabled = false;
            }
        }
    }
}
