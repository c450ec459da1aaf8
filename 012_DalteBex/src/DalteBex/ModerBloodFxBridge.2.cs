/*
 * Reaches BloodFX through reflection so a crushed victim can be turned into a gib. On first use,
 * Resolve looks up the BloodFX plugin by GUID and binds its static IsAvailable getter and
 * RequestGib method to delegates. RequestGib then calls those delegates. Any failure leaves or
 * sets them to null, after which RequestGib returns false and the caller falls back to the vanilla
 * death.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DalteBex
{
    // Optional BloodFX interop, loaded by reflection: a Moder crush asks BloodFX for a gib.
    // There is no hard dependency on BloodFX, so this bridge stays inactive on installs without it.
    internal static class ModerBloodFxBridge
    {
        /// <summary>
        /// This is the key looked up in Chainloader.PluginInfos.
        /// </summary>
        internal const string PluginGuid = "com.zenririx.bloodfx";
        internal const string SourceKeyCrush = "ModerCrush";
        /// <summary>
        /// Passed as the kind argument to BloodFX's RequestGib.
        /// </summary>
        internal const int GibKindSplit = 3;
        private const string GibApiTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi";

        /// <summary>
        /// This is set at the start of Resolve, so the lookup runs at most once per session, even
        /// when it finds nothing.
        /// </summary>
        private static bool _resolved;
        private static Func<bool> _isAvailable;
        private static Func<PlayerControllerB, string, int, bool> _requestGib;

        // False means the victim takes the vanilla death this catch.
        internal static bool RequestGib(PlayerControllerB victim, string sourceKey, int kind)
        {
            try
            {
                if (!_resolved) Resolve();
                // Unresolved or disabled delegates both show up as null here. IsAvailable is asked
                // again on every call.
                if (_requestGib == null || !_isAvailable()) return false;
                return _requestGib(victim, sourceKey, kind);
            }
            catch (Exception e)
            {
                // Never retry a half-resolved contract every throw: disable the bridge for the session.
                _isAvailable = null;
                // The _resolved flag stays true, so later calls stop at the null check and Resolve
                // is never retried.
                _requestGib = null;
                Plugin.Log?.LogWarning("[Moder] Disabled optional BloodFX gib bridge: " + e.GetBaseException().Message);
                return false;
            }
        }

        private static void Resolve()
        {
            _resolved = true;
            BepInEx.PluginInfo info;
            // If the plugin is missing or has no instance, both delegates stay null.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginGuid, out info) || info.Instance == null) return;
            var type = info.Instance.GetType().Assembly.GetType(GibApiTypeName, false);
            var isAvailable = type?.GetProperty("IsAvailable", BindingFlags.Public | BindingFlags.Static);
            // The property must be a public static bool with a public getter. Otherwise the bridge
            // stays unbound.
            var isAvailableGetter = isAvailable != null && isAvailable.PropertyType == typeof(bool) ? isAvailable.GetGetMethod() : null;
            // The method must match exactly: (PlayerControllerB, string, int), public and static.
            // It must also return bool, which is checked below.
            var requestGib = type?.GetMethod("RequestGib", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(PlayerControllerB), typeof(string), typeof(int) }, null);
            if (isAvailableGetter == null || requestGib == null || requestGib.ReturnType != typeof(bool))
            {
                Plugin.Log?.LogWarning("[Moder] BloodFX is installed but " + GibApiTypeName + " is missing or incompatible; the crush keeps the vanilla death.");
                return;
            }
            // Resolve runs inside RequestGib's try, so a CreateDelegate exception lands in that
            // catch and disables the bridge.
            _isAvailable = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), isAvailableGetter);
            _requestGib = (Func<PlayerControllerB, string, int, bool>)Delegate.CreateDelegate(
                typeof(Func<PlayerControllerB, string, int, bool>), requestGib);
            Plugin.Log?.LogInfo("[Moder] BloodFX gib bridge bound (" + GibApiTypeName + ").");
        }
    }
}
