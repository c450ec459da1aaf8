using System;
using BepInEx.Logging;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>What a creature's scan node shows and where it sits.</summary>
    internal sealed class ScanNodeSpec
    {
        internal string LogTag = "Creature";
        internal string HeaderText = string.Empty;
        internal int MaxRange = 13;
        internal int MinRange = 1;
        /// <summary>Where a new node goes; an existing one moves there only with RepositionExisting.</summary>
        internal Vector3 LocalPosition;
        internal bool RepositionExisting;
        internal bool ResetRotationAndScale;
        internal Vector3 ColliderSize = Vector3.one;
        /// <summary>Adds a kinematic, gravity-free body so the trigger reports while the agent moves it.</summary>
        internal bool KinematicBody;
    }

    /// <summary>Keeps exactly one working scan node on a creature prefab.</summary>
    internal static class ScanNodeRepair
    {
        /// <summary>
        /// Keeps one node: a scannable one (creatureScanID at least 0) first, then one named
        /// "ScanNode", else the first found; one on the root itself is never kept. Every other node
        /// is retired. Without one, a "ScanNode" child is made and takes the first scan id found.
        /// The kept node gets the stock tag and layer, an active hierarchy, a trigger box and the spec.
        /// </summary>
        internal static void Ensure(GameObject prefab, ScanNodeSpec spec, ManualLogSource? log)
        {
            ScanNodeProperties? kept = null;
            int inheritedScanId = -1;
            ScanNodeProperties[] nodes = prefab.GetComponentsInChildren<ScanNodeProperties>(true);
            foreach (ScanNodeProperties node in nodes)
            {
                if (node.creatureScanID >= 0 && inheritedScanId < 0) inheritedScanId = node.creatureScanID;
                if (node.gameObject == prefab) continue;
                bool scannable = node.creatureScanID >= 0, keptScannable = kept != null && kept.creatureScanID >= 0;
                bool stockName = node.name == "ScanNode", keptStockName = kept != null && kept.name == "ScanNode";
                if (kept == null || (scannable && !keptScannable) || (scannable == keptScannable && stockName && !keptStockName)) kept = node;
            }
            if (nodes.Length > 1) log?.LogWarning($"[{spec.LogTag}] Found {nodes.Length} scan nodes; retiring every duplicate.");
            foreach (ScanNodeProperties node in nodes)
            {
                if (node != kept) Retire(node, kept, prefab);
            }

            bool created = kept == null;
            Transform scan = created ? PrefabPrep.GetOrCreateChild(prefab.transform, "ScanNode", spec.LocalPosition) : kept!.transform;
            scan.name = "ScanNode";
            if (spec.RepositionExisting && !created)
            {
                scan.SetParent(prefab.transform, false);
                scan.localPosition = spec.LocalPosition;
            }
            if (spec.ResetRotationAndScale)
            {
                scan.localRotation = Quaternion.identity;
                scan.localScale = Vector3.one;
            }
            PrefabPrep.TrySetTag(scan.gameObject, "DoNotSet", log);
            PrefabPrep.TrySetLayer(scan.gameObject, "ScanNode", log);
            // An inactive parent would hide the node, so every ancestor below the root is activated.
            for (Transform t = scan; t != null && t != prefab.transform; t = t.parent) t.gameObject.SetActive(true);

            BoxCollider box = PrefabPrep.GetOrAddComponent<BoxCollider>(scan.gameObject);
            box.enabled = true;
            box.isTrigger = true;
            box.center = Vector3.zero;
            box.size = spec.ColliderSize;
            if (spec.KinematicBody)
            {
                Rigidbody body = PrefabPrep.GetOrAddComponent<Rigidbody>(scan.gameObject);
                body.isKinematic = true;
                body.useGravity = false;
                body.detectCollisions = true;
            }

            ScanNodeProperties props = kept ?? scan.gameObject.AddComponent<ScanNodeProperties>();
            if (created) props.creatureScanID = inheritedScanId;
            props.headerText = spec.HeaderText;
            props.subText = string.Empty;
            props.maxRange = spec.MaxRange;
            props.minRange = spec.MinRange;
            props.requiresLineOfSight = true;
            props.nodeType = 1;
            log?.LogInfo($"[{spec.LogTag}] Scan node '{spec.HeaderText}' on layer {scan.gameObject.layer}, range {spec.MinRange}-{spec.MaxRange}, active={scan.gameObject.activeInHierarchy}.");
        }

        /// <summary>Sets the range of every scan node on the prefab, inactive ones included.</summary>
        internal static void SetMaxRange(GameObject prefab, int maxRange)
        {
            foreach (ScanNodeProperties node in prefab.GetComponentsInChildren<ScanNodeProperties>(true)) node.maxRange = maxRange;
        }

        /// <summary>
        /// Removes only the component when it sits on the root, on the kept node's object or on an
        /// object with children; otherwise its object is switched off, its colliders disabled (a
        /// destroy takes effect at the frame's end) and destroyed.
        /// </summary>
        private static void Retire(ScanNodeProperties extra, ScanNodeProperties? kept, GameObject root)
        {
            GameObject go = extra.gameObject;
            if (go == root || (kept != null && go == kept.gameObject) || go.transform.childCount > 0)
            {
                extra.enabled = false;
                Remove(extra, root);
                return;
            }
            go.SetActive(false);
            foreach (Collider collider in go.GetComponents<Collider>()) collider.enabled = false;
            Remove(go, root);
        }

        /// <summary>A bundle prefab is an asset outside any scene, which only DestroyImmediate may change.</summary>
        private static void Remove(UnityEngine.Object target, GameObject root)
        {
            if (root.scene.IsValid()) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target, true);
        }
    }
}
