using BepInEx.Logging;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// The dot that shows a creature on the ship's map radar: a small marker on the MapRadar layer,
    /// which only the radar camera draws, kept low on the body so it stays under the ceiling the
    /// radar camera clips at.
    /// </summary>
    internal static class RadarDot
    {
        private const string DotName = "MapDot";
        /// <summary>The highest a dot sits above the creature's root.</summary>
        private const float DotHeight = 0.95f;

        /// <summary>Gives the prefab a dot, unless one is authored; either way on the radar layer and lowered.</summary>
        internal static void AddTo(GameObject prefab, ManualLogSource? log)
        {
            Transform? dot = PrefabPrep.FindChildRecursive(prefab.transform, DotName, true);
            if (dot == null)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = DotName;
                // The marker must not block or trigger anything.
                UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>(), true);
                dot = go.transform;
                dot.SetParent(prefab.transform, false);
                dot.localPosition = new Vector3(0f, DotHeight, 0f);
            }
            PrefabPrep.TrySetTag(dot.gameObject, "DoNotSet", log);
            PrefabPrep.TrySetLayer(dot.gameObject, "MapRadar", log);
            LowerAuthored(prefab);
            log?.LogInfo($"Radar dot on '{prefab.name}' at layer {dot.gameObject.layer}.");
        }

        /// <summary>Brings every authored dot that sits higher than DotHeight above the root down to it.</summary>
        internal static void LowerAuthored(GameObject prefab)
        {
            Transform root = prefab.transform;
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t == root || !string.Equals(t.name, DotName, System.StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 p = t.position;
                if (p.y - root.position.y > DotHeight) t.position = new Vector3(p.x, root.position.y + DotHeight, p.z);
            }
        }
    }
}
