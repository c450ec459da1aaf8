/*
 * Adds insanity to the local player while they have line of sight to a given point on a living,
 * spawned enemy, only during a landed round whose day has started. The rate is 0.5 per second of
 * the passed time step, capped at the player's maximum insanity.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>Raises the local player's insanity while a living threat is in plain sight.</summary>
    internal static class VisibleThreatInsanity
    {
        private const float InsanityPerSecond = 0.5f;
        private const float SightWidth = 80f;
        private const int SightRange = 20;

        internal static void Tick(EnemyAI enemy, Vector3 sightPoint, float deltaTime)
        {
            // Non-positive, NaN and infinite time steps are rejected; the negated comparison is
            // what catches NaN.
            if (enemy == null || !enemy.IsSpawned || !enemy.isActiveAndEnabled || enemy.isEnemyDead ||
                !(deltaTime > 0f) || float.IsInfinity(deltaTime))
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            if (round == null || timeOfDay == null || !round.shipHasLanded || round.inShipPhase || round.shipIsLeaving ||
                round.newGameIsLoading || round.allPlayersDead || !timeOfDay.currentDayTimeStarted)
            {
                return;
            }

            GameNetworkManager manager = GameNetworkManager.Instance;
            PlayerControllerB local = manager != null ? manager.localPlayerController : null;
            // Requires the local player to be owned here, controlled, alive, not a server-side
            // non-host object, with an eye, on the same inside or outside side as the enemy, and
            // below maximum insanity.
            if (local == null || !local.IsOwner || !local.isPlayerControlled || local.isPlayerDead ||
                (local.IsServer && !local.isHostPlayerObject) || local.playerEye == null ||
                local.isInsideFactory == enemy.isOutside || !(local.insanityLevel < local.maxInsanityLevel))
            {
                return;
            }

            if (!local.HasLineOfSightToPosition(sightPoint, SightWidth, SightRange, -1f, -1))
            {
                return;
            }

            // Example: a 0.02 second step adds 0.01, and Mathf.Min stops the total at the maximum.
            local.insanityLevel = Mathf.Min(local.maxInsanityLevel, local.insanityLevel + InsanityPerSecond * deltaTime);
        }
    }
}
