/*
 * Pure patrol rules for a roaming agent on the horizontal plane. They pick a ring of landmark
 * points around an anchor, step around that ring, decide when to visit a ship edge instead, size
 * and aim pauses at landmarks, detect arrival and stalled legs, and filter noises worth
 * investigating. Nothing here holds state except ModerLeg, which the caller creates with StartLeg
 * and passes back by reference to LegStalled. Random choices arrive as rolls in [0,1] that Clamp01
 * clamps, so the caller owns the randomness and the same roll always gives the same result.
 */
using System;

namespace DalteBex.AI;

/// <summary>
/// Point on the ground plane; height is dropped, so distances ignore vertical separation.
/// </summary>
internal readonly struct ModerFlatPoint
{
    internal readonly float X;
    internal readonly float Z;

    internal ModerFlatPoint(float x, float z)
    {
        X = x;
        Z = z;
    }

    internal static float Distance(ModerFlatPoint a, ModerFlatPoint b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }
}

internal static class ModerPatrolLogic
{
    internal const float RingMinRadius = 20f;
    internal const int RingSectors = 6;
    internal const int RingMinCount = 4;
    internal const float ArrivalRadius = 3f;
    internal const float LegProgressStep = 2f;
    internal const float LegStallSeconds = 25f;
    internal const float ShipEdgeMinDistance = 35f;
    internal const float ShipEdgeMaxDistance = 50f;
    internal const float ShipMargin = 10f;
    internal const float ShipFacingRange = 80f;
    internal const int DayShipEdgeEvery = 3;
    internal const int NightShipEdgeEvery = 2;
    internal const float DayShipEdgeReach = 2f;
    internal const float LandmarkVigilMin = 4f;
    internal const float LandmarkVigilMax = 10f;
    internal const float ShipWatchVigilMin = 10f;
    internal const float ShipWatchVigilMax = 20f;
    internal const float NoiseVigilMin = 3f;
    internal const float NoiseVigilMax = 5f;
    internal const float VigilTurnMin = 60f;
    internal const float VigilTurnMax = 120f;
    internal const float NoiseMinLoudness = 0.5f;
    internal const float NoiseMaxDistance = 40f;
    internal const float NoiseCooldownSeconds = 20f;
    internal const float NoiseOcclusionFactor = 0.5f;
    internal const int NoiseMaxRepeats = 15;
    internal const float NoNoiseYet = float.NegativeInfinity;

    /// <summary>
    /// Returns indices into candidates, at most one per 60-degree sector around the anchor, listed
    /// in sector order starting from the rotated base angle. Empty input, or no candidate in any
    /// accepted distance band, gives an empty array.
    /// </summary>
    internal static int[] SelectRing(ModerFlatPoint anchor, ModerFlatPoint[] candidates,
        float territoryRadius, double rotation01)
    {
        if (candidates == null || candidates.Length == 0)
        {
            return Array.Empty<int>();
        }

        // The outer edge of the preferred band is the territory radius, but never less than 25.
        // For a radius of 40, max is 40 and bandCenter is 30, so a candidate 28 away scores 2.
        float max = Math.Max(territoryRadius, LegStallSeconds);
        float bandCenter = (RingMinRadius + max) * 0.5f;
        // rotation01 turns every sector boundary together, so different rolls split the same
        // candidates into different groups.
        double baseAngle = Clamp01(rotation01) * 360.0;

        Span<int> bestIndex = stackalloc int[RingSectors];
        Span<float> bestScore = stackalloc float[RingSectors];
        for (int s = 0; s < RingSectors; s++)
        {
            bestIndex[s] = -1;
            bestScore[s] = float.PositiveInfinity;
        }

        int filled = 0;
        // Pass 0 accepts distances in [20, max]. Pass 1 runs only if fewer than 4 sectors are
        // filled and accepts [10, 2*max]. Pass 2 runs only if fewer than 2 are filled and accepts
        // anything from 5 up.
        for (int pass = 0; pass < 3; pass++)
        {
            if (pass == 1 && filled >= RingMinCount)
            {
                break;
            }
            if (pass == 2 && filled >= 2)
            {
                break;
            }

            float minDist;
            switch (pass)
            {
                case 1: minDist = 10f; break;
                case 0: minDist = 20f; break;
                default: minDist = 5f; break;
            }

            float maxDist;
            switch (pass)
            {
                case 1: maxDist = max * 2f; break;
                case 0: maxDist = max; break;
                default: maxDist = float.PositiveInfinity; break;
            }

            // The mask is taken at the start of each pass, so a sector filled by an earlier,
            // stricter pass is locked. Within the current pass, a sector can still be won by a
            // better score.
            int filledMask = 0;
            for (int s = 0; s < RingSectors; s++)
            {
                if (bestIndex[s] >= 0)
                {
                    filledMask |= 1 << s;
                }
            }

            for (int i = 0; i < candidates.Length; i++)
            {
                float dist = ModerFlatPoint.Distance(anchor, candidates[i]);
                if (dist < minDist || dist > maxDist)
                {
                    continue;
                }

                double angle = Math.Atan2(candidates[i].Z - anchor.Z, candidates[i].X - anchor.X) * 180.0 / Math.PI;
                if (angle < 0)
                {
                    angle += 360.0;
                }
                angle -= baseAngle;
                if (angle < 0)
                {
                    angle += 360.0;
                }

                // Min keeps an angle that rounds to exactly 360 inside the last sector.
                int sector = Math.Min((int)(angle / 60.0), RingSectors - 1);
                if ((filledMask & (1 << sector)) != 0)
                {
                    continue;
                }

                float score = Math.Abs(dist - bandCenter);
                // Ties keep the earlier candidate, because only a strictly lower distance from
                // bandCenter replaces it.
                if (score >= bestScore[sector])
                {
                    continue;
                }

                if (bestIndex[sector] < 0)
                {
                    filled++;
                }
                bestIndex[sector] = i;
                bestScore[sector] = score;
            }
        }

        if (filled == 0)
        {
            return Array.Empty<int>();
        }

        var ring = new int[filled];
        int w = 0;
        for (int s = 0; s < RingSectors; s++)
        {
            if (bestIndex[s] >= 0)
            {
                ring[w++] = bestIndex[s];
            }
        }

        return ring;
    }

    /// <summary>
    /// Returns -1 for an empty ring and 0 for a single entry. With no current index the start is
    /// uniform by roll. After that the walk advances by one, or by two when the roll is at least
    /// 0.75 and there are more than 3 entries. For example, with 5 entries, current 4 and roll 0.8,
    /// the result is (4+2)%5 = 1.
    /// </summary>
    internal static int NextRingIndex(int current, int ringCount, double roll01)
    {
        if (ringCount <= 0)
        {
            return -1;
        }
        if (ringCount == 1)
        {
            return 0;
        }

        double r = Clamp01(roll01);
        if (current < 0)
        {
            return Math.Min((int)(r * ringCount), ringCount - 1);
        }

        int skip = ringCount > 3 && r >= 0.75 ? 2 : 1;
        return (current + skip) % ringCount;
    }

    /// <summary>
    /// Squared distances are compared so no square root is needed; ties keep the lower index.
    /// exclude is honoured only when the ring has more than one point, so a single-point ring still
    /// returns 0.
    /// </summary>
    internal static int NearestRingIndex(ModerFlatPoint position, ModerFlatPoint[] ring, int exclude)
    {
        if (ring == null || ring.Length == 0)
        {
            return -1;
        }

        int best = -1;
        float bestSqr = float.PositiveInfinity;
        for (int i = 0; i < ring.Length; i++)
        {
            if (ring.Length > 1 && i == exclude)
            {
                continue;
            }

            float dx = position.X - ring[i].X;
            float dz = position.Z - ring[i].Z;
            float sqr = dx * dx + dz * dz;
            if (sqr < bestSqr)
            {
                best = i;
                bestSqr = sqr;
            }
        }

        return best;
    }

    internal static int PickShipEdge(float[] shipEdgeDistances)
    {
        if (shipEdgeDistances == null || shipEdgeDistances.Length == 0)
        {
            return -1;
        }

        // The lower bound is the larger of 35 and 10, which is 35. For distances {60, 42, 38},
        // index 2 wins because 38 is the smallest value inside [35, 50]. If no distance is in
        // range, the result is -1.
        float min = Math.Max(ShipEdgeMinDistance, ShipMargin);
        float bestScore = float.PositiveInfinity;
        int best = -1;
        for (int i = 0; i < shipEdgeDistances.Length; i++)
        {
            float d = shipEdgeDistances[i];
            if (d >= min && d <= ShipEdgeMaxDistance && d < bestScore)
            {
                best = i;
                bestScore = d;
            }
        }

        return best;
    }

    internal static bool IsNight(float normalizedTimeOfDay, float nightStart)
    {
        return normalizedTimeOfDay >= nightStart;
    }

    /// <summary>
    /// pickNumber counts from 1. By day every third pick qualifies, but only if the ship edge lies
    /// within twice the territory radius of the anchor; at night every second pick qualifies. Pick
    /// 6 qualifies in both cases.
    /// </summary>
    internal static bool PicksShipEdge(int pickNumber, bool night, bool shipEdgeKnown,
        float shipEdgeFromAnchor, float territoryRadius)
    {
        if (!shipEdgeKnown || pickNumber < 1)
        {
            return false;
        }

        if (!night)
        {
            return pickNumber % DayShipEdgeEvery == 0 && shipEdgeFromAnchor <= DayShipEdgeReach * territoryRadius;
        }

        return pickNumber % NightShipEdgeEvery == 0;
    }

    internal static ModerVigilKind LandmarkVigilKind(bool shipEdgeLandmark, bool night)
    {
        return shipEdgeLandmark && night ? ModerVigilKind.ShipWatch : ModerVigilKind.Landmark;
    }

    /// <summary>
    /// Linear in the roll between the kind's minimum and maximum; any kind other than ShipWatch or
    /// Noise uses the landmark range. ShipWatch with a roll of 0.5 gives 15 seconds.
    /// </summary>
    internal static float VigilSeconds(ModerVigilKind kind, double roll01)
    {
        float min = LandmarkVigilMin;
        float max = LandmarkVigilMax;
        switch (kind)
        {
            case ModerVigilKind.ShipWatch:
                min = ShipWatchVigilMin;
                max = ShipWatchVigilMax;
                break;
            case ModerVigilKind.Noise:
                min = NoiseVigilMin;
                max = NoiseVigilMax;
                break;
        }

        return (float)(min + (max - min) * Clamp01(roll01));
    }

    internal static ModerVigilFacing VigilFacing(ModerVigilKind kind, float distanceToShip)
    {
        if (kind == ModerVigilKind.Noise)
        {
            return ModerVigilFacing.Noise;
        }

        // A ship watch always faces the ship. A plain landmark faces the ship only within 80 units
        // of it, otherwise it faces the next landmark.
        return kind == ModerVigilKind.ShipWatch || distanceToShip <= ShipFacingRange
            ? ModerVigilFacing.Ship
            : ModerVigilFacing.NextLandmark;
    }

    /// <summary>
    /// The lower half of the roll gives a negative turn and the upper half a positive one, each
    /// rescaled over 60 to 120 degrees. A roll of 0.25 gives -90, and 0.75 gives +90.
    /// </summary>
    internal static float VigilTurnDegrees(double roll01)
    {
        double r = Clamp01(roll01);
        bool left = r < 0.5;
        double within = left ? r * 2.0 : (r - 0.5) * 2.0;
        float degrees = (float)(VigilTurnMin + (VigilTurnMax - VigilTurnMin) * within);
        return left ? -degrees : degrees;
    }

    /// <summary>
    /// Fires once per vigil, at the halfway point, after which the caller sets turned.
    /// </summary>
    internal static bool VigilTurnDue(float elapsed, float duration, bool turned)
    {
        return !turned && elapsed >= duration * 0.5f;
    }

    internal static ModerLeg StartLeg(float distance, float now)
    {
        return new ModerLeg { BestDistance = distance, ProgressTime = now };
    }

    internal static bool Arrived(float distance)
    {
        return distance <= ArrivalRadius;
    }

    /// <summary>
    /// Progress counts only when the distance drops at least 2 units below the best so far; smaller
    /// gains do not reset the clock. The leg is stalled after 25 seconds without such a drop. The
    /// caller's leg is updated in place.
    /// </summary>
    internal static bool LegStalled(ref ModerLeg leg, float distance, float now)
    {
        if (distance <= leg.BestDistance - LegProgressStep)
        {
            leg.BestDistance = distance;
            leg.ProgressTime = now;
        }

        return now - leg.ProgressTime >= LegStallSeconds;
    }

    internal static bool AcceptsNoise(bool fromPlayer, float loudness, bool occluded, float distance,
        bool insideShipMargin, float now, float lastInvestigation, int timesPlayedInOneSpot)
    {
        // More than 15 repeats in one spot rejects the noise, so 15 is still accepted.
        if (!fromPlayer || insideShipMargin || distance > NoiseMaxDistance || timesPlayedInOneSpot > NoiseMaxRepeats)
        {
            return false;
        }

        // Occlusion halves the loudness, so a loudness of 0.8 behind cover becomes 0.4 and falls
        // below the 0.5 floor.
        if ((occluded ? loudness * NoiseOcclusionFactor : loudness) < NoiseMinLoudness)
        {
            return false;
        }

        // With lastInvestigation set to NoNoiseYet, the difference is positive infinity, so the
        // first noise always passes the cooldown.
        return now - lastInvestigation >= NoiseCooldownSeconds;
    }

    /// <summary>
    /// The listed IDs are treated as not from the player; every other ID counts as player noise.
    /// </summary>
    internal static bool IsPlayerNoise(int noiseID)
    {
        switch (noiseID)
        {
            case 75:
            case 546:
            case 911:
            case 1105:
            case 1115:
            case 10111:
            case 14152:
            case 24751:
            case 91911:
            case 99611:
            case 245403:
            case 675188:
            case 675189:
            case 931208:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// NaN and negatives map to 0, and values above 1 map to 1.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (double.IsNaN(value) || value < 0)
        {
            return 0;
        }
        return value > 1 ? 1 : value;
    }
}
