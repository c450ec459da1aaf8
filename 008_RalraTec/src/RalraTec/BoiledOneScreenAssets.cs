/*
 * Loads the horn, five whisper lines, two screams and three sets of twenty scare frames from the
 * mod's asset bundle, once per process, into static fields that BoiledOneScreen reads by index.
 * EnsureLoaded can be called every frame. Any missing asset is logged and left null, and the
 * screen checks for null before using it.
 */
using UnityEngine;

namespace RalraTec;

/// Everything the screen visuals draw with, loaded from the mod bundle by exact path.
internal static class BoiledOneScreenAssets
{
    private const string AudioDir = "Assets/ZENRIRIX/BoiledOne/Audio/";
    private const string ScareDir = "Assets/ZENRIRIX/BoiledOne/Scare/";

    private static readonly string[] ScareSetNames = { "screenvis", "screenvis2", "screenvis3" };
    private static readonly string[] ScreamNames = { "scream", "scream2" };

    internal static readonly AudioClip?[] WhisperLines = new AudioClip?[5];
    internal static readonly AudioClip?[] Screams = new AudioClip?[2];
    internal static readonly Texture2D?[,] ScareFrames = new Texture2D?[3, 20];

    internal static AudioClip? Horn { get; private set; }

    private static bool _loaded;

    internal static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }
        // Set before loading, so assets that failed to load are not looked up again.
        _loaded = true;

        Horn = Load<AudioClip>("Assets/ZENRIRIX/BoiledOne/Audio/warning voice.wav");
        for (int i = 0; i < WhisperLines.Length; i++)
        {
            WhisperLines[i] = Load<AudioClip>("Assets/ZENRIRIX/BoiledOne/Audio/speak" + (i + 1) + ".wav");
        }
        for (int i = 0; i < Screams.Length; i++)
        {
            Screams[i] = Load<AudioClip>(AudioDir + ScreamNames[i] + ".wav");
        }
        for (int set = 0; set < ScareFrames.GetLength(0); set++)
        {
            for (int frame = 0; frame < ScareFrames.GetLength(1); frame++)
            {
                // File names count from 1, so frame index 0 loads 1.png.
                ScareFrames[set, frame] = Load<Texture2D>(ScareDir + ScareSetNames[set] + "/" + (frame + 1) + ".png");
            }
        }
    }

    private static T? Load<T>(string path) where T : Object
    {
        // Without a loaded bundle, every asset comes back null and is logged as missing.
        var result = Plugin.ModAssets != null ? Plugin.ModAssets.LoadAsset<T>(path) : default;
        if (result == null)
        {
            Plugin.Log.LogError("ralratec.bundle has no " + typeof(T).Name + " at " + path + "; the screen effect that uses it is skipped.");
        }
        return result;
    }
}
