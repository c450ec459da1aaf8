/*
 * Spawns three short-lived ghost copies of a body, each drawn with its own instance of the phase
 * material, drifting backwards from where the body stood and fading by age. Build makes the first
 * copy by baking the skinned meshes, or by cloning the armature when a mesh is unreadable, and
 * then duplicates it. Update advances the shared age and calls Show until nothing renders or two
 * seconds pass. The holder then destroys itself, and OnDestroy frees the runtime materials and
 * meshes.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
namespace PriveZa.AI
{
    internal sealed class PassengerAfterimage : UnityEngine.MonoBehaviour
    {
        private const float MaxLifeSeconds = 2f;
        /// <summary>
        /// Static, so the chosen copy path is logged once across all afterimages rather than once
        /// per spawn.
        /// </summary>
        private static bool _pathLogged;
        /// <summary>
        /// Also static: only the first copy failure is reported, and later failures pass silently.
        /// </summary>
        private static bool _failureLogged;
        private Transform[] _copies;
        private Renderer[][] _renderers;
        private Material[] _materials;
        /// <summary>
        /// Indexed like the source renderer array, with null slots for skipped renderers, and set
        /// only on the baking path; the duplicated copies reference these same meshes.
        /// </summary>
        private Mesh[] _meshes;
        /// <summary>
        /// Captured once at build time, so the copies drift along _back from this point and later
        /// body movement does not drag them.
        /// </summary>
        private Vector3 _origin;
        private Vector3 _back;
        private float _age;

        /// <summary>
        /// Missing input returns before any holder exists. If Build fails or throws, the holder is
        /// destroyed, and a throw is reported once. The age is clamped to zero or more, so a caller
        /// can start the effect partway through, and the immediate Show places and fades the copies
        /// before their first frame is drawn.
        /// </summary>
        internal static void Spawn(Transform body, Transform armature, SkinnedMeshRenderer[] renderers, float age)
        {
            Material phase = Plugin.PhaseMaterial;
            if (phase == null || body == null || renderers == null || renderers.Length == 0)
            {
                return;
            }
            GameObject holder = new GameObject("PassengerAfterimages");
            PassengerAfterimage image = holder.AddComponent<PassengerAfterimage>();
            try
            {
                if (!image.Build(body, armature, renderers, phase))
                {
                    Destroy(holder);
                    return;
                }
            }
            catch (Exception failure)
            {
                if (!_failureLogged)
                {
                    _failureLogged = true;
                    Plugin.Log?.LogWarning("[Passenger] Afterimages could not copy the body (" + failure.Message + "); the dissolve plays without them.");
                }
                Destroy(holder);
                return;
            }
            image._age = Mathf.Max(0f, age);
            image.Show();
        }

        private bool Build(Transform body, Transform armature, SkinnedMeshRenderer[] renderers, Material phase)
        {
            int copies = 3;
            _origin = body.position;
            _back = -body.forward;
            _copies = new Transform[copies];
            _renderers = new Renderer[copies][];
            _materials = new Material[copies];
            // Baking needs every non-null renderer to have a readable mesh. One missing or
            // unreadable mesh sends all renderers down the armature path, even though both
            // builders skip null-mesh renderers.
            bool canBake = true;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null && (renderers[i].sharedMesh == null || !renderers[i].sharedMesh.isReadable))
                {
                    canBake = false;
                }
            }
            if (!_pathLogged)
            {
                _pathLogged = true;
                PoltergeistAI.LogPhase(canBake
                    ? "Afterimages bake the body meshes."
                    : "Afterimages copy the armature: the body meshes are not readable.");
            }
            GameObject first = new GameObject("PassengerAfterimage");
            // The first copy is built inactive, so its pieces stay hidden until materials are
            // assigned; Instantiate of an inactive object gives inactive duplicates, and all three
            // are activated together in the last loop.
            first.SetActive(false);
            first.transform.SetParent(transform, false);
            first.transform.SetPositionAndRotation(body.position, body.rotation);
            if (canBake)
            {
                BakeInto(first.transform, renderers);
            }
            else if (!CopyInto(first.transform, body, armature, renderers))
            {
                // Only the armature path can report failure, when there is no armature; Spawn then
                // destroys the holder, which also removes this half-built child.
                return false;
            }
            _copies[0] = first.transform;
            for (int index = 1; index < copies; index++)
            {
                _copies[index] = Instantiate(first, transform).transform;
            }
            for (int index = 0; index < copies; index++)
            {
                // One material per copy lets each copy fade on its own alpha.
                _materials[index] = new Material(phase) { name = "PassengerAfterimage_Runtime" };
                _renderers[index] = _copies[index].GetComponentsInChildren<Renderer>(true);
                for (int copy = 0; copy < _renderers[index].Length; copy++)
                {
                    _renderers[index][copy].sharedMaterial = _materials[index];
                }
                _copies[index].gameObject.SetActive(true);
            }
            return true;
        }

        /// <summary>
        /// Snapshots each skinned renderer's current pose into a new mesh and places it at the
        /// source's world position and rotation, so each piece keeps its offset from the body
        /// inside the copy.
        /// </summary>
        private void BakeInto(Transform copy, SkinnedMeshRenderer[] renderers)
        {
            _meshes = new Mesh[renderers.Length];
            for (int index = 0; index < renderers.Length; index++)
            {
                SkinnedMeshRenderer source = renderers[index];
                if (source == null || source.sharedMesh == null)
                {
                    continue;
                }
                Mesh mesh = new Mesh { name = "PassengerAfterimageMesh" };
                source.BakeMesh(mesh);
                _meshes[index] = mesh;
                GameObject piece = new GameObject(source.name);
                piece.transform.SetParent(copy, false);
                piece.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        /// <summary>
        /// Returns false only when there is no armature. A clone that CloneInert rejects throws
        /// instead, and Spawn catches that as no afterimage. Each skinned copy is bound through the
        /// string-keyed bone map and takes the source bounds.
        /// </summary>
        private static bool CopyInto(Transform copy, Transform body, Transform armature, SkinnedMeshRenderer[] renderers)
        {
            if (armature == null)
            {
                return false;
            }
            // The armature copy drops the body's own scaling, so carry it on the holder.
            copy.localScale = body.lossyScale;
            GameObject clone = PassengerRigClone.CloneInert(armature.gameObject, copy);
            if (clone == null)
            {
                throw new System.InvalidOperationException("the armature copy kept a non-Transform component");
            }
            Dictionary<string, Transform> bones = PassengerRigClone.BoneMap(clone);
            for (int index = 0; index < renderers.Length; index++)
            {
                SkinnedMeshRenderer source = renderers[index];
                if (source == null || source.sharedMesh == null)
                {
                    continue;
                }
                GameObject piece = new GameObject(source.name);
                piece.transform.SetParent(copy, false);
                SkinnedMeshRenderer copied = PassengerRigClone.AddSkinnedCopy(piece, source, bones);
                copied.localBounds = source.localBounds;
                copied.updateWhenOffscreen = source.updateWhenOffscreen;
                copied.shadowCastingMode = ShadowCastingMode.Off;
                copied.receiveShadows = false;
            }
            return true;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (!Show() || _age >= MaxLifeSeconds)
            {
                Destroy(gameObject);
            }
        }

        private bool Show()
        {
            // The first 0.4 seconds count as live even with every alpha at zero, so the holder
            // survives until the copies fade in; after that, one rendering copy keeps it alive.
            bool ghostBeat = _age < 0.4f;
            for (int index = 0; index < _copies.Length; index++)
            {
                if (_copies[index] == null)
                {
                    continue;
                }
                float alpha = RevealHauntPolicy.AfterimageAlpha(index, _age);
                _copies[index].position = _origin + _back * RevealHauntPolicy.AfterimageDrift(index, _age);
                PoltergeistAI.SetMaterialAlpha(_materials[index], alpha);
                // At zero alpha the renderers are switched off rather than drawn invisibly.
                bool rendering = alpha > 0f;
                for (int copy = 0; copy < _renderers[index].Length; copy++)
                {
                    if (_renderers[index][copy] != null)
                    {
                        _renderers[index][copy].enabled = rendering;
                    }
                }
                ghostBeat |= rendering;
            }
            return ghostBeat;
        }

        /// <summary>
        /// Destroying the holder removes the copy objects but not the runtime materials and baked
        /// meshes they use, so those are destroyed here; the null checks cover a build that stopped
        /// early.
        /// </summary>
        private void OnDestroy()
        {
            if (_materials != null)
            {
                for (int index = 0; index < _materials.Length; index++)
                {
                    if (_materials[index] != null)
                    {
                        Destroy(_materials[index]);
                    }
                }
            }
            if (_meshes != null)
            {
                for (int index = 0; index < _meshes.Length; index++)
                {
                    if (_meshes[index] != null)
                    {
                        Destroy(_meshes[index]);
                    }
                }
            }
        }
    }
}
