namespace SydeRio.Broadcast
{
    // What the screen shows.
    internal enum ScreenState : byte
    {
        /// <summary>
        /// A byte enum so it syncs compactly.
        /// </summary>
        Dark,       // off
        Static,
        Picture,
        Broken,
    }
}
