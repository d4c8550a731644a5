/*
 * Adds a craftable rail item and a rideable minecart item to the game's item catalog and runs
 * minecart riding with the host as the authority. Install builds both items from the Wood Floor
 * template, InjectCrafting lists them in the crafting tab that holds Wood Floor, and the shared
 * Pieces set holds the RailPiece components that both the rails and the carts use. A player's
 * board, exit, throttle and stop requests reach Handle either directly on the host or as request
 * packets. Handle and Tick then move ridden carts along aligned rails, and sync packets carry each
 * cart's rider, pose and any pending drop-off point so clients can mirror them. Tick is meant to
 * run every frame, and it resets timers and prunes Pieces whenever ResourceManager.Instance
 * changes.
 */
namespace MuckReforged;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class RailTransport
{
    /// <summary>
    /// Request payload is 12 bytes (cart id, action, throttle). Sync payload is 40 bytes (id,
    /// rider, position, yaw, exit rider, exit position). The receivers reject any other length.
    /// </summary>
    internal const int RequestPacketId = 220,SyncPacketId = 221;
    internal static readonly HashSet<RailPiece> Pieces = new();
    /// <summary>
    /// These are static send methods looked up by name. Every call uses ?.Invoke, so if a lookup
    /// yields null, sends are skipped instead of throwing.
    /// </summary>
    private static readonly MethodInfo SendRequest = AccessTools.Method(typeof(ClientSend),"SendTCPData",new[]{typeof(Packet)}),SendAll = AccessTools.Method(typeof(ServerSend),"SendTCPDataToAll",new[]{typeof(Packet)});
    /// <summary>
    /// Holds the unscaled time of each player's last accepted throttle request, used to drop
    /// throttle requests that arrive less than 45 ms apart.
    /// </summary>
    private static readonly Dictionary<int,float> Requests = new();
    /// <summary>
    /// Unscaled-time deadlines: local input is sampled every 0.1 s, ridden carts are broadcast
    /// every 0.1 s, and every cart is broadcast at least once per second.
    /// </summary>
    private static float nextSync,nextIdleSync,nextInput;
    /// <summary>
    /// Stores the previous frame's blocked state, so a change in it sends input at once instead of
    /// waiting for nextInput.
    /// </summary>
    private static bool inputWasBlocked;
    /// <summary>
    /// Records the ResourceManager seen on the previous Tick; when the instance changes, per-world
    /// state is reset.
    /// </summary>
    private static ResourceManager resources;
    internal static InventoryItem RailItem { get; private set; }
    internal static InventoryItem CartItem { get; private set; }
    internal static RailPiece LocalCart
    {
        get
        {
            // Returns the first cart ridden by the local player, or null when there is no local
            // client or no such cart.
            return LocalClient.instance == null ? null : Pieces.FirstOrDefault(p => p != null && p.Cart && p.Rider == LocalClient.instance.myId);
        }
    }

    internal static void Initialize(GameObject owner)
    {
        // Adds the controller only once, so repeated calls on the same owner stay harmless.
        if (owner != null && owner.GetComponent<RailTransportController>() == null)
            owner.AddComponent<RailTransportController>();
    }

    internal static void Install(ItemManager manager)
    {
        // Returns quietly when the catalogs do not exist yet, but throws below when the catalogs
        // exist and the template items are missing.
        if (manager?.allItems == null || manager.allScriptableItems == null)
            return;
        InventoryItem floor = manager.allItems.Values.FirstOrDefault(i => i != null && i.name == "Wood Floor");
        InventoryItem wood = manager.allItems.Values.FirstOrDefault(i => i != null && i.name == "Wood");
        // Tries the exact display name first and then falls back to a case-insensitive match.
        InventoryItem iron = manager.allItems.Values.FirstOrDefault(i => i != null && i.name == "Iron bar")
            ?? manager.allItems.Values.FirstOrDefault(i => i != null && string.Equals(i.name, "Iron Bar", System.StringComparison.OrdinalIgnoreCase));
        InventoryItem bench = manager.allItems.Values.FirstOrDefault(i => i != null && i.name == "Workbench");
        // The floor prefab must carry a HitableResource, because CreateItem clones this prefab and
        // reconfigures that component as the new item's hit target.
        if (floor?.prefab == null || floor.material == null || wood == null || iron == null || bench == null || floor.prefab.GetComponent<HitableResource>() == null)
            throw new System.InvalidOperationException("Rail transport requires Wood Floor, Wood, Iron bar and Workbench before catalog registration.");
        RailItem = CreateItem(manager,floor,wood,iron,bench,false);
        CartItem = CreateItem(manager,floor,wood,iron,bench,true);
    }

    private static InventoryItem CreateItem(ItemManager manager,InventoryItem floor,InventoryItem wood,InventoryItem iron,InventoryItem bench,bool cart)
    {
        // The Unity object name identifies an item created earlier. Reinstalling therefore reuses
        // it and only makes sure it is in the catalog, rather than registering a duplicate with a
        // new id.
        string asset = (cart ? "MuckReplayable_Minecart" : "MuckReplayable_Rail");
        InventoryItem existing = manager.allItems.Values.FirstOrDefault(i => i != null && ((Object)i).name == asset);
        if (existing != null)
        {
            ItemCatalogUtilities.EnsureCatalogContains(manager,existing);
            return existing;
        }
        InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
        ((Object)item).name = asset;
        item.id = ItemCatalogUtilities.NextId(manager);
        item.name = cart ? "Minecart" : "Rail";
        item.description = cart ? "Place on rails. Interact to ride; forward/back to drive, interact or jump to exit. Stops at gaps and unsafe ground."
            : "Four metre straight track. Place end to end on supported ground; nearby aligned ends snap together. For surface and vanilla caves.";
        item.type = InventoryItem.ItemType.Item;
        item.tag = InventoryItem.ItemTag.None;
        item.tier = 1;
        item.stackable = true;
        // Carts stack to 5 and rails to 100. One craft yields 1 cart or 4 rails.
        item.max = cart ? 5 : 100;
        item.amount = 1;
        item.craftable = true;
        item.craftAmount = cart ? 1 : 4;
        item.stationRequirement = bench;
        // A cart costs 10 wood and 8 iron. A batch of rails costs 4 wood and 2 iron.
        item.requirements = new[]{ new InventoryItem.CraftRequirement{item = wood,amount = cart ? 10 : 4},new InventoryItem.CraftRequirement{item = iron,amount = cart ? 8 : 2} };
        item.buildable = true;
        item.grid = false;
        item.buildRotation = Vector3.zero;
        item.attackTypes = System.Array.Empty<MobType.Weakness>();
        item.scale = 0.15f;
        item.rotationOffset = new Vector3(15,35,0);
        item.material = Object.Instantiate(floor.material);
        item.material.color = cart ? new Color(.38f,.43f,.48f) : new Color(.48f,.40f,.30f);
        item.mesh = MakeMesh(cart);
        item.sprite = MakeIcon(cart);

        // The cloned floor keeps its resource behaviour, but its renderers are hidden and its
        // colliders and snapping data are removed, so the floor's look, hitbox and grid snapping
        // do not carry over.
        GameObject prefab = CommunityFurniture.CloneTemplate(floor.prefab,asset + " Prefab");
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        foreach (Collider templateCollider in prefab.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(templateCollider);
        foreach (BuildSnappingInfo snap in prefab.GetComponentsInChildren<BuildSnappingInfo>(true))
            Object.DestroyImmediate(snap);
        HitableResource resource = prefab.GetComponent<HitableResource>();
        BoxCollider collider = prefab.AddComponent<BoxCollider>();
        collider.center = new Vector3(0,cart ? .5f : .12f,0);
        // The rail box is 4 m long to match the four-metre track. The cart box matches the cart
        // body built in MakeMesh.
        collider.size = cart ? new Vector3(1.35f,1,1.8f) : new Vector3(1.7f,.24f,4);
        // Makes the new box the collider that registers hits on the resource.
        AccessTools.Field(typeof(Hitable),"hitCollider")?.SetValue(resource,collider);
        CommunityFurniture.ConfigureResource(resource,item,cart ? 100 : 60);
        GameObject model = new GameObject("Transport model"){layer = prefab.layer};
        model.transform.SetParent(prefab.transform,false);
        model.AddComponent<MeshFilter>().sharedMesh = item.mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = item.material;
        RailPiece archetype = prefab.AddComponent<RailPiece>();
        archetype.Cart = cart;
        if (cart)
        {
            // Only carts get a trigger child with RailCartInteract, and this is the volume the
            // player interacts with to ride.
            GameObject interaction = new GameObject("Ride minecart");
            interaction.transform.SetParent(prefab.transform,false);
            var chest = manager.allItems.Values.FirstOrDefault(i => i != null && i.name == "Chest")?.prefab?.GetComponentInChildren<ChestInteract>(true);
            // Borrows the layer of the Chest's ChestInteract, so the trigger shares the layer of
            // an existing interactable. It falls back to the prefab's layer when no chest is
            // found.
            interaction.layer = chest != null ? chest.gameObject.layer : prefab.layer;
            BoxCollider rider = interaction.AddComponent<BoxCollider>();
            rider.isTrigger = true;
            rider.center = new Vector3(0,.8f,0);
            rider.size = new Vector3(1.6f,1.5f,2);
            interaction.AddComponent<RailCartInteract>();
        }
        item.prefab = prefab;
        // Keeps the generated assets alive across scene loads.
        foreach (Object owned in new Object[]{item,item.mesh,item.material,item.sprite})
            Object.DontDestroyOnLoad(owned);
        ItemCatalogUtilities.Register(manager,item);
        return item;
    }

    /// <summary>
    /// Builds a mesh by combining scaled copies of the unit cube. A rail has seven sleepers spaced
    /// 0.55 m apart (from z -1.65 to 1.65) and two 4 m side bars at x ±0.58. A cart has a floor,
    /// two side walls, two end walls and four wheel blocks.
    /// </summary>
    private static Mesh MakeMesh(bool cart)
    {
        var parts = new List<CombineInstance>();
        GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Mesh box = primitive.GetComponent<MeshFilter>().sharedMesh;
        System.Action<Vector3,Vector3> add = (position,scale) => parts.Add(new CombineInstance{mesh = box,transform = Matrix4x4.TRS(position,Quaternion.identity,scale)});
        if (!cart)
        {
            for (int i = -3; i <= 3; i++)
                add(new Vector3(0,.06f,i * .55f),new Vector3(1.7f,.12f,.22f));
            foreach (float side in new[] { -.58f,.58f })
                add(new Vector3(side,.17f,0),new Vector3(.12f,.14f,4));
        }
        else
        {
            add(new Vector3(0,.35f,0),new Vector3(1.35f,.2f,1.8f));
            foreach (float side in new[] { -.63f,.63f })
                add(new Vector3(side,.75f,0),new Vector3(.12f,.7f,1.8f));
            foreach (float end in new[] { -.84f,.84f })
                add(new Vector3(0,.75f,end),new Vector3(1.3f,.7f,.12f));
            foreach (float side in new[] { -.58f,.58f })
                foreach (float end in new[] { -.6f,.6f })
                    add(new Vector3(side,.16f,end),new Vector3(.2f,.32f,.32f));
        }
        Mesh mesh = new Mesh{name = cart ? "Minecart mesh" : "Rail mesh"};
        mesh.CombineMeshes(parts.ToArray());
        mesh.RecalculateBounds();
        // The primitive GameObject exists only to borrow the cube mesh, and it is destroyed once
        // the geometry has been combined into the new mesh.
        Object.DestroyImmediate(primitive);
        return mesh;
    }

    /// <summary>
    /// Draws a 64×64 icon at 64 pixels per unit. Rail: two vertical bars (x 18–21 and 43–46) plus
    /// ties on rows where y % 12 &lt; 4, within y 6–58. Cart: two wheels of radius about 5.9 px
    /// centred at (20,16) and (44,16), plus a body rectangle spanning x 11–53 and y 23–47.
    /// </summary>
    private static Sprite MakeIcon(bool cart)
    {
        var texture = new Texture2D(64,64,TextureFormat.RGBA32,false);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                bool rail = y > 5 && y < 59 && ((x > 17 && x < 22) || (x > 42 && x < 47) || (x > 8 && x < 56 && y % 12 < 4));
                bool wheel = (x - 20) * (x - 20) + (y - 16) * (y - 16) < 35 || (x - 44) * (x - 44) + (y - 16) * (y - 16) < 35
                    || (x > 10 && x < 54 && y > 22 && y < 48);
                texture.SetPixel(x,y,(cart ? wheel : rail) ? new Color(.65f,.7f,.75f) : Color.clear);
            }
        texture.Apply();
        Object.DontDestroyOnLoad(texture);
        return Sprite.Create(texture,new Rect(0,0,64,64),new Vector2(.5f,.5f),64);
    }

    internal static void InjectCrafting(CraftingUI ui)
    {
        if (RailItem == null || CartItem == null || ui?.tabs == null)
            return;
        CraftingUI.Tab tab = ui.tabs.FirstOrDefault(t => t?.items != null && t.items.Any(i => i != null && i.name == "Wood Floor"));
        if (tab != null)
            tab.items = tab.items.Concat(new[]{ RailItem,CartItem }).Where(i => i != null).GroupBy(i => i.id).Select(g => g.First()).ToArray();
    }

    /// <summary>
    /// Checks that both items are complete and buildable with valid requirements. The prefab must
    /// be active itself but inactive in the hierarchy, meaning it sits under an inactive parent.
    /// The two ids must also differ.
    /// </summary>
    internal static bool AuditCatalog(out string details)
    {
        InventoryItem[] items = { RailItem,CartItem };
        bool ok = items.All(item => item != null && item.buildable && item.craftable && !item.grid && item.mesh != null && item.sprite != null
            && item.material != null && item.prefab != null && item.prefab.activeSelf && !item.prefab.activeInHierarchy
            && item.requirements != null && item.requirements.All(r => r.item != null && r.amount > 0))
            && items.Where(item => item != null).Select(item => item.id).Distinct().Count() == 2;
        for (int i = 0; i < items.Length; i++)
        {
            RailPiece piece = items[i]?.prefab?.GetComponent<RailPiece>();
            HitableResource resource = items[i]?.prefab?.GetComponent<HitableResource>();
            // Index 1 is the cart, so only that prefab's RailPiece may be flagged Cart, and each
            // prefab must drop its own item.
            ok &= piece != null && piece.Cart == (i == 1) && resource != null && resource.dropItem == items[i];
        }
        ok &= CartItem?.prefab?.GetComponentInChildren<RailCartInteract>(true) != null;
        details = string.Join(", ",items.Select(item => item != null ? item.name + "=" + item.id : "missing"));
        return ok;
    }

    /// <summary>
    /// Uses sqrMagnitude, so a NaN or infinite component fails. So do finite components large
    /// enough that their squares overflow to infinity.
    /// </summary>
    private static bool Finite(Vector3 p) => !float.IsNaN(p.sqrMagnitude) && !float.IsInfinity(p.sqrMagnitude);

    private static bool Alive(int id)
    {
        return GameManager.players != null && GameManager.players.TryGetValue(id,out PlayerManager player)
            && player != null && !player.dead && !player.disconnected;
    }

    private static Vector3 PlayerPosition(int id)
    {
        if (LocalClient.instance != null && id == LocalClient.instance.myId && PlayerMovement.Instance != null)
            return PlayerMovement.Instance.transform.position;
        if (Server.clients != null && Server.clients.TryGetValue(id,out Client client) && client?.player != null)
            return client.player.pos;
        // A NaN vector signals that the position is unknown, and callers reject it through Finite.
        return new Vector3(float.NaN,0,0);
    }

    private static RailPiece Find(int id) => Pieces.FirstOrDefault(p => p != null && p.Cart && p.Id == id);

    /// <summary>
    /// Casts down from 0.65 m above the point over 1.5 m, ignoring rails, carts and players. The
    /// nearest remaining hit counts only if its normal.y is at least 0.85 (a slope of about 32° or
    /// less). A steeper nearest hit fails rather than falling through to surfaces below it.
    /// </summary>
    private static bool Ground(Vector3 at,out Vector3 floor)
    {
        floor = at;
        foreach (RaycastHit hit in Physics.RaycastAll(at + Vector3.up * .65f,Vector3.down,1.5f,~0,QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (hit.collider.GetComponentInParent<RailPiece>() != null || hit.collider.GetComponentInParent<PlayerManager>() != null
                || hit.collider.GetComponentInParent<PlayerMovement>() != null)
                continue;
            if (hit.normal.y < .85f) return false;
            floor = hit.point;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tests a 0.4 m capsule from 0.45 m to 2.1 m above the feet. Any collider blocks except those
    /// of this cart and of players; colliders of other rails and carts do block.
    /// </summary>
    private static bool Clear(Vector3 feet,RailPiece cart)
    {
        return !Physics.OverlapCapsule(feet + Vector3.up * .45f,feet + Vector3.up * 2.1f,.4f,~0,QueryTriggerInteraction.Ignore)
            .Any(c => c.GetComponentInParent<RailPiece>() != cart && c.GetComponentInParent<PlayerManager>() == null
                && c.GetComponentInParent<PlayerMovement>() == null);
    }

    private static bool ExitPoint(RailPiece cart,out Vector3 exit)
    {
        // Tries 1.8 m to the right, then to the left, then 2.2 m ahead and 2.2 m behind. It takes
        // the first spot that has flat ground and headroom.
        foreach (Vector3 side in new[]{ cart.transform.right * 1.8f,-cart.transform.right * 1.8f,cart.transform.forward * 2.2f,-cart.transform.forward * 2.2f })
            if (Ground(cart.transform.position + side,out Vector3 safe) && Clear(safe,cart))
            {
                exit = safe + Vector3.up * 1.2f;
                return true;
            }
        // Falls back to the spot the rider boarded from, lowered by the same 1.2 m that exits are
        // raised, but only if it lies within 8 m of the cart.
        if (Ground(cart.BoardPoint - Vector3.up * 1.2f,out Vector3 fallback) && Clear(fallback,cart) && Vector3.Distance(fallback,cart.transform.position) < 8)
        {
            exit = fallback + Vector3.up * 1.2f;
            return true;
        }
        // On failure this still writes a point 2.4 m above the cart, which callers of Release may
        // use after a false return.
        exit = cart.transform.position + Vector3.up * 2.4f;
        return false;
    }

    /// <summary>
    /// Actions are 0 board, 1 exit, 2 throttle and 3 stop.
    /// </summary>
    internal static void RequestLocal(int cartId,int action,float throttle = 0)
    {
        if (LocalClient.instance == null)
            return;
        // While controls are blocked, board, exit and non-zero throttle requests are dropped. A
        // zero throttle or a stop still goes through, so a cart can be halted while a menu is
        // open.
        if ((action == 0 || action == 1 || (action == 2 && throttle != 0)) && ControlsBlocked())
            return;
        if (LocalClient.serverOwner)
        {
            // The host applies its own requests directly instead of sending a packet to itself.
            Handle(LocalClient.instance.myId,cartId,action,throttle);
            return;
        }
        using Packet packet = new(RequestPacketId);
        packet.Write(cartId);
        packet.Write(action);
        packet.Write(throttle);
        SendRequest?.Invoke(null,new object[]{ packet });
    }

    internal static void ReceiveRequest(int fromClient,Packet p)
    {
        // Only the host accepts these requests, and the exact 12-byte length rules out truncated
        // or padded payloads before any read.
        if (!LocalClient.serverOwner || p == null || p.UnreadLength() != 12)
            return;
        try { Handle(fromClient,p.ReadInt(),p.ReadInt(),p.ReadFloat()); }
        catch (System.Exception) { }
    }

    private static void Handle(int player,int id,int action,float throttle)
    {
        // Rejects requests from dead or disconnected players, unknown actions and non-finite
        // throttles.
        if (!LocalClient.serverOwner || !Alive(player) || action < 0 || action > 3 || float.IsNaN(throttle) || float.IsInfinity(throttle))
            return;
        // The rate limit covers only throttle actions. Stop and exit are never throttled.
        if (action == 2 && Requests.TryGetValue(player,out float previous) && Time.unscaledTime - previous < .045f)
            return;
        RailPiece cart = Find(id);
        if (cart == null)
            return;
        if (action == 0)
        {
            Vector3 playerPosition = PlayerPosition(player);
            // To board, the cart must be free, the player must not already ride any cart and must
            // not be sleeping, and the player's known position must be within 4.5 m of the cart.
            if (cart.Rider >= 0 || Pieces.Any(p => p != null && p.Rider == player) || SleepService.IsSleeping(player)
                || !Finite(playerPosition) || Vector3.Distance(playerPosition,cart.transform.position) > 4.5f)
                return;
            // Boarding also needs the cart to snap onto an aligned rail with ground and headroom,
            // and a drop-off point must exist already. This way a rider can always be let off
            // later.
            if (!Track(cart.transform.position,cart.transform.forward,out Vector3 boarded,out Vector3 direction) || !Ground(boarded,out _)
                || !Clear(boarded + Vector3.up * .3f,cart) || !ExitPoint(cart,out _))
                return;
            // Remembers where the player stood, as the fallback exit for ExitPoint.
            cart.BoardPoint = playerPosition;
            cart.Rider = player;
            cart.transform.SetPositionAndRotation(boarded,Quaternion.LookRotation(direction));
            cart.Throttle = 0;
            cart.LastInput = Time.unscaledTime;
        }
        else
        {
            if (cart.Rider != player)
                return;
            if (action == 1)
            {
                if (ExitPoint(cart,out Vector3 exit))
                    Release(cart,exit);
                else
                {
                    // With no safe exit, the rider stays aboard and the cart is halted.
                    cart.Throttle = cart.Speed = 0;
                }
            }
            else if (action == 3)
            {
                cart.Throttle = cart.Speed = 0;
                cart.LastInput = Time.unscaledTime;
            }
            else
            {
                cart.Throttle = Mathf.Clamp(throttle,-1,1);
                // Only accepted throttle requests update Requests, so a dropped request does not
                // restart the 45 ms window.
                cart.LastInput = Requests[player] = Time.unscaledTime;
            }
        }
        Broadcast(cart);
    }

    /// <summary>
    /// Snaps a position onto the nearest rail whose axis lies within about 23° of the heading, in
    /// either direction (|dot| ≥ 0.92). The position must lie within 2.16 m of the rail's centre
    /// along its axis and within 0.45 m of it in height. The candidate point is on the centreline
    /// 0.25 m up, clamped to the rail's ±2 m ends. For example, on an unscaled rail a point 2.1 m
    /// along it clamps to the 2 m end. The closest candidate under 0.38 m wins.
    /// </summary>
    private static bool Track(Vector3 position,Vector3 heading,out Vector3 point,out Vector3 direction)
    {
        point = position;
        direction = heading;
        float best = .38f;
        foreach (RailPiece rail in Pieces)
        {
            if (rail == null || rail.Cart || !rail.gameObject.activeInHierarchy || Mathf.Abs(Vector3.Dot(heading,rail.transform.forward)) < .92f)
                continue;
            Vector3 local = rail.transform.InverseTransformPoint(position);
            if (Mathf.Abs(local.z) > 2.16f || Mathf.Abs(local.y) > .45f)
                continue;
            Vector3 candidate = rail.transform.TransformPoint(new Vector3(0,.25f,Mathf.Clamp(local.z,-2,2)));
            float distance = Vector3.Distance(position,candidate);
            if (distance >= best)
                continue;
            best = distance;
            point = candidate;
            // The rail's forward axis is flipped to match the heading, so a rail placed backwards
            // does not reverse the cart.
            direction = rail.transform.forward * (Vector3.Dot(heading,rail.transform.forward) < 0 ? -1 : 1);
        }
        return best < .38f;
    }

    /// <summary>
    /// Clears the rider and records the exit for the next Broadcast, so clients also move the
    /// leaving player. The rider is moved here for the local or host-side copy.
    /// </summary>
    private static void Release(RailPiece cart,Vector3 exit)
    {
        int rider = cart.Rider;
        cart.Rider = -1;
        cart.Speed = cart.Throttle = 0;
        cart.ExitRider = rider;
        cart.ExitPosition = exit;
        ApplyExit(rider,exit);
    }

    private static void ApplyExit(int rider,Vector3 exit)
    {
        // A negative rider means nothing to apply, which covers the -1 that a sync carries when no
        // one is leaving.
        if (rider < 0 || !Finite(exit))
            return;
        if (LocalClient.instance != null && rider == LocalClient.instance.myId && PlayerMovement.Instance != null)
        {
            PlayerMovement.Instance.transform.position = exit;
            // Zeroes velocity so the player does not keep momentum after being teleported.
            PlayerMovement.Instance.GetRb().velocity = Vector3.zero;
        }
        if (LocalClient.serverOwner && Server.clients != null && Server.clients.TryGetValue(rider,out Client client) && client?.player != null)
            client.player.pos = exit;
    }

    private static void Broadcast(RailPiece cart)
    {
        using Packet p = new(SyncPacketId);
        p.Write(cart.Id);
        p.Write(cart.Rider);
        p.Write(cart.transform.position);
        // Only yaw is sent, and the receiver rebuilds the rotation as yaw only.
        p.Write(cart.transform.eulerAngles.y);
        p.Write(cart.ExitRider);
        p.Write(cart.ExitPosition);
        SendAll?.Invoke(null,new object[]{ p });
        // Resetting the exit rider after sending means each drop-off is sent in only one packet.
        cart.ExitRider = -1;
    }

    internal static void ReceiveSync(Packet p)
    {
        // The host skips these packets, since it already holds the authoritative state.
        if (LocalClient.serverOwner || p == null || p.UnreadLength() != 40)
            return;
        try
        {
            int id = p.ReadInt(),rider = p.ReadInt();
            Vector3 position = p.ReadVector3(); float rotation = p.ReadFloat();
            int exitRider = p.ReadInt(); Vector3 exit = p.ReadVector3();
            if (rider < -1 || exitRider < -1 || !Finite(position) || !Finite(exit) || float.IsNaN(rotation) || float.IsInfinity(rotation))
                return;
            RailPiece cart = Find(id);
            if (cart != null)
            {
                cart.Rider = rider;
                cart.transform.SetPositionAndRotation(position,Quaternion.Euler(0,rotation,0));
                cart.LastSync = Time.unscaledTime;
            }
            // The exit is applied even when this client has no cart with that id, so a leaving
            // rider still gets moved.
            ApplyExit(exitRider,exit);
        }
        catch (System.Exception) { }
    }

    internal static void Tick()
    {
        // A new ResourceManager marks a new world or session, so timers and rate-limit history are
        // reset.
        if (resources != ResourceManager.Instance)
        {
            resources = ResourceManager.Instance;
            Requests.Clear();
            nextInput = nextIdleSync = nextSync = 0;
            // Drops pieces whose Id no longer maps to this same GameObject in the builds table. If
            // resources is null, every piece is removed.
            Pieces.RemoveWhere(p => p == null || resources == null || resources.builds == null || !resources.builds.TryGetValue(p.Id,out GameObject build) || build != p.gameObject);
        }
        if (resources == null || GameManager.instance == null)
            return;
        RailPiece local = LocalCart;
        bool blocked = ControlsBlocked();
        // Input is sent every 0.1 s while riding, and at once when the blocked state changes.
        if (local != null && (Time.unscaledTime >= nextInput || blocked != inputWasBlocked))
        {
            nextInput = Time.unscaledTime + .1f;
            // Holding both keys gives 0. While blocked, a stop (action 3) is sent instead of a
            // throttle.
            float throttle = blocked ? 0 : (Input.GetKey(InputManager.forward) ? 1 : 0) - (Input.GetKey(InputManager.backwards) ? 1 : 0);
            RequestLocal(local.Id,blocked ? 3 : 2,throttle);
        }
        inputWasBlocked = blocked;
        if (!LocalClient.serverOwner)
            return;
        foreach (RailPiece cart in Pieces.ToArray())
        {
            if (cart == null || !cart.Cart || cart.Rider < 0)
                continue;
            // A rider who died or disconnected is released, at a safe point if one exists and
            // otherwise at the boarding spot.
            if (!Alive(cart.Rider))
            {
                Release(cart,ExitPoint(cart,out Vector3 safe) ? safe : cart.BoardPoint);
                Broadcast(cart);
                continue;
            }
            // If no input arrives for 0.4 s (about four missed 0.1 s samples), the cart coasts
            // down to a stop.
            if (Time.unscaledTime - cart.LastInput > .4f)
                cart.Throttle = 0;
            // Speed moves toward throttle × 6 m/s at 9 m/s², with the frame step capped at 0.05 s.
            // From rest at full throttle the cart reaches 6 m/s in about 0.67 s. At low frame
            // rates the capped step slows the simulation rather than letting the cart jump.
            cart.Speed = Mathf.MoveTowards(cart.Speed,cart.Throttle * 6,9 * Mathf.Min(Time.deltaTime,.05f));
            // A negative speed moves the probe backward. A move is accepted only if the probe
            // snaps to a rail with ground and headroom and no other cart is within 2 m. Otherwise
            // the cart stops, which is how it halts at gaps and at other carts.
            if (Track(cart.transform.position + cart.transform.forward * cart.Speed * Mathf.Min(Time.deltaTime,.05f),cart.transform.forward,out Vector3 point,out Vector3 direction)
                && Ground(point,out _) && Clear(point + Vector3.up * .3f,cart)
                && !Pieces.Any(other => other != null && other.Cart && other != cart && Vector3.Distance(point,other.transform.position) < 2))
                cart.transform.SetPositionAndRotation(point,Quaternion.LookRotation(direction));
            else
                cart.Speed = 0;
            if (Server.clients != null && Server.clients.TryGetValue(cart.Rider,out Client client) && client?.player != null)
                client.player.pos = cart.transform.position + Vector3.up * 1.7f;
        }
        if (Time.unscaledTime >= nextSync)
        {
            nextSync = Time.unscaledTime + .1f;
            // Ridden carts go out every 0.1 s, and idle carts only on the one-second heartbeat.
            bool heartbeat = Time.unscaledTime >= nextIdleSync;
            if (heartbeat)
                nextIdleSync = Time.unscaledTime + 1;
            foreach (RailPiece cart in Pieces.ToArray())
                if (cart != null && cart.Cart && (cart.Rider >= 0 || heartbeat))
                    Broadcast(cart);
        }
    }

    internal static void Removed(RailPiece cart)
    {
        // Before a ridden cart leaves the set, the host lets its rider off and announces the exit.
        if (cart.Cart && cart.Rider >= 0 && LocalClient.serverOwner && resources != null)
        {
            Release(cart,ExitPoint(cart,out Vector3 safe) ? safe : cart.BoardPoint);
            Broadcast(cart);
        }
        Pieces.Remove(cart);
    }

    private static bool Active(GameObject value) => value != null && value.activeInHierarchy;

    internal static bool ControlsBlocked()
    {
        OtherInput other = OtherInput.Instance;
        bool native = other == null || other.paused || Active(other.pauseUi) || Active(other.settingsUi)
            || (InventoryUI.Instance != null && Active(InventoryUI.Instance.gameObject))
            || (ChatBox.Instance != null && ChatBox.Instance.typing) || (Map.Instance != null && Map.Instance.active)
            || (TraderUI.Instance != null && Active(TraderUI.Instance.root)) || (RespawnTotemUI.Instance != null && Active(RespawnTotemUI.Instance.root));
        bool custom = ArtifactChoiceOverlay.Visible || RainbowPriceOverlay.Visible || TieredStorage.CheckpointFrozen;
        // Native UI and custom overlays are each folded into a single flag, and the final decision
        // is left to InputAllowed.
        return !InputAllowed(GameManager.instance != null && GameManager.state == GameManager.GameState.Playing && Time.timeScale > 0,
            PlayerMovement.Instance != null && !PlayerMovement.Instance.dead,
            PlayerInput.Instance != null && PlayerInput.Instance.active,
            Cursor.lockState == CursorLockMode.Locked && !OtherInput.lockCamera,native,custom);
    }

    internal static bool InputAllowed(bool playing,bool alive,bool inputActive,bool cursorLocked,bool nativeUi,bool customUi)
    {
        // Input is allowed only when all four game-state conditions hold and no UI of either kind
        // is open.
        return playing && alive && inputActive && cursorLocked && !nativeUi && !customUi;
    }

    /// <summary>
    /// Checks all 64 combinations of the six flags. Only case 15 (the four state bits set, both UI
    /// bits clear) may allow input.
    /// </summary>
    internal static bool AuditInputPolicy(out string details)
    {
        bool ok = true;
        for (int i = 0; i < 64; i++)
            ok &= InputAllowed((i & 1) != 0,(i & 2) != 0,(i & 4) != 0,(i & 8) != 0,(i & 16) != 0,(i & 32) != 0) == (i == 15);
        details = ok ? "64 rail input ownership cases passed" : "Rail input ownership check failed";
        return ok;
    }
}
