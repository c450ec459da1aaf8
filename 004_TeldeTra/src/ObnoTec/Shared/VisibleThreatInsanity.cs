/*
 * Raises the local player's insanity while they can see a point on a living enemy, by half a unit
 * per second of the supplied frame time, up to maxInsanityLevel. Nothing happens outside a landed,
 * running round, for a dead or uncontrolled player, or when one of the two is inside and the other
 * outside.
 */
using GameNetcodeStuff;
using Unity.Netcode;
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
            // !(deltaTime > 0f) also rejects NaN; infinity is rejected separately.
            if (enemy == null
                || !enemy.IsSpawned
                || !enemy.isActiveAndEnabled
                || enemy.isEnemyDead
                || !(deltaTime > 0f)
                || float.IsInfinity(deltaTime))
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;
            if (round == null
                || time == null
                || !round.shipHasLanded
                || round.inShipPhase
                || round.shipIsLeaving
                || round.newGameIsLoading
                || round.allPlayersDead
                || !time.currentDayTimeStarted)
            {
                return;
            }

            GameNetworkManager gameManager = GameNetworkManager.Instance;
            PlayerControllerB player = gameManager != null ? gameManager.localPlayerController : null;
            // isInsideFactory equal to enemy.isOutside means the two are on opposite sides; a
            // server-side controller that is not the host's own object is also skipped.
            if (player == null
                || !player.IsOwner
                || !player.isPlayerControlled
                || player.isPlayerDead
                || (player.IsServer && !player.isHostPlayerObject)
                || player.playerEye == null
                || player.isInsideFactory == enemy.isOutside
                || !(player.insanityLevel < player.maxInsanityLevel))
            {
                return;
            }

            if (!player.HasLineOfSightToPosition(sightPoint, SightWidth, SightRange, -1f, -1))
            {
                return;
            }

            // With deltaTime 0.02 a call adds 0.01, so fifty such calls add 0.5; Min stops at the
            // cap.
            player.insanityLevel = Mathf.Min(
                player.maxInsanityLevel,
                player.insanityLevel + (InsanityPerSecond * deltaTime));
        }
    }
}
