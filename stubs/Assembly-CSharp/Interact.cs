// Stand-in for the Muck game: interactable world objects (loot chests, storage, totems, repair spots, doors).
using UnityEngine;

public partial interface Interactable
{
    void Interact();
    void LocalExecute();
    void AllExecute();
    void ServerExecute(int fromClient = -1);
    void RemoveObject();
    string GetName();
    bool IsStarted();
}

public partial interface SharedObject
{
    void SetId(int id);
    int GetId();
}

public partial class LootContainerInteract : MonoBehaviour, Interactable, SharedObject
{
    public int price;
    public float white, blue, gold;
    public bool testPowerup;
    public Powerup powerupToTest;
    public Animator animator;
    int id, basePrice;
    bool opened, ready = true;

    void Start() => basePrice = price;
    public void Interact() { if (ready && !opened) ServerExecute(); }
    public void LocalExecute() { }
    public void AllExecute() => OpenContainer();
    public void ServerExecute(int fromClient = -1) => AllExecute();
    public void RemoveObject() => Destroy(gameObject);
    public string GetName() => opened ? "" : $"Open chest ({price} gold)";
    public bool IsStarted() => opened;
    public void SetId(int id) => this.id = id;
    public int GetId() => id;
    public void OpenContainer() { opened = true; ready = false; }
}

public partial class ChestInteract : MonoBehaviour, Interactable, SharedObject
{
    public OtherInput.CraftingState state;
    int id;
    /// <summary>
    /// Interact does nothing in this stub, so no chest opens, whereas the game's chest interaction
    /// opens the chest for the player.
    /// </summary>
    public void Interact() { }
    public void LocalExecute() { }
    public void AllExecute() { }
    public void ServerExecute(int fromClient = -1) { }
    public void RemoveObject() => Destroy(gameObject);
    public string GetName() => "Open chest";
    public bool IsStarted() => false;
    public void SetId(int id) => this.id = id;
    public int GetId() => id;
}

public partial class ShrineInteractable : MonoBehaviour, Interactable, SharedObject
{
    public bool started;
    int id;
    void Start() { }
    public void Interact() { if (!started) ServerExecute(); }
    public void LocalExecute() { }
    public void AllExecute() { }
    public void ServerExecute(int fromClient = -1) { }
    public void StartShrine(int[] mobIds) { started = true; InvokeRepeating(nameof(CheckLights), 0.5f, 0.5f); }
    void CheckLights() { }
    public void RemoveObject() => Destroy(gameObject);
    public string GetName() => started ? "" : "Start battle totem";
    public bool IsStarted() => started;
    public void SetId(int id) => this.id = id;
    public int GetId() => id;
}

public partial class RepairInteract : MonoBehaviour, Interactable, SharedObject
{
    int id;
    public void Interact() => ServerExecute();
    public void LocalExecute() { }
    public void AllExecute() => RemoveObject();
    public void ServerExecute(int fromClient = -1) => AllExecute();
    public void RemoveObject() => Destroy(gameObject);
    public string GetName() => "Repair";
    public bool IsStarted() => false;
    public void SetId(int id) => this.id = id;
    public int GetId() => id;
}

public partial class DoorInteractable : MonoBehaviour, Interactable, SharedObject
{
    int id;
    bool opened;
    public void Interact() => ServerExecute();
    public void LocalExecute() { }
    public void AllExecute() => opened = !opened;
    public void ServerExecute(int fromClient = -1) => AllExecute();
    public void RemoveObject() => Destroy(gameObject);
    public string GetName() => opened ? "Close door" : "Open door";
    public bool IsStarted() => false;
    public void SetId(int id) => this.id = id;
    public int GetId() => id;
    void OnDestroy() { }
}
