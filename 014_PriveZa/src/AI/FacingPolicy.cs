namespace PriveZa.AI;

/// <summary>
///     Chooses what a moving body faces: a known target when not roaming, otherwise its
///     path heading, otherwise its actual travel, and its previous facing when none of
///     these is usable.
/// </summary>
internal static class FacingPolicy
{
    internal const float DeadZone = 0.35f;
    internal const float DeadZoneSqr = DeadZone * DeadZone;

    internal static FacingIntent Resolve(
        bool targetKnown,
        bool roaming,
        float toTargetSqr,
        float pathHeadingSqr,
        float travelSqr)
    {
        // A known target wins only when not roaming. If it is at most 0.0001 squared away, the
        // previous facing is kept.
        if (targetKnown && !roaming)
        {
            if (!Usable(toTargetSqr, 0.0001f))
                return FacingIntent.Previous;
            return FacingIntent.Target;
        }

        // Path and travel count only above 0.35 squared, which is 0.1225.
        if (Usable(pathHeadingSqr, DeadZoneSqr))
            return FacingIntent.Path;
        if (!Usable(travelSqr, DeadZoneSqr))
            return FacingIntent.Previous;

        return FacingIntent.Travel;
    }

    private static bool Usable(float sqr, float minimum)
    {
        return !float.IsNaN(sqr) && !float.IsInfinity(sqr) && sqr > minimum;
    }
}
