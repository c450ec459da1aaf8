namespace SydeRio.Broadcast
{
    // The host's statement about one slot.
    internal enum TvPlacementStatus : byte
    {
        /// <summary>
        /// Byte-sized so it fits in a small sync payload.
        /// </summary>
        Pending,    // no verdict, keep asking
        Placed,     // take the spot
        GaveUp,     // no spot will come, stand down
    }
}
