/*
 * Three-way result telling whether a stun began, ended, or neither.
 */
namespace ObnoTec.Shared;

internal enum StunEdge
{
    None,
    Started,
    Ended,
}
