/*
 * Holds every string used to find Crestfowl assets and parts by name: the bundle file, the prefab
 * and rider clip paths, audio clip sets with their counts, child transform and bone names,
 * animator parameters, triggers, a state, layers and clip event strings. Nothing here loads or
 * checks anything. ClipPath is the only method, and it builds an audio path by joining strings.
 */
namespace SelroDor;

/// <summary>
/// Names inside selrodor.bundle and inside its prefab and animator. Each string must match the
/// packaged asset exactly, case included. A name changed on one side only will not be found.
/// </summary>
internal static class CrestfowlBundleNames
{
    /// <summary>
    /// This is the file name of the asset bundle itself. The Assets/ paths below name assets inside
    /// that bundle.
    /// </summary>
    internal const string BundleFileName = "selrodor.bundle";
    /// <summary>
    /// The full asset path of the root prefab, with its folders included, forms a single name.
    /// </summary>
    internal const string RootPrefabPath = "Assets/ZENRIRIX/Crestfowl/Prefabs/Crestfowl.prefab";

    // The two rider sitting poses.
    internal const string RiderSitClipPath = "Assets/ZENRIRIX/Crestfowl/Animation/crestfowl_rider_sit.anim";
    internal const string RiderLeanClipPath = "Assets/ZENRIRIX/Crestfowl/Animation/crestfowl_rider_lean.anim";

    // Every Crestfowl sound, as WAV clips named set + two-digit index.
    internal const string AudioFolder = "Assets/ZENRIRIX/Crestfowl/Audio/";
    /// <summary>
    /// ClipPath wraps every set name in AudioFolder and AudioExtension, so each Set constant holds
    /// only the middle part of a file name.
    /// </summary>
    internal const string AudioExtension = ".wav";

    /// <summary>
    /// Each Set prefix is paired with the Count constant after it. For example, ClipPath(LandSet,
    /// 2) yields Assets/ZENRIRIX/Crestfowl/Audio/cf_land_02.wav.
    /// </summary>
    internal const string StepGrassSet = "cf_step_grass_";
    internal const int StepGrassCount = 3;
    internal const string StepDirtSet = "cf_step_dirt_";
    internal const int StepDirtCount = 3;
    internal const string StepHardSet = "cf_step_hard_";
    internal const int StepHardCount = 3;
    internal const string StepSnowSet = "cf_step_snow_";
    internal const int StepSnowCount = 3;
    internal const string FeatherRustleSet = "cf_feather_rustle_";
    internal const int FeatherRustleCount = 3;
    internal const string WingFlapSet = "cf_wing_flap_";
    internal const int WingFlapCount = 3;
    internal const string GlideLoopSet = "cf_glide_loop_";
    internal const int GlideLoopCount = 1;
    internal const string LandSet = "cf_land_";
    internal const int LandCount = 2;
    internal const string PeckSet = "cf_peck_";
    internal const int PeckCount = 2;
    internal const string ThreatScreamSet = "cf_threat_scream_";
    internal const int ThreatScreamCount = 2;
    internal const string HissSet = "cf_hiss_";
    internal const int HissCount = 2;
    internal const string AttackSet = "cf_attack_";
    internal const int AttackCount = 2;
    internal const string CalmTrillSet = "cf_calm_trill_";
    internal const int CalmTrillCount = 2;
    internal const string QuirkSet = "cf_quirk_";
    internal const int QuirkCount = 2;
    internal const string BuckSet = "cf_buck_";
    internal const int BuckCount = 1;
    internal const string HurtSet = "cf_hurt_";
    internal const int HurtCount = 2;
    internal const string DeathSet = "cf_death_";
    internal const int DeathCount = 1;

    /// <summary>
    /// Pads the index to two digits: ClipPath(HissSet, 1) gives
    /// Assets/ZENRIRIX/Crestfowl/Audio/cf_hiss_01.wav. An index of 100 or more gives three digits.
    /// </summary>
    internal static string ClipPath(string set, int index)
        => AudioFolder + set + index.ToString("00") + AudioExtension;

    /// <summary>
    /// These are names of child transforms and bones in the prefab hierarchy. SpineBone and
    /// HeadBone hold strings that differ from their identifiers, so search by the string values,
    /// not the constant names.
    /// </summary>
    internal const string VisualRoot = "VisualRoot";
    internal const string ScanNode = "ScanNode";
    internal const string MapDot = "MapDot";
    internal const string Collision = "Collision";
    internal const string MountTrigger = "MountTrigger";
    internal const string DismountLeft = "DismountLeft";
    internal const string DismountRight = "DismountRight";
    internal const string DismountBack = "DismountBack";
    internal const string AttackOrigin = "AttackOrigin";
    internal const string SpineBone = "Spine_Mid";
    internal const string HeadBone = "Head";
    internal const string SeatAnchor = "SeatAnchor";
    internal const string EyePoint = "EyePoint";
    internal const string BeakTip = "BeakTip";
    /// <summary>
    /// In the prefab, the grip names are shortened to RiderGripL and RiderGripR.
    /// </summary>
    internal const string RiderGripLeft = "RiderGripL";
    internal const string RiderGripRight = "RiderGripR";

    /// <summary>
    /// These are animator parameter names. A misspelt name here matches no parameter in the
    /// animator, so setting it leaves the animator unchanged.
    /// </summary>
    internal const string ParamSpeed = "Speed";
    internal const string ParamTurn = "Turn";
    internal const string ParamLookX = "LookX";
    internal const string ParamLookY = "LookY";
    internal const string ParamBlink = "Blink";
    internal const string ParamFan = "Fan";
    internal const string ParamRidden = "Ridden";
    internal const string ParamCalmed = "Calmed";
    internal const string ParamThreat = "Threat";
    internal const string ParamInspecting = "Inspecting";
    internal const string ParamFleeing = "Fleeing";
    internal const string ParamAirborne = "Airborne";
    internal const string ParamGliding = "Gliding";
    internal const string ParamStunned = "Stunned";
    internal const string ParamDead = "Dead";
    /// <summary>
    /// These trigger names belong to the same animator as the Param names above.
    /// </summary>
    internal const string TriggerAttack = "Attack";
    internal const string TriggerHit = "Hit";
    internal const string TriggerQuirkShake = "QuirkShake";
    internal const string TriggerBuckOff = "BuckOff";
    internal const string TriggerCalmBow = "CalmBow";
    internal const string TriggerIdlePeck = "IdlePeck";
    internal const string TriggerIdlePreen = "IdlePreen";
    internal const string TriggerBalk = "Balk";
    internal const string TriggerJumpTakeoff = "JumpTakeoff";
    internal const string TriggerDoubleJumpFlap = "DoubleJumpFlap";
    internal const string TriggerLand = "Land";
    internal const string TriggerDeath = "Death";

    /// <summary>
    /// This names an animator state rather than a parameter.
    /// </summary>
    internal const string DeadIdleState = "DeadIdle";

    /// <summary>
    /// These are animator layer names, looked up as layers rather than as parameters.
    /// </summary>
    internal const string FanShiverLayer = "FanShiver";
    internal const string CrestLayer = "Crest";
    /// <summary>
    /// These are clip event strings. CrestfowlAnimationRelay passes a clip event's string parameter
    /// unchanged, along with the clip's blend weight, to the AI's OnClipEvent. These values must
    /// therefore equal the strings typed into the clip events.
    /// </summary>
    internal const string FootstepEvent = "Footstep";
    internal const string AttackHitEvent = "AttackHit";
    internal const string WingRustleEvent = "WingRustle";
    internal const string WingFlapEvent = "WingFlap";
    internal const string PeckEvent = "Peck";
    internal const string BodyFallEvent = "BodyFall";
}
