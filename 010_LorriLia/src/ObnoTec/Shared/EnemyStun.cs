using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.AI;

namespace ObnoTec.Shared
{
    // ---- stun tracking ---------------------------------------- //

    /// <summary>
    /// Where an enemy's stun stands against what its last Update saw.
    /// </summary>
    internal enum StunEdge
    {
        None,       // unchanged since the last Update
        Started,    // not stunned -> stunned
        Ended       // stunned -> not stunned
    }

    internal static class EnemyStun
    {
        internal static bool IsStunned(this EnemyAI ai)
        {
            // Counts both a timed stun and an indefinite one.
            return ai.stunNormalizedTimer > 0f || ai.stunnedIndefinitely > 0;
        }

        /// <summary>
        /// Records the enemy's stun state in `wasStunned` and reports the edge against the
        /// previous call. Each enemy keeps its own bit, so the edge is the one its own
        /// Update saw last, not last frame's boolean.
        /// </summary>
        internal static StunEdge TrackStun(this EnemyAI ai, ref bool wasStunned)
        {
            var stunned = ai.IsStunned();
            // No edge is reported and nothing is written when the state hasn't changed since the
            // last call.
            if (stunned == wasStunned) return StunEdge.None;
            wasStunned = stunned;
            return stunned ? StunEdge.Started : StunEdge.Ended;
        }

        internal static void HoldAgent(this EnemyAI ai)
        {
            var agent = ai.agent;
            // Setting isStopped on an agent that is off the NavMesh or disabled throws, so such
            // agents are skipped.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;

            agent.isStopped = true;
            // Zeroing the velocity stops the agent sliding on after isStopped.
            agent.velocity = Vector3.zero;
        }

        internal static void ReleaseAgent(this EnemyAI ai)
        {
            var agent = ai.agent;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;

            // The velocity is left alone; the path resumes from wherever the agent is.
            agent.isStopped = false;
        }
    }
}
