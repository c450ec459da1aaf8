using Unity.Netcode;
using UnityEngine;

namespace SydeRio.Emergence;

/// <summary>What the emergence allows, and where the locust stands.</summary>
internal static class EmergenceRules
{
    /// <summary>How far around the stand point the nav mesh is searched.</summary>
    internal const float StandSearchMeters = 1.5f;

    /// <summary>Within this distance the locust counts as on its stand point.</summary>
    internal const float StandToleranceMeters = 0.25f;

    /// <summary>Why a begin is refused, or null when it may go ahead.</summary>
    internal static string BeginRefusal(EmergenceStage stage, bool spawned, bool dead,
        bool hunting)
    {
        if (!spawned)
            return "not spawned";
        if (dead)
            return "dead";
        if (stage != EmergenceStage.None)
            return "already " + stage.ToString();
        if (hunting)
            return "already hunting";
        return null;
    }

    /// <summary>True while the locust climbs.</summary>
    internal static bool Presents(EmergenceStage stage) => stage == EmergenceStage.Climbing;

    internal static bool CutShort(EmergenceStage stage) => stage != EmergenceStage.Out;

    /// <summary>Clients hold the sound; the server does not.</summary>
    internal static bool HoldsSound(bool isServer) => !isServer;

    /// <summary>
    /// Where the locust stands: no nav mesh when nothing was sampled or the distance is not
    /// finite, snapped when it lies beyond the tolerance, otherwise on the stand point.
    /// </summary>
    internal static StandResult Stand(bool sampled, float distanceFromStandPoint)
    {
        // A NaN distance would fail the tolerance test and count as on the stand point, so
        // non-finite values are caught first.
        if (!sampled || float.IsNaN(distanceFromStandPoint) || float.IsInfinity(distanceFromStandPoint))
            return StandResult.NoNavMesh;
        if (distanceFromStandPoint > StandToleranceMeters)
            return StandResult.Snapped;
        return StandResult.OnStandPoint;
    }

    /// <summary>Hunts at the end only with a nav mesh found and the agent on it.</summary>
    internal static bool HuntsAtEnd(StandResult stand, bool agentOnNavMesh) =>
        stand != StandResult.NoNavMesh && agentOnNavMesh;
}

/// <summary>
/// The emergence state every machine reads: stage, start time, position, yaw and drop.
/// </summary>
internal struct EmergenceSnapshot : INetworkSerializable, System.IEquatable<EmergenceSnapshot>
{
    internal byte Stage;
    internal double Start;
    internal Vector3 Position;
    internal float Yaw;
    internal Vector3 Drop;

    /// <summary>
    /// Stage travels as a byte to keep the snapshot small; the cast trusts the sender to send a
    /// valid stage.
    /// </summary>
    internal EmergenceStage CurrentStage => (EmergenceStage)Stage;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        // Field order is the wire format; reader and writer must list them the same.
        serializer.SerializeValue(ref Stage);
        serializer.SerializeValue(ref Start);
        serializer.SerializeValue(ref Position);
        serializer.SerializeValue(ref Yaw);
        serializer.SerializeValue(ref Drop);
    }

    /// <summary>
    /// Equals compares the exact values, so any change at all counts as a new snapshot.
    /// </summary>
    public bool Equals(EmergenceSnapshot other) =>
        Stage == other.Stage && Start.Equals(other.Start)
        && Position.Equals(other.Position) && Yaw.Equals(other.Yaw)
        && Drop.Equals(other.Drop);
}
