/*
 * Holds the fixed per-cue sound settings and the filename rules that fill each cue's pool of
 * takes. Slot, Placement and the parse loop all read one table. Each table entry must sit at its
 * cue's byte value, and CueCount must match the table length. TryParseTakeFile splits a name into
 * stem, two-digit take and accepted extension. CountTakes runs it over a file listing and counts
 * distinct takes per cue, and the warning helpers report cues left with none.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace PriveZa.AI
{
    /// <summary>
    /// Immutable settings for one cue: its world and local gains, rolloff distances, who hears it
    /// and which mix path plays it.
    /// </summary>
    internal readonly struct PassengerCueSlot
    {
        public readonly PassengerCue Cue;
        public readonly string Stem;
        public readonly float Volume;
        public readonly float LocalVolume;
        public readonly float MinDistance;
        public readonly float MaxDistance;
        public readonly PassengerCueAudience Audience;
        public readonly PassengerCueMix Mix;

        public PassengerCueSlot(PassengerCue cue, string stem, float volume, float localVolume,
            float minDistance, float maxDistance, PassengerCueAudience audience, PassengerCueMix mix)
        {
            Cue = cue;
            Stem = stem;
            Volume = volume;
            LocalVolume = localVolume;
            MinDistance = minDistance;
            MaxDistance = maxDistance;
            Audience = audience;
            Mix = mix;
        }
    }

    /// <summary>
    /// The Passenger's loose-cue slots and the scan that fills their pools
    /// from file names: every file named stem_NN with an accepted extension
    /// (NN 01..32, matched case-insensitively) joins that cue's pool.
    /// </summary>
    internal static class PassengerCueTable
    {
        /// <summary>
        /// AcceptedExtensionLength tests the extensions in this order, and MissingWarning lists
        /// them in it.
        /// </summary>
        internal static readonly string[] Extensions = { ".ogg", ".wav", ".mp3" };
        internal const int CueCount = 15;
        /// <summary>
        /// Takes 1..32 map onto the 32 bits of a uint mask in CountTakes, so a larger limit needs a
        /// wider mask.
        /// </summary>
        internal const int MaxTakes = 32;
        /// <summary>The relative-start window every edge-accepted cue shares.</summary>
        internal const double EdgeWindowSeconds = 0.3;

        /// <summary>
        /// Shorthand for cues that every client hears on the open mix, with no local gain.
        /// </summary>
        private static PassengerCueSlot World(PassengerCue cue, string stem, float volume,
            float minDistance, float maxDistance)
        {
            return new PassengerCueSlot(cue, stem, volume, 0f, minDistance, maxDistance,
                PassengerCueAudience.Everyone, PassengerCueMix.Open);
        }

        /// <summary>
        /// Slot reads this table by the cue's byte value, so each entry must stay at its cue's
        /// position; the 15 entries match CueCount.
        /// </summary>
        private static readonly PassengerCueSlot[] Slots =
        {
            World(PassengerCue.ImpactHit, "plt_impact_hit", 0.9f, 2f, 30f),
            new PassengerCueSlot(PassengerCue.ImpactVictim, "plt_impact_victim", 0f, 0.6f,
                0f, 0f, PassengerCueAudience.VictimOnly, PassengerCueMix.Local), // Local: fully dry
            World(PassengerCue.Hurt, "plt_hurt", 1f, 2f, 30f),
            World(PassengerCue.Death, "plt_death", 1f, 2f, 30f),
            World(PassengerCue.WatcherVanish, "plt_watcher_vanish", 0.8f, 2f, 25f),
            World(PassengerCue.ArmScrape, "plt_arm_scrape", 0.8f, 1.5f, 18f),
            World(PassengerCue.LightOut, "plt_light_out", 0.45f, 2f, 16f),
            World(PassengerCue.FlickerTick, "plt_flicker_tick", 0.3f, 1f, 12f),
            new PassengerCueSlot(PassengerCue.BoneSnap, "plt_bone_snap", 1f, 0f,
                1.5f, 18f, PassengerCueAudience.Everyone, PassengerCueMix.OpenDry),
            new PassengerCueSlot(PassengerCue.GhostHaunt, "plt_ghost_haunt", 0.5f, 0f,
                6f, 45f, PassengerCueAudience.Everyone, PassengerCueMix.HauntOccluded),
            World(PassengerCue.GhostStare, "plt_ghost_stare", 0.8f, 2f, 25f),
            World(PassengerCue.Clutter, "plt_clutter", 0.85f, 2f, 25f),
            World(PassengerCue.ScareLift, "plt_scare_lift", 1f, 2f, 35f),
            World(PassengerCue.ScareLunge, "plt_scare_lunge", 1f, 2f, 35f),
            World(PassengerCue.ScarePossess, "plt_scare_possess", 1f, 2f, 35f),
        };

        internal static PassengerCueSlot Slot(PassengerCue cue)
        {
            // There is no range check here, so an out-of-range cue throws
            // IndexOutOfRangeException, whereas Placement returns Silent.
            return Slots[(byte)cue];
        }

        /// <summary>The accepted extension a filename ends with
        /// (case-insensitively), or 0 — the pool drops anything else.</summary>
        internal static int AcceptedExtensionLength(string fileName)
        {
            if (fileName == null)
            {
                return 0;
            }
            for (int index = 0; index < Extensions.Length; index++)
            {
                if (fileName.EndsWith(Extensions[index], StringComparison.OrdinalIgnoreCase))
                {
                    // The length lets the caller cut the extension off: 4 for ".ogg" in
                    // "plt_hurt_03.OGG".
                    return Extensions[index].Length;
                }
            }
            return 0;
        }

        /// <summary>
        /// A requested take index wrapped into the loaded pool; an empty pool
        /// or a negative take is -1.
        /// </summary>
        internal static int WrapTake(int take, int poolCount)
        {
            // Takes past the pool size wrap around, so take 3 in a pool of 3 gives 0.
            return take >= 0 && poolCount > 0 ? take % poolCount : -1;
        }

        /// <summary>The cues that may also be supplied by a bundle clip.</summary>
        internal static bool HasBundleSlot(PassengerCue cue)
        {
            return cue == PassengerCue.Hurt || cue == PassengerCue.Death;
        }

        /// <summary>One scanned filename to its cue pool and 1-BASED take.</summary>
        internal static bool TryParseTakeFile(string fileName, out PassengerCue cue, out int take)
        {
            cue = default(PassengerCue);
            take = 0;
            int extension = AcceptedExtensionLength(fileName);
            if (extension == 0)
            {
                return false;
            }
            // Trace for "plt_hurt_03.ogg" (15 characters): extension 4, stemEnd 11, digits at 9
            // and 10, separator at 8, which holds '_'.
            int stemEnd = fileName.Length - extension;
            int digitStart = stemEnd - 2;
            int separator = digitStart - 1;
            // A separator below 1 rejects names too short to hold a stem and keeps the indexes
            // read here non-negative.
            if (separator < 1 || fileName[separator] != '_'
                || !IsDigit(fileName[digitStart]) || !IsDigit(fileName[digitStart + 1]))
            {
                return false;
            }
            // "03" gives 3; "00" and "33" to "99" fail the range check below.
            int index = (fileName[digitStart] - '0') * 10 + (fileName[digitStart + 1] - '0');
            if (index < 1 || index > MaxTakes)
            {
                return false;
            }
            for (int slot = 0; slot < Slots.Length; slot++)
            {
                string stem = Slots[slot].Stem;
                // The stem must fill everything before the separator, compared from index 0, so
                // only a bare file name with no directory or extra prefix matches;
                // "PLT_HURT_03.wav" matches "plt_hurt".
                if (stem.Length == separator
                    && string.Compare(fileName, 0, stem, 0, separator, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    cue = Slots[slot].Cue;
                    take = index;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The pool scan: every filename that parses joins its cue's pool,
        /// with a take bitmask dropping duplicates. Stray filenames and
        /// missing takes are not errors.
        /// </summary>
        internal static int CountTakes(IEnumerable<string> fileNames, int[] counts)
        {
            if (fileNames == null)
            {
                throw new ArgumentNullException("fileNames");
            }
            if (counts == null || counts.Length < CueCount)
            {
                throw new ArgumentException("needs one count per cue", "counts");
            }
            // Only the first CueCount entries are cleared; a longer array keeps its extra values.
            Array.Clear(counts, 0, CueCount);
            uint[] seen = new uint[CueCount];
            int takes = 0;
            foreach (string name in fileNames)
            {
                if (!TryParseTakeFile(name, out PassengerCue cue, out int take))
                {
                    continue;
                }
                // Take 1 uses bit 0 and take 32 uses bit 31; plt_hurt_03.ogg and plt_hurt_03.wav
                // share a bit, so the second adds nothing.
                uint bit = 1u << (take - 1);
                if ((seen[(byte)cue] & bit) != 0u)
                {
                    continue;
                }
                seen[(byte)cue] |= bit;
                // This counts distinct takes, not the highest number: takes 01 and 05 make a count
                // of 2.
                counts[(byte)cue]++;
                takes++;
            }
            return takes;
        }

        /// <summary>Empty pool and no bundle slot to cover it.</summary>
        internal static bool NeedsMissingWarning(int takes, bool bundleCovered)
        {
            // The caller supplies bundleCovered, so an empty pool warns only when it reports no
            // bundle clip.
            return takes <= 0 && !bundleCovered;
        }

        internal static string MissingWarning(PassengerCue cue)
        {
            string stem = Slot(cue).Stem;
            // For Hurt this reads: expected plt_hurt_01..plt_hurt_32 as .ogg, .wav, .mp3 or its
            // bundle clip.
            return "Passenger cue " + cue + " has no takes: expected assets/Poltergeist/"
                + stem + "_01.." + stem + "_" + MaxTakes.ToString("00") + " as "
                + string.Join(", ", Extensions)
                + (HasBundleSlot(cue) ? " or its bundle clip" : string.Empty)
                + "; it stays silent.";
        }

        /// <summary>Routes a cue to World (every client), Local (the possession
        /// victim only) or Silent.</summary>
        internal static PassengerCuePlacement Placement(PassengerCue cue, bool isLocalVictim)
        {
            // An out-of-range cue value gives Silent instead of an index error.
            if ((byte)cue >= PassengerCueTable.CueCount)
            {
                return PassengerCuePlacement.Silent;
            }
            switch (Slots[(byte)cue].Audience)
            {
                case PassengerCueAudience.Everyone:
                    return PassengerCuePlacement.World;
                case PassengerCueAudience.VictimOnly:
                    // Only the local victim hears the victim cue; every other client gets Silent.
                    return isLocalVictim ? PassengerCuePlacement.Local : PassengerCuePlacement.Silent;
                default:
                    return PassengerCuePlacement.Silent;
            }
        }

        /// <summary>A cue whose relative clock sits inside the window is a
        /// fresh start.</summary>
        internal static bool FreshStart(double elapsed, double window)
        {
            // The comparison is strict: with the 0.3 s window, 0.29 is fresh and 0.3 is not, and
            // NaN is never fresh.
            return elapsed < window;
        }

        private static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }
    }
}
