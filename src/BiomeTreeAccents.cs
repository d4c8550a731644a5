/*
 * Tints trees that stand outside the Temperate biome by writing a blended _Color into per-material
 * property blocks. For each renderer slot it changes, it records the block as it was before. Seen
 * and Tinted are static and shared by ApplyMissing and Reset: ApplyMissing only processes trees
 * not yet seen, so it can be called repeatedly. Apply starts again from scratch by restoring every
 * recorded slot first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    internal static class BiomeTreeAccents
    {
        /// <summary>
        /// One changed material slot: the renderer, the slot index and the slot's property block
        /// from before the tint.
        /// </summary>
        private sealed class Original
        {
            internal Renderer Renderer;
            internal int Index;
            internal MaterialPropertyBlock Properties;
        }

        private static readonly List<Original> Originals = new List<Original>();
        /// <summary>
        /// Every tree examined, including Temperate trees and trees with nothing to tint, so later
        /// passes skip them.
        /// </summary>
        private static readonly HashSet<HitableTree> Seen = new HashSet<HitableTree>();
        private static readonly HashSet<HitableTree> Tinted = new HashSet<HitableTree>();

        internal static int Count { get; private set; }

        internal static void Apply()
        {
            Reset();
            ApplyMissing();
        }
        internal static void ApplyMissing()
        {
            if (ResourceManager.Instance?.list == null) return;
            foreach (GameObject resource in ResourceManager.Instance.list.Values)
            {
                if (resource == null) continue;
                foreach (HitableTree tree in resource.GetComponentsInChildren<HitableTree>(true))
                {
                    if (!Seen.Add(tree)) continue;
                    ExpansionBiome biome = BiomeExpansion.Sample(tree.transform.position);
                    if (biome == ExpansionBiome.Temperate) continue;
                    bool changed = false;
                    foreach (Renderer renderer in tree.GetComponentsInChildren<Renderer>(true))
                    {
                        Material[] materials = renderer.sharedMaterials;
                        for (int index = 0; index < materials.Length; index++)
                        {
                            Material material = materials[index];
                            if (material == null || !material.HasProperty("_Color")) continue;
                            // The old block is kept untouched for Reset; the working block starts
                            // from the slot's own block and falls back to the renderer-wide block.
                            MaterialPropertyBlock previous = new MaterialPropertyBlock();
                            renderer.GetPropertyBlock(previous, index);
                            MaterialPropertyBlock block = new MaterialPropertyBlock();
                            renderer.GetPropertyBlock(block, index);
                            if (block.isEmpty) renderer.GetPropertyBlock(block);
                            Color baseColor = block.GetColor("_Color");
                            // A non-empty block whose _Color alpha is 0 is left as it is; an empty
                            // block takes its colour from the material instead.
                            if (baseColor.a == 0 && !block.isEmpty) continue;
                            if (block.isEmpty) baseColor = material.color;
                            string label = (renderer.name + " " + material.name).ToLowerInvariant();
                            bool foliage = label.Contains("leaf") || label.Contains("leaves") ||
                                label.Contains("foliage") || label.Contains("crown");
                            Color accent = biome == ExpansionBiome.Swamp ? new Color(.76f, .85f, .69f, baseColor.a) :
                                biome == ExpansionBiome.Snow ? new Color(.9f, .95f, 1, baseColor.a) :
                                new Color(.75f, .73f, .7f, baseColor.a);
                            float strength = foliage ? .16f : .06f;
                            // For example, a Snow foliage slot with base (0.2, 0.5, 0.2) moves 16%
                            // toward (0.9, 0.95, 1), giving about (0.312, 0.572, 0.328), and its
                            // alpha is kept.
                            Color tint = Color.Lerp(baseColor, accent, strength);
                            tint.a = baseColor.a;
                            block.SetColor("_Color", tint);
                            renderer.SetPropertyBlock(block, index);
                            Originals.Add(new Original { Renderer = renderer, Index = index, Properties = previous });
                            changed = true;
                        }
                    }
                    if (changed) Tinted.Add(tree);
                }
            }
            // Trees destroyed since they were tinted compare equal to null in Unity and are not
            // counted.
            Count = Tinted.Count(tree => tree != null);
        }
        internal static void Reset()
        {
            // A recorded block that was empty is restored as null, which clears the slot's
            // override.
            foreach (Original original in Originals)
                if (original.Renderer != null)
                    original.Renderer.SetPropertyBlock(
                        original.Properties.isEmpty ? null : original.Properties,
                        original.Index);
            Originals.Clear();
            Seen.Clear();
            Tinted.Clear();
            Count = 0;
        }
    }
}
