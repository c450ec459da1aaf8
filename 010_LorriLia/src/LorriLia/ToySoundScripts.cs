/*
 * Defines the fixed table of named toy-zombie sounds, each with its clips, volume, pitch range and
 * hearing level, and looks them up by name. The table is built once as a static array and indexed
 * into a case-insensitive dictionary, so TryGet and LevelOf see the same entries that All exposes
 * in declared order. An unknown or null name gets no script from TryGet and the default level from
 * LevelOf.
 */
using System.Collections.Generic;

namespace LorriLia
{
    // A named sound a toy zombie can play: a set of clips with their volume, a range of pitch and the
    // level it is heard at.
    internal sealed class ToySoundScript
    {
        internal readonly string Name;
        internal readonly string[] Clips;
        internal readonly float Volume;
        /// <summary>
        /// Pitch bounds as given; only tz.bearstep, at 75 to 85, and tz.pulpstep, at 95 to 105,
        /// have bounds that differ.
        /// </summary>
        internal readonly int PitchMin;
        internal readonly int PitchMax;
        internal readonly int Level;

        /// <summary>
        /// Arrays are stored as passed, not copied, so the clip list is the caller's own array.
        /// </summary>
        internal ToySoundScript(string name, string[] clips, float volume, int pitchMin, int pitchMax,
            int level = ToySoundScripts.DefaultLevel)
        {
            Name = name;
            Clips = clips;
            Volume = volume;
            PitchMin = pitchMin;
            PitchMax = pitchMax;
            Level = level;
        }
    }

    internal static class ToySoundScripts
    {
        // Nearly every sound is kept to the default level; a few are loud.
        internal const int DefaultLevel = 75;
        internal const int LoudLevel = 100;

        /// <summary>
        /// Shared with the table below, so callers can name these two scripts without repeating the
        /// string.
        /// </summary>
        internal const string AttackHit = "tz.attackhit";
        internal const string AttackSwing = "tz.attackswing";

        internal static IReadOnlyList<ToySoundScript> All => Scripts;

        /// <summary>
        /// A null name returns false before the dictionary lookup, which would otherwise throw.
        /// </summary>
        internal static bool TryGet(string name, out ToySoundScript script)
        {
            script = null;
            return name != null && ByName.TryGetValue(name, out script);
        }

        /// <summary>
        /// A name missing from the table, such as "tz.missing", gives 75.
        /// </summary>
        internal static int LevelOf(string name)
            => TryGet(name, out var script) ? script.Level : DefaultLevel;

        /// <summary>
        /// Volume 1 and one value as both pitch bounds, so the pitch does not vary.
        /// </summary>
        private static ToySoundScript One(string name, int pitch, params string[] clips)
            => new(name, clips, 1f, pitch, pitch, DefaultLevel);

        private static Dictionary<string, ToySoundScript> Index(ToySoundScript[] scripts)
        {
            // Case-insensitive, so "TZ.Breath" finds tz.breath. Add throws on a repeated name,
            // including one that differs only in case, and it runs while the type initialises, so
            // every name in the table must be unique ignoring case.
            var index = new Dictionary<string, ToySoundScript>(scripts.Length, System.StringComparer.OrdinalIgnoreCase);
            foreach (var script in scripts)
                index.Add(script.Name, script);
            return index;
        }

        /// <summary>
        /// Several entries reuse one clip at different pitches, such as tz_breath at 50, 90, 100,
        /// 120 and 200.
        /// </summary>
        private static readonly ToySoundScript[] Scripts =
        {
            One("tz.breath", 100, "tz_breath"),
            new("tz.monoscream", new[] { "wav_mono_scream" }, 1f, 100, 100, LoudLevel),
            One("tz.mikescream", 100, "wav_mikethecat_scream"),
            One("tz.plushneebreath", 200, "tz_breath"),
            One("tz.plushneewhisper", 200, "tz_whisper"),
            One("tz.plushneestalk", 170, "wav_stalk_scare"),
            One("tz.plushneejumpscare", 150, "tz_jumpscare"),
            One("tz.spiderbreath", 120, "tz_breath"),
            One("tz.spiderdash", 140, "wav_lionmion_wakeup"),
            One("tz.spiderwhisper", 140, "tz_whisper"),
            One("tz.spiderjumpscare", 120, "tz_jumpscare"),
            One("tz.moscidash", 150, "wav_mosci_dash"),
            One("tz.moscistun", 200, "wav_lionmion_wakeup"),
            One("tz.frogbreath", 90, "tz_breath"),
            One("tz.frogeyebreath", 90, "wav_frogeye_breath"),
            One("tz.frogeyewarn", 90, "wav_frogeye_warn"),
            One("tz.frogwhisper", 90, "tz_whisper"),
            One("tz.frogstalk", 90, "wav_stalk_scare"),
            One("tz.frogjumpscare", 90, "tz_jumpscare"),
            One("tz.mannequinbreath", 50, "tz_breath"),
            One("tz.mannequinpuppet", 100, "wav_puppetappears"),
            One("tz.mannequinwhisper", 90, "tz_mannequin_titere_respiracion"),
            One("tz.mannequinjumpscare", 90, "tz_jumpscare"),
            One("tz.pulpbreath", 50, "tz_breath"),
            One("tz.minipulpbreath", 100, "wav_frogeye_breath"),
            One("tz.minipulphurt", 200, "pulp_01", "pulp_02", "pulp_03"),
            One("tz.pulpwhisper", 80, "tz_whisper"),
            One("tz.pulpjumpscare", 80, "tz_jumpscare"),
            One("tz.snakeplushbreath", 50, "tz_breath"),
            One("tz.snakeplushjumpscare", 105, "tz_jumpscare"),
            One("tz.snakeplushpreimpulse", 100, "wav_tz_snakeplush_preimpulse"),
            One("tz.snakeplushprelaunch", 100, "wav_tz_snakeplush_launch"),
            One("tz.snakeplushdash", 100, "tz_snakeplush_scream"),
            One("tz.toplushbreath", 100, "tz_breath"),
            One("tz.toplushwhisper", 100, "tz_whisper"),
            One("tz.toplushstalk", 100, "wav_stalk_scare"),
            One("tz.toplushjumpscare", 150, "tz_jumpscare"),
            One("tz.mikestun", 70, "tz_toplush_stun"),
            One("tz.mousemasksearch", 100, "wav_mousemask_search"),
            One("tz.lionmionwakeup", 100, "wav_lionmion_wakeup"),
            One("tz.lionmionsleep", 100, "wav_lionmion_sleep"),
            One("tz.toplushscream", 100, "tz_toplush_stun"),
            One("tz.bobigostalk", 70, "wav_stalk_scare"),
            One("tz.bearbreath", 120, "tz_breath"),
            One("tz.bearwhisper", 160, "tz_whisper"),
            One("tz.bearstalk", 120, "wav_stalk_scare"),
            One("tz.bearjumpscare", 90, "tz_jumpscare"),

            One(AttackHit, 100, "attack_hit1", "attack_hit2", "attack_hit3", "attack_hit4", "attack_hit5"),
            One(AttackSwing, 100, "attack_swing1", "attack_swing2", "attack_swing3", "attack_swing4", "attack_swing5"),

            new("tz.bearstep", new[] { "carpet_1", "carpet_2", "carpet_3", "carpet_4", "carpet_5", "carpet_6" },
                1f, 75, 85, LoudLevel),
            new("tz.step", new[] { "carpet_1", "carpet_2", "carpet_3", "carpet_4", "carpet_5", "carpet_6" },
                1f, 100, 100, 75),
            new("tz.pulpstep", new[] { "pulp_01", "pulp_02", "pulp_03" }, 1f, 95, 105, LoudLevel),
        };

        /// <summary>
        /// Static fields initialise in textual order, so this must stay after Scripts; placed above
        /// it, Index would receive null.
        /// </summary>
        private static readonly Dictionary<string, ToySoundScript> ByName = Index(Scripts);
    }
}
