/*
 * Loads the Crestfowl's audio clips from an asset bundle into static slots and hands them out for
 * playback. Load runs a Loader over each named set, which tallies found and missing clips and logs
 * one summary at the end. Until Load runs, or for any set with no clips found, the array slots
 * hold a shared empty array and the single-clip slots hold null. StepClips and SurfaceFromTag map
 * a ground tag to a footstep set, and PickRandom draws from any set while avoiding an immediate
 * repeat.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace SelroDor;

/// <summary>
/// The Crestfowl's sounds: footsteps per surface, wing noises, the air loops, and the voice,
/// loaded from selrodor.bundle by clip name.
///
/// If a clip is absent, that sound is silent.
/// </summary>
internal static class CrestfowlSounds
{
    /// <summary>
    /// Shared empty result, so callers can check Length on any set without a null check.
    /// </summary>
    private static readonly AudioClip[] NoClips = new AudioClip[0];

    internal static AudioClip[] StepGrass { get; private set; } = NoClips;
    internal static AudioClip[] StepDirt { get; private set; } = NoClips;
    internal static AudioClip[] StepHard { get; private set; } = NoClips;
    internal static AudioClip[] StepSnow { get; private set; } = NoClips;
    internal static AudioClip[] FeatherRustle { get; private set; } = NoClips;
    internal static AudioClip[] WingFlap { get; private set; } = NoClips;
    /// <summary>
    /// Single-clip slots are null rather than empty when their clip is absent.
    /// </summary>
    internal static AudioClip GlideLoop { get; private set; }

    internal static AudioClip[] Land { get; private set; } = NoClips;
    internal static AudioClip[] Peck { get; private set; } = NoClips;
    internal static AudioClip[] ThreatScream { get; private set; } = NoClips;
    internal static AudioClip[] Hiss { get; private set; } = NoClips;
    internal static AudioClip[] Attack { get; private set; } = NoClips;
    internal static AudioClip[] CalmTrill { get; private set; } = NoClips;
    internal static AudioClip[] Quirk { get; private set; } = NoClips;
    internal static AudioClip[] Buck { get; private set; } = NoClips;
    internal static AudioClip[] Hurt { get; private set; } = NoClips;
    internal static AudioClip Stunned { get; private set; }
    internal static AudioClip Death { get; private set; }

    internal static AudioClip[] StepClips(CrestfowlSurface surface)
    {
        // Enum values not listed in the switch also get the dirt set.
        AudioClip[] clips;
        switch (surface)
        {
            case CrestfowlSurface.Grass: clips = StepGrass; break;
            case CrestfowlSurface.Hard:  clips = StepHard;  break;
            case CrestfowlSurface.Snow:  clips = StepSnow;  break;
            default:                     clips = StepDirt;  break;
        }
        // An absent surface falls back to dirt rather than going silent.
        return clips.Length > 0 ? clips : StepDirt;
    }

    /// <summary>
    /// Which footstep set a ground tag belongs to.
    /// </summary>
    internal static CrestfowlSurface SurfaceFromTag(string tag)
    {
        // A null tag matches no case and falls through to Dirt.
        switch (tag)
        {
            case "Grass":
            case "Tree":
                return CrestfowlSurface.Grass;
            case "Snow":
                return CrestfowlSurface.Snow;
            case "Tiles":
            case "Metal":
            case "Rock":
            case "Wood":
            case "Concrete":
            case "Aluminum":
            case "Untagged":
            case "Catwalk":
                // Untagged is the common case for bare steel and anything else left unmarked,
                // so an Untagged footfall counts as a hard surface.
                return CrestfowlSurface.Hard;
            // Any tag not listed here, including unknown ones, plays dirt footsteps.
            default:
                return CrestfowlSurface.Dirt;
        }
    }

    /// <summary>Draws a clip at random, never repeating the previous pick when there is a choice.</summary>
    internal static AudioClip PickRandom(AudioClip[] clips, ref AudioClip previous)
    {
        if (clips == null || clips.Length == 0)
        {
            // Leaves previous untouched, so the next call still avoids the last clip played.
            return null;
        }

        // The integer overload excludes the upper bound, giving an index from 0 to Length - 1.
        var pick = UnityEngine.Random.Range(0, clips.Length);
        if (clips.Length > 1 && clips[pick] == previous)
        {
            // Steps to the next slot, wrapping: with 3 clips, a repeat at index 2 becomes index 0.
            pick = (pick + 1) % clips.Length;
        }

        // Remembered through the ref argument for the next draw from the same set.
        previous = clips[pick];
        return previous;
    }

    /// <summary>
    /// Pulls every sound out of the bundle.
    /// </summary>
    internal static void Load(AssetBundle bundle, ManualLogSource log)
    {
        // One Loader for every set, so its counts cover the whole bundle for the summary.
        var loader = new Loader(bundle, log);

        StepGrass = loader.LoadSet("cf_step_grass_", 3);
        StepDirt = loader.LoadSet("cf_step_dirt_", 3);
        StepHard = loader.LoadSet("cf_step_hard_", 3);
        StepSnow = loader.LoadSet("cf_step_snow_", 3);
        FeatherRustle = loader.LoadSet("cf_feather_rustle_", 3);
        WingFlap = loader.LoadSet("cf_wing_flap_", 3);
        GlideLoop = First(loader.LoadSet("cf_glide_loop_", 1));

        Land = loader.LoadSet("cf_land_", 2);
        Peck = loader.LoadSet("cf_peck_", 2);
        ThreatScream = loader.LoadSet("cf_threat_scream_", 2);
        Hiss = loader.LoadSet("cf_hiss_", 2);
        Attack = loader.LoadSet("cf_attack_", 2);
        CalmTrill = loader.LoadSet("cf_calm_trill_", 2);
        Quirk = loader.LoadSet("cf_quirk_", 2);
        Buck = loader.LoadSet("cf_buck_", 1);
        Hurt = loader.LoadSet("cf_hurt_", 2);
        // Uses the second hurt clip when two loaded, otherwise the first, or null when none.
        Stunned = Hurt.Length > 1 ? Hurt[1] : First(Hurt);
        Death = First(loader.LoadSet("cf_death_", 1));

        loader.LogSummary();
    }

    private static AudioClip First(AudioClip[] clips) => clips.Length > 0 ? clips[0] : null;

    private sealed class Loader
    {
        private readonly AssetBundle _bundle;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Running totals across every LoadSet call, read only by LogSummary.
        /// </summary>
        private int _loaded;
        private int _missing;

        internal Loader(AssetBundle bundle, ManualLogSource log)
        {
            _bundle = bundle;
            _log = log;
        }

        internal AudioClip[] LoadSet(string set, int count)
        {
            var clips = new List<AudioClip>(count);
            // Clip numbers run from 1 to count inclusive.
            for (var i = 1; i <= count; i++)
            {
                var path = CrestfowlBundleNames.ClipPath(set, i);
                // With a null bundle every clip counts as missing and logs a warning.
                var clip = _bundle != null ? _bundle.LoadAsset<AudioClip>(path) : null;
                if (clip != null)
                {
                    _loaded++;
                    clips.Add(clip);
                    continue;
                }

                _missing++;
                // The null-conditional lets the loader run without a logger.
                _log?.LogWarning(
                    $"[Crestfowl] selrodor.bundle: no AudioClip at '{path}', so that sound is silent.");
            }

            // A partial set keeps only the clips found: 2 of 3 gives a two-element array and one
            // missing.
            return clips.Count > 0 ? clips.ToArray() : NoClips;
        }

        internal void LogSummary()
        {
            _log?.LogInfo(
                $"[Crestfowl] selrodor.bundle: {_loaded} sound clips loaded, {_missing} missing.");
        }
    }
}
