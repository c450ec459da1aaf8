/*
 * Holds the fixed tuning numbers for the Hushdoll creature in one static class. They cover speeds
 * and turning, gaze and watched-camera limits, roaming, head tracking, the claw attack, doorway
 * ducking, peeking, audio levels and distances, eye glow, walk tics and crouch lookup tables.
 * Nothing here runs or keeps state. Every scalar is a compile-time const, so its value is baked
 * into each place that reads it. The four crouch tables and the footstep rolloff keys are static
 * readonly arrays, built once when the class is first used.
 */
using UnityEngine;

namespace SyroLix {
    internal static class HushdollTuning {
        internal const float Acceleration = 22.5f;
        internal const float AngularSpeed = 150f;
        internal const float NoticeHoldSeconds = 1f;
        internal const float SearchGiveUpSeconds = 12f;

        /// <summary>
        /// The walk band of 0.6 to 3 and the crawl band of 2.5 to 6.5 overlap between 2.5 and 3, so
        /// a speed of 2.8 lies inside both ranges.
        /// </summary>
        internal const float WalkSpeedFloor = 0.6f;
        internal const float WalkSpeedCeiling = 3f;
        internal const float CrawlSpeedFloor = 2.5f;
        internal const float CrawlSpeedCeiling = 6.5f;
        internal const float LowRateFloor = 0f;
        internal const float LowRateSmoothingSeconds = 0.1f;
        internal const float LocomotionSpeedWindowSeconds = 0.15f;
        internal const float LocomotionAnimatorSpeedSmoothingSeconds = 0.1f;
        internal const float LocomotionSpeedSyncStepMetresPerSecond = 0.05f;
        /// <summary>
        /// The 0.15 s entry crossfade and the 0.25 s exit crossfade together take 0.4 s of the 1.2
        /// s turn clip length.
        /// </summary>
        internal const float TurnInPlaceTriggerDegrees = 90f;
        internal const float TurnInPlaceMaximumSpeedMetresPerSecond = 0.1f;
        internal const float TurnInPlaceClipSeconds = 1.2f;
        internal const float TurnInPlaceCrossfadeSeconds = 0.15f;
        internal const float TurnInPlaceExitCrossfadeSeconds = 0.25f;
        internal const float DropToLopeSeconds = 0.4f;
        internal const float VisualGroundProbeHeightMetres = 0.6f;
        internal const float VisualGroundMaximumOffsetMetres = 0.35f;
        internal const float VisualGroundSmoothSpeed = 14f;

        /// <summary>
        /// The close-range half-angle of 40 degrees is more than twice the normal 18. The 4 m
        /// full-width distance sits below the 10 m narrow distance.
        /// </summary>
        internal const float GazeHalfAngleDegrees = 18f;
        internal const float CloseRangeGazeHalfAngleDegrees = 40f;
        internal const float CloseRangeGazeFullWidthDistance = 4f;
        internal const float CloseRangeGazeNarrowDistance = 10f;
        /// <summary>
        /// Pitch limits are asymmetric: 82 degrees down against 47 up. The up value matches
        /// HeadPitchUpLimitDegrees further down.
        /// </summary>
        internal const float GazeMaxDownPitchDegrees = 82f;
        internal const float GazeMaxUpPitchDegrees = 47f;
        internal const float WatchedDefaultFieldOfViewDegrees = 66f;
        /// <summary>
        /// Each default lies inside its own bounds: a field of view of 66 within 20 to 120, and an
        /// aspect of 1.6538461 within 1 to 2.5.
        /// </summary>
        internal const float WatchedDefaultAspect = 1.6538461f;
        internal const float WatchedMinimumFieldOfViewDegrees = 20f;
        internal const float WatchedMaximumFieldOfViewDegrees = 120f;
        internal const float WatchedMinimumAspect = 1f;
        internal const float WatchedMaximumAspect = 2.5f;
        internal const float WatchedLossGraceSeconds = 0.5f;
        /// <summary>
        /// The grace defaults sit inside their bounds: 3.5 s within 0 to 5, 30 degrees within 5 to
        /// 60, and 12 m within 2 to 40. A minimum of 0 s permits no grace at all.
        /// </summary>
        internal const float ObstacleGraceDefaultSeconds = 3.5f;
        internal const float ObstacleGraceMinimumSeconds = 0f;
        internal const float ObstacleGraceMaximumSeconds = 5f;
        internal const float ObstacleGraceDefaultAngle = 30f;
        internal const float ObstacleGraceMinimumAngle = 5f;
        internal const float ObstacleGraceMaximumAngle = 60f;
        internal const float ObstacleGraceDefaultRange = 12f;
        internal const float ObstacleGraceMinimumRange = 2f;
        internal const float ObstacleGraceMaximumRange = 40f;
        /// <summary>
        /// The chest fraction is 2/3, about 0.6667. The hips fraction works out to 1/3, about
        /// 0.3333, exactly half the chest value. Both are float constant expressions folded at
        /// compile time.
        /// </summary>
        internal const float WatchedChestFallbackHeightFraction = 2f / 3f;
        internal const float WatchedHipsFallbackHeightFraction = 0.5f * 2f / 3f;
        internal const float ContactGlancingMinimumSpeedMetresPerSecond = 1f;
        internal const float ContactGlancingMinimumLateralDegrees = 60f;
        internal const float ContactVelocitySampleMaxAgeSeconds = 0.5f;

        internal const float RoamSearchWidth = 200f;
        internal const float RoamSearchPrecision = 1.5f;
        internal const float RoamLegRenewSeconds = 14f;
        internal const float RoamLegRenewProgressMetres = 2f;
        internal const float SearchLingerRadius = 12f;

        internal const bool HeadTrackingEnabled = true;
        internal const float HeadTrackingRange = 80f;
        internal const float HeadVisionConeDegrees = 55f;
        internal const float HeadProximityAwareness = 3f;
        internal const float HeadRearAwarenessRange = 4.5f;
        internal const float HeadSightHoldSeconds = 3.5f;
        internal const float HeadRearTurnDelaySeconds = 1.2f;
        internal const float SpotConfirmSeconds = 0.8f;
        internal const float SpotConfirmGraceSeconds = 0.6f;
        internal const float HeadRearRegionDegrees = 78f;
        internal const float HeadBodyFollowDelay = 3f;
        internal const float HeadBodyFollowSpeed = 60f;
        /// <summary>
        /// The 150 degree begin value lies inside the 180 degree yaw limit and well above the 25
        /// degree release value, so the two thresholds never meet.
        /// </summary>
        internal const float HeadOwlYawLimitDegrees = 180f;
        internal const float HeadOwlLatchBeginDegrees = 150f;
        internal const float HeadOwlLatchReleaseDegrees = 25f;
        /// <summary>
        /// The upper spine and neck yaw shares sum to 0.45, leaving 0.55 of any split. Their limits
        /// of 25 and 65 degrees add up to 90.
        /// </summary>
        internal const float UpperSpineYawShare = 0.13f;
        internal const float UpperSpineYawLimitDegrees = 25f;
        internal const float NeckYawShare = 0.32f;
        internal const float NeckYawLimitDegrees = 65f;
        internal const float HeadPitchUpLimitDegrees = 47f;
        internal const float HeadPitchDownLimitDegrees = 75f;
        internal const float HeadSnapFrequency = 18f;
        internal const float HeadSnapDampingRatio = 0.78f;
        internal const float HeadSnapMaximumSpeed = 1500f;
        internal const float HeadSnapSettleDegrees = 3f;
        internal const float HeadSnapSettleSpeed = 15f;
        internal const float HeadSnapMaximumSeconds = 0.6f;
        internal const float HeadTrackFrequency = 14f;
        internal const float HeadTrackSpeed = 240f;
        /// <summary>
        /// 1/240 s is about 0.0041667 s, so a 1/60 s frame spans four such substeps.
        /// </summary>
        internal const float HeadAimSubstepSeconds = 1f / 240f;
        /// <summary>
        /// Rearm at 18 degrees, sound at 45 degrees and catch-up at 60 degrees rise in that order.
        /// The 0.3 s minimum interval is half the 0.6 s snap maximum.
        /// </summary>
        internal const float HeadSnapRearmDegrees = 18f;
        internal const float HeadSnapMinimumIntervalSeconds = 0.3f;
        internal const float HeadSnapSoundMinimumDegrees = 45f;
        internal const float HeadSnapCatchUpDegrees = 60f;
        internal const float HeadLookPointResendMeters = 0.25f;

        /// <summary>
        /// Contact at 0.65 s plus recovery of 0.55 s gives a 1.2 s claw cycle. The damage value is
        /// an int, unlike the float timings around it.
        /// </summary>
        internal const float ClawContactSeconds = 0.65f;
        internal const float ClawRecoverySeconds = 0.55f;
        internal const float ClawCancelCrossfadeSeconds = 0.1f;
        internal const int ClawDamage = 50;
        internal const float ClawImpactRangeGrace = 0.35f;
        internal const float ClawVerticalTolerance = 1.75f;
        internal const float ClawFacingHalfAngleDegrees = 75f;
        internal const float ClawPointBlankFacingDistance = 0.6f;
        internal const float ClawTurnDegreesPerSecond = 540f;
        internal const float ClawAlignMaxSeconds = 0.6f;
        internal const float ClawAbandonCooldownSeconds = 0.5f;
        /// <summary>
        /// The 1.2 m standoff is twice the 0.6 m point-blank facing distance.
        /// </summary>
        internal const float ClawStandoffDistance = 1.2f;
        internal const float SlashLatchWatchdogGraceSeconds = 2f;
        internal const bool PlayAttackAnimation = true;

        internal const bool StaticVisualTestMode = false;
        internal const float VisualYawOffsetDegrees = 0f;
        internal const bool StabilizeVisualRoot = true;
        internal const bool StabilizeVisualHorizontal = false;
        internal const float HeadPoseAuthority = 1f;
        internal const float HeadRestPitchTrimDegrees = 0f;
        /// <summary>
        /// This is the only negative pose offset in the group. Every other pose trim here is zero
        /// or positive.
        /// </summary>
        internal const float LopeHeadUpDegrees = -8f;
        internal const float HeadRollLimitDegrees = 18f;

        internal const bool IdleExamineEnabled = true;
        /// <summary>
        /// The glance speed of 520 degrees per second is twenty times the normal scan speed of 26.
        /// The hold range runs from 2.5 to 6 seconds.
        /// </summary>
        internal const float IdleScanYawRangeDegrees = 55f;
        internal const float IdleScanPitchRangeDegrees = 12f;
        internal const float IdleScanRollDegrees = 6f;
        internal const float IdleScanSpeedDegreesPerSecond = 26f;
        internal const float IdleScanHoldMinSeconds = 2.5f;
        internal const float IdleScanHoldMaxSeconds = 6f;
        internal const float IdleScanGlanceChance = 0.2f;
        internal const float IdleScanGlanceSpeedDegreesPerSecond = 520f;

        internal const bool DoorwayDuckEnabled = true;
        internal const float DoorwayDuckClearanceMargin = 0.08f;
        internal const float UpperBodyColliderHeightMeters = 3.9f;
        internal const float UpperBodyColliderRadiusMeters = 0.3f;
        internal const float StandingHeadBoneHeightMetres = 3.79f;
        internal const float BodyProbeChestHeightMetres = 2f;
        internal const float HitboxWidthMetres = 0.84f;
        internal const float HitboxHeightMetres = 4.2f;
        internal const float ScanNodeHeightMetres = 2.1f;
        /// <summary>
        /// The three shares rise from 0.61 to 0.69 to 0.84. Against the 3.79 m standing head-bone
        /// height they come to about 2.31, 2.62 and 3.18 m.
        /// </summary>
        internal const float BodyRestFallbackLowerSpineShareOfHead = 0.61f;
        internal const float BodyRestFallbackUpperSpineShareOfHead = 0.69f;
        internal const float BodyRestFallbackNeckShareOfHead = 0.84f;
        /// <summary>
        /// The 3.79 m head-bone height plus this 0.382 m crown offset gives 4.172 m. That is just
        /// above the first crouch envelope entry of 4.16954 m and below the 4.2 m hitbox height.
        /// </summary>
        internal const float DoorwayDuckCrownAboveHeadBone = 0.382f;
        internal const float DoorwayDuckFootprintRearMeters = 0.2f;
        /// <summary>
        /// As a worked case, 0.6 s of travel at 5 m/s is 3 m, which falls between the 1.5 m floor
        /// and the 6 m cap.
        /// </summary>
        internal const float DoorwayDuckLookaheadMinimumMeters = 1.5f;
        internal const float DoorwayDuckLookaheadSecondsOfTravel = 0.6f;
        internal const float DoorwayDuckLookaheadMaximumMeters = 6f;
        internal const float DoorwayDuckSampleSpacingMeters = 0.35f;
        internal const float DoorwayDuckReleaseMarginMeters = 0.25f;
        internal const float DoorwayDuckHoldHysteresisMeters = 0.06f;
        internal const float DoorwayDuckHoldAbandonMeters = 6f;
        /// <summary>
        /// The fast interval of 0.1 s is half the normal 0.2 s, and its speed threshold of 3
        /// matches WalkSpeedCeiling.
        /// </summary>
        internal const float DoorwayDuckMeasureIntervalSeconds = 0.2f;
        internal const float DoorwayDuckFastMeasureIntervalSeconds = 0.1f;
        internal const float DoorwayDuckFastMeasureSpeed = 3f;
        internal const float DoorwayDuckDeadbandDropMeters = 0.009f;
        internal const int BodyRestCaptureMinimumFrames = 30;

        /// <summary>
        /// Openings from 1.0 to 3.5 m wide qualify. At most 3 candidates are held and 4 refusals
        /// remembered, both as int counts.
        /// </summary>
        internal const float PeekOpeningMinimumMeters = 1.0f;
        internal const float PeekOpeningMaximumMeters = 3.5f;
        internal const float PeekOpeningOverheadMarginMeters = 0.3f;
        internal const float PeekJambMaximumMeters = 0.8f;
        internal const float PeekJambProbeHeightMeters = 1.2f;
        internal const float PeekDoorSearchRadiusMeters = 1.0f;
        internal const float PeekWallEdgeSideMeters = 1.5f;
        internal const float PeekWallEdgeProbeHeightMeters = 2.0f;
        internal const int PeekCandidateLimit = 3;
        internal const int PeekRefusalLogMemory = 4;
        internal const float PeekStopShortMeters = 0.85f;
        internal const float PeekStopArriveMeters = 0.3f;
        /// <summary>
        /// The 2.5 s timeout times the 0.8 budget fraction gives 2 s.
        /// </summary>
        internal const float PeekApproachTimeoutSeconds = 2.5f;
        internal const float PeekApproachTimeBudgetFraction = 0.8f;
        /// <summary>
        /// The hold runs 0.6 to 1.2 s, well under the 6 s cooldown. The same-opening memory uses 1
        /// m and 20 s.
        /// </summary>
        internal const float PeekHoldMinimumSeconds = 0.6f;
        internal const float PeekHoldMaximumSeconds = 1.2f;
        internal const float PeekCooldownSeconds = 6f;
        internal const float PeekSameOpeningRadiusMeters = 1.0f;
        internal const float PeekSameOpeningMemorySeconds = 20f;
        /// <summary>
        /// The lean runs from 0.25 to 0.9 m, with a 40 degree azimuth cap.
        /// </summary>
        internal const float PeekLeanMaximumMeters = 0.9f;
        internal const float PeekLeanMaximumAzimuthDegrees = 40f;
        internal const float PeekLeanMinimumMeters = 0.25f;
        internal const float PeekChestRadiusMeters = 0.4f;
        internal const float PeekCastMarginMeters = 0.05f;
        internal const float PeekTargetOffLineDegrees = 35f;
        internal const float PeekSightLostGraceSeconds = 0.4f;
        internal const float PeekLaunchClearMeters = 0.6f;
        internal const float PeekLaunchMaximumSeconds = 1.5f;
        internal const float PeekLeanSmoothDegreesPerSecond = 90f;
        internal const float PeekLowerSpineLeanShare = 0.4f;
        internal const float PeekBodyTurnDegreesPerSecond = 180f;

        internal const float FootstepMinDistance = 3f;
        internal const float FootstepMaxDistance = 55f;
        /// <summary>
        /// Every cue gain in this run is 1, so each cue plays at its unscaled level.
        /// </summary>
        internal const float DropImpactCueGain = 1f;
        internal const float RiseCreakCueGain = 1f;
        internal const float StunHitCueGain = 1f;
        internal const float NoticeStingerCueGain = 1f;
        internal const float ClawWhooshCueGain = 1f;
        internal const float ClawImpactCueGain = 1f;
        internal const float HushContactCueGain = 1f;
        internal const float CatchContactCueGain = 1f;
        internal const float ServoWhineLoopGain = 1f;
        internal const float ServoWhineMinimumSpeedMetresPerSecond = 0.05f;
        internal const float ServoWhineMinDistanceMetres = 1f;
        internal const float ServoWhineMaxDistanceMetres = 6f;
        /// <summary>
        /// The loop distance ranges widen from the constant loop (2 to 6 m) to the stare hum (2 to
        /// 12 m) to the siren song (3 to 25 m).
        /// </summary>
        internal const float ConstantLoopVolume = 0.15f;
        internal const float ConstantLoopMinDistanceMetres = 2f;
        internal const float ConstantLoopMaxDistanceMetres = 6f;
        internal const float StareDownHumVolume = 0.22f;
        internal const float StareDownHumMinDistanceMetres = 2f;
        internal const float StareDownHumMaxDistanceMetres = 12f;
        internal const float SirenSongDefaultVolume = 0.5f;
        internal const float SirenSongMinDistanceMetres = 3f;
        internal const float SirenSongMaxDistanceMetres = 25f;
        internal const float SirenSongFadeSeconds = 0.5f;
        internal const float SirenSongPauseMinimumSeconds = 4f;
        internal const float SirenSongPauseMaximumSeconds = 10f;

        /// <summary>
        /// The flare holds for 0.4 s and fades over 1 s, 1.4 s in all. The stun flicker at 20 Hz
        /// over 0.6 s gives 12 cycles.
        /// </summary>
        internal const float EyeNoticeSnapSeconds = 0.15f;
        internal const float EyeNoticeFlareScale = 3f;
        internal const float EyeNoticeFlareHoldSeconds = 0.4f;
        internal const float EyeNoticeFlareFadeSeconds = 1f;
        internal const float EyeStunFlickerHz = 20f;
        internal const float EyeStunFlickerSeconds = 0.6f;
        internal const float EyeStunHoldScale = 0.3f;
        internal const string EyeGlowMaterialToken = "EyeGlow";

        internal const bool DevSnapSpawnNearPlayer = false;
        internal const float DevSpawnDistance = 6f;

        /// <summary>
        /// The default tic interval of 4 to 8 s sits inside the 1 to 30 s floor and ceiling. The
        /// stare interval of 2 to 4 s is half of it, and the 10 s stare default is under its 60 s
        /// maximum.
        /// </summary>
        internal const float WalkTicDefaultIntervalMinSeconds = 4f;
        internal const float WalkTicDefaultIntervalMaxSeconds = 8f;
        internal const float WalkTicIntervalFloor = 1f;
        internal const float WalkTicIntervalCeiling = 30f;
        internal const float WalkTicMinSpeed = 0.2f;
        internal const float WalkTicStareDefaultSeconds = 10f;
        internal const float WalkTicStareSecondsMaximum = 60f;
        internal const float WalkTicStareDefaultIntervalMinSeconds = 2f;
        internal const float WalkTicStareDefaultIntervalMaxSeconds = 4f;
        internal const float TicSparkCueGain = 1f;
        internal const string TicTriggerName = "Tic";
        internal const string TicLayerName = "Tic";
        internal const string TicStateName = "Tic";
        internal const string TicSparksChildName = "Sparks";

        /// <summary>
        /// Each crouch table has nine entries, and index 0 holds the upright value. The arrays are
        /// readonly only as references, so their elements can still be written. The crown and head
        /// drop tables differ only at index 1 (0.09163 against 0.09164), and both reach 0.96315 m.
        /// </summary>
        internal static readonly float[] CrouchTableCrownDropMetres = { 0f, 0.09163f, 0.19422f, 0.30655f, 0.42727f, 0.55491f, 0.68788f, 0.82453f, 0.96315f };
        internal static readonly float[] CrouchTableHeadDropMetres = { 0f, 0.09164f, 0.19422f, 0.30655f, 0.42727f, 0.55491f, 0.68788f, 0.82453f, 0.96315f };
        /// <summary>
        /// The forward throw peaks at 0.46834 m at index 7, then eases back to 0.46321 m at the
        /// last entry.
        /// </summary>
        internal static readonly float[] CrouchTableHeadForwardThrowMetres = { 0f, 0.11179f, 0.21146f, 0.29706f, 0.36688f, 0.41945f, 0.45356f, 0.46834f, 0.46321f };
        /// <summary>
        /// The envelope shrinks from 4.16954 to 2.93643 m, a loss of 1.23311 m. That is more than
        /// the 0.96315 m crown drop.
        /// </summary>
        internal static readonly float[] CrouchTableBodyEnvelopeHeightMetres = { 4.16954f, 4.05110f, 3.91698f, 3.76876f, 3.60831f, 3.43769f, 3.25913f, 3.07845f, 2.93643f };
        /// <summary>
        /// The byte step count of 64 leaves room up to 255. The neck ramp amount of 0.125 is one
        /// eighth, and the upright maximum of 0.005 is far below it.
        /// </summary>
        internal const byte CrouchSyncSteps = 64;
        internal const float CrouchFullRangeSeconds = 0.35f;
        internal const float CrouchUprightMaximumAmount = 0.005f;
        internal const float CrouchNeckAuthoredRampAmount = 0.125f;
        internal const float IdleScanCrouchSuppressionAmount = 0.1f;

        /// <summary>
        /// Each key is a named tuple. Distances rise through 0.055, 0.543 and 1 while gain falls
        /// through 1, 0.168 and 0. The third field is 0 on the first key and negative on the
        /// others.
        /// </summary>
        internal static readonly (float Distance, float Gain, float RolloffLogarithmicDecibelsPerMetre)[] FootstepRolloffKeys = {
            (0.055f, 1f, 0f),
            (0.543f, 0.168f, -1.06f),
            (1f, 0f, -0.33f),
        };
    }
}
