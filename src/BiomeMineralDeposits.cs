/*
 * Converts a cloned native ore node into a biome mineral deposit. Author rewrites the
 * HitableResource's name, drops and mining tier. It builds a fresh LootDrop that always gives 3 to
 * 7 of the mineral's ore and records the mineral and loot on a BiomeMineralNode. It then tints
 * each renderer through a material property block. The node destroys that loot asset when the
 * deposit object is destroyed.
 */
using System;
using UnityEngine;

namespace MuckReforged
{
    internal static class BiomeMineralDeposits
    {
        /// <summary>
        /// One block is reused for every renderer. GetPropertyBlock loads the renderer's own values
        /// first, so setting _Color keeps its other overrides while the shared material stays
        /// unchanged.
        /// </summary>
        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        // Turns a cloned native ore node into a deposit of a biome mineral: its ore, mining tier, loot and tint.
        internal static void Author(HitableResource resource, BiomeMineral mineral)
        {
            resource.entityName = mineral.Name + " Deposit";
            resource.dropItem = mineral.Ore;
            resource.dropExtra = Array.Empty<InventoryItem>();
            resource.dropChance = Array.Empty<float>();
            resource.minTier = mineral.MiningTier;
            LootDrop table = ScriptableObject.CreateInstance<LootDrop>();
            table.name = mineral.Name + " Deposit Loot";
            table.loot = new[] { new LootDrop.LootItems { item = mineral.Ore, amountMin = 3, amountMax = 7, dropChance = 1f } };
            resource.dropTable = table;
            BiomeMineralNode node = resource.GetComponent<BiomeMineralNode>();
            // An existing node is reused, so repeated calls do not stack components.
            if (node == null) node = resource.gameObject.AddComponent<BiomeMineralNode>();
            node.Mineral = mineral;
            node.Loot = table;
            foreach (Renderer renderer in resource.GetComponentsInChildren<Renderer>(true))
            {
                Material material = renderer.sharedMaterial;
                if (material == null || !material.HasProperty("_Color")) continue;
                renderer.GetPropertyBlock(Block);
                // The tint sits 65% of the way from the material's colour to the mineral colour.
                Block.SetColor("_Color", Color.Lerp(material.color, mineral.Color, .65f));
                renderer.SetPropertyBlock(Block);
            }
        }
    }

    internal sealed class BiomeMineralNode : MonoBehaviour
    {
        internal BiomeMineral Mineral;
        internal UnityEngine.Object Loot;

        private void OnDestroy()
        {
            if (Loot != null) Destroy(Loot);
        }
    }
}
