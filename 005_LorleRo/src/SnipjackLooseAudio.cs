/*
 * Loads optional rush-step WAVs from assets/Snipjack under the plugin directory. The unnumbered
 * rush_step.wav comes first, followed by numbered variants up to the first missing number. Each
 * file is fetched through UnityWebRequest and the calling thread blocks until it finishes or 5 s
 * pass. A file that fails or times out is logged and skipped, so the returned array can be shorter
 * than the list of names found, and it is empty when no file exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace LorleRo;

/// <summary>
/// Optional loose audio for Snipjack: rush step WAV files loaded synchronously from the
/// plugin's assets/Snipjack folder.
/// </summary>
internal static class SnipjackLooseAudio
{
    internal const string FolderName = "Snipjack";

    // Rush step loose slot: rush_step.wav, then rush_step_1.wav, rush_step_2.wav, ...
    // in assets/Snipjack.
    internal const string RushStepStem = "rush_step";

    private const float LoadTimeoutSeconds = 5f;

    /// <summary>
    /// This shared empty array is returned when no files are found, so callers never receive null.
    /// </summary>
    private static readonly AudioClip[] NoClips = new AudioClip[0];

    internal static AudioClip[] LoadRushSteps(string pluginDirectory)
    {
        // A null plugin directory becomes an empty string, so the lookup falls back to a path
        // relative to the working directory.
        string directory = Path.Combine(pluginDirectory ?? string.Empty, "assets", FolderName);
        // The numbered search stops at the first gap. With rush_step_1 and rush_step_3 present but
        // no rush_step_2, only rush_step_1 and any unnumbered file are loaded.
        List<string> names = SnipjackFootstepEvents.LooseVariantFileNames(RushStepStem, name => File.Exists(Path.Combine(directory, name)));
        if (names.Count == 0)
        {
            return NoClips;
        }

        List<AudioClip> clips = new List<AudioClip>(names.Count);
        for (int index = 0; index < names.Count; index++)
        {
            AudioClip clip = LoadClip(directory, names[index]);
            if (clip != null)
            {
                clips.Add(clip);
            }
        }

        return clips.ToArray();
    }

    private static AudioClip LoadClip(string directory, string fileName)
    {
        string path = Path.Combine(directory, fileName);
        try
        {
            // Backslashes are swapped for forward slashes to form a file URI that UnityWebRequest
            // can open.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.WAV))
            {
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                Stopwatch stopwatch = Stopwatch.StartNew();
                // This is a blocking poll that sleeps 1 ms per check, so the caller's thread
                // stalls for up to LoadTimeoutSeconds per file.
                while (!operation.isDone)
                {
                    if (stopwatch.Elapsed.TotalSeconds > LoadTimeoutSeconds)
                    {
                        request.Abort();
                        Plugin.Log?.LogWarning($"[ScissorsCreature] Timed out loading loose audio {path}.");
                        return null;
                    }

                    Thread.Sleep(1);
                }

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log?.LogWarning($"[ScissorsCreature] Failed to load loose audio {path}: {request.error}");
                    return null;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip != null)
                {
                    // The clip is named after the file without its extension, for example
                    // "rush_step_1".
                    clip.name = Path.GetFileNameWithoutExtension(fileName);
                }

                return clip;
            }
        }
        catch (Exception exception)
        {
            // Any exception is logged as a warning and the file is skipped, so one bad file does
            // not stop the rest from loading.
            Plugin.Log?.LogWarning($"[ScissorsCreature] Loose audio {path} failed: {exception.Message}");
            return null;
        }
    }
}
