/*
 * Declares enums and plain structs that label phases, choices and inputs. Type05Phase lists
 * thirteen phases from Dormant to Welding. Type05SealFacts, Type05InvestigateState and
 * Type05VictimInput bundle flags, points, times and phases. Each enum's zero value is its first
 * member, so default fields read as that member.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
namespace BrataVex
{
    internal enum Type05WakeNext : byte
    {
        Hunt, Investigate, Search, Ambush, Work
    }

    internal struct Type05SealFacts
    {
        public bool DoorsOn;
        public bool SealingOn;
        public bool TacticsOn;
        public bool Operational;
        public bool OperationActive;
        public bool TrapActive;
        public bool CatchBusy;
        /// <summary>
        /// Sense is a Type05SensePhase, so a zeroed struct has Sense None and SightingAge 0.
        /// </summary>
        public Type05SensePhase Sense;
        public bool HasSighting;
        public bool SightingTargetValid;
        public double SightingAge;
    }

    internal struct Type05InvestigateState
    {
        public bool Active;
        public Type05Point Clue;
        public float Loudness;
        public double StopUntil;
        /// <summary>
        /// Pairs with TurnTarget; a zeroed state has this and Active both false.
        /// </summary>
        public bool HasTurnTarget;
        public Type05Point TurnTarget;
    }

    internal enum Type05ThrowRelease : byte { None, Landed, Cap }

    internal enum Type05InvestigateAction
    {
        Hold, Walk, Search
    }

    internal enum Type05NoBodyRoll : byte
    {
        KeepOutOfRoll, RiseWhereSpawned
    }

    internal enum Type05WatchStep : byte
    {
        None, Walk, Turn, Hold
    }

    internal enum Type05SpawnOutcome : byte
    {
        None, WakeNow, Hold, RiseInPlace, Decline
    }

    /// <summary>
    /// Roll is value 0, so an unassigned source reads as Roll rather than Forced.
    /// </summary>
    internal enum Type05SpawnSource : byte { Roll, Forced }

    internal enum Type05PlacementRule : byte { BackToWall, FreeStanding }

    internal enum Type05Phase : byte
    {
        Dormant, Waking, Idle, Walking, Turning, Working, Hurt,
        Shutdown, Dying, Dead, Attacking, Inspecting, Welding
    }

    internal enum Type05VictimClip : byte
    {
        None, GrabStart, GrabStartLow, GrabEnd, Kill
    }

    internal struct Type05VictimInput
    {
        public Type05Phase Phase;
        public int RobotClip;
        public double Elapsed;
        public int Serial;
        public Type05CatchStage Stage;
        public bool Valid;
        public bool Dying;
        public double LandedElapsed;
    }

    internal enum Type05NodeKind : byte
    {
        Mixer, Random, WavePlayer, Delay, Modulator, Enveloper, DistanceCrossFade
    }
}
