using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
  internal static class EpicBattleTotemMapRegistry
  {
    private const string AssetName = "MuckReplayable_EpicBattleTotemMap";
    private static ItemManager installedManager;

    internal static InventoryItem Item { get; private set; }

    internal static void Install(ItemManager manager)
    {
      if (manager?.allItems == null || manager.allScriptableItems == null)
        return;
      // The cached item counts only while it is still one of this manager's values; a fresh
      // manager or a dropped entry forces a new lookup below.
      bool valid = Item != null && manager.allItems.Values.Any(value => ReferenceEquals(value, Item));
      if (Item != null && ReferenceEquals(installedManager, manager) && valid)
        return;

      installedManager = manager;
      // The lookup matches on the Unity object name, not the display name, so a clone made earlier
      // is reused instead of being created again.
      Item = manager.allItems.Values.FirstOrDefault(value =>
          value != null && string.Equals(((UnityEngine.Object)value).name, AssetName, StringComparison.Ordinal));
      if (Item != null)
      {
        // Scene reload recreates vanilla item references but retains this
        // plugin-owned ScriptableObject.  Give the fresh manager its catalogue
        // entry without duplicating the item.
        ItemCatalogUtilities.EnsureCatalogContains(manager, Item);
        return;
      }
      // Clone a vanilla map only for ScriptableObject field metadata. The
      // runtime item is not craftable and its Totem marker logic is separate
      // from ordinary map item behaviour.
      InventoryItem template = manager.GetItemByName("Gem Map") ?? manager.GetItemByName("Boat Map");
      if (template == null)
        return;

      // Copy brings over the template's fields, and the lines after it overwrite every value that
      // must differ from the vanilla map.
      InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
      item.Copy(template, 1);
      ((UnityEngine.Object)item).name = AssetName;
      // The id is taken from the manager so it does not clash with any id already in its
      // catalogue.
      item.id = ItemCatalogUtilities.NextId(manager);
      item.name = "Epic Battle Totem Map";
      item.description = "Marks all ten Epic Battle Totems on the map when used.";
      item.craftable = false;
      item.important = true;
      item.stackable = false;
      item.max = 1;
      item.amount = 1;
      // Keeping the object across scene loads is what lets the name lookup above find it again in
      // a fresh manager.
      UnityEngine.Object.DontDestroyOnLoad(item);
      ItemCatalogUtilities.Register(manager, item);
      Item = item;
      Plugin.Log.LogInfo($"Registered Epic Battle Totem Map (item ID {item.id}).");
    }

    /// <summary>
    /// Items are compared by id, not by reference, so any inventory copy that carries the map's id
    /// counts as the map.
    /// </summary>
    internal static bool IsMap(InventoryItem item)
      => item != null && Item != null && item.id == Item.id;
  }

  internal static class EpicBattleTotemMapRuntime
  {
    /// <summary>
    /// Markers are keyed by totem instance ID, so each totem gets at most one live marker.
    /// </summary>
    private static readonly Dictionary<int, Map.MapMarker> Markers = new Dictionary<int, Map.MapMarker>();
    private static Map activeMap;

    internal static void MarkVisibleTotems()
    {
      if (Map.Instance == null)
        return;
      // Markers belong to one Map instance, and a new Map starts with none of them, so the cache
      // is dropped.
      if (!ReferenceEquals(activeMap, Map.Instance))
      {
        activeMap = Map.Instance;
        Markers.Clear();
      }
      EpicTotemController[] totems = UnityEngine.Object.FindObjectsOfType<EpicTotemController>();
      foreach (EpicTotemController totem in totems)
      {
        if (totem == null || totem.transform == null)
          continue;

        int id = totem.GetInstanceID();
        // A cached marker is only trusted while the map still lists it. If the map removed it, the
        // totem is marked again. If the list is null, the cached marker is kept.
        if (Markers.TryGetValue(id, out Map.MapMarker existing)
            && existing != null && (Map.Instance.mapMarkers == null || Map.Instance.mapMarkers.Contains(existing)))
          continue;

        Map.MapMarker marker = Map.Instance.AddMarker(totem.transform, Map.MarkerType.TEAM,
            null, new Color(0.86f, 0.18f, 0.95f, 1f), "Epic Totem", 0.78f);
        if (marker != null)
          Markers[id] = marker;
      }
    }

    internal static void Reset()
    {
      Markers.Clear();
      activeMap = null;
    }
  }

  internal sealed class EpicBattleTotemMapWatcher : MonoBehaviour
  {
    private float nextCheck;

    private void Update()
    {
      // The check runs at most every 0.5 s of unscaled time, so pausing or slowing time scale does
      // not stop it.
      if (Time.unscaledTime < nextCheck || GameManager.state != GameManager.GameState.Playing)
        return;
      nextCheck = Time.unscaledTime + 0.5f;

      EpicBattleTotemMapRegistry.Install(ItemManager.Instance);
      if (InventoryUI.Instance?.cells == null || !InventoryUI.Instance.cells.Any(cell =>
          EpicBattleTotemMapRegistry.IsMap(cell?.currentItem)))
        return;

      // Persistent inventory does not call the item's OnUse callback.
      EpicBattleTotemMapRuntime.MarkVisibleTotems();
    }
  }

  // The map item's gameplay reveal is performed by Boat.CheckForMap. Mark the
  // ten known totems immediately after that reveal has happened.
  [HarmonyPatch(typeof(Boat), "CheckForMap")]
  internal static class EpicBattleTotemMapPatch
  {
    private static void Postfix()
    {
      EpicBattleTotemMapRegistry.Install(ItemManager.Instance);
      if (InventoryUI.Instance?.cells == null || !InventoryUI.Instance.cells.Any(cell =>
          EpicBattleTotemMapRegistry.IsMap(cell?.currentItem)))
        return;
      EpicBattleTotemMapRuntime.MarkVisibleTotems();
    }
  }

  // Picking the map up marks the ten totems immediately.
  [HarmonyPatch(typeof(InventoryUI), nameof(InventoryUI.AddItemToInventory))]
  internal static class EpicBattleTotemMapPickupPatch
  {
    private static void Postfix(InventoryItem item)
    {
      EpicBattleTotemMapRegistry.Install(ItemManager.Instance);
      if (!EpicBattleTotemMapRegistry.IsMap(item))
        return;
      EpicBattleTotemMapRuntime.MarkVisibleTotems();
    }
  }
}
