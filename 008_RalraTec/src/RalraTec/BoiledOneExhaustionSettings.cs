/*
 * Defines the configuration, event mask and fixed tuning for the exhaustion effect. The settings
 * struct carries per-event switches, gains and cooldown bounds, while the tuning constants fix
 * pool sizes, timings, fear thresholds, and visual and audio levels.
 */
namespace RalraTec
{
    using System;
    using BepInEx.Logging;
    using GameNetcodeStuff;
    using UnityEngine;
    using ObnoTec.Shared;

    /// <summary>Exhaustion events sent to the haunted player, as a bit mask.</summary>
    [Flags]
    internal enum BoiledOneExhaustionEvents : byte
    {
        /// <summary>
        /// Each event is a distinct bit, so any combination fits in one byte; for example, 3 means
        /// HornAndDim plus Whisper.
        /// </summary>
        None = 0,

        HornAndDim = 1,

        Whisper = 2,

        ScareFlash = 4,
    }

    internal struct BoiledOneExhaustionSettings
    {
        public bool Exhaustion;
        public bool HornAndDim;
        public bool Whisper;
        public bool ScareFlash;
        public int MovingGain;
        public int WhisperGain;
        public int ScareFlashGain;
        public int WhisperCooldownMin;
        public int WhisperCooldownMax;
        public int ScareFlashCooldownMin;
        public int ScareFlashCooldownMax;
    }

    internal static class BoiledOneExhaustionTuning
    {
        /// <summary>
        /// Same value as BoiledOneHauntTuning.MetresPerSourceUnit; the distances below are source
        /// units multiplied by this.
        /// </summary>
        public const float SourceUnitMetres = 0.01905f;

        public const int MaxExhaustion = 100;

        public const int PoolFull = 100;

        public const int PoolDropMoving = 5;

        public const int PoolDropStill = 2;

        public const int PoolDropPerGain = 30;

        public const float PoolTickSeconds = 2f;

        /// <summary>
        /// 100 × 0.01905 gives 1.905 metres per second.
        /// </summary>
        public const float MovingSpeedMetresPerSecond =
            100f * SourceUnitMetres;

        /// <summary>
        /// Equals 0.25 seconds.
        /// </summary>
        public const float MovingReportSeconds = 4f / 16f;

        public const float TeammateRadiusMetres = 17f;

        /// <summary>
        /// The thresholds rise 0.3, 0.6, 0.9 in the same order as the event bits.
        /// </summary>
        public const float FearHornAndDim = 0.3f;

        public const float FearWhisper = 0.6f;

        public const float FearScareFlash = 0.9f;

        public const float ThinkSeconds = 0.075f;

        public const int MaxThinksPerAdvance = 10;

        public const int WhisperRollSides = 60;

        public const int ScareFlashRollSides = 80;

        public const float DimSeconds = 0.5f;

        /// <summary>
        /// 200/255, about 0.784.
        /// </summary>
        public const float DimAlpha = 200f / 255f;

        public const float HornVolume = 1f;

        public const float SmearRiseSeconds = 4.1666665f;

        public const float SmearMaxAmount = 0.6f;

        public const float SmearUpdateSeconds = 0.027f;

        public const float SmearAddAlpha = 0.04f;

        public const float WhisperSlowSeconds = 5f;

        public const float WhisperSpeedFactor = 0.4f;

        public const float WhisperVolume = 0.8f;

        public const int WhisperLineCount = 5;

        public const float ScreamVolume = 0.8f;

        public const int ScreamCount = 2;

        public const int ScareFrameCount = 20;

        /// <summary>
        /// 0.05 seconds, so the 20 frames span one second.
        /// </summary>
        public const float ScareFrameSeconds = 1f / ScareFrameCount;

        public const int ScareSetCount = 3;

        public const float ScareUvWidth = 0.9987805f;

        /// <summary>
        /// Tied to the door search radius of 11.43 metres.
        /// </summary>
        public const float ColourLossStartMetres = BoiledOneDoorTuning.RadiusMeters;

        public const float ColourLossRedTint = 0.2f;

        /// <summary>
        /// 300 × 0.01905 = 5.715 metres.
        /// </summary>
        public const float ColourLossFullMetres = 300f * SourceUnitMetres;

        public const float ColourLossDarken = 0.15f;

        /// <summary>
        /// The three luma percentages total 100.
        /// </summary>
        public const float ColourLossLumaRedPercent = 27.2f;

        public const float ColourLossLumaGreenPercent = 67.4f;

        public const float ColourLossLumaBluePercent = 5.4f;
    }
}
