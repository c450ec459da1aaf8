/*
 * Enumerates stun transitions: none, a start, or an end.
 */
namespace ObnoTec.Shared
{
    internal enum StunEdge
    {
        None,
        Started,
        Ended
    }
}
