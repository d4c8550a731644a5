/*
 * Turns some goblins into dynamite throwers: Powder Goblins, plus a seed-dependent one in eight
 * ordinary Goblins, get a DynamiteGoblins component when they start. The component shows a
 * dynamite bundle on every client, but only the server owner throws dynamite along a ballistic arc
 * at the targeted player and drops 3 to 7 dynamite when the goblin dies. Harmony prefixes skip the
 * melee Attack and both server attack behaviours for mobs carrying the component, so they only
 * throw.
 */
using System;
using System.Linq;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace MuckReforged
{
    internal sealed class DynamiteGoblins : MonoBehaviour
    {
        private Mob mob;
        private float nextThrow;
        private bool rewarded;
        private GameObject charge;

        internal static bool Selected(Mob value)
        {
            if (value?.mobType == null || value.mobType.boss) return false;
            string name = value.mobType.name;
            if (string.Equals(name, "Powder Goblin", StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.Equals(name, "Goblin", StringComparison.OrdinalIgnoreCase)) return false;
            // Every eighth ordinary Goblin, stable for the loaded map rather than flickering per spawn update.
            int mix = GameManager.GetSeed() ^ value.id * 73856093;
            // Multiplication binds tighter than ^, so the id is scaled before mixing with the
            // seed. Folding the high 16 bits down spreads nearby ids. The uint cast keeps the
            // remainder non-negative.
            uint bucket = (uint)(mix ^ (mix >>> 16)) % 8u;
            return bucket == 0u;
        }
        internal static void Attach(Mob value)
        {
            // Guards against adding a second component if Start runs again.
            if (Selected(value) && value.GetComponent<DynamiteGoblins>() == null) value.gameObject.AddComponent<DynamiteGoblins>();
        }
        /// <summary>
        /// The first throw comes no sooner than 3 s after the goblin wakes.
        /// </summary>
        private void Awake() { mob = GetComponent<Mob>(); nextThrow = Time.time + 3f; }
        private void Update()
        {
            if (mob == null || CommunityWeapons.Dynamite == null) return;
            // The visible bundle is created before the server-owner check, so every client sees
            // it. It is parented to the goblin.
            if (charge == null)
            {
                charge = UnityEngine.Object.Instantiate(CommunityWeapons.Dynamite.prefab, transform);
                charge.name = "Goblin dynamite bundle"; charge.transform.localPosition = new Vector3(0.5f, 1.2f, 0.25f); charge.SetActive(true);
            }
            // Only the server owner decides throws, and only at a live, ready, unknocked goblin
            // whose target player is alive and connected.
            if (!LocalClient.serverOwner || GameManager.state != GameManager.GameState.Playing || !mob.ready || mob.knocked || mob.hitable == null || mob.hitable.hp <= 0 || Time.time < nextThrow || mob.target == null || !InteractionGuard.TryPlayer(mob.targetPlayerId, out var player) || player.dead || player.disconnected) return;
            Vector3 launchAt = transform.position + Vector3.up * 1.4f;
            Vector3 impactAt = player.transform.position + Vector3.up * 0.3f;
            float distance = Vector3.Distance(launchAt, impactAt);
            // Throws only within 26 units and when CommunityWeapons.ClearPath reports the way
            // clear.
            if (distance > 26f || !CommunityWeapons.ClearPath(launchAt, impactAt, player.transform, transform)) return;
            // Flight time scales with distance at 14 units per second, clamped to 0.65–1.7 s.
            float time = Mathf.Clamp(distance / 14f, 0.65f, 1.7f);
            // Ballistic launch velocity: displacement / t minus gravity × t/2 lands at impactAt
            // after time t. At 14 units, t = 1, so with gravity (0, -9.81, 0) it adds 4.905
            // upward.
            Vector3 velocity = (impactAt - launchAt) / time - Physics.gravity * (0.5f * time);
            // Cooldown is 4.5 s plus 0, 0.4, 0.8 or 1.2 s from the low two bits of the id, so
            // goblins do not throw in step.
            nextThrow = Time.time + 4.5f + (mob.id & 3) * 0.4f;
            CommunityWeapons.Launch(launchAt, velocity, -1, true);
        }
        internal void DropReward()
        {
            // Pays out at most once per goblin, and only on the server owner.
            if (rewarded || !LocalClient.serverOwner || CommunityWeapons.Dynamite == null) return;
            rewarded = true;
            FishingSystem.Drop(CommunityWeapons.Dynamite, DropCount(UnityEngine.Random.Range(0, 5)), transform.position + Vector3.up * 0.5f);
        }
        internal static int DropCount(int roll)
        {
            // Random.Range(0, 5) yields 0–4, so the drop is 3–7 dynamite.
            if (roll < 0 || roll >= 5) throw new ArgumentOutOfRangeException(nameof(roll));
            return 3 + roll;
        }
    }

    [HarmonyPatch(typeof(Mob), "Start")]
    internal static class DynamiteGoblinSpawnPatch { [HarmonyPriority(Priority.Last)] private static void Postfix(Mob __instance) => DynamiteGoblins.Attach(__instance); }
    [HarmonyPatch(typeof(Mob), "Attack")]
    internal static class DynamiteGoblinNoMeleePatch { [HarmonyPriority(Priority.First)] private static bool Prefix(Mob __instance) => __instance.GetComponent<DynamiteGoblins>() == null; }
    [HarmonyPatch(typeof(MobServerEnemy), "AttackBehaviour")]
    internal static class DynamiteGoblinMeleeBehaviourPatch
    { private static bool Prefix(MobServerEnemy __instance) => __instance.GetComponent<DynamiteGoblins>() == null; }
    [HarmonyPatch(typeof(MobServerEnemyMeleeAndRanged), "AttackBehaviour")]
    internal static class DynamiteGoblinRangedBehaviourPatch
    { private static bool Prefix(MobServerEnemyMeleeAndRanged __instance) => __instance.GetComponent<DynamiteGoblins>() == null; }
    [HarmonyPatch(typeof(HitableMob), "OnKill")]
    internal static class DynamiteGoblinLootPatch
    { private static void Prefix(HitableMob __instance) => __instance.GetComponent<DynamiteGoblins>()?.DropReward(); }

    internal sealed class MythicalChestMarker : MonoBehaviour { internal bool Configured; }
}
