using UnityEngine;
using UnityEngine.AI;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Stun edge detection and NavMeshAgent hold/restore shared by monster brains.
    /// </summary>
    internal static class EnemyStun
    {
        /// <summary>True while the stun timer runs or an indefinite stun is held.</summary>
        internal static bool IsStunned(this EnemyAI ai) =>
            ai.stunNormalizedTimer > 0f || ai.stunnedIndefinitely > 0;

        /// <summary>Edge detector for a per-brain <c>wasStunned</c> field.</summary>
        internal static StunEdge TrackStun(this EnemyAI ai, ref bool wasStunned)
        {
            bool now = ai.IsStunned();
            // Edges only: wasStunned changes just when the state flips, so each start and end is
            // reported once.
            if (now == wasStunned) return StunEdge.None;
            wasStunned = now;
            return now ? StunEdge.Started : StunEdge.Ended;
        }

        /// <summary>
        /// Stops the agent in place and clears its velocity.
        /// </summary>
        internal static void HoldAgent(this EnemyAI ai)
        {
            NavMeshAgent agent = ai.agent;
            // Agents that are disabled or off the navmesh are skipped, since setting isStopped or
            // velocity on them is not valid.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
        }

        internal static void ReleaseAgent(this EnemyAI ai)
        {
            NavMeshAgent agent = ai.agent;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            // Velocity is not restored; the agent accelerates again from rest.
            agent.isStopped = false;
        }
    }
}
