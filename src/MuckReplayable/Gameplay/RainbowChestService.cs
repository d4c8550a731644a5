/*
 * Runs a host-authoritative purchase of rare rainbow chests, where a buyer asks for a price,
 * accepts it, pays locally and then confirms. Clients send operation codes 0 (quote), 1 (accept),
 * 2 (paid) and 3 (abort) with a per-attempt nonce, either by packet or by a direct call on the
 * host. Open answers each one through Reply, and on clients ReceiveResult feeds Apply. The host
 * keeps quotes, prepared purchases and committed purchases in static dictionaries. The client
 * keeps one pending attempt that Tick retries until a matching reply arrives, the wait times out
 * or the captured session changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks.Data;
using UnityEngine;

namespace MuckReforged;

internal static class RainbowChestService
{
    /// <summary>
    /// Host-side price cached per player and chest; Owner and SteamId let a cached quote be thrown
    /// away when another player object or Steam account now sits in that slot.
    /// </summary>
    private sealed class Quote
    {
        internal int Cost;
        internal int Wallet;
        internal Player Owner;
        internal ulong SteamId;
    }

    /// <summary>
    /// Host record of one purchase attempt, held first in Prepared and then in Committed. Granting
    /// and Claimed track reward delivery after the commit.
    /// </summary>
    private sealed class Purchase
    {
        internal int Player, Cost, Wallet;
        internal ulong SteamId;
        internal Player Owner;
        internal long Nonce;
        internal bool Claimed, Granting;
        /// <summary>
        /// Five powerup ids, where a mythical pick is stored as its bitwise complement (~id), so it
        /// is negative and can be told apart from an ordinary id.
        /// </summary>
        internal int[] Choices = Array.Empty<int>();
        internal float PreparedAt;
    }

    internal const int RequestPacket = 230;
    internal const int ResultPacket = 231;
    /// <summary>
    /// Seconds a prepared purchase may wait for its paid confirmation before PruneHost aborts it.
    /// </summary>
    private const float PreparedTimeout = 30;
    /// <summary>
    /// Host: chests whose purchase was committed. Once listed here, a chest can no longer be
    /// quoted.
    /// </summary>
    private static readonly HashSet<int> Opened = new();
    /// <summary>
    /// Client: chests whose committed choices were already shown, so duplicate committed replies
    /// from retries are ignored.
    /// </summary>
    private static readonly HashSet<int> Received = new();
    private static readonly System.Random Random = new();
    private static readonly Dictionary<long, Quote> Quotes = new();
    /// <summary>
    /// Keyed by chest id, so each chest can hold only one prepared or committed purchase at a time.
    /// </summary>
    private static readonly Dictionary<int, Purchase> Prepared = new();
    private static readonly Dictionary<int, Purchase> Committed = new();
    /// <summary>
    /// Host keys of the form "steamId:chest:nonce" for aborted attempts; Open rejects any later
    /// operation that carries one.
    /// </summary>
    private static readonly HashSet<string> Aborted = new();
    /// <summary>
    /// Client: chests whose coins were already spent, so retries send operation 2 and never pay
    /// twice.
    /// </summary>
    private static readonly HashSet<int> Paid = new();
    /// <summary>
    /// Seeded from UTC ticks so that every nonce is positive, which Open requires, and each new
    /// attempt gets a larger value.
    /// </summary>
    private static long activeNonce, nextNonce = DateTime.UtcNow.Ticks;
    private static bool accepting, aborting, paymentUncertain, disconnectedPurchase;
    private static int clientSession, attemptSession, attemptPlayer;
    private static ulong attemptSteam;
    private static ulong attemptHost;
    private static LocalClient attemptClient;
    private static InventoryUI attemptInventory;
    private static PlayerInput attemptInput;
    private static int requestWallet;
    private static float nextRetry, nextNotice, pendingSince;
    private const string WaitInputOwner = "rainbow-wait";
    internal static int OpenedCount => Opened.Count;
    /// <summary>
    /// Chest id of the client's current wait, or -1 when no request or accept is in flight.
    /// </summary>
    internal static int Pending = -1;
    /// <summary>
    /// True while an accepted attempt is in flight, after an accepted attempt was cut off by a
    /// session change (until Reset), or while the host holds prepared or unclaimed committed
    /// purchases. On the host, expired preparations are pruned first.
    /// </summary>
    internal static bool TransactionPending
    {
        get
        {
            if (LocalClient.serverOwner) PruneHost();
            return disconnectedPurchase || Pending >= 0 && accepting ||
                Prepared.Count > 0 || Committed.Values.Any(purchase => !purchase.Claimed);
        }
    }
    /// <summary>
    /// Creative mode or infinite coins make every quote cost 0 and make Balance report a fixed
    /// large amount.
    /// </summary>
    internal static bool Free => ReforgedModes.Creative || WorldModifierState.Active.InfiniteCoins;

    /// <summary>
    /// Clears all client and host state, including the record of which chests were opened.
    /// </summary>
    internal static void Reset()
    {
        EndWait(); disconnectedPurchase = false;
        Opened.Clear();
        Received.Clear(); Quotes.Clear(); Prepared.Clear();
        Committed.Clear(); Aborted.Clear(); Paid.Clear(); RainbowPriceOverlay.Dismiss();
    }
    internal static bool LocalAlive => GameManager.instance && GameManager.state == GameManager.GameState.Playing &&
        LocalClient.instance && PlayerMovement.Instance && !PlayerMovement.Instance.dead &&
        PlayerStatus.Instance && !PlayerStatus.Instance.IsPlayerDead();

    /// <summary>
    /// Bumping the session counter makes any attempt captured before the change fail
    /// CheckAttemptOwner, which ends its wait.
    /// </summary>
    internal static void ClientSessionChanged()
    {
        clientSession++;
        CheckAttemptOwner();
        RainbowPriceOverlay.Dismiss();
    }

    /// <summary>
    /// Snapshots the client, session, player id, Steam id, host and inventory at the start of an
    /// attempt, and takes the UI input lock that EndWait releases.
    /// </summary>
    private static void CaptureAttempt()
    {
        attemptClient = LocalClient.instance; attemptInventory = InventoryUI.Instance;
        attemptSession = clientSession; attemptPlayer = attemptClient.myId;
        attemptSteam = SteamManager.Instance?.PlayerSteamId.Value ?? 0;
        attemptHost = attemptClient.serverHost.Value;
        attemptInput = PlayerInput.Instance;
        UiInputLock.Acquire(WaitInputOwner);
    }
    /// <summary>
    /// Succeeds when nothing is pending, or when every snapshot value still matches the live
    /// objects. Any difference ends the wait, so a reply for the old session can no longer spend
    /// coins or show choices.
    /// </summary>
    private static bool CheckAttemptOwner()
    {
        if (Pending < 0) return true;
        if (attemptClient == LocalClient.instance && attemptClient && attemptSession == clientSession &&
            attemptPlayer == attemptClient.myId && attemptSteam == (SteamManager.Instance?.PlayerSteamId.Value ?? 0) &&
            attemptHost == attemptClient.serverHost.Value && attemptInventory && attemptInventory == InventoryUI.Instance) return true;
        // An accepted attempt lost this way may already have paid, so it keeps TransactionPending
        // true until Reset.
        disconnectedPurchase |= accepting;
        EndWait();
        return false;
    }

    /// <summary>
    /// Host cleanup for a departing player. Prepared purchases become aborted, so a late retry with
    /// the same nonce is refused. Unclaimed committed purchases are marked claimed, so they stop
    /// holding TransactionPending.
    /// </summary>
    internal static void ForgetPlayer(int player)
    {
        foreach (var pair in Prepared.Where(pair => pair.Value.Player == player).ToArray())
        {
            Prepared.Remove(pair.Key);
            Aborted.Add(pair.Value.SteamId + ":" + pair.Key + ":" + pair.Value.Nonce);
            Plugin.Log.LogInfo($"Rainbow purchase chest={pair.Key} aborted: buyer {player} disconnected before payment.");
        }
        foreach (var pair in Committed.Where(pair => pair.Value.Player == player && !pair.Value.Claimed).ToArray())
        {
            pair.Value.Claimed = true;
            Plugin.Log.LogWarning($"Rainbow purchase chest={pair.Key} abandoned: buyer {player} disconnected before claiming.");
        }
    }
    /// <summary>
    /// Marks a committed purchase as settled without granting it, but only for the recorded buyer.
    /// </summary>
    internal static void AbandonReward(int chest, int player)
    {
        if (Committed.TryGetValue(chest, out var purchase) && purchase.Player == player) purchase.Claimed = true;
    }
    /// <summary>
    /// Aborts prepared purchases older than PreparedTimeout by unscaled time, so an unconfirmed
    /// preparation cannot block the chest forever.
    /// </summary>
    private static void PruneHost()
    {
        if (Prepared.Count == 0) return;
        float now = Time.unscaledTime;
        foreach (var pair in Prepared.Where(pair => now - pair.Value.PreparedAt > PreparedTimeout).ToArray())
        {
            Prepared.Remove(pair.Key);
            Aborted.Add(pair.Value.SteamId + ":" + pair.Key + ":" + pair.Value.Nonce);
            Plugin.Log.LogWarning($"Rainbow purchase chest={pair.Key} for player {pair.Value.Player} expired before payment confirmation.");
        }
    }

    /// <summary>
    /// Drives the client's retry loop each frame. A quote wait ends after 15 seconds or when the
    /// player dies. An accept wait never times out here; it resends every 3 seconds until a result
    /// or an owner change ends it.
    /// </summary>
    internal static void Tick()
    {
        if (LocalClient.serverOwner) PruneHost();
        if (Pending < 0) return;
        if (!CheckAttemptOwner()) return;
        if (!GameManager.instance) { disconnectedPurchase |= accepting; EndWait(); return; }
        if (!LocalAlive && !accepting) { EndWait(); return; }
        // A player who dies before paying switches to aborting. Once paid, the attempt keeps
        // confirming even while dead, because the coins are already gone.
        if (!LocalAlive && accepting && !Paid.Contains(Pending)) aborting = true;
        if (!accepting && Time.unscaledTime - pendingSince > 15) { EndWait(); return; }
        if (accepting && Time.unscaledTime >= nextRetry)
        {
            nextRetry = Time.unscaledTime + 3;
            // Picks the operation from local progress: abort (3) if aborting, confirm (2) if
            // already paid, otherwise accept (1) again. All of them use the wallet captured at
            // Accept.
            SendOperation(Pending, aborting ? 3 : Paid.Contains(Pending) ? 2 : 1, requestWallet);
        }
        if (accepting && Time.unscaledTime >= nextNotice)
        {
            nextNotice = Time.unscaledTime + 15;
            ReforgedRuntime.Instance?.Notify(LocalizationService.CurrentCode == "ko"
                ? "상자 구매 확인을 기다리는 중입니다. 중복 결제 없이 재요청합니다."
                : "Waiting for chest purchase confirmation; retrying without another payment.", 5);
        }
    }
    /// <summary>
    /// Returns the client to idle: clears the attempt flags, lifts the overlay input block,
    /// releases the wait input lock and drops the captured references.
    /// </summary>
    private static void EndWait()
    {
        if (Pending < 0) return;
        Pending = -1; accepting = aborting = paymentUncertain = false;
        UiOverlayInputBlocker.SetBlocked(925112, false);
        UiInputLock.Release(WaitInputOwner);
        attemptClient = null; attemptInventory = null; attemptInput = null;
    }
    /// <summary>
    /// Marks about one eligible chest in twenty as rainbow. Test, free, mythical and id-less chests
    /// are skipped. The result depends only on chest id and world seed, so every peer marks the
    /// same chests.
    /// </summary>
    internal static void Configure(LootContainerInteract chest)
    {
        if (chest == null || chest.GetId() <= 0 || chest.testPowerup ||
            chest.GetComponent<FreePowerupChestMarker>() || chest.GetComponent<FreeMythicalChestMarker>() ||
            MythicalArtifactService.IsMythicalChest(chest)) return;
        if (RainbowChestRules.Hash(chest.GetId(), GameManager.GetSeed()) % 20 != 0) return;
        if (chest.GetComponent<RainbowChestMarker>() == null) chest.gameObject.AddComponent<RainbowChestMarker>();
        // The normal price is zeroed, including the private basePrice set through reflection,
        // because the rainbow quote replaces it.
        chest.price = 0;
        AccessTools.Field(typeof(LootContainerInteract), "basePrice").SetValue(chest, 0);
    }
    /// <summary>
    /// Starts a quote wait (operation 0) for a chest. It is refused while another wait or overlay
    /// is up, or while checkpoint safety blocks mutations.
    /// </summary>
    internal static void Request(LootContainerInteract chest)
    {
        if (SaveCheckpointSafety.MutationsBlocked) return;
        if (!LocalAlive || chest == null || Pending >= 0 || RainbowPriceOverlay.Visible || ArtifactChoiceOverlay.Visible ||
            InventoryUI.Instance == null) return;
        // A new nonce for each attempt lets Apply drop replies meant for earlier attempts on the
        // same chest.
        Pending = chest.GetId(); pendingSince = Time.unscaledTime; accepting = false; activeNonce = ++nextNonce;
        CaptureAttempt();
        if (PlayerInput.Instance) PlayerInput.Instance.active = false;
        UiOverlayInputBlocker.SetBlocked(925112, true);
        Send(Pending, false);
    }
    /// <summary>
    /// Starts the accept phase for a chest the price overlay showed. requestWallet is captured once
    /// so every retry reports the same wallet.
    /// </summary>
    internal static void Accept(int id)
    {
        if (SaveCheckpointSafety.MutationsBlocked) return;
        if (!LocalAlive || Pending >= 0 || ArtifactChoiceOverlay.Visible || InventoryUI.Instance == null) return;
        Pending = id; pendingSince = Time.unscaledTime; accepting = true; requestWallet = Balance();
        aborting = false;
        activeNonce = ++nextNonce; nextRetry = Time.unscaledTime + 3; nextNotice = Time.unscaledTime + 15;
        CaptureAttempt();
        if (PlayerInput.Instance) PlayerInput.Instance.active = false;
        UiOverlayInputBlocker.SetBlocked(925112, true);
        Send(id, true);
    }
    /// <summary>
    /// Quote requests report the live balance; accepts report the wallet frozen at Accept.
    /// </summary>
    private static void Send(int id, bool accept) => SendOperation(id, accept ? 1 : 0, accept ? requestWallet : Balance());

    /// <summary>
    /// On the host the operation goes straight to Open; on a client it is written as id, wallet,
    /// operation and nonce in a RequestPacket. Send failures are only logged, because Tick will
    /// retry.
    /// </summary>
    private static void SendOperation(int id, int operation, int wallet)
    {
        if (!CheckAttemptOwner()) return;
        try
        {
        if (LocalClient.serverOwner)
            Open(LocalClient.instance.myId, id, wallet, operation, activeNonce);
        else
        {
            using Packet packet = new(RequestPacket); packet.Write(id); packet.Write(wallet);
            packet.Write(operation); packet.Write(activeNonce);
            AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) }).Invoke(null, new object[] { packet });
        }
        }
        catch (Exception exception) { Plugin.Log.LogWarning("Rainbow operation deferred: " + exception.Message); }
    }

    /// <summary>
    /// Host entry for a client packet; the read order matches the write order in SendOperation.
    /// </summary>
    internal static void ReceiveRequest(int player, Packet packet)
    {
        try { Open(player, packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadLong()); }
        catch (Exception exception) { Plugin.Log.LogWarning("Rainbow request rejected: " + exception.Message); }
    }

    /// <summary>
    /// Host handler for all four operations. It looks at state in a fixed order: the aborted keys,
    /// then the committed record, then the prepared record, then a fresh quote or accept. That
    /// order makes retries idempotent. Apart from a missing player object, which gets no reply,
    /// every rejection replies with cost -1 and no choices.
    /// </summary>
    private static void Open(int player, int id, int wallet, int operation, long nonce)
    {
        if (!LocalClient.serverOwner || operation is < 0 or > 3 || nonce <= 0) return;
        // A client slot without a player object yields Steam id 0.
        ulong steamId = Server.clients != null && Server.clients.TryGetValue(player, out var client) && client?.player != null
            ? client.player.steamId.Value : 0;
        Player owner = Server.clients != null && Server.clients.TryGetValue(player, out var ownerClient) ? ownerClient?.player : null;
        if (owner == null) return;
        string key = steamId + ":" + id + ":" + nonce;
        if (Aborted.Contains(key)) { Reply(player, id, -1, 0, Array.Empty<int>(), nonce); return; }
        // A committed chest only re-sends its committed result, and only to the same buyer and
        // nonce while the reward is not yet being granted. This covers a lost commit reply.
        if (Committed.TryGetValue(id, out var committed))
        {
            if (committed.Player == player && committed.Owner == owner && committed.SteamId == steamId &&
                committed.Nonce == nonce && operation != 0 && !committed.Claimed && !committed.Granting)
            {
                ArtifactChoiceService.EnsureRainbowOffer(id, player, committed.Choices);
                Reply(player, id, committed.Cost, committed.Wallet, committed.Choices, nonce, true);
            }
            else Reply(player, id, -1, 0, Array.Empty<int>(), nonce);
            return;
        }
        if (Prepared.TryGetValue(id, out var purchase))
        {
            // A chest prepared for someone else, or under another nonce, is refused. For the
            // buyer, operation 0 repeats the price, 3 aborts, 2 commits, and 1 resends the same
            // choices.
            if (purchase.Player != player || purchase.Owner != owner || purchase.SteamId != steamId || purchase.Nonce != nonce)
                Reply(player, id, -1, 0, Array.Empty<int>(), nonce);
            else if (operation == 0) Reply(player, id, purchase.Cost, purchase.Wallet, Array.Empty<int>(), nonce);
            else if (operation == 3) { Prepared.Remove(id); Aborted.Add(key); Reply(player, id, -1, 0, Array.Empty<int>(), nonce); }
            else if (operation == 2)
            {
                // Commit: the purchase moves to Committed, the chest is opened on the host and all
                // peers are told about the pickup, and the buyer's "Chests" stat goes up by one
                // from 0 if it was absent.
                Prepared.Remove(id); Committed[id] = purchase; Opened.Add(id);
                ArtifactChoiceService.RegisterRainbowOffer(id, player, purchase.Choices);
                if (ResourceManager.Instance?.list != null && ResourceManager.Instance.list.TryGetValue(id, out var resource) && resource)
                    resource.GetComponentInChildren<LootContainerInteract>()?.AllExecute();
                ServerSend.PickupInteract(player, id);
                if (Server.clients.TryGetValue(player, out var buyer) && buyer?.player?.stats != null)
                {
                    buyer.player.stats.TryGetValue("Chests", out int chestCount);
                    buyer.player.stats["Chests"] = chestCount + 1;
                }
                Reply(player, id, purchase.Cost, purchase.Wallet, purchase.Choices, nonce, true);
            }
            else Reply(player, id, purchase.Cost, purchase.Wallet, purchase.Choices, nonce);
            return;
        }
        // With no prepared record, a paid or abort operation has nothing to act on. An abort still
        // records its key, so a delayed accept with that nonce is refused later.
        if (operation >= 2)
        {
            if (operation == 3) Aborted.Add(key);
            Reply(player, id, -1, 0, Array.Empty<int>(), nonce);
            return;
        }
        bool generate = operation == 1;
        // A new quote or accept needs a non-negative wallet, a chest never opened, a valid player
        // and a live rainbow chest within 12 units during play.
        if (!LocalClient.serverOwner || wallet < 0 || Opened.Contains(id) ||
            !InteractionGuard.TryPlayer(player, out var actor) ||
            ResourceManager.Instance?.list == null || !ResourceManager.Instance.list.TryGetValue(id, out var gameObject) || !gameObject)
        {
            Reply(player, id, -1, 0, Array.Empty<int>(), nonce);
            return;
        }
        var chest = gameObject.GetComponentInChildren<LootContainerInteract>();
        if (!chest || !chest.GetComponent<RainbowChestMarker>() || GameManager.state != GameManager.GameState.Playing ||
            !InteractionGuard.InRange(actor, chest.transform.position, 12))
        {
            Reply(player, id, -1, 0, Array.Empty<int>(), nonce);
            return;
        }
        // Packs player and chest into one key; for example player 2, chest 7 gives
        // 0x0000000200000007.
        long quoteKey = ((long)player << 32) | (uint)id;
        if (Quotes.TryGetValue(quoteKey, out var cached) && (cached.Owner != owner || cached.SteamId != steamId)) Quotes.Remove(quoteKey);
        if (!Quotes.TryGetValue(quoteKey, out var quote))
        {
            // An accept must follow a quote, so an accept with no cached quote is refused and no
            // price is rolled for it.
            if (generate) { Reply(player, id, -1, 0, Array.Empty<int>(), nonce); return; }
            // The roll gets 32 random bits: Next() supplies 31 bits, shifted left, and Next(2)
            // fills the lowest bit.
            quote = new Quote
            {
                Owner = owner, SteamId = steamId, Wallet = wallet,
                Cost = Free ? 0 : RainbowChestRules.RollCost(wallet, (uint)((Random.Next() << 1) | Random.Next(2)))
            };
            Quotes[quoteKey] = quote;
        }
        if (!generate) { Reply(player, id, quote.Cost, quote.Wallet, Array.Empty<int>(), nonce); return; }
        // The accept is checked against the wallet reported now, while choice weights use the
        // wallet from quote time.
        int selectedCost = Free ? 0 : quote.Cost;
        if (wallet < selectedCost) { Reply(player, id, -1, 0, Array.Empty<int>(), nonce); return; }
        var choices = GenerateChoices(id, quote.Wallet, player, selectedCost);
        if (choices.Length != 5) { Reply(player, id, -1, 0, Array.Empty<int>(), nonce); return; }
        // The prepared record stores the accept-time wallet and a timestamp for PruneHost. The
        // reply carries choices but is not marked committed.
        Prepared[id] = new Purchase { Player = player, Owner = owner, SteamId = steamId,
            Nonce = nonce, Cost = selectedCost, Wallet = wallet, Choices = choices, PreparedAt = Time.unscaledTime }; Reply(player, id, selectedCost, wallet, choices, nonce);
    }
    /// <summary>
    /// The host's own player is answered by calling Apply directly. Others receive id, cost,
    /// wallet, a signed count, the choices and the nonce.
    /// </summary>
    private static void Reply(int player, int id, int cost, int wallet, int[] choices, long nonce, bool committed = false)
    {
        if (player == LocalClient.instance?.myId) { Apply(id, cost, wallet, choices, nonce, committed); return; }
        using Packet packet = new(ResultPacket); packet.Write(id); packet.Write(cost); packet.Write(wallet);
        // A negative count flags a committed result without adding another field.
        packet.Write(committed ? -choices.Length : choices.Length);
        foreach (int choice in choices) packet.Write(choice);
        packet.Write(nonce);
        AccessTools.Method(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) }).Invoke(null, new object[] { player, packet });
    }
    /// <summary>
    /// Client entry for a host reply. Only counts of 0, 5 or -5 are accepted; anything else is
    /// dropped without reading the nonce.
    /// </summary>
    internal static void ReceiveResult(Packet packet)
    {
        try { int id = packet.ReadInt(), cost = packet.ReadInt(), wallet = packet.ReadInt(), count = packet.ReadInt();
            bool committed = count == -5; if (committed) count = 5;
            if (count is 0 or 5) { var choices = new int[count]; for (int i = 0; i < count; i++) choices[i] = packet.ReadInt();
                Apply(id, cost, wallet, choices, packet.ReadLong(), committed); } }
        catch (Exception exception) { Plugin.Log.LogWarning("Rainbow result rejected: " + exception.Message); }
    }
    /// <summary>
    /// Client handler. It drops replies from another session or attempt, or for chests already
    /// shown. A rejection ends the wait. An uncommitted reply with choices triggers payment and
    /// then a confirm. A committed reply with local payment opens the choice overlay.
    /// </summary>
    private static void Apply(int id, int cost, int wallet, int[] choices, long nonce, bool committed = false)
    {
        if (!CheckAttemptOwner()) return;
        if (Received.Contains(id)) return;
        if (Pending != id || nonce != activeNonce) return;
        // A cost of -1 is the host's rejection sentinel.
        if (cost < 0) { if (Pending == id) EndWait(); return; }
        if (choices.Length == 0)
        {
            // A price-only reply during the accept phase is stale, so it must not reopen the price
            // overlay.
            if (accepting) return;
            EndWait();
            if (LocalAlive && cost <= wallet) RainbowPriceOverlay.Show(id, cost, wallet);
            return;
        }
        // Every choice, after undoing ~ on mythical entries, must be a known powerup; otherwise
        // the wait ends without paying.
        if (cost > wallet || choices.Length != 5 || ItemManager.Instance?.allPowerups == null ||
            choices.Any(value => !ItemManager.Instance.allPowerups.ContainsKey(value < 0 ? ~value : value))) { EndWait(); return; }
        if (!committed)
        {
            if (aborting) { SendOperation(id, 3, requestWallet); return; }
            if (!Paid.Contains(id))
            {
                // After an exception during Spend, the outcome is unknown, so the client neither
                // pays again nor confirms.
                if (paymentUncertain) return; if (!LocalAlive) { aborting = true; SendOperation(id, 3, requestWallet); return; }
                try { if (!Spend(cost)) { aborting = true; SendOperation(id, 3, requestWallet); return; }
                    Paid.Add(id); }
                catch (Exception exception) { paymentUncertain = true;
                    Plugin.Log.LogWarning("Rainbow payment outcome unresolved; checkpoint remains deferred: " + exception.Message);
                    return; }
            }
            SendOperation(id, 2, requestWallet);
            return;
        }
        // A committed result only shows choices if this client paid for the chest.
        if (!Paid.Contains(id)) return;
        EndWait(); Received.Add(id);
        ArtifactChoiceOverlay.ShowRainbow(id, choices, cost, wallet);
    }
    /// <summary>
    /// Host gate before handing out a chest reward. Chests without a committed rainbow purchase
    /// pass. A rainbow chest passes once, for its recorded buyer, and then sets Granting so that a
    /// second grant and further commit re-sends are refused.
    /// </summary>
    internal static bool BeginRewardGrant(int chest, int player)
    {
        if (!Committed.TryGetValue(chest, out var purchase)) return true;
        Player owner = Server.clients != null && Server.clients.TryGetValue(player, out var client) ? client?.player : null;
        if (purchase.Player != player || purchase.Owner != owner || owner == null ||
            purchase.SteamId != owner.steamId.Value || purchase.Claimed || purchase.Granting) return false;
        purchase.Granting = true; return true;
    }
    internal static void RewardGranted(int chest, int player)
    {
        if (Committed.TryGetValue(chest, out var purchase) && purchase.Player == player) purchase.Claimed = true;
    }
    /// <summary>
    /// Reports the inventory's money counter. When that counter is negative, it counts coin items
    /// in the cells instead.
    /// </summary>
    internal static int Balance()
    {
        if (Free) return 999999;
        if (InventoryUI.Instance == null) return 0;
        int money = InventoryUI.Instance.GetMoney();
        return money < 0 ? PhysicalBalance() : money;
    }
    /// <summary>
    /// Adds up the amounts of every item named "Coin", treating negative stacks as 0 and capping
    /// the total at int.MaxValue.
    /// </summary>
    private static int PhysicalBalance()
    {
        if (InventoryUI.Instance == null) return 0;
        long total = 0;
        if (InventoryUI.Instance.cells == null) return 0;
        foreach (var cell in InventoryUI.Instance.cells)
            if (cell?.currentItem != null && cell.currentItem.name == "Coin") total += Math.Max(0, cell.currentItem.amount);
        return (int)Math.Min(int.MaxValue, total);
    }

    /// <summary>
    /// Zero cost, or any non-negative cost while Free, succeeds without touching coins. Negative
    /// amounts or a short balance fail.
    /// </summary>
    internal static bool Spend(int amount)
    {
        if (amount == 0 || Free && amount >= 0) return true;
        InventoryUI inventory = InventoryUI.Instance;
        if (amount < 0 || inventory == null || Balance() < amount) return false;
        // When the money counter differs from the coin count, the counter is charged; otherwise
        // coins are taken from cells.
        if (inventory.GetMoney() != PhysicalBalance()) { inventory.UseMoney(amount); return true; }
        var cells = inventory.cells;
        int remaining = amount;
        foreach (var cell in cells)
        {
            if (remaining == 0) break;
            if (cell?.currentItem == null || cell.currentItem.name != "Coin") continue;
            int spent = Math.Min(remaining, Math.Max(0, cell.currentItem.amount));
            remaining -= spent;
            cell.currentItem.amount -= spent;
            // Stacks emptied by the charge are removed. A failed cell refresh is only logged,
            // because the coins were already deducted.
            if (cell.currentItem.amount == 0) cell.currentItem = null;
            try { cell.UpdateCell(); }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Rainbow coin cell refresh deferred: " + exception.Message);
            }
        }
        return remaining == 0;
    }

    /// <summary>
    /// Builds five distinct choices for a chest, or an empty array when the rules cannot be met.
    /// Guaranteed tiers are filled first, the order is then shuffled, and ApplyMatch may turn some
    /// slots into copies of one card.
    /// </summary>
    internal static int[] GenerateChoices(int id, int wallet, int player, int cost)
    {
        var all = ItemManager.Instance?.allPowerups;
        if (all == null || cost < 0) return Array.Empty<int>();
        RainbowChestRules.Weights(wallet, cost, out float white, out float blue, out float gold);
        // Seeding from chest id and world seed gives the same roll for the same chest, cost,
        // wallet and player caps.
        var random = new System.Random((int)RainbowChestRules.Hash(id, GameManager.GetSeed()));
        // From a cost of 1000 up, white powerups (tier 0) are left out of every pool.
        int minimum = cost >= 1000 ? 1 : 0;
        int[] ordinary = all.Where(pair => pair.Key >= 0 && pair.Value && pair.Value.tier >= (Powerup.PowerTier)minimum && pair.Value.tier <= Powerup.PowerTier.Orange && !ArtifactChoiceService.IsAtCap(pair.Key, player)).Select(pair => pair.Key).OrderBy(value => value).ToArray();
        int[] mythical = MythicalArtifactService.GetMythicalChoiceIds().Where(value => value >= 0 && all.TryGetValue(value, out var item) && item && !ArtifactChoiceService.IsAtCap(value, player, true)).Distinct().OrderBy(value => value).ToArray();
        // Refuses early when the eligible pools cannot supply five distinct cards or the rare,
        // high and mythical counts RainbowChestRules asks for.
        if (ordinary.Concat(mythical).Distinct().Count() < 5 ||
            ordinary.Where(value => all[value].tier >= Powerup.PowerTier.Blue).Concat(mythical).Distinct().Count() < RainbowChestRules.GuaranteedRare(cost) ||
            ordinary.Where(value => all[value].tier == Powerup.PowerTier.Orange).Concat(mythical).Distinct().Count() < RainbowChestRules.GuaranteedHigh(cost) ||
            mythical.Length < RainbowChestRules.GuaranteedMythical(cost)) return Array.Empty<int>();
        var used = new HashSet<int>(); var choices = new List<int>(5);
        // redWeight gives the mythical pool a share of exactly elite when the other three weights
        // add up to 100; for example, elite 0.2 gives 25 out of 125.
        float elite = RainbowChestRules.MythicalChance(wallet, cost); float redWeight = 100 * elite / (1 - elite);
        // Draws one unused card. The four pools (white, blue, orange, mythical) are weighted, and
        // empty pools get weight 0. floor drops lower ordinary tiers, and redOnly leaves only the
        // mythical pool.
        bool Add(int floor, bool redOnly = false)
        {
            int[][] pools = { ordinary.Where(value => !redOnly && !used.Contains(value) && all[value].tier >= (Powerup.PowerTier)floor && all[value].tier == Powerup.PowerTier.White).ToArray(), ordinary.Where(value => !redOnly && !used.Contains(value) && all[value].tier >= (Powerup.PowerTier)floor && all[value].tier == Powerup.PowerTier.Blue).ToArray(), ordinary.Where(value => !redOnly && !used.Contains(value) && all[value].tier >= (Powerup.PowerTier)floor && all[value].tier == Powerup.PowerTier.Orange).ToArray(), mythical.Where(value => !used.Contains(value)).ToArray() };
            float[] baseWeights = { white, blue, gold, redWeight };
            double total = 0;
            for (int index = 0; index < pools.Length; index++)
            {
                if (pools[index].Length == 0) baseWeights[index] = 0;
                total += baseWeights[index];
            }
            if (total <= 0) return false;
            double roll = random.NextDouble() * total;
            for (int category = 0; category < pools.Length; category++)
            {
                roll -= baseWeights[category];
                // The category whose weight takes the roll below zero wins; for weights 50, 30,
                // 20, 0 and a roll of 60, blue is picked.
                if (roll >= 0 || pools[category].Length == 0) continue;
                int selected = pools[category][random.Next(pools[category].Length)];
                used.Add(selected); choices.Add(category == 3 ? ~selected : selected); return true;
            }
            return false;
        }
        // Mythical picks come first, and they also count toward the high and rare quotas that are
        // filled after them.
        for (int i = 0; i < RainbowChestRules.GuaranteedMythical(cost); i++) if (!Add(minimum, true)) return Array.Empty<int>();
        while (choices.Count < RainbowChestRules.GuaranteedHigh(cost)) if (!Add(2)) return Array.Empty<int>();
        while (choices.Count < RainbowChestRules.GuaranteedRare(cost)) if (!Add(1)) return Array.Empty<int>();
        while (choices.Count < 5) if (!Add(minimum)) return Array.Empty<int>();
        // A Fisher–Yates shuffle, so guaranteed cards do not always sit in the first slots.
        for (int index = choices.Count - 1; index > 0; index--)
        {
            int other = random.Next(index + 1), value = choices[index]; choices[index] = choices[other]; choices[other] = value;
        }
        var result = choices.ToArray(); ApplyMatch(result, cost, player, random); return result;
    }

    /// <summary>
    /// Checks that five known choices meet the quotas for the cost. A mythical entry counts as tier
    /// 3, and from a cost of 1000 up every card must be blue or better.
    /// </summary>
    internal static bool HasQuality(int[] choices, int cost)
    {
        var all = ItemManager.Instance?.allPowerups;
        if (cost < 0 || choices == null || choices.Length != 5 || all == null ||
            choices.Any(token => !all.TryGetValue(token < 0 ? ~token : token, out var item) || !item)) return false;
        if (cost >= 1000 && !choices.All(token => (token < 0 ? 3 : (int)all[token].tier) >= (int)Powerup.PowerTier.Blue)) return false;
        return choices.Count(token => (token < 0 ? 3 : (int)all[token].tier) >= (int)Powerup.PowerTier.Blue) >= RainbowChestRules.GuaranteedRare(cost) &&
            choices.Count(token => (token < 0 ? 3 : (int)all[token].tier) >= (int)Powerup.PowerTier.Orange) >= RainbowChestRules.GuaranteedHigh(cost) &&
            choices.Count(token => token < 0) >= RainbowChestRules.GuaranteedMythical(cost);
    }

    /// <summary>
    /// Sometimes replaces a number of slots, given by MatchSize, with copies of one card. A layout
    /// is kept only if it still passes HasQuality, and a final rarity roll can still cancel the
    /// swap.
    /// </summary>
    private static void ApplyMatch(int[] choices, int cost, int player, System.Random random)
    {
        int size = RainbowChestRules.MatchSize(random.NextDouble());
        if (size < 2) return;
        var candidates = new List<int[]>();
        foreach (int token in choices)
        {
            // Only cards with stock for every reward slot may start a match.
            if (ArtifactChoiceService.RemainingStacks(token < 0 ? ~token : token, player, token < 0) < RainbowChestRules.MatchReward(size)) continue;
            // Walks the 5-bit masks with exactly size bits set that include the token's own slot;
            // for size 3 with the token in slot 0, 00111 is one of them.
            for (int mask = 1; mask < 32; mask++)
            {
                int count = 0; for (int bit = 0; bit < 5; bit++) if ((mask & (1 << bit)) != 0) count++;
                if (count != size) continue;
                // Choices are distinct at this point, so IndexOf finds the token's own slot.
                int index = System.Array.IndexOf(choices, token); if ((mask & (1 << index)) == 0) continue;
                int[] candidate = (int[])choices.Clone();
                for (int bit = 0; bit < 5; bit++) if ((mask & (1 << bit)) != 0) candidate[bit] = token;
                if (HasQuality(candidate, cost)) candidates.Add(candidate);
            }
        }
        if (candidates.Count == 0) return; int[] matched = candidates[random.Next(candidates.Count)];
        // The matched card is the one appearing exactly size times in the chosen layout.
        int match = matched.GroupBy(token => token).First(group => group.Count() == size).Key;
        var rarity = ItemManager.Instance.allPowerups[match < 0 ? ~match : match].tier;
        if (random.NextDouble() >= RainbowChestRules.MatchRarityFactor(match, rarity)) return;
        System.Array.Copy(matched, choices, 5);
    }
}
