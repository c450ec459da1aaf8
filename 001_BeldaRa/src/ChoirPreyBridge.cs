/*
 * Links, through reflection, to an optional plugin's prey facade so the choir can find, capture,
 * pose, kill, consume and release other enemies. Bind accepts the facade only when its
 * ProtocolVersion constant is 1 and all ten static methods match local delegate signatures
 * exactly; anything less leaves everything unbound. Each wrapper returns a neutral value when
 * unbound, and any exception disables the bridge while keeping the last release delegate in
 * _cleanupRelease, so a held enemy can still be let go. Initialize binds and then registers
 * CrookedChoirAI, and a failure at either step unbinds.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BeldaRa.AI;

namespace BeldaRa
{
    // Optional soft-dependency reflection adapter.
    internal static class ChoirPreyBridge
    {
        internal const string PluginGuid = "com.zenririx.company";
        internal const string FacadeType = "ZENRIRIXCompany.Escalations.BlacksiteRetrieval.BlacksiteMonsterPrey";
        /// <summary>
        /// Each delegate points at the facade method named after its wrapper below; _cleanupRelease
        /// is never bound from the facade and is only filled by Disable.
        /// </summary>
        static Func<Type, string, bool> _registerPredator;
        static Func<List<EnemyAI>, int> _collectPrey;
        static Func<EnemyAI, bool> _isPrey;
        static Func<EnemyAI, Transform> _getLookTransform;
        static Func<EnemyAI, EnemyAI, bool> _isHeldBy;
        static Func<EnemyAI, EnemyAI, bool> _tryBeginCapture;
        static Func<EnemyAI, EnemyAI, bool> _kill;
        static Func<EnemyAI, EnemyAI, bool> _consume;
        static Func<EnemyAI, EnemyAI, bool> _release;
        static Func<EnemyAI, EnemyAI, bool> _cleanupRelease;
        static Func<EnemyAI, EnemyAI, Vector3, Quaternion, bool> _poseHeld;

        /// <summary>
        /// _registerPredator is set and cleared together with the other nine bound delegates, so it
        /// stands for the whole set.
        /// </summary>
        internal static bool IsBound => _registerPredator != null;

        internal static bool Bind(Assembly assembly) => Bind(assembly?.GetType(FacadeType, false));

        internal static bool Bind(Type type)
        {
            Unbind();
            if (type == null) return false;
            try
            {
                // The field must be a public static int constant equal to 1; a static readonly
                // field is not literal and is rejected.
                var version = type.GetField("ProtocolVersion", BindingFlags.Public | BindingFlags.Static);
                if (version == null || version.FieldType != typeof(int) || !version.IsLiteral ||
                    (int)version.GetRawConstantValue() != 1) return false;
                // nameof takes the local wrapper names, so each facade method must carry the same
                // name as its wrapper here.
                _registerPredator = BindMethod<Func<Type, string, bool>>(type, nameof(RegisterPredator));
                _collectPrey = BindMethod<Func<List<EnemyAI>, int>>(type, nameof(CollectPrey));
                _isPrey = BindMethod<Func<EnemyAI, bool>>(type, nameof(IsPrey));
                _getLookTransform = BindMethod<Func<EnemyAI, Transform>>(type, nameof(GetLookTransform));
                _isHeldBy = BindMethod<Func<EnemyAI, EnemyAI, bool>>(type, nameof(IsHeldBy));
                _tryBeginCapture = BindMethod<Func<EnemyAI, EnemyAI, bool>>(type, nameof(TryBeginCapture));
                _kill = BindMethod<Func<EnemyAI, EnemyAI, bool>>(type, nameof(Kill));
                _consume = BindMethod<Func<EnemyAI, EnemyAI, bool>>(type, nameof(Consume));
                _release = BindMethod<Func<EnemyAI, EnemyAI, bool>>(type, nameof(Release));
                _poseHeld = BindMethod<Func<EnemyAI, EnemyAI, Vector3, Quaternion, bool>>(type, nameof(PoseHeld));
                // Any null delegate falls through to Unbind, so a partly matching facade leaves
                // nothing bound.
                if (_registerPredator != null && _collectPrey != null && _isPrey != null && _getLookTransform != null &&
                    _isHeldBy != null && _tryBeginCapture != null && _kill != null && _consume != null &&
                    _release != null && _poseHeld != null) return true;
            }
            catch (Exception)
            {
            }
            Unbind();
            return false;
        }

        static T BindMethod<T>(Type type, string name) where T : Delegate
        {
            // The wanted parameter and return types are taken from T's Invoke method, so the
            // delegate type alone describes the expected signature.
            MethodInfo signature = typeof(T).GetMethod("Invoke");
            ParameterInfo[] parameters = signature.GetParameters();
            Type[] types = new Type[parameters.Length];
            for (int i = 0; i < parameters.Length; i++) types[i] = parameters[i].ParameterType;
            MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, types, null);
            if (method == null || method.ReturnType != signature.ReturnType || method.ContainsGenericParameters)
                return null;
            ParameterInfo[] actual = method.GetParameters();
            // GetMethod's binder can accept a method whose parameters are only assignable, so each
            // parameter type is compared again and must be identical.
            if (actual.Length != types.Length) return null;
            for (int i = 0; i < types.Length; i++) if (actual[i].ParameterType != types[i]) return null;
            return (T)Delegate.CreateDelegate(typeof(T), method);
        }

        static void Unbind()
        {
            _registerPredator = null; _collectPrey = null; _isPrey = null; _getLookTransform = null;
            _isHeldBy = null; _tryBeginCapture = null; _kill = null; _consume = null;
            // _cleanupRelease is cleared here too, so a fresh Bind or a failed Initialize drops
            // any kept release delegate.
            _release = null; _cleanupRelease = null;
            _poseHeld = null;
        }

        internal static bool RegisterPredator(Type predatorType, string displayName)
        {
            if (_registerPredator == null) return false;
            try { return _registerPredator(predatorType, displayName); } catch (Exception exception) { Disable(exception); return false; }
        }

        internal static int CollectPrey(List<EnemyAI> buffer)
        {
            // The buffer is cleared when unbound or after a failure, so callers never read
            // leftover entries as prey.
            if (_collectPrey == null) { buffer?.Clear(); return 0; }
            try { return _collectPrey(buffer); } catch (Exception exception) { buffer?.Clear(); Disable(exception); return 0; }
        }

        internal static bool IsPrey(EnemyAI enemy)
        {
            if (_isPrey == null) return false;
            try { return _isPrey(enemy); } catch (Exception exception) { Disable(exception); return false; }
        }

        internal static Transform GetLookTransform(EnemyAI enemy)
        {
            if (_getLookTransform == null) return null;
            try { return _getLookTransform(enemy); } catch (Exception exception) { Disable(exception); return null; }
        }

        internal static bool IsHeldBy(EnemyAI captor, EnemyAI soldier)
        {
            if (_isHeldBy == null) return false;
            try { return _isHeldBy(captor, soldier); } catch (Exception exception) { Disable(exception); return false; }
        }

        internal static bool TryBeginCapture(EnemyAI captor, EnemyAI soldier)
        {
            if (_tryBeginCapture == null) return false;
            try { return _tryBeginCapture(captor, soldier); }
            catch (Exception exception) { Disable(exception); Release(captor, soldier); return false; }
        }

        internal static bool Kill(EnemyAI captor, EnemyAI soldier)
        {
            if (_kill == null) return false;
            try { return _kill(captor, soldier); } catch (Exception exception) { Disable(exception); return false; }
        }

        internal static bool Consume(EnemyAI captor, EnemyAI soldier)
        {
            if (_consume == null) return false;
            try { return _consume(captor, soldier); } catch (Exception exception) { Disable(exception); return false; }
        }

        internal static bool Release(EnemyAI captor, EnemyAI soldier)
        {
            // Uses the bound release first and the kept cleanup delegate after a Disable; a throw
            // here calls Disable again, which keeps the same delegate.
            Func<EnemyAI, EnemyAI, bool> release = _release ?? _cleanupRelease;
            if (release == null) return false;
            try { return release(captor, soldier); } catch (Exception exception) { Disable(exception); return false; }
        }

        internal static bool PoseHeld(EnemyAI captor, EnemyAI soldier, Vector3 position, Quaternion rotation)
        {
            if (_poseHeld == null) return false;
            try { return _poseHeld(captor, soldier, position, rotation); }
            catch (Exception exception) { Disable(exception); return false; }
        }

        static void Disable(Exception exception)
        {
            // Logging only when bound means a failing cleanup release after the first Disable adds
            // no further warnings.
            bool wasBound = IsBound;
            var cleanupRelease = _release ?? _cleanupRelease;
            Unbind();
            _cleanupRelease = cleanupRelease;
            if (wasBound)
                Plugin.Log?.LogWarning($"[CrookedChoir] Optional Company prey bridge failed; soldier prey disabled: {exception.Message}");
        }

        internal static void Initialize()
        {
            try
            {
                // Binding alone is not enough: if RegisterPredator returns false or throws, the
                // code below unbinds and the choir hunts players only.
                if (Bind(Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) && info.Instance != null
                    ? info.Instance.GetType().Assembly : null) &&
                    RegisterPredator(typeof(CrookedChoirAI), "Crooked Choir")) return;
            }
            catch (Exception)
            {
            }
            Unbind();
            Plugin.Log?.LogInfo("[CrookedChoir] Optional Company prey bridge unavailable; hunting players only.");
        }
    }
}
