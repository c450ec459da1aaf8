/*
 * Loads the Type05 blood sheets, the footprint frames and the footprint and drop materials from an
 * asset bundle, and builds sRGB RenderTexture composites that blit a sheet over a base map. Load
 * must run first. Acquire and Release share composites keyed by base map, part and level with a
 * reference count, and CreateTarget and DestroyTarget count every live target, shared or not.
 * While any target lives, a render-pipeline callback redraws shared composites whose GPU contents
 * were lost. When the count returns to zero, the callback is removed and the blit material
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrataVex;

// The blood sheets and the bundle's two blood materials, and the GPU composites built from them.
// Each coated base map gets a shared RenderTexture holding the base with the part's sheet drawn over
// it, made once per change rather than once per rendered frame. The sheet is sampled at UV, so it
// moves with the body it lies on.
internal static class Type05BloodAssets
{
    /// <summary>
    /// Load appends the frame number 0..3 and ".png" to this prefix.
    /// </summary>
    private const string PrintFramePrefix = "Assets/ZENRIRIX/Type05/Source/Blood/mechanical_blood_footprint_";
    private const string PrintMaterialPath = "Assets/ZENRIRIX/Type05/Blood/Type05_BloodFootprint.mat";
    private const string DropMaterialPath = "Assets/ZENRIRIX/Type05/Blood/Type05_BloodDrop.mat";

    private const string BlitShaderName = "UI/Default";
    private const float ColorMaskRgb = 14f;
    /// <summary>
    /// Minimum unscaled seconds between two passes of CheckLive.
    /// </summary>
    private const float LiveCheckSeconds = 1f;
    /// <summary>
    /// Parts are numbered 1..6, and with three levels each this gives the 18 entries of Sheets.
    /// </summary>
    private const int PartCount = 6;

    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int ColorMaskId = Shader.PropertyToID("_ColorMask");
    private static readonly int TextureSampleAddId = Shader.PropertyToID("_TextureSampleAdd");
    private static readonly int UnlitColorMapId = Shader.PropertyToID("_UnlitColorMap");
    private static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");
    private static readonly int BaseColorMapId = Shader.PropertyToID("_BaseColorMap");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// Indexed by SheetIndex; an entry stays null when its asset is missing, which makes Sheet
    /// return null and Acquire fail for that part and level.
    /// </summary>
    private static readonly Texture2D[] Sheets = new Texture2D[18];
    private static readonly Texture2D[] PrintFrames = new Texture2D[4];
    private static readonly List<Composite> Composites = new(Sheets.Length);
    /// <summary>
    /// Held in one field so that the same delegate instance is both added to and removed from
    /// beginContextRendering.
    /// </summary>
    private static readonly System.Action<ScriptableRenderContext, List<Camera>> LiveCheck = CheckLive;

    private static Shader _blitShader;
    /// <summary>
    /// Set after the first Shader.Find, so a missing shader is searched for and warned about once;
    /// a found shader is kept so _blit can be rebuilt after DestroyTarget drops it.
    /// </summary>
    private static bool _blitSearched;
    private static Material _blit;
    /// <summary>
    /// Live targets from CreateTarget, both shared composites and callers' own; CheckLive is
    /// subscribed while this is above zero.
    /// </summary>
    private static int _targets;
    /// <summary>
    /// Unscaled time before which CheckLive returns at once.
    /// </summary>
    private static float _liveAt;

    internal static bool PrintsReady { get; private set; }
    internal static bool DripReady { get; private set; }
    internal static Material PrintMaterial { get; private set; }
    internal static Material DropMaterial { get; private set; }
    /// <summary>
    /// The footprint material's colour map and colour properties; they default to the lit names and
    /// switch to the unlit names in Load when the material has _UnlitColorMap.
    /// </summary>
    internal static int PrintMapId { get; private set; } = BaseColorMapId;
    internal static int PrintColorId { get; private set; } = BaseColorId;
    /// <summary>
    /// Stays white unless the footprint material has the chosen colour property.
    /// </summary>
    internal static Color PrintTint { get; private set; } = Color.white;

    internal static int CompositeCount => Composites.Count;

    internal static void Load(AssetBundle bundle)
    {
        // Used twice: first to list missing sheets, counted by missingCount, then cleared and
        // reused for the footprint assets, where its length alone tells whether anything is
        // missing.
        var missing = new System.Text.StringBuilder();
        var missingCount = 0;

        for (var part = 1; part <= PartCount; part++)
        {
            for (var level = 1; level <= 3; level++)
            {
                // Type05BloodRules lays out its paths as (part - 1) * 3 + level - 1, the same as
                // SheetIndex, so each path and its slot agree.
                var path = Type05BloodRules.SheetPath((Type05BloodPart)part, level);
                var sheet = bundle.LoadAsset<Texture2D>(path);
                Sheets[SheetIndex((Type05BloodPart)part, level)] = sheet;
                if (sheet == null)
                {
                    missing.Append(missingCount++ == 0 ? string.Empty : ", ").Append(path);
                }
            }
        }

        if (missingCount > 0)
        {
            Plugin.Log.LogWarning(
                $"[Type05] blood coat: {missingCount} of {Sheets.Length} sheets missing from the bundle, those coats stay off: {missing}");
        }

        missing.Clear();
        for (var frame = 0; frame < PrintFrames.Length; frame++)
        {
            var path = PrintFramePrefix + frame + ".png";
            PrintFrames[frame] = bundle.LoadAsset<Texture2D>(path);
            if (PrintFrames[frame] == null)
            {
                missing.Append(missing.Length == 0 ? string.Empty : ", ").Append(path);
            }
        }

        PrintMaterial = bundle.LoadAsset<Material>(PrintMaterialPath);
        if (PrintMaterial == null)
        {
            missing.Append(missing.Length == 0 ? string.Empty : ", ").Append(PrintMaterialPath);
        }

        // Prints need all four frames and the material, so one missing asset turns every print
        // off.
        PrintsReady = missing.Length == 0;
        if (PrintsReady)
        {
            var unlit = PrintMaterial.HasProperty(UnlitColorMapId);
            PrintMapId = unlit ? UnlitColorMapId : BaseColorMapId;
            PrintColorId = unlit ? UnlitColorId : BaseColorId;
            if (PrintMaterial.HasProperty(PrintColorId))
            {
                PrintTint = PrintMaterial.GetColor(PrintColorId);
            }
        }
        else
        {
            Plugin.Log.LogInfo($"[Type05] blood prints off: {missing}");
        }

        DropMaterial = bundle.LoadAsset<Material>(DropMaterialPath);
        // The drip depends only on its material; missing sheets or print assets do not affect it.
        DripReady = DropMaterial != null;
        if (!DripReady)
        {
            Plugin.Log.LogInfo("[Type05] blood drip off: " + DropMaterialPath);
        }

        Plugin.Log.LogInfo(
            $"[Type05] blood assets: {Sheets.Length - missingCount} of {Sheets.Length} sheets, " +
            $"prints {(PrintsReady ? "on" : "off")}, drip {(DripReady ? "on" : "off")}");
    }

    internal static Texture2D Sheet(Type05BloodPart part, int level)
    {
        // Parts outside 1..PartCount and levels outside 1..3 give null, so a caller may ask for
        // level 0 and simply get no sheet.
        if (part <= Type05BloodPart.None || (int)part > PartCount ||
            level is < 1 or > 3)
        {
            return null;
        }

        return Sheets[SheetIndex(part, level)];
    }

    /// <summary>
    /// No range check: frame must be 0..3, and the entry is null when that frame failed to load.
    /// </summary>
    internal static Texture2D PrintFrame(int frame) => PrintFrames[frame];

    // The coat for one base map, part and level, shared by everything that shows it: references
    // count the holders, and it is destroyed with the last one. A failure returns null.
    internal static RenderTexture Acquire(Texture baseMap, Type05BloodPart part, int level)
    {
        var sheet = Sheet(part, level);
        if (baseMap == null || sheet == null)
        {
            return null;
        }

        // Linear search matching base map identity plus part and level, so materials that use the
        // same texture object share one composite.
        for (var index = 0; index < Composites.Count; index++)
        {
            var existing = Composites[index];
            if (ReferenceEquals(existing.BaseMap, baseMap) && existing.Part == part && existing.Level == level)
            {
                existing.References++;
                return existing.Target;
            }
        }

        // Null here means no blit shader was found, and nothing is added to the list.
        var target = CreateTarget(baseMap, $"Type05BloodCoat_{baseMap.name}_{part}_{level}");
        if (target == null)
        {
            return null;
        }

        // No under layer, so the result is the base with the sheet at full alpha.
        Compose(target, baseMap, null, 0f, sheet, 1f);
        Composites.Add(new Composite { BaseMap = baseMap, Part = part, Level = level, Target = target, References = 1 });
        return target;
    }

    internal static void Release(RenderTexture target)
    {
        // A target that is not in the list, such as one a caller made with CreateTarget, is
        // ignored here.
        for (var index = 0; index < Composites.Count; index++)
        {
            var existing = Composites[index];
            if (!ReferenceEquals(existing.Target, target))
            {
                continue;
            }

            if (--existing.References > 0)
            {
                return;
            }

            // Swap-remove: the last entry takes this slot, so list order is not kept; lookups here
            // search the whole list and do not depend on order.
            var last = Composites.Count - 1;
            Composites[index] = Composites[last];
            Composites.RemoveAt(last);

            // Also lowers the live-target count, which at zero unsubscribes CheckLive and frees
            // the blit material.
            DestroyTarget(target);
            return;
        }
    }

    // A composite RenderTexture shaped like the material it stands in for: same size, the same
    // texture settings, mipped, and regenerating its own mips after each write.
    internal static RenderTexture CreateTarget(Texture baseMap, string name)
    {
        // Every overlay is drawn with _blit, so without it no target is made and callers get null.
        if (!EnsureBlit())
        {
            return null;
        }

        // No depth buffer; ARGB32 with sRGB read-write, so it is sampled like an sRGB colour
        // texture.
        var target = new RenderTexture(
            baseMap.width,
            baseMap.height,
            0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB)
        {
            name = name,
            useMipMap = true,
            autoGenerateMips = true,
            wrapModeU = baseMap.wrapModeU,
            wrapModeV = baseMap.wrapModeV,
            filterMode = baseMap.filterMode,
            anisoLevel = baseMap.anisoLevel,
        };
        target.Create();

        // The first live target subscribes the redraw check.
        if (++_targets == 1)
        {
            RenderPipelineManager.beginContextRendering += LiveCheck;
        }

        return target;
    }

    internal static void DestroyTarget(RenderTexture target)
    {
        if (target != null)
        {
            target.Release();
            Object.Destroy(target);
        }

        // Teardown runs only when the last live target goes; the reset to zero keeps the count
        // from going below zero.
        if (--_targets > 0)
        {
            return;
        }

        _targets = 0;
        RenderPipelineManager.beginContextRendering -= LiveCheck;
        if (_blit != null)
        {
            // EnsureBlit makes a fresh material from the cached shader the next time a target is
            // needed.
            Object.Destroy(_blit);
        }

        _blit = null;
    }

    // Draws the base, then `under` and `over` on top of it at their alphas (0..1); a null sheet or a
    // zero alpha is skipped.
    internal static void Compose(
        RenderTexture target, Texture baseMap, Texture under, float underAlpha, Texture over, float overAlpha)
    {
        // Graphics.Blit changes the active render target and sRGB writes are forced on, so both
        // are saved and then restored even if a blit throws.
        var previous = RenderTexture.active;
        var sRgb = GL.sRGBWrite;

        GL.sRGBWrite = true;
        try
        {
            // The plain copy overwrites the whole target first, so nothing from an earlier
            // composite in it remains.
            Graphics.Blit(baseMap, target);
            Overlay(target, under, underAlpha);
            Overlay(target, over, overAlpha);
        }
        finally
        {
            GL.sRGBWrite = sRgb;
            RenderTexture.active = previous;
        }
    }

    // Recreates and redraws composites the driver lost, on a once-a-second check: beginContextRendering
    // fires every frame.
    private static void CheckLive(ScriptableRenderContext context, List<Camera> cameras)
    {
        // Unscaled time keeps the check to once per real second, even when the game's time scale
        // is changed or zero.
        var now = Time.unscaledTime;
        if (now < _liveAt)
        {
            return;
        }

        _liveAt = now + LiveCheckSeconds;
        for (var index = 0; index < Composites.Count; index++)
        {
            var composite = Composites[index];
            // IsCreated is false once the GPU copy is gone; a target whose base map was destroyed
            // is left as it is.
            if (!composite.Target.IsCreated() && composite.BaseMap != null)
            {
                composite.Target.Create();
                Compose(composite.Target, composite.BaseMap, null, 0f, Sheet(composite.Part, composite.Level), 1f);
            }
        }
    }

    /// <summary>
    /// Part 2 at level 3 gives (2 - 1) * 3 + 3 - 1 = 5; parts 1..6 and levels 1..3 fill indices
    /// 0..17.
    /// </summary>
    private static int SheetIndex(Type05BloodPart part, int level) => ((int)part - 1) * 3 + level - 1;

    private static void Overlay(RenderTexture target, Texture sheet, float alpha)
    {
        // When the sheet, the alpha or _blit is missing, only the base copy from Compose remains.
        if (sheet == null || alpha <= 0f || _blit == null)
        {
            return;
        }

        // UI/Default multiplies the sampled sheet by _Color, so an alpha of 0.25 blends the sheet
        // in at a quarter of its own alpha.
        _blit.SetColor(ColorId, new Color(1f, 1f, 1f, alpha));
        Graphics.Blit(sheet, target, _blit);
    }

    private static bool EnsureBlit()
    {
        if (_blit != null)
        {
            return true;
        }

        if (!_blitSearched)
        {
            _blitSearched = true;
            _blitShader = Shader.Find(BlitShaderName);
            if (_blitShader == null)
            {
                Plugin.Log.LogWarning($"[Type05] blood coat off: no {BlitShaderName} shader to draw the composites with");
            }
        }

        if (_blitShader == null)
        {
            return false;
        }

        _blit = new Material(_blitShader) { name = "Type05BloodBlit" };

        // For UI/Default, _ColorMask is a float bitmask read by fixed ColorMask state: 14 writes
        // RGB and leaves alpha alone.
        _blit.SetFloat(ColorMaskId, ColorMaskRgb);
        // Nothing is added to the sampled sheet colour.
        _blit.SetVector(TextureSampleAddId, Vector4.zero);

        return true;
    }

    /// <summary>
    /// One shared composite: BaseMap, Part and Level are its key, and References counts the
    /// holders, each of which must call Release.
    /// </summary>
    private sealed class Composite
    {
        public Texture BaseMap;
        public Type05BloodPart Part;
        public int Level;
        public RenderTexture Target;
        public int References;
    }
}
