/*
 * Inputs and results for deciding whether the passenger may lift a victim. The gate enum lists
 * twelve refusal reasons in the same order as the fields of PassengerLiftGateInput that decide
 * them. The owner-facts struct and the owner-refusal enum pair up the same way for owner-side
 * checks, and the slot facts describe the current inventory slot and any held object.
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
    internal enum PassengerLiftGate : byte    // THE DIAGNOSIS — twelve doors, in order
    {
        Ok = 0,
        Disabled = 1,
        CreatureDead = 2,
        CreatureInTransit = 3,
        CreatureBusy = 4,
        CreatureStunned = 5,
        Cooldown = 6,
        VictimInvalid = 7,
        VictimOutside = 8,
        VictimHeld = 9,
        NotBackTurned = 10,
        NoLineOfSight = 11,
        OutOfReach = 12
    }

    internal enum CommittedAction : byte      // THE ENUM
    {
        None = 0,
        ScrapThrow = 1,
        Lift = 2,
    }

    /// <summary>
    /// Field order follows PassengerLiftGate: Enabled with Disabled, CreatureAlive with
    /// CreatureDead, CreatureSettled with CreatureInTransit, Now and CooldownUntil with Cooldown,
    /// the victim fields with their three doors, and Distance against Reach for OutOfReach.
    /// </summary>
    internal struct PassengerLiftGateInput    // THE QUESTIONS
    {
        public bool Enabled;
        public bool CreatureAlive;
        public bool CreatureSettled;
        public bool CreatureBusy;
        public bool CreatureStunned;

        public float Now;
        public float CooldownUntil;

        public bool VictimValid;
        public bool VictimInside;
        public bool VictimHeld;

        public bool RequireBackTurned;
        public bool BackTurned;

        public bool LineOfSight;
        public float Distance;
        public float Reach;
    }

    internal struct PassengerLiftOwnerFacts
    {
        public bool IsLocalOwner;
        public bool Alive;
        public bool Controlled;
        public bool InSpecialInteract;
        public bool InAnimationWithEnemy;
        public bool ClimbingLadder;
        public bool InVehicle;
        public bool JetpackActive;
        public bool GrabbingObject;
        public bool InTerminal;
        public bool HeldByOurLock;
        public bool InputLockAvailable;
    }

    /// <summary>
    /// Each non-None value lines up, in order, with one PassengerLiftOwnerFacts field, for example
    /// Alive with Dead and InputLockAvailable with InputLocked.
    /// </summary>
    internal enum PassengerLiftOwnerRefusal : byte
    {
        None = 0,
        NotLocalOwner = 1,
        Dead = 2,
        NotControlled = 3,
        SpecialInteract = 4,
        WithEnemy = 5,
        Ladder = 6,
        Vehicle = 7,
        Jetpack = 8,
        GrabbingObject = 9,
        Terminal = 10,
        AlreadyHeld = 11,
        InputLocked = 12
    }

    internal struct PassengerLiftSlotFacts
    {
        public int CurrentSlot;
        public int SlotCount;
        public bool HoldingObject;
        public bool HeldObjectPresent;
        public bool SlotHoldsHeldObject;
        public bool HeldObjectSpawned;
        public bool Grabbing;
    }
}
