/*
 * Keeps the item manager's id dictionary and its scriptable item array in step when items are
 * added.
 */
using System.Linq;

namespace MuckReforged;

internal static class ItemCatalogUtilities
{
    internal static int NextId(ItemManager manager)
    {
        // Returns one above the largest id, so keys 0, 3 and 7 give 8 and gaps are not reused. A
        // missing or empty dictionary gives 0.
        return manager?.allItems == null || manager.allItems.Count == 0
            ? 0 : manager.allItems.Keys.Max() + 1;
    }

    internal static void EnsureCatalogContains(ItemManager manager, InventoryItem item)
    {
        if (manager?.allScriptableItems == null || item == null) return;
        // Matches by reference. When the item is absent, the array is rebuilt without nulls and
        // with the item appended.
        if (manager.allScriptableItems.Any(value => ReferenceEquals(value, item))) return;

        manager.allScriptableItems = manager.allScriptableItems
            .Where(value => value != null)
            .Concat(new[] { item })
            .ToArray();
    }

    internal static void Register(ItemManager manager, InventoryItem item)
    {
        if (manager?.allItems == null || item == null) return;
        // Any item already stored under this id is replaced.
        manager.allItems[item.id] = item;
        EnsureCatalogContains(manager, item);
    }
}
