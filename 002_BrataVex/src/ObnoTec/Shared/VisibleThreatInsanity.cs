/*
 * Each call returns early unless the enemy, the round and the local player are all in a live
 * state. That means a landed round, a living player below maximum insanity, and the player on the
 * same side of the facility as the enemy. If all of that holds and the player has line of sight to
 * sightPoint, insanity rises in proportion to deltaTime.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared;

// Raises the local player's insanity while a visible enemy is in sight.
internal static class VisibleThreatInsanity
{
    private const float InsanityPerSecond = 0.5f;
    private const float SightWidth = 80f;
    private const int SightRange = 20;

    internal static void Tick(EnemyAI enemy, Vector3 sightPoint, float deltaTime)
    {
        // The !(deltaTime > 0f) test rejects zero, negative and NaN steps; infinity is rejected
        // separately.
        if (enemy == null || !enemy.IsSpawned || !enemy.isActiveAndEnabled || enemy.isEnemyDead || !(deltaTime > 0f) || float.IsInfinity(deltaTime)) {
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        TimeOfDay time = TimeOfDay.Instance;
        if (round == null || time == null || !round.shipHasLanded || round.inShipPhase ||
            round.shipIsLeaving || round.newGameIsLoading || round.allPlayersDead || !time.currentDayTimeStarted) {
            return;
        }

        // Each client raises only its own player's insanity.
        GameNetworkManager game = GameNetworkManager.Instance;
        PlayerControllerB player = game != null ? game.localPlayerController : null;
        if (player == null || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead ||
            player.IsServer && !player.isHostPlayerObject ||
            player.playerEye == null || player.isInsideFactory == enemy.isOutside ||
            !(player.insanityLevel < player.maxInsanityLevel)) {
            return;
        }

        if (!player.HasLineOfSightToPosition(sightPoint, SightWidth, SightRange)) {
            return;
        }

        // At 0.5 per second, two seconds in sight add 1, and the result is capped at
        // maxInsanityLevel.
        player.insanityLevel = Mathf.Min(player.maxInsanityLevel,
            player.insanityLevel + InsanityPerSecond * deltaTime);
    }
}
