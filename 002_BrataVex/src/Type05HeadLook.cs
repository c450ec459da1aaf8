using System;

namespace BrataVex;

/// <summary>
/// Where the head aims while the body walks. The aim is a point on a
/// timed track, not the raw corridor sample, so small target changes do
/// not make the head twitch.
/// </summary>
internal struct Type05LookTrack
{
    public Type05Point From;
    public Type05Point To;
    public double Start;
    public bool HasTarget;

    public void Retarget(Type05Point target, Type05Point current, double now)
    {
        // Targets within about 5 cm of the current goal keep the running track, so a jittering
        // sample does not restart it.
        if (HasTarget && Type05Point.Distance(target, To) <= Type05BodyTuning.Metres(Type05BodyTuning.LookRetargetUnits))
            return;
        // The new track starts from where the head looks now, so the aim moves on without a jump.
        From = current;
        To = target;
        Start = now;
        HasTarget = true;
    }

    public readonly Type05Point Point(double now)
    {
        var t = (float)Math.Clamp((now - Start) / Type05BodyTuning.LookTrackSeconds, 0d, 1d);
        return Type05Point.Lerp(From, To, t);
    }
}

/// <summary>
/// How strongly, and to where, the head turns while idle and while
/// walkable clips play.
/// </summary>
internal static class Type05HeadLook
{
    /// <summary>
    /// Where the look weight stands after a frame of <paramref name="dt"/>.
    /// The turn arrives and leaves over the same half second.
    /// </summary>
    public static float StepWeight(float weight, bool enabled, float dt)
    {
        // Weight moves by dt/0.5 per call, so going from 0 to 1 takes half a second at any frame
        // rate.
        var step = dt / Type05BodyTuning.LookWeightSeconds;
        return enabled ? Math.Min(1f, weight + step) : Math.Max(0f, weight - step);
    }

    /// <summary>How far a wanted turn is allowed onto the result, in degrees.</summary>
    public static float CorrectionAngle(float angleDeg, float weight) =>
        Math.Min(Type05BodyTuning.LookCorrectionCap, angleDeg) * weight;

    /// <summary>
    /// Targets more than 80° either side of the body are refused.
    /// </summary>
    public static bool TargetAllowed(float yawDeg) => Math.Abs(yawDeg) <= Type05BodyTuning.LookMaxYaw;

    /// <summary>Whether the active clip lets the script own the head right now.</summary>
    public static bool ClipAllowsLook(Type05Clip clip) =>
        clip == Type05Clip.Idle || (Type05ClipPlan.IsWalk(clip) && !Type05ClipPlan.IsChaseStart(clip));

    /// <summary>
    /// Whether a head yaw already written still points well off the look
    /// point, seen from the eye.
    /// </summary>
    public static bool WriteStale(Type05Point eye, Type05Point written, Type05Point wanted) =>
        Type05Point.PlanarAngle(written.X - eye.X, written.Z - eye.Z, wanted.X - eye.X, wanted.Z - eye.Z)
            > Type05BodyTuning.LookWriteAngle;
}
