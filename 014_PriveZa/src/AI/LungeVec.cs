using System;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace PriveZa.AI;

/// <summary>
/// A plain three-component vector of floats, used instead of a Unity vector where positions are
/// passed around as pure data.
/// </summary>
internal readonly struct LungeVec
{
    /// <summary>
    /// Fields are read-only and set only by the constructor, so a LungeVec never changes once
    /// built.
    /// </summary>
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public LungeVec(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}
