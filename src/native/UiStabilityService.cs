/*
 * Patches item tooltips and the inventory UI. Tooltip text is enabled with rich text on Awake and
 * before every SetText, and its mesh is rebuilt before the box is sized, so FitToText measures the
 * current text. Items are normalized against the item catalogue before pickup adds them. A
 * case-insensitive name match makes stackable items compare equal. The hotbar is redrawn after
 * pickups, and the inventory after it is toggled visible. A cleanup step removes named Text
 * overlays and re-enables the TMP text beneath them.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;

namespace MuckReforged;

internal static class UiStabilityService
{
    internal static void CleanupLegacyTextOverlays()
    {
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects, so overlays under hidden UI are
            // found as well.
            var overlays = Resources.FindObjectsOfTypeAll<Text>()
                .Where(value => value != null && value.gameObject.name == "Muck Reforged Unicode Text")
                .ToArray();
            foreach (var overlay in overlays)
            {
                var owner = overlay.gameObject;
                var ownerText = owner.transform.parent?.GetComponent<TMP_Text>();
                // The overlay's parent TMP text is switched back on before the overlay is
                // destroyed, so the label stays visible.
                if (ownerText != null) ownerText.enabled = true;
                Object.Destroy(owner);
            }
            if (overlays.Length > 0) Plugin.Log.LogInfo($"Removed {overlays.Length} obsolete localization text overlays.");
        }
        catch (System.Exception exception)
        {
            // Failures are logged only at debug level, so cleanup is best-effort and never throws
            // to its caller.
            Plugin.Log.LogDebug($"Legacy UI cleanup skipped: {exception.Message}");
        }
    }

    internal static void ConfigureTooltip(ItemInfo itemInfo)
    {
        if (itemInfo?.text == null) return;
        itemInfo.text.enabled = true;
        itemInfo.text.richText = true;
    }

    internal static void RefreshInventory()
    {
        var inventory = InventoryUI.Instance;
        if (inventory == null) return;
        inventory.UpdateAllCells();
        Hotbar.Instance?.UpdateHotbar();
    }
}

[HarmonyPatch(typeof(ItemInfo), nameof(ItemInfo.Awake))]
internal static class TooltipInitializationPatch
{
    static void Postfix(ItemInfo __instance) => UiStabilityService.ConfigureTooltip(__instance);
}

[HarmonyPatch(typeof(ItemInfo), nameof(ItemInfo.SetText))]
internal static class TooltipLayoutPatch
{
    static void Prefix(ItemInfo __instance) => UiStabilityService.ConfigureTooltip(__instance);

    static void Postfix(ItemInfo __instance)
    {
        if (__instance?.text == null) return;
        // The arguments force a rebuild even while inactive and reparse the text. The FitToText
        // call that follows also passes through TooltipMeshBeforeFitPatch.
        __instance.text.ForceMeshUpdate(true, true);
        __instance.FitToText();
    }
}

[HarmonyPatch(typeof(ItemInfo), nameof(ItemInfo.FitToText))]
internal static class TooltipMeshBeforeFitPatch
{
    static void Prefix(ItemInfo __instance)
    {
        // Does nothing unless TMP reports pending property changes, so refitting unchanged text
        // costs nothing extra.
        if (__instance == null || __instance.text == null || !__instance.text.havePropertiesChanged) return;
        FontFallbackService.Apply(__instance.text);
        __instance.text.ForceMeshUpdate(true, true);
    }
}

[HarmonyPatch(typeof(OtherInput), nameof(OtherInput.ToggleInventory))]
internal static class InventoryVisibilityRefreshPatch
{
    static void Postfix()
    {
        if (InventoryUI.Instance != null && InventoryUI.Instance.gameObject.activeInHierarchy)
            UiStabilityService.RefreshInventory();
    }
}

[HarmonyPatch(typeof(InventoryUI), nameof(InventoryUI.AddItemToInventory))]
internal static class PickupVisibilityRefreshPatch
{
    static void Prefix(ref InventoryItem item)
    {
        InventoryStackCanonicalizer.Normalize(ref item);
    }

    static void Postfix()
    {
        Hotbar.Instance?.UpdateHotbar();
    }
}

[HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.Compare))]
internal static class InventoryItemComparePatch
{
    private static bool Prefix(InventoryItem __instance, InventoryItem other, ref bool __result)
    {
        // The original comparison runs unless both items are stackable and their names match
        // ignoring case. For example, stackable "Wood" and "wood" compare equal here.
        if (__instance == null || other == null || !__instance.stackable || !other.stackable) return true;
        if (!string.Equals(__instance.name, other.name, System.StringComparison.OrdinalIgnoreCase)) return true;
        __result = true;
        return false;
    }
}

internal static class InventoryStackCanonicalizer
{
    internal static void Normalize(ref InventoryItem item)
    {
        if (item == null || ItemManager.Instance?.allItems == null) return;
        var source = item;
        var canonical = ItemManager.Instance.allItems.Values
            .FirstOrDefault(value => value != null && (value.id == source.id || string.Equals(value.name, source.name, System.StringComparison.OrdinalIgnoreCase)));
        if (canonical == null || !canonical.stackable) return;
        item.id = canonical.id;
        // The stack cap only grows: a cap of 10 against a catalogue cap of 100 becomes 100, while
        // 200 stays 200.
        item.max = Mathf.Max(item.max, canonical.max);
        item.stackable = true;
        if (item.name == null) item.name = canonical.name;
    }
}
