namespace SydeRio
{
    // The creature's behaviour states.
    internal enum LocustState
    {
        /// <summary>
        /// Behaviour states; Catch follows a chase.
        /// </summary>
        Idle,
        Crouched,
        Roam,
        Chase,
        Catch
    }
}
