/*
 * Plays two looping, non-spatial ambience tracks for the local player: one while a toy is near and
 * one while the player is hunted. Each LocalFrame call scans from the local player and stamps the
 * time whenever either condition holds. It then asks ToyHudLogic for a volume from the condition,
 * the seconds since it last held and the configured maximum. Drive then creates, routes, plays or
 * stops the matching source. Both sources live on one shared root object that LocalStop destroys;
 * outside a round, or with ambience disabled, everything is stopped and the timestamps reset.
 */
using GameNetcodeStuff;
using UnityEngine;
using ObnoTec.Shared;

namespace LorriLia
{
    internal static class ToyZombieAmbience
    {
        private static GameObject? _root;
        private static AudioSource? _nearSource;
        private static AudioSource? _targetSource;
        /// <summary>
        /// Records whether CreatureAudioSetup has configured each source successfully; cleared
        /// whenever a source is recreated.
        /// </summary>
        private static bool _nearRouted;
        private static bool _targetRouted;

        private static AudioClip? _nearClip;
        private static AudioClip? _targetClip;
        /// <summary>
        /// Set before the lookup, so clips are resolved only once. A clip that fails to load stays
        /// null and is not retried, and LocalStop does not clear this flag.
        /// </summary>
        private static bool _clipsResolved;
        /// <summary>
        /// Negative infinity makes now minus this time infinite, which marks the condition as never
        /// having been active.
        /// </summary>
        private static float _nearActiveTime = float.NegativeInfinity;
        private static float _targetActiveTime = float.NegativeInfinity;

        internal static void LocalFrame()
        {
            ToyZombieConfig config = Plugin.ModConfig;
            PlayerControllerB? player = config != null && config.HudAmbience.Value ? ToyZombieHud.LocalPlayerInRound() : null;
            if (player == null)
            {
                StopAll();
                return;
            }

            // Only the near result and the hunted flag are used here; the other scan outputs are
            // discarded.
            bool near = ToyZombieHud.Scan(player, config.HudRange.Value, out _, out _, out _, out bool hunted);
            float now = Time.time;
            if (near)
            {
                _nearActiveTime = now;
            }

            if (hunted)
            {
                _targetActiveTime = now;
            }

            if (!_clipsResolved)
            {
                _clipsResolved = true;
                _nearClip = ToyZombieAssets.Clip("tz_ambiencefull_short");
                _targetClip = ToyZombieAssets.Clip("wav_targetactor_ambience");
            }

            float maxVolume = config.HudAmbienceVolume.Value;
            Drive(ref _nearSource, ref _nearRouted, _nearClip,
                ToyHudLogic.AmbienceVolume(near, now - _nearActiveTime, maxVolume));
            Drive(ref _targetSource, ref _targetRouted, _targetClip,
                ToyHudLogic.AmbienceVolume(hunted, now - _targetActiveTime, maxVolume));
        }

        /// <summary>
        /// Destroying the root removes both AudioSource components with it. The references are
        /// cleared so that Drive builds fresh sources on its next call.
        /// </summary>
        internal static void LocalStop()
        {
            StopAll();
            if (_root != null)
            {
                Object.Destroy(_root);
            }

            _root = null;
            _nearSource = null;
            _targetSource = null;
            _nearRouted = false;
            _targetRouted = false;
        }

        private static void StopAll()
        {
            Stop(_nearSource);
            Stop(_targetSource);

            // The gate runs outside a round, so without this a fade begun near the
            // end of one round could resume in the next round's first frame.
            _nearActiveTime = float.NegativeInfinity;
            _targetActiveTime = float.NegativeInfinity;
        }

        private static void Stop(AudioSource? source)
        {
            if (source != null && source.isPlaying)
            {
                source.Stop();
            }
        }

        private static void Drive(ref AudioSource? source, ref bool routed, AudioClip? clip, float volume)
        {
            // A zero volume is not a failure to play: it is the fade's tail and the
            // resting state, and stopping there leaves a clean source for the next use.
            if (volume <= 0f)
            {
                Stop(source);
                return;
            }

            // With no clip the call does nothing, so any existing source is left as it was.
            if (clip == null)
            {
                return;
            }

            if (source == null)
            {
                source = CreateSource(clip);
                routed = false;
            }

            // Routing is retried on every call until ConfigureSpatial reports success.
            if (!routed)
            {
                routed = CreatureAudioSetup.ConfigureSpatial(source, occlude: false);
            }

            source.volume = volume;
            if (!source.isPlaying)
            {
                source.Play();
            }
        }

        private static AudioSource CreateSource(AudioClip clip)
        {
            if (_root == null)
            {
                _root = new GameObject("ToyZombie_Ambience");
            }

            AudioSource source = _root.AddComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            source.loop = true;
            // A spatialBlend of 0 makes the sources fully 2D, so the root's position does not
            // affect what is heard.
            source.spatialBlend = 0f;
            source.bypassReverbZones = true;
            source.bypassListenerEffects = true;
            return source;
        }
    }
}
