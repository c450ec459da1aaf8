/*
 * Finds an optional external BepInEx plugin by its GUID on first use and, through reflection,
 * binds two public static methods of a named type into typed delegates. It then passes head-crush
 * requests to Type05CatchRules.TryHeadCrush. Resolution runs once per process, and any failure
 * leaves both delegates null and is logged with a short reason.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;

namespace BrataVex
{
    internal static class Type05BloodFxBridge
    {
        private const string PluginGuid = "com.zenririx.bloodfx";
        private const string GibApiTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi";

        private static bool _resolved;
        private static bool _installed;
        private static Func<string, int> _limbMask;
        private static Func<PlayerControllerB, string, int, bool> _requestGib;

        internal static bool TryHeadCrush(PlayerControllerB victim, out bool installed,
            out bool resolved, out int mask)
        {
            // Resolve sets _resolved before binding, so a bind that throws is not retried on later
            // calls.
            if (!_resolved) Resolve();
            // installed is true when the plugin was found, even if binding failed afterwards.
            // resolved is true only when the request delegate is bound.
            installed = _installed;
            resolved = _requestGib != null;
            // The delegates may be null here when binding failed or the plugin is absent.
            return Type05CatchRules.TryHeadCrush(_limbMask, _requestGib, victim, out mask);
        }

        private static void Resolve()
        {
            _resolved = true;
            string failure;
            try
            {
                failure = Bind();
            }
            catch (Exception e)
            {
                // Exceptions become a reason string, so a failed bind is logged rather than
                // propagated to the caller.
                failure = "bind " + e.GetType().Name;
            }
            if (failure != null)
            {
                // Clears both delegates so a failure after the first delegate is created cannot
                // leave one of them bound.
                _limbMask = null;
                _requestGib = null;
            }
            Plugin.Log.LogInfo(string.Format("[Type05] bloodfx bridge resolved {0} reason {1}",
                _requestGib != null ? 1 : 0, failure ?? "ok"));
        }

        private static string Bind()
        {
            // Each early return gives a short reason that Resolve logs; a null return means
            // success.
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out BepInEx.PluginInfo info))
                return "absent";
            _installed = true;
            if (info.Instance == null)
                return "instance";
            Type api = info.Instance.GetType().Assembly.GetType(GibApiTypeName, false);
            if (api == null)
                return "type";
            // The lookups match exact parameter types, and the return types are checked next, so
            // the delegate casts below match the method signatures.
            MethodInfo maskMethod = api.GetMethod("AuthorizedFixedLimbMask",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string) }, null);
            MethodInfo requestMethod = api.GetMethod("RequestGib",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(PlayerControllerB), typeof(string), typeof(int) }, null);
            if (maskMethod == null || maskMethod.ReturnType != typeof(int))
                return "mask-method";
            if (requestMethod == null || requestMethod.ReturnType != typeof(bool))
                return "request-method";
            _limbMask = (Func<string, int>)Delegate.CreateDelegate(
                typeof(Func<string, int>), maskMethod);
            _requestGib = (Func<PlayerControllerB, string, int, bool>)Delegate.CreateDelegate(
                typeof(Func<PlayerControllerB, string, int, bool>), requestMethod);
            return null;
        }
    }
}
