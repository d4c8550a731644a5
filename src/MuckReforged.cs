/*
 * Makes the host check chest, armor, furnace and cauldron changes from clients instead of applying
 * client packets as sent. It also guards several client and host paths against ids that are no
 * longer listed. Every chest update goes through GuardChestUpdatePatch, which checks
 * InteractionGuard ownership and cell bounds, clamps amounts, and compares processor output cells
 * against the host's own cell contents. On the server owner, the furnace and cauldron ProcessItem
 * prefixes replace the game's processing and keep per-chest-id fuel-use counters and
 * last-processed frames; writing a fuel cell through a chest update clears that chest's counter.
 * InteractionGuard claims are released on disconnect or kick and reset when GameManager or
 * ChestManager wakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using MuckReforged;

namespace MuckReforged
{
    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.UpdateChest))]
    internal static class GuardChestUpdatePatch
    {
        /// <summary>
        /// Reads all four ints in packet order before any check. It always returns false, so the
        /// original handler never runs and this method does the whole update itself.
        /// </summary>
        private static bool Prefix(int fromClient, Packet packet)
        {
            try
            {
                int chestId = packet.ReadInt();
                int cellId = packet.ReadInt();
                int itemId = packet.ReadInt();
                int amount = packet.ReadInt();

                // Any failure here drops the packet without a reply. For example, with
                // cells.Length 3 only cellId 0 to 2 passes.
                if (!InteractionGuard.CanUseChest(chestId, fromClient)
                    || ChestManager.Instance?.chests == null
                    || !ChestManager.Instance.chests.TryGetValue(chestId, out Chest chest)
                    || chest?.cells == null
                    || cellId < 0 || cellId >= chest.cells.Length)
                {
                    return false;
                }

                // An empty item id or a non-positive amount becomes the empty encoding (-1, 0).
                // Another negative id with a positive amount, such as (-5, 2), falls to the lookup
                // below and is rejected.
                if (itemId == -1 || amount <= 0)
                {
                    itemId = -1;
                    amount = 0;
                }
                else
                {
                    if (ItemManager.Instance?.allItems == null
                        || !ItemManager.Instance.allItems.TryGetValue(itemId, out InventoryItem item)
                        || item == null)
                    {
                        return false;
                    }
                    // Clamps to the item's stack limit. A non-stackable amount of 7 becomes 1.
                    // Stackable with max 100 turns 250 into 100, and stackable with max 0 becomes
                    // 1 through Max(1, 0).
                    int maxAmount = item.stackable ? item.max : 1;
                    amount = Mathf.Clamp(amount, 1, Mathf.Max(1, maxAmount));
                }

                // Cell 2 is the furnace output the host fills. A client may only take from it. On
                // rejection, the host's real cell is sent to every client so the sender's view is
                // overwritten.
                if (chest is FurnaceSync furnace && cellId == 2
                    && !AuthoritativeFurnaceTransactionPatch.CanApplyOutputWithdrawal(furnace, itemId, amount))
                {
                    BroadcastCanonicalCell(furnace, cellId);
                    Plugin.Log.LogWarning(
                        $"Rejected non-authoritative furnace output increase from player {fromClient} "
                        + $"for furnace {chestId}.");
                    return false;
                }

                // Same rule for the cauldron output, which is cell 5.
                if (chest is CauldronSync cauldron && cellId == 5
                    && !AuthoritativeCauldronTransactionPatch.CanApplyOutputWithdrawal(cauldron, itemId, amount))
                {
                    BroadcastCanonicalCell(cauldron, cellId);
                    Plugin.Log.LogWarning(
                        $"Rejected non-authoritative cauldron output increase from player {fromClient} "
                        + $"for cauldron {chestId}.");
                    return false;
                }

                // The cell is written first and the fuel counter cleared afterwards. The next
                // ProcessItem then builds a new counter from whatever fuel now sits in cell 0.
                ChestManager.Instance.UpdateChest(chestId, cellId, itemId, amount);
                if (chest is FurnaceSync && cellId == 0)
                {
                    AuthoritativeFurnaceTransactionPatch.ResetFuelCounter(chestId);
                }

                if (chest is CauldronSync && cellId == 0)
                {
                    AuthoritativeCauldronTransactionPatch.ResetFuelCounter(chestId);
                }

                // Furnace updates use -1, the same first argument BroadcastCanonicalCell uses.
                // Other chests, cauldrons included, pass the sender's id.
                ServerSend.UpdateChest(chest is FurnaceSync ? -1 : fromClient, chestId, cellId, itemId, amount);
            }
            catch (Exception ex)
            {
                // Short packets and failed lookups end up here. The update is dropped and the
                // method still returns false below.
                Plugin.Log.LogWarning($"Rejected malformed chest update from {fromClient}: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Sends the host's current content of one cell, with an empty cell encoded as item -1 and
        /// amount 0, as in the other senders here.
        /// </summary>
        private static void BroadcastCanonicalCell(Chest chest, int cellId)
        {
            InventoryItem item = chest.cells[cellId];
            ServerSend.UpdateChest(
                -1,
                chest.id,
                cellId,
                item != null ? item.id : -1,
                item != null ? item.amount : 0);
        }
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.DisconnectPlayer))]
    internal static class ReleaseDisconnectedChestPatch
    {
        /// <summary>
        /// Frees the leaving player's chest claims before the original disconnect handling runs.
        /// </summary>
        private static void Prefix(int fromClient) => InteractionGuard.ReleasePlayer(fromClient);
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.KickPlayer))]
    internal static class ReleaseKickedChestPatch
    {
        private static void Prefix(int client) => InteractionGuard.ReleasePlayer(client);
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.ReceiveArmor))]
    internal static class ValidateArmorPatch
    {
        /// <summary>
        /// Needs a connected client with a player. Slot must be 0 to 3. A negative item id goes
        /// through as sent. A non-negative id must name an armour item. On success, the player is
        /// updated and the change is sent on.
        /// </summary>
        private static bool Prefix(int fromClient, Packet packet)
        {
            try
            {
                if (Server.clients == null
                    || !Server.clients.TryGetValue(fromClient, out Client client)
                    || client?.player == null)
                {
                    return false;
                }

                int slot = packet.ReadInt();
                int itemId = packet.ReadInt();
                if (slot < 0 || slot >= 4)
                {
                    return false;
                }

                // Only ids of 0 and up are looked up, so -1 (or any negative) skips the armour
                // check.
                if (itemId >= 0
                    && (ItemManager.Instance?.allItems == null
                        || !ItemManager.Instance.allItems.TryGetValue(itemId, out InventoryItem item)
                        || item == null || !item.IsArmour()))
                {
                    return false;
                }

                client.player.UpdateArmor(slot, itemId);
                ServerSend.SendArmor(fromClient, slot, itemId);
            }
            catch { }
            return false;
        }
    }

    [HarmonyPatch(typeof(ClientHandle), nameof(ClientHandle.PlayerHitObject))]
    internal static class SafeClientResourceHitPatch
    {
        /// <summary>
        /// Client-side replacement for the hit handler. It reads the six fields in packet order and
        /// ignores hits on resources that are missing or have no Hitable, instead of letting the
        /// original run.
        /// </summary>
        private static bool Prefix(Packet packet)
        {
            try
            {
                int shooter = packet.ReadInt();
                int resource = packet.ReadInt();
                int damage = packet.ReadInt();
                int weapon = packet.ReadInt();
                Vector3 position = packet.ReadVector3();
                var weaponType = (PlayerStatus.WeaponHitType)packet.ReadInt();

                if (ResourceManager.Instance?.list == null
                    || !ResourceManager.Instance.list.TryGetValue(resource, out GameObject target)
                    || target == null)
                {
                    return false;
                }
                var hitable = target.GetComponent<Hitable>();
                if (hitable == null)
                {
                    return false;
                }
                // Any hit type other than Rock, apart from the raw value -1, clears the game's
                // onlyRock flag.
                if (weaponType != PlayerStatus.WeaponHitType.Rock
                    && (int)weaponType != -1
                    && GameManager.instance != null)
                {
                    GameManager.instance.onlyRock = false;
                }
                hitable.Damage(damage, shooter, weapon, position);
            }
            catch { }
            return false;
        }
    }

    [HarmonyPatch(typeof(GameManager), "Awake")]
    internal static class ResetInteractionGuardsPatch
    {
        private static void Prefix()
        {
            // Clears guard state when a new GameManager wakes, so claims from an earlier session
            // do not carry over.
            InteractionGuard.Reset();
        }
    }

    [HarmonyPatch(typeof(ChestManager), "Awake")]
    internal static class ResetInteractionGuardsOnChestManagerPatch
    {
        private static void Prefix()
        {
            // The same reset runs on ChestManager wake, which covers whichever of the two wakes
            // first.
            InteractionGuard.Reset();
        }
    }

    [HarmonyPatch(typeof(LootContainerInteract), "OpenContainer")]
    internal static class RemoveOpenedLootContainerPatch
    {
        private static void Postfix(LootContainerInteract __instance)
        {
            // Once a loot container is opened, its id leaves the resource list. A later RemoveItem
            // for that id is then skipped by SafeResourceRemovalPatch.
            ResourceManager.Instance?.list?.Remove(__instance.GetId());
        }
    }

    [HarmonyPatch(typeof(ResourceManager), nameof(ResourceManager.RemoveItem))]
    internal static class SafeResourceRemovalPatch
    {
        /// <summary>
        /// Runs before other prefixes. The original removal runs only when the list exists and
        /// holds the id.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ResourceManager __instance, int id)
        {
            return __instance?.list != null && __instance.list.ContainsKey(id);
        }
    }

    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.PickupItem))]
    internal static class SafeItemRemovalPatch
    {
        /// <summary>
        /// For an unknown object id, the original is skipped and the caller gets false, meaning
        /// nothing was picked up.
        /// </summary>
        private static bool Prefix(ItemManager __instance, int objectID, ref bool __result)
        {
            if (__instance?.list != null && __instance.list.ContainsKey(objectID))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ClientSend), nameof(ClientSend.PlayerDisconnect))]
    internal static class SafeHostDisconnectPacketPatch
    {
        /// <summary>
        /// With no local client or Steam manager, nothing is sent. A non-host sends as usual. The
        /// host sends only while its own Steam id is still in steamIdToClientId.
        /// </summary>
        private static bool Prefix()
        {
            if (LocalClient.instance == null || SteamManager.Instance == null)
            {
                return false;
            }

            if (!LocalClient.serverOwner)
            {
                return true;
            }

            return SteamLobby.steamIdToClientId != null
                && SteamLobby.steamIdToClientId.ContainsKey(SteamManager.Instance.PlayerSteamId.Value);
        }
    }

    [HarmonyPatch(typeof(FurnaceSync), nameof(FurnaceSync.ProcessItem))]
    internal static class AuthoritativeFurnaceTransactionPatch
    {
        /// <summary>
        /// Counts how many process steps the current fuel unit has left. InstanceId ties the
        /// counter to one Unity object, so a new object that reuses a chest id starts fresh.
        /// FuelItemId makes a change of fuel type start fresh too.
        /// </summary>
        private sealed class FuelCounter
        {
            internal int InstanceId;
            internal int FuelItemId;
            internal int RemainingUses;
        }

        /// <summary>
        /// Keyed by chest id. It holds the frame of the last processed step, so each furnace
        /// advances at most once per frame.
        /// </summary>
        private static readonly Dictionary<int, int> LastProcessedFrame = new Dictionary<int, int>();
        // Fuel inside the smelter is an authority-owned uses counter.
        private static readonly Dictionary<int, FuelCounter> FuelCounters = new Dictionary<int, FuelCounter>();

        /// <summary>
        /// Accepts a client write to the output cell only if it keeps or lowers what the host
        /// holds. With 5 of item X in output: (X, 3) and (-1, 0) pass, while (X, 6) and (Y, 1)
        /// fail.
        /// </summary>
        internal static bool CanApplyOutputWithdrawal(FurnaceSync furnace, int itemId, int amount)
        {
            if (furnace?.cells == null || furnace.cells.Length < 3)
            {
                return false;
            }

            InventoryItem output = furnace.cells[2];
            if (output == null)
            {
                // An empty slot must be reported as empty, not as some arbitrary
                // positive count.
                return itemId == -1 && amount == 0;
            }

            if (itemId == -1)
            {
                return amount == 0;
            }

            return itemId == output.id && amount >= 0 && amount <= output.amount;
        }

        /// <summary>
        /// Called after cell 0 is written, so the next step reads maxUses from the new fuel.
        /// </summary>
        internal static void ResetFuelCounter(int furnaceId)
        {
            FuelCounters.Remove(furnaceId);
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(FurnaceSync __instance)
        {
            // Only the server owner processes; on clients the original is skipped and nothing
            // happens. Returning false always replaces the game's own step.
            if (__instance == null || !LocalClient.serverOwner || __instance.cells == null || __instance.cells.Length < 3 || !__instance.CanProcess())
            {
                return false;
            }

            // A second call for the same id in the same frame is ignored.
            if (LastProcessedFrame.TryGetValue(__instance.id, out int lastFrame) && lastFrame == Time.frameCount)
            {
                return false;
            }
            LastProcessedFrame[__instance.id] = Time.frameCount;

            InventoryItem fuel = __instance.cells[0];
            InventoryItem source = __instance.cells[1];
            InventoryItem output = __instance.cells[2];
            // Needs fuel with fuel data in cell 0 and a smeltable source in cell 1.
            if (fuel?.fuel == null || source?.processedItem == null)
            {
                return false;
            }

            int processedItemId = source.processedItem.id;
            if (ItemManager.Instance?.allItems == null
                || !ItemManager.Instance.allItems.TryGetValue(processedItemId, out InventoryItem processedItem)
                || processedItem == null)
            {
                return false;
            }

            // Output must hold the same item and be below its max; Max(1, ...) treats a max of 0
            // as 1.
            if (output != null && (output.id != processedItemId || output.amount >= Mathf.Max(1, output.max)))
            {
                return false;
            }

            // Each step uses one source unit and empties the cell at zero.
            source.amount -= 1;
            if (source.amount <= 0)
            {
                __instance.cells[1] = null;
            }

            // With maxUses 3 the counter goes 3, 2, 1, 0; at 0 one fuel unit is removed and the
            // counter is back at 3. So three steps burn one unit.
            FuelCounter fuelCounter = GetFuelCounter(__instance, fuel);
            fuelCounter.RemainingUses -= 1;
            if (fuelCounter.RemainingUses <= 0)
            {
                fuel.amount -= 1;
                fuelCounter.RemainingUses = Mathf.Max(1, fuel.fuel.maxUses);
            }

            // Spent fuel clears the cell and its counter, so leftover uses cannot carry over to
            // the next fuel.
            if (fuel.amount <= 0)
            {
                __instance.cells[0] = null;
                FuelCounters.Remove(__instance.id);
            }

            // An empty output cell gets a new InventoryItem copied from the processed item with
            // amount 1; otherwise the stack grows by one.
            if (output == null)
            {
                output = ScriptableObject.CreateInstance<InventoryItem>();
                output.Copy(processedItem, 1);
                __instance.cells[2] = output;
            }
            else
            {
                output.amount += 1;
            }

            // All three changed cells go out to clients before craftables are refreshed.
            SyncCell(__instance, 0);
            SyncCell(__instance, 1);
            SyncCell(__instance, 2);
            __instance.UpdateCraftables();
            return false;
        }

        private static FuelCounter GetFuelCounter(FurnaceSync furnace, InventoryItem fuel)
        {
            int instanceId = furnace.GetInstanceID();
            if (!FuelCounters.TryGetValue(furnace.id, out FuelCounter counter)
                || counter.InstanceId != instanceId
                || counter.FuelItemId != fuel.id)
            {
                counter = new FuelCounter
                {
                    InstanceId = instanceId,
                    FuelItemId = fuel.id,
                    RemainingUses = Mathf.Max(1, fuel.fuel.maxUses)
                };
                FuelCounters[furnace.id] = counter;
            }
            return counter;
        }

        /// <summary>
        /// Unlocks the cell and sends its host content, using the local client id or 0 when there
        /// is no local client.
        /// </summary>
        private static void SyncCell(FurnaceSync furnace, int cell)
        {
            InventoryItem item = furnace.cells[cell];
            if (furnace.locked != null && cell < furnace.locked.Length)
            {
                furnace.locked[cell] = false;
            }

            ServerSend.UpdateChest(
                LocalClient.instance != null ? LocalClient.instance.myId : 0,
                furnace.id,
                cell,
                item != null ? item.id : -1,
                item != null ? item.amount : 0);
        }
    }

    internal static class ProcessorCellStateRepair
    {
        /// <summary>
        /// For furnaces and cauldrons only, a null chest included, since the type checks fail for
        /// null. Cells left holding zero or negative amounts are cleared and every cell is unlocked
        /// before craftables are rebuilt.
        /// </summary>
        internal static void RepairOnOpen(Chest chest)
        {
            if (!(chest is FurnaceSync) && !(chest is CauldronSync))
            {
                return;
            }

            if (chest.cells == null)
            {
                return;
            }

            for (int i = 0; i < chest.cells.Length; i++)
            {
                InventoryItem item = chest.cells[i];
                if (item != null && item.amount <= 0)
                {
                    chest.cells[i] = null;
                }

                if (chest.locked != null && i < chest.locked.Length)
                {
                    chest.locked[i] = false;
                }
            }
            chest.UpdateCraftables();
        }
    }

    [HarmonyPatch(typeof(ChestInteract), nameof(ChestInteract.Interact))]
    internal static class RepairProcessorCellsOnOpenPatch
    {
        /// <summary>
        /// Runs first, so cells are fixed before the original Interact opens the chest UI.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ChestInteract __instance)
        {
            if (__instance != null)
            {
                ProcessorCellStateRepair.RepairOnOpen(__instance.GetComponent<Chest>());
            }
        }
    }

    [HarmonyPatch(typeof(CauldronSync), nameof(CauldronSync.ProcessItem))]
    internal static class AuthoritativeCauldronTransactionPatch
    {
        private sealed class FuelCounter
        {
            internal int InstanceId;
            internal int FuelItemId;
            internal int RemainingUses;
        }

        private static readonly Dictionary<int, int> LastProcessedFrame = new Dictionary<int, int>();
        /// <summary>
        /// Same roles as the furnace tables, keyed by cauldron id.
        /// </summary>
        private static readonly Dictionary<int, FuelCounter> FuelCounters = new Dictionary<int, FuelCounter>();

        internal static void ResetFuelCounter(int cauldronId)
        {
            FuelCounters.Remove(cauldronId);
        }

        /// <summary>
        /// Same rule as the furnace check, for output cell 5. With 4 of X there: (X, 4) passes, (X,
        /// 5) fails.
        /// </summary>
        internal static bool CanApplyOutputWithdrawal(CauldronSync cauldron, int itemId, int amount)
        {
            if (cauldron?.cells == null || cauldron.cells.Length < 6)
            {
                return false;
            }

            InventoryItem output = cauldron.cells[5];
            if (output == null)
            {
                // Only the exact empty-output sentinel is valid when the
                // authority slot is empty.
                return itemId == -1 && amount == 0;
            }

            if (itemId == -1)
            {
                return amount == 0;
            }

            return itemId == output.id && amount >= 0 && amount <= output.amount;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(CauldronSync __instance)
        {
            // Needs the layout used below: cell 0 fuel, cells 1 to 4 ingredients, cell 5 output.
            if (__instance == null || !LocalClient.serverOwner || __instance.cells == null || __instance.cells.Length < 6)
            {
                return false;
            }

            // CanProcess yields the recipe to make. A null recipe or missing requirements stops
            // before the frame is stamped.
            InventoryItem recipe = __instance.CanProcess();
            if (recipe == null || recipe.requirements == null)
            {
                return false;
            }

            if (LastProcessedFrame.TryGetValue(__instance.id, out int lastFrame) && lastFrame == Time.frameCount)
            {
                return false;
            }
            LastProcessedFrame[__instance.id] = Time.frameCount;

            InventoryItem fuel = __instance.cells[0];
            if (fuel?.fuel == null)
            {
                return false;
            }

            InventoryItem output = __instance.cells[5];
            // The output must be the same item and not already at its max.
            if (output != null && (output.id != recipe.id || output.amount >= Mathf.Max(1, output.max)))
            {
                return false;
            }

            int craftAmount = Mathf.Max(1, recipe.craftAmount);
            InventoryItem outputTemplate = null;
            if (output == null)
            {
                if (ItemManager.Instance?.allItems == null
                    || !ItemManager.Instance.allItems.TryGetValue(recipe.id, out outputTemplate)
                    || outputTemplate == null)
                {
                    return false;
                }
            }
            else if (output.amount > Mathf.Max(1, output.max) - craftAmount)
            {
                return false;
            }

            // Planning pass: every requirement is matched to a slot before anything changes. A
            // missing ingredient therefore returns with all cells untouched.
            List<KeyValuePair<int, int>> sourceDeductions = new List<KeyValuePair<int, int>>();
            Dictionary<int, int> plannedSourceAmounts = new Dictionary<int, int>();
            for (int i = 0; i < recipe.requirements.Length; i++)
            {
                InventoryItem.CraftRequirement requirement = recipe.requirements[i];
                if (requirement?.item == null)
                {
                    return false;
                }

                int requiredAmount = Mathf.Max(1, requirement.amount);
                int sourceCell = -1;
                for (int sourceSlot = 1; sourceSlot <= 4; sourceSlot++)
                {
                    InventoryItem source = __instance.cells[sourceSlot];
                    // Amounts already reserved in this slot count against it. If slot 1 holds 3
                    // wood and two requirements each need 2 wood, the first reserves slot 1 and
                    // the second sees 3 - 2 = 1. It then tries slots 2 to 4 or fails.
                    plannedSourceAmounts.TryGetValue(sourceSlot, out int plannedAmount);
                    if (source != null && source.id == requirement.item.id
                        && source.amount - plannedAmount >= requiredAmount)
                    {
                        sourceCell = sourceSlot;
                        break;
                    }
                }
                if (sourceCell < 0)
                {
                    return false;
                }

                plannedSourceAmounts.TryGetValue(sourceCell, out int planned);
                plannedSourceAmounts[sourceCell] = planned + requiredAmount;
                sourceDeductions.Add(new KeyValuePair<int, int>(sourceCell, requiredAmount));
            }

            // Applies the planned deductions and clears cells that reach zero.
            foreach (KeyValuePair<int, int> deduction in sourceDeductions)
            {
                InventoryItem source = __instance.cells[deduction.Key];
                source.amount -= deduction.Value;
                if (source.amount <= 0)
                {
                    __instance.cells[deduction.Key] = null;
                }
            }

            // Same fuel-counter flow as the furnace: one use per step, and one fuel unit per
            // maxUses steps.
            FuelCounter fuelCounter = GetFuelCounter(__instance, fuel);
            fuelCounter.RemainingUses -= 1;
            if (fuelCounter.RemainingUses <= 0)
            {
                fuel.amount -= 1;
                fuelCounter.RemainingUses = Mathf.Max(1, fuel.fuel.maxUses);
            }

            if (fuel.amount <= 0)
            {
                __instance.cells[0] = null;
                FuelCounters.Remove(__instance.id);
            }

            // A new output copies the looked-up template with craftAmount; otherwise craftAmount
            // is added.
            if (output == null)
            {
                output = ScriptableObject.CreateInstance<InventoryItem>();
                output.Copy(outputTemplate, craftAmount);
                __instance.cells[5] = output;
            }
            else
            {
                output.amount += craftAmount;
            }

            // Sends every cell, and SyncCell also clears any cell whose amount is zero or below.
            for (int i = 0; i < __instance.cells.Length; i++)
            {
                SyncCell(__instance, i);
            }
            __instance.UpdateCraftables();

            // If the local player has this cauldron open, the UI is recopied so it shows the new
            // cell contents.
            if (CauldronUI.Instance != null && OtherInput.Instance?.currentChest == __instance)
            {
                CauldronUI.Instance.CopyChest(__instance);
            }
            return false;
        }

        private static FuelCounter GetFuelCounter(CauldronSync cauldron, InventoryItem fuel)
        {
            int instanceId = cauldron.GetInstanceID();
            if (!FuelCounters.TryGetValue(cauldron.id, out FuelCounter counter)
                || counter.InstanceId != instanceId
                || counter.FuelItemId != fuel.id)
            {
                counter = new FuelCounter
                {
                    InstanceId = instanceId,
                    FuelItemId = fuel.id,
                    RemainingUses = Mathf.Max(1, fuel.fuel.maxUses)
                };
                FuelCounters[cauldron.id] = counter;
            }
            return counter;
        }

        private static void SyncCell(CauldronSync cauldron, int cell)
        {
            InventoryItem item = cauldron.cells[cell];
            // Zero-amount leftovers are cleared here, so they are sent as empty (-1, 0).
            if (item != null && item.amount <= 0)
            {
                cauldron.cells[cell] = null;
                item = null;
            }

            if (cauldron.locked != null && cell < cauldron.locked.Length)
            {
                cauldron.locked[cell] = false;
            }

            ServerSend.UpdateChest(
                LocalClient.instance != null ? LocalClient.instance.myId : 0,
                cauldron.id,
                cell,
                item != null ? item.id : -1,
                item != null ? item.amount : 0);
        }
    }

    /// <summary>
    /// Holds per-mob tuning: day range and peak, maximum weight, stat, cooldown and speed
    /// multipliers, and kind flags. FindBase picks a base MobType from the available types.
    /// </summary>
    internal sealed class ReforgedMobDefinition
    {
        internal ReforgedMobKind Kind;
        internal string Name;
        internal Func<MobType[], MobType> FindBase;
        internal int DayStart;
        internal int DayPeak;
        internal float MaxWeight;
        internal float StatMultiplier;
        /// <summary>
        /// The only field with a non-zero default. The other multipliers start at 0 unless set.
        /// </summary>
        internal float RangedCooldownMultiplier = 1f;
        internal float SpeedMultiplier;
        internal bool Animal;
        internal bool Boss;
        internal bool EpicOnly;
    }
}
