/*
 * Loads the choir's sound files by name through a caller-supplied loader and sorts them into cue,
 * chatter, breath and footstep groups, noting which files failed to load. Load walks ContractFiles
 * once, copies the cue range into a fixed 20-slot array, and packs the other ranges into arrays
 * that hold only the clips that loaded. The index constants and FileName both depend on the order
 * of ContractFiles, so an entry moved in that array must move in the constants too.
 * SelectFootsteps then picks between the bundle's footsteps and a fallback set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BeldaRa
{
    internal sealed class ChoirAudioClips
    {
        internal const int CueCount = 20;
        internal const string AudioAssetPrefix = "assets/crookedchoir/audio/";
        /// <summary>
        /// Layout of ContractFiles: 0-1 chatter, 2-3 breath, 4-23 cues (CueFirst + CueCount lands
        /// exactly on FootstepFirst = 24), and 24-26 footsteps, 27 entries in all.
        /// </summary>
        const int ChatterFirst = 0;
        const int ChatterCount = 2;
        const int BreathFirst = 2;
        const int BreathCount = 2;
        const int CueFirst = 4;
        const int FootstepFirst = 24;
        const int FootstepCount = 3;

        internal readonly AudioClip[] Cues;
        internal readonly AudioClip[] Chatter;
        internal readonly AudioClip[] StalkBreath;
        internal readonly AudioClip[] Footsteps;
        internal readonly string[] Missing;
        internal readonly bool FootstepsAuthored;

        internal static readonly string[] ContractFiles =
        {
            "choir_chatter_01.ogg", "choir_chatter_02.ogg",
            "choir_stalk_breath_01.wav", "choir_stalk_breath_02.wav",
            "choir_spot_player.wav", "choir_strike_windup.wav", "choir_strike_slam_hit.wav", "choir_strike_slam_miss.wav",
            "choir_stumble_fall.wav", "choir_stumble_rise.wav",
            "choir_snap_01.wav", "choir_snap_02.wav", "choir_snap_03.wav", "choir_snap_04.wav",
            "choir_gulp.wav", "choir_sneeze_inhale.wav", "choir_sneeze.wav", "choir_hit.wav", "choir_stun.wav", "choir_death.wav",
            "choir_blood_chute_01.wav", "choir_blood_chute_02.wav", "choir_blood_chute_03.wav", "choir_blood_chute_04.wav",
            "choir_footstep_01.wav", "choir_footstep_02.wav", "choir_footstep_03.wav"
        };

        internal static readonly string[] LegacyFiles = { "choir_charge.wav" };

        ChoirAudioClips(AudioClip[] cues, AudioClip[] chatter, AudioClip[] breath, AudioClip[] footsteps,
            string[] missing, bool footstepsAuthored)
        {
            Cues = cues;
            Chatter = chatter;
            StalkBreath = breath;
            Footsteps = footsteps;
            Missing = missing;
            FootstepsAuthored = footstepsAuthored;
        }

        /// <summary>
        /// Cue slots sit 4 entries into ContractFiles, so a cue whose value is 1 maps to index 5,
        /// "choir_strike_windup.wav"; a value outside 0-19 reads past the cue range or throws.
        /// </summary>
        internal static string FileName(ChoirCueClip clip) => ContractFiles[CueFirst + (int)clip];

        internal static ChoirAudioClips Load(Func<string, AudioClip> load, Action<string> warn)
        {
            // Parallel to ContractFiles: slot i holds the clip for ContractFiles[i], or null if
            // the loader returned none.
            var loaded = new AudioClip[ContractFiles.Length];
            var missing = new List<string>();
            for (int i = 0; i < ContractFiles.Length; i++)
            {
                loaded[i] = load(ContractFiles[i]);
                if (loaded[i] == null) missing.Add(ContractFiles[i]);
            }
            var cues = new AudioClip[CueCount];
            // Cue i is ContractFiles[4 + i]; null slots are copied as null, so a missing cue stays
            // empty unless the fallback below fills it.
            Array.Copy(loaded, CueFirst, cues, 0, CueCount);
            // The strike windup cue falls back to the older charge clip.
            if (cues[1] == null) cues[1] = load(LegacyFiles[0]);
            // The warning is built from the contract files alone, so a windup cue filled by the
            // legacy clip is still listed as missing.
            if (missing.Count > 0)
                warn($"[CrookedChoir] Optional audio clips missing from the bundle ({missing.Count}): " +
                     string.Join(", ", missing) + "; those cues fall back or stay silent.");
            // FootstepsAuthored checks only the last footstep slot (index 26): with files 24 and
            // 25 loaded but 26 missing it is false even though Footsteps holds two clips.
            return new ChoirAudioClips(cues,
                Present(loaded, ChatterFirst, ChatterCount),
                Present(loaded, BreathFirst, BreathCount),
                Present(loaded, FootstepFirst, FootstepCount),
                missing.ToArray(),
                loaded[FootstepFirst + FootstepCount - 1] != null);
        }

        /// <summary>
        /// The bundle's footsteps win only when marked authored and non-empty; otherwise a
        /// non-empty spider set is used, and failing both the bundle array (possibly empty) or a
        /// shared empty array is returned, never null.
        /// </summary>
        internal static AudioClip[] SelectFootsteps(AudioClip[] bundle, bool bundleAuthored, AudioClip[] spider)
        {
            if (bundleAuthored && bundle != null && bundle.Length > 0) return bundle;
            if (spider != null && spider.Length > 0) return spider;
            return bundle ?? Array.Empty<AudioClip>();
        }

        /// <summary>
        /// Two passes over the same range, first counting the loaded clips and then copying them in
        /// order; with chatter file 0 missing and file 1 present the result is a one-element array
        /// holding file 1.
        /// </summary>
        static AudioClip[] Present(AudioClip[] loaded, int first, int count)
        {
            int present = 0;
            for (int i = first; i < first + count; i++)
                if (loaded[i] != null) present++;
            var result = new AudioClip[present];
            int next = 0;
            for (int i = first; i < first + count; i++)
                if (loaded[i] != null) result[next++] = loaded[i];
            return result;
        }
    }
}
