/*
 * A plain mutable struct with no methods; since it is a value type, each copy keeps its own field
 * values.
 */
using Unity.Netcode;
using UnityEngine;

namespace SydeRio.Broadcast
{
    // Everything the next pick reads, published together.
    internal struct PickLedger
    {
        public float Power;
        public float PowerNoDeaths;
        public int Diversity;
        public int NumberSpawned;
        public bool HasSpawnedAtLeastOne;
        public bool VentOccupied;
        public bool VentSynced;
    }
}
