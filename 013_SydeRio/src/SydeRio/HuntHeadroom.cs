using System;
using UnityEngine;

namespace SydeRio;

internal static class HuntHeadroom
{
    // Index of the first blocker whose span overlaps the band between crouch height and standing
    // clearance above the floor, or -1 when there is none.
    internal static int FirstLowSpan(in HuntBody body, float floor, float[] bottoms, float[] tops, int count)
    {
        // standCap is where the crouched head reaches; clear is standing height plus margin, all
        // above this floor.
        var standCap = floor + body.CrouchHeight;
        var clear = floor + body.StandClearance;
        for (var i = 0; i < count; i++)
            if (bottoms[i] < clear && tops[i] > standCap) return i;
        return -1;
    }
}

// Lowers the hull the instant it runs into a blocker, and lifts it once StandUpDelay passes
// without one.
internal sealed class HuntPosture
{
    internal const float StandUpDelay = 0.4f;

    private float _clearSeconds;

    internal bool Crouched { get; private set; }

    // Returns true on the frames the posture changed, which is when the hull and the collider
    // must be resized.
    internal bool Update(bool lowSpace, float deltaTime)
    {
        // Any low space crouches at once and restarts the stand-up wait.
        if (lowSpace)
        {
            _clearSeconds = 0f;
            if (Crouched) return false;
            Crouched = true;
            return true;
        }
        if (!Crouched) return false;
        // Standing needs StandUpDelay of uninterrupted clear frames, which keeps the hull from
        // bouncing under patchy ceilings.
        _clearSeconds += deltaTime;
        if (_clearSeconds < StandUpDelay) return false;
        Crouched = false;
        _clearSeconds = 0f;
        return true;
    }

    internal void Reset()
    {
        Crouched = false;
        _clearSeconds = 0f;
    }
}
