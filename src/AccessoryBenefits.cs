/*
 * Harmony patches that raise static flags while particular game calls run, so later code can tell
 * what caused an action. Each Prefix saves the previous flag value in __state and each Finalizer
 * restores it, even if the patched call throws. Impacts created while an EnemyProjectile collides
 * get a marker component in SetDamage. ImpactDamage.Start turns that marker into the
 * ProjectileDamage flag, and arrow collisions set the flag directly. While the flag is set,
 * ClientSend.PlayerHit shrinks the damage by the hurt player's Deflection value.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

internal static class AccessoryCombatRules
{
    internal static bool Harvesting;
    internal static bool SpawningProjectileImpact;
    internal static bool ProjectileDamage;

    internal static float AttacksPerSecond(bool haste, bool juice)
    {
        // Juice outranks Haste: both give 5.5, juice alone 5, haste alone 4, neither 3.5.
        return juice ? (haste ? 5.5f : 5f) : haste ? 4f : 3.5f;
    }
}

[HarmonyPatch(typeof(LootExtra), nameof(LootExtra.CheckDrop))]
internal static class AccessoryHarvestContext
{
    private static void Prefix(out bool __state)
    {
        // The value is saved and restored rather than cleared, so a nested drop check leaves the
        // outer one's flag intact.
        __state = AccessoryCombatRules.Harvesting;
        AccessoryCombatRules.Harvesting = true;
    }

    private static void Finalizer(bool __state) => AccessoryCombatRules.Harvesting = __state;
}

internal sealed class DeflectableProjectileImpact : MonoBehaviour;

[HarmonyPatch(typeof(EnemyProjectile), "OnCollisionEnter")]
internal static class AccessoryProjectileContext
{
    private static void Prefix(out bool __state)
    {
        __state = AccessoryCombatRules.SpawningProjectileImpact;
        AccessoryCombatRules.SpawningProjectileImpact = true;
    }

    private static void Finalizer(bool __state) => AccessoryCombatRules.SpawningProjectileImpact = __state;
}

[HarmonyPatch(typeof(ImpactDamage), nameof(ImpactDamage.SetDamage))]
internal static class AccessoryMarkProjectileImpact
{
    private static void Postfix(ImpactDamage __instance)
    {
        // Runs only for impacts created during a projectile collision. The component check stops
        // the marker being added twice.
        if (AccessoryCombatRules.SpawningProjectileImpact
            && __instance.GetComponent<DeflectableProjectileImpact>() == null)
            __instance.gameObject.AddComponent<DeflectableProjectileImpact>();
    }
}

[HarmonyPatch(typeof(ImpactDamage), nameof(ImpactDamage.Start))]
internal static class AccessoryImpactContext
{
    private static void Prefix(ImpactDamage __instance, out bool __state)
    {
        __state = AccessoryCombatRules.ProjectileDamage;
        // The flag is set only while this particular impact, carrying the marker, applies its
        // damage.
        AccessoryCombatRules.ProjectileDamage = __instance.GetComponent<DeflectableProjectileImpact>() != null;
    }

    private static void Finalizer(bool __state) => AccessoryCombatRules.ProjectileDamage = __state;
}

[HarmonyPatch(typeof(ClientSend), "PlayerHit")]
internal static class AccessoryProjectileReduction
{
    private static void Prefix(ref int damage, int hurtPlayer)
    {
        if (AccessoryCombatRules.ProjectileDamage)
            damage = Mathf.CeilToInt(damage * (1f - AccessoryNetwork.ValueForPlayer(AccessoryEffect.Deflection, hurtPlayer)));
    }
}

[HarmonyPatch(typeof(Arrow), nameof(Arrow.OnCollisionEnter))]
internal static class AccessoryArrowContext
{
    private static void Prefix(out bool __state)
    {
        __state = AccessoryCombatRules.ProjectileDamage;
        AccessoryCombatRules.ProjectileDamage = true;
    }

    private static void Finalizer(bool __state) => AccessoryCombatRules.ProjectileDamage = __state;
}
