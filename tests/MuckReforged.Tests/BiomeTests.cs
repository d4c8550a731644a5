using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace MuckReforged.Tests;

// A flat stand-in island with the vanilla items and mobs the biome layer clones, built through BiomeExpansion.Build.
static class BiomeWorld
{
    /// <summary>
    /// Fixed seed so that a second Build with the same value, as in the rebuild test, reproduces
    /// the same layout and object ids.
    /// </summary>
    internal const int Seed = 424242;
    /// <summary>
    /// Created on first use of Templates and destroyed and nulled again in Scope.Dispose.
    /// </summary>
    static GameObject root;
    /// <summary>
    /// Set by InstalledCatalog and used by Player, so Player throws a NullReferenceException unless
    /// Natives (and so Build) has run in the current scope.
    /// </summary>
    static ItemShop shop;
    /// <summary>
    /// Each object in this list is destroyed by Scope.Dispose; children such as the Water transform
    /// go with their parent.
    /// </summary>
    static readonly System.Collections.Generic.List<GameObject> made = new();

    /// <summary>
    /// Route every scene object through here so the scope can remove it; objects made with a plain
    /// new GameObject are left behind unless they are parented to one of these.
    /// </summary>
    internal static GameObject Made(string name) { var go = new GameObject(name); made.Add(go); return go; }

    // Prefabs live under an inactive root, as assets outside the scene: clones come out active.
    static Transform Templates
    {
        get
        {
            // Unity never activates children of an inactive parent, so prefabs parked here stay
            // dormant while Instantiate gives active copies.
            if (root == null) { root = new GameObject("Biome test templates"); root.SetActive(false); }
            return root.transform;
        }
    }

    /// <summary>
    /// Each call makes a new material; mob bodies and the terrain get one named after them.
    /// </summary>
    internal static Material Material(string name) => new Material(Shader.Find("Standard")) { name = name };

    // ItemShop's vanilla catalogue, installed through the patched ItemManager.InitAllItems as the game's Awake does.
    internal static ItemManager InstalledCatalog() => (shop = new ItemShop()).Manager;

    /// <summary>
    /// Builds a MobType with speed 10 and a prefab under Templates carrying an agent, Mob,
    /// HitableMob, a collider one unit up and a Body child with a skinned renderer. The name is
    /// assigned both through the UnityEngine.Object cast and through type.name, so the engine
    /// object name and MobType's name member both carry it.
    /// </summary>
    static MobType Mob(string name, MobType.MobBehaviour behaviour = MobType.MobBehaviour.Normal)
    {
        var type = ScriptableObject.CreateInstance<MobType>();
        ((UnityEngine.Object)type).name = name; type.name = name; type.behaviour = behaviour; type.speed = 10f;
        var prefab = new GameObject(name);
        prefab.transform.SetParent(Templates, false);
        prefab.AddComponent<NavMeshAgent>();
        prefab.AddComponent<Mob>();
        prefab.AddComponent<HitableMob>();
        prefab.AddComponent<CapsuleCollider>().center = Vector3.up;
        new GameObject("Body").transform.SetParent(prefab.transform, false);
        // Body is the prefab's only child, so GetChild(0) is the object created on the line above.
        prefab.transform.GetChild(0).gameObject.AddComponent<SkinnedMeshRenderer>().sharedMaterial = Material(name);
        type.mobPrefab = prefab;
        return type;
    }

    // A native tree prefab, as the resource generator holds it.
    internal static GameObject Tree(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(Templates, false);
        prefab.AddComponent<HitableTree>();
        return prefab;
    }

    // MobSpawner with the vanilla mobs; its patched Awake installs the biome monster catalogue.
    internal static MobSpawner Spawner()
    {
        // Unity calls Awake only when the object becomes active, so the spawner is kept inactive
        // until allMobs and their ids are filled in.
        var go = Made("Biome test MobSpawner");
        go.SetActive(false);
        var spawner = go.AddComponent<MobSpawner>();
        spawner.allMobs = new[] { Mob("Cow", MobType.MobBehaviour.Passive), Mob("Wolf"), Mob("Goblin"), Mob("Stone Golem"), Mob("lil Dave"), Mob("Dave (Water)"), Mob("Dave (Fire)"), Mob("Woodman", MobType.MobBehaviour.Passive) };
        // Mob ids are the array indices, from Cow = 0 to Woodman = 7.
        for (int i = 0; i < spawner.allMobs.Length; i++) spawner.allMobs[i].id = i;
        go.SetActive(true);
        // Keeps an existing MobManager, so repeated calls within one scope do not replace it.
        if (MobManager.Instance == null) MobManager.Instance = Made("Biome test MobManager").AddComponent<MobManager>();
        return spawner;
    }

    /// <summary>
    /// Ore nodes sit at z = 5000, far off the 640 m island, so they act only as templates. First
    /// throws if the catalogue has no item with that name.
    /// </summary>
    static GameObject Ore(ItemManager items, string drop, float x)
    {
        var go = Made("Node");
        go.transform.position = new Vector3(x, 0f, 5000f);
        go.AddComponent<HitableResource>().dropItem = items.allItems.Values.First(i => i.name == drop);
        go.AddComponent<ChestInteract>();
        return go;
    }

    // The native catalogue, mobs, managers and ore templates the biome layer clones.
    internal static void Natives()
    {
        var items = InstalledCatalog();
        Spawner();
        var resources = Made("Biome test managers");
        ResourceManager.Instance = resources.AddComponent<ResourceManager>();
        ChestManager.Instance = resources.AddComponent<ChestManager>();
        TradesManager.Instance = resources.AddComponent<TradesManager>();
        resources.AddComponent<ColorAtmosphere>().defaultGrassColor = new Color(.4f, .7f, .3f);
        // C# evaluates arguments left to right, so id++ yields 900000 before id * 3f reads 900001:
        // Coal gets id 900000 at x = 2700003, and each later ore is 3 m further along.
        int id = 900000;
        foreach (var drop in new[] { "Coal", "Iron Ore", "Mithril Ore", "Adamantite Ore" })
            ResourceManager.Instance.AddObject(id++, Ore(items, drop, id * 3f));
    }

    // Builds the biome layer on the island.
    internal static Scope Build(int seed = Seed)
    {
        // Created first so its constructor starts the plugin before any game object exists.
        var scope = new Scope();
        // Made before Island so Island can write the ground mask into it.
        if (GameManager.instance == null) Made("Biome test GameManager").AddComponent<GameManager>();
        Natives();
        Island();
        // The same set, activate and cancel sequence that Dispose uses to return to Legacy
        // settings, here selecting the Normal preset before the expansion is built.
        WorldGenerationRuntime.SetPending(WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal));
        WorldGenerationRuntime.Activate();
        WorldGenerationRuntime.CancelGeneration();
        BiomeExpansion.Build(seed);
        return scope;
    }

    // A 640 m terrain (collider, mesh, renderer) on the Ground layer, flat at height 10 over water at 0; its outer 40 m slope to the shore height, flat by default.
    internal static void Island(float height = 10f, float shore = 10f)
    {
        // Water is placed at y = 0, which puts the island top at 10 above it by default.
        var world = Made("Biome test World").AddComponent<World>();
        World.Instance = world;
        world.water = new GameObject("Water").transform;
        world.water.SetParent(world.transform, false);
        world.water.position = Vector3.zero;
        var map = Made("Biome test Map");
        var generator = map.AddComponent<MapGenerator>();
        MapGenerator.Instance = generator;
        generator.heightMap = new float[129, 129];
        // Every height sample is 1; with multiplier 10 and a linear curve, this matches the mesh's
        // default height of 10.
        for (int x = 0; x < 129; x++) for (int z = 0; z < 129; z++) generator.heightMap[x, z] = 1f;
        generator.terrainData = new TerrainData { heightMultiplier = 10f, heightCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f)) };
        // Water is the base layer and grass starts at height fraction 0.2.
        generator.textureData = new TextureData { layers = new[] { new TextureData.Layer { type = TextureData.TerrainType.Water }, new TextureData.Layer { type = TextureData.TerrainType.Grass, startHeight = .2f } } };
        var terrain = world.worldMesh = Made("Terrain");
        terrain.layer = LayerMask.NameToLayer("Ground");
        // whatIsGround is a bit mask, so the layer index is shifted into a single bit.
        if (GameManager.instance != null) GameManager.instance.whatIsGround = 1 << terrain.layer;
        // Scaling by 5 turns the ±64 grid into ±320 m (640 m across), and the 8-unit rim into the
        // 40 m shore band.
        terrain.transform.localScale = new Vector3(5f, 1f, 5f);
        var display = terrain.AddComponent<MapDisplay>();
        // Four coordinates per axis give a 4 × 4 vertex grid of 3 × 3 cells: the rim from ±64 to
        // ±56 and a 112-unit centre.
        float[] grid = { -64f, -56f, 56f, 64f };
        var vertices = new Vector3[4 * 4];
        var triangles = new int[3 * 3 * 6];
        for (int z = 0, t = 0; z < 4; z++) for (int x = 0; x < 4; x++)
        {
            // Vertices on the outer row or column (index 0 or 3, so x % 3 == 0) take the shore
            // height, and the four inner ones take the island height. With both defaults at 10 the
            // whole mesh is flat.
            vertices[z * 4 + x] = new Vector3(grid[x], x % 3 == 0 || z % 3 == 0 ? shore : height, grid[z]);
            // Two triangles per cell, 9 cells × 6 = 54 indices. For cell 0 this writes (0, 4, 1)
            // and (1, 4, 5), and that winding order sets which side the normals face.
            if (x < 3 && z < 3) { int i = z * 4 + x; triangles[t++] = i; triangles[t++] = i + 4; triangles[t++] = i + 1; triangles[t++] = i + 1; triangles[t++] = i + 4; triangles[t++] = i + 5; }
        }
        var mesh = new Mesh { vertices = vertices, triangles = triangles };
        mesh.RecalculateNormals();
        // The collider and the filter share one mesh, so raycasts hit the same surface that is
        // drawn.
        display.meshCollider = terrain.AddComponent<MeshCollider>();
        display.meshCollider.sharedMesh = mesh;
        display.meshFilter = terrain.AddComponent<MeshFilter>();
        display.meshFilter.sharedMesh = mesh;
        terrain.AddComponent<MeshRenderer>().sharedMaterial = Material("Terrain");
    }

    // Removes everything the test world made and the singletons left pointing at it.
    internal sealed class Scope : IDisposable
    {
        /// <summary>
        /// Reading Started.Plugin forces plugin startup even for tests that build no world.
        /// </summary>
        internal Scope() { _ = Started.Plugin; }

        public void Dispose()
        {
            // The expansion is reset before its objects' owners are destroyed.
            BiomeExpansion.Reset();
            // Destroyed Unity objects compare equal to null, so entries already removed by a test
            // are skipped.
            foreach (var go in made) if (go != null) UnityEngine.Object.DestroyImmediate(go);
            made.Clear();
            if (root != null) { UnityEngine.Object.DestroyImmediate(root); root = null; }
            shop?.Dispose(); shop = null;
            // Unity's overloaded == reports a destroyed object as null, so each line swaps a stale
            // reference to a destroyed object for a real null and leaves live singletons in place.
            if (GameManager.instance == null) GameManager.instance = null;
            if (ItemManager.Instance == null) ItemManager.Instance = null;
            if (MobSpawner.Instance == null) MobSpawner.Instance = null;
            if (MobManager.Instance == null) MobManager.Instance = null;
            if (ResourceManager.Instance == null) ResourceManager.Instance = null;
            if (ChestManager.Instance == null) ChestManager.Instance = null;
            if (TradesManager.Instance == null) TradesManager.Instance = null;
            if (World.Instance == null) World.Instance = null;
            if (MapGenerator.Instance == null) MapGenerator.Instance = null;
            if (LocalClient.instance == null) LocalClient.instance = null;
            if (PowerupInventory.Instance == null) PowerupInventory.Instance = null;
            // Host flag, game state and generation settings are static, so they are returned to
            // Loading with Legacy settings for the next test.
            LocalClient.serverOwner = false;
            GameManager.state = GameManager.GameState.Loading;
            WorldGenerationRuntime.SetPending(WorldGenerationSettings.Legacy());
            WorldGenerationRuntime.Activate();
            WorldGenerationRuntime.CancelGeneration();
        }
    }

    /// <summary>
    /// First throws if the built layout has no centre for the requested biome.
    /// </summary>
    internal static Vector3 Center(ExpansionBiome biome) => BiomeExpansion.GetCenters().First(c => c.Key == biome).Value;

    /// <summary>
    /// The player comes from the shop, so Natives must have run first.
    /// </summary>
    internal static PlayerManager Player(int id, Vector3 at)
    {
        var manager = shop.Player(id);
        manager.transform.position = at;
        return manager;
    }

    /// <summary>
    /// Reads the whole log from position 0, not only entries from the current test.
    /// </summary>
    internal static string Log() => ItemShop.LogSince(0);
}

public class BiomeTests
{
    /// <summary>
    /// Checks six sites and that each one samples as its own biome. Both kinds register a chest
    /// under the plan id. A shelter (type 0) adds a trader at id + 10 and an object at id + 11, and
    /// a guarded site adds seals at id + 1 and id + 2.
    /// </summary>
    [Fact]
    public void BuildPlacesShelterAndGuardedSitePerBiomeWithTheirIds()
    {
        using var world = BiomeWorld.Build();
        // LastError becomes the failure message if the build did not complete.
        Assert.True(BiomeExpansion.Built, BiomeExpansion.LastError);
        Assert.Equal(6, BiomeExpansion.Pois.Count);
        foreach (var poi in BiomeExpansion.Pois)
        {
            int x = poi.Plan.Id;
            Assert.Equal(poi.Biome, BiomeExpansion.Sample(poi.Position));
            Assert.True(ChestManager.Instance.chests.ContainsKey(x));
            if (poi.Type == 0) { Assert.NotNull(ResourceManager.Instance.list[x + 10].GetComponent<TraderInteract>()); Assert.True(ResourceManager.Instance.list.ContainsKey(x + 11)); }
            else { Assert.NotNull(ResourceManager.Instance.list[x + 1].GetComponent<BiomeEncounterSeal>()); Assert.NotNull(ResourceManager.Instance.list[x + 2].GetComponent<BiomeEncounterSeal>()); }
        }
    }

    /// <summary>
    /// Removing the shelter's chest and bed marks both ids as removed, while removing an id that
    /// was never placed (123456789) is not recorded. After Reset and a rebuild with the same seed,
    /// the two removed ids stay absent and the trader at id + 10 returns.
    /// </summary>
    [Fact]
    public void TakenExpansionObjectsStayGoneWhenTheSameWorldRebuilds()
    {
        using var world = BiomeWorld.Build();
        var shelter = BiomeExpansion.Pois.First(p => p.Type == 0);
        int chest = shelter.ChestId, bed = shelter.Plan.Id + 11;
        ChestManager.Instance.RemoveChest(chest);
        ResourceManager.Instance.RemoveItem(bed);
        ResourceManager.Instance.RemoveItem(123456789);
        Assert.False(ResourceManager.Instance.list.ContainsKey(chest));
        Assert.True(BiomeExpansion.WasRemoved(chest) && BiomeExpansion.WasRemoved(bed));
        Assert.False(BiomeExpansion.WasRemoved(123456789));
        BiomeExpansion.Reset();
        BiomeExpansion.Build(BiomeWorld.Seed);
        Assert.True(BiomeExpansion.Built);
        Assert.False(ChestManager.Instance.chests.ContainsKey(chest) || ResourceManager.Instance.list.ContainsKey(bed));
        Assert.True(ResourceManager.Instance.list.ContainsKey(shelter.Plan.Id + 10));
    }

    /// <summary>
    /// Weights are (plains, and three biome channels). They are pure plains at the origin and also
    /// at the snow centre's x and z at water level (y = 0). At the snow centre itself the y channel
    /// is 1.
    /// </summary>
    [Fact]
    public void ColourWeightsArePurePlainsOffBiomeAndBlendAtBordersAndSnowTreesBecomeFirs()
    {
        using var world = BiomeWorld.Build();
        Vector3 snow = BiomeWorld.Center(ExpansionBiome.Snow);
        Assert.Equal(new Vector4(1f, 0f, 0f, 0f), BiomeColorBlend.Weights(new Vector3(0f, 10f, 0f)));
        Assert.Equal(new Vector4(1f, 0f, 0f, 0f), BiomeColorBlend.Weights(new Vector3(snow.x, 0f, snow.z)));
        Assert.Equal(1f, BiomeColorBlend.Weights(snow).y, 3);
        var layout = BiomeExpansion.Layout;
        // && binds tighter than ||. Over the middle row and the middle column, this finds the
        // first cell whose right neighbour has a different owner with both owners nonzero, or
        // whose cell one row further differs. Past the last row, the index falls back to i itself,
        // so that comparison is false there.
        int border = Enumerable.Range(0, layout.Width - 1).Select(x => layout.Width * (layout.Depth / 2) + x)
            .Concat(Enumerable.Range(0, layout.Depth - 1).Select(z => z * layout.Width + layout.Width / 2))
            .First(i => layout.Owners[i] != layout.Owners[i + 1] && layout.Owners[i] != 0 && layout.Owners[i + 1] != 0
                || layout.Owners[i] != layout.Owners[i + layout.Width > layout.Owners.Length - 1 ? i : i + layout.Width]);
        // At that border cell the weights must still sum to 1, with at least two channels above
        // 0.01.
        Vector4 w = BiomeColorBlend.Weights(new Vector3(layout.X(border), 10f, layout.Z(border)));
        Assert.Equal(1f, w.x + w.y + w.z + w.w, 3);
        Assert.True(new[] { w.x, w.y, w.z, w.w }.Count(v => v > 0.01f) >= 2);
        Assert.Equal(0f, BiomeColorBlend.Surface(new Vector3(0f, 10f, 0f), Color.green, 1f, 1f).a);
        // The snow grass colour is fixed at (.80, .88, .90) while the input alpha of 0.5 passes
        // through.
        Color grass = BiomeColorBlend.Grass(snow, new Color(.4f, .7f, .3f, .5f));
        Assert.Equal(new Color(.80f, .88f, .90f, .5f), grass);

        var generator = BiomeWorld.Made("Biome test trees").AddComponent<ResourceGenerator>();
        // Index 0 is the oak, the prefab instantiated below.
        generator.resourcePrefabs = new[] { "Oak Tree", "Fir Tree", "Birch Tree" }.Select(name => new StructureSpawner.WeightedSpawn { prefab = BiomeWorld.Tree(name) }).ToArray();
        // Picks the first of eight ids whose hash with salt 812 is even; the Fir assertion below
        // relies on that parity. First throws if all eight are odd.
        int id = Enumerable.Range(880000, 8).First(i => (BiomeLayout.Hash(BiomeExpansion.Seed, i, 812) & 1) == 0);
        var oak = UnityEngine.Object.Instantiate(generator.resourcePrefabs[0].prefab, snow, Quaternion.identity);
        oak.GetComponent<HitableTree>().SetId(id);
        ResourceManager.Instance.AddObject(id, oak);
        // The swap happens only while Playing, after a 0.6 s frame. The replacement keeps the
        // resource id and gets the name shown in the assertion.
        GameManager.state = GameManager.GameState.Playing;
        EngineLoop.Frame(.6f);
        Assert.Equal("Fir Tree (Snow native tree)", ResourceManager.Instance.list[id].name);
        Assert.Equal(id, ResourceManager.Instance.list[id].GetComponent<HitableTree>().GetId());
        // The converted tree is not in the made list, so it is destroyed here.
        UnityEngine.Object.DestroyImmediate(ResourceManager.Instance.list[id]);
    }

    /// <summary>
    /// The cache stays locked while either the seal or the guards remain, and unlocks only when
    /// both are gone.
    /// </summary>
    [Theory]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    [InlineData(false, false, false)]
    public void GuardedCacheLocksWhileSealOrGuardsRemain(bool seal, bool guards, bool locked) => Assert.Equal(locked, BiomeRules.Locked(seal, guards));

    [Fact]
    public void HazardCycleWarnsThenStrikesOnlyStayingExposedPlayers()
    {
        // Guard counts rise with enemy density: 10 gives 1, 100 gives 3, 150 gives 5, 500 gives 6.
        Assert.Equal(1, BiomeRules.Guards(10));
        Assert.Equal(3, BiomeRules.Guards(100));
        Assert.Equal(5, BiomeRules.Guards(150));
        Assert.Equal(6, BiomeRules.Guards(500));
        // The warning window is [.70, .82), and danger starts at .82 but is over by .92.
        Assert.False(BiomeRules.Warning(.69f)); Assert.True(BiomeRules.Warning(.70f)); Assert.False(BiomeRules.Warning(.82f));
        Assert.True(BiomeRules.Dangerous(.82f)); Assert.False(BiomeRules.Dangerous(.92f));
        // Phase stays in [0, 1). It is equal to 4 places when the time moves by 0.25, NaN time
        // behaves like 0, and changing the third argument from 40 to 41 moves it.
        float phase = BiomeRules.Phase(3.25, 11, 40, 100);
        Assert.InRange(phase, 0f, .9999999f);
        Assert.Equal(phase, BiomeRules.Phase(3.25 + 1d / 4d, 11, 40, 100), 4);
        Assert.Equal(BiomeRules.Phase(0, 11, 40, 100), BiomeRules.Phase(double.NaN, 11, 40, 100));
        Assert.NotEqual(phase, BiomeRules.Phase(3.25, 11, 41, 100));
        // The baseline can strike; each following line changes one input and blocks the strike:
        // first flag false, second true, fifth true, phase .75, the sixth value .5, or last flag
        // true.
        Assert.True(BiomeRules.CanStrike(true, false, true, true, false, .85f, 1.0, false));
        Assert.False(BiomeRules.CanStrike(false, false, true, true, false, .85f, 1.0, false));
        Assert.False(BiomeRules.CanStrike(true, true, true, true, false, .85f, 1.0, false));
        Assert.False(BiomeRules.CanStrike(true, false, true, true, true, .85f, 1.0, false));
        Assert.False(BiomeRules.CanStrike(true, false, true, true, false, .75f, 1.0, false));
        Assert.False(BiomeRules.CanStrike(true, false, true, true, false, .85f, .5, false));
        Assert.False(BiomeRules.CanStrike(true, false, true, true, false, .85f, 1.0, true));
        // Snow enemies move at .7 with the flag true and 1.2 without it at phase .75, but at 1.05
        // at phase .1. Swamp gives 1.15, Volcano 1.9 and Temperate stays 1.
        Assert.Equal(.7f, BiomeRules.EnemySpeed(ExpansionBiome.Snow, .75f, true));
        Assert.Equal(1.2f, BiomeRules.EnemySpeed(ExpansionBiome.Snow, .75f, false));
        Assert.Equal(1.05f, BiomeRules.EnemySpeed(ExpansionBiome.Snow, .1f, false));
        Assert.Equal(1.15f, BiomeRules.EnemySpeed(ExpansionBiome.Swamp, .85f, false));
        Assert.Equal(1.9f, BiomeRules.EnemySpeed(ExpansionBiome.Volcano, .85f, false));
        Assert.Equal(1f, BiomeRules.EnemySpeed(ExpansionBiome.Temperate, .85f, false));
    }

    [Fact]
    public void CaptionsAndShelterHeightsFollowLanguageAndSiteType()
    {
        Assert.Equal("Bog Altar · guarded cache", BiomeCaptions.Poi(2, 1, false));
        Assert.Equal("갈대 낚시꾼 오두막 · 쉼터와 상인", BiomeCaptions.Poi(2, 0, true));
        Assert.Equal("Obsidian Spire · Awaken the seal to summon its guards", BiomeCaptions.Seal(3, 1, true, false));
        Assert.Equal("흑요석 첨탑 · 승리의 봉인: 모든 수호자를 처치하세요", BiomeCaptions.Seal(3, 1, false, true));
        Assert.Equal("Frost fissure · ERUPTING! Leave the circle", BiomeCaptions.Hazard(1, true, true, false));
        Assert.Equal("독기 균열 · 곧 분출합니다", BiomeCaptions.Hazard(2, false, true, true));
        Assert.Equal("Eruption vent · Dormant", BiomeCaptions.Hazard(3, false, false, false));
        // On flat ground at 5 the floor top is 5.75. With rotation 90 and ground 8 beyond x = 5.5
        // it is 8.75, the same 0.75 over the higher ground. NaN ground throws.
        Assert.Equal(5.75f, BiomeFoundationRules.FloorTop(0, 0, 0, (x, z) => 5f));
        Assert.Equal(5.75f + 3f, BiomeFoundationRules.FloorTop(0, 0, 90, (x, z) => x > 5.5f ? 8f : 5f), 3);
        Assert.Throws<InvalidOperationException>(() => BiomeFoundationRules.FloorTop(0, 0, 0, (x, z) => float.NaN));
        // Contents sit at 5.85 for type 0, 0.1 above the floor, and at 5.1 for type 1, 0.1 above
        // ground 5.
        Assert.Equal(5.85f, BiomeFoundationRules.ContentsY(0, 5, 5.75f), 4);
        Assert.Equal(5.1f, BiomeFoundationRules.ContentsY(1, 5, 5.75f), 4);
    }

    /// <summary>
    /// Puts player 6 on the start seal. A chest request while locked leaves the chest unused. As
    /// host in Playing state, interacting with the seal removes it and spawns guards with ids from
    /// plan id + 48. A frame places the victory seal. Killing each guard with 1000 damage and
    /// running a frame removes it and records it, after which the chest opens.
    /// </summary>
    [Fact]
    public void AwakeningSealSpawnsGuardsOnTheGroundAndTheirDeathsUnlockTheChest()
    {
        using var world = BiomeWorld.Build();
        var site = BiomeExpansion.Pois.First(p => p.Type == 1);
        Chest chest = ChestManager.Instance.chests[site.ChestId];
        var interact = chest.GetComponent<ChestInteract>();
        BiomeWorld.Player(6, ResourceManager.Instance.list[site.StartId].transform.position);
        Assert.Equal("Guarded cache · awaken seal and defeat all guards", interact.GetName());
        ServerHandle.RequestChest(6, Started.Written(site.ChestId, true));
        Assert.False(chest.inUse);
        if (LocalClient.instance == null) BiomeWorld.Made("Biome test client").AddComponent<LocalClient>();
        LocalClient.serverOwner = true;
        GameManager.state = GameManager.GameState.Playing;
        try
        {
            ServerHandle.ItemInteract(6, Started.Written(site.StartId));
            Assert.False(ResourceManager.Instance.list.ContainsKey(site.StartId));
            int count = BiomeRules.Guards(BiomeExpansion.Settings.EnemyDensity);
            Mob[] guards = Enumerable.Range(site.Plan.Id + 48, count).Select(id => MobManager.Instance.mobs[id]).ToArray();
            Assert.Equal(count, site.Encounter.ActiveGuardCount);
            Assert.All(guards, g => Assert.True(g.agent.isOnNavMesh));
            EngineLoop.Frame(.6f);
            Assert.True(ResourceManager.Instance.list.ContainsKey(site.VictoryId));
            foreach (Mob guard in guards) ServerHandle.PlayerDamageMob(6, Started.Written(guard.id, 1000, 0f, 0, guard.transform.position, 0));
            EngineLoop.Frame(.6f);
            Assert.False(ResourceManager.Instance.list.ContainsKey(site.VictoryId));
            Assert.True(BiomeExpansion.WasRemoved(site.VictoryId));
            Assert.Equal("Open chest", interact.GetName());
            ServerHandle.RequestChest(6, Started.Written(site.ChestId, true));
            Assert.True(chest.inUse);
        }
        finally { LocalClient.serverOwner = false; GameManager.state = GameManager.GameState.Loading; GameManager.players.Remove(6); Server.clients.Remove(6); }
    }

    /// <summary>
    /// A client deals no environment damage. On the host, Swamp, Snow and Volcano deal 6, 5 and 8,
    /// 19 in total, which leaves 81 HP from the starting 100 and adds 19 to DamageTaken. At 3 HP a
    /// Volcano hit deals only the remaining 3 and kills.
    /// </summary>
    [Fact]
    public void HostEnvironmentDamageUsesBiomeRawDamageAndSkipsClients()
    {
        using var world = BiomeWorld.Build();
        if (PowerupInventory.Instance == null) BiomeWorld.Made("Biome test powerups").AddComponent<PowerupInventory>();
        var player = BiomeWorld.Player(5, BiomeWorld.Center(ExpansionBiome.Swamp));
        LocalClient.serverOwner = false;
        Assert.Equal(0, BiomeEnvironment.Damage(player, ExpansionBiome.Swamp, player.transform.position));
        LocalClient.serverOwner = true;
        try
        {
            Player record = Server.clients[5].player;
            int taken = record.stats["DamageTaken"];
            Assert.Equal(6, BiomeEnvironment.Damage(player, ExpansionBiome.Swamp, player.transform.position));
            Assert.Equal(5, BiomeEnvironment.Damage(player, ExpansionBiome.Snow, player.transform.position));
            Assert.Equal(8, BiomeEnvironment.Damage(player, ExpansionBiome.Volcano, player.transform.position));
            Assert.Equal(81, record.currentHp);
            Assert.Equal(taken + 19, record.stats["DamageTaken"]);
            record.currentHp = 3;
            Assert.Equal(3, BiomeEnvironment.Damage(player, ExpansionBiome.Volcano, player.transform.position));
            Assert.True(record.dead);
        }
        finally { LocalClient.serverOwner = false; GameManager.players.Remove(5); Server.clients.Remove(5); }
    }

    /// <summary>
    /// Inside snow, after 30 frames the fog colour is 45% of the way from native towards frost, and
    /// density rises from .002 to .0026, a factor of 1.3. One frame back on the plains restores
    /// both native values exactly.
    /// </summary>
    [Fact]
    public void SnowFogBlendsTowardsFrostThickensFrameAfterFrameAndIsNativeAgainOnThePlains()
    {
        using var world = BiomeWorld.Build();
        // With native red .2 and frost red .65, the expected red is .2 + .45 × .45 = .4025.
        Color native = new Color(.2f, .3f, .4f), expected = Color.Lerp(native, new Color(.65f, .78f, .88f), .45f);
        RenderSettings.fogDensity = .002f;
        var cycle = BiomeWorld.Made("Biome test day").AddComponent<DayCycle>();
        cycle.dayFog = cycle.nightFog = native;
        var camera = BiomeWorld.Made("Biome test camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>().transform.position = BiomeWorld.Center(ExpansionBiome.Snow);
        GameManager.state = GameManager.GameState.Playing;
        Host.Frames(30);
        Assert.Equal(expected.r, RenderSettings.fogColor.r, 3);
        Assert.Equal(expected.b, RenderSettings.fogColor.b, 3);
        Assert.Equal(.0026f, RenderSettings.fogDensity, 5);
        camera.transform.position = new Vector3(0f, 10f, 0f);
        Host.Frames(1);
        Assert.Equal(native.r, RenderSettings.fogColor.r, 3);
        Assert.Equal(.002f, RenderSettings.fogDensity, 5);
    }

    /// <summary>
    /// A missing generated texture yields a 4-pixel-wide texture named after the key, and a log
    /// line naming it.
    /// </summary>
    [Fact]
    public void MissingGeneratedTextureFallsBackToAFlatTexture()
    {
        _ = Started.Plugin;
        Texture2D texture = GeneratedBiomeAssets.Texture("ice");
        Assert.Equal("Imagegen Biome Fallback ice", texture.name);
        Assert.Equal(4, texture.width);
        Assert.Contains("using flat fallback for ice", BiomeWorld.Log());
    }

    /// <summary>
    /// Materials are cached by colour and glow flag: the same colour returns the same object, while
    /// glow or a different red (127/255) gives another. Reset in finally clears the static cache.
    /// </summary>
    [Fact]
    public void SceneryMaterialsAreSharedPerColourAndGlow()
    {
        _ = Started.Plugin;
        try
        {
            var red = BiomeVisuals.Material(new Color(1f, 0f, 0f));
            Assert.Same(red, BiomeVisuals.Material(new Color(1f, 0f, 0f)));
            Assert.NotSame(red, BiomeVisuals.Material(new Color(1f, 0f, 0f), true));
            Assert.NotSame(red, BiomeVisuals.Material(new Color(127 / 255f, 0f, 0f), true));
        }
        finally { BiomeVisuals.Reset(); }
    }

    /// <summary>
    /// A wolf spawned in snow gains a Snow variant component and a child whose name contains the
    /// frost mane, while a goblin spawned at the same point gets no variant. With a target and host
    /// authority, one frame scales the wolf's agent speed by the Snow enemy speed at the phase for
    /// its id.
    /// </summary>
    [Fact]
    public void NativeWolvesInSnowBecomeFrostVariantsButGoblinsDoNot()
    {
        using var world = BiomeWorld.Build();
        Vector3 snow = BiomeWorld.Center(ExpansionBiome.Snow);
        var spawner = MobSpawner.Instance;
        int wolf = spawner.allMobs.First(m => m.name == "Wolf").id, goblin = spawner.allMobs.First(m => m.name == "Goblin").id;
        spawner.SpawnMob(snow, wolf, 770001, 1f, 1f);
        spawner.SpawnMob(snow, goblin, 770002, 1f, 1f);
        Mob frost = MobManager.Instance.mobs[770001], plain = MobManager.Instance.mobs[770002];
        for (int i = 0; i < 3; i++) EngineLoop.Frame(.1f);
        Assert.Equal(ExpansionBiome.Snow, frost.GetComponent<BiomeEnemyVariant>().Biome);
        Assert.Contains(frost.GetComponentsInChildren<Transform>(true), t => t.name.Contains("Frost Wolf Mane"));
        Assert.Null(plain.GetComponent<BiomeEnemyVariant>());
        frost.target = BiomeWorld.Player(7, snow + Vector3.forward * 20f).transform;
        float native = frost.agent.speed;
        LocalClient.serverOwner = true;
        GameManager.state = GameManager.GameState.Playing;
        try
        {
            EngineLoop.Frame(.1f);
            Assert.True(frost.agent.isOnNavMesh);
            Assert.Equal(native * BiomeRules.EnemySpeed(ExpansionBiome.Snow, BiomeEnvironment.Phase(frost.id), false), frost.agent.speed, 3);
        }
        finally { LocalClient.serverOwner = false; GameManager.state = GameManager.GameState.Loading; GameManager.players.Remove(7); Server.clients.Remove(7); }
        // Mobs spawned here are not in the made list, so they are removed from the manager by id.
        MobManager.Instance.mobs.Remove(770001); MobManager.Instance.mobs.Remove(770002);
    }

    /// <summary>
    /// The spawner gains 15 biome monsters, five of them for Snow, and Volcano role 4 is Eruption
    /// Dave. On the host, a wolf spawn is replaced by the role 0 monster of the biome at that
    /// point, a wolf on the plains stays a wolf, and a cow stays a cow even in snow. A server spawn
    /// 30 m from a snow player becomes the Snow monster, lands on the NavMesh and stays inside
    /// Snow.
    /// </summary>
    [Fact]
    public void SpawnerInstallsFifteenBiomeMonstersAndSwapsSpawnsByBiome()
    {
        using var world = BiomeWorld.Build();
        var spawner = MobSpawner.Instance;
        Assert.Equal(15, spawner.allMobs.Count(m => BiomeMonsterCatalog.TryGet(m.id, out _)));
        Assert.Equal(new[] { "Rime Wolf", "Frost Goblin", "Glacial Golem", "Snowrunner Dave", "Blizzard Dave" },
            BiomeMonsterCatalog.Definitions.Where(d => d.Biome == ExpansionBiome.Snow).Select(d => d.Name));
        Assert.Equal("Eruption Dave", BiomeMonsterCatalog.For(ExpansionBiome.Volcano, 4).name);
        int wolf = spawner.allMobs.First(m => m.name == "Wolf").id, cow = spawner.allMobs.First(m => m.name == "Cow").id;
        LocalClient.serverOwner = true;
        try
        {
            Assert.Equal(BiomeMonsterCatalog.For(ExpansionBiome.Snow, 0).id, BiomeMonsterCatalog.Replacement(wolf, BiomeWorld.Center(ExpansionBiome.Snow)));
            Assert.Equal(BiomeMonsterCatalog.For(ExpansionBiome.Swamp, 0).id, BiomeMonsterCatalog.Replacement(wolf, BiomeWorld.Center(ExpansionBiome.Swamp)));
            Assert.Equal(wolf, BiomeMonsterCatalog.Replacement(wolf, new Vector3(0f, 10f, 0f)));
            Assert.Equal(cow, BiomeMonsterCatalog.Replacement(cow, BiomeWorld.Center(ExpansionBiome.Snow)));
            var player = BiomeWorld.Player(8, BiomeWorld.Center(ExpansionBiome.Snow));
            spawner.ServerSpawnNewMob(770020, wolf, player.transform.position + Vector3.right * 30f);
            Mob placed = MobManager.Instance.mobs[770020];
            Assert.Same(BiomeMonsterCatalog.For(ExpansionBiome.Snow, 0), placed.mobType);
            Assert.True(placed.agent.isOnNavMesh);
            Assert.Equal(ExpansionBiome.Snow, BiomeExpansion.Sample(placed.transform.position));
        }
        finally { LocalClient.serverOwner = false; MobManager.Instance.mobs.Remove(770020); GameManager.players.Remove(8); Server.clients.Remove(8); }
        // The Snow goblin trait is id 2, radius 2.5, windup 1.5, cooldown 13, slow .75 for 2 s.
        // Contains holds for a first argument of 2 but not 3, with the other arguments unchanged.
        var trait = BiomeMonsterTraits.Get(ExpansionBiome.Snow, BiomeMonsterRole.Goblin);
        Assert.Equal((2, 2.5f, 1.5f, 13f, .75f, 2f), (trait.Id, trait.Radius, trait.Windup, trait.Cooldown, trait.Slow, trait.Duration));
        Assert.True(BiomeMonsterTraits.Contains(trait, 2, 0, 0, 1, 0));
        Assert.False(BiomeMonsterTraits.Contains(trait, 3, 0, 0, 1, 0));
    }

    /// <summary>
    /// Builds only a scope, with no world. Packet 267 carrying (.75, 2) sets the local speed
    /// multiplier to .75, and a second packet (.2, 2) leaves it at .75. Reset in finally clears the
    /// static condition state.
    /// </summary>
    [Fact]
    public void ClientSlowPacketSlowsTheLocalPlayer()
    {
        using var scope = new BiomeWorld.Scope();
        if (PowerupInventory.Instance == null) BiomeWorld.Made("Biome test powerups").AddComponent<PowerupInventory>();
        LocalClient.InitializeClientData();
        LocalClient.serverOwner = false;
        GameManager.state = GameManager.GameState.Playing;
        try
        {
            LocalClient.packetHandlers[267](Started.Written(.75f, 2f));
            Assert.Equal(.75f, PowerupInventory.Instance.GetSpeedMultiplier(null), 3);
            LocalClient.packetHandlers[267](Started.Written(.2f, 2f));
            Assert.Equal(.75f, PowerupInventory.Instance.GetSpeedMultiplier(null), 3);
        }
        finally { BiomePlayerConditions.Reset(); GameManager.state = GameManager.GameState.Loading; }
    }

    /// <summary>
    /// Each of the nine minerals registers its ore, bar, sword and armour in the catalogue under
    /// their ids. The ore processes into the bar, the sword maps back to its mineral, and the sword
    /// tier equals the mining tier. Mithril Sword belongs to no mineral.
    /// </summary>
    [Fact]
    public void CatalogueGainsNineBiomeMetalsWithGearBetweenMithrilAndAdamantiteThatTheMineralAuditPasses()
    {
        using var world = BiomeWorld.Build();
        var manager = ItemManager.Instance;
        Assert.Equal(9, BiomeMinerals.Definitions.Length);
        foreach (var mineral in BiomeMinerals.Definitions)
        {
            foreach (var item in new[] { mineral.Ore, mineral.Bar, mineral.Sword }.Concat(mineral.Armor))
                Assert.Same(item, manager.allItems[item.id]);
            Assert.Same(mineral.Bar, mineral.Ore.processedItem);
            Assert.Same(mineral, BiomeMinerals.For(mineral.Sword));
            Assert.Equal(mineral.MiningTier, mineral.Sword.tier);
        }
        var rime = BiomeMinerals.Definitions.First(m => m.Name == "Rimeiron");
        var pyro = BiomeMinerals.Definitions.First(m => m.Name == "Pyroclast");
        var cinder = BiomeMinerals.Definitions.First(m => m.Name == "Cinderite");
        Assert.Equal((40, 60, 50), (rime.Sword.attackDamage, pyro.Sword.attackDamage, cinder.Sword.attackDamage));
        Assert.Equal((4, 8), (rime.Armor[0].armor, pyro.Armor[0].armor));
        Assert.Equal((4, 1f), (pyro.MiningTier, pyro.Power));
        Assert.Equal("Rimeiron Pants", rime.Armor[2].name);
        Assert.Null(BiomeMinerals.For(manager.GetItemByName("Mithril Sword")));

        // The world audit's mineral check (J55) on this world, with the host's player, client, hotbar and anvil.
        BiomeWorld.Player(0, BiomeWorld.Center(ExpansionBiome.Snow)).gameObject.AddComponent<PlayerMovement>();
        var host = BiomeWorld.Made("Biome test host");
        host.AddComponent<LocalClient>(); host.AddComponent<Hotbar>(); host.AddComponent<PowerupInventory>();
        // First throws unless an existing CraftingUI named Anvil UI is found.
        host.AddComponent<OtherInput>().anvil = UnityEngine.Object.FindObjectsOfType<CraftingUI>().First(ui => ui.name == "Anvil UI");
        LocalClient.serverOwner = true;
        GameManager.state = GameManager.GameState.Playing;
        try
        {
            // The file callback returns true for every check. The audit coroutine gets up to 40
            // frames of 0.1 s (4 s) to report success before the assertion.
            Started.Plugin.StartCoroutine(BiomeMineralNativeAudit.Run(host.AddComponent<Camera>(), new System.Text.StringBuilder(), (file, name) => true));
            for (int frame = 0; frame < 40 && !BiomeMineralNativeAudit.Passed; frame++) EngineLoop.Frame(.1f);
            Assert.True(BiomeMineralNativeAudit.Passed);
        }
        finally { LocalClient.serverOwner = false; GameManager.state = GameManager.GameState.Loading; GameManager.players.Remove(0); Server.clients.Remove(0); }
    }

    /// <summary>
    /// A bare mob with id 770010 and agent speed 10 is registered by hand. A sync packet (2.5, -1)
    /// sets the speed to 2.5. Packets with speed 900, or with a third value of 7, leave it at 2.5.
    /// </summary>
    [Fact]
    public void ClientEquipmentPacketSetsTheMobSpeed()
    {
        using var scope = new BiomeWorld.Scope();
        if (MobManager.Instance == null) BiomeWorld.Made("Biome test MobManager").AddComponent<MobManager>();
        var go = BiomeWorld.Made("Biome test frozen mob");
        var agent = go.AddComponent<NavMeshAgent>();
        var mob = go.AddComponent<Mob>();
        mob.agent = agent; mob.id = 770010; agent.speed = 10f;
        mob.mobType = ScriptableObject.CreateInstance<MobType>();
        MobManager.Instance.mobs[mob.id] = mob;
        LocalClient.InitializeClientData();
        LocalClient.serverOwner = false;
        try
        {
            LocalClient.packetHandlers[BiomeEquipmentEffects.SyncPacket](Started.Written(mob.id, 2.5f, -1));
            Assert.Equal(2.5f, agent.speed);
            LocalClient.packetHandlers[BiomeEquipmentEffects.SyncPacket](Started.Written(mob.id, 900f, -1));
            Assert.Equal(2.5f, agent.speed);
            LocalClient.packetHandlers[BiomeEquipmentEffects.SyncPacket](Started.Written(mob.id, 1f, 7));
            Assert.Equal(2.5f, agent.speed);
        }
        finally { MobManager.Instance.mobs.Remove(mob.id); BiomeEquipmentEffects.Reset(); }
    }

    /// <summary>
    /// Chances are .35 for Snow rank 1, .25 for Volcano rank 2 and 0 for Swamp rank 3. A roll
    /// succeeds only below the chance (.2 but not .25), and NaN or negative rolls fail. Speed
    /// returns 0, .7, .8 or 1 for the listed arguments, and NextDot gives 6 or 5.5.
    /// </summary>
    [Fact]
    public void GearAilmentsRollByRankAndFreezeOnlySlowsBosses()
    {
        Assert.Equal(.35f, BiomeAilmentRules.Chance(ExpansionBiome.Snow, 1));
        Assert.Equal(.25f, BiomeAilmentRules.Chance(ExpansionBiome.Volcano, 2));
        Assert.Equal(0f, BiomeAilmentRules.Chance(ExpansionBiome.Swamp, 3));
        Assert.True(BiomeAilmentRules.Roll(ExpansionBiome.Swamp, 2, .2f));
        Assert.False(BiomeAilmentRules.Roll(ExpansionBiome.Swamp, 2, .25f));
        Assert.False(BiomeAilmentRules.Roll(ExpansionBiome.Swamp, 1, float.NaN));
        Assert.False(BiomeAilmentRules.Roll(ExpansionBiome.Swamp, 1, -.1f));
        Assert.Equal(0f, BiomeAilmentRules.Speed(1, 2, 0, false));
        Assert.Equal(.7f, BiomeAilmentRules.Speed(1, 2, 0, true));
        Assert.Equal(.8f, BiomeAilmentRules.Speed(3, 2, 4, false));
        Assert.Equal(1f, BiomeAilmentRules.Speed(5, 2, 4, false));
        Assert.Equal(6f, BiomeAilmentRules.NextDot(5, 4, 5.5f));
        Assert.Equal(5.5f, BiomeAilmentRules.NextDot(5, 8, 5.5f));
    }
}
