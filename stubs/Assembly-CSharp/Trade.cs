// Stand-in for the Muck game: woodmen traders, their trades and the trade window.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public partial class WoodmanTrades
{
    [Serializable] public class Trade { public InventoryItem item; public int amount, price; }
}

public partial class TradesManager : MonoBehaviour
{
    public static TradesManager Instance;
    void Awake() => Instance = this;
}

public partial class WoodmanBehaviour : MonoBehaviour
{
    public enum WoodmanType { FARMER, HUNTER, Fisher }
    void Start() { }
    public void MakeAggressive() { }
}

public partial class TraderInteract : MonoBehaviour, Interactable, SharedObject
{
    int id;
    WoodmanBehaviour.WoodmanType type;
    List<WoodmanTrades.Trade> buy = new(), sell = new();
    public void SetType(WoodmanBehaviour.WoodmanType type, ConsistentRandom rand) => this.type = type;
    public void Interact() { }
    public void LocalExecute() { }
    public void AllExecute() { }
    public void ServerExecute(int fromClient = -1) { }
    public void RemoveObject() => Destroy(gameObject);
    public string GetName() => "Trade";
    public bool IsStarted() => false;
    public void SetId(int id) => this.id = id;
    public int GetId() => id;
}

public partial class TradeUi : MonoBehaviour
{
    public new TextMeshProUGUI name;
    public TextMeshProUGUI buyText;
    WoodmanTrades.Trade trade;
    bool buy;
    public void SetTrade(WoodmanTrades.Trade t, bool buy) { trade = t; this.buy = buy; name.text = t.item.name; buyText.text = buy ? "Buy" : "Sell"; }
    public void BuySell()
    {
        var inv = InventoryUI.Instance;
        if (trade == null || inv == null) return;
        if (buy && inv.GetMoney() >= trade.price) { inv.UseMoney(trade.price); var got = Instantiate(trade.item); got.amount = trade.amount; inv.AddItemToInventory(got); }
    }
}

public partial class TraderUI : MonoBehaviour
{
    public static TraderUI Instance;
    public GameObject root;
    void Awake() => Instance = this;
}

public partial class hahahayes : MonoBehaviour
{
    public GameObject interact;
}
