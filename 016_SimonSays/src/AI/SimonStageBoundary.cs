/*
 * Builds and enforces a temporary cylindrical arena around a Simon AI and one target player.
 * TryFindStage checks whether the ground between the two can hold a stage. Create spawns the
 * object, and Build adds wall colliders, carving navmesh obstacles, a ceiling collider and
 * translucent visuals. Each LateUpdate keeps the local player on their allowed side: the target
 * stays inside, everyone else stays out, and enemies are kept out too. Offenders are moved back to
 * a remembered safe position and a ripple flashes where they touched. Failures call the owner's
 * AbortStageEncounter and Release, and OnDestroy frees the meshes, materials and textures
 * generated here.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace SimonSays.AI;

/// <summary>
/// Reasons handed to the owner's AbortStageEncounter; this class raises UnsafeBounds when no safe
/// spot can be found and TargetLeftStage when the target changes level or leaves the owner's side.
/// </summary>
internal enum SimonAbortReason { UnsafeBounds, TargetLeftStage, CommandAudio }

/// <summary>Temporary cylindrical boundary enforced for everyone present.</summary>
[DefaultExecutionOrder(32000)]
internal sealed class SimonStageBoundary : MonoBehaviour {
    /// <summary>
    /// Shared resolution for the wall pieces, the ceiling fan, the curtain and the floor rim line.
    /// </summary>
    private const int Segments = 48;
    private SimonSaysAI? _owner;
    private PlayerControllerB? _target;
    /// <summary>
    /// _born is realtimeSinceStartup at creation and enforces the 600-second lifetime in
    /// LateUpdate.
    /// </summary>
    private float _radius, _born;
    /// <summary>
    /// _haveLocalSafe stays false until the first LateUpdate records the local player's position;
    /// _localInsideFactory detects later changes of level.
    /// </summary>
    private bool _released, _haveLocalSafe, _localInsideFactory;
    /// <summary>
    /// Last accepted position of the local player, used as the teleport destination when they end
    /// up on the wrong side.
    /// </summary>
    private Vector3 _localSafe;
    /// <summary>
    /// Last accepted position per enemy, seeded in Build and refreshed every LateUpdate.
    /// </summary>
    private readonly Dictionary<EnemyAI, Vector3> _enemySafe = new();
    /// <summary>
    /// Generated assets tracked so OnDestroy can free them.
    /// </summary>
    private readonly List<Material> _materials = new();
    private readonly List<Mesh> _meshes = new();
    private readonly List<Texture2D> _textures = new();
    private Renderer? _ripple;
    /// <summary>
    /// Realtime until which the contact ripple stays visible.
    /// </summary>
    private float _contactUntil;
    /// <summary>
    /// Falls back to a fixed mask when no StartOfRound instance exists.
    /// </summary>
    private static int RoomMask => StartOfRound.Instance != null
        ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -524297;

    /// <summary>
    /// Radius is half the horizontal gap plus 0.95, at least 1.6. A 3-unit gap gives 2.45; a
    /// 6.2-unit gap gives 4.05, which exceeds 4 and is rejected.
    /// </summary>
    internal static bool TryFindStage(SimonSaysAI owner, PlayerControllerB target, out Vector3 center, out float radius) {
        center = Vector3.zero; radius = 0f;
        if (owner == null || target == null || StartOfRound.Instance == null) return false;
        var ai = owner.transform.position;
        var player = target.transform.position;
        var delta = ai - player; delta.y = 0f;
        radius = Mathf.Max(1.6f, delta.magnitude * 0.5f + 0.95f);
        if (radius > 4f) return false;
        // The centre is the navmesh point within 1.5 units of the midpoint between the AI and the
        // player.
        if (!NavMesh.SamplePosition((ai + player) * 0.5f, out var hit, 1.5f, NavMesh.AllAreas)) return false;
        center = hit.position;
        // Both the AI and the target must sit at least 0.65 inside the wall.
        if (!InsideAt(ai, center, radius - 0.65f) || !InsideAt(player, center, radius - 0.65f)) return false;
        // Samples 24 points on the half-radius ring and 24 on the full ring. Each must lie on
        // navmesh within 0.25, be no more than 0.3 above or below the centre, and be reachable
        // from the centre by a clear line at 0.8 height.
        for (var ring = 1; ring <= 2; ring++)
            for (var i = 0; i < 24; i++) {
                var a = i * Mathf.PI * 2f / 24f;
                var p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (radius * ring / 2f);
                if (!NavMesh.SamplePosition(p, out var h, 0.25f, NavMesh.AllAreas) ||
                    Mathf.Abs(h.position.y - center.y) > 0.3f ||
                    Physics.Linecast(center + Vector3.up * 0.8f, p + Vector3.up * 0.8f, RoomMask,
                        QueryTriggerInteraction.Ignore)) return false;
            }
        // Any other living player within 0.6 beyond the wall blocks the stage.
        foreach (var other in StartOfRound.Instance.allPlayerScripts) {
            if (other == null || other == target || !other.isPlayerControlled || other.isPlayerDead) continue;
            if (InsideAt(other.transform.position, center, radius + 0.6f)) return false;
        }
        var round = RoundManager.Instance;
        // Any living enemy other than the owner within 0.8 beyond the wall blocks it too.
        if (round != null) foreach (var enemy in round.SpawnedEnemies) {
            if (enemy == null || enemy == owner || enemy.isEnemyDead) continue;
            if (InsideAt(enemy.transform.position, center, radius + 0.8f)) return false;
        }
        return true;
    }

    /// <summary>
    /// The cylinder spans from 0.5 below the centre to 4 above it.
    /// </summary>
    private static bool InsideAt(Vector3 point, Vector3 center, float radius) {
        var p = point - center;
        return SimonStageGeometry.Inside(p.x, p.y, p.z, radius, 4f);
    }

    /// <summary>
    /// Returns null for a missing target or a non-positive radius. If Build throws, for example
    /// because no shader is found, the half-built object is released and the exception is rethrown.
    /// </summary>
    internal static SimonStageBoundary? Create(SimonSaysAI owner, PlayerControllerB target, Vector3 center, float radius) {
        if (target == null || radius <= 0f) return null;
        var go = new GameObject("SimonSays_StageBoundary") { transform = { position = center } };
        var boundary = go.AddComponent<SimonStageBoundary>();
        boundary._owner = owner; boundary._target = target;
        boundary._radius = radius; boundary._born = Time.realtimeSinceStartup;
        try { boundary.Build(); } catch { boundary.Release(); throw; }
        return boundary;
    }

    private void Build() {
        const float height = 4.0f;
        // Half-length of each wall box: tan(π/48)·r is half of one polygon side, and the extra
        // 0.015 makes neighbours overlap. For r = 2 that is about 0.146, so each box is about 0.29
        // long.
        var wall = Mathf.Tan(Mathf.PI / Segments) * _radius + 0.015f;
        for (var i = 0; i < Segments; i++) {
            var a = i * Mathf.PI * 2f / Segments;
            var seg = new GameObject("StageWall");
            seg.transform.SetParent(transform, false);
            seg.transform.localPosition = new Vector3(Mathf.Cos(a) * _radius, height * 0.5f, Mathf.Sin(a) * _radius);
            // Turning by -a about Y points the box's local x outward along the radius and its z
            // along the tangent. The 0.14 thickness therefore faces outward, and wall·2 runs along
            // the rim.
            seg.transform.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
            var box = seg.AddComponent<BoxCollider>();
            box.size = new Vector3(0.14f, height, wall * 2f);
            var obstacle = seg.AddComponent<NavMeshObstacle>();
            obstacle.shape = NavMeshObstacleShape.Box; obstacle.size = box.size;
            // Carving removes the wall from the navmesh so agents path around it rather than into
            // it.
            obstacle.carving = true; obstacle.carveOnlyStationary = false;
        }
        // The ceiling at the 4-unit wall height closes the top of the cylinder for physics only;
        // it gets no renderer.
        var ceiling = Disk(_radius, height);
        var roof = new GameObject("StageCeiling");
        roof.transform.SetParent(transform, false);
        roof.AddComponent<MeshCollider>().sharedMesh = ceiling;
        // The full-circle curtain is nearly transparent and fades toward the top through AddFade.
        var barrier = Curtain(_radius, height, 0f, Mathf.PI * 2f, Segments);
        var curtain = AddVisual("StageCurtain", barrier, new Color(1f, 0.83f, 0.48f, 0.035f));
        AddFade(curtain.sharedMaterial, false);

        var rim = new GameObject("StageFloorRim");
        rim.transform.SetParent(transform, false);
        var line = rim.AddComponent<LineRenderer>();
        line.useWorldSpace = false; line.loop = true; line.positionCount = Segments;
        line.widthMultiplier = 0.045f;
        line.sharedMaterial = MaterialFor(new Color(1f, 0.83f, 0.48f, 0.7f));
        for (var i = 0; i < Segments; i++) {
            var a = i * Mathf.PI * 2f / Segments;
            line.SetPosition(i, new Vector3(Mathf.Cos(a) * _radius, 0.045f, Mathf.Sin(a) * _radius));
        }

        // The ripple is a 0.32-radian arc just inside the wall, hidden until Contact aims and
        // shows it.
        _ripple = AddVisual("StageContactRipple", Curtain(_radius - 0.08f, 2.2f, -0.16f, 0.16f, 8),
            new Color(1f, 0.87f, 0.58f, 0.28f));
        AddFade(_ripple.sharedMaterial, true);
        _ripple.enabled = false;

        // Seeds each enemy's safe position with where it stands now, so LateUpdate can later tell
        // whether its path passed through the wall.
        var round = RoundManager.Instance;
        if (round != null) foreach (var enemy in round.SpawnedEnemies) {
            if (enemy != null && enemy != _owner) _enemySafe[enemy] = enemy.transform.position;
        }
    }

    /// <summary>
    /// Uses HDRP/Unlit when present, otherwise Sprites/Default, and throws when neither exists. It
    /// then switches the material to alpha-blended transparency and sets the colour on whichever
    /// colour property the shader has. Depth writes and culling are set to 0 so both faces draw,
    /// and the shadow and depth-only passes are turned off.
    /// </summary>
    private Material MaterialFor(Color color) {
        var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Sprites/Default");
        if (shader == null) throw new InvalidOperationException("No stage curtain shader available.");
        var material = new Material(shader) {
            renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent
        };
        if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 1f);
        if (material.HasProperty("_BlendMode")) material.SetFloat("_BlendMode", 0f);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.SetOverrideTag("RenderType", "Transparent");
        foreach (var name in new[] { "_UnlitColor", "_BaseColor", "_Color" })
            if (material.HasProperty(name)) material.SetColor(name, color);
        foreach (var name in new[] { "_ZWrite", "_TransparentZWrite", "_CullMode", "_CullModeForward" })
            if (material.HasProperty(name)) material.SetFloat(name, 0f);
        if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetShaderPassEnabled("ShadowCaster", false);
        material.SetShaderPassEnabled("DepthOnly", false);
        _materials.Add(material);
        return material;
    }

    /// <summary>
    /// Bakes a 64×64 alpha mask with u running along the arc and v up the height. Alpha is 1 below
    /// 15% of the height and eases to 0 at the top; for example, v = 0.575 gives 0.5. For the
    /// contact ripple it is also scaled by sin² along the arc, which is zero at both ends, and
    /// eased in over the bottom 12%.
    /// </summary>
    private void AddFade(Material material, bool contact) {
        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
            name = "SimonStageSoftFade", wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++) {
                var angle = x / (float)(size - 1);
                var height = y / (float)(size - 1);
                var fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 1f, height));
                if (contact) fade *= Mathf.Pow(Mathf.Sin(angle * Mathf.PI), 2f) *
                    Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(height / 0.12f));
                pixels[y * size + x] = new Color(1f, 1f, 1f, fade);
            }
        texture.SetPixels(pixels);
        // Uploads the pixels and marks the texture no longer readable, dropping the CPU-side copy.
        texture.Apply(false, true);
        foreach (var name in new[] { "_UnlitColorMap", "_MainTex" })
            if (material.HasProperty(name)) material.SetTexture(name, texture);
        _textures.Add(texture);
    }

    private Renderer AddVisual(string name, Mesh mesh, Color color) {
        var obj = new GameObject(name);
        obj.transform.SetParent(transform, false);
        obj.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = obj.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = MaterialFor(color);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    /// <summary>
    /// Builds an open strip of quads between two angles. Each step adds a bottom vertex 0.02 above
    /// the floor and a top vertex height above it, with u following the arc. The final vertex pair
    /// closes the strip without starting another quad.
    /// </summary>
    private Mesh Curtain(float radius, float height, float start, float end, int segments) {
        var vertices = new Vector3[(segments + 1) * 2];
        var uv = new Vector2[vertices.Length];
        var triangles = new int[segments * 6];
        for (var i = 0; i <= segments; i++) {
            var a = Mathf.Lerp(start, end, i / (float)segments);
            vertices[i * 2] = new Vector3(Mathf.Cos(a) * radius, 0.02f, Mathf.Sin(a) * radius);
            vertices[i * 2 + 1] = vertices[i * 2] + Vector3.up * height;
            uv[i * 2] = new Vector2(i / (float)segments, 0); uv[i * 2 + 1] = new Vector2(i / (float)segments, 1);
            if (i == segments) continue;
            var v = i * 2; var t = i * 6;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
            triangles[t + 3] = v + 2; triangles[t + 4] = v + 1; triangles[t + 5] = v + 3;
        }
        var mesh = new Mesh { name = "SimonStageCurtain", vertices = vertices, triangles = triangles, uv = uv };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        _meshes.Add(mesh); return mesh;
    }

    /// <summary>
    /// Builds a triangle fan at height y. Each triangle is emitted in both windings, so the disk
    /// faces both up and down.
    /// </summary>
    private Mesh Disk(float radius, float y) {
        var v = new Vector3[Segments + 1];
        var triangles = new int[Segments * 6];
        v[0] = Vector3.up * y;
        for (var i = 0; i < Segments; i++) {
            var a = i * Mathf.PI * 2f / Segments;
            v[i + 1] = new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius);
            // n wraps the last wedge back to the first rim vertex: at i = 47, n = 48 % 48 + 1 = 1.
            var p = i + 1; var n = (i + 1) % Segments + 1; var t = i * 6;
            triangles[t] = 0; triangles[t + 1] = p; triangles[t + 2] = n;
            triangles[t + 3] = 0; triangles[t + 4] = n; triangles[t + 5] = p;
        }
        var mesh = new Mesh { name = "SimonStageCeiling", vertices = v, triangles = triangles };
        mesh.RecalculateBounds(); _meshes.Add(mesh); return mesh;
    }

    /// <summary>
    /// A positive margin widens the test cylinder and a negative one shrinks it.
    /// </summary>
    private bool Inside(Vector3 point, float margin = 0f) => InsideAt(point, transform.position, _radius + margin);

    /// <summary>
    /// Tests the segment against a cylinder 0.15 inside the wall, so moves that only graze the wall
    /// from outside do not count as crossings.
    /// </summary>
    private bool Crosses(Vector3 from, Vector3 to) {
        var a = from - transform.position;
        var b = to - transform.position;
        return SimonStageGeometry.Crosses(a.x, a.y, a.z, b.x, b.y, b.z, _radius - 0.15f, 4f);
    }

    /// <summary>
    /// Tries 24 evenly spaced bearings starting from the point's own bearing, 1 unit beyond the
    /// wall. A candidate must be on navmesh within 0.5, more than 0.5 outside the wall, and free
    /// for a 0.25-radius capsule between 0.4 and 1.4 height. The result keeps the point's height
    /// above the centre, clamped to 0–4. On failure safe is the input point and the method returns
    /// false.
    /// </summary>
    private bool FindOutside(Vector3 from, out Vector3 safe) {
        var delta = from - transform.position; delta.y = 0f;
        var start = Mathf.Atan2(delta.z, delta.x);
        for (var i = 0; i < 24; i++) {
            var a = start + i * Mathf.PI * 2f / 24f;
            if (NavMesh.SamplePosition(transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (_radius + 1f),
                    out var hit, 0.5f, NavMesh.AllAreas) && !Inside(hit.position, 0.5f) &&
                !Physics.CheckCapsule(hit.position + Vector3.up * 0.4f, hit.position + Vector3.up * 1.4f,
                    0.25f, RoomMask, QueryTriggerInteraction.Ignore)) {
                safe = hit.position + Vector3.up * Mathf.Clamp(from.y - transform.position.y, 0f, 4f);
                return true;
            }
        }
        safe = from; return false;
    }

    /// <summary>
    /// Turns the ripple arc toward the contact point and keeps it visible for 0.35 seconds.
    /// </summary>
    private void Contact(Vector3 point) {
        var p = point - transform.position;
        _ripple!.transform.localRotation = Quaternion.Euler(0f, -Mathf.Atan2(p.z, p.x) * Mathf.Rad2Deg, 0f);
        _contactUntil = Time.realtimeSinceStartup + 0.35f;
    }

    private void LateUpdate() {
        if (_released) return;
        // Ends the stage when the owner or target is gone, disabled or dead, when all players are
        // dead, or after 600 seconds.
        if (_owner == null || !_owner.isActiveAndEnabled || _owner.isEnemyDead ||
            _target == null || !_target.isPlayerControlled || _target.isPlayerDead ||
            StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead ||
            Time.realtimeSinceStartup - _born > 600f) { Release(); return; }

        var local = StartOfRound.Instance.localPlayerController;
        if (local != null && local.isPlayerControlled && !local.isPlayerDead) {
            var position = local.transform.position;
            var targetPlayer = local.actualClientId == _target.actualClientId;
            // Counts as a level change when the local player switches inside/outside the factory
            // or is more than 2·radius from the last safe point. The squared test 4r² means that
            // for r = 2 a jump over 4 units counts.
            var crossedLevel = _haveLocalSafe &&
                (local.isInsideFactory != _localInsideFactory ||
                 (position - _localSafe).sqrMagnitude > 4f * _radius * _radius);
            // The target aborts the encounter on a level change or whenever it is on a different
            // side of the factory from the owner.
            if (targetPlayer && (crossedLevel || local.isInsideFactory == _owner.isOutside)) {
                _owner.AbortStageEncounter(SimonAbortReason.TargetLeftStage);
                Release();
                return;
            }
            // "inside" here means the allowed side: for the target, at least 0.25 within the wall;
            // for anyone else, more than 0.25 outside it.
            var inside = targetPlayer ? Inside(position, -0.25f) : !Inside(position, 0.25f);
            // First frame: a target already outside aborts. A bystander already inside gets an
            // outside spot here and is teleported there by the correction branch below.
            if (!_haveLocalSafe) {
                _localSafe = position; _haveLocalSafe = true;
                if (!targetPlayer && !inside && !FindOutside(position, out _localSafe)) {
                    _owner.AbortStageEncounter(SimonAbortReason.UnsafeBounds);
                    Release();
                    return;
                }
                if (targetPlayer && !inside) {
                    _owner.AbortStageEncounter(SimonAbortReason.UnsafeBounds);
                    Release();
                    return;
                }
            }
            _localInsideFactory = local.isInsideFactory;
            // After a level change the old safe point may be on another level. A bystander on the
            // allowed side is accepted; otherwise a new outside spot is searched, and the
            // encounter aborts if none exists.
            if (!targetPlayer && crossedLevel) {
                if (inside) _localSafe = position;
                else if (FindOutside(position, out _localSafe)) {
                    Contact(position);
                    local.TeleportPlayer(_localSafe, false, 0f, false, true);
                }
                else { _owner.AbortStageEncounter(SimonAbortReason.UnsafeBounds); Release(); return; }
            } else if (!inside || (!targetPlayer && Crosses(_localSafe, position))) {
                Contact(position);
                local.TeleportPlayer(_localSafe, false, 0f, false, true);
            } else _localSafe = position;
            var planar = position - transform.position; planar.y = 0f;
            // Shows the ripple whenever the local player is within 0.55 of the wall.
            if (Mathf.Abs(planar.magnitude - _radius) < 0.55f) Contact(position);
        }

        // Runs on every client: all clients set enemy positions, but only the owning client warps
        // the navmesh agent.
        var round = RoundManager.Instance;
        if (round != null) foreach (var enemy in round.SpawnedEnemies) {
            if (enemy == null || enemy == _owner || enemy.isEnemyDead) continue;
            var position = enemy.transform.position;
            // An enemy first seen after Build is pushed out if it stands within 0.4 beyond the
            // wall; if no outside spot exists, the encounter aborts.
            if (!_enemySafe.TryGetValue(enemy, out var safe)) {
                safe = position;
                if (Inside(position, 0.4f) && !FindOutside(position, out safe)) {
                    _owner.AbortStageEncounter(SimonAbortReason.UnsafeBounds);
                    Release();
                    return;
                }
            }
            // Sends the enemy back to its safe point when it is within 0.35 beyond the wall or its
            // path crossed in.
            if (Inside(position, 0.35f) || Crosses(safe, position)) {
                Contact(position);
                if (enemy.IsOwner && enemy.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh) {
                    enemy.agent.Warp(safe); enemy.agent.velocity = Vector3.zero;
                }
                enemy.transform.position = safe; enemy.serverPosition = safe;
            } else safe = position;
            _enemySafe[enemy] = safe;
        }
        if (_ripple != null) _ripple.enabled = Time.realtimeSinceStartup < _contactUntil;
    }

    /// <summary>
    /// Safe to call more than once. Deactivating at once stops LateUpdate and hides the stage
    /// before Destroy takes effect at the end of the frame.
    /// </summary>
    internal void Release() {
        if (_released) return;
        _released = true;
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Frees the generated assets with Destroy in play mode and DestroyImmediate otherwise.
    /// </summary>
    private void OnDestroy() {
        foreach (var material in _materials)
            if (material != null) { if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); }
        foreach (var texture in _textures)
            if (texture != null) { if (Application.isPlaying) Destroy(texture); else DestroyImmediate(texture); }
        foreach (var mesh in _meshes)
            if (mesh != null) { if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh); }
    }
}
