/*
 * Rules for in-place turn animations while the agent stands still. They decide whether to start a
 * 90- or 180-degree turn, or to chain one onto the last turn. They also decide when to abort a
 * running turn, and they map clip time to the yaw turned so far. Positive angle error means a turn
 * in TurnRDirection, which is +1.
 */
using System;

namespace DalteBex.AI;

internal static class ModerTurnLogic
{
    internal const sbyte TurnRDirection = 1;
    internal const float MinErrorDeg = 60f;
    internal const float HaltSpeed = 0.3f;
    internal const float ClipSeconds = 1f;
    internal const float TurnYawDeg = 90f;
    internal const float Turn180ClipSeconds = 1.6f;
    internal const float Turn180YawDeg = 180f;
    internal const float CooldownSeconds = 0.5f;
    internal const float EntryTimeoutSeconds = 0.35f;
    internal const float TrackSeconds = 0.5f;
    internal const float DecaySeconds = 0.15f;
    internal const float NewTargetDeg = 45f;
    internal const float ReachToleranceDeg = 1f;
    internal const float ChainHoldWindowSeconds = 0.25f;
    internal const float Turn180MinErrorDeg = 135f;
    private const float MidSeconds = 0.425f;
    private const float MidYawDeg = 45f;
    private const float Turn180MidSeconds = 0.7083f;
    private const float Turn180MidYawDeg = 90f;

    internal static float ReachedYaw(float seconds)
    {
        return ReachedYaw(seconds, false);
    }

    /// <summary>
    /// Piecewise linear: the first segment reaches the midpoint yaw at the midpoint time, and the
    /// second covers the rest up to the clip length. For the 90-degree clip, 0.2 s gives about 21.2
    /// degrees and 0.7125 s gives 67.5.
    /// </summary>
    internal static float ReachedYaw(float seconds, bool is180)
    {
        float turnYawDeg = is180 ? Turn180YawDeg : TurnYawDeg;
        float clipSeconds = is180 ? Turn180ClipSeconds : ClipSeconds;
        float midSeconds = is180 ? Turn180MidSeconds : MidSeconds;
        float midYawDeg = is180 ? Turn180MidYawDeg : MidYawDeg;

        if (seconds <= 0f)
        {
            return 0f;
        }

        if (seconds >= clipSeconds)
        {
            return turnYawDeg;
        }

        if (seconds <= midSeconds)
        {
            return midYawDeg * (seconds / midSeconds);
        }

        return midYawDeg + (turnYawDeg - midYawDeg) * ((seconds - midSeconds) / (clipSeconds - midSeconds));
    }

    internal static sbyte ChooseTurn(float signedErrorDeg, float agentSpeed, bool alive, bool doorRip,
        bool actionActive, bool stateAllowsTurn, bool animatorIdleSteady, float secondsSinceLastTurnEnd)
    {
        // Any blocking condition, movement of 0.3 or faster, being within 0.5 s of the last turn's
        // end, or an error below 60 degrees returns 0, which means no turn.
        if (!alive || doorRip || actionActive || !stateAllowsTurn || !animatorIdleSteady)
        {
            return 0;
        }

        if (agentSpeed >= HaltSpeed || secondsSinceLastTurnEnd < CooldownSeconds)
        {
            return 0;
        }

        if (Math.Abs(signedErrorDeg) < MinErrorDeg)
        {
            return 0;
        }

        return signedErrorDeg > 0f ? TurnRDirection : (sbyte)-TurnRDirection;
    }

    internal static sbyte ChooseTurnOrChain(float signedErrorDeg, float agentSpeed, bool alive, bool doorRip,
        bool actionActive, bool stateAllowsTurn, bool animatorIdleSteady, float secondsSinceLastTurnEnd,
        sbyte lastTurnDirection, bool supportsTurn180, out bool holdForChain, out bool useTurn180)
    {
        holdForChain = false;
        useTurn180 = false;

        // The idle and cooldown checks are left out here so that a same-direction turn within the
        // cooldown can chain.
        if (!alive || doorRip || actionActive || !stateAllowsTurn || agentSpeed >= HaltSpeed ||
            Math.Abs(signedErrorDeg) < MinErrorDeg)
        {
            return 0;
        }

        sbyte desiredDirection = signedErrorDeg > 0f ? TurnRDirection : (sbyte)-TurnRDirection;

        // A turn counts as fresh only if it is in the same direction and ended less than 0.5 s
        // ago; a negative elapsed time does not count.
        bool cachedFresh = lastTurnDirection != 0 &&
                           desiredDirection == lastTurnDirection &&
                           secondsSinceLastTurnEnd >= 0f &&
                           secondsSinceLastTurnEnd < CooldownSeconds;

        if (cachedFresh)
        {
            if (animatorIdleSteady)
            {
                useTurn180 = supportsTurn180 && Math.Abs(signedErrorDeg) >= Turn180MinErrorDeg;
                return desiredDirection;
            }

            // When the animator is not yet idle, the caller is asked to hold for the first 0.25 s
            // so the chain is not lost; after that it simply gets no turn.
            if (secondsSinceLastTurnEnd < ChainHoldWindowSeconds)
            {
                holdForChain = true;
            }

            return 0;
        }

        // Any other case, including a reverse turn within the cooldown, falls back to ChooseTurn's
        // full checks.
        sbyte turn = ChooseTurn(signedErrorDeg, agentSpeed, alive, doorRip, actionActive, stateAllowsTurn,
            animatorIdleSteady, secondsSinceLastTurnEnd);

        if (turn != 0 && supportsTurn180 && Math.Abs(signedErrorDeg) >= Turn180MinErrorDeg)
        {
            useTurn180 = true;
        }

        return turn;
    }

    internal static bool ShouldInterrupt(float wantedYawAtStart, float wantedYaw, bool stateChanged, bool alive,
        bool actionActive, float agentSpeed)
    {
        // A turn is abandoned once the wanted heading moves more than 45 degrees from the heading
        // the turn started with.
        bool moved = Math.Abs(DeltaAngle(wantedYawAtStart, wantedYaw)) > NewTargetDeg;
        return moved || stateChanged || !alive || actionActive || agentSpeed >= HaltSpeed;
    }

    internal static float DeltaAngle(float current, float target)
    {
        // The C# remainder keeps the sign of the dividend, so the result is folded into (-180,
        // 180]. From 350 to 10, -340 becomes +20.
        float delta = (target - current) % 360f;
        if (delta > 180f)
        {
            delta -= 360f;
        }
        else if (delta <= -180f)
        {
            delta += 360f;
        }

        return delta;
    }
}
