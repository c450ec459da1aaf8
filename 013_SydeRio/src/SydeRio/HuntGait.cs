using System;

namespace SydeRio;

// What pose a hunt shows, decided from where the monster went.
internal static class HuntGait
{
    internal const float MinPlayback = 0.3f;
    internal const float MaxPlayback = 2.5f;

    private const float Fps = 60f;                       // the exported clips' own rate

    internal static string StateName(HuntClip clip) => clip switch
    {
        HuntClip.Idle => "Idle",
        HuntClip.Walk => "Walk",
        HuntClip.Run => "Run",
        HuntClip.CrouchIdle => "CrouchIdle",
        HuntClip.CrouchWalk => "CrouchWalk",
        HuntClip.Jumpscare => "Jumpscare",
        _ => null,
    };

    internal static HuntClip Choose(LocustState state, bool crouched, bool moving, bool stunned)
    {
        // Non-hunt states get no clip at all; Catch overrides posture and motion.
        if (!LocustStates.IsHunt(state)) return HuntClip.None;
        if (state == LocustState.Catch) return HuntClip.Jumpscare;
        // A stun freezes the pose in place even while the body is still sliding.
        if (stunned || !moving) return crouched ? HuntClip.CrouchIdle : HuntClip.Idle;
        if (crouched) return HuntClip.CrouchWalk;
        return state == LocustState.Chase ? HuntClip.Run : HuntClip.Walk;
    }

    // Hysteresis between the start and stop speeds, so a pause mid-walk does not flip the model
    // back to its standing pose every frame.
    internal static bool UpdateMoving(bool wasMoving, float speed, in HuntBody body)
    {
        // Between stop and start speeds the previous answer stands; at scale 1, 0.2 keeps a walker
        // walking and keeps an idle one idle.
        return wasMoving ? !(speed < body.MoveStopSpeed) : speed > body.MoveStartSpeed;
    }

    // Playback = move speed over the clip's native speed, held to MinPlayback..MaxPlayback; a clip
    // without a native speed plays at 1.
    internal static float PlaybackSpeed(HuntClip clip, float moveSpeed, in HuntBody body)
    {
        var native = body.NativeSpeed(clip);
        if (native <= 0f) return 1f;
        // E.g. running at 3.9 against the native 7.81 plays at about 0.5; a standstill still plays
        // at 0.3.
        return Math.Clamp(moveSpeed / native, MinPlayback, MaxPlayback);
    }

    /// <summary>
    /// Lengths in seconds from frame counts at 60 fps: Jumpscare is 102 / 60 = 1.7 s.
    /// </summary>
    internal static float ClipLength(HuntClip clip) => clip switch
    {
        HuntClip.Idle => 600f / Fps,
        HuntClip.Walk => 320f / Fps,
        HuntClip.Run => 40f / Fps,
        HuntClip.CrouchIdle => 744f / Fps,
        HuntClip.CrouchWalk => 110f / Fps,
        HuntClip.Jumpscare => 102f / Fps,
        _ => 0f,
    };

    internal static float[] StepTimes(HuntClip clip) => clip switch
    {
        HuntClip.Walk => WalkSteps,
        HuntClip.Run => RunSteps,
        HuntClip.CrouchWalk => CrouchWalkSteps,
        _ => NoSteps,
    };

    private static readonly float[] NoSteps = Array.Empty<float>();
    /// <summary>
    /// Step times are frames inside each clip's loop and must stay below its length.
    /// </summary>
    private static readonly float[] WalkSteps = Frames(40, 80, 120, 160, 200, 240, 280, 320);
    private static readonly float[] RunSteps = Frames(2, 22);
    private static readonly float[] CrouchWalkSteps = Frames(55, 110);

    private static float[] Frames(params float[] frames)
    {
        var times = new float[frames.Length];
        for (var i = 0; i < frames.Length; i++) times[i] = frames[i] / Fps;
        return times;
    }
}
