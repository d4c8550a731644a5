/*
 * Holds the host's world modifier choices and scales native world population, using Harmony
 * patches on game methods. Modifier settings are staged in Pending, written to the lobby as an
 * integer mask, and copied into Active by a GameManager.Awake prefix; the villager and hunger
 * patches read only Active. WorldPopulationBudget turns generation settings and map size into
 * multipliers and caps. When generation is expanded, the forest, structure and enemy-zone patches
 * use it, and a First-priority prefix records each native count before a Last-priority prefix
 * rescales it. WorldSpawnSafety.Audit later moves structures to flatter, spaced spots and moves
 * resources out of their footprints.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Steamworks.Data;
using UnityEngine;

namespace MuckReforged;

/// <summary>
/// Pending is staged from the lobby or the UI, and Active is what gameplay patches read during a
/// match.
/// </summary>
internal static class WorldModifierState
{
    /// <summary>
    /// Lobby data key whose value is WorldModifierSettings.ToMask() written as a decimal integer
    /// string.
    /// </summary>
    internal const string LobbyKey = "MRModifiers";

    /// <summary>
    /// Both properties hold clones, so a caller that changes the object it passed in cannot change
    /// the stored state.
    /// </summary>
    internal static WorldModifierSettings Active { get; private set; } = new();
    internal static WorldModifierSettings Pending { get; private set; } = new();

    /// <summary>
    /// A null argument becomes default settings, so Pending is never null.
    /// </summary>
    internal static void SetPending(WorldModifierSettings settings)
        => Pending = (settings ?? new WorldModifierSettings()).Clone();

    /// <summary>
    /// Called by the GameManager.Awake prefix, so Active stays fixed for the match unless ApplyNow
    /// or RefreshActiveFromLobby replaces it.
    /// </summary>
    internal static void ActivatePending()
    {
        Active = Pending.Clone();
        Plugin.Log.LogInfo($"World modifiers active: {Active.ToMask()}");
    }

    /// <summary>
    /// Updates Pending and Active together, so the change takes effect at once rather than waiting
    /// for the next Awake.
    /// </summary>
    internal static void ApplyNow(WorldModifierSettings settings)
    {
        SetPending(settings);
        Active = Pending.Clone();
    }

    internal static void SetLobbyData(Lobby lobby)
    {
        // An id of 0 means there is no lobby, so the mask write is skipped, but
        // WorldGenerationRuntime.Publish is still called.
        if (lobby.Id.Value != 0) lobby.SetData(LobbyKey, Pending.ToMask().ToString());
        WorldGenerationRuntime.Publish(lobby);
    }

    internal static void ReadLobbyData(Lobby lobby)
    {
        // A missing or non-numeric value falls back to mask 0.
        if (!int.TryParse(lobby.GetData(LobbyKey), out int mask)) mask = 0;
        SetPending(WorldModifierSettings.FromMask(mask));
    }

    internal static void RefreshActiveFromLobby(Lobby lobby)
    {
        // Returns without notifying when there is no lobby, when the data does not parse, or when
        // the mask already equals Active, so the message appears only on a real change.
        if (lobby.Id.Value == 0 || !int.TryParse(lobby.GetData(LobbyKey), out int mask) || mask == Active.ToMask())
            return;

        ApplyNow(WorldModifierSettings.FromMask(mask));
        ReforgedRuntime.Instance?.Notify(LocalizationService.Ui("ui_host_modifiers_updated"), 4f);
    }
}

/// <summary>
/// Priority.First runs this prefix ahead of lower-priority Awake prefixes, so they already see the
/// activated modifiers.
/// </summary>
[HarmonyPatch(typeof(GameManager), nameof(GameManager.Awake))]
[HarmonyPriority(Priority.First)]
internal static class ActivateWorldModifiersPatch
{
    private static void Prefix()
    {
        // Outside a lobby, whatever was last staged through SetPending or ApplyNow is activated
        // unchanged.
        if (SteamManager.Instance != null && SteamManager.Instance.currentLobby.Id.Value != 0)
            WorldModifierState.ReadLobbyData(SteamManager.Instance.currentLobby);
        WorldModifierState.ActivatePending();
    }
}

[HarmonyPatch(typeof(WoodmanBehaviour), nameof(WoodmanBehaviour.MakeAggressive))]
internal static class FriendlyVillagerPatch
{
    /// <summary>
    /// Returning false makes Harmony skip MakeAggressive entirely while FriendlyVillagers is on.
    /// </summary>
    private static bool Prefix() => !WorldModifierState.Active.FriendlyVillagers;
}

/// <summary>
/// Records hunger before the call and restores it afterwards, so with NoHunger the call can raise
/// hunger but never lower it. For example, 80 falling to 79.5 is put back to 80, while a rise to 85
/// is kept.
/// </summary>
[HarmonyPatch(typeof(PlayerStatus), nameof(PlayerStatus.Hunger))]
[HarmonyPriority(Priority.Last)]
internal static class NoHungerWorldModifierPatch
{
    /// <summary>
    /// A null instance stores 0, and the postfix then does nothing for it.
    /// </summary>
    private static void Prefix(PlayerStatus __instance, out float __state) =>
        __state = __instance != null ? __instance.hunger : 0f;

    private static void Postfix(PlayerStatus __instance, float __state)
    {
        if (__instance != null && WorldModifierState.Active.NoHunger)
            __instance.hunger = Mathf.Max(__instance.hunger, __state);
    }
}

/// <summary>
/// Converts generation settings and map area into multipliers and counts. Area is measured in
/// 240×240-sample chunks.
/// </summary>
internal sealed class WorldPopulationBudget
{
    internal const int MaximumLandmarks = 18;
    internal const int MaximumCaves = 6;
    internal const int MaximumResourcesPerGenerator = 16_000;
    internal const int MaximumStructuresPerSpawner = 512;
    internal const int MaximumEnemyZones = 384;
    /// <summary>
    /// Upper bound on grid cells examined by one GenerateResources call, summed over all of its
    /// passes.
    /// </summary>
    internal const int MaximumResourceCellVisits = 524_288;

    /// <summary>
    /// Percent settings divided by 100, or 1 when GeneratorVersion is below 1.
    /// </summary>
    private readonly double landmarkDensity;
    private readonly double enemyDensity;

    internal double EffectiveArea { get; }
    internal double NativeResourceDensity { get; }
    internal double NativeStructureMultiplier { get; }
    internal double NativeEnemyZoneMultiplier { get; }
    internal double EventMultiplier { get; }
    internal int LandmarksPerType { get; }
    internal int CaveRooms { get; }
    internal int ResourcesPerCave { get; }
    internal int EnemiesPerCave { get; }

    /// <summary>
    /// When GeneratorVersion is below 1, every multiplier is 1 and the landmark, cave and
    /// enemy-per-cave counts are 0, which leaves native behaviour alone.
    /// </summary>
    private WorldPopulationBudget(WorldGenerationSettings settings, double area)
    {
        EffectiveArea = area;
        bool expanded = settings.GeneratorVersion >= 1;
        landmarkDensity = expanded ? settings.LandmarkDensity / 100.0 : 1;
        enemyDensity = expanded ? settings.EnemyDensity / 100.0 : 1;
        // Caps area at 4, so native structures and enemy zones scale by at most four times the
        // area.
        double cappedArea = expanded ? Math.Min(area, 4) : 1;

        // For areas above 4, the per-cell resource chance shrinks by 4/area. For example,
        // ResourceDensity 100 on area 9 gives 4/9 ≈ 0.444, while any area of 4 or less keeps the
        // full density.
        NativeResourceDensity = (expanded ? settings.ResourceDensity / 100.0 : 1) * Math.Min(1, 4 / area);
        NativeStructureMultiplier = cappedArea * landmarkDensity;
        NativeEnemyZoneMultiplier = cappedArea * enemyDensity;
        EventMultiplier = expanded ? settings.EventFrequency / 100.0 : 1;

        // Example: cappedArea 2.25 with landmark density 1.5 gives 3.375, which rounds to 3. The
        // result is clamped to 1..3 per type.
        LandmarksPerType = expanded
            ? Math.Max(1, Math.Min(3, (int)Math.Round(cappedArea * landmarkDensity,
                MidpointRounding.AwayFromZero)))
            : 0;
        CaveRooms = expanded ? 5 : 0;
        // Example: ResourceDensity 150 gives 12 × 1.5 = 18. Results are clamped to 6..24 per cave.
        ResourcesPerCave = expanded ? Math.Max(6, Math.Min(24, (int)Math.Round(
            12 * settings.ResourceDensity / 100.0))) : 0;
        // Example: enemy density 0.25 gives 1, which the clamp raises to 2.
        EnemiesPerCave = expanded ? Math.Max(2, Math.Min(8, (int)Math.Round(4 * enemyDensity)))
            : 0;
    }

    internal static WorldPopulationBudget Create(
        WorldGenerationSettings settings,
        double effectiveArea)
    {
        // A positive finite area is required because the constructor divides 4 by it.
        if (double.IsNaN(effectiveArea) || double.IsInfinity(effectiveArea) || effectiveArea <= 0)
            throw new ArgumentOutOfRangeException(nameof(effectiveArea));
        // Null settings fall back to Legacy(), and the settings always pass through Normalized()
        // before use.
        return new((settings ?? WorldGenerationSettings.Legacy()).Normalized(), effectiveArea);
    }

    internal static WorldPopulationBudget ForMap(WorldGenerationSettings settings, int samples)
    {
        if (samples < 2) throw new ArgumentOutOfRangeException(nameof(samples));
        // Area is (samples − 1)² / 240². So 241 samples give 1.0 and 481 give 4.0, and requiring
        // at least 2 samples keeps the area positive.
        return Create(settings, (samples - 1.0) * (samples - 1) / (240.0 * 240));
    }

    /// <summary>
    /// Recomputed on each access from the active generation settings and the current mapChunkSize.
    /// </summary>
    internal static WorldPopulationBudget Current =>
        ForMap(WorldGenerationRuntime.Active, MapGenerator.mapChunkSize);

    /// <summary>
    /// If the count was already changed after it was captured, it is treated as area-scaled and
    /// only landmark density is applied, so area is not counted twice.
    /// </summary>
    internal int StructureCount(int original, bool areaAlreadyApplied = false) =>
        Count(original, areaAlreadyApplied ? landmarkDensity : NativeStructureMultiplier,
            MaximumStructuresPerSpawner);

    internal int EnemyZoneCount(int original, bool areaAlreadyApplied = false) =>
        Count(original, areaAlreadyApplied ? enemyDensity : NativeEnemyZoneMultiplier,
            MaximumEnemyZones);

    /// <summary>
    /// Returns 0 for a non-positive original, maximum or multiplier, or a NaN multiplier. Otherwise
    /// it rounds and clamps to 1..maximum. For example, 5 × 0.05 rounds to 0 and is raised to 1,
    /// and 300 × 3 is capped at 512. The inner Min also caps an infinite product before rounding.
    /// </summary>
    internal static int Count(int original, double multiplier, int maximum)
    {
        if (original <= 0 || maximum <= 0) return 0;
        if (double.IsNaN(multiplier) || multiplier <= 0) return 0;
        return (int)Math.Min(maximum, Math.Max(1, Math.Round(
            Math.Min(maximum, original * multiplier), MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// Doubles the stride until the ceiling-divided grid has at most 174,762 cells. For example,
    /// 241×241 is 58,081 cells, so the stride stays 1. A 1000×1000 grid needs stride 4, giving
    /// 250×250 = 62,500 cells.
    /// </summary>
    internal static int ResourceStride(int width, int height)
    {
        if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(nameof(width));

        // Preserve the native 1:1 grid through ordinary 240x240 chunks. Only extra-large chunks
        // coarsen, and divide both axes by the same value to retain their aspect ratio.
        int stride = 1;
        while (((long)width + stride - 1) / stride * (((long)height + stride - 1) / stride) >
            174_762L)
        {
            // checked makes an int overflow throw instead of wrapping.
            stride = checked(stride * 2);
        }
        return stride;
    }
}

internal static class WorldPopulationRuntime
{
    /// <summary>
    /// Maps each generator component to the count seen by the First-priority prefix. A
    /// ConditionalWeakTable does not keep its keys alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Component, NativeCount> OriginalCounts = new();
    /// <summary>
    /// Delegates to private ResourceGenerator members, bound once through reflection when the type
    /// is initialised.
    /// </summary>
    private static readonly Func<ResourceGenerator, Vector3, GameObject> SpawnTree =
        (Func<ResourceGenerator, Vector3, GameObject>)Delegate.CreateDelegate(
            typeof(Func<ResourceGenerator, Vector3, GameObject>),
            AccessTools.Method(typeof(ResourceGenerator), "SpawnTree"));
    private static readonly Action<ResourceGenerator, float> SetTopLeftX =
        (Action<ResourceGenerator, float>)Delegate.CreateDelegate(typeof(Action<ResourceGenerator, float>),
            typeof(ResourceGenerator).GetProperty("topLeftX")!.GetSetMethod(true)!);
    private static readonly Action<ResourceGenerator, float> SetTopLeftZ =
        (Action<ResourceGenerator, float>)Delegate.CreateDelegate(typeof(Action<ResourceGenerator, float>),
            typeof(ResourceGenerator).GetProperty("topLeftZ")!.GetSetMethod(true)!);

    /// <summary>
    /// A mutable reference box, because ConditionalWeakTable values must be reference types.
    /// </summary>
    private sealed class NativeCount
    {
        internal int Value;
    }

    internal static void CaptureCount(Component generator, int count)
    {
        // A repeated capture for the same component overwrites the earlier value.
        OriginalCounts.GetOrCreateValue(generator).Value = count;
    }

    /// <summary>
    /// False when nothing was captured. True only when the count now differs from the captured one,
    /// which means another prefix changed it between the two patches.
    /// </summary>
    internal static bool CountWasModified(Component generator, int count) =>
        OriginalCounts.TryGetValue(generator, out NativeCount original) && original.Value != count;

    /// <summary>
    /// Builds the type name plus a "/name#siblingIndex" segment for each transform from the
    /// component up to the root. A generator on "Trees" at index 2 under root "World" at index 0
    /// gives FullName + "/Trees#2/World#0", which depends only on the hierarchy.
    /// </summary>
    internal static string GeneratorKey(Component generator)
    {
        var path = new System.Text.StringBuilder();
        for (Transform current = generator.transform; current != null; current = current.parent)
            path.Append('/').Append(current.name).Append('#').Append(current.GetSiblingIndex());
        return generator.GetType().FullName + path;
    }

    internal static int StructureSeedOffset(StructureSpawner generator)
    {
        // Without expanded generation, this keeps the game's sequential offset. Otherwise the
        // offset comes from the seed and the hierarchy key, so it does not depend on the order in
        // which spawners start.
        if (!WorldGenerationRuntime.Expanded) return ResourceManager.GetNextGenOffset();
        int seed = GameManager.GetSeed();
        // Subtracting seed gives an offset such that seed plus the offset equals the salted value.
        return WorldGenerationRandom.Salt(
            seed, "native.structures.v1:" + GeneratorKey(generator), 0) - seed;
    }

    /// <summary>
    /// Replaces GenerateForest. It resizes the generator to the terrain, samples the grid with
    /// seeds derived from the generator's key, and hands the spawned objects to drawChunks.
    /// </summary>
    internal static void GenerateResources(ResourceGenerator generator, int originalStride,
        ref System.Collections.Generic.List<UnityEngine.GameObject>[] resources,
        ref ConsistentRandom decorationRandom, ref int totalResources)
    {
        WorldPopulationBudget budget = WorldPopulationBudget.Current;
        // Including forceSeedOffset gives two generators at the same path but with different
        // offsets separate streams.
        string key = GeneratorKey(generator) + ":" + generator.forceSeedOffset;
        int chunkSeed = WorldGenerationRandom.Salt(GameManager.GetSeed(),
            "native.resources.v1:" + key, 0);
        var random = new WorldGenerationRandom(chunkSeed);
        // Replaces the generator's own random field with a stream salted apart from the placement
        // stream.
        decorationRandom = new ConsistentRandom(WorldGenerationRandom.Salt(chunkSeed,
            "prefab-and-decoration", 0));

        float[,] height = generator.mapGenerator.heightMap;
        // When no terrain height map exists yet, one is generated from the game seed.
        if (height == null) height = generator.mapGenerator.GeneratePerlinNoiseMap(GameManager.GetSeed());
        float[,] noise = generator.mapGenerator.GeneratePerlinNoiseMap(
            generator.noiseData, WorldGenerationRandom.Salt(chunkSeed, "resource-noise", 0),
            generator.useFalloffMap);
        int w = height.GetLength(0), h = height.GetLength(1);
        // Both maps are indexed by the same x and z below, so their sizes must match.
        if (noise.GetLength(0) != w || noise.GetLength(1) != h)
            throw new InvalidOperationException("Resource noise and terrain dimensions differ.");

        generator.width = w;
        generator.height = h;
        // Centres the grid. For example, w = 241 gives topLeftX −120, which matches the point
        // formula further down.
        SetTopLeftX(generator, -(w - 1) * 0.5f);
        SetTopLeftZ(generator, (h - 1) * 0.5f);
        // At least one bucket is created, so the clamped chunk index below is always valid.
        resources = new System.Collections.Generic.List<UnityEngine.GameObject>[
            Math.Max(1, generator.drawChunks.nChunks)];
        for (int i = 0; i < resources.Length; i++) resources[i] = new();

        // Uses the larger of the game's density field and the size-based stride.
        int stride = Math.Max(Math.Max(1, originalStride),
            WorldPopulationBudget.ResourceStride(w, h));
        // The limit only ends the extra pass. The main passes stop only at the hard caps.
        int limit = WorldPopulationBudget.Count(generator.minSpawnAmount,
            budget.NativeResourceDensity, WorldPopulationBudget.MaximumResourcesPerGenerator);
        int placed = 0, examined = 0;
        // Density above 1 adds a second pass with chance density − 1. For example, 1.4 gives
        // chances 1 and 0.4, and then an extra top-up pass at min(1, density) runs only while
        // fewer than limit objects are placed.
        int passes = budget.NativeResourceDensity > 1 ? 2 : 1;
        var seen = new System.Collections.Generic.HashSet<long>();
        bool finished = false;

        for (int pass = 0; pass < passes + 1 && !finished; pass++)
        {
            bool extra = pass == passes;
            if (extra && placed >= limit) break;
            double probability = extra
                ? Math.Min(1, budget.NativeResourceDensity)
                : Math.Min(1, budget.NativeResourceDensity - pass);

            for (int z = 0; z < h && !finished; z += stride)
            {
                for (int x = 0; x < w; x += stride)
                {
                    if (++examined > WorldPopulationBudget.MaximumResourceCellVisits ||
                        placed >= WorldPopulationBudget.MaximumResourcesPerGenerator)
                    {
                        finished = true;
                        break;
                    }
                    // Gives each cell a slot per pass. Pass 0 and the extra pass share the even
                    // slot, so the extra pass never refills a cell that pass 0 used. For example,
                    // x=3 and z=2 on w=241 give 970 for pass 0 and the extra pass, and 971 for
                    // pass 1.
                    long stableOffset = ((long)z * w + x) * 2 + (extra ? 0 : pass);
                    // A cell already used in this slot is skipped before any random value is
                    // drawn.
                    if (seen.Contains(stableOffset) || random.NextDouble() >= probability) continue;

                    float y = height[x, z], n = noise[x, z];
                    if (y < generator.minSpawnHeight || y > generator.maxSpawnHeight) continue;
                    if (n < generator.spawnThreshold) continue;
                    // Rescales noise above the threshold to 0..1. For example, threshold 0.6 and n
                    // 0.8 give 0.5, and the cell then spawns only if the curve sample exceeds 0.5.
                    float scale = 1f - generator.spawnThreshold;
                    // A NaN n passes the threshold comparison, and a threshold of 1 or more would
                    // divide by zero or a negative, so both are skipped here.
                    if (scale <= 0f || float.IsNaN(n)) continue;
                    n = (n - generator.spawnThreshold) / scale;
                    if (generator.noiseDistribution.Evaluate((float)random.NextDouble()) <= 1f - n) continue;

                    // Jitter is clamped to 0..100 and added after worldScale, so it is in world
                    // units.
                    int offset = Math.Max(0, Math.Min(100, generator.randPos));
                    // Grid to world: x is centred and z is flipped so row 0 is at the top. For
                    // example, x=0 on w=241 gives −120 × worldScale. The ray starts at 100 ×
                    // worldScale.
                    Vector3 point = new Vector3(x - (w - 1) * 0.5f, 100f,
                        (h - 1) * 0.5f - z) * generator.worldScale;
                    point.x += (float)((random.NextDouble() * 2 - 1) * offset);
                    point.z += (float)((random.NextDouble() * 2 - 1) * offset);
                    RaycastHit hit;
                    // A cell whose ray misses is not marked as seen, so a later pass can still try
                    // it.
                    if (!Physics.Raycast(point, Vector3.down, out hit, 1200f)) continue;
                    point.y = hit.point.y;
                    int chunk = Mathf.Clamp(generator.drawChunks.FindChunk(x, z), 0,
                        resources.Length - 1);
                    resources[chunk].Add(SpawnTree(generator, point));
                    seen.Add(stableOffset);
                    // Only the extra pass stops at the limit.
                    if (++placed >= limit && extra)
                    {
                        finished = true;
                        break;
                    }
                }
            }
        }

        // The same total goes to the caller's field and to drawChunks.
        totalResources = placed;
        generator.drawChunks.InitChunks(resources);
        generator.drawChunks.totalTrees = placed;
    }
}

[HarmonyPatch(typeof(ResourceGenerator), nameof(ResourceGenerator.GenerateForest))]
internal static class ExpandedResourceBudgetPatch
{
    /// <summary>
    /// ___density is passed as the native sampling stride, and returning false skips the game's own
    /// GenerateForest.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(ResourceGenerator __instance, int ___density,
        ref System.Collections.Generic.List<UnityEngine.GameObject>[] ___resources,
        ref ConsistentRandom ___randomGen, ref int ___totalResources)
    {
        if (!WorldGenerationRuntime.Expanded) return true;
        WorldPopulationRuntime.GenerateResources(__instance, ___density, ref ___resources,
            ref ___randomGen, ref ___totalResources);
        return false;
    }
}

[HarmonyPatch(typeof(StructureSpawner), nameof(StructureSpawner.Start))]
internal static class ExpandedStructureOriginalCountPatch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(StructureSpawner __instance)
    {
        // Runs at First priority, so it records nShrines before other prefixes can change it.
        if (WorldGenerationRuntime.Expanded) WorldPopulationRuntime.CaptureCount(__instance, __instance.nShrines);
    }
}

[HarmonyPatch(typeof(StructureSpawner), nameof(StructureSpawner.Start))]
internal static class ExpandedStructureBudgetPatch
{
    /// <summary>
    /// Runs at Last priority. If nShrines changed since the capture, the value is treated as
    /// already area-scaled and only landmark density is applied.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(StructureSpawner __instance)
    {
        if (WorldGenerationRuntime.Expanded)
            __instance.nShrines = WorldPopulationBudget.Current.StructureCount(
                __instance.nShrines, WorldPopulationRuntime.CountWasModified(
                    __instance, __instance.nShrines));
    }

    /// <summary>
    /// Replaces each GetNextGenOffset call with StructureSeedOffset(this) by pushing argument 0
    /// first. The call's labels and exception blocks move to the new load, so branches to that
    /// point still run it.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var original = AccessTools.Method(typeof(ResourceManager), nameof(ResourceManager.GetNextGenOffset));
        var replacement = AccessTools.Method(typeof(WorldPopulationRuntime), nameof(WorldPopulationRuntime.StructureSeedOffset));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(original))
            {
                var argument = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                argument.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                argument.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                yield return argument;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(SpawnZoneGenerator<MobType>), nameof(SpawnZoneGenerator<MobType>.Start))]
internal static class ExpandedEnemyOriginalCountPatch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(SpawnZoneGenerator<MobType> __instance)
    {
        // Records nZones at First priority before other prefixes run.
        if (WorldGenerationRuntime.Expanded)
            WorldPopulationRuntime.CaptureCount(__instance, __instance.nZones);
    }
}

[HarmonyPatch(typeof(SpawnZoneGenerator<MobType>), nameof(SpawnZoneGenerator<MobType>.Start))]
internal static class ExpandedEnemyZoneBudgetPatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(SpawnZoneGenerator<MobType> __instance)
    {
        // Same rule as the structure patch: a count changed since the capture is scaled only by
        // enemy density.
        if (WorldGenerationRuntime.Expanded)
            __instance.nZones = WorldPopulationBudget.Current.EnemyZoneCount(
                __instance.nZones, WorldPopulationRuntime.CountWasModified(
                    __instance, __instance.nZones));
    }
}

/// <summary>
/// Moves generated structures to flat land away from each other, then moves resources that sit
/// inside a structure's expanded bounds.
/// </summary>
internal static class WorldSpawnSafety
{
    internal static void Audit()
    {
        if (ResourceManager.Instance?.list == null) return;
        MeshCollider terrain = TerrainColliderCache.Collider;
        if (terrain == null) return;

        var placed = new System.Collections.Generic.List<PlacedStructure>();
        int moved = 0, reroofed = 0, reattached = 0;
        // Ordering by key makes the processing order fixed, which decides which structure claims
        // space first.
        foreach (System.Collections.Generic.KeyValuePair<int, GameObject> entry in
            ResourceManager.Instance.list.OrderBy(value => value.Key))
        {
            GameObject root = entry.Value;
            if (root == null || StructureOrientationFixes.IsBoatFixture(root) || IsPlayerBuild(root) ||
                !LooksLikeStructure(root)) continue;

            StructureSpawnAttachmentFixes.AttachNearbyGeneratedContents(root);
            // Lets physics queries made afterwards see transforms changed by the attachment step.
            Physics.SyncTransforms();
            if (!TryBounds(root, out Bounds bounds)) continue;

            Vector3 before = root.transform.position;
            // The list key seeds the search angles, so each structure searches a different spiral.
            if (!TrySafeStructurePoint(terrain, before, bounds, placed, entry.Key, out Vector3 safe))
                safe = before;
            // Moves only when the new point is more than 0.1 units away.
            if ((safe - before).sqrMagnitude > 0.01f)
            {
                root.transform.position = safe;
                moved++;
            }

            Physics.SyncTransforms();
            reattached += StructureSpawnAttachmentFixes.ValidateAttachedContents(root);

            // Bounds are recomputed after the move, so later structures keep clear of the final
            // footprint.
            if (TryBounds(root, out bounds)) placed.Add(new PlacedStructure
            {
                Root = root,
                Bounds = bounds,
            });
        }

        int clearedResources = 0;
        foreach (HitableResource resource in Resources.FindObjectsOfTypeAll<HitableResource>())
        {
            // FindObjectsOfTypeAll also returns objects outside any scene, and scene.IsValid
            // filters those out. Resources in caves, boat fixtures, player builds, and resources
            // not overlapping another structure's bounds grown by 1.2 are left alone.
            if (resource == null || !resource.gameObject.scene.IsValid() ||
                CaveNetwork.IsInside(resource.transform.position) ||
                StructureOrientationFixes.IsBoatFixture(resource.gameObject) ||
                IsPlayerBuild(resource.gameObject) ||
                !TryBounds(resource.transform.root.gameObject, out Bounds bounds) ||
                !placed.Any(value => value.Root != resource.transform.root.gameObject &&
                    Expanded(value.Bounds, 1.2f).Intersects(bounds))) continue;
            if (TryRelocateResource(terrain, resource.transform.root.gameObject,
                    resource.GetId(), placed, out Vector3 relocated))
            {
                resource.transform.root.position = relocated;
                clearedResources++;
            }
        }

        Physics.SyncTransforms();
        Plugin.Log.LogInfo($"World spawn safety audit: {placed.Count} structures checked, " +
            $"{moved} slope/spacing corrections, {reroofed} tipped structures repaired, " +
            $"{reattached} detached contents re-anchored, " +
            $"{clearedResources} resources removed from structure footprints.");
    }

    private sealed class PlacedStructure
    {
        internal GameObject Root;
        internal Bounds Bounds;
    }

    /// <summary>
    /// A root counts as a player build when the id of its first child Hitable is a key in
    /// ResourceManager.builds.
    /// </summary>
    private static bool IsPlayerBuild(GameObject root)
    {
        Hitable hitable = root.GetComponentInChildren<Hitable>();
        return hitable != null && ResourceManager.Instance?.builds != null &&
            ResourceManager.Instance.builds.ContainsKey(hitable.GetId());
    }

    private static bool LooksLikeStructure(GameObject root)
    {
        string value = StructureIdentity(root);
        // Names containing "cave" are rejected unless they also contain "camp".
        if (value.Contains("cave") && !value.Contains("camp")) return false;
        return value.Contains("house") || value.Contains("tent") || value.Contains("hut") ||
            value.Contains("camp") || value.Contains("shrine") || value.Contains("tower") ||
            value.Contains("cart") || value.Contains("cabin") ||
            root.GetComponentInChildren<SpawnChestsInLocations>(true) != null ||
            root.GetComponentInChildren<ChiefChestInteract>(true) != null;
    }

    /// <summary>
    /// Tries up to 48 spiral points. Attempt 0 is the original spot, and after that the distance is
    /// 10 + (attempt / 8) × 13 with integer division, so 10 for attempts 1–7 up to 75 for 40–47.
    /// The angle uses golden-angle steps in radians, converted to degrees for Quaternion.Euler.
    /// </summary>
    private static bool TrySafeStructurePoint(MeshCollider terrain, Vector3 original, Bounds bounds,
        System.Collections.Generic.List<PlacedStructure> placed, int seed, out Vector3 safe)
    {
        // The half-width used for corner probes is the larger horizontal extent, clamped to 2..18.
        float radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z), 2f, 18f);
        for (int attempt = 0; attempt < 48; attempt++)
        {
            float distance = attempt == 0 ? 0 : 10f + attempt / 8 * 13f;
            float angle = (seed * 0.618033988f + attempt * 2.39996323f) * Mathf.Rad2Deg;
            Vector3 coarse = original + Quaternion.Euler(0, angle, 0) * Vector3.forward * distance;
            if (!TryTerrain(terrain, coarse, out RaycastHit hit) ||
                Vector3.Dot(hit.normal, Vector3.up) < 0.78f) continue;

            // Evaluate terrain at the footprint corners; sampling only the center lets a
            // structure straddle a ledge.
            float min = hit.point.y, max = hit.point.y;
            bool stable = true;
            foreach (Vector2 corner in new[]
            {
                new Vector2(radius, radius), new Vector2(radius, -radius),
                new Vector2(-radius, radius), new Vector2(-radius, -radius)
            })
            {
                if (!TryTerrain(terrain, coarse + new Vector3(corner.x, 0, corner.y), out RaycastHit cornerHit) ||
                    Vector3.Dot(cornerHit.normal, Vector3.up) < 0.72f)
                { stable = false; break; }
                min = Mathf.Min(min, cornerHit.point.y);
                max = Mathf.Max(max, cornerHit.point.y);
            }
            // Rejects any corner probe that misses, is steeper than the 0.72 normal limit, or
            // leaves more than 2.6 units between the lowest and highest ground.
            if (!stable || max - min > 2.6f) continue;

            Bounds candidate = bounds;
            candidate.center += hit.point - original;
            // Keeps at least 7 units of horizontal clearance around every structure already
            // placed.
            bool overlapsPlaced = placed.Any(value => Expanded(value.Bounds, 7f).Intersects(candidate));
            if (!overlapsPlaced)
            {
                // Rests on the highest sampled ground plus 0.08, so no corner sinks into the
                // slope.
                safe = new Vector3(hit.point.x, max + 0.08f, hit.point.z);
                return true;
            }
        }
        safe = original;
        return false;
    }

    private static bool TryRelocateResource(MeshCollider terrain, GameObject root, int pairSeed,
        System.Collections.Generic.List<PlacedStructure> structures, out Vector3 safe)
    {
        Vector3 original = root.transform.position;
        for (int attempt = 0; attempt < 36; attempt++)
        {
            // 36 attempts: the distance grows from 12 by 10 every 6 attempts, reaching 62, and
            // each step turns about 137.5°. The original spot itself is never returned as a
            // success.
            float distance = 12f + attempt / 6 * 10f;
            float angle = (pairSeed * 31 + attempt * 137.50776405f) * Mathf.Deg2Rad;
            Vector3 direction = new(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            Vector3 candidate = original + direction * distance;
            if (!TryTerrain(terrain, candidate, out RaycastHit hit) ||
                Vector3.Dot(hit.normal, Vector3.up) < 0.65f ||
                structures.Any(value => Expanded(value.Bounds, 2f).Contains(hit.point))) continue;
            safe = hit.point + Vector3.up * 0.05f;
            return true;
        }
        safe = original;
        return false;
    }

    private static bool TryTerrain(MeshCollider terrain, Vector3 point, out RaycastHit hit)
    {
        // Casts only against the terrain collider, from a height of 1400, and rejects hits whose
        // height falls in the water biome.
        var ray = new Ray(new Vector3(point.x, 1400f, point.z), Vector3.down);
        return terrain.Raycast(ray, out hit, 3000f) &&
            WorldUtility.WorldHeightToBiome(hit.point.y) != TextureData.TerrainType.Water;
    }

    /// <summary>
    /// Unions the bounds of enabled renderers, including those on inactive children. Fails when
    /// there are none or when the union is almost zero in size.
    /// </summary>
    private static bool TryBounds(GameObject root, out Bounds bounds)
    {
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true).Where(value => value.enabled).ToArray();
        if (renderers.Length == 0) { bounds = default; return false; }
        bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        return bounds.size.sqrMagnitude > 0.01f;
    }

    /// <summary>
    /// Bounds.Expand adds to size, so horizontal extents grow by amount and vertical extents by
    /// amount / 2. Bounds is a struct, so the caller's value is not changed.
    /// </summary>
    private static Bounds Expanded(Bounds value, float amount)
    {
        value.Expand(new Vector3(amount * 2f, amount, amount * 2f));
        return value;
    }

    /// <summary>
    /// A lower-cased root name followed by every child Hitable's entityName, which
    /// LooksLikeStructure matches against.
    /// </summary>
    private static string StructureIdentity(GameObject root)
    {
        if (root == null) return string.Empty;
        string entities = string.Join(" ", root.GetComponentsInChildren<Hitable>(true)
            .Where(value => value != null).Select(value => value.entityName ?? string.Empty).ToArray());
        return ((root.name ?? string.Empty) + " " + entities).ToLowerInvariant();
    }

}
