/*
 * Computes a rush deadline from its start and a chase duration floored at one second, tests
 * expiry, and refuses state switches while in the falling-apart state.
 */
using System;

namespace LorleRo
{
    internal static class SnipjackLifecycle
    {
        internal const int FallingApartState = 3;
        private const float MinimumChaseSeconds = 1f;

        internal static float RushDeadline(float rushStartTime, float chaseDurationSeconds)
        {
            // Start 10, duration 0.2: deadline 11.
            return rushStartTime + Math.Max(MinimumChaseSeconds, chaseDurationSeconds);
        }

        internal static bool RushExpired(float now, float deadline)
        {
            return now >= deadline;
        }

        internal static bool CanSwitchState(int currentState, int targetState)
        {
            return currentState != FallingApartState;
        }
    }
}
