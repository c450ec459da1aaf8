/*
 * Builds two mesh faces over the ship's map screen and drives them from the door sequence's
 * monitor stage. TryCreate checks for the other plugin, the screen's layout and the TV prefab's
 * screen material. The constructor then clones that material twice, builds the faces, sets the
 * picture crop, requests a Mid monitor lease and tries to open the shared monitor takeover. Tick
 * is called repeatedly with the stage and times: it hides or shows the faces as leases change,
 * swaps textures and sound on each stage change and advances the static frame. Dispose undoes
 * everything once, and the static owner field lets only one view of this class hold the takeover.
 */
using System;
using BepInEx.Bootstrap;
using UnityEngine;
using ZENRIRIXCore.Modules.Monitor;
using ZENRIRIXCore.Modules.ShipSystems;
using SydeRio.Broadcast;

namespace SydeRio.ShipDoor;

/// <summary>
/// Covers the ship's map monitor with two faces, pushed out a little along the screen's normals.
/// The map face shows static and then the TV's picture, the side face shows static. Clones of the
/// TV prefab's screen material carry the feeds.
/// </summary>
internal sealed class ShipMonitorView : IDisposable
{
    private const string GeneralImprovementsGuid = "ShaosilGaming.GeneralImprovements";

    /// <summary>
    /// Cached after the first lookup, so the plugin table is read once and the result reused.
    /// </summary>
    private static bool? s_generalImprovements;

    internal static bool GeneralImprovementsLoaded =>
        s_generalImprovements ??= Chainloader.PluginInfos.ContainsKey(GeneralImprovementsGuid);

    /// <summary>One face, one scope.</summary>
    private static ShipMonitorView s_scopeOwner;

    private readonly GameObject _root;
    private readonly Mesh _mapMesh, _sideMesh;
    private readonly Material _mapMaterial, _sideMaterial;
    private readonly MeshRenderer _mapRenderer, _sideRenderer;
    private readonly Texture _picture;
    private readonly ScreenAudio _sound;
    private readonly float[] _lineSeconds;
    /// <summary>
    /// Null when the arbiter refused the request; Tick then hides at a lower priority, and Dispose
    /// has nothing to release.
    /// </summary>
    private MonitorLease _lease;
    /// <summary>
    /// Set when another view of this class already held the takeover, so Tick retries once
    /// s_scopeOwner clears.
    /// </summary>
    private bool _scopeWaiting;
    private bool _hidden;
    /// <summary>
    /// -1 is never a frame index, so the next Tick always writes a noise texture.
    /// </summary>
    private int _staticFrame = -1;
    private MonitorStage _stage;
    private bool _disposed;

    internal static bool FindScreen(out MeshRenderer screen, out Mesh mesh)
    {
        // Each step tolerates a missing object; any gap leaves mesh null and the method returns
        // false, possibly with screen already set.
        StartOfRound round = StartOfRound.Instance;
        ManualCameraRenderer mapScreen = round != null ? round.mapScreen : null;
        screen = mapScreen != null ? mapScreen.mesh : null;
        MeshFilter filter = screen != null ? screen.GetComponent<MeshFilter>() : null;
        mesh = filter != null ? filter.sharedMesh : null;
        if (mesh == null)
            return false;
        // Submesh vertex counts are read only when that submesh exists, else 0, which fails the
        // eight-vertex check instead of throwing.
        int count = mesh.subMeshCount;
        return ShipScreenGeometry.Matches(
            count, mapScreen.materialIndex,
            count > 1 ? mesh.GetSubMesh(1).vertexCount : 0,
            count > 2 ? mesh.GetSubMesh(2).vertexCount : 0);
    }

    /// <summary>The view, or null and why there is none.</summary>
    internal static ShipMonitorView TryCreate(string ownerId, out string refusal)
    {
        refusal = null;
        bool found = FindScreen(out MeshRenderer screen, out Mesh mesh);
        GameObject prefab = Plugin.LocustTvPrefab;
        Transform screen2 = prefab != null
            ? prefab.transform.Find("VisualRoot/LocustTV/Screen2")
            : null;
        Renderer renderer = screen2 != null ? screen2.GetComponent<Renderer>() : null;
        Material material = renderer != null ? renderer.sharedMaterial : null;
        // Another mod owns the queue's monitors and its own state machine; two writers on one
        // map face would leave whichever ran last drawing.
        if (GeneralImprovementsLoaded)
            refusal = "GeneralImprovements is loaded";
        else if (mesh == null || !found)
            refusal = ShipDoorRules.WayOutRefusal(mesh != null, found, true);
        else if (material == null)
            refusal = "no live screen material on the TV prefab's VisualRoot/LocustTV/Screen2";
        // The checks run in order, so the plugin refusal wins over a missing screen, and a missing
        // screen wins over a missing material.
        if (refusal != null)
            return null;
        return new ShipMonitorView(ownerId, screen, material);
    }

    private ShipMonitorView(string ownerId, MeshRenderer screen, Material liveMaterial)
    {
        Transform map = screen.transform;
        int layer = screen.gameObject.layer;
        _root = new GameObject("LocustShipMonitors") { layer = layer };
        _root.transform.SetParent(map, false);
        Vector3 lossy = map.lossyScale;
        // The faces are children of the screen, so the push in metres is divided by the largest
        // scale axis to become local units: with a lossy scale of 2, 0.004 m becomes 0.002. A zero
        // scale gives no push.
        float largest = Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z));
        float push = largest > 0f ? ShipScreenGeometry.PushMeters / largest : 0f;
        // The clones keep texture, scale and offset changes off the prefab's shared material;
        // Dispose destroys them.
        _mapMaterial = new Material(liveMaterial);
        _sideMaterial = new Material(liveMaterial);
        _mapRenderer = AddFace(_root.transform, "Map", layer, ShipScreenGeometry.MapPositions,
            ShipScreenGeometry.MapNormals, ShipScreenGeometry.MapUvs,
            ShipScreenGeometry.MapTriangles, push, _mapMaterial, out _mapMesh);
        _sideRenderer = AddFace(_root.transform, "Side", layer, ShipScreenGeometry.SidePositions,
            ShipScreenGeometry.SideNormals, ShipScreenGeometry.SideUvs,
            ShipScreenGeometry.SideTriangles, push, _sideMaterial, out _sideMesh);
        _picture = liveMaterial.GetTexture(LocustTvView.UnlitColorMapId);
        // An unreadable picture passes 0 by 0, which leaves the crop at full scale with no offset.
        // Only the map material gets the crop; the side face shows static uncropped.
        ShipScreenGeometry.PictureCrop(_picture != null ? _picture.width : 0,
            _picture != null ? _picture.height : 0,
            out float scaleU, out float scaleV, out float offsetU, out float offsetV);
        _mapMaterial.SetTextureScale(LocustTvView.UnlitColorMapId, new Vector2(scaleU, scaleV));
        _mapMaterial.SetTextureOffset(LocustTvView.UnlitColorMapId, new Vector2(offsetU, offsetV));
        _sound = new ScreenAudio(_root.transform, "ShipMonitor",
            Average(ShipScreenGeometry.MapPositions));
        AudioClip[] lines = Plugin.TvSpeech;
        // Missing clips get length 0, which LineFits rejects, so indexes stay aligned with
        // Plugin.TvSpeech.
        _lineSeconds = new float[lines?.Length ?? 0];
        for (int i = 0; i < _lineSeconds.Length; i++)
            _lineSeconds[i] = lines[i] != null ? lines[i].length : 0f;
        MonitorLeaseOutcome outcome = default;
        _lease = MonitorArbiter.Acquire(new MonitorLeaseRequest(ownerId, "monitor.wall",
            MonitorPriority.Mid, null, 0f, false, "TV Locust ship door", null),
            ref outcome);
        // A refused lease leaves _lease null rather than holding a rejected handle.
        if (outcome == MonitorLeaseOutcome.Conflict || outcome == MonitorLeaseOutcome.Blocked)
            _lease = null;
        // OpenScope runs inside this message, so the log line also opens the takeover.
        Plugin.Log.LogInfo($"Locust ship monitors: built (lease {outcome}, scope {OpenScope()})");
    }

    private static MeshRenderer AddFace(Transform root, string name, int layer, float[] positions,
        float[] normals, float[] uvs, int[] triangles, float push, Material material, out Mesh mesh)
    {
        // Each face has eight vertices: three floats each in positions and normals, two in uvs.
        var vertices = new Vector3[ShipScreenGeometry.ScreenVertices];
        var uvCoords = new Vector2[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            // Normals only set the push direction; the mesh itself gets no normals.
            var normal = new Vector3(normals[i * 3], normals[i * 3 + 1], normals[i * 3 + 2])
                .normalized;
            vertices[i] = new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2])
                + normal * push;
            uvCoords[i] = new Vector2(uvs[i * 2], uvs[i * 2 + 1]);
        }
        mesh = new Mesh { name = "LocustShipMonitor" + name };
        mesh.vertices = vertices;
        mesh.uv = uvCoords;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        // The screen's layer is copied, so cameras that draw the screen by layer mask draw the
        // faces too.
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(root, false);
        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = material;
        return renderer;
    }

    private static Vector3 Average(float[] positions)
    {
        Vector3 sum = Vector3.zero;
        int count = positions.Length / 3;
        for (int i = 0; i < count; i++)
            sum += new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
        return sum / count;
    }

    internal void Tick(MonitorStage stage, double start, double now)
    {
        if (_disposed || _root == null)
            return;
        _sound.Route();
        // Retries the takeover only after another view of this class has released it.
        if (_scopeWaiting && s_scopeOwner == null)
            Plugin.Log.LogInfo($"Locust ship monitors: scope {OpenScope()}");
        // Without a granted lease of its own, any lease at Low or above hides both faces and
        // mutes the sound; with its own Mid lease, only a lease above it does.
        bool hidden = MonitorArbiter.IsAnyHeldAtOrAbove(
            _lease == null ? MonitorPriority.Low : MonitorPriority.High);
        // The renderers and the mute change only on a transition, not on every tick.
        if (hidden != _hidden)
        {
            _hidden = hidden;
            _mapRenderer.enabled = !hidden;
            _sideRenderer.enabled = !hidden;
            _sound.Mute(hidden);
        }
        if (stage != _stage)
        {
            _stage = stage;
            // Resetting forces the static frame below to be rewritten on this same tick.
            _staticFrame = -1;
            // No value written under another stage can leak past the swap.
            if (ShipDoorTimeline.MapShowsPicture(stage))
                _mapMaterial.SetTexture(LocustTvView.UnlitColorMapId, _picture);
            // Any voice from the previous stage stops before the new loop is chosen.
            _sound.StopVoice();
            if (ShipDoorTimeline.Hiss(stage))
                _sound.PlayLoop(StaticNoise.Hiss, now);
            else if (ShipDoorTimeline.Breathes(stage))
            {
                _sound.PlayLoop(Plugin.TvIdleLoop, now);
                int line = ShipDoorTimeline.PictureLine(start, _lineSeconds);
                // A machine arriving late starts the line part-way. With 4.5 s since start and a 2
                // s line, the offset is 1.5 s and it plays from there; at 5 s or later nothing is
                // spoken.
                if (line >= 0 && ShipDoorTimeline.LineAt(now - start, _lineSeconds[line],
                        out double at))
                    _sound.Speak(Plugin.TvSpeech[line], at);
            }
            else
                _sound.StopLoop();
        }
        // The side face always shows noise. The map face shows it too, except in the picture
        // stage, where the picture set at the stage change stays.
        int frame = BroadcastRules.StaticFrame(start, now);
        if (frame != _staticFrame)
        {
            _staticFrame = frame;
            Texture2D noise = StaticNoise.Frames[frame];
            _sideMaterial.SetTexture(LocustTvView.UnlitColorMapId, noise);
            if (!ShipDoorTimeline.MapShowsPicture(stage))
                _mapMaterial.SetTexture(LocustTvView.UnlitColorMapId, noise);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Only the view holding the takeover ends it, so disposing a waiting view leaves another
        // view's takeover open.
        if (ReferenceEquals(s_scopeOwner, this))
        {
            s_scopeOwner = null;
            ShipSystemsServices.EndExternalMonitorTakeover();
        }
        if (_lease != null)
        {
            MonitorArbiter.Release(_lease);
            _lease = null;
        }
        if (_root != null)
            UnityEngine.Object.Destroy(_root);
        // Meshes and materials made with new are not owned by the destroyed GameObject, so they
        // are destroyed separately.
        if (_mapMesh != null)
            UnityEngine.Object.Destroy(_mapMesh);
        if (_sideMesh != null)
            UnityEngine.Object.Destroy(_sideMesh);
        if (_mapMaterial != null)
            UnityEngine.Object.Destroy(_mapMaterial);
        if (_sideMaterial != null)
            UnityEngine.Object.Destroy(_sideMaterial);
        Plugin.Log.LogInfo("Locust ship monitors: removed");
    }

    /// <summary>Opens the ship systems' external monitor takeover unless one is already open.</summary>
    private string OpenScope()
    {
        // Cleared first, so a success or a failure leaves no retry pending; only the already-open
        // case may set it again.
        _scopeWaiting = false;
        if (ShipSystemsServices.IsExternalMonitorTakeoverActive)
        {
            // Another view holds it; try again once that one lets go.
            _scopeWaiting = s_scopeOwner != null;
            return "already open";
        }
        // A false return leaves s_scopeOwner unchanged and no retry pending.
        if (!ShipSystemsServices.BeginExternalMonitorTakeover(null))
            return "unavailable";
        s_scopeOwner = this;
        return "opened";
    }
}
