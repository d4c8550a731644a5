/*
 * Builds recoloured copies of materials and textures and caches them under the source object's
 * instance ID plus a kind number; it also supplies one shared tiling detail texture for ground
 * meshes. TryGet first resolves a material back to its origin, so asking for a variant of a
 * variant reuses the original's entry. Across all callers, at most one new material is built per
 * frame. ProcessedTexture recolours pixels on the CPU after copying them through a temporary
 * render texture, and Recolor is the per-colour formula both paths use. ResetWorld destroys every
 * cached material and the world-kind textures, but keeps textures of kinds 11 to 13.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MuckReforged
{
    // Local recoloured copies of native materials: 1 frost, 2 moss, 3 ash (per world); 11..13 structure tiers (kept).
    internal static class VisMaterialVariants
    {
        /// <summary>
        /// Maps each built variant back to its source material, so Origin can unwrap it and
        /// ResetWorld can drop the mapping.
        /// </summary>
        static readonly Dictionary<Material, Material> Origins = new Dictionary<Material, Material>();
        /// <summary>
        /// Keys look like "instanceID|kind"; a material with ID 5120 asked for kind 2 is stored
        /// under "5120|2".
        /// </summary>
        static readonly Dictionary<string, Material> Variants = new Dictionary<string, Material>(StringComparer.Ordinal);
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Frame number of the last material build, or -1 when none has happened since ResetWorld.
        /// </summary>
        static int buildFrame = -1;

        internal static Material Origin(Material material)
        {
            // Returns the input unchanged when it is not a known variant or when its recorded
            // origin has been destroyed.
            return material != null && Origins.TryGetValue(material, out Material origin) && origin != null ? origin : material;
        }

        // False means the frame's build budget is spent (or building is not allowed): ask again later.
        internal static bool TryGet(Material material, int kind, bool allowBuild, out Material variant)
        {
            Material origin = Origin(material);
            variant = origin;
            string key = origin.GetInstanceID() + "|" + kind;
            // A cached hit returns true whatever allowBuild is and whether or not this frame's
            // budget is spent.
            if (Variants.TryGetValue(key, out variant) && variant != null) return true;
            variant = null;
            // A second build request in the same frame returns false with variant null, which
            // spreads the cost of building over frames.
            if (!allowBuild || buildFrame == Time.frameCount) return false;
            buildFrame = Time.frameCount;
            // Every kind other than 1 and 2 gets the Ash suffix.
            variant = new Material(origin) { name = origin.name + (kind == 1 ? " (Vis Frost)" : kind == 2 ? " (Vis Moss)" : " (Vis Ash)") };
            Texture texture = origin.HasProperty("_MainTex") ? origin.mainTexture : null;
            Texture processed = texture != null ? ProcessedTexture(texture, kind) : null;
            // A recoloured texture is preferred; the material's _Color is tinted only when no
            // processed texture could be made.
            if (processed != null) variant.mainTexture = processed;
            else if (variant.HasProperty("_Color")) variant.color = Recolor(origin.color, kind, Amount(kind));
            Variants[key] = variant;
            // Registers the new variant so later Origin calls on it resolve to the source.
            Origins[variant] = origin;
            return true;
        }

        internal static Texture ProcessedTexture(Texture texture, int kind)
        {
            // Returns null for a missing or zero-sized texture, which sends TryGet to the colour
            // fallback.
            if (texture == null || texture.width <= 0 || texture.height <= 0) return null;
            string key = texture.GetInstanceID() + "|" + kind;
            if (Textures.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            // The caller's active render texture is saved here and restored in finally, so other
            // rendering is unaffected.
            RenderTexture previous = RenderTexture.active;
            RenderTexture render = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            try
            {
                // Blitting into a temporary render texture lets the pixels be read back even when
                // the source texture is not CPU-readable.
                Graphics.Blit(texture, render);
                RenderTexture.active = render;
                // ReadPixels reads from RenderTexture.active, which is why the render texture was
                // made active just before.
                Texture2D result = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, true)
                {
                    name = texture.name + " Vis " + kind, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat
                };
                result.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                Color[] pixels = result.GetPixels();
                float amount = Amount(kind);
                for (int i = 0; i < pixels.Length; i++) pixels[i] = Recolor(pixels[i], kind, amount);
                result.SetPixels(pixels);
                // Regenerates the mipmaps and keeps the pixel data readable.
                result.Apply(true, false);
                // Textures for kinds above 3 survive scene loads, matching ResetWorld, which keeps
                // the tier textures.
                if (kind > 3) UnityEngine.Object.DontDestroyOnLoad(result);
                Textures[key] = result;
                return result;
            }
            catch (Exception exception)
            {
                // Nothing is cached on failure, so the next request for this texture tries again.
                Plugin.Log.LogWarning("Material variant texture skipped for " + texture.name + ": " + exception.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(render);
            }
        }

        // Moves a colour toward the kind's tone while keeping its light and shade.
        internal static Color Recolor(Color color, int kind, float amount)
        {
            // Brightness from the Rec. 601 luma weights.
            float light = color.r * .299f + color.g * .587f + color.b * .114f;
            // Kind 13 and any kind not listed get the last tone.
            Color tone = kind == 1 ? new Color(.86f, .93f, 1f) : kind == 2 ? new Color(.34f, .48f, .20f) : kind == 3 ? new Color(.30f, .27f, .25f)
                : kind == 11 ? new Color(.52f, .36f, .22f) : kind == 12 ? new Color(.58f, .58f, .60f) : new Color(.42f, .46f, .52f);
            // For light 0.5, shade is 1.0 for every kind. At full light, shade is 1.3 for frost
            // and 1.55 otherwise, so the target can go brighter than the tone.
            float shade = kind == 1 ? .7f + .6f * light : .45f + 1.1f * light;
            // Example with pure red, moss and amount 0.5: light is 0.299, shade is 0.779, the
            // target is (0.265, 0.374, 0.156), and the result is about (0.632, 0.187, 0.078) with
            // the alpha kept.
            Color result = Color.Lerp(color, new Color(tone.r * shade, tone.g * shade, tone.b * shade), Mathf.Clamp01(amount));
            result.a = color.a;
            return result;
        }

        internal static void ResetWorld()
        {
            // Each destroyed variant is removed from Origins first, so no mapping is left pointing
            // at a dead material.
            foreach (KeyValuePair<string, Material> pair in Variants)
                if (pair.Value != null) { Origins.Remove(pair.Value); UnityEngine.Object.Destroy(pair.Value); }
            Variants.Clear();
            List<string> worldKeys = new List<string>();
            // Texture keys ending in |11, |12 or |13 are skipped here and stay cached.
            foreach (KeyValuePair<string, Texture2D> pair in Textures)
                if (!pair.Key.EndsWith("|11", StringComparison.Ordinal) && !pair.Key.EndsWith("|12", StringComparison.Ordinal) && !pair.Key.EndsWith("|13", StringComparison.Ordinal))
                    worldKeys.Add(pair.Key);
            foreach (string key in worldKeys) { if (Textures[key] != null) UnityEngine.Object.Destroy(Textures[key]); Textures.Remove(key); }
            // Clears the frame budget so a build can happen again straight away.
            buildFrame = -1;
        }

        /// <summary>
        /// Kind 1 gives 0.55, any other kind up to 3 gives 0.5, and higher kinds give 0.45.
        /// </summary>
        static float Amount(int kind) { return kind == 1 ? .55f : kind <= 3 ? .5f : .45f; }
    }

    // Fine, tiling brightness detail under the biome overlay's vertex colours.
    internal static class VisGroundDetail
    {
        /// <summary>
        /// Detail texture edge in pixels.
        /// </summary>
        const int Size = 64;
        /// <summary>
        /// World units covered by one repeat of the detail texture.
        /// </summary>
        const float Tile = 7f;
        static Texture2D texture;

        internal static void Attach(MeshFilter filter)
        {
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            Renderer renderer = filter != null ? filter.GetComponent<Renderer>() : null;
            // The mesh must be readable because its vertices are read back below.
            if (mesh == null || renderer == null || renderer.sharedMaterial == null || !mesh.isReadable) return;
            Vector3[] vertices = mesh.vertices;
            Vector2[] uv = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 world = filter.transform.TransformPoint(vertices[i]);
                // Planar mapping from world X and Z, so neighbouring meshes line up seamlessly; a
                // vertex at world x 14 gets u 2.
                uv[i] = new Vector2(world.x / Tile, world.z / Tile);
            }
            // Overwrites the UVs of the shared mesh, which every renderer using that mesh sees.
            mesh.uv = uv;
            // Sets the texture on the shared material, which applies to every renderer using it.
            renderer.sharedMaterial.mainTexture = Detail();
        }

        static Texture2D Detail()
        {
            if (texture != null) return texture;
            texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "Vis Ground Detail", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat };
            Color[] pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
            {
                // Per-pixel noise from the low byte of the hash, scaled to the range 0 to 1.
                float fine = (BiomeLayout.Hash(1709, x, y) & 255u) / 255f;
                // Coarse noise stays constant over 8 by 8 pixel blocks.
                float coarse = (BiomeLayout.Hash(1711, x / 8, y / 8) & 255u) / 255f;
                // The value stays between 0.84 and 1.0, so the detail only slightly darkens the
                // overlay colours.
                float value = .84f + .1f * fine + .06f * coarse;
                pixels[y * Size + x] = new Color(value, value, value, 1f);
            }
            texture.SetPixels(pixels);
            texture.Apply(true, false);
            // Built once and kept across scene loads; later calls return the cached texture.
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return texture;
        }
    }
}
