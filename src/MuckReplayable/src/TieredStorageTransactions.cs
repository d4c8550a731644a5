/*
 * Runs a four-message escrow exchange, with the host deciding the outcome, for moving items
 * between the cursor or inventory and a tiered chest cell. A click in Begin takes the offered
 * items off the cursor, locks the cell and records one Pending transfer. SendRequest ships it to
 * the host, or calls HandleRequest directly when this process is the host; the host checks the
 * claimed cell contents, applies TryTransition, stores one Result per player and replies.
 * ApplyResult turns the Pending into a Delivery of taken items or a refund, Deliver places it and
 * sends a receipt, and Confirm marks the Result settled so Settle can clear the Pending. Tick,
 * driven each frame by the pump, resends requests and receipts every second, while both sides
 * prune entries whose connection identity changed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MuckReforged
{
    /// <summary>
    /// Static state: at most one local Pending on this client and, on the host, one Result per
    /// player id.
    /// </summary>
    internal static class TieredStorageTransactions
    {
        /// <summary>
        /// Packet ids for request, result, receipt and settlement, in the order the exchange sends
        /// them; the Harmony postfixes at the end register their handlers.
        /// </summary>
        internal const int RequestPacket = 260, ResultPacket = 261, ReceiptPacket = 262, SettledPacket = 263;
        /// <summary>
        /// Pre-incremented by each Begin, so serials grow within a run; HandleRequest ignores
        /// serials at or below zero and serials older than a player's last one.
        /// </summary>
        private static long nextSerial = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Bumped whenever client data is initialized; a Pending stamped with an older value fails
        /// OwnsLocal and is moved aside by PruneLocal.
        /// </summary>
        private static int clientSession;
        /// <summary>
        /// The single local transfer in flight; Begin refuses new clicks while it is non-null, and
        /// only Settle, PruneLocal or ResetForNewWorld clear it.
        /// </summary>
        private static Pending pending;
        private static TieredStorageTransactionPump pump;
        /// <summary>
        /// SendTCPData overloads looked up by reflection and called through Invoke in TrySendHost
        /// and TrySendPeer.
        /// </summary>
        private static readonly MethodInfo SendHost = AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) });
        private static readonly MethodInfo SendPeer = AccessTools.Method(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) });
        /// <summary>
        /// Host side, keyed by player id: the latest decision per player, kept so a retried request
        /// with the same serial gets the same answer and a receipt can mark it settled.
        /// </summary>
        private static readonly Dictionary<int, Result> Results = new Dictionary<int, Result>();
        private static readonly List<Result> DisconnectedResults = new List<Result>();
        /// <summary>
        /// Pendings detached from an earlier connection or account; only ResetForNewWorld empties
        /// it, and while it has entries HasPendingTransfers stays true.
        /// </summary>
        private static readonly List<Pending> DisconnectedLocal = new List<Pending>();
        /// <summary>
        /// The constructor forces Id to -1 when the amount is zero, so Empty is (-1, 0); object
        /// initializers as in ReceiveRequest skip that, and TryTransition rejects the mismatch.
        /// </summary>
        internal struct Stack { internal int Id; internal int Amount; internal Stack(int id, int amount) { Id = amount == 0 ? -1 : id; Amount = amount; } internal static Stack Empty => new Stack(-1, 0); }

        /// <summary>
        /// Before is the cell as the client saw it, Offer the items already taken off the cursor,
        /// Take the count requested from the cell, and Delivery what still has to reach the player.
        /// </summary>
        private sealed class Pending
        {
            internal long Serial; internal int Chest; internal int Cell; internal int Take;
            internal Stack Before; internal Stack Offer; internal Stack Delivery;
            internal InventoryUI Inventory; internal LocalClient Client;
            /// <summary>
            /// Identity captured at Begin and compared by OwnsLocal; any mismatch moves this
            /// Pending to DisconnectedLocal.
            /// </summary>
            internal int Session; internal int PlayerId; internal ulong SteamId; internal ulong HostSteamId;
            /// <summary>
            /// PreferCursor is false for shift-clicks, whose returned items go straight to
            /// inventory cells.
            /// </summary>
            internal bool PreferCursor; internal bool HasResult;
            /// <summary>
            /// NextRetry schedules Tick's resends, Started spaces out the waiting notice, and
            /// ResolvedAt starts the five-second wait before leftovers are dropped.
            /// </summary>
            internal float NextRetry; internal float Started; internal float ResolvedAt;
            /// <summary>
            /// Only the first result sets Delivery: accepted returns Take items of Before's id,
            /// rejected refunds Offer. With Before (7, 20) and Take 10, acceptance gives (7, 10).
            /// Later calls return false, so a duplicate result cannot deliver twice.
            /// </summary>
            internal bool Resolve(bool accepted)
            {
                if (HasResult) return false;
                HasResult = true;
                Delivery = accepted ? new Stack(Before.Id, Take) : Offer;
                return true;
            }
            /// <summary>
            /// An accepted deposit has Take 0, so its Delivery becomes (-1, 0) and it can settle at
            /// once.
            /// </summary>
            internal bool CanSettle(long serial) { return Serial == serial && HasResult && Delivery.Amount == 0; }
        }

        /// <summary>
        /// Host record of a decision: Canonical is the cell after it, and Owner plus OwnerSteam tie
        /// it to the connection that asked.
        /// </summary>
        private sealed class Result
        {
            internal long Serial; internal int Chest; internal int Cell;
            internal bool Accepted; internal bool Settled;
            internal Stack Canonical; internal Player Owner; internal ulong OwnerSteam;
        }

        /// <summary>
        /// Both prune passes run first, so entries of departed owners are moved or dropped before
        /// counting.
        /// </summary>
        internal static bool HasPendingTransfers { get { PruneOwners(); PruneLocal(); return pending != null || DisconnectedResults.Count > 0 || DisconnectedLocal.Count > 0 || Results.Values.Any(value => !value.Settled); } }
        internal static int UnresolvedDisconnectedTransfers { get { PruneOwners(); PruneLocal(); return DisconnectedResults.Count + DisconnectedLocal.Count; } }
        /// <summary>
        /// True while the host's answer is still awaited, as opposed to delivery still running.
        /// </summary>
        internal static bool LocalInputPending { get { PruneLocal(); return pending != null && !pending.HasResult; } }
        /// <summary>
        /// Each side of the check counts only if it still belongs to the current connection.
        /// </summary>
        internal static bool PendingForPlayer(int player) { return (pending != null && OwnsLocal(pending) && player == pending.PlayerId) || (Results.TryGetValue(player, out var value) && Owns(player, value) && !value.Settled); }
        internal static bool PendingForChest(int chest) { return pending != null && pending.Chest == chest; }

        /// <summary>
        /// Creates the pump once; with no owner it makes a GameObject kept across scene loads, so
        /// Tick keeps running.
        /// </summary>
        internal static void Initialize(GameObject owner)
        {
            if (pump != null) return;
            if (owner == null) { owner = new GameObject("Tiered storage transactions"); UnityEngine.Object.DontDestroyOnLoad(owner); }
            pump = owner.GetComponent<TieredStorageTransactionPump>() ?? owner.AddComponent<TieredStorageTransactionPump>();
        }

        /// <summary>
        /// Drops all transfer state without delivering or refunding anything and lifts the
        /// checkpoint freeze.
        /// </summary>
        internal static void ResetForNewWorld()
        {
            pending = null;
            Results.Clear();
            DisconnectedResults.Clear();
            DisconnectedLocal.Clear();
            TieredStorage.CheckpointFrozen = false;
        }

        /// <summary>
        /// The bump makes any existing Pending fail OwnsLocal, and PruneLocal then moves it aside.
        /// </summary>
        internal static void ClientSessionChanged() { clientSession++; PruneLocal(); }
        /// <summary>
        /// Local only if the same LocalClient object, Steam id, session counter, player id and host
        /// Steam id are all still current.
        /// </summary>
        private static bool OwnsLocal(Pending tx)
        {
            return LocalClient.instance != null
                && SameOwner(tx.Client, tx.SteamId, LocalClient.instance, (ulong)(SteamManager.Instance?.PlayerSteamId.Value ?? 0))
                && tx.Session == clientSession && tx.PlayerId == LocalClient.instance.myId
                && tx.HostSteamId == LocalClient.instance.serverHost.Value;
        }
        /// <summary>
        /// A Pending from a stale connection goes into DisconnectedLocal rather than being
        /// completed, so its escrowed items are neither delivered nor refunded.
        /// </summary>
        private static void PruneLocal()
        {
            if (pending == null || OwnsLocal(pending)) return;
            DisconnectedLocal.Add(pending);
            pending = null;
            Plugin.Log.LogWarning("Checkpoint deferred: storage escrow belongs to a previous local connection/account. No delivery or refund was issued.");
        }
        /// <summary>
        /// Player object currently in the server slot, or null when the slot or its client is
        /// missing.
        /// </summary>
        private static Player CurrentOwner(int id) { return Server.clients != null && Server.clients.TryGetValue(id, out var client) ? client?.player : null; }
        /// <summary>
        /// Compares the owner by reference plus Steam id; a null recorded owner never matches, so
        /// an empty slot cannot claim a result.
        /// </summary>
        internal static bool SameOwner(object recorded, ulong recordedSteam, object current, ulong currentSteam)
        {
            return recorded != null && recorded == current && recordedSteam == currentSteam;
        }
        private static bool Owns(int id, Result result) { var player = CurrentOwner(id); return SameOwner(result.Owner, result.OwnerSteam, player, (ulong)(player?.steamId.Value ?? 0)); }
        /// <summary>
        /// Host side: removes Results whose slot now holds another Player or Steam id, logging only
        /// unsettled ones; ToArray copies the entries so removal inside the loop is allowed.
        /// </summary>
        private static void PruneOwners()
        {
            foreach (var entry in Results.ToArray())
                if (!Owns(entry.Key, entry.Value))
                {
                    Results.Remove(entry.Key);
                    if (!entry.Value.Settled) Plugin.Log.LogWarning("Storage transaction " + entry.Value.Serial + " of a disconnected connection (Steam " + entry.Value.OwnerSteam + ") was dropped unsettled; the chest keeps its final host state.");
                }
        }
        /// <summary>
        /// A departing player's Result is removed outright; the chest keeps what HandleRequest
        /// wrote.
        /// </summary>
        internal static void ForgetPlayer(int player)
        {
            if (!Results.TryGetValue(player, out var result)) return;
            Results.Remove(player);
            if (!result.Settled) Plugin.Log.LogWarning("Storage transaction " + result.Serial + " of departing player " + player + " was dropped unsettled; the chest keeps its final host state.");
        }
        private static Stack Read(InventoryItem item) { return item == null ? Stack.Empty : new Stack(item.id, item.amount); }
        private static bool Equal(Stack a, Stack b) { return a.Id == b.Id && a.Amount == b.Amount; }
        /// <summary>
        /// Instantiates the catalogue entry and sets its amount; an empty stack yields null, which
        /// is how empty cells and an empty cursor are represented.
        /// </summary>
        private static InventoryItem Materialize(Stack stack)
        {
            if (stack.Amount == 0) return null;
            var item = UnityEngine.Object.Instantiate(ItemManager.Instance.allItems[stack.Id]);
            item.amount = stack.Amount;
            return item;
        }
        /// <summary>
        /// Per-cell capacity: the item's max when stackable, otherwise 1, never below 1; an id
        /// missing from the catalogue gives 0, so no non-empty result fits.
        /// </summary>
        private static int Limit(int id) { return ItemManager.Instance.allItems.TryGetValue(id, out var item) ? Math.Max(1, item.stackable ? item.max : 1) : 0; }

        /// <summary>
        /// Pure rule for one cell: take items leave it, offer items enter it, and what results must
        /// be one id and fit the limit; on rejection after stays equal to before.
        /// </summary>
        internal static bool TryTransition(Stack before, Stack offer, int take, int limit, out Stack after)
        {
            after = before;
            // Rejects negatives, taking more than the cell holds, stacks whose Id and emptiness
            // disagree, and a request that neither takes nor offers.
            if (before.Amount < 0 || offer.Amount < 0 || take < 0 || take > before.Amount
                || (before.Amount == 0) != (before.Id == -1) || (offer.Amount == 0) != (offer.Id == -1)
                || (offer.Amount == 0 && take == 0)) return false;
            // removed is what stays in the cell after take; for before (7, 20) and take 10 it is
            // 10.
            int removed = before.Amount - take;
            // Offered items may only join leftovers of the same id; taking the whole stack leaves
            // nothing to clash with.
            if (removed > 0 && offer.Amount > 0 && before.Id != offer.Id) return false;
            // Summed as long so two large ints cannot wrap before the limit check.
            long total = (long)removed + offer.Amount;
            if (total > limit || total > int.MaxValue) return false;
            // Example: before (7, 20), offer (8, 4), take 20 gives removed 0, total 4 and after
            // (8, 4); a zero total becomes Empty through the constructor.
            after = new Stack(offer.Amount > 0 ? offer.Id : before.Id, (int)total);
            return true;
        }

        internal static void Begin(InventoryCell cell, PointerEventData input)
        {
            PruneLocal();
            var chest = OtherInput.Instance?.currentChest; var inventory = InventoryUI.Instance;
            // Clicks are ignored while another transfer is pending, checkpoints are frozen, the
            // player is dead, the game is not Playing, the chest is not tiered, or the button is
            // neither left nor right.
            if (pending != null || TieredStorage.CheckpointFrozen || input == null || inventory == null || LocalClient.instance == null || PlayerMovement.Instance == null || PlayerMovement.Instance.dead || PlayerStatus.Instance == null || PlayerStatus.Instance.IsPlayerDead() || GameManager.state != GameManager.GameState.Playing || cell == null || !TieredStorage.IsTiered(chest) || (input.button != PointerEventData.InputButton.Left && input.button != PointerEventData.InputButton.Right)) return;
            TieredStorage.EnsureCapacity(chest);
            // A locked cell still has a request in flight.
            if (cell.cellId < 0 || cell.cellId >= chest.cells.Length || chest.locked[cell.cellId]) return;
            Stack before = Read(chest.cells[cell.cellId]), mouse = Read(inventory.currentMouseItem), offer = Stack.Empty;
            int take = 0;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Take mode: shift, or an empty cursor.
            if (shift || mouse.Amount == 0)
            {
                if (before.Amount == 0) return;
                // Right click without shift takes half rounded up, so 5 gives 3; otherwise the
                // whole stack.
                take = !shift && input.button == PointerEventData.InputButton.Right ? (before.Amount + 1) / 2 : before.Amount;
                // Shift caps the take at the free room InventoryRoom finds and stops when that is
                // zero.
                if (shift) take = Math.Min(take, InventoryRoom(inventory, before.Id));
                if (take == 0) return;
            }
            else if (before.Amount == 0 || (before.Id == mouse.Id && ItemManager.Instance.allItems[mouse.Id].stackable))
            {
                // Deposit into an empty cell or onto a same-id stackable item: right click adds
                // one, left click the whole cursor, clipped so limit 20 with 18 in the cell allows
                // 2.
                int add = input.button == PointerEventData.InputButton.Right ? 1 : mouse.Amount;
                add = Math.Min(add, Limit(mouse.Id) - before.Amount);
                if (add <= 0) return;
                offer = new Stack(mouse.Id, add);
            }
            else
            {
                // A different item in the cell means a swap: the whole cursor is offered and the
                // whole cell taken.
                offer = mouse; take = before.Amount;
            }
            int limit = Limit(offer.Amount > 0 ? offer.Id : before.Id);
            // Applies the rule the host will use, so clicks it rejects never send a request.
            if (!TryTransition(before, offer, take, limit, out _)) return;
            Initialize(null);
            // What stays on the cursor after escrow: cursor (7, 10) offering 1 leaves (7, 9);
            // offering everything leaves null.
            InventoryItem cursor = offer.Amount > 0 ? Materialize(new Stack(mouse.Id, mouse.Amount - offer.Amount)) : null;
            pending = new Pending { Serial = ++nextSerial, Chest = chest.id, Cell = cell.cellId, Before = before, Offer = offer, Take = take, Inventory = inventory, Client = LocalClient.instance, SteamId = (ulong)(SteamManager.Instance?.PlayerSteamId.Value ?? 0), Session = clientSession, PlayerId = LocalClient.instance.myId, HostSteamId = LocalClient.instance.serverHost.Value, PreferCursor = !shift, Started = Time.unscaledTime };
            if (offer.Amount > 0) { inventory.currentMouseItem = cursor; RefreshCursor(inventory); }
            // The lock blocks further clicks on this cell; on the host HandleRequest clears it.
            chest.locked[cell.cellId] = true; TieredStorage.Refresh(chest); SendRequest();
        }

        /// <summary>
        /// Free room for an id: a full limit per empty cell plus the gap in each same-id stackable
        /// cell, summed as long and clamped to int.
        /// </summary>
        private static int InventoryRoom(InventoryUI inventory, int id)
        {
            int limit = Limit(id); long room = 0;
            if (inventory.cells == null) return 0;
            foreach (var cell in inventory.cells)
            {
                if (cell == null) continue;
                var item = cell.currentItem;
                if (item == null) room += limit; else if (item.id == id && item.stackable) room += Math.Max(0, limit - item.amount);
            }
            return (int)Math.Min(int.MaxValue, room);
        }

        /// <summary>
        /// Arms the one-second retry, then hands the request to HandleRequest directly on the host
        /// or writes a packet whose field order ReceiveRequest must mirror; after a result it does
        /// nothing.
        /// </summary>
        private static void SendRequest()
        {
            PruneLocal(); var tx = pending; if (tx == null || tx.HasResult || LocalClient.instance == null) return;
            tx.NextRetry = Time.unscaledTime + 1.0f;
            if (LocalClient.serverOwner) { HandleRequest(LocalClient.instance.myId, tx.Serial, tx.Chest, tx.Cell, tx.Before, tx.Offer, tx.Take); return; }
            using (var packet = new Packet(RequestPacket))
            {
                packet.Write(tx.Serial); packet.Write(tx.Chest); packet.Write(tx.Cell);
                packet.Write(tx.Before.Id); packet.Write(tx.Before.Amount);
                packet.Write(tx.Offer.Id); packet.Write(tx.Offer.Amount); packet.Write(tx.Take);
                TrySendHost(packet);
            }
        }

        internal static void ReceiveRequest(int player, Packet packet)
        {
            // Host only, and exactly 36 bytes: one long serial plus seven ints, read in
            // SendRequest's order.
            if (!LocalClient.serverOwner || packet == null || packet.UnreadLength() != 36) return;
            long serial = packet.ReadLong(true); int chestId = packet.ReadInt(true), cell = packet.ReadInt(true);
            Stack before = new Stack { Id = packet.ReadInt(true), Amount = packet.ReadInt(true) };
            Stack offer = new Stack { Id = packet.ReadInt(true), Amount = packet.ReadInt(true) };
            int take = packet.ReadInt(true); HandleRequest(player, serial, chestId, cell, before, offer, take);
        }

        /// <summary>
        /// Host authority for one request; the player must still have a Player in their slot.
        /// </summary>
        private static void HandleRequest(int player, long serial, int chestId, int cell, Stack before, Stack offer, int take)
        {
            if (serial <= 0 || !LocalClient.serverOwner) return;
            Initialize(null);
            PruneOwners();
            Player current = CurrentOwner(player);
            if (current == null) return;
            // A repeat of the last serial resends the stored answer without touching the chest; an
            // older serial, or a newer one while the previous is unsettled, is ignored, keeping
            // one decision per player outstanding.
            if (Results.TryGetValue(player, out var previous)) { if (serial == previous.Serial) { SendResult(player, previous); return; } if (serial < previous.Serial || !previous.Settled) return; }
            Chest chest = null; ChestManager.Instance?.chests?.TryGetValue(chestId, out chest); bool tiered = TieredStorage.IsTiered(chest);
            // Fail closed before authoritative array materialization for unknown/non-tiered chests.
            if (tiered) TieredStorage.EnsureCapacity(chest); bool indexValid = tiered && cell >= 0 && cell < chest.cells.Length;
            // On rejection canonical stays the real cell contents, so the reply corrects the
            // client's view.
            Stack actual = indexValid ? Read(chest.cells[cell]) : Stack.Empty, canonical = actual;
            // Accepted only when the client's Before matches the real cell, both stacks are valid,
            // the player may use the chest, InRange passes with 15, and TryTransition succeeds
            // with the host's limit.
            bool accepted = indexValid && GameManager.state == GameManager.GameState.Playing
                && InteractionGuard.CanUseChest(chestId, player) && InteractionGuard.TryPlayer(player, out PlayerManager playerManager)
                && InteractionGuard.InRange(playerManager, chest.transform.position, 15)
                && Equal(before, actual) && TieredStorage.ValidStack(before.Id, before.Amount) && TieredStorage.ValidStack(offer.Id, offer.Amount)
                && TryTransition(before, offer, take, Limit(offer.Amount > 0 ? offer.Id : before.Id), out canonical);
            InventoryItem materialized = accepted ? Materialize(canonical) : null;
            var result = new Result { Serial = serial, Chest = chestId, Cell = cell, Accepted = accepted, Canonical = canonical, Owner = current, OwnerSteam = current.steamId.Value };
            // Stored before replying so a duplicate request is answered from it; rejected results
            // are stored too and need a receipt like accepted ones.
            Results[player] = result;
            if (accepted) chest.cells[cell] = materialized;
            // The lock is cleared whether or not the request was accepted.
            if (indexValid) chest.locked[cell] = false;
            SendResult(player, result); if (indexValid) { TieredStorage.Refresh(chest); ServerSend.UpdateChest(-1, chestId, cell, result.Canonical.Id, result.Canonical.Amount); }
        }

        private static void SendResult(int player, Result result)
        {
            // Skips players whose slot changed owner; the host's own player is applied in-process,
            // others get a 28-byte packet.
            if (!Owns(player, result)) return;
            if (LocalClient.instance != null && player == LocalClient.instance.myId) { ApplyResult(result.Serial, result.Chest, result.Cell, result.Accepted, result.Canonical); return; }
            using (var packet = new Packet(ResultPacket))
            {
                packet.Write(result.Serial); packet.Write(result.Chest); packet.Write(result.Cell); packet.Write(result.Accepted ? 1 : 0);
                packet.Write(result.Canonical.Id); packet.Write(result.Canonical.Amount); TrySendPeer(player, packet);
            }
        }

        internal static void ReceiveResult(Packet packet)
        {
            // Client only; 28 bytes is one long plus five ints. A bad flag or invalid stack drops
            // the packet, and the request retry later fetches the stored result again.
            if (LocalClient.serverOwner || packet == null || packet.UnreadLength() != 28) return;
            long serial = packet.ReadLong(true); int chest = packet.ReadInt(true), cell = packet.ReadInt(true), acceptedValue = packet.ReadInt(true);
            Stack canonical = new Stack { Id = packet.ReadInt(true), Amount = packet.ReadInt(true) };
            if ((acceptedValue != 0 && acceptedValue != 1) || !TieredStorage.ValidStack(canonical.Id, canonical.Amount)) return;
            ApplyResult(serial, chest, cell, acceptedValue == 1, canonical);
        }

        private static void ApplyResult(long serial, int chest, int cell, bool accepted, Stack canonical)
        {
            // Only a result naming the pending serial, chest and cell counts.
            PruneLocal(); var tx = pending; if (tx == null || tx.Serial != serial || tx.Chest != chest || tx.Cell != cell) return;
            // Just the first matching result notifies and, on a remote client, writes the
            // canonical cell; repeats only run Deliver again, which resends the receipt.
            if (tx.Resolve(accepted)) {
                tx.ResolvedAt = Time.unscaledTime;
                if (!accepted) ReforgedRuntime.Instance?.Notify("Storage transfer rejected; reserved items are being returned.", 3f);
                if (!LocalClient.serverOwner && ChestManager.Instance?.chests != null && ChestManager.Instance.chests.ContainsKey(chest)) ChestManager.Instance.UpdateChest(chest, cell, canonical.Id, canonical.Amount);
            }
            Deliver();
        }

        private static void Deliver()
        {
            PruneLocal(); var tx = pending; if (tx == null || !tx.HasResult) return;
            if (tx.Delivery.Amount > 0)
            {
                // While the player is dead, the inventory UI was replaced, or the game is not
                // Playing, delivery waits and Tick retries a second later.
                if (tx.Inventory == null || tx.Inventory != InventoryUI.Instance || PlayerMovement.Instance == null || PlayerMovement.Instance.dead || PlayerStatus.Instance == null || PlayerStatus.Instance.IsPlayerDead() || GameManager.state != GameManager.GameState.Playing) return;
                var item = tx.Delivery; var mouse = Read(tx.Inventory.currentMouseItem);
                // Cursor first, when not a shift-click, the inventory is shown and the cursor is
                // empty or the same id: cursor (7, 15), limit 20, delivery 10 puts 5 there and
                // leaves 5.
                if (tx.PreferCursor && tx.Inventory.gameObject.activeInHierarchy && (mouse.Amount == 0 || mouse.Id == item.Id))
                {
                    int add = Math.Min(item.Amount, Math.Max(0, Limit(item.Id) - mouse.Amount));
                    if (add > 0)
                    {
                        var compensation = Materialize(new Stack(item.Id, mouse.Amount + add));
                        item = new Stack(item.Id, item.Amount - add);
                        tx.Inventory.currentMouseItem = compensation; tx.Delivery = item; RefreshCursor(tx.Inventory);
                    }
                }
                // The remainder goes to inventory cells.
                if (item.Amount > 0) DeliverToCells(tx);
                if (tx.Delivery.Amount > 0)
                {
                    // Anything that still fits nowhere waits five seconds after the result for
                    // space, then is dropped.
                    if (Time.unscaledTime - tx.ResolvedAt < 5f) return;
                    var leftover = tx.Delivery; tx.Delivery = Stack.Empty;
                    MpInventory.Drop(leftover.Id, leftover.Amount);
                    ReforgedRuntime.Instance?.Notify(LocalizationService.CurrentCode == "ko" ? "인벤토리가 가득 차서 보관함 물품을 바닥에 내려놓았습니다." : "Inventory full: the storage items were dropped at your feet.", 4f);
                }
            }
            // Reached only once Delivery is empty; the receipt is resent on every retry until
            // Settle clears the Pending.
            tx.NextRetry = Time.unscaledTime + 1.0f;
            if (LocalClient.serverOwner) { Confirm(LocalClient.instance.myId, tx.Serial); return; }
            using (var receipt = new Packet(ReceiptPacket)) { receipt.Write(tx.Serial); TrySendHost(receipt); }
        }
        /// <summary>
        /// Fills cells in order, empty cells and same-id stackable ones up to the limit; Delivery
        /// shrinks as each cell is filled, so a later retry places only what is still missing.
        /// </summary>
        private static void DeliverToCells(Pending tx)
        {
            if (tx.Inventory.cells == null) return;
            foreach (var cell in tx.Inventory.cells)
            {
                if (tx.Delivery.Amount == 0) break; if (cell == null) continue;
                var current = Read(cell.currentItem); var item = tx.Delivery;
                if (current.Amount <= 0 || (current.Id == item.Id && cell.currentItem.stackable))
                {
                    int add = Math.Min(item.Amount, Math.Max(0, Limit(item.Id) - current.Amount));
                    if (add <= 0) continue;
                    var compensation = Materialize(new Stack(item.Id, current.Amount + add));
                    cell.currentItem = compensation; tx.Delivery = new Stack(item.Id, item.Amount - add);
                    // Flipping an unregistered inactive cell can fail in vanilla UI code;
                    // keep the returned item tracked even when its renderer update is deferred.
                    try { cell.UpdateCell(); } catch (Exception exception) { Plugin.Log.LogWarning("Storage cell refresh deferred: " + exception.Message); }
                }
            }
            RefreshCursor(tx.Inventory);
        }

        /// <summary>
        /// Host: the receipt is a single 8-byte serial.
        /// </summary>
        internal static void ReceiveReceipt(int player, Packet packet) { if (LocalClient.serverOwner && packet != null && packet.UnreadLength() == 8) Confirm(player, packet.ReadLong(true)); }
        /// <summary>
        /// Settling requires the matching serial and owner; it also lets HandleRequest accept that
        /// player's next serial, and then the client is told to drop its Pending.
        /// </summary>
        private static void Confirm(int player, long serial)
        {
            if (!Results.TryGetValue(player, out var result) || result.Serial != serial || !Owns(player, result)) return;
            result.Settled = true;
            if (LocalClient.instance != null && player == LocalClient.instance.myId) { Settle(serial); return; }
            using (var packet = new Packet(SettledPacket)) { packet.Write(serial); TrySendPeer(player, packet); }
        }
        /// <summary>
        /// Client: the settlement is a single 8-byte serial.
        /// </summary>
        internal static void ReceiveSettlement(Packet packet) { if (!LocalClient.serverOwner && packet != null && packet.UnreadLength() == 8) Settle(packet.ReadLong(true)); }
        private static void Settle(long serial)
        {
            PruneLocal();
            // CanSettle ignores a settlement for another serial or one arriving before delivery
            // finished.
            if (pending == null || !pending.CanSettle(serial)) return;
            int chestId = pending.Chest; pending = null;
            if (ChestManager.Instance?.chests != null && ChestManager.Instance.chests.TryGetValue(chestId, out var chest)) TieredStorage.Refresh(chest);
        }
        /// <summary>
        /// If the method was not found or the call throws, nothing is sent and the one-second retry
        /// tries again.
        /// </summary>
        private static void TrySendHost(Packet packet) { var method = SendHost; if (method != null) { try { method.Invoke(null, new object[] { packet }); } catch (Exception) { } } }
        /// <summary>
        /// Re-places the current cursor item to refresh its display; failures are logged, not
        /// thrown.
        /// </summary>
        private static void RefreshCursor(InventoryUI inventory) { try { inventory.PlaceItem(inventory.currentMouseItem); } catch (Exception exception) { Plugin.Log.LogWarning("Storage cursor refresh deferred: " + exception.Message); } }
        private static void TrySendPeer(int player, Packet packet) { var method = SendPeer; if (method != null) { try { method.Invoke(null, new object[] { player, packet }); } catch (Exception) { } } }

        /// <summary>
        /// Runs every frame from the pump; at most once per second it resends the receipt through
        /// Deliver or the request through SendRequest.
        /// </summary>
        internal static void Tick()
        {
            if (LocalClient.serverOwner) PruneOwners();
            PruneLocal(); if (pending == null || Time.unscaledTime < pending.NextRetry) return;
            pending.NextRetry = Time.unscaledTime + 1.0f;
            if (pending.HasResult) Deliver(); else SendRequest();
            // While still pending after ten seconds it shows a notice and resets Started, so
            // notices come about ten seconds apart.
            if (pending != null && Time.unscaledTime - pending.Started > 10f)
            {
                pending.Started = Time.unscaledTime;
                ReforgedRuntime.Instance?.Notify("Storage transfer pending: waiting for host, respawn, or inventory space. Saving is deferred.", 4f);
            }
        }

        /// <summary>
        /// Fixed-case check of TryTransition, Resolve and CanSettle ordering, and SameOwner;
        /// returns false with a failure message if any expectation breaks.
        /// </summary>
        internal static bool AuditTransactions(out string details)
        {
            Stack before = new Stack(7, 20), empty = Stack.Empty;
            bool exact = true;
            exact &= TryTransition(before, empty, 10, 20, out Stack split) && split.Amount == 10 && split.Id == 7;
            exact &= TryTransition(empty, new Stack(7, 3), 0, 20, out Stack withdraw) && withdraw.Amount == 3;
            exact &= TryTransition(before, new Stack(8, 4), 20, 20, out Stack replace) && replace.Id == 8 && replace.Amount == 4;
            // Must fail: adding to a full cell without taking, mixing ids on a partial take,
            // taking more than present, an empty no-op, and an id paired with amount zero.
            exact &= !TryTransition(before, new Stack(7, 1), 0, 20, out _) && !TryTransition(before, new Stack(8, 1), 1, 20, out _)
                && !TryTransition(before, empty, 21, 20, out _) && !TryTransition(empty, empty, 0, 20, out _)
                && !TryTransition(new Stack { Id = 7, Amount = 0 }, empty, 0, 20, out _);
            Pending rejected = new Pending { Serial = 100, Before = before, Offer = new Stack(8, 4), Take = 20 };
            // A rejected swap refunds exactly its offer, ignores a second result, and cannot
            // settle until Delivery is emptied.
            exact &= !rejected.CanSettle(100) && rejected.Resolve(false) && Equal(rejected.Delivery, rejected.Offer) && !rejected.Resolve(true) && Equal(rejected.Delivery, rejected.Offer) && !rejected.CanSettle(100);
            rejected.Delivery = Stack.Empty;
            exact &= !rejected.Resolve(false) && rejected.Delivery.Amount == 0 && rejected.CanSettle(100) && !rejected.CanSettle(99);
            Pending accepted = new Pending { Serial = 101, Before = before, Offer = Stack.Empty, Take = 10 };
            // An accepted half-take delivers (7, 10) once.
            exact &= accepted.Resolve(true) && accepted.Delivery.Id == 7 && accepted.Delivery.Amount == 10 && !accepted.Resolve(true);
            Pending deposit = new Pending { Serial = 102, Before = Stack.Empty, Offer = new Stack(8, 4), Take = 0 };
            // An accepted pure deposit has nothing to deliver and settles at once.
            exact &= deposit.Resolve(true) && deposit.Delivery.Amount == 0 && deposit.CanSettle(102);
            object owner = new object(), other = new object();
            exact &= SameOwner(owner, 123, owner, 123) && !SameOwner(owner, 123, other, 456) && !SameOwner(owner, 123, other, 123) && !SameOwner(owner, 123, owner, 456) && !SameOwner(owner, 123, null, 0);
            details = exact ? "Transfer conservation, rejection refund, duplicate result, receipt order, and connection identity checks passed" : "Transfer protocol check failed";
            return exact;
        }
    }

    /// <summary>
    /// Calls Tick from Update on whatever GameObject Initialize attached it to.
    /// </summary>
    internal sealed class TieredStorageTransactionPump : MonoBehaviour { private void Update() { TieredStorageTransactions.Tick(); } }
    /// <summary>
    /// Registers the request and receipt handlers after the server fills its packet table.
    /// </summary>
    [HarmonyPatch(typeof(Server), "InitializeServerPackets")] internal static class TieredStorageRequestPackets { private static void Postfix() { Server.PacketHandlers[TieredStorageTransactions.RequestPacket] = TieredStorageTransactions.ReceiveRequest; Server.PacketHandlers[TieredStorageTransactions.ReceiptPacket] = TieredStorageTransactions.ReceiveReceipt; } }
    /// <summary>
    /// On client data init, bumps the session and registers the result and settlement handlers.
    /// </summary>
    [HarmonyPatch(typeof(LocalClient), "InitializeClientData")] internal static class TieredStorageResultPackets { private static void Postfix() { TieredStorageTransactions.ClientSessionChanged(); LocalClient.packetHandlers[TieredStorageTransactions.ResultPacket] = TieredStorageTransactions.ReceiveResult; LocalClient.packetHandlers[TieredStorageTransactions.SettledPacket] = TieredStorageTransactions.ReceiveSettlement; } }
    /// <summary>
    /// Wipes transfer state before GameManager.Awake runs.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "Awake")] internal static class TieredStorageWorldReset { private static void Prefix() { TieredStorageTransactions.ResetForNewWorld(); } }
}
