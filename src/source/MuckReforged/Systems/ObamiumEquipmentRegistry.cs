/*
 * Adds five Obamium items (axe, pickaxe, bow, arrow, shovel) to an ItemManager by cloning existing
 * items, giving them new ids, a crafting recipe, and a purple-tinted material and icon. Install
 * first strips any clones from an earlier run, then needs five base materials before it builds
 * anything. It records the manager so that InjectCrafting can later put every Obamium weapon,
 * armour piece and added item into matching tabs of a CraftingUI. InjectCrafting does nothing
 * until Install has run. A repeat Install on the same manager is skipped while all five display
 * names are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MuckReforged;

internal static class ObamiumEquipmentRegistry
{
    /// <summary>
    /// Display names Install creates. They are used to detect a finished install and to let these
    /// items into crafting tabs even when their type is neither Weapon nor armour.
    /// </summary>
    private static readonly string[] AddedNames =
    {
        "Obamium Axe", "Obamium Pickaxe", "Obamium Bow", "Obamium Arrow", "Obamium Shovel"
    };

    /// <summary>
    /// Marks clones by their Unity object name, not their display name, so a later Install can find
    /// and remove them. Prepare yields names like "MuckReplayable_Obamium_ObamiumAxe".
    /// </summary>
    private const string AssetPrefix = "MuckReplayable_Obamium_";
    /// <summary>
    /// Manager from the last Install. InjectCrafting reads candidate items from it.
    /// </summary>
    private static ItemManager? installedManager;

    internal static void Install(ItemManager manager)
    {
        if (manager?.allScriptableItems == null || manager.allItems == null) return;
        // Skips only when it is the same manager and each added name is still found in allItems.
        if (installedManager == manager && AddedNames.All(name =>
                manager.allItems.Values.Any(item => item?.name == name))) return;
        installedManager = manager;

        // Excludes earlier prefixed clones so the new ones replace them instead of duplicating
        // them.
        var catalog = manager.allScriptableItems
            .Where(item => item != null && !(((UnityEngine.Object)item).name ?? string.Empty).StartsWith(AssetPrefix, StringComparison.Ordinal))
            .ToList();
        // ToArray snapshots the keys first, because removing from a Dictionary while enumerating
        // it throws.
        foreach (var leftover in manager.allItems.Where(pair => pair.Value != null &&
                     (((UnityEngine.Object)pair.Value).name ?? string.Empty).StartsWith(AssetPrefix, StringComparison.Ordinal)).Select(pair => pair.Key).ToArray())
            manager.allItems.Remove(leftover);

        var bar = Find(manager, "Obamium bar");
        var darkOak = Find(manager, "Dark Oak Wood");
        var bark = Find(manager, "Bark");
        var rope = Find(manager, "Rope");
        var anvil = Find(manager, "Anvil");
        if (bar == null || darkOak == null || bark == null || rope == null || anvil == null)
        {
            Plugin.Log.LogWarning("Could not install the complete Obamium equipment set: base materials were unavailable.");
            return;
        }

        // Ids are handed out consecutively from here. Add advances the counter only for non-null
        // items, so a clone whose source is missing leaves no gap.
        int nextId = ItemCatalogUtilities.NextId(manager);
        // Tier 5, attack 55, resource damage 55 or 65, speed 1.05; the recipe is 5 bars, 5 bark
        // and 10 dark oak.
        Add(manager, catalog, ref nextId, CloneTool(manager, "Obamium Axe", "Adamantite Axe", anvil, 5, 55, 65, 1.05f, Requirement(bar,5), Requirement(bark,5), Requirement(darkOak,10)));
        Add(manager, catalog, ref nextId, CloneTool(manager, "Obamium Pickaxe", "Adamantite Pickaxe", anvil, 5, 60, 55, 0.9f, Requirement(bar,5), Requirement(bark,5), Requirement(darkOak,10)));
        Add(manager, catalog, ref nextId, CloneBow(manager, anvil, bar, rope, darkOak));
        Add(manager, catalog, ref nextId, CloneArrow(manager, anvil, bar, darkOak));
        Add(manager, catalog, ref nextId, CloneTool(manager, "Obamium Shovel", "Shovel", anvil, 5, 45, 25, 1.65f, Requirement(bar,3), Requirement(bark,5), Requirement(darkOak,5)));
        // Written back once, after all additions, so the array holds the filtered base items plus
        // the new clones.
        manager.allScriptableItems = catalog.ToArray();
        EnsureVanillaSetCraftable(manager, anvil);
        // Patches every loaded CraftingUI, including inactive ones, since FindObjectsOfTypeAll
        // also returns objects that are not active.
        foreach (var crafting in Resources.FindObjectsOfTypeAll<CraftingUI>()) InjectCrafting(crafting);
        Plugin.Log.LogInfo("Registered the complete Obamium equipment line: existing sword/armor plus Axe, Pickaxe, Bow, Arrow and Shovel.");
    }

    /// <summary>
    /// Returns null when the source tool is absent, and Add then ignores it.
    /// </summary>
    private static InventoryItem? CloneTool(ItemManager manager, string name, string sourceName, InventoryItem? station, int tier, int attack, int resource, float speed, params InventoryItem.CraftRequirement[] requirements)
    {
        var source = Find(manager, sourceName); if (source == null) return null;
        var item = ScriptableObject.CreateInstance<InventoryItem>(); item.Copy(source, 1); Prepare(item, name, station, tier, requirements);
        item.attackDamage = attack; item.resourceDamage = resource; item.attackSpeed = speed;
        // Requires a name starting with "Obamium ". "Obamium Axe" gives "Top-tier Obamium axe with
        // ...".
        item.description = "Top-tier Obamium " + name.Substring("Obamium ".Length).ToLowerInvariant() + " with superior combat and resource damage.";
        return item;
    }

    private static InventoryItem? CloneBow(ItemManager manager, InventoryItem? station, InventoryItem? bar, InventoryItem? rope, InventoryItem? darkOak)
    {
        // Falls back to Ancient Bow when Oak Bow is not found.
        var source = Find(manager, "Oak Bow") ?? Find(manager, "Ancient Bow"); if (source == null) return null;
        var item = ScriptableObject.CreateInstance<InventoryItem>(); item.Copy(source, 1);
        Prepare(item, "Obamium Bow", station, 5, Requirement(bar,8), Requirement(rope,2), Requirement(darkOak,10));
        item.attackSpeed = 1.75f;
        if (source.bowComponent != null)
        {
            // Instantiate copies the component, so scaling below leaves the source bow unchanged.
            // A projectileSpeed of 40 becomes 50, and a timeToImpact of 1.0 becomes 0.82.
            item.bowComponent = UnityEngine.Object.Instantiate(source.bowComponent);
            item.bowComponent.projectileSpeed *= 1.25f;
            item.bowComponent.timeToImpact *= 0.82f;
        }
        item.description = "An Obamium bow with faster draw speed and higher projectile velocity.";
        return item;
    }

    private static InventoryItem? CloneArrow(ItemManager manager, InventoryItem? station, InventoryItem? bar, InventoryItem? darkOak)
    {
        var source = Find(manager, "Adamantite Arrow"); if (source == null) return null;
        var item = ScriptableObject.CreateInstance<InventoryItem>(); item.Copy(source, 1);
        Prepare(item, "Obamium Arrow", station, 5, Requirement(darkOak,2), Requirement(bar,1));
        // Overrides the minimum of 1 set in Prepare. A source craftAmount of 2 yields 4, while 6
        // stays 6.
        item.attackDamage = 90; item.craftAmount = Mathf.Max(4, source.craftAmount);
        item.description = "Heavy Obamium arrows dealing 90 base projectile damage.";
        return item;
    }

    /// <summary>
    /// Sets both names: the Unity object name carries the prefix without spaces, and the display
    /// name is used for lookups.
    /// </summary>
    private static void Prepare(InventoryItem item, string name, InventoryItem? station, int tier, params InventoryItem.CraftRequirement[] requirements)
    {
        ((UnityEngine.Object)item).name = AssetPrefix + name.Replace(" ", string.Empty); item.name = name; item.tier = tier; item.amount = 1;
        item.craftable = true; item.unlockWithFirstRequirementOnly = true; item.requirements = requirements;
        item.craftAmount = Mathf.Max(1, item.craftAmount); item.stationRequirement = station;
        item.rarity = InventoryItem.ItemRarity.Legendary;
        // Replaces the copied material and icon with tinted duplicates, so the source item keeps
        // its own look.
        item.material = TintMaterial(item.material, name);
        item.sprite = TintSprite(item.sprite, name);
    }

    private static void Add(ItemManager manager, List<InventoryItem> catalog, ref int nextId, InventoryItem? item)
    {
        if (item == null) return;
        // Indexing assigns the entry, so an existing entry under the same id is overwritten rather
        // than causing an exception.
        item.id = nextId++; catalog.Add(item); manager.allItems[item.id] = item;
    }

    /// <summary>
    /// Matches any allItems entry whose display name starts with "Obamium " (ignoring case) and is
    /// a weapon or armour. This covers pre-existing items as well as new clones. Recipes are left
    /// as they are.
    /// </summary>
    private static void EnsureVanillaSetCraftable(ItemManager manager, InventoryItem? anvil)
    {
        foreach (var item in manager.allItems.Values.Where(item => item != null && item.name.StartsWith("Obamium ", StringComparison.OrdinalIgnoreCase) && (item.type == InventoryItem.ItemType.Weapon || item.IsArmour())))
        {
            item.craftable = true; item.unlockWithFirstRequirementOnly = true; item.stationRequirement = anvil; item.tier = 5;
            item.rarity = InventoryItem.ItemRarity.Legendary;
        }
    }

    internal static void InjectCrafting(CraftingUI? crafting)
    {
        // Does nothing before Install has recorded a manager.
        if (crafting?.tabs == null || installedManager == null) return;
        // Acts only on the anvil UI, or on a UI whose tabs already list "Adamantite Sword".
        if (!ReferenceEquals(OtherInput.Instance?.anvil, crafting) && !crafting.tabs.Any(tab => (tab?.items ?? Array.Empty<InventoryItem>()).Any(item => item?.name == "Adamantite Sword"))) return;
        // Ordering by id keeps the order of appended entries stable.
        var installed = installedManager.allItems.Values
            .Where(item => item != null && item.name.StartsWith("Obamium ", StringComparison.OrdinalIgnoreCase) && (AddedNames.Contains(item.name) || item.type == InventoryItem.ItemType.Weapon || item.IsArmour()))
            .OrderBy(item => item.id).ToArray();
        foreach (var item in installed)
        {
            int targetIndex = FindTargetTab(crafting, item);
            if (targetIndex < 0) continue;
            var items = crafting.tabs[targetIndex].items ?? Array.Empty<InventoryItem>();
            // Deduplicates by id, so repeated calls do not add an item twice.
            if (!items.Any(value => value != null && value.id == item.id))
                crafting.tabs[targetIndex].items = items.Concat(new[] { item }).ToArray();
        }
    }

    /// <summary>
    /// Checks all four rules for each tab in turn, so an earlier tab with a weaker match wins. For
    /// example, an armour piece goes to tab 0 if it holds any Armor item, even when tab 1 holds
    /// armour with the same tag.
    /// </summary>
    private static int FindTargetTab(CraftingUI crafting, InventoryItem item)
    {
        for (int index = 0; index < crafting.tabs.Length; index++)
        {
            var items = crafting.tabs[index]?.items ?? Array.Empty<InventoryItem>();
            if (item.IsArmour() && items.Any(value => value != null && value.IsArmour() && value.tag == item.tag)) return index;
            if (item.tag == InventoryItem.ItemTag.Helmet && items.Any(value => value?.tag == InventoryItem.ItemTag.Helmet)) return index;
            if (item.type == InventoryItem.ItemType.Armor && items.Any(value => value?.type == InventoryItem.ItemType.Armor)) return index;
            if (item.type != InventoryItem.ItemType.Armor && items.Any(value => value?.type == item.type)) return index;
        }
        // Fallback pass: armour and helmets go to a weapon tab, and ammo goes to a ranged tab.
        // Returns -1 when neither pass matches.
        for (int index = 0; index < crafting.tabs.Length; index++)
        {
            var items = crafting.tabs[index]?.items ?? Array.Empty<InventoryItem>();
            if ((item.type == InventoryItem.ItemType.Armor || item.tag == InventoryItem.ItemTag.Helmet) && items.Any(value => value?.type == InventoryItem.ItemType.Weapon)) return index;
            if (item.type == InventoryItem.ItemType.Ammo && items.Any(value => value != null && (value.type == InventoryItem.ItemType.Ranged || value.type == InventoryItem.ItemType.Ranged))) return index;
        }
        return -1;
    }

    /// <summary>
    /// A null source stays null. Otherwise the copy is blended 68% toward purple. White becomes
    /// roughly (0.72, 0.46, 0.88).
    /// </summary>
    private static Material? TintMaterial(Material? source, string name)
    {
        if (source == null) return null;
        var replacement = UnityEngine.Object.Instantiate(source);
        replacement.name = AssetPrefix + name + " Material";
        Color target = new Color(0.59f, 0.20f, 0.82f, 1f);
        if (replacement.HasProperty("_Color")) replacement.color = Color.Lerp(replacement.color, target, 0.68f);
        // Keeps the copy alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(replacement);
        return replacement;
    }

    private static Sprite? TintSprite(Sprite? source, string name)
    {
        if (source?.texture == null) return source;
        // Blitting into a render texture lets ReadPixels copy the image even when the source
        // texture is not CPU-readable.
        var render = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
        // The previous active render texture is restored in finally, and the temporary texture is
        // released there whether tinting succeeds or fails.
        var previous = RenderTexture.active;
        try
        {
            Graphics.Blit(source.texture, render);
            RenderTexture.active = render;
            var tinted = new Texture2D(source.texture.width, source.texture.height, TextureFormat.RGBA32, false)
            {
                name = AssetPrefix + name + " Icon Texture", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            tinted.ReadPixels(new Rect(0, 0, render.width, render.height), 0, 0);
            tinted.Apply(false, false);
            var pixels = tinted.GetPixels();
            Color target = new Color(0.62f, 0.24f, 0.88f, 1f);
            for (int i = 0; i < pixels.Length; i++)
            {
                var pixel = pixels[i];
                // Skips nearly transparent pixels so the outline keeps its shape.
                if (pixel.a <= 0.001f) continue;
                float value = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                // Scales the target colour by the pixel's brightest channel to keep shading, then
                // blends 62% toward it. A pixel of (0.5, 0.5, 0.5) becomes about (0.38, 0.26,
                // 0.46).
                Color result = Color.Lerp(pixel, new Color(target.r * value, target.g * value, target.b * value, pixel.a), 0.62f);
                result.a = pixel.a; pixels[i] = result;
            }
            // Passing true to Apply drops the CPU-side pixel copy once the data is uploaded.
            tinted.SetPixels(pixels); tinted.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(tinted);
            // Converts the pixel pivot to the fraction that Sprite.Create expects. A pivot of (16,
            // 16) in a 32x32 rect gives (0.5, 0.5).
            var pivot = new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height);
            var replacement = Sprite.Create(tinted, source.rect, pivot, source.pixelsPerUnit, 0, SpriteMeshType.FullRect, source.border);
            replacement.name = AssetPrefix + name + " Icon";
            UnityEngine.Object.DontDestroyOnLoad(replacement);
            return replacement;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Could not tint " + name + " icon: " + exception.Message);
            return source;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(render);
        }
    }

    private static InventoryItem.CraftRequirement Requirement(InventoryItem? item, int amount) => new() { item = item, amount = amount };
    /// <summary>
    /// Case-insensitive match on the display name, returning the first match in dictionary
    /// enumeration order.
    /// </summary>
    private static InventoryItem? Find(ItemManager manager, string name) =>
        manager.allItems.Values.FirstOrDefault(item => item != null && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
}
