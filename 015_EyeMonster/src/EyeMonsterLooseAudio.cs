/*
 * Load fills one clip array per sound family, indexed by the family's integer value, by probing
 * numbered files in the sfx folder, and Pool is the read side that hands those arrays out without
 * ever returning null. LoadFamily walks file numbers upward and passes each existing path to
 * LoadClip. LoadClip blocks the calling thread, polling a Unity web request until it finishes or
 * times out. Every failure path in LoadClip returns null, so LoadFamily skips that file and keeps
 * going. A static flag makes every call after the first return at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace EyeMonster
{
    /// <summary>
    /// Loads the monster's loose voice and movement clips from assets/EyeMonster/sfx once at
    /// startup and hands out a pool per family. Loading is synchronous on purpose: a clip that is
    /// not ready the instant its animation fires can only be heard late, and late lands on a
    /// quieter repetition. A file that fails to load or decode logs one warning and is skipped on
    /// its own; one bad file never costs the family it was bundled in.
    /// </summary>
    internal static class EyeMonsterLooseAudio
    {
        private const float LoadTimeoutSeconds = 5f;
        private static readonly AudioClip[] NoClips = System.Array.Empty<AudioClip>();
        private static readonly AudioClip[][] Pools = new AudioClip[EyeSoundFamilies.Count][];

        private static bool _loaded;

        public static void Load(string pluginDirectory)
        {
            if (_loaded)
            {
                return;
            }
            // The flag is set before any file is touched, so every later call returns immediately,
            // whatever this one manages to load.
            _loaded = true;
            string directory = Path.Combine(pluginDirectory, "assets", "EyeMonster", "sfx");
            for (int i = 0; i < Pools.Length; i++)
            {
                Pools[i] = LoadFamily(directory, (EyeSoundFamily)i);
            }
            Plugin.Log?.LogInfo("[EyeMonster] Loose sound families: "
                + "eye_mad " + Pool(EyeSoundFamily.Mad).Length + ", "
                + "eye_lightscare " + Pool(EyeSoundFamily.LightScare).Length + ", "
                + "eye_attack " + Pool(EyeSoundFamily.Attack).Length + ", "
                + "eye_move " + Pool(EyeSoundFamily.Move).Length + ", "
                + "eye_aggro " + Pool(EyeSoundFamily.Aggro).Length + ", "
                + "eye_death " + Pool(EyeSoundFamily.Death).Length + ".");
        }

        public static AudioClip[] Pool(EyeSoundFamily family)
        {
            int index = (int)family;
            // Before Load has run, or for a value outside the family range, this returns the
            // shared empty array, so callers can read Length without a null check.
            return index >= 0 && index < Pools.Length ? (Pools[index] ?? NoClips) : NoClips;
        }

        private static AudioClip[] LoadFamily(string directory, EyeSoundFamily family)
        {
            List<AudioClip> clips = null;
            // Numbering must be contiguous from 1 because the first missing number ends the scan:
            // with files 1, 2 and 4 present, only 1 and 2 are loaded. A file that exists but fails
            // to load is skipped without ending the scan.
            for (int number = 1; number <= EyeSoundFamilies.MaxFilesPerFamily; number++)
            {
                string fileName = EyeSoundFamilies.FileName(family, number);
                string path = Path.Combine(directory, fileName);
                if (!File.Exists(path))
                {
                    // Only a missing first file is reported; a gap after that ends the family
                    // quietly.
                    if (number == 1)
                    {
                        string fallback = family == EyeSoundFamily.Aggro
                            ? "using the bundled eyemonster_vocal clips"
                            : family == EyeSoundFamily.Move
                                ? "using the bundled eyemonster_step clips"
                                : "it stays silent";
                        Plugin.Log?.LogWarning("[EyeMonster] Sound family '" + EyeSoundFamilies.Stem(family) +
                            "' has no file in assets/EyeMonster/sfx (expected " + fileName + "); " + fallback + ".");
                    }
                    break;
                }
                AudioClip clip = LoadClip(path);
                if (clip != null)
                {
                    if (clips == null)
                    {
                        clips = new List<AudioClip>();
                    }
                    clips.Add(clip);
                }
            }
            // A family with no usable clip gets the shared empty array rather than a new
            // zero-length one.
            return clips == null ? NoClips : clips.ToArray();
        }

        private static AudioClip LoadClip(string path)
        {
            try
            {
                // Backslashes become forward slashes so that a Windows path forms a valid file
                // URI.
                string uri = "file:///" + path.Replace('\\', '/');
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.WAV))
                {
                    UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                    Stopwatch watch = Stopwatch.StartNew();
                    // The request is polled with a 1 ms sleep, which holds the caller until it
                    // completes. Past LoadTimeoutSeconds (5 s) the request is aborted and the file
                    // counts as failed.
                    while (!operation.isDone)
                    {
                        if (watch.Elapsed.TotalSeconds > LoadTimeoutSeconds)
                        {
                            request.Abort();
                            Plugin.Log?.LogWarning("[EyeMonster] Timed out loading loose audio " + path + ".");
                            return null;
                        }
                        Thread.Sleep(1);
                    }
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Plugin.Log?.LogWarning("[EyeMonster] Failed to load loose audio " + path + ": " + request.error);
                        return null;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip == null)
                    {
                        Plugin.Log?.LogWarning("[EyeMonster] Failed to decode loose audio " + path + ": no AudioClip was returned.");
                        return null;
                    }
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    return clip;
                }
            }
            catch (Exception exception)
            {
                // Any exception, whether from building the request or from reading its result,
                // ends up here, so one file cannot stop the remaining numbers or families from
                // loading.
                Plugin.Log?.LogWarning("[EyeMonster] Loose audio " + path + " failed: " + exception.Message);
                return null;
            }
        }
    }
}
