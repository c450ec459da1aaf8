/*
 * Wraps the body state so Netcode can send it. NetworkSerialize writes and reads the same fields
 * in one fixed order, and equality and hashing go by the wrapped state alone.
 */
using System;
using Unity.Netcode;

namespace BrataVex
{
    // The body's state as a network-serializable value.
    internal struct Type05BodyNetState : INetworkSerializable, IEquatable<Type05BodyNetState>
    {
        internal Type05BodyState Value;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // The mode is sent as a single byte. It is copied back into Value only when reading,
            // because on a write the local is just a copy.
            var mode = (byte)Value.Mode;
            serializer.SerializeValue(ref mode);
            if (serializer.IsReader)
                Value.Mode = (Type05BodyMode)mode;

            // This order is the wire format, so adding, removing or reordering a field changes
            // what every peer reads.
            serializer.SerializeValue(ref Value.Generation);
            serializer.SerializeValue(ref Value.HasPose);
            serializer.SerializeValue(ref Value.X);
            serializer.SerializeValue(ref Value.Y);
            serializer.SerializeValue(ref Value.Z);
            serializer.SerializeValue(ref Value.Yaw);
            serializer.SerializeValue(ref Value.ClipStart);
            serializer.SerializeValue(ref Value.Plate);
            serializer.SerializeValue(ref Value.BloodLevel);
        }

        /// <summary>
        /// Two wrappers are equal exactly when their wrapped states are equal.
        /// </summary>
        public bool Equals(Type05BodyNetState other) => Value.Equals(other.Value);

        public override bool Equals(object obj) =>
            obj is Type05BodyNetState other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }
}
