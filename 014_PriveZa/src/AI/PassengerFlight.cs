/*
 * Data used by the passenger's flight logic: a curve record with a sequence number, start and
 * target values, swell bounds and period, an ease time and a start timestamp; a byte-backed mode
 * enum; and a set of flags describing what the creature is currently doing.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    internal struct PassengerFlightCurve  // THE WIRE
    {
        /// <summary>
        /// As a ushort, the counter wraps from 65535 back to 0.
        /// </summary>
        public ushort Sequence;
        public float From;
        public float Target;
        public float SwellLow;
        public float SwellHigh;
        public float SwellPeriod;
        public float EaseSeconds;
        /// <summary>
        /// Kept as double while the other fields are float, so large clock values keep more
        /// precision than a float would.
        /// </summary>
        public double StartTime;
    }

    internal enum PassengerFlightMode : byte  // THE DIAGNOSIS
    {
        Grounded = 0,
        Roam = 1,
        Stalk = 2,
        Chase = 3,
        Flee = 4
    }

    internal struct PassengerFlightGateFacts   // THE QUESTIONS
    {
        public bool Attacking;
        public bool ClawActive;
        public bool ScrapThrow;
        public bool Lift;
        public bool Possessing;
        public bool Ghost;
        public bool Phasing;
        public bool PhaseApproach;
        public bool Transit;
        public bool Concealed;
        public bool Vertical;
        public bool Stunned;
        public bool HitReaction;
        public bool Dead;
        public bool GroundRequested;
        public bool Lunging;
    }
}
