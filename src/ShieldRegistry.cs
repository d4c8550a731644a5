/*
 * Builds seven craftable shield items from a fixed definition table and registers them with the
 * game's ItemManager. Install is the entry point: it drops shields left from an earlier run,
 * creates a fresh InventoryItem per definition whose recipe and visual items resolve by name, then
 * adds them to crafting stations. The shields share one procedurally built mesh, and each gets a
 * generated icon. ById maps the assigned item IDs back to definitions so TryGet, TryGetEquipped
 * and the loot injection can recognise shields at runtime. Install must run before the other
 * methods, which see no shields until it has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class ShieldRegistry
    {
        /// <summary>
        /// Every object created here gets this prefix in its Unity object name, which is how
        /// Install finds and removes its own items on a later run.
        /// </summary>
        private const string AssetPrefix = "MuckReplayable_Shield_";

        private static readonly Dictionary<int, ReplayableShield> ById = new Dictionary<int, ReplayableShield>();
        /// <summary>
        /// Definition arguments in order: name, bar, handle wood, visual source item, station,
        /// tier, bar count, handle count, bash damage, passive reduction, surge chance, tint.
        /// </summary>
        private static readonly ReplayableShield[] Definitions =
        {
            Shield("Wood Shield", "Wood", "Wood", "Wood Axe", "Workbench", 1, 10, 0,
                9, 0.05f, 0.10f, new Color(0.48f, 0.27f, 0.12f)),
            Shield("Gold Shield", "Gold bar", "Wood", "Gold Sword", "Anvil", 2, 8, 3,
                12, 0.07f, 0.11f, new Color(1f, 0.66f, 0.10f)),
            Shield("Steel Shield", "Iron bar", "Birch Wood", "Steel Sword", "Anvil", 2, 10, 3,
                15, 0.09f, 0.12f, new Color(0.58f, 0.63f, 0.68f)),
            Shield("Mithril Shield", "Mithril bar", "Fir Wood", "Mithril Sword", "Anvil", 3, 10, 3,
                18, 0.11f, 0.13f, new Color(0.24f, 0.72f, 0.92f)),
            Shield("Adamantite Shield", "Adamantite bar", "Oak Wood", "Adamantite Sword", "Anvil", 4, 10, 3,
                23, 0.13f, 0.14f, new Color(0.34f, 0.88f, 0.48f)),
            Shield("Obamium Shield", "Obamium bar", "Dark Oak Wood", "Obamium Sword", "Anvil", 5, 12, 4,
                28, 0.15f, 0.15f, new Color(0.67f, 0.28f, 0.87f)),
            Shield("Chunkium Shield", "Chunkium bar", "Dark Oak Wood", "Chunkium Helmet", "Anvil", 5, 12, 4,
                32, 0.17f, 0.16f, new Color(0.92f, 0.39f, 0.14f))
        };

        /// <summary>
        /// Built once on the first Install and reused by every shield on every later Install.
        /// </summary>
        private static Mesh sharedMesh;
        private static ItemManager installedManager;

        /// <summary>
        /// Skipped definitions keep a null Item, so this yields only the shields that were actually
        /// registered.
        /// </summary>
        internal static IEnumerable<ReplayableShield> All => Definitions.Where(value => value.Item != null);

        internal static void Install(ItemManager manager)
        {
            if (manager?.allScriptableItems == null || manager.allItems == null) return;
            // Returns early only if this same manager already holds every shield object. If any
            // definition was skipped, ById.Count stays below the table length and each call
            // rebuilds everything.
            if (installedManager == manager && ById.Count == Definitions.Length && Definitions.All(definition =>
                    definition.Item != null && manager.allItems.Values.Any(item => ReferenceEquals(item, definition.Item))))
                return;

            installedManager = manager;
            ById.Clear();

            // Keeps every scriptable item except those carrying the prefix, so stale shields from
            // an earlier Install are not listed twice.
            List<InventoryItem> scriptableItems = manager.allScriptableItems
                .Where(item => item != null && !(((UnityEngine.Object)item).name ?? string.Empty).StartsWith(AssetPrefix,
                    StringComparison.Ordinal))
                .ToList();
            // IDs are copied to an array first because the dictionary cannot be changed while it
            // is being enumerated.
            foreach (int staleId in manager.allItems.Where(pair => pair.Value != null &&
                     (((UnityEngine.Object)pair.Value).name ?? string.Empty).StartsWith(AssetPrefix, StringComparison.Ordinal))
                         .Select(pair => pair.Key).ToArray())
                manager.allItems.Remove(staleId);

            sharedMesh = sharedMesh ? sharedMesh : CreateShieldMesh();
            int nextId = ItemCatalogUtilities.NextId(manager);
            foreach (ReplayableShield definition in Definitions)
            {
                InventoryItem material = Find(manager, definition.MaterialName);
                InventoryItem handle = Find(manager, definition.HandleName);
                // A missing visual source falls back to the bar item, so only a missing bar
                // material stops the visuals.
                InventoryItem visualSource = Find(manager, definition.VisualSource) ?? material;
                InventoryItem station = Find(manager, definition.Station);
                if (material == null || handle == null || visualSource?.material == null || station == null)
                {
                    Plugin.Log.LogWarning("Skipped " + definition.Name +
                        ": recipe or visual source was unavailable.");
                    continue;
                }

                InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
                ((UnityEngine.Object)item).name = AssetPrefix + definition.Name.Replace(" ", string.Empty);
                item.id = nextId++;
                item.name = definition.Name;
                // For Wood Shield (0.05, 0.10) this reads 5% passive, 15% held block and a 10%
                // surge chance.
                item.description = string.Format("Equip in the shield slot to passively block {0:0}% damage. ",
                    definition.PassiveReduction * 100f) + string.Format(
                    "Hold RMB for {0:0}% block strength. ", definition.PassiveReduction * 300f) + string.Format(
                    "Each hit has a {0:0}% chance to triple that reduction. LMB bashes when held in the main hand.",
                    definition.SurgeChance * 100f);
                item.type = InventoryItem.ItemType.Item;
                item.tag = InventoryItem.ItemTag.Weapon;
                item.tier = definition.Tier;
                item.stackable = false;
                item.max = 1;
                item.amount = 1;
                item.craftable = true;
                item.craftAmount = 1;
                item.stationRequirement = station;
                List<InventoryItem.CraftRequirement> requirements = new List<InventoryItem.CraftRequirement>
                {
                    new InventoryItem.CraftRequirement { item = material, amount = definition.MaterialAmount }
                };
                // Wood Shield has a handle count of 0, so its recipe is only 10 Wood.
                if (definition.HandleAmount > 0)
                    requirements.Add(new InventoryItem.CraftRequirement
                    {
                        item = handle,
                        amount = definition.HandleAmount
                    });
                item.requirements = requirements.ToArray();
                item.mesh = sharedMesh;
                // The material is copied so the tint below does not recolour the source item. It
                // is pulled 72% of the way toward the shield colour.
                item.material = UnityEngine.Object.Instantiate(visualSource.material);
                item.material.name = AssetPrefix + definition.Name + " Material";
                if (item.material.HasProperty("_Color"))
                    item.material.color = Color.Lerp(item.material.color, definition.Color, 0.72f);
                item.sprite = CreateShieldSprite(definition.Name, definition.Color);
                item.rotationOffset = new Vector3(4f, 94f, -12f);
                item.positionOffset = new Vector3(-0.14f, -0.34f, 0.44f);
                item.scale = 0.58f;
                item.attackDamage = definition.BashDamage;
                item.attackSpeed = 0.82f;
                item.attackRange = 1.55f;
                item.resourceDamage = 1;
                item.sharpness = 0f;
                item.swingFx = false;
                item.attackTypes = new[] { MobType.Weakness.Blunt };
                // Tiers 4 and 5 (Adamantite, Obamium, Chunkium) are Epic, tier 3 (Mithril) is
                // Rare, and tiers 1 and 2 are Common.
                item.rarity = definition.Tier >= 4 ? InventoryItem.ItemRarity.Epic :
                    definition.Tier >= 3 ? InventoryItem.ItemRarity.Rare : InventoryItem.ItemRarity.Common;

                // Both the item and its copied material must outlive scene loads, because the
                // manager keeps references to them.
                UnityEngine.Object.DontDestroyOnLoad(item);
                UnityEngine.Object.DontDestroyOnLoad(item.material);

                scriptableItems.Add(item);
                manager.allItems[item.id] = item;
                definition.Item = item;
                ById[item.id] = definition;
            }

            // The array is rewritten after the loop so that all new shields appear together.
            manager.allScriptableItems = scriptableItems.ToArray();
            BedRegistry.Install(manager);
            CharcoalRegistry.Install(manager);
            ObamiumEquipmentRegistry.Install(manager);

            // Crafting UIs that already exist are patched now. Later ones need InjectCrafting or
            // EnsureCraftingInjected.
            foreach (CraftingUI crafting in Resources.FindObjectsOfTypeAll<CraftingUI>())
                InjectCrafting(crafting);

            Plugin.Log.LogInfo("Registered " + ById.Count + " craftable shields (item IDs " +
                string.Join(",", ById.Keys.OrderBy(id => id)) + ").");
        }

        internal static bool TryGet(InventoryItem item, out ReplayableShield shield)
        {
            // A null item maps to -1. Assigned IDs come from NextId, so -1 is expected never to
            // match.
            return TryGet(item != null ? item.id : -1, out shield);
        }

        internal static bool TryGet(int itemId, out ReplayableShield shield)
        {
            return ById.TryGetValue(itemId, out shield);
        }

        /// <summary>
        /// The shield slot is checked first. leftHand is true only for a match there. If neither
        /// slot holds a shield, the method returns false and item is the hotbar's current item,
        /// which may be null.
        /// </summary>
        internal static bool TryGetEquipped(out InventoryItem item, out ReplayableShield shield, out bool leftHand)
        {
            item = InventoryUI.Instance?.leftHand?.currentItem;
            leftHand = TryGet(item, out shield);
            if (leftHand) return true;
            item = Hotbar.Instance?.currentItem;
            return TryGet(item, out shield);
        }

        internal static void InjectCrafting(CraftingUI crafting)
        {
            if (crafting?.tabs == null || ById.Count == 0) return;
            // The station is recognised by reference, or by its contents. A workbench needs both a
            // Wood Axe and a Wood Floor, because && binds tighter than ||. An anvil needs a Gold
            // Sword.
            bool workbench = OtherInput.Instance?.workbench == crafting || crafting.tabs.Any(tab =>
                (tab?.items ?? Array.Empty<InventoryItem>()).Any(item => item != null && item.name == "Wood Axe")) &&
                crafting.tabs.Any(tab => (tab?.items ?? Array.Empty<InventoryItem>()).Any(item =>
                    item != null && item.name == "Wood Floor"));
            bool anvil = OtherInput.Instance?.anvil == crafting || crafting.tabs.Any(tab =>
                (tab?.items ?? Array.Empty<InventoryItem>()).Any(item => item != null && item.name == "Gold Sword"));
            if (!workbench && !anvil) return;

            // A workbench gets only Wood Shield, and an anvil gets every other shield. If both
            // tests pass, the workbench choice wins.
            InventoryItem[] added = All.Where(value => workbench == (value.Name == "Wood Shield"))
                .Select(value => value.Item).ToArray();
            int target = -1;
            // The first tab with an axe or pickaxe (workbench) or a weapon-typed item (anvil)
            // receives the shields. If none matches, the first tab is used.
            for (int index = 0; index < crafting.tabs.Length; index++)
            {
                InventoryItem[] items = crafting.tabs[index]?.items ?? Array.Empty<InventoryItem>();
                if (workbench && items.Any(item => item != null &&
                        (item.name == "Wood Axe" || item.name.EndsWith("Pickaxe", StringComparison.OrdinalIgnoreCase))))
                {
                    target = index;
                    break;
                }
                if (anvil && items.Any(item => item != null && item.type == InventoryItem.ItemType.Weapon))
                {
                    target = index;
                    break;
                }
            }
            if (target < 0 && crafting.tabs.Length > 0) target = 0;
            if (target < 0) return;

            // Grouping by ID keeps the first occurrence, so existing entries come first and
            // repeated calls add no duplicates.
            crafting.tabs[target].items = (crafting.tabs[target].items ?? Array.Empty<InventoryItem>())
                .Concat(added)
                .Where(item => item != null)
                .GroupBy(item => item.id)
                .Select(group => group.First())
                .ToArray();
        }

        /// <summary>
        /// Patches every loaded crafting UI, then reports readiness. It returns true only if Wood
        /// Shield shares a tab with an axe or pickaxe, Gold Shield shares a tab with a weapon, and
        /// BedRegistry also reports ready.
        /// </summary>
        internal static bool EnsureCraftingInjected()
        {
            bool woodShieldAtWorkbench = false, goldShieldAtAnvil = false;
            foreach (CraftingUI crafting in Resources.FindObjectsOfTypeAll<CraftingUI>()
                .Where(value => value != null))
            {
                InjectCrafting(crafting);
                BedRegistry.InjectCrafting(crafting);
                foreach (CraftingUI.Tab tab in crafting.tabs ?? Array.Empty<CraftingUI.Tab>())
                {
                    InventoryItem[] items = (tab?.items ?? Array.Empty<InventoryItem>())
                        .Where(item => item != null).ToArray();
                    // Both flags use |= so a match in any tab of any UI counts.
                    woodShieldAtWorkbench |= items.Any(item => item.name == "Wood Shield") && items.Any(item =>
                        item.name == "Wood Axe" || item.name.EndsWith("Pickaxe", StringComparison.OrdinalIgnoreCase));
                    goldShieldAtAnvil |= items.Any(item => item.name == "Gold Shield") && items.Any(item =>
                        item.type == InventoryItem.ItemType.Weapon);
                }
            }
            return woodShieldAtWorkbench && goldShieldAtAnvil && BedRegistry.IsCraftingReady();
        }

        internal static void InjectStructureChestLoot(SpawnChestsInLocations spawner)
        {
            if (spawner?.lootTables == null) return;
            // Only the three lower shields go into structure chests. An unregistered one is null
            // here and is skipped below.
            ReplayableShield wood = All.FirstOrDefault(value => value.Name == "Wood Shield");
            ReplayableShield steel = All.FirstOrDefault(value => value.Name == "Steel Shield");
            ReplayableShield gold = All.FirstOrDefault(value => value.Name == "Gold Shield");
            (ReplayableShield shield, float chance)[] entries =
            {
                (wood, 0.090f), (steel, 0.045f), (gold, 0.030f)
            };
            // Each table gets its own entry per shield, with drop chances of 9%, 4.5% and 3%.
            // Shields already present by ID are left alone, so repeated calls do not stack
            // entries.
            foreach (SpawnChestsInLocations.WeightedTables weighted in spawner.lootTables)
            {
                LootDrop table = weighted?.table;
                if (table == null) continue;
                // Null loot entries are dropped as a side effect when the table is rebuilt.
                List<LootDrop.LootItems> loot = (table.loot ?? Array.Empty<LootDrop.LootItems>())
                    .Where(value => value != null).ToList();
                foreach ((ReplayableShield shield, float chance) in entries)
                {
                    InventoryItem item = shield?.Item;
                    if (item == null || loot.Any(value => value.item != null && value.item.id == item.id)) continue;
                    loot.Add(new LootDrop.LootItems
                    {
                        item = item,
                        amountMin = 1,
                        amountMax = 1,
                        dropChance = chance
                    });
                }
                table.loot = loot.ToArray();
            }
        }

        /// <summary>
        /// Matches the display name without regard to case and returns the first hit. Which one
        /// wins among duplicates depends on dictionary order.
        /// </summary>
        private static InventoryItem Find(ItemManager manager, string name)
        {
            return manager.allItems.Values.FirstOrDefault(item => item != null &&
                string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static ReplayableShield Shield(string name, string material, string handle, string source,
            string station, int tier, int materialAmount, int handleAmount, int bash, float reduction,
            float surgeChance, Color color)
        {
            return new ReplayableShield
            {
                Name = name,
                MaterialName = material,
                HandleName = handle,
                VisualSource = source,
                Station = station,
                Tier = tier,
                MaterialAmount = materialAmount,
                HandleAmount = handleAmount,
                BashDamage = bash,
                PassiveReduction = reduction,
                SurgeChance = surgeChance,
                Color = color
            };
        }

        /// <summary>
        /// Builds a double-sided shield from a 10-point outline. Each face has an outer ring, an
        /// inner ring scaled to 84% and a centre point. The inner ring and centre sit further out
        /// (z ±0.050) than the rim (±0.018), which gives each face a raised boss.
        /// </summary>
        private static Mesh CreateShieldMesh()
        {
            Vector2[] profile =
            {
                new Vector2(-0.30f, 0.84f), new Vector2(0.30f, 0.84f), new Vector2(0.61f, 0.62f),
                new Vector2(0.72f, 0.16f), new Vector2(0.60f, -0.48f), new Vector2(0.28f, -0.78f),
                new Vector2(-0.28f, -0.78f), new Vector2(-0.60f, -0.48f), new Vector2(-0.72f, 0.16f),
                new Vector2(-0.61f, 0.62f)
            };
            int count = profile.Length;
            // The final count is 4 × 10 + 2 = 42 vertices. The capacities are only hints with
            // spare room.
            List<Vector3> vertices = new List<Vector3>(count * 4 + 20);
            List<Vector2> uvs = new List<Vector2>(count * 4 + 20);
            void AddVertex(Vector3 value)
            {
                vertices.Add(value);
                // Outline coordinates run from -1 to 1 and are mapped into the 0 to 1 range. The
                // widest point, x = 0.72, lands at u = 0.86.
                uvs.Add(new Vector2(value.x * 0.5f + 0.5f, value.y * 0.5f + 0.5f));
            }
            List<int> triangles = new List<int>(count * 18 + 48);

            int frontOuter = vertices.Count;
            foreach (Vector2 point in profile) AddVertex(new Vector3(point.x, point.y, -0.018f));
            int frontInner = vertices.Count;
            foreach (Vector2 point in profile)
                AddVertex(new Vector3(point.x * 0.84f, point.y * 0.84f, -0.050f));
            // The centre is nudged up by 0.015 so the boss peak sits slightly above the middle of
            // the outline.
            int frontCenter = vertices.Count; AddVertex(new Vector3(0f, 0.015f, -0.050f));
            int backOuter = vertices.Count;
            foreach (Vector2 point in profile) AddVertex(new Vector3(point.x, point.y, 0.018f));
            int backInner = vertices.Count;
            foreach (Vector2 point in profile)
                AddVertex(new Vector3(point.x * 0.84f, point.y * 0.84f, 0.050f));
            int backCenter = vertices.Count; AddVertex(new Vector3(0f, 0.015f, 0.050f));

            // Each of the 10 segments adds 8 triangles (3 front, 3 back, 2 rim), for 240 indices.
            // The modulo closes the loop from the last point back to the first.
            for (int index = 0; index < count; index++)
            {
                int next = (index + 1) % count;
                // Front and back
                triangles.Add(frontOuter + index); triangles.Add(frontOuter + next); triangles.Add(frontInner + next);
                triangles.Add(frontOuter + index); triangles.Add(frontInner + next); triangles.Add(frontInner + index);
                triangles.Add(frontInner + index); triangles.Add(frontInner + next); triangles.Add(frontCenter);
                // Back triangles list their vertices in the opposite order to the front ones, so
                // they face the other way.
                triangles.Add(backOuter + index); triangles.Add(backInner + next); triangles.Add(backOuter + next);
                triangles.Add(backOuter + index); triangles.Add(backInner + index); triangles.Add(backInner + next);
                triangles.Add(backInner + index); triangles.Add(backCenter); triangles.Add(backInner + next);
                // Thick edge ties the two layers together.
                triangles.Add(frontOuter + index); triangles.Add(backOuter + next); triangles.Add(frontOuter + next);
                triangles.Add(frontOuter + index); triangles.Add(backOuter + index); triangles.Add(backOuter + next);
            }

            Mesh mesh = new Mesh
            {
                name = "Muck Replayable Refined Shield Mesh",
                vertices = vertices.ToArray(),
                uv = uvs.ToArray(),
                triangles = triangles.ToArray()
            };
            // Normals are computed from the shared vertices, so shading is smoothed across the
            // rings and the rim.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            UnityEngine.Object.DontDestroyOnLoad(mesh);
            return mesh;
        }

        /// <summary>
        /// Draws a 64×64 icon: an ellipse with semi-axes 0.72 and 0.84, which match the mesh
        /// outline's widest x and tallest y. It has a darkened border and a fill that lightens
        /// toward the top.
        /// </summary>
        private static Sprite CreateShieldSprite(string name, Color color)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { name = AssetPrefix + name + " Icon", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            const int size = 64;
            Color[] pixels = new Color[size * size];
            Color dark = Color.Lerp(color, Color.black, 0.62f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel indices are mapped to -1..1. For example, x = 63 gives u = 1, and x =
                    // 0 gives u = -1.
                    float u = x / (float)(size - 1) * 2f - 1f;
                    float v = y / (float)(size - 1) * 2f - 1f;
                    // This is the squared normalised ellipse radius. Values of 1 or less are
                    // inside.
                    float shield = u * u / (0.72f * 0.72f) + v * v / (0.84f * 0.84f);
                    bool inside = shield <= 1f;
                    // A border value of 0.76 or more covers roughly the outer 13% of the radius,
                    // since √0.76 ≈ 0.87.
                    bool border = inside && shield >= 0.76f;
                    pixels[y * size + x] = !inside ? Color.clear :
                        border ? dark : Color.Lerp(color, Color.white, 0.10f + (v + 1f) * 0.055f);
                }
            }
            texture.SetPixels(pixels); texture.Apply(false, true);
            // Pixels-per-unit equals the texture size, so the sprite is one world unit across with
            // a centred pivot.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            sprite.name = name + " Icon";
            UnityEngine.Object.DontDestroyOnLoad(texture);
            UnityEngine.Object.DontDestroyOnLoad(sprite);
            return sprite;
        }
    }
}
