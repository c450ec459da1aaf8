using System;

namespace DalteBex.AI
{
    /// <summary>
    /// Pure decision rules for the walk-turn, testable without the game.
    /// </summary>
    internal static class ModerTurnLogic
    {
        internal const sbyte TurnRDirection = 1;
        internal const float MinErrorDeg = 60f;
        internal const float HaltSpeed = 0.3f;
        /// <summary>
        /// What <c>TurnR</c> is authored to: how long, and how far the body winds through.
        /// </summary>
        internal const float ClipSeconds = 1f;
        internal const float TurnYawDeg = 90f;
        internal const float CooldownSeconds = 0.5f;
        /// <summary>
        /// How long a started turn may wait for its state before it is aborted.
        /// </summary>
        internal const float EntryTimeoutSeconds = 0.35f;
        internal const float TrackSeconds = 0.5f;
        internal const float DecaySeconds = 0.15f;
        /// <summary>
        /// How far the wanted yaw may move during a turn before the turn is interrupted.
        /// </summary>
        internal const float NewTargetDeg = 45f;
        internal const float ReachToleranceDeg = 1f;
        /// <summary>
        /// Half the 90-degree swing is reached at 0.425 s; the remaining 45 degrees take the other
        /// 0.575 s.
        /// </summary>
        private const float MidSeconds = 0.425f;
        private const float MidYawDeg = TurnYawDeg / 2f;

        /// <summary>Degrees the TurnR track has swung after this many seconds of play.</summary>
        /// <remarks>
        /// Piecewise linear, reaching half the swing at <c>MidSeconds</c>.
        /// </remarks>
        internal static float ReachedYaw(float seconds)
        {
            // Clamps outside the clip. For example, 0.2125 s gives 22.5 degrees and 0.7125 s gives
            // 67.5 degrees.
            if (seconds <= 0f)
                return 0f;
            if (seconds >= ClipSeconds)
                return TurnYawDeg;
            if (seconds <= MidSeconds)
                return MidYawDeg * (seconds / MidSeconds);

            return MidYawDeg + MidYawDeg
                * ((seconds - MidSeconds) / (ClipSeconds - MidSeconds));
        }

        /// <summary>
        /// Decides whether the body should turn, and which way it would then wind.
        /// </summary>
        /// <remarks>
        /// Holds off while anything else owns the pose or the root: a door rip, an action, a
        /// state that does not allow turning, or an animator that is not idle. Returns +1 to
        /// turn right, -1 to turn left and 0 for no turn.
        /// </remarks>
        internal static sbyte ChooseTurn(
            float signedErrorDeg,
            float agentSpeed,
            bool alive,
            bool doorRip,
            bool actionActive,
            bool stateAllowsTurn,
            bool animatorIdleSteady,
            float secondsSinceLastTurnEnd)
        {
            if (!alive || doorRip || actionActive || !stateAllowsTurn || !animatorIdleSteady)
                return 0;
            // The agent must nearly stand still, below 0.3 units per second, to turn in place.
            if (agentSpeed >= HaltSpeed)
                return 0;
            if (secondsSinceLastTurnEnd < CooldownSeconds)
                return 0;
            // Errors under 60 degrees are left to ordinary steering.
            if (Math.Abs(signedErrorDeg) < MinErrorDeg)
                return 0;

            return (sbyte)(signedErrorDeg > 0f ? TurnRDirection : -TurnRDirection);
        }

        /// <summary>
        /// Decides whether a turn in progress has to stop.
        /// </summary>
        /// <remarks>
        /// <paramref name="wantedYawAtStart"/> is the wanted yaw when this turn was taken; the
        /// turn stops when the wanted yaw has since moved too far.
        /// </remarks>
        internal static bool ShouldInterrupt(
            float wantedYawAtStart,
            float wantedYaw,
            bool stateChanged,
            bool alive,
            bool actionActive,
            float agentSpeed)
        {
            // A wanted yaw moving more than 45 degrees from the start of the turn interrupts it,
            // as do the halting conditions.
            return Math.Abs(DeltaAngle(wantedYawAtStart, wantedYaw)) > NewTargetDeg || stateChanged
                || !alive || actionActive || agentSpeed >= HaltSpeed;
        }

        internal static float DeltaAngle(float current, float target)
        {
            // The C# remainder keeps the sign of the dividend; the result is in (-180, 180]. For
            // example, 10 to 350 gives -20.
            float delta = (target - current) % 360f;
            if (delta > 180f)
                delta -= 360f;
            else if (delta <= -180f)
                delta += 360f;
            return delta;
        }
    }
}
