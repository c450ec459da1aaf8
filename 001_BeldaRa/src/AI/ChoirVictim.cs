using System;

namespace BeldaRa.AI;

internal readonly struct ChoirVictim : IEquatable<ChoirVictim>
{
    /// <summary>
    /// Equal to a zeroed struct: Kind None, id 0.
    /// </summary>
    internal static readonly ChoirVictim None;

    // The id is zeroed whenever the kind is, so no construction path can hand the comparison a
    // "none" whose leftover bits disagree with the one the synchronizer sends. A real player's id
    // is his lobby slot.
    internal readonly ChoirVictimKind Kind;
    internal readonly ulong Id;

    private ChoirVictim(ChoirVictimKind kind, ulong id)
    {
        Kind = kind;
        Id = kind == ChoirVictimKind.None ? 0 : id;
    }

    internal static ChoirVictim Player(ulong slot) => new(ChoirVictimKind.Player, slot);
    internal static ChoirVictim Soldier(ulong networkObjectId) => new(ChoirVictimKind.Soldier, networkObjectId);
    internal bool IsNone => Kind == ChoirVictimKind.None;

    /// <summary>
    /// Slot 0 is also a real slot, so the return value, not the slot, says whether this is a
    /// player.
    /// </summary>
    internal bool TryGetPlayerSlot(out ulong slot)
    {
        slot = Kind == ChoirVictimKind.Player ? Id : 0;
        return Kind == ChoirVictimKind.Player;
    }

    internal bool TryGetSoldierId(out ulong networkObjectId)
    {
        networkObjectId = Kind == ChoirVictimKind.Soldier ? Id : 0;
        return Kind == ChoirVictimKind.Soldier;
    }

    public bool Equals(ChoirVictim other) => Kind == other.Kind && Id == other.Id;
    public override bool Equals(object obj) => obj is ChoirVictim other && Equals(other);
    /// <summary>
    /// Consistent with Equals: equal victims always hash alike.
    /// </summary>
    public override int GetHashCode() => (int)Kind * 397 ^ Id.GetHashCode();
    public static bool operator ==(ChoirVictim left, ChoirVictim right) => left.Equals(right);
    public static bool operator !=(ChoirVictim left, ChoirVictim right) => !left.Equals(right);
    public override string ToString() => IsNone ? "none" : Kind == ChoirVictimKind.Player
        ? "player#" + Id : "soldier#" + Id;
}
