/*
 * Raises the local player's insanity while they can see an enemy, and is called with the frame's
 * delta time. Tick returns early unless the enemy, the round and the local player are all live and
 * on the same side of the facility. Otherwise it adds 0.5 per second, capped at maxInsanityLevel.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace ObnoTec.Shared
{
    internal static class VisibleThreatInsanity
    {
        private const float InsanityPerSecond = 0.5f;
        private const float SightWidth = 80f;
        private const int SightRange = 20;

        internal static void Tick(EnemyAI enemy, Vector3 sightPoint, float deltaTime)
        {
            // The negated test also rejects a NaN delta, and excluding infinity keeps the increase
            // finite.
            if (enemy == null || !enemy.IsSpawned || !enemy.isActiveAndEnabled || enemy.isEnemyDead
                || !(deltaTime > 0f) || float.IsInfinity(deltaTime))
                return;

            StartOfRound round = StartOfRound.Instance;
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            if (round == null || timeOfDay == null || !round.shipHasLanded || round.inShipPhase || round.shipIsLeaving
                || round.newGameIsLoading || round.allPlayersDead || !timeOfDay.currentDayTimeStarted)
                return;

            GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
            PlayerControllerB local = gameNetworkManager != null ? gameNetworkManager.localPlayerController : null;
            if (local == null || !local.IsOwner || !local.isPlayerControlled || local.isPlayerDead)
                return;
            if (local.IsServer && !local.isHostPlayerObject)
                return;
            // isInsideFactory equal to isOutside means the player and the enemy are on different
            // sides.
            if (local.playerEye == null || local.isInsideFactory == enemy.isOutside
                || !(local.insanityLevel < local.maxInsanityLevel))
                return;

            if (!local.HasLineOfSightToPosition(sightPoint, SightWidth, SightRange, -1f, -1))
                return;

            // With a deltaTime of 0.02, this adds 0.01.
            local.insanityLevel = Mathf.Min(local.maxInsanityLevel, local.insanityLevel + InsanityPerSecond * deltaTime);
        }
    }
}
