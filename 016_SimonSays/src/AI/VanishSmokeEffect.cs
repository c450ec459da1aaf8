/*
 * Spawns a short-lived grey smoke cloud at a position and fades it out. SpawnAt first gets a
 * cached runtime material, trying HDRP/Lit, then HDRP/Unlit, then a legacy particle shader. It
 * then either instantiates and retunes the bundled prefab, or builds a particle system from
 * scratch when the prefab is absent or throws. Play attaches a VanishSmokeFader, which scales each
 * target renderer's colour alpha by the timeline's VanishSmokeAlpha curve through a property
 * block, starts the particle systems and, in play mode, schedules destruction after
 * VanishSmokeLifetime. The material and its soft-circle texture are static and reused by later
 * clouds.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using SimonSays.AI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using ObnoTec.Shared;

namespace SimonSays.AI
{
    /// <summary>
    /// Grey smoke cloud shown when the creature vanishes: the bundled prefab when it is available,
    /// otherwise a generated particle burst, drawn with a runtime transparent smoke material.
    /// </summary>
    public static class VanishSmokeEffect
    {
        /// <summary>
        /// Applied to each prefab instance. The transform shrinks to 0.65, and because the scaling
        /// mode is set to Hierarchy that scale reaches the particles. The other three multiply the
        /// prefab's authored lifetime, size and speed; for example, an authored lifetime of 2 s
        /// becomes 1.7 s.
        /// </summary>
        private const float PrefabTransformScale = 0.65f;
        private const float PrefabLifetimeMultiplier = 0.85f;
        private const float PrefabSizeMultiplier = 0.75f;
        private const float PrefabSpeedMultiplier = 0.7f;

        /// <summary>
        /// Built by GetSmokeMaterial and reused. It stays null when no shader could be built, and
        /// the next spawn then tries again.
        /// </summary>
        private static SmokeMaterial _smokeMaterial;
        /// <summary>
        /// Created lazily by GetOrCreateSoftCircleTexture and used as the sprite for each runtime
        /// material build.
        /// </summary>
        private static Texture2D _softCircle;

        /// <summary>
        /// Base colour for the HDRP/Lit build. HDRP/Unlit uses a brightened copy, and the legacy
        /// shaders use LegacySmokeTint instead.
        /// </summary>
        private static readonly Color LitSmokeColor = new Color(0.62f, 0.64f, 0.66f, 0.8f);
        private static readonly Color LegacySmokeTint = new Color(0.54f, 0.57f, 0.6f, 0.58f);

        /// <summary>
        /// Burst of a grey cloud at the given position. The bundled prefab is used when present; if it
        /// is missing or fails, the cloud is generated from scratch.
        /// </summary>
        public static void SpawnAt(Vector3 position, bool forceRebuild)
        {
            // Any exception is logged and swallowed here, so a failed effect does not propagate to
            // the caller.
            try
            {
                // The material is fetched first because both the prefab repair and the generated
                // cloud use it. It may be null: the prefab then keeps its own materials and the
                // generated cloud gets no material.
                SmokeMaterial material = GetSmokeMaterial();
                GameObject smoke = null;
                bool bundled = false;
                GameObject prefab = Plugin.VanishSmokePrefab;
                if (prefab != null)
                {
                    smoke = TrySpawnFromPrefab(prefab, position, forceRebuild, material);
                    // bundled is true only when the prefab instance was created and configured
                    // without throwing. It later decides how AttachFader picks the colours to
                    // fade.
                    bundled = smoke != null;
                }
                else
                {
                    Plugin.Log.LogWarning("[SimonSays] Vanish smoke prefab missing from bundle; using generated cloud.");
                }

                // Covers both a missing prefab and a prefab spawn that failed and returned null.
                if (smoke == null)
                {
                    smoke = SpawnGenerated(position, material);
                }

                Play(smoke, material, bundled);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("VanishSmokeEffect.SpawnAt: " + ex);
            }
        }

        private static GameObject TrySpawnFromPrefab(GameObject prefab, Vector3 position, bool forceRebuild, SmokeMaterial material)
        {
            GameObject smoke = null;
            try
            {
                smoke = UnityEngine.Object.Instantiate(prefab, position + Vector3.up * 0.12f, Quaternion.identity);
                smoke.name = "SimonSaysVanishSmoke";
                // Keeps the instance at scene root with its world position, so the localScale set
                // next is also its world scale.
                smoke.transform.SetParent(null, true);
                smoke.transform.localScale = Vector3.one * PrefabTransformScale;

                // Renderers are repaired only when a runtime material exists.
                // RepairParticleRenderers swaps broken materials, or every material when
                // forceRebuild is set.
                if (material != null)
                {
                    RepairParticleRenderers(smoke, forceRebuild, material.Material);
                }

                // Includes systems on inactive children, which are switched on at the end of the
                // loop.
                ParticleSystem[] systems = smoke.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem system = systems[i];
                    if (system == null)
                    {
                        continue;
                    }

                    // Stopped and cleared before reconfiguring, because Unity does not allow the
                    // duration of a playing system to change, and any particles already emitted on
                    // awake would otherwise remain.
                    system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = system.main;
                    // Each system becomes a single 0.3 s non-looping shot with no prewarm or
                    // delay, and Play starts them explicitly later. World simulation space leaves
                    // emitted particles in place if the object moves.
                    main.loop = false;
                    main.prewarm = false;
                    main.playOnAwake = false;
                    main.duration = 0.3f;
                    main.startDelay = 0f;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;

                    ParticleSystem.EmissionModule emission = system.emission;
                    // Continuous emission is replaced by two bursts: 28 particles at once and 14
                    // more after 0.06 s, 42 per system.
                    emission.rateOverTime = 0f;
                    emission.rateOverDistance = 0f;
                    emission.SetBursts(new[]
                    {
                        new ParticleSystem.Burst(0f, 28),
                        new ParticleSystem.Burst(0.06f, 14),
                    });

                    // Hierarchy scaling lets the 0.65 transform scale shrink the particles. The
                    // multipliers use *= on a fresh instance of the prefab, so they apply once to
                    // the authored values and do not accumulate across spawns.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.startLifetimeMultiplier *= PrefabLifetimeMultiplier;
                    main.startSizeMultiplier *= PrefabSizeMultiplier;
                    main.startSpeedMultiplier *= PrefabSpeedMultiplier;

                    // Sprite-sheet animation is switched off.
                    ParticleSystem.TextureSheetAnimationModule sheet = system.textureSheetAnimation;
                    sheet.enabled = false;

                    // Activates systems found on inactive children so that they can play.
                    system.gameObject.SetActive(true);
                }

                return smoke;
            }
            catch (Exception ex)
            {
                // The partly built instance is destroyed and null is returned, so SpawnAt falls
                // back to the generated cloud.
                Plugin.Log.LogError("[SimonSays] Vanish smoke prefab failed; using generated cloud: " + ex);
                if (smoke != null)
                {
                    UnityEngine.Object.Destroy(smoke);
                }
                return null;
            }
        }

        /// <summary>
        /// A self-contained grey cloud: two spherical bursts that lift, spread and fade out. The
        /// texture is the mod's own soft circle, so no external sprite asset is needed.
        /// </summary>
        private static GameObject SpawnGenerated(Vector3 position, SmokeMaterial material)
        {
            GameObject smoke = new GameObject("SimonSaysGeneratedVanishSmoke");
            // Placed 0.18 above the position and scaled by 1.65. With Hierarchy scaling set below,
            // that scale enlarges both the particles and the emission sphere.
            smoke.transform.position = position + Vector3.up * 0.18f;
            smoke.transform.localScale = Vector3.one * 1.65f;

            // AddComponent<ParticleSystem> also adds the ParticleSystemRenderer that is fetched
            // further down. The system is stopped at once so that its duration can be set.
            ParticleSystem system = smoke.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            main.duration = 2.8f;
            main.loop = false;
            // Start lifetimes fall between VanishSmokeLifetime + 0.2 and + 1.2 seconds. That is
            // longer than the delay Play passes to Destroy, so particles are still alive when the
            // object is removed.
            main.startLifetime = new ParticleSystem.MinMaxCurve(
                SimonSaysEncounterTimeline.VanishSmokeLifetime + 0.2f,
                SimonSaysEncounterTimeline.VanishSmokeLifetime + 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.1f, 3.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.4f, 3.8f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.62f, 0.65f, 0.67f, 0.82f),
                new Color(0.25f, 0.28f, 0.30f, 0.48f));
            // A small negative gravity makes the particles drift slowly upward.
            main.gravityModifier = -0.08f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 0f;
            // Two bursts: 180 particles at once and 90 more after 0.18 s, 270 in total, each
            // starting somewhere in the 1.15-radius sphere set below.
            emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, 180),
                new ParticleSystem.Burst(0.18f, 90),
            });

            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.15f;

            // Outward growth plus an upward lift.
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            // In local space the radial term pushes particles away from the cloud's centre at 0.55
            // to 1.25, while y adds 0.15 to 0.65 of upward lift.
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.radial = new ParticleSystem.MinMaxCurve(0.55f, 1.25f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.15f, 0.65f);

            ParticleSystem.NoiseModule noise = system.noise;
            // Noise bends the otherwise straight radial and upward paths.
            noise.enabled = true;
            noise.strength = 1.1f;
            noise.frequency = 0.55f;
            noise.scrollSpeed = 0.4f;

            ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
            colour.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha rises from 0 to 0.82 in the first 8% of each particle's life, eases to 0.45 at
            // 62% and reaches 0 at death, while the colour darkens from light to dark grey. The
            // gradient multiplies the random start colour.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.68f, 0.70f, 0.72f), 0f),
                    new GradientColorKey(new Color(0.32f, 0.34f, 0.36f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.82f, 0.08f),
                    new GradientAlphaKey(0.45f, 0.62f),
                    new GradientAlphaKey(0f, 1f),
                });
            colour.color = gradient;

            ParticleSystemRenderer renderer = smoke.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Without a runtime material the renderer keeps its default material, and AttachFader
            // reports it as having no colour property to fade.
            if (material != null)
            {
                renderer.sharedMaterial = material.Material;
            }
            renderer.sortingFudge = 12f;

            return smoke;
        }

        private static void Play(GameObject smoke, SmokeMaterial material, bool bundled)
        {
            // Systems are collected before the fader is attached. Each one is played with
            // withChildren false, because the array already lists child systems separately.
            ParticleSystem[] systems = smoke.GetComponentsInChildren<ParticleSystem>(true);
            string shader = AttachFader(smoke, material, bundled);
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] != null)
                {
                    systems[i].Play(false);
                }
            }

            // Destroy is scheduled only in play mode, where delayed Destroy is allowed. The delay
            // is VanishSmokeLifetime seconds.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(smoke, SimonSaysEncounterTimeline.VanishSmokeLifetime);
            }
            VanishPoofLight.SpawnIn(smoke);
            // The log line records which path produced the cloud, the shader setup returned by
            // AttachFader and the number of systems.
            string source = bundled ? "bundled" : "generated";
            Plugin.Log.LogInfo("[SimonSays] Vanish smoke shader: " + shader + "; " + source + " cloud, "
                + systems.Length + " system(s), " + SimonSaysEncounterTimeline.VanishSmokeLifetime.ToString("F1") + " s.");
        }

        /// <summary>
        /// Puffs run an embedded <see cref="VanishSmokeFader"/>. Each renderer's colour alpha is
        /// multiplied by the <see cref="SimonSaysEncounterTimeline.VanishSmokeAlpha"/> curve through a
        /// MaterialPropertyBlock. Returns a description of the shader setup for the log.
        /// </summary>
        private static string AttachFader(GameObject smoke, SmokeMaterial material, bool bundled)
        {
            ParticleSystemRenderer[] renderers = smoke.GetComponentsInChildren<ParticleSystemRenderer>(true);
            System.Collections.Generic.List<VanishSmokeFader.Target> targets =
                new System.Collections.Generic.List<VanishSmokeFader.Target>(renderers.Length);
            string bundledReport = null;
            string generatedReport = null;
            // Flags for the log report: one renderer had nothing to fade, or at least one authored
            // material had preserve-specular switched off.
            bool lackedColourProperty = false;
            bool forcedPreserveSpecular = false;
            // Each renderer gets at most one fade target. Renderers drawing with the runtime
            // material fade its colour property. Renderers of a generated cloud without a
            // material, and prefab renderers with no material, are only noted as unfadable. Other
            // prefab renderers keep their authored material and fade whichever colour property it
            // resolves to.
            for (int i = 0; i < renderers.Length; i++)
            {
                ParticleSystemRenderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                Material shared = renderer.sharedMaterial;
                // For a generated cloud, each renderer takes this branch when a material exists;
                // for a prefab, only renderers repaired to the runtime material do. The target
                // stores the material's base colour, and the fade scales that colour's alpha.
                if (material != null && (!bundled || shared == material.Material))
                {
                    targets.Add(new VanishSmokeFader.Target
                    {
                        Renderer = renderer,
                        ColorId = material.ColorId,
                        Color = material.Color,
                    });
                    // Only the first renderer of each kind writes its report, so the log stays one
                    // line however many renderers there are.
                    if (generatedReport == null)
                    {
                        generatedReport = "runtime fallback (" + material.ShaderName + "), fading " + material.ColorProperty;
                    }
                    continue;
                }
                if (!bundled || shared == null)
                {
                    lackedColourProperty = true;
                    continue;
                }

                // Keep the authored material and fade whichever colour property it has.
                forcedPreserveSpecular |= ForcePreserveSpecularOff(shared);
                // Resolve is told which of the three colour properties the material has. A null
                // result leaves this renderer unfaded and flagged.
                string colorProperty = VanishSmokeColorProperty.Resolve(
                    shared.HasProperty("_BaseColor"),
                    shared.HasProperty("_UnlitColor"),
                    shared.HasProperty("_Color"));
                string shader = shared.shader != null ? shared.shader.name : "no shader";
                if (colorProperty != null)
                {
                    // The authored colour is read now and serves as the full-opacity value that
                    // the fader scales.
                    targets.Add(new VanishSmokeFader.Target
                    {
                        Renderer = renderer,
                        ColorId = Shader.PropertyToID(colorProperty),
                        Color = shared.GetColor(colorProperty),
                    });
                }
                else
                {
                    lackedColourProperty = true;
                }
                if (bundledReport == null)
                {
                    bundledReport = "kept authored " + shared.name + " (" + shader + ")"
                        + (colorProperty != null ? ", fading " + colorProperty : string.Empty);
                }
            }

            // No fader is added when nothing can be faded.
            if (targets.Count > 0)
            {
                smoke.AddComponent<VanishSmokeFader>().Begin(targets.ToArray());
            }

            // A prefab with one repaired and one authored renderer gives "kept authored … +
            // runtime fallback (…)". With neither report, the text is "runtime fallback (none)".
            string shaderReport = bundledReport != null && generatedReport != null
                ? bundledReport + " + " + generatedReport
                : bundledReport ?? generatedReport ?? "runtime fallback (none)";
            if (forcedPreserveSpecular)
            {
                shaderReport += ", preserve-specular off";
            }
            if (lackedColourProperty)
            {
                shaderReport += ", no colour property to fade (none of _BaseColor, _UnlitColor, _Color), ends at its timed destroy";
            }

            return shaderReport;
        }

        /// <summary>
        /// Switches off preserve-specular blending on the material when
        /// <see cref="VanishSmokeColorProperty.ShouldForcePreserveSpecularOff"/> asks for it.
        /// </summary>
        private static bool ForcePreserveSpecularOff(Material material)
        {
            try
            {
                // The flag is read only when the material has the property; otherwise 0 is passed.
                // ShouldForcePreserveSpecularOff decides from both values.
                bool hasProperty = material.HasProperty("_EnableBlendModePreserveSpecularLighting");
                float value = hasProperty ? material.GetFloat("_EnableBlendModePreserveSpecularLighting") : 0f;
                if (!VanishSmokeColorProperty.ShouldForcePreserveSpecularOff(hasProperty, value))
                {
                    return false;
                }
                material.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
                return true;
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and counted as not switched off, so the
                // caller's flag is not set.
                Plugin.Log.LogWarning("[SimonSays] Vanish smoke: preserve-specular on " + material.name
                    + " could not be switched off (" + ex.GetBaseException().Message + "); the fade may not show.");
                return false;
            }
        }

        /// <summary>
        /// Builds the runtime smoke material once: HDRP/Lit first, then HDRP/Unlit, then a legacy
        /// particle shader.
        /// </summary>
        private static SmokeMaterial GetSmokeMaterial()
        {
            // Unity's overloaded != treats a destroyed Material as null, so a cache whose material
            // was destroyed is rebuilt.
            if (_smokeMaterial != null && _smokeMaterial.Material != null)
            {
                return _smokeMaterial;
            }

            Texture2D sprite = GetOrCreateSoftCircleTexture();
            // Multiplying a Color scales alpha as well, so 0.8 × 1.5 would give 1.2; the next line
            // restores 0.8. The unlit colour becomes (0.93, 0.96, 0.99, 0.8).
            Color unlitColor = LitSmokeColor * 1.5f;
            unlitColor.a = LitSmokeColor.a;
            // Each builder returns null on failure, so ?? falls through Lit, then Unlit, then the
            // legacy shaders.
            _smokeMaterial = TryBuildHdrpTransparent("HDRP/Lit", "_BaseColor", "_BaseColorMap", LitSmokeColor, sprite, true)
                ?? TryBuildHdrpTransparent("HDRP/Unlit", "_UnlitColor", "_UnlitColorMap", unlitColor, sprite, false)
                ?? TryBuildLegacy(sprite);

            // _smokeMaterial stays null here, so the next spawn tries every shader again.
            if (_smokeMaterial == null)
            {
                Plugin.Log.LogError("[SimonSays] Vanish smoke: no usable shader (tried HDRP/Lit, HDRP/Unlit, Particles/Standard Unlit, Legacy Shaders/Particles/Alpha Blended, Sprites/Default, Standard); the cloud plays without a material.");
                return null;
            }

            Plugin.Log.LogInfo("[SimonSays] Vanish smoke runtime material: " + _smokeMaterial.ShaderName + ".");
            return _smokeMaterial;
        }

        private static SmokeMaterial TryBuildHdrpTransparent(string shaderName, string colorProperty, string mapProperty, Color color, Texture texture, bool lit)
        {
            // A shader that is not found or not supported is skipped without logging, unlike a
            // build that fails below.
            Shader shader = Shader.Find(shaderName);
            if (shader == null || !shader.isSupported)
            {
                return null;
            }

            Material material = null;
            try
            {
                // HideAndDontSave keeps the material out of scenes and saves, and stops it from
                // being unloaded as an unused asset while cached.
                material = new Material(shader)
                {
                    name = "SimonSays_VanishSmoke",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                material.SetFloat("_SurfaceType", 1f);             // transparent
                material.SetFloat("_BlendMode", 0f);               // alpha
                material.SetFloat("_AlphaCutoffEnable", 0f);
                material.SetFloat("_TransparentZWrite", 0f);
                material.SetFloat("_EnableFogOnTransparent", 1f);
                // Lit only: metallic and smoothness are zeroed, and preserve-specular blending is
                // switched off when the shader has that property.
                if (lit)
                {
                    material.SetFloat("_Metallic", 0f);
                    material.SetFloat("_Smoothness", 0f);
                    if (material.HasProperty("_EnableBlendModePreserveSpecularLighting"))
                    {
                        material.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
                    }
                }
                material.SetColor(colorProperty, color);
                material.SetTexture(mapProperty, texture);
                // HDMaterial.ValidateMaterial lets HDRP set keywords and render state from the
                // properties above. The material is kept only if validation succeeds and its
                // render queue ends above 2500, which the warning treats as transparent; otherwise
                // it is destroyed and the next shader is tried.
                if (!HDMaterial.ValidateMaterial(material) || material.renderQueue <= 2500)
                {
                    Plugin.Log.LogWarning("[SimonSays] Vanish smoke: " + shaderName + " did not validate as transparent; trying the next shader.");
                    UnityEngine.Object.Destroy(material);
                    return null;
                }
                // ColorId is cached so that the fader can set the colour by id every frame.
                return new SmokeMaterial
                {
                    Material = material,
                    ShaderName = shaderName,
                    ColorProperty = colorProperty,
                    ColorId = Shader.PropertyToID(colorProperty),
                    Color = color,
                };
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[SimonSays] Vanish smoke: " + shaderName + " failed (" + ex.GetBaseException().Message + "); trying the next shader.");
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
                return null;
            }
        }

        private static SmokeMaterial TryBuildLegacy(Texture texture)
        {
            // The first shader found wins. Because any of the four may be used, the helpers below
            // set each property only if the chosen shader has it.
            Shader shader = Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Standard");
            if (shader == null)
            {
                return null;
            }

            // Queue 3000 is Unity's Transparent queue. It is set directly because this path has no
            // validation step like the HDRP builds.
            Material material = new Material(shader)
            {
                name = "SimonSays_VanishSmoke",
                renderQueue = 3000,
                hideFlags = HideFlags.HideAndDontSave,
            };
            SetTexture(material, "_MainTex", texture);
            SetColor(material, "_Color", LegacySmokeTint);
            SetColor(material, "_TintColor", LegacySmokeTint);
            SetFloat(material, "_Mode", 2f);
            SetFloat(material, "_Cutoff", 0f);
            SetFloat(material, "_ZWrite", 0f);
            SetFloat(material, "_SrcBlend", 5f);
            SetFloat(material, "_DstBlend", 10f);
            SetFloat(material, "_CullMode", 0f);
            material.SetOverrideTag("RenderType", "Transparent");
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");

            // _TintColor is faded when the shader has it, otherwise _Color. The tint was written
            // to both where present.
            string colorProperty = material.HasProperty("_TintColor") ? "_TintColor" : "_Color";
            return new SmokeMaterial
            {
                Material = material,
                ShaderName = shader.name,
                ColorProperty = colorProperty,
                ColorId = Shader.PropertyToID(colorProperty),
                Color = LegacySmokeTint,
            };
        }

        // Replaces missing or error-shader materials with the runtime material, or all of them when forced.
        private static void RepairParticleRenderers(GameObject root, bool force, Material replacement)
        {
            // Nothing to do without a root or a replacement.
            if (root == null || replacement == null)
            {
                return;
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                // sharedMaterials returns a copy of the array, so edits take effect only when it
                // is assigned back, which happens only if a slot changed.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    continue;
                }
                bool changed = false;
                for (int m = 0; m < materials.Length; m++)
                {
                    // Unless forced, only slots flagged by IsMaterialBroken are replaced. When
                    // forced, every slot of every renderer under the root gets the runtime
                    // material, including renderers that are not particle renderers.
                    if (!force && !IsMaterialBroken(materials[m]))
                    {
                        continue;
                    }
                    materials[m] = replacement;
                    changed = true;
                }
                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }
        }

        /// <summary>
        /// Broken means a null material, a material without a shader, Unity's internal error
        /// shader, or a shader with an empty name.
        /// </summary>
        private static bool IsMaterialBroken(Material material)
        {
            if (material == null)
            {
                return true;
            }
            Shader shader = material.shader;
            if (shader == null)
            {
                return true;
            }
            return shader.name == "Hidden/InternalErrorShader" || string.IsNullOrEmpty(shader.name);
        }

        // A white 32x32 circle whose alpha falls off towards the edge.
        private static Texture2D GetOrCreateSoftCircleTexture()
        {
            if (_softCircle != null)
            {
                return _softCircle;
            }

            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = "SimonSays_SmokeSprite",
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
            };
            // Pixel centres run from 0 to 31, so 15.5 is the exact middle, and the normalised
            // distance reaches 1 at the middle of an edge. Pixel (15,15) is about 0.046 out,
            // giving alpha (1 − 0.046)² ≈ 0.91. Pixel (8,15) is about 0.485 out, giving ≈ 0.27.
            // Pixel (0,15) and every corner give 0.
            float centre = 15.5f;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float distance = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre)) / centre;
                    float alpha = Mathf.Clamp01(1f - distance);
                    // Squaring makes alpha fall off more steeply toward the edge than a linear
                    // ramp.
                    alpha *= alpha;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Uploads the pixels without mipmaps. Passing true for makeNoLongerReadable frees the
            // CPU copy, so the pixels cannot be read or changed afterwards.
            texture.Apply(false, true);
            _softCircle = texture;
            return texture;
        }

        /// <summary>
        /// These helpers write a value only when the shader exposes the property, because the
        /// legacy fallback may be any of several shaders.
        /// </summary>
        private static void SetTexture(Material m, string p, Texture t)
        {
            if (m.HasProperty(p))
            {
                m.SetTexture(p, t);
            }
        }

        private static void SetColor(Material m, string p, Color c)
        {
            if (m.HasProperty(p))
            {
                m.SetColor(p, c);
            }
        }

        private static void SetFloat(Material m, string p, float v)
        {
            if (m.HasProperty(p))
            {
                m.SetFloat(p, v);
            }
        }

        /// <summary>
        /// Result of a runtime material build: the material, the shader name for logs, the faded
        /// colour property with its cached id, and the base colour whose alpha the fader scales.
        /// </summary>
        private sealed class SmokeMaterial
        {
            internal Material Material;
            internal string ShaderName;
            internal string ColorProperty;
            internal int ColorId;
            internal Color Color;
        }
    }

    /// <summary>
    /// Fades a smoke burst over its lifetime through a property block, so the shared material itself
    /// is never changed.
    /// </summary>
    internal sealed class VanishSmokeFader : MonoBehaviour
    {
        /// <summary>
        /// One entry per renderer to fade, set by Begin. It is null before Begin or after an error,
        /// which makes Update do nothing.
        /// </summary>
        private Target[] _targets;
        /// <summary>
        /// Reused for every renderer and every frame, and cleared before each use so that only the
        /// colour is set.
        /// </summary>
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Time.time at Begin; elapsed time for the curve is measured from here.
        /// </summary>
        private float _startedAt;

        internal void Begin(Target[] targets)
        {
            _targets = targets;
            _block = new MaterialPropertyBlock();
            _startedAt = Time.time;
            // Applied immediately, so the first rendered frame already uses the curve's value at 0
            // instead of the material's full colour.
            Apply(0f);
        }

        private void Update()
        {
            if (_targets == null)
            {
                return;
            }
            Apply(Time.time - _startedAt);
        }

        private void Apply(float elapsed)
        {
            try
            {
                float alpha = SimonSaysEncounterTimeline.VanishSmokeAlpha(elapsed);
                for (int i = 0; i < _targets.Length; i++)
                {
                    Target target = _targets[i];
                    if (target.Renderer == null)
                    {
                        continue;
                    }
                    Color colour = target.Color;
                    // For example, a base alpha of 0.8 with a curve value of 0.5 gives 0.4. Only
                    // alpha changes; RGB stays at the stored base colour.
                    colour.a *= alpha;
                    _block.Clear();
                    _block.SetColor(target.ColorId, colour);
                    // SetPropertyBlock replaces any block the renderer had. The shared material is
                    // untouched and only this colour is overridden.
                    target.Renderer.SetPropertyBlock(_block);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops fading on this object for good, and the renderers keep the
                // last values applied.
                _targets = null;
                Plugin.Log.LogError("VanishSmokeFader: " + ex);
            }
        }

        internal struct Target
        {
            public Renderer Renderer;
            public int ColorId;
            public Color Color;
        }
    }
}
