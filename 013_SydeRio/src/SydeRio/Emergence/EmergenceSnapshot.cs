namespace SydeRio.Emergence
{
    internal enum EmergenceStage : byte
    {
        /// <summary>
        /// None covers both no emergence and one that has ended.
        /// </summary>
        None,       // no emergence, or one that has ended
        Climbing,
        Out,
    }

    // Where the body ends up standing after emerging.
    internal enum StandResult : byte
    {
        /// <summary>
        /// NoNavMesh means no walkable spot was found.
        /// </summary>
        OnStandPoint,
        Snapped,
        NoNavMesh,
    }
}
