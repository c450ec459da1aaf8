namespace SydeRio.Broadcast
{
    // What a placement timer's tick has found.
    internal enum TvTickStep : byte
    {
        /// <summary>
        /// Wait keeps the timer running; GiveUp ends the search.
        /// </summary>
        Wait,
        Search,
        GiveUp,
    }
}
