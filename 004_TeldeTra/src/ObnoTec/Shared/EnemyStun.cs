/*
 * Stun helpers for enemies: a stun test, an edge detector over a flag the caller keeps, and
 * holding or releasing the navigation agent.
 */
namespace ObnoTec.Shared
{
    internal static class EnemyStun
    {
        internal static bool IsStunned(this EnemyAI ai)
        {
            // An enemy counts as stunned while the timer is positive or the indefinite counter is
            // above zero.
            return ai.stunNormalizedTimer > 0f || ai.stunnedIndefinitely > 0;
        }

        internal static StunEdge TrackStun(this EnemyAI ai, ref bool wasStunned)
        {
            bool stunned = ai.IsStunned();
            // The flag changes only on a transition, so each start or end is reported once across
            // repeated calls.
            if (stunned == wasStunned)
            {
                return StunEdge.None;
            }

            wasStunned = stunned;
            return stunned ? StunEdge.Started : StunEdge.Ended;
        }

        /// <summary>
        /// Stops an agent while it remains attached to the NavMesh. No-op without an enabled
        /// on-mesh agent.
        /// </summary>
        internal static void HoldAgent(this EnemyAI ai)
        {
            UnityEngine.AI.NavMeshAgent agent = ai.agent;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            agent.isStopped = true;
            // Zeroing the velocity as well stops any remaining motion at once.
            agent.velocity = UnityEngine.Vector3.zero;
        }

        /// <summary>Re-enables agent movement; callers re-issue their own destination.</summary>
        internal static void ReleaseAgent(this EnemyAI ai)
        {
            UnityEngine.AI.NavMeshAgent agent = ai.agent;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            agent.isStopped = false;
        }
    }
}
