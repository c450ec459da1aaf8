// Stand-in for the engine's rendering types (UnityEngine): meshes, renderers, materials,
// textures, lights and cameras keep what is set on them and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering classes as plain property holders: meshes, renderers, materials,
    /// textures, lights, cameras and particle systems store what is set on them and render nothing.
    /// Materials and property blocks keep their values in dictionaries keyed by name, and integer
    /// ids are mapped back to names through Shader's id table. Renderers keep copies of property
    /// blocks per material slot.
    /// </summary>
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public int vertexCount => vertices.Length;
        public int subMeshCount { get; set; } = 1;
        private readonly Dictionary<int, UnityEngine.Rendering.SubMeshDescriptor> m_SubMeshes = new Dictionary<int, UnityEngine.Rendering.SubMeshDescriptor>();
        public UnityEngine.Rendering.SubMeshDescriptor GetSubMesh(int index) => m_SubMeshes.TryGetValue(index, out var d) ? d : default;
        public void SetSubMesh(int index, UnityEngine.Rendering.SubMeshDescriptor desc) { m_SubMeshes[index] = desc; subMeshCount = Math.Max(subMeshCount, index + 1); }
        public bool isReadable => true;
        private Bounds? m_Bounds;
        public Bounds bounds { get => m_Bounds ?? Compute(); set => m_Bounds = value; }
        private Bounds Compute()
        {
            if (vertices.Length == 0) return new Bounds(Vector3.zero, Vector3.one);
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            return b;
        }
        /// <summary>
        /// Empty here, so normals are never computed from the triangles as Unity does.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { m_Bounds = null; }
        public void RecalculateTangents() { }
        /// <summary>
        /// Resets only vertices and triangles, while Unity's Clear also drops normals, UVs, colors
        /// and the other vertex data.
        /// </summary>
        public void Clear() { vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh index is ignored and the whole triangle list is replaced, unlike Unity,
        /// which sets the indices of that submesh only.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// Every channel writes the one uv array here, while Unity keeps a separate UV set per
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing, so isReadable stays true. In Unity, passing true releases the CPU-side
        /// copy and the mesh is no longer readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself, while Unity's mesh getter hands back a per-renderer copy
        /// of a shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        /// <summary>
        /// Here this only means enabled and active, while Unity's isVisible means some camera sees
        /// the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = value == null ? Array.Empty<Material>() : new[] { value }; }
        /// <summary>
        /// Returns the same object as sharedMaterial, while Unity's material getter instantiates a
        /// copy for this renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value ?? Array.Empty<Material>(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// A unit box at the transform's position, not the world bounds of the rendered mesh as in
        /// Unity.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        // Property blocks are kept, renderer-wide under -1 and per material slot, as copies.
        private readonly Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();
        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, -1);
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) { block.Clear(); if (m_Blocks.TryGetValue(materialIndex, out MaterialPropertyBlock kept)) block.CopyFrom(kept); }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) { if (block == null) { m_Blocks.Remove(materialIndex); return; } var copy = new MaterialPropertyBlock(); copy.CopyFrom(block); m_Blocks[materialIndex] = copy; }
        public bool HasPropertyBlock() => m_Blocks.Count > 0;
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) => GetSharedMaterials(m);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
        public void BakeMesh(Mesh mesh) { }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = Array.Empty<Vector3>();
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public void SetPosition(int index, Vector3 p) => m_Positions[index] = p;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] p) { m_Positions = (Vector3[])p.Clone(); }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; }
        public bool emitting { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public void Clear() { }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public void SetColor(string name, Color c) => m_Values[name] = c;
        public void SetColor(int id, Color c) => m_Values[id.ToString()] = c;
        public void SetFloat(string name, float f) => m_Values[name] = f;
        public void SetFloat(int id, float f) => m_Values[id.ToString()] = f;
        public void SetTexture(string name, Texture t) => m_Values[name] = t;
        public void SetTexture(int id, Texture t) => m_Values[id.ToString()] = t;
        public void SetVector(string name, Vector4 v) => m_Values[name] = v;
        public void SetVector(int id, Vector4 v) => m_Values[id.ToString()] = v;
        public Color GetColor(string name) => m_Values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public Color GetColor(int id) => GetColor(id.ToString());
        public void Clear() => m_Values.Clear();
        public bool isEmpty => m_Values.Count == 0;
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var p in other.m_Values) m_Values[p.Key] = p.Value; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        /// <summary>
        /// Never returns null here, while Unity's Shader.Find gives null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1; return id; }
        internal static string IdToName(int id) { foreach (var p in s_Ids) if (p.Value == id) return p.Key; return id.ToString(); }
        public bool isSupported => true;
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
    }

    public class Material : Object
    {
        public bool doubleSidedGI { get; set; }
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source.m_Values) m_Values[p.Key] = p.Value; m_Keywords.UnionWith(source.m_Keywords); renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public string[] shaderKeywords { get { var a = new string[m_Keywords.Count]; m_Keywords.CopyTo(a); return a; } set { m_Keywords.Clear(); if (value != null) m_Keywords.UnionWith(value); } }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        /// <summary>
        /// These checks always return true whatever the shader, while Unity returns false for a
        /// property the shader does not have.
        /// </summary>
        public bool HasProperty(string name) => m_Values.ContainsKey(name) || true;
        public bool HasProperty(int id) => true;
        public bool HasColor(string name) => true;
        public bool HasFloat(string name) => true;
        public bool HasTexture(string name) => true;
        public void SetColor(string name, Color c) => m_Values[name] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.IdToName(id), c);
        public Color GetColor(string name) => m_Values.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public void SetFloat(string name, float f) => m_Values[name] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.IdToName(id), f);
        public float GetFloat(string name) => m_Values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public void SetInt(string name, int i) => m_Values[name] = (float)i;
        public void SetInt(int id, int i) => SetInt(Shader.IdToName(id), i);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int i) => SetInt(name, i);
        public void SetVector(string name, Vector4 v) => m_Values[name] = v;
        public Vector4 GetVector(string name) => m_Values.TryGetValue(name, out object v) && v is Vector4 x ? x : Vector4.zero;
        public Vector4 GetVector(int id) => GetVector(Shader.IdToName(id));
        public void SetVector(int id, Vector4 v) => SetVector(Shader.IdToName(id), v);
        public void SetTexture(string name, Texture t) => m_Values[name] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.IdToName(id), t);
        public Texture GetTexture(string name) => m_Values.TryGetValue(name, out object v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.IdToName(id));
        /// <summary>
        /// Texture scale and offset set by name or id are dropped here, while Unity stores them for
        /// that texture property.
        /// </summary>
        public void SetTextureScale(string name, Vector2 s) { }
        public void SetTextureScale(int id, Vector2 s) { }
        public void SetTextureOffset(string name, Vector2 o) { }
        public void SetTextureOffset(int id, Vector2 o) { }
        public void EnableKeyword(string k) => m_Keywords.Add(k);
        public void DisableKeyword(string k) => m_Keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_Keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) { }
        public void SetShaderPassEnabled(string pass, bool enabled) { }
        public void CopyPropertiesFromMaterial(Material m) { foreach (var p in m.m_Values) m_Values[p.Key] = p.Value; }
    }

    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_Pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; m_Pixels = new Color[Math.Max(0, width * height)]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        public static Texture2D whiteTexture => new Texture2D(1, 1) { m_Pixels = new[] { Color.white } };
        public static Texture2D blackTexture => new Texture2D(1, 1) { m_Pixels = new[] { Color.black } };
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? m_Pixels[y * width + x] : Color.clear;
        public void SetPixels(Color[] colors) => m_Pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixels32(Color32[] colors) { m_Pixels = new Color[colors.Length]; for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i]; }
        public Color32[] GetPixels32() { var r = new Color32[m_Pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Pixels[i]; return r; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; m_Pixels = new Color[w * h]; return true; }
        /// <summary>
        /// Decodes nothing and leaves size and pixels unchanged, only reporting whether the data is
        /// non-empty. Unity decodes PNG or JPG data and resizes the texture.
        /// </summary>
        public bool LoadImage(byte[] data) => data != null && data.Length > 0;
    }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>The immediate-mode drawing state.</summary>
    public static class GL { public static bool sRGBWrite { get; set; } }

    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7, DefaultHDR = 9, ARGBFloat = 11, RGB565 = 4 }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        /// <summary>How many times the texture was marked changed.</summary>
        public uint updateCount { get; private set; }
        public void IncrementUpdateCount() => updateCount++;
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public RenderTexture(RenderTextureDescriptor desc) { width = desc.width; height = desc.height; descriptor = desc; }
        public RenderTextureDescriptor descriptor { get; private set; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always reports success, but unlike Unity nothing is allocated on the GPU.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, msaaSamples;
        public bool bindMS;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public float bounceIntensity { get; set; } = 1f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public Texture cookie { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first Camera found, without the enabled and MainCamera tag checks that Unity's
        /// Camera.main makes.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float aspect { get; set; } = 16f / 9f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// Fixed at 1920 by 1080 here, while Unity reports the pixel size of the camera's target.
        /// </summary>
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;
        /// <summary>
        /// Uses only the perspective field of view and aspect and ignores orthographic, which Unity
        /// honors.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            if (Math.Abs(l.z) < 1e-6f) return new Vector3(0.5f, 0.5f, l.z);
            float h = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z;
            return new Vector3(0.5f + l.x / (2f * h * aspect), 0.5f + l.y / (2f * h), l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { Vector3 v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Ray ViewportPointToRay(Vector3 p) => new Ray(transform.position, transform.forward);
        /// <summary>
        /// The point is ignored: every ray starts at the camera and points straight forward, unlike
        /// Unity's ray through the given point.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 p) => new Ray(transform.position, transform.forward);
        public void Render() { }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) => new Plane[6];
        /// <summary>
        /// Always true, so nothing is ever culled, and CalculateFrustumPlanes gives six default
        /// planes rather than the camera's frustum.
        /// </summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => true;
    }

    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant, constantMin, constantMax;
            public ParticleSystemCurveMode mode;
            public float curveMultiplier;
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; }
            public AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = multiplier; constantMin = multiplier; constantMax = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public MinMaxGradient(Color min, Color max) { color = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
        public struct Burst { public Burst(float time, short count) { } public Burst(float time, float count) { } }
        public struct EmitParams { public Vector3 position { get; set; } public Vector3 velocity { get; set; } public float startSize { get; set; } public Color32 startColor { get; set; } public float startLifetime { get; set; } }
        public class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public float startSizeMultiplier { get; set; } = 1f;
            public float startLifetimeMultiplier { get; set; } = 1f;
            public float startSpeedMultiplier { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public bool prewarm { get; set; }
            public MinMaxCurve startDelay { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public float gravityModifierMultiplier { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public int maxParticles { get; set; } = 1000;
            public bool playOnAwake { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public ParticleSystemStopAction stopAction { get; set; }
        }
        public class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public float rateOverTimeMultiplier { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; }
            public int burstCount { get; set; }
            public void SetBursts(Burst[] bursts) { burstCount = bursts.Length; }
        }
        public class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public Vector3 scale { get; set; } = Vector3.one;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
        }
        public class GenericModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } public MinMaxGradient color { get; set; } public MinMaxCurve x { get; set; } public MinMaxCurve y { get; set; } public MinMaxCurve z { get; set; } public MinMaxCurve strength { get; set; } public float dampen { get; set; } public float limit { get; set; } }
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public GenericModule sizeOverLifetime { get; } = new GenericModule();
        public class ColorOverLifetimeModule : GenericModule { }
        public class VelocityOverLifetimeModule : GenericModule { public ParticleSystemSimulationSpace space { get; set; } public MinMaxCurve radial { get; set; } }
        public class NoiseModule : GenericModule { public float frequency { get; set; } = 0.5f; public float scrollSpeed { get; set; } }
        public class TextureSheetAnimationModule { public bool enabled { get; set; } }
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public GenericModule limitVelocityOverLifetime { get; } = new GenericModule();
        public class CollisionModule : GenericModule { public ParticleSystemCollisionType type { get; set; } public ParticleSystemCollisionMode mode { get; set; } public ParticleSystemCollisionQuality quality { get; set; } public MinMaxCurve lifetimeLoss { get; set; } public MinMaxCurve bounce { get; set; } public LayerMask collidesWith { get; set; } = -1; }
        public CollisionModule collision { get; } = new CollisionModule();
        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying;
        public bool isStopped => !isPlaying;
        public int particleCount { get; private set; }
        public float time { get; set; }
        public void Play() => Play(true);
        public void Play(bool withChildren) { isPlaying = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { isPlaying = false; }
        public void Pause(bool withChildren = true) { isPlaying = false; }
        public void Clear(bool withChildren = true) { particleCount = 0; }
        /// <summary>
        /// Only adds to particleCount. Particles never expire here, so IsAlive stays true until
        /// Clear, and Simulate does nothing.
        /// </summary>
        public void Emit(int count) { particleCount += count; }
        public void Emit(EmitParams emitParams, int count) => Emit(count);
        public void Simulate(float t, bool withChildren = true, bool restart = true) { }
        public bool IsAlive(bool withChildren = true) => isPlaying || particleCount > 0;
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys { get; set; } = Array.Empty<GradientAlphaKey>();
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
        public float sortingFudge { get; set; }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public class Projector : Behaviour { public Material material { get; set; } }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }

    /// <summary>One submesh's range of a mesh.</summary>
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, firstVertex, vertexCount;
    }
}
