namespace ObnoTec.Shared
{
    /// <summary>Which edge of a stun was crossed this tick.</summary>
    internal enum StunEdge
    {
        /// <summary>
        /// None means no stun edge was crossed this tick.
        /// </summary>
        None,
        Started,
        Ended,
    }
}
