/*
 * Holds the tuning table for sight, lamp and hearing, and the enums for reactions, sense phases,
 * cues, noise sources, range kinds and voice verdicts. Each numeric setting with a Default has a
 * Min and a Max beside it, and every default lies inside its bounds. The remaining constants are
 * fixed rates, factors, thresholds, loudness values and timings.
 */
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
namespace BrataVex
{
    /// <summary>
    /// Int-backed with Scan as value 0, so a default reaction reads as Scan.
    /// </summary>
    internal enum Type05SightReaction
    {
        Scan,
        Hunt,
        Search,
    }

    internal static class Type05SensesTuning
    {
        /// <summary>
        /// Works out to 25.4, as does DefaultLampRange, whose maximum 76.2 is half the sight
        /// maximum 152.4.
        /// </summary>
        public const float DefaultSightRange = 0.5f * 50.8f;
        public const float MinSightRange = 1f * 2.54f;
        public const float MaxSightRange = 152.4f;
        public const bool DefaultSightLight = true;
        public const float DefaultLampRange = 0.5f * 50.8f;
        public const float MinLampRange = 1f * 2.54f;
        public const float MaxLampRange = 76.2f;
        public const float DefaultLampBeamWidth = 70f;
        public const float MinLampBeamWidth = 25f;
        public const float MaxLampBeamWidth = 100f;
        public const float DefaultHuntScanBrightness = 2.5f;
        public const float MinHuntScanBrightness = 0.1f;
        public const float MaxHuntScanBrightness = 16f;
        public const float DefaultSearchScanBrightness = 4f;
        public const float MinSearchScanBrightness = 0.1f;
        public const float MaxSearchScanBrightness = 16f;
        public const float DefaultHearingRange = 20.32f;
        public const float MinHearingRange = 1f * 2.54f;
        public const float MaxHearingRange = 152.4f;
        public const float DefaultGunfireHearingRange = 114.3f;
        public const float MinGunfireHearingRange = 1f * 2.54f;
        public const float MaxGunfireHearingRange = 304.8f;
        public const float DefaultVoiceHearingRange = 38.1f;
        /// <summary>
        /// Voice is the only range whose minimum is 0 rather than 2.54.
        /// </summary>
        public const float MinVoiceHearingRange = 0f;
        public const float MaxVoiceHearingRange = 101.6f;
        public const bool DefaultExtraNoises = true;
        public const bool DefaultSoundClues = true;
        public const float DarkRangeUnits = 350f;
        public const float LampLightFloor = 0.2f;
        /// <summary>
        /// CentralAngle 70 is narrower than PeripheralAngle 100.
        /// </summary>
        public const float CentralAngle = 70f;
        public const float PeripheralAngle = 100f;
        public const float CloseCentralUnits = 80f;
        /// <summary>
        /// PointBlankUnits 125 exceeds CloseCentralUnits 80; rates fall from PointBlankRate 3.4
        /// through NearRate 2.4 to FarRate 0.35.
        /// </summary>
        public const float PointBlankUnits = 125f;
        public const float PointBlankRate = 3.4f;
        public const float NearRate = 2.4f;
        public const float FarRate = 0.35f;
        /// <summary>
        /// LitFloor 0.25 plus LitSpan 0.75 comes to exactly 1.
        /// </summary>
        public const float LitFloor = 0.25f;
        public const float LitSpan = 0.75f;
        public const float CoverExposure = 0.6f;
        public const float CrouchFactor = 0.6f;
        /// <summary>
        /// FastSpeedUnits 150 pairs with FastFactor 1.25 and StillSpeedUnits 10 with StillFactor
        /// 0.8.
        /// </summary>
        public const float FastSpeedUnits = 150f;
        public const float FastFactor = 1.25f;
        public const float StillSpeedUnits = 10f;
        public const float StillFactor = 0.8f;
        public const float PeripheralFactor = 0.25f;
        public const float PeripheralCap = 0.6f;
        /// <summary>
        /// ChasedFill 2.5 is larger than SearchingFill 1.4.
        /// </summary>
        public const float SearchingFill = 1.4f;
        public const float ChasedFill = 2.5f;
        /// <summary>
        /// MinSightThreshold 0.2 and GlimpseLevel 0.35 both sit below SightLevel 1.
        /// </summary>
        public const float MinSightThreshold = 0.2f;
        public const float SightLevel = 1f;
        public const float GlimpseLevel = 0.35f;
        public const double MaxTickSeconds = 0.5;
        /// <summary>
        /// DrainDelaySeconds 0.65 is longer than MaxTickSeconds 0.5.
        /// </summary>
        public const double DrainDelaySeconds = 0.65;
        public const float DrainPerSecond = 0.8f;
        public const double GlimpseCooldownSeconds = 3.0;
        public const float GlimpseGridUnits = 48f;
        /// <summary>
        /// GunfireWallFactor 0.7 is higher than WallFactor 0.45.
        /// </summary>
        public const float WallFactor = 0.45f;
        public const float GunfireWallFactor = 0.7f;
        public const float ClueErrorShare = 0.15f;
        public const float ClueErrorMaxUnits = 120f;
        public const float ClueRangeFloorUnits = 1f;
        public const float ClueErrorMinUnits = 8f;
        public const float ClueHeightUnits = 48f;
        public const float ClueSnapUnits = 96f;
        /// <summary>
        /// Footstep loudness rises from crouched 0.15 to walking 0.55 to sprinting 1.2; gunshot,
        /// explosion and bullet hit all share 2.0.
        /// </summary>
        public const float FootstepCrouchedLoudness = 0.15f;
        public const float FootstepWalkingLoudness = 0.55f;
        public const float FootstepSprintingLoudness = 1.2f;
        public const float DoorLoudness = 0.6f;
        public const float FlashlightClickLoudness = 0.4f;
        public const float VoiceLoudness = 0.5f;
        public const float GunshotLoudness = 2.0f;
        public const float ExplosionLoudness = 2.0f;
        public const float BulletHitLoudness = 2.0f;
        public const float OtherHitLoudness = 1.1f;
        public const float HardLandingLoudness = 1.0f;
        /// <summary>
        /// Same value as CrouchFactor, 0.6.
        /// </summary>
        public const float HardLandingCrouchFactor = 0.6f;
        public const float DroppedItemLoudness = 0.5f;
        public const float ShovelHitLoudness = 0.8f;
        /// <summary>
        /// Repeat windows are 0.12 s for shotgun, 0.5 s for dropped items, and 0.5 s within 128
        /// units for explosions.
        /// </summary>
        public const double ShotgunRepeatSeconds = 0.12;
        public const double DroppedItemRepeatSeconds = 0.5;
        public const double ExplosionRepeatSeconds = 0.5;
        public const float ExplosionRepeatUnits = 128f;
        public const float ExplosionMinRangeUnits = 64f;
        /// <summary>
        /// VoiceAcceptSeconds 0.25 is half of VoiceReportSeconds 0.5.
        /// </summary>
        public const double VoiceReportSeconds = 0.5;
        public const double VoiceAcceptSeconds = 0.25;
        public const float HearingWallRaise = 0.3f;
        public const double InvestigateStopSeconds = 1.0;
        public const double GlimpseStopSeconds = 1.2;
        public const float TurnMinDistanceUnits = 30f;
        public const float TurnMinAngle = 15f;
        public const float ArrivalReach = 1f;
        /// <summary>
        /// Scan distances run from 3 to 15 metres, over 3 seconds.
        /// </summary>
        public const float ScanMinMetres = 3f;
        public const float ScanMaxMetres = 15f;
        public const double ScanSeconds = 3.0;
        public const double GraceSeconds = 0.5;
    }

    /// <summary>
    /// None is value 0, so a zeroed phase reads as None.
    /// </summary>
    internal enum Type05SensePhase : byte
    {
        None,
        Investigating,
        Verifying,
        Hunting,
        Searching,
    }

    internal enum Type05SenseCue
    {
        None, GlimpseRefused, Glimpse, Scan, Hunt, Search
    }

    /// <summary>
    /// Ten byte-backed sources, with Footstep as value 0.
    /// </summary>
    internal enum Type05NoiseSource : byte
    {
        Footstep, HardLanding, DroppedItem, ShovelHit, Shotgun,
	Explosion, Flashlight, Voice, Hit, BodyImpact
    }

    internal enum Type05RangeKind { Sound, Voice, Gunfire }

    /// <summary>
    /// Each of these three enums has None as value 0.
    /// </summary>
    internal enum Type05LowSense : byte { None, Visible, Recent, Reach, Committed }
    internal enum Type05LowBasis : byte { None, Live, Remembered }
    internal enum Type05LowMode : byte { None, Approach, Post }
    /// <summary>
    /// Walk is value 0 here, so a default step reads as Walk, not Failed or GaveUp.
    /// </summary>
    internal enum Type05LowStep : byte { Walk, Wait, Failed, GaveUp }

    /// <summary>
    /// Accepted is value 0, so an unassigned verdict reads as Accepted; each of the other six
    /// values names a different outcome.
    /// </summary>
    internal enum Type05VoiceVerdict : byte
    {
        Accepted, NotListening, NoPlayer, NotControlled, Dead, NotOwner, Throttled
    }
}
