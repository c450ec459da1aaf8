/*
 * Holds state shared by every PoltergeistAI instance. Animator state hashes and shader property
 * IDs are computed once when the class loads. It also holds fixed offset and probe tables,
 * reflection handles onto two non-public EnemyAI fields, and static collections that live for the
 * whole process. Because the collections are static, an entry one poltergeist writes is visible to
 * all the others.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using PriveZa;

namespace PriveZa.AI;

public partial class PoltergeistAI : EnemyAI, INoiseListener
{
    /// <summary>
    /// Hashes of the form "Layer.State" are full-path hashes, so they match
    /// AnimatorStateInfo.fullPathHash, not shortNameHash.
    /// </summary>
    private static readonly int Attack1State = Animator.StringToHash("Base Layer.Attack1");

    private static readonly int Attack2State = Animator.StringToHash("Base Layer.Attack2");

    private static readonly int Attack3State = Animator.StringToHash("Base Layer.Attack3");

    /// <summary>
    /// _BaseColor is the colour property of the Scriptable Render Pipeline Lit shaders and _Color
    /// is the built-in pipeline name, so both IDs are kept for materials of either kind.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    private static readonly int LegacyColorId = Shader.PropertyToID("_Color");

    private static readonly Tactic[] AllTactics = new Tactic[5]
    {
        Tactic.Direct,
        Tactic.Flank,
        Tactic.Stalk,
        Tactic.Ambush,
        Tactic.Withdraw
    };

    private static readonly int DiveStateHash = Animator.StringToHash("Base Layer.dive");

    /// <summary>
    /// A dictionary holds one value per key, so each ulong key maps to at most one poltergeist at a
    /// time across all instances.
    /// </summary>
    private static readonly Dictionary<ulong, PoltergeistAI> Reservations = new Dictionary<ulong, PoltergeistAI>();

    private static readonly Dictionary<ulong, float> PlayerCooldowns = new Dictionary<ulong, float>();

    /// <summary>
    /// Looks up EnemyAI's non-public instance field tempVelocity by name; GetField returns null if
    /// EnemyAI has no such field.
    /// </summary>
    private static readonly FieldInfo VanillaTransitVelocity = typeof(EnemyAI).GetField("tempVelocity", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly FieldInfo VanillaTransitYaw = typeof(EnemyAI).GetField("targetYRotation", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly int LightOnBool = Animator.StringToHash("on");

    private static readonly int LightFlickerTrigger = Animator.StringToHash("Flicker");

    /// <summary>
    /// The centre point plus four unit offsets on the horizontal plane, five probe points in all.
    /// </summary>
    private static readonly Vector3[] FloorSupportProbes = new Vector3[5]
    {
        Vector3.zero,
        Vector3.left,
        Vector3.right,
        Vector3.forward,
        Vector3.back
    };

    private static readonly float[] GhostPassOffsets = new float[3] { 1.8f, 3f, 4f };

    private static readonly float[] GhostPassLaterals = new float[3] { 0f, -1.3f, 1.3f };

    private static readonly TargetCooldowns HallwayCrossCooldowns = new TargetCooldowns();

    /// <summary>
    /// These are keyed by the object itself, so each animator, flashlight or light has at most one
    /// lease shared by all poltergeists.
    /// </summary>
    private static readonly Dictionary<Animator, LightHauntLease> AmbientDarkLights = new Dictionary<Animator, LightHauntLease>();

    private static readonly Dictionary<FlashlightItem, FlashlightHauntLease> AmbientFlashlights = new Dictionary<FlashlightItem, FlashlightHauntLease>();

    private static readonly Dictionary<Light, HelmetHauntLease> AmbientHelmets = new Dictionary<Light, HelmetHauntLease>();

    private static readonly int LiftGrabStateHash = Animator.StringToHash("Base Layer.lift_grab");

    private static readonly int LiftHoldStateHash = Animator.StringToHash("Base Layer.lift_hold");

    private static readonly int LiftReleaseStateHash = Animator.StringToHash("Base Layer.lift_release");

    private static readonly Dictionary<int, PoltergeistAI> LiftVictims = new Dictionary<int, PoltergeistAI>();

    private static readonly int LungeFlightStateHash = Animator.StringToHash("Base Layer.lunge_flight");

    private static readonly float[] RevealLungeRingFractions = new float[3] { 0.2f, 0.45f, 0.7f };

    private static readonly int LungeEyeSocketStrengthId = Shader.PropertyToID("_SocketStrength");

    private static readonly Dictionary<ulong, float> ScreamCooldowns = new Dictionary<ulong, float>();

    private static readonly float[] WatcherRingRadii = new float[3] { 4f, 8f, 12f };

    private static readonly float[] ArmForwardOffsets = new float[4] { -0.5f, 0f, 0.75f, 1.5f };

    private static readonly int WatchStateHash = Animator.StringToHash("Base Layer.watch");

    private static readonly Vector3 ScrapThrowReleaseLocal = new Vector3(0.35f, 1.5f, 0.55f);

    private static readonly HashSet<ulong> ScrapThrowReservedItems = new HashSet<ulong>();

    /// <summary>
    /// Holds one slot per Unity layer index from 0 to 31, and every slot starts null.
    /// </summary>
    private static readonly string[] LayerNames = new string[32];

    /// <summary>
    /// This array runs parallel to VerticalStateHashes, so one index gives a state's short name and
    /// its Base Layer hash. Index 0 is the empty pair (null, 0).
    /// </summary>
    private static readonly string[] VerticalStateNames = new string[5] { null, "FloorSink", "FloorRise", "CeilingRise", "CeilingDrop" };

    private static readonly int[] VerticalStateHashes = new int[]
    {
        0,
        Animator.StringToHash("Base Layer.FloorSink"),
        Animator.StringToHash("Base Layer.FloorRise"),
        Animator.StringToHash("Base Layer.CeilingRise"),
        Animator.StringToHash("Base Layer.CeilingDrop")
    };

    private static readonly int IdleStateHash = Animator.StringToHash("Base Layer.Idle");

    /// <summary>
    /// The "Mouth." prefix targets states on the Animator layer named Mouth rather than Base Layer.
    /// </summary>
    private static readonly int MouthClosedState = Animator.StringToHash("Mouth.Closed");

    private static readonly int MouthGrowlState = Animator.StringToHash("Mouth.Growl01");
}
