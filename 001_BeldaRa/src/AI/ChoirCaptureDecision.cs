/*
 * Shared vocabulary for the choir's capture logic: byte-sized enums for phases, incoming events,
 * victim kinds, corpse steps, animation clips, cue sources, capture-box results, miss reasons and
 * hold actions. ChoirInput bundles one event and its timestamp with the sensed target facts:
 * visibility, stun, strike band, box test, line of sight, distance split into forward and lateral
 * parts, pose and landing point. ChoirDecision pairs a resulting ChoirState with kill,
 * masked-spawn and after-consume flags and a miss reason.
 */
using System;
using UnityEngine;
using Random = System.Random;
using BeldaRa.Motion;

namespace BeldaRa.AI;

internal enum ChoirPhase : byte
{
    Roam,
    Stalk,
    Strike,
    Devour,
    Recover,
    Stumble,
    RunWall,
    RunRecover,
    SneezeWait,
    Sneeze,
    Dead,
    Dormant
}

internal enum ChoirEvent : byte
{
    Tick,
    TargetSeen,
    Stun,
    Cancel,
    Death,
    Stop,
    Spawn,
    Consumed,
    Released,
    PrepareSneeze
}

internal enum ChoirVictimKind : byte
{
    /// <summary>
    /// None is zero, so a default-initialized victim kind reads as no victim.
    /// </summary>
    None = 0,
    Player = 1,
    Soldier = 2,
}

internal enum ChoirCorpseStep : byte
{
    None,
    Attached,
    Lost,
    Released,
    Hidden,
    Dropped
}

internal enum ChoirClip : byte
{
    Idle,
    WalkBase,
    Run,
    Strike,
    Devour,
    Recover,
    Stumble,
    RunWall,
    RunRecover,
    Sneeze
}

internal enum ChoirCueSource : byte
{
    Voice,
    Sfx,
    Footsteps
}

internal enum ChoirBoxTest : byte
{
    Outside,
    Lateral,
    Inside
}

internal enum ChoirMissReason : byte
{
    None,
    OutsideBox,
    Lateral,
    Invalid,
    Linecast,
    Stunned,
    Lost
}

internal enum ChoirHoldAction : byte
{
    Keep,
    Consume,
    Release
}

internal enum ChoirCaptureStatus : byte
{
    /// <summary>
    /// Released is zero, so a default status reads as Released, never Consumed.
    /// </summary>
    Released = 0,
    Consumed = 1,
}

internal struct ChoirInput
{
    internal ChoirEvent Event;
    internal double Now;
    internal ChoirVictim Target;
    internal bool TargetPresent;
    internal bool VictimValid;
    internal bool TargetVisible;
    internal bool Stunned;
    internal double TargetSeenAt;
    internal bool InStrikeBand;
    internal ChoirBoxTest CaptureBox;
    internal bool LineClear;
    internal float TargetDistance;
    internal float TargetForward;
    internal float TargetLateral;
    internal Vec3 Position;
    internal float Yaw;
    internal Vec3 Landing;
    internal float EffectDelay;
}

internal struct ChoirDecision
{
    internal ChoirState State;
    internal bool KillVictim;
    internal bool SpawnMasked;
    internal bool AfterConsume;
    internal ChoirMissReason Miss;
}
