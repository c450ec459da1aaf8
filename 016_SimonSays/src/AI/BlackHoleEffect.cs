/*
 * Kills one living, player-controlled player. It first requests a full gib through the blood
 * effects bridge, then calls KillPlayer with zero velocity, a spawned body and Gravity as the
 * cause. Any exception is logged rather than thrown.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace SimonSays.AI
{
    public static class BlackHoleEffect
    {
        public static void BeginFor(PlayerControllerB player)
        {
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            {
                return;
            }

            try
            {
                // The gib request is made while the player is still alive, before KillPlayer runs.
                SimonSaysBloodFxBridge.RequestGib(player, SimonSaysBloodFxBridge.SourceKey, SimonSaysBloodFxBridge.GibKindFull);
                player.KillPlayer(
                    Vector3.zero,
                    spawnBody: true,
                    causeOfDeath: CauseOfDeath.Gravity);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"BlackHoleEffect.BeginFor: {ex}");
            }
        }
    }
}
