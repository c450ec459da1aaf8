using UnityEngine;
using UnityEngine.AI;

namespace ObnoTec.Shared
{
    /// <summary>
    /// EnemyAI's two stun conditions behind one check. The class also has an
    /// edge detector over that check and helpers that hold and release the
    /// navigation agent.
    /// </summary>
    internal static class EnemyStun
    {
        /// <summary>True while the stun timer runs or the enemy is stunned indefinitely.</summary>
        internal static bool IsStunned(this EnemyAI ai) =>
            ai.stunNormalizedTimer > 0f || ai.stunnedIndefinitely > 0;

        /// <summary>
        /// Edge detector over IsStunned. Re-stuns that keep either condition
        /// true return None.
        /// </summary>
        internal static StunEdge TrackStun(this EnemyAI ai, ref bool wasStunned)
        {
            bool now = ai.IsStunned();
            // Only a change between stunned and not stunned produces an edge. The caller's flag
            // holds the state, and each tracker needs its own flag.
            if (now == wasStunned) return StunEdge.None;
            wasStunned = now;
            return now ? StunEdge.Started : StunEdge.Ended;
        }

        /// <summary>Stops the agent and zeroes its velocity.</summary>
        internal static void HoldAgent(this EnemyAI ai)
        {
            NavMeshAgent agent = ai.agent;
            // Agents that are disabled or off the NavMesh are skipped. Setting isStopped on them
            // would log errors.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
        }

        /// <summary>Releases the hold so the agent re-accepts destinations.</summary>
        internal static void ReleaseAgent(this EnemyAI ai)
        {
            NavMeshAgent agent = ai.agent;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            agent.isStopped = false;
        }
    }
}
