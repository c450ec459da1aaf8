/*
 * Sends the haunt state, a position and a yaw across the network; reader and writer must serialize
 * the fields in the same order. Phase and TargetSlot travel as a byte and an sbyte, so only values
 * that fit those ranges arrive unchanged.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace RalraTec
{
    internal struct BoiledOneHauntSnapshot : INetworkSerializable, IEquatable<BoiledOneHauntSnapshot>
    {
        public BoiledOneHauntState State;
        public Vector3 Position;
        public float Yaw;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            byte phase = (byte)State.Phase;
            sbyte targetSlot = (sbyte)State.TargetSlot;
            serializer.SerializeValue(ref phase);
            serializer.SerializeValue(ref targetSlot);
            serializer.SerializeValue(ref State.TargetInShip);
            serializer.SerializeValue(ref State.Placed);
            serializer.SerializeValue(ref State.Placement);
            serializer.SerializeValue(ref State.CountdownSeconds);
            serializer.SerializeValue(ref State.CountdownEndTime);
            serializer.SerializeValue(ref State.FrozenTime);
            serializer.SerializeValue(ref State.RestEndTime);
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Yaw);

            // Only the reader has to copy the narrowed locals back into State; on the writer they
            // were just taken from it.
            if (serializer.IsReader)
            {
                State.Phase = (BoiledOnePhase)phase;
                State.TargetSlot = targetSlot;
            }
        }

        public bool Equals(BoiledOneHauntSnapshot other)
        {
            // Position and Yaw are compared exactly, so any float difference makes two snapshots
            // unequal.
            return State.Equals(other.State) && Position.Equals(other.Position) && Yaw.Equals(other.Yaw);
        }
    }
}
