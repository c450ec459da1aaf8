/*
 * Keeps a fixed ring of 32 footprint quads under one container object, builds them all up front
 * and moves, retextures and shows one per Place. Tick revisits the live marks at most every 0.125
 * seconds, recomputes each alpha from its age, placement budget and pressure, and hides marks 45
 * seconds old. Release destroys the container and the shared mesh, after which Place and Tick do
 * nothing.
 */
using UnityEngine;

namespace BrataVex;

internal sealed class Type05FootprintPool
{
    private GameObject _container;
    private Mesh _mesh;
    private readonly Mark[] _marks = new Mark[32];
    /// <summary>
    /// Starts at the last index, and Place advances it with NextSlot before using it.
    /// </summary>
    private int _slot = 31;
    private float _nextFade;

    public int Active { get; private set; }

    public Type05FootprintPool()
    {
        _container = new GameObject("Type05BloodFootprints");
        _mesh = BuildQuad();
        for (var i = 0; i < _marks.Length; i++)
        {
            var go = new GameObject($"Footprint_{i:00}");
            go.transform.SetParent(_container.transform, false);
            // Every mark shares one mesh and one material; texture and tint differ per mark
            // through its own property block.
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Type05BloodAssets.PrintMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            _marks[i] = new Mark
            {
                Transform = go.transform,
                Renderer = renderer,
                Block = new MaterialPropertyBlock(),
            };
        }
    }

    public void Place(Vector3 point, Vector3 normal, Vector3 forward, int frame, int budgetBefore, float pressure, float now)
    {
        if (_container == null) return;
        _slot = Type05BloodRules.NextSlot(_slot);
        var mark = _marks[_slot];
        var faced = Vector3.ProjectOnPlane(forward, normal);
        // If forward runs along the normal its projection is nearly zero, so world forward
        // projected on the surface faces the print instead.
        if (faced.sqrMagnitude < 0.000001f) faced = Vector3.ProjectOnPlane(Vector3.forward, normal);
        // Raised 0.003048 m along the normal so the quad sits just above the surface it lies on.
        mark.Transform.SetPositionAndRotation(point + normal * 0.003048f, Quaternion.LookRotation(faced, normal));
        mark.PlacedAt = now;
        mark.BudgetBefore = budgetBefore;
        mark.Pressure = pressure;
        mark.Block.SetTexture(Type05BloodAssets.PrintMapId, Type05BloodAssets.PrintFrame(frame));
        SetAlpha(mark, Type05BloodRules.PrintAlpha(budgetBefore, pressure, 0f));
        mark.Renderer.enabled = true;
        // Reusing a mark that is still live just overwrites it, so Active counts live marks and
        // never exceeds 32.
        if (mark.Live) return;
        mark.Live = true;
        Active++;
    }

    public void Tick(float now)
    {
        // Throttles the fade pass to once every 0.125 seconds, and skips it entirely when no mark
        // is live.
        if (Active == 0 || now < _nextFade || _container == null) return;
        _nextFade = now + 0.125f;
        for (var i = 0; i < _marks.Length; i++)
        {
            var mark = _marks[i];
            if (!mark.Live) continue;
            var age = now - mark.PlacedAt;
            if (age >= 45f)
            {
                mark.Live = false;
                mark.Renderer.enabled = false;
                Active--;
                continue;
            }

            var alpha = Type05BloodRules.PrintAlpha(mark.BudgetBefore, mark.Pressure, age);
            // The property block is pushed again only when the alpha actually changed.
            if (alpha != mark.Alpha) SetAlpha(mark, alpha);
        }
    }

    public void Release()
    {
        if (_container != null) UnityEngine.Object.Destroy(_container);
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        _container = null;
        _mesh = null;
        Active = 0;
    }

    private static void SetAlpha(Mark mark, float alpha)
    {
        mark.Alpha = alpha;
        var tint = Type05BloodAssets.PrintTint;
        tint.a = alpha;
        mark.Block.SetColor(Type05BloodAssets.PrintColorId, tint);
        mark.Renderer.SetPropertyBlock(mark.Block);
    }

    private static Mesh BuildQuad()
    {
        // The quad is 2 × 0.152146 ≈ 0.304 m on a side, in the XZ plane with Y as its normal.
        const float half = 0.152146f;
        var mesh = new Mesh { name = "Type05BloodFootprint" };
        mesh.vertices = new[]
        {
            new Vector3(-half, 0f, -half),
            new Vector3(half, 0f, -half),
            new Vector3(half, 0f, half),
            new Vector3(-half, 0f, half),
        };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
        // Wound so the face shows from above, which agrees with the upward normals.
        mesh.triangles = new[] { 0, 3, 2, 0, 2, 1 };
        mesh.RecalculateBounds();
        return mesh;
    }

    private sealed class Mark
    {
        public Transform Transform;
        public MeshRenderer Renderer;
        public MaterialPropertyBlock Block;
        public float PlacedAt;
        public int BudgetBefore;
        public float Pressure;
        public float Alpha;
        public bool Live;
    }
}
