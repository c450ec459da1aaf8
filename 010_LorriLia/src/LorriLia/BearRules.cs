namespace LorriLia;

/// <summary>
/// The bear's rules with no game behind them: the teleport delay, the freeze test, the
/// teleport deadline, the fade timings and the footstep shake radius.
/// </summary>
internal static class BearRules
{
    /// <summary>
    /// The freeze holds only while the watching eye is closer than this, in metres.
    /// </summary>
    internal const float FreezeRangeMetres = 9.525001f;

    internal const float TeleportDistanceMetres = 66.675f;

    /// <summary>
    /// Footsteps closer than this shake, in metres.
    /// </summary>
    internal const float FootstepShakeRadiusMetres = 13.335f;

    /// <summary>
    /// Both block and fade timings are written as milliseconds divided by 1000, so they are in
    /// seconds.
    /// </summary>
    internal const float TeleportBlockSeconds = 1000f / 1000f;

    /// <summary>
    /// The fade's in, hold and out times, in seconds.
    /// </summary>
    internal const float FadeInSeconds = 0 / 1000f;
    internal const float FadeHoldSeconds = 100f / 1000f;
    internal const float FadeOutSeconds = 300f / 1000f;

    /// <summary>
    /// Two seconds per step of the clamped difficulty.
    /// </summary>
    internal static float TeleportDelaySeconds(int difficulty)
    {
        // For example, a clamped difficulty of 3 gives a 6 second delay.
        return SkillsBDifficulty.Clamp(difficulty) * 2f;
    }

    /// <summary>
    /// Frozen while the skill is on, no teleport block holds, the flashlight is on, the
    /// bear is in view and the eye is inside the freeze range.
    /// </summary>
    internal static bool IsFrozen(
        bool skillEnabled, bool teleportBlocked, bool flashlightOn, bool inView, float eyeDistanceMetres)
    {
        return skillEnabled
            && !teleportBlocked
            && flashlightOn
            && inView
            && eyeDistanceMetres < FreezeRangeMetres;
    }

    /// <summary>
    /// The teleport is due while frozen and past the deadline.
    /// </summary>
    internal static bool TeleportDue(bool frozen, float now, float deadline)
    {
        // A strict comparison, so the teleport is not due at the exact moment of the deadline.
        return frozen && now > deadline;
    }

    /// <summary>
    /// The bear motion drives movement only while frozen.
    /// </summary>
    internal static bool OwnsMovement(BearState state)
    {
        return state == BearState.Frozen;
    }

    /// <summary>The shake radius test.</summary>
    internal static bool FootstepShakes(float distanceMetres)
    {
        return distanceMetres < FootstepShakeRadiusMetres;
    }
}
