// Stand-in for the Muck game: players (server record, scene manager, remote body) and the local player's status.
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

public class Player
{
    public static string[] allStats = { "Kills", "DamageDone", "DamageTaken", "Deaths", "Revives", "Chests", "Powerups" };
    public int id;
    public string username;
    public Color color;
    public SteamId steamId;
    public Vector3 pos;
    public float yOrientation;
    public bool dead, ready;
    public int currentHp = 100;
    public int totalArmor;
    public int[] armor = { -1, -1, -1, -1 };
    public int[] powerups = new int[ItemManager.Instance?.allPowerups?.Count ?? 0];
    public Dictionary<string, int> stats = new Dictionary<string, int>();
    public Player() { foreach (string s in allStats) stats[s] = 0; }

    public int Damage(int damageDone)
    {
        currentHp = Mathf.Max(0, currentHp - Mathf.Max(0, damageDone));
        if (currentHp <= 0) dead = true;
        return currentHp;
    }
    public void UpdateArmor(int armorSlot, int itemId)
    {
        armor[armorSlot] = itemId;
        totalArmor = 0;
        foreach (int id in armor)
            if (id >= 0 && ItemManager.Instance != null && ItemManager.Instance.allItems.TryGetValue(id, out InventoryItem item)) totalArmor += item.armor;
    }
}

public class PlayerManager : MonoBehaviour
{
    public int id, graveId = -1;
    public string username;
    public bool dead, disconnected;
    public OnlinePlayer onlinePlayer;
    public Transform spectateOrbit;
    public void RemoveGrave() { graveId = -1; }
}

public class OnlinePlayer : MonoBehaviour
{
    public int currentWeaponId = -1;
    public Animator animator;
    public Transform upperBody;
}

public class PlayerStatus : MonoBehaviour
{
    public enum WeaponHitType { Rock }
    public static PlayerStatus Instance;
    public float hp = 100f, maxHp = 100f, shield, maxShield, stamina = 100f, maxStamina = 100f, hunger = 100f, maxHunger = 100f;
    public float currentSpeedArmorMultiplier = 1f;
    public bool adrenalineBoost;
    public int draculaStacks;
    public InventoryItem[] armor = new InventoryItem[4];
    public AudioSource underwaterAudio;
    float staminaDrainRate = 10f, jumpDrain = 10f, staminaRegenRate = 15f, hungerDrainRate = 0.1f;

    public void Awake() { Instance = this; }
    public bool IsPlayerDead() => hp <= 0f;
    public void SlowUpdate() { }
    public void Stamina() => stamina = Mathf.Min(maxStamina, stamina + staminaRegenRate * Time.deltaTime);
    public void Hunger() => hunger = Mathf.Max(0f, hunger - hungerDrainRate * Time.deltaTime);
    public void Jump() => stamina = Mathf.Max(0f, stamina - jumpDrain);
    public void HandleDamage(int damageTaken)
    {
        float toShield = Mathf.Min(shield, damageTaken);
        shield -= toShield;
        hp = Mathf.Max(0f, hp - (damageTaken - toShield));
        if (hp <= 0f) PlayerDied();
    }
    public void PlayerDied()
    {
        hp = 0f;
        if (InventoryUI.Instance != null)
            foreach (InventoryCell cell in InventoryUI.Instance.allCells)
                if (cell != null && cell.currentItem != null) { InventoryUI.Instance.DropItemIntoWorld(cell.currentItem); cell.RemoveItem(); }
    }
    public void Respawn() { hp = maxHp; shield = maxShield; stamina = maxStamina; hunger = maxHunger; }
    public void UpdateStats()
    {
        hp = Mathf.Min(hp, maxHp); shield = Mathf.Min(shield, maxShield);
        stamina = Mathf.Min(stamina, maxStamina); hunger = Mathf.Min(hunger, maxHunger);
    }
    public void UpdateArmor(int armorSlot, int itemId)
    {
        armor[armorSlot] = itemId >= 0 && ItemManager.Instance?.allItems != null && ItemManager.Instance.allItems.TryGetValue(itemId, out InventoryItem item) ? item : null;
    }
}
