using System;
using System.Collections.Generic;
using UnityEngine;

namespace SydeRio.Broadcast
{
    /// <summary>
    /// The Locust's own standards for the TV's spot. A short ladder of steps
    /// relaxes the entrance, player and clearance-ring requirements toward their
    /// floors. Each candidate spot gets one verdict, and the search is bounded
    /// in time.
    /// </summary>
    internal static class TvPlacementRules
    {
        // The entrance requirement never drops below this floor. A config that
        // demands more is applied at step 0 and relaxed toward the floor.
        internal const float EntranceFloorMeters = 24f;
        /// <summary>
        /// The player requirement relaxes toward this floor, or toward a smaller configured value
        /// if one was set.
        /// </summary>
        internal const float PlayerFloorMeters = 8f;
        internal const int LadderSteps = 3;
        internal const double RetryIntervalSeconds = 5d;
        internal const double GiveUpSeconds = 90d;
        // Clearance ring used at the middle step and at the last step.
        internal const float RingStepMeters = 1.25f;
        internal const float RingFloorMeters = 1f;

        /// <summary>
        /// Builds up to three steps, and each step is no stricter than the one before it. Example:
        /// entrance 40 and player 20 give 40/20, then 32/14, then 24/8. A NaN or infinite entrance
        /// or ring falls back to its floor. A NaN or infinite player value falls back to 8.
        /// </summary>
        internal static TvLadderStep[] Ladder(float entranceConfig, float playerConfig, float ringConfig)
        {
            float entranceStart = Finite(entranceConfig) ? Math.Max(entranceConfig, EntranceFloorMeters) : EntranceFloorMeters;
            float player = Finite(playerConfig) ? Math.Max(playerConfig, 0f) : PlayerFloorMeters;
            // A configured player distance below the floor stays as it is, so a config value of 3
            // keeps 3 at every step.
            float playerFloor = Math.Min(player, PlayerFloorMeters);
            float ring = Finite(ringConfig) ? Math.Max(ringConfig, 0f) : RingFloorMeters;
            var steps = new List<TvLadderStep>(LadderSteps);
            for (int i = 0; i < LadderSteps; i++) {
                // The last step is set straight to the floors rather than computed by Lerp, so
                // float rounding can't leave it just above them.
                TvLadderStep next = i == LadderSteps - 1
                    ? new TvLadderStep(EntranceFloorMeters, playerFloor, RingAt(ring, i))
                    : new TvLadderStep(Lerp(entranceStart, EntranceFloorMeters, i), Lerp(player, playerFloor, i), RingAt(ring, i));
                // Identical consecutive steps are collapsed into one.
                if (steps.Count == 0 || !SameStep(steps[steps.Count - 1], next)) steps.Add(next);
            }
            return steps.ToArray();
        }

        private static bool SameStep(TvLadderStep a, TvLadderStep b)
        {
            return a.MinEntranceDistance == b.MinEntranceDistance
                && a.MinPlayerDistance == b.MinPlayerDistance
                && a.Ring == b.Ring;
        }

        // Step k is k/2 of the way from the configured start to the floor.
        private static float Lerp(float from, float to, int step)
        {
            // With three steps, a start of 40 and a floor of 24, step 1 is 40 + (24 - 40) * 1 / 2
            // = 32.
            return from + (to - from) * step / (LadderSteps - 1);
        }

        // Step 0 keeps the configured ring. Later steps shrink a larger ring to
        // the middle-step ring and then to the floor ring.
        private static float RingAt(float ring, int step)
        {
            // A ring at or below 1 m is never shrunk, and a ring of 0 stays 0 at every step.
            if (step == 0 || ring <= RingFloorMeters) return ring;
            return Math.Min(ring, step == 1 ? RingStepMeters : RingFloorMeters);
        }

        // NaN compares false both ways. A corrupted config value must not
        // price a rule at NaN.
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // A tile's free height has to clear this headroom: the crawl-out top
        // plus the root's offset above the floor and a margin.
        internal const float RootFloorOffset = 0.06f;
        internal const float HeadroomMargin = 0.15f;

        /// <summary>
        /// Example: a crawl-out top of 2 m needs 2 + 0.06 + 0.15 = 2.21 m of free height.
        /// </summary>
        internal static float RequiredHeadroom(float crawlOutTop)
        {
            return crawlOutTop + RootFloorOffset + HeadroomMargin;
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure decides the verdict. Cheap static
        /// checks come first, then the player-dependent and step-dependent ones. Reordering them
        /// changes which verdict gets counted in the reject lists.
        /// </summary>
        internal static TvSpotVerdict Judge(
            bool objectiveRoom, bool doorwaySeesScreen, bool ringClear,
            float freeHeightMeters, float requiredHeadroomMeters, bool seenByPlayer,
            float entrancePathMeters, float nearestPlayerMeters, TvLadderStep step)
        {
            if (objectiveRoom) return TvSpotVerdict.ObjectiveRoom;
            if (!doorwaySeesScreen) return TvSpotVerdict.DoorwayView;
            if (!ringClear) return TvSpotVerdict.Cluttered;
            if (!Finite(freeHeightMeters) || freeHeightMeters < requiredHeadroomMeters)
                return TvSpotVerdict.CeilingTooLow;
            if (seenByPlayer) return TvSpotVerdict.SeenByPlayer;
            if (!Finite(entrancePathMeters) || entrancePathMeters < step.MinEntranceDistance)
                return TvSpotVerdict.TooNearEntrance;
            // This is written as a negated >= so a NaN distance is rejected as PlayerTooClose.
            if (!(nearestPlayerMeters >= step.MinPlayerDistance)) return TvSpotVerdict.PlayerTooClose;
            return TvSpotVerdict.Accepted;
        }

        /// <summary>
        /// True only when moving to the next step loosens the rule that rejected this spot. Every
        /// other verdict will fail the same way at any step, so there is no point retrying it.
        /// </summary>
        internal static bool Relaxes(TvSpotVerdict verdict, TvLadderStep from, TvLadderStep to)
        {
            switch (verdict) {
                case TvSpotVerdict.Cluttered:
                    return to.Ring < from.Ring;
                case TvSpotVerdict.TooNearEntrance:
                    return to.MinEntranceDistance < from.MinEntranceDistance;
                case TvSpotVerdict.PlayerTooClose:
                    return to.MinPlayerDistance < from.MinPlayerDistance;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the verdict depends on where the players are, so a
        /// sighting or a player's movement can change it.
        /// </summary>
        internal static bool IsPlayerDependent(TvSpotVerdict verdict)
        {
            return verdict == TvSpotVerdict.SeenByPlayer
                || verdict == TvSpotVerdict.PlayerTooClose;
        }

        /// <summary>
        /// A retry is worth it only if tiles were offered and some were turned down for player
        /// reasons, since players can move away later.
        /// </summary>
        internal static bool ShouldRetry(int offered, int playerRejects)
        {
            return offered > 0 && playerRejects > 0;
        }

        // One word per verdict, in verdict order.
        private static readonly string[] VerdictWords = {
            "accepted", "objective", "view", "clutter",
            "ceiling", "seen", "entrance", "near"
        };

        internal static string RejectList(IReadOnlyList<int> byVerdict, int reserved)
        {
            var parts = new List<string>();
            // This starts at 1 so Accepted is never listed. The bound on both arrays tolerates a
            // count list that is longer or shorter than the verdict words.
            for (int v = 1; v < byVerdict.Count && v < VerdictWords.Length; v++) {
                if (byVerdict[v] > 0) {
                    parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0} {1}", VerdictWords[v], byVerdict[v]));
                }
            }
            if (reserved > 0) {
                parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "reserved {0}", reserved));
            }
            return parts.Count == 0 ? "none" : string.Join(", ", parts);
        }

        internal static string GiveUpReason(
            bool deadline, int sweeps, int offeredTiles,
            IReadOnlyList<int> byVerdict, int reserved, string lastReject)
        {
            // This text goes straight into logs. Keep it aligned with the PLAN_FAIL wording it
            // points to.
            string search = offeredTiles == 0
                ? "Core offered no tile at any step (Core's reasons are in its PLAN_FAIL lines)"
                : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Core offered {0} tile(s); the Locust's own checks rejected them: {1}; last reject {2}",
                    offeredTiles, RejectList(byVerdict, reserved), lastReject ?? "none");
            return !deadline
                ? search
                : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "the {0:0} s bound ended the search after {1} sweep(s); {2}",
                    GiveUpSeconds, sweeps, search);
        }

        /// <summary>
        /// Widest yaw, in degrees, at which the doorway still counts as seeing
        /// the screen.
        /// </summary>
        internal const float MaxDoorwayYawDegrees = 45f;

        internal static bool SeesScreen(float yawOffDegrees, int blockedLines)
        {
            // The yaw is compared without taking its absolute value, so the caller must pass a
            // non-negative angle.
            return yawOffDegrees <= MaxDoorwayYawDegrees && blockedLines == 0;
        }

        internal static TvTickStep TickStep(double startedAt, double now, bool sweeping, double retryAt)
        {
            if (Expired(startedAt, now)) return TvTickStep.GiveUp;
            // A running sweep keeps searching without waiting for retryAt. Between sweeps, the
            // search waits out the retry interval.
            return sweeping || now >= retryAt ? TvTickStep.Search : TvTickStep.Wait;
        }

        internal static TvPlacementStatus Outcome(TvSpotVerdict verdict,
            double startedAt, double now)
        {
            // Even an Accepted verdict becomes GaveUp once the 90 s bound has passed.
            if (!Expired(startedAt, now)) return verdict == TvSpotVerdict.Accepted
                ? TvPlacementStatus.Placed : TvPlacementStatus.Pending;
            return TvPlacementStatus.GaveUp;
        }

        private static bool Expired(double startedAt, double now)
        {
            return now >= startedAt + GiveUpSeconds;
        }

        internal static bool IsObjectiveTileName(string tileName)
        {
            // This is a case-insensitive substring match, so any tile whose name contains
            // "objective" is excluded.
            return tileName != null && tileName.IndexOf("Objective", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal const string WesleyObjectiveType = "WesleysInteriorTools.Features.OptionalObjectivePrefab";
        internal static bool IsObjectiveComponent(string typeFullName)
        {
            // This matches on the full type name only, so there is no compile-time dependency on
            // the assembly that defines the type.
            return string.Equals(typeFullName, WesleyObjectiveType, StringComparison.Ordinal);
        }
    }

    internal readonly struct TvPose
    {
        public readonly Vector3 Position;
        public readonly float Yaw;

        public TvPose(Vector3 position, float yaw)
        {
            Position = position;
            Yaw = yaw;
        }
    }
}
