using Unity.Netcode;

namespace SydeRio.Broadcast
{
    // The phases of the broadcast.
    internal enum BroadcastPhase : byte
    {
        /// <summary>
        /// Stored as a byte to keep the synced state small.
        /// </summary>
        Unplaced,   // not placed yet
        On,
        Off,
        Ready,
        Broken,
        Gone,
    }

    // The broadcast's state in one value.
    internal struct BroadcastState
    {
        public BroadcastPhase Phase;
        /// <summary>
        /// A network time stamp; phase durations are measured from it.
        /// </summary>
        public double PhaseStart;     // when the current phase began
        public float Charge;
        public int SwitchOffs;
        public int SwitchOffLimit;
        public float OffSeconds;
    }
}
