/*
 * Makes food faster to use by shrinking the held item's attackSpeed only while Use runs, then
 * putting the saved value back.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    [HarmonyPatch(typeof(UseInventory), "Use")]
    internal static class FasterFoodUsePatch
    {
        private static readonly FieldInfo CurrentItem = AccessTools.Field(typeof(UseInventory), "currentItem");
        static void Prefix(UseInventory __instance, out float __state)
        {
            var item = CurrentItem?.GetValue(__instance) as InventoryItem;
            // The original speed goes to the postfix; 0 means there was no item.
            __state = item != null ? item.attackSpeed : 0f;
            // For example, 1.0 becomes about 0.8125 for this call.
            if (item != null && item.tag == InventoryItem.ItemTag.Food) item.attackSpeed *= 0.81249994f;
        }
        static void Postfix(UseInventory __instance, float __state)
        {
            var item = CurrentItem?.GetValue(__instance) as InventoryItem;
            // The item is read again, so the value is restored on whatever item is held when Use
            // ends.
            if (item != null && __state > 0f) item.attackSpeed = __state;
        }
    }
}
