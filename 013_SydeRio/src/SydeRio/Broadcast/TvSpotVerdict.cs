using UnityEngine;

namespace SydeRio.Broadcast
{
    // Why a candidate spot was refused.
    internal enum TvSpotVerdict : byte
    {
        /// <summary>
        /// Accepted is the only verdict that allows the spot.
        /// </summary>
        Accepted,
        ObjectiveRoom,
        DoorwayView,
        Cluttered,
        CeilingTooLow,
        SeenByPlayer,
        TooNearEntrance,
        PlayerTooClose,
    }
}
