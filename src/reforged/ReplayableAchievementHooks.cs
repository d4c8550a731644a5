/*
 * Harmony patches feed game events into replayable achievement tracking. They react to a mob kill
 * on an object carrying a GolitahMarker and to the removal of a started shrine: epic totems go to
 * the service and normal ones to the overlay. They also expose the sending client id while a loot
 * container executes on the server.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    [HarmonyPatch(typeof(HitableMob), "OnKill")]
    internal static class ReplayableGolitahAchievementPatch
    {
        private static void Prefix(HitableMob __instance)
        {
            if (__instance?.GetComponent<GolitahMarker>() != null)
                ReplayableAchievementService.RecordGolitahDefeated();
        }
    }

    [HarmonyPatch(typeof(LootContainerInteract), "ServerExecute")]
    [HarmonyPriority(Priority.First)]
    internal static class ReplayableChestOwnerPatch
    {
        private static void Prefix(int fromClient)
        {
            ReplayableAchievementService.ServerExecuteClient = fromClient;
        }

        /// <summary>
        /// The prefix runs first among patches to set the client id, and this finalizer resets it
        /// to -1 even when ServerExecute throws. Returning the exception unchanged lets it
        /// propagate.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            ReplayableAchievementService.ServerExecuteClient = -1;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ShrineInteractable), "RemoveObject")]
    internal static class ReplayableTotemAchievementPatch
    {
        private static void Prefix(ShrineInteractable __instance)
        {
            if (__instance == null || !__instance.started) return;
            if (__instance.GetComponent<EpicTotemController>() != null)
                ReplayableAchievementService.RecordEpicTotemCompleted();
            else
                ReplayableAchievementOverlay.Instance?.RecordNormalTotem();
        }
    }
}
