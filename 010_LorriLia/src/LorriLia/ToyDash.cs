/*
 * Describes a single dash for the toy's motion controller: direction, speed, turn rate, steer
 * target and duration, plus callbacks for wall hit, player hit and end.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace LorriLia
{
    /// <summary>One dash, as the toy's motion controller receives it.</summary>
    internal struct ToyDash
    {
        internal Vector3 Direction;
        internal float Speed;
        internal float TurnRate;
        internal PlayerControllerB SteerTarget;
        internal float Duration;

        internal Action<Vector3> WallHit;
        internal Action<PlayerControllerB> PlayerHit;
        internal Action Ended;
    }
}
