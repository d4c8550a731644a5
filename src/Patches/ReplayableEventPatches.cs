/*
 * Harmony prefixes on MobSpawner change spawn arguments before the game's own spawn methods run.
 * During a blood moon, ServerSpawnNewMob receives higher mob and boss multipliers. Two
 * near-identical prefixes, one on SpawnMob and one on ServerSpawnNewMob, check whether the prefab
 * name contains "wyvern". If so, a Wyvern spawning inside a cave or well below the water is moved
 * to dry land, or to the event's landing point when no land is found. ServerSpawnNewMob therefore
 * carries two independent prefixes.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged {
    [HarmonyPatch(typeof(MobSpawner), "ServerSpawnNewMob")]
    internal static class BloodMoonSpawnPatch {
        /// <summary>
        /// The multipliers are passed by ref, so scaling them changes what the original method
        /// receives. For example, 1.0 becomes 1.35 and a boss value of 2.0 becomes 2.3.
        /// </summary>
        private static void Prefix(ref float multiplier, ref float bossMultiplier) {
            if (!ReplayableEventState.BloodMoonActive) return;
            multiplier *= 1.35f;
            bossMultiplier *= 1.15f;
        }
    }

    [HarmonyPatch(typeof(MobSpawner), "SpawnMob")]
    internal static class WyvernSurfaceSpawnPatch {
        private static void Prefix(int mobType, ref Vector3 pos) {
            var prefabs = MobSpawner.Instance?.allMobs;
            // An out-of-range index or a missing prefab leaves pos untouched.
            if (prefabs == null || mobType < 0 || mobType >= prefabs.Length ||
                prefabs[mobType] == null) return;
            string prefabName = prefabs[mobType].name ?? string.Empty;
            // This is a case-insensitive substring match, so any prefab whose name contains
            // "wyvern" in any casing qualifies.
            if (prefabName.IndexOf("wyvern", StringComparison.OrdinalIgnoreCase) < 0) return;

            // If there is no water transform, the water level counts as 0.
            float waterLevel = World.Instance?.water != null
                ? World.Instance.water.position.y
                : 0f;
            // The position is kept unless it is in a cave or more than 8 units below the water.
            // With water at 10, a y of 1 is moved but a y of 3 stays.
            if (!CaveNetwork.IsInside(pos) && pos.y >= waterLevel - 8f) return;

            // Take the downward land-surface hit so that surface Wyverns do not
            // stay inside the cave mouths.
            if (Physics.Raycast(new Vector3(pos.x, 260f, pos.z), Vector3.down,
                    out RaycastHit hit, 520f, ~(1 << 2), QueryTriggerInteraction.Ignore) &&
                hit.point.y > waterLevel + 2f && !CaveNetwork.IsInside(hit.point)) {
                // The ray starts at y 260 and reaches down to y -260, ignoring layer 2 and
                // triggers. The spawn is raised 1.2 units above the hit point.
                pos = hit.point + Vector3.up * 1.2f;
                return;
            }

            // Never spawn a surface Wyvern below the water line; move it to the
            // event's dry landing point instead.
            if (ReplayableEventState.TryGetEventPosition(false, out Vector3 eventPosition)) {
                // When no event position exists, pos keeps its original, possibly underwater,
                // value.
                pos = eventPosition + Vector3.up * 0.5f;
            }
        }
    }

    [HarmonyPatch(typeof(MobSpawner), "ServerSpawnNewMob")]
    internal static class WyvernServerSpawnPatch {
        /// <summary>
        /// This is the same relocation as the SpawnMob prefix, with the two early-exit checks in
        /// swapped order but the same result.
        /// </summary>
        private static void Prefix(int mobType, ref Vector3 pos) {
            var prefabs = MobSpawner.Instance?.allMobs;
            if (prefabs == null || mobType < 0 || mobType >= prefabs.Length ||
                prefabs[mobType] == null) return;
            string prefabName = prefabs[mobType].name ?? string.Empty;
            if (prefabName.IndexOf("wyvern", StringComparison.OrdinalIgnoreCase) < 0) return;

            float waterLevel = World.Instance?.water != null
                ? World.Instance.water.position.y
                : 0f;
            if (pos.y >= waterLevel - 8f && !CaveNetwork.IsInside(pos)) return;

            if (Physics.Raycast(new Vector3(pos.x, 260f, pos.z), Vector3.down,
                    out RaycastHit hit, 520f, ~(1 << 2), QueryTriggerInteraction.Ignore) &&
                hit.point.y > waterLevel + 2f && !CaveNetwork.IsInside(hit.point)) {
                pos = hit.point + Vector3.up * 1.2f;
                return;
            }

            if (ReplayableEventState.TryGetEventPosition(false, out Vector3 eventPosition)) {
                pos = eventPosition + Vector3.up * 0.5f;
            }
        }
    }
}
