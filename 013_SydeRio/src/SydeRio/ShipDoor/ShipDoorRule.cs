namespace SydeRio.ShipDoor
{
    // Which of the two open rules has been met.
    internal enum ShipDoorRule : byte
    {
        /// <summary>
        /// None until either open rule is met.
        /// </summary>
        None,
        NobodyNearTv,
        NobodyInside,
    }
}
