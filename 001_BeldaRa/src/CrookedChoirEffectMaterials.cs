/*
 * Checks that the pipe blood prefab has the expected name, shader and six particle renderers, then
 * moves each renderer's material onto the game's HDRP/Unlit shader. A copy is made for each
 * distinct authored material and shared by every renderer using it, and its colour map is checked
 * to survive the shader change. Any broken expectation throws, and the prefab is changed in place
 * and returned.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BeldaRa
{
    internal static class CrookedChoirEffectMaterials
    {
        internal static GameObject Repair(GameObject prefab, ManualLogSource logger)
        {
            if (prefab == null || prefab.name != "ChoirPipeBlood")
                throw new InvalidOperationException("Required ChoirPipeBlood effect prefab is missing.");
            var gameShader = Shader.Find("HDRP/Unlit");
            if (gameShader == null || !gameShader.isSupported)
                throw new InvalidOperationException("No supported game HDRP/Unlit shader is available.");
            var renderers = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
            // Exactly six renderers are required, inactive children included; any other count
            // throws before a material is touched.
            if (renderers.Length != 6) throw new InvalidOperationException("ChoirPipeBlood requires six particle renderers.");
            var replacements = new Dictionary<Material, Material>();
            int repaired = 0;
            foreach (var renderer in renderers)
            {
                var authored = renderer.sharedMaterial;
                if (authored == null || authored.name != "ChoirPipeBlood")
                    throw new InvalidOperationException("Pipe blood renderer lost its authored material identity.");
                // Renderers already on the game shader are skipped and are not counted as
                // repaired.
                if (authored.shader == gameShader && gameShader.isSupported) continue;
                if (!replacements.TryGetValue(authored, out var material))
                {
                    material = new Material(authored)
                    {
                        shader = gameShader,
                        name = authored.name
                    };
                    // The copy is destroyed before throwing so a material lacking the colour map
                    // is not left behind.
                    if (material.GetTexture("_UnlitColorMap") == null)
                    {
                        UnityEngine.Object.Destroy(material);
                        throw new InvalidOperationException("Pipe blood material lost its authored sprite.");
                    }
                    // HDRP sets up the copied material's keywords and passes for the new shader
                    // here, before it is shared with any renderer.
                    HDMaterial.ValidateMaterial(material);
                    replacements.Add(authored, material);
                }
                renderer.sharedMaterial = material;
                repaired++;
            }
            // repaired counts renderers reassigned, not materials created; with all six sharing
            // one material it reads 6 while one copy exists.
            logger.LogInfo($"[CrookedChoir] Pipe blood material repair: renderers={renderers.Length}, repaired={repaired}, shader={gameShader.name}.");
            return prefab;
        }
    }
}
