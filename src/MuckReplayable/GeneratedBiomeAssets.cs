/*
 * Loads biome and mob textures from PNG files beside the plugin, caches one texture per key, and
 * substitutes a flat-colored texture when a file is missing or cannot be decoded. Material builds
 * a Standard-shader material around that texture, while Apply points an existing material at it.
 * Cached textures, fallbacks included, survive scene loads, so each key is normally read or warned
 * about once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MuckReforged;

internal static class GeneratedBiomeAssets
{
    private static readonly Dictionary<string, Texture2D> Textures = new(StringComparer.Ordinal);

    internal static Texture2D Texture(string key)
    {
        // Unity's null check also rejects cached textures that have since been destroyed, so those
        // are loaded again.
        if (Textures.TryGetValue(key, out var cached) && cached != null) return cached;
        // Keys starting with mob-, except mob-Swamp-Golem, use the traits-v1 file, four listed
        // mobs use traits-v2, and every other key uses native-v1. For example, ice resolves to
        // ice-native-v1.png.
        var suffix = key.StartsWith("mob-", StringComparison.Ordinal) &&
                     key != "mob-Swamp-Golem"
            ? "-traits-v1.png" : "-native-v1.png";
        if (key is "mob-Snow-Dave" or "mob-Snow-Caster" or "mob-Snow-Goblin" or "mob-Swamp-Goblin")
            suffix = "-traits-v2.png";
        var relative = Path.Combine("MuckReplayableAssets", "GeneratedBiomes",
                                    key + suffix);
        var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)
                                    ?? BepInEx.Paths.PluginPath, relative);
        // Looks beside the plugin assembly first, then under the BepInEx plugin folder.
        if (!File.Exists(path)) path = Path.Combine(BepInEx.Paths.PluginPath, relative);
        if (!File.Exists(path)) return Fallback(key, "missing " + path);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = "Imagegen Biome " + key,
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Repeat,
            anisoLevel = 4
        };
        bool loaded;
        // Read or decode exceptions are logged and treated the same as a failed decode.
        try { loaded = ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true); }
        catch (Exception ex)
        {
            loaded = false;
            Plugin.Log.LogWarning("Biome texture read failed: " + path + " (" + ex.Message + ")");
        }
        if (!loaded)
        {
            // The unused texture is destroyed before falling back, so a failed load leaves no
            // texture behind.
            Object.Destroy(texture);
            return Fallback(key, "invalid " + path);
        }
        Object.DontDestroyOnLoad(texture);
        Textures[key] = texture;
        return texture;
    }

    private static Texture2D Fallback(string key, string reason)
    {
        Plugin.Log.LogWarning("Generated biome texture unavailable (" + reason +
                              "); using flat fallback for " + key);
        var color = FallbackColor(key);
        // Builds a 4x4 single-color texture without mipmaps, and Apply below uploads it and marks
        // it no longer readable.
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false)
        {
            name = "Imagegen Biome Fallback " + key,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Repeat
        };
        var pixels = new Color[16];
        for (var i = 0; i < pixels.Length; i++) pixels[i] = color;
        texture.SetPixels(pixels);
        texture.Apply(false, true);
        Object.DontDestroyOnLoad(texture);
        Textures[key] = texture;
        return texture;
    }

    internal static Color FallbackColor(string key)
    {
        // A null key becomes empty and ends as the gray default. Exact ice, mud and lava are
        // checked first. Shore- keys use their own palette, in which volcano words are ignored.
        // Elsewhere snow beats swamp, and swamp beats volcano, so shore-swamp gives dark green and
        // boreal-ash gives pale blue.
        var lower = (key ?? "").ToLowerInvariant();
        if (lower == "ice") return new Color(.62f, .82f, .94f, .85f);
        if (lower == "mud") return new Color(.27f, .22f, .14f, 1f);
        if (lower == "lava") return new Color(1f, .36f, .07f, 1f);
        var snow = lower.Contains("snow") || lower.Contains("boreal") ||
                   lower.Contains("cryo") || lower.Contains("rime");
        var swamp = lower.Contains("swamp") || lower.Contains("bog") ||
                    lower.Contains("venom") || lower.Contains("verdant");
        var volcano = lower.Contains("volcano") || lower.Contains("ash") ||
                      lower.Contains("cinder") || lower.Contains("pyro");
        if (lower.StartsWith("shore-", StringComparison.Ordinal))
            return snow ? new Color(.86f, .91f, .96f, 1f)
                 : swamp ? new Color(.31f, .36f, .21f, 1f)
                 : new Color(.24f, .20f, .20f, 1f);
        return snow ? new Color(.70f, .84f, .95f, 1f)
             : swamp ? new Color(.36f, .47f, .25f, 1f)
             : volcano ? new Color(.42f, .24f, .18f, 1f)
             : new Color(.6f, .6f, .6f, 1f);
    }

    internal static Material Material(string key, bool emission = false)
    {
        var material = new Material(Shader.Find("Standard"))
        {
            name = "Imagegen Biome " + key,
            mainTexture = Texture(key),
            color = Color.white
        };
        // Only the ice key gets a noticeable gloss.
        material.SetFloat("_Glossiness", key == "ice" ? .25f : .04f);
        if (emission)
        {
            // Emission reuses the main texture at 0.18 white, so emissive surfaces glow in their
            // own colors.
            material.EnableKeyword("_EMISSION");
            material.SetTexture("_EmissionMap", material.mainTexture);
            material.SetColor("_EmissionColor", Color.white * .18f);
        }
        BiomeVisuals.Own(material);
        return material;
    }

    internal static void Apply(Material material, string key)
    {
        material.mainTexture = Texture(key);
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        // A white tint leaves the texture's colors unchanged, and the scale and offset reset above
        // map it once per UV unit.
        if (material.HasProperty("_Color")) material.color = Color.white;
    }
}
