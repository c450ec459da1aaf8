/*
 * Loads the monster's sound clips from an asset bundle into static slots that the rest of the hunt
 * reads. Load has to run before any slot is read. Each clip is looked up as Folder + name +
 * ".wav". A clip that is not found stays null and only logs a warning.
 */
using UnityEngine;

namespace SydeRio;

internal static class HuntAudio
{
    private const string Folder = "assets/zenririx/locust/audio/";
    private const int StepCount = 4;

    internal static AudioClip Kill { get; private set; }
    internal static AudioClip IdleLoop { get; private set; }
    internal static AudioClip Emerge { get; private set; }

    // Player steps, four takes.
    internal static readonly AudioClip[] Steps = new AudioClip[StepCount];
    // Index 0 holds the first line.
    internal static readonly AudioClip[] Speech = new AudioClip[HuntSpeech.LineCount];

    internal static void Load(AssetBundle bundle)
    {
        // Clip names count from 1, so Steps[0] comes from "locust_body_step1". In the same way,
        // speech line n from HuntSpeech.Tick sits at Speech[n - 1].
        for (var i = 0; i < Steps.Length; i++) Steps[i] = LoadClip(bundle, "locust_body_step" + (i + 1));
        for (var i = 0; i < Speech.Length; i++) Speech[i] = LoadClip(bundle, "locust_speech" + (i + 1));
        Kill = LoadClip(bundle, "locust_killsfx");
        IdleLoop = LoadClip(bundle, "locust_idleloop");
        Emerge = LoadClip(bundle, "locust_emerge");
    }

    // A missing clip is not fatal: the hunt plays without it.
    private static AudioClip LoadClip(AssetBundle bundle, string name)
    {
        var file = Folder + name + ".wav";
        var clip = bundle.LoadAsset<AudioClip>(file);
        // On a miss the slot is left null, so anything that reads it must allow for null.
        if (clip == null) Plugin.Log.LogWarning("[Locust] syderio.bundle has no " + file + "; the hunt plays without it.");
        return clip;
    }
}
