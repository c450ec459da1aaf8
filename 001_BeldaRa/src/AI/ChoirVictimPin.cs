/*
 * Locates the victim pin by name and reads its pose. The search covers inactive descendants too
 * and returns the first transform named VictimAnchor_Pin whose parent is named VictimAnchor. The
 * read gives the pin's world position and its rotation turned half a turn about Y.
 */
using UnityEngine;
using BeldaRa.Motion;

namespace BeldaRa.AI;

internal static class ChoirVictimPin
{
    internal static readonly Quaternion HeadFirst = Quaternion.Euler(0, 180f, 0);

    internal static Transform Find(Transform searchRoot)
    {
        if (searchRoot == null)
        {
            return null;
        }
        foreach (var transform in searchRoot.GetComponentsInChildren<Transform>(true))
        {
            if (transform.name == "VictimAnchor_Pin"
                && transform.parent != null
                && transform.parent.name == "VictimAnchor")
            {
                return transform;
            }
        }
        return null;
    }

    internal static bool TryRead(
        Transform pin,
        out Vector3 position,
        out Quaternion rotation)
    {
        position = default;
        rotation = Quaternion.identity;
        if (pin == null)
        {
            return false;
        }
        position = pin.position;
        // HeadFirst multiplies on the right, so the half turn is applied in the pin's own local
        // frame.
        rotation = pin.rotation * HeadFirst;
        return true;
    }
}
