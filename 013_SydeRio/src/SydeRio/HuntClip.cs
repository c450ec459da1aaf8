/*
 * Lists seven clip names; None is the zero default value.
 */
namespace SydeRio
{
    internal enum HuntClip
    {
        None,
        Idle,
        Walk,
        Run,
        CrouchIdle,
        CrouchWalk,
        Jumpscare,
    }
}
