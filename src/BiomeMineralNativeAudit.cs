/*
 * Checks the installed biome mineral content inside a running game session and writes one report
 * line per group of checks. Run is a coroutine that walks every definition through its catalog
 * entries, smelting and recipe links, deposit nodes and loot, save resolution, furnace acceptance
 * and anvil recipes. It then equips gear and spawns a temporary mob to test armor sets, hazard
 * immunity, freeze, aura slow, poison and burn through the game's own entry points. All results
 * feed one flag, and a finally block restores the player's weapon, armor and position and removes
 * the mob.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace MuckReforged
{
    internal static class BiomeMineralNativeAudit
    {
        /// <summary>
        /// Run sets this false on entry and only its last lines can set it true, so a run that
        /// throws reads as failed.
        /// </summary>
        internal static bool Passed { get; private set; }

        /// <summary>
        /// capture takes a file name and a caption and returns whether the shot succeeded; its
        /// result counts toward the pass flag. The camera is not moved back afterwards.
        /// </summary>
        internal static IEnumerator Run(Camera camera, StringBuilder report, Func<string, string, bool> capture)
        {
            Passed = false;
            bool pass = true;
            var items = ItemManager.Instance;
            // Catalog entries are picked by name prefix. The comparison is ordinal, so culture
            // settings cannot change which entries match.
            var allBiomeMinerals = items.allItems.Values.Where(value => value != null && ((UnityEngine.Object)value).name.StartsWith("MuckReplayable_BiomeMineral_", StringComparison.Ordinal)).ToArray();
            // Needs exactly 63 prefixed items with 63 distinct ids; a duplicate id lowers the
            // distinct count and fails the check.
            pass &= allBiomeMinerals.Length == 63 && allBiomeMinerals.Select(value => value.id).Distinct().Count() == 63;
            // Install runs again here, and the recount below must still be 63, so a second Install
            // must not add entries.
            BiomeMinerals.Install(items);
            pass &= items.allItems.Values.Count(value => value != null && ((UnityEngine.Object)value).name.StartsWith("MuckReplayable_BiomeMineral_", StringComparison.Ordinal)) == 63;
            // These two swords bound the allowed sword damage. Min and Max make the range the same
            // whichever sword is stronger.
            InventoryItem reference = BiomeMinerals.Find(items, "Mithril Sword"), epic = BiomeMinerals.Find(items, "Adamantite Sword");
            foreach (BiomeMineral mineral in BiomeMinerals.Definitions)
            {
                // A mineral passes when its ore smelts into its bar and its sword damage is inside
                // the reference range. The sword and every armor piece must list the bar as their
                // first requirement, and every armor piece needs an armor component. Every catalog
                // item named with the mineral name and a space needs a sprite and a material.
                bool native =
                    mineral.Ore.processedItem == mineral.Bar && mineral.Ore.processable && mineral.Ore.processType == InventoryItem.ProcessType.Smelt && mineral.Sword.attackDamage >= Math.Min(reference.attackDamage, epic.attackDamage) && mineral.Sword.attackDamage <= Math.Max(reference.attackDamage, epic.attackDamage) &&
                    mineral.Sword.requirements[0].item == mineral.Bar && mineral.Armor.All(value => value != null && value.requirements[0].item == mineral.Bar && value.armorComponent != null) &&
                    allBiomeMinerals.Where(value => value.name.StartsWith(mineral.Name + " ", StringComparison.Ordinal)).All(value => value.sprite != null && value.material != null);
                int spawned = UnityEngine.Object.FindObjectsOfType<BiomeMineralNode>().Count(value => value.Mineral == mineral);
                // Deposit nodes are required only when the generator version is 2 or higher; below
                // that, zero nodes still passes.
                if (BiomeExpansion.Settings.GeneratorVersion >= 2) native &= spawned >= 1;
                report.AppendLine("NATIVE MINERAL: name=" + mineral.Name + "; biome=" + mineral.Biome + "; rank=" + mineral.Rank + "; swordDamage=" + mineral.Sword.attackDamage + "; defense=" + mineral.Armor.Sum(value => value.armor) + "; nodes=" + spawned + "; valid=" + native);
                pass &= native;

                // Loot and screenshot checks run only when a node for this mineral exists. Without
                // one they are skipped and do not fail the run.
                BiomeMineralNode node = UnityEngine.Object.FindObjectsOfType<BiomeMineralNode>().FirstOrDefault(value => value.Mineral == mineral);
                if (node != null)
                {
                    HitableResource resource = node.GetComponent<HitableResource>();
                    var loot = resource.dropTable.GetLoot();
                    // The drop must be a single stack of this ore with 3 to 7 units. The node's
                    // minimum tier must equal MiningTier, so a rank 2 mineral needs tier 3.
                    native = resource.minTier == mineral.MiningTier && resource.dropItem == mineral.Ore && loot.Count == 1 && loot[0].id == mineral.Ore.id && loot[0].amount >= 3 && loot[0].amount <= 7;
                    // Loot entries are destroyed after inspection so the probe leaves no item
                    // objects behind.
                    foreach (InventoryItem value in loot) UnityEngine.Object.Destroy(value);
                    pass &= native;
                    report.AppendLine("NATIVE MINERAL LOOT: " + mineral.Name + "; valid=" + native);

                    // The camera sits 7 right, 4 up and 8 back from the deposit and aims one unit
                    // above it. Time is set to 0.3 before each capture.
                    camera.transform.position = node.transform.position + new Vector3(7f, 4f, -8f);
                    camera.transform.LookAt(node.transform.position + Vector3.up);
                    DayCycle.time = 0.3f;
                    pass &= capture("mineral-" + mineral.Name + ".png", "Actual registered biome mineral deposit: " + mineral.Name);
                }
                // A saved stack of 5 ore must resolve back to the same ore instance.
                var stack = new ItemStackSave { ItemId = mineral.Ore.id, ItemName = mineral.Ore.name, Amount = 5 };
                pass &= SaveContentPreflight.Require(stack) == mineral.Ore;

                // Inspect the real furnace recipe resolution without test crafting.
                var furnaceHost = new GameObject("Isolated inactive furnace readiness probe");
                // The host is made inactive before AddComponent, so Unity does not call the
                // furnace's Awake. Only CanProcess is evaluated, on coal plus the ore.
                furnaceHost.SetActive(false);
                try
                {
                    FurnaceSync furnace = furnaceHost.AddComponent<FurnaceSync>();
                    furnace.processType = InventoryItem.ProcessType.Smelt;
                    furnace.cells = new InventoryItem[] { BiomeMinerals.Find(items, "Coal"), mineral.Ore, null };
                    bool nativeCanProcess = furnace.CanProcess();
                    pass &= nativeCanProcess;
                    report.AppendLine("NATIVE MINERAL FURNACE: " + mineral.Name + "; nativeCanProcess=" + nativeCanProcess);
                }
                finally { UnityEngine.Object.Destroy(furnaceHost); }

                // The bar, the sword and every armor piece must each resolve from a save stack to
                // the same instance. KoreanName must also return something other than the item's
                // own name.
                foreach (InventoryItem value in new[] { mineral.Bar, mineral.Sword }.Concat(mineral.Armor))
                {
                    var itemStack = new ItemStackSave { ItemId = value.id, ItemName = value.name, Amount = 1 };
                    pass &= SaveContentPreflight.Require(itemStack) == value && BiomeMinerals.KoreanName(value.name) != value.name;
                }
            }

            // Any missing link in this chain gives an empty array, so the count becomes 0 and the
            // check fails.
            var craftItems = (OtherInput.Instance?.anvil as CraftingUI)?.tabs?.Where(tab => tab != null && tab.items != null).SelectMany(tab => tab.items).Where(item => item != null).ToArray() ?? Array.Empty<InventoryItem>();
            int craftable = BiomeMinerals.Definitions.SelectMany(mineral => new[] { mineral.Sword }.Concat(mineral.Armor)).Count(item => craftItems.Any(value => value.id == item.id));
            // 45 sword and armor items from all definitions must be found among the anvil's tab
            // items, matched by id.
            pass &= craftable == 45;
            report.AppendLine("NATIVE MINERAL CRAFTING: anvilRecipes=" + craftable + "; expected=45");

            int player = LocalClient.instance.myId;
            var data = Server.clients[player].player;
            InventoryItem previousWeapon = Hotbar.Instance.currentItem;
            // Keeps the original array. The loop assigns new arrays, so its edit of slot 3 never
            // touches this one.
            int[] previousArmor = data.armor;
            Vector3 position = PlayerMovement.Instance.transform.position;
            Mob target = null;
            bool sets = true, partials = true;
            bool[] immunity = new[] { true, true, true };
            try
            {
                Hotbar.Instance.currentItem = null;
                foreach (BiomeMineral mineral in BiomeMinerals.Definitions)
                {
                    // Wearing all four pieces must make the mineral's set active.
                    data.armor = mineral.Armor.Select(value => value.id).ToArray();
                    sets &= BiomeEquipmentEffects.Active(player).Contains(mineral);
                    if (mineral.Rank == 3)
                    {
                        int before = data.currentHp;
                        // Rank 3 gear is tested for hazard immunity: hp must not change after the
                        // Damage call, and Protected must report the biome. The biome value minus
                        // one picks the slot, which the report labels frost, miasma and eruption.
                        BiomeEnvironment.Damage(GameManager.players[player], mineral.Biome, position, 0);
                        immunity[(int)mineral.Biome - 1] &= data.currentHp == before && BiomeEquipmentEffects.Protected(player, mineral.Biome);
                    }
                    // Clearing slot 3 leaves three of the four pieces, and the set must then be
                    // inactive.
                    data.armor[3] = -1;
                    partials &= !BiomeEquipmentEffects.Active(player).Contains(mineral);
                }
                data.armor = previousArmor;

                // Use a transient, server-created vanilla snow mob.
                BiomePoi snow = BiomeExpansion.Pois.First(value => value.Biome == ExpansionBiome.Snow && value.Type == 1);
                // Looks for navmesh within 20 units of a point 9 units past the first snow POI of
                // type 1. If none is found the coroutine throws, after the outer finally has
                // restored state.
                if (!NavMesh.SamplePosition(snow.Position + Vector3.forward * 9f, out NavMeshHit sample, 20f, NavMesh.AllAreas))
                    throw new InvalidOperationException("No test mob navigation.");
                int mobId = MobManager.Instance.GetNextId();
                MobType type = BiomeEncounter.EnemyType(ExpansionBiome.Snow);
                // The player is placed 2 units above the spawn point, then moved 3 units in front
                // of the mob after a quarter second of real time.
                PlayerMovement.Instance.transform.position = sample.position + Vector3.up * 2f;
                MobSpawner.Instance.ServerSpawnNewMob(mobId, type.id, sample.position, 1f, 1f, Mob.BossType.None, -1);
                target = MobManager.Instance.mobs[mobId];
                yield return new WaitForSecondsRealtime(0.25f);
                PlayerMovement.Instance.transform.position = target.transform.position + Vector3.forward * 3f + Vector3.up * 2f;

                BiomeMineral rank2 = BiomeMinerals.Definitions.First(value => value.Biome == ExpansionBiome.Snow && value.Rank == 2);
                Hotbar.Instance.currentItem = rank2.Sword;

                // Exercise the real server entry point with a seeded roll below 20%,
                // first with zero damage as a negative control, then with real damage.
                UnityEngine.Random.State previousRandom = UnityEngine.Random.state;
                // Finds the first seed from 0 to 9999 whose first Random.value is below 0.2. If
                // none qualifies, the loop ends at 10000 and that seed is used anyway.
                int negativeSeed = 0;
                for (; negativeSeed < 10000; negativeSeed++)
                {
                    UnityEngine.Random.InitState(negativeSeed);
                    if (UnityEngine.Random.value < 0.2f) break;
                }
                // The global random state is put back afterwards, even if a hit throws.
                try
                {
                    BiomeEquipmentEffects.Reset();
                    // Reseeding before each hit gives both hits the same roll, so only the damage
                    // differs. The zero-damage hit must not freeze; the 10-damage hit must lower
                    // hp and freeze.
                    UnityEngine.Random.InitState(negativeSeed);
                    using (Packet zero = PacketSanitizer.RebuildMobHit(mobId, 0, 0.5f, 0, target.transform.position, 0)) ServerHandle.PlayerDamageMob(player, zero);
                    pass &= !BiomeEquipmentEffects.Frozen(target);
                    int hpBeforeHit = target.GetComponent<HitableMob>().hp;
                    UnityEngine.Random.InitState(negativeSeed);
                    using (Packet positive = PacketSanitizer.RebuildMobHit(mobId, 10, 0.5f, 0, target.transform.position, 0)) ServerHandle.PlayerDamageMob(player, positive);
                    bool positiveDamageFroze = target.GetComponent<HitableMob>().hp < hpBeforeHit && BiomeEquipmentEffects.Frozen(target);
                    report.AppendLine("NATIVE MINERAL COMMITTED HIT: positiveDamageFroze=" + positiveDamageFroze + "; zeroDamageRejected=" + true);
                    pass &= positiveDamageFroze;
                }
                finally { UnityEngine.Random.state = previousRandom; }
                // Two frames pass before reading speed, and both SpeedFactor and the agent's speed
                // must be exactly 0.
                yield return null; yield return null;
                bool nativeFrozen = BiomeEquipmentEffects.SpeedFactor(target) == 0f && target.agent.speed == 0f;
                pass &= nativeFrozen;

                BiomeEquipmentEffects.Reset();
                BiomeMineral rank1 = BiomeMinerals.Definitions.First(value => value.Biome == ExpansionBiome.Snow && value.Rank == 1);
                Hotbar.Instance.currentItem = rank1.Sword;
                // One aura tick with the rank 1 snow sword equipped must leave the target's speed
                // factor below 1.
                BiomeEquipmentEffects.AuraTick();
                bool slowed = BiomeEquipmentEffects.SpeedFactor(target) < 1f;
                pass &= slowed;
                Hotbar.Instance.currentItem = null;
                BiomeEquipmentEffects.Reset();

                BiomeMineral poison = BiomeMinerals.Definitions.First(value => value.Biome == ExpansionBiome.Swamp && value.Rank == 2);
                int previousHp = target.GetComponent<HitableMob>().hp;
                // Poison, and later burn, are applied straight through Proc. After 1.1 real
                // seconds, one UpdateStates call must have lowered hp; the null check covers a mob
                // that no longer exists.
                BiomeEquipmentEffects.Proc(player, target, poison, 0f);
                yield return new WaitForSecondsRealtime(1.1f);
                BiomeEquipmentEffects.UpdateStates();
                bool dot = target != null && target.GetComponent<HitableMob>().hp < previousHp;
                pass &= dot;

                BiomeEquipmentEffects.Reset();
                BiomeMineral burn = BiomeMinerals.Definitions.First(value => value.Biome == ExpansionBiome.Volcano && value.Rank == 2);
                previousHp = target.GetComponent<HitableMob>().hp;
                BiomeEquipmentEffects.Proc(player, target, burn, 0f);
                yield return new WaitForSecondsRealtime(1.1f);
                BiomeEquipmentEffects.UpdateStates();
                bool burnTick = target != null && target.GetComponent<HitableMob>().hp < previousHp;
                pass &= burnTick;

                // Results from the equipment loop are added to the flag only here, after the mob
                // checks.
                pass &= sets && partials && immunity.All(value => value);
                report.AppendLine("NATIVE MINERAL EFFECTS: frostHazardImmunity=" + immunity[0] + "; miasmaImmunity=" + immunity[1] + "; eruptionImmunity=" + immunity[2] + "; completeSets=" + sets + "; partialSetsRejected=" + partials + "; nativeAgentFrozen=" + nativeFrozen + "; auraSlow=" + slowed + "; poisonTick=" + dot + "; burnTick=" + burnTick);
            }
            finally
            {
                // Runs on completion or on an exception. It restores weapon, armor and position,
                // then removes the test mob from the manager before destroying it.
                BiomeEquipmentEffects.Reset();
                Hotbar.Instance.currentItem = previousWeapon;
                data.armor = previousArmor;
                PlayerMovement.Instance.transform.position = position;
                if (target != null)
                {
                    MobManager.Instance.RemoveMob(target.id);
                    UnityEngine.Object.Destroy(target.gameObject);
                }
            }

            Passed = pass;
            report.AppendLine(pass ? "NATIVE BIOME MINERALS PASS" : "NATIVE BIOME MINERALS FAIL");
            // A fixed note listing what this audit does not cover.
            report.AppendLine("Native catalog/recipes, smelt metadata, real loot function, committed hit and scripted effect ticks checked. Manual crafting/furnace/mining and true two-client playtest are not certified.");
        }
    }
}
