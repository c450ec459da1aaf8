using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using PriveZa.AI;
using PriveZa.AI.Voice;

namespace PriveZa.Patches;

/// <summary>
///     Hooks Dissonance's encoder pipeline so the possessed voice sender can process the
///     recorded microphone samples before they are encoded and sent. When the hook cannot
///     be installed, listeners apply the listener-side effect instead.
/// </summary>
internal static class DissonanceEncoderPatch
{
    /// <summary>
    /// Returns true only once the prefix is patched in and the sender is flagged and prewarmed.
    /// Every failure is logged and returns false.
    /// </summary>
    internal static bool TryInstall(Harmony harmony)
    {
        try
        {
            var target = DissonanceEncoderHook.Resolve(FindType, out var failure);
            if (target == null)
            {
                Plugin.Log.LogWarning(
                    "[Passenger] Possessed voice sender hook not installed: " + failure
                    + ". Listeners apply the listener-side effect instead.");
                return false;
            }

            // HookInstalled is set only after Patch succeeds, so a throwing patch never marks the
            // sender as installed.
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(DissonanceEncoderPatch), nameof(Prefix)));
            PossessedVoiceSender.HookInstalled = true;

            // Only prewarm once the hook exists.
            PossessedVoiceSender.Prewarm();
        }
        catch (Exception e)
        {
            // Cleared here because Prewarm may throw after the flag was already set.
            PossessedVoiceSender.HookInstalled = false;
            Plugin.Log.LogWarning(
                "[Passenger] Possessed voice sender hook not installed: "
                + e.GetType().Name + ": " + e.Message
                + ". Listeners apply the listener-side effect instead.");
            return false;
        }

        Plugin.Log.LogInfo("[Passenger] Possessed voice sender hook installed on "
                           + "Dissonance.Audio.Capture.EncoderPipeline.ReceiveMicrophoneData.");
        return true;
    }

    private static Type FindType(string name)
    {
        // An assembly-qualified name is resolved directly. A bare name is searched in every loaded
        // assembly, and the first match wins.
        if (name.IndexOf(',') >= 0) return Type.GetType(name, false);

        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (var i = 0; i < assemblies.Length; i++)
        {
            try
            {
                var found = assemblies[i].GetType(name, false);
                if (found != null) return found;
            }
            catch (Exception)
            {
                // An assembly that cannot be searched is skipped.
            }
        }
        return null;
    }

    // The sender may replace the samples; Harmony writes the final value back to the caller.
    private static void Prefix(ref ArraySegment<float> inputSamples)
    {
        PossessedVoiceSender.Process(ref inputSamples);
    }
}
