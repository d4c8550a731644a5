/*
 * Loads hand-made models from binary .mrmd files in a folder beside the plugin assembly and turns
 * them into Unity meshes and materials. Get looks each name up in the cache, otherwise reads and
 * parses the file with Read, and remembers any name that failed so it is never retried. Attach
 * calls Get and hangs the result under a parent transform as a new child with a mesh renderer. A
 * null result from either method means the caller keeps its procedural geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace MuckReforged
{
    /// <summary>
    /// Loading-time .mrmd asset loader. Models are read from the plugin's
    /// asset folder and cached; a missing or invalid file keeps the
    /// procedural look.
    /// </summary>
    internal static class VisModelLibrary
    {
        internal sealed class Model
        {
            internal Mesh Mesh;
            internal Material[] Materials;
        }

        /// <summary>
        /// Keys compare without regard to case, so "Rock" and "rock" share one entry in both sets.
        /// </summary>
        static readonly Dictionary<string, Model> Cache = new Dictionary<string, Model>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static bool Enabled
        {
            // With no settings object loaded yet, hand-made models count as on.
            get { return Plugin.Settings == null || Plugin.Settings.HandmadeModels.Value; }
        }

        internal static Model Get(string name)
        {
            // A name that failed once stays in Missing for the rest of the session and returns
            // null without touching the disk again.
            if (!Enabled || string.IsNullOrEmpty(name) || Missing.Contains(name))
                return null;
            Model cached;
            // The Mesh check uses Unity's null comparison, so a cached entry whose mesh has been
            // destroyed is reloaded from disk.
            if (Cache.TryGetValue(name, out cached) && cached.Mesh != null)
                return cached;
            try
            {
                string assemblyDirectory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;
                string path = Path.Combine(assemblyDirectory, "MuckReplayableAssets", "Visuals", "Models", name + ".mrmd");
                if (!File.Exists(path))
                    throw new FileNotFoundException("Model file not found", path);
                Model model = Read(File.ReadAllBytes(path), name);
                Cache[name] = model;
                return model;
            }
            catch (Exception ex)
            {
                Missing.Add(name);
                Plugin.Log.LogWarning("Hand-made model '" + name + "' unavailable; keeping the procedural look. " + ex.Message);
                return null;
            }
        }

        internal static MeshRenderer Attach(
            Transform parent,
            string name,
            string childName,
            Vector3 localPosition = default(Vector3),
            float yaw = 0f,
            float scale = 1f)
        {
            Model model = Get(name);
            if (model == null || parent == null)
                return null;
            GameObject child = new GameObject(childName);
            child.layer = parent.gameObject.layer;
            // Passing false keeps the child's world position from being preserved, so the local
            // position, rotation and scale set next are relative to the parent.
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            // Yaw turns the model about the vertical axis only.
            child.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            child.transform.localScale = Vector3.one * scale;
            MeshFilter filter = child.AddComponent<MeshFilter>();
            // The shared mesh and materials come from the cache, so every attached copy uses the
            // same assets rather than its own instance.
            filter.sharedMesh = model.Mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = model.Materials;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return renderer;
        }

        static Model Read(byte[] data, string name)
        {
            // The file layout is a "MRMD" tag, a version, a material count, then one section per
            // material holding a name, an RGB colour, vertices, normals and triangle indices;
            // BinaryReader reads all numbers little-endian.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "MRMD")
                    throw new InvalidDataException("Not an MRMD file");
                int version = reader.ReadInt32();
                if (version != 1)
                    throw new InvalidDataException("Unsupported MRMD version");
                int materialCount = reader.ReadInt32();
                // Each section becomes one submesh, so the count of 1 to 32 is also the submesh
                // count.
                if (materialCount < 1 || materialCount > 32)
                    throw new InvalidDataException("Bad material count");

                List<Vector3> vertices = new List<Vector3>();
                List<Vector3> normals = new List<Vector3>();
                List<int[]> submeshes = new List<int[]>();
                Material[] materials = new Material[materialCount];
                Shader standard = Shader.Find("Standard");
                for (int section = 0; section < materialCount; section++)
                {
                    int nameLength = reader.ReadInt32();
                    string materialName = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                    // Alpha is fixed at 1, so only three floats are stored per colour.
                    Color color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 1f);
                    int vertexCount = reader.ReadInt32();
                    if (vertexCount < 0 || vertexCount > 200000)
                        throw new InvalidDataException("Bad vertex count");
                    // All sections append to one shared vertex list, so each section's indices are
                    // shifted by the number of vertices already read.
                    int vertexOffset = vertices.Count;
                    for (int i = 0; i < vertexCount; i++)
                        vertices.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                    for (int i = 0; i < vertexCount; i++)
                        normals.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                    int indexCount = reader.ReadInt32();
                    if (indexCount < 0 || indexCount % 3 != 0 || indexCount > 600000)
                        throw new InvalidDataException("Bad index count");
                    int[] indices = new int[indexCount];
                    for (int i = 0; i < indexCount; i++)
                    {
                        int local = reader.ReadInt32();
                        // Indices are checked against the section's own vertex count; for example,
                        // if section 0 held 4 vertices, local index 2 in section 1 is stored as 6.
                        if (local < 0 || local >= vertexCount)
                            throw new InvalidDataException("Index out of range");
                        indices[i] = vertexOffset + local;
                    }
                    submeshes.Add(indices);

                    Material material = new Material(standard);
                    material.name = "Handmade " + materialName;
                    material.color = color;
                    // Low gloss and no metal give a matte look; the property checks skip shaders
                    // that lack these fields.
                    if (material.HasProperty("_Glossiness"))
                        material.SetFloat("_Glossiness", 0.06f);
                    if (material.HasProperty("_Metallic"))
                        material.SetFloat("_Metallic", 0f);
                    // Materials named with a "Glow" prefix emit their own colour brightened by
                    // 1.4.
                    if (materialName.StartsWith("Glow", StringComparison.OrdinalIgnoreCase) &&
                        material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", color * 1.4f);
                        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                    }
                    // Materials and mesh are kept across scene loads because the cache hands them
                    // out for the rest of the session.
                    UnityEngine.Object.DontDestroyOnLoad(material);
                    materials[section] = material;
                }

                Mesh mesh = new Mesh();
                mesh.name = "Handmade " + name;
                // Unity's default 16-bit index buffer can address only 65536 vertices, so larger
                // combined meshes switch to 32-bit indices.
                if (vertices.Count > 65535)
                    mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.subMeshCount = submeshes.Count;
                for (int i = 0; i < submeshes.Count; i++)
                    mesh.SetTriangles(submeshes[i], i);
                // Bounds are recomputed from the final vertex set so culling matches the loaded
                // geometry.
                mesh.RecalculateBounds();
                UnityEngine.Object.DontDestroyOnLoad(mesh);

                return new Model { Mesh = mesh, Materials = materials };
            }
        }
    }
}
