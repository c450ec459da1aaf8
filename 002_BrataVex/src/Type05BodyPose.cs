namespace BrataVex;

// The clip a body shows, how far into it, and whether it is still playing.
internal readonly struct Type05BodyPose
{
    public readonly Type05Clip Clip;
    /// <summary>
    /// Seconds into the clip; for WakeReverse it counts down toward zero.
    /// </summary>
    public readonly float Time;
    public readonly bool Running;

    public Type05BodyPose(Type05Clip clip, float time, bool running)
    {
        Clip = clip;
        Time = time;
        Running = running;
    }
}
