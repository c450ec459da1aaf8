/*
 * Enums for the passenger's pose: face tier, facing intent, leg state and lunge animation step;
 * LegState alone is public and int-backed, while the others are internal and byte-backed.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    internal enum FaceTier : byte
    {
        Rear = 0,
        Side = 1,
        Front = 2
    }

    internal enum FacingIntent : byte
    {
        Previous = 0,
        Target = 1,
        Path = 2,
        Travel = 3
    }

    public enum LegState
    {
        Idle1 = 0,
        Walk = 1,
        Sprint = 2,
        WalkSideways = 3,
        CrouchIdle = 4,
        CrouchWalk = 5
    }

    internal enum PassengerLungeAnim : byte
    {
        Untouched = 0,
        HoldStart = 1,
        LeadIn = 2,
        Play = 3,
        LeadOut = 4,
        Idle = 5
    }
}
