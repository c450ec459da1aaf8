/*
 * Tuning constants for the robot's walking, turning, stopping, head look and walk phase. Distances
 * named in Units go through Metres before use, and the other values are seconds, degrees, counts
 * or ratios.
 */
namespace BrataVex;

internal static class Type05BodyTuning
{
    public const float MetresPerUnit = 0.0254f;

    /// <summary>
    /// Scales by 0.0254, so Metres(100) is 2.54 metres.
    /// </summary>
    public static float Metres(float units) => units * MetresPerUnit;

    /// <summary>
    /// Through Metres this gives a cruise of about 2.5 metres per second.
    /// </summary>
    public const float WalkSpeedUnits = 98.4252f;

    public const float PathTurnRate = 220f;
    public const float StandingTurnRate = 180f;

    public const float CornerNearUnits = 35f;
    public const float CornerFarMinUnits = 90f;
    /// <summary>
    /// Type05Gait.FarSample clamps speed times CornerFarSeconds to these bounds: at 2.5 m/s, 2.5 ×
    /// 0.65 = 1.625 m rises to the 2.286 m minimum.
    /// </summary>
    public const float CornerFarMaxUnits = 180f;
    public const float CornerFarSeconds = 0.65f;
    public const float CornerMinLegUnits = 8f;
    /// <summary>
    /// Type05Gait.CornerFactor is 1 − angle/160, floored at 0.5, so a 40° corner keeps 0.75 of the
    /// cruise and any corner of 80° or more halves it.
    /// </summary>
    public const float CornerAngleDivisor = 160f;
    public const float CornerFloor = 0.5f;
    public const float CornerInterval = 0.15f;

    public const float HeadingDivisor = 120f;
    public const float HeadingFloor = 0.15f;

    public const float AccelerationUnits = 100f * 7f;
    public const float ArrivalSlowUnits = 40f;
    public const float ArrivalMinSpeedUnits = 15f;
    public const float ArrivalSlowRate = 5f;
    public const float ArrivalRadiusUnits = 24f;

    public const int StopCountMin = 1;
    public const int StopCountMax = 4;
    public const float StopSpacingUnits = 250f;
    public const float StopSearchUnits = 1200f;
    public const int StopSamples = 12;
    public const int TrailLength = 6;
    public const float BackwardDot = -0.2f;
    public const float SkipSeconds = 60f;
    public const float SkipRadiusUnits = 64f;
    public const float NoStopRetrySeconds = 0.5f;

    /// <summary>
    /// Type05Gait.ApproachDeadline gives 2 × distance / speed + 6 seconds within 8–40, so 10 m at
    /// 2.5 m/s allows 14 seconds.
    /// </summary>
    public const float DeadlineDistanceFactor = 2f;
    public const float DeadlineMinSpeedUnits = 20f;
    public const float DeadlineExtraSeconds = 6f;
    public const float DeadlineMinSeconds = 8f;
    public const float DeadlineMaxSeconds = 40f;

    public const float TurnClipThreshold = 55f;
    public const float TurnClipMaxStep = 90f;
    public const float GlanceAbove = 15f;
    public const float GlanceSeconds = 0.35f;
    public const float SmoothTurnDone = 2f;
    public const float SmoothTurnMaxSeconds = 1.2f;
    public const float TurnStepFloorRate = 25f;
    public const float TurnStepDegreesPerCycle = 90f;
    public const float TurnStepCycleScale = 1.25f;

    public const float DoorSpeedMultiplier = 5f;

    public const float LookAheadUnits = 120f;
    public const float LookWeightSeconds = 0.5f;
    public const float LookTrackSeconds = 1f;
    public const float LookRetargetUnits = 2f;
    public const float LookCorrectionCap = 40f;
    public const float LookMaxYaw = 80f;
    public const float LookWriteAngle = 5f;
    public const float LookWriteMinSeconds = 0.25f;
    public const float LookWriteReach = 10f;

    public const float WalkAnchorTolerance = 0.05f;
    public const float WalkAnchorMinSeconds = 0.25f;
}
