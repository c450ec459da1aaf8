/*
 * Bundles the broadcast phase, landing and availability flags, living-player counts and the
 * current time.
 */
namespace SydeRio.ShipDoor
{
    // What Tick reads.
    internal struct ShipDoorInputs
    {
        public Broadcast.BroadcastPhase Phase;
        public bool Landed;
        public bool Available;
        public bool Near;
        public int Living;
        public int LivingInside;
        public double Now;
    }
}
