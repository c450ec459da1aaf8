/*
 * Decides where the haunting figure may stand around a target. CandidateOffset turns two numbers
 * in [0,1] into a horizontal offset inside a square. Check then runs a candidate through an
 * ordered series of tests and returns the first failure, or Accepted if all pass. The view test
 * compares the offset's horizontal direction with the view direction against a half-angle cosine
 * that is computed once.
 */
using System;
using UnityEngine;

namespace RalraTec
{
    internal static class BoiledOneHauntPlacement
    {
        private static readonly double ViewLimitCosine = Math.Cos(BoiledOneHauntTuning.PlacementViewHalfAngleDegrees * Math.PI / 180.0);
        private const double CosineTolerance = 0.000001;

        public static void CandidateOffset(double u, double v, out float offsetX, out float offsetZ)
        {
            // Linear map: u = 0 gives -PlacementHalfExtent, 0.5 gives 0 and 1 gives
            // +PlacementHalfExtent; the same applies to v.
            offsetX = (float)((u * 2.0 - 1.0) * BoiledOneHauntTuning.PlacementHalfExtent);
            offsetZ = (float)((v * 2.0 - 1.0) * BoiledOneHauntTuning.PlacementHalfExtent);
        }

        public static BoiledOnePlacementVerdict Check(in BoiledOnePlacementCandidate candidate)
        {
            if (!candidate.OnNavMesh)
            {
                return BoiledOnePlacementVerdict.OffNavMesh;
            }

            // Uses the same 11.43 bound as CandidateOffset, so offsets from that method always
            // pass this check.
            if (Math.Abs(candidate.OffsetX) > BoiledOneHauntTuning.PlacementHalfExtent || Math.Abs(candidate.OffsetZ) > BoiledOneHauntTuning.PlacementHalfExtent)
            {
                return BoiledOnePlacementVerdict.OutsideSquare;
            }

            // The order sets which verdict is reported when several tests fail, e.g. a spot that
            // is both in view and too close reports InView.
            if (IsInView(in candidate))
            {
                return BoiledOnePlacementVerdict.InView;
            }

            double x = candidate.OffsetX;
            double y = candidate.OffsetY;
            double z = candidate.OffsetZ;
            // This distance includes the vertical offset, unlike the square and view tests, which
            // use only X and Z.
            if (Math.Sqrt(x * x + y * y + z * z) <= BoiledOneHauntTuning.PlacementMinDistance)
            {
                return BoiledOnePlacementVerdict.TooClose;
            }

            if (candidate.InShip)
            {
                return BoiledOnePlacementVerdict.InShip;
            }

            if (!candidate.LineClear)
            {
                return BoiledOnePlacementVerdict.LineBlocked;
            }

            return candidate.BodyRoom ? BoiledOnePlacementVerdict.Accepted : BoiledOnePlacementVerdict.NoBodyRoom;
        }

        private static bool IsInView(in BoiledOnePlacementCandidate candidate)
        {
            double viewDistance = Math.Sqrt(candidate.ViewX * (double)candidate.ViewX + candidate.ViewZ * (double)candidate.ViewZ);
            double horizontalDistance = Math.Sqrt(candidate.OffsetX * (double)candidate.OffsetX + candidate.OffsetZ * (double)candidate.OffsetZ);
            // A zero-length view or offset has no direction, so it is counted as in view and the
            // candidate is rejected.
            if (viewDistance <= 0.0 || horizontalDistance <= 0.0)
            {
                return true;
            }

            double cosine = (candidate.ViewX * (double)candidate.OffsetX + candidate.ViewZ * (double)candidate.OffsetZ) / (viewDistance * horizontalDistance);
            // The tolerance counts offsets that lie exactly on the cone edge as in view. An offset
            // straight along the view gives cosine 1 and is always in view.
            return cosine >= ViewLimitCosine - CosineTolerance;
        }
    }
}
