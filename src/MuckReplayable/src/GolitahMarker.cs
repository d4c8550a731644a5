/*
 * Turns one mob into a tougher boss and pays out its kill rewards. After one frame the coroutine
 * in GolitahMarker lifts the mob's health to at least twice the strongest boss type whose name
 * contains "bob", sets its damage multiplier to at least 2 and renames it. When the mob is killed,
 * the Harmony prefix on HitableMob.OnKill calls GrantRewards on the host. That drops a day-scaled
 * coin pile and asks GolitahCacheNetwork for two chests beside it, recording the encounter id so
 * it is not rewarded again.
 */
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>Marker on Golitah's host-owned mob instance.</summary>
    internal sealed class GolitahMarker : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 until set from outside; while negative, GrantRewards gives nothing.
        /// </summary>
        internal int EncounterId = -1;
        /// <summary>
        /// Guards against a second payout from this instance if OnKill runs again.
        /// </summary>
        private bool rewardGranted;

        /// <summary>
        /// Waits one frame before reading Mob and HitableMob, then quits quietly if either is
        /// missing.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            yield return null;
            var mob = GetComponent<Mob>();
            var hitable = GetComponent<HitableMob>();
            if (mob == null || hitable == null)
                yield break;

            // Leave normal enemy scaling alone, then make Golitah at least double the
            // health of the strongest "bob" boss type present in the active game.
            ApplyHealth(hitable);

            // Only raises the multiplier and never lowers one already above 2.
            mob.multiplier = Mathf.Max(mob.multiplier, 2f);
            if (mob.agent != null && mob.agent.isOnNavMesh)
                mob.SetSpeed(1.35f);

            gameObject.name = "Golitah - Central Cavern Boss";
        }


        /// <summary>
        /// Sets maxHp and refills hp to twice the larger of the mob's own maxHp and the strongest
        /// matching boss prefab's maxHp, with a floor of 1. Example: own 1000 and strongest bob
        /// 3000 gives 6000. A null hitable is ignored.
        /// </summary>
        internal static void ApplyHealth(HitableMob hitable)
        {
            if (hitable == null) return;
            // DefaultIfEmpty(0) stops Max from throwing when no type matches, and the final ?? 0
            // covers a missing spawner or mob list.
            int strongestBobHp = MobSpawner.Instance?.allMobs?
                .Where(type => type != null && type.boss
                               && (type.name ?? string.Empty).IndexOf("bob", System.StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(type => type.mobPrefab?.GetComponent<HitableMob>()?.maxHp ?? 0)
                .DefaultIfEmpty(0).Max() ?? 0;
            int target = Mathf.Max(hitable.maxHp * 2, strongestBobHp * 2);
            hitable.maxHp = Mathf.Max(1, target);
            hitable.hp = hitable.maxHp;
        }

        /// <summary>
        /// Runs only on the host with an ItemManager present, and only for a valid encounter that
        /// was not already removed when the run was loaded.
        /// </summary>
        internal void GrantRewards()
        {
            if (rewardGranted || !LocalClient.serverOwner || ItemManager.Instance == null) return;
            if (EncounterId < 0 || RunSaveService.WasRemovedAtLoad(EncounterId)) return;
            rewardGranted = true;
            // The encounter is marked as removed before any drop happens, so a later load will
            // skip it.
            RunSaveService.TrackRemovedResource(EncounterId);

            // Surface coins scale linearly from 400 on day one to an 800-coin cap.
            int day = Mathf.Max(1, GameManager.instance?.currentDay ?? 1);
            // Day 1 gives 400, day 9 gives 600, and from day 17 on the amount stays at 800. Days
            // below 1 count as day 1.
            int coinAmount = Mathf.Clamp(400 + (day - 1) * 25, 400, 800);

            // Takes the first item named Coin or Gold, ignoring case. If neither exists, the coin
            // drop is skipped but the chests still spawn.
            var coin = ItemManager.Instance.allItems?.Values.FirstOrDefault(item =>
                item != null && (string.Equals(item.name, "Coin", System.StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(item.name, "Gold", System.StringComparison.OrdinalIgnoreCase)));
            Vector3 dropPosition = transform.position + Vector3.up * 1.5f;
            if (coin != null)
            {
                // The host drops the item locally and sends the same id to clients, so every copy
                // refers to one world item.
                int uniqueId = ItemManager.Instance.GetNextId();
                ItemManager.Instance.DropItemAtPosition(coin.id, coinAmount, dropPosition, uniqueId);
                ServerSend.DropItemAtPosition(coin.id, coinAmount, uniqueId, dropPosition);
            }

            // Places two chests 2.1 units to the left and right of the drop point, along the mob's
            // own right axis.
            for (int i = 0; i < 2; i++)
            {
                float lateral = i == 0 ? -2.1f : 2.1f;
                if (!GolitahCacheNetwork.SpawnAndBroadcast(dropPosition + transform.right * lateral))
                    Plugin.Log.LogWarning("Golitah reward chest could not be spawned; no source chest was available.");
            }
        }
    }

    /// <summary>Grants Golitah's rewards when its mob is killed.</summary>
    [HarmonyPatch(typeof(HitableMob), "OnKill")]
    internal static class GolitahRewardPatch
    {
        /// <summary>
        /// Runs ahead of other prefixes so rewards are granted before the kill is processed
        /// further. Mobs without a GolitahMarker are unaffected.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(HitableMob __instance)
            => __instance?.GetComponent<GolitahMarker>()?.GrantRewards();
    }
}
