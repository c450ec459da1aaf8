/*
 * Leaves a fading slime trail under the creature. Update probes straight down and places a pooled
 * floor mark each time the body has moved EmitDistance since the last one, while EmitStepSplat
 * places smaller, dimmer splats on request from a second pool. EnsurePool builds both pools lazily
 * under a separate container object; they share one procedurally built disc mesh and the assigned
 * material, and each mark gets its own property block for its atlas tile, colour and alpha. A
 * single clock runs a fade pass every FadeInterval seconds and hides marks that reach zero. Once
 * Release runs, nothing is emitted or faded again.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace EyeMonster.AI;

public sealed class EyeMonsterSlimeTrail : MonoBehaviour
{
    /// <summary>
    /// Marks are reused round-robin, so after 128 placements the oldest slot is overwritten even if
    /// it is still visible; at one mark per 0.78 m, that is roughly 100 m of travel.
    /// </summary>
    private const int PoolSize = 128;
    private const float MarkLifetime = 12f;
    private const float EmitDistance = 0.78f;
    /// <summary>
    /// The probe starts 0.65 m above the pivot and reaches 2.2 m down, so it finds floors up to
    /// 1.55 m below the pivot.
    /// </summary>
    private const float GroundProbeHeight = 0.65f;
    private const float GroundProbeDistance = 2.2f;
    /// <summary>
    /// Lifts a mark along the hit normal, not world up, so it also clears sloped floors.
    /// </summary>
    private const float SurfaceOffset = 0.018f;
    // Splats sit on the floor right after the tile trail, so they get extra clearance
    // to avoid z-fighting where the two layers overlap.
    private const float SplatSurfaceOffset = 0.024f;
    // Vertex radius of the shared organic disc mesh, and its mean silhouette
    // radius (the noise terms average to zero). Used to size splats by diameter.
    private const float MarkMeshBaseRadius = 0.46f;
    private const float MarkMeshMeanRadius = 0.4048f;
    // Splats are a fraction of the tile brightness with a faint residual glow.
    private const float SplatTintScale = 0.4f;
    private const float SplatEmissionScale = 0.25f;
    // Both the tile trail and the splats share this one alpha-fade clock.
    private const float FadeInterval = 0.125f;

    /// <summary>
    /// If this is null, HasSlimeMaterial blocks all emission. When set, its colour properties
    /// replace _baseColor and _baseEmission at pool build time.
    /// </summary>
    public Material slimeMaterial;

    /// <summary>
    /// SetMarkAlpha and EmitMark write every name variant, so whichever colour or tiling property
    /// the shader exposes receives the value.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    private static readonly int EmissiveColorLdrId = Shader.PropertyToID("_EmissiveColorLDR");
    private static readonly int BaseColorMapStId = Shader.PropertyToID("_BaseColorMap_ST");
    private static readonly int EmissiveColorMapStId = Shader.PropertyToID("_EmissiveColorMap_ST");
    private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");
    /// <summary>
    /// Static, so a single mesh is built and shared by every trail instance.
    /// </summary>
    private static Mesh _sharedMarkMesh;

    private readonly SlimeMark[] _marks = new SlimeMark[PoolSize];
    /// <summary>
    /// These are defaults used when the material lacks the properties. _baseColor.a is the peak
    /// alpha of a fresh mark and the reference that SetMarkAlpha normalises emission against.
    /// </summary>
    private Color _baseColor = new Color(0.07f, 0.32f, 0.1f, 0.78f);
    private Color _baseEmission = new Color(0.012f, 0.065f, 0.018f, 1f);
    private EyeMonsterAI _owner;
    private Transform _container;
    private Vector3 _lastPosition;
    private Vector3 _lastEmitPosition;
    private bool _hasLastPosition;
    private bool _hasLastEmitPosition;
    /// <summary>
    /// Ring cursor into _marks; it always points at the slot the next EmitMark will reuse.
    /// </summary>
    private int _nextMark;
    /// <summary>
    /// Counts marks currently shown, so Update can skip the fade pass entirely when nothing is
    /// visible.
    /// </summary>
    private int _activeMarks;
    private float _nextFadeTime;
    private bool _warnedMissingMaterial;

    // Footstep splats.
    private readonly SlimeMark[] _splats = new SlimeMark[24];
    /// <summary>
    /// Chooses which _splats slot a new splat takes and reports its fade factor; its indices
    /// address _splats directly.
    /// </summary>
    private EyeSplatPool _splatPool;
    private int _activeSplats;
    private bool _loggedSplats;
    private bool _released;

    /// <summary>
    /// Builds the pool at once rather than waiting for Start. After Release, EnsurePool does
    /// nothing, so rebinding cannot revive the trail.
    /// </summary>
    public void Bind(EyeMonsterAI owner)
    {
        _owner = owner;
        EnsurePool();
    }

    public void Release()
    {
        _released = true;
        if (_container != null)
        {
            // Destroying the container also destroys every child mark object.
            Destroy(_container.gameObject);
        }

        _container = null;
        // Clearing the slots makes the fade loops skip them, because they test for null.
        for (var index = 0; index < _marks.Length; index++)
        {
            _marks[index] = null;
        }

        _activeMarks = 0;
        for (var index = 0; index < _splats.Length; index++)
        {
            _splats[index] = null;
        }

        _splatPool = null;
        _activeSplats = 0;
        _hasLastPosition = false;
        _hasLastEmitPosition = false;
    }

    private void Awake()
    {
        if (_owner == null)
        {
            _owner = GetComponent<EyeMonsterAI>();
        }
    }

    private void Start()
    {
        EnsurePool();
    }

    private void Update()
    {
        if (_released)
        {
            return;
        }

        // Fading runs before the emit checks, so existing marks keep fading even while emission is
        // switched off.
        if ((_activeMarks > 0 || _activeSplats > 0) && Time.time >= _nextFadeTime)
        {
            _nextFadeTime = Time.time + FadeInterval;
            if (_activeMarks > 0)
            {
                FadeMarks();
            }

            if (_activeSplats > 0)
            {
                FadeSplats();
            }
        }

        if (_owner == null)
        {
            _owner = GetComponent<EyeMonsterAI>();
        }

        // Forgetting both positions means that when emission resumes, the distance is not measured
        // across the gap, which would otherwise drop a mark on the very first frame.
        if (_owner == null || !_owner.ShouldEmitSlimeTrail || !SlimeTrailEnabled)
        {
            _hasLastPosition = false;
            _hasLastEmitPosition = false;
            return;
        }

        var currentPosition = transform.position;
        // The first eligible frame only records a starting point; it never emits.
        if (!_hasLastPosition)
        {
            _lastPosition = currentPosition;
            _lastEmitPosition = currentPosition;
            _hasLastPosition = true;
            _hasLastEmitPosition = true;
            return;
        }

        // _lastPosition is updated every frame. Frames that moved less than 0.002 m skip the floor
        // raycast.
        var movedSinceUpdate = Vector3.Distance(currentPosition, _lastPosition);
        _lastPosition = currentPosition;
        if (movedSinceUpdate < 0.002f)
        {
            return;
        }

        // Example: with the last emit at (0,0,0), a position of (0.5,0,0) returns here, while
        // (0.8,0,0) is 0.8 ≥ 0.78 away and goes on to probe.
        if (_hasLastEmitPosition && Vector3.Distance(currentPosition, _lastEmitPosition) < EmitDistance)
        {
            return;
        }

        // When no floor is hit, _lastEmitPosition stays put, so the next moving frame tries again.
        if (TryFindFloor(currentPosition, out var hit))
        {
            EmitMark(hit);
            _lastEmitPosition = currentPosition;
            _hasLastEmitPosition = true;
        }
    }

    /// <summary>
    /// Raycasts straight down from just above the position so slime only lands on a floor.
    /// </summary>
    private bool TryFindFloor(Vector3 position, out RaycastHit hit)
    {
        // Without a round instance, the probe falls back to the default raycast layers.
        var floorMask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : Physics.DefaultRaycastLayers;
        return Physics.Raycast(
            position + (Vector3.up * GroundProbeHeight),
            Vector3.down,
            out hit,
            GroundProbeDistance,
            floorMask,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Emission is on by default when the config is not loaded.
    /// </summary>
    private static bool SlimeTrailEnabled => Plugin.ModConfig?.SlimeTrail.Value ?? true;

    /// <summary>
    /// Guards both the tile trail and the splats.
    /// </summary>
    private bool HasSlimeMaterial()
    {
        if (slimeMaterial != null)
        {
            return true;
        }

        // Warns only once per instance, although emission is refused on every call.
        if (!_warnedMissingMaterial)
        {
            _warnedMissingMaterial = true;
            Plugin.Log?.LogWarning("[EyeMon] Slime material is missing; trail and splat emission is disabled.");
        }

        return false;
    }

    private void EmitMark(RaycastHit hit)
    {
        // _container is still null here after Release, because EnsurePool refuses to rebuild.
        EnsurePool();
        if (_container == null)
        {
            return;
        }

        if (!HasSlimeMaterial())
        {
            return;
        }

        var mark = _marks[_nextMark];
        _nextMark = (_nextMark + 1) % PoolSize;

        // Width ranges from 0.55 to 0.92, and length is further stretched by 0.58 to 1.28. The z
        // scale therefore spans about 0.32 to 1.18, giving elongated blobs.
        var spin = Random.Range(0f, 360f);
        var scale = Random.Range(0.55f, 0.92f);
        var variant = Random.Range(0, 4);
        var normalRotation = Quaternion.FromToRotation(Vector3.up, hit.normal);
        mark.transform.position = hit.point + (hit.normal * SurfaceOffset);
        // First aligns the mesh's up to the floor normal, then spins it about that normal so the
        // mark stays flat on slopes.
        mark.transform.rotation = Quaternion.AngleAxis(spin, hit.normal) * normalRotation;
        mark.transform.localScale = new Vector3(scale, 1f, scale * Random.Range(0.58f, 1.28f));
        mark.renderer.sharedMaterial = slimeMaterial;
        mark.renderer.enabled = true;
        mark.spawnedAt = Time.time;
        // Only counts the slot when it was inactive, so overwriting a still-visible slot does not
        // inflate _activeMarks.
        if (!mark.active)
        {
            _activeMarks++;
        }
        mark.active = true;
        // Picks one quadrant of a 2×2 atlas: tiling is 0.5, and the variant sets the offset.
        // Variant 0 gives (0,0), 1 gives (0.5,0), 2 gives (0,0.5) and 3 gives (0.5,0.5).
        var atlasOffset = new Vector4(0.5f, 0.5f, (variant % 2) * 0.5f, (variant / 2) * 0.5f);
        mark.properties.SetVector(BaseColorMapStId, atlasOffset);
        mark.properties.SetVector(EmissiveColorMapStId, atlasOffset);
        mark.properties.SetVector(MainTexStId, atlasOffset);
        SetMarkAlpha(mark, _baseColor.a);
    }

    /// <summary>
    /// Drops a small, darker splat at the feet, independent of the tile trail's
    /// distance accumulator.
    /// </summary>
    internal void EmitStepSplat()
    {
        if (_released || _owner == null || !SlimeTrailEnabled || !HasSlimeMaterial())
        {
            return;
        }

        EnsurePool();
        if (_container == null || _splatPool == null)
        {
            return;
        }

        if (!TryFindFloor(transform.position, out var hit))
        {
            return;
        }

        var now = Time.time;
        // The pool returns the slot index and timestamps it with now; that timestamp drives the
        // Alpha values FadeSplats reads.
        var index = _splatPool.Acquire(now);
        var splat = _splats[index];

        // A small splat, 0.25 to 0.4 m across.
        var scale = Random.Range(0.25f, 0.4f) / (2f * MarkMeshMeanRadius);
        var variant = Random.Range(0, 4);
        var normalRotation = Quaternion.FromToRotation(Vector3.up, hit.normal);
        splat.transform.position = hit.point + (hit.normal * SplatSurfaceOffset);
        splat.transform.rotation = Quaternion.AngleAxis(Random.Range(0f, 360f), hit.normal) * normalRotation;
        splat.transform.localScale = new Vector3(scale, 1f, scale);
        splat.renderer.sharedMaterial = slimeMaterial;
        splat.renderer.enabled = true;
        splat.spawnedAt = now;
        if (!splat.active)
        {
            _activeSplats++;
        }
        splat.active = true;
        var atlasOffset = new Vector4(0.5f, 0.5f, (variant % 2) * 0.5f, (variant / 2) * 0.5f);
        splat.properties.SetVector(BaseColorMapStId, atlasOffset);
        splat.properties.SetVector(EmissiveColorMapStId, atlasOffset);
        splat.properties.SetVector(MainTexStId, atlasOffset);
        SetMarkAlpha(splat, _baseColor.a);

        // Logs once per instance, and only when debug logging is enabled.
        if (!_loggedSplats)
        {
            _loggedSplats = true;
            if (Plugin.ModConfig?.DebugLogs.Value == true)
            {
                Plugin.Log?.LogInfo($"[EyeMon] Step splats on: up to {_splats.Length} alive, {6f:0.##} s fade.");
            }
        }
    }

    /// <summary>
    /// Alpha follows 1 − SmoothStep(age / MarkLifetime). Example with base alpha 0.78: at 3 s,
    /// progress 0.25 gives a smoothstep of 0.15625, so alpha is 0.78 × 0.84375 ≈ 0.66. At 6 s the
    /// alpha is 0.39, and at 12 s the mark is hidden.
    /// </summary>
    private void FadeMarks()
    {
        var now = Time.time;
        for (var index = 0; index < _marks.Length; index++)
        {
            var mark = _marks[index];
            if (mark == null || !mark.active)
            {
                continue;
            }

            var progress = Mathf.Clamp01((now - mark.spawnedAt) / MarkLifetime);
            if (progress >= 1f)
            {
                mark.active = false;
                mark.renderer.enabled = false;
                _activeMarks--;
                continue;
            }

            var remaining = 1f - Mathf.SmoothStep(0f, 1f, progress);
            var fadeAlpha = _baseColor.a * remaining;
            SetMarkAlpha(mark, fadeAlpha);
        }
    }

    private void FadeSplats()
    {
        var now = Time.time;
        for (var index = 0; index < _splats.Length; index++)
        {
            var splat = _splats[index];
            if (splat == null || !splat.active)
            {
                continue;
            }

            // Unlike the marks, a splat's fade curve comes entirely from the pool. Any factor at
            // or below zero retires the splat.
            var fadeFactor = _splatPool.Alpha(index, now);
            if (fadeFactor <= 0f)
            {
                splat.active = false;
                splat.renderer.enabled = false;
                _activeSplats--;
                continue;
            }

            var fadeAlpha = _baseColor.a * fadeFactor;
            SetMarkAlpha(splat, fadeAlpha);
        }
    }

    /// <summary>
    /// RGB is scaled by the mark's tintScale. Emission follows the fade relative to the base alpha,
    /// times emissionScale: a splat at half the base alpha emits 0.5 × 0.25 = 0.125 of
    /// _baseEmission.
    /// </summary>
    private void SetMarkAlpha(SlimeMark mark, float alpha)
    {
        var markColor = new Color(
            _baseColor.r * mark.tintScale,
            _baseColor.g * mark.tintScale,
            _baseColor.b * mark.tintScale,
            alpha);
        // Avoids dividing by a near-zero base alpha; in that case emission becomes zero.
        var normalizedAlpha = _baseColor.a > 0.001f ? Mathf.Clamp01(alpha / _baseColor.a) : 0f;
        var markEmission = _baseEmission * (normalizedAlpha * mark.emissionScale);
        markEmission.a = 1f;
        mark.properties.SetColor(BaseColorId, markColor);
        mark.properties.SetColor(ColorId, markColor);
        mark.properties.SetColor(EmissiveColorId, markEmission);
        mark.properties.SetColor(EmissiveColorLdrId, markEmission);
        // A per-renderer property block lets every mark keep the shared material while showing its
        // own colour and tile.
        mark.renderer.SetPropertyBlock(mark.properties);
    }

    /// <summary>
    /// Builds the pools only once: it returns if they already exist or after Release. Material
    /// colours are read before any marks are created.
    /// </summary>
    private void EnsurePool()
    {
        if (_released || _container != null)
        {
            return;
        }

        // The container is left unparented, so marks stay where they fell in the world while the
        // creature moves on. This is also why OnDestroy must release it explicitly.
        var containerObject = new GameObject(name + "_SlimeTrailPool");
        _container = containerObject.transform;

        var mark = SharedMarkMesh();
        if (slimeMaterial != null)
        {
            // _BaseColor takes priority; _Color is read only when _BaseColor is absent.
            if (slimeMaterial.HasProperty(BaseColorId))
            {
                _baseColor = slimeMaterial.GetColor(BaseColorId);
            }
            else if (slimeMaterial.HasProperty(ColorId))
            {
                _baseColor = slimeMaterial.GetColor(ColorId);
            }

            if (slimeMaterial.HasProperty(EmissiveColorId))
            {
                _baseEmission = slimeMaterial.GetColor(EmissiveColorId);
            }
        }

        for (var index = 0; index < PoolSize; index++)
        {
            // Tile marks get full tint and emission, unlike the dimmed splats below.
            _marks[index] = CreateMark($"SlimeMark_{index:00}", mark, 1f, 1f);
        }

        // Separate pool, identical atlas and material as the tile trail but its own
        // size class and a shorter fade window.
        _splatPool = new EyeSplatPool(_splats.Length, 6f);
        for (var index = 0; index < _splats.Length; index++)
        {
            _splats[index] = CreateMark($"SlimeSplat_{index:00}", mark, SplatTintScale, SplatEmissionScale);
        }
    }

    /// <summary>
    /// Marks start hidden and cast no shadows; EmitMark and EmitStepSplat enable them on placement.
    /// </summary>
    private SlimeMark CreateMark(string markName, Mesh mesh, float tintScale, float emissionScale)
    {
        var markObject = new GameObject(markName);
        markObject.transform.SetParent(_container, false);

        var filter = markObject.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;

        var renderer = markObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = slimeMaterial;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbesAndSkybox;
        renderer.enabled = false;
        return new SlimeMark
        {
            transform = markObject.transform,
            renderer = renderer,
            properties = new MaterialPropertyBlock(),
            active = false,
            tintScale = tintScale,
            emissionScale = emissionScale
        };
    }

    private static Mesh SharedMarkMesh()
    {
        if (_sharedMarkMesh == null)
        {
            _sharedMarkMesh = BuildOrganicMarkMesh();
            // DontUnloadUnusedAsset keeps the shared mesh alive through unused-asset unloading.
            _sharedMarkMesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        return _sharedMarkMesh;
    }

    /// <summary>
    /// A fan of 24 triangles around a centre vertex. The rim radius is varied by three sine terms
    /// totalling at most ±0.15, so it stays between 0.46 × 0.73 ≈ 0.336 and 0.46 × 1.03 ≈ 0.474.
    /// The UVs, x or z plus 0.5, therefore stay within about 0.026 to 0.974.
    /// </summary>
    private static Mesh BuildOrganicMarkMesh()
    {
        var mesh = new Mesh { name = "EyeMonsterSlimeOrganicMark" };

        var vertices = new Vector3[25];
        var uvs = new Vector2[25];
        var normals = new Vector3[25];
        var triangles = new int[72];
        vertices[0] = Vector3.zero;
        uvs[0] = new Vector2(0.5f, 0.5f);
        normals[0] = Vector3.up;

        for (var index = 0; index < 24; index++)
        {
            var angle = index * Mathf.PI * 2f / 24f;
            var radius = MarkMeshBaseRadius * (0.88f +
                (Mathf.Sin(angle * 3f + 0.7f) * 0.08f) +
                (Mathf.Sin(angle * 7f + 1.9f) * 0.045f) +
                (Mathf.Sin(angle * 11f + 0.2f) * 0.025f));
            var x = Mathf.Cos(angle) * radius;
            var z = Mathf.Sin(angle) * radius;
            var vertexIndex = index + 1;
            vertices[vertexIndex] = new Vector3(x, 0f, z);
            uvs[vertexIndex] = new Vector2(x + 0.5f, z + 0.5f);
            normals[vertexIndex] = Vector3.up;

            // Wraps the last rim vertex back to the first: index 23 gives next = 1, which closes
            // the fan.
            var next = ((index + 1) % 24) + 1;
            var triOffset = index * 3;
            triangles[triOffset] = 0;
            triangles[triOffset + 1] = next;
            triangles[triOffset + 2] = vertexIndex;
        }

        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.normals = normals;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The container lives outside this object's hierarchy, so it has to be released by hand.
    /// </summary>
    private void OnDestroy()
    {
        Release();
    }

    /// <summary>
    /// One pooled slot. Its tint and emission scales are fixed at creation and tell tile marks
    /// apart from splats.
    /// </summary>
    private sealed class SlimeMark
    {
        public Transform transform;
        public MeshRenderer renderer;
        public MaterialPropertyBlock properties;
        public float spawnedAt;
        public bool active;
        public float tintScale;
        public float emissionScale;
    }
}
