/*
 * Extension helpers that report an enemy's stun state and pause or resume its NavMeshAgent.
 */
using UnityEngine;
using UnityEngine.AI;

namespace ObnoTec.Shared {
    internal static class EnemyStun {
        internal static bool IsStunned(this EnemyAI ai) {
            return ai.stunNormalizedTimer > 0f || ai.stunnedIndefinitely > 0;
        }

        /// <summary>
        /// Detects edges using a flag the caller owns. If wasStunned is false and a stun is now
        /// active, it returns Started and sets the flag. The next call returns None, and the first
        /// call with no stun returns Ended.
        /// </summary>
        internal static StunEdge TrackStun(this EnemyAI ai, ref bool wasStunned) {
            bool stunned = ai.IsStunned();
            if (stunned == wasStunned) {
                return StunEdge.None;
            }

            wasStunned = stunned;
            return stunned ? StunEdge.Started : StunEdge.Ended;
        }

        internal static void HoldAgent(this EnemyAI ai) {
            NavMeshAgent agent = ai.agent;
            // Unity reports errors when isStopped is changed on a disabled agent or on one that is
            // off the NavMesh, so such agents are skipped.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) {
                return;
            }

            agent.isStopped = true;
            // Clearing the velocity stops the agent at once instead of letting it coast.
            agent.velocity = Vector3.zero;
        }

        internal static void ReleaseAgent(this EnemyAI ai) {
            NavMeshAgent agent = ai.agent;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) {
                return;
            }

            agent.isStopped = false;
        }
    }
}
