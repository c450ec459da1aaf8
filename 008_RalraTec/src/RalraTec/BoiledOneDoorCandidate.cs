/*
 * Describes one door considered during a pick: its kind, distance, state flags and a twin index,
 * alongside tuning that caps a pick at eight doors within a fixed radius.
 */
namespace RalraTec
{
    using GameNetcodeStuff;
    using Unity.Netcode;
    using UnityEngine;
    using ObnoTec.Shared;

    internal struct BoiledOneDoorCandidate
    {
        public BoiledOneDoorKind Kind;

        public float DistanceMeters;

        public bool Networked;

        public bool InShip;

        public bool Locked;

        public bool BeingPicked;

        public bool Held;

        public bool HasTwin;

        public int Twin;
    }

    internal enum BoiledOneDoorKind : byte
    {
        Regular,
        Big,
    }

    internal static class BoiledOneDoorTuning
    {
        /// <summary>
        /// 600 × 0.01905 = 11.43 metres.
        /// </summary>
        internal const float RadiusMeters = 600f * BoiledOneHauntTuning.MetresPerSourceUnit;

        internal const int MaxDoorsPerPick = 8;

        internal const string HeldTip = "Locked";
    }
}
