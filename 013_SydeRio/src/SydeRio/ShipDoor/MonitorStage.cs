namespace SydeRio.ShipDoor
{
    // What the monitor shows.
    internal enum MonitorStage : byte
    {
        /// <summary>
        /// The stages a ship monitor passes through.
        /// </summary>
        None,
        Static,
        Picture,
        CrawlOut,
    }
}
