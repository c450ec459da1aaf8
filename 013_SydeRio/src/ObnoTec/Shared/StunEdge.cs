namespace ObnoTec.Shared;

// Shared logic between the two plugins.
internal enum StunEdge
{
    /// <summary>
    /// The edge of a stun change; None means no change.
    /// </summary>
    None,
    Started,
    Ended
}
