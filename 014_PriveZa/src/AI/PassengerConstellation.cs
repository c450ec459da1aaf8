/*
 * Plain data for the passenger's dive decision: a snapshot of one candidate's facts, an enum
 * naming which check passed or stopped it, and an enum naming how a launch was placed.
 */
using UnityEngine;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    internal struct PassengerDiveCandidate    // THE STATE
    {
        public bool Valid;
        public bool Inside;
        public bool LineOfSight;
        public float Distance;
        public int PossessionsThisRound;
        public float Now;
        public float CooldownUntil;
        public bool Refused;
        public bool HostDummy;
    }

    internal enum PassengerDiveGate : byte    // THE DIAGNOSIS
    {
        Ok = 0,
        Disabled = 1,
        Busy = 2,
        TargetInvalid = 3,
        TargetOutside = 4,
        NoLineOfSight = 5,
        TooFar = 6,
        TooClose = 7,
        /// <summary>
        /// Value 8 is not assigned, so these byte codes jump from 7 to 9 and a raw 8 names no
        /// member.
        /// </summary>
        RoundCap = 9,
        Cooldown = 10,
        Refused = 11
    }

    internal enum PassengerDiveLaunch : byte  // THE NARROWING
    {
        Here = 0,
        Ring = 1,
        HereFallback = 2,
        Refused = 3
    }
}
