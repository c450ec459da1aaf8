/*
 * Links, through reflection, to an optional blood-effects plugin so the choir can trigger creature
 * bleeds and start, pulse and end blood streams. Initialize finds the plugin by its GUID and hands
 * its assembly to Bind, which binds the bleed pair and the stream trio independently into static
 * delegates. Each public wrapper does nothing when its delegate is null, and the first exception
 * from the plugin nulls that whole group and logs once, so later calls fall back to the bundled
 * effects. Bind clears all state before resolving, so a second call never mixes old and new
 * delegates.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using System;
using System.Reflection;
using UnityEngine;

namespace BeldaRa
{
    internal static class ChoirBloodFxBridge
    {
        /// <summary>
        /// Local copy of the external pose delegate's shape; callers pass this type, and AdaptBegin
        /// rebuilds it as the plugin's own type on each call.
        /// </summary>
        internal delegate bool WoundPose(out Vector3 origin, out Vector3 direction);

        internal const string PluginGuid = "com.zenririx.bloodfx";
        const string TypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXCreatureBlood";
        const string PoseTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXWoundPose";

        /// <summary>
        /// Two groups: _available and _play are set by BindBleed, the other three by BindStreams; a
        /// null delegate means that group is off.
        /// </summary>
        static Func<bool> _available;
        static Func<int, Vector3, Vector3, Color, int, float, bool> _play;
        static Func<int, Transform, WoundPose, float, string, bool> _begin;
        static Action<int, float> _pulse;
        static Action<int, string> _end;

        /// <summary>
        /// Checking _begin alone is enough because the three stream delegates are only ever
        /// assigned and cleared together.
        /// </summary>
        internal static bool StreamsAvailable => _begin != null;

        /// <summary>
        /// Succeeds when either group binds, so a plugin with bleeds but no streams returns true
        /// with StreamsAvailable false.
        /// </summary>
        internal static bool Bind(Assembly assembly)
        {
            Unbind();
            Type type = assembly?.GetType(TypeName, false);
            if (type == null) return false;
            bool bleed = BindBleed(type);
            bool streams = BindStreams(assembly, type);
            return bleed || streams;
        }

        static void Unbind()
        {
            _available = null; _play = null; _begin = null; _pulse = null; _end = null;
        }

        static bool BindBleed(Type type)
        {
            // Both members must be public static with bool returns and, for PlayCreatureBleed, the
            // exact six parameter types; otherwise the bleed group stays unbound.
            MethodInfo available = type.GetProperty("IsAvailable",
                BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
            MethodInfo play = type.GetMethod("PlayCreatureBleed",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(int), typeof(Vector3), typeof(Vector3), typeof(Color), typeof(int), typeof(float) }, null);
            if (available == null || available.ReturnType != typeof(bool) ||
                play == null || play.ReturnType != typeof(bool)) return false;
            _available = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), available);
            _play = (Func<int, Vector3, Vector3, Color, int, float, bool>)
                Delegate.CreateDelegate(typeof(Func<int, Vector3, Vector3, Color, int, float, bool>), play);
            return true;
        }

        static bool BindStreams(Assembly assembly, Type type)
        {
            Type poseType = assembly.GetType(PoseTypeName, false);
            // The stream methods take the plugin's pose delegate type, so it must be found and
            // match bool(out Vector3, out Vector3) before their signatures can even be looked up.
            if (!IsWoundPose(poseType)) return false;
            MethodInfo begin = type.GetMethod("BeginCreatureStream",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(int), typeof(Transform), poseType, typeof(float), typeof(string) }, null);
            MethodInfo pulse = type.GetMethod("PulseCreatureStream",
                BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int), typeof(float) }, null);
            MethodInfo end = type.GetMethod("EndCreatureStream",
                BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int), typeof(string) }, null);
            if (begin == null || begin.ReturnType != typeof(bool) ||
                pulse == null || pulse.ReturnType != typeof(void) ||
                end == null || end.ReturnType != typeof(void)) return false;
            // The pose type is only known at run time, so AdaptBegin is closed over it with
            // MakeGenericMethod and invoked to produce a delegate that takes the local WoundPose
            // instead.
            _begin = (Func<int, Transform, WoundPose, float, string, bool>)typeof(ChoirBloodFxBridge)
                .GetMethod(nameof(AdaptBegin), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(poseType).Invoke(null, new object[] { begin });
            _pulse = (Action<int, float>)Delegate.CreateDelegate(typeof(Action<int, float>), pulse);
            _end = (Action<int, string>)Delegate.CreateDelegate(typeof(Action<int, string>), end);
            return true;
        }

        static bool IsWoundPose(Type poseType)
        {
            if (poseType == null || !typeof(Delegate).IsAssignableFrom(poseType)) return false;
            MethodInfo invoke = poseType.GetMethod("Invoke");
            var parameters = invoke?.GetParameters();
            Type outVector = typeof(Vector3).MakeByRefType();
            // The invoke null check comes first, so parameters is never read when it would be
            // null; both parameters must be out Vector3 by reference.
            return invoke != null && invoke.ReturnType == typeof(bool) && parameters.Length == 2 &&
                   parameters[0].ParameterType == outVector && parameters[0].IsOut &&
                   parameters[1].ParameterType == outVector && parameters[1].IsOut;
        }

        static Func<int, Transform, WoundPose, float, string, bool> AdaptBegin<TPose>(MethodInfo method)
            where TPose : Delegate
        {
            var begin = (Func<int, Transform, TPose, float, string, bool>)Delegate.CreateDelegate(
                typeof(Func<int, Transform, TPose, float, string, bool>), method);
            // Each call rebuilds the caller's WoundPose as a TPose from its Target and Method,
            // which binds because both delegate types share one signature.
            return (key, sourceRoot, pose, scale, label) => begin(key, sourceRoot,
                (TPose)Delegate.CreateDelegate(typeof(TPose), pose.Target, pose.Method), scale, label);
        }

        internal static void PlayCreatureBleed(int key, Vector3 point, Vector3 direction, float scale)
        {
            if (_play == null) return;
            try
            {
                // IsAvailable is asked on every call before playing; on a throw both bleed
                // delegates are cleared, so the guard above skips every later call and the warning
                // is written once.
                if (_available()) _play(key, point, direction, default, 3, scale);
            }
            catch (Exception exception)
            {
                _play = null;
                _available = null;
                Plugin.Log?.LogWarning($"[CrookedChoir] Disabled optional BloodFX bridge: {exception.GetBaseException().Message}");
            }
        }

        internal static bool BeginCreatureStream(int key, Transform sourceRoot, WoundPose pose, float scale, string label)
        {
            // A null pose is rejected here without calling the plugin or disabling anything.
            if (_begin == null || pose == null) return false;
            try { return _begin(key, sourceRoot, pose, scale, label); }
            catch (Exception exception) { DisableStreams(exception); return false; }
        }

        internal static bool PulseCreatureStream(int key, float intensity)
        {
            if (_pulse == null) return false;
            // True means the call completed without throwing, not that a stream with that key
            // exists.
            try { _pulse(key, intensity); return true; }
            catch (Exception exception) { DisableStreams(exception); return false; }
        }

        internal static void EndCreatureStream(int key, string reason)
        {
            if (_end == null) return;
            try { _end(key, reason); }
            catch (Exception exception) { DisableStreams(exception); }
        }

        /// <summary>
        /// Only the stream trio is cleared; a working bleed pair keeps running.
        /// </summary>
        static void DisableStreams(Exception exception)
        {
            _begin = null; _pulse = null; _end = null;
            Plugin.Log?.LogWarning($"[CrookedChoir] Disabled optional BloodFX creature streams; pipe blood uses bundled cones: {exception.GetBaseException().Message}");
        }

        internal static void Initialize()
        {
            try
            {
                // A missing plugin or a null instance passes null to Bind, which fails and falls
                // through to the unbind and info log below; any exception takes the same path.
                if (Bind(Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) && info.Instance != null
                    ? info.Instance.GetType().Assembly : null))
                {
                    if (!StreamsAvailable)
                        Plugin.Log?.LogInfo("[CrookedChoir] Optional BloodFX has no creature streams; devour pipe blood uses bundled cones.");
                    return;
                }
            }
            catch (Exception)
            {
            }
            Unbind();
            Plugin.Log?.LogInfo("[CrookedChoir] Optional BloodFX unavailable; using bundled pipe spray only.");
        }
    }
}
