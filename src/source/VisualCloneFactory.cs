/*
 * Makes stripped, purely visual copies of prefabs and hides flat ground-like renderers on models.
 * It also uses Harmony patches to route the game's mob lifecycle through the custom monster
 * registry. Spawner and game-loop Awake postfixes install the registry, and zone generation and
 * local spawns pass through it. A mob's Start then picks its look: biome catalog first, then a
 * registry definition, otherwise content variants, followed by chief elite styling. A golden
 * goblin kill drops day-scaled gold on the server owner, and spawn weighting and selection are
 * replaced with registry weights.
 */
namespace MuckReforged;

using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

internal static class VisualCloneFactory
{
    /// <summary>
    /// Returns null for a null prefab or a failed instantiation, and logs the failure. The prefab
    /// is deactivated during instantiation so the clone starts inactive and none of its scripts
    /// wake before they are stripped. The finally block restores the prefab's active state even if
    /// instantiation throws.
    /// </summary>
    internal static GameObject Instantiate(GameObject prefab, Transform parent, string name)
    {
        if (prefab == null)
        {
            return null;
        }
        bool wasActive = prefab.activeSelf;
        GameObject clone = null;
        try
        {
            if (wasActive)
            {
                prefab.SetActive(false);
            }
            clone = UnityEngine.Object.Instantiate(prefab, parent);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Could not create cosmetic visual '{name}': {exception.Message}");
            if (clone != null)
            {
                UnityEngine.Object.Destroy(clone);
            }
            clone = null;
        }
        finally
        {
            if (wasActive)
            {
                prefab.SetActive(true);
            }
        }

        if (clone == null)
        {
            return null;
        }
        clone.name = name;
        // Passing true includes inactive children. DestroyImmediate removes each behaviour, agent,
        // collider, body and audio source before the clone is activated, leaving only transforms
        // and renderers.
        foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
        {
            UnityEngine.Object.DestroyImmediate(behaviour);
        }
        foreach (var agent in clone.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true))
        {
            UnityEngine.Object.DestroyImmediate(agent);
        }
        foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }
        foreach (var body in clone.GetComponentsInChildren<Rigidbody>(true))
        {
            UnityEngine.Object.DestroyImmediate(body);
        }
        foreach (var source in clone.GetComponentsInChildren<AudioSource>(true))
        {
            UnityEngine.Object.DestroyImmediate(source);
        }
        // Activating is harmless at this point because no scripts remain to run Awake or OnEnable.
        clone.SetActive(true);
        return clone;
    }

    internal static void PrepareRider(GameObject rider)
    {
        if (rider == null)
        {
            return;
        }
        // Keep the rider intact, but disable trail renderers and
        // placeholder renderers.
        foreach (var trail in rider.GetComponentsInChildren<TrailRenderer>(true))
        {
            trail.enabled = false;
        }
        // Trail renderers are only disabled, but ground-like parts are filtered by the size and
        // height test below.
        RemovePlaceholderRenderers(rider);
    }

    internal static void RemovePlaceholderRenderers(GameObject model)
    {
        if (model == null)
        {
            return;
        }
        // Renderer bounds are in world units, so they are divided by the model's scale to compare
        // against model-sized thresholds. The 0.001 floor avoids dividing by zero. For example,
        // lossyScale 2 turns a 1.0-high bound into 0.5.
        var scale = model.transform.lossyScale;
        var inverseScale = new Vector3(
            1f / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
            1f / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
            1f / Mathf.Max(0.001f, Mathf.Abs(scale.z)));

        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            string name = (renderer.name ?? string.Empty).ToLowerInvariant();
            Vector3 localCenter = model.transform.InverseTransformPoint(renderer.bounds.center);
            Vector3 localSize = Vector3.Scale(renderer.bounds.size, inverseScale);
            // A name match alone is not enough: the part must also sit low and be short, so a tall
            // rock-named body part stays visible.
            bool namedPlaceholder =
                (name.Contains("rock") || name.Contains("stone") || name.Contains("ground") ||
                 name.Contains("floor") || name.Contains("decal") || name.Contains("platform") ||
                 name.Contains("placeholder") || name.Contains("shadow") || name.Contains("circle") ||
                 name.Contains("indicator")) &&
                localCenter.y < 0.42f && localSize.y < 0.66f;
            // Catches unnamed discs and shadows by shape alone. For example, a center at y 0.1,
            // height 0.2 and width 1.0 passes all three tests and is hidden.
            bool broadFlatVisual = localCenter.y < 0.24f && localSize.y < 0.3f &&
                                   Mathf.Max(localSize.x, localSize.z) > 0.62f;
            if (namedPlaceholder || broadFlatVisual)
            {
                // Renderers are disabled rather than destroyed, so the hierarchy stays intact.
                renderer.enabled = false;
            }
        }
    }
}

[HarmonyPatch(typeof(MobSpawner), "Awake")]
internal static class ReforgedMobRegistrationPatch
{
    /// <summary>
    /// GameLoop.Instance may not be set yet during spawner Awake, hence the scene search. The
    /// GameLoop Awake patch below covers the other start-up order.
    /// </summary>
    private static void Postfix(MobSpawner __instance)
    {
        NewMonsterRegistry.Install(__instance);
        var loop = GameLoop.Instance ?? UnityEngine.Object.FindObjectOfType<GameLoop>();
        if (loop != null) NewMonsterRegistry.Install(loop);
    }
}

[HarmonyPatch(typeof(GameLoop), "Awake")]
internal static class ReforgedNightRosterPatch
{
    private static void Postfix(GameLoop __instance) => NewMonsterRegistry.Install(__instance);
}

[HarmonyPatch(typeof(MobZoneGenerator), "ProcessZone")]
internal static class ReforgedAnimalZonePatch
{
    private static void Postfix(SpawnZone __result)
    {
        // Only zones that are MobZone instances are handed to the registry.
        if (__result is MobZone zone) NewMonsterRegistry.ReplaceAnimalZone(zone);
    }
}

[HarmonyPatch(typeof(MobZone), "LocalSpawnEntity")]
internal static class ReforgedAnimalSpawnPatch
{
    private static void Postfix(int mobType, GameObject __result)
    {
        // A null spawn result or a missing Mob passes null to the registry.
        NewMonsterRegistry.ApplySpawnedType(__result?.GetComponent<Mob>(), mobType);
    }
}

[HarmonyPatch(typeof(Mob), "Start")]
internal static class ReforgedMobStartPresentationPatch
{
    private static void Postfix(Mob __instance)
    {
        if (__instance == null)
        {
            return;
        }

        // Biome additions are handled before the custom monster registry so
        // their generic mesh definitions cannot replace biome-specific models.
        if (BiomeMonsterCatalog.Attach(__instance, __instance.mobType?.id ?? -1))
        {
            return;
        }

        // When mobType is null, -1 is used as the id on both lookups.
        if (NewMonsterRegistry.TryGet(__instance.mobType?.id ?? -1, out var definition))
        {
            // An existing visual component is reused so that a second Start does not stack
            // components.
            var visual = __instance.GetComponent<ReforgedMobVisual>() ??
                         __instance.gameObject.AddComponent<ReforgedMobVisual>();
            visual.Initialize(definition);
            if (definition.Kind == ReforgedMobKind.GoldenGoblin &&
                __instance.GetComponent<GoldenGoblinMarker>() == null)
            {
                __instance.gameObject.AddComponent<GoldenGoblinMarker>();
            }
        }
        else
        {
            ContentVariants.Apply(__instance);
        }

        // Runs for both registry and variant mobs, but not for biome mobs, which returned above.
        EliteChiefPresentation.Apply(__instance);
    }
}

internal static class EliteChiefPresentation
{
    internal static void Apply(Mob mob)
    {
        // The marker check makes repeated calls add elite styling only once.
        if (mob == null || mob.GetComponent<EliteChiefMarker>() != null)
        {
            return;
        }
        // The mob type name is preferred over the object name, and "chief" is matched anywhere in
        // it, ignoring case.
        string name = mob.mobType?.name ?? mob.name ?? string.Empty;
        if (!name.ToLowerInvariant().Contains("chief"))
        {
            return;
        }

        // The original spawn, health, ownership and reward path remains intact.
        mob.gameObject.AddComponent<EliteChiefMarker>();
    }
}

internal sealed class EliteChiefMarker : MonoBehaviour
{
    private System.Collections.IEnumerator Start()
    {
        // Mob can finish some components in Start; wait one frame to keep
        // construction in the original spawn path.
        yield return null;
        var mob = GetComponent<Mob>();
        if (mob == null)
        {
            yield break;
        }

        // Raises the multiplier to at least 1.6 but never lowers a higher one.
        mob.multiplier = Mathf.Max(mob.multiplier, 1.6f);
        var hitable = GetComponent<HitableMob>();
        if (hitable != null)
        {
            // For example, maxHp 100 becomes ceil(160) = 160. The next line then sets hp to the
            // new maximum, so the chief starts at full health.
            hitable.maxHp = Mathf.Max(hitable.maxHp,
                Mathf.CeilToInt(hitable.maxHp * 1.6f));
            hitable.hp = Mathf.Min(hitable.maxHp, Mathf.Max(hitable.hp, hitable.maxHp));
        }
        // Speed is only changed while the agent is on the NavMesh.
        if (mob.agent != null && mob.agent.isOnNavMesh)
        {
            mob.SetSpeed(1.2f);
        }

        // Keep the silhouette in the regular mob scale range while giving the
        // chief a clear elite read.
        transform.localScale *= 1.15f;
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            // Renderer.materials returns per-renderer copies, so the tint does not affect other
            // mobs sharing the material.
            foreach (var material in renderer.materials)
            {
                if (material == null || !material.HasProperty("_Color"))
                {
                    continue;
                }
                // Moves 56% of the way toward dark grey-blue. For example, white becomes about
                // (0.51, 0.51, 0.53).
                material.color = Color.Lerp(material.color,
                    new Color(0.12f, 0.13f, 0.16f), 0.56f);
            }
        }
    }
}

internal sealed class GoldenGoblinMarker : MonoBehaviour
{
    /// <summary>
    /// Set only after a successful drop, so a call that finds no gold item can be tried again
    /// later.
    /// </summary>
    private bool rewardGranted;

    internal void GrantReward()
    {
        // Only the server owner drops the reward. Clients learn of it through ServerSend.
        if (rewardGranted || !LocalClient.serverOwner ||
            ItemManager.Instance?.allItems == null)
        {
            return;
        }
        // Takes the first item whose name is Coin or Gold, ignoring case.
        var gold = ItemManager.Instance.allItems.Values.FirstOrDefault(item =>
            item != null && (string.Equals(item.name, "Coin", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(item.name, "Gold", StringComparison.OrdinalIgnoreCase)));
        if (gold == null)
        {
            return;
        }

        int day = Mathf.Max(0, GameManager.instance?.currentDay ?? 0);
        // Day 0 gives 500 and day 4 gives 1100. Day 10 reaches the 2000 cap, and later days stay
        // at 2000.
        int amount = Mathf.Clamp(500 + day * 150, 500, 2000);
        int objectId = ItemManager.Instance.GetNextId();
        Vector3 dropPosition = transform.position + Vector3.up * 0.85f;
        // The drop is created locally and sent to clients; no direct
        // inventory mutation is needed.
        ItemManager.Instance.DropItemAtPosition(gold.id, amount, dropPosition, objectId);
        ServerSend.DropItemAtPosition(gold.id, amount, objectId, dropPosition);
        rewardGranted = true;
        Plugin.Log.LogInfo($"Golden Goblin reward dropped: {amount} gold (day {day}).");
    }
}

[HarmonyPatch(typeof(HitableMob), "OnKill")]
internal static class GoldenGoblinRewardPatch
{
    /// <summary>
    /// Runs before OnKill itself and before other prefixes, while the marker and its position are
    /// still available.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(HitableMob __instance)
    {
        __instance?.GetComponent<GoldenGoblinMarker>()?.GrantReward();
    }
}

[HarmonyPatch(typeof(GameLoop), "CalculateSpawnWeights")]
internal static class CorrectSpawnWeightPatch
{
    /// <summary>
    /// Replaces the original method entirely by returning false. Each entry's currentWeight is
    /// updated as a side effect, and a null mobs array gives a total of 0.
    /// </summary>
    private static bool Prefix(GameLoop __instance, int day, ref float __result)
    {
        float total = 0f;
        foreach (GameLoop.MobSpawn entry in __instance.mobs ?? Array.Empty<GameLoop.MobSpawn>())
        {
            entry.currentWeight = NewMonsterRegistry.Weight(entry, day);
            total += entry.currentWeight;
        }
        __result = total;
        return false;
    }
}

[HarmonyPatch(typeof(GameLoop), "SelectMobToSpawn")]
internal static class CorrectSpawnSelectionPatch
{
    private static bool Prefix(GameLoop __instance, bool shrine, ref MobType __result)
    {
        GameLoop.MobSpawn[] entries = __instance.mobs ?? Array.Empty<GameLoop.MobSpawn>();
        // With no entries, the original method runs.
        if (entries.Length == 0)
        {
            return true;
        }

        // Shrine spawns are weighted as if two days later.
        int day = __instance.currentDay + (shrine ? 2 : 0);
        float total = entries.Sum(entry => NewMonsterRegistry.Weight(entry, day));
        if (total <= 0f)
        {
            // When all weights are zero, the first entry with a mob is chosen. If there is none,
            // returning true lets the original method run.
            __result = entries.FirstOrDefault(entry => entry?.mob != null)?.mob;
            return __result == null;
        }

        // Roulette selection that recomputes each weight while walking the list. For example,
        // weights 1 and 3 give a total of 4, and a roll of 2.5 passes cursor 1 and stops at cursor
        // 4 on the second entry.
        float roll = UnityEngine.Random.Range(0f, total);
        float cursor = 0f;
        foreach (GameLoop.MobSpawn entry in entries)
        {
            cursor += NewMonsterRegistry.Weight(entry, day);
            // Entries without a mob are skipped even when the roll lands in their range, so the
            // pick moves on to a later entry.
            if (roll <= cursor && entry?.mob != null)
            {
                __result = entry.mob;
                return false;
            }
        }

        // Used when the roll ends past every cursor or only null-mob entries matched. It picks the
        // last entry that has a mob.
        __result = entries.Last(entry => entry?.mob != null).mob;
        return false;
    }
}
