/*
 * Turns artifact stack counts into gameplay multipliers and replaces several PowerupInventory
 * getters with them. Each Harmony prefix looks up stacks by powerup name through
 * ArtifactBalance.Stacks. It combines the matching curve with values from MythicalArtifactService,
 * AccessoryState and world rules, writes __result and returns false, so the game's own getter
 * never runs. Most curves clamp negative stacks to zero. Several caps are reached exactly at the
 * stack limits MaxStacks lists.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class ArtifactBalance
    {
        /// <summary>
        /// A private field read and written by reflection. If the field is absent this is null, and
        /// the juice helpers then return 1 or skip the write.
        /// </summary>
        private static readonly FieldInfo JuiceSpeed = AccessTools.Field(typeof(PowerupInventory), "juiceSpeed");

        internal static int Stacks(int[] powerups, string name)
        {
            // With no array given, it falls back to the local PowerupInventory's private powerups
            // array.
            if (powerups == null && PowerupInventory.Instance != null)
                powerups = (int[])AccessTools.Field(typeof(PowerupInventory), "powerups")?.GetValue(PowerupInventory.Instance);
            int index;
            // Unknown names, a missing manager or an index outside the array give 0, as do
            // negative counts.
            if (powerups == null || ItemManager.Instance?.stringToPowerupId == null ||
                !ItemManager.Instance.stringToPowerupId.TryGetValue(name, out index) || index < 0 || index >= powerups.Length)
                return 0;
            return Mathf.Max(0, powerups[index]);
        }

        internal static float Curve(int stacks, float speed, float maximum)
        {
            stacks = Mathf.Max(0, stacks);
            // Up to 12 stacks follow the game's distribution; each stack past 12 adds only 18% of
            // the one-stack value. Example: 15 stacks give CDF(12) + 3 × 0.18 × CDF(1).
            float baseCurve = PowerupInventory.CumulativeDistribution(Mathf.Min(stacks, 12), speed, maximum);
            if (stacks <= 12)
                return baseCurve;
            float delta = PowerupInventory.CumulativeDistribution(1, speed, maximum);
            return baseCurve + (stacks - 12) * delta * .18f;
        }

        internal static float Defense(int stacks)
        {
            return PowerupInventory.CumulativeDistribution(Mathf.Max(0, stacks), .1f, 40f);
        }

        internal static float Dumbbell(int stacks)
        {
            // Linear: 5 stacks give 1.5.
            return 1f + Mathf.Max(0, stacks) * .1f;
        }

        internal static float Berserk(int stacks, float missingHp)
        {
            // missingHp is clamped to a 0..1 ratio, so 2 stacks at half health give 2.
            return 1f + Mathf.Max(0, stacks) * Mathf.Clamp01(missingHp);
        }

        internal static float Stamina(int stacks)
        {
            return 1f + Mathf.Max(0, stacks) * .15f;
        }

        internal static float Healing(int stacks)
        {
            // 0.005 per stack, reaching the 0.2 cap at 40 stacks, the Broccoli limit in MaxStacks.
            return Mathf.Min(.2f, Mathf.Max(0, stacks) * .005f);
        }

        internal static float Resource(int stacks)
        {
            return 1f + PowerupInventory.CumulativeDistribution(Mathf.Max(0, stacks), .3f, 4f);
        }

        internal static float Loot(int stacks)
        {
            // The first stack gives 1.2 and each further stack adds 0.1, capped at 2 by 9 stacks,
            // the Piggybank limit.
            return stacks > 0 ? 1f + Mathf.Min(1f, .2f + Mathf.Max(0, stacks - 1) * .1f) : 1f;
        }

        internal static float AttackSpeed(int stacks)
        {
            return 1f + Mathf.Max(0, stacks) * .05f;
        }

        internal static float Hunger(int stacks)
        {
            // Unlike the other curves, the distribution is subtracted from 1.
            return 1f - PowerupInventory.CumulativeDistribution(Mathf.Max(0, stacks), .2f, .5f);
        }

        internal static int MaxStacks(string name)
        {
            // Returns -1 for names with no limit; both spellings of the hammer share 10.
            switch (name)
            {
                case "Blue Pill": case "Red Pill": return 50;
                case "Broccoli": return 40;
                case "Crimson Dagger": return 50;
                case "Sneaker": return 20;
                case "Orange Juice": return 40;
                case "Juice": return 11;
                case "Piggybank": return 9;
                case "Sniper Scope": return 10;
                case "Knuts Hammer": case "Knut's Hammer": return 10;
                default: return -1;
            }
        }

        internal static float JuiceSpeedMultiplier(PowerupInventory instance)
        {
            // Never below 1, so a reset or missing field leaves attack speed unchanged.
            return instance != null && JuiceSpeed != null ? Mathf.Max(1f, (float)JuiceSpeed.GetValue(instance)) : 1f;
        }

        internal static bool StartJuice(PowerupInventory instance)
        {
            if (instance == null) return false;
            int stacks = Stacks(null, "Juice");
            if (stacks <= 0) return false;
            // Overwrites the speed and reschedules StopJuice, so a new trigger restarts the timer
            // instead of adding to it.
            JuiceSpeed?.SetValue(instance, Juice(stacks));
            instance.CancelInvoke("StopJuice");
            instance.Invoke("StopJuice", JuiceDuration(stacks));
            return true;
        }

        internal static float Juice(int stacks)
        {
            // 11 stacks reach both caps: speed 1 + min(1.5, 0.5 + 1.0) = 2.5 and duration min(3, 2
            // + 1.0) = 3 s, matching the Juice limit.
            return stacks > 0 ? 1f + Mathf.Min(1.5f, .5f + (stacks - 1) * .1f) : 1f;
        }

        internal static float JuiceDuration(int stacks)
        {
            return stacks > 0 ? Mathf.Min(3f, 2f + (stacks - 1) * .1f) : 0f;
        }

        internal static float Robin(int stacks)
        {
            return 1f + PowerupInventory.CumulativeDistribution(Mathf.Max(0, stacks), .06f, 2f);
        }

        internal static float Speed(int stacks)
        {
            return 1f + Mathf.Max(0, stacks) * .05f;
        }

        internal static float Adrenaline(int stacks)
        {
            // Caps at 3 by 10 stacks. With no stacks it returns a neutral 1, not 2.
            return stacks > 0 ? Mathf.Min(3f, 2f + stacks * .1f) : 1f;
        }

        internal static float Crit(int stacks)
        {
            // 14% base plus 10% per stack, with no cap.
            return .14f + Mathf.Max(0, stacks) * .1f;
        }

        internal static float Jump(int stacks)
        {
            return 1f + PowerupInventory.CumulativeDistribution(Mathf.Max(0, stacks), .075f, 2.5f);
        }

        internal static float Wings(int stacks)
        {
            return stacks > 0 ? 1f + PowerupInventory.CumulativeDistribution(stacks, .45f, 2.5f) : 1f;
        }

        internal static float Lifesteal(int stacks, bool fang = false)
        {
            // Capped at 0.5 before the fang factor, so the result can reach 0.75.
            return Mathf.Min(.5f, Curve(stacks, .11f, .35f)) * (fang ? 1.5f : 1f);
        }

        internal static float KnockbackChance(int stacks)
        {
            return PowerupInventory.CumulativeDistribution(Mathf.Max(0, stacks), .15f, 1f);
        }

        internal static float SniperChance(int stacks)
        {
            // 1% per stack up to 10%, reached at 10 stacks, the Sniper Scope limit.
            return Mathf.Min(.1f, Mathf.Max(0, stacks) * .01f);
        }

        internal static float SniperDamage(int stacks)
        {
            return stacks > 0 ? 5f : 1f;
        }

        internal static float LightningChance(int stacks)
        {
            return Mathf.Min(.2f, Mathf.Max(0, stacks) * .02f);
        }

        internal static float LightningDamage(int stacks)
        {
            // Damage climbs 0.1 per stack from 2 to the cap of 3 at 11 stacks; zero stacks return
            // -1.
            return stacks > 0 ? Mathf.Min(3f, 2f + (stacks - 1) * .1f) : -1f;
        }

        internal static float Enforcer(int stacks, float speed)
        {
            // Scaled by speed / 20, clamped to 0..1, so the full bonus applies only at speed 20 or
            // more.
            return stacks > 0 ? 1f + PowerupInventory.CumulativeDistribution(stacks, .4f, 2f) *
                Mathf.Clamp01(Mathf.Max(0f, speed) / 20f) : 1f;
        }

        internal static int BonusHp(int stacks)
        {
            // 10 per stack, counting at most 50 stacks, so at most 500.
            return Mathf.Clamp(stacks, 0, 50) * 10;
        }

        internal static int BonusShield(int stacks)
        {
            return Mathf.Clamp(stacks, 0, 50) * 10;
        }

        internal static float LowHpRatio()
        {
            PlayerStatus status = PlayerStatus.Instance;
            // A missing status or a non-positive maxHp gives 0, which leaves Berserk neutral.
            return status == null || status.maxHp <= 0 ? 0f : (status.maxHp - status.hp) / status.maxHp;
        }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetDefenseMultiplier")]
    internal static class BalancedDefenseArtifactPatch
    {
        private static bool Prefix(int[] playerPowerups, ref float __result)
        {
            float value = ArtifactBalance.Defense(ArtifactBalance.Stacks(playerPowerups, "Danis Milk")) +
                MythicalArtifactService.AuxiliaryDefense(playerPowerups) + AccessoryState.Value(AccessoryEffect.Defense, playerPowerups);
            // The summed defense never exceeds the cap MythicalArtifactService supplies.
            __result = Mathf.Min(MythicalArtifactService.DefenseCap(playerPowerups), value);
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetStrengthMultiplier")]
    internal static class BalancedStrengthArtifactPatch
    {
        private static bool Prefix(int[] playerPowerups, ref float __result)
        {
            int stacks = ArtifactBalance.Stacks(playerPowerups, "Dumbbell");
            bool fang = AccessoryState.Value(AccessoryEffect.Strength, playerPowerups) > 0f;
            // Owning the Strength accessory counts as one extra mythical stack and guarantees at
            // least one visible stack.
            int mythicalStacks = MythicalArtifactService.Stacks(playerPowerups, "Dumbbell") + (fang ? 1 : 0);
            int visibleStacks = fang ? Mathf.Max(1, stacks) : stacks;
            // Each mythical stack doubles the per-stack gain: 2 dumbbells with 1 mythical stack
            // give 1 + 2 × 0.125 × 2 = 1.5. Without mythical stacks the plain Dumbbell line
            // applies.
            float value = mythicalStacks > 0 ? 1f + visibleStacks * .125f * Mathf.Pow(2f, mythicalStacks) :
                ArtifactBalance.Dumbbell(stacks);
            // A flat 1.3 factor times Berserk: 4 plain dumbbells at full health give 1.3 × 1.4 =
            // 1.82.
            __result = 1.3f * value * ArtifactBalance.Berserk(ArtifactBalance.Stacks(playerPowerups, "Berserk"),
                ArtifactBalance.LowHpRatio());
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetAttackSpeedMultiplier")]
    internal static class BalancedAttackSpeedArtifactPatch
    {
        private static bool Prefix(PowerupInventory __instance, int[] playerPowerups, ref float __result)
        {
            // Adrenaline counts only while PlayerStatus.Instance has adrenalineBoost set.
            float adrenaline = PlayerStatus.Instance != null && PlayerStatus.Instance.adrenalineBoost ?
                ArtifactBalance.Adrenaline(ArtifactBalance.Stacks(playerPowerups, "Adrenaline")) : 1f;
            float value = ArtifactBalance.AttackSpeed(ArtifactBalance.Stacks(playerPowerups, "Orange Juice")) *
                MythicalArtifactService.AttackSpeedBonus(playerPowerups) * adrenaline *
                ArtifactBalance.JuiceSpeedMultiplier(__instance) * MythicalArtifactService.AuxiliaryAttackSpeed(playerPowerups);
            float haste = AccessoryState.Value(AccessoryEffect.Haste, playerPowerups);
            // Haste scales the product, and the result is then capped by AccessoryCombatRules.
            // That cap is given whether Haste and a juice boost are active.
            __result = Mathf.Min(AccessoryCombatRules.AttacksPerSecond(haste > 0f, ArtifactBalance.JuiceSpeedMultiplier(__instance) > 1f),
                value * (1f + haste));
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetStaminaMultiplier")]
    internal static class BalancedStaminaArtifactPatch
    {
        private static bool Prefix(int[] playerPowerups, ref float __result)
        {
            float adrenaline = PlayerStatus.Instance != null && PlayerStatus.Instance.adrenalineBoost ?
                ArtifactBalance.Adrenaline(ArtifactBalance.Stacks(playerPowerups, "Adrenaline")) : 1f;
            __result = ArtifactBalance.Stamina(ArtifactBalance.Stacks(playerPowerups, "Peanut Butter")) *
                adrenaline * MythicalArtifactService.AuxiliaryStamina(playerPowerups);
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetHealingMultiplier")]
    internal static class BalancedHealingArtifactPatch
    {
        private static bool Prefix(int[] playerPowerups, ref float __result)
        {
            // Subtracts 1 from the sum, so with no Broccoli and an auxiliary value of 1 the result
            // is 0.
            __result = ArtifactBalance.Healing(ArtifactBalance.Stacks(playerPowerups, "Broccoli")) + MythicalArtifactService.AuxiliaryHealing(playerPowerups) - 1f;
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetResourceMultiplier")]
    internal static class BalancedResourceArtifactPatch
    {
        private static bool Prefix(int[] playerPowerups, ref float __result)
        {
            __result = ArtifactBalance.Resource(ArtifactBalance.Stacks(playerPowerups, "Checkered Shirt")) *
                MythicalArtifactService.AuxiliaryEconomy(playerPowerups);
            // Order matters: bounty and Fortune multiply, then hardcore adds a flat 1.25 that is
            // not scaled. Example: base 1.5 with bounty gives 3, plus 1.25 makes 4.25 in hardcore.
            if (WorldModifierState.Active.ResourceBounty) __result *= 2f;
            if (AccessoryCombatRules.Harvesting) __result *= 1f + AccessoryState.Value(AccessoryEffect.Fortune, playerPowerups);
            if (GameManager.gameSettings != null && GameManager.gameSettings.gameMode == GameSettings.GameMode.HARDCORE)
                __result += 1.25f;
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetLootMultiplier")]
    internal static class BalancedLootArtifactPatch
    {
        private static bool Prefix(int[] playerPowerups, ref float __result)
        {
            __result = ArtifactBalance.Loot(ArtifactBalance.Stacks(playerPowerups, "Piggybank")) *
                MythicalArtifactService.AuxiliaryEconomy(playerPowerups);
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetSniperScopeMultiplier")]
    internal static class BalancedSniperArtifactPatch
    {
        private static bool Prefix(int[] playerPowerups, ref float __result)
        {
            int stacks = ArtifactBalance.Stacks(playerPowerups, "Sniper Scope");
            // Rolls Random.value on every call: with 3 stacks, about 3% of calls return 5 and the
            // rest return 1.
            __result = stacks > 0 && Random.value < ArtifactBalance.SniperChance(stacks) ?
                ArtifactBalance.SniperDamage(stacks) : 1f;
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetSniperScopeDamageMultiplier")]
    internal static class BalancedSniperDamageArtifactPatch
    {
        private static bool Prefix(int[] playerPowerups, ref float __result)
        {
            // Any stack gives a fixed 5; the stack count only raises the chance.
            __result = ArtifactBalance.SniperDamage(ArtifactBalance.Stacks(playerPowerups, "Sniper Scope"));
            return false;
        }
    }
}
