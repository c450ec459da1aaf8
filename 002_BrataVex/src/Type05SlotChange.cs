/*
 * Lists the kinds of change a slot can go through, with None first as the zero default.
 */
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
    internal enum Type05SlotChange
    {
        None, Arrived, Left, Replaced, Died, Respawned
    }
}
