using System;

namespace DalteBex.AI;

/// <summary>
/// A point on the patrol plane.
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
        float deltaX = a.X - b.X;
        float deltaZ = a.Z - b.Z;
        return (float)Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
    }
}

internal static class ModerPatrolLogic
{
    // The territory patrol: landmarks picked through a rotating sector split.
    /// <summary>The first band of the candidate ring never reaches inside this.</summary>
    internal const float RingMinRadius = 20f;
    internal const int RingSectors = 6;

    /// <summary>Fewer ring stops than this after the first band widen the band.</summary>
    internal const int RingMinCount = 4;

    /// <summary>The landing tolerance of a leg.</summary>
    internal const float ArrivalRadius = 3f;

    /// <summary>A leg progress sample: the horizontal distance must close by at least this much
    /// within the stall window.</summary>
    internal const float LegProgressStep = 2f;
    internal const float LegStallSeconds = 25f;

    /// <summary>The ship-edge landmark's distance band from the ship.</summary>
    internal const float ShipEdgeMinDistance = 35f;
    internal const float ShipEdgeMaxDistance = 50f;
    internal const float ShipMargin = 10f;

    /// <summary>Within this range a landmark vigil faces the ship instead of the next landmark.</summary>
    internal const float ShipFacingRange = 80f;

    /// <summary>Every third pick by day, and only while the ship edge lies within twice the
    /// territory radius of the anchor; every second pick at night.</summary>
    internal const int DayShipEdgeEvery = 3;
    internal const int NightShipEdgeEvery = 2;

    internal const float DayShipEdgeReach = 2f;

    /// <summary>Vigil length by what he stopped at: a landmark 4 to 10 seconds, a ship
    /// watch 10 to 20, a noise check 3 to 5.</summary>
    internal const float LandmarkVigilMin = 4f;
    internal const float LandmarkVigilMax = 10f;
    internal const float ShipWatchVigilMin = 10f;
    internal const float ShipWatchVigilMax = 20f;
    internal const float NoiseVigilMin = 3f;
    internal const float NoiseVigilMax = 5f;

    /// <summary>One 60 to 120 degree turn at half the vigil.</summary>
    internal const float VigilTurnMin = 60f;
    internal const float VigilTurnMax = 120f;

    /// <summary>What counts as a noise to check: a player sound at half loudness or more,
    /// within 40.</summary>
    internal const float NoiseMinLoudness = 0.5f;
    internal const float NoiseMaxDistance = 40f;

    internal const float NoiseCooldownSeconds = 20f;

    /// <summary>A noise through a wall counts at half loudness - the distance gets none.</summary>
    internal const float NoiseOcclusionFactor = 0.5f;

    /// <summary>A noise played more often than this in one spot is ignored.</summary>
    internal const int NoiseMaxRepeats = 15;

    /// <summary>The sentinel for "no investigation has won yet".</summary>
    internal const float NoNoiseYet = float.NegativeInfinity;

    /// <summary>At most one candidate per sector around the anchor, the one nearest the band's
    /// middle radius; the band widens when too few sectors fill.</summary>
    internal static int[] SelectRing(ModerFlatPoint anchor, ModerFlatPoint[] candidates,
        float territoryRadius, double rotation01)
    {
        if (candidates == null || candidates.Length == 0)
        {
            return Array.Empty<int>();
        }
        // The outer radius uses LegStallSeconds, which is 25, as its floor; changing the stall
        // timeout also changes the ring size.
        float upper = Math.Max(territoryRadius, LegStallSeconds);
        float middle = (RingMinRadius + upper) * 0.5f;
        // The rotation turns where the sector boundaries fall, so different rolls divide the same
        // candidates differently.
        double sectorBase = Clamp01(rotation01) * 360.0;
        Span<int> best = stackalloc int[RingSectors];
        Span<float> bestPull = stackalloc float[RingSectors];
        for (int sector = 0; sector < RingSectors; sector++)
        {
            best[sector] = -1;
            bestPull[sector] = float.PositiveInfinity;
        }
        // Three bands in order: the designed one, a widened one with a twice-radius cap,
        // then no cap at all.
        int landmarks = 0;
        for (int band = 0; band < 3; band++)
        {
            // The widened band runs only when the first band filled fewer than four sectors. The
            // uncapped band runs only when fewer than two were filled.
            if (band == 1 && landmarks >= RingMinCount || band == 2 && landmarks >= 2)
            {
                break;
            }
            // Band floors are 20, 10 and 5. The caps are the upper radius, twice that, and
            // unlimited.
            float lower = band == 0 ? RingMinRadius : band == 1 ? 10f : 5f;
            float cap = band == 2 ? float.PositiveInfinity
                : band == 1 ? upper * 2f : upper;
            int filled = 0;
            for (int sector = 0; sector < RingSectors; sector++)
            {
                // Sectors won in an earlier band are frozen, so later bands fill only the sectors
                // still empty.
                if (best[sector] >= 0)
                {
                    filled |= 1 << sector;
                }
            }
            for (int index = 0; index < candidates.Length; index++)
            {
                float distance = ModerFlatPoint.Distance(anchor, candidates[index]);
                if (distance < lower || distance > cap)
                {
                    continue;
                }
                double degrees = Math.Atan2(candidates[index].Z - anchor.Z, candidates[index].X - anchor.X)
                    * (180.0 / Math.PI);
                if (degrees < 0.0)
                {
                    degrees += 360.0;
                }
                degrees -= sectorBase;
                if (degrees < 0.0)
                {
                    degrees += 360.0;
                }
                // Min guards a rounding error at 360 degrees that would otherwise produce sector
                // 6.
                int sector = Math.Min((int)(degrees / (360.0 / RingSectors)), RingSectors - 1);
                if ((filled & (1 << sector)) != 0)
                {
                    continue;
                }
                float pull = Math.Abs(distance - middle);
                // Ties keep the earlier candidate, because the test is strict.
                if (pull >= bestPull[sector])
                {
                    continue;
                }
                if (best[sector] < 0)
                {
                    landmarks++;
                }
                best[sector] = index;
                bestPull[sector] = pull;
            }
        }
        if (landmarks == 0)
        {
            return Array.Empty<int>();
        }
        // The legs come out in sector order, so the ring runs around the anchor in angle order.
        int[] legs = new int[landmarks];
        int count = 0;
        for (int sector = 0; sector < RingSectors; sector++)
        {
            if (best[sector] >= 0)
            {
                legs[count++] = best[sector];
            }
        }
        return legs;
    }

    /// <summary>A random first stop, then the next one, or on a ring of more than three a
    /// quarter of the time the one after it.</summary>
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
        double roll = Clamp01(roll01);
        if (current < 0)
        {
            // The first stop is uniform over the ring; a roll of 1 is clamped to the last index.
            return Math.Min((int)(roll * ringCount), ringCount - 1);
        }
        // Rolls at 0.75 or above skip one stop, but only on rings of four or more. On three a skip
        // would just reverse the direction.
        int step = ringCount > 3 && roll >= 0.75 ? 2 : 1;
        return (current + step) % ringCount;
    }

    internal static int NearestRingIndex(ModerFlatPoint position, ModerFlatPoint[] ring, int exclude)
    {
        if (ring == null || ring.Length == 0)
        {
            return -1;
        }
        int best = -1;
        float bestSq = float.PositiveInfinity;
        for (int index = 0; index < ring.Length; index++)
        {
            // The excluded index is ignored on a one-stop ring so the only stop can still be
            // returned.
            if (ring.Length <= 1 || index != exclude)
            {
                float deltaX = position.X - ring[index].X;
                float deltaZ = position.Z - ring[index].Z;
                float squared = deltaX * deltaX + deltaZ * deltaZ;
                if (squared < bestSq)
                {
                    best = index;
                    bestSq = squared;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// The closest candidate whose distance from the ship sits in the edge band (honoring the
    /// ship margin floor). -1 when none qualifies.
    /// </summary>
    internal static int PickShipEdge(float[] shipEdgeDistances)
    {
        if (shipEdgeDistances == null || shipEdgeDistances.Length == 0)
        {
            return -1;
        }
        // The floor is the larger of the band minimum and the ship margin, so raising the margin
        // past 35 narrows the band.
        float low = Math.Max(ShipEdgeMinDistance, ShipMargin);
        float best = float.PositiveInfinity;
        int pick = -1;
        for (int index = 0; index < shipEdgeDistances.Length; index++)
        {
            float distance = shipEdgeDistances[index];
            if (distance >= low && distance <= ShipEdgeMaxDistance && distance < best)
            {
                pick = index;
                best = distance;
            }
        }
        return pick;
    }

    internal static bool IsNight(float normalizedTimeOfDay, float nightStart)
    {
        return normalizedTimeOfDay >= nightStart;
    }

    /// <summary>
    /// The shipside landmark replaces every third territory pick by day and every second at
    /// night.
    /// </summary>
    internal static bool PicksShipEdge(int pickNumber, bool night, bool shipEdgeKnown,
        float shipEdgeFromAnchor, float territoryRadius)
    {
        // Pick zero never picks the ship edge. By day the edge also has to lie within twice the
        // territory radius of the anchor.
        return shipEdgeKnown && pickNumber >= 1
            && (night ? pickNumber % NightShipEdgeEvery == 0
                : pickNumber % DayShipEdgeEvery == 0
                    && shipEdgeFromAnchor <= DayShipEdgeReach * territoryRadius);
    }

    /// <summary>A landmark that is the shipside pick is watched like one, only at night.</summary>
    internal static ModerVigilKind LandmarkVigilKind(bool shipEdgeLandmark, bool night)
    {
        return shipEdgeLandmark && night ? ModerVigilKind.ShipWatch : ModerVigilKind.Landmark;
    }

    internal static float VigilSeconds(ModerVigilKind kind, double roll01)
    {
        float low = LandmarkVigilMin;
        float high = LandmarkVigilMax;
        switch (kind)
        {
            case ModerVigilKind.ShipWatch:
                low = ShipWatchVigilMin;
                high = ShipWatchVigilMax;
                break;
            case ModerVigilKind.Noise:
                low = NoiseVigilMin;
                high = NoiseVigilMax;
                break;
        }
        // ShipWatch is 10 to 20 seconds and Noise is 3 to 5; every other kind falls back to the
        // landmark range of 4 to 10.
        return (float)(low + (high - low) * Clamp01(roll01));
    }

    /// <summary>
    /// What the body faces mid-vigil: the noise on a noise vigil, the ship on a ship watch or
    /// when it is near, the next landmark otherwise.
    /// </summary>
    internal static ModerVigilFacing VigilFacing(ModerVigilKind kind, float distanceToShip)
    {
        if (kind == ModerVigilKind.Noise)
        {
            return ModerVigilFacing.Noise;
        }
        return kind == ModerVigilKind.ShipWatch || distanceToShip <= ShipFacingRange
            ? ModerVigilFacing.Ship
            : ModerVigilFacing.NextLandmark;
    }

    /// <summary>One 60-to-120-degree turn; the lower half of the roll turns one way, the upper
    /// half the other.</summary>
    internal static float VigilTurnDegrees(double roll01)
    {
        double roll = Clamp01(roll01);
        double sign = roll < 0.5 ? -1.0 : 1.0;
        // Each half of the roll is stretched over the full turn range. Example: a roll of 0.25
        // gives -90 degrees and 0.75 gives +90.
        double magnitude = roll < 0.5 ? roll * 2.0 : (roll - 0.5) * 2.0;
        return (float)(sign * (VigilTurnMin + (VigilTurnMax - VigilTurnMin) * magnitude));
    }

    internal static bool VigilTurnDue(float elapsed, float duration, bool turned)
    {
        // The turn is due once, at the halfway point; the caller has to set turned so it does not
        // repeat.
        return !turned && elapsed >= duration * 0.5f;
    }

    /// <summary>A leg's opening progress sample.</summary>
    internal static ModerLeg StartLeg(float distance, float now)
    {
        return new ModerLeg
        {
            BestDistance = distance,
            ProgressTime = now
        };
    }

    internal static bool Arrived(float distance)
    {
        return distance <= ArrivalRadius;
    }

    /// <summary>Advances the progress window and tests the budget; the caller re-picks a leg
    /// when this says so.</summary>
    internal static bool LegStalled(ref ModerLeg leg, float distance, float now)
    {
        // Progress counts only in steps of 2 or more below the best distance so far, so small
        // jitter never resets the stall timer.
        if (distance <= leg.BestDistance - LegProgressStep)
        {
            leg.BestDistance = distance;
            leg.ProgressTime = now;
        }
        return now - leg.ProgressTime >= LegStallSeconds;
    }

    /// <summary>The noise-acceptance rules: a player noise at half loudness or more after the
    /// wall factor, within 40 m, outside the ship margin, past the cooldown since the last
    /// investigation, and not repeated too often in one spot.</summary>
    internal static bool AcceptsNoise(bool fromPlayer, float loudness, bool occluded, float distance,
        bool insideShipMargin, float now, float lastInvestigation, int timesPlayedInOneSpot)
    {
        // Occlusion halves only the loudness. A wall-muffled sound therefore needs a raw loudness
        // of 1.0, and the 40 limit does not change.
        return fromPlayer && loudness * (occluded ? NoiseOcclusionFactor : 1f) >= NoiseMinLoudness
            && distance <= NoiseMaxDistance && !insideShipMargin
            && now - lastInvestigation >= NoiseCooldownSeconds
            && timesPlayedInOneSpot <= NoiseMaxRepeats;
    }

    internal static bool IsPlayerNoise(int noiseID)
    {
        // The listed IDs are excluded and every other ID counts as a player noise.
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

    private static double Clamp01(double value)
    {
        if (double.IsNaN(value) || value < 0.0) return 0.0;
        return value > 1.0 ? 1.0 : value;
    }
}
