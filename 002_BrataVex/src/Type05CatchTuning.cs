/*
 * Holds the constants for the catch. First come the player-configurable defaults, each with its
 * minimum and maximum beside it. Then come fixed timings, distances and probe sizes read by
 * Type05CatchRules, Type05LowGrabRules, the two low-grab structs and Type05ThrowLane. Each default
 * sits inside its own bounds.
 */
using DunGen;
using UnityEngine;

namespace BrataVex;

internal static class Type05CatchTuning
{
    public const int DefaultThrowDamage = 35;
    public const int MinThrowDamage = 0;
    public const int MaxThrowDamage = 100;
    public const int DefaultSlapDamage = 20;
    public const int MinSlapDamage = 0;
    public const int MaxSlapDamage = 100;

    public const float DefaultThrowDistance = 2.5f;
    public const float MinThrowDistance = 0.25f;
    public const float MaxThrowDistance = 10f;
    public const float DefaultThrowSpeed = 8.128f;
    public const float MinThrowSpeed = 2.54f;
    public const float MaxThrowSpeed = 45.72f;
    public const float DefaultThrowLift = 4.064f;
    public const float MinThrowLift = 1.27f;
    public const float MaxThrowLift = 12.7f;
    public const float DefaultThrowTurnSpeed = 210f;
    public const float MinThrowTurnSpeed = 60f;
    public const float MaxThrowTurnSpeed = 360f;

    public const bool DefaultContextualAttacks = true;
    public const bool DefaultFatalAttacks = true;
    public const bool DefaultKillOnFirstGrab = false;
    public const int DefaultExecutionHealthPercent = 50;
    public const int MinExecutionHealthPercent = 0;
    public const int MaxExecutionHealthPercent = 100;
    public const bool DefaultExecutionAfterThrow = true;
    public const bool DefaultLowGrab = true;
    public const float DefaultLowGrabWatchSeconds = 10f;
    public const float MinLowGrabWatchSeconds = 2f;
    public const float MaxLowGrabWatchSeconds = 60f;
    public const double SpareSeconds = 30d;

    /// <summary>
    /// TryHeadCrush passes this key to both the query and the request, and passes the kind to the
    /// request only.
    /// </summary>
    public const string HeadCrushKey = "Creature.HeadCrush";
    public const int HeadCrushKind = 2;
    // The execution's shove: down-forward, in the robot's own frame.
    public const float KillPunchSpeed = 13.2f;
    /// <summary>
    /// This vector is almost exactly unit length, so KillPunchSpeed is very nearly the resulting
    /// speed after rotation.
    /// </summary>
    public static readonly (float X, float Y, float Z) KillPunchDirection =
        (0.0812f, -0.1207f, 0.9894f);
    public const float PinToleranceMetres = 0.02f;
    public const float SlapDamageSeconds = 0.13f;

    public const float SlapReachMetres = 2.3f;
    public const double MayLandAfterSeconds = 0.15;
    public const double LandedRecordSeconds = 2.85;
    /// <summary>
    /// Both RecoveryOver and ThrowRelease end a throw at this cap, whether or not it landed.
    /// </summary>
    public const double LaunchCapSeconds = 8d;
    public const double LandedSlowSeconds = 1.5;
    public const float PickupRetryMoveMetres = 0.5f;
    // Beyond this angle off the aim, the victim is behind the robot and may
    // be slapped instead of held.
    public const float BehindDegrees = 90f;
    /// <summary>
    /// A positive value that Simulate subtracts as ½ g t².
    /// </summary>
    public const float Gravity = 15.24f;

    public const int HeadingCount = 16;
    public const int HeadingsPerUpdate = 4;
    public const float ArcStepDegrees = 12f;

    public const double RetrySeconds = 0.15;

    public const float AlternateTurnLimitDegrees = 270f;
    public const float TurnStepCapSeconds = 0.1f;

    public const float HeadroomMetres = 4.572f;
    public const float HeadroomMarginMetres = 0.1016f;
    public const float LandingProbeRiseMetres = 0.8128f;
    public const float LandingProbeDepthMetres = 13.0048f;
    public const float SampleIntervalSeconds = 0.075f;
    public const float EscapeProbeMetres = 4.572f;
    /// <summary>
    /// A hit counts as floor only when its normal's y is strictly above this.
    /// </summary>
    public const float FloorNormalY = 0.55f;
    public const float LandingMinSeconds = 0.1f;
    public const float AvailableMarginMetres = 0.2032f;
    public const float OvershootSlackMetres = 0.0508f;
    public const float FullFlightSlackMetres = 0.2032f;
    public const float InwardStepMetres = 0.1016f;
    public const float InwardLimitMetres = 0.6096f;
    public const float MinAirtimeSeconds = 0.2f;
    public const float MinSimSeconds = 0.35f;
    public const float MaxSimSeconds = 2f;
    public const float SimPaddingSeconds = 0.35f;

    public const float LowGrabRangeMetres = 8.128f;
    public const float LowGrabSenseMetres = 6.604f;
    public const double LowGrabRecentSeconds = 0.5;
    public const double LowGrabCommitSeconds = 3d;
    public const float LowReachMetres = 1.6764f;
    public const float LowReachRiseMetres = 0.6096f;
    // The line's two endpoints: the feet probed and the chest above.
    public const float LowLineFromMetres = 0.762f;
    public const float LowLineToMetres = 0.4064f;

    /// <summary>
    /// Directions and radii multiply: 16 directions give 48 approach samples or 64 post samples.
    /// </summary>
    public const int LowGrabDirections = 16;
    public const float LowSnapMetres = 1.6256f;
    public const float LowGoalMinMetres = 0.6096f;
    public const float LowApproachMaxMetres = 1.27f;
    public static readonly float[] LowApproachRadii = { 0.9144f, 1.0922f, 1.27f };
    public static readonly float[] LowPostRadii = { 1.8288f, 2.54f, 3.556f, 5.08f };
    public const float LowFailedNearMetres = 0.6096f;
    public const double LowFailedSeconds = 8d;
    public const float LowPostRobotShare = 0.5f;

    /// <summary>
    /// Because the recompute time is shorter than the hold time, a goal is reused freely for 0.4 s,
    /// then kept up to 1.5 s only while the victim stays within the moved limits.
    /// </summary>
    public const double LowGoalRecomputeSeconds = 0.4;
    public const double LowGoalHoldSeconds = 1.5;
    public const float LowApproachMovedMetres = 0.4064f;
    public const float LowPostMovedMetres = 1.2192f;
    public const float LowGoalShiftMetres = 0.6096f;

    /// <summary>
    /// A goal within this distance counts as reached, and the wait clocks start.
    /// </summary>
    public const float LowArriveMetres = 0.3048f;
    public const double LowApproachWalkSeconds = 10d;
    public const double LowApproachWaitSeconds = 1.5;
    public const double LowGiveUpSeconds = 20d;

}
