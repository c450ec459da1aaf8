using Unity.Netcode;
using UnityEngine;

namespace SelroDor;

/// <summary>
/// Tunable constants for the Crestfowl.
/// Distances are metres, durations seconds, angles degrees unless the name says otherwise.
/// </summary>
internal static class CrestfowlTuning
{
    // Navigation agent and body.
    internal const float AgentRadius = 1.0f;
    internal const float AgentHeight = 3.5f;
    internal const float AgentStoppingDistance = 1.2f;
    internal const float AgentAcceleration = 12f;
    internal const float AgentAngularSpeed = 220f;
    internal const int AgentAvoidancePriority = 48;
    internal const float UpdatePositionThreshold = 0.3f;
    /// <summary>
    /// At 180 degrees per second a standing half turn takes one second.
    /// </summary>
    internal const float StandingTurnDegreesPerSecond = 180f;
    /// <summary>
    /// The centre height is half of AgentHeight: 3.5 / 2 = 1.75.
    /// </summary>
    internal static readonly Vector3 BodyCenter = new(0f, 1.75f, 0.05f);
    internal static readonly Vector3 BodySize = new(1.44f, 2.1f, 2.4f);
    /// <summary>
    /// The hitbox is larger than the body on every axis, by 0.31, 0.6 and 0.5.
    /// </summary>
    internal static readonly Vector3 HitboxSize = new(1.75f, 2.7f, 2.9f);
    internal static readonly Vector3 MountTriggerCenter = new(0f, 2.0f, 0.075f);
    internal static readonly Vector3 MountTriggerSize = new(2.2f, 1.95f, 2.3f);

    // Roam target sampling.
    internal const float RoamShipClearance = 30f;
    /// <summary>
    /// Roam goals keep 30 m from the ship and 20 m from entrances, with up to 8 sampling attempts.
    /// </summary>
    internal const float RoamEntranceClearance = 20f;
    internal const int RoamGoalAttempts = 8;
    internal const float RoamIdleMinSeconds = 3f;
    internal const float RoamIdleMaxSeconds = 8f;
    internal const float RoamLegTimeoutSeconds = 45f;
    internal const float StrollTimeoutSeconds = 10f;
    internal const float ArriveSlack = 0.4f;

    // Threat alarm.
    internal const float HissIntervalSeconds = 2.5f;
    internal const float NoiseBlameRange = 8f;
    internal const float BuckGraceSeconds = 1.5f;

    // The attack.
    internal const float AttackSeconds = 0.87f;
    /// <summary>
    /// The hit lands 0.32 s into the 0.87 s attack, leaving 0.55 s after it.
    /// </summary>
    internal const float AttackHitSeconds = 0.32f;
    internal const float AttackLungeSpeed = 2.5f;
    internal const float AttackHitSlack = 0.6f;
    internal const float AttackPushPlanar = 9f;
    internal const float AttackPushUp = 3f;
    /// <summary>
    /// The attack origin sits 1.6 m up and 1.2 m ahead, close to the 1.75 body centre height.
    /// </summary>
    internal static readonly Vector3 AttackOriginPosition = new(0f, 1.6f, 1.2f);

    // Inspecting a thing out of reach.
    internal const float InspectWalkSpeed = 3.2f;
    internal const float InspectReach = 1.8f;
    internal const float InspectVerticalReach = 1.2f;
    internal const float InspectGroundSearch = 1.75f;
    internal const float InspectApproachTimeoutSeconds = 12f;

    // Standing attention.
    internal const float InspectingMaxSpeed = 0.4f;

    // Idle actions.
    internal const float SettleIdleActionMinSeconds = 3.5f;
    internal const float SettleIdleActionMaxSeconds = 7f;
    internal const float RoamIdleActionMinSeconds = 2.5f;
    internal const float RoamIdleActionMaxSeconds = 6f;

    // The threat facing: backing off.
    internal const float ThreatBackOffSpeed = 1.2f;
    /// <summary>
    /// Backing off probes 0.9 m, less than one second of travel at 1.2 m/s.
    /// </summary>
    internal const float ThreatBackOffProbeDistance = 0.9f;

    // Fleeing a threat.
    internal const float FleeGoalDistance = 26f;
    internal const float FleeMinEscapeDistance = 6f;
    internal const float FleeNavMeshSearch = 6f;

    // The ecosystem scan.
    internal const float EcosystemScanIntervalSeconds = 0.5f;
    internal const float PredatorWarnCooldownSeconds = 5f;

    // The keep-out balk.
    internal const float KeepOutBalkCooldownSeconds = 3f;

    // The riding.
    internal const float CrestSpeed = 3f;
    internal const float RiderPoseFadeSeconds = 0.25f;
    internal const float RiderUprightSpeed = 3f;
    internal const float RiderFullLeanSpeed = 11f;
    internal const float RiderLeanSeconds = 0.6f;
    internal const float RiderArmMaxExtension = 0.98f;

    // Ride scrap quirk.
    internal const float RideScrapQuirkRange = 6f;
    internal const float RideScrapScanIntervalSeconds = 0.75f;

    // The voice's noise.
    internal const int CrestfowlNoiseId = 74129;
    internal const float ScreamNoiseRange = 24f;
    /// <summary>
    /// The scream carries 24 m at 0.85 loudness; the gallop below is quieter and shorter, repeating
    /// every 0.8 s.
    /// </summary>
    internal const float ScreamNoiseLoudness = 0.85f;

    // The gallop's noise.
    internal const float GallopNoiseRange = 16f;
    internal const float GallopNoiseLoudness = 0.55f;
    internal const float GallopNoiseIntervalSeconds = 0.8f;

    // Airborne collision, ground probing and recovery.
    internal const float AirCapsuleRadius = 0.65f;
    internal const float AirCapsuleBottomOffset = 0.95f;
    internal const float AirCapsuleTopOffset = 2.4f;
    internal const float AirCeilingProbeHeight = 2.2f;
    internal const float AirCeilingProbeRadius = 0.55f;
    internal const float AirGroundProbeUp = 0.65f;
    internal const float AirGroundProbeRadius = 0.35f;
    internal const float AirTakeoffGraceSeconds = 0.08f;
    /// <summary>
    /// For a unit normal, a Y of 0.45 admits slopes up to about 63 degrees as walkable.
    /// </summary>
    internal const float AirWalkableNormalMinY = 0.45f;
    internal const float AirNavRecoverySnap = 1.2f;
    internal const float AirNavRecoverySpeed = 8.5f;
    internal const float AirNavRecoveryMaxSeconds = 1.5f;

    // The wild mount's hops.
    internal const float WildFleeHopCooldownMinSeconds = 3.5f;
    /// <summary>
    /// Wild flee hops are spaced 3.5 to 5.5 s apart.
    /// </summary>
    internal const float WildFleeHopCooldownMaxSeconds = 5.5f;
    internal const float WildLedgeDropThreshold = 1.4f;
    internal const float WildLedgeProbeForward = 2.2f;
    /// <summary>
    /// Ledge drops are judged between 1.4 m and 14 m, probed 2.2 m ahead.
    /// </summary>
    internal const float WildLedgeMaxDrop = 14f;
    internal const float WildHopMinHeadroom = 3.6f;

    // Eye and dismount positions.
    internal static readonly Vector3 EyePosition = new(0f, 2.958f, 0.964f);
    internal static readonly Vector3 DismountLeftPosition = new(-1.75f, 0f, 0.075f);
    internal static readonly Vector3 DismountRightPosition = new(1.75f, 0f, 0.075f);
    internal static readonly Vector3 DismountBackPosition = new(0f, 0f, -2.5f);

    // Eyelids: blink every 2.2 to 6 s.
    internal const float BlinkMinSeconds = 2.2f;
    internal const float BlinkMaxSeconds = 6f;

    // Staring and eye focus.
    internal const float StareBlinkScale = 2.5f;
    internal const float StunnedLidClosure = 0.6f;
    internal const float EyeFocusRange = 14f;
    /// <summary>
    /// Eye focus considers targets within 14 m and refreshes four times a second.
    /// </summary>
    internal const float EyeFocusIntervalSeconds = 0.25f;
    internal const float EyeFullYawDegrees = 70f;
    internal const float EyeFullPitchDegrees = 35f;
    internal const float EyeTurnPerSecond = 6f;

    // Glances.
    internal const float GlanceMinSeconds = 1.5f;
    internal const float GlanceMaxSeconds = 4f;
    internal const float GlanceSize = 0.6f;

    // Grounded motion: body turn speed plus smoothing of the reported heading and speed.
    internal const float MotionSmoothing = 10f;
    /// <summary>
    /// Walking turns at 120 degrees per second, slower than the 180 of a standing turn.
    /// </summary>
    internal const float FullTurnDegreesPerSecond = 120f;

    // The fan: raised and folded over these times, with its chasing pose and shiver.
    internal const float FanRaiseSeconds = 0.3f;
    /// <summary>
    /// The fan folds more slowly (0.45 s) than it raises (0.3 s).
    /// </summary>
    internal const float FanFoldSeconds = 0.45f;
    internal const float FanChasing = 0.4f;
    internal const float FanShiverChasing = 0.3f;
    internal const float FanShiverSpeed = 4f;

    /// <summary>Where footsteps are played from.</summary>
    internal static readonly Vector3 FootstepPosition = new(0f, 0.2f, 0f);

    /// <summary>Where the creature's voice sits.</summary>
    internal static readonly Vector3 SfxPosition = new(0f, 1.9f, 0f);

    /// <summary>The rider's seat anchor.</summary>
    internal static readonly Vector3 SeatAnchorPosition = new(0f, 2.22f, 0.14f);
}
