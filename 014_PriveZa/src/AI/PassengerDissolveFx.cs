using HarmonyLib;
using UnityEngine;

namespace PriveZa.AI
{
    // Body dissolve for the masked corpse: the body sweeps in and out through
    // the dissolve material's _DissolveOffest instead of vanishing in one cut.
    //
    // Each renderer gets its own runtime clone of the material, so the shared
    // material is never edited. End restores the original materials and the
    // renderers' rendering flags, and destroys the clones.
    //
    // The sweep runs along _DissolveDirection when the material has it, else
    // along local +Y, across the renderer's local bounds plus a margin.
    //
    // Without a usable dissolve material the clones come from the phase
    // material and the body fades by alpha instead. Begin returns false only
    // when neither material is available.
    internal sealed class PassengerDissolveFx
    {
        /// <summary>
        /// The shader property name must match the material's property exactly as spelled here, or
        /// the sweep is treated as missing.
        /// </summary>
        private static readonly int DissolveOffsetId =
            Shader.PropertyToID("_DissolveOffest");

        // Albedo and normal slots the body's own material may use; the first
        // one that holds a texture is copied onto the clone.
        private static readonly int[] AlbedoIds =
            { UnityEngine.Shader.PropertyToID("_BaseColorMap"),
              UnityEngine.Shader.PropertyToID("_UnlitColorMap"),
              UnityEngine.Shader.PropertyToID("_BaseMap"),
              UnityEngine.Shader.PropertyToID("_MainTex") };
        private static readonly int[] NormalIds =
            { UnityEngine.Shader.PropertyToID("_NormalMap"),
              UnityEngine.Shader.PropertyToID("_BumpMap") };

        // Slots on the clone that receive the copied textures.
        private static readonly int DissolveAlbedoId =
            UnityEngine.Shader.PropertyToID("_BaseMap");
        private static readonly int DissolveLitAlbedoId =
            UnityEngine.Shader.PropertyToID("_BaseColorMap");
        private static readonly int DissolveNormalId =
            UnityEngine.Shader.PropertyToID("_NormalMap");

        // Optional dissolve axis; local +Y is used when it is absent or zero.
        private static readonly int DissolveDirectionId =
            UnityEngine.Shader.PropertyToID("_DissolveDirection");
        // At or below this visibility the alpha fade stops rendering the mesh.
        private const float HiddenVisibility = 0.01f;
        /// <summary>
        /// These arrays run in parallel, all indexed by renderer position, and are sized once in
        /// the constructor.
        /// </summary>
        private readonly SkinnedMeshRenderer[] _renderers;
        private readonly PassengerRendererRole[] _roles;
        private readonly Material[][] _originals;
        private readonly Material[] _instances;
        private readonly bool[] _renderingOff;
        private readonly float[] _shown;

        /// <summary>
        /// Chosen on each Begin; it decides whether Apply writes the sweep offset or the alpha.
        /// </summary>
        private bool _dissolveShader;          // false → alpha fade
        /// <summary>
        /// Static, so the missing-sweep warning is logged at most once per process, not once per
        /// instance.
        /// </summary>
        private static bool _missingSweepWarned;
        private Vector3[] _goneOffset;         // per renderer: invisible offset
        private Vector3[] _solidOffset;        // per renderer: solid offset

        internal bool Active { get; private set; }

        internal PassengerDissolveFx(SkinnedMeshRenderer[] renderers)
        {
            // A null array becomes empty, so Begin still succeeds and Apply and End do nothing.
            _renderers = renderers ?? System.Array.Empty<SkinnedMeshRenderer>();
            int n = _renderers.Length;
            _roles = new PassengerRendererRole[n];
            _originals = new Material[n][];
            _instances = new Material[n];
            _renderingOff = new bool[n];
            _shown = new float[n];
            // Null renderer slots get the Drape role so _roles stays aligned with _renderers.
            for (int i = 0; i < n; i++)
                _roles[i] = _renderers[i] != null
                    ? RevealHauntPolicy.RoleForRendererName(_renderers[i].name)
                    : PassengerRendererRole.Drape;
        }

        // Per-mesh dissolve sweep derived from the mesh's own local bounds,
        // projected onto the material's dissolve axis (local +Y by default),
        // with a margin on both ends so the mesh is fully gone or fully solid.
        private static void ComputeRange(SkinnedMeshRenderer renderer, Material instance,
            out Vector3 gone, out Vector3 solid)
        {
            Vector3 axis = Vector3.up;
            if (instance.HasProperty(DissolveDirectionId))
            {
                Vector3 d = instance.GetVector(DissolveDirectionId);
                // A zero or near-zero direction vector can't be normalised, so the +Y default is
                // kept.
                if (d.sqrMagnitude > 1e-6f)
                {
                    axis = d.normalized;
                }
            }

            Bounds b = renderer.localBounds;
            Vector3 min = b.min, max = b.max;
            float lo = 0f, hi = 0f;
            for (int i = 0; i < 3; i++)
            {
                // With a negative axis component the min corner projects higher than the max
                // corner, hence the per-axis Min/Max.
                float p = min[i] * axis[i];
                float q = max[i] * axis[i];
                lo += Mathf.Min(p, q);
                hi += Mathf.Max(p, q);
            }
            // The margin is 10% of the projected span, never less than 0.05, so a flat mesh still
            // gets a sweep. Example: local Y from -1 to 1 on the +Y axis gives lo -1, hi 1, margin
            // 0.2, gone (0,1.2,0), solid (0,-1.2,0).
            float margin = Mathf.Max(0.05f, (hi - lo) * 0.1f);
            gone = axis * (hi + margin);
            solid = axis * (lo - margin);
        }

        // `Plugin.PhaseDissolveMaterial` may be missing; a material lacking
        // `_DissolveOffest` is unusable too and is reported once.
        internal static Material UsableDissolveMaterial
        {
            get
            {
                Material m = Plugin.PhaseDissolveMaterial;
                if (m == null) return null;
                // A present material without the offset property returns null, and Begin then
                // falls back to the phase material.
                if (m.HasProperty(DissolveOffsetId)) return m;
                if (!_missingSweepWarned)
                {
                    _missingSweepWarned = true;
                    string shader = m.shader != null ? m.shader.name : "none";
                    Plugin.Log?.LogWarning(
                        $"[Passenger] Dissolve material {m.name} (shader " +
                        $"{shader}) has no _DissolveOffest: the body " +
                        "dissolve falls back to the Poltergeist_Phase " +
                        "alpha fade.");
                }
                return null;
            }
        }

        internal static bool MaterialAvailable => UsableDissolveMaterial != null ||
            Plugin.PhaseMaterial != null;

        internal bool Begin()
        {
            // Calling Begin again while active keeps the existing clones rather than cloning
            // twice.
            if (Active) return true;
            Material dissolve = UsableDissolveMaterial;
            Material source = dissolve ?? Plugin.PhaseMaterial;
            if (source == null) return false;
            _dissolveShader = dissolve != null;
            // Offset arrays are needed only on the dissolve path, and are allocated on its first
            // use.
            if (_dissolveShader &&
                (_goneOffset == null || _goneOffset.Length != _renderers.Length))
            {
                _goneOffset = new Vector3[_renderers.Length];
                _solidOffset = new Vector3[_renderers.Length];
            }

            for (int i = 0; i < _renderers.Length; i++)
            {
                SkinnedMeshRenderer r = _renderers[i];
                if (r == null) continue;
                // Captured before replacement so End can put back exactly these materials.
                Material[] original = r.sharedMaterials;
                Material instance = new Material(source)
                {
                    name = _dissolveShader ? "PassengerDissolve_Runtime"
                                           : "PassengerFade_Runtime"
                };

                // Carry the body's own albedo and normal textures onto the
                // dissolve clone.
                if (_dissolveShader && original.Length > 0 &&
                    original[0] != null)
                {
                    // Only the first submesh's textures are carried over, because one clone serves
                    // every slot.
                    CopySurface(original[0], instance);
                }

                // At least one slot, so a renderer with no materials still shows the clone.
                Material[] masked = new Material[Mathf.Max(1, original.Length)];
                // Every submesh slot shares the same clone, so one property write drives the whole
                // renderer.
                for (int m = 0; m < masked.Length; m++) masked[m] = instance;

                _originals[i] = original;
                _instances[i] = instance;
                // The pre-Begin flag is saved so the alpha fade's forced-off state doesn't outlive
                // End.
                _renderingOff[i] = r.forceRenderingOff;
                // A sentinel that forces the next Apply to write this renderer.
                _shown[i] = -1f;
                if (_dissolveShader)
                {
                    ComputeRange(r, instance, out _goneOffset[i],
                        out _solidOffset[i]);
                }
                r.sharedMaterials = masked;
            }

            Active = true;
            return true;
        }

        internal void Apply(float progress)
        {
            if (!Active) return;
            for (int i = 0; i < _renderers.Length; i++)
            {
                SkinnedMeshRenderer r = _renderers[i];
                Material instance = _instances[i];
                if (r == null || instance == null) continue;
                float shown = RevealHauntPolicy.RendererVisibility(
                    _roles[i], progress);
                // Exact comparison skips renderers whose visibility is unchanged, so materials
                // aren't rewritten every frame.
                if (shown == _shown[i]) continue;
                _shown[i] = shown;
                if (_dissolveShader)
                {
                    // Visibility 0 puts the offset at gone, 1 at solid, and values between sweep
                    // linearly.
                    instance.SetVector(DissolveOffsetId,
                        Vector3.Lerp(_goneOffset[i], _solidOffset[i], shown));
                }
                else
                {
                    PoltergeistAI.SetMaterialAlpha(instance, shown);
                    // A renderer that was already off before Begin stays off whatever the
                    // visibility.
                    r.forceRenderingOff = _renderingOff[i] ||
                        shown <= HiddenVisibility;
                }
            }
        }

        internal void End()
        {
            if (!Active) return;
            // Cleared first, so a second End is a no-op.
            Active = false;
            for (int i = 0; i < _renderers.Length; i++)
            {
                SkinnedMeshRenderer r = _renderers[i];
                if (r != null && _originals[i] != null)
                {
                    r.sharedMaterials = _originals[i];
                    r.forceRenderingOff = _renderingOff[i];
                }
                // The clone is destroyed even when its renderer has since been destroyed.
                if (_instances[i] != null) Object.Destroy(_instances[i]);
                _instances[i] = null;
                _originals[i] = null;
            }
        }

        // Copies the first albedo and normal texture the original material
        // holds onto whichever matching slots the clone has.
        private static void CopySurface(Material original, Material instance)
        {
            Texture albedo = FirstTexture(original, AlbedoIds);
            if (albedo != null)
            {
                if (instance.HasProperty(DissolveAlbedoId))
                    instance.SetTexture(DissolveAlbedoId, albedo);
                if (instance.HasProperty(DissolveLitAlbedoId))
                    instance.SetTexture(DissolveLitAlbedoId, albedo);
            }
            Texture normal = FirstTexture(original, NormalIds);
            if (normal != null && instance.HasProperty(DissolveNormalId))
                instance.SetTexture(DissolveNormalId, normal);
        }

        /// <summary>
        /// Slot order is priority: the first slot that exists and holds a texture wins, and null is
        /// returned when none does.
        /// </summary>
        private static Texture FirstTexture(Material material, int[] ids)
        {
            for (int i = 0; i < ids.Length; i++)
            {
                if (!material.HasProperty(ids[i])) continue;
                Texture texture = material.GetTexture(ids[i]);
                if (texture != null) return texture;
            }
            return null;
        }
    }
}
