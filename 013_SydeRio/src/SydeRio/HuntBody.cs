/*
 * Scales a fixed set of source body sizes and speeds by one per-monster factor. The gait, catch
 * and headroom rules all read their lengths and speeds from here.
 */
using System;

namespace SydeRio;

internal readonly struct HuntBody
{
    internal const float SourceStandHeight = 2.772f;
    internal const float SourceCrouchHeight = 1.5953126f;
    internal const float SourceBodyRadius = 0.4f;
    internal const float SourceCollisionHalfWidth = 0.5f;
    internal const float SourceHeadroomMargin = 0.1f;
    internal const float SourceWalkSpeed = 2.1f;
    internal const float SourceRunSpeed = 7.81f;
    internal const float SourceCrouchWalkSpeed = 1.52f;
    internal const float SourceMoveStartSpeed = 0.35f;
    internal const float SourceMoveStopSpeed = 0.12f;
    internal const float CatchReachPastBody = 2.4f;
    internal const float CrouchLeadSeconds = 0.35f;

    internal HuntBody(float scale)
    {
        // A zero, negative or NaN scale fails the test and falls back to 1.
        Scale = scale > 0f ? scale : 1f;
    }

    internal float Scale { get; }
    internal float StandHeight => SourceStandHeight * Scale;
    internal float CrouchHeight => SourceCrouchHeight * Scale;
    internal float BodyRadius => SourceBodyRadius * Scale;
    /// <summary>
    /// The margin is added before scaling, so at scale 2 the clearance is (2.772 + 0.1) * 2 =
    /// 5.744.
    /// </summary>
    internal float StandClearance => (SourceStandHeight + SourceHeadroomMargin) * Scale;
    /// <summary>
    /// Only the half-width scales; the 2.4 past the body stays fixed. At scale 2 the reach is 0.5 *
    /// 2 + 2.4 = 3.4.
    /// </summary>
    internal float CatchReach => SourceCollisionHalfWidth * Scale + CatchReachPastBody;
    internal float MoveStartSpeed => SourceMoveStartSpeed * Scale;
    internal float MoveStopSpeed => SourceMoveStopSpeed * Scale;

    /// <summary>
    /// Clips that do not travel get 0, which HuntGait.PlaybackSpeed takes as "play at 1".
    /// </summary>
    internal float NativeSpeed(HuntClip clip) => clip switch
    {
        HuntClip.Walk => SourceWalkSpeed * Scale,
        HuntClip.Run => SourceRunSpeed * Scale,
        HuntClip.CrouchWalk => SourceCrouchWalkSpeed * Scale,
        _ => 0f,
    };

    // How far ahead of the feet the ground and wall are probed: the body radius plus about a third
    // of a second at the current speed.
    internal float ProbeLookahead(float speed) => BodyRadius + MathF.Max(0f, speed) * 0.35f;
}
