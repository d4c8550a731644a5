/*
 * Adds stat lines to item tooltips and keeps the shared ItemInfo panel on screen. Harmony
 * postfixes on inventory-cell and powerup hover move the panel to the pointer, and only the
 * inventory one appends formatted stats. A postfix on ItemInfo.Update clamps the panel again every
 * frame.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MuckReforged;

internal static class ItemStatDisplayService
{
    internal static void Apply(InventoryItem item)
    {
        if (item == null || ItemInfo.Instance?.text == null) return;
        var stats = Format(item);
        if (string.IsNullOrWhiteSpace(stats)) return;

        var source = LocalizationService.SourceText(ItemInfo.Instance.text) ?? string.Empty;
        // The marker is written at size 0 so it stays invisible, and it stops a second hover from
        // appending the stats again.
        if (source.IndexOf("MR_ITEM_STATS", StringComparison.Ordinal) >= 0) return;
        ItemInfo.Instance.SetText(source + "\n<size=85%><color=#FFFFFF>" +
                                  stats + "</color></size><size=0>MR_ITEM_STATS</size>", false);
    }

    /// <summary>
    /// The first matching branch wins, so a weapon tagged as an arrow shows weapon stats. An item
    /// matching no branch returns empty, which Apply skips.
    /// </summary>
    internal static string Format(InventoryItem item)
    {
        if (item == null) return string.Empty;
        var result = string.Empty;
        if (item.type == InventoryItem.ItemType.Weapon)
            result = $"Damage {item.attackDamage}\nDraw x{item.attackSpeed:0.00}";
        else if (item.tag == InventoryItem.ItemTag.Arrow)
            result = $"Projectile damage {item.attackDamage}\nStack {item.max}";
        else if (item.IsArmour())
            result = $"Armor +{item.armor}";
        else if (item.type is InventoryItem.ItemType.Shovel or InventoryItem.ItemType.Axe or
                              InventoryItem.ItemType.Tool or InventoryItem.ItemType.Hoe)
            result = $"Damage {item.attackDamage}\nResource {item.resourceDamage}" +
                     $"\nSpeed x{item.attackSpeed:0.00}";
        else if (item.tag == InventoryItem.ItemTag.Food || item.type == InventoryItem.ItemType.Blueprint)
            result = $"Heal {item.heal:0.#}\nHunger {item.hunger:0.#}\nStamina {item.stamina:0.#}";
        else if (item.fuel != null)
            result = $"Fuel uses {item.fuel.maxUses}";
        return result;
    }
}

[HarmonyPatch(typeof(InventoryCell), nameof(InventoryCell.OnPointerEnter))]
internal static class InventoryCellStatTooltipPatch
{
    private static void Postfix(InventoryCell __instance, PointerEventData eventData)
    {
        var item = __instance?.currentItem;
        if (item == null) return;
        ItemStatDisplayService.Apply(item);
        TooltipPositionService.AnchorToPointer(eventData);
    }
}

[HarmonyPatch(typeof(PowerupInfo), nameof(PowerupInfo.OnPointerEnter))]
internal static class PowerupStatTooltipPatch
{
    private static void Postfix(PowerupInfo __instance, PointerEventData eventData)
    {
        var powerup = __instance?.powerup;
        if (powerup == null || ItemInfo.Instance?.text == null) return;
        // Powerups get no stat text, only repositioning.
        TooltipPositionService.AnchorToPointer(eventData);
    }
}

internal static class TooltipPositionService
{
    internal static void AnchorToPointer(PointerEventData eventData)
    {
        var info = ItemInfo.Instance;
        if (info == null) return;
        // Without event data the panel stays where it is but is still clamped.
        if (eventData != null) info.transform.position = eventData.position;
        ClampToScreen(info);
    }

    internal static void ClampToScreen(ItemInfo info)
    {
        if (info?.image == null) return;
        var size = info.image.rectTransform.rect.size;
        // Sizes of one pixel or less are left unclamped.
        if (size.x <= 1f || size.y <= 1f) return;
        var position = info.transform.position;
        var halfWidth = size.x * .5f;
        var halfHeight = size.y * .5f;
        // Treats the position as the panel's center and keeps an 8-pixel margin. For example, a
        // panel 400 wide on a 1920 screen clamps x to 208..1712, and a panel wider than the screen
        // collapses both bounds to the center, 960.
        var minX = Mathf.Min(halfWidth + 8f, Screen.width * .5f);
        var maxX = Mathf.Max(Screen.width - halfWidth - 8f, Screen.width * .5f);
        var minY = Mathf.Min(halfHeight + 8f, Screen.height * .5f);
        var maxY = Mathf.Max(Screen.height - halfHeight - 8f, Screen.height * .5f);
        position.x = Mathf.Clamp(position.x, minX, maxX);
        position.y = Mathf.Clamp(position.y, minY, maxY);
        info.transform.position = position;
    }
}

[HarmonyPatch(typeof(ItemInfo), "Update")]
internal static class TooltipScreenClampPatch
{
    /// <summary>
    /// Runs after each ItemInfo.Update, so the panel is clamped again every frame.
    /// </summary>
    private static void Postfix(ItemInfo __instance) => TooltipPositionService.ClampToScreen(__instance);
}
