/*
 * Decides when the TV Locust should leave through the ship's monitors, using only values the
 * caller passes in. ShipDoorSettings clamps the configured timers, and ShipDoorRules.Tick advances
 * a clock the caller owns and names the rule that fired. HeldSeconds reports how long that rule
 * has held. ShipDoorSnapshot carries the stage and start time across the network. Tick must run
 * with the same clock instance on every update, because the clock holds the timing state.
 */
using System;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace SydeRio.ShipDoor
{
    internal readonly struct ShipDoorSettings
    {
        internal const float MaxSeconds = 3600f;

        internal bool Enabled { get; }
        internal float NobodyNearTvSeconds { get; }
        internal float NobodyInsideSeconds { get; }

        private ShipDoorSettings(bool enabled, float nobodyNearTvSeconds, float nobodyInsideSeconds)
        {
            Enabled = enabled;
            NobodyNearTvSeconds = nobodyNearTvSeconds;
            NobodyInsideSeconds = nobodyInsideSeconds;
        }

        /// <summary>
        /// The constructor is private, so Create is the only way to build settings, and every timer
        /// passes through Sanitise.
        /// </summary>
        internal static ShipDoorSettings Create(bool enabled, float nobodyNearTvSeconds, float nobodyInsideSeconds)
        {
            return new ShipDoorSettings(enabled, Sanitise(nobodyNearTvSeconds), Sanitise(nobodyInsideSeconds));
        }

        /// <summary>
        /// NaN or a negative value becomes 0, which switches the rule off in Tick. A value above
        /// MaxSeconds becomes 3600. For example, 5000 gives 3600 and 90 stays 90.
        /// </summary>
        private static float Sanitise(float seconds)
        {
            if (float.IsNaN(seconds) || seconds < 0f)
            {
                return 0f;
            }
            return Math.Min(seconds, MaxSeconds);
        }
    }

    internal static class ShipDoorRules
    {
        internal static bool Landed(bool shipHasLanded, bool shipIsLeaving, bool inShipPhase)
        {
            return shipHasLanded && !shipIsLeaving && !inShipPhase;
        }

        internal static bool Evaluates(Broadcast.BroadcastPhase phase)
        {
            return phase == Broadcast.BroadcastPhase.On || phase == Broadcast.BroadcastPhase.Off;
        }

        /// <summary>
        /// The clock is updated before the Enabled, availability and landing checks. Timers
        /// therefore keep running while a rule cannot fire, and the rule can fire on the first tick
        /// its conditions allow. For example, if nobody has been near for 95 s while the ship was
        /// not landed, NobodyNearTv fires as soon as Landed becomes true, given 90 s.
        /// </summary>
        internal static ShipDoorRule Tick(ref ShipDoorClock clock, in ShipDoorInputs input, in ShipDoorSettings settings)
        {
            if (!Evaluates(input.Phase))
            {
                return ShipDoorRule.None;
            }

            // The first evaluated tick seeds NearTvSince. Time spent before the phase became On or
            // Off never counts.
            if (!clock.Started)
            {
                clock.Started = true;
                clock.NearTvSince = input.Now;
            }

            if (input.Near)
            {
                clock.NearTvSince = input.Now;
            }

            // Requiring Living > 0 stops a crew with no living players from counting as everyone
            // outside.
            bool everyoneOutside = input.Living > 0 && input.LivingInside == 0;
            if (everyoneOutside)
            {
                if (!clock.NobodyInsideRunning)
                {
                    clock.NobodyInsideRunning = true;
                    clock.NobodyInsideSince = input.Now;
                }
            }
            else
            {
                // A single tick with someone inside stops this timer. It restarts from the current
                // time the next time everyone is outside.
                clock.NobodyInsideRunning = false;
            }

            if (!settings.Enabled)
            {
                return ShipDoorRule.None;
            }
            if (!input.Available || !input.Landed || input.Living <= 0)
            {
                return ShipDoorRule.None;
            }

            // NobodyNearTv is checked first, so it wins when both rules have elapsed on the same
            // tick.
            if (settings.NobodyNearTvSeconds > 0f && input.Now - clock.NearTvSince >= settings.NobodyNearTvSeconds)
            {
                return ShipDoorRule.NobodyNearTv;
            }
            if (settings.NobodyInsideSeconds > 0f && clock.NobodyInsideRunning && input.Now - clock.NobodyInsideSince >= settings.NobodyInsideSeconds)
            {
                return ShipDoorRule.NobodyInside;
            }
            return ShipDoorRule.None;
        }

        /// <summary>
        /// Returns 0 for None, and for a rule whose timer is not running.
        /// </summary>
        internal static double HeldSeconds(in ShipDoorClock clock, ShipDoorRule rule, double now)
        {
            switch (rule)
            {
                case ShipDoorRule.NobodyNearTv:
                    return clock.Started ? now - clock.NearTvSince : 0d;
                case ShipDoorRule.NobodyInside:
                    return clock.NobodyInsideRunning ? now - clock.NobodyInsideSince : 0d;
                default:
                    return 0d;
            }
        }

        /// <summary>
        /// Returns the reason for the first failed check, or null when all three pass.
        /// </summary>
        internal static string WayOutRefusal(bool screenFound, bool screenMatches, bool navMeshNear)
        {
            if (!screenFound)
            {
                return "no ship map screen";
            }
            if (!screenMatches)
            {
                return "the map screen is not the vanilla monitor wall";
            }
            if (!navMeshNear)
            {
                return "no NavMesh within reach of the standing spot";
            }
            return null;
        }

        internal static bool Outside(ShipDoorStage stage, Emergence.EmergenceStage emergence)
        {
            return stage == ShipDoorStage.Sequence && emergence != Emergence.EmergenceStage.None;
        }
    }

    internal struct ShipDoorSnapshot : INetworkSerializable, IEquatable<ShipDoorSnapshot>
    {
        internal byte Stage;
        internal double Start;

        internal ShipDoorStage CurrentStage => (ShipDoorStage)Stage;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Stage);
            serializer.SerializeValue(ref Start);
        }

        /// <summary>
        /// Start.Equals treats two NaN values as equal, whereas == would not.
        /// </summary>
        public bool Equals(ShipDoorSnapshot other)
        {
            return Stage == other.Stage && Start.Equals(other.Start);
        }
    }
}
