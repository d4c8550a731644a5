/*
 * Scans the loaded scene and writes a text probe of its art. It groups every renderer material by
 * name, shader, main texture and colour, with a renderer count. It groups the resource objects
 * held by ResourceManager by name, with each group's drop item. It then adds the terrain sample
 * and vertex counts, the water height, the native grass colour and BiomeExpansion's own audit
 * line. The lines go both to biome-asset-probe.txt and to the shared report, followed by a summary
 * line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MuckReforged
{
    // Lists the native art a generated world actually loads (materials, textures, resource models), for biome art work.
    internal static class BiomeAssetResearchAudit
    {
        internal static void Run(string outputDir, StringBuilder report)
        {
            List<string> lines = new List<string> { "NATIVE BIOME ASSET PROBE: loaded renderers, materials and resource models of the generated world." };
            Dictionary<string, int> materials = new Dictionary<string, int>();
            foreach (Renderer renderer in Object.FindObjectsOfType<Renderer>())
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    // The main texture is read only when the shader has _MainTex; otherwise the
                    // entry shows "none".
                    Texture texture = material.HasProperty("_MainTex") ? material.mainTexture : null;
                    string key = "MATERIAL: " + material.name + "; shader=" + (material.shader != null ? material.shader.name : "none")
                        + "; texture=" + (texture != null ? texture.name : "none") + "; color=" + (material.HasProperty("_Color") ? material.color.ToString() : "none");
                    // TryGetValue leaves count at 0 for a new key, so a first sighting stores 1.
                    // Identical materials on different renderers add to the same entry.
                    materials.TryGetValue(key, out int count);
                    materials[key] = count + 1;
                }
            // Most-used materials come first, and ties are sorted by ordinal key, so the output
            // order is stable between runs.
            lines.AddRange(materials.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, System.StringComparer.Ordinal).Select(pair => pair.Key + "; renderers=" + pair.Value));
            if (ResourceManager.Instance?.list != null)
                lines.AddRange(ResourceManager.Instance.list.Values.Where(value => value != null)
                    .GroupBy(value => value.name.Replace("(Clone)", string.Empty).Trim())
                    .OrderByDescending(group => group.Count()).ThenBy(group => group.Key, System.StringComparer.Ordinal)
                    .Select(group => "RESOURCE: " + group.Key + "; count=" + group.Count()
                        + "; drop=" + (group.First().GetComponentInChildren<HitableResource>(true)?.dropItem?.name ?? "none")));
            MeshCollider terrain = Object.FindObjectOfType<MapDisplay>()?.meshCollider;
            // Vertices read 0 when there is no MapDisplay or mesh. The water height is formatted
            // to two decimals with the invariant culture, so the report does not vary with locale.
            lines.Add("TERRAIN: samples=" + MapGenerator.mapChunkSize + "; vertices=" + (terrain != null && terrain.sharedMesh != null ? terrain.sharedMesh.vertexCount : 0)
                + "; water=" + (World.Instance?.water != null ? World.Instance.water.position.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "none")
                + "; nativeGrass=" + BiomeVisuals.NativeGrassColor());
            lines.Add(BiomeExpansion.Audit());
            File.WriteAllLines(Path.Combine(outputDir, "biome-asset-probe.txt"), lines);
            foreach (string line in lines) report.AppendLine(line);
            // materials.Count is the number of distinct material entries, not the number of
            // renderers.
            report.AppendLine("NATIVE BIOME ASSET PROBE: materials=" + materials.Count + "; written=biome-asset-probe.txt");
        }
    }
}
