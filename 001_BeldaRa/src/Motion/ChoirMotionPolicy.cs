namespace BeldaRa.Motion;

/// <summary>The ground and visibility choices of ChoirMotion, kept engine-free.</summary>
internal static class ChoirMotionPolicy
{
    /// <summary>
    /// A hit too steep for a foot is refused; otherwise the one nearest the desired height wins,
    /// and of two equally near the higher one.
    /// </summary>
    internal static bool IsBetterGroundHit(float hitY, float normalY, float desiredY, float minNormalY,
        bool hasSelection, float selectedAbsDy, float selectedY)
    {
        if (!(normalY >= minNormalY)) return false;
        if (!hasSelection) return true;
        float absDy = System.Math.Abs(hitY - desiredY);
        return absDy < selectedAbsDy || absDy == selectedAbsDy && hitY > selectedY;
    }

    /// <summary>True when the body has just come into view; the flag follows visibility.</summary>
    internal static bool ShouldResetVisibility(bool visible, ref bool wasVisible)
    {
        bool appeared = visible && !wasVisible;
        wasVisible = visible;
        return appeared;
    }
}
