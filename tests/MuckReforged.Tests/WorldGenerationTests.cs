/*
 * Tests the mod's world generation. GeneratedWorld builds terrain and managers, then either runs
 * GameManager.GenerateWorldRoutine as a coroutine frame by frame or steps it at once through
 * Drive. Tests then check the log text written since the world was made, along with cave, biome
 * and runtime flags. Dispose puts back the static state that construction and generation change,
 * so one test's world does not carry into the next. The remaining tests call the pure helpers
 * directly: settings encoding, biome layout, chunk lookups and population budgets.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MuckReforged.Tests;

// A native-looking world on the stand-in (terrain mesh and collider, water, managers) whose GameManager.Awake runs the mod's patches.
sealed class GeneratedWorld : IDisposable
{
    readonly GameObject root;
    /// <summary>
    /// Captured before any settings are pending, because pending settings change
    /// MapGenerator.mapChunkSize (297 for the Normal preset, 241 for Legacy); Dispose writes it
    /// back.
    /// </summary>
    readonly int mapSize = MapGenerator.mapChunkSize;
    readonly GameSettings gameSettings = GameManager.gameSettings;
    /// <summary>
    /// Length of the log file at construction, so Log() returns only lines written by this world,
    /// not by earlier tests.
    /// </summary>
    readonly long logStart;
    readonly BiomeWorld.Scope scene;
    internal readonly GameManager Manager;

    // With scene, the world holds what the game's scene does: BiomeWorld's native catalogue and managers, the terrain
    // scaled to the map on the Ground layer, mineable ores, a native cave with its chest spawner and the player prefab.
    internal GeneratedWorld(WorldGenerationSettings settings, int seed = 1234, bool scene = false)
    {
        // The read is discarded, so only its side effects matter, and they happen before any
        // manager is added.
        _ = Started.Plugin;
        root = new GameObject("Test World");
        logStart = new FileInfo(ItemShop.LogPath).Length;
        GameManager.gameSettings = new GameSettings { Seed = seed };
        // Must precede Add<GameManager>, since the first test expects Building and the enlarged
        // chunk size right after construction.
        WorldGenerationRuntime.SetPending(settings);
        if (scene)
        {
            // Natives runs before Scene because Scene reads ItemManager.Instance and
            // ResourceManager.Instance; the scene path returns early and skips the managers added
            // below.
            this.scene = new BiomeWorld.Scope();
            Manager = Add<GameManager>();
            BiomeWorld.Natives();
            Scene();
            return;
        }
        Add<ResourceManager>(); Add<ChestManager>(); Add<ItemManager>();
        var water = new GameObject("Water");
        water.transform.SetParent(root.transform);
        Add<World>().water = water.transform;
        Manager = Add<GameManager>();
        var generator = Add<MapGenerator>();
        generator.terrainData.heightMultiplier = 60f;
        // The curve starts below zero at the lowest noise value, so the deepest terrain comes out
        // negative.
        generator.terrainData.heightCurve = new AnimationCurve(new Keyframe(0f, -0.2f), new Keyframe(1f, 1f));
        generator.GenerateMap();
        Mesh mesh = MeshGenerator.GenerateTerrainMesh(generator.heightMap, 60f, generator.terrainData.heightCurve, 6).CreateMesh();
        var display = Add<MapDisplay>();
        display.meshFilter = display.gameObject.AddComponent<MeshFilter>();
        display.meshFilter.sharedMesh = mesh;
        display.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        display.meshCollider = display.gameObject.AddComponent<MeshCollider>();
        display.meshCollider.sharedMesh = mesh;
    }

    void Scene()
    {
        var water = new GameObject("Water");
        water.transform.SetParent(root.transform);
        Add<World>().water = water.transform;
        int ground = LayerMask.NameToLayer("Ground");
        // Bit mask holding only the Ground layer, matching the layer given to the terrain object
        // below.
        Manager.whatIsGround = 1 << ground;
        var generator = Add<MapGenerator>();
        generator.terrainData.heightMultiplier = 10f;
        generator.terrainData.heightCurve = new AnimationCurve(new Keyframe(0f, -0.2f), new Keyframe(1f, 1f));
        // Water from height zero and grass from 0.2 upward.
        generator.textureData = new TextureData { layers = new[] { new TextureData.Layer { type = TextureData.TerrainType.Water }, new TextureData.Layer { type = TextureData.TerrainType.Grass, startHeight = .2f } } };
        generator.GenerateMap();
        Mesh mesh = MeshGenerator.GenerateTerrainMesh(generator.heightMap, 10f, generator.terrainData.heightCurve, 1).CreateMesh();
        var display = Add<MapDisplay>();
        display.gameObject.layer = ground;
        // Uniform scale of 1100/120, about 9.17 on every axis.
        display.transform.localScale = Vector3.one * (1100f / 120f);
        display.meshFilter = display.gameObject.AddComponent<MeshFilter>();
        display.meshFilter.sharedMesh = mesh;
        display.gameObject.AddComponent<MeshRenderer>().sharedMaterial = BiomeWorld.Material("Terrain");
        display.meshCollider = display.gameObject.AddComponent<MeshCollider>();
        display.meshCollider.sharedMesh = mesh;

        var items = ItemManager.Instance.allItems.Values;
        for (int i = 0; i < 24; i++)
        {
            // i % 4 cycles the four names, so the 24 rocks give six of each; for example i = 5
            // gives Iron Ore.
            string drop = new[] { "Coal", "Iron Ore", "Mithril Ore", "Adamantite Ore" }[i % 4];
            var ore = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ore.name = drop + " Rock";
            ore.transform.SetParent(root.transform);
            // Rocks sit on a circle of radius 300 at steps of 0.9 radians; each ray starts at y =
            // 500 and reaches 1000 units down.
            Physics.Raycast(new Vector3(Mathf.Cos(i * .9f) * 300f, 500f, Mathf.Sin(i * .9f) * 300f), Vector3.down, out RaycastHit surface, 1000f);
            ore.transform.position = surface.point;
            var resource = ore.AddComponent<HitableResource>();
            resource.dropItem = items.First(item => item.name == drop);
            // The same id, 7000 to 7023, goes to the resource and the manager so a lookup by id
            // finds this rock.
            resource.SetId(7000 + i);
            ResourceManager.Instance.AddObject(7000 + i, ore);
        }

        var prefabs = new GameObject("Prefabs");
        prefabs.transform.SetParent(root.transform);
        // An inactive parent keeps the chest and player templates inactive in the hierarchy, so
        // their components do not wake as live objects.
        prefabs.SetActive(false);
        var chest = new GameObject("Cave Chest");
        chest.transform.SetParent(prefabs.transform);
        chest.AddComponent<Chest>();
        var loot = ScriptableObject.CreateInstance<LootDrop>();
        // Each cave chest rolls 5 to 10 coins from its only table, which has weight 1.
        loot.loot = new[] { new LootDrop.LootItems { item = items.First(item => item.name == "Coin"), amountMin = 5, amountMax = 10 } };
        var cave = Add<Cave>();
        cave.transform.position = new Vector3(-900f, 0f, -900f);
        cave.chestSpawner = cave.gameObject.AddComponent<SpawnChestsInLocations>();
        cave.chestSpawner.chest = chest;
        cave.chestSpawner.lootTables = new[] { new SpawnChestsInLocations.WeightedTables { table = loot, weight = 1f } };

        var player = new GameObject("Player");
        player.transform.SetParent(prefabs.transform);
        player.AddComponent<PlayerMovement>();
        var body = player.AddComponent<CapsuleCollider>();
        body.radius = .38f;
        body.height = 2.67f;
        Manager.localPlayerPrefab = player;
    }

    // Runs the generation as the engine does, a coroutine of the GameManager over frames, until it ends.
    internal void Generate()
    {
        Manager.StartCoroutine(Manager.GenerateWorldRoutine());
        // At least two frames always run, even if Building is already false, and the loop then
        // continues while Building stays true; past 5,000 frames the test fails.
        for (int frame = 0; frame < 2 || WorldGenerationRuntime.Building; frame++)
        {
            Assert.True(frame < 5_000, "generation routine never ended");
            Host.Frames(1);
        }
    }

    /// <summary>
    /// Every added object is parented to root, so Dispose's DestroyImmediate(root) removes them
    /// all.
    /// </summary>
    internal T Add<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(root.transform);
        return go.AddComponent<T>();
    }

    internal string Log() => ItemShop.LogSince(logStart);

    /// <summary>
    /// Steps a routine synchronously and recurses into any yielded IEnumerator; other yielded
    /// values such as null are ignored. Each nesting level has its own 10,000-step limit.
    /// </summary>
    internal static void Drive(IEnumerator routine)
    {
        for (int steps = 0; routine.MoveNext(); steps++)
        {
            Assert.True(steps < 10_000, "generation routine never ended");
            if (routine.Current is IEnumerator nested) Drive(nested);
        }
    }

    public void Dispose()
    {
        // The scene scope is closed first, then cave and biome statics are reset and the objects
        // destroyed. Chunk size and game settings are restored after that, and Legacy is made
        // pending and activated before generation is cancelled and run saves are reset.
        scene?.Dispose();
        CaveNetwork.Reset();
        BiomeExpansion.Reset();
        UnityEngine.Object.DestroyImmediate(root);
        MapGenerator.mapChunkSize = mapSize;
        GameManager.gameSettings = gameSettings;
        WorldGenerationRuntime.SetPending(WorldGenerationSettings.Legacy());
        WorldGenerationRuntime.Activate();
        WorldGenerationRuntime.CancelGeneration();
        RunSaveService.ResetForNewWorld();
    }
}

public class WorldGenerationTests
{
    [Fact]
    public void GenerationRoutineBuildsBiomesAndValidatedCavesWhereGolitahWakes()
    {
        using var world = new GeneratedWorld(WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal), scene: true);
        Assert.True(WorldGenerationRuntime.Building);
        Assert.Equal(297, MapGenerator.mapChunkSize);
        // mapRadius is private and read by reflection; 1100 × 297 / 241 ≈ 1355.6, compared to 3
        // decimals.
        Assert.Equal(1100f * 297 / 241, (float)AccessTools.Field(typeof(GameManager), "mapRadius").GetValue(world.Manager), 3);

        world.Generate();

        string log = world.Log();
        Assert.True(BiomeExpansion.Built, BiomeExpansion.LastError);
        Assert.Contains("Biome audit: built=True", log);
        // The Normal preset is expected to carve exactly three mouths, and validation must reach
        // all three.
        Assert.Contains("Carved 3 cave mouths with split meshes", log);
        Assert.Contains("Cave validation: status=Passed, entrances=3/3", log);
        Assert.Equal(CaveBuildState.Passed, CaveNetwork.BuildResult.State);
        Assert.False(WorldGenerationRuntime.Failed);
        Assert.False(CaveNetwork.TryGetSaveBlockReason(out _));

        Vector3 arena = UnityEngine.Object.FindObjectOfType<GolitahStatueMarker>().transform.position;
        Assert.True(CaveNetwork.IsInside(arena));
        // 300 units straight above the statue already lies outside the cave network.
        Assert.False(CaveNetwork.IsInside(arena + Vector3.up * 300f));
        LocalClient.serverOwner = true;
        BiomeWorld.Player(1, arena);
        // Sixty frames pass before the test expects exactly one mob carrying a GolitahMarker
        // within 1 unit of the statue.
        Host.Frames(60);
        var golitah = MobManager.Instance.mobs.Values.Single(mob => mob.GetComponent<GolitahMarker>() != null);
        Assert.True(Vector3.Distance(arena, golitah.transform.position) < 1f);
        var local = BiomeWorld.Made("Local player").AddComponent<PlayerMovement>();
        local.transform.position = arena;
        Host.Frames(1);
        Assert.False(local.IsUnderWater());
        // z = 1500 lies beyond the ≈1356 map radius, and y = -5 is below the surface there.
        local.transform.position = new Vector3(0f, -5f, 1500f);
        Host.Frames(1);
        Assert.True(local.IsUnderWater());
    }

    [Fact]
    public void LegacyWorldRunsTheSpawnSafetyAuditAndAnExpandedForestStandsOnTheTerrain()
    {
        // The Legacy preset keeps the 241 chunk size and disables caves; with no structures
        // placed, the audit reports zeros.
        using (var world = new GeneratedWorld(WorldGenerationSettings.Legacy()))
        {
            Assert.Equal(241, MapGenerator.mapChunkSize);
            GeneratedWorld.Drive(world.Manager.GenerateWorldRoutine());
            Assert.Equal(CaveBuildState.Disabled, CaveNetwork.BuildResult.State);
            Assert.False(WorldGenerationRuntime.Building);
            Assert.False(WorldGenerationRuntime.Failed);
            Assert.Contains("World spawn safety audit: 0 structures checked, 0 slope/spacing corrections, 0 tipped structures repaired", world.Log());
        }
        using (var world = new GeneratedWorld(WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal)))
        {
            // The Normal preset reports Expanded right after construction, before any generation
            // runs.
            Assert.True(WorldGenerationRuntime.Expanded);
            var forest = world.Add<ResourceGenerator>();
            forest.mapGenerator = MapGenerator.Instance;
            forest.drawChunks = forest.gameObject.AddComponent<DrawChunks>();
            forest.noiseData = new NoiseData();
            forest.noiseDistribution = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
            // The forest spawns between 30% and 100% of height where noise passes 0.6, with at
            // least 50 resources.
            forest.minSpawnHeight = .3f; forest.maxSpawnHeight = 1f; forest.spawnThreshold = .6f; forest.minSpawnAmount = 50;
            forest.resourcePrefabs = new[] { new StructureSpawner.WeightedSpawn { prefab = world.Add<HitableTree>().gameObject } };
            forest.GenerateForest();
            var trees = forest.resources.SelectMany(chunk => chunk).ToArray();
            Assert.NotEmpty(trees);
            // The drawn-chunk total must equal the trees flattened out of every chunk.
            Assert.Equal(trees.Length, forest.drawChunks.totalTrees);
            foreach (var tree in trees)
            {
                // A ray from 1 unit above each tree, 2 units long, must hit ground whose height
                // matches the tree to 2 decimals.
                Assert.True(Physics.Raycast(tree.transform.position + Vector3.up, Vector3.down, out RaycastHit ground, 2f));
                Assert.Equal(ground.point.y, tree.transform.position.y, 2);
                UnityEngine.Object.DestroyImmediate(tree);
            }
        }
    }

    [Fact]
    public void BiomeFailureEndsGenerationBeforeTheCaveStage()
    {
        var spawner = MobSpawner.Instance;
        // With no MobSpawner the biome stage fails on the Snow enemy, and the finally block
        // restores the instance.
        MobSpawner.Instance = null;
        try
        {
            using var world = new GeneratedWorld(WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal));
            GeneratedWorld.Drive(world.Manager.GenerateWorldRoutine());
            string log = world.Log();
            Assert.Contains("Biome generation failed: InvalidOperationException: Required native biome enemy unavailable: Snow", log);
            Assert.Contains("World expansion stage failed: Required native biome enemy unavailable: Snow", log);
            // The cave build state stays Building, so the routine ended before the cave stage ran.
            Assert.Equal(CaveBuildState.Building, CaveNetwork.BuildResult.State);
            Assert.True(WorldGenerationRuntime.Failed);
            Assert.False(WorldGenerationRuntime.Building);
        }
        finally { MobSpawner.Instance = spawner; }
    }

    [Fact]
    public void GenerationFailsSafelyOnInvalidSettingsOrANativeException()
    {
        // Version 3 with a 50% area is rejected at construction, and the routine then logs an
        // invalid signature.
        using (var world = new GeneratedWorld(new WorldGenerationSettings { GeneratorVersion = 3, AreaPercent = 50 }))
        {
            Assert.False(WorldGenerationRuntime.ConfigurationValid);
            GeneratedWorld.Drive(world.Manager.GenerateWorldRoutine());
            Assert.Contains("World generation settings signature is invalid.", world.Log());
            Assert.True(WorldGenerationRuntime.Failed);
        }
        using (var world = new GeneratedWorld(WorldGenerationSettings.Legacy()))
        {
            // Invoke writes by-ref parameters back into args, so args[0] is the routine Postfix
            // leaves there; driving it must surface the thrown "boom".
            object[] args = { Throwing() };
            AccessTools.Method(typeof(WorldGenerationCompletionPatch), "Postfix").Invoke(null, args);
            GeneratedWorld.Drive((IEnumerator)args[0]);
            Assert.Contains("[Error  :Muck Reforged] Native generation failed: boom", world.Log());
            Assert.True(WorldGenerationRuntime.Failed);
            Assert.Equal(CaveBuildState.Disabled, CaveNetwork.BuildResult.State);
        }
    }

    /// <summary>
    /// Yields once before throwing, so the exception comes from the second MoveNext and not the
    /// first.
    /// </summary>
    static IEnumerator Throwing()
    {
        yield return null;
        throw new InvalidOperationException("boom");
    }

    [Fact]
    public void SettingsRoundTripThroughTheirEncoding()
    {
        var preset = WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal);
        string encoded = preset.Encode();
        // The encoding is the wg1: prefix followed by twelve comma-separated integers.
        Assert.Equal("wg1:3,150,1,20,20,20,1,3,100,100,100,100", encoded);
        Assert.True(WorldGenerationSettings.TryDecode(encoded, out var decoded));
        Assert.Equal(encoded, decoded.Encode());
        Assert.Equal(preset.Signature(), decoded.Signature());
        // The signature is 64 lowercase hex digits and differs between the Normal and Legacy
        // presets.
        Assert.Matches("^[0-9a-f]{64}$", preset.Signature());
        Assert.NotEqual(WorldGenerationSettings.Legacy().Signature(), preset.Signature());
        Assert.Equal("wg1:0,100,0,0,0,0,0,3,100,100,100,100", WorldGenerationSettings.Legacy().Encode());

        // Every out-of-range value here makes IsValid false.
        var wild = new WorldGenerationSettings { GeneratorVersion = 9, AreaPercent = 20, SnowPercent = 45, CaveCount = 0, ResourceDensity = 400 };
        Assert.False(wild.IsValid());
        // Normalized returns a new valid set, pinned by the expected string, and leaves wild
        // untouched, so its version is still 9.
        var normalized = wild.Normalized();
        Assert.Equal("wg1:3,100,0,30,0,0,0,1,150,100,100,100", normalized.Encode());
        Assert.True(normalized.IsValid());
        Assert.Equal(9, wild.GeneratorVersion);

        // The rejected inputs are null, a wrong prefix, eleven fields, an out-of-range third or
        // eighth field, a leading zero and a non-number; each gives false with a null result.
        foreach (string bad in new[] { null, "wg2:3,150,1,20,20,20,1,3,100,100,100,100", "wg1:3,150,1,20,20,20,1,3,100,100,100",
            "wg1:3,150,2,20,20,20,1,3,100,100,100,100", "wg1:3,150,1,20,20,20,1,9,100,100,100,100", "wg1:03,150,1,20,20,20,1,3,100,100,100,100",
            "wg1:3,150,1,x,20,20,1,3,100,100,100,100" })
        {
            Assert.False(WorldGenerationSettings.TryDecode(bad, out var none), bad);
            Assert.Null(none);
        }
    }

    [Fact]
    public void BiomeLayoutSharesTheLandInSectorsAroundAPlainsCore()
    {
        const int size = 61;
        // In the 61×61 grid, border cells have height -5 and interior cells 10, leaving 59 × 59 =
        // 3481 land cells.
        float[] heights = Enumerable.Range(0, size * size).Select(i => i % size is 0 or size - 1 || i / size is 0 or size - 1 ? -5f : 10f).ToArray();
        // The shares 20, 30 and 10 percent fill Counts[1..3]: 696, 1044 and 348 cells. The plains
        // core in Counts[0] takes the remaining 1393.
        var layout = new BiomeLayout(42, size, size, -300f, -300f, 10f, 10f, 0f, heights, new[] { 20, 30, 10 });

        Assert.Equal(59 * 59, layout.LandCount);
        Assert.Equal(layout.LandCount, layout.Counts.Sum());
        Assert.Equal(Math.Round(.2 * layout.LandCount), layout.Counts[1], 0);
        Assert.Equal(Math.Round(.3 * layout.LandCount), layout.Counts[2], 0);
        Assert.Equal(Math.Round(.1 * layout.LandCount), layout.Counts[3], 0);
        Assert.Equal(ExpansionBiome.Temperate, layout.Sample(0f, 10f, 0f));
        for (int biome = 0; biome < 4; biome++)
        {
            int center = layout.Centers[biome];
            Assert.Equal(biome, layout.Cells[center]);
            // An offset of 4 units stays inside the same 10-unit cell, so Index returns the center
            // again.
            Assert.Equal(center, layout.Index(layout.X(center) + 4f, layout.Z(center) - 4f));
            Assert.Equal((ExpansionBiome)biome, layout.Sample(layout.X(center), 10f, layout.Z(center)));
            // At a height of 0.5, Sample returns Temperate even on another biome's center.
            Assert.Equal(ExpansionBiome.Temperate, layout.Sample(layout.X(center), 0.5f, layout.Z(center)));
        }
        // A point left of the -300 origin and a NaN coordinate both give -1, and Sample outside
        // the grid falls back to Temperate.
        Assert.Equal(-1, layout.Index(-306f, 0f));
        Assert.Equal(-1, layout.Index(float.NaN, 0f));
        Assert.Equal(ExpansionBiome.Temperate, layout.Sample(900f, 10f, 0f));
        // The same seed and inputs give identical cells.
        Assert.Equal(layout.Cells, new BiomeLayout(42, size, size, -300f, -300f, 10f, 10f, 0f, heights, new[] { 20, 30, 10 }).Cells);
        // Only two shares instead of three throws ArgumentException.
        Assert.Throws<ArgumentException>(() => new BiomeLayout(42, size, size, 0f, 0f, 1f, 1f, 0f, heights, new[] { 20, 30 }));
    }

    [Fact]
    public void LargeMapsKeepTerrainAndChunkLookupsInBounds()
    {
        _ = Started.Plugin;
        // Expected strides: 8 for a 2049 map, 1 for 241, and 12 for 241 with 6 as the third
        // argument.
        Assert.Equal(8, BiggerMapCompatibility.TerrainStride(2049, 2049, 0));
        Assert.Equal(1, BiggerMapCompatibility.TerrainStride(241, 241, 0));
        Assert.Equal(12, BiggerMapCompatibility.TerrainStride(241, 241, 6));
        var chunks = new GameObject("Chunks").AddComponent<DrawChunks>();
        // The private chunk fields are set by reflection; far-out coordinates and a zero chunk
        // size both yield 255 rather than throwing.
        AccessTools.Field(typeof(DrawChunks), "chunkSize").SetValue(chunks, 100);
        AccessTools.Field(typeof(DrawChunks), "chunkLength").SetValue(chunks, 16);
        Assert.Equal(21, chunks.FindChunk(500, 100));
        Assert.Equal(255, chunks.FindChunk(99_999, 5_000));
        AccessTools.Field(typeof(DrawChunks), "chunkSize").SetValue(chunks, 0);
        Assert.Equal(255, chunks.FindChunk(500, 100));
        UnityEngine.Object.DestroyImmediate(chunks.gameObject);
    }

    /// <summary>
    /// The resource grid coarsens only past the native 241 map: 481 gives a stride of 2.
    /// </summary>
    [Theory]
    [InlineData(481, 481, 2)]
    [InlineData(241, 241, 1)]
    public void ResourceGridCoarsensOnlyAboveNativeChunks(int width, int height, int stride)
        => Assert.Equal(stride, WorldPopulationBudget.ResourceStride(width, height));

    /// <summary>
    /// The cases are 50 × 4 = 200, 50 × 20 = 1000 capped at 512, 1 × 0.1 still giving 1, and a
    /// multiplier of zero or NaN giving 0.
    /// </summary>
    [Theory]
    [InlineData(50, 4.0, 512, 200)]
    [InlineData(50, 20.0, 512, 512)]
    [InlineData(1, 0.1, 512, 1)]
    [InlineData(50, 0.0, 512, 0)]
    [InlineData(50, double.NaN, 512, 0)]
    public void PopulationCountsScaleWithinTheirCap(int original, double multiplier, int maximum, int expected)
        => Assert.Equal(expected, WorldPopulationBudget.Count(original, multiplier, maximum));
}
