using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SydeRio.Broadcast;

/// The whole broadcast on the wire: the pose, the manifestation flag, and the BroadcastState
/// fields as primitives, with the phase carried as a byte. One NetworkVariable holds it all,
/// so any change resynchronises everything.
internal struct BroadcastSnapshot : INetworkSerializable, IEquatable<BroadcastSnapshot>
{
    /// <summary>
    /// Stored as a byte, so BroadcastPhase values must stay within 0 to 255.
    /// </summary>
    internal byte Phase; // a BroadcastPhase
    internal double PhaseStart;
    internal float Charge;
    /// <summary>
    /// The counts are narrowed to bytes in With, so limits above 255 wrap on the wire.
    /// </summary>
    internal byte SwitchOffs;
    internal byte SwitchOffLimit;
    internal float OffSeconds;

    internal Vector3 TvPosition;
    internal float TvYaw;
    internal bool Manifested;

    internal BroadcastPhase CurrentPhase => (BroadcastPhase)Phase;

    internal TvPose Pose => new TvPose(TvPosition, TvYaw);

    /// The snapshot carrying `state` with its pose and flag kept.
    internal BroadcastSnapshot With(in BroadcastState state)
    {
        // Copying `this` keeps the pose and Manifested flag, which BroadcastState does not carry.
        var s = this;
        s.Phase = (byte)state.Phase;
        s.PhaseStart = state.PhaseStart;
        s.Charge = state.Charge;
        s.SwitchOffs = (byte)state.SwitchOffs;
        s.SwitchOffLimit = (byte)state.SwitchOffLimit;
        s.OffSeconds = state.OffSeconds;
        return s;
    }

    /// <summary>
    /// Reader and writer use this same order, so any added field must go in the same place for
    /// both.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer)
        where T : IReaderWriter
    {
        serializer.SerializeValue(ref Phase);
        serializer.SerializeValue(ref PhaseStart);
        serializer.SerializeValue(ref Charge);
        serializer.SerializeValue(ref SwitchOffs);
        serializer.SerializeValue(ref SwitchOffLimit);
        serializer.SerializeValue(ref OffSeconds);
        serializer.SerializeValue(ref TvPosition);
        serializer.SerializeValue(ref TvYaw);
        serializer.SerializeValue(ref Manifested);
    }

    /// <summary>
    /// Exact float comparison is meant: any change, however small, counts as a new value to send.
    /// </summary>
    public bool Equals(BroadcastSnapshot other) =>
        Phase == other.Phase
        && PhaseStart.Equals(other.PhaseStart)
        && Charge.Equals(other.Charge)
        && SwitchOffs == other.SwitchOffs
        && SwitchOffLimit == other.SwitchOffLimit
        && OffSeconds.Equals(other.OffSeconds)
        && TvPosition.Equals(other.TvPosition)
        && TvYaw.Equals(other.TvYaw)
        && Manifested == other.Manifested;
}
