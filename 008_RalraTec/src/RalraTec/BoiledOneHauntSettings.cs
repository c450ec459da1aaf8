/*
 * Holds the haunt's configurable settings, its fixed tuning, and two byte enums: kill cue bits
 * that combine into one mask, and the trigger that caused a kill.
 */
namespace RalraTec
{
    using System;

    internal struct BoiledOneHauntSettings
    {
        public bool KillEnabled;

        public bool CountdownEnabled;

        public float CountdownSeconds;

        public float RestSeconds;

        public float TeleportIntervalMinSeconds;

        public float TeleportIntervalMaxSeconds;
    }

    internal static class BoiledOneHauntTuning
    {
        public const float MetresPerSourceUnit = 0.01905f;

        public const float StartDelaySeconds = 2f;

        public const float KillLimitSeconds = 8f;

        public const float KillVictimRepickDelaySeconds = 2f;

        /// <summary>
        /// 600 × 0.01905 = 11.43 metres, the same as the door radius.
        /// </summary>
        public const float PlacementHalfExtent =
            600f * MetresPerSourceUnit;

        public const float PlacementViewHalfAngleDegrees = 50f;

        /// <summary>
        /// 2.286 metres; the ground search below is 1.905 metres.
        /// </summary>
        public const float PlacementMinDistance = 120f * MetresPerSourceUnit;

        public const float PlacementGroundSearch = 100f * MetresPerSourceUnit;

        /// <summary>
        /// 0.1 seconds.
        /// </summary>
        public const float PlacementHiddenSeconds = 2f / 20f;

        public const float TurnDegreesPerSecond = 160f;

        /// <summary>
        /// Each default sits inside its bounds: countdown 100 s in 10..600, rest 50 s in 0..600,
        /// and teleport interval 28..38 s in 5..120.
        /// </summary>
        public const float CountdownDefaultSeconds = 100f;

        public const float CountdownMinSeconds = 10f;

        public const float CountdownMaxSeconds = 600f;

        public const float RestDefaultSeconds = 50f;

        public const float RestMinSeconds = 0f;

        public const float RestMaxSeconds = 600f;

        public const float TeleportIntervalDefaultMinSeconds = 28f;

        public const float TeleportIntervalDefaultMaxSeconds = 38f;

        public const float TeleportIntervalFloorSeconds = 5f;

        public const float TeleportIntervalCeilingSeconds = 120f;
    }

    [Flags]
    internal enum BoiledOneKillCues : byte
    {
        /// <summary>
        /// The bits combine, so 12 means Heartbeat plus HorrorFx.
        /// </summary>
        None = 0,

        Down = 1,

        Speak = 2,

        Heartbeat = 4,

        HorrorFx = 8,
    }

    public enum BoiledOneKillTrigger : byte
    {
        Exhaustion,
        Proximity,
    }
}
