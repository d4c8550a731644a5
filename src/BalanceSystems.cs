/*
 * Adjusts player movement, stamina, hunger, resource damage and difficulty values through Harmony
 * patches driven by Plugin.Settings. The movement and stamina patches multiply private fields
 * once, when each component wakes. The hunger patch instead rescales each vanilla hunger tick
 * using stamina tracked across calls. The StaminaEconomyPatch clears that tracking whenever a
 * PlayerStatus wakes. The remaining patches scale resource and build hits or replace the game's
 * difficulty, price and day-length results when difficulty curves are enabled.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

[HarmonyPatch(typeof(PlayerMovement), "Awake")]
internal static class PlayerMovementSpeedPatch
{
    private static void Postfix(PlayerMovement __instance)
    {
        if (__instance == null) return;
        // The setting is clamped to 0.5–3 before use; a setting of 4 on a field holding 10 gives
        // 30.
        float multiplier = Mathf.Clamp(Plugin.Settings.PlayerMoveSpeedMultiplier.Value, 0.5f, 3f);
        Scale(__instance, MoveSpeed, multiplier); Scale(__instance, MaxWalkSpeed, multiplier); Scale(__instance, MaxRunSpeed, multiplier);
        Scale(__instance, MaxSpeed, multiplier); Scale(__instance, SwimSpeed, multiplier);
    }
    private static void Scale(PlayerMovement instance, FieldInfo field, float multiplier)
    {
        // Fields that AccessTools could not find are skipped instead of failing the whole patch.
        if (field != null) field.SetValue(instance, (float)field.GetValue(instance) * multiplier);
    }
    private static readonly FieldInfo MoveSpeed = AccessTools.Field(typeof(PlayerMovement), "moveSpeed");
    private static readonly FieldInfo MaxWalkSpeed = AccessTools.Field(typeof(PlayerMovement), "maxWalkSpeed");
    private static readonly FieldInfo MaxRunSpeed = AccessTools.Field(typeof(PlayerMovement), "maxRunSpeed");
    private static readonly FieldInfo MaxSpeed = AccessTools.Field(typeof(PlayerMovement), "maxSpeed");
    private static readonly FieldInfo SwimSpeed = AccessTools.Field(typeof(PlayerMovement), "swimSpeed");
}

[HarmonyPatch(typeof(PlayerStatus), "Awake")]
internal static class StaminaEconomyPatch
{
    private static void Postfix(PlayerStatus __instance)
    {
        if (__instance == null) return;
        // Hunger tracking restarts with each new PlayerStatus, so stamina from a previous player
        // is not compared with the new one.
        AdaptiveHungerDrainPatch.Reset();
        float drainMultiplier = Mathf.Clamp(Plugin.Settings.StaminaDrainMultiplier.Value, 0f, 2f);
        if (DrainRate != null) DrainRate.SetValue(__instance, (float)DrainRate.GetValue(__instance) * drainMultiplier);
        if (JumpDrain != null) JumpDrain.SetValue(__instance, (float)JumpDrain.GetValue(__instance) * Mathf.Clamp(Plugin.Settings.JumpStaminaMultiplier.Value, 0f, 2f));
        if (RegenRate != null) RegenRate.SetValue(__instance, (float)RegenRate.GetValue(__instance) * Mathf.Clamp(Plugin.Settings.StaminaRegenMultiplier.Value, 0.1f, 5f));
        if (HungerDrainRate != null)
        {
            float hungerMultiplier = Mathf.Clamp(Plugin.Settings.HungerDrainMultiplier.Value, 0f, 2f);
            HungerDrainRate.SetValue(__instance, (float)HungerDrainRate.GetValue(__instance) * hungerMultiplier);
        }
    }
    private static readonly FieldInfo DrainRate = AccessTools.Field(typeof(PlayerStatus), "staminaDrainRate");
    private static readonly FieldInfo JumpDrain = AccessTools.Field(typeof(PlayerStatus), "jumpDrain");
    private static readonly FieldInfo RegenRate = AccessTools.Field(typeof(PlayerStatus), "staminaRegenRate");
    private static readonly FieldInfo HungerDrainRate = AccessTools.Field(typeof(PlayerStatus), "hungerDrainRate");
}

[HarmonyPatch(typeof(PlayerStatus), "Hunger")]
internal static class AdaptiveHungerDrainPatch
{
    /// <summary>
    /// Each multiplier scales the hunger that vanilla drained in one tick: resting and not
    /// regenerating costs a quarter, regenerating costs 1.25×, and recovering from exhaustion or
    /// sleeping costs 3×.
    /// </summary>
    private const float PassiveMultiplier = 0.25f;
    private const float RegeneratingMultiplier = 1.25f;
    private const float ExhaustedRecoveryMultiplier = 3f;
    private const float SleepingMultiplier = 3f;

    private static float previousStamina = float.NaN;
    private static bool exhaustedRecovery;

    internal static void Reset()
    {
        previousStamina = float.NaN;
        exhaustedRecovery = false;
    }

    private struct HungerState
    {
        internal float BeforeHunger;
        internal float Stamina;
        internal bool Regenerating;
        internal bool ExhaustedRecovery;
    }

    /// <summary>
    /// Snapshots hunger and stamina before vanilla drains hunger, so the Postfix can measure
    /// exactly what vanilla took.
    /// </summary>
    private static void Prefix(PlayerStatus __instance, out HungerState __state)
    {
        float stamina = __instance?.stamina ?? 0f;
        // On the first call there is nothing to compare with, so the current stamina is used and
        // the tick does not count as regenerating.
        if (float.IsNaN(previousStamina)) previousStamina = stamina;

        // Once stamina has been fully consumed, replenishment is a recovery
        // from exhaustion, not ordinary resting. Keep the elevated consumption
        // active until stamina reaches 95%.
        if (__instance != null && stamina <= Mathf.Max(0.05f, __instance.maxStamina * 0.001f))
            exhaustedRecovery = true;

        // Regeneration means stamina rose by more than 0.001 since the previous Hunger call.
        bool increasing = stamina > previousStamina + 0.001f;
        __state = new HungerState
        {
            BeforeHunger = __instance?.hunger ?? 0f,
            Stamina = stamina,
            Regenerating = increasing,
            ExhaustedRecovery = exhaustedRecovery,
        };
    }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(PlayerStatus __instance, HungerState __state)
    {
        if (__instance == null) return;
        // Tracking updates before the Creative check, so leaving Creative does not compare against
        // old stamina.
        previousStamina = __instance.stamina;
        if (__instance.stamina >= __instance.maxStamina * 0.95f) exhaustedRecovery = false;
        if (ReforgedModes.Creative) return;
        float drained = __state.BeforeHunger - __instance.hunger;
        // Ticks where hunger did not fall, or rose, are left untouched.
        if (drained <= 0f) return;

        float multiplier = SleepService.LocalSleeping ? SleepingMultiplier :
            (__state.Regenerating && __state.ExhaustedRecovery) ? ExhaustedRecoveryMultiplier :
            (__state.Regenerating ? RegeneratingMultiplier : PassiveMultiplier);
        // For example, hunger 50 drained to 49.9 while resting becomes 50 − 0.1 × 0.25 = 49.975.
        // The result never goes below zero.
        __instance.hunger = Mathf.Max(0f, __state.BeforeHunger - drained * multiplier);
    }
}

[HarmonyPatch(typeof(HitableResource), nameof(HitableResource.Hit))]
internal static class ResourceDamagePatch
{
    private static bool Prefix(HitableResource __instance, ref int damage, int hitEffect, int hitWeaponType)
    {
        if (damage <= 0) return true;
        // Weapon hits that the structure-upgrade hammer consumes deal no damage at all.
        if (hitWeaponType != -1 && StructureUpgradeService.TryUseHammer(__instance)) return false;
        if (hitWeaponType == -1)
        {
            // A hit counts as a build when its id is registered in the builds list or when its
            // root carries the Build tag.
            bool build = __instance != null && ((ResourceManager.Instance?.builds != null && ResourceManager.Instance.builds.ContainsKey(__instance.GetId())) || __instance.transform.root.CompareTag("Build"));
            if (build && hitEffect != 1 && WorldModifierState.Active.IndestructibleBuilds) return false;
            // Build damage is scaled by a setting clamped to 0.05–1 and is at least 1; for
            // example, 10 damage at 0.3 gives 3, and 10 at 0.01 (clamped to 0.05) rounds to 0 and
            // is raised to 1.
            if (build && hitEffect != 1) damage = Mathf.Max(1, Mathf.RoundToInt(damage * Mathf.Clamp(Plugin.Settings.BuildDamageMultiplier.Value, 0.05f, 1f)));
            return true;
        }
        // Weapon type 1 keeps its vanilla damage. Other weapon types are scaled by an unclamped
        // multiplier, again with at least 1 damage.
        if (hitWeaponType == 1) return true;
        damage = Mathf.Max(1, Mathf.RoundToInt(damage * Plugin.Settings.ResourceDamageMultiplier.Value));
        return true;
    }
}

[HarmonyPatch(typeof(GameManager), nameof(GameManager.MobHpMultiplier))]
internal static class MobHealthCurvePatch { private static void Postfix(GameManager __instance, ref float __result) { if (Plugin.Settings.EnableDifficultyCurves.Value && GameManager.gameSettings != null) __result = BalanceCurves.EnemyHealth(GameManager.gameSettings.difficulty, __instance.currentDay); } }

[HarmonyPatch(typeof(GameManager), nameof(GameManager.MobDamageMultiplier))]
internal static class MobDamageCurvePatch { private static void Postfix(GameManager __instance, ref float __result) { if (Plugin.Settings.EnableDifficultyCurves.Value && GameManager.gameSettings != null) __result = BalanceCurves.EnemyDamage(GameManager.gameSettings.difficulty, __instance.currentDay); } }

[HarmonyPatch(typeof(GameManager), nameof(GameManager.ChestPriceMultiplier))]
internal static class ChestPriceCapPatch { private static void Postfix(ref float __result) { if (Plugin.Settings.EnableDifficultyCurves.Value && GameManager.gameSettings != null) __result = Mathf.Min(__result, BalanceCurves.ChestPriceCap(GameManager.gameSettings.difficulty)); } }

[HarmonyPatch(typeof(GameSettings), nameof(GameSettings.DayLength))]
internal static class DayLengthPatch
{
    private static void Postfix(GameSettings __instance, ref int __result)
    {
        if (!Plugin.Settings.EnableDifficultyCurves.Value) return;
        // Impossible difficulty uses the Gamer day length. Every branch forces at least 1, so a
        // setting of 0 becomes 1.
        if (BalanceCurves.IsImpossible(__instance.difficulty)) __result = Mathf.Max(1, Plugin.Settings.GamerDayLength.Value);
        else 
        switch (__instance.difficulty)
        {
            case GameSettings.Difficulty.Easy: __result = Mathf.Max(1, Plugin.Settings.EasyDayLength.Value); break;
            case GameSettings.Difficulty.Gamer: __result = Mathf.Max(1, Plugin.Settings.GamerDayLength.Value); break;
            default: __result = Mathf.Max(1, Plugin.Settings.NormalDayLength.Value); break;
        }
    }
}
