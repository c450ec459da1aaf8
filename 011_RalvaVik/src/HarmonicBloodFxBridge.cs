/*
 * Drives an optional blood-effects plugin through reflection, so Harmonic runs whether or not that
 * plugin is loaded. ResolveBridge looks up the plugin's creature-blood type once and caches an
 * availability property and two static methods in fields. Both public entry points call it first,
 * then CheckAvailable. PlayCreatureBurstCloud prefers the plugin's burst method and otherwise fans
 * out five PlayCreatureBleed calls. Every failed lookup or invocation ends in false, and
 * exceptions are logged as warnings instead of thrown.
 */
using System;
using System.Reflection;
using UnityEngine;
using ObnoTec.Shared;

namespace RalvaVik;

internal static class HarmonicBloodFxBridge
{
    internal const string PluginGuid = "com.zenririx.bloodfx";
    private const string CreatureBloodTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXCreatureBlood";

    /// <summary>
    /// Set on the first resolve attempt, before the lookup runs, so a missing plugin or type is
    /// never looked up again for the rest of the session.
    /// </summary>
    private static bool _bridgeResolved;
    private static PropertyInfo? _isAvailable;
    private static MethodInfo? _playCreatureBurstCloud;
    private static MethodInfo? _playCreatureBleed;

    internal static bool PlayCreatureBurstCloud(int creatureKey, Vector3 point, Color tint, float scale)
    {
        if (!ResolveBridge() || !CheckAvailable())
        {
            return false;
        }

        if (_playCreatureBurstCloud != null)
        {
            try
            {
                // A null or non-bool return counts as not played; an exception skips ahead to the
                // bleed fallback below instead of returning.
                return _playCreatureBurstCloud.Invoke(null, new object[] { creatureKey, point, tint, scale }) is true;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("[Harmonic] BloodFX PlayCreatureBurstCloud failed: "
                    + exception.GetBaseException().Message);
            }
        }

        if (_playCreatureBleed == null)
        {
            return false;
        }

        // The first burst plays at the point with a zero direction; the other four aim forward,
        // back, right and left, each tilted downward and normalized.
        var directions = new[]
        {
            Vector3.zero,
            (Vector3.forward + Vector3.down * 0.35f).normalized,
            (Vector3.back + Vector3.down * 0.35f).normalized,
            (Vector3.right + Vector3.down * 0.45f).normalized,
            (Vector3.left + Vector3.down * 0.45f).normalized
        };
        var played = false;
        for (var index = 0; index < directions.Length; index++)
        {
            // Each burst gets its own key: creature 3 yields keys 24 through 28, inside its own
            // block of eight.
            played |= PlayCreatureBleed(
                (creatureKey * 8) + index,
                point,
                directions[index],
                tint,
                4,
                scale);
        }

        // True if at least one of the five bleeds reported success.
        return played;
    }

    internal static bool PlayCreatureBleed(
        int creatureKey,
        Vector3 point,
        Vector3 direction,
        Color tint,
        int contacts,
        float scale)
    {
        if (!ResolveBridge()
            || _playCreatureBleed == null
            || !CheckAvailable())
        {
            return false;
        }

        try
        {
            return _playCreatureBleed.Invoke(null, new object[] { creatureKey, point, direction, tint, contacts, scale }) is true;
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogWarning("[Harmonic] Optional BloodFX bridge failed: "
                + exception.GetBaseException().Message);
            return false;
        }
    }

    private static bool CheckAvailable()
    {
        if (_isAvailable == null)
        {
            // A plugin without an IsAvailable property is treated as always ready.
            return true;
        }

        try
        {
            // Only an explicit false blocks playback; a null or non-bool value counts as
            // available.
            return _isAvailable.GetValue(null) is not false;
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogWarning("[Harmonic] Optional BloodFX availability check failed: "
                + exception.GetBaseException().Message);
            return false;
        }
    }

    private static bool ResolveBridge()
    {
        if (_bridgeResolved)
        {
            // Later calls reuse the cached lookups; the bridge is usable as long as either play
            // method was found.
            return _playCreatureBurstCloud != null || _playCreatureBleed != null;
        }

        _bridgeResolved = true;
        if (!LoadedPlugins.TryGetAssembly(PluginGuid, out var assembly)
            || assembly.GetType(CreatureBloodTypeName, false) is not { } type)
        {
            return false;
        }

        _isAvailable = type.GetProperty("IsAvailable", BindingFlags.Public | BindingFlags.Static);
        // Matching needs this exact parameter list, so a plugin method with other parameter types
        // resolves to null and its path is skipped.
        _playCreatureBurstCloud = type.GetMethod(
            "PlayCreatureBurstCloud",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(int), typeof(Vector3), typeof(Color), typeof(float) },
            null);
        _playCreatureBleed = type.GetMethod(
            "PlayCreatureBleed",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(int), typeof(Vector3), typeof(Vector3), typeof(Color), typeof(int), typeof(float) },
            null);
        return _playCreatureBurstCloud != null || _playCreatureBleed != null;
    }
}
