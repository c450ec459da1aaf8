/*
 * Holds read-only tables shared by every Dreadweaver instance: a nine-entry attack profile table,
 * cached shader property IDs and a dictionary of light baselines.
 */
using System.Collections.Generic;
using UnityEngine;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace ZenmeVex.AI;

public sealed partial class DreadweaverAI
{
    /// <summary>
    /// The first argument runs from 21 through 29 in array order, one entry per value.
    /// </summary>
    private static readonly AttackProfile[] AttackProfiles =
    {
        new(21, 0.37f, 0.83f, 0.92f, 0.92f, 1.15f),
        new(22, 0.48f, 1.50f, 1.00f, 1.00f, 1.00f),
        new(23, 0.43f, 1.20f, 0.96f, 1.06f, 1.10f),
        new(24, 0.53f, 1.83f, 1.00f, 1.00f, 1.00f),
        new(25, 0.53f, 1.83f, 1.00f, 1.00f, 1.00f),
        new(26, 0.65f, 2.67f, 1.08f, 0.90f, 0.70f),
        new(27, 0.60f, 2.43f, 1.05f, 0.95f, 0.80f),
        new(28, 0.58f, 2.43f, 1.05f, 1.00f, 0.80f),
        new(29, 0.55f, 2.13f, 1.00f, 1.08f, 0.90f),
    };
    /// <summary>
    /// PropertyToID turns each name into an integer once, so material calls can pass the int
    /// instead of hashing the string again on every call.
    /// </summary>
    private static readonly int DissolveId = Shader.PropertyToID("_Dissolve");
    private static readonly int DissolveAmountId = Shader.PropertyToID("_DissolveAmount");
    private static readonly int CutoffId = Shader.PropertyToID("_Cutoff");
    private static readonly int AlphaCutoffId = Shader.PropertyToID("_AlphaCutoff");
    private static readonly int EdgeWidthId = Shader.PropertyToID("_EdgeWidth");
    private static readonly int EmissionIntensityId = Shader.PropertyToID("_EmissionIntensity");
    private static readonly int EmissiveIntensityId = Shader.PropertyToID("_EmissiveIntensity");
    private static readonly int EdgeColorId = Shader.PropertyToID("_EdgeColor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    /// <summary>
    /// Because it is static, one dictionary is shared by all instances and outlives any single
    /// creature. An entry for a Light stays until something removes it.
    /// </summary>
    private static readonly Dictionary<Light, LightBaseline> LightBaselines = new();
}
