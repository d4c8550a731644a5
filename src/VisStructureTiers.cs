/*
 * Replaces a structure's materials with per-tier copies after the game applies an upgrade visual.
 * A Harmony postfix on StructureUpgradeService.ApplyVisual, patched only when that method exists,
 * walks the MeshRenderers under the resource's root and calls Apply. Resolve first maps any copy
 * it made back to its source material, then returns a cached or new copy carrying a tier texture
 * or a tinted color. Origins and TextureOrigins keep those copy-to-source links so repeated
 * upgrades never stack on each other. Apply writes changed material arrays back and pushes each
 * material's color into the renderer's property block.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class VisStructureTiers
    {
        static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each tier copy back to the material it was made from.
        /// </summary>
        static readonly Dictionary<Material, Material> Origins = new Dictionary<Material, Material>();
        /// <summary>
        /// Maps each tier texture back to its base texture.
        /// </summary>
        static readonly Dictionary<Texture, Texture> TextureOrigins = new Dictionary<Texture, Texture>();
        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        /// <summary>
        /// Unwraps a tier texture to its base; null and unknown textures pass through unchanged.
        /// </summary>
        static Texture BaseTexture(Texture texture)
        {
            Texture origin;
            return texture != null && TextureOrigins.TryGetValue(texture, out origin) && origin != null ? origin : texture;
        }

        /// <summary>
        /// The wood texture uses a prepared PNG for each tier; other textures use variant 11 + tier
        /// − 1, so tier 1 uses 11 and tier 3 uses 13.
        /// </summary>
        static Texture TierTexture(Texture baseTexture, int tier)
        {
            if (baseTexture == null)
                return null;
            Texture2D processed = null;
            if (baseTexture.name.Equals("WoodTexture", StringComparison.OrdinalIgnoreCase))
                processed = VisAssets.Png("WoodTexture_tier" + tier, true);
            Texture result = processed != null ? processed : VisMaterialVariants.ProcessedTexture(baseTexture, 11 + tier - 1);
            if (result != null)
                TextureOrigins[result] = baseTexture;
            return result;
        }

        internal static Material Resolve(Material material, int tier)
        {
            if (material == null || material.shader == null || !material.HasProperty("_Color")) return material;
            Material origin;
            // Always starting from the source material keeps a tier copy from being copied again.
            if (Origins.TryGetValue(material, out origin) && origin != null) material = origin;
            Texture baseTexture = material.HasProperty("_MainTex") ? material.mainTexture : null;
            Texture original = BaseTexture(baseTexture);
            // Never create a second instance for an already-equivalent look.
            if (tier <= 0 && original == baseTexture) return material;
            Color32 c = material.color;
            // The key combines the shader, the base texture (0 when there is none), the color
            // bytes and the tier, so identical looks share one material.
            string key = material.shader.GetInstanceID() + "|" + (original == null ? 0 : original.GetInstanceID()) + "|" +
                c.r + "," + c.g + "," + c.b + "," + c.a + "|" + tier;
            Material cached;
            if (Cache.TryGetValue(key, out cached) && cached != null) return cached;
            Material result = new Material(material);
            result.name = material.name + (tier <= 0 ? " (Vis Tier Base)" : " (Vis Tier " + tier + ")");
            // Reverting is an exact original identity, not another color tint.
            if (tier <= 0) result.mainTexture = original;
            else if (original != null)
            {
                Texture processed = TierTexture(original, tier);
                if (processed != null) result.mainTexture = processed;
            }
            else result.color = VisMaterialVariants.Recolor(material.color, 11 + tier - 1, .50f);
            // Tier 3 is glossier and slightly metallic; lower tiers get .05 gloss and keep their
            // metallic value.
            if (result.HasProperty("_Glossiness")) result.SetFloat("_Glossiness", tier >= 3 ? .16f : .05f);
            if (result.HasProperty("_Metallic") && tier >= 3) result.SetFloat("_Metallic", .12f);
            // Keeps cached copies alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(result);
            Cache[key] = result;
            Origins[result] = material;
            return result;
        }

        internal static void Apply(Renderer renderer, int tier)
        {
            // Renderers whose names start with "Vis " are left untouched.
            if (renderer == null || renderer.name.StartsWith("Vis ", StringComparison.Ordinal)) return;
            // Edits a private copy of the array and assigns it back only when a slot actually
            // changed.
            Material[] shared = (Material[])renderer.sharedMaterials.Clone();
            bool changed = false;
            for (int i = 0; i < shared.Length; i++)
            {
                // The tier is clamped to 0–3, so a tier of 5 is handled as 3.
                Material resolved = Resolve(shared[i], Mathf.Clamp(tier, 0, 3));
                if (resolved != shared[i]) { shared[i] = resolved; changed = true; }
            }
            if (changed) renderer.sharedMaterials = shared;
            // Writes each slot's material color into the property block, replacing any _Color a
            // block held before.
            for (int i = 0; i < shared.Length; i++)
            {
                if (shared[i] == null || !shared[i].HasProperty("_Color")) continue;
                Block.Clear();
                renderer.GetPropertyBlock(Block, i);
                Block.SetColor("_Color", shared[i].color);
                renderer.SetPropertyBlock(Block, i);
            }
        }
    }

    [HarmonyPatch]
    internal static class VisStructureTierPatch
    {
        /// <summary>
        /// Looks the method up by name and exact parameter list; returns null when it does not
        /// exist.
        /// </summary>
        static System.Reflection.MethodBase Target()
        {
            return AccessTools.Method(typeof(StructureUpgradeService), "ApplyVisual", new Type[]
            {
                typeof(HitableResource),
                typeof(int)
            });
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch, after logging a warning.
        /// </summary>
        static bool Prepare()
        {
            bool ok = Target() != null;
            if (!ok)
                Plugin.Log.LogWarning("StructureUpgradeService.ApplyVisual not found; tier material visuals disabled.");
            return ok;
        }

        static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        /// <summary>
        /// The parameter names must match the patched method's own names for Harmony to pass the
        /// values in. Inactive children are included, and any exception is logged and swallowed so
        /// the game's call still completes.
        /// </summary>
        static void Postfix(HitableResource resource, int tier)
        {
            if (resource == null || !Plugin.Settings.StructureTierMaterials.Value) return;
            try
            {
                Renderer[] renderers = resource.transform.root.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                    if (renderers[i] is MeshRenderer) VisStructureTiers.Apply(renderers[i], tier);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Structure tier visual skipped: " + e.Message); }
        }
    }
}
