/*
 * Replaces the game's PowerupInventory stat getters with Harmony prefixes that count artifact
 * stacks by name and turn those counts into values through ArtifactBalance, with
 * MythicalArtifactService adding mythical bonuses, caps and the Fang checks. Each prefix writes
 * its value into __result and returns false, so Harmony skips the game's own getter and the game
 * sees only the value computed here. The patches share no state with one another. ArtifactOffer at
 * the end is a plain data holder for one offer of artifact choices.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged {
[HarmonyPatch(typeof(PowerupInventory), "GetLightningMultiplier")]
static class BalancedLightningArtifactPatch {
    /// <summary>
    /// The roll happens on every call, so each query is a fresh chance to proc; -1 is returned when
    /// the strike does not fire.
    /// </summary>
    static bool Prefix(int[] playerPowerups, ref float __result) {
        int stacks = ArtifactBalance.Stacks(playerPowerups, "Knuts Hammer");
        // The && short-circuits, so with zero Knuts Hammer stacks no random value is drawn and the
        // result is always -1.
        __result = stacks > 0 && UnityEngine.Random.value < ArtifactBalance.LightningChance(stacks)
            ? ArtifactBalance.LightningDamage(stacks)
            : -1f;
        // Returning false from a Harmony prefix stops the original method from running, so
        // __result is final.
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetHpMultiplier")]
static class BalancedHpArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref int __result) {
        // Total bonus HP is the Red Pill bonus plus whatever extra max HP the mythical artifacts
        // grant.
        __result = ArtifactBalance.BonusHp(ArtifactBalance.Stacks(playerPowerups, "Red Pill"))
            + MythicalArtifactService.AuxiliaryMaxHp(playerPowerups);
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetShield")]
static class BalancedShieldArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref int __result) {
        __result = ArtifactBalance.BonusShield(ArtifactBalance.Stacks(playerPowerups, "Blue Pill"));
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetHungerMultiplier")]
static class BalancedHungerArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        __result = ArtifactBalance.Hunger(ArtifactBalance.Stacks(playerPowerups, "Spooo Bean"));
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetJuiceMultiplier")]
static class BalancedJuiceArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        __result = ArtifactBalance.Juice(ArtifactBalance.Stacks(playerPowerups, "Juice"));
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "StartJuice")]
static class BalancedJuiceDurationPatch {
    static bool Prefix(PowerupInventory __instance) {
        // The whole juice start is handed to ArtifactBalance with the inventory instance, and the
        // game's own StartJuice never runs.
        ArtifactBalance.StartJuice(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetRobinMultiplier")]
static class BalancedRobinArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        __result = ArtifactBalance.Robin(ArtifactBalance.Stacks(playerPowerups, "Robin Hood Hat"));
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetEnforcerMultiplier")]
static class BalancedEnforcerArtifactPatch {
    static bool Prefix(int[] playerPowerups, float speed, ref float __result) {
        // A negative speed means the caller passed none, so the player's current velocity
        // magnitude is used; with no PlayerMovement instance it falls back to 0.
        float movement = speed >= 0f
            ? speed
            : PlayerMovement.Instance?.GetVelocity().magnitude ?? 0f;
        __result = ArtifactBalance.Enforcer(ArtifactBalance.Stacks(playerPowerups, "Enforcer"), movement);
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetSpeedMultiplier")]
static class BalancedSpeedArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        // The Adrenaline factor applies only while the player status has adrenalineBoost set;
        // otherwise it is a neutral 1.
        float adrenalineMultiplier = PlayerStatus.Instance != null && PlayerStatus.Instance.adrenalineBoost
            ? ArtifactBalance.Adrenaline(ArtifactBalance.Stacks(playerPowerups, "Adrenaline"))
            : 1f;
        float armor = PlayerStatus.Instance?.currentSpeedArmorMultiplier ?? 1f;
        // All the factors multiply together, e.g. Sneaker 1.2 × adrenaline 1.3 × armor 1 ×
        // auxiliary 1 × (1 + 0.1 Swiftness) ≈ 1.716.
        float baseMultiplier = ArtifactBalance.Speed(ArtifactBalance.Stacks(playerPowerups, "Sneaker"))
            * adrenalineMultiplier * armor
            * MythicalArtifactService.AuxiliaryMoveSpeed(playerPowerups)
            * (1f + AccessoryState.Value(AccessoryEffect.Swiftness, playerPowerups));
        MythicalArtifactService.Stacks(playerPowerups, "Sneaker");
        // The total is capped at 2, so a product of 2.3 comes out as 2, while 1.716 passes through
        // unchanged.
        __result = UnityEngine.Mathf.Min(2f, baseMultiplier);
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetAdrenalineBoost")]
static class BalancedAdrenalineArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        __result = ArtifactBalance.Adrenaline(ArtifactBalance.Stacks(playerPowerups, "Adrenaline"));
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetCritChance")]
static class BalancedCritArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        // Horseshoe crit is added to the mythical crit bonus before the cap is applied.
        float chance = ArtifactBalance.Crit(ArtifactBalance.Stacks(playerPowerups, "Horseshoe"))
            + MythicalArtifactService.CritBonus(playerPowerups);
        // The cap comes from the same powerup array, so mythical items can change the ceiling as
        // well as the bonus.
        __result = UnityEngine.Mathf.Min(MythicalArtifactService.CritCap(playerPowerups), chance);
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetJumpMultiplier")]
static class BalancedJumpArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        __result = ArtifactBalance.Jump(ArtifactBalance.Stacks(playerPowerups, "Jetpack"));
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetExtraJumps")]
static class BalancedFrogArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref int __result) {
        // Each Janniks Frog stack grants exactly one extra jump, with no balancing curve.
        __result = ArtifactBalance.Stacks(playerPowerups, "Janniks Frog");
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetFallWingsMultiplier")]
static class BalancedWingsArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        __result = ArtifactBalance.Wings(ArtifactBalance.Stacks(playerPowerups, "Wings of Glory"));
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetKnockbackMultiplier")]
static class BalancedBulldozerArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        // Knockback is all or nothing: 1 when the Bulldozer chance roll succeeds, 0 otherwise,
        // drawn anew on each call.
        __result = UnityEngine.Random.value < ArtifactBalance.KnockbackChance(
            ArtifactBalance.Stacks(playerPowerups, "Bulldozer")) ? 1f : 0f;
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetLifestealMultiplier")]
static class BalancedLifestealArtifactPatch {
    static bool Prefix(int[] playerPowerups, ref float __result) {
        __result = ArtifactBalance.Lifesteal(ArtifactBalance.Stacks(playerPowerups, "Crimson Dagger"),
            MythicalArtifactService.HasFang(playerPowerups));
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetMaxDraculaStacks")]
static class BalancedDraculaCapPatch {
    static bool Prefix(ref int __result) {
        // Owning Fang removes the Dracula cap; otherwise the cap is 25 per Dracula stack, so 3
        // stacks give 75.
        __result = MythicalArtifactService.HasFang(null)
            ? int.MaxValue
            : ArtifactBalance.Stacks(null, "Dracula") * 25;
        return false;
    }
}

[HarmonyPatch(typeof(PowerupInventory), "GetHpIncreasePerKill")]
static class DraculaFangHealingPatch {
    static bool Prefix(int[] playerPowerups, ref int __result) {
        int normal = ArtifactBalance.Stacks(playerPowerups, "Dracula");
        // With Fang the per-kill heal is 1.5 times the stack count rounded up, e.g. 3 stacks → 4.5
        // → 5; without Fang it equals the stack count.
        __result = MythicalArtifactService.HasFang(playerPowerups) ? UnityEngine.Mathf.CeilToInt(normal * 1.5f) : normal;
        return false;
    }
}

/// <summary>
/// Holds one artifact offer: the chest and player it belongs to, the offered choices, its flags,
/// expiry time, owner and refund position. It has no logic, so any field left unset keeps its
/// default of zero or null.
/// </summary>
internal sealed class ArtifactOffer {
    internal int ChestId;
    internal int PlayerId;
    internal int[] Choices;
    internal bool Mythical;
    internal bool Rainbow;
    internal float ExpiresAt;
    internal Player Owner;
    internal ulong OwnerSteam;
    internal Vector3 RefundPosition;
}
}
