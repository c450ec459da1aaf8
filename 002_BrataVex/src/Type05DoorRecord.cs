/*
 * A fixed-layout door entry that is copied byte for byte over the network. It holds two behaviour
 * references, a weld id, a status, current and maximum integrity, and a seam position, and
 * compares by value.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace BrataVex
{
    internal struct Type05DoorRecord : INetworkSerializeByMemcpy, IEquatable<Type05DoorRecord>
    {
        public NetworkBehaviourReference Door;
        public NetworkBehaviourReference Twin;
        public int WeldId;
        public byte Status;
        public ushort Integrity;
        public ushort MaxIntegrity;
        public Vector3 Seam;

        public bool Equals(Type05DoorRecord other)
        {
            return Door.Equals(other.Door) && Twin.Equals(other.Twin) &&
                WeldId == other.WeldId && Status == other.Status &&
                Integrity == other.Integrity && MaxIntegrity == other.MaxIntegrity &&
                Seam.Equals(other.Seam);
        }

        public override bool Equals(object obj)
        {
            return obj is Type05DoorRecord other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The hash mixes only Door, WeldId, Status and Integrity. Each of these is also
            // compared in Equals, so equal records always hash alike.
            return (Door.GetHashCode() * 397 ^ WeldId) * 397 ^ Status * 31 ^ Integrity;
        }
    }
}
