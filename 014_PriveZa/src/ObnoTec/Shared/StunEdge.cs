/*
 * Three-state marker for stun transitions, with None at 0 as the default.
 */
namespace ObnoTec.Shared
{
    internal enum StunEdge
    {
        None = 0,
        Started = 1,
        Ended = 2
    }
}
