/*
 * Builds, once per session, a hidden template of the creature kit's armature with a copy of its
 * claw skinned renderer. ResolveArmTemplate finds the claw renderer by name with FindDeep and
 * climbs from its root bone to the top of the armature. It copies that armature through CloneInert
 * and adds a new renderer whose bones are remapped by name through BoneMap and AddSkinnedCopy. The
 * result, or the fact that the build failed, is cached in static fields, so later callers get
 * either the same template or null without a rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PriveZa.AI
{
    // Builds an inert armature template from the creature's kit with its claw
    // renderer rebound to the cloned bones.
    internal static class PassengerRigClone
    {
        /// <summary>
        /// Exact, case-sensitive name that FindDeep matches against the kit's transforms.
        /// </summary>
        internal const string ClawRendererName = "Hand_LP.133";

        /// <summary>
        /// Shared by every caller; it is only set after the whole build has succeeded.
        /// </summary>
        private static GameObject _armTemplate;
        /// <summary>
        /// Null until a build succeeds; it then holds every shared material of the kit's claw
        /// renderer, not just the first.
        /// </summary>
        private static Material[] _armMaterials;
        /// <summary>
        /// Once set, ResolveArmTemplate returns null at once for the rest of the session.
        /// </summary>
        private static bool _armTemplateFailed;

        internal static Material[] ArmMaterials
        {
            get { return _armMaterials; }
        }

        // The template is built once from the registered enemy prefab, kept
        // inactive and unparented. Any failure is cached so no further attempt
        // is made this session.
        internal static GameObject ResolveArmTemplate()
        {
            if (_armTemplate != null || _armTemplateFailed)
            {
                return _armTemplate;
            }

            GameObject built = null;
            try
            {
                GameObject kitRoot = Plugin.PoltergeistEnemyType != null ? Plugin.PoltergeistEnemyType.enemyPrefab : null;
                if (kitRoot == null)
                {
                    throw new InvalidOperationException("no registered Poltergeist prefab");
                }

                Transform claws = FindDeep(kitRoot.transform, ClawRendererName);
                SkinnedMeshRenderer clawSource = claws != null ? claws.GetComponent<SkinnedMeshRenderer>() : null;
                if (clawSource == null || clawSource.sharedMesh == null)
                {
                    throw new InvalidOperationException("prefab has no skinned renderer '" + ClawRendererName + "'");
                }

                // Climb to the armature root directly below the prefab root.
                Transform rig = clawSource.rootBone;
                if (rig == null)
                {
                    throw new InvalidOperationException("'" + ClawRendererName + "' has no root bone");
                }

                // Stops at the ancestor whose parent is the prefab root. If the root bone is Hips
                // under Armature under the prefab, rig ends at Armature. If the root bone is
                // already a direct child, it stays put.
                while (rig.parent != null && rig.parent != kitRoot.transform)
                {
                    rig = rig.parent;
                }

                built = new GameObject("PoltergeistSpectralArmsTemplate");
                // Deactivated before anything is cloned under it, so the copies inherit an
                // inactive hierarchy and their scripts are not enabled before CloneInert strips
                // them.
                built.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(built);

                GameObject clone = CloneInert(rig.gameObject, built.transform);
                if (clone == null)
                {
                    throw new InvalidOperationException("the armature clone kept a non-Transform component");
                }

                // The kit's claw renderer, rebound to the clone's own bones.
                GameObject clawHost = new GameObject("SpectralClaws");
                clawHost.transform.SetParent(built.transform, false);
                SkinnedMeshRenderer claw = AddSkinnedCopy(clawHost, clawSource, BoneMap(clone));
                // Only the first shared material is assigned here; the full array is cached in
                // _armMaterials below.
                claw.sharedMaterial = clawSource.sharedMaterial;
                claw.updateWhenOffscreen = true;
                claw.shadowCastingMode = ShadowCastingMode.Off;
                claw.receiveShadows = false;

                _armMaterials = clawSource.sharedMaterials;
                _armTemplate = built;
            }
            catch (Exception exc)
            {
                // Latching the failure before cleanup means a throw anywhere above costs only one
                // attempt. _armTemplate stays null, so the final return yields null.
                _armTemplateFailed = true;
                if (built != null)
                {
                    // Destroy is deferred to the end of the frame; the half-built object is
                    // already excluded from the cache.
                    UnityEngine.Object.Destroy(built);
                }

                PoltergeistAI.LogPossession("Spectral arms template build failed (" + exc.Message + "); arms disabled this session.");
            }

            return _armTemplate;
        }

        // Instantiates the source and strips every non-Transform component. If any
        // survives the strip, the clone is destroyed and null is returned.
        internal static GameObject CloneInert(GameObject source, Transform parent)
        {
            GameObject clone = UnityEngine.Object.Instantiate(source, parent);
            clone.name = source.name;

            Component[] gameplay = clone.GetComponentsInChildren<Component>(true);
            // The reverse walk removes later components first. A component that is still needed by
            // another one may be skipped here and is caught by the second pass.
            for (int i = gameplay.Length - 1; i >= 0; i--)
            {
                if (gameplay[i] != null && !(gameplay[i] is Transform))
                {
                    UnityEngine.Object.DestroyImmediate(gameplay[i]);
                }
            }

            // The second pass checks whether every non-Transform component is gone. One survivor
            // causes the whole clone to be discarded rather than returning a clone that could
            // still run gameplay code.
            Component[] components = clone.GetComponentsInChildren<Component>(true);
            for (int j = 0; j < components.Length; j++)
            {
                if (components[j] != null && !(components[j] is Transform))
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                    return null;
                }
            }

            return clone;
        }

        // Name -> clone transform for every bone in the clone's hierarchy.
        internal static Dictionary<string, Transform> BoneMap(GameObject clone)
        {
            Dictionary<string, Transform> map = new Dictionary<string, Transform>(StringComparer.Ordinal);
            Transform[] all = clone.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // Names can repeat in a hierarchy; the indexer overwrites, so the last transform
                // in GetComponentsInChildren order wins.
                map[all[i].name] = all[i];
            }

            return map;
        }

        // Adds a skinned renderer sharing the source's mesh, with every bone mapped
        // by name into the clone. Throws if a bone is missing.
        internal static SkinnedMeshRenderer AddSkinnedCopy(GameObject host, SkinnedMeshRenderer source, Dictionary<string, Transform> bones)
        {
            Transform[] sourceBones = source.bones;
            Transform[] mapped = new Transform[sourceBones.Length];
            for (int i = 0; i < sourceBones.Length; i++)
            {
                // TryGetValue writes straight into mapped[i], so the array is filled as a side
                // effect of the check. A null source bone counts as missing.
                if (sourceBones[i] == null || !bones.TryGetValue(sourceBones[i].name, out mapped[i]))
                {
                    throw new InvalidOperationException("bone '" + (sourceBones[i] != null ? sourceBones[i].name : "<null>") + "' not found in armature clone");
                }
            }

            SkinnedMeshRenderer skinned = host.AddComponent<SkinnedMeshRenderer>();
            skinned.sharedMesh = source.sharedMesh;
            skinned.bones = mapped;
            // When the source's root bone name is absent from the map, the first mapped bone is
            // used instead. When there are no bones at all, the root bone is left null.
            skinned.rootBone = source.rootBone != null && bones.TryGetValue(source.rootBone.name, out Transform mappedRoot) ? mappedRoot : (mapped.Length > 0 ? mapped[0] : null);
            return skinned;
        }

        /// <summary>
        /// Depth-first, pre-order search. It tests the node itself before its children, returns the
        /// first match, and returns null for a null root or no match.
        /// </summary>
        internal static Transform FindDeep(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            if (string.Equals(root.name, childName, StringComparison.Ordinal))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDeep(root.GetChild(i), childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
