/*
 * Turns a mob into a travelling merchant whose shop stock is a seeded, weighted draw from a fixed
 * catalog of mithril, adamantite and obamium gear, gems and a totem map. The MonoBehaviour waits
 * for the game managers, configures its trader, tints its materials and adds a map marker. Harmony
 * prefixes re-run configuration just before a trader at a merchant position is interacted with,
 * and re-apply the stat overrides to an item just before it is bought or sold. A static set of
 * configured trader instance IDs, cleared by Reset, stops a trader being rebuilt once its buy list
 * holds offers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged {
    // Interaction is client-side, so configure the merchant just before the
    // player interacts with it; generation remains independent.
    [HarmonyPatch(typeof(TraderInteract), "Interact")]
    internal static class ReplayableMerchantInteractionPatch {
        private static void Prefix(TraderInteract __instance) {
            ReplayableMerchantMarker.EnsureConfigured(__instance);
        }
    }

    [HarmonyPatch(typeof(TradeUi), "BuySell")]
    internal static class ReplayableMerchantStatRefreshPatch {
        /// <summary>
        /// Looked up once; if TradeUi has no "trade" field this is null, GetValue is skipped and
        /// the prefix does nothing.
        /// </summary>
        private static readonly FieldInfo TradeField = AccessTools.Field(typeof(TradeUi), "trade");

        /// <summary>
        /// The overrides set fixed values, so applying them again here is harmless and ensures the
        /// item being traded carries the merchant stats.
        /// </summary>
        private static void Prefix(TradeUi __instance) {
            var trade = TradeField?.GetValue(__instance) as WoodmanTrades.Trade;
            if (trade != null) ReplayableMerchantMarker.ApplyMerchantQuality(trade.item);
        }
    }


    internal sealed class ReplayableMerchantMarker : MonoBehaviour {
        /// <summary>
        /// Keyed by the Unity instance ID of the TraderInteract component and shared by every
        /// marker; entries persist until Reset.
        /// </summary>
        private static readonly HashSet<int> ConfiguredTraders = new HashSet<int>();

        private Map.MapMarker mapMarker;

        /// <summary>
        /// Runs as a coroutine, polling once per frame for up to 600 frames until all three
        /// managers exist. Without a Mob there is no id to derive, so it stops there.
        /// </summary>
        private IEnumerator Start() {
            int attempt = 0;
            while (attempt < 600 && (TradesManager.Instance == null || ItemManager.Instance == null || ResourceManager.Instance == null)) {
                yield return null;
                attempt++;
            }
            Mob mob = GetComponent<Mob>();
            if (mob == null || TradesManager.Instance == null || ResourceManager.Instance == null) yield break;

            EpicBattleTotemMapRegistry.Install(ItemManager.Instance);

            // Inactive children are searched too; only if none is found is a trader added to the
            // mob's own GameObject.
            TraderInteract trader = GetComponentInChildren<TraderInteract>(true);
            if (trader == null) trader = gameObject.AddComponent<TraderInteract>();

            // Offsetting the mob id by one million gives the trader id, RNG seed and
            // ResourceManager key; mob 42 becomes 1000042. EnsureConfigured uses the same formula,
            // so both paths give the same stock for a given mob and world seed.
            int replayId = 1000000 + mob.id;
            Configure(trader, replayId);

            // Reading renderer.materials gives this renderer its own material instances, so the
            // tint does not spread to other objects sharing the material. A 55% lerp towards
            // magenta turns white (1,1,1) into about (0.92, 0.57, 0.90). Materials without _Color
            // are skipped.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) {
                foreach (Material material in renderer.materials) {
                    if (material == null || !material.HasProperty("_Color")) continue;
                    material.color = Color.Lerp(material.color, new Color(0.85f, 0.22f, 0.82f), 0.55f);
                }
            }
            gameObject.name = "Travelling Merchant";
            attempt = 0;
            // Tries for up to 90 frames to add a marker. It yields only while the marker is still
            // null, so the loop ends on the frame it succeeds.
            while (attempt < 90 && mapMarker == null) {
                if (Map.Instance != null) {
                    mapMarker = Map.Instance.AddMarker(transform, Map.MarkerType.Trader, null,
                        new Color(0.95f, 0.18f, 0.82f, 1f), "<size=50%>Merchant", 0.82f);
                }
                if (mapMarker == null) yield return null;
                attempt++;
            }
        }

        /// <summary>
        /// Resolves the owning Mob from the trader itself or its ancestors, then falls back to the
        /// hierarchy root.
        /// </summary>
        internal static void EnsureConfigured(TraderInteract trader) {
            if (trader == null || ItemManager.Instance == null) return;
            // Trader components are nested asymmetrically on several full-sized
            // merchant models, so interrogate the prefab hierarchy rather than
            // relying on a fixed one/two-level parent assumption.
            Mob mob = trader.GetComponentInParent<Mob>() ??
                      trader.transform.root.GetComponent<Mob>();
            // Only traders whose mob stands at a position ReplayableEventState reports as a
            // merchant spot are reconfigured; others keep their normal trades.
            if (mob == null || !ReplayableEventState.IsMerchantPosition(mob.transform.position)) return;
            Configure(trader, 1000000 + mob.id);
        }

        /// <summary>
        /// After this, the next Configure call for any trader rebuilds its stock.
        /// </summary>
        internal static void Reset() {
            ConfiguredTraders.Clear();
        }

        /// <summary>
        /// A cached trader is skipped only while its buy list holds at least one trade. A missing
        /// or empty list drops it from the cache and rebuilds it.
        /// </summary>
        internal static void Configure(TraderInteract trader, int id) {
            if (trader == null || ItemManager.Instance == null ||
                TradesManager.Instance == null) return;
            int key = trader.GetInstanceID();
            if (ConfiguredTraders.Contains(key)) {
                FieldInfo buyField = AccessTools.Field(typeof(TraderInteract), "buy");
                var configuredTrades = buyField?.GetValue(trader) as IList<WoodmanTrades.Trade>;
                if (configuredTrades != null && configuredTrades.Count > 0) return;
                ConfiguredTraders.Remove(key);
            }

            EpicBattleTotemMapRegistry.Install(ItemManager.Instance);

            // SetType is seeded with the world seed XOR id. It runs before the loot table, so the
            // buy and sell lists written by the loot table are the final ones.
            trader.SetId(id);
            // Trader type 5 is the merchant shop; its visible inventory is the
            // loot table below.
            trader.SetType((WoodmanBehaviour.WoodmanType)5, new ConsistentRandom(GameManager.GetSeed() ^ id));

            // On failure the key is not cached, so a later call tries again.
            if (!ApplyReplayableLootTable(trader, id)) return;

            ConfiguredTraders.Add(key);
            // The id is registered only if absent, which avoids adding the same key twice when
            // Configure re-runs.
            if (ResourceManager.Instance != null && !ResourceManager.Instance.list.ContainsKey(id)) {
                ResourceManager.Instance.AddObject(id, trader.gameObject);
            }
        }

        /// <summary>
        /// Passed by ref between helpers so all AddTrade calls fill the same pool.
        /// </summary>
        private struct MerchantCatalogState {
            public Dictionary<string, InventoryItem> items;
            public List<(InventoryItem item, int price, float weight)> pool;
        }

        /// <summary>
        /// Returns the first alias present. The dictionary's comparer makes the lookup
        /// case-insensitive.
        /// </summary>
        private static InventoryItem Find(string[] names, ref MerchantCatalogState state) {
            foreach (string name in names) {
                if (state.items.TryGetValue(name, out InventoryItem item)) return item;
            }
            return null;
        }

        /// <summary>
        /// Items that cannot be found are skipped, so the catalog just shrinks.
        /// </summary>
        private static void AddTrade(int price, float weight, string[] names, ref MerchantCatalogState state) {
            InventoryItem item = Find(names, ref state);
            if (item != null) state.pool.Add((item, price, weight));
        }

        /// <summary>
        /// Mutates the object it is given; from the loot table that is the instance held in
        /// ItemManager.allItems, so every holder of that reference sees the change. Weapon names
        /// must match exactly, while armor prefix and suffix checks ignore case.
        /// </summary>
        internal static void ApplyMerchantQuality(InventoryItem item) {
            if (item == null) return;
            string name = item.name ?? string.Empty;
            switch (name) {
                case "Mithril Axe":
                    item.attackDamage = 25; item.resourceDamage = 35;
                    item.attackSpeed = 0.95f; break;
                case "Mithril Pickaxe":
                    item.attackDamage = 30; item.resourceDamage = 32;
                    item.attackSpeed = 0.8f; break;
                case "Mithril Sword":
                    item.attackDamage = 35; item.attackSpeed = 1.40f; break;
                case "Adamantite Axe":
                    item.attackDamage = 40; item.resourceDamage = 50;
                    item.attackSpeed = 1.00f; break;
                case "Adamantite Pickaxe":
                    item.attackDamage = 48; item.resourceDamage = 40;
                    item.attackSpeed = 0.8f; break;
                case "Adamantite Sword":
                    item.attackDamage = 50; item.attackSpeed = 1.40f; break;
                case "Obamium Axe":
                    item.attackDamage = 55; item.resourceDamage = 65;
                    item.attackSpeed = 1.05f; break;
                case "Obamium Pickaxe":
                    item.attackDamage = 60; item.resourceDamage = 55;
                    item.attackSpeed = 0.90f; break;
                case "Obamium Sword":
                    item.attackDamage = 70; item.attackSpeed = 1.40f; break;
            }
            // For example, "Adamantite Boots" gets armor 6. A piece without one of the three
            // prefixes, such as "Iron Helmet", keeps its armor.
            if (name.EndsWith("Helmet", StringComparison.OrdinalIgnoreCase)) {
                item.armor = name.StartsWith("Mithril", StringComparison.OrdinalIgnoreCase) ? 6 :
                             name.StartsWith("Adamantite", StringComparison.OrdinalIgnoreCase) ? 8 :
                             name.StartsWith("Obamium", StringComparison.OrdinalIgnoreCase) ? 9 : item.armor;
            } else if (name.EndsWith("Chestplate", StringComparison.OrdinalIgnoreCase)) {
                item.armor = name.StartsWith("Mithril", StringComparison.OrdinalIgnoreCase) ? 14 :
                             name.StartsWith("Adamantite", StringComparison.OrdinalIgnoreCase) ? 18 :
                             name.StartsWith("Obamium", StringComparison.OrdinalIgnoreCase) ? 20 : item.armor;
            } else if (name.EndsWith("Pants", StringComparison.OrdinalIgnoreCase) ||
                       name.EndsWith("Leggings", StringComparison.OrdinalIgnoreCase)) {
                item.armor = name.StartsWith("Mithril", StringComparison.OrdinalIgnoreCase) ? 11 :
                             name.StartsWith("Adamantite", StringComparison.OrdinalIgnoreCase) ? 14 :
                             name.StartsWith("Obamium", StringComparison.OrdinalIgnoreCase) ? 16 : item.armor;
            } else if (name.EndsWith("Boots", StringComparison.OrdinalIgnoreCase)) {
                item.armor = name.StartsWith("Mithril", StringComparison.OrdinalIgnoreCase) ? 4 :
                             name.StartsWith("Adamantite", StringComparison.OrdinalIgnoreCase) ? 6 :
                             name.StartsWith("Obamium", StringComparison.OrdinalIgnoreCase) ? 7 : item.armor;
            }
        }

        /// <summary>
        /// Builds a name-to-item map that keeps the first item for each case-insensitive name. Each
        /// catalog entry then joins a pool as (item, price, weight), and up to eight entries are
        /// drawn.
        /// </summary>
        private static bool ApplyReplayableLootTable(TraderInteract trader, int seed) {
            if (trader == null || ItemManager.Instance?.allItems == null) return false;

            var state = new MerchantCatalogState();
            state.items = ItemManager.Instance.allItems.Values
                .Where(item => item != null && !string.IsNullOrEmpty(item.name))
                .GroupBy(item => item.name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            state.pool = new List<(InventoryItem item, int price, float weight)>();

            // Prices intentionally exceed ordinary loot while remaining relative to
            // resources an instant-up run has already accumulated.
            AddTrade(60, 4.0f, new[] { "Mithril Axe" }, ref state); AddTrade(60, 4.0f, new[] { "Mithril Pickaxe" }, ref state); AddTrade(60, 4.0f, new[] { "Mithril Sword" }, ref state);
            AddTrade(85, 4.0f, new[] { "Mithril Helmet" }, ref state);
            AddTrade(85, 4.0f, new[] { "Mithril Chestplate" }, ref state); AddTrade(85, 4.0f, new[] { "Mithril Leggings", "Mithril Pants" }, ref state); AddTrade(85, 4.0f, new[] { "Mithril Boots" }, ref state);
            AddTrade(110, 3.5f, new[] { "Adamantite Axe" }, ref state); AddTrade(110, 3.5f, new[] { "Adamantite Pickaxe" }, ref state); AddTrade(110, 3.5f, new[] { "Adamantite Sword" }, ref state);
            AddTrade(135, 3.5f, new[] { "Adamantite Helmet" }, ref state);
            AddTrade(135, 3.5f, new[] { "Adamantite Chestplate" }, ref state); AddTrade(135, 3.5f, new[] { "Adamantite Leggings", "Adamantite Pants" }, ref state); AddTrade(135, 3.5f, new[] { "Adamantite Boots" }, ref state);
            AddTrade(120, 2.0f, new[] { "Obamium Axe" }, ref state); AddTrade(120, 2.0f, new[] { "Obamium Pickaxe" }, ref state); AddTrade(120, 2.0f, new[] { "Obamium Sword" }, ref state);
            AddTrade(170, 2.0f, new[] { "Obamium Helmet" }, ref state);
            AddTrade(170, 2.0f, new[] { "Obamium Chestplate" }, ref state); AddTrade(170, 2.0f, new[] { "Obamium Leggings", "Obamium Pants" }, ref state); AddTrade(170, 2.0f, new[] { "Obamium Boots" }, ref state);
            // The five gems share the highest price, and each has weight 5.
            AddTrade(1000, 5.0f, new[] { "Red Gem" }, ref state); AddTrade(1000, 5.0f, new[] { "Blue Gem" }, ref state); AddTrade(1000, 5.0f, new[] { "Green Gem" }, ref state);
            AddTrade(1000, 5.0f, new[] { "Yellow Gem" }, ref state); AddTrade(1000, 5.0f, new[] { "Purple Gem" }, ref state);

            // This has the largest weight of any entry, 8.5, so it is the most likely single pick.
            AddTrade(200, 8.5f, new[] { "Epic Battle Totem Map", "Totem Map" }, ref state);

            // Returns false when no catalog item exists, leaving the trader uncached.
            if (state.pool.Count == 0) return false;

            // Seeding with the trader id makes the same id draw the same offers from the same
            // catalog.
            var rng = new System.Random(seed);
            var offers = new List<WoodmanTrades.Trade>();
            // Draws without replacement, capped at eight or the pool size.
            int offerCount = Mathf.Min(8, state.pool.Count);
            // Roulette selection: with weights [4, 4, 3.5] the total is 11.5; a roll of 9 minus 4
            // leaves 5, minus 4 leaves 1, and 1 ≤ 3.5 picks index 2. Stopping at the last index
            // absorbs any rounding leftover.
            for (int attempt = 0; attempt < offerCount && state.pool.Count > 0; attempt++) {
                float total = state.pool.Sum(entry => entry.weight);
                float roll = (float)rng.NextDouble() * total;
                int selected = 0;
                while (selected < state.pool.Count - 1 && roll > state.pool[selected].weight) {
                    roll -= state.pool[selected].weight;
                    selected++;
                }
                var chosen = state.pool[selected];
                ApplyMerchantQuality(chosen.item);
                offers.Add(new WoodmanTrades.Trade { item = chosen.item, amount = 1, price = chosen.price });
                // Removing the pick prevents the same item being offered twice. The next iteration
                // recomputes the total from the remaining weights.
                state.pool.RemoveAt(selected);
            }

            FieldInfo buyField = AccessTools.Field(typeof(TraderInteract), "buy");
            FieldInfo sellField = AccessTools.Field(typeof(TraderInteract), "sell");
            // A field that cannot be found is skipped silently. The sell list is replaced with an
            // empty one.
            buyField?.SetValue(trader, offers);
            sellField?.SetValue(trader, new List<WoodmanTrades.Trade>());
            // The result depends only on the draw, not on whether the fields were written.
            return offers.Count > 0;
        }

        /// <summary>
        /// Removes the marker only when both the marker and the map still exist.
        /// </summary>
        private void OnDestroy() {
            if (mapMarker != null && Map.Instance != null) Map.Instance.RemoveMarker(mapMarker);
        }
    }
}
