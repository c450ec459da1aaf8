/*
 * Called with a frame's delta time, Tick adds insanity to the local player at a fixed rate while
 * they have line of sight to the given point. It skips the frame unless the enemy is live, a
 * landed round is under way, and the local player is alive, below maximum insanity, and in the
 * same inside-or-outside area as the enemy.
 */
namespace ObnoTec.Shared
{
    using UnityEngine;

    /// <summary>
    /// Raises the local player's insanity while they can see the creature.
    /// </summary>
    internal static class VisibleThreatInsanity
    {
        private const float InsanityPerSecond = 0.5f;
        private const float SightWidth = 80f;
        private const int SightRange = 20;

        internal static void Tick(EnemyAI enemy, Vector3 sightPoint, float deltaTime)
        {
            // !(deltaTime > 0f) rejects NaN as well as zero and negative values.
            if (enemy == null || !enemy.IsSpawned || !enemy.isActiveAndEnabled
                || enemy.isEnemyDead || !(deltaTime > 0f) || float.IsInfinity(deltaTime))
            {
                return;
            }

            var round = StartOfRound.Instance;
            var time = TimeOfDay.Instance;
            if (round == null || time == null || !round.shipHasLanded || round.inShipPhase
                || round.shipIsLeaving || round.newGameIsLoading || round.allPlayersDead
                || !time.currentDayTimeStarted)
            {
                return;
            }

            var network = GameNetworkManager.Instance;
            var player = network != null ? network.localPlayerController : null;
            // isInsideFactory being equal to enemy.isOutside means one of the two is inside and
            // the other is outside, so the frame is skipped.
            if (player == null || !player.IsOwner || !player.isPlayerControlled
                || player.isPlayerDead
                || (player.IsServer && !player.isHostPlayerObject)
                || player.playerEye == null
                || player.isInsideFactory == enemy.isOutside
                || !(player.insanityLevel < player.maxInsanityLevel))
            {
                return;
            }

            if (!player.HasLineOfSightToPosition(sightPoint, SightWidth, SightRange))
            {
                return;
            }

            // At 0.5 per second, two seconds of sight add 1.0, capped at maxInsanityLevel.
            player.insanityLevel = Mathf.Min(
                player.maxInsanityLevel,
                player.insanityLevel + InsanityPerSecond * deltaTime);
        }
    }
}
