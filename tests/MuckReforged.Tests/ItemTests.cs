/*
 * Exercises the mod's item content against a registry built like the game's. It covers installed
 * recipes and crafting menus, shields, beds, fishing, black-powder weapons, rails, tiered storage,
 * accessories, the Obamium line, balance changes and the hammer. ItemShop registers the vanilla
 * items and activates ItemManager so its Awake installs the mod's content. Host adds a local host
 * session for tests that need a player. Many checks read what the plugin logged after the shop was
 * built, or call server and client packet handlers by id with payloads from Started.Written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace MuckReforged.Tests;

// The vanilla items the mod's installers and the biome layer look up, registered the way the game does (ItemManager.Awake → InitAllItems),
// plus a local host session and the workbench/anvil crafting menus.
sealed class ItemShop : IDisposable
{
    readonly GameObject root, prefabs;
    readonly List<InventoryItem> items = new();
    /// <summary>
    /// Log file length at construction, so Log returns only text written while this shop exists.
    /// </summary>
    readonly long logStart;
    internal ItemManager Manager;
    internal CraftingUI Workbench, Anvil;
    internal InventoryUI Inventory;
    internal PlayerManager Local;

    /// <summary>
    /// Names in without are dropped from the registry, so tests can see what happens when a vanilla
    /// material is missing.
    /// </summary>
    internal ItemShop(params string[] without)
    {
        _ = Started.Plugin;
        logStart = new FileInfo(LogPath).Length;
        root = new GameObject("Item Test Root");
        prefabs = new GameObject("Item Test Prefabs");
        prefabs.SetActive(false);
        foreach (var name in new[] { "Wood", "Flax Fibers", "Rock", "Iron bar", "Mithril bar", "Adamantite bar", "Gold bar", "Obamium bar", "Chunkium bar",
            "Birch Wood", "Fir Wood", "Oak Wood", "Dark Oak Wood", "Bark", "Rope", "Mithril Ore", "AncientCore", "Fireball", "Lightningball",
            "Wyvern Claws", "Waterball", "Wood Wall", "Coin", "Bread", "Red Apple", "Torch", "Iron Ore", "Gold Ore", "Adamantite Ore" })
            Add(name);
        // Coal carries the Fuel tag and a fuel component.
        Add("Coal", tag: InventoryItem.ItemTag.Fuel).fuel = ScriptableObject.CreateInstance<ItemFuel>();
        Add("Workbench", InventoryItem.ItemType.Station); Add("Anvil", InventoryItem.ItemType.Station);
        Add("Wood Axe", InventoryItem.ItemType.Axe); Add("Wood Pickaxe", InventoryItem.ItemType.Pickaxe); Add("Hammer", InventoryItem.ItemType.Tool);
        // Attack and resource damage for each sword; the last three start at 0.
        foreach (var (sword, damage) in new[] { ("Gold Sword", 20), ("Steel Sword", 25), ("Mithril Sword", 40), ("Adamantite Sword", 60), ("Obamium Sword", 80), ("Chiefs Spear", 0), ("Gronks Sword", 0), ("Wyvern Dagger", 0) })
        {
            var weapon = Add(sword, InventoryItem.ItemType.Weapon);
            weapon.attackDamage = weapon.resourceDamage = damage;
        }
        Add("Adamantite Axe", InventoryItem.ItemType.Axe); Add("Adamantite Pickaxe", InventoryItem.ItemType.Pickaxe); Add("Shovel", InventoryItem.ItemType.Shovel);
        Add("Oak Bow", InventoryItem.ItemType.Ranged).bowComponent = ScriptableObject.CreateInstance<BowComponent>();
        Add("Adamantite Arrow", InventoryItem.ItemType.Ammo, InventoryItem.ItemTag.Arrow);
        Add("Apple", InventoryItem.ItemType.Food, InventoryItem.ItemTag.Food);
        var tags = new[] { InventoryItem.ItemTag.Helmet, InventoryItem.ItemTag.Chestplate, InventoryItem.ItemTag.Greaves, InventoryItem.ItemTag.Boots };
        var parts = new[] { "Helmet", "Chestplate", "Pants", "Boots" };
        // Armour values per metal in the order Helmet, Chestplate, Pants (Greaves tag), Boots.
        foreach (var (metal, armor) in new[] { ("Mithril", new[] { 4, 6, 5, 3 }), ("Adamantite", new[] { 8, 12, 10, 6 }), ("Chunkium", new[] { 12, 12, 12, 12 }) })
            for (int i = 0; i < 4; i++)
            {
                var piece = Add(metal + " " + parts[i], InventoryItem.ItemType.Armor, tags[i]);
                piece.armor = armor[i]; piece.armorComponent = ScriptableObject.CreateInstance<ArmorComponent>();
            }
        var floor = Add("Wood Floor");
        floor.buildable = true;
        floor.prefab = Prefab("Wood Floor", typeof(HitableResource), typeof(BoxCollider), typeof(MeshFilter), typeof(MeshRenderer));
        var chest = Add("Chest");
        chest.prefab = Prefab("Chest", typeof(Chest), typeof(ChestInteract), typeof(HitableResource), typeof(BoxCollider));
        // Removal happens after every item is created but before the manager is given the list.
        items.RemoveAll(item => without.Contains(item.name));

        // The manager object is inactive while allScriptableItems and the drop prefab are set.
        // Awake therefore runs only on SetActive(true), with both in place.
        var managerObject = Child("Items");
        managerObject.SetActive(false);
        Manager = managerObject.AddComponent<ItemManager>();
        Manager.allScriptableItems = items.ToArray();
        Manager.dropItem = Prefab("Drop Item", typeof(Item), typeof(MeshFilter), typeof(MeshRenderer));
        managerObject.SetActive(true);
        // Menus are built after activation because Item reads Manager.allItems, which the
        // activated manager fills.
        Workbench = Crafting("Workbench UI", new[] { "Wood Axe", "Wood Pickaxe" }, new[] { "Wood Floor", "Wood Wall", "Workbench", "Chest" });
        Anvil = Crafting("Anvil UI", new[] { "Gold Sword", "Mithril Sword", "Adamantite Sword" }, new[] { "Mithril Helmet", "Adamantite Helmet" }, new[] { "Adamantite Pickaxe", "Adamantite Axe" });
    }

    /// <summary>
    /// Each item gets both its Object name and its own name field, an amount of 1 stacking up to
    /// 69, and a material, mesh and sprite.
    /// </summary>
    InventoryItem Add(string name, InventoryItem.ItemType type = InventoryItem.ItemType.Item, InventoryItem.ItemTag tag = InventoryItem.ItemTag.None)
    {
        var item = ScriptableObject.CreateInstance<InventoryItem>();
        ((UnityEngine.Object)item).name = name;
        item.name = name; item.type = type; item.tag = tag; item.amount = 1; item.max = 69; item.stackable = true;
        item.material = new Material(Shader.Find("Standard")) { name = name };
        item.mesh = new Mesh { name = name };
        item.sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
        items.Add(item);
        return item;
    }

    /// <summary>
    /// Prefabs are parented to the inactive prefabs object, so they stay inactive.
    /// </summary>
    GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name, components);
        prefab.transform.SetParent(prefabs.transform, false);
        return prefab;
    }

    GameObject Child(string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(root.transform, false);
        return child;
    }

    CraftingUI Crafting(string name, params string[][] tabs)
    {
        var ui = Child(name).AddComponent<CraftingUI>();
        ui.tabs = tabs.Select(names => new CraftingUI.Tab { items = names.Select(Item).ToArray() }).ToArray();
        ui.UpdateCraftables();
        return ui;
    }

    /// <summary>
    /// Returns null when no item has that name, which tests use to check content that was not
    /// installed.
    /// </summary>
    internal InventoryItem Item(string name) => Manager.allItems.Values.FirstOrDefault(item => item.name == name);

    internal static InventoryItem[] Offered(CraftingUI ui) => ui.tabs.SelectMany(tab => tab.items).ToArray();

    // The local player as host: client, server record, scene player, inventory, hotbar and status.
    internal ItemShop Host(int id = 0)
    {
        LocalClient.serverOwner = true;
        Child("Client").AddComponent<LocalClient>().myId = id;
        WorldGenerationRuntime.SetPending(WorldGenerationSettings.Legacy());
        Child("Game").AddComponent<GameManager>();
        GameManager.state = GameManager.GameState.Playing;
        Server.clients = new Dictionary<int, Client>();
        // The host's server record and scene player are created before the inventory UI.
        Local = Player(id);
        var ui = Child("Inventory").AddComponent<InventoryUI>();
        ui.hotkeysTransform = Child("Hotkeys").transform;
        ui.inventoryParent = Child("Cells").transform;
        InventoryCell Cell(Transform parent, int index)
        {
            var cell = new GameObject("Cell " + index).AddComponent<InventoryCell>();
            cell.transform.SetParent(parent, false);
            return cell;
        }
        // Four hotkey cells and eight inventory cells are created before FillCellList is called.
        ui.hotkeyCells = Enumerable.Range(0, 4).Select(i => Cell(ui.hotkeysTransform, i)).ToArray();
        ui.allCells = Enumerable.Range(0, 8).Select(i => Cell(ui.inventoryParent, i)).ToArray();
        ui.leftHand = Child("Left Hand").AddComponent<InventoryCell>();
        ui.FillCellList();
        Inventory = ui;
        Child("Hotbar").AddComponent<Hotbar>();
        Child("Status").AddComponent<PlayerStatus>();
        return this;
    }

    internal PlayerManager Player(int id)
    {
        Server.clients[id] = new Client(id) { player = new Player { id = id } };
        var player = Child("Player " + id).AddComponent<PlayerManager>();
        player.id = id;
        GameManager.players[id] = player;
        return player;
    }

    /// <summary>
    /// A copy is given, so setting its amount leaves the registered item unchanged.
    /// </summary>
    internal InventoryItem Give(string name, int amount)
    {
        var item = UnityEngine.Object.Instantiate(Item(name));
        item.amount = amount;
        Inventory.AddItemToInventory(item);
        return item;
    }

    internal static string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

    internal string Log() => LogSince(logStart);

    // Text the plugin logged after the given length of the log file.
    internal static string LogSince(long start)
    {
        // Opened with ReadWrite sharing so the file can be read while it is still open for
        // writing.
        using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = start;
        return new StreamReader(stream).ReadToEnd();
    }

    public void Dispose()
    {
        // Besides destroying both roots, clears the host flag, the static singletons, the player
        // table and the client table, and releases the key the shield test holds down.
        UnityEngine.Object.DestroyImmediate(root);
        UnityEngine.Object.DestroyImmediate(prefabs);
        LocalClient.serverOwner = false;
        LocalClient.instance = null;
        GameManager.instance = null;
        GameManager.state = GameManager.GameState.Loading;
        GameManager.players.Clear();
        Server.clients = new Dictionary<int, Client>();
        InventoryUI.Instance = null; Hotbar.Instance = null; PlayerStatus.Instance = null;
        UnityEngine.Input.SetKey((KeyCode)324, false);
    }
}

public class ItemTests
{
    // A hit in a new frame, with the shield surge roll forced on or off.
    static int Hit(Player player, int damage, bool surge = false)
    {
        EngineLoop.Frame();
        SurgeRoll(surge);
        player.currentHp = 100;
        // Returns the damage taken from a 100 hp start.
        return 100 - player.Damage(damage);
    }

    // Seeds the engine random so the next roll does (or does not) land in a shield's 12% surge.
    static void SurgeRoll(bool surge)
    {
        // Tries seeds from 1 until the first Random.value lands on the wanted side of 0.12. It
        // then reseeds with that seed, so the damage call draws the same value.
        for (int seed = 1; ; seed++)
        {
            UnityEngine.Random.InitState(seed);
            if (UnityEngine.Random.value < 0.12f != surge) continue;
            UnityEngine.Random.InitState(seed);
            return;
        }
    }

    [Fact]
    public void InitAllItemsInstallsEveryContentLineAndCraftingMenusOfferIt()
    {
        using var shop = new ItemShop();
        // Each of these must exist after InitAllItems; the menus are then checked for which one
        // offers each item.
        foreach (var name in new[] { "Wood Shield", "Chunkium Shield", "Bed", "Charcoal", "Fishing Rod", "Raw Fish", "Cooked Fish", "Rail", "Minecart",
            "Flintlock", "Musket", "Dynamite", "Wooden Chair", "Iron Storage Chest", "Ring Of Power", "Obamium Axe", "Rimeiron Sword" })
            Assert.True(shop.Item(name) != null, name);
        var bench = ItemShop.Offered(shop.Workbench).Select(item => item.name).ToArray();
        var anvil = ItemShop.Offered(shop.Anvil).Select(item => item.name).ToArray();
        foreach (var name in new[] { "Wood Shield", "Bed", "Fishing Rod", "Rail", "Minecart", "Iron Storage Chest" }) Assert.Contains(name, bench);
        foreach (var name in new[] { "Steel Shield", "Flintlock", "Dynamite", "Necklace Of Deflection", "Obamium Pickaxe" }) Assert.Contains(name, anvil);
        // The log line confirms seven shields were registered.
        Assert.Contains("Registered 7 craftable shields", shop.Log());
    }

    [Fact]
    public void HoldingRightMouseWithAShieldBlocksDamage()
    {
        using var shop = new ItemShop().Host(1);
        var player = Server.clients[1].player;
        shop.Inventory.leftHand.currentItem = shop.Item("Steel Shield");
        // With right mouse held for a frame, local blocking turns on and a 20-damage hit costs 15.
        // Released, the held shield still takes 2 off (18). With the hand empty, after 1.2 s, the
        // full 20 lands.
        UnityEngine.Input.SetKey((KeyCode)324, true);
        EngineLoop.Frame();
        Assert.True(ShieldNetwork.LocalBlocking);
        Assert.Equal(15, Hit(player, 20));
        UnityEngine.Input.SetKey((KeyCode)324, false);
        EngineLoop.Frame();
        Assert.False(ShieldNetwork.LocalBlocking);
        Assert.Equal(18, Hit(player, 20));
        shop.Inventory.leftHand.currentItem = null;
        EngineLoop.Frame(1.2f);
        Assert.Equal(20, Hit(player, 20));
    }

    [Fact]
    public void ShieldStatePacketFromAClientReducesThatPlayersDamage()
    {
        using var shop = new ItemShop().Host(1);
        var remote = shop.Player(2);
        var player = Server.clients[2].player;
        Server.InitializeServerPackets();
        // Packet 246 carries the blocking flag and an item id. A blocking Steel Shield with a
        // surge lets only 6 of 20 through.
        Server.PacketHandlers[246](2, Started.Written(true, shop.Item("Steel Shield").id));
        Assert.Equal(6, Hit(player, 20, surge: true));
        // A non-shield item id keeps the earlier shield state at first (15). After 0.6 s the same
        // packet gives no reduction (20).
        Server.PacketHandlers[246](2, Started.Written(true, shop.Item("Wood").id));
        Assert.Equal(15, Hit(player, 20));
        EngineLoop.Frame(0.6f);
        Server.PacketHandlers[246](2, Started.Written(true, shop.Item("Wood").id));
        Assert.Equal(20, Hit(player, 20));
        // A Wood Shield held but not blocking takes 1 off. Once the player is dead, a blocking
        // packet changes nothing.
        Server.PacketHandlers[246](2, Started.Written(false, shop.Item("Wood Shield").id));
        Assert.Equal(19, Hit(player, 20));
        remote.dead = true;
        Server.PacketHandlers[246](2, Started.Written(true, shop.Item("Wood Shield").id));
        Assert.Equal(20, Hit(player, 20));
        Assert.Equal(40f, DamageReductionRules.Percent(30, 10, 120));
    }

    [Fact]
    public void EveryLivePlayerSleepingAtNightRunsTheDaySevenTimesFasterUntilDamageWakesThem()
    {
        using var shop = new ItemShop().Host(1);
        var resources = new GameObject("Beds").AddComponent<ResourceManager>();
        var builder = resources.gameObject.AddComponent<BuildManager>();
        var day = resources.gameObject.AddComponent<DayCycle>();
        var settings = GameManager.gameSettings;
        // gameSettings is cleared for the test and restored in finally.
        GameManager.gameSettings = null;
        try
        {
            // A bed built by player 1 with id 77, registered in the ResourceManager list under the
            // same id.
            var bed = builder.BuildItem(1, BedRegistry.Item.id, 77, Vector3.zero, 0);
            bed.GetComponentInChildren<HitableResource>(true).SetId(77);
            resources.list[77] = bed;
            var interact = bed.GetComponentInChildren<BedInteract>();
            // Runs one Update with a 1 s deltaTime and scales the day-time change by 540, so
            // normal speed reads 1 and sleeping reads 7.
            float Advance() { float before = DayCycle.time; Time.deltaTime = 1f; day.Update(); return (DayCycle.time - before) * 540f; }

            // At day time 0.3 the bed refuses sleep and says why; at 0.6 it offers sleep.
            DayCycle.time = 0.3f;
            Assert.Equal("Bed\n<size=50%>(Can only sleep at night)</size>", interact.GetName());
            interact.Interact();
            Assert.False(SleepService.LocalSleeping);
            DayCycle.time = 0.6f;
            Assert.StartsWith("Sleep\n", interact.GetName());
            Assert.Equal(1f, Advance(), 3);
            interact.Interact();
            Assert.True(SleepService.LocalSleeping);
            Assert.Equal(7f, Advance(), 3);
            // Damage wakes the sleeper, and the rate drops back to 1.
            PlayerStatus.Instance.HandleDamage(5);
            Assert.False(SleepService.LocalSleeping);
            Assert.Equal(1f, Advance(), 3);
        }
        finally
        {
            GameManager.gameSettings = settings;
            UnityEngine.Object.DestroyImmediate(resources.gameObject);
            SleepService.Reset();
        }
    }

    [Fact]
    public void FishingRodIsAWorkbenchRecipeRawFishCooksAndTheHostSpawnsTheFishermanOnABank()
    {
        using var shop = new ItemShop();
        var rod = shop.Item("Fishing Rod");
        // The rod needs the workbench, 10 Wood and 5 Flax Fibers. Raw Fish and Cooked Fish take
        // the next two ids, and raw fish cooks into cooked fish.
        Assert.Same(shop.Item("Workbench"), rod.stationRequirement);
        Assert.Equal(new[] { "Wood:10", "Flax Fibers:5" }, rod.requirements.Select(r => r.item.name + ":" + r.amount));
        Assert.Equal(new[] { rod.id + 1, rod.id + 2 }, new[] { shop.Item("Raw Fish").id, shop.Item("Cooked Fish").id });
        Assert.Same(shop.Item("Cooked Fish"), shop.Item("Raw Fish").processedItem);
        Assert.Equal(InventoryItem.ProcessType.Cooked, shop.Item("Raw Fish").processType);

        // A biome island with a spawner and managers; as host, one frame spawns exactly one
        // fisherman.
        using var world = new BiomeWorld.Scope();
        BiomeWorld.Made("Game").AddComponent<GameManager>();
        BiomeWorld.Spawner();
        var managers = BiomeWorld.Made("Managers");
        ResourceManager.Instance = managers.AddComponent<ResourceManager>();
        TradesManager.Instance = managers.AddComponent<TradesManager>();
        BiomeWorld.Island(3f, -5f);
        LocalClient.serverOwner = true;
        GameManager.state = GameManager.GameState.Playing;
        Host.Frames(1);
        var fisherman = MobManager.Instance.mobs.Values.Single(FishermanTrader.IsFisherman).gameObject;
        Vector3 bank = fisherman.transform.position;
        UnityEngine.Object.DestroyImmediate(fisherman);
        // The fisherman stood on a bank between y 0.6 and 3, more than 280 out from the centre on
        // x or z.
        Assert.InRange(bank.y, 0.6f, 3f);
        Assert.True(Mathf.Max(Mathf.Abs(bank.x), Mathf.Abs(bank.z)) > 280f);
    }

    [Fact]
    public void FishingBiteWindowAndTraderPacingFollowTheirRules()
    {
        // Window(10, 0.2, 5) gives a bite at 14.9 and an end at 18.65. AttackInterval maps 2 to
        // 0.5 and falls back to 10 for NaN.
        Assert.True(FishingTradeRules.Window(10f, 0.2f, 5f, out float bite, out float end));
        Assert.Equal(14.9f, bite, 3);
        Assert.Equal(18.65f, end, 3);
        Assert.Equal(0.5f, FishingTradeRules.AttackInterval(2f));
        Assert.Equal(10f, FishingTradeRules.AttackInterval(float.NaN));
    }

    [Fact]
    public void BlackPowderWeaponsAreAnvilRecipesNeedRopeAndHitWhatIsInFront()
    {
        using (var shop = new ItemShop().Host(1))
        using (new BiomeWorld.Scope())
        {
            var flintlock = shop.Item("Flintlock"); var musket = shop.Item("Musket"); var dynamite = shop.Item("Dynamite");
            // Flintlock: 65 damage, 45 range, crafted singly. Musket: 110 and 85, forged at the
            // anvil. Dynamite: crafted three at a time and stackable. DropCount(2) is 5.
            Assert.Equal((65, 45f, 1), (flintlock.attackDamage, flintlock.attackRange, flintlock.craftAmount));
            Assert.Equal((110, 85f), (musket.attackDamage, musket.attackRange));
            Assert.Equal(3, dynamite.craftAmount);
            Assert.True(dynamite.stackable);
            Assert.Same(shop.Item("Anvil"), musket.stationRequirement);
            Assert.Equal(5, DynamiteGoblins.DropCount(2));

            BiomeWorld.Island();
            // Mob 50 is spawned 6 ahead of player 2 along z and given 300 hp.
            BiomeWorld.Spawner().ServerSpawnNewMob(50, 1, new Vector3(0f, 10f, 6f));
            var wolf = MobManager.Instance.mobs[50].GetComponent<HitableMob>();
            wolf.hp = 300;
            shop.Player(2).transform.position = new Vector3(0f, 10f, 0f);
            Server.InitializeServerPackets();
            // Player 2 reports the musket in hand, then fires forward through packet 226: 300 −
            // 110 leaves 190.
            ServerHandle.WeaponInHand(2, Started.Written(musket.id));
            Server.PacketHandlers[226](2, Started.Written(musket.id, 1, Vector3.forward));
            Assert.Equal(190, wolf.hp);
            // After 3.5 s the dynamite is thrown backwards; 120 frames later the charge rests at y
            // 10.12.
            EngineLoop.Frame(3.5f);
            ServerHandle.WeaponInHand(2, Started.Written(dynamite.id));
            Server.PacketHandlers[226](2, Started.Written(dynamite.id, 2, Vector3.back));
            var charge = UnityEngine.Object.FindObjectOfType<CommunityDynamiteCharge>();
            Host.Frames(120);
            Assert.Equal(10.12f, charge.transform.position.y, 3);
        }
        // Without Rope, InitAllItems throws and lists the vanilla items it needs.
        using var bare = new ItemShop("Rope");
        var error = Assert.Throws<InvalidOperationException>(() => bare.Manager.InitAllItems());
        Assert.Equal("Community weapons require vanilla Iron bar, Wood, Coal, Rope and Anvil.", error.Message);
    }

    [Fact]
    public void RailPacketFromAClientBesideTheCartBoardsItAndDrivesIt()
    {
        using var shop = new ItemShop().Host(1);
        using var island = new BiomeWorld.Scope();
        BiomeWorld.Island();
        shop.Player(2);
        // Player 2 stands 1.4 to the side of where the cart is built.
        Server.clients[2].player.pos = new Vector3(1.4f, 10f, 0f);
        var builder = new GameObject("Rail Builder").AddComponent<BuildManager>();
        builder.gameObject.AddComponent<ResourceManager>();
        // A rail and a cart are built at the same spot, with ids 90 and 91.
        var rail = builder.BuildItem(2, RailTransport.RailItem.id, 90, new Vector3(0f, 10f, 0f), 0);
        var built = builder.BuildItem(2, RailTransport.CartItem.id, 91, new Vector3(0f, 10f, 0f), 0);
        try
        {
            var cart = built.GetComponent<RailPiece>();
            Assert.Contains(cart, RailTransport.Pieces);
            Server.InitializeServerPackets();
            // Packet 220 carries the cart id, an action and a throttle. Action 0 boards: player 2
            // becomes the rider and the cart sits at y 10.25.
            Server.PacketHandlers[220](2, Started.Written(91, 0, 0f));
            Assert.Equal(2, cart.Rider);
            Assert.Equal(new Vector3(0f, 10.25f, 0f), cart.transform.position);
            // Action 2 sets throttle 0.5. Twelve frames move the cart 0.1 to 1 along z and carry
            // the rider 1.7 above it.
            Server.PacketHandlers[220](2, Started.Written(91, 2, 0.5f));
            Assert.Equal(0.5f, cart.Throttle);
            Host.Frames(12);
            Assert.InRange(cart.transform.position.z, .1f, 1f);
            Assert.Equal(cart.transform.position + Vector3.up * 1.7f, Server.clients[2].player.pos);
            // Player 1 is not the rider, so its throttle request is ignored; action 3 from the
            // rider drops the throttle to 0.
            Server.PacketHandlers[220](1, Started.Written(91, 2, -1f));
            Assert.Equal(0.5f, cart.Throttle);
            Server.PacketHandlers[220](2, Started.Written(91, 3, 0f));
            Assert.Equal(0f, cart.Throttle);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(rail);
            UnityEngine.Object.DestroyImmediate(built);
            UnityEngine.Object.DestroyImmediate(builder.gameObject);
        }
    }

    [Fact]
    public void RailGhostSnapsToTheEndOfAnAlignedRail()
    {
        using var shop = new ItemShop();
        var builder = new GameObject("Rail Builder").AddComponent<BuildManager>();
        builder.gameObject.AddComponent<ResourceManager>();
        var rail = builder.BuildItem(0, RailTransport.RailItem.id, 92, Vector3.zero, 0);
        var ghost = new GameObject("Ghost");
        try
        {
            // Rails craft four at a time.
            Assert.Equal(4, RailTransport.RailItem.craftAmount);
            builder.ghostItem = ghost;
            // The private currentItem is set to the rail, and NewestBuild is called by reflection.
            HarmonyLib.AccessTools.Field(typeof(BuildManager), "currentItem").SetValue(builder, RailTransport.RailItem);
            var newest = HarmonyLib.AccessTools.Method(typeof(BuildManager), "NewestBuild");
            // A ghost at z 4.5 snaps to z 4, while one at z 6 is left where it is.
            ghost.transform.position = new Vector3(0f, 0f, 4.5f);
            newest.Invoke(builder, null);
            Assert.Equal(new Vector3(0f, 0f, 4f), ghost.transform.position);
            ghost.transform.position = new Vector3(0f, 0f, 6f);
            newest.Invoke(builder, null);
            Assert.Equal(new Vector3(0f, 0f, 6f), ghost.transform.position);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(rail);
            UnityEngine.Object.DestroyImmediate(ghost);
            UnityEngine.Object.DestroyImmediate(builder.gameObject);
        }
    }

    [Fact]
    public void TieredStorageChestsHoldTwoThreeAndFourPagesInstallOnceAndAClientDepositsAndTakesBack()
    {
        using var shop = new ItemShop().Host(1);
        var sizes = new[] { "Iron Storage Chest", "Mithril Storage Chest", "Adamantite Storage Chest" }
            .Select(name => shop.Item(name).prefab.GetComponentInChildren<Chest>(true)).Select(chest => (chest.chestSize, chest.cells.Length));
        // Iron, Mithril and Adamantite chests hold 42, 63 and 84 slots, each with a cell array of
        // the same length. Mithril bar is the Mithril chest's second requirement.
        Assert.Equal(new[] { (42, 42), (63, 63), (84, 84) }, sizes);
        Assert.Same(shop.Item("Mithril bar"), shop.Item("Mithril Storage Chest").requirements[1].item);
        // Calling InitAllItems again leaves the installed list unchanged.
        var installed = TieredStorage.Items.ToArray();
        shop.Manager.InitAllItems();
        Assert.Equal(installed, TieredStorage.Items);

        // A client deposits Wood into a Mithril Storage Chest, the host accepts; then it takes the Wood back.
        var scene = new GameObject("Storage test scene");
        var chest = UnityEngine.Object.Instantiate(shop.Item("Mithril Storage Chest").prefab, scene.transform).GetComponentInChildren<Chest>();
        try
        {
            // The rest runs as a client, with the chest registered as id 40 and a 21-cell chest
            // UI.
            LocalClient.serverOwner = false;
            LocalClient.InitializeClientData();
            scene.AddComponent<ChestManager>().AddChest(chest, 40);
            scene.AddComponent<PlayerMovement>();
            var input = scene.AddComponent<OtherInput>();
            input.chest = scene.AddComponent<ChestUI>();
            input.chest.cells = Enumerable.Range(0, 21).Select(i => new GameObject("Cell " + i).AddComponent<InventoryCell>()).ToArray();
            foreach (var cell in input.chest.cells) cell.transform.SetParent(scene.transform);
            input.currentChest = chest;
            input.chest.CopyChest(chest);
            var wood = shop.Item("Wood");
            shop.Inventory.currentMouseItem = UnityEngine.Object.Instantiate(wood);
            shop.Inventory.currentMouseItem.amount = 10;
            SentPackets.Start();
            // Clicks cell 0 and returns the request id read from the last sent packet 260.
            long Click() { input.chest.cells[0].OnPointerDown(new UnityEngine.EventSystems.PointerEventData()); return SentPackets.Read(SentPackets.Sent[^1].data, 260).ReadLong(); }

            long deposit = Click();
            // The cell stays hidden until the host answers. 261 carries the request id, chest 40,
            // then the cell's item id and amount, and 263 confirms the request.
            Assert.False(input.chest.cells[0].gameObject.activeSelf);
            LocalClient.packetHandlers[261](Started.Written(deposit, 40, 0, 1, wood.id, 10));
            LocalClient.packetHandlers[263](Started.Written(deposit));
            Assert.True(input.chest.cells[0].gameObject.activeSelf);
            Assert.Equal(10, chest.cells[0].amount);
            // With an item stored, the Next page button becomes usable.
            Assert.True(scene.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == "Next").interactable);

            long take = Click();
            // A reply with item id -1 and amount 0 empties the cell, and the Wood returns to the
            // mouse.
            LocalClient.packetHandlers[261](Started.Written(take, 40, 0, 1, -1, 0));
            LocalClient.packetHandlers[263](Started.Written(take));
            Assert.Null(chest.cells[0]);
            Assert.Equal((wood.id, 10), (shop.Inventory.currentMouseItem.id, shop.Inventory.currentMouseItem.amount));
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(scene);
            ChestManager.Instance = null; OtherInput.Instance = null; PlayerMovement.Instance = null;
        }
    }

    [Theory]
    [InlineData(63, 3, 2, 20, 62)]
    [InlineData(42, 2, 2, 0, -1)]
    [InlineData(42, 2, 0, 21, -1)]
    [InlineData(21, 1, -1, 0, -1)]
    [InlineData(0, 0, 0, 0, -1)]
    public void TieredStoragePagesMapToCells(int capacity, int pages, int page, int local, int cell)
    {
        // The rows fit 21 cells a page: capacity 63 holds three pages, and page 2, slot 20 maps to
        // 2 × 21 + 20 = 62. A page or slot out of range, a negative page, or zero capacity gives
        // -1.
        Assert.Equal(cell, TieredStorage.CellIndex(page, local, capacity));
        Assert.Equal(pages, TieredStorage.PageCount(capacity));
    }

    [Fact]
    public void AnAccessoryIsWornByARightClickInTheInventoryAndChangesItsStat()
    {
        using var shop = new ItemShop().Host(1);
        AccessoryState.Reset();
        try
        {
            InventoryCell Holding(string name) => shop.Inventory.cells.FirstOrDefault(cell => cell.currentItem?.name == name);
            var right = new PointerEventData { button = PointerEventData.InputButton.Right };
            var left = new PointerEventData { button = PointerEventData.InputButton.Left };
            var powerups = shop.Local.gameObject.AddComponent<PowerupInventory>();
            // Baseline multipliers, taken before any accessory is worn.
            float speed = powerups.GetSpeedMultiplier(), attack = powerups.GetAttackSpeedMultiplier(),
                defense = powerups.GetDefenseMultiplier(), resource = powerups.GetResourceMultiplier();
            shop.Give("Ring Of Speed", 1);
            var cell = Holding("Ring Of Speed");
            Assert.NotNull(cell);
            Assert.Null(AccessoryState.Ring);
            Assert.Equal(speed, powerups.GetSpeedMultiplier());
            // Right-clicking the ring wears it: speed goes up ×1.5, the cell empties and nothing
            // goes to the mouse.
            cell.OnPointerDown(right);
            Assert.Equal("Ring Of Speed", AccessoryState.Ring);
            Assert.Equal(speed * 1.5f, powerups.GetSpeedMultiplier());
            Assert.Null(cell.currentItem);
            Assert.Null(shop.Inventory.currentMouseItem);
            shop.Give("Ring Of Haste", 1);
            cell = Holding("Ring Of Haste");
            // With the ring slot full, a second ring stays in its cell and changes nothing.
            cell.OnPointerDown(right);
            Assert.Equal("Ring Of Speed", AccessoryState.Ring);
            Assert.Equal(attack, powerups.GetAttackSpeedMultiplier());
            Assert.Equal("Ring Of Haste", cell.currentItem?.name);
            Assert.Null(shop.Inventory.currentMouseItem);
            // A left click still picks it up, and the last cell takes it while the worn ring
            // stays.
            cell.OnPointerDown(left);
            Assert.Null(cell.currentItem);
            Assert.Equal("Ring Of Haste", shop.Inventory.currentMouseItem?.name);
            shop.Inventory.cells[^1].OnPointerDown(left);
            Assert.Equal("Ring Of Haste", shop.Inventory.cells[^1].currentItem?.name);
            Assert.Equal("Ring Of Speed", AccessoryState.Ring);
            shop.Give("Necklace Of Greed", 1);
            // Wearing Necklace Of Greed raises CheckDrop ×1.5 but leaves the resource multiplier
            // alone.
            Assert.Equal(resource, LootExtra.CheckDrop());
            Holding("Necklace Of Greed").OnPointerDown(right);
            Assert.Equal((resource * 1.5f, resource), (LootExtra.CheckDrop(), powerups.GetResourceMultiplier()));
            // The host reads a client's rings as packet 236 sets them.
            Server.InitializeServerPackets(); shop.Player(2); shop.Player(3);
            Server.PacketHandlers[236](2, Started.Written("Ring Of Haste", ""));
            Server.PacketHandlers[236](3, Started.Written("Ring Of Defense", ""));
            // Haste on client 2 raises its attack speed ×1.5, and Defense on client 3 adds 10 to
            // defense. Client 2's defense stays at the base value.
            Assert.Equal(attack * 1.5f, powerups.GetAttackSpeedMultiplier(Server.clients[2].player.powerups));
            Assert.Equal(defense + 10f, powerups.GetDefenseMultiplier(Server.clients[3].player.powerups));
            Assert.Equal(defense, powerups.GetDefenseMultiplier(Server.clients[2].player.powerups));
        }
        finally { AccessoryState.Reset(); AccessoryNetwork.Reset(); PowerupInventory.Instance = null; }
    }

    [Fact]
    public void SavedAccessoryNamesFromOlderVersionsImportIntoTheirSlots()
    {
        try
        {
            // Older names map onto Ring Of Power and Necklace Of Deflection, while names given in
            // the wrong slots import as nothing.
            AccessoryState.Import("Ruby Ring", "Guardian Necklace");
            Assert.Equal(("Ring Of Power", "Necklace Of Deflection"), (AccessoryState.Ring, AccessoryState.Necklace));
            AccessoryState.Import("Guardian Necklace", "Ring Of Haste");
            Assert.Equal(((string)null, (string)null), (AccessoryState.Ring, AccessoryState.Necklace));
        }
        finally { AccessoryState.Reset(); }
    }

    [Fact]
    public void ObamiumLineIsForgedAtTheAnvilAndNeedsItsBaseMaterials()
    {
        using (var shop = new ItemShop())
        {
            var axe = shop.Item("Obamium Axe");
            // Obamium Axe has 55 attack, 65 resource damage, 1.05 speed and tier 5, forged at the
            // anvil; the arrow deals 90 and the sword is craftable at the anvil.
            Assert.Equal((55, 65, 1.05f, 5), (axe.attackDamage, axe.resourceDamage, axe.attackSpeed, axe.tier));
            Assert.Same(shop.Item("Anvil"), axe.stationRequirement);
            Assert.Equal(90, shop.Item("Obamium Arrow").attackDamage);
            var sword = shop.Item("Obamium Sword");
            Assert.True(sword.craftable);
            Assert.Same(shop.Item("Anvil"), sword.stationRequirement);
            Assert.Contains("Registered the complete Obamium equipment line", shop.Log());
        }
        // Without Bark, the whole line is left out and the log says why.
        using var bare = new ItemShop("Bark");
        Assert.Null(bare.Item("Obamium Axe"));
        Assert.Contains("Could not install the complete Obamium equipment set: base materials were unavailable.", bare.Log());
    }

    [Fact]
    public void ItemBalanceAppliesAtInitAndHeldWeaponsAddTheirBonuses()
    {
        using var shop = new ItemShop().Host(1);
        var spear = shop.Item("Chiefs Spear"); var apple = shop.Item("Apple");
        // After init, the spear and apple carry their balanced values, and Wood smelts into
        // Charcoal sharing Coal's material.
        Assert.Equal((0.9f, 140), (spear.attackSpeed, spear.attackDamage));
        Assert.Equal((4f, 12f, 4f), (apple.heal, apple.hunger, apple.stamina));
        Assert.Same(shop.Item("Charcoal"), shop.Item("Wood").processedItem);
        Assert.Same(shop.Item("Coal").material, shop.Item("Charcoal").material);
        Assert.Contains("Wood now smelts into Coal-equivalent fuel.", shop.Log());
        var powerups = new GameObject("Powerups").AddComponent<PowerupInventory>();
        try
        {
            float crit = powerups.GetCritChance(), speed = powerups.GetSpeedMultiplier();
            // Holding Gronks Sword adds 0.1 crit chance; holding Wyvern Dagger multiplies speed by
            // 1.25.
            Hotbar.Instance.currentItem = shop.Item("Gronks Sword");
            Assert.Equal(crit + 0.1f, powerups.GetCritChance(), 4);
            Hotbar.Instance.currentItem = shop.Item("Wyvern Dagger");
            Assert.Equal(speed * 1.25f, powerups.GetSpeedMultiplier(), 4);
        }
        finally { UnityEngine.Object.DestroyImmediate(powerups.gameObject); }
    }

    [Fact]
    public void HammerUpgradesAndRepairsYourBuildForItsMaterials()
    {
        using var shop = new ItemShop().Host(1);
        var resources = new GameObject("Builds").AddComponent<ResourceManager>();
        var wall = new GameObject("Wall");
        var hitable = wall.AddComponent<HitableResource>();
        // A wall of 100 hp registered as build 400.
        hitable.SetId(400); hitable.maxHp = hitable.hp = 100;
        resources.builds[400] = wall;
        StructureUpgradeService.Reset();
        try
        {
            Hotbar.Instance.currentItem = shop.Item("Hammer");
            shop.Give("Wood", 10);
            // A hammer hit with only 10 Wood is refused with "Need 15 Wood" and leaves hp alone.
            hitable.Hit(10, 0f, 0, Vector3.zero, 0);
            Assert.Contains("Need 15 Wood.", shop.Log());
            Assert.Equal(100, hitable.hp);
            shop.Give("Wood", 5);
            // With 15 Wood the wall reaches tier 1 at 150/150, and all the Wood is spent.
            hitable.Hit(10, 0f, 0, Vector3.zero, 0);
            Assert.Contains("Structure upgraded to tier 1.", shop.Log());
            Assert.Equal((150, 150), (hitable.maxHp, hitable.hp));
            Assert.DoesNotContain(shop.Inventory.cells, cell => cell.currentItem?.name == "Wood");
            // Damaged to 90, the wall is repaired to full by a hammer hit with 3 Wood.
            hitable.hp = 90;
            shop.Give("Wood", 3);
            hitable.Hit(10, 0f, 0, Vector3.zero, 0);
            Assert.Contains("Structure repaired.", shop.Log());
            Assert.Equal(150, hitable.hp);
        }
        finally
        {
            StructureUpgradeService.Reset();
            UnityEngine.Object.DestroyImmediate(wall);
            UnityEngine.Object.DestroyImmediate(resources.gameObject);
        }
    }
}
