/*
 * Flags position jumps that accepted movement does not explain. Callers add up each accepted
 * displacement, and Observe subtracts that sum from the change since the previous sample, compares
 * the remainder's squared length with the squared threshold, and then clears the sum. A separate
 * revision value reports changes between calls. Neither check fires on its first sample.
 */
using BeldaRa.Motion;

namespace BeldaRa.AI;

internal struct ChoirWarpDetector
{
    private bool _sampled;
    private Vec3 _previousPosition;
    private Vec3 _acceptedDisplacement;
    private bool _revisionSampled;
    private uint _revision;

    // Accepted agent and authored displacement is not anomalous movement.
    internal void AcceptMovement(Vec3 before, Vec3 after)
    {
        _acceptedDisplacement += after - before;
    }

    internal void AcceptInterpolation(Vec3 displacement)
    {
        _acceptedDisplacement += displacement;
    }

    internal bool ObserveRevision(uint revision)
    {
        bool changed = _revisionSampled && revision != _revision;
        _revisionSampled = true;
        _revision = revision;
        return changed;
    }

    internal bool Observe(Vec3 position, float teleportDistance)
    {
        // Example: previous (0,0,0), accepted (3,0,0) and now (4,0,0) leave 1; with a threshold of
        // 2, 1 is under 4, so no teleport is reported.
        Vec3 displacement = position - _previousPosition - _acceptedDisplacement;
        bool teleported = _sampled && displacement.LengthSquared > teleportDistance * teleportDistance;
        _sampled = true;
        _previousPosition = position;
        _acceptedDisplacement = Vec3.Zero;
        return teleported;
    }
}
