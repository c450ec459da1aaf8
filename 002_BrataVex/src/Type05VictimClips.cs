namespace BrataVex;

using System;
using UnityEngine;

/// <summary>
/// The victim body's four clips, loaded from the bundle and checked against the lengths
/// the victim plan times them by.
/// </summary>
static class Type05VictimClips
{
    private const string ClipDir = "assets/zenririx/type05/victim/";

    internal const int Count = 4;

    /// <summary>
    /// Slot zero is never filled, so a clip's enum value indexes its slot directly, one past Count.
    /// </summary>
    private static readonly AnimationClip[] Clips = new AnimationClip[Count + 1];

    /// <summary>
    /// Whether every clip loaded against its pin.
    /// </summary>
    internal static bool Ready { get; private set; }

    /// <summary>
    /// Loads every clip against its pin. A clip that misses its pin keeps its slot
    /// unfilled, and the victim clips are not ready this session.
    /// </summary>
    internal static void Load(AssetBundle bundle)
    {
        // The non-short-circuit & runs every load, so each clip that misses its pin is logged, not
        // just the first.
        Ready = Load(bundle, Type05VictimClip.GrabStart, "grab_start_01", Type05VictimPlan.GrabStartSeconds)
              & Load(bundle, Type05VictimClip.GrabStartLow, "grab_start_01_low", Type05VictimPlan.GrabStartSeconds)
              & Load(bundle, Type05VictimClip.Kill, "t5_kill_01", Type05VictimPlan.KillSeconds)
              & Load(bundle, Type05VictimClip.GrabEnd, "grab_end_01", Type05VictimPlan.FlightSeconds);
    }

    /// <summary>
    /// Returns null for a slot whose clip failed to load.
    /// </summary>
    internal static AnimationClip Get(Type05VictimClip clip) => Clips[(int)clip];

    private static bool Load(AssetBundle bundle, Type05VictimClip slot, string name, float seconds)
    {
        var clip = bundle.LoadAsset<AnimationClip>(ClipDir + name + ".anim");
        var reason = clip == null ? "the bundle has no such clip"
            : clip.legacy ? "the clip is legacy"
            : !(clip.frameRate > 0f) ? "the clip has no frame rate"
            : Math.Abs(clip.length - seconds) > 0.5f / clip.frameRate ? FormattableString.Invariant(
                $"the clip lasts {clip.length:F4} s, not {seconds:F4} s within half a frame")
            : null;
        if (reason != null)
        {
            // Any one clip missing or off its length keeps the whole set from being ready.
            Plugin.Log.LogError($"[Type05] victim clip {name} not loaded, the victim body "
                + "plays no clip this session: " + reason);
            return false;
        }
        Clips[(int)slot] = clip;
        return true;
    }
}
