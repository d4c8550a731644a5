/*
 * Builds and tears down the biome expansion on top of the native world. Build derives a biome
 * layout from the native height map and places each planned landmark on a checked site. It clones
 * native chest, bed and ore templates, adds traders, guarded encounters and mineral fields, then
 * surface tint, water and scenery, and last computes a SHA-256 layout signature. Every spawned
 * object is registered with ResourceManager under a deterministic id and tracked in Objects, so
 * Reset removes exactly what was added. Removed ids, chest contents and active guard waves survive
 * Reset while the world instance and seed stay the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace MuckReforged
{
    static class BiomeExpansion
    {
        /// <summary>
        /// Lowercase hex SHA-256 from ComputeSignature. It is empty until a build succeeds and
        /// again after Reset.
        /// </summary>
        internal static string LayoutSignature { get; private set; } = "";
        /// <summary>
        /// Exception type and message of the last failed build. Each build that gets past the early
        /// return clears it.
        /// </summary>
        internal static string LastError { get; private set; } = "";
        internal static readonly List<BiomePoi> Pois = new List<BiomePoi>();
        /// <summary>
        /// Every object added through Register, by native id. Reset walks this map to unregister
        /// and destroy them.
        /// </summary>
        static readonly Dictionary<int, GameObject> Objects = new Dictionary<int, GameObject>();
        /// <summary>
        /// Ids consumed in play; NoteRemoved only accepts ids found in Objects. The set is cleared
        /// only when the world instance or seed changes, so rebuilds of the same world skip these
        /// objects.
        /// </summary>
        static readonly HashSet<int> Removed = new HashSet<int>();
        /// <summary>
        /// Chest cells kept by Reset, keyed by chest id, so CreateChest can hand the same item
        /// instances back after a rebuild.
        /// </summary>
        static readonly Dictionary<int, InventoryItem[]> ContainerMemory = new Dictionary<int, InventoryItem[]>();
        static readonly Dictionary<string, GameObject> ResourceTemplates = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every deposit site chosen during this build, including sites skipped as removed.
        /// Deposits use it for spacing, and the signature includes it.
        /// </summary>
        static readonly Dictionary<int, Vector3> PlannedResourcePositions = new Dictionary<int, Vector3>();
        /// <summary>
        /// Clones instantiated but not yet registered. Reset destroys them when a build fails
        /// partway.
        /// </summary>
        static readonly HashSet<GameObject> PendingClones = new HashSet<GameObject>();
        /// <summary>
        /// Spatial hash of native resource bounds, keyed by Key over 32-unit cells, which Clear
        /// queries.
        /// </summary>
        static readonly Dictionary<long, List<Bounds>> Occupied = new Dictionary<long, List<Bounds>>();
        /// <summary>
        /// World instance and seed that Removed, ContainerMemory and the remembered guard waves
        /// belong to.
        /// </summary>
        private static World memoryWorld;
        private static int memorySeed;
        static string settingsSignature;

        internal static bool StructuresEnabled { get { return true; } }
        internal static bool Built { get; private set; }
        internal static int BuildCalls { get; private set; }
        internal static int ResetCalls { get; private set; }
        internal static int BuildGeneration { get; private set; }
        internal static int SpawnedPoiCount { get { return Pois.Count; } }
        /// <summary>
        /// Counts owned ids whose native resource-list entry still points at the same object.
        /// </summary>
        internal static int RegisteredObjectCount
        {
            get
            {
                return Objects.Count(p => p.Value != null
                    && ResourceManager.Instance?.list != null
                    && ResourceManager.Instance.list.TryGetValue(p.Key, out GameObject registered)
                    && registered == p.Value);
            }
        }
        /// <summary>
        /// Number of biomes that have a center cell; a negative entry in Centers means none.
        /// </summary>
        internal static int BiomeCount { get { return Layout != null ? Layout.Centers.Count(i => i >= 0) : 0; } }
        internal static int SceneryCount { get; private set; }
        internal static int SurfaceVertexCount { get; private set; }
        internal static int SpawnedResourceCount { get; private set; }
        internal static BiomeLayout Layout { get; private set; }
        internal static int Seed { get; private set; }
        internal static WorldGenerationSettings Settings { get; private set; }
        internal static MeshCollider Terrain { get; private set; }
        internal static GameObject Root { get; private set; }
        /// <summary>
        /// Optional outside veto on a point and radius, checked by ValidSite and deposit placement;
        /// null allows every point.
        /// </summary>
        internal static Func<Vector3, float, bool> PlacementAllowed { get; set; }

        internal static void Build(int seed)
        {
            BuildCalls++;
            WorldGenerationSettings settings = WorldGenerationRuntime.Active.Normalized();
            // Once built, a repeat call with the same seed, world instance and settings signature
            // does nothing. Anything else tears the old build down first.
            if (Built && Seed == seed && memoryWorld == World.Instance && settingsSignature == settings.Signature()) return;
            Reset();
            // The persistent memories only apply to one world and seed, so a change discards them,
            // destroying kept chest items.
            if (memoryWorld != World.Instance || memorySeed != seed)
            {
                Removed.Clear();
                DestroyContainerMemory();
                BiomeEncounter.ClearRebuildMemory();
                memoryWorld = World.Instance;
                memorySeed = seed;
            }
            Seed = seed;
            Settings = settings;
            settingsSignature = settings.Signature();
            LastError = "";
            // Biomes disabled, generator version 0 or zero total percentages leave the expansion
            // unbuilt without an error; Built stays false.
            if (settings.GeneratorVersion < 1 || !settings.EnableBiomes || settings.SnowPercent + settings.SwampPercent + settings.VolcanoPercent == 0) return;
            try
            {
                Terrain = UnityEngine.Object.FindObjectOfType<MapDisplay>()?.meshCollider;
                // Fails before anything is created when the terrain, water, height map or native
                // managers are not yet set up.
                if (World.Instance?.water == null || Terrain?.sharedMesh == null || MapGenerator.Instance?.heightMap == null
                    || ResourceManager.Instance?.list == null || ChestManager.Instance?.chests == null || ItemManager.Instance?.allItems == null)
                    throw new InvalidOperationException("Biome generation ran before native terrain/catalog/container managers were ready.");
                Layout = CreateLayout(seed, settings, Terrain);
                // Checks an enemy template for every biome with a center before any object exists,
                // so an encounter cannot fail for want of a type later on.
                foreach (ExpansionBiome required in GetCenters().Select(c => c.Key))
                    if (BiomeEncounter.EnemyType(required) == null) throw new InvalidOperationException("Required native biome enemy unavailable: " + required);
                // Occupancy and ore templates are read from the native list before biome objects
                // are registered, so clones neither block sites nor serve as templates.
                CacheOccupied();
                CacheResourceTemplates();
                Root = new GameObject("Reforged Biome Expansion");
                // The plan's extent scales with the chunk size; a mapChunkSize of 241 gives 1100 *
                // 240 / 240 = 1100. Landmarks go in ascending Id so each sees the same earlier
                // POIs through IsReserved, which keeps placement repeatable.
                foreach (WorldGenerationPlan.LandmarkEntry entry in WorldGenerationPlan.Create(seed, settings, 1100f * (MapGenerator.mapChunkSize - 1f) / 240f).Landmarks.OrderBy(p => p.Id))
                {
                    ExpansionBiome biome = (ExpansionBiome)entry.Biome;
                    // These three kinds become type 0 sites, and every other kind type 1.
                    int type = entry.Kind == WorldLandmarkKind.IceWatchtower || entry.Kind == WorldLandmarkKind.SunkenHut || entry.Kind == WorldLandmarkKind.LavaForge ? 0 : 1;
                    Vector3 point;
                    if (!TryFindPoi(entry, biome, type, out point))
                        throw new InvalidOperationException("Cannot place " + entry.StableId + " on clear, dry " + biome + " land.");
                    BiomePoi poi = new BiomePoi { Plan = entry, Biome = biome, Type = type, Position = point };
                    poi.Root = new GameObject(poi.Name);
                    poi.Root.transform.SetParent(Root.transform, false);
                    poi.Root.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, entry.YawDegrees, 0f));
                    BiomeVisuals.AuthorPoi(poi);
                    CreateChest(poi);
                    if (type == 0) { CreateTrader(poi); CreateFurnishing(poi, BedRegistry.Item, 11, new Vector3(-3f, 0f, 2f)); }
                    else { poi.Encounter = poi.Root.AddComponent<BiomeEncounter>(); poi.Encounter.Initialize(poi); CreateDeposits(poi); }
                    Pois.Add(poi);
                    SetStructureVisibility(poi);
                }
                // Every biome with land cells must end up with a center and at least one POI of
                // each type, or the build fails.
                for (int biome = 1; biome <= 3; biome++)
                    if (Layout.Counts[biome] > 0 && (Layout.Centers[biome] < 0 || !Pois.Any(p => (int)p.Biome == biome && p.Type == 0) || !Pois.Any(p => (int)p.Biome == biome && p.Type == 1)))
                        throw new InvalidOperationException("A required biome or authored POI type is missing: " + (ExpansionBiome)biome);
                // Mineral fields come after the POIs, so IsReserved and the spacing list already
                // include the sites and their deposits.
                if (settings.GeneratorVersion >= 2) CreateMineralFields();
                SurfaceVertexCount = BiomeVisuals.Surface(Root.transform, Terrain);
                BiomeWater.Shores(Root.transform, Terrain);
                BiomeWater.Build(Root.transform);
                // A tint that covered no dry-land vertex is a failure even though all POIs were
                // placed.
                if (SurfaceVertexCount == 0)
                    throw new InvalidOperationException("Biome surface tint did not produce any dry-land vertices.");
                SceneryCount = BiomeVisuals.Scatter(Root.transform);
                BiomeTreeAccents.Apply();
                // The signature is computed only after every POI and deposit position is final.
                LayoutSignature = ComputeSignature();
                Root.AddComponent<BiomeEnvironmentController>().Initialize();
                // Built and BuildGeneration change only after layout, POIs and visuals succeeded;
                // the grass and palette components are added after that.
                Built = true;
                BuildGeneration++;
                Root.AddComponent<BiomeGrassController>();
                BiomeGrassVisuals.Reconcile();
                Root.AddComponent<BiomeTreePalette>();
                Plugin.Log.LogInfo(Audit());
            }
            catch (Exception exception) { LastError = exception.GetType().Name + ": " + exception.Message; Reset(); RunSaveService.InvalidateLiveCheckpoint("Biome generation failed: " + LastError); throw; }
        }

        static BiomeLayout CreateLayout(int seed, WorldGenerationSettings settings, MeshCollider terrain)
        {
            float[,] terrainHeights = MapGenerator.Instance.heightMap;
            int nativeWidth = terrainHeights.GetLength(0), nativeDepth = terrainHeights.GetLength(1);
            // Downsamples the native grid to at most about 193 samples per side, with a step of at
            // least 2. A 241-wide map gives ceil(240 / 192) = 2, so 121 columns; a 481-wide map
            // gives step 3 and 161 columns.
            int step = Math.Max(2, (int)Math.Ceiling(Math.Max(nativeWidth - 1, nativeDepth - 1) / 192d));
            int width = (nativeWidth - 1) / step + 1, depth = (nativeDepth - 1) / step + 1;
            float[] heights = new float[width * depth];
            TerrainData data = MapGenerator.Instance.terrainData;
            // The native mesh is centred on its local origin, so the layout origin is the world
            // position of the local minimum corner.
            float minX = -(nativeWidth - 1) * .5f, minZ = -(nativeDepth - 1) * .5f;
            Vector3 origin = terrain.transform.TransformPoint(new Vector3(minX, 0f, minZ));
            Vector3 worldStep = terrain.transform.TransformVector(new Vector3(step, 0f, step));
            // Layout maps world x and z to cells by origin and step alone, so rotation about y or
            // a non-positive scale would misplace every cell.
            if (worldStep.x <= 0f || worldStep.z <= 0f || Mathf.Abs(terrain.transform.eulerAngles.y) > .01f)
                throw new InvalidOperationException("Biome layout requires the native axis-aligned terrain transform.");
            for (int z = 0; z < depth; z++) for (int x = 0; x < width; x++)
            {
                // The height map's second index runs opposite to local z, hence nativeDepth - 1 -
                // z * step. Heights go through the same curve and multiplier as the terrain and
                // are then transformed into world y.
                float height = data.heightCurve.Evaluate(terrainHeights[x * step, nativeDepth - 1 - z * step]) * data.heightMultiplier;
                heights[z * width + x] = terrain.transform.TransformPoint(new Vector3(minX + x * step, height, minZ + z * step)).y;
            }
            // The water surface height becomes the layout's water level; the percentages are
            // passed in the order snow, swamp, volcano.
            return new BiomeLayout(seed, width, depth, origin.x, origin.z, worldStep.x, worldStep.z, World.Instance.water.position.y,
                heights, new[] { settings.SnowPercent, settings.SwampPercent, settings.VolcanoPercent });
        }

        internal static ExpansionBiome Sample(Vector3 point)
        {
            // Without a layout every point counts as Temperate.
            return Layout != null ? Layout.Sample(point.x, point.y, point.z) : ExpansionBiome.Temperate;
        }

        /// <summary>Builds a disposable, evenly stepped exact layout preview for a current loaded terrain.</summary>
        internal static BiomeLayout PreviewCurrentTerrain(int seed, WorldGenerationSettings settings)
        {
            MeshCollider terrain = UnityEngine.Object.FindObjectOfType<MapDisplay>()?.meshCollider;
            if (terrain == null || MapGenerator.Instance?.heightMap == null || World.Instance?.water == null)
                throw new InvalidOperationException("No native terrain is available to preview.");
            WorldGenerationSettings normalized = (settings ?? WorldGenerationRuntime.Active).Normalized();
            // A disabled or version-0 setup is previewed with all biome percentages at zero.
            if (!normalized.EnableBiomes || normalized.GeneratorVersion == 0)
                normalized.SnowPercent = normalized.SwampPercent = normalized.VolcanoPercent = 0;
            return CreateLayout(seed, normalized, terrain);
        }

        internal static IEnumerable<KeyValuePair<ExpansionBiome, Vector3>> GetCenters()
        {
            // Centers is indexed by biome value 1 to 3, and a negative entry means that biome got
            // no center cell.
            if (Layout == null) yield break;
            for (int biome = 1; biome <= 3; biome++)
            {
                int cell = Layout.Centers[biome];
                if (cell >= 0) yield return new KeyValuePair<ExpansionBiome, Vector3>((ExpansionBiome)biome, new Vector3(Layout.X(cell), Layout.Heights[cell], Layout.Z(cell)));
            }
        }

        static void SetStructureVisibility(BiomePoi poi)
        {
            if (StructuresEnabled) return;
            poi.Root.SetActive(false);
            foreach (KeyValuePair<int, GameObject> entry in Objects.Where(entry => entry.Key >= poi.Plan.Id && entry.Key <= poi.Plan.Id + 11))
                if (entry.Value != null) entry.Value.SetActive(false);
        }

        internal static IEnumerable<KeyValuePair<string, Vector3>> GetPoiPositions()
        {
            if (!StructuresEnabled) return Array.Empty<KeyValuePair<string, Vector3>>();
            return Pois.Select(p => new KeyValuePair<string, Vector3>(p.Plan.StableId + ":" + p.Name, p.Position)).ToArray();
        }

        internal static IEnumerable<KeyValuePair<string, Vector3>> VisualAuditPoints()
        {
            foreach (KeyValuePair<ExpansionBiome, Vector3> center in GetCenters())
                yield return new KeyValuePair<string, Vector3>("biome-" + center.Key, center.Value);
            foreach (BiomePoi poi in Pois)
                yield return new KeyValuePair<string, Vector3>(poi.Plan.StableId + ":" + poi.Name, poi.Position);
        }

        internal static bool IsReserved(Vector3 point, float radius)
        {
            // Only horizontal distance counts, with an 18-unit margin. ValidSite's radius of 26
            // keeps new sites at least 44 units from every placed POI.
            return Pois.Any(p => new Vector2(point.x - p.Position.x, point.z - p.Position.z).sqrMagnitude < (radius + 18f) * (radius + 18f));
        }

        internal static bool Ground(Vector3 point, out RaycastHit hit)
        {
            hit = new RaycastHit();
            // The ray starts 20 units above the terrain's top and reaches past its bottom.
            // MeshCollider.Raycast tests only the terrain collider, so objects standing on the
            // ground are ignored.
            return Terrain != null && Terrain.Raycast(new Ray(new Vector3(point.x, Terrain.bounds.max.y + 20f, point.z), Vector3.down), out hit, Terrain.bounds.size.y + 100f);
        }

        /// <summary>
        /// Tries the plan's own candidates first, then up to 4096 layout cells. A swamp type 0 site
        /// also wants a water shore, and if none qualifies it settles for the first valid dry site.
        /// </summary>
        static bool TryFindPoi(WorldGenerationPlan.LandmarkEntry entry, ExpansionBiome biome, int type, out Vector3 point)
        {
            point = Vector3.zero;
            bool requireWater = biome == ExpansionBiome.Swamp && type == 0;
            for (int attempt = 0; attempt < entry.PlacementAttempts; attempt++)
                if (ValidSite(entry.Candidate(attempt), biome, out point)
                    && (!requireWater || BiomeVisuals.TryWaterShore(point, out Vector3 _))) return true;
            IEnumerable<int> candidates = Layout.Candidates(biome, entry.Seed);
            // OrderBy is stable, so cells no more than 8 units above water move to the front while
            // keeping the layout's candidate order.
            if (biome == ExpansionBiome.Swamp && type == 0) candidates = candidates.OrderBy(i => Layout.Heights[i] > Layout.Water + 8f ? 1 : 0);
            int remaining = 4096;
            Vector3 firstDry = Vector3.zero;
            bool foundDry = false;
            foreach (int cell in candidates)
            {
                if (--remaining < 0) break;
                if (ValidSite(new Vector3(Layout.X(cell), Layout.Heights[cell], Layout.Z(cell)), biome, out point))
                {
                    if (!requireWater || BiomeVisuals.TryWaterShore(point, out Vector3 _)) return true;
                    if (!foundDry) { firstDry = point; foundDry = true; }
                }
            }
            // No shore site was found, so the first dry site that passed ValidSite is used.
            if (foundDry) { point = firstDry; return true; }
            return false;
        }

        static bool ValidSite(Vector3 desired, ExpansionBiome biome, out Vector3 point)
        {
            point = Vector3.zero;
            RaycastHit center;
            // The center must be on ground with normal.y of at least 0.83 and more than 1 unit
            // above water, in the right biome and outside caves. It also needs to be free of
            // native resources within 10 units, clear of other POIs and allowed by the veto.
            if (!Ground(desired, out center) || center.normal.y < .83f || center.point.y <= Layout.Water + 1f || Sample(center.point) != biome || CaveNetwork.IsInside(center.point + Vector3.up) || !Clear(center.point, 10f) || IsReserved(center.point, 26f) || (PlacementAllowed != null && !PlacementAllowed(center.point, 18f))) return false;
            float low = center.point.y, high = center.point.y;
            // Four corners 8 units away on both axes are held to looser limits: normal.y of at
            // least 0.73 and more than 0.6 above water.
            Vector3[] offsets = { new Vector3(8, 0, 8), new Vector3(-8, 0, 8), new Vector3(8, 0, -8), new Vector3(-8, 0, -8) };
            foreach (Vector3 offset in offsets)
            {
                RaycastHit hit;
                if (!Ground(center.point + offset, out hit) || hit.normal.y < .73f || hit.point.y <= Layout.Water + .6f || Sample(hit.point) != biome || CaveNetwork.IsInside(hit.point + Vector3.up)) return false;
                low = Mathf.Min(low, hit.point.y); high = Mathf.Max(high, hit.point.y);
            }
            // Heights across the center and corners may span at most 3 units; corners at 10, 11.5,
            // 12 and 13.2 around a 12 center give 3.2 and reject the site.
            if (high - low > 3f) return false; point = center.point; return true;
        }

        /// <summary>
        /// Packs x into the high 32 bits and z, as unsigned, into the low bits, so negative cells
        /// do not collide; (1, -1) gives 8589934591.
        /// </summary>
        static long Key(int x, int z) { return (long)x << 32 ^ (uint)z; }

        /// <summary>
        /// Each native resource becomes one bounds box, starting as a 2-unit cube at its position
        /// and growing over its solid colliders. The box is filed under every 32-unit cell it
        /// overlaps.
        /// </summary>
        static void CacheOccupied()
        {
            Occupied.Clear();
            foreach (KeyValuePair<int, GameObject> pair in ResourceManager.Instance.list.OrderBy(p => p.Key))
            {
                GameObject resource = pair.Value;
                if (resource == null || Objects.ContainsKey(pair.Key)) continue;
                Collider[] colliders = resource.GetComponentsInChildren<Collider>(true);
                Bounds bounds = new Bounds(resource.transform.position, Vector3.one * 2f);
                foreach (Collider collider in colliders)
                    if (collider != null && !collider.isTrigger && collider.bounds.size.sqrMagnitude > .01f) bounds.Encapsulate(collider.bounds);
                // Boxes more than 400 units wide on x or z are left out of occupancy entirely.
                if (bounds.size.x > 400f || bounds.size.z > 400f) continue;
                // Floor division maps bounds to cell indices; x from -5 to 40 covers cells -1 to
                // 1.
                int minX = Mathf.FloorToInt(bounds.min.x / 32f), maxX = Mathf.FloorToInt(bounds.max.x / 32f), minZ = Mathf.FloorToInt(bounds.min.z / 32f), maxZ = Mathf.FloorToInt(bounds.max.z / 32f);
                for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
                {
                    long key = Key(x, z);
                    if (!Occupied.TryGetValue(key, out List<Bounds> list)) Occupied[key] = list = new List<Bounds>();
                    list.Add(bounds);
                }
            }
        }

        internal static bool Clear(Vector3 point, float radius)
        {
            // The test volume is radius * 2 wide, 8 tall and centred 3 units above the point, so
            // low ground clutter still counts.
            Bounds area = new Bounds(point + Vector3.up * 3f, new Vector3(radius * 2f, 8f, radius * 2f));
            int minX = Mathf.FloorToInt(area.min.x / 32f), maxX = Mathf.FloorToInt(area.max.x / 32f), minZ = Mathf.FloorToInt(area.min.z / 32f), maxZ = Mathf.FloorToInt(area.max.z / 32f);
            for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
                if (Occupied.TryGetValue(Key(x, z), out List<Bounds> list) && list.Any(b => b.Intersects(area))) return false;
            return true;
        }
        /// <summary>
        /// Also consults the ids the save service reported as removed at load.
        /// </summary>
        internal static bool WasRemoved(int id) { return Removed.Contains(id) || RunSaveService.WasRemovedAtLoad(id); }
        internal static bool OwnsObject(int id) { return Objects.ContainsKey(id); }
        internal static bool OwnsObject(int id, GameObject value) { return Objects.TryGetValue(id, out GameObject registered) && registered == value; }
        internal static bool OwnsChest(int id)
        {
            return Objects.TryGetValue(id, out GameObject root) && root != null
                && ChestManager.Instance?.chests != null && ChestManager.Instance.chests.TryGetValue(id, out Chest chest) && chest != null
                && root.GetComponentInChildren<Chest>(true) == chest;
        }
        internal static void ForgetContainer(int id) { ContainerMemory.Remove(id); }
        internal static void NoteRemoved(int id) { if (Objects.ContainsKey(id)) Removed.Add(id); }

        /// <summary>
        /// Refuses an id already used by the native list or this class, and checks that AddObject
        /// really stored this object. Only then is the object tracked and taken off the pending
        /// list.
        /// </summary>
        internal static void Register(int id, GameObject go)
        {
            if (ResourceManager.Instance.list.ContainsKey(id) || Objects.ContainsKey(id))
                throw new InvalidOperationException("Biome native ID collision: " + id);
            ResourceManager.Instance.AddObject(id, go);
            if (!ResourceManager.Instance.list.TryGetValue(id, out GameObject registered) || registered != go)
                throw new InvalidOperationException("Biome native registration failed: " + id);
            Objects.Add(id, go);
            PendingClones.Remove(go);
        }

        /// <summary>
        /// Tracks a fresh clone until Register claims it, so Reset can destroy it if the build
        /// throws in between.
        /// </summary>
        static GameObject TrackClone(GameObject go)
        {
            PendingClones.Add(go);
            return go;
        }

        /// <summary>
        /// Strips AddToResources and BuildDestruction from the clone and cancels BuildDestruction's
        /// pending Invoke calls. The clone's id and registration then come only from this class.
        /// </summary>
        static void StripGeneratorComponents(GameObject go)
        {
            foreach (AddToResources component in go.GetComponentsInChildren<AddToResources>(true))
            {
                component.enabled = false;
                UnityEngine.Object.Destroy(component);
            }
            foreach (BuildDestruction build in go.GetComponentsInChildren<BuildDestruction>(true))
            {
                build.CancelInvoke();
                build.enabled = false;
                UnityEngine.Object.Destroy(build);
            }
        }

        static void CacheResourceTemplates()
        {
            ResourceTemplates.Clear();
            foreach (KeyValuePair<int, GameObject> pair in ResourceManager.Instance.list.OrderBy(p => p.Key))
            {
                if (pair.Value == null) continue;
                HitableResource[] hitables = pair.Value.GetComponentsInChildren<HitableResource>(true);
                // Only resources with exactly one non-chest harvest component that has a drop
                // qualify.
                if (hitables.Length != 1 || hitables[0].dropItem == null || hitables[0] is HitableChest) continue;
                foreach (string material in new[] { "Coal", "Iron Ore", "Mithril Ore", "Adamantite Ore" })
                    if (!ResourceTemplates.ContainsKey(material) && CaveNetwork.NativeOreMatches(hitables[0], material.Replace(" Ore", ""))) ResourceTemplates.Add(material, pair.Value);
            }
        }

        static void CreateDeposits(BiomePoi poi)
        {
            // The density percent scales a base of 3, clamped between a floor of 3 (2 before
            // version 2) and 5. Density 50 gives ceil(1.5) = 2, raised to 3; density 300 gives 9,
            // capped at 5.
            int count = Math.Max(Settings.GeneratorVersion >= 2 ? 3 : 2, Math.Min(5, (int)Math.Ceiling(3 * Settings.ResourceDensity / 100.0)));
            for (int i = 0; i < count; i++)
            {
                // Deposit ids are Plan.Id + 30 + i. Odd indices get coal, and even ones the biome
                // ore: iron for Snow, mithril for Swamp, adamantite otherwise.
                int id = poi.Plan.Id + 30 + i;
                string material = i % 2 == 1 ? "Coal" : poi.Biome == ExpansionBiome.Snow ? "Iron Ore" : poi.Biome == ExpansionBiome.Swamp ? "Mithril Ore" : "Adamantite Ore";
                GameObject template;
                if (!ResourceTemplates.TryGetValue(material, out template) || template == null) throw new InvalidOperationException("Native biome deposit template unavailable: " + material);
                Vector3 position = default;
                bool found = false;
                for (int attempt = 0; attempt < 64; attempt++)
                {
                    float angle = (BiomeLayout.Hash(Seed, id, attempt + 411) % 360) * Mathf.Deg2Rad;
                    RaycastHit hit;
                    // The ring widens every 16 attempts by integer division: attempts 0 to 15 use
                    // radius 12, then 15, 18 and 21.
                    float radius = 12 + attempt / 16 * 3;
                    if (Ground(poi.Position + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius, out hit) && hit.normal.y >= .75f && Sample(hit.point) == poi.Biome && Clear(hit.point, 3f) && !CaveNetwork.IsInside(hit.point + Vector3.up)
                        && (PlacementAllowed == null || PlacementAllowed(hit.point, 3f))
                        && !PlannedResourcePositions.Values.Any(p => Vector3.Distance(p, hit.point) < 5f)) { position = hit.point; found = true; break; }
                }
                if (!found) throw new InvalidOperationException("No clear dry-land biome deposit backing: " + id);
                // The site is recorded even when the deposit was removed, so spacing and the
                // signature stay the same across rebuilds.
                PlannedResourcePositions.Add(id, position);
                if (WasRemoved(id)) continue;
                GameObject go = TrackClone(UnityEngine.Object.Instantiate(template));
                // The clone stays inactive while its components are stripped and its identity set,
                // and is enabled only after Register succeeded.
                go.SetActive(false);
                StripGeneratorComponents(go);
                go.transform.SetParent(null, true);
                go.name = poi.Name + " " + material + " Deposit";
                go.transform.SetPositionAndRotation(position, Quaternion.Euler(0, BiomeLayout.Hash(Seed, id, 721) % 360, 0));
                HitableResource hitable = go.GetComponentInChildren<HitableResource>(true);
                if (hitable == null) throw new InvalidOperationException("Biome deposit lost its native harvest component.");
                // From version 2, deposits cycle through the biome's minerals from highest rank
                // down by index modulo 3.
                if (Settings.GeneratorVersion >= 2)
                    BiomeMineralDeposits.Author(hitable, BiomeMinerals.Definitions.Where(m => m.Biome == poi.Biome).OrderByDescending(m => m.Rank).ElementAt(i % 3));
                hitable.SetId(id);
                hitable.SetDefaultScale(go.transform.localScale);
                Register(id, go);
                go.SetActive(true);
                SpawnedResourceCount++;
            }
        }

        static void CreateMineralFields()
        {
            for (int index = 0; index < BiomeMinerals.Definitions.Length; index++)
            {
                BiomeMineral mineral = BiomeMinerals.Definitions[index];
                if (Layout.Counts[(int)mineral.Biome] == 0) continue;
                // Base 8, 5 or 3 by rank times the effective area (capped at 3) times density
                // percent, clamped to 2..48. Rank 2, area 2 and density 100 give 10.
                int target = Math.Min(48, Math.Max(2, (int)Math.Ceiling((mineral.Rank == 3 ? 8 : mineral.Rank == 2 ? 5 : 3) * Math.Min(3f, WorldGenerationRuntime.EffectiveArea) * Settings.ResourceDensity / 100.0)));
                int created = 0;
                GameObject template;
                // Every field uses the mithril ore resource as template;
                // BiomeMineralDeposits.Author then restyles it for the mineral.
                if (!ResourceTemplates.TryGetValue("Mithril Ore", out template)) throw new InvalidOperationException("Biome mineral node template missing.");
                foreach (int cell in Layout.Candidates(mineral.Biome, 870 + index))
                {
                    if (created >= target) break;
                    RaycastHit hit;
                    if (!Ground(new Vector3(Layout.X(cell), Layout.Heights[cell], Layout.Z(cell)), out hit) || hit.normal.y < .75f || Sample(hit.point) != mineral.Biome || !Clear(hit.point, 3f) || IsReserved(hit.point, 8f) || CaveNetwork.IsInside(hit.point + Vector3.up)
                        || PlannedResourcePositions.Values.Any(point => Vector3.Distance(point, hit.point) < 7f)) continue;
                    if (PlacementAllowed != null && !PlacementAllowed(hit.point, 3f)) continue;
                    // Each mineral has its own block of 128 ids from a fixed base, and the cap of
                    // 48 keeps blocks apart. The counter also advances for removed sites, so ids
                    // stay stable.
                    int id = 1409286144 + index * 128 + created++;
                    PlannedResourcePositions.Add(id, hit.point);
                    if (WasRemoved(id)) continue;
                    GameObject go = TrackClone(UnityEngine.Object.Instantiate(template));
                    go.SetActive(false);
                    StripGeneratorComponents(go);
                    go.transform.SetParent(null, true);
                    go.name = mineral.Name + " Field Deposit";
                    go.transform.SetPositionAndRotation(hit.point, Quaternion.Euler(0, BiomeLayout.Hash(Seed, id, 871) % 360, 0));
                    HitableResource hitable = go.GetComponentInChildren<HitableResource>(true);
                    BiomeMineralDeposits.Author(hitable, mineral);
                    hitable.SetId(id);
                    hitable.SetDefaultScale(go.transform.localScale);
                    Register(id, go);
                    go.SetActive(true);
                    SpawnedResourceCount++;
                }
                // A mineral with no field site only logs a warning, because the guarded-site
                // deposits still provide it.
                if (created < 1) Plugin.Log.LogWarning("No extra clear field deposit for " + mineral.Name + "; guarded-site deposits remain available.");
            }
        }

        static void CreateChest(BiomePoi poi)
        {
            if (WasRemoved(poi.ChestId)) return;
            // Uses the lowest-id native item named exactly "Chest" that has a prefab.
            InventoryItem chestItem = ItemManager.Instance.allItems.Values.Where(i => i != null).OrderBy(i => i.id).FirstOrDefault(i => i.name == "Chest" && i.prefab != null);
            if (chestItem == null) throw new InvalidOperationException("Native Chest template unavailable.");
            GameObject go = TrackClone(UnityEngine.Object.Instantiate(chestItem.prefab, poi.Root.transform));
            go.name = poi.Name + " Supplies"; go.SetActive(false);
            StripGeneratorComponents(go);
            RaycastHit hit;
            // The chest stands 3 units forward in the POI's local space; its height comes from
            // BiomeFoundationRules so it can rest on a shelter floor.
            if (!Ground(poi.Root.transform.TransformPoint(new Vector3(0, 0, 3)), out hit)) throw new InvalidOperationException("POI chest has no terrain backing.");
            go.transform.position = new Vector3(hit.point.x, BiomeFoundationRules.ContentsY(poi.Type, hit.point.y, poi.ShelterFloorY), hit.point.z);
            // Detached after positioning, so Reset's destruction of the POI root does not take the
            // chest with it.
            go.transform.SetParent(null, true);
            Hitable hitable = go.GetComponentInChildren<Hitable>(true);
            Chest chest = go.GetComponentInChildren<Chest>(true);
            if (hitable == null || chest == null || chest.GetComponent<ChestInteract>() == null) throw new InvalidOperationException("Native Chest template lacks interaction/resource components.");
            hitable.SetId(poi.ChestId);
            if (hitable is HitableResource hitableResource) hitableResource.SetDefaultScale(go.transform.localScale);
            Register(poi.ChestId, go);
            ChestManager.Instance.AddChest(chest, poi.ChestId);
            // Restores cells kept by Reset if present, otherwise rolls fresh loot. The memory
            // entry is then dropped so DestroyContainerMemory cannot destroy items now held by a
            // live chest.
            chest.cells = ContainerMemory.TryGetValue(poi.ChestId, out InventoryItem[] saved) ? saved : Loot(poi, chest.chestSize);
            ContainerMemory.Remove(poi.ChestId);
            // Lock flags always start cleared, one per slot.
            chest.locked = new bool[chest.chestSize];
            if (poi.Type == 1)
                chest.gameObject.AddComponent<BiomeLootGate>().Initialize(poi);
            go.SetActive(true);
        }

        static InventoryItem[] Loot(BiomePoi poi, int capacity)
        {
            InventoryItem[] cells = new InventoryItem[capacity];
            (string, int)[] entries = poi.Biome == ExpansionBiome.Snow ?
                (poi.Type == 0 ? new[] { ("Coal", 12), ("Wood", 20), ("Bread", 4), ("Torch", 2) } : new[] { ("Iron Ore", 18), ("Fir Wood", 24), ("Coin", 55), ("Flax Fibers", 8) }) :
                poi.Biome == ExpansionBiome.Swamp ? (poi.Type == 0 ? new[] { ("Wood", 18), ("Bread", 4), ("Flax Fibers", 12), ("Coin", 25) } : new[] { ("Mithril Ore", 14), ("Oak Wood", 20), ("Coin", 70), ("Red Apple", 6) }) :
                (poi.Type == 0 ? new[] { ("Coal", 22), ("Iron Ore", 16), ("Wood", 16), ("Torch", 2) } : new[] { ("Adamantite Ore", 12), ("Gold Ore", 16), ("Coin", 95), ("Coal", 20) });
            int slot = 0;
            foreach ((string name, int quantity) in entries)
            {
                InventoryItem source = ItemManager.Instance.allItems.Values.FirstOrDefault(i => i != null && i.name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (source == null) throw new InvalidOperationException("Biome loot item unavailable: " + name);
                // Each entry adds 0 to 3 extra items from a hash of the seed, chest id and current
                // slot. Quantity 18 plus 2 with a stack limit of 10 fills two slots of 10.
                int remaining = quantity + (int)(BiomeLayout.Hash(Seed, poi.ChestId, slot) % 4);
                while (remaining > 0)
                {
                    // Running out of slots aborts the whole build rather than dropping items.
                    if (slot >= capacity) throw new InvalidOperationException("Biome loot exceeds native chest capacity.");
                    int stack = Math.Min(remaining, source.stackable ? Math.Max(1, source.max) : 1);
                    cells[slot] = UnityEngine.Object.Instantiate(source); cells[slot++].amount = stack;
                    remaining -= stack;
                }
            }
            // Swamp shelters also get one fishing rod when the rod item exists and a slot is free.
            if (poi.Biome == ExpansionBiome.Swamp && poi.Type == 0 && FishingSystem.Rod != null && slot < capacity)
            { cells[slot] = UnityEngine.Object.Instantiate(FishingSystem.Rod); cells[slot++].amount = 1; }
            // Every swamp chest ends with three cooked fish if a slot remains; this last write
            // does not advance slot.
            if (poi.Biome == ExpansionBiome.Swamp && FishingSystem.CookedFish != null && slot < capacity)
            {
                cells[slot] = UnityEngine.Object.Instantiate(FishingSystem.CookedFish);
                cells[slot].amount = 3;
            }
            return cells;
        }

        static void CreateTrader(BiomePoi poi)
        {
            // Trader id is Plan.Id + 10. Volcano traders are farmers and others hunters, and the
            // trade list is seeded from the plan seed so it is the same on every build.
            int id = poi.Plan.Id + 10;
            if (WasRemoved(id)) return;
            if (TradesManager.Instance == null) throw new InvalidOperationException("Native trader catalog unavailable.");
            GameObject shell = BiomeVisuals.Vendor(poi);
            TraderInteract trader = shell.AddComponent<TraderInteract>();
            trader.SetId(id);
            trader.SetType(poi.Biome == ExpansionBiome.Volcano ? WoodmanBehaviour.WoodmanType.FARMER : WoodmanBehaviour.WoodmanType.HUNTER, new ConsistentRandom(poi.Plan.Seed));
            Register(id, shell);
        }

        static void CreateFurnishing(BiomePoi poi, InventoryItem item, int part, Vector3 offset)
        {
            // Id is Plan.Id + part; a removed id skips creation, so a used bed is not recreated on
            // rebuild.
            int id = poi.Plan.Id + part;
            if (WasRemoved(id)) return;
            if (item?.prefab == null) throw new InvalidOperationException("Existing Bed furnishing unavailable during biome build.");
            GameObject go = TrackClone(UnityEngine.Object.Instantiate(item.prefab, poi.Root.transform)); go.SetActive(false);
            StripGeneratorComponents(go);
            RaycastHit hit;
            if (!Ground(poi.Root.transform.TransformPoint(offset), out hit)) throw new InvalidOperationException("Biome furnishing has no terrain backing.");
            // Placed like the chest: ground under the offset, height from BiomeFoundationRules,
            // then detached from the POI root.
            go.transform.position = new Vector3(hit.point.x, BiomeFoundationRules.ContentsY(poi.Type, hit.point.y, poi.ShelterFloorY), hit.point.z);
            go.transform.SetParent(null, true);
            HitableResource hitable = go.GetComponentInChildren<HitableResource>(true);
            if (hitable == null) throw new InvalidOperationException("Biome bed lacks native resource identity.");
            hitable.SetId(id); hitable.SetDefaultScale(go.transform.localScale); Register(id, go); go.SetActive(true);
        }

        static string ComputeSignature()
        {
            // The signature text covers, in order: seed, encoded settings, layout size, every
            // cell, biome centers, POIs by plan id and planned deposits by id. Any change in
            // generation changes the hash.
            StringBuilder value = new StringBuilder("MR-biome-layout:3|").Append(Seed).Append('|').Append(Settings.Encode());
            value.Append('|').Append(Layout.Width).Append('|').Append(Layout.Depth);
            // Cells are written as single characters offset from '0', one per cell, with no
            // separators.
            foreach (byte cell in Layout.Cells) value.Append((char)('0' + cell));
            foreach (int center in Layout.Centers) value.Append('|').Append(center);
            foreach (BiomePoi poi in Pois.OrderBy(p => p.Plan.Id))
            { value.Append('|').Append(poi.Plan.StableId); AppendPosition(value, poi.Position); if (poi.Type == 0) value.Append(":floor=").Append(Math.Round(poi.ShelterFloorY * 100).ToString(CultureInfo.InvariantCulture)); }
            foreach (KeyValuePair<int, Vector3> deposit in PlannedResourcePositions.OrderBy(p => p.Key))
            { value.Append('|').Append(deposit.Key); AppendPosition(value, deposit.Value); }
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString()))).Replace("-", "").ToLowerInvariant();
        }

        static void AppendPosition(StringBuilder value, Vector3 point)
        {
            // Positions are written in hundredths with invariant culture, so drift below 0.005
            // units and the machine's locale do not change the hash.
            value.Append(':').Append(Math.Round(point.x * 100).ToString(CultureInfo.InvariantCulture)).Append(':').Append(Math.Round(point.y * 100).ToString(CultureInfo.InvariantCulture)).Append(':').Append(Math.Round(point.z * 100).ToString(CultureInfo.InvariantCulture));
        }

        internal static string Audit()
        {
            // Coverage lists each biome value 0 to 3 as its cell count over the land cell count,
            // or "disabled" without a layout.
            string coverage = Layout == null ? "disabled" : string.Join(",", Enumerable.Range(0, 4).Select(b => ((ExpansionBiome)b) + "=" + Layout.Counts[b] + "/" + Layout.LandCount));
            return "Biome audit: built=" + Built + " builds=" + BuildCalls + " resets=" + ResetCalls + " generation=" + BuildGeneration + " actualPOIs=" + SpawnedPoiCount + " registered=" + RegisteredObjectCount + " scenery=" + SceneryCount + " nativeDeposits=" + SpawnedResourceCount + " surfaceVertices=" + SurfaceVertexCount + " existingTreeAccents=" + BiomeTreeAccents.Count + " " + coverage + " signature=" + LayoutSignature;
        }

        internal static void Reset()
        {
            ResetCalls++;
            // Active guard waves are handed to BiomeEncounter before the POI list is cleared.
            if (Pois.Count > 0) BiomeEncounter.Remember(Pois);
            foreach (KeyValuePair<int, GameObject> entry in Objects)
            {
                if (entry.Value != null)
                {
                    Chest authoredChest = entry.Value.GetComponentInChildren<Chest>(true);
                    // Chest cells are kept by id before destruction, so a rebuild in the same
                    // world restores their contents.
                    if (authoredChest != null && authoredChest.cells != null) ContainerMemory[entry.Key] = authoredChest.cells;
                }
                // Native entries are removed only while they still point at this class's object,
                // leaving a reused id untouched.
                if (ResourceManager.Instance?.list != null && ResourceManager.Instance.list.TryGetValue(entry.Key, out GameObject registered) && registered == entry.Value) ResourceManager.Instance.list.Remove(entry.Key);
                // Chest entries go when the registered chest is this object's chest, or when the
                // owned object is already destroyed.
                if (ChestManager.Instance?.chests != null && ChestManager.Instance.chests.TryGetValue(entry.Key, out Chest registeredChest) && (entry.Value == null || registeredChest == entry.Value.GetComponentInChildren<Chest>(true))) ChestManager.Instance.chests.Remove(entry.Key);
                // Deactivated before Destroy, which Unity only carries out at the end of the
                // frame, so the object is already gone from the scene for the rest of this frame.
                if (entry.Value != null) { entry.Value.SetActive(false); UnityEngine.Object.Destroy(entry.Value); }
            }
            Objects.Clear();
            Pois.Clear(); Occupied.Clear(); ResourceTemplates.Clear(); PlannedResourcePositions.Clear();
            // Clones that never reached Register, left by a failed build, are destroyed here.
            foreach (GameObject clone in PendingClones)
                if (clone != null) { clone.SetActive(false); UnityEngine.Object.Destroy(clone); }
            PendingClones.Clear();
            if (Root != null) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); }
            BiomeWater.Reset();
            BiomeGrassVisuals.Reset();
            BiomeTreeAccents.Reset();
            BiomeEnemyVariant.ResetAll();
            BiomeEnvironment.Reset();
            BiomeAtmospherePatch.Reset();
            BiomeVisuals.Reset();
            BiomeColorBlend.Reset();
            // Clears the state flags and counters so Built is false and the signature empty until
            // the next successful Build.
            Root = null; Layout = null; Terrain = null; Built = false; LayoutSignature = ""; SpawnedResourceCount = SurfaceVertexCount = SceneryCount = 0;
        }

        /// <summary>
        /// Destroys the kept item instances themselves before clearing, used when the world or seed
        /// changes.
        /// </summary>
        static void DestroyContainerMemory()
        {
            foreach (InventoryItem[] saved in ContainerMemory.Values)
                foreach (InventoryItem item in saved)
                    if (item != null) UnityEngine.Object.Destroy(item);
            ContainerMemory.Clear();
        }
    }
}
