/*
 * Raises the local player's insanity while a living, spawned enemy is in view. Tick returns early
 * unless a round is in progress on a landed ship, the local player is alive and controlled, is on
 * the same side of the facility as the enemy, is below max insanity, and has line of sight to the
 * sight point; then it adds a time-scaled amount capped at the maximum.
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
            if (enemy == null || !enemy.IsSpawned || !enemy.isActiveAndEnabled || enemy.isEnemyDead)
                return;
            // The negated comparison rejects zero, negative and NaN steps; infinite steps are
            // rejected explicitly.
            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime))
                return;

            StartOfRound round = StartOfRound.Instance;
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            if (round == null || timeOfDay == null)
                return;
            if (!round.shipHasLanded || round.inShipPhase || round.shipIsLeaving || round.newGameIsLoading || round.allPlayersDead || !timeOfDay.currentDayTimeStarted)
                return;

            GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
            PlayerControllerB localPlayer = gameNetworkManager != null ? gameNetworkManager.localPlayerController : null;
            if (localPlayer == null || !localPlayer.IsOwner || !localPlayer.isPlayerControlled || localPlayer.isPlayerDead)
                return;
            if (localPlayer.IsServer && !localPlayer.isHostPlayerObject)
                return;
            if (localPlayer.playerEye == null || localPlayer.isInsideFactory == enemy.isOutside || !(localPlayer.insanityLevel < localPlayer.maxInsanityLevel))
                return;

            if (!localPlayer.HasLineOfSightToPosition(sightPoint, SightWidth, SightRange, -1f, -1))
                return;

            // At 0.5 per second, 2 seconds in sight add 1.0, and a 1/60 s frame adds about 0.0083.
            localPlayer.insanityLevel = Mathf.Min(localPlayer.maxInsanityLevel, localPlayer.insanityLevel + InsanityPerSecond * deltaTime);
        }
    }
}
