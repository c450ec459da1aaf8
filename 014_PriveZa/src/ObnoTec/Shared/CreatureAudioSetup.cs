using UnityEngine;
using UnityEngine.Audio;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Routes creature audio sources through the game's diegetic mixer and relays
    /// one-shots to walkie-talkies.
    /// </summary>
    internal static class CreatureAudioSetup
    {
        private const string DiegeticGroupName = "Master";
        private static AudioMixerGroup _diegeticGroup;

        /// <summary>Assigns the game's audible mixer and makes a monster bubble occlude.</summary>
        /// <returns>True when the spatial mixer is set up; false when SoundManager isn't ready yet.</returns>
        internal static bool ConfigureSpatial(AudioSource source, bool occlude = true)
        {
            // A missing source counts as done, so callers do not retry forever.
            if (source == null) return true;
            // False means SoundManager is not ready; callers can retry later.
            if (!TryResolveDiegeticGroup(out AudioMixerGroup group)) return false;

            // A found mixer with no "Master" group still returns true, leaving the source's
            // existing output group.
            if (group != null) source.outputAudioMixerGroup = group;
            // Doppler is zeroed so fast-moving creatures do not pitch-shift.
            source.dopplerLevel = 0f;

            // OccludeAudio drives that same AudioSource's reverb and low-pass.
            if (occlude && source.GetComponent<OccludeAudio>() == null)
            {
                OccludeAudio oa = source.gameObject.AddComponent<OccludeAudio>();
                oa.useReverb = true;
                oa.overridingLowPass = false;
            }
            return true;
        }

        /// <summary>
        /// Plays a one-shot on the source and relays it through walkie-talkies.
        /// </summary>
        internal static void TransmitOneShot(
            AudioSource source,
            AudioClip clip,
            float volume = 1f)
        {
            if (source == null || clip == null) return;
            source.PlayOneShot(clip, volume);
            // The local play and the walkie relay use the same clip and volume.
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }

        private static bool TryResolveDiegeticGroup(out AudioMixerGroup group)
        {
            // Only a found group is cached. A null result is looked up again on every call until a
            // group appears.
            if (_diegeticGroup != null)
            {
                group = _diegeticGroup;
                return true;
            }

            group = null;
            SoundManager sm = SoundManager.Instance;
            if (sm == null || sm.diageticMixer == null) return false;

            AudioMixerGroup[] groups = sm.diageticMixer.FindMatchingGroups(DiegeticGroupName);
            if (groups != null && groups.Length > 0) _diegeticGroup = groups[0];
            group = _diegeticGroup;
            return true;
        }
    }
}
