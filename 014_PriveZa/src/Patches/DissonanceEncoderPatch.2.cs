/*
 * Installs a Harmony prefix on a Dissonance encoder method found at runtime, so outgoing
 * microphone samples pass through PossessedVoiceSender.Process before they are encoded. The
 * resolver receives FindType to look up types by name. If the resolver finds nothing or any step
 * throws, a warning is logged, false is returned and listeners fall back to their own effect. On
 * success HookInstalled is set and the sender is prewarmed.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ObnoTec.Shared;
using PriveZa.AI.Voice;

namespace PriveZa.Patches
{
    // Resolves Dissonance's sender-side encoder hook at runtime and patches it so the possessed
    // player's outgoing voice can be processed before encoding.
    internal static class DissonanceEncoderPatch
    {
        internal static bool TryInstall(Harmony harmony)
        {
            try
            {
                var hook = PriveZa.AI.Voice.DissonanceEncoderHook.Resolve(FindType, out var reason);
                if (hook == null)
                {
                    Plugin.Log.LogWarning("[Passenger] Possessed voice sender hook not installed: " + reason
                                          + ". Listeners apply the listener-side effect instead.");
                    return false;
                }

                // Prefix is found by name with NonPublic | Static. These flags must match its
                // private static declaration, or GetMethod returns null.
                harmony.Patch(
                    hook,
                    prefix: new HarmonyMethod(
                        typeof(DissonanceEncoderPatch).GetMethod(nameof(Prefix),
                            BindingFlags.NonPublic | BindingFlags.Static)));
                // HookInstalled is set only after Patch returns, so an exception inside Patch
                // leaves it false through the catch.
                PossessedVoiceSender.HookInstalled = true;
                PossessedVoiceSender.Prewarm();
            }
            catch (Exception e)
            {
                PossessedVoiceSender.HookInstalled = false;
                Plugin.Log.LogWarning("[Passenger] Possessed voice sender hook not installed: " + e.GetType().Name
                                      + ": " + e.Message + ". Listeners apply the listener-side effect instead.");
                return false;
            }

            Plugin.Log.LogInfo("[Passenger] Possessed voice sender hook installed on Dissonance.Audio.Capture.EncoderPipeline.ReceiveMicrophoneData.");
            return true;
        }

        // Qualified type name ("Namespace.Type, Assembly") wins via Type.GetType; a bare one is
        // searched across the loaded assemblies.
        private static Type FindType(string name)
        {
            if (name.IndexOf(',') >= 0) return Type.GetType(name, throwOnError: false);

            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                try
                {
                    Type t = loaded[i].GetType(name, throwOnError: false);
                    if (t != null) return t;
                }
                catch (Exception)
                {
                    // Dynamic/unloadable assembly: keep scanning the rest.
                }
            }
            return null;
        }

        /// <summary>
        /// The samples segment is passed by ref, so Process may replace the segment the encoder
        /// continues with.
        /// </summary>
        private static void Prefix(ref System.ArraySegment<float> inputSamples)
        {
            PossessedVoiceSender.Process(ref inputSamples);
        }
    }
}
