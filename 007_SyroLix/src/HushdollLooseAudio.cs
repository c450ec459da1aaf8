using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace SyroLix
{
    /// <summary>
    /// Plays Hushdoll clips straight from loose .wav files, so they can be added, changed or
    /// listened to without rebuilding the DLL:
    ///
    ///   (plugin folder)/assets/Hushdoll/
    ///     hushdoll_stalk_hum.wav        stalk hum
    ///     hushdoll_rush_ratchet.wav     rush ratchet
    ///     hushdoll_lope_clatter.wav     lope clatter
    ///     steps/hushdoll_step_01..06.wav  step footfalls
    ///     steps/hushdoll_hand_01..06.wav  hand stroke clips
    ///     cues/*.wav                    one-shot stings, one stem per HushdollCue
    ///     songs/hushdoll_siren_1..5.wav   siren songs
    ///
    /// A cue stem may carry variants as drop_impact.wav, drop_impact_1.wav, drop_impact_2.wav …;
    /// PickCue then picks one at random.
    ///
    /// A missing or unreadable file is logged and leaves its slot empty.
    /// </summary>
    internal static class HushdollLooseAudio
    {
        internal const string FolderName = "Hushdoll";
        internal const string StalkHumFileName = "hushdoll_stalk_hum.wav";
        internal const string RushRatchetFileName = "hushdoll_rush_ratchet.wav";
        internal const string LopeClatterFileName = "hushdoll_lope_clatter.wav";
        internal const string StepsFolderName = "steps";
        internal const string CuesFolderName = "cues";
        internal const string SongsFolderName = "songs";

        private const float LoadTimeoutSeconds = 5f;
        private const int StepPoolFileCount = 6;
        private const string StepFilePrefix = "hushdoll_step_";
        private const string HandFilePrefix = "hushdoll_hand_";
        private const string WavExtension = ".wav";
        private const string SirenSongFilePrefix = "hushdoll_siren_";

        // One stem per HushdollCue, in cue order.
        private static readonly string[] CueStems =
        {
            "drop_impact", "rise_creak", "stun_hit", "notice_stinger",
            "claw_whoosh", "claw_impact", "hush_contact", "catch_contact",
            "servo_whine_loop", "tic_spark"
        };

        private static readonly AudioClip[] NoClips = Array.Empty<AudioClip>();
        private static AudioClip[][] _cuePools = new AudioClip[CueStems.Length][];

        internal static AudioClip StalkHum { get; private set; }
        internal static AudioClip RushRatchet { get; private set; }
        internal static AudioClip LopeClatter { get; private set; }

        /// <summary>Footfall pool (steps/hushdoll_step_*), compacted.</summary>
        internal static AudioClip[] StepClips { get; private set; } = NoClips;

        /// <summary>Hand stroke pool (steps/hushdoll_hand_*), compacted.</summary>
        internal static AudioClip[] HandClips { get; private set; } = NoClips;

        /// <summary>The five siren songs (songs/hushdoll_siren_1..5.wav); SirenSongMask marks the loaded ones.</summary>
        private static AudioClip[] _sirenSongs = new AudioClip[5];
        internal static int SirenSongMask { get; private set; }
        internal static AudioClip SirenSong(int index)
            => index >= 0 && index < _sirenSongs.Length ? _sirenSongs[index] : null;

        /// <summary>Sets every slot; safe to call again to refresh.</summary>
        internal static void Load(string pluginDirectory)
        {
            string dir = Path.Combine(pluginDirectory ?? string.Empty, "assets", FolderName);
            StalkHum = LoadClip(dir, StalkHumFileName);
            RushRatchet = LoadClip(dir, RushRatchetFileName);
            LopeClatter = LoadClip(dir, LopeClatterFileName);
            string stepDir = Path.Combine(dir, StepsFolderName);
            StepClips = LoadNumberedPool(stepDir, StepFilePrefix);
            HandClips = LoadNumberedPool(stepDir, HandFilePrefix);
            string cueDir = Path.Combine(dir, CuesFolderName);
            AudioClip[][] pools = new AudioClip[CueStems.Length][];
            for (int i = 0; i < CueStems.Length; i++)
                pools[i] = LoadCuePool(cueDir, CueStems[i]);
            // The pools are built in a local array and swapped in at the end, so a reload never
            // exposes a half-filled cue table to CuePool.
            _cuePools = pools;
            LoadSirenSongs(Path.Combine(dir, SongsFolderName));
        }

        internal static AudioClip[] CuePool(HushdollCue cue)
        {
            // The byte cast keeps the index within 0..255. A cue value past the last stem gets the
            // empty pool instead of throwing.
            int index = (byte)cue;
            AudioClip[] pool = index >= 0 && index < _cuePools.Length ? _cuePools[index] : null;
            // This never returns null, so callers can read Length or index the result without
            // checking.
            return pool ?? NoClips;
        }

        // Picks a random clip from the cue's pool; null when the pool is empty.
        internal static AudioClip PickCue(HushdollCue cue)
        {
            AudioClip[] pool = CuePool(cue);
            // Unity's integer Random.Range excludes the upper bound. For a pool of 3 clips it
            // picks 0, 1 or 2.
            return pool.Length > 0 ? pool[UnityEngine.Random.Range(0, pool.Length)] : null;
        }

        // ---- loading ----

        // Reads prefix01..prefix06 from a folder, skipping missing or unreadable files so a pool stays
        // compact (no nulls to special-case).
        private static AudioClip[] LoadNumberedPool(string directory, string prefix)
        {
            List<AudioClip> clips = new List<AudioClip>(StepPoolFileCount);
            for (int i = 1; i <= StepPoolFileCount; i++)
            {
                // The "00" format pads the number to two digits, so i = 1 reads
                // "hushdoll_hand_01.wav" or "hushdoll_step_01.wav".
                AudioClip clip = LoadClip(directory, prefix + i.ToString("00") + WavExtension);
                if (clip != null) clips.Add(clip);
            }
            // Gaps close up: if only files 01 and 03 load, they sit at indices 0 and 1. If none
            // load, the result is an empty array, never null.
            return clips.ToArray();
        }

        // Slot n is index n-1; null where that file is absent or unreadable.
        private static void LoadSirenSongs(string directory)
        {
            AudioClip[] songs = new AudioClip[5];
            int mask = 0;
            int missing = 0;
            for (int i = 0; i < songs.Length; i++)
            {
                string fileName = SirenSongFilePrefix + (i + 1) + WavExtension;
                // Existence is checked here so an absent song adds to the one summary warning
                // below and skips LoadClip's per-file warning.
                if (!File.Exists(Path.Combine(directory, fileName)))
                {
                    missing++;
                    continue;
                }
                songs[i] = LoadClip(directory, fileName);
                // Bit i marks song i+1. If songs 1 and 3 load, the mask is 0b101, which is 5.
                if (songs[i] != null) mask |= 1 << i;
            }
            // A file that exists but cannot load is warned about by LoadClip already.
            if (missing > 0)
                Plugin.Log?.LogWarning("[Hushdoll] " + missing + " of " + songs.Length + " siren songs have "
                    + "no file in assets/" + FolderName + "/" + SongsFolderName + "; those songs stay silent.");
            // The array and mask are assigned together after the loop, so a reload replaces the
            // whole set at once.
            _sirenSongs = songs;
            SirenSongMask = mask;
        }

        // Returns the shared empty array when no variant loads.
        private static AudioClip[] LoadCuePool(string directory, string stem)
        {
            // A variant continues as stem_1, stem_2 …; reading stops at the first gap.
            List<AudioClip> clips = new List<AudioClip>();
            // The unsuffixed file is optional; numbered variants are still read when it is absent.
            AddCueVariant(clips, directory, stem + ".wav");
            // Only existence ends the scan. An existing but unreadable stem_2 is skipped and
            // stem_3 is still tried. A missing stem_2 stops the scan before stem_3.
            for (int i = 1; File.Exists(Path.Combine(directory, stem + "_" + i + ".wav")); i++)
                AddCueVariant(clips, directory, stem + "_" + i + ".wav");
            if (clips.Count == 0)
            {
                Plugin.Log?.LogWarning("[Hushdoll] cue '" + stem + "' has no file in assets/" + FolderName + "/" + CuesFolderName + "; it stays silent.");
                return NoClips;
            }
            return clips.ToArray();
        }

        private static void AddCueVariant(List<AudioClip> clips, string directory, string fileName)
        {
            // Checking first keeps LoadClip from warning about an optional variant that simply is
            // not there.
            if (File.Exists(Path.Combine(directory, fileName)))
            {
                AudioClip clip = LoadClip(directory, fileName);
                if (clip != null) clips.Add(clip);
            }
        }

        // Loads a .wav synchronously, waiting at most LoadTimeoutSeconds.
        private static AudioClip LoadClip(string directory, string fileName)
        {
            string path = Path.Combine(directory, fileName);
            try
            {
                if (!File.Exists(path))
                {
                    Plugin.Log?.LogWarning("[CreepyDoll] Loose audio file not found: " + path);
                    return null;
                }
                using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.WAV);
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                Stopwatch waited = Stopwatch.StartNew();
                // This blocks the calling thread until the request finishes or times out. Each
                // file can stall the caller for up to LoadTimeoutSeconds.
                while (!operation.isDone)
                {
                    if (waited.Elapsed.TotalSeconds > LoadTimeoutSeconds)
                    {
                        // The request is aborted before returning so it stops working on the file.
                        request.Abort();
                        Plugin.Log?.LogWarning("[CreepyDoll] Timed out loading loose audio " + path + ".");
                        return null;
                    }
                    Thread.Sleep(1);
                }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log?.LogWarning("[CreepyDoll] Failed to load loose audio " + path + ": " + request.error);
                    return null;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                // The clip takes the file name without its extension, for example "drop_impact_2",
                // which tells the variants apart.
                if (clip != null) clip.name = Path.GetFileNameWithoutExtension(fileName);
                return clip;
            }
            catch (Exception ex)
            {
                // A bad file is logged and skipped.
                Plugin.Log?.LogWarning("[CreepyDoll] Loose audio " + path + " failed: " + ex.Message);
                return null;
            }
        }
    }
}
