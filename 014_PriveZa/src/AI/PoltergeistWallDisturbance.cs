/*
 * Creates single floor or wall marks as quads that all share one static mesh. They are positioned
 * from a surface point and normal and animated by ShowAt. ShowAt takes an age in seconds and works
 * out an alpha envelope over the clamped duration and a stepped scale flicker seeded per instance.
 * It writes the alpha through a property block, so the shared source material itself is not
 * changed. No Update method here advances the age, and Release picks the destroy call that is
 * valid in the current mode.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PriveZa.AI
{
    // A short-lived disturbance on a floor or wall: a flat shared quad with no
    // collider and no shadow that fades in, flickers and fades out.
    public sealed class PoltergeistWallDisturbance : MonoBehaviour
    {
        /// <summary>
        /// The property ID is cached once; ShowAt only tints when the source material has this
        /// property.
        /// </summary>
        private static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");
        /// <summary>
        /// Built lazily by SharedQuad and reused by every instance; DontSave keeps it out of saved
        /// scenes.
        /// </summary>
        private static Mesh _quad;

        internal const float WallCentreHeight = 1.15f;
        private MeshRenderer _renderer;
        private MaterialPropertyBlock _block;
        private bool _tinted;
        private float _duration;
        private int _seed;
        private bool _floor;

        public static PoltergeistWallDisturbance Create(Material source, Vector3 floorPoint, Vector3 normal, float duration, int seed)
        {
            // A normal with squared length below 0.5, meaning length under about 0.71, is treated
            // as unusable and no object is created.
            if (source == null || normal.sqrMagnitude < 0.5f)
            {
                return null;
            }

            GameObject host = new GameObject("PassengerWallDisturbance");
            PoltergeistWallDisturbance disturbance = host.AddComponent<PoltergeistWallDisturbance>();
            // A mostly vertical normal means a floor; anything else is a wall.
            disturbance._floor = Mathf.Abs(normal.y) > 0.8f;
            // Walls are raised to centre height; both are pushed slightly off the surface.
            host.transform.position = floorPoint + (disturbance._floor ? Vector3.zero : Vector3.up * WallCentreHeight) + normal.normalized * 0.035f;
            // Forward points into the surface. Floors use world forward as the up hint because
            // world up would be parallel to a floor normal.
            host.transform.rotation = Quaternion.LookRotation(-normal, disturbance._floor ? Vector3.forward : Vector3.up);
            host.AddComponent<MeshFilter>().sharedMesh = SharedQuad();
            MeshRenderer renderer = host.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = source;
            disturbance._renderer = renderer;
            disturbance._block = new MaterialPropertyBlock();
            disturbance._tinted = source.HasProperty(UnlitColorId);
            // The 0.1 floor keeps the division in ShowAt away from zero.
            disturbance._duration = Mathf.Max(0.1f, duration);
            disturbance._seed = seed;
            // At age 0 the fade-in factor is 0, so the mark starts fully transparent.
            disturbance.ShowAt(0f);
            return disturbance;
        }

        private static Mesh SharedQuad()
        {
            if (_quad != null)
            {
                return _quad;
            }

            _quad = new Mesh { name = "PassengerWallSurface", hideFlags = HideFlags.DontSave };
            // A unit square centred on the origin in the XY plane, split into two triangles, with
            // UVs spanning 0 to 1.
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f)
            };
            _quad.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            _quad.RecalculateBounds();
            return _quad;
        }

        public void ShowAt(float age)
        {
            float lifetime = Mathf.Clamp01(age / _duration);
            // Fade in quickly, hold, fade out.
            float wave = Mathf.Min(1f, lifetime / 0.08f) * Mathf.Min(1f, (1f - lifetime) / 0.22f);
            // Stepped flicker of the quad's size.
            float quarters = Mathf.Floor(age * 18f);
            // The result changes 18 times a second, and the seed shifts the phase so marks made
            // together flicker differently.
            float flicker = Mathf.Sin((quarters + _seed) * 2.31f);
            // Since flicker lies between -1 and 1, X ranges from 1.28 to 1.52. Y ranges from 2.29
            // to 2.41 on walls and from 1.44 to 1.56 on floors.
            transform.localScale = new Vector3(1.4f + flicker * 0.12f, (_floor ? 1.5f : 2.35f) - flicker * 0.06f, 1f);
            // Scale is updated even when no tint can be applied.
            if (!_tinted || _renderer == null)
            {
                return;
            }

            // Grey colour with a peak alpha of 0.9.
            _block.SetColor(UnlitColorId, new Color(0.85f, 0.85f, 0.85f, wave * 0.9f));
            _renderer.SetPropertyBlock(_block);
        }

        internal static void Release(UnityEngine.Object resource)
        {
            // Destroy is only allowed in play mode; outside it the resource has to be destroyed
            // immediately.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(resource);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(resource);
            }
        }
    }
}
