// Stand-in for the Muck game: the player's inventory, its cells, crafting and item tooltips.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class InventoryUI : MonoBehaviour
{
    public static InventoryUI Instance;
    public List<InventoryCell> cells = new();
    public InventoryCell[] allCells = new InventoryCell[0], hotkeyCells = new InventoryCell[0], armorCells = new InventoryCell[0];
    public InventoryCell leftHand;
    public Transform hotkeysTransform, inventoryParent;
    public InventoryItem currentMouseItem;
    public bool pickupCooldown;

    void Awake() { Instance = this; FillCellList(); }
    public void FillCellList() => cells = hotkeyCells.Concat(allCells).Where(c => c != null).ToList();
    public void CooldownPickup() { pickupCooldown = true; Invoke(nameof(ResetCooldown), 0.25f); }
    void ResetCooldown() => pickupCooldown = false;
    public bool CanPickup(InventoryItem item) => item != null && cells.Any(c => c.currentItem == null || c.currentItem.Compare(item) && item.stackable && c.currentItem.amount < c.currentItem.max);
    public int AddItemToInventory(InventoryItem item)
    {
        int left = item.amount;
        foreach (var c in cells.Where(c => c.currentItem != null && item.stackable && c.currentItem.Compare(item)))
        {
            int n = Math.Min(left, c.currentItem.max - c.currentItem.amount);
            if (n <= 0) continue;
            c.currentItem.amount += n; left -= n; c.UpdateCell();
        }
        foreach (var c in cells.Where(c => c.currentItem == null))
        {
            if (left <= 0) break;
            int n = item.stackable ? Math.Min(left, Math.Max(1, item.max)) : 1;
            c.currentItem = Instantiate(item); c.currentItem.amount = n; left -= n; c.UpdateCell();
        }
        return left;
    }
    public int GetMoney() => cells.Where(c => c.currentItem != null && c.currentItem.name == "Coin").Sum(c => c.currentItem.amount);
    public void UseMoney(int amount)
    {
        foreach (var c in cells.Where(c => c.currentItem != null && c.currentItem.name == "Coin"))
        {
            int n = Math.Min(amount, c.currentItem.amount);
            c.currentItem.amount -= n; amount -= n;
            if (c.currentItem.amount <= 0) c.RemoveItem(); else c.UpdateCell();
        }
    }
    public void DropItemIntoWorld(InventoryItem item)
    {
        if (item == null || ItemManager.Instance == null) return;
        ItemManager.Instance.DropItemAtPosition(item.id, item.amount, transform.position, ItemManager.Instance.GetNextId());
    }
    public void UpdateAllCells() { foreach (var c in cells) c.UpdateCell(); }
    public void PlaceItem(InventoryItem item) { currentMouseItem = item; UpdateMouseSprite(); }
    void UpdateMouseSprite() { }
}

public partial class InventoryCell : MonoBehaviour
{
    public enum CellType { Inventory, Placed }
    public CellType cellType;
    public int cellId;
    public InventoryItem currentItem;
    public TextMeshProUGUI amount;
    public RawImage slot;

    public void UpdateCell() { if (currentItem != null && currentItem.amount <= 0) currentItem = null; }
    public void RemoveItem() { currentItem = null; UpdateCell(); }
    public bool ShiftClick()
    {
        if (cellType != CellType.Placed || currentItem == null || InventoryUI.Instance == null) return false;
        int left = InventoryUI.Instance.AddItemToInventory(currentItem);
        if (left > 0) { currentItem.amount = left; UpdateCell(); } else RemoveItem();
        return true;
    }
    public void OnPointerEnter(PointerEventData eventData) { if (currentItem != null) ItemInfo.Instance?.SetText(currentItem.name + "\n" + currentItem.description, false); }
    public void OnPointerDown(PointerEventData eventData)
    {
        var ui = InventoryUI.Instance;
        if (ui == null) return;
        (currentItem, ui.currentMouseItem) = (ui.currentMouseItem, currentItem);
        ui.PlaceItem(ui.currentMouseItem);
        UpdateCell();
    }
}

public partial class InventoryStats : MonoBehaviour
{
    public TextMeshProUGUI text;
    public void UpdateStats() { }
}

public partial class CraftingUI : MonoBehaviour
{
    [Serializable] public class Tab { public InventoryItem[] items = new InventoryItem[0]; }
    public Tab[] tabs = new Tab[0];
    void Awake() { }
    void Start() => UpdateCraftables();
    /// <summary>
    /// The body is empty here, so the list of craftable items is never refreshed, unlike the game's
    /// crafting UI.
    /// </summary>
    public void UpdateCraftables() { }
}

public partial class UseInventory : MonoBehaviour
{
    public static UseInventory Instance;
    InventoryItem currentItem;
    void Awake() => Instance = this;
    /// <summary>
    /// Use is empty in this stub, so the held item is never eaten, placed or swung, unlike in the
    /// game.
    /// </summary>
    public void Use() { }
}

public partial class ItemInfo : MonoBehaviour
{
    public static ItemInfo Instance;
    public TextMeshProUGUI text;
    public RawImage image;
    public float padding;
    public void Awake() => Instance = this;
    void Update() { }
    public void SetText(string t, bool powerup = false) { text.text = t; FitToText(); Fade(1f, 0f); }
    public void FitToText() { if (image != null && text != null) image.rectTransform.sizeDelta = text.GetPreferredValues(text.text, 0f, 0f) + Vector2.one * padding * 2f; }
    public void Fade(float targetAlpha, float time = 0.2f) { }
}

public partial class ItemPickedupUI : MonoBehaviour
{
    public TextMeshProUGUI item;
    public void SetItem(InventoryItem i) => item.text = i.name + " x" + i.amount;
    public void SetPowerup(Powerup i) => item.text = i.name;
}

public partial class ItemUnlcokedUI : MonoBehaviour
{
    public TextMeshProUGUI item;
    public void SetItem(InventoryItem i) => item.text = i.name;
}

public partial class StatPrefab : MonoBehaviour
{
    public TextMeshProUGUI statName;
    public void SetStat(KeyValuePair<string, int> s) => statName.text = s.Key;
}

public partial class HitableInspector : MonoBehaviour
{
    public TextMeshProUGUI info;
    void Update() { }
}

public partial class DetectInteractables : MonoBehaviour
{
    TextMeshProUGUI interactText;
    void Update() { }
}
