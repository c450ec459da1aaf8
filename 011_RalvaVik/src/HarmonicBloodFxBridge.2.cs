/*
 * Forwards creature-bleed effects to another BepInEx plugin, found by its GUID in the chainloader.
 * The plugin's static type and method are looked up by reflection, with no compile-time reference
 * to its assembly. The presence check and the lookup each run at most once, and their results stay
 * in static fields, so later calls only read those fields. Any exception from the reflected call
 * is caught and logged as a warning, so a failure there does not reach the caller.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RalvaVik
{
    /// <summary>
    /// Optional, reflection-based integration with the Blood pack.
    /// No Blood DLL reference; if the pack is absent every event is a cheap
    /// cached no-op.
    /// </summary>
    internal static class HarmonicBloodFxBridge
    {
        /// <summary>
        /// Used as the key into Chainloader.PluginInfos; it must match the other plugin's GUID
        /// exactly, or the bridge stays off.
        /// </summary>
        internal const string PluginGuid = "com.zenririx.bloodfx";
        private const string CreatureBloodTypeName =
            "ZENRIRIXCompany.Experience.BloodFX.BloodFXCreatureBlood";

        /// <summary>
        /// Nullable so "not checked yet" differs from false; once filled, the result is kept for
        /// the rest of the process.
        /// </summary>
        private static bool? _pluginPresent;
        /// <summary>
        /// Set before any lookup, so a failed resolution is not retried; later calls report success
        /// only by whether the method was found.
        /// </summary>
        private static bool _bridgeResolved;
        private static PropertyInfo _isAvailable;
        private static MethodInfo _playCreatureBleed;

        internal static void PlayCreatureBleed(
            int creatureKey,
            Vector3 point,
            Vector3 direction,
            Color tint,
            int contacts,
            float scale)
        {
            if (!BloodFxPluginPresent() || !ResolveBridge())
            {
                return;
            }

            try
            {
                // Only an explicit false stops the call; a missing property or a non-bool value
                // lets the bleed play.
                if (_isAvailable != null
                    && _isAvailable.GetValue(null) is bool available
                    && !available)
                {
                    return;
                }

                // Argument order and types must match the six-parameter signature requested in
                // ResolveBridge.
                _playCreatureBleed.Invoke(null, new object[]
                {
                    creatureKey, point, direction, tint, contacts, scale
                });
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that Invoke raises, so
                // the log shows the inner error.
                Plugin.Log?.LogWarning(
                    "[Harmonic] Optional BloodFX bridge failed: " + ex.GetBaseException().Message);
            }
        }

        private static bool BloodFxPluginPresent()
        {
            _pluginPresent ??= Chainloader.PluginInfos.ContainsKey(PluginGuid);
            return _pluginPresent.Value;
        }

        private static bool ResolveBridge()
        {
            if (_bridgeResolved)
            {
                return _playCreatureBleed != null;
            }

            _bridgeResolved = true;
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info)
                || info.Instance == null)
            {
                return false;
            }

            // Searches the assembly holding the plugin instance; with throwOnError false, a
            // missing type yields null instead of an exception.
            Type bridge = info.Instance.GetType().Assembly.GetType(
                CreatureBloodTypeName, throwOnError: false);
            if (bridge == null)
            {
                return false;
            }

            _isAvailable = bridge.GetProperty(
                "IsAvailable",
                BindingFlags.Public | BindingFlags.Static);
            // An exact signature is required; if the method's parameters differ, this returns null
            // and the bridge stays off.
            _playCreatureBleed = bridge.GetMethod(
                "PlayCreatureBleed",
                BindingFlags.Public | BindingFlags.Static,
                binder: null,
                types: new[]
                {
                    typeof(int), typeof(Vector3), typeof(Vector3),
                    typeof(Color), typeof(int), typeof(float)
                },
                modifiers: null);
            return _playCreatureBleed != null;
        }
    }
}
