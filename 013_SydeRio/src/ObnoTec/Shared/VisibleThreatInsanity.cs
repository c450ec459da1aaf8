/*
 * Tick keeps no state between calls: it runs a chain of early-return checks on the enemy, the
 * round and the local player, then adds insanity scaled by deltaTime.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace ObnoTec.Shared;

// Raises the local player's insanity while they can see the threat.
internal static class VisibleThreatInsanity
{
    private const float InsanityPerSecond = 0.5f;
    private const float SightWidth = 80f;
    private const int SightRange = 20;

    internal static void Tick(EnemyAI enemy, Vector3 sightPoint, float deltaTime)
    {
        // The !(deltaTime > 0f) form also rejects NaN, which a plain <= 0 test would let through.
        if (enemy == null || !enemy.IsSpawned || !enemy.isActiveAndEnabled
            || enemy.isEnemyDead || !(deltaTime > 0f) || float.IsInfinity(deltaTime))
        {
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        TimeOfDay time = TimeOfDay.Instance;
        if (round == null || time == null || !round.shipHasLanded
            || round.inShipPhase || round.shipIsLeaving || round.newGameIsLoading
            || round.allPlayersDead || !time.currentDayTimeStarted)
        {
            return;
        }

        GameNetworkManager manager = GameNetworkManager.Instance;
        PlayerControllerB player = manager != null ? manager.localPlayerController : null;
        // Skips server-side players that are not the host's own player object.
        if (player == null || !player.IsOwner || !player.isPlayerControlled
            || player.isPlayerDead
            || (player.IsServer && !player.isHostPlayerObject)
            || player.playerEye == null || player.insanityLevel >= player.maxInsanityLevel)
        {
            return;
        }

        // Being inside the factory must match the enemy not being outside.
        bool sameSide = player.isInsideFactory != enemy.isOutside;
        if (!sameSide || !player.HasLineOfSightToPosition(sightPoint,
            width: SightWidth, range: SightRange))
        {
            return;
        }

        // Example: at 0.5 per second, a 0.1 s step adds 0.05, capped at maxInsanityLevel.
        player.insanityLevel = Mathf.Min(player.maxInsanityLevel,
            player.insanityLevel + InsanityPerSecond * deltaTime);
    }
}
