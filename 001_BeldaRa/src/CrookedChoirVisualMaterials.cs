/*
 * Repairs the Crooked Choir prefab's materials so that each one renders with the game's HDRP/Lit
 * shader and its atlas textures. Repair gathers every renderer under the VisualRoot child and
 * loads nine textures from the bundle, one base color, normal and mask map for each of the three
 * atlases. A first pass maps every material slot to an atlas by material name and requires all
 * three atlases to be present. A second pass swaps each material on another shader for one
 * HDRP/Lit clone shared by all of its slots, configures materials already on HDRP/Lit in place,
 * and writes the changed arrays back. Any missing or unrecognized piece throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BeldaRa;

// Prefab-only maintenance. Wires the three atlases by the exact authored material names.
internal static class CrookedChoirVisualMaterials
{
    /// <summary>
    /// Combined with the atlas name and map kind, this gives a path such as
    /// assets/crookedchoir/textures/graft_normal.png.
    /// </summary>
    private const string TextureRoot = "assets/crookedchoir/textures/";

    internal static void Repair(GameObject prefab, AssetBundle bundle)
    {
        // Without a slash in the name, Transform.Find looks only at direct children of the prefab
        // root.
        Transform root = prefab.transform.Find("VisualRoot");
        if (root == null) throw new InvalidOperationException("VisualRoot is missing; cannot identify the body/graft/pipe_skin atlases.");

        // Passing true includes inactive children, so hidden parts are repaired as well.
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) throw new InvalidOperationException("VisualRoot has no body/graft/pipe_skin renderers.");

        // The shader object resolved here is the one ShouldRepairShader compares against, so
        // materials already using it are configured in place and not cloned.
        Shader gameLit = Shader.Find("HDRP/Lit");
        if (gameLit == null || !gameLit.isSupported) throw new InvalidOperationException("No supported game HDRP/Lit shader is available.");

        string[] atlasNames = { "body", "graft", "pipe_skin" };
        // Indexed as [atlas, kind]. The atlas order matches AtlasFor's return values 0–2, and the
        // kind order matches the 0/1/2 indexes that Configure reads.
        Texture2D[,] maps = new Texture2D[atlasNames.Length, 3];
        string[] kinds = { "basecolor", "normal", "mask" };
        for (int atlas = 0; atlas < atlasNames.Length; atlas++)
        {
            for (int kind = 0; kind < kinds.Length; kind++)
            {
                string assetPath = $"{TextureRoot}{atlasNames[atlas]}_{kinds[kind]}.png";
                maps[atlas, kind] = bundle.LoadAsset<Texture2D>(assetPath);
                if (maps[atlas, kind] == null)
                    throw new InvalidOperationException($"Required atlas texture '{assetPath}' is missing.");
            }
        }

        // Snapshot the shared material arrays before writing replacements.
        Material[][] slots = new Material[renderers.Length][];
        bool[] foundAtlas = new bool[atlasNames.Length];
        for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
        {
            // The sharedMaterials getter returns a copy of the array, so the replacements written
            // into it take effect only through the assignment back to the renderer.
            slots[rendererIndex] = renderers[rendererIndex].sharedMaterials;
            if (slots[rendererIndex].Length == 0)
                throw new InvalidOperationException($"Renderer '{renderers[rendererIndex].name}' has no material slots.");
            for (int slot = 0; slot < slots[rendererIndex].Length; slot++)
            {
                Material material = slots[rendererIndex][slot];
                // AtlasFor throws on a null or unknown material, so this pass checks every slot
                // before any material is changed.
                foundAtlas[AtlasFor(material, renderers[rendererIndex].name, slot)] = true;
            }
        }
        if (!foundAtlas[0] || !foundAtlas[1] || !foundAtlas[2])
            throw new InvalidOperationException("The prefab does not contain all authored ChoirBody, ChoirGraft and ChoirPipeSkin materials.");

        // Create exactly one replacement per source material, then put that same object in every slot using it.
        Dictionary<Material, Material> repaired = new();
        // Tracks materials configured in place, so a material shared by several slots is set up
        // only once.
        HashSet<Material> validated = new();
        int repairedCount = 0;
        for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
        {
            Renderer renderer = renderers[rendererIndex];
            Material[] materials = slots[rendererIndex];
            bool changedRenderer = false;

            for (int slot = 0; slot < materials.Length; slot++)
            {
                Material source = materials[slot];
                int atlas = AtlasFor(source, renderer.name, slot);
                if (ShouldRepairShader(source.shader, gameLit))
                {
                    if (!repaired.TryGetValue(source, out Material replacement))
                    {
                        // The copy keeps the source's name, so AtlasFor can still map the clone by
                        // name.
                        replacement = new Material(source) { shader = gameLit, name = source.name };
                        Configure(replacement, maps, atlas);
                        repaired.Add(source, replacement);
                    }
                    materials[slot] = replacement;
                    // Counts repaired slots, not distinct materials, so one material used in three
                    // slots adds 3.
                    repairedCount++;
                    changedRenderer = true;
                }
                else if (validated.Add(source))
                {
                    // This edits the source material object itself, not a copy.
                    Configure(source, maps, atlas);
                }
            }

            if (changedRenderer) renderer.sharedMaterials = materials;
        }

        Plugin.Log.LogInfo($"[CrookedChoir] Visual repair (prefab): renderers={renderers.Length}, repaired={repairedCount}, shader={gameLit.name}, textures=body_basecolor/body_normal/body_mask,graft_basecolor/graft_normal/graft_mask,pipe_skin_basecolor/pipe_skin_normal/pipe_skin_mask.");
    }

    // Maps each authored material name to its body/graft/pipe_skin atlas.
    private static int AtlasFor(Material material, string renderer, int slot)
    {
        if (material == null) throw new InvalidOperationException($"Renderer '{renderer}' slot {slot} has no material; its body/graft/pipe_skin atlas cannot be identified.");
        if (string.Equals(material.name, "ChoirBody", StringComparison.Ordinal)) return 0;
        if (string.Equals(material.name, "ChoirGraft", StringComparison.Ordinal)) return 1;
        if (string.Equals(material.name, "ChoirPipeSkin", StringComparison.Ordinal)) return 2;
        throw new InvalidOperationException($"Renderer '{renderer}' slot {slot} has unknown material '{material.name}'; its atlas cannot be identified.");
    }

    private static bool ShouldRepairShader(Shader shader, Shader gameLit)
    {
        // A material already using the resolved HDRP/Lit object keeps its shader. Any other
        // shader, including a null shader or one named InternalError, leads to a replacement.
        return shader != gameLit || shader == null || !shader.isSupported ||
               shader.name.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Uses HDRP/Lit's public material properties and HD's own validation.
    private static void Configure(Material material, Texture2D[,] maps, int atlas)
    {
        if (!material.HasProperty("_BaseColorMap") || !material.HasProperty("_NormalMap") || !material.HasProperty("_MaskMap"))
            throw new InvalidOperationException($"HDRP/Lit material '{material.name}' cannot sample the three atlas maps.");

        material.SetTexture("_BaseColorMap", maps[atlas, 0]);
        material.SetTexture("_NormalMap", maps[atlas, 1]);
        material.SetTexture("_MaskMap", maps[atlas, 2]);
        material.SetTextureScale("_BaseColorMap", Vector2.one);
        material.SetTextureOffset("_BaseColorMap", Vector2.zero);
        material.SetTextureScale("_NormalMap", Vector2.one);
        material.SetTextureOffset("_NormalMap", Vector2.zero);
        material.SetTextureScale("_MaskMap", Vector2.one);
        material.SetTextureOffset("_MaskMap", Vector2.zero);
        material.SetColor("_BaseColor", Color.white);
        material.SetFloat("_NormalScale", 1f);
        // A value of 0 selects tangent-space normals, which matches the _NORMALMAP_TANGENT_SPACE
        // keyword enabled below.
        material.SetFloat("_NormalMapSpace", 0f);
        material.SetFloat("_SurfaceType", 0f);
        material.SetFloat("_Metallic", 0f);
        material.SetFloat("_Smoothness", 1f);
        material.SetFloat("_SmoothnessRemapMin", 0f);
        material.SetFloat("_SmoothnessRemapMax", 1f);
        material.SetFloat("_MetallicRemapMin", 0f);
        material.SetFloat("_MetallicRemapMax", 1f);
        material.SetFloat("_AORemapMin", 0f);
        material.SetFloat("_AORemapMax", 1f);
        // HDMaterial.ValidateMaterial derives the material's keywords and passes from its
        // properties. The EnableKeyword calls come after it, so these keywords are on when the
        // checks below run.
        HDMaterial.ValidateMaterial(material);
        material.EnableKeyword("_NORMALMAP");
        material.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
        material.EnableKeyword("_MASKMAP");

        // Reading the maps and keywords back catches a material whose shader ignored the writes,
        // so the error points at that material and not at wrong rendering later.
        if (material.GetTexture("_BaseColorMap") != maps[atlas, 0] ||
            material.GetTexture("_NormalMap") != maps[atlas, 1] ||
            material.GetTexture("_MaskMap") != maps[atlas, 2] ||
            !material.IsKeywordEnabled("_NORMALMAP") || !material.IsKeywordEnabled("_MASKMAP"))
        {
            throw new InvalidOperationException($"Atlas bindings failed for '{material.name}'.");
        }
    }
}
