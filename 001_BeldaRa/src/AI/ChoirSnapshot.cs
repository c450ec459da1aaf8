/*
 * Serializes the authoritative ChoirState, plus a separate root warp revision, for Netcode, and
 * compares two snapshots field by field. NetworkSerialize is one method for both writing and
 * reading, so the order of its SerializeValue calls is the wire layout. Every field must stay
 * listed in the same order on both ends. Victims go through SerializeVictim as a kind byte and an
 * id, and are rebuilt through the ChoirVictim factories on read.
 */
using System;
using Unity.Collections;
using Unity.Netcode;

namespace BeldaRa.AI;

// The authoritative contract: everything an observer needs to reproduce the round over the
// replicated variable. Every field is bit copied. Players are carried by lobby slot id and
// soldiers by their NetworkObjectId, both as plain integers, never NetworkBehaviourReference.
internal struct ChoirSnapshot : INetworkSerializable, IEquatable<ChoirSnapshot>
{
    internal ChoirState State;
    /// <summary>
    /// Sits outside State, so the reducer never sees it; it is serialized last and still takes part
    /// in Equals.
    /// </summary>
    internal uint RootWarpRevision;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        // Reordering, adding or removing any call here changes the layout. Both peers have to run
        // the same list.
        serializer.SerializeValue(ref State.Phase);
        // ChoirVictim has readonly fields and a private constructor, so it cannot be passed by ref
        // to SerializeValue and takes the helper instead.
        SerializeVictim(serializer, ref State.Victim);
        serializer.SerializeValue(ref State.StartedAt);
        serializer.SerializeValue(ref State.Duration);
        serializer.SerializeValue(ref State.Revision);
        serializer.SerializeValue(ref State.StrikeReadyAt);
        serializer.SerializeValue(ref State.StalkRun);
        serializer.SerializeValue(ref State.StrikeOriginX);
        serializer.SerializeValue(ref State.StrikeOriginY);
        serializer.SerializeValue(ref State.StrikeOriginZ);
        serializer.SerializeValue(ref State.StrikeYaw);
        serializer.SerializeValue(ref State.StrikeRefused);
        serializer.SerializeValue(ref State.Capture);
        serializer.SerializeValue(ref State.KillRequested);
        SerializeVictim(serializer, ref State.Corpse);
        serializer.SerializeValue(ref State.SnapIndex);
        serializer.SerializeValue(ref State.CompletedCapture);
        SerializeVictim(serializer, ref State.CompletedVictim);
        serializer.SerializeValue(ref State.ShiftX);
        serializer.SerializeValue(ref State.ShiftY);
        serializer.SerializeValue(ref State.ShiftZ);
        serializer.SerializeValue(ref State.ShiftRevision);
        serializer.SerializeValue(ref State.SneezeDelay);
        serializer.SerializeValue(ref State.SneezeSpawned);
        serializer.SerializeValue(ref RootWarpRevision);
    }

    private static void SerializeVictim<T>(BufferSerializer<T> serializer, ref ChoirVictim victim)
        where T : IReaderWriter
    {
        // Locals carry the readonly fields. On write they are what goes out; on read they receive
        // the incoming values.
        byte kind = (byte)victim.Kind;
        ulong id = victim.Id;
        serializer.SerializeValue(ref kind);
        serializer.SerializeValue(ref id);

        // Only the reader rebuilds. An unknown kind byte such as 3 becomes None with id 0,
        // whatever id arrived.
        if (serializer.IsReader)
        {
            victim = kind switch
            {
                1 => ChoirVictim.Player(id),
                2 => ChoirVictim.Soldier(id),
                _ => ChoirVictim.None,
            };
        }
    }

    /// <summary>
    /// Floats and doubles use Equals rather than ==, so two NaN values compare equal and a NaN
    /// field does not make every comparison differ.
    /// </summary>
    public bool Equals(ChoirSnapshot other) => State.Phase == other.State.Phase
        && State.Victim == other.State.Victim
        && State.StartedAt.Equals(other.State.StartedAt)
        && State.Duration.Equals(other.State.Duration)
        && State.Revision == other.State.Revision
        && State.StrikeReadyAt.Equals(other.State.StrikeReadyAt)
        && State.StalkRun == other.State.StalkRun
        && State.StrikeOriginX.Equals(other.State.StrikeOriginX)
        && State.StrikeOriginY.Equals(other.State.StrikeOriginY)
        && State.StrikeOriginZ.Equals(other.State.StrikeOriginZ)
        && State.StrikeYaw.Equals(other.State.StrikeYaw)
        && State.StrikeRefused == other.State.StrikeRefused
        && State.Capture == other.State.Capture
        && State.KillRequested == other.State.KillRequested
        && State.Corpse == other.State.Corpse
        && State.SnapIndex == other.State.SnapIndex
        && State.CompletedCapture == other.State.CompletedCapture
        && State.CompletedVictim == other.State.CompletedVictim
        && State.ShiftX.Equals(other.State.ShiftX)
        && State.ShiftY.Equals(other.State.ShiftY)
        && State.ShiftZ.Equals(other.State.ShiftZ)
        && State.ShiftRevision == other.State.ShiftRevision
        && State.SneezeDelay.Equals(other.State.SneezeDelay)
        && State.SneezeSpawned == other.State.SneezeSpawned
        && RootWarpRevision == other.RootWarpRevision;
}
