/*
 * Adds fishing to the game. It registers a rod, raw fish and cooked fish in the item catalog, then
 * runs a request and reply exchange: the client casts at ocean water, and the host checks the
 * cast, sets a random bite window and drops a raw fish if the reel-in lands inside it. Client
 * progress is held in static fields such as waiting, casting and pending, while host-side
 * bookkeeping is kept in per-player dictionaries. FishingController ticks the client state each
 * frame, draws the bobber and a status box. Harmony patches send rod use to UseRod and register
 * the two packet handlers. Install must run first, because IsRod and every later step return early
 * or refuse while Rod is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class FishingSystem
    {
        /// <summary>
        /// Packet ids: RequestPacket carries client-to-host requests and SyncPacket carries
        /// host-to-client replies. Both are bound to handlers by the patches at the end of the
        /// file.
        /// </summary>
        internal const int RequestPacket = 224, SyncPacket = 225;
        internal static InventoryItem Rod, RawFish, CookedFish;
        /// <summary>
        /// Host side: the one open cast per player id. It is replaced by a new cast and removed on
        /// any reel attempt or failed check.
        /// </summary>
        static readonly Dictionary<int, Cast> Casts = new Dictionary<int, Cast>();
        /// <summary>
        /// Requests holds each player's last accepted cast time, used for a 0.2 second rate limit.
        /// Cooldowns holds the time before which a new cast is refused, which is the bite wait plus
        /// 5.
        /// </summary>
        static readonly Dictionary<int, float> Requests = new Dictionary<int, float>(), Cooldowns = new Dictionary<int, float>();
        /// <summary>
        /// Highest cast token seen per player. A cast whose token is not greater than this is
        /// rejected, so duplicated or replayed requests do nothing.
        /// </summary>
        static readonly Dictionary<int, int> LastCasts = new Dictionary<int, int>();
        static readonly System.Random Random = new System.Random();
        /// <summary>
        /// Client side: token only grows, pending is the token of the current request or cast, and
        /// pendingOperation is the operation whose reply is awaited.
        /// </summary>
        static int token, pending, pendingOperation;
        /// <summary>
        /// waiting means a cast or reel was sent and no matching reply has arrived. casting means
        /// the host accepted a cast and the local bite window is open.
        /// </summary>
        static bool waiting, casting;
        /// <summary>
        /// sentAt is the unscaled time of the last cast or reel send. biteAt and endAt are the
        /// local window bounds filled by FishingTradeRules.Window.
        /// </summary>
        static float sentAt, biteAt, endAt;
        internal static string Message = "";
        static Vector3 floatPosition;
        /// <summary>
        /// A request body is an int operation, an int id and a Vector3: 4 + 4 + 12 = 20 bytes.
        /// Operation 4 instead sends five ints, which is also 20 bytes.
        /// </summary>
        internal static bool ValidRequestLength(int bytes) { return bytes == 20; }
        internal static bool TransactionPending { get { return waiting; } }
        internal static void Install(ItemManager manager)
        {
            // Matches InventoryItem's own name field, which is the display name, not the Unity
            // object name that Register searches on.
            InventoryItem Find(string name) { return manager.allItems.Values.FirstOrDefault(i => i != null && i.name == name); }
            if (manager == null || manager.allItems == null) return;
            InventoryItem wood = Find("Wood"), fibers = Find("Flax Fibers"), bench = Find("Workbench"), axe = Find("Wood Axe");
            if (wood == null || fibers == null || bench == null || axe == null || axe.material == null)
                throw new InvalidOperationException("Fishing requires vanilla Wood, Flax Fibers, Workbench and Wood Axe material.");
            // AuditCatalog requires these three ids to be consecutive in this order, so keep the
            // calls in this order. Everything set below is reassigned on every Install, even when
            // Register returns an existing item.
            Rod = Register(manager, "Fishing Rod", axe, true, new Color(0.52f, 0.3f, 0.1f));
            RawFish = Register(manager, "Raw Fish", axe, false, new Color(0.3f, 0.7f, 0.8f));
            CookedFish = Register(manager, "Cooked Fish", axe, false, new Color(0.83f, 0.48f, 0.2f));
            Rod.description = "Cast into water with attack. Wait for a bite, then attack again to reel in. Stay near your cast.";
            Rod.craftable = true; Rod.stationRequirement = bench;
            Rod.requirements = new[] { new InventoryItem.CraftRequirement { item = wood, amount = 10 }, new InventoryItem.CraftRequirement { item = fibers, amount = 5 } };
            RawFish.description = "A fresh catch. Cook it in a cauldron or sell it to the Fisherman.";
            // Raw fish is turned into cooked fish by processing, with a process time of 6.
            RawFish.processable = true; RawFish.processType = InventoryItem.ProcessType.Cooked; RawFish.processedItem = CookedFish; RawFish.processTime = 6f;
            RawFish.heal = 2f; RawFish.hunger = 8f; RawFish.stamina = 5f;
            CookedFish.description = "Cooked fish restores health, hunger and stamina."; CookedFish.heal = 15f; CookedFish.hunger = 35f; CookedFish.stamina = 25f;
        }
        static InventoryItem Register(ItemManager manager, string name, InventoryItem source, bool rod, Color color)
        {
            // For example, "Raw Fish" becomes "MuckReforged_Fishing_RawFish". Searching on this
            // asset name lets a repeat Install reuse the item instead of registering a second
            // copy.
            string asset = "MuckReforged_Fishing_" + name.Replace(" ", "");
            InventoryItem item = manager.allItems.Values.FirstOrDefault(i => i != null && ((UnityEngine.Object)i).name == asset);
            if (item != null) { ItemCatalogUtilities.EnsureCatalogContains(manager, item); return item; }
            item = ScriptableObject.CreateInstance<InventoryItem>(); ((UnityEngine.Object)item).name = asset; item.id = ItemCatalogUtilities.NextId(manager); item.name = name;
            // The rod holds one and does not stack, while the fish stack up to 69.
            item.amount = 1; item.max = rod ? 1 : 69; item.stackable = !rod; item.craftAmount = 1;
            item.type = rod ? InventoryItem.ItemType.Weapon : InventoryItem.ItemType.Food; item.tag = rod ? InventoryItem.ItemTag.None : InventoryItem.ItemTag.Food;
            item.attackTypes = new MobType.Weakness[0]; item.requirements = new InventoryItem.CraftRequirement[0]; item.attackSpeed = 1f; item.scale = rod ? 0.65f : 0.5f; item.positionOffset = new Vector3(0.1f, -0.25f, 0.5f);
            // The material is cloned from the axe material. Its texture is swapped for plain
            // white, so the color alone tints the item.
            item.mesh = FishingModels.Mesh(rod); item.material = UnityEngine.Object.Instantiate(source.material); item.material.mainTexture = Texture2D.whiteTexture; item.material.color = color;
            // The icon comes from BedRegistry's non-public CreateIcon method, called through
            // reflection with the new mesh and material.
            item.sprite = (Sprite)AccessTools.Method(typeof(BedRegistry), "CreateIcon").Invoke(null, new object[] { item.mesh, item.material });
            // DontDestroyOnLoad keeps the item, mesh and material alive across scene loads.
            item.prefab = manager.dropItem; UnityEngine.Object.DontDestroyOnLoad(item); UnityEngine.Object.DontDestroyOnLoad(item.mesh); UnityEngine.Object.DontDestroyOnLoad(item.material);
            ItemCatalogUtilities.Register(manager, item); return item;
        }
        internal static void InjectCrafting(CraftingUI ui)
        {
            if (Rod == null || ui == null || ui.tabs == null) return;
            // The weapons tab is found as the tab that lists the Wood Axe. The rod is appended
            // only if no entry has its id, so repeated calls add it only once.
            var weapons = ui.tabs.FirstOrDefault(t => t != null && t.items != null && t.items.Any(i => i != null && i.name == "Wood Axe"));
            if (weapons != null && !weapons.items.Any(i => i != null && i.id == Rod.id)) weapons.items = weapons.items.Concat(new[] { Rod }).ToArray();
        }
        /// <summary>
        /// Gathers every failed check in errors and returns true only when there are none. On
        /// success, details also carries the text AuditRegression placed in tradeError.
        /// </summary>
        internal static bool AuditCatalog(out string details)
        {
            var errors = new List<string>();
            CommunityWeapons.AuditItem(Rod, "Fishing Rod", errors); CommunityWeapons.AuditItem(RawFish, "Raw Fish", errors); CommunityWeapons.AuditItem(CookedFish, "Cooked Fish", errors);
            CommunityWeapons.AuditRecipe(Rod, "Workbench", 1, errors, "Wood:10", "Flax Fibers:5");
            if (Rod != null && RawFish != null && CookedFish != null)
            {
                // The ids must run Rod, Rod + 1, Rod + 2. The rod must not stack and both fish
                // must stack.
                if (RawFish.id != Rod.id + 1 || CookedFish.id != RawFish.id + 1 || Rod.stackable || !RawFish.stackable || !CookedFish.stackable) errors.Add("fishing ordering/stack rules");
                if (!RawFish.processable || RawFish.processType != InventoryItem.ProcessType.Cooked || RawFish.processedItem != CookedFish || RawFish.processTime <= 0f || RawFish.type != InventoryItem.ItemType.Food || CookedFish.type != InventoryItem.ItemType.Food || RawFish.tag != InventoryItem.ItemTag.Food || CookedFish.tag != InventoryItem.ItemTag.Food || CookedFish.heal <= 0f || CookedFish.hunger <= 0f || CookedFish.stamina <= 0f) errors.Add("fish cooking/food values");
            }
            string tradeError;
            if (!FishingTradeRules.AuditRegression(out tradeError)) errors.Add(tradeError);
            details = errors.Count == 0 ? "PASS: fishing catalog, art, rod recipe and cooked fish; " + tradeError : string.Join("; ", errors);
            return errors.Count == 0;
        }
        internal static void Initialize(GameObject root) { if (root != null && root.GetComponent<FishingController>() == null) root.AddComponent<FishingController>(); }
        internal static InventoryItem Held(int player)
        {
            // For the local player this is the hotbar's current item. For anyone else the id comes
            // from CommunityWeapons.Held, and the result is null when the player or catalog is
            // missing.
            if (player == LocalClient.instance?.myId) return Hotbar.Instance?.currentItem;
            PlayerManager p; if (!InteractionGuard.TryPlayer(player, out p) || ItemManager.Instance == null) return null;
            InventoryItem item; ItemManager.Instance.allItems.TryGetValue(CommunityWeapons.Held(player), out item); return item;
        }
        internal static bool IsRod(InventoryItem item) { return item != null && Rod != null && item.id == Rod.id; }
        internal static bool Ground(Vector3 point, out RaycastHit hit)
        {
            // Casts a ray downward from 10 units above the terrain collider's top, with a length
            // longer than the collider's whole height, so any terrain under the point is reached.
            // Other colliders are not queried.
            hit = default(RaycastHit); if (World.Instance == null || World.Instance.worldMesh == null) return false;
            MeshCollider collider = TerrainColliderCache.Collider; if (collider == null) return false;
            return collider.Raycast(new Ray(new Vector3(point.x, collider.bounds.max.y + 10f, point.z), Vector3.down), out hit, collider.bounds.size.y + 1000f);
        }
        internal static bool Water(Vector3 point, float depth = .7f)
        {
            // The point must be a valid vector in the Ocean biome and within 0.3 of the water
            // surface height.
            if (!PacketSanitizer.ValidVector(point) || World.Instance == null || World.Instance.water == null || BiomeWater.At(point) != MapBiome.Ocean || Mathf.Abs(point.y - World.Instance.water.position.y) >= .3f) return false;
            RaycastHit hit;
            // The ground must lie more than depth below the point. For example, with the point at
            // y 10 and ground at y 9.5, 9.5 < 9.3 is false, so the shallow spot is rejected.
            return Ground(point, out hit) && hit.point.y < point.y - depth;
        }
        static bool ValidCast(PlayerManager player, Vector3 point)
        {
            Vector3 source = player.transform.position;
            // The player must be within 18 units, no more than 1 below and 10 above the point, and
            // have no ground layer between a point one unit above their feet and a point just
            // above the float.
            return Water(point) && Vector3.Distance(source, point) <= 18f && source.y >= point.y - 1f && source.y <= point.y + 10f && !Physics.Linecast(source + Vector3.up, point + Vector3.up * .2f, GameManager.instance.whatIsGround, QueryTriggerInteraction.Ignore);
        }

        internal static void UseRod()
        {
            // Left clicks are ignored in menus, when the player is dead, while saving blocks
            // changes, or while an earlier cast or reel still awaits its reply.
            if (SaveCheckpointSafety.MutationsBlocked || !Input.GetKeyDown(InputManager.leftClick) || LocalClient.instance == null || OtherInput.Instance == null || OtherInput.Instance.IsAnyMenuOpen() || PlayerInput.Instance == null || !PlayerInput.Instance.active || PlayerStatus.Instance == null || PlayerStatus.Instance.hp <= 0f || waiting) return;
            // A second click during a cast reels in, reusing the cast's token and the original
            // float position. The host requires that position to be within 0.1 of the cast point.
            if (casting) { SendRequest(1, pending, floatPosition); return; }
            Camera c = Camera.main; if (c == null || World.Instance == null || World.Instance.water == null) return;
            Ray ray = new Ray(c.transform.position, c.transform.forward); Plane plane = new Plane(Vector3.up, World.Instance.water.position); float distance;
            // The camera ray is intersected with a flat plane at water height. The 22 unit limit
            // here is measured from the camera, while the host separately checks 18 units from the
            // player.
            if (!plane.Raycast(ray, out distance) || distance > 22f || !Water(ray.GetPoint(distance))) { Message = "Aim at water close to shore."; return; }
            // Stops instead of wrapping, since a wrapped token would not exceed the host's last
            // seen token and every cast would be refused.
            if (token == int.MaxValue) { Message = "Fishing request limit reached."; return; }
            // Pre-increment makes the first token 1, and the host rejects ids of 0 or less.
            pending = ++token; floatPosition = ray.GetPoint(distance); SendRequest(0, pending, floatPosition);
        }
        internal static void SendRequest(int operation, int id, Vector3 position)
        {
            // Only casts (0) and reels (1) wait for a reply. Other operations are sent without
            // setting waiting.
            if (operation <= 1) { waiting = true; pendingOperation = operation; sentAt = Time.unscaledTime; }
            // The host handles its own requests directly, without a packet.
            if (LocalClient.serverOwner) { Handle(LocalClient.instance.myId, operation, id, position); return; }
            using (Packet p = new Packet(RequestPacket)) { p.Write(operation); p.Write(id); p.Write(position); AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) }).Invoke(null, new object[] { p }); }
        }
        internal static void ReceiveRequest(int player, Packet packet)
        {
            try
            {
                // Rejects any body that is not exactly 20 bytes before reading. Operation 4 reads
                // three more ints instead of a vector.
                if (!ValidRequestLength(packet.UnreadLength())) return; int op = packet.ReadInt(), id = packet.ReadInt();
                // Operation 4 goes to FishermanTrader.Authorize only when both trailing ints are
                // zero.
                if (op == 4) { int reserved = packet.ReadInt(), count = packet.ReadInt(), replacement = packet.ReadInt(); if (count != 0 || replacement != 0) return; FishermanTrader.Authorize(player, id, reserved); return; }
                Handle(player, op, id, packet.ReadVector3());
            }
            catch (Exception) { return; }
        }
        static void Handle(int player, int op, int id, Vector3 point)
        {
            // Only the host acts, and only on operations 0, 1 and 3.
            if (!LocalClient.serverOwner || op != 0 && op != 1 && op != 3) return; PlayerManager p;
            // When the game or player state is invalid, a cast or reel gets a status 0 reply so
            // the client stops waiting. Operation 3 gets no reply.
            if (GameManager.state != GameManager.GameState.Playing || !InteractionGuard.TryPlayer(player, out p) || p.disconnected || p.dead || Server.clients[player].player.dead || !PacketSanitizer.ValidVector(point)) { if (op <= 1) Reply(player, id, 0, 0, op); return; }
            // Operation 3 goes straight to AquaticLife.Strike without the rod or cast checks. A
            // failed rod or position check also discards the player's open cast.
            float now = Time.unscaledTime; if (op == 3) { AquaticLife.Strike(player, id); return; } if (id <= 0) { Reply(player, id, 0, 0, op); return; } if (!IsRod(Held(player)) || !ValidCast(p, point)) { Casts.Remove(player); Reply(player, id, 0, 0, op); return; }
            // A cast needs a fresh token, 0.2 seconds since the last accepted request, no open
            // window and no cooldown. It then draws a wait from 4 up to 9. For example, a wait of
            // 6 at time 100 gives a bite at 106, an end at 110 and a cooldown until 111. A reel
            // uses up the cast and succeeds only when 106 ≤ now ≤ 110, the point is within 0.1 and
            // the player is within 3 of where they cast.
            if (op == 0)
            { int last; if (LastCasts.TryGetValue(player, out last) && id <= last) { Reply(player, id, 0, 0, op); return; } LastCasts[player] = id; float lastRequestAt; if (Requests.TryGetValue(player, out lastRequestAt) && now - lastRequestAt < .2f) { Reply(player, id, 0, 0, op); return; } Requests[player] = now; Cast current; float cooldown; if (Casts.TryGetValue(player, out current) && now < current.End || (Cooldowns.TryGetValue(player, out cooldown) && now < cooldown)) { Reply(player, id, 0, 0); return; } float wait = 4f + (float)Random.NextDouble() * 5f; Casts[player] = new Cast { Point = point, Origin = p.transform.position, Bite = now + wait, End = now + wait + 4f, Token = id }; Cooldowns[player] = now + wait + 5f; Reply(player, id, 1, wait); }
            else { Cast cast; if (!Casts.TryGetValue(player, out cast) || cast.Token != id) { Reply(player, id, 0, 0, op); return; } Casts.Remove(player); bool ok = now >= cast.Bite && now <= cast.End && Vector3.Distance(point, cast.Point) < .1f && Vector3.Distance(p.transform.position, cast.Origin) <= 3f; if (ok) Drop(RawFish, 1, p.transform.position + Vector3.up * .5f); Reply(player, id, ok ? 2 : 0, 0, op); }
        }
        internal static void Drop(InventoryItem item, int count, Vector3 position)
        {
            if (!LocalClient.serverOwner || item == null || ItemManager.Instance == null) return;
            // Allocates a fresh drop id, spawns the item on the host, then tells clients to spawn
            // the same drop.
            int id = ItemManager.Instance.GetNextId(); ItemManager.Instance.DropItemAtPosition(item.id, count, position, id); ServerSend.DropItemAtPosition(item.id, count, id, position);
        }
        internal static void Send(int player, Action<Packet> write)
        {
            // Sends only to a connected client that has a player object.
            Client c; if (!LocalClient.serverOwner || Server.clients == null || !Server.clients.TryGetValue(player, out c) || c == null || c.player == null) return;
            using (Packet p = new Packet(SyncPacket)) { write(p); AccessTools.Method(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) }).Invoke(null, new object[] { player, p }); }
        }
        static void Reply(int player, int id, int status, float delay, int operation = 0)
        {
            // Status codes: 0 means failure, 1 means the cast was accepted, 2 means a fish was
            // caught. The host's own player is applied directly.
            if (player == LocalClient.instance?.myId) { Apply(id, status, delay, operation); return; }
            // Kind 0 is followed by id, status, delay and operation, which is 16 bytes, the length
            // ReceiveSync requires.
            Send(player, p => { p.Write(0); p.Write(id); p.Write(status); p.Write(delay); p.Write(operation); });
        }
        static void Apply(int id, int status, float delay, int operation)
        {
            // A reply counts only if it matches the pending token and operation. A reel reply with
            // status 1 and a cast reply with status 2 are dropped as inconsistent.
            if (pending != id || !waiting || operation != pendingOperation || operation == 1 && status == 1 || operation == 0 && status == 2) return;
            waiting = false; casting = status == 1;
            // Passes the measured round trip, which is zero on the host, and the host's wait to
            // Window, which fills biteAt and endAt. A false result cancels the cast.
            if (casting && !FishingTradeRules.Window(Time.unscaledTime, LocalClient.serverOwner ? 0f : Time.unscaledTime - sentAt, delay, out biteAt, out endAt))
            { casting = false; Message = "Connection too slow for this cast. Please try again."; return; }
            Message = status == 2 ? "Caught a fish! Pick it up at your feet." : status == 1 ? "Waiting for a bite..." : "No catch. Stay still, hold the rod and reel during the bite.";
        }
        internal static void ReceiveSync(Packet packet)
        {
            // The host already applied its replies in Reply, so it ignores sync packets.
            if (LocalClient.serverOwner) return;
            try
            {
                int kind = packet.ReadInt();
                // Delay must lie between 0 and 9, which covers the host's 4 to 9 wait range.
                if (kind == 0 && packet.UnreadLength() == 16) { int id = packet.ReadInt(), status = packet.ReadInt(); float delay = packet.ReadFloat(); int operation = packet.ReadInt(); if (status >= 0 && status <= 2 && operation >= 0 && operation <= 1 && PacketSanitizer.ValidFloat(delay) && delay >= 0 && delay <= 9) Apply(id, status, delay, operation); }
                else if (kind == 1) AquaticLife.Receive(packet);
                else if (kind == 2 && packet.UnreadLength() == 16) FishermanTrader.Receive(packet);
                else if (kind == 4 && packet.UnreadLength() == 12) FishermanTrader.Complete(packet.ReadInt(), packet.ReadInt(), packet.ReadInt());
            }
            catch (Exception) { return; }
        }
        /// <summary>
        /// Clears host and client state but keeps token and pending. Since LastCasts is cleared as
        /// well, later tokens are still accepted.
        /// </summary>
        internal static void Reset() { Casts.Clear(); Requests.Clear(); Cooldowns.Clear(); LastCasts.Clear(); waiting = casting = false; Message = ""; }
        internal static void Tick()
        {
            // A reply lost for 8 seconds frees the client to cast again.
            if (waiting && Time.unscaledTime - sentAt > 8f) { waiting = casting = false; Message = "Fishing request timed out."; }
            // The cast ends only on the client after endAt, on death or when the rod is put away.
            // The host's window simply expires.
            if (casting && (Time.unscaledTime > endAt || PlayerStatus.Instance == null || PlayerStatus.Instance.hp <= 0f || LocalClient.instance == null || !IsRod(Held(LocalClient.instance.myId)))) { casting = false; Message = "Cast ended."; }
            if (casting && Time.unscaledTime >= biteAt) Message = "BITE! Attack now to reel in!";
        }
        internal static Vector3? Bobber { get { return casting ? floatPosition : (Vector3?)null; } }
        /// <summary>
        /// Host record of one cast: float point, player position at cast time, bite and end times,
        /// and the token the reel must match.
        /// </summary>
        sealed class Cast { internal Vector3 Point, Origin; internal float Bite, End; internal int Token; }
    }

    internal sealed class FishingController : MonoBehaviour
    {
        World world; GameObject bobber;
        void Update()
        {
            // A change of World instance, such as loading another world, wipes all fishing state
            // and hides the bobber.
            if (world != World.Instance) { world = World.Instance; FishingSystem.Reset(); if (bobber != null) bobber.SetActive(false); }
            if (GameManager.state != GameManager.GameState.Playing || LocalClient.instance == null) return;
            FishingSystem.Tick();
            Vector3? position = FishingSystem.Bobber;
            if (position.HasValue)
            {
                // Built once from the fish mesh and the cooked fish material, scaled to 0.2 and
                // parented to the controller.
                if (bobber == null) { bobber = FishingModels.Visual("Fishing Float", FishingSystem.RawFish.mesh, FishingSystem.CookedFish.material, transform); bobber.transform.localScale = Vector3.one * .2f; }
                // Bobs between 0.07 and 0.17 above the float point, using a sine of time times 4.
                bobber.SetActive(true); bobber.transform.position = position.Value + Vector3.up * (.12f + Mathf.Sin(Time.time * 4f) * .05f);
            }
            else if (bobber != null) bobber.SetActive(false);
        }
        void OnGUI()
        {
            // Shown only while the local player holds the rod. An empty Message is replaced by a
            // casting hint.
            if (GameManager.state == GameManager.GameState.Playing && LocalClient.instance != null && UseInventory.Instance != null && FishingSystem.IsRod(FishingSystem.Held(LocalClient.instance.myId)))
                GUI.Box(new Rect(Screen.width / 2 - 260, Screen.height - 170, 520, 45), FishingSystem.Message.Length == 0 ? "Aim at nearby water and attack to cast." : FishingSystem.Message);
        }
    }
    internal static class FishingModels
    {
        /// <summary>
        /// Combines built-in primitive meshes under position, rotation and scale transforms into
        /// one mesh. The temporary objects are hidden at once and destroyed afterwards.
        /// </summary>
        internal static Mesh Mesh(bool rod)
        {
            var parts = new List<CombineInstance>();
            Action<PrimitiveType, Vector3, Vector3, Vector3> part = (type, pos, scale, rot) => {
                GameObject g = GameObject.CreatePrimitive(type); parts.Add(new CombineInstance { mesh = g.GetComponent<MeshFilter>().sharedMesh, transform = Matrix4x4.TRS(pos, Quaternion.Euler(rot), scale) }); g.SetActive(false); UnityEngine.Object.Destroy(g); };
            // Rod: a long shaft, a reel turned 90 degrees about z, and a thin line tilted 6
            // degrees. Fish: a stretched sphere body, a tail cube behind it and a fin cube on top.
            if (rod) { part(PrimitiveType.Cylinder, new Vector3(0, 1f, 0), new Vector3(.045f, 1.1f, .045f), Vector3.zero); part(PrimitiveType.Cylinder, new Vector3(.1f, .25f, 0), new Vector3(.2f, .05f, .2f), new Vector3(0, 0, 90)); part(PrimitiveType.Cylinder, new Vector3(.22f, 1.1f, 0), new Vector3(.008f, .95f, .008f), new Vector3(0, 0, 6)); }
            else { part(PrimitiveType.Sphere, Vector3.zero, new Vector3(.34f, .55f, 1f), Vector3.zero); part(PrimitiveType.Cube, new Vector3(0, 0, -.55f), new Vector3(.08f, .48f, .35f), new Vector3(45, 0, 0)); part(PrimitiveType.Cube, new Vector3(0, .27f, -.05f), new Vector3(.06f, .28f, .35f), new Vector3(35, 0, 0)); }
            Mesh m = new Mesh { name = rod ? "Fishing Rod Mesh" : "Fish Mesh" }; m.CombineMeshes(parts.ToArray()); m.RecalculateBounds(); return m;
        }
        /// <summary>
        /// Creates a render-only object with no collider that shares the given mesh and material.
        /// </summary>
        internal static GameObject Visual(string name, Mesh mesh, Material material, Transform parent)
        { GameObject g = new GameObject(name); g.transform.SetParent(parent, false); g.AddComponent<MeshFilter>().sharedMesh = mesh; g.AddComponent<MeshRenderer>().sharedMaterial = material; return g; }
    }
    /// <summary>
    /// For the rod, the prefix runs UseRod and returns false to skip the game's own Use. Every
    /// other item passes through unchanged.
    /// </summary>
    [HarmonyPatch(typeof(UseInventory), "Use")] static class FishingUsePatch { static bool Prefix(InventoryItem ___currentItem) { if (!FishingSystem.IsRod(___currentItem)) return true; FishingSystem.UseRod(); return false; } }
    /// <summary>
    /// Binds the request packet id to ReceiveRequest after the server's own handlers are set up.
    /// </summary>
    [HarmonyPatch(typeof(Server), "InitializeServerPackets")] static class FishingServerPackets { static void Postfix() { Server.PacketHandlers[FishingSystem.RequestPacket] = FishingSystem.ReceiveRequest; } }
    [HarmonyPatch(typeof(LocalClient), "InitializeClientData")] static class FishingClientPackets { static void Postfix() { LocalClient.packetHandlers[FishingSystem.SyncPacket] = FishingSystem.ReceiveSync; } }
}
