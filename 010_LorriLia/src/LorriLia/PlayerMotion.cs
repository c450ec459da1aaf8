/*
 * Keeps a per-slot record, indexed by each player's playerClientId, of the last sampled position,
 * time and speed, and of the actualClientId that held the slot. Sample is throttled by one shared
 * next-sample time and walks the round's player list. For each slot it either restarts the
 * baseline or turns the distance moved since the last sample into a speed through
 * ToySensesLogic.SampleSpeed. Speed and IsStandingStill only read these arrays, so they report
 * what the latest Sample stored.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LorriLia
{
    // Measures how fast each worker is moving by sampling positions at a configured interval.
    internal static class PlayerMotion
    {
        private const int MaxPlayers = 32;
        private const float MinSampleInterval = 0.05f;

        // A gap longer than this, or a new occupant of the slot, starts the reading over.
        private const float MotionGapSeconds = 1f;
        /// <summary>
        /// Metres per second of elapsed time: a sample 0.2 s after the last one that finds the
        /// player more than 8 m away restarts the slot instead of giving a speed.
        /// </summary>
        private const float MotionTeleportSpeed = 40f;
        private const float MinimumSpeed = 0.025908f;

        private static readonly bool[] Seen = new bool[MaxPlayers];
        private static readonly ulong[] Occupant = new ulong[MaxPlayers];
        private static readonly Vector3[] LastPosition = new Vector3[MaxPlayers];
        private static readonly float[] LastTime = new float[MaxPlayers];
        private static readonly float[] LastSpeed = new float[MaxPlayers];

        private static float _nextSampleAt;

        // Called each update of every toy, but samples no more often than the interval.
        internal static void Sample()
        {
            var now = Time.time;
            if (now < _nextSampleAt) return;
            // The configured interval is clamped to at least 0.05 s, so a setting of 0.01 still
            // samples at most twenty times a second.
            _nextSampleAt = now + Mathf.Max(MinSampleInterval, Plugin.ModConfig.MotionSampleInterval.Value);

            var round = StartOfRound.Instance;
            var everyone = round != null ? round.allPlayerScripts : null;
            if (everyone == null) return;

            // The arrays are indexed by playerClientId, not by position in this list, and ids
            // outside 0 to 31 are skipped.
            for (var slot = 0; slot < everyone.Length && slot < MaxPlayers; slot++)
            {
                var player = everyone[slot];
                if (player == null) continue;

                var id = (int)player.playerClientId;
                if (id < 0 || id >= MaxPlayers) continue;

                // Clearing Seen makes the next counted sample restart the slot, and Speed reads
                // zero meanwhile.
                if (!ToyZombieAI.IsCounted(player))
                {
                    Seen[id] = false;
                    LastSpeed[id] = 0f;
                    continue;
                }

                var position = player.transform.position;
                var elapsed = now - LastTime[id];

                // A zero or negative elapsed time is handled like a long gap, so no speed is
                // worked out from it.
                if (!Seen[id] || Occupant[id] != player.actualClientId || elapsed > MotionGapSeconds || elapsed <= 0f)
                {
                    Restart(id, player.actualClientId, position, now);
                    continue;
                }

                if (Vector3.Distance(position, LastPosition[id]) > MotionTeleportSpeed * elapsed)
                {
                    // Implausible for an active player, even in the facility.
                    Restart(id, player.actualClientId, position, now);
                    continue;
                }

                LastSpeed[id] = ToySensesLogic.SampleSpeed(
                    Vector3.Distance(position, LastPosition[id]), elapsed, MinimumSpeed);
                LastPosition[id] = position;
                LastTime[id] = now;
            }
        }

        // What was measured last, or zero for a worker who is already gone.
        internal static float Speed(PlayerControllerB player)
        {
            if (player == null) return 0f;
            var id = (int)player.playerClientId;
            if (id < 0 || id >= MaxPlayers) return 0f;
            // A slot whose id has passed to another client returns zero until that client is
            // sampled and the slot restarted.
            return Seen[id] && Occupant[id] == player.actualClientId ? LastSpeed[id] : 0f;
        }

        /// <summary>
        /// Also true right after a restart, since Restart stores a speed of zero.
        /// </summary>
        internal static bool IsStandingStill(PlayerControllerB player) => Speed(player) == 0f;

        private static void Restart(int slot, ulong occupant, Vector3 position, float now)
        {
            Seen[slot] = true;
            Occupant[slot] = occupant;
            LastPosition[slot] = position;
            LastTime[slot] = now;
            LastSpeed[slot] = 0f;
        }
    }
}
