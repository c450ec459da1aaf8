/*
 * Loads loose passenger cue clips from a folder into fifteen pools, indexed by the cue's byte
 * value. Load lists the accepted audio files and parses each one into a cue and a 1-based take
 * number. It loads each take once into a 32-slot array, then compacts those arrays into the pools
 * and logs a summary. Pool returns empty arrays until Load finishes. RecordBundleCoverage must run
 * before Load's summary loop for bundle coverage to show in the summary and suppress missing
 * warnings.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using PriveZa.AI;

namespace PriveZa;

internal static class PassengerLooseCues
{
    /// <summary>
    /// Each entry is replaced by a new array rather than modified, so a caller holding an earlier
    /// array keeps it unchanged.
    /// </summary>
    private static readonly AudioClip[][] Pools = CreateEmptyPools();
    private static readonly bool[] BundleCovered = new bool[15];
    private static readonly AI.PassengerCueWarnOnce WarnOnce = new();

    internal static AudioClip[] Pool(AI.PassengerCue cue)
        => Pools[(byte)cue];

    internal static void RecordBundleCoverage(AI.PassengerCue cue, bool covered)
        => BundleCovered[(byte)cue] = covered;

    internal static IEnumerator Load(string audioDir)
    {
        // Waits one frame before touching the disk.
        yield return null;
        var fileNames = ListFileNames(audioDir);
        var found = new int[15];
        PassengerCueTable.CountTakes(fileNames, found);
        var takes = new AudioClip[15][];
        for (var i = 0; i < fileNames.Length; i++)
        {
            if (!PassengerCueTable.TryParseTakeFile(fileNames[i], out var cue, out var take))
                continue;
            // Slot k holds take k+1. A file is loaded only while its slot is still empty, so for a
            // duplicate take the first clip that loaded non-null is kept.
            var slots = takes[(byte)cue] ??= new AudioClip[32];
            if (slots[take - 1] != null)
                continue;
            AudioClip loaded = null;
            yield return Plugin.LoadLooseClip(Path.Combine(audioDir, fileNames[i]),
                clip => loaded = clip);
            slots[take - 1] = loaded;
        }

        var summary = new StringBuilder("[PoltergeistAudio] Loose cue pools:");
        for (var i = 0; i < 15; i++)
        {
            var cue = (AI.PassengerCue)(byte)i;
            var ordered = InTakeOrder(takes[i]);
            Pools[i] = ordered;
            summary.Append(i == 0 ? " " : ", ").Append(cue).Append(' ').Append(ordered.Length);
            // A count such as 3/4 means four take files were counted for the cue but only three
            // clips reached its pool, for example because of duplicates or failed loads.
            if (ordered.Length != found[i])
                summary.Append('/').Append(found[i]);
            if (BundleCovered[i])
                summary.Append(" (bundle)");
            if (PassengerCueTable.NeedsMissingWarning(ordered.Length, BundleCovered[i])
                && WarnOnce.ShouldWarn(cue))
                Plugin.Log.LogWarning("[PoltergeistAudio] " + PassengerCueTable.MissingWarning(cue));
        }
        Plugin.Log.LogInfo(summary.Append('.').ToString());
    }

    private static string[] ListFileNames(string audioDir)
    {
        // A missing directory or empty path yields no files rather than an exception.
        if (string.IsNullOrEmpty(audioDir) || !Directory.Exists(audioDir))
            return Array.Empty<string>();
        try
        {
            var paths = Directory.GetFiles(audioDir);
            var names = new System.Collections.Generic.List<string>(paths.Length);
            foreach (var path in paths)
            {
                var name = Path.GetFileName(path);
                if (PassengerCueTable.AcceptedExtensionLength(name) > 0)
                    names.Add(name);
            }
            return names.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Plugin.Log.LogWarning("[PoltergeistAudio] Could not list " + audioDir + ": " + ex.Message);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Drops empty slots while keeping take order, so slots [A, null, C] become [A, C]. A null or
    /// all-empty array gives an empty array.
    /// </summary>
    private static AudioClip[] InTakeOrder(AudioClip[] slots)
    {
        var present = 0;
        if (slots != null)
            foreach (var clip in slots)
                if (clip != null)
                    present++;
        if (present == 0)
            return Array.Empty<AudioClip>();
        var result = new AudioClip[present];
        var n = 0;
        // Take order, not file order.
        for (var k = 0; k < slots.Length; k++)
            if (slots[k] != null)
                result[n++] = slots[k];
        return result;
    }

    private static AudioClip[][] CreateEmptyPools()
    {
        var pools = new AudioClip[15][];
        for (var i = 0; i < pools.Length; i++)
            pools[i] = Array.Empty<AudioClip>();
        return pools;
    }
}
