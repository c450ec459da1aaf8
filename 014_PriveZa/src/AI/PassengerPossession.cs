/*
 * Byte-backed enums used around possession and haunting: beat category, clock change, contact kind
 * and a four-step phase, each with None at 0 as its default.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    internal enum HauntBeatCategory : byte
    {
        None = 0,
        Reveal = 1,
        Contact = 2,
        Possession = 3
    }

    internal enum HauntClockChange : byte
    {
        None = 0,
        Advanced = 1,
        Dropped = 2
    }

    internal enum HauntContact : byte
    {
        None = 0,
        Lunge = 1,
        ScrapThrow = 2,
        Lift = 3
    }

    internal enum HauntPhase : byte
    {
        None = 0,
        A = 1,
        B = 2,
        C = 3,
        D = 4
    }
}
