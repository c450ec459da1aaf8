using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;

namespace ObnoTec.Shared {
    /// <summary>
    /// Shared spatialization for enemy audio: routes each source through the game's diegetic mixer,
    /// disables doppler and, unless told otherwise, adds occlusion.
    /// </summary>
    internal static class CreatureAudioSetup {
        private const string DiegeticGroupName = "Master";
        private static AudioMixerGroup _diegeticGroup;

        /// <summary>
        /// Diegetic placement. Returns false while the mixer is not yet available so callers can retry.
        /// </summary>
        internal static bool ConfigureSpatial(AudioSource source, bool occlude = true) {
            // A null source counts as done, so callers do not keep retrying it.
            if (source == null) {
                return true;
            }

            if (!TryResolveDiegeticGroup(out AudioMixerGroup group)) {
                return false;
            }

            // Group can be null when the mixer has no group with that name. Doppler and occlusion
            // are still applied, and the result is true.
            if (group != null) {
                source.outputAudioMixerGroup = group;
            }
            source.dopplerLevel = 0f;
            // Checks first so that repeated calls do not stack several OccludeAudio components on
            // one source.
            if (occlude && source.GetComponent<OccludeAudio>() == null) {
                OccludeAudio occlusion = source.gameObject.AddComponent<OccludeAudio>();
                occlusion.useReverb = true;
                occlusion.overridingLowPass = false;
            }

            return true;
        }

        // Plays one sound locally and forwards it to walkie-talkies.
        internal static void TransmitOneShot(AudioSource source, AudioClip clip, float volume = 1f) {
            if (source == null || clip == null) {
                return;
            }
            source.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }

        /// <summary>
        /// Looks up the diegetic mixer group once SoundManager is available. A missing manager
        /// reports failure so callers can try again later.
        /// </summary>
        private static bool TryResolveDiegeticGroup(out AudioMixerGroup group) {
            // Only a found group is cached. If the lookup found none, every call searches the
            // mixer again.
            if (_diegeticGroup != null) {
                group = _diegeticGroup;
                return true;
            }

            group = null;
            SoundManager soundManager = SoundManager.Instance;
            // SoundManager is not available early in loading, so false tells callers to retry
            // later.
            if (soundManager == null || soundManager.diageticMixer == null) {
                return false;
            }

            AudioMixerGroup[] groups = soundManager.diageticMixer.FindMatchingGroups(DiegeticGroupName);
            if (groups != null && groups.Length > 0) {
                _diegeticGroup = groups[0];
            }
            group = _diegeticGroup;
            return true;
        }
    }
}
