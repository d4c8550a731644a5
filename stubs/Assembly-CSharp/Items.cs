// Stand-in for the Muck game: item definitions and the item registry.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class InventoryItem : ScriptableObject
{
    public enum ItemType { Item, Weapon, Ranged, Tool, Hoe, Axe, Pickaxe, Shovel, Food, Armor, Placeable, Station, Shield, Container, Ammo, Blueprint, Undefined }
    public enum ItemTag { None, Food, Helmet, Chestplate, Greaves, Boots, Fuel, Arrow, Weapon, Undefined }
    public enum ItemRarity { Common, Uncommon, Rare, Epic, Legendary, Upgraded }
    public enum ProcessType { Smelt, Cooked }
    [Serializable] public class CraftRequirement { public InventoryItem item; public int amount; }

    public new string name;
    public string description;
    public int id, amount, max = 1, craftAmount = 1, tier, attackDamage, resourceDamage, armor;
    public float attackSpeed = 1f, attackRange, sharpness, scale = 1f, heal, hunger, stamina, processTime;
    public ItemType type;
    public ItemTag tag;
    public ItemRarity rarity;
    public ProcessType processType;
    public bool stackable, craftable, processable, buildable, grid, important, swingFx, unlockWithFirstRequirementOnly;
    public CraftRequirement[] requirements = new CraftRequirement[0];
    public InventoryItem stationRequirement, processedItem;
    public Sprite sprite;
    public Mesh mesh;
    public Material material;
    public GameObject prefab;
    public Vector3 rotationOffset, positionOffset, buildRotation;
    public MobType.Weakness[] attackTypes = new MobType.Weakness[0];
    public ItemFuel fuel;
    public ArmorComponent armorComponent;
    public BowComponent bowComponent;

    public void Copy(InventoryItem item, int amount)
    {
        foreach (var f in typeof(InventoryItem).GetFields()) f.SetValue(this, f.GetValue(item));
        base.name = ((UnityEngine.Object)item).name;
        this.amount = amount;
    }
    public bool Compare(InventoryItem other) => other != null && other.id == id;
    public bool IsArmour() => tag is ItemTag.Helmet or ItemTag.Chestplate or ItemTag.Greaves or ItemTag.Boots;
}

public partial class ItemFuel : ScriptableObject { public int maxUses = 1, currentUses; public float speedMultiplier = 1f; }
public partial class ArmorComponent : ScriptableObject { public string setBonus; }
public partial class BowComponent : ScriptableObject { public float projectileSpeed, timeToImpact; }

public partial class LootDrop : ScriptableObject
{
    [Serializable] public class LootItems { public InventoryItem item; public int amountMin = 1, amountMax = 1; public float dropChance = 1f; }
    public LootItems[] loot = new LootItems[0];
    public List<InventoryItem> GetLoot(ConsistentRandom rand = null)
    {
        System.Random r = rand ?? new System.Random();
        var list = new List<InventoryItem>();
        foreach (var l in loot)
        {
            if (l.item == null || r.NextDouble() > l.dropChance) continue;
            var item = Instantiate(l.item);
            item.amount = r.Next(l.amountMin, l.amountMax + 1);
            list.Add(item);
        }
        return list;
    }
}

public partial class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;
    public static int currentId;
    public InventoryItem[] allScriptableItems = new InventoryItem[0];
    public Dictionary<int, InventoryItem> allItems = new();
    public Dictionary<int, Powerup> allPowerups = new();
    public Dictionary<string, int> stringToPowerupId = new();
    public Dictionary<int, GameObject> list = new();
    public GameObject dropItem;

    void Awake() { Instance = this; InitAllItems(); }
    public void InitAllItems()
    {
        allItems.Clear();
        for (int i = 0; i < allScriptableItems.Length; i++) { allScriptableItems[i].id = i; allItems[i] = allScriptableItems[i]; }
    }
    public int GetNextId() => currentId++;
    public InventoryItem GetItemByName(string name) => allItems.Values.FirstOrDefault(i => i != null && i.name == name);
    public void DropItem(int fromClient, int itemId, int amount, int objectId) => DropItemAtPosition(itemId, amount, Vector3.zero, objectId);
    public void DropItemAtPosition(int itemId, int amount, Vector3 pos, int objectId)
    {
        var go = dropItem != null ? Instantiate(dropItem, pos, Quaternion.identity) : new GameObject("Item");
        go.transform.position = pos;
        var item = go.GetComponent<Item>() ?? go.AddComponent<Item>();
        item.item = Instantiate(allItems[itemId]);
        item.item.amount = amount;
        list[objectId] = go;
    }
    public void DropPowerupAtPosition(int powerupId, Vector3 pos, int objectId)
    {
        var go = new GameObject("Powerup");
        go.transform.position = pos;
        var item = go.AddComponent<Item>();
        item.powerup = allPowerups[powerupId];
        list[objectId] = go;
    }
    public bool PickupItem(int objectID)
    {
        if (!list.TryGetValue(objectID, out var go)) return false;
        list.Remove(objectID);
        Destroy(go);
        return true;
    }
}

public partial class Item : MonoBehaviour
{
    public InventoryItem item;
    public Powerup powerup;
    void Start() => UpdateMesh();
    public void UpdateMesh()
    {
        var filter = GetComponent<MeshFilter>();
        if (filter != null && item != null) filter.sharedMesh = item.mesh;
    }
}

public static partial class LootExtra
{
    // A harvest's extra drops roll against the local resource multiplier; this answers that multiplier.
    public static float CheckDrop() => PowerupInventory.Instance.GetResourceMultiplier();
}
