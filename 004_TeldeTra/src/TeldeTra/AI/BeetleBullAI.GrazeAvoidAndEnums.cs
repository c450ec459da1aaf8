/*
 * Holds GrazeAvoid's test and score for candidate graze positions, plus the byte-sized enums that
 * the partial BeetleBullAI class uses to label its actions, phases, reactions and causes. A
 * GrazeAvoid decides from Kind, Origin and Point whether a position may be used, and scores it by
 * its planar distance from Point.
 */
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using Action = System.Action;

namespace TeldeTra.AI;

public sealed partial class BeetleBullAI : EnemyAI, IVisibleThreat
{
    private readonly partial struct GrazeAvoid
    {
        public bool Accepts(Vector3 position)
        {
            // AwayFromPlayer keeps positions where the XZ dot product of (position − Origin) and
            // (Origin − Point) is at least zero, meaning the step from Origin does not head toward
            // Point. Example: Origin (0,0) and Point (5,0) accept (−3,0) with 15 and reject (3,0)
            // with −15. FromThreat needs at least 20 m of planar distance from Point. None accepts
            // everything.
            return Kind switch
            {
                GrazeAvoidKind.AwayFromPlayer =>
                    (position.x - Origin.x) * (Origin.x - Point.x) +
                    (position.z - Origin.z) * (Origin.z - Point.z) >= 0f,
                GrazeAvoidKind.FromThreat =>
                    PlanarDistance(position, Point) >= 20f,
                _ => true
            };
        }

        /// <summary>
        /// Higher scores are farther from Point, whatever the Kind.
        /// </summary>
        public float Score(Vector3 position)
        {
            return PlanarDistance(position, Point);
        }
    }

    internal enum AmbientAction : byte
    {
        None,
        IdleKick,
        HeadShake,
        Sniff,
        Scratch,
        Flutter,
        Moo,
        LieDown,
        StandUp,
        FleeBellow,
        DustBath,
        /// <summary>
        /// DustBath is 10. The next three are pinned at 12, 13 and 14, leaving 11 unused, so these
        /// are the byte values a cast produces.
        /// </summary>
        CuriousSniff = 12,
        BackOff = 13,
        Sparring = 14
    }

    private enum GrazePhase
    {
        Stand,
        Walk,
        Graze,
        HeadUp
    }

    private enum BlockedRepick : byte
    {
        Stand,
        GrazeSpot,
        FleeSpot,
        SlotPoint,
        StepBackEnd,
        BurstEnd,
        SeparationEnd,
        StareHere,
        MigrationEnd,
        CuriousEnd
    }

    private enum ClearanceFault : byte
    {
        None,
        NoNavMesh,
        Edge,
        Probe
    }

    private enum CuriousPhase : byte
    {
        Approach,
        Hesitate,
        Close,
        Sniff,
        BackOff,
        StepAway
    }

    internal enum FleeCause : byte
    {
        Damage,
        HitMate,
        Predator,
        Hostile,
        Noise,
        Gunshot,
        Explosion,
        Sprint
    }

    private enum GrazeAvoidKind : byte
    {
        None,
        AwayFromPlayer,
        FromThreat
    }

    private enum MotionTier : byte { Walk, Trot, Charge }

    private enum Reaction : byte
    {
        None,
        HeadUp,
        StepBack,
        Startle,
        HeadLift,
        TrotBurst,
        Curious
    }

    private enum RestKind : byte
    {
        None,
        Midday,
        Night
    }
}
