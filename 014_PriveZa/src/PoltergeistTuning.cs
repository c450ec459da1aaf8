/*
 * Compile-time constants for the plugin's identity and for tuning the poltergeist: movement and
 * targeting, tactic weights, phasing, possession, death, audio, visual and voice effects, spectral
 * arms, suspension and jaw motion.
 */
namespace PriveZa
{
    /// <summary>
    /// As const fields, these strings are copied into any assembly that reads them when that
    /// assembly is compiled, so after a change those assemblies must be rebuilt as well.
    /// </summary>
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = "zenririx.lethalcompany.poltergeist";
        public const string PLUGIN_NAME = "ZENRIRIX Poltergeist";
        public const string PLUGIN_VERSION = "2.0.0";
    }

    /// <summary>
    /// Every member is const, so values are fixed at build time and cannot be altered at run time.
    /// </summary>
    internal static class PoltergeistTuning
    {
        internal const float ModelScale = 1f;

        // THE MOVEMENT KNOBS
        internal const float SightConeWidth = 75f;
        internal const float ProximityAwarenessRange = 4f;
        internal const float LoseTargetSeconds = 6f;
        internal const float LoseTargetDistance = 55f;
        internal const float RoamSearchWidth = 50f;
        internal const float RoamSearchPrecision = 6f;
        internal const float TurnSpeed = 380f;
        internal const float Acceleration = 16f;
        internal const float AgentStoppingDistance = 0.12f;
        internal const float AttackAnimationSpeed = 1.7f;
        internal const float AttackHandRadius = 0.3f;
        internal const float FleeSeconds = 9f;
        internal const float FleeBackpedalSeconds = 1.2f;

        internal const float TacticCommitSeconds = 3f;
        internal const float TacticStalkHoldDistance = 11f;
        internal const float TacticAmbushRange = 6.5f;
        internal const float TacticPlayerGazeAngle = 50f;
        /// <summary>
        /// The five tactic weights sum to 90; Flank's 22 is the largest, and Direct, Stalk and
        /// Withdraw each have 16.
        /// </summary>
        internal const int TacticWeightDirect = 16;
        internal const int TacticWeightFlank = 22;
        internal const int TacticWeightStalk = 16;
        internal const int TacticWeightAmbush = 20;
        internal const int TacticWeightWithdraw = 16;

        internal const float PhaseMinDistance = 4f;
        internal const float PhaseMaxDistance = 18f;
        internal const float PhaseDriftSpeed = 14f;
        internal const float PhaseBodyClearanceMargin = 0.15f;
        internal const float PhaseLandingSearchStep = 0.35f;
        internal const float PhaseLandingSearchDistance = 6f;
        internal const float CloseRange = 3f;

        internal const int PossessionBreakHealthFloor = 20;
        internal const float PuppetWalkSpeed = 3.5f;
        internal const float PuppetSprintDistance = 6f;
        internal const float PuppetSprintMultiplier = 2.25f;
        internal const float PossessionExtensionSeconds = 10f;
        internal const float PossessionExtensionRange = 2.5f;
        internal const float PuppetTurretAvoidRadius = 5f;
        internal const float PuppetMineAvoidRadius = 2.5f;
        internal const float PossessedAttackRange = 2.2f;
        internal const float PossessionShipSafeRadius = 20f;

        internal const float DeathDissipateDelay = 0.9f;
        internal const float DeathDissipateSeconds = 2f;

        internal const float HurtCueVolume = 1f;
        internal const float HurtCueCooldownSeconds = 1f;
        internal const float DeathWailVolume = 1f;
        internal const float SwipeVolume = 0.65f;
        internal const float SwipeMaxDistance = 18f;
        internal const float PhaseAudioMaxDistance = 30f;
        /// <summary>
        /// Held as an HTML-style hex string rather than a Color, so it has to be parsed into a
        /// Color before it can tint anything.
        /// </summary>
        internal const string PhaseLightColor = "#6FA8FF";

        internal const bool PossessionMergeVfxEnabled = true;
        internal const float PossessionEmergeSeconds = 0.9f;
        internal const float PossessionMergeMinScale = 0.12f;
        internal const bool PossessionRelocateOnRelease = true;
        internal const float PossessionVisorGlowIntensity = 10f;
        internal const float PossessionVisorGlowRange = 3f;

        internal const float PossessedVoicePitch = 1f;
        internal const float PossessedVoiceDistortion = 0f;
        internal const float PossessedVoiceEchoDelay = 110f;
        internal const float PossessedVoiceEchoDecay = 0.45f;
        internal const float PossessedVoiceEchoWetMix = 0f;
        internal const float PossessedVoiceDemonLayerMix = 0.5f;
        internal const float PossessedVoiceRingModHz = 48f;
        internal const float PossessedVoiceRingModMix = 0.15f;
        internal const float PossessedVoiceNoiseGateMix = 0.018f;
        internal const float PossessedVoiceBitcrushMix = 0.05f;
        internal const float PossessedVoiceDrive = 1.3f;

        internal const bool SpectralArmsEnabled = true;
        internal const float SpectralArmsScale = 0.8f;
        internal const float SpectralArmsHeightOffset = 0.08f;
        internal const bool UpdateBoundsWhenOffscreen = true;
        internal const bool AlwaysAnimate = true;

        internal const float SuspensionDriftAmplitude = 0.05f;
        internal const float SuspensionLeanDegrees = 6f;
        internal const float SuspensionLeanSpeed = 4.5f;
        internal const float SuspensionBlendPerSecond = 3f;

        /// <summary>
        /// The head top value exceeds the jaw value by 0.906.
        /// </summary>
        internal const float NativeJawHeight = 3.286f;
        internal const float NativeHeadTopHeight = 4.192f;
        /// <summary>
        /// A 30 dB span is an amplitude ratio of about 31.6 to 1.
        /// </summary>
        internal const float JawRangeDb = 30f;
        /// <summary>
        /// The 0.03 s attack is a quarter of the 0.12 s release.
        /// </summary>
        internal const float JawAttackSeconds = 0.03f;
        internal const float JawReleaseSeconds = 0.12f;
        internal const float JawOpeningHowl = 1f;
        internal const float JawOpeningHurt = 1f;
        internal const float JawOpeningDeath = 1f;
        internal const float JawOpeningLunge = 1f;
        internal const float LungeEyeFlareSocketStrength = 2f;
    }
}
