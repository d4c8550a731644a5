/*
 * Picks the number of terrain samples per map axis and keeps map generation, terrain meshes and
 * chunk lookup in step with it, using Harmony patches on the game's classes. ApplyPendingMapSize
 * runs before GameManager.Awake, after SteamLobby.FindSeed and before MapGenerator.GenerateMap, so
 * the size is fixed before the terrain is built. Before generation, the size is checked against
 * 2..2049 and a falloff map of a different size is dropped. The game's terrain mesh builder is
 * replaced by BuildTerrain, which widens its sample stride so the vertex count stays within
 * 262144. Chunk setup rounds the chunk count to a square grid, and chunk lookup clamps coordinates
 * to the edge chunks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class BiggerMapCompatibility
    {
        internal const string PluginGuid = "modauthor.biggermap";
        internal const int MaximumMapSamples = 2049;
        internal const int MaximumTerrainVertices = 262144;

        /// <summary>
        /// True when a plugin with this GUID is in the BepInEx chainloader's plugin table.
        /// </summary>
        internal static bool IsLoaded => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        /// <summary>
        /// Only the offline player, a player with no lobby (Id 0) or the lobby owner writes
        /// mapChunkSize; other lobby members keep their current value. CaptureEffectiveSize runs
        /// last, so it records the final value.
        /// </summary>
        internal static void ApplyPendingMapSize()
        {
            WorldGenerationRuntime.ApplyMapSize();
            int savedSize = RunSaveService.Pending?.MapSize ?? 0;
            // A pending saved run uses its own settings, or Legacy settings if it has none;
            // otherwise the runtime's pending settings apply.
            var generation = RunSaveService.Pending == null
                ? WorldGenerationRuntime.Pending
                : RunSaveService.Pending.Generation ?? WorldGenerationSettings.Legacy();
            if (SteamManager.Instance == null || SteamManager.Instance.currentLobby.Id.Value == 0 ||
                SteamManager.Instance.currentLobby.Owner.Id.Value == SteamManager.Instance.PlayerSteamId.Value)
                MapGenerator.mapChunkSize = ResolveMapSize(
                    savedSize, IsLoaded, MapGenerator.mapChunkSize, generation);
            WorldGenerationRuntime.CaptureEffectiveSize();
        }

        /// <summary>
        /// The first match wins: a saved size of at least 2, then the other plugin's current size,
        /// then 241 for missing or version-0 settings, else a size derived from the area percent.
        /// Example: saved 0, plugin absent, version 0 gives 241.
        /// </summary>
        internal static int ResolveMapSize(
            int savedSize, bool externalLoaded, int externalSize, WorldGenerationSettings settings)
        {
            if (savedSize >= 2) return savedSize;
            if (externalLoaded) return externalSize;
            if (settings == null || settings.GeneratorVersion < 1) return 241;
            return WorldGenerationRuntime.SamplesForArea(settings.AreaPercent);
        }

        /// <summary>
        /// Nulls the array when either dimension differs from mapChunkSize; a null or matching
        /// array is left unchanged.
        /// </summary>
        internal static void InvalidateMismatchedFalloff(ref float[,] falloff)
        {
            if (falloff != null && (falloff.GetLength(0) != MapGenerator.mapChunkSize ||
                falloff.GetLength(1) != MapGenerator.mapChunkSize)) falloff = null;
        }

        internal static void ValidateGenerationDimensions(int samples)
        {
            if (samples < 2 || samples > MaximumMapSamples)
                throw new InvalidOperationException(
                    "World generation requires 2.." + MaximumMapSamples +
                    " terrain samples per axis; requested " + samples + ".");
        }

        /// <summary>
        /// Vertices are centred on the origin in x and z, with sample row 0 placed at +z; each
        /// height goes through the curve, then the multiplier.
        /// </summary>
        internal static MeshData BuildTerrain(
            float[,] heights, float multiplier, AnimationCurve curve, int lod)
        {
            if (heights == null) throw new ArgumentNullException("heights");
            if (curve == null) throw new ArgumentNullException("curve");
            int width = heights.GetLength(0), height = heights.GetLength(1);
            if (width < 2 || height < 2) throw new ArgumentException("Terrain requires at least two samples per axis.");
            int increment = TerrainStride(width, height, lod);
            // Counts the first and last samples plus every stride step between them. Example:
            // width 241 with stride 4 gives 239/4+2 = 61 columns, and the last one lands on sample
            // 240.
            int vertexWidth = ((width - 2) / increment) + 2;
            int vertexHeight = ((height - 2) / increment) + 2;
            // Checked arithmetic throws OverflowException before MeshData is allocated if the
            // vertex or triangle-index counts would overflow int.
            checked { int unused = vertexWidth * vertexHeight; _ = unused; }
            checked { int unusedTris = (vertexWidth - 1) * (vertexHeight - 1) * 6; _ = unusedTris; }
            var mesh = new MeshData(vertexWidth, vertexHeight);
            for (int y = 0; y < vertexHeight; y++)
            {
                // Clamps the last row or column onto the edge sample when the stride does not
                // divide evenly. Example: width 242, stride 4 gives x = 61, so 244 is clamped to
                // 241.
                int sampleY = Math.Min(y * increment, height - 1);
                for (int x = 0; x < vertexWidth; x++)
                {
                    int sampleX = Math.Min(x * increment, width - 1);
                    int index = (y * vertexWidth) + x;
                    mesh.vertices[index] = new Vector3(
                        sampleX - ((width - 1) * 0.5f),
                        curve.Evaluate(heights[sampleX, sampleY]) * multiplier,
                        ((height - 1) * 0.5f) - sampleY);
                    // UVs divide by width rather than width - 1, so they stay below 1.
                    mesh.uvs[index] = new Vector2((float)sampleX / width, (float)sampleY / height);
                    // Two triangles per quad; the last row and column are skipped because their
                    // quads would reach past the grid.
                    if (x != vertexWidth - 1 && y != vertexHeight - 1)
                    {
                        mesh.AddTriangle(index, index + vertexWidth + 1, index + vertexWidth);
                        mesh.AddTriangle(index + vertexWidth + 1, index, index + 1);
                    }
                }
            }
            return mesh;
        }

        /// <summary>
        /// A lod of 0 or less gives stride 1; otherwise the lod is capped at 6 and doubled. The
        /// stride then doubles until the vertex count fits, with the product computed as long.
        /// Example: 2049 squared at lod 2 gives 513² = 263169, too many, so the stride becomes 8
        /// with 257² = 66049.
        /// </summary>
        internal static int TerrainStride(int width, int height, int lod)
        {
            if (width < 2 || height < 2)
                throw new ArgumentException("Terrain requires at least two samples per axis.");
            int increment = lod <= 0 ? 1 : Math.Min(lod, 6) * 2;
            while ((long)((width - 2) / increment + 2) *
                (long)((height - 2) / increment + 2) > MaximumTerrainVertices)
                increment = checked(increment * 2);
            return increment;
        }
    }

    [HarmonyPatch(typeof(SteamLobby), "FindSeed")]
    internal static class BiggerMapSavedLobbySize
    {
        /// <summary>
        /// Runs after other FindSeed postfixes, then publishes the resolved size.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            BiggerMapCompatibility.ApplyPendingMapSize();
            WorldGenerationRuntime.PublishMapSize();
        }
    }

    [HarmonyPatch(typeof(GameManager), "Awake")]
    internal static class BiggerMapEarlyGenerationSize
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix() => BiggerMapCompatibility.ApplyPendingMapSize();
    }

    [HarmonyPatch(typeof(MapGenerator), "GenerateMap")]
    internal static class BiggerMapSavedGenerationSize
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(ref float[,] ___falloffMap)
        {
            BiggerMapCompatibility.ApplyPendingMapSize();
            BiggerMapCompatibility.ValidateGenerationDimensions(MapGenerator.mapChunkSize);
            BiggerMapCompatibility.InvalidateMismatchedFalloff(ref ___falloffMap);
        }

        private static void Postfix() => WorldGenerationRuntime.CaptureEffectiveSize();
    }

    [HarmonyPatch(typeof(MeshGenerator), "GenerateTerrainMesh")]
    internal static class BiggerMapTerrainDimensions
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(
            float[,] heightMap, float heightMultiplier, AnimationCurve heightCurve,
            int levelOfDetail, ref MeshData __result)
        {
            // With the other plugin loaded and a map larger than 241, lod 2 is used whatever the
            // caller asked for.
            int effectiveLod = BiggerMapCompatibility.IsLoaded && MapGenerator.mapChunkSize > 241
                ? 2
                : levelOfDetail;
            __result = BiggerMapCompatibility.BuildTerrain(
                heightMap, heightMultiplier, heightCurve, effectiveLod);
            // Returning false stops the original mesh builder from running.
            return false;
        }
    }

    [HarmonyPatch]
    internal static class BiggerMapFalloffDimensions
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(MapGenerator), "GeneratePerlinNoiseMap", new[] { typeof(int) });
            yield return AccessTools.Method(typeof(MapGenerator), "GeneratePerlinNoiseMap", new[] { typeof(NoiseData), typeof(int), typeof(bool) });
        }

        private static void Prefix(ref float[,] ___falloffMap)
        {
            BiggerMapCompatibility.ValidateGenerationDimensions(MapGenerator.mapChunkSize);
            BiggerMapCompatibility.InvalidateMismatchedFalloff(ref ___falloffMap);
        }
    }

    [HarmonyPatch(typeof(DrawChunks), "Awake")]
    internal static class BiggerMapChunkDimensions
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(DrawChunks __instance)
        {
            // Rounds nChunks down to a perfect square, with a side of 1..mapChunkSize. Example: 10
            // gives side 3, so 9 chunks.
            int sideCount = Mathf.Clamp(
                Mathf.FloorToInt(Mathf.Sqrt(Math.Max(1, __instance.nChunks))),
                1, Math.Max(1, MapGenerator.mapChunkSize));
            __instance.nChunks = sideCount * sideCount;
        }
    }

    [HarmonyPatch(typeof(DrawChunks), "FindChunk")]
    internal static class BiggerMapChunkEdges
    {
        private static bool Prefix(int x, int y, int ___chunkLength, int ___chunkSize, ref int __result)
        {
            // Max(1) keeps a zero field from causing division by zero or an empty clamp range.
            int length = Math.Max(1, ___chunkLength), size = Math.Max(1, ___chunkSize);
            // Out-of-grid coordinates map to the nearest edge chunk. Example: length 4, size 60, x
            // 250 gives 4, which is clamped to 3.
            int cx = Mathf.Clamp(Mathf.FloorToInt((float)x / size), 0, length - 1);
            int cy = Mathf.Clamp(Mathf.FloorToInt((float)y / size), 0, length - 1);
            __result = cy * length + cx;
            return false;
        }
    }
}
