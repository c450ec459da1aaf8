using Unity.Netcode;

namespace SelroDor;

/// <summary>
/// The Crestfowl's networked state, serialised field by field so host and client read and
/// write it identically.
/// </summary>
public struct CrestfowlSnapshot : INetworkSerializable, System.IEquatable<CrestfowlSnapshot>
{
    /// <summary>
    /// A default struct has RiderSlot 0, not this value; start from Initial to mean no rider.
    /// </summary>
    public const sbyte NoRider = -1;

    public byte State;

    public byte CalmByte;

    /// <summary>The riding, if any.</summary>
    public sbyte RiderSlot;
    public ulong RiderClientId;

    /// <summary>Bumps each time the host seats a fresh rider, so audiences can replay a mount greet.</summary>
    public ushort MountSerial;

    /// <summary>Which quirk, if any, is on.</summary>
    public byte ActiveQuirk;

    /// <summary>Crestfowl-specific substate flags.</summary>
    public byte Flags;

    /// <summary>
    /// Each flag is its own bit of one byte, so several may be set together and at most eight fit.
    /// </summary>
    public const byte FlagGalloping = 1 << 0;
    public const byte FlagSkittish = 1 << 1;
    public const byte FlagAirborne = 1 << 2;
    public const byte FlagGliding = 1 << 3;
    public const byte FlagRecovering = 1 << 4;

    internal static CrestfowlSnapshot Initial => new CrestfowlSnapshot
    {
        State = 0,
        RiderSlot = NoRider,
    };

    internal bool HasFlag(byte flag) => (Flags & flag) != 0;

    /// <summary>
    /// Host and client read fields in this order; changing the order or a field's type changes the
    /// wire layout.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref State);
        serializer.SerializeValue(ref CalmByte);
        serializer.SerializeValue(ref RiderSlot);
        serializer.SerializeValue(ref RiderClientId);
        serializer.SerializeValue(ref MountSerial);
        serializer.SerializeValue(ref ActiveQuirk);
        serializer.SerializeValue(ref Flags);
    }

    /// <summary>
    /// A new field must be added here, in NetworkSerialize and in GetHashCode alike.
    /// </summary>
    public bool Equals(CrestfowlSnapshot other) =>
        State == other.State &&
        CalmByte == other.CalmByte &&
        RiderSlot == other.RiderSlot &&
        RiderClientId == other.RiderClientId &&
        MountSerial == other.MountSerial &&
        ActiveQuirk == other.ActiveQuirk &&
        Flags == other.Flags;

    public override bool Equals(object obj) => obj is CrestfowlSnapshot other && Equals(other);

    public override int GetHashCode() =>
        ((((State | (CalmByte << 8) | (ActiveQuirk << 16) | (Flags << 24)) * 397 ^ RiderSlot) * 397
        ^ RiderClientId.GetHashCode()) * 397)
        ^ MountSerial;
}
