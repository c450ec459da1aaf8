/*
 * Decides whether chest and head points are lit when the ambient is power-off, night or ship-off.
 * Evaluate returns an Ambient verdict for any other ambient. Otherwise it uses Reaches to test
 * each candidate against the chest, and spot lights also against the head. KeepNearest gathers the
 * nearest reaching pairs into the caller's buffer, and the caller's ray test then checks them
 * nearest first. The first clear ray gives LitBy. If no ray is clear, the verdict is Overflow when
 * more pairs reached than were kept, and Dark otherwise.
 */
using System;
using System.Collections.Generic;

namespace SyroLix;

internal static class HushdollDarkness
{
    internal const float EvaluationIntervalSeconds = 1f;
    internal const float HeldItemRefreshSeconds = 2f;
    /// <summary>
    /// A candidate whose chest distance exceeds this is dropped before any pair is kept, even when
    /// its own Range is larger.
    /// </summary>
    internal const float CandidateRadiusMetres = 30f;
    // Hard cap on nearest-pair ray traces per evaluation, bounding physics cost.
    internal const int RayBudget = 8;
    internal const int DarkEvaluationsToEnter = 2;
    internal const float RayEndClearanceMetres = 0.2f;
    internal const float FacilityMaxHeight = -80f;

    /// <summary>
    /// Only these three ambients lead Evaluate into the light search; any other value, unnamed ones
    /// included, yields an Ambient reading.
    /// </summary>
    internal static bool IsOff(DarknessAmbient ambient) => ambient switch
    {
        DarknessAmbient.PowerOff or DarknessAmbient.Night or DarknessAmbient.ShipOff => true,
        _ => false
    };

    internal static string DescribeAmbient(DarknessAmbient ambient) => ambient switch
    {
        DarknessAmbient.PowerOn => "power-on",
        DarknessAmbient.PowerOff => "power-off",
        DarknessAmbient.Day => "day",
        DarknessAmbient.Night => "night",
        DarknessAmbient.ShipOn => "ship-on",
        DarknessAmbient.ShipOff => "ship-off",
        _ => "no-ambient-rule",
    };

    internal static string DescribePoint(DarknessPoint point) =>
        point == DarknessPoint.Head ? "head" : "chest";

    internal static string DescribeRay(DarknessRay ray) => ray switch
    {
        DarknessRay.Clear => "clear",
        DarknessRay.Blocked => "blocked",
        _ => "untested",
    };

    /// <summary>
    /// Distance is always written, even on a false result. A NaN distance or NaN Range fails the
    /// negated comparison. Lights that are not spots reach anything in range, as does a point
    /// sitting on the light itself. A spot with a zero, NaN or infinite forward vector also
    /// reaches. Otherwise the angle off the forward axis must be at most half of SpotAngle: with
    /// SpotAngle 60, a point 25 degrees off axis reaches and one 35 degrees off does not.
    /// </summary>
    internal static bool Reaches(in DarknessCandidate candidate, PerceptionPoint point, out float distance)
    {
        double dx = point.X - candidate.Position.X;
        double dy = point.Y - candidate.Position.Y;
        double dz = point.Z - candidate.Position.Z;
        double d = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        distance = (float)d;
        if (!(distance <= candidate.Range))
        {
            return false;
        }

        if (!candidate.Spot || d < 1e-4)
        {
            return true;
        }

        double fx = candidate.Forward.X;
        double fy = candidate.Forward.Y;
        double fz = candidate.Forward.Z;
        double fn = Math.Sqrt((fx * fx) + (fy * fy) + (fz * fz));
        if (!(fn > 1e-6) || double.IsInfinity(fn))
        {
            return true;
        }

        double cos = ((fx * dx) + (fy * dy) + (fz * dz)) / (fn * d);
        // Rounding can push the quotient just past ±1, where Acos returns NaN and the angle test
        // would then always fail.
        cos = Math.Max(-1.0, Math.Min(1.0, cos));
        double angle = Math.Acos(cos) * 180.0 / Math.PI;
        return angle <= candidate.SpotAngle * 0.5;
    }

    // candidates may be null, and a flashlight only counts where the caller
    // asks it to. The nearest buffer is the caller's, so a reading allocates
    // nothing once that buffer exists.
    internal static DarknessReading Evaluate(
        DarknessAmbient ambient,
        PerceptionPoint chest,
        PerceptionPoint head,
        List<DarknessCandidate> candidates,
        bool flashlightCountsAsLight,
        DarknessPair[] nearest,
        DarknessRayTest rayTest)
    {
        // This is checked before the ambient, so a short buffer throws even when the reading would
        // have been Ambient.
        if (nearest == null || nearest.Length < RayBudget)
        {
            throw new ArgumentException("The nearest-pair buffer must hold the ray budget.", nameof(nearest));
        }

        if (rayTest == null)
        {
            throw new ArgumentNullException(nameof(rayTest));
        }

        if (!IsOff(ambient))
        {
            return new DarknessReading(
                DarknessVerdict.Ambient, ambient, -1, DarknessPoint.Chest, 0f, 0, 0, 0);
        }

        int lit = 0;
        int kept = 0;
        // Null candidates count as an empty list and end as Dark with all counts zero.
        int n = candidates != null ? candidates.Count : 0;
        for (int i = 0; i < n; i++)
        {
            DarknessCandidate candidate = candidates[i];
            if (candidate.Flashlight && !flashlightCountsAsLight)
            {
                continue;
            }

            bool chestReaches = Reaches(in candidate, chest, out float chestDistance);
            // The radius cut uses the chest distance for both points, so a NaN distance also skips
            // the candidate.
            if (!(chestDistance <= CandidateRadiusMetres))
            {
                continue;
            }

            // lit counts pairs, not candidates, so a spot that reaches both points adds two.
            if (chestReaches)
            {
                lit++;
                KeepNearest(nearest, ref kept, i, DarknessPoint.Chest, chestDistance);
            }

            if (candidate.Spot && Reaches(in candidate, head, out float headDistance))
            {
                lit++;
                KeepNearest(nearest, ref kept, i, DarknessPoint.Head, headDistance);
            }
        }

        // rays never exceeds kept, and kept never exceeds RayBudget.
        int rays = 0;
        for (int i = 0; i < kept; i++)
        {
            rays++;
            bool clear = rayTest(nearest[i].CandidateIndex, nearest[i].Point, nearest[i].Distance);
            nearest[i].Ray = clear ? DarknessRay.Clear : DarknessRay.Blocked;
            if (clear)
            {
                return new DarknessReading(
                    DarknessVerdict.LitBy, ambient, nearest[i].CandidateIndex,
                    nearest[i].Point, nearest[i].Distance, lit, kept, rays);
            }
        }

        // With 10 pairs lit, 8 kept and all 8 blocked, the verdict is Overflow, because two
        // farther pairs were never traced.
        return new DarknessReading(
            lit > kept ? DarknessVerdict.Overflow : DarknessVerdict.Dark,
            ambient, -1, DarknessPoint.Chest, 0f, lit, kept, rays);
    }

    // Sorted nearest-first. Anything farther than every kept pair costs nothing.
    private static void KeepNearest(DarknessPair[] nearest, ref int kept, int candidateIndex, DarknessPoint point, float distance)
    {
        int slot;
        if (kept < RayBudget)
        {
            slot = kept++;
        }
        else if (distance < nearest[RayBudget - 1].Distance)
        {
            slot = RayBudget - 1;
        }
        else
        {
            return;
        }

        while (slot > 0 && distance < nearest[slot - 1].Distance)
        {
            nearest[slot] = nearest[slot - 1];
            slot--;
        }

        nearest[slot] = new DarknessPair
        {
            CandidateIndex = candidateIndex,
            Point = point,
            Distance = distance,
            Ray = DarknessRay.Untested,
        };
    }
}
