/*
 * This file changes food, weapon, smelting and tool stats on the loaded item definitions, and adds
 * two bonuses that depend on the item in the hotbar. The InitAllItems postfix calls Apply once
 * ItemManager has built its items. Apply matches each item by its exact name and assigns fixed
 * values. The crit chance and speed postfixes call Held every time PowerupInventory is asked for
 * those values.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class Release095ItemBalance
    {
        /// <summary>
        /// Holds the instance ID of each item handled so far. HashSet.Add returns false for an ID
        /// that is already present, so the same item object is adjusted at most once even if
        /// InitAllItems runs again.
        /// </summary>
        private static readonly HashSet<int> Applied = new HashSet<int>();
        internal static void Apply(ItemManager manager)
        {
            if (manager?.allScriptableItems == null) return;
            // The pickaxe is looked up before the loop so the Chunky Hammer case can take its tier
            // and attack types. If the pickaxe is not found, the hammer only gets its new type and
            // resource damage.
            var adamantitePickaxe = manager.GetItemByName("Adamantite Pickaxe");
            foreach (var item in manager.allScriptableItems)
            {
                if (item == null || !Applied.Add(item.GetInstanceID())) continue;
                switch (item.name)
                {
                    case "Sugon Shroom": item.stamina = 20f; break;
                    case "Ligon Shroom": item.hunger = 18f; break;
                    case "Gulpon Shroom": item.heal = 20f; break;
                    case "Slurbon Shroom": item.hunger = 23f; item.heal = 23f; item.stamina = 25f; break;
                    case "Red Apple": case "Apple": item.heal = 4f; item.hunger = 12f; item.stamina = 4f; break;
                    case "Meat Pie": item.hunger = 75f; break;
                    case "Purple Soup": item.stamina = 50f; break;
                    case "Red Soup": item.heal = 50f; break;
                    case "Chunky Hammer":
                        item.type = InventoryItem.ItemType.Pickaxe; item.resourceDamage = 50;
                        if (adamantitePickaxe != null) { item.tier = adamantitePickaxe.tier; item.attackTypes = adamantitePickaxe.attackTypes; }
                        break;
                    case "Chunkium Ore": item.processTime = 17f; break;
                    case "Chiefs Spear": item.attackSpeed = 0.9f; item.attackDamage = 140; break;
                    case "Adamantite Pickaxe": item.attackDamage = 48; break;
                }
            }
            Plugin.Log.LogInfo("0.9.5 food, weapon and smelting balance applied.");
        }

        /// <summary>
        /// Compares the held item's name without regard to case. Returns false when there is no
        /// hotbar instance or no current item.
        /// </summary>
        internal static bool Held(string name)
        {
            return Hotbar.Instance?.currentItem != null && string.Equals(Hotbar.Instance.currentItem.name, name, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
    internal static class Release095ItemBalancePatch
    {
        static void Postfix(ItemManager __instance) { Release095ItemBalance.Apply(__instance); }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetCritChance")]
    internal static class GronksSwordHeldCritPatch
    {
        /// <summary>
        /// Adds a flat 0.1 to whatever crit chance was computed. For example, 0.05 becomes 0.15
        /// while Gronks Sword is held.
        /// </summary>
        static void Postfix(ref float __result) { if (Release095ItemBalance.Held("Gronks Sword")) __result += 0.1f; }
    }

    [HarmonyPatch(typeof(PowerupInventory), "GetSpeedMultiplier")]
    internal static class WyvernDaggerHeldSpeedPatch
    {
        /// <summary>
        /// Scales the computed speed multiplier by 1.25 while Wyvern Dagger is held. For example,
        /// 1.2 becomes 1.5.
        /// </summary>
        static void Postfix(ref float __result) { if (Release095ItemBalance.Held("Wyvern Dagger")) __result *= 1.25f; }
    }
}
