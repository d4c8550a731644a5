/*
 * Adds a Charcoal fuel item to the item manager and makes Wood smelt into it. Install first looks
 * for an existing Charcoal by asset name and, if found, only re-adds it to the catalog. Otherwise
 * it clones Wood, gives the clone Coal's look and a private copy of Coal's fuel data, registers
 * it, and then edits the shared Wood item so smelting Wood yields the clone.
 */
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    internal static class CharcoalRegistry
    {
        private const string AssetName = "MuckReplayable_Charcoal";
        internal static InventoryItem Item { get; private set; }

        internal static void Install(ItemManager manager)
        {
            // Without both item tables nothing happens and Item keeps its previous value.
            if (manager?.allItems == null || manager.allScriptableItems == null) return;
            Item = manager.allItems.Values.FirstOrDefault(value => value != null && ((Object)value).name == AssetName);
            if (Item != null)
            {
                ItemCatalogUtilities.EnsureCatalogContains(manager, Item);
                return;
            }

            var source = manager.GetItemByName("Wood");
            var coal = manager.GetItemByName("Coal");
            if (source == null || coal == null || coal.fuel == null)
            {
                Plugin.Log.LogWarning("Charcoal registration skipped because Wood or Coal was unavailable.");
                return;
            }

            var instance = ScriptableObject.CreateInstance<InventoryItem>();
            instance.Copy(source, 1);
            ((Object)instance).name = AssetName;
            instance.id = ItemCatalogUtilities.NextId(manager);
            instance.name = "Charcoal";
            instance.description = "Wood fired into a clean-burning fuel. Performs exactly like Coal.";
            instance.material = coal.material;
            instance.sprite = coal.sprite;
            instance.mesh = source.mesh;
            instance.tag = InventoryItem.ItemTag.Fuel;
            instance.type = InventoryItem.ItemType.Item;
            instance.processable = false;
            instance.processedItem = null;
            instance.craftable = false;
            // A separate fuel object keeps Charcoal's use count apart from Coal's. Uses start
            // full, so Charcoal burns like fresh Coal.
            instance.fuel = Object.Instantiate(coal.fuel);
            instance.fuel.maxUses = coal.fuel.maxUses;
            instance.fuel.currentUses = coal.fuel.maxUses;
            instance.fuel.speedMultiplier = coal.fuel.speedMultiplier;
            // Both objects are kept across scene loads.
            Object.DontDestroyOnLoad(instance);
            Object.DontDestroyOnLoad(instance.fuel);
            ItemCatalogUtilities.Register(manager, instance);

            // This changes the shared Wood item for every later smelt.
            source.processable = true;
            source.processType = InventoryItem.ProcessType.Smelt;
            source.processedItem = instance;
            source.processTime = 8f;
            Item = instance;
            Plugin.Log.LogInfo($"Registered Charcoal (item ID {instance.id}); Wood now smelts into Coal-equivalent fuel.");
        }
    }
}
