// Stand-in for the Muck game: powerups (artifacts), the local powerup inventory and its UI.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public partial class Powerup : ScriptableObject
{
    public enum PowerTier { White, Blue, Orange }
    public new string name;
    public string description;
    public int id;
    public PowerTier tier;
    public Sprite sprite;
    public Color GetOutlineColor() => tier switch { PowerTier.Blue => new Color(0f, 0f, 1f), PowerTier.Orange => new Color(1f, 0.5f, 0f), _ => Color.white };
}

public partial class PowerupInventory : MonoBehaviour
{
    public static PowerupInventory Instance;
    int[] powerups = new int[0];
    float juiceSpeed = 1f;

    void Awake() { Instance = this; powerups = new int[ItemManager.Instance?.allPowerups?.Count ?? 0]; }
    public static float CumulativeDistribution(int amount, float rate, float max) => max * (1f - Mathf.Exp(-rate * amount));
    public void AddPowerup(string name, int powerupId, int objectId)
    {
        if (powerupId >= powerups.Length) Array.Resize(ref powerups, powerupId + 1);
        powerups[powerupId]++;
        ItemManager.Instance?.PickupItem(objectId);
        PowerupUI.Instance?.AddPowerup(powerupId);
    }
    public void StartJuice() { juiceSpeed = GetJuiceMultiplier(); Invoke(nameof(StopJuice), 3f); }
    void StopJuice() => juiceSpeed = 1f;
    /// <summary>
    /// Apart from GetAttackSpeedMultiplier, which returns juiceSpeed, these getters ignore
    /// playerPowerups and the counts in powerups and return constants, so GetMaxHpAndShield always
    /// gives 100; in the game, these multipliers grow with the powerups a player holds.
    /// </summary>
    public float GetStrengthMultiplier(int[] playerPowerups = null) => 1f;
    public float GetDefenseMultiplier(int[] playerPowerups = null) => 0f;
    public float GetAttackSpeedMultiplier(int[] playerPowerups = null) => juiceSpeed;
    public float GetStaminaMultiplier(int[] playerPowerups = null) => 1f;
    public float GetHealingMultiplier(int[] playerPowerups = null) => 0f;
    public float GetResourceMultiplier(int[] playerPowerups = null) => 1f;
    public float GetLootMultiplier(int[] playerPowerups = null) => 1f;
    public float GetSniperScopeMultiplier(int[] playerPowerups = null) => 1f;
    public float GetSniperScopeDamageMultiplier(int[] playerPowerups = null) => 1f;
    public float GetLightningMultiplier(int[] playerPowerups = null) => -1f;
    public float GetHungerMultiplier(int[] playerPowerups = null) => 1f;
    public float GetJuiceMultiplier(int[] playerPowerups = null) => 1f;
    public float GetRobinMultiplier(int[] playerPowerups = null) => 1f;
    public float GetEnforcerMultiplier(int[] playerPowerups = null, float speed = -1f) => 1f;
    public float GetSpeedMultiplier(int[] playerPowerups = null) => 1f;
    public float GetAdrenalineBoost(int[] playerPowerups = null) => 1f;
    public float GetCritChance(int[] playerPowerups = null) => 0f;
    public float GetJumpMultiplier(int[] playerPowerups = null) => 1f;
    public float GetFallWingsMultiplier(int[] playerPowerups = null) => 1f;
    public float GetKnockbackMultiplier(int[] playerPowerups = null) => 0f;
    public float GetLifestealMultiplier(int[] playerPowerups = null) => 0f;
    public int GetHpMultiplier(int[] playerPowerups = null) => 0;
    public int GetShield(int[] playerPowerups = null) => 0;
    public int GetMaxHpAndShield(int[] playerPowerups = null) => 100 + GetHpMultiplier(playerPowerups) + GetShield(playerPowerups);
    public int GetExtraJumps(int[] playerPowerups = null) => 0;
    public int GetMaxDraculaStacks(int[] playerPowerups = null) => 0;
    public int GetHpIncreasePerKill(int[] playerPowerups = null) => 0;
}

public partial class PowerupCalculations : MonoBehaviour
{
    public class DamageResult
    {
        public float damageMultiplier, lifesteal, lightningMultiplier;
        public bool crit, sniped, falling;
        public DamageResult(float damageMultiplier, bool crit, float lifesteal, bool sniped, float lightningMultiplier, bool falling)
        { this.damageMultiplier = damageMultiplier; this.crit = crit; this.lifesteal = lifesteal; this.sniped = sniped; this.lightningMultiplier = lightningMultiplier; this.falling = falling; }
    }
    public DamageResult GetDamageMultiplier(bool falling, float speedWhileShooting = -1f)
    {
        var p = PowerupInventory.Instance;
        bool crit = UnityEngine.Random.value < p.GetCritChance();
        float scope = p.GetSniperScopeMultiplier();
        float damage = p.GetStrengthMultiplier() * (crit ? 2f : 1f) * scope * (falling ? p.GetFallWingsMultiplier() : 1f) * p.GetEnforcerMultiplier(null, speedWhileShooting);
        return new DamageResult(damage, crit, p.GetLifestealMultiplier(), scope > 1f, p.GetLightningMultiplier(), falling);
    }
    public DamageResult GetMaxMultiplier()
    {
        var p = PowerupInventory.Instance;
        return new DamageResult(2f * p.GetStrengthMultiplier() * p.GetSniperScopeDamageMultiplier() * p.GetFallWingsMultiplier(), true, p.GetLifestealMultiplier(), false, p.GetLightningMultiplier(), false);
    }
}

public partial class PowerupUI : MonoBehaviour
{
    public static PowerupUI Instance;
    Dictionary<int, GameObject> powerups = new();
    void Awake() => Instance = this;
    public void AddPowerup(int powerupId)
    {
        if (powerups.ContainsKey(powerupId)) return;
        var go = new GameObject("Powerup");
        go.transform.SetParent(transform, false);
        go.AddComponent<PowerupInfo>().powerup = ItemManager.Instance.allPowerups[powerupId];
        powerups[powerupId] = go;
    }
}

public partial class PowerupInfo : MonoBehaviour
{
    public Powerup powerup;
    public void OnPointerEnter(PointerEventData eventData) => ItemInfo.Instance?.SetText(powerup.name + "\n" + powerup.description, true);
}
