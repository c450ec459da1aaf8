/*
 * Enum with three values: no stun change, stun started, stun ended.
 */
namespace ObnoTec.Shared;

internal enum StunEdge
{
    None,
    Started,
    Ended
}
