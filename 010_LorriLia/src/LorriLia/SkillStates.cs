/*
 * Byte-backed state enums for individual toy kinds' skills; all but MiniPulpPhase start with None
 * as their zero default.
 */
namespace LorriLia
{
    internal enum BearState : byte
    {
        None,
        Frozen,
    }

    internal enum MikeState : byte
    {
        None,
        WindUp,
        Lunge,
        Land,
        Stun,
        Crawl,
    }

    internal enum MiniPulpPhase : byte
    {
        Carried,
        Running,
        Attached,
    }

    internal enum MosciState : byte
    {
        None,
        Dash,
        Stun,
    }
}
