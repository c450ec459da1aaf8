/*
 * Loads the bull's audio clips by name from an asset bundle into static slots that the rest of the
 * mod reads. Before Load runs, every set slot holds one shared empty array and every single-clip
 * slot is null, so early reads get silence rather than an exception. Load drives a private Loader
 * that tries each name, counts hits and misses, warns once per missing name and ends with one
 * summary line. Step sets are picked by surface, either directly or from a ground tag mapped
 * through SurfaceFromTag. PickRandom draws from any set without an immediate repeat.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace TeldeTra
{
    // Every sound the bull makes, as clips Load() pulls out of the mod's asset bundle.
    internal static class BeetleBullSounds
    {
        /// <summary>
        /// Order matters here: Steps slot i holds the set loaded under the name at index i, and
        /// StepClips reaches that slot through the BullSurface value, so the two orderings have to
        /// agree.
        /// </summary>
        private static readonly string[] SurfaceNames = { "Grass", "Dirt", "Gravel", "Rock", "Metal", "Wood", "Snow", "Water" };
        /// <summary>
        /// This one shared empty array stands in for every set with no clips, so set slots and
        /// properties are never null and callers can just test Length.
        /// </summary>
        private static readonly AudioClip[] NoClips = new AudioClip[0];

        // One set per step surface.
        private static readonly AudioClip[][] Steps = NewSteps();

        /// <summary>
        /// The last clip PickHurtClip returned, kept between calls so the next hurt sound differs
        /// from it.
        /// </summary>
        private static AudioClip _lastHurt;

        /// <summary>
        /// This runs at type initialisation, before any Load, so StepClips works even when no
        /// bundle was ever loaded and returns the empty set.
        /// </summary>
        private static AudioClip[][] NewSteps()
        {
            var sets = new AudioClip[SurfaceNames.Length][];
            for (var i = 0; i < sets.Length; i++)
            {
                sets[i] = NoClips;
            }
            return sets;
        }

        internal static AudioClip[] ChargeThud { get; private set; } = NoClips;
        internal static AudioClip ChargeRumble { get; private set; }
        internal static AudioClip Alert { get; private set; }
        internal static AudioClip[] Moo { get; private set; } = NoClips;
        internal static AudioClip ChargeBellow { get; private set; }
        internal static AudioClip[] Hurt { get; private set; } = NoClips;
        internal static AudioClip Death { get; private set; }
        internal static AudioClip Stunned { get; private set; }
        internal static AudioClip Sniff { get; private set; }
        internal static AudioClip Scratch { get; private set; }
        internal static AudioClip Flutter { get; private set; }
        internal static AudioClip KickDust { get; private set; }
        internal static AudioClip HeadShake { get; private set; }
        internal static AudioClip[] Graze { get; private set; } = NoClips;
        internal static AudioClip[] SparClack { get; private set; } = NoClips;
        internal static AudioClip[] DustShake { get; private set; } = NoClips;
        internal static AudioClip[] FleeBellow { get; private set; } = NoClips;
        internal static AudioClip SleepBreath { get; private set; }
        internal static AudioClip LieDown { get; private set; }
        internal static AudioClip StandUp { get; private set; }
        internal static AudioClip RamHit { get; private set; }

        internal static AudioClip[] StepClips(BullSurface surface)
        {
            // The enum's integer value is the index, and a value outside 0 to 7 throws
            // IndexOutOfRangeException.
            return Steps[(int)surface];
        }

        // Maps the tag of the ground under a foot to the surface whose step set is played.
        internal static BullSurface SurfaceFromTag(string tag)
        {
            switch (tag)
            {
                case "Grass":
                case "Tree":
                    return BullSurface.Grass;
                case "Gravel":
                    return BullSurface.Gravel;
                case "Tiles":
                case "Rock":
                case "Concrete":
                // Untagged ground steps as rock. Any tag not listed, including null, falls to the
                // default and steps as dirt.
                case "Untagged":
                    return BullSurface.Rock;
                case "Metal":
                case "Aluminum":
                case "Catwalk":
                    return BullSurface.Metal;
                case "Slime":
                case "Puddle":
                    return BullSurface.Water;
                case "Snow":
                    return BullSurface.Snow;
                case "Wood":
                    return BullSurface.Wood;
                default:
                    return BullSurface.Dirt;
            }
        }

        // A random clip, and never the one just played when there is more than one. Takes the previously
        // chosen clip by ref so one method serves every clip list.
        internal static AudioClip PickRandom(AudioClip[] clips, ref AudioClip previous)
        {
            if (clips == null || clips.Length == 0)
            {
                return null;
            }
            // Random.Range with int bounds excludes the upper bound, so index runs from 0 to
            // Length - 1.
            var index = Random.Range(0, clips.Length);
            if (clips.Length > 1 && clips[index] == previous)
            {
                // This steps one forward with wraparound instead of drawing again. With three
                // clips and previous at index 2, a draw of 2 becomes (2 + 1) % 3 = 0. A lone clip
                // is returned even though it repeats.
                index = (index + 1) % clips.Length;
            }
            previous = clips[index];
            return previous;
        }

        internal static AudioClip PickHurtClip()
        {
            return PickRandom(Hurt, ref _lastHurt);
        }

        // Fills every slot; a clip missing from the bundle comes out as null or an empty set, so that sound
        // is silent rather than failing.
        internal static void Load(AssetBundle bundle, ManualLogSource log, string bundleName)
        {
            // A new Loader per call, so the loaded and missing counts in the summary cover only
            // this Load.
            var loader = new Loader(bundle, log, bundleName);
            for (var i = 0; i < SurfaceNames.Length; i++)
            {
                // For Grass this tries BB_Step_Grass_1 through BB_Step_Grass_4.
                Steps[i] = loader.LoadSet("BB_Step_" + SurfaceNames[i] + "_", 4);
            }
            ChargeThud = loader.LoadSet("BB_ChargeThud_", 4);
            ChargeRumble = loader.Load("BB_ChargeRumble");
            Moo = loader.LoadSet("BB_Moo_", 3);
            // Falls back to a single unnumbered BB_Moo when no numbered moo exists. The three
            // numbered misses have already been warned about and counted as missing.
            if (Moo.Length == 0)
            {
                var single = loader.Load("BB_Moo");
                Moo = single != null ? new[] { single } : NoClips;
            }
            Alert = loader.Load("BB_Alert");
            ChargeBellow = loader.Load("BB_ChargeBellow");
            Hurt = loader.LoadSet("BB_Hurt_", 2);
            Death = loader.Load("BB_Death");
            Stunned = loader.Load("BB_Stunned");
            Sniff = loader.Load("BB_Sniff");
            Scratch = loader.Load("BB_Scratch");
            Flutter = loader.Load("BB_Flutter");
            KickDust = loader.Load("BB_KickDust");
            HeadShake = loader.Load("BB_HeadShake");
            Graze = loader.LoadSet("BB_Graze_", 3);
            SparClack = loader.LoadSet("BB_SparClack_", 3);
            DustShake = loader.LoadSet("BB_DustShake_", 2);
            FleeBellow = loader.LoadSet("BB_FleeBellow_", 2);
            SleepBreath = loader.Load("BB_SleepBreath");
            LieDown = loader.Load("BB_LieDown");
            StandUp = loader.Load("BB_StandUp");
            RamHit = loader.Load("BB_RamHit");
            loader.LogSummary();
        }

        private sealed class Loader
        {
            private readonly AssetBundle _bundle;
            private readonly ManualLogSource _log;
            private readonly string _bundleName;
            private int _loaded;
            private int _missing;

            internal Loader(AssetBundle bundle, ManualLogSource log, string bundleName)
            {
                _bundle = bundle;
                _log = log;
                _bundleName = bundleName;
            }

            internal AudioClip Load(string name)
            {
                // With a null bundle every name misses, so each slot ends up null or empty and
                // each name gets a warning.
                var clip = _bundle != null ? _bundle.LoadAsset<AudioClip>(name) : null;
                if (clip != null)
                {
                    _loaded++;
                    return clip;
                }
                _missing++;
                _log?.LogWarning("[BeetleBull] " + _bundleName + ": no '" + name + "' AudioClip, so that sound is silent or falls back.");
                return null;
            }

            // A numbered set from 1 to count; numbers that are missing are skipped, so count is a ceiling
            // rather than a promise.
            internal AudioClip[] LoadSet(string prefix, int count)
            {
                var clips = new List<AudioClip>(count);
                for (var i = 1; i <= count; i++)
                {
                    var clip = Load(prefix + i);
                    if (clip != null)
                    {
                        clips.Add(clip);
                    }
                }
                // For example, prefix BB_Hurt_ with count 2 and only BB_Hurt_2 in the bundle gives
                // a one-element array, one load and one miss. No hits give the shared NoClips.
                return clips.Count > 0 ? clips.ToArray() : NoClips;
            }

            internal void LogSummary()
            {
                // Each numbered name counts on its own, so a set of four with one gap adds three
                // loaded and one missing.
                _log?.LogInfo("[BeetleBull] " + _bundleName + ": " + _loaded + " sound clips loaded, " + _missing + " missing.");
            }
        }
    }
}
