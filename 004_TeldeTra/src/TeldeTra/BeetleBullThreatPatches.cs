/*
 * Harmony postfixes run after the game's shotgun, landmine and revive methods. Each noise postfix
 * reads its range from the mod config, and a missing config or a range of zero or less sends
 * nothing. Gunshots and explosions keep separate time and position state, so a shot never masks an
 * explosion. Every postfix swallows its own exception, so a failure here cannot stop the game
 * method that was patched.
 */
using System;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TeldeTra.AI;

namespace TeldeTra
{
    // Gunshots and explosions are passed on to the bulls as loud noises, on the host only; a repeat of
    // the same event at nearly the same time and place is ignored. Reviving dead players clears the
    // tracked player motion.
    [HarmonyPatch]
    internal static class BeetleBullThreatPatches
    {
        private static float _lastGunshotTime = float.NegativeInfinity; // never heard
        /// <summary>
        /// For example, a second shot 0.05 s later and 0.3 units away is a repeat, since 0.09 &lt;
        /// 0.25 in squared distance, while one 0.6 units away (0.36) is not.
        /// </summary>
        private const float RepeatSeconds = 0.1f;
        private const float RepeatDistance = 0.5f;
        private static Vector3 _lastGunshotPosition;

        private static float _lastExplosionTime = float.NegativeInfinity; // never heard
        private static Vector3 _lastExplosionPosition;

        [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
        [HarmonyPostfix]
        private static void ShootGunPostfix(Vector3 shotgunPosition)
        {
            try
            {
                var range = Plugin.ModConfig != null ? Plugin.ModConfig.GunshotRange.Value : 0f;
                // Short-circuit order means IsRepeat runs only on a host with a positive range, so
                // clients never touch the repeat state.
                if (range > 0f && IsHost() && !IsRepeat(shotgunPosition, ref _lastGunshotTime, ref _lastGunshotPosition))
                {
                    BeetleBullAI.OnLoudNoiseServer(shotgunPosition, range, BeetleBullAI.FleeCause.Gunshot);
                }
            }
            catch (Exception e)
            {
                LogFailureOnce("ShootGun", e);
            }
        }

        [HarmonyPatch(typeof(Landmine), "SpawnExplosion")]
        [HarmonyPostfix]
        private static void SpawnExplosionPostfix(Vector3 explosionPosition)
        {
            try
            {
                var range = Plugin.ModConfig != null ? Plugin.ModConfig.ExplosionRange.Value : 0f;
                if (range > 0f && IsHost() && !IsRepeat(explosionPosition, ref _lastExplosionTime, ref _lastExplosionPosition))
                {
                    BeetleBullAI.OnLoudNoiseServer(explosionPosition, range, BeetleBullAI.FleeCause.Explosion);
                }
            }
            catch (Exception e)
            {
                LogFailureOnce("SpawnExplosion", e);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
        [HarmonyPostfix]
        private static void ReviveDeadPlayersPostfix()
        {
            try
            {
                // Unlike the noise postfixes, this runs on every peer, not only the host.
                BeetleBullPlayerMotion.Clear();
            }
            catch (Exception e)
            {
                LogFailureOnce("ReviveDeadPlayers", e);
            }
        }

        private static bool IsHost()
        {
            var manager = NetworkManager.Singleton;
            return manager != null && manager.IsServer;
        }

        private static bool IsRepeat(Vector3 position, ref float lastTime, ref Vector3 lastPosition)
        {
            var now = Time.time;
            // Comparing squared distances gives the same result as comparing distances, without a
            // square root.
            if (now - lastTime < RepeatSeconds && (position - lastPosition).sqrMagnitude < RepeatDistance * RepeatDistance)
            {
                return true;
            }
            // Only accepted events move the reference. With shots at 0, 0.08 and 0.16 s in one
            // spot, the second is measured against 0 and dropped, and the third is measured
            // against 0 too and passes.
            lastTime = now;
            lastPosition = position;
            return false;
        }

        /// <summary>
        /// One flag for all three postfixes, so the first failure in any of them silences later
        /// failures in every one.
        /// </summary>
        private static bool _failureLogged;

        private static void LogFailureOnce(string patch, Exception e)
        {
            if (_failureLogged)
            {
                return;
            }
            _failureLogged = true;
            Plugin.Log?.LogError("[BeetleBull] " + patch + " postfix failed (further failures are not logged): " + e);
        }
    }
}
