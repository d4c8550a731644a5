/*
 * Tests for the artifact (powerup) features, run against an in-process T3World with joined
 * clients. Each test builds chests or other interactables, registers them with ResourceManager
 * under an id, and then drives the server through ServerHandle.ItemInteract and the raw packet
 * handlers 240 (choose an offered artifact) and 230 (rainbow chest request), with payloads built
 * by Started.Written. The asserts then read the client's powerup stacks, its stats, the world's
 * dropped items and the packets that were sent. Offer tokens can be negative: Id maps a negative
 * token back to a powerup index, and such tokens grant 5 stacks instead of 1.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MuckReforged.Tests;

/// <summary>
/// Test interactable that records the client id of each ServerExecute call, so a test can see
/// whether the server let an interact through.
/// </summary>
internal sealed class ProbeInteract : MonoBehaviour, Interactable
{
    internal readonly List<int> Executed = new();
    public void Interact() { }
    public void LocalExecute() { }
    public void AllExecute() { }
    public void ServerExecute(int fromClient = -1) => Executed.Add(fromClient);
    public void RemoveObject() { }
    public string GetName() => "Probe";
    public bool IsStarted() => false;
}

public class ArtifactTests
{
    /// <summary>
    /// Whether a chest stays ordinary depends on id and price: later asserts show that id 10 at
    /// price 200 ends up mythical at price 600, id 2 at price 100 ends up a free rainbow chest, and
    /// id 2 at price 200 is not mythical.
    /// </summary>
    static LootContainerInteract Chest(T3World world, int id, int price)
    {
        var chest = world.Add<LootContainerInteract>(c => { c.price = price; c.white = 1f; c.blue = 1f; c.gold = 1f; });
        ResourceManager.Instance.AddObject(id, chest.gameObject);
        chest.SetId(id);
        return chest;
    }

    /// <summary>
    /// The payload is just the object id.
    /// </summary>
    static void ItemInteract(int fromClient, int id) => ServerHandle.ItemInteract(fromClient, Started.Written(id));

    /// <summary>
    /// Handler 240 reads the chest id and then the chosen offer token.
    /// </summary>
    static void Choose(int fromClient, int chest, int token) => Server.PacketHandlers[240](fromClient, Started.Written(chest, token));

    /// <summary>
    /// A negative token is the bitwise complement of a powerup index, so -4 gives 3, while 3 stays
    /// 3.
    /// </summary>
    static int Id(int token) => token < 0 ? ~token : token;

    [Fact]
    public void PowerupFormulasFollowTheCappedCurvesAndJuiceRunsOut()
    {
        using var world = new T3World();
        var inventory = world.Add<PowerupInventory>();
        // Builds a stack array as long as the powerup list, with count at the named powerup's
        // index and zero everywhere else.
        int[] Stacks(string name, int count) { var s = new int[world.Items.allPowerups.Count]; s[world.PowerupId(name)] = count; return s; }

        // Piggybank at 3 stacks: the first stack gives +20% and the next two +10% each, so 1 + 0.2
        // + 0.1 + 0.1 = 1.4.
        Assert.Equal(1.4f, inventory.GetLootMultiplier(Stacks("Piggybank", 3)), 4);
        // With 10 per stack and a cap of 50 stacks, 60 stacks give the same 500 as 50 stacks.
        Assert.Equal(500, inventory.GetHpMultiplier(Stacks("Red Pill", 60)));
        Assert.Equal(200, inventory.GetShield(Stacks("Blue Pill", 20)));
        Assert.Equal(1.5f, inventory.GetJuiceMultiplier(Stacks("Juice", 1)), 4);
        Assert.Equal(2, inventory.GetExtraJumps(Stacks("Janniks Frog", 2)));

        inventory.AddPowerup("Juice", world.PowerupId("Juice"), -1);
        inventory.StartJuice();
        // Juice runs out between 1.9 and 2.1 seconds of frame time: it is still 1.5 after 1.9 s
        // and back to 1 after another 0.2 s.
        Assert.Equal(1.5f, inventory.GetAttackSpeedMultiplier(null), 4);
        EngineLoop.Frame(1.9f);
        Assert.Equal(1.5f, inventory.GetAttackSpeedMultiplier(null), 4);
        EngineLoop.Frame(0.2f);
        Assert.Equal(1f, inventory.GetAttackSpeedMultiplier(null), 4);
    }

    [Theory]
    [InlineData("Red Pill", 2, "Max HP: 120 → 130 (10/stack, max 50)")]
    [InlineData("Piggybank", 0, "Bonus loot: +0% → +20% (first +20%, then +10%; cap 200%)")]
    public void ArtifactCardsDescribeTheNextStack(string name, int current, string expected)
    {
        // The value is thrown away, so the line is only there for what reading Started.Plugin sets
        // up before Describe runs.
        _ = Started.Plugin;
        Assert.Equal(expected, ArtifactEffectFormatter.Describe(name, current));
    }

    [Fact]
    public void ClientOpeningAChestGetsOneOfThreeOfferedArtifactsOnce()
    {
        using var world = new T3World(seed: 0);
        // Player 0 stands 60 units away, so only client 1 is near the chest.
        world.Join(0, new Vector3(60f, 0f, 0f));
        var client = world.Join(1, new Vector3(1f, 0f, 0f));
        var chest = Chest(world, 3, 50);
        Assert.Null(chest.GetComponent<RainbowChestMarker>());
        int[] offered = ArtifactChoiceService.GenerateChoices(chest, 1);
        // All three offers must be different powerups once negative tokens are mapped back to
        // indexes.
        Assert.Equal(3, offered.Select(Id).Distinct().Count());

        ItemInteract(1, 3);
        Assert.True(chest.IsStarted());
        Assert.Equal(1, client.stats["Chests"]);
        int unoffered = Enumerable.Range(0, world.Items.allPowerups.Count).First(id => !offered.Select(Id).Contains(id));
        // A token that was never offered is ignored and grants nothing.
        Choose(1, 3, unoffered);
        Assert.Equal(0, client.powerups.Sum());

        Choose(1, 3, offered[1]);
        Assert.Equal(offered[1] < 0 ? 5 : 1, client.powerups[Id(offered[1])]);
        Assert.Equal(1, client.stats["Powerups"]);
        // A second choice, and a second interact with the same chest, grant nothing and do not
        // count another opened chest.
        Choose(1, 3, offered[2]);
        ItemInteract(1, 3);
        Assert.Equal(0, client.powerups[Id(offered[2])]);
        Assert.Equal(1, client.stats["Chests"]);
    }

    [Fact]
    public void ExpiredChestOfferRefundsItsFirstArtifact()
    {
        using var world = new T3World(seed: 0);
        var client = world.Join(1, new Vector3(1f, 0f, 0f));
        var chest = Chest(world, 3, 50);
        int[] offered = ArtifactChoiceService.GenerateChoices(chest, 1);
        ItemInteract(1, 3);

        // Moving unscaled time 1801 seconds forward makes the open offer expire, so the next
        // choice is refused and the first offered artifact drops as a world item instead.
        Time.unscaledTime += 1801f;
        Choose(1, 3, offered[0]);
        Assert.Equal(0, client.powerups.Sum());
        var refund = world.Items.list.Values.Select(go => world.Root(go).GetComponent<Item>()?.powerup).Where(p => p != null);
        Assert.Equal(Id(offered[0]), Assert.Single(refund).id);

        var mythical = Chest(world, 10, 200);
        int[] mythicalOffer = ArtifactChoiceService.GenerateChoices(mythical, 1);
        ItemInteract(1, 10);
        Time.unscaledTime += 1801f;
        Choose(1, 10, mythicalOffer[0]);
        // The refund is the item added last, so it has the highest key in the item list.
        int lootId = world.Items.list.Keys.Max();
        Assert.Equal(Id(mythicalOffer[0]), world.Root(world.Items.list[lootId]).GetComponent<Item>().powerup.id);
        Assert.True(MythicalArtifactService.IsMythicalDrop(lootId, Id(mythicalOffer[0])));
    }

    [Fact]
    public void NonChestItemInteractStillReachesPickupValidation()
    {
        using var world = new T3World();
        world.Join(1, Vector3.zero);
        var near = world.Add<ProbeInteract>();
        var far = world.Add<ProbeInteract>();
        // The client stands at the origin, so only the probe at 40 units is too far away to pass
        // pickup validation.
        far.transform.position = new Vector3(40f, 0f, 0f);
        ResourceManager.Instance.AddObject(50, near.gameObject);
        ResourceManager.Instance.AddObject(51, far.gameObject);

        ItemInteract(1, 50);
        ItemInteract(1, 51);
        Assert.Equal(new[] { 1 }, near.Executed);
        Assert.Empty(far.Executed);
    }

    [Fact]
    public void PricedChestsTurnMythicalAndMythicalPickupsLiftDefenseAndCritCaps()
    {
        using var world = new T3World(seed: 0);
        var client = world.Join(1, new Vector3(1f, 0f, 0f));
        var mythical = Chest(world, 10, 200);
        var ordinary = Chest(world, 2, 200);
        Assert.NotNull(mythical.GetComponent<MythicalChestMarker>());
        Assert.Equal(600, mythical.price);
        Assert.Null(ordinary.GetComponent<MythicalChestMarker>());

        int[] offered = ArtifactChoiceService.GenerateChoices(mythical, 1);
        // xUnit's Subset checks that every offered token is one of the mythical choice ids.
        Assert.Subset(MythicalArtifactService.GetMythicalChoiceIds().ToHashSet(), offered.ToHashSet());
        // Resets the stored achievement flag and starts recording packets, so the grant can be
        // checked on the wire.
        PlayerPrefs.SetInt("MuckReplayable.Achievement.rich", 0);
        SentPackets.Start();
        ItemInteract(1, 10);
        Assert.False(ReplayableAchievementService.IsUnlocked("rich"));
        // The server does not unlock "rich" locally; it sends client 1 a packet with id 269, byte
        // 2 and the name "rich".
        Assert.Contains(SentPackets.Sent, s => s.to == 1 && new Packet(s.data) is var grant && grant.ReadInt() == 269 && grant.ReadByte() == 2 && grant.ReadString() == "rich");
        Choose(1, 10, offered[0]);
        // A mythical choice grants 5 stacks, and here the token is used directly as the index.
        Assert.Equal(5, client.powerups[offered[0]]);

        var inventory = world.Add<PowerupInventory>();
        Assert.Equal(50f, MythicalArtifactService.DefenseCap(null));
        for (int i = 0; i < 3; i++) MythicalArtifactService.ApplyLocalPickup(world.PowerupId("Danis Milk"));
        // Three local Danis Milk pickups raise the defense cap from 50 to 80.
        Assert.Equal(80f, MythicalArtifactService.DefenseCap(null));
        for (int i = 0; i < 2; i++) MythicalArtifactService.ApplyLocalPickup(world.PowerupId("Horseshoe"));
        Assert.Equal(ArtifactBalance.Crit(8) + 2f, inventory.GetCritChance(null), 4);
    }

    [Fact]
    public void RainbowChestSellsFiveReelsToANearbyClientOnlyWhileTheGameIsPlaying()
    {
        using var world = new T3World(seed: 0);
        world.Join(0, new Vector3(60f, 0f, 0f));
        var client = world.Join(1, new Vector3(1f, 0f, 0f));
        var chest = Chest(world, 2, 100);
        Assert.NotNull(chest.GetComponent<RainbowChestMarker>());
        Assert.Equal(0, chest.price);
        Assert.StartsWith("Rainbow Chest — Free To Start", chest.GetName());
        int[] reels = RainbowChestService.GenerateChoices(2, 0, 1, 0);
        Assert.Equal(5, reels.Length);

        // Handler 230 gets chest id 2, a 0, the operation number and a long value; operations 0 to
        // 2 run in order.
        void Request(int operation) => Server.PacketHandlers[230](1, Started.Written(2, 0, operation, 77L));
        GameManager.state = GameManager.GameState.Loading;
        // While the game state is Loading, every request is ignored: the chest stays closed and no
        // chest is counted.
        for (int operation = 0; operation < 3; operation++) Request(operation);
        Assert.False(chest.IsStarted());
        Assert.Equal(0, client.stats["Chests"]);

        GameManager.state = GameManager.GameState.Playing;
        for (int operation = 0; operation < 3; operation++) Request(operation);
        Assert.True(chest.IsStarted());
        Assert.Equal(1, client.stats["Chests"]);
        Assert.Equal(1, RainbowChestService.OpenedCount);

        Choose(1, 2, reels[0]);
        int matches = reels.Count(token => token == reels[0]);
        // The reward is MatchReward of how many reels show the first reel's token, times 5 when
        // that token is negative.
        Assert.Equal(RainbowChestRules.MatchReward(matches) * (reels[0] < 0 ? 5 : 1), client.powerups[Id(reels[0])]);
    }
}
