/*
 * Holds the hunt presentation sent from host to guests. One method both writes and reads it, so
 * the field order is the wire format. Equals compares every field, which lets a sender tell
 * whether anything changed. A new field belongs in both.
 */
using System;
using Unity.Netcode;

namespace SydeRio;

// What replicates hunt presentation to guests.
internal struct HuntSnapshot : INetworkSerializable, IEquatable<HuntSnapshot>
{
    internal byte State;
    internal bool Crouched;
    internal bool Moving;
    /// <summary>
    /// The ushort caps the value at 65535, or 655.35 m/s.
    /// </summary>
    internal ushort MoveSpeedCm;     // centimetres per second
    internal short VictimSlot;       // slot of the player being caught, -1 none
    internal byte CatchSeq;
    internal byte SpeechLine;        // 0 when there is nothing to say
    internal byte SpeechSeq;

    /// <summary>
    /// VictimSlot starts at -1 because the default of 0 would name slot 0.
    /// </summary>
    internal static readonly HuntSnapshot Initial = new() { VictimSlot = -1 };

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref State);
        serializer.SerializeValue(ref Crouched);
        serializer.SerializeValue(ref Moving);
        serializer.SerializeValue(ref MoveSpeedCm);
        serializer.SerializeValue(ref VictimSlot);
        serializer.SerializeValue(ref CatchSeq);
        serializer.SerializeValue(ref SpeechLine);
        serializer.SerializeValue(ref SpeechSeq);
    }

    public bool Equals(HuntSnapshot other) =>
        State == other.State && Crouched == other.Crouched && Moving == other.Moving &&
        MoveSpeedCm == other.MoveSpeedCm && VictimSlot == other.VictimSlot &&
        CatchSeq == other.CatchSeq && SpeechLine == other.SpeechLine && SpeechSeq == other.SpeechSeq;
}
