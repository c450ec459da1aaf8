namespace BrataVex
{
    /// What one playback pass wants the two clips to be doing: the clip blended from and
    /// the clip blended to, their times, and how far the blend has come.
    internal readonly struct Type05ClipSample
    {
        public readonly Type05Clip From;
        public readonly float FromTime;

        public readonly Type05Clip To;
        public readonly float ToTime;

        public readonly float BlendSeconds;
        /// <summary>
        /// Going by its name, BlendProgress runs from 0 at the From clip to 1 at the To clip;
        /// Blending tells whether a blend is in progress at all.
        /// </summary>
        public readonly float BlendProgress;
        public readonly bool Blending;

        public Type05ClipSample(
            Type05Clip from,
            float fromTime,
            Type05Clip to,
            float toTime,
            float blendSeconds,
            float blendProgress,
            bool blending)
        {
            From = from;
            FromTime = fromTime;
            To = to;
            ToTime = toTime;
            BlendSeconds = blendSeconds;
            BlendProgress = blendProgress;
            Blending = blending;
        }
    }

    /// The walk position a machine leaves with: its phase start, clip and walk phase.
    internal readonly struct Type05WalkExit
    {
        /// <summary>
        /// Taken from the machine being left, so the next machine can carry on the same walk cycle
        /// without a jump.
        /// </summary>
        public readonly double PhaseStart;
        public readonly int Clip;
        public readonly float WalkPhase;

        public Type05WalkExit(double phaseStart, int clip, float walkPhase)
        {
            PhaseStart = phaseStart;
            Clip = clip;
            WalkPhase = walkPhase;
        }
    }
}
