/*
 * Holds a started flag and two since-timestamps, one with a running flag.
 */
namespace SydeRio.ShipDoor
{
    internal struct ShipDoorClock
    {
        public bool Started;
        public double NearTvSince;
        public bool NobodyInsideRunning;
        public double NobodyInsideSince;
    }
}
