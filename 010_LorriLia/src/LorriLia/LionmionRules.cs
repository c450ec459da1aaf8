namespace LorriLia;

/// <summary>
/// The sleeper's rules with no game behind them: its states, the search radius, the wake
/// radii by speed, difficulty and flashlight, the wake clip wait and the idle sleep test.
/// Nothing here names a Unity value.
/// </summary>
internal static class LionmionRules
{
    /// <summary>
    /// These values are the skill state bytes that IsShown and OwnsMovement compare against.
    /// </summary>
    internal const byte AwakeState = 0;
    internal const byte AsleepState = 1;
    internal const byte WakingState = 2;

    /// <summary>The poll window, in seconds.</summary>
    internal const float CheckInterval = 0.3f;

    /// <summary>A player at least this far away lets the sleeper go idle.</summary>
    internal const float FarUnits = 3000f;

    internal const float SleepSpotRadiusUnits = 2500f;

    internal const float HiddenPointHeightUnits = 45f;

    internal const float CentreHeightUnits = 36f;

    /// <summary>The wake clip's length at normal speed, in seconds.</summary>
    internal const float SleepEndClipSeconds = 0.66667f;

    /// <summary>The smallest squared distance a spot must have, in square metres.</summary>
    internal const float MinSpotSqrMetres = 1f;

    internal const float OnMeshMetres = 0.5f;

    private const float SearchUnitsPerDifficulty = 250f;
    private const float SilentSpeedUnits = 100f;
    private const float WalkSpeedUnits = 200f;
    private const float RunSpeedUnits = 400f;
    private const float SilentWakeUnits = 20f;
    private const float WalkWakeUnits = 50f;
    private const float RunWakeUnits = 150f;
    private const float FastWakeUnits = 350f;
    private const float UnlitFactor = 0.75f;
    private const float LitFactor = 2f;

    /// <summary>The search radius grows with the clamped difficulty.</summary>
    internal static float SearchRadiusUnits(int difficulty)
    {
        return SearchUnitsPerDifficulty * SkillsCRules.ClampDifficulty(difficulty);
    }

    internal static bool IsShown(byte skillState)
    {
        return skillState == AwakeState;
    }

    /// <summary>
    /// The sleeper's own motion drives movement in every state but awake.
    /// </summary>
    internal static bool OwnsMovement(byte skillState)
    {
        return skillState != AwakeState;
    }

    /// <summary>
    /// A spot under one metre away is rejected.
    /// </summary>
    internal static bool SpotFarEnough(float sqrDistanceMetres)
    {
        return sqrDistanceMetres >= MinSpotSqrMetres;
    }

    /// <summary>
    /// The difficulty-and-light factor applied to the wake radii.
    /// </summary>
    internal static float Factor(int difficulty, bool flashlightOn)
    {
        var d = SkillsCRules.ClampDifficulty(difficulty);
        // From difficulty 4 the factor is 1 whatever the light; below that, a lit player gets 0.8,
        // and an unlit one gets 0.5 at difficulty 2 or 3 and 0 at difficulty 1, which never wakes
        // the sleeper.
        var toy = d >= 4 ? 1f : flashlightOn ? 0.8f : d >= 2 ? 0.5f : 0f;
        // For example, difficulty 2 with a flashlight on gives 2 * 0.8 = 1.6, and with it off
        // gives 0.75 * 0.5 = 0.375.
        return (flashlightOn ? LitFactor : UnlitFactor) * toy;
    }

    /// <summary>The wake radius for a player's speed, scaled by <see cref="Factor"/>.</summary>
    internal static float WakeDistanceUnits(float speedUnits, int difficulty, bool flashlightOn)
    {
        var d = SkillsCRules.ClampDifficulty(difficulty);
        float smallest;
        if (speedUnits <= SilentSpeedUnits)
        {
            smallest = d >= 5 ? SilentWakeUnits : 0f;
        }
        else if (speedUnits <= WalkSpeedUnits)
        {
            smallest = d >= 4 ? WalkWakeUnits : 0f;
        }
        else if (speedUnits <= RunSpeedUnits)
        {
            smallest = RunWakeUnits;
        }
        else
        {
            smallest = FastWakeUnits;
        }
        // For example, running at 300 units with difficulty 3 and the light off gives 150 * 0.375
        // = 56.25 units.
        return smallest * Factor(d, flashlightOn);
    }

    /// <summary>
    /// One player wakes the sleeper when inside the search radius and closer than the wake radius.
    /// </summary>
    internal static bool Wakes(float distanceUnits, float speedUnits, int difficulty, bool flashlightOn)
    {
        return distanceUnits <= SearchRadiusUnits(difficulty)
            && distanceUnits < WakeDistanceUnits(speedUnits, difficulty, flashlightOn);
    }

    /// <summary>
    /// The wake clip's wait: its length divided by the difficulty's slow rate.
    /// </summary>
    internal static float WakeClipSeconds(int difficulty)
    {
        return SleepEndClipSeconds / SkillsCRules.SlowRate(difficulty);
    }

    /// <summary>
    /// Idle sleep: not moving, no target, not executing and every player far away.
    /// </summary>
    internal static bool MaySleepIdle(
        bool moving, bool hasTarget, bool executing, float nearestPlayerUnits)
    {
        return !moving && !hasTarget && !executing && nearestPlayerUnits >= FarUnits;
    }
}
