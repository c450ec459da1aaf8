using System;
using System.IO;
using UnityEngine;

namespace BrataVex;

/// <summary>
/// The robot's sounds: the cue and event tables, which ship as data files beside the plug-in,
/// and the wave files they name, from the bundle. The clip events also hold the catch
/// timelines, compiled here.
/// </summary>
internal static class Type05AudioAssets
{
    internal const string CuesFileName = "type05_cues.json";
    internal const string EventsFileName = "type05_events.json";

    internal static Type05CueCatalogue Catalogue { get; private set; }

    /// <summary>Indexed by the catalogue's file number; a wave missing from the bundle is null.</summary>
    internal static AudioClip[] Clips { get; private set; } = Array.Empty<AudioClip>();

    internal static void Load(AssetBundle bundle)
    {
        string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;
        Type05RawTables tables;
        try
        {
            tables = Type05CueTables.Read(File.ReadAllText(Path.Combine(folder, CuesFileName)), File.ReadAllText(Path.Combine(folder, EventsFileName)));
            Catalogue = new Type05CueCatalogue(tables);
        }
        catch (Exception e) when (e is Type05CueDataException or IOException)
        {
            Plugin.Log.LogError($"[ZENRIRIX Type-05] audio tables not loaded, the robot is silent and cannot catch: {e.Message}");
            return;
        }

        Clips = new AudioClip[Catalogue.FileCount];
        int missing = 0;
        for (int file = 0; file < Clips.Length; file++)
        {
            Clips[file] = bundle.LoadAsset<AudioClip>(Catalogue.FileName(file));
            if (Clips[file] == null) missing++;
        }
        if (missing > 0) Plugin.Log.LogWarning($"[ZENRIRIX Type-05] {Plugin.BundleFilename}: {missing} of {Clips.Length} cue waves missing; those leaves play silence.");

        Plugin.CatchTimelines = Type05CatchTimeline.Compile(tables, out string error);
        if (Plugin.CatchTimelines == null) Plugin.Log.LogError($"[ZENRIRIX Type-05] catch timelines not compiled, every catch is refused: {error}");
        Plugin.Log.LogInfo($"[Type05] audio tables: {Catalogue.Count} cues, {Clips.Length} waves, catch timelines {(Plugin.CatchTimelines != null ? "ready" : "missing")}");
    }
}
