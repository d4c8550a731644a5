/*
 * Adds three craftable wooden furniture items to the game's item catalog. Install needs vanilla
 * Wood Floor, Wood and Workbench. For each piece it reuses an item already registered under its
 * asset name, or builds one from the floor item: a procedural box mesh, a rendered icon, and a
 * prefab cloned from the floor's prefab. In that prefab the floor's colliders, renderers and snap
 * points give way to a box hit collider and a model child. InjectCrafting then adds the items to
 * the building tab, and all cloned prefabs sit under one inactive holder kept across scene loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MuckReforged;

// Wooden chair, table and bench, plus the catalog helpers that the storage chests and
// rail transport share: find vanilla items, derive new items and inactive prefab templates.
internal static class CommunityFurniture
{
    const string Description = "Crafted wooden furniture. Place freely and rotate with the building controls.";
    static readonly string[] Names = { "Wooden Chair", "Wooden Table", "Wooden Bench" };
    /// <summary>
    /// Filled by Install in Names order. Entries stay null until then, and Inject drops nulls.
    /// </summary>
    static readonly InventoryItem[] Furniture = new InventoryItem[3];
    /// <summary>
    /// Created lazily on the first CloneTemplate call; it holds every template clone.
    /// </summary>
    static GameObject templates;

    internal static IEnumerable<InventoryItem> Items => Furniture;

    internal static void Install(ItemManager manager)
    {
        if (manager?.allItems == null) return;
        InventoryItem floor = Find(manager, "Wood Floor"), wood = Find(manager, "Wood"), workbench = Find(manager, "Workbench");
        // Throws rather than install part of the set. The floor prefab must contain a
        // HitableResource, since that object becomes the furniture's hit target.
        if (floor?.prefab == null || floor.material == null || wood == null || workbench == null ||
            floor.prefab.GetComponentInChildren<HitableResource>(true) == null)
            throw new InvalidOperationException("Community furniture requires vanilla Wood Floor, Wood and Workbench before catalog registration.");
        for (int kind = 0; kind < 3; kind++)
        {
            string asset = "MuckReforged_Furniture_" + Names[kind].Replace(" ", "");
            // Matches on the Unity object name, the asset string, not the display name, so running
            // Install again reuses items instead of duplicating them.
            InventoryItem existing = manager.allItems.Values.FirstOrDefault(i => i != null && ((Object)i).name == asset);
            if (existing != null)
            {
                ItemCatalogUtilities.EnsureCatalogContains(manager, existing);
                Furniture[kind] = existing;
                continue;
            }
            InventoryItem item = NewItem(manager, asset, Names[kind], floor, workbench);
            item.description = Description;
            item.type = InventoryItem.ItemType.Item;
            item.stackable = true;
            item.max = 20;
            item.buildable = true;
            item.grid = false;
            item.buildRotation = Vector3.zero;
            // Wood cost is 6 for the chair, 8 for the table and 10 for the bench.
            item.requirements = new[] { new InventoryItem.CraftRequirement { item = wood, amount = 6 + kind * 2 } };
            // This material is the copy NewItem made, so the tint leaves the floor's material
            // unchanged.
            item.material.color = new Color(.58f, .42f, .27f);
            item.mesh = Model(kind);
            item.sprite = RenderIcon(item.mesh, item.material);
            item.prefab = CloneTemplate(floor.prefab, asset + "_Prefab");
            // The floor's renderers, colliders and snapping are switched off or removed, so only
            // the furniture model shows and only the added box takes hits.
            foreach (Renderer renderer in item.prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (Collider collider in item.prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            foreach (BuildSnappingInfo snap in item.prefab.GetComponentsInChildren<BuildSnappingInfo>(true)) Object.DestroyImmediate(snap);
            HitableResource resource = item.prefab.GetComponentInChildren<HitableResource>(true);
            Bounds bounds = item.mesh.bounds;
            BoxCollider hit = resource.gameObject.AddComponent<BoxCollider>();
            hit.center = bounds.center;
            hit.size = bounds.size;
            // Reflection writes Hitable's non-public hitCollider field; the ?. skips the write if
            // the field is not found.
            AccessTools.Field(typeof(Hitable), "hitCollider")?.SetValue(resource, hit);
            // Hit points are 40, 50 and 60 for chair, table and bench.
            ConfigureResource(resource, item, 40 + kind * 10);
            GameObject model = new GameObject("Furniture model") { layer = item.prefab.layer };
            model.transform.SetParent(item.prefab.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = item.mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = item.material;
            Object.DontDestroyOnLoad(item.mesh);
            ItemCatalogUtilities.Register(manager, item);
            Furniture[kind] = item;
        }
    }

    internal static void InjectCrafting(CraftingUI crafting) => Inject(crafting, Furniture);

    internal static InventoryItem Find(ItemManager manager, string name) => BiomeMinerals.Find(manager, name);

    // A new, not yet registered item that looks and places like the template.
    internal static InventoryItem NewItem(ItemManager manager, string asset, string displayName, InventoryItem template, InventoryItem station)
    {
        InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
        ((Object)item).name = asset;
        item.name = displayName;
        item.id = ItemCatalogUtilities.NextId(manager);
        item.description = template.description;
        item.type = template.type;
        item.tag = template.tag;
        item.tier = template.tier;
        item.stackable = template.stackable;
        item.max = template.max;
        item.amount = 1;
        item.buildable = template.buildable;
        item.grid = template.grid;
        item.buildRotation = template.buildRotation;
        item.scale = template.scale;
        item.positionOffset = template.positionOffset;
        item.rotationOffset = template.rotationOffset;
        item.attackTypes = template.attackTypes ?? Array.Empty<MobType.Weakness>();
        item.mesh = template.mesh;
        item.sprite = template.sprite;
        item.prefab = template.prefab;
        // The material is copied so tinting the new item does not touch the template. Mesh, sprite
        // and prefab stay shared until the caller replaces them.
        item.material = template.material != null ? Object.Instantiate(template.material) : null;
        item.requirements = Array.Empty<InventoryItem.CraftRequirement>();
        item.craftable = true;
        item.craftAmount = 1;
        item.stationRequirement = station;
        Object.DontDestroyOnLoad(item);
        if (item.material != null) Object.DontDestroyOnLoad(item.material);
        return item;
    }

    internal static Sprite RenderIcon(Mesh mesh, Material material)
        => (Sprite)AccessTools.Method(typeof(BedRegistry), "CreateIcon").Invoke(null, new object[] { mesh, material });

    // Active itself but inside an inactive holder: instances the game spawns from it are live.
    internal static GameObject CloneTemplate(GameObject template, string name)
    {
        if (templates == null)
        {
            templates = new GameObject("Muck Reforged Prefab Templates");
            templates.SetActive(false);
            Object.DontDestroyOnLoad(templates);
        }
        // Under an inactive parent the clone is inactive in the hierarchy even after
        // SetActive(true), so its own components stay dormant while copies spawned from it start
        // active.
        GameObject clone = Object.Instantiate(template, templates.transform);
        clone.name = name;
        clone.SetActive(true);
        return clone;
    }

    internal static void ConfigureResource(HitableResource resource, InventoryItem drop, int hp)
    {
        if (resource == null) return;
        resource.entityName = drop.name;
        resource.dropItem = drop;
        resource.dropExtra = Array.Empty<InventoryItem>();
        resource.dropChance = Array.Empty<float>();
        // One item per break, at full health.
        resource.amount = 1;
        resource.maxHp = hp;
        resource.hp = hp;
    }

    // Adds the items to the building tab (the one with Wood Floor or Chest).
    internal static void Inject(CraftingUI crafting, InventoryItem[] items)
    {
        // The target is the first tab holding Wood Floor or Chest; if there is none, nothing is
        // added.
        CraftingUI.Tab tab = crafting?.tabs?.FirstOrDefault(t => t?.items != null && t.items.Any(i => i != null && (i.name == "Wood Floor" || i.name == "Chest")));
        if (tab != null)
            tab.items = tab.items.Concat(items).Where(i => i != null).GroupBy(i => i.id).Select(g => g.First()).ToArray();
    }

    static Mesh Model(int kind)
    {
        var parts = new List<CombineInstance>();
        // The temporary cube supplies a unit box mesh and is destroyed once the parts are
        // combined.
        GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Mesh box = primitive.GetComponent<MeshFilter>().sharedMesh;
        void Add(Vector3 position, Vector3 scale) => parts.Add(new CombineInstance { mesh = box, transform = Matrix4x4.TRS(position, Quaternion.identity, scale) });
        // chair .9 x .9, table 1.6 x 1, bench 1.8 x .5
        Vector3 size = kind == 0 ? new Vector3(.9f, .5f, .9f) : kind == 1 ? new Vector3(1.6f, .8f, 1f) : new Vector3(1.8f, .45f, .5f);
        // The seat or top is a 0.1-thick slab centred at height size.y.
        Add(new Vector3(0f, size.y, 0f), new Vector3(size.x, .1f, size.z));
        foreach (float x in new[] { -1f, 1f })
            foreach (float z in new[] { -1f, 1f })
                Add(new Vector3(x * (size.x * .5f - .07f), size.y * .5f, z * (size.z * .5f - .07f)), new Vector3(.1f, size.y, .1f));
        // The chair alone gets a 0.8-high backrest along its back edge, at z = −0.4.
        if (kind == 0) Add(new Vector3(0f, size.y + .45f, -size.z * .5f + .05f), new Vector3(size.x, .8f, .1f));
        Mesh mesh = new Mesh { name = "MuckReforged_Furniture_" + kind };
        mesh.CombineMeshes(parts.ToArray());
        // Install sizes the hit collider from these bounds.
        mesh.RecalculateBounds();
        Object.DestroyImmediate(primitive);
        return mesh;
    }
}
