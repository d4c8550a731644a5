// Stand-in for the Muck game: chests, furnaces and cauldrons (item containers) and their manager and UI.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Chest : MonoBehaviour
{
    public int id, chestSize = 21;
    public InventoryItem[] cells;
    public bool[] locked;
    public bool inUse;
    Animator animator;

    void Start()
    {
        animator = GetComponent<Animator>();
        cells ??= new InventoryItem[chestSize];
        locked ??= new bool[chestSize];
    }
    public void InitChest(List<InventoryItem> loot, ConsistentRandom rand)
    {
        cells = new InventoryItem[chestSize];
        locked ??= new bool[chestSize];
        foreach (var item in loot)
        {
            var free = Enumerable.Range(0, chestSize).Where(i => cells[i] == null).ToList();
            if (free.Count == 0) break;
            cells[free[rand.Next(free.Count)]] = item;
        }
    }
    public virtual void UpdateCraftables() { }
}

public partial class FurnaceSync : Chest
{
    public InventoryItem.ProcessType processType;
    bool processing;
    float timeToProcess, currentProcessTime;

    public bool CanProcess() => cells != null && cells.Length >= 3 && cells[0]?.fuel != null && cells[1] != null && cells[1].processable && cells[1].processType == processType && cells[1].processedItem != null
        && (cells[2] == null || cells[2].id == cells[1].processedItem.id && cells[2].amount < cells[2].max);
    public override void UpdateCraftables()
    {
        bool can = CanProcess();
        if (can && !processing) StartProcessing();
        processing = can;
    }
    public void StartProcessing() { timeToProcess = cells[1].processTime; currentProcessTime = 0f; }
    void Update()
    {
        if (!processing) return;
        currentProcessTime += Time.deltaTime;
        if (currentProcessTime >= timeToProcess) { currentProcessTime = 0f; ProcessItem(); }
    }
    /// <summary>
    /// ProcessItem does nothing in this stub, so fuel and input are never used up and no output
    /// appears. In the game, the furnace turns the input into its processed item here.
    /// </summary>
    public void ProcessItem() { }
}

public partial class CauldronSync : Chest
{
    bool processing;
    float timeToProcess, currentProcessTime;

    public InventoryItem CanProcess()
    {
        if (cells == null || cells.Length < 6 || cells[0]?.fuel == null || ItemManager.Instance == null) return null;
        var inputs = cells.Skip(1).Take(4).Where(c => c != null).ToList();
        return ItemManager.Instance.allItems.Values.FirstOrDefault(r => r != null && r.stationRequirement != null && r.stationRequirement.name == "Cauldron" && r.requirements.Length > 0
            && r.requirements.All(q => inputs.Any(i => i.id == q.item.id && i.amount >= q.amount))
            && (cells[5] == null || cells[5].id == r.id && cells[5].amount < cells[5].max));
    }
    public override void UpdateCraftables()
    {
        bool can = CanProcess() != null;
        if (can && !processing) { timeToProcess = CanProcess().processTime; currentProcessTime = 0f; }
        processing = can;
    }
    void Update()
    {
        if (!processing) return;
        currentProcessTime += Time.deltaTime;
        if (currentProcessTime >= timeToProcess) { currentProcessTime = 0f; ProcessItem(); }
    }
    public void ProcessItem() { }
}

public partial class ChestManager : MonoBehaviour
{
    public static ChestManager Instance;
    public Dictionary<int, Chest> chests = new();

    void Awake() => Instance = this;
    public void AddChest(Chest c, int id) { c.id = id; chests[id] = c; }
    public void RemoveChest(int chestId) => chests.Remove(chestId);
    public void UseChest(int chestId, bool inUse) { if (chests.TryGetValue(chestId, out var c)) c.inUse = inUse; }
    public void UpdateChest(int chestId, int cellId, int itemId, int amount)
    {
        if (!chests.TryGetValue(chestId, out var c)) return;
        if (itemId < 0 || amount <= 0) c.cells[cellId] = null;
        else { var item = ScriptableObject.CreateInstance<InventoryItem>(); item.Copy(ItemManager.Instance.allItems[itemId], amount); c.cells[cellId] = item; }
        c.locked[cellId] = false;
        c.UpdateCraftables();
    }
}

public partial class ChestUI : MonoBehaviour
{
    public InventoryCell[] cells = new InventoryCell[0];
    public void CopyChest(Chest c)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i].cellId = i;
            cells[i].cellType = InventoryCell.CellType.Placed;
            cells[i].currentItem = c != null && i < c.cells.Length && c.cells[i] != null ? Instantiate(c.cells[i]) : null;
            cells[i].UpdateCell();
        }
    }
}

public partial class CauldronUI : MonoBehaviour
{
    public static CauldronUI Instance;
    public InventoryCell[] cells = new InventoryCell[0];
    void Awake() => Instance = this;
    public void CopyChest(Chest c)
    {
        for (int i = 0; i < cells.Length; i++) { cells[i].cellId = i; cells[i].currentItem = c != null && i < c.cells.Length && c.cells[i] != null ? Instantiate(c.cells[i]) : null; cells[i].UpdateCell(); }
    }
}

public partial class HitableChest : HitableResource { }

public partial class ChiefChestInteract : MonoBehaviour { }
