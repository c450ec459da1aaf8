/*
 * Holds the fixed numbers of the hunt: a default, minimum and maximum for each adjustable setting,
 * then thresholds, distances and timings read elsewhere, and the four phases a verification can be
 * in. Names ending in Units and in Metres keep two length scales apart, and the comments below tie
 * particular values across them.
 */
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
namespace BrataVex
{
    internal static class Type05HuntTuning
    {
        /// <summary>
        /// Each adjustable setting is a Default with its Min and Max, and every default lies inside
        /// its range, for example 2.5 within 0.254 to 12.7 for the hunt speed and 35 within 2 to
        /// 120 seconds for the search.
        /// </summary>
        public const float DefaultHuntSpeed = 2.5f;
        public const float MinHuntSpeed = 0.254f;
        public const float MaxHuntSpeed = 12.7f;
        public const float DefaultChaseMomentumSeconds = 0.8f;
        public const float MinChaseMomentumSeconds = 0;
        public const float MaxChaseMomentumSeconds = 2;
        public const float DefaultSearchSeconds = 35f;
        public const float MinSearchSeconds = 2f;
        public const float MaxSearchSeconds = 120f;
        public const bool DefaultScan = true;
        public const bool DefaultPursuitLook = true;
        public const bool DefaultPersonality = true;
        public const bool DefaultPersonalityListening = true;
        public const float DefaultPersonalityListenSeconds = 1.15f;
        public const float MinPersonalityListenSeconds = 0.3f;
        public const float MaxPersonalityListenSeconds = 2;
        public const float ChaseFactor = 1.1f;
        public const float PursuitFactor = 1.5f;
        public const float AimAwayDot = -0.2f;
        /// <summary>
        /// Stopping at 1.1 and resuming only beyond 1.15 leaves a band that keeps the catch from
        /// toggling on and off.
        /// </summary>
        public const float CatchStopMetres = 1.1f;
        public const float CatchResumeMetres = 1.15f;
        /// <summary>
        /// 45.275593 is 1.15 / 0.0254, which is the resume distance expressed in the smaller unit.
        /// </summary>
        public const float ReadyReachUnits = 45.275593f;
        /// <summary>
        /// Durations in seconds for losing and tracking a target; FreshSeconds at 8 is well under
        /// LongestSeconds at 25.
        /// </summary>
        public const double LossGuardSeconds = 0.5;
        public const double FreshSeconds = 8.0;
        public const double LongestSeconds = 25.0;
        /// <summary>
        /// TrailPoints is a count of points, the only integer among the distances and times around
        /// it.
        /// </summary>
        public const int TrailPoints = 12;
        public const float TrailReachUnits = 40f;
        public const float TrailReachHeightUnits = 50f;
        /// <summary>
        /// Push distances fall from long to short in steps of 40 units: 140, 100, 60.
        /// </summary>
        public const float PushLongUnits = 140f;
        public const float PushMiddleUnits = 100f;
        public const float PushShortUnits = 60f;
        /// <summary>
        /// FlightWindowSeconds pairs with two minimums, one a distance and one a speed, both in
        /// units.
        /// </summary>
        public const double FlightWindowSeconds = 2.0;
        public const float FlightMinUnits = 24f;
        public const float FlightMinSpeedUnits = 40f;
        public const float SnapRadiusUnits = 100f;
        public const float SnapShiftUnits = 80f;
        public const float SnapRiseUnits = 48f;
        public const double SoundAfterSightSeconds = 0.3;
        public const float TrailLookUnits = 120f;
        public const float TrailLookMinSpeedUnits = 5f;
        public const float RepathMoveUnits = 32f;
        /// <summary>
        /// The repath interval runs from 0.35 s up to 1.0 s, rising as distance goes from 1000 to
        /// 3000 units.
        /// </summary>
        public const double RepathBaseSeconds = 0.35;
        public const double RepathSpanSeconds = 0.65;
        public const float RepathNearUnits = 1000f;
        public const float RepathFarSpanUnits = 2000f;
        /// <summary>
        /// Limits on starting a chase: a speed ceiling, a cooldown, a skip distance and a longest
        /// duration.
        /// </summary>
        public const float ChaseStartMaxSpeedUnits = 15f;
        public const double ChaseStartCooldownSeconds = 6.0;
        public const float ChaseStartSkipUnits = 65f;
        public const double ChaseStartMaxSeconds = 2.0;
        public const double RecentHuntSeconds = 5.0;
        /// <summary>
        /// 39.37008 is 1 / 0.0254, so arrival means being within 1 m.
        /// </summary>
        public const float SearchArrivalUnits = 39.37008f;
        /// <summary>
        /// The clear step lasts between 2 and 6 seconds and looks as far as ClearLookUnits.
        /// </summary>
        public const double ClearMinSeconds = 2.0;
        public const double ClearMaxSeconds = 6.0;
        public const float ClearLookUnits = 120f;
        public const double SpeedSettleSeconds = 1.0;
        public const double ObservationSeconds = 1.0;
        public const float ObservationMaxSpeedUnits = 600f;
    }
    /// <summary>
    /// Members keep their declared order, so their integer values run from 0 for Scanning to 3 for
    /// Search.
    /// </summary>
    internal enum Type05VerifyPhase
    {
        Scanning, Grace, Hunt, Search
    }
}
