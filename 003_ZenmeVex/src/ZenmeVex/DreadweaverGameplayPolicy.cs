/*
 * Contains pure timing and sizing formulas for Dreadweaver attacks and navigation, with negative
 * or near-zero inputs clamped.
 */
using System;

namespace ZenmeVex;

internal static class DreadweaverGameplayPolicy
{
    internal const float MinimumVisibleWarning = 1.5f;
    internal const float NavigationRadius = 0.35f;
    internal const float NavigationHeight = 1.9f;

    /// <summary>
    /// Example: started at 10, clip 1.2, cooldown 1.8 gives 13.0. A negative clip or cooldown
    /// counts as 0.
    /// </summary>
    internal static float NextSwingTime(float startedAt, float clipSeconds, float cooldownSeconds) =>
        startedAt + Math.Max(0f, clipSeconds) + Math.Max(0f, cooldownSeconds);

    /// <summary>
    /// Example: revealed at 20 with dissolve 0.5 gives 20 + 0.5 + 1.5 = 22.0.
    /// </summary>
    internal static float EarliestRevealDamage(float revealedAt, float dissolveSeconds) =>
        revealedAt + Math.Max(0f, dissolveSeconds) + MinimumVisibleWarning;

    /// <summary>
    /// Example: a width of 1.9 at a scale of -2 gives 0.95. A scale of 0 divides by 0.01 instead.
    /// </summary>
    internal static float LocalDimension(float worldDimension, float axisScale) =>
        worldDimension / Math.Max(0.01f, Math.Abs(axisScale));
}
