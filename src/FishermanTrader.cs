/*
 * Places a villager-type mob on a lake or sea shore as a fisherman trader on the host,
 * rebroadcasts its id and position to remote players, and rebuilds that mob on every side into a
 * trader with fixed fish trades. A trade click in the trade UI is caught by a Harmony prefix and
 * becomes a request with a serial and an offer code. The host checks it through a per-player gate
 * and sends back a status, and the requesting side then swaps coins and items in Complete. Static
 * fields hold the mob id, trade lists and the single pending request, which the component and the
 * patches share. ResetWorld clears them whenever the world object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal sealed class FishermanTrader : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static methods reach the live trader and world through it.
        /// </summary>
        private static FishermanTrader instance;
        private static Vector3 position;
        private World world;
        private bool spawned;
        private float nextCheck;
        private Map.MapMarker marker;
        private TraderInteract trader;
        /// <summary>
        /// -1 means no fisherman is known yet; IsFisherman and Configure both depend on this.
        /// </summary>
        private static int mobId = -1;
        /// <summary>
        /// Buy and Sell list positions become offer codes: buy entries 0 and 1, sell entries 2 and
        /// 3.
        /// </summary>
        private static readonly List<WoodmanTrades.Trade> Buy = new List<WoodmanTrades.Trade>();
        private static readonly List<WoodmanTrades.Trade> Sell = new List<WoodmanTrades.Trade>();
        private static int tradeSerial;
        /// <summary>
        /// One gate per player id, created on first request and cleared on world reset.
        /// </summary>
        private static readonly Dictionary<int, FishingTradeRules.TradeGate> trades = new Dictionary<int, FishingTradeRules.TradeGate>();
        /// <summary>
        /// Only one request is in flight at a time; pendingSince lets DrainPending expire it.
        /// </summary>
        private static int pendingSerial;
        private static int pendingOffer = -1;
        private static float pendingSince;
        internal static bool TransactionPending { get { return pendingOffer >= 0 && pendingSerial > 0; } }

        internal static void Initialize(GameObject root)
        {
            // The drain is registered with checkpoint safety and is also run every frame from
            // Update.
            SaveCheckpointSafety.RegisterDrain(DrainPending);
            if (root != null && root.GetComponent<FishermanTrader>() == null) root.AddComponent<FishermanTrader>();
        }

        internal static void DrainPending()
        {
            // A request with no reply for over 8 unscaled seconds is dropped, because RequestTrade
            // refuses new trades while one is pending.
            if (pendingOffer >= 0 && Time.unscaledTime - pendingSince > 8f)
            {
                pendingOffer = -1; pendingSerial = 0;
            }
        }
        private void Awake() { instance = this; }

        private void ResetWorld()
        {
            if (marker != null && Map.Instance != null) Map.Instance.RemoveMarker(marker);
            marker = null; trader = null; mobId = -1; spawned = false; nextCheck = 0f;
            Buy.Clear(); Sell.Clear(); trades.Clear(); pendingOffer = -1; pendingSerial = 0;
        }

        private void OnDestroy()
        {
            ResetWorld();
            if (instance == this) instance = null;
        }

        private void Update()
        {
            // A changed World reference means a new world, so the old mob id, marker, trades and
            // pending request are discarded.
            if (world != World.Instance) { world = World.Instance; ResetWorld(); }
            DrainPending();
            // Work runs at most every 2 seconds, and only once every manager and the rod item
            // exist.
            if (GameManager.state != GameManager.GameState.Playing || world == null || FishingSystem.Rod == null || MobManager.Instance == null || ResourceManager.Instance == null || TradesManager.Instance == null || Time.time < nextCheck) return;
            nextCheck = Time.time + 2f;
            // Only the host places the mob; clients learn its id through Receive.
            if (LocalClient.serverOwner && !spawned) Spawn();
            Configure();
            // Repeated every check so players who join later still receive the id and position
            // under message code 2.
            if (LocalClient.serverOwner && mobId >= 0 && GameManager.players != null)
                foreach (var player in GameManager.players.Values)
                    if (player != null && !player.disconnected && player.id != LocalClient.instance.myId) FishingSystem.Send(player.id, packet => { packet.Write(2); packet.Write(mobId); packet.Write(position); });
        }

        private void Spawn()
        {
            MobType type = MobSpawner.Instance?.allMobs?.FirstOrDefault(CaveNetwork.IsVillagerType);
            if (type == null || world.water == null) return;
            // Seeding from the world seed gives the same sequence of candidate spots for the same
            // world.
            System.Random random = new System.Random(GameManager.GetSeed() ^ 29023);
            for (int attempt = 0; attempt < 1200; attempt++)
            {
                // Candidates are spread over a square from -600 to 600 on x and z.
                Vector3 guess = new Vector3((float)(random.NextDouble() * 1200 - 600), 0f, (float)(random.NextDouble() * 1200 - 600));
                RaycastHit hit;
                // Rejects spots lower than 0.6 or higher than 7 units above the water level, and
                // slopes whose normal y is below 0.85.
                if (!FishingSystem.Ground(guess, out hit) || hit.point.y < world.water.position.y + .6f || hit.point.y > world.water.position.y + 7f || hit.normal.y < .85f) continue;
                bool bank = false;
                for (int i = 0; i < 8; i++)
                {
                    // Probes eight directions 45 degrees apart, 14 units out at water height; for
                    // example i = 2 gives an offset of (0, 0, 14).
                    Vector3 wet = hit.point + new Vector3(Mathf.Cos(i * Mathf.PI / 4f), 0f, Mathf.Sin(i * Mathf.PI / 4f)) * 14f;
                    wet.y = world.water.position.y;
                    if (FishingSystem.Water(wet, .7f)) { bank = true; break; }
                }
                UnityEngine.AI.NavMeshHit sample;
                // The spot must be within 4 units of the nav mesh, with under 2 units of height
                // difference.
                if (bank && UnityEngine.AI.NavMesh.SamplePosition(hit.point, out sample, 4f, -1) && Mathf.Abs(sample.position.y - hit.point.y) <= 2f)
                {
                    position = sample.position;
                    // An existing villager within 2 units is reused, so a second mob is not
                    // spawned there.
                    Mob existing = MobManager.Instance.mobs.Values.FirstOrDefault(m => m != null && CaveNetwork.IsVillagerType(m.mobType) && Vector3.Distance(m.transform.position, position) < 2f);
                    mobId = existing != null ? existing.id : MobManager.Instance.GetNextId();
                    if (GameManager.players != null)
                        foreach (var player in GameManager.players.Values)
                            if (player != null && !player.disconnected && player.id != LocalClient.instance.myId) FishingSystem.Send(player.id, packet => { packet.Write(2); packet.Write(mobId); packet.Write(position); });
                    if (existing == null) MobSpawner.Instance.ServerSpawnNewMob(mobId, type.id, position, 1f, 1f, Mob.BossType.None);
                    // If all 1200 attempts fail, spawned stays false and the search runs again on
                    // the next check.
                    spawned = true;
                    return;
                }
            }
        }

        internal static bool IsFisherman(Mob mob) { return mob != null && mob.id == mobId && mobId >= 0; }

        internal static void Receive(Packet packet)
        {
            int id = packet.ReadInt(); Vector3 place = packet.ReadVector3();
            // The host ignores this message, and a malformed position is dropped.
            if (instance == null || LocalClient.serverOwner || id < 0 || !PacketSanitizer.ValidVector(place)) return;
            if (instance.world != World.Instance) { instance.ResetWorld(); instance.world = World.Instance; }
            mobId = id; position = place; instance.Configure();
        }

        private void Configure()
        {
            Mob mob;
            // Returns quietly until the mob and needed items exist, so later Update checks retry.
            if (mobId < 0 || MobManager.Instance?.mobs == null || !MobManager.Instance.mobs.TryGetValue(mobId, out mob) || mob == null || ResourceManager.Instance == null || TradesManager.Instance == null || FishingSystem.CookedFish == null) return;
            if (trader == null)
            {
                GameObject button = mob.GetComponent<hahahayes>()?.interact;
                // The mob's interact object must have a collider before it can become a trader.
                if (button == null || button.GetComponent<Collider>() == null) return;
                TraderInteract existing = mob.GetComponentInChildren<TraderInteract>(true); GameObject host = existing != null ? existing.gameObject : button;
                int requested = 1700000 + mob.id; GameObject occupant;
                // Every side uses the same id, 1700000 plus the mob id; if another object already
                // holds it, setup waits.
                if (ResourceManager.Instance.list.TryGetValue(requested, out occupant) && occupant != host) return;
                trader = existing != null ? existing : button.AddComponent<TraderInteract>();
                WoodmanBehaviour old = mob.GetComponent<WoodmanBehaviour>();
                if (old != null) { old.enabled = false; UnityEngine.Object.Destroy(old); }
                // The mob's own behaviour and server scripts are removed and its agent is stopped,
                // so it stays on the shore.
                foreach (MobServer server in mob.GetComponents<MobServer>()) { server.enabled = false; UnityEngine.Object.Destroy(server); }
                if (mob.agent != null && mob.agent.isOnNavMesh) mob.agent.isStopped = true;
                mob.ready = false;
                int generated = trader.GetId(); GameObject generatedOccupant;
                // The id from GetId is unregistered only if it maps to this trader, then the
                // shared id replaces it.
                if (ResourceManager.Instance.list.TryGetValue(generated, out generatedOccupant) && generatedOccupant == trader.gameObject) ResourceManager.Instance.list.Remove(generated);
                trader.SetId(requested); ResourceManager.Instance.AddObject(requested, trader.gameObject);
                trader.SetType(WoodmanBehaviour.WoodmanType.Fisher, new ConsistentRandom(GameManager.GetSeed() ^ requested));
                Buy.Clear(); Sell.Clear();
                // Buy prices are 25 coins for the rod and 8 for cooked fish; sell prices are 3 for
                // raw fish and 5 for cooked.
                Buy.Add(new WoodmanTrades.Trade { item = FishingSystem.Rod, amount = 1, price = 25 });
                Buy.Add(new WoodmanTrades.Trade { item = FishingSystem.CookedFish, amount = 1, price = 8 });
                Sell.Add(new WoodmanTrades.Trade { item = FishingSystem.RawFish, amount = 1, price = 3 });
                Sell.Add(new WoodmanTrades.Trade { item = FishingSystem.CookedFish, amount = 1, price = 5 });
                // The private lists are set to these same static instances, so RequestTrade's
                // IndexOf finds the clicked trade.
                AccessTools.Field(typeof(TraderInteract), "buy").SetValue(trader, Buy);
                AccessTools.Field(typeof(TraderInteract), "sell").SetValue(trader, Sell);
                mob.gameObject.name = "Fisherman";
                GameObject rodVisual = FishingModels.Visual("Fisherman's Rod", FishingSystem.Rod.mesh, FishingSystem.Rod.material, mob.transform);
                rodVisual.transform.localPosition = new Vector3(.65f, 0f, 0f);
            }
            if (marker == null && Map.Instance != null) marker = Map.Instance.AddMarker(mob.transform, Map.MarkerType.Trader, null, Color.cyan, "Fisherman", .8f);
        }
        internal static bool Owns(TraderInteract value) { return instance != null && instance.trader == value; }

        internal static bool RequestTrade(WoodmanTrades.Trade trade, bool buy)
        {
            // False lets other traders' trades run normally. True stops the original BuySell, even
            // when the request is refused.
            int offer = (buy ? Buy : Sell).IndexOf(trade); if (offer < 0) return false;
            if (SaveCheckpointSafety.MutationsBlocked) return true;
            if (pendingOffer >= 0 || LocalClient.instance == null || InventoryUI.Instance == null) return true;
            // For example, selling cooked fish has sell index 1, giving offer code 3.
            pendingOffer = offer + (buy ? 0 : 2); pendingSince = Time.unscaledTime;
            if (tradeSerial == int.MaxValue) { pendingOffer = -1; return true; }
            pendingSerial = tradeSerial = tradeSerial + 1;
            // The host authorizes itself directly. A client sends message 4 with serial, offer and
            // two zeros, and clears the pending state if sending throws.
            if (LocalClient.serverOwner) Authorize(LocalClient.instance.myId, pendingSerial, pendingOffer);
            else using (Packet packet = new Packet(FishingSystem.RequestPacket)) { packet.Write(4); packet.Write(pendingSerial); packet.Write(pendingOffer); packet.Write(0); packet.Write(0); try { AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) }).Invoke(null, new object[] { packet }); } catch { pendingOffer = -1; pendingSerial = 0; throw; } }
            return true;
        }

        internal static void Authorize(int player, int serial, int offer)
        {
            if (!LocalClient.serverOwner || Server.clients == null || !Server.clients.TryGetValue(player, out Client client) || client?.player == null) return;
            // The trade counts as present only while playing, with the player alive, connected and
            // within 7 units of the trader, and the fisherman's hp above 0.
            bool present = GameManager.state == GameManager.GameState.Playing && instance?.trader != null && !client.player.dead && InteractionGuard.TryPlayer(player, out PlayerManager controlled) && !controlled.disconnected && Vector3.Distance(controlled.transform.position, instance.trader.transform.position) <= 7f && MobManager.Instance?.mobs != null && MobManager.Instance.mobs.TryGetValue(mobId, out Mob fisher) && fisher != null && fisher.GetComponent<Hitable>() != null && fisher.GetComponent<Hitable>().hp > 0;
            if (!trades.TryGetValue(player, out FishingTradeRules.TradeGate gate)) trades[player] = gate = new FishingTradeRules.TradeGate();
            // The gate's decision is sent as status 1 for accepted or 0 for refused.
            int status = gate.Decide(serial, offer, Time.unscaledTime, present) ? 1 : 0;
            if (player == LocalClient.instance.myId) Complete(serial, offer, status); else FishingSystem.Send(player, packet => { packet.Write(4); packet.Write(serial); packet.Write(offer); packet.Write(status); });
        }

        internal static void Complete(int serial, int offer, int status)
        {
            // Replies that MatchesTrade rejects against the pending serial and offer are ignored.
            if (!FishingTradeRules.MatchesTrade(pendingSerial, pendingOffer, serial, offer, status)) return;
            // Pending is cleared before the other checks, so a refused or distant reply still
            // frees the request slot.
            pendingOffer = -1; pendingSerial = 0; if (status == 0 || InventoryUI.Instance == null || instance?.trader == null || PlayerMovement.Instance == null || PlayerStatus.Instance == null || PlayerStatus.Instance.hp <= 0f || Vector3.Distance(PlayerMovement.Instance.transform.position, instance.trader.transform.position) > 7f) return;
            // For example, offer 3 gives a sell trade at index 1: cooked fish for 5 coins.
            bool buy = offer < 2; List<WoodmanTrades.Trade> list = buy ? Buy : Sell; int index = offer % 2; if (list.Count <= index) return;
            WoodmanTrades.Trade trade = list[index]; InventoryItem money = ItemManager.Instance.GetItemByName("Coin"); if (money == null) return;
            InventoryItem pay = UnityEngine.Object.Instantiate(buy ? money : trade.item); pay.amount = buy ? trade.price : trade.amount;
            InventoryItem got = UnityEngine.Object.Instantiate(buy ? trade.item : money); got.amount = buy ? trade.amount : trade.price;
            // Checks funds or item count and inventory room first; the new item is added only
            // after the exact removal succeeds.
            if (((buy ? InventoryUI.Instance.GetMoney() >= trade.price : MpInventory.Count(pay.id) >= pay.amount) && InventoryUI.Instance.CanPickup(got)) && (buy ? MpInventory.UseMoneyExact(trade.price) : MpInventory.RemoveExact(pay))) InventoryUI.Instance.AddItemToInventory(got);
            // The two copies made above are destroyed after the exchange attempt.
            UnityEngine.Object.Destroy(pay); UnityEngine.Object.Destroy(got);
        }
    }

    [HarmonyPatch(typeof(HitableMob), "ExecuteHit")]
    internal static class FishermanHitReactionPatch
    {
        /// <summary>
        /// Whether the original hit handling runs is decided by RunHitReaction, given whether the
        /// hit mob is the fisherman.
        /// </summary>
        private static bool Prefix(HitableMob __instance) => FishingTradeRules.RunHitReaction(FishermanTrader.IsFisherman(__instance.GetComponent<Mob>()));
    }

    [HarmonyPatch(typeof(WoodmanBehaviour), "Start")]
    internal static class FishermanRolePatch
    {
        /// <summary>
        /// Skips WoodmanBehaviour.Start on the fisherman, so it keeps its trader setup.
        /// </summary>
        private static bool Prefix(WoodmanBehaviour __instance) { return !FishermanTrader.IsFisherman(__instance.GetComponent<Mob>()); }
    }

    [HarmonyPatch(typeof(TradeUi), "BuySell")]
    internal static class FishermanTradePatch
    {
        private static bool Prefix(WoodmanTrades.Trade ___trade, bool ___buy)
        {
            // Returning false skips the game's own trade when the fisherman handled it.
            return !FishermanTrader.RequestTrade(___trade, ___buy);
        }
    }

    [HarmonyPatch(typeof(TraderInteract), "GetName")]
    internal static class FishermanNamePatch
    {
        private static void Postfix(TraderInteract __instance, ref string __result)
        {
            // Only the fisherman's trader gets this prompt text; other traders keep theirs.
            if (FishermanTrader.Owns(__instance)) __result = "Press " + InputManager.interact + " to trade with Fisherman";
        }
    }
}
