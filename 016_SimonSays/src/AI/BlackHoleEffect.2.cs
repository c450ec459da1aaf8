/*
 * Kills a live, player-controlled player with Gravity as the cause of death. Before that it asks
 * the optional gib bridge for a full gib. Any exception is logged and not rethrown.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace SimonSays.AI;

public static class BlackHoleEffect
{
    public static void BeginFor(PlayerControllerB? player)
    {
        if (player == null || player.isPlayerDead || !player.isPlayerControlled)
        {
            return;
        }
        try
        {
            // The gib request's result is ignored, so the kill below runs whether or not a gib
            // plays.
            SimonSaysBloodFxBridge.RequestGib(player, SimonSaysBloodFxBridge.SourceKey,
                SimonSaysBloodFxBridge.GibKindFull);
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"BlackHoleEffect.BeginFor: {ex}");
        }
    }
}
