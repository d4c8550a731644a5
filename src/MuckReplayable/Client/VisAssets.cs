/*
 * Finds optional texture and mesh data in a MuckReplayableAssets folder and caches what it loads,
 * including failed lookups. Png loads and caches PNG textures. Geometry returns vertex and index
 * data for a Unity mesh. Readable meshes are copied directly; non-readable ones are matched
 * against entries in the VisMeshes.bin bundle, which is loaded lazily once. Every lookup that
 * fails yields null, so callers must fall back to something else. ResetWorld drops only the
 * per-mesh cache; textures and bundle entries stay loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// Runtime-only mesh/texture asset access.  A missing asset leaves the
    /// corresponding variant unavailable.  No file here is execution-critical.
    /// </summary>
    internal static class VisAssets
    {
        /// <summary>
        /// Holds a mesh's vertices, triangle indices and bounds. Readable meshes and bundle entries
        /// both draw Id from the same nextId counter, so ids never collide.
        /// </summary>
        internal sealed class MeshData
        {
            internal string Name;
            internal int VertexCount;
            internal Vector3 Center;
            internal Vector3 Extent;
            internal Vector3[] Vertices;
            internal int[] Indices;
            internal int Id;
            /// <summary>
            /// Mixes the name hash with the vertex count; for an empty name and 2 vertices this is
            /// 17 ^ 14698.
            /// </summary>
            internal int Seed { get { return StableHash(Name) ^ (VertexCount * 7349); } }
        }

        private static readonly Dictionary<string, Texture2D> Pngs = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> MissingPngs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by Unity instance id; null results are stored too, so a mesh that failed once is
        /// not retried until ResetWorld.
        /// </summary>
        private static readonly Dictionary<int, MeshData> Readable = new Dictionary<int, MeshData>();
        /// <summary>
        /// Null until the first Shipped call, then holds lists keyed by "name|vertexCount".
        /// </summary>
        private static Dictionary<string, List<MeshData>> shipped;
        private static int nextId = 1;

        internal static string Directory(string sub)
        {
            // Prefers a folder beside the plugin assembly, then one under the BepInEx plugin path;
            // returns null when neither exists.
            var local = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? Paths.PluginPath, "MuckReplayableAssets", sub);
            if (System.IO.Directory.Exists(local)) return local;
            var global = Path.Combine(Paths.PluginPath, "MuckReplayableAssets", sub);
            return System.IO.Directory.Exists(global) ? global : null;
        }

        internal static Texture2D Png(string name, bool repeat = true)
        {
            // The null check also catches textures Unity has already destroyed.
            if (Pngs.TryGetValue(name, out Texture2D texture) && texture != null) return texture;
            // The negative cache stops the disk and the log from being hit again for the same
            // missing name.
            if (MissingPngs.Contains(name)) return null;
            var dir = Directory("Visuals");
            var path = dir == null ? null : Path.Combine(dir, name + ".png");
            if (path == null || !File.Exists(path))
            {
                MissingPngs.Add(name);
                Plugin.Log.LogInfo("Optional visual texture not found: " + name);
                return null;
            }
            try
            {
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's real
                // dimensions.
                texture = new Texture2D(2, 2, TextureFormat.ARGB32, true) { name = "Vis " + name };
                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 4;
                texture.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                // The true argument marks the texture non-readable after upload, freeing its
                // CPU-side copy.
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true))
                {
                    UnityEngine.Object.Destroy(texture);
                    MissingPngs.Add(name);
                    return null;
                }
                // Keeps the cached texture alive across scene loads, matching the static cache's
                // lifetime.
                UnityEngine.Object.DontDestroyOnLoad(texture);
                Pngs[name] = texture;
                return texture;
            }
            catch (Exception e)
            {
                MissingPngs.Add(name);
                Plugin.Log.LogWarning("Visual texture load failed " + name + ": " + e.Message);
                return null;
            }
        }

        internal static MeshData Geometry(Mesh mesh)
        {
            if (mesh == null) return null;
            var id = mesh.GetInstanceID();
            if (Readable.TryGetValue(id, out MeshData cached)) return cached;
            MeshData result = null;
            try
            {
                if (mesh.isReadable)
                {
                    var raw = mesh.vertices; var indices = mesh.triangles;
                    // Empty, triangle-less meshes and meshes over 20000 vertices yield null, so
                    // they get no cap geometry.
                    if (raw.Length > 0 && indices.Length >= 3 && raw.Length <= 20000)
                        result = new MeshData { Name = mesh.name, VertexCount = raw.Length,
                            Center = mesh.bounds.center, Extent = mesh.bounds.extents,
                            Vertices = raw, Indices = indices, Id = nextId++ };
                }
                else result = Shipped(mesh);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Visual geometry unavailable for " + mesh.name + ": " + e.Message); }
            // Runs after the catch as well, so a mesh that throws is cached as null.
            Readable[id] = result;
            return result;
        }

        // Fallback for the game's non-readable prefab meshes: an optional
        // geometry bundle.  Corrupt entries only disable the mesh variant;
        // gameplay and server correctness cannot depend on it.
        private static MeshData Shipped(Mesh mesh)
        {
            // LoadShipped always assigns shipped before it can fail, so the file is read at most
            // once.
            if (shipped == null) LoadShipped();
            var key = mesh.name + "|" + mesh.vertexCount;
            if (!shipped.TryGetValue(key, out List<MeshData> candidates)) return null;
            // Only candidates with a combined error under 0.05 are accepted.
            var bounds = mesh.bounds; MeshData best = null; var bestError = 0.05f;
            foreach (var candidate in candidates)
            {
                // Sums the distances between extents and between centres. For an extent offset of
                // 0.01 and a centre offset of 0.02 the error is 0.03, which is accepted.
                var error = (candidate.Extent - bounds.extents).magnitude + (candidate.Center - bounds.center).magnitude;
                if (error < bestError) { bestError = error; best = candidate; }
            }
            return best;
        }

        private static void LoadShipped()
        {
            shipped = new Dictionary<string, List<MeshData>>(StringComparer.Ordinal);
            var dir = Directory("Visuals"); var path = dir == null ? null : Path.Combine(dir, "VisMeshes.bin");
            if (path == null || !File.Exists(path)) { Plugin.Log.LogInfo("Snow-cap mesh data not shipped; frost material fallback will be used."); return; }
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    // Layout: "VMSH", version 1, an entry count, then for each entry a
                    // length-prefixed UTF-8 name, the vertex count, centre and extent floats, a
                    // length-prefixed vertex list and a length-prefixed index list.
                    if (new string(reader.ReadChars(4)) != "VMSH" || reader.ReadInt32() != 1) throw new InvalidDataException("bad header");
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        var meshData = new MeshData { Id = nextId++ };
                        meshData.Name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                        meshData.VertexCount = reader.ReadInt32();
                        meshData.Center = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        meshData.Extent = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        meshData.Vertices = new Vector3[reader.ReadInt32()];
                        for (int v = 0; v < meshData.Vertices.Length; v++) meshData.Vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        meshData.Indices = new int[reader.ReadInt32()];
                        for (int t = 0; t < meshData.Indices.Length; t++) meshData.Indices[t] = reader.ReadInt32();
                        var key = meshData.Name + "|" + meshData.VertexCount;
                        if (!shipped.TryGetValue(key, out List<MeshData> list)) shipped[key] = list = new List<MeshData>();
                        list.Add(meshData);
                    }
                    Plugin.Log.LogInfo("Loaded " + count + " snow-cap source meshes.");
                }
            }
            catch (Exception e)
            {
                // Any read error discards every entry read so far, so the bundle is used whole or
                // not at all.
                shipped.Clear();
                Plugin.Log.LogWarning("Snow-cap mesh data unreadable (" + e.Message + "); frost fallback will be used.");
            }
        }

        internal static int StableHash(string text)
        {
            // Polynomial hash with wrapping arithmetic; null hashes like the empty string. For "A"
            // it gives 17*31+65 = 592.
            unchecked { int h = 17; foreach (var c in text ?? "") h = h * 31 + c; return h; }
        }

        /// <summary>
        /// Instance ids are only meaningful within one world, so the per-mesh cache is dropped
        /// between worlds.
        /// </summary>
        internal static void ResetWorld() { Readable.Clear(); }
    }
}
