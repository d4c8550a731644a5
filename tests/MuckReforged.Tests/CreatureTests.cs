/*
 * Exercises the mod's creatures, world events, epic totems and daily contracts in a small hosted
 * world built without the vanilla scene. T3World registers powerups, a coin item and the managers.
 * Tests then spawn mobs through MobSpawner, advance time with Host.Frames and EngineLoop.Frame,
 * and feed client packets straight into LocalClient.packetHandlers. Every object a test creates or
 * causes to spawn is passed to Root, so Dispose can destroy it. Dispose also resets the event
 * lighting, day time, host flag, game state and client table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MuckReforged.Tests;

// A hosted world for the creature and artifact tests: game, host client, items and artifacts, resources and mobs.
internal sealed class T3World : IDisposable
{
    /// <summary>
    /// 25 powerups in all; the constructor loop gives white ids 0–10, blue 11–18 and orange 19–24
    /// in this order.
    /// </summary>
    static readonly string[] White = { "Broccoli", "Dumbbell", "Jetpack", "Peanut Butter", "Orange Juice", "Blue Pill", "Red Pill", "Spooo Bean", "Sneaker", "Checkered Shirt", "Piggybank" };
    static readonly string[] Blue = { "Danis Milk", "Horseshoe", "Crimson Dagger", "Juice", "Robin Hood Hat", "Janniks Frog", "Bulldozer", "Wings of Glory" };
    static readonly string[] Orange = { "Dracula", "Knuts Hammer", "Berserk", "Sniper Scope", "Enforcer", "Adrenaline" };
    readonly List<GameObject> roots = new();
    internal readonly GameManager Game;
    internal readonly ItemManager Items;
    internal readonly GameObject Templates;

    internal T3World(int seed = 0, int day = 1)
    {
        _ = Started.Plugin;
        LocalClient.serverOwner = true;
        GameManager.gameSettings = new GameSettings { Seed = seed };
        // The item register is filled as ItemManager.Awake fills it; Awake is not run, since the mod's item installers need the full vanilla item set.
        var register = Root(new GameObject("ItemManager"));
        register.SetActive(false);
        Items = ItemManager.Instance = register.AddComponent<ItemManager>();
        var powerups = White.Select(n => Power(n, Powerup.PowerTier.White)).Concat(Blue.Select(n => Power(n, Powerup.PowerTier.Blue)))
            .Concat(Orange.Select(n => Power(n, Powerup.PowerTier.Orange))).ToArray();
        // Each powerup's id, its slot in allPowerups and its name lookup are kept equal, which
        // PowerupId relies on.
        for (int i = 0; i < powerups.Length; i++)
        {
            powerups[i].id = i;
            Items.allPowerups[i] = powerups[i];
            Items.stringToPowerupId[powerups[i].name] = i;
        }
        // The coin takes item id 0 and stacks up to 1000.
        var coin = ScriptableObject.CreateInstance<InventoryItem>();
        coin.name = "Coin"; coin.stackable = true; coin.max = 1000;
        Items.allItems[0] = coin;
        Add<ResourceManager>();
        Add<MobManager>();
        Add<LocalClient>().myId = 0;
        // Pending legacy generation settings are in place before GameManager is added and
        // activated.
        WorldGenerationRuntime.SetPending(WorldGenerationSettings.Legacy());
        Game = Add<GameManager>();
        GameManager.state = GameManager.GameState.Playing;
        Game.currentDay = day;
        // A fresh client table, then the server and client packet handlers, so tests can call
        // handlers by id.
        Server.clients = new Dictionary<int, Client>();
        Server.InitializeServerPackets();
        LocalClient.InitializeClientData();
        // An inactive parent for mob prefabs; children of an inactive object are inactive too, so
        // the prefabs never run themselves.
        Templates = Root(new GameObject("Templates"));
        Templates.SetActive(false);
    }

    static Powerup Power(string name, Powerup.PowerTier tier)
    {
        var p = ScriptableObject.CreateInstance<Powerup>();
        p.name = name; p.tier = tier;
        return p;
    }

    internal GameObject Root(GameObject go) { roots.Add(go); return go; }

    /// <summary>
    /// The object stays inactive while the component is added and before configures it. Unity
    /// defers Awake and OnEnable until SetActive(true), so they see the configured fields.
    /// </summary>
    internal T Add<T>(Action<T> before = null) where T : Component
    {
        var go = Root(new GameObject(typeof(T).Name));
        go.SetActive(false);
        var c = go.AddComponent<T>();
        before?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    internal Player Join(int id, Vector3 position)
    {
        // SpawnPlayer creates the scene player. Its object is rooted for cleanup, and a server
        // Client record with the same id is added.
        Game.SpawnPlayer(id, "P" + id, Color.white, position, 0f);
        Root(GameManager.players[id].gameObject);
        var player = new Player { id = id, username = "P" + id };
        Server.clients[id] = new Client(id) { player = player };
        return player;
    }

    internal int PowerupId(string name) => Items.stringToPowerupId[name];

    internal MobType Mob(string name, bool boss = false)
    {
        var prefab = new GameObject(name + " Prefab");
        prefab.transform.SetParent(Templates.transform, false);
        prefab.AddComponent<Mob>();
        prefab.AddComponent<HitableMob>();
        var type = ScriptableObject.CreateInstance<MobType>();
        type.name = name; type.boss = boss; type.mobPrefab = prefab;
        return type;
    }

    /// <summary>
    /// The seven vanilla kinds plus any extra names, then two bosses; ids equal array positions.
    /// allMobs is set before activation, so the spawner's Awake already sees it.
    /// </summary>
    internal MobSpawner Spawner(params string[] extra)
    {
        var names = new[] { "Wolf", "Goblin", "Stone Golem", "lil Dave", "Dave (Water)", "Dave (Fire)", "Wyvern" }.Concat(extra).ToArray();
        var types = names.Select(n => Mob(n)).Concat(new[] { Mob("Big Chunk", true), Mob("Guardian", true) }).ToArray();
        for (int i = 0; i < types.Length; i++) types[i].id = i;
        return Add<MobSpawner>(s => s.allMobs = types);
    }

    internal static MobType Type(MobSpawner spawner, string name) => spawner.allMobs.First(t => t.name == name);

    /// <summary>
    /// Spawns at (3, 0, 3) with the next free mob id and roots the spawned object.
    /// </summary>
    internal Mob Spawn(MobSpawner spawner, MobType type, float multiplier = 1f, float bossMultiplier = 1f)
    {
        int id = MobManager.Instance.GetNextId();
        spawner.ServerSpawnNewMob(id, type.id, new Vector3(3f, 0f, 3f), multiplier, bossMultiplier);
        return Root(MobManager.Instance.mobs[id].gameObject).GetComponent<Mob>();
    }

    public void Dispose()
    {
        // Destroyed objects compare false, so only roots that still exist are destroyed.
        foreach (var go in roots) if (go) Object.DestroyImmediate(go);
        ReplayableEventState.UpdateLighting(false);
        DayCycle.time = 0f;
        LocalClient.serverOwner = false;
        GameManager.state = GameManager.GameState.Loading;
        Server.clients = new Dictionary<int, Client>();
    }
}

public class CreatureTests
{
    [Fact]
    public void SpawnerAwakeRegistersNineReforgedKindsThatSpawnWithTheirLookAndDayTiers()
    {
        using var world = new T3World();
        var spawner = world.Spawner();
        // Setting up the spawner alone adds these nine kinds, each named with the MuckReforged_
        // prefix.
        string[] kinds = { "Goblin Dave Rider", "Powder Goblin", "Storm Shaman", "Crystal Golem", "Prime Golem", "Golitah", "Ember Wyvern", "Golden Goblin", "Ancient Warden" };
        foreach (var kind in kinds)
            Assert.StartsWith("MuckReforged_", ((Object)T3World.Type(spawner, kind)).name);

        var golden = world.Spawn(spawner, T3World.Type(spawner, "Golden Goblin"));
        Assert.NotNull(golden.GetComponent<ReforgedMobVisual>());
        // The golden goblin spawns with the reforged visual component and a 1.18 multiplier.
        Assert.Equal(1.18f, golden.multiplier, 3);

        // GameLoop gives Storm Shaman a day-5 start: zero weight on day 4, positive weight on day
        // 6. Ancient Warden joins the bosses, while Prime Golem, Golitah and Ancient Warden stay
        // out of the normal spawn list.
        var loop = world.Add<GameLoop>();
        var shaman = loop.mobs.Single(s => s.mob.name == "Storm Shaman");
        Assert.Equal(5, shaman.dayStart);
        loop.CalculateSpawnWeights(4);
        Assert.Equal(0f, shaman.currentWeight);
        loop.CalculateSpawnWeights(6);
        Assert.True(shaman.currentWeight > 0f);
        Assert.Contains(loop.bosses, b => b.name == "Ancient Warden");
        Assert.DoesNotContain(loop.mobs, s => s.mob.name is "Prime Golem" or "Golitah" or "Ancient Warden");
    }

    [Fact]
    public void GoldenGoblinKillDropsDayScaledGoldChiefsTurnEliteAndBobFiresVolleys()
    {
        using var world = new T3World(day: 1);
        var spawner = world.Spawner("Goblin Chief");
        var golden = world.Spawn(spawner, T3World.Type(spawner, "Golden Goblin"));
        var chief = world.Spawn(spawner, T3World.Type(spawner, "Goblin Chief"));
        Host.Frames(3);

        Assert.NotNull(golden.GetComponent<GoldenGoblinMarker>());
        // On day 1 a golden goblin kill drops one stack of 650 coins; the drop is rooted so
        // Dispose removes it.
        golden.GetComponent<HitableMob>().OnKill(Vector3.zero);
        var drops = world.Items.list.Values.Select(go => go.GetComponent<Item>()).Where(i => i?.item?.name == "Coin").ToArray();
        Assert.Equal(650, Assert.Single(drops).item.amount);
        foreach (var drop in drops) world.Root(drop.gameObject);

        var hitable = chief.GetComponent<HitableMob>();
        // A Goblin Chief spawned at multiplier 1 ends with at least 1.6 and 160 hp, full at spawn.
        Assert.True(chief.multiplier >= 1.6f);
        Assert.Equal(160, hitable.maxHp);
        Assert.Equal(160, hitable.hp);

        // HitableMob and ProjectileController are added inside before, so they exist when Bob's
        // object is first activated.
        var bob = world.Add<BobMob>(b => { b.gameObject.AddComponent<HitableMob>(); b.projectileController = b.gameObject.AddComponent<ProjectileController>(); });
        // nextVolley is private and read through reflection.
        var nextVolley = HarmonyLib.AccessTools.Field(typeof(ReplayableBobPatterns), "nextVolley");
        // After 17 s with no target the next volley time is not in the future. Once a target is
        // set, one frame schedules the following volley 18 to 24 s ahead.
        EngineLoop.Frame(17f);
        Assert.True((float)nextVolley.GetValue(bob.GetComponent<ReplayableBobPatterns>()) <= Time.time);
        bob.target = chief.transform;
        EngineLoop.Frame();
        Assert.InRange((float)nextVolley.GetValue(bob.GetComponent<ReplayableBobPatterns>()) - Time.time, 18f, 24f);
    }

    [Fact]
    public void HostCommandsRaiseBloodMoonAndSummonTheMerchantNightTwoCampsAndWyvernsStayOnLand()
    {
        // Declared first, the biome scope is disposed last, after T3World.
        using var island = new BiomeWorld.Scope();
        using var world = new T3World(seed: 1315, day: 1);
        BiomeWorld.Island();
        var spawner = world.Spawner("Woodman");
        var chat = world.Add<ChatBox>(c => c.messages = c.gameObject.AddComponent<TextMeshProUGUI>());
        // Day time 0.6 counts as night here; one frame confirms no blood moon starts on its own.
        DayCycle.time = 0.6f;
        Host.Frames(1);
        Assert.False(ReplayableEventState.BloodMoonActive);

        // As a client, /bloodmoon is refused with a chat message and no blood moon follows.
        LocalClient.serverOwner = false;
        chat.SendMessage("/bloodmoon");
        Assert.Contains("Only the lobby host can use Replayable event commands.", chat.messages.text);
        Host.Frames(1);
        Assert.False(ReplayableEventState.BloodMoonActive);

        // As host, the same command starts the blood moon on the next frame.
        LocalClient.serverOwner = true;
        chat.SendMessage("/bloodmoon");
        Host.Frames(1);
        Assert.True(ReplayableEventState.BloodMoonActive);
        // During it, a goblin spawned at 1 and 1.75 gets 1.35 and 2.0125; the latter equals 1.75 ×
        // 1.15.
        var mob = world.Spawn(spawner, T3World.Type(spawner, "Goblin"), 1f, 1.75f);
        Assert.Equal(1.35f, mob.multiplier, 4);
        Assert.Equal(2.0125f, mob.bossMultiplier, 4);

        // Moving to day time 0.2 ends the blood moon.
        DayCycle.time = 0.2f;
        Host.Frames(1);
        Assert.False(ReplayableEventState.BloodMoonActive);

        // /merchant spawns one Woodman that gets a merchant marker and stands at y 10.05.
        chat.SendMessage("/merchant");
        var merchant = world.Root(MobManager.Instance.mobs.Values.Single(m => m.mobType.name == "Woodman").gameObject);
        Host.Frames(1);
        Assert.NotNull(merchant.GetComponent<ReplayableMerchantMarker>());
        Assert.Equal(10.05f, merchant.transform.position.y, 3);

        // A wyvern requested at y -20 is placed at y 11.2 instead.
        int wyvern = MobManager.Instance.GetNextId();
        spawner.ServerSpawnNewMob(wyvern, T3World.Type(spawner, "Wyvern").id, new Vector3(3f, -20f, 3f));
        Assert.Equal(11.2f, world.Root(MobManager.Instance.mobs[wyvern].gameObject).transform.position.y, 3);

        // On night two, after two 1.3 s frames, there are three camps with six goblin guards above
        // y 10, and the merchant is not duplicated.
        world.Game.currentDay = 2;
        DayCycle.time = 0.6f;
        Host.Frames(1);
        EngineLoop.Frame(1.3f);
        EngineLoop.Frame(1.3f);
        // Guards are found by position and rooted before the asserts.
        var guards = MobManager.Instance.mobs.Values.Where(m => ReplayableEventState.IsCampGuardPosition(m.transform.position)).ToArray();
        foreach (var guard in guards) world.Root(guard.gameObject);
        Assert.Equal(1, MobManager.Instance.mobs.Values.Count(m => m.mobType.name == "Woodman"));
        Assert.Equal(3, ReplayableEventState.CampPositions.Count);
        Assert.Equal(6, guards.Count(m => m.mobType.name == "Goblin" && m.transform.position.y > 10f));
    }

    [Fact]
    public void BloodMoonsFollowTheLegacyEveryThirdNightSchedule()
    {
        _ = Started.Plugin;
        // IsBloodMoon is true on day 6 and false on day 7. WorldGenerationSchedule.BloodMoon gives
        // 3, 5, 7, 9 with 150 and 3, 9, 15 with 50, so its second argument changes the spacing.
        Assert.True(ReplayableEventState.IsBloodMoon(6));
        Assert.False(ReplayableEventState.IsBloodMoon(7));
        Assert.Equal(new[] { 3, 5, 7, 9 }, Enumerable.Range(0, 10).Where(d => WorldGenerationSchedule.BloodMoon(d, 150)).ToArray());
        Assert.Equal(new[] { 3, 9, 15 }, Enumerable.Range(0, 16).Where(d => WorldGenerationSchedule.BloodMoon(d, 50)).ToArray());
    }

    [Fact]
    public void EpicTotemRunsThreeHostWavesThenDropsOrangeRewards()
    {
        using var world = new T3World(seed: 0);
        world.Join(0, Vector3.zero);
        var spawner = world.Spawner();
        // GameLoop is given a single Goblin entry that is active from day 0.
        world.Add<GameLoop>(l => l.mobs = new[] { new GameLoop.MobSpawn { mob = T3World.Type(spawner, "Goblin"), dayStart = 0, dayPeak = 1, maxWeight = 1f } });
        // Shrines with ids 1–6, 22 and 25 are registered, and only 3, 6, 22 and 25 get an
        // EpicTotemController.
        var shrines = new[] { 1, 2, 3, 4, 5, 6, 22, 25 }.ToDictionary(id => id, id =>
        {
            var shrine = world.Add<ShrineInteractable>();
            shrine.SetId(id);
            ResourceManager.Instance.AddObject(id, shrine.gameObject);
            return shrine;
        });
        Assert.Equal(new[] { 3, 6, 22, 25 }, shrines.Where(p => p.Value.GetComponent<EpicTotemController>() != null).Select(p => p.Key).ToArray());

        var totem = shrines[3].GetComponent<EpicTotemController>();
        // Player 0 starts the totem on shrine 3.
        shrines[3].ServerExecute(0);
        // Each wave must hold TargetCount(wave, 1) mobs. All of them are killed, then four 0.6 s
        // frames pass before the next wave is checked.
        for (int wave = 1; wave <= 3; wave++)
        {
            Assert.Equal(wave, totem.CurrentWave);
            Assert.Equal(EpicTotemController.TargetCount(wave, 1), totem.CurrentMobIds.Length);
            foreach (int id in totem.CurrentMobIds) MobManager.Instance.mobs[id].hitable.OnKill(Vector3.zero);
            for (int i = 0; i < 4; i++) UnityEngine.EngineLoop.Frame(0.6f);
        }
        // After three waves the shrine object is destroyed, so Unity's destroyed-object check
        // makes it false. Exactly one orange powerup lies on the ground.
        Assert.False(shrines[3]);
        var rewards = world.Items.list.Values.Select(go => go.GetComponent<Item>()?.powerup).Where(p => p != null).ToArray();
        Assert.Single(rewards);
        Assert.All(rewards, p => Assert.Equal(Powerup.PowerTier.Orange, p.tier));
    }

    [Fact]
    public void LateJoinTotemSnapshotsApplyWithinBoundsOnly()
    {
        using var world = new T3World(seed: 0);
        var shrine = world.Add<ShrineInteractable>();
        shrine.SetId(6);
        ResourceManager.Instance.AddObject(6, shrine.gameObject);
        var totem = shrine.GetComponent<EpicTotemController>();
        // As a client, the totem state comes only from packet 254.
        LocalClient.serverOwner = false;

        // Packet 254 carries the shrine id, the wave, the id count and the mob ids; two frames
        // pass after each one.
        void Snapshot(int wave, params int[] ids)
        {
            LocalClient.packetHandlers[254](Started.Written(new object[] { 6, wave, ids.Length }.Concat(ids.Cast<object>()).ToArray()));
            Host.Frames(2);
        }
        // A wave-2 snapshot with two ids applies and marks the shrine started.
        Snapshot(2, 40, 41);
        Assert.Equal(2, totem.CurrentWave);
        Assert.Equal(new[] { 40, 41 }, totem.CurrentMobIds);
        Assert.True(shrine.started);
        // Wave 4, 27 ids, a repeated id and an empty id list are each rejected, and the wave-2
        // state stays.
        Snapshot(4, 42);
        Snapshot(1, Enumerable.Range(100, 27).ToArray());
        Snapshot(1, 43, 43);
        Snapshot(1);
        Assert.Equal(2, totem.CurrentWave);
        Assert.Equal(new[] { 40, 41 }, totem.CurrentMobIds);
    }

    // Seed 1 rolls "Defeat 3 weaker enemies" as day 3's easy contract.
    [Fact]
    public void DailyContractsAreSeededAndHostKillsCompleteTheWeakContract()
    {
        using var world = new T3World(seed: 1, day: 3);
        Host.Frames(1);
        var contracts = WorldContractService.Contracts;
        // Rewards rise 100, 250, 600 across the three contracts, and the first contract is the
        // weak-kill one.
        Assert.Equal(new[] { 100, 250, 600 }, contracts.Select(c => c.Reward).ToArray());
        var weak = contracts[0];
        Assert.Equal(WorldContractKind.KillWeak, weak.Kind);

        var spawner = world.Spawner();
        var goblins = Enumerable.Range(0, 3).Select(_ => world.Spawn(spawner, T3World.Type(spawner, "Goblin")).hitable).ToArray();
        // Killing the same goblin twice counts once.
        goblins[0].OnKill(Vector3.zero);
        goblins[0].OnKill(Vector3.zero);
        Assert.Equal(1, weak.Progress);
        goblins[1].OnKill(Vector3.zero);
        goblins[2].OnKill(Vector3.zero);
        // Three distinct kills complete the contract and queue its 100-coin reward.
        Assert.True(weak.Completed);
        Assert.Equal(100, WorldContractService.PendingRewardCoins);

        // By day 10 no contracts are offered.
        world.Game.currentDay = 10;
        Host.Frames(1);
        Assert.Empty(WorldContractService.Contracts);
    }

    [Fact]
    public void ClientsTakeHostContractProgressOnlyForTheirOwnDayAndSeed()
    {
        using var world = new T3World(seed: 1, day: 3);
        // As a client, contract progress arrives only through packet 273.
        LocalClient.serverOwner = false;
        Host.Frames(1);
        var weak = WorldContractService.Contracts[0];

        // Packet 273 carries day, seed, the contract count 3, then each contract's kind (shifted
        // by kindShift) and its progress.
        void Progress(int day, int seed, int kindShift, int progress)
            => LocalClient.packetHandlers[273](Started.Written(new object[] { day, seed, 3 }
                .Concat(WorldContractService.Contracts.SelectMany(c => new object[] { (int)c.Kind + kindShift, progress })).ToArray()));
        // A wrong day, a wrong seed or mismatched kinds are each ignored.
        Progress(2, 1, 0, 2);
        Progress(3, 2, 0, 2);
        Progress(3, 1, 1, 2);
        Assert.Equal(0, weak.Progress);
        // A matching packet sets progress to 2 without completing the contract.
        Progress(3, 1, 0, 2);
        Assert.Equal(2, weak.Progress);
        Assert.False(weak.Completed);
        // A later, lower value does not reduce progress.
        Progress(3, 1, 0, 1);
        Assert.Equal(2, weak.Progress);
    }
}
