/*
 * Loads PNG images from the plugin's texture asset folder into persistent Texture2D objects, keyed
 * case-insensitively by file name, and swaps them into any loaded material whose main texture has
 * the same name. Initialize runs once when settings allow: it picks the first existing of three
 * folders, loads its top-level PNGs, then calls ApplyAll. GetLoadedTexture fetches a single
 * texture by name, loading it on demand from the same folders and holding back repeated misses for
 * 30 seconds of unscaled time. Both paths share Overrides, so a texture loaded on demand also
 * becomes a replacement candidate for later ApplyAll scans.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace MuckReforged
{
    internal static class TextureOverrideService
    {
        private static bool initialized;
        private static readonly Dictionary<string, Texture2D> Overrides = new Dictionary<string, Texture2D>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> Missing = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);

        internal static void Initialize()
        {
            // Returning here leaves initialized false, so every later call checks the probe
            // argument and settings again.
            if (WorldExpansionVisualAudit.Enabled &&
                System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-mr-biome-vanilla-probe") >= 0)
                return;
            // The flag is set only after the settings allow overrides, so while they are off each
            // call re-reads them.
            if (initialized || !Plugin.Settings.EnableTextureOverrides.Value || Plugin.Settings.PreserveVanillaArt.Value) return;
            initialized = true;
            string root = Path.Combine(
                Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? Paths.PluginPath,
                "MuckReplayableAssets",
                "Textures");
            // Fallback order: the assembly's own folder, then MuckReplayableAssets under the
            // plugin path, then MuckReforgedAssets.
            if (!Directory.Exists(root)) root = Path.Combine(Paths.PluginPath, "MuckReplayableAssets", "Textures");
            if (!Directory.Exists(root)) root = Path.Combine(Paths.PluginPath, "MuckReforgedAssets", "Textures");
            if (!Directory.Exists(root))
            {
                Plugin.Log.LogWarning("Texture override directory not found: " + root);
                return;
            }

            foreach (string path in Directory.GetFiles(root, "*.png", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var bytes = File.ReadAllBytes(path);
                    // The 2x2 size is a placeholder that LoadImage resizes. The name becomes the
                    // dictionary key that TryReplace matches against a material's current texture
                    // name.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(path) };
                    texture.filterMode = FilterMode.Trilinear;
                    texture.wrapMode = TextureWrapMode.Repeat;
                    texture.anisoLevel = 8;
                    // A false result means the bytes were not decoded, so the placeholder is
                    // destroyed and the file is skipped.
                    if (!ImageConversion.LoadImage(texture, bytes, false))
                    {
                        Object.Destroy(texture);
                        continue;
                    }
                    // Keeps the texture alive across scene loads so the cached entry stays valid.
                    Object.DontDestroyOnLoad(texture);
                    // If two files differ only in letter case, the later one overwrites the
                    // earlier entry because the key comparison ignores case.
                    Overrides[texture.name] = texture;
                    Plugin.Log.LogInfo($"Loaded enhanced texture {texture.name} ({texture.width}x{texture.height})");
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("Could not load texture " + path + ": " + ex.Message);
                }
            }
            ApplyAll();
        }

        internal static void ApplyAll()
        {
            if (Overrides.Count == 0) return;
            int replaced = 0;
            try
            {
                // FindObjectsOfTypeAll also returns materials that are loaded but not in the
                // active scene.
                var materials = Resources.FindObjectsOfTypeAll<Material>();
                for (int i = 0; i < materials.Length; i++)
                    if (TryReplace(materials[i])) replaced++;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Texture application scan skipped: " + ex.Message);
            }
            if (replaced > 0) Plugin.Log.LogInfo($"Applied {replaced} enhanced texture material bindings");
        }

        internal static Texture2D GetLoadedTexture(string name)
        {
            Initialize();
            if (string.IsNullOrEmpty(name)) return null;
            Texture2D texture;
            if (Overrides.TryGetValue(name, out texture)) return texture;
            float retryAt;
            // For example, a miss at time 10 stores 40. A call at 25 returns null at once, and a
            // call at 41 searches the folders again.
            if (Missing.TryGetValue(name, out retryAt) && Time.unscaledTime < retryAt) return null;
            // The retry time is set before the search, so a failed search keeps the 30-second
            // hold.
            Missing[name] = Time.unscaledTime + 30f;
            foreach (string root in AssetDirectories())
            {
                string path = Path.Combine(root, name + ".png");
                if (!File.Exists(path)) continue;
                try
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
                    loaded.filterMode = FilterMode.Trilinear;
                    // Clamp is used here, whereas Initialize uses Repeat for textures that are
                    // tiled on materials.
                    loaded.wrapMode = TextureWrapMode.Clamp;
                    loaded.anisoLevel = 8;
                    if (!ImageConversion.LoadImage(loaded, bytes, false))
                    {
                        Object.Destroy(loaded);
                        continue;
                    }
                    Object.DontDestroyOnLoad(loaded);
                    Overrides[name] = loaded;
                    // A successful load clears the hold so the name is served from Overrides from
                    // now on.
                    Missing.Remove(name);
                    return loaded;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("Could not load achievement texture " + path + ": " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Yields all three folders without checking that they exist. The caller tests each file,
        /// so the first folder with a decodable file wins.
        /// </summary>
        private static IEnumerable<string> AssetDirectories()
        {
            string assemblyFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? Paths.PluginPath;
            yield return Path.Combine(assemblyFolder, "MuckReplayableAssets", "Textures");
            yield return Path.Combine(Paths.PluginPath, "MuckReplayableAssets", "Textures");
            yield return Path.Combine(Paths.PluginPath, "MuckReforgedAssets", "Textures");
        }

        private static bool TryReplace(Material material)
        {
            if (Plugin.Settings.PreserveVanillaArt.Value) return false;
            if (material == null || !material.HasProperty("_MainTex")) return false;
            var current = material.GetTexture("_MainTex");
            Texture2D replacement;
            // The reference check skips materials that already use the replacement, so a second
            // ApplyAll pass reports zero new bindings.
            if (current == null || !Overrides.TryGetValue(current.name, out replacement) || current == replacement) return false;
            material.SetTexture("_MainTex", replacement);
            return true;
        }
    }
}
