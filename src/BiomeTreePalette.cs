/*
 * Swaps tree resources whose wood does not suit the biome they stand in for a clone of a prefab of
 * an allowed wood. Update polls every half second of unscaled time while the world is built and
 * playing. ReconcileNow does work only when the resource list's count has changed. Prefabs are
 * gathered once per species from the resource generators. Each clone takes over the original's id,
 * scale, HP ratio and active state; then chunk lists are repointed, the originals are destroyed,
 * and dressing and accents are refreshed. BiomeTreeRules maps names to wood species and decides
 * which species each biome allows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

namespace MuckReforged
{
    internal sealed class BiomeTreePalette : MonoBehaviour
    {
        /// <summary>
        /// Reflected private field; when it is not found, the original's local scale is used
        /// instead.
        /// </summary>
        private static readonly FieldInfo DefaultScale = AccessTools.Field(typeof(HitableResource), "defaultScale");
        private readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Resource ids that are already settled, whether kept or replaced, so they are never
        /// revisited.
        /// </summary>
        private readonly HashSet<int> processed = new HashSet<int>();
        /// <summary>
        /// Starts at -1 so the first reconcile runs even when the list is empty.
        /// </summary>
        private int lastCount = -1;
        private float nextCheck;
        internal int Replacements { get; private set; }
        private void Awake()
        {
            if (GetComponent<VisBiomeDressing>() == null) gameObject.AddComponent<VisBiomeDressing>();
        }

        private void Update()
        {
            if (Time.unscaledTime < nextCheck || !BiomeExpansion.Built || WorldGenerationRuntime.Building ||
                WorldGenerationRuntime.Failed || RunSaveService.RestoreBlocked ||
                SaveCheckpointSafety.MutationsBlocked || GameManager.state != GameManager.GameState.Playing)
                return;
            nextCheck = Time.unscaledTime + .5f;
            try { ReconcileNow(); }
            catch (Exception error)
            {
                enabled = false;
                RunSaveService.InvalidateLiveCheckpoint("Biome tree palette failed: " + error.Message);
                Plugin.Log.LogError("Biome tree palette failed: " + error);
            }
        }

        internal void ReconcileNow()
        {
            if (!BiomeExpansion.Built || ResourceManager.Instance?.list == null || RunSaveService.RestoreBlocked ||
                SaveCheckpointSafety.MutationsBlocked) return;
            // Swapping a value in place keeps the count unchanged, so the component's own
            // replacements do not trigger another pass.
            if (lastCount == ResourceManager.Instance.list.Count) return;
            lastCount = ResourceManager.Instance.list.Count;
            if (templates.Count == 0)
            {
                // Generators are sorted by name, so the first prefab kept for each species does
                // not depend on the order in which FindObjectsOfType returns them.
                foreach (ResourceGenerator generator in UnityEngine.Object.FindObjectsOfType<ResourceGenerator>()
                    .OrderBy(value => value.name, StringComparer.Ordinal))
                    foreach (StructureSpawner.WeightedSpawn spawn in generator.resourcePrefabs ?? Array.Empty<StructureSpawner.WeightedSpawn>())
                    {
                        if (spawn == null) continue;
                        HitableTree tree = spawn.prefab?.GetComponentInChildren<HitableTree>(true);
                        string species = tree == null ? null : BiomeTreeRules.Species(
                            tree.entityName + " " + spawn.prefab.name, tree.dropItem?.name);
                        if (BiomeTreeRules.Known(species) && !templates.ContainsKey(species))
                            templates.Add(species, spawn.prefab);
                    }
            }

            Dictionary<GameObject, GameObject> replacements = new Dictionary<GameObject, GameObject>();
            // Enumerates a sorted copy, because the loop assigns into
            // ResourceManager.Instance.list.
            foreach (KeyValuePair<int, GameObject> entry in ResourceManager.Instance.list
                .OrderBy(value => value.Key).ToArray())
            {
                if (entry.Value == null || processed.Contains(entry.Key) ||
                    ResourceManager.Instance.builds.ContainsKey(entry.Key)) continue;
                HitableTree tree = entry.Value.GetComponentInChildren<HitableTree>(true);
                // Only entries whose tree carries the same id as the key and which hold exactly
                // one SharedObject are considered.
                if (tree == null || tree.GetId() != entry.Key ||
                    entry.Value.GetComponentsInChildren<SharedObject>(true).Length != 1) continue;
                ExpansionBiome biome = BiomeExpansion.Sample(tree.transform.position);
                string source = BiomeTreeRules.Species(tree.entityName + " " + entry.Value.name,
                    tree.dropItem?.name);
                // The hash is built from the world seed and the resource id, so the same tree
                // picks the same species on every run.
                string wanted = BiomeTreeRules.Choose(biome, source,
                    BiomeLayout.Hash(BiomeExpansion.Seed, entry.Key, 812));
                if (wanted == source) { processed.Add(entry.Key); continue; }
                if (!templates.TryGetValue(wanted, out GameObject template))
                {
                    RunSaveService.InvalidateLiveCheckpoint("Missing native biome tree prefab: " + wanted);
                    throw new InvalidOperationException("Missing native biome tree prefab: " + wanted);
                }
                GameObject replacement = UnityEngine.Object.Instantiate(template,
                    entry.Value.transform.position, entry.Value.transform.rotation);
                replacement.SetActive(false);
                replacement.name = template.name + " (" + biome + " native tree)";
                // Every AddToResources component on the clone is disabled and destroyed; the clone
                // is entered into the list by hand under the original key.
                foreach (AddToResources added in replacement.GetComponentsInChildren<AddToResources>(true))
                {
                    added.enabled = false;
                    UnityEngine.Object.Destroy(added);
                }
                HitableTree clone = replacement.GetComponentInChildren<HitableTree>(true);
                // Scale falls back from the default-scale field to the original's local scale and
                // then to one, and treats a length under 0.01 as missing.
                Vector3 scale = DefaultScale != null ? (Vector3)DefaultScale.GetValue(tree)
                    : entry.Value.transform.localScale;
                if (scale.sqrMagnitude < .0001f) scale = entry.Value.transform.localScale;
                if (scale.sqrMagnitude < .0001f) scale = Vector3.one;
                replacement.transform.localScale = scale;
                clone.SetDefaultScale(scale);
                clone.SetId(entry.Key);
                // HP keeps its ratio: a tree at 30 of 60 gives a clone with maxHp 100 a value of
                // 50. When the original's maxHp is not positive, the clone's HP is left unchanged.
                if (tree.maxHp > 0)
                    clone.hp = Mathf.Clamp(Mathf.RoundToInt(clone.maxHp *
                        Mathf.Clamp01(tree.hp / (float)tree.maxHp)), 0, clone.maxHp);
                // The clone must resolve to the same id and the wanted species, or the pass
                // throws.
                if (clone.GetId() != entry.Key || BiomeTreeRules.Species(
                    clone.entityName + " " + replacement.name, clone.dropItem?.name) != wanted)
                    throw new InvalidOperationException("Native biome tree identity mismatch.");
                bool wasActive = entry.Value.activeSelf;
                ResourceManager.Instance.list[entry.Key] = replacement;
                replacements.Add(entry.Value, replacement);
                entry.Value.SetActive(false);
                replacement.SetActive(wasActive);
                processed.Add(entry.Key);
                Replacements++;
            }
            if (replacements.Count > 0)
            {
                // The same chunk list can be reached from both a generator and a drawer; visited
                // ensures each list is rewritten only once.
                HashSet<List<GameObject>> visited = new HashSet<List<GameObject>>();
                foreach (ResourceGenerator generator in UnityEngine.Object.FindObjectsOfType<ResourceGenerator>())
                    foreach (List<GameObject> chunk in generator.resources ?? Array.Empty<List<GameObject>>())
                        Rewrite(chunk, replacements, visited);
                foreach (DrawChunks drawer in UnityEngine.Object.FindObjectsOfType<DrawChunks>())
                    foreach (List<GameObject> chunk in drawer.chunks ?? Array.Empty<List<GameObject>>())
                        Rewrite(chunk, replacements, visited);
                // Originals are destroyed only after every chunk reference has been pointed at its
                // replacement.
                foreach (GameObject original in replacements.Keys) UnityEngine.Object.Destroy(original);
                VisBiomeDressing.Current?.Rescan();
            }
            // The new clones are trees that the accents have not seen yet, so they get tinted
            // here.
            BiomeTreeAccents.ApplyMissing();
        }

        private static void Rewrite(List<GameObject> chunk, Dictionary<GameObject, GameObject> replacements, HashSet<List<GameObject>> visited)
        {
            if (chunk == null || !visited.Add(chunk)) return;
            for (int index = 0; index < chunk.Count; index++)
                if (chunk[index] != null && replacements.TryGetValue(chunk[index], out GameObject replacement))
                    chunk[index] = replacement;
        }
    }

    internal static class BiomeTreeRules
    {
        internal static readonly string[] NativeSpecies =
            { "Wood", "Birch Wood", "Fir Wood", "Oak Wood", "Dark Oak Wood" };
        internal static bool Known(string wood) => Array.IndexOf(NativeSpecies, wood) >= 0;
        /// <summary>
        /// Strips spaces, underscores and hyphens and lowercases the text, so "Dark_Oak Tree"
        /// becomes "darkoaktree" and maps to Dark Oak Wood. Names containing a building or prop
        /// word return null. "darkoak" is tested before "oak" because it contains it. The drop name
        /// is used only as a last resort.
        /// </summary>
        internal static string Species(string identity, string drop)
        {
            string value = (identity ?? "").Replace(" ", "").Replace("_", "").Replace("-", "")
                .ToLowerInvariant();
            if (new[] { "workbench", "fletching", "anvil", "bed", "chest", "campfire", "fireplace",
                "furnace", "floor", "wall", "roof", "door", "table", "chair", "bench", "boat",
                "ship", "cart", "rail", "storage", "totem" }.Any(value.Contains)) return null;
            if (value.Contains("darkoak")) return "Dark Oak Wood";
            if (value.Contains("birch")) return "Birch Wood";
            if (value.Contains("fir")) return "Fir Wood";
            if (value.Contains("oak")) return "Oak Wood";
            if (value.StartsWith("treetree") || value.StartsWith("tree(clone)") || value == "tree") return "Wood";
            return Known(drop) ? drop : null;
        }
        internal static bool Allowed(ExpansionBiome biome, string wood)
        {
            // Unknown wood and Temperate allow anything; biomes not listed here also allow
            // anything.
            if (!Known(wood) || biome == ExpansionBiome.Temperate) return true;
            if (biome == ExpansionBiome.Snow) return wood == "Fir Wood" || wood == "Birch Wood";
            if (biome == ExpansionBiome.Swamp) return wood == "Oak Wood" || wood == "Dark Oak Wood";
            return biome == ExpansionBiome.Volcano ? wood == "Dark Oak Wood" : true;
        }
        internal static string Choose(ExpansionBiome biome, string original, uint hash)
        {
            if (Allowed(biome, original)) return original;
            // The lowest hash bit picks between the two allowed woods; Snow with hash 6 gives Fir
            // Wood.
            if (biome == ExpansionBiome.Snow) return (hash & 1) == 0 ? "Fir Wood" : "Birch Wood";
            if (biome == ExpansionBiome.Swamp) return (hash & 1) == 0 ? "Oak Wood" : "Dark Oak Wood";
            return biome == ExpansionBiome.Volcano ? "Dark Oak Wood" : original;
        }
    }
}
