/*
 * Checks the plugin's balance and safety rules on worlds built by SaveWorld. The rules cover
 * difficulty curves, survival tuning, damage multipliers and modifiers, and grave revive timing.
 * They also cover respawn placement, death drops kept above water, lifting a player out of
 * terrain, and continuing a Classic run after the dragon dies. Each world is disposed through a
 * using declaration. Tests that change a plugin setting reset it in a finally block, because
 * settings and the game's statics outlive the test.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MuckReforged.Tests;

public class SafetyTests
{
    /// <summary>
    /// Each row pairs a difficulty and day with the expected mob hp multiplier, damage multiplier
    /// and day length. For example, Normal on day 10 gives 2.93 and 2.6 with a 360 day, while Easy
    /// on day 0 falls below 1x to 0.9 and 0.4 with a 480 day.
    /// </summary>
    [Theory]
    [InlineData(GameSettings.Difficulty.Normal, 10, 2.93f, 2.6f, 360)]
    [InlineData((GameSettings.Difficulty)3, 10, 14.4f, 15.75f, 300)]
    [InlineData(GameSettings.Difficulty.Gamer, 25, 12.81f, 14.16f, 300)]
    [InlineData(GameSettings.Difficulty.Easy, 0, 0.9f, 0.4f, 480)]
    public void DifficultyCurvesSetMobMultipliersAndDayLength(GameSettings.Difficulty difficulty, int day, float hp, float damage, int dayLength)
    {
        _ = Started.Plugin;
        using var world = new SaveWorld();
        // Difficulty is set after SaveWorld, whose constructor installs fresh Normal settings, so
        // the row's value is the one read.
        GameManager.gameSettings.difficulty = difficulty;
        // The constructor's day 4 is replaced by the row's day before the multipliers are read.
        world.Game.currentDay = day;
        Assert.Equal(hp, world.Game.MobHpMultiplier(), 2);
        Assert.Equal(damage, world.Game.MobDamageMultiplier(), 2);
        Assert.Equal(dayLength, GameManager.gameSettings.DayLength());
        // With curves off, the hp multiplier falls back to 1 and a Normal day lasts 540 instead of
        // the curved 360.
        Plugin.Settings.EnableDifficultyCurves.Value = false;
        try
        {
            Assert.Equal(1f, world.Game.MobHpMultiplier());
            Assert.Equal(540, new GameSettings { difficulty = GameSettings.Difficulty.Normal }.DayLength());
        }
        finally { Plugin.Settings.EnableDifficultyCurves.Value = true; }
    }

    [Fact]
    public void ImpossibleTriplesTheGamerChestPriceCap()
    {
        _ = Started.Plugin;
        // Difficulty cast from 3 gets three times the Gamer cap, while Easy uses its own setting
        // unscaled.
        Assert.Equal(Plugin.Settings.GamerChestPriceCap.Value * 3f, BalanceCurves.ChestPriceCap((GameSettings.Difficulty)3));
        Assert.Equal(Plugin.Settings.EasyChestPriceCap.Value, BalanceCurves.ChestPriceCap(GameSettings.Difficulty.Easy));
    }

    [Fact]
    public void SurvivalTuningScalesMovementHungerAndSlidesButCreativeIsFree()
    {
        _ = Started.Plugin;
        float previousSpeed = Plugin.Settings.PlayerMoveSpeedMultiplier.Value;
        Plugin.Settings.PlayerMoveSpeedMultiplier.Value = 2f;
        try
        {
            using var world = new SaveWorld();
            // The doubled speed setting must show up in PlayerMovement's private moveSpeed field,
            // read here by reflection as 9000.
            Assert.Equal(9000f, (float)AccessTools.Field(typeof(PlayerMovement), "moveSpeed").GetValue(PlayerMovement.Instance));
            PlayerStatus status = PlayerStatus.Instance;
            // One simulated 1-second frame before Hunger: in Survival, hunger falls from 100 by
            // 0.1 scaled by 0.25, which is 0.025.
            EngineLoop.Frame(1f);
            status.Hunger();
            Assert.Equal(100f - 0.1f * 0.25f, status.hunger, 4);

            var movement = PlayerMovement.Instance;
            movement.grounded = true;
            movement.GetRb().velocity = new Vector3(5f, 0f, 0f);
            // Starting a crouch while grounded and moving at 5 on x costs stamina, taking it to
            // 90.
            movement.StartCrouch();
            Assert.Equal(90f, status.stamina, 3);
            // A Stamina tick right after the slide leaves it at 90.
            status.Stamina();
            Assert.Equal(90f, status.stamina, 3);

            // In Creative the same slide costs nothing, while hunger drops by 0.1 from 50 rather
            // than the Survival 0.025.
            GameManager.gameSettings.gameMode = GameSettings.GameMode.Creative;
            movement.StartCrouch();
            Assert.Equal(90f, status.stamina, 3);
            status.hunger = 50f;
            status.Hunger();
            Assert.Equal(50f - 0.1f, status.hunger, 4);
        }
        finally { Plugin.Settings.PlayerMoveSpeedMultiplier.Value = previousSpeed; }
    }

    [Fact]
    public void ResourceAndBuildDamageFollowTheirMultipliersAndModifiers()
    {
        _ = Started.Plugin;
        // Both multipliers are set before the world is built and put back to 1 in finally.
        Plugin.Settings.ResourceDamageMultiplier.Value = 2f;
        Plugin.Settings.BuildDamageMultiplier.Value = 0.5f;
        try
        {
            using var world = new SaveWorld();
            var rock = new GameObject("Rock").AddComponent<HitableRock>();
            rock.transform.SetParent(world.Root.transform);
            // With resource damage doubled, a 10-point hit leaves the rock at 80.
            rock.Hit(10, 0f, 0, Vector3.zero, 0);
            Assert.Equal(80, rock.hp);
            var wall = new GameObject("Wall").AddComponent<HitableResource>();
            wall.transform.SetParent(world.Root.transform);
            // Id 5000 plus an entry in ResourceManager.builds makes the wall take the 0.5 build
            // multiplier, so a 10-point hit leaves 95.
            wall.SetId(5000);
            ResourceManager.Instance.builds[5000] = wall.gameObject;
            wall.Hit(10, 0f, 0, Vector3.zero, -1);
            Assert.Equal(95, wall.hp);
            // The IndestructibleBuilds modifier blocks the next hit entirely; SaveWorld.Dispose
            // clears it afterwards.
            WorldModifierState.ApplyNow(new WorldModifierSettings { IndestructibleBuilds = true });
            wall.Hit(10, 0f, 0, Vector3.zero, -1);
            Assert.Equal(95, wall.hp);
        }
        finally
        {
            Plugin.Settings.ResourceDamageMultiplier.Value = 1f;
            Plugin.Settings.BuildDamageMultiplier.Value = 1f;
        }
    }

    [Fact]
    public void SpawnedGraveHalvesTheReviveTimer()
    {
        _ = Started.Plugin;
        using var world = new SaveWorld(true, 76561198000000006UL);
        var grave = new GameObject("Grave");
        grave.transform.SetParent(world.Root.transform);
        var revive = new GameObject("Revive").AddComponent<GraveInteract>();
        revive.transform.SetParent(grave.transform);
        revive.timeLeft = 30f;
        // SpawnGrave finds the grave by id 700 in ResourceManager.list and halves the timer of the
        // GraveInteract under it, from 30 to 15.
        ResourceManager.Instance.list[700] = grave;
        world.Game.SpawnGrave(Vector3.zero, 1, 700);
        Assert.Equal(15f, revive.timeLeft);
    }

    [Fact]
    public void RespawnGoesToTheGraveOrStaysInPlaceWithoutOne()
    {
        _ = Started.Plugin;
        using var world = new SaveWorld();
        PlayerManager local = GameManager.players[0];
        local.transform.position = new Vector3(10f, 5f, 10f);
        PlayerStatus.Instance.hp = 0f;
        // With no grave, the player respawns where it stood, lifted 3 units from y 5 to 8, with hp
        // restored to 100.
        world.Game.RespawnPlayer(0, Vector3.zero);
        Assert.Equal(new Vector3(10f, 8f, 10f), PlayerMovement.Instance.transform.position);
        Assert.Equal(100f, PlayerStatus.Instance.hp);

        var grave = new GameObject("Grave");
        grave.transform.SetParent(world.Root.transform);
        grave.transform.position = new Vector3(-20f, 2f, 4f);
        ResourceManager.Instance.list[701] = grave;
        // With a grave id set, the respawn goes to the grave instead, again 3 units up from y 2 to
        // 5. It then resets graveId to -1 and clears the dead flag.
        local.graveId = 701;
        local.dead = true;
        world.Game.RespawnPlayer(0, Vector3.zero);
        Assert.Equal(new Vector3(-20f, 5f, 4f), PlayerMovement.Instance.transform.position);
        Assert.Equal(-1, local.graveId);
        Assert.False(local.dead);
        // Id 42 has no player; the call must return without throwing.
        world.Game.RespawnPlayer(42, Vector3.zero);
    }

    [Fact]
    public void HostDeathDropsAreKeptAboveTheWater()
    {
        _ = Started.Plugin;
        using var world = new SaveWorld();
        // Water sits at y 2 and the dead player at y -6, below it.
        world.Water(2f);
        PlayerManager local = GameManager.players[0];
        local.transform.position = new Vector3(3f, -6f, 3f);
        local.dead = true;
        InventoryUI.Instance.allCells[1].currentItem = world.Stack(9);
        // Dying drops the 9 wood from cell 1 as one item at 2.9, which is 0.9 above the water. The
        // amount is unchanged and the host death-drop flag is cleared afterwards.
        PlayerStatus.Instance.PlayerDied();
        GameObject dropped = Assert.Single(ItemManager.Instance.list.Values);
        Assert.Equal(new Vector3(3f, 2.9f, 3f), dropped.transform.position);
        Assert.Equal(9, dropped.GetComponent<Item>().item.amount);
        Assert.False(DeathDropRecovery.HostDeathDropActive);
    }

    [Fact]
    public void PlayerSunkIntoTheTerrainIsLiftedOntoItsSurface()
    {
        _ = Started.Plugin;
        using var world = new SaveWorld();
        var terrain = new GameObject("Terrain");
        terrain.transform.SetParent(world.Root.transform);
        // A flat quad at y 10 spanning -50 to 50 on x and z serves as the terrain collider.
        var mesh = new Mesh { vertices = new[] { new Vector3(-50, 10, -50), new Vector3(-50, 10, 50), new Vector3(50, 10, 50), new Vector3(50, 10, -50) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        terrain.AddComponent<MapDisplay>().meshCollider = terrain.AddComponent<MeshCollider>();
        mesh.RecalculateBounds();
        terrain.GetComponent<MeshCollider>().sharedMesh = mesh;
        world.Water(0f);
        // The player starts at y 7, 3 units under the surface.
        PlayerMovement.Instance.transform.position = new Vector3(4f, 7f, 4f);
        // Ten 0.25-second frames give the recovery time to run, and the log written meanwhile is
        // kept for the check below.
        string log = SaveWorld.Logged(() => { for (int i = 0; i < 10; i++) EngineLoop.Frame(0.25f); });
        // The player ends at 11.15, 1.15 above the surface, and the rigidbody position must match
        // the transform.
        Assert.Equal(new Vector3(4f, 11.15f, 4f), PlayerMovement.Instance.transform.position);
        Assert.Contains("Recovered player from a surface terrain depression", log);
        Assert.Equal(PlayerMovement.Instance.transform.position, PlayerMovement.Instance.GetRb().position);
    }

    [Fact]
    public void DragonDeathAfterTheBoatLeftKeepsAClassicRunGoingAndSaves()
    {
        _ = Started.Plugin;
        int previousSlot = Plugin.Settings.ActiveSaveSlot.Value;
        // Slot 12 is cleared before and after, so the file checked can only come from this run.
        Plugin.Settings.ActiveSaveSlot.Value = 12;
        SaveWorld.ClearSlot(12);
        try
        {
            using var world = new SaveWorld();
            var water = world.Water(3f);
            Host.Frames(1);
            GameManager.gameSettings.gameMode = GameSettings.GameMode.Survival;
            world.Game.boatLeft = true;
            // In Survival, the dragon's death after the boat left leaves boatLeft set.
            Object.DestroyImmediate(new GameObject("Dragon").AddComponent<Dragon>().gameObject);
            Assert.True(world.Game.boatLeft);

            GameManager.gameSettings.gameMode = GameSettings.GameMode.Classic;
            water.position = new Vector3(0f, 40f, 0f);
            // In Classic, the dragon's death clears boatLeft, moves the water from 40 back to its
            // starting 3, keeps the state Playing and saves slot 12.
            string log = SaveWorld.Logged(() => Object.DestroyImmediate(new GameObject("Dragon").AddComponent<Dragon>().gameObject));
            Assert.False(world.Game.boatLeft);
            Assert.Equal(3f, water.position.y);
            Assert.Equal(GameManager.GameState.Playing, GameManager.state);
            Assert.Contains("Saved run slot 12", log);
            Assert.True(File.Exists(SaveWorld.SlotFile(12)));

            // As a client with fresh handlers, the continue packet carrying 5 clears boatLeft and
            // puts the water at the packet's height of 5.
            LocalClient.InitializeClientData();
            LocalClient.serverOwner = false;
            world.Game.boatLeft = true;
            water.position = new Vector3(0f, 40f, 0f);
            LocalClient.packetHandlers[VictoryContinuation.ContinuePacketId](Started.Written(5f));
            Assert.False(world.Game.boatLeft);
            Assert.Equal(5f, water.position.y);
        }
        finally
        {
            SaveWorld.ClearSlot(12);
            Plugin.Settings.ActiveSaveSlot.Value = previousSlot;
        }
    }
}
