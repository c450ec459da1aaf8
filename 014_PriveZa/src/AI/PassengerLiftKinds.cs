/*
 * Byte-backed enums for the lift sequence: single clip choices, a flag set of clips, end reasons,
 * exit styles, what the local view shows, and the lift phase.
 */
using GameNetcodeStuff;
using System;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace PriveZa.AI
{
    internal enum PassengerLiftClip : byte
    {
        KeepPose = 0,
        Grab = 1,
        Hold = 2,
        Release = 3
    }

    /// <summary>
    /// Bit flags where All is 7, that is Grab, Hold and Release combined; PassengerLiftClip numbers
    /// its members differently (Release is 3 there, 4 here), so one cannot be cast to the other
    /// directly.
    /// </summary>
    [Flags]
    internal enum PassengerLiftClips : byte
    {
        None = 0,
        Grab = 1,
        Hold = 2,
        Release = 4,
        All = 7
    }

    internal enum PassengerLiftEndReason : byte
    {
        Completed = 0,
        Stunned = 1,
        Died = 2,
        Concealed = 3,
        Possession = 4,
        Despawned = 5,
        RoundReset = 6,
        VictimDied = 7,
        VictimTeleported = 8,
        VictimDisconnected = 9,
        VictimRefused = 10,
        AcceptTimeout = 11,
        TargetLost = 12
    }

    internal enum PassengerLiftExit : byte
    {
        DissolveAndConceal = 0,
        GroundNow = 1
    }

    internal enum PassengerLiftLocalView : byte
    {
        Nothing = 0,
        Lifted = 1
    }

    internal enum PassengerLiftPhase : byte
    {
        None = 0,
        Pending = 1,
        Lifting = 2,
        Dropped = 3,
        Entering = 4
    }
}
