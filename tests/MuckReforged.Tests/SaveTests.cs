/*
 * Covers the run save system: slot files with backup, recovery and trash; F5 and new-day
 * autosaves; and restoring a queued slot into the next generated world. It also covers the co-op
 * checkpoint that freezes time until peers acknowledge, and late-join lobby data with snapshot
 * replay. SaveWorld builds the hosted world each test uses. It installs fresh settings, adds the
 * managers, gives the local player four inventory cells, runs world generation to completion and
 * registers peers. Its Dispose resets the save services and statics in a fixed order. Logged
 * captures plugin log text written during an action, and many assertions read that text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Steamworks;
using UnityEngine;
using Xunit;

namespace MuckReforged.Tests;

// A hosted world on the stand-in: the managers a save reads, a local player with inventory, and optional peers.
sealed class SaveWorld : IDisposable
{
    /// <summary>
    /// Root holds the managers, the local player and the water; peer objects live outside it and
    /// are destroyed separately.
    /// </summary>
    internal readonly GameObject Root = new("Save Test World");
    /// <summary>
    /// Wood is the only item template, registered at allItems[0], and Stack copies it.
    /// </summary>
    internal readonly InventoryItem Wood;
    internal readonly GameManager Game;

    internal SaveWorld(bool host = true, params ulong[] peers)
    {
        // Settings are rebuilt with seed 1234, Normal difficulty and Survival mode on every
        // construction, so one test's changes don't carry into the next world.
        GameManager.gameSettings = new GameSettings { Seed = 1234, difficulty = GameSettings.Difficulty.Normal, gameMode = GameSettings.GameMode.Survival };
        LocalClient.serverOwner = host;
        Time.timeScale = 1f;
        Root.AddComponent<LocalClient>().myId = 0;
        Root.AddComponent<SteamManager>().PlayerSteamId = SteamClient.SteamId;
        Wood = ScriptableObject.CreateInstance<InventoryItem>();
        Wood.name = "Wood"; Wood.stackable = true; Wood.max = 100;
        var items = Root.AddComponent<ItemManager>();
        items.allItems[0] = Wood;
        Root.AddComponent<ResourceManager>();
        Root.AddComponent<ChestManager>();
        Root.AddComponent<BuildManager>();
        var player = new GameObject("Local Player");
        player.transform.SetParent(Root.transform);
        player.AddComponent<Rigidbody>();
        player.AddComponent<PlayerMovement>();
        player.AddComponent<PlayerStatus>();
        var inventory = player.AddComponent<InventoryUI>();
        // There are four cells, 0 to 3. FillCellList runs only after allCells is assigned.
        inventory.allCells = Enumerable.Range(0, 4).Select(i => new GameObject("Cell " + i).AddComponent<InventoryCell>()).ToArray();
        inventory.FillCellList();
        player.AddComponent<PowerupInventory>();
        // Legacy generation settings are set pending before the GameManager is created and its
        // generation routine started.
        WorldGenerationRuntime.SetPending(WorldGenerationSettings.Legacy());
        Game = Root.AddComponent<GameManager>();
        Game.StartCoroutine(Game.GenerateWorldRoutine());
        // Frames are pumped until generation stops building, capped at 600 so a stalled build
        // can't loop forever. The assert then fails, with the encoded active settings as its
        // message, if generation is still building or has failed.
        for (int frame = 0; frame < 600 && WorldGenerationRuntime.Building; frame++) Host.Frames(1);
        Assert.False(WorldGenerationRuntime.Building || WorldGenerationRuntime.Failed, WorldGenerationRuntime.Active.Encode());
        // The world is marked Playing on day 4, the day later seen in save summaries and lobby
        // data.
        GameManager.state = GameManager.GameState.Playing;
        Game.currentDay = 4;
        // Clients are reset after generation and before peers are added, so the only clients are
        // the ids 1 to peers.Length registered next.
        Server.clients = new Dictionary<int, Client>();
        // The local player is entry 0 in GameManager.players, matching LocalClient.myId.
        GameManager.players[0] = player.AddComponent<PlayerManager>();
        for (int i = 0; i < peers.Length; i++) AddPeer(i + 1, peers[i]);
    }

    internal void AddPeer(int id, ulong steam)
    {
        // A peer is a ready client with the given Steam id, plus a PlayerManager on its own object
        // outside Root.
        Server.clients[id] = new Client(id) { player = new Player { id = id, steamId = new SteamId { Value = steam }, ready = true } };
        GameManager.players[id] = new GameObject("Peer " + id).AddComponent<PlayerManager>();
    }

    // A stack of the world's Wood, as an inventory cell holds it.
    internal InventoryItem Stack(int amount)
    {
        var stack = ScriptableObject.CreateInstance<InventoryItem>();
        // CreateInstance gives each stack its own object, so two cells never share one
        // InventoryItem.
        stack.Copy(Wood, amount);
        return stack;
    }

    // The world's water plane at the height.
    internal Transform Water(float y)
    {
        var water = new GameObject("Water");
        water.transform.SetParent(Root.transform);
        water.transform.position = new Vector3(0f, y, 0f);
        // The returned transform lets tests move the water and check where the code puts it back.
        Root.AddComponent<World>().water = water.transform;
        return water.transform;
    }

    /// <summary>
    /// Slot n lives at ConfigPath/MuckReforged/Saves/slot{n}.mucksave; the backup and temp files
    /// add .bak or .tmp to that name.
    /// </summary>
    internal static string SlotFile(int slot) => Path.Combine(Paths.ConfigPath, "MuckReforged", "Saves", $"slot{slot}.mucksave");

    internal static void ClearSlot(int slot)
    {
        // The main, .bak and .tmp files are each deleted if present, so a cleared slot leaves no
        // file to recover from.
        foreach (string suffix in new[] { "", ".bak", ".tmp" })
            if (File.Exists(SlotFile(slot) + suffix)) File.Delete(SlotFile(slot) + suffix);
    }

    // Text the plugin logged while the action ran.
    internal static string Logged(Action action)
    {
        // The log's length before the action marks where its output begins, with a missing file
        // counted as 0. LogSince then returns only text past that offset.
        long start = File.Exists(ItemShop.LogPath) ? new FileInfo(ItemShop.LogPath).Length : 0;
        action();
        return ItemShop.LogSince(start);
    }

    public void Dispose()
    {
        // The save services are reset first, while the world still exists: the checkpoint barrier,
        // the late-join gate, the pending load and the participant session, and then the modifiers
        // go back to defaults.
        SaveCheckpointSafety.ResetBarrier();
        SaveLateJoinGate.Reset();
        RunSaveService.CancelPendingLoad();
        ParticipantSaves.EndSession();
        WorldModifierState.ApplyNow(new WorldModifierSettings());
        Server.clients = new Dictionary<int, Client>();
        // Player objects are destroyed before Root, including peers not parented under it, and the
        // table is then cleared.
        foreach (PlayerManager manager in GameManager.players.Values) if (manager != null) UnityEngine.Object.DestroyImmediate(manager.gameObject);
        GameManager.players.Clear();
        UnityEngine.Object.DestroyImmediate(Root);
        GameManager.instance = null;
        // State returns to Loading and time scale to 1, undoing any freeze left by a checkpoint or
        // late-join test.
        GameManager.state = GameManager.GameState.Loading;
        LocalClient.serverOwner = false;
        LocalClient.instance = null;
        Time.timeScale = 1f;
    }
}

public class SaveTests
{
    [Fact]
    public void F5SaveWritesSlotWithParticipantsAndModifiersThatReadsBackEqual()
    {
        _ = Started.Plugin;
        int previousSlot = Plugin.Settings.ActiveSaveSlot.Value;
        // Slot 3 becomes the active slot so F5 writes there; it is cleared first so its summary
        // starts out missing.
        Plugin.Settings.ActiveSaveSlot.Value = 3;
        SaveWorld.ClearSlot(3);
        try
        {
            using var world = new SaveWorld();
            Assert.False(RunSaveService.GetSummary(3).Exists);
            var modifiers = new WorldModifierSettings { InfiniteCoins = true, NoHunger = true, EpicWorld = true };
            // Three modifiers are applied and one participant record is seeded so that both
            // round-trip through the file.
            WorldModifierState.ApplyNow(modifiers);
            var peer = new PlayerRunSave { Hp = 42f, Hunger = 17f, PendingContractCoins = 7, Position = new Vec3(new Vector3(1, 2, 3)) };
            ParticipantSaves.Reset(new[] { new ParticipantSave { SteamId = 76561198000000001UL, Player = peer } });
            // The 9 wood in cell 2 and hp 63 are the values read back below.
            InventoryUI.Instance.allCells[2].currentItem = world.Stack(9);
            PlayerStatus.Instance.hp = 63f;

            string log = SaveWorld.Logged(() =>
            {
                // F5 is held for one frame and released on the next, so the save sees a single
                // press.
                Input.SetKey(KeyCode.F5, true);
                Host.Frames(1);
                Input.SetKey(KeyCode.F5, false);
                Host.Frames(1);
            });

            Assert.True(File.Exists(SaveWorld.SlotFile(3)), log);
            // Day 4 comes from SaveWorld, and inventory 1 counts the one occupied cell.
            Assert.Contains("Saved run slot 3: day 4, inventory 1", log);
            Assert.Equal(modifiers.ToMask(), RunSaveService.GetWorldModifiers(3).ToMask());
            RunSaveSummary summary = RunSaveService.GetSummary(3);
            Assert.True(summary.Exists);
            Assert.Equal((4, 1234, modifiers.ToMask()), (summary.Day, summary.Seed, summary.ModifierMask));
            // QueueSlot reads the file into RunSaveService.Pending, which is then checked field by
            // field, and also sets the slot's modifiers as pending.
            Assert.True(RunSaveService.QueueSlot(3));
            RunSaveData read = RunSaveService.Pending;
            ParticipantSave saved = Assert.Single(read.Participants);
            Assert.Equal(76561198000000001UL, saved.SteamId);
            // Position.Z of 3 is the third component of the seeded (1, 2, 3).
            Assert.Equal((42f, 17f, 7, 3f), (saved.Player.Hp, saved.Player.Hunger, saved.Player.PendingContractCoins, saved.Player.Position.Z));
            Assert.Equal(63f, read.Player.Hp);
            ItemStackSave stack = Assert.Single(read.Player.Inventory);
            Assert.Equal((2, "Wood", 9), (stack.Cell, stack.ItemName, stack.Amount));
            Assert.Equal(modifiers.ToMask(), WorldModifierState.Pending.ToMask());
        }
        finally
        {
            // Pending modifiers left by QueueSlot are cleared so the next generated world starts
            // without them.
            WorldModifierState.SetPending(new WorldModifierSettings());
            Plugin.Settings.ActiveSaveSlot.Value = previousSlot;
        }
    }

    [Fact]
    public void QueuedSlotIsRestoredIntoTheNextGeneratedWorld()
    {
        _ = Started.Plugin;
        SaveWorld.ClearSlot(13);
        // The first world is given day 8, hp 21, 12 wood in cell 1 and a new position, and is
        // saved straight to slot 13.
        using (var world = new SaveWorld())
        {
            InventoryUI.Instance.allCells[1].currentItem = world.Stack(12);
            PlayerStatus.Instance.hp = 21f;
            PlayerMovement.Instance.transform.position = new Vector3(30f, 9f, -4f);
            world.Game.currentDay = 8;
            Assert.True(RunSaveService.SaveSlot(13, false));
        }
        // Queuing between the two worlds leaves the load pending when the next SaveWorld
        // generates.
        Assert.True(RunSaveService.QueueSlot(13));
        using (var world = new SaveWorld())
        {
            // Ten frames let the restore run; it replaces the constructor's day 4 with 8 and
            // clears Pending.
            string log = SaveWorld.Logged(() => Host.Frames(10));
            Assert.Contains("Restored run: day 8", log);
            Assert.Null(RunSaveService.Pending);
            Assert.Equal(8, world.Game.currentDay);
            Assert.Equal(21f, PlayerStatus.Instance.hp);
            Assert.Equal(12, InventoryUI.Instance.allCells[1].currentItem.amount);
            Assert.Equal(new Vector3(30f, 9f, -4f), PlayerMovement.Instance.transform.position);
        }
        SaveWorld.ClearSlot(13);
    }

    [Fact]
    public void SlotFilesAreRecoveredFromBackupEditedOnlyOutsideAGameAndArchivedToTrash()
    {
        _ = Started.Plugin;
        SaveWorld.ClearSlot(4);
        using (var world = new SaveWorld())
        {
            // Saving twice makes the second write keep the first, day 4, as the .bak file.
            Assert.True(RunSaveService.SaveSlot(4, false));
            world.Game.currentDay = 6;
            Assert.True(RunSaveService.SaveSlot(4, false));
            Assert.True(File.Exists(SaveWorld.SlotFile(4) + ".bak"));
            // While a game is running, editing the slot's modifiers or archiving it is refused.
            Assert.False(RunSaveService.UpdateWorldModifiers(4, new WorldModifierSettings { NoHunger = true }));
            Assert.False(RunSaveService.ArchiveSlot(4));
        }
        // Corrupting the main file forces QueueSlot to fall back to the backup, which holds day 4
        // rather than 6.
        File.WriteAllText(SaveWorld.SlotFile(4), "not a save");
        string log = SaveWorld.Logged(() => Assert.True(RunSaveService.QueueSlot(4)));
        Assert.Contains("Recovered slot 4 from its backup file.", log);
        Assert.Equal(4, RunSaveService.Pending.Day);
        // The queued load and its pending modifiers are dropped so they can't reach a later world.
        RunSaveService.CancelPendingLoad();
        WorldModifierState.SetPending(new WorldModifierSettings());

        // With no game running, the same edit succeeds and reads back.
        Assert.True(RunSaveService.UpdateWorldModifiers(4, new WorldModifierSettings { NoHunger = true }));
        Assert.True(RunSaveService.GetWorldModifiers(4).NoHunger);
        // Archiving moves the slot's files, .bak included, into a Trash folder matching slot4-*,
        // leaving no summary or main file; the folder is deleted at the end.
        log = SaveWorld.Logged(() => Assert.True(RunSaveService.ArchiveSlot(4)));
        Assert.Contains("Moved world slot 4 to recoverable trash: ", log);
        Assert.False(RunSaveService.GetSummary(4).Exists);
        Assert.False(File.Exists(SaveWorld.SlotFile(4)));
        string trash = Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(SaveWorld.SlotFile(4)), "Trash"), "slot4-*").Single();
        Assert.True(File.Exists(Path.Combine(trash, "slot4.mucksave.bak")));
        Directory.Delete(trash, true);
    }

    [Fact]
    public void NewDayAutosaveBindsAnUnboundRunToTheFirstEmptySlot()
    {
        _ = Started.Plugin;
        int previousSlot = Plugin.Settings.ActiveSaveSlot.Value;
        Plugin.Settings.ActiveSaveSlot.Value = 7;
        SaveWorld.ClearSlot(7);
        // Slot 7 is active but holds non-save text, which the autosave must leave alone.
        File.WriteAllText(SaveWorld.SlotFile(7), "occupied");
        // The expected slot is the lowest of 1 to 24 with no main or backup file; ClearSlot also
        // removes any .tmp left there.
        int expected = Enumerable.Range(1, 24).First(slot => !File.Exists(SaveWorld.SlotFile(slot)) && !File.Exists(SaveWorld.SlotFile(slot) + ".bak"));
        SaveWorld.ClearSlot(expected);
        try
        {
            using var world = new SaveWorld();
            var loop = world.Root.AddComponent<GameLoop>();
            // NewDay(5) binds the run to that slot, saves day 5 there and makes it the active
            // slot.
            string log = SaveWorld.Logged(() => loop.NewDay(5));
            Assert.Contains($"Bound this new run to empty autosave slot {expected}.", log);
            Assert.Contains($"Saved run slot {expected}: day 5", log);
            Assert.Equal(expected, Plugin.Settings.ActiveSaveSlot.Value);
            Assert.Equal("occupied", File.ReadAllText(SaveWorld.SlotFile(7)));
        }
        finally
        {
            SaveWorld.ClearSlot(7);
            SaveWorld.ClearSlot(expected);
            Plugin.Settings.ActiveSaveSlot.Value = previousSlot;
        }
    }

    [Fact]
    public void ExitSaveHandsOverToTheCoopBarrierButReportsARefusalWhenAlone()
    {
        _ = Started.Plugin;
        using (var world = new SaveWorld(true, 76561198000000002UL))
        {
            // With a peer, the exit save hands off to the checkpoint barrier, now active, and
            // returns true without logging a refusal.
            string log = SaveWorld.Logged(() => Assert.True(RunSaveService.SaveBeforeExit("application quit")));
            Assert.True(SaveCheckpointSafety.Active);
            Assert.DoesNotContain("Exit checkpoint was refused or failed", log);
        }
        using (var world = new SaveWorld())
        {
            // Alone and with gameSettings nulled, the exit save returns false and logs that the
            // previous save is kept.
            GameManager.gameSettings = null;
            string log = SaveWorld.Logged(() => Assert.False(RunSaveService.SaveBeforeExit("application quit")));
            Assert.Contains("Exit checkpoint was refused or failed. The previous save has been preserved.", log);
        }
    }

    [Fact]
    public void CheckpointWithASilentPeerFreezesThenTimesOutWithoutWriting()
    {
        _ = Started.Plugin;
        SaveWorld.ClearSlot(9);
        using var world = new SaveWorld(true, 76561198000000003UL);
        // With a peer that never acknowledges, SaveSlot returns false and freezes time at 0 while
        // it waits.
        string log = SaveWorld.Logged(() => Assert.False(RunSaveService.SaveSlot(9, false)));
        Assert.Contains("Saving: waiting for participant checkpoint acknowledgements.", log);
        Assert.Equal(0f, Time.timeScale);
        // Thirteen 1-second frames run past the checkpoint timeout. The checkpoint is refused,
        // time resumes and no slot file is written.
        log = SaveWorld.Logged(() => { for (int i = 0; i < 13; i++) EngineLoop.Frame(1f); });
        Assert.Contains("Checkpoint refused: Checkpoint timed out; previous save preserved.", log);
        Assert.Contains("Not saved: Checkpoint timed out", log);
        Assert.False(SaveCheckpointSafety.Active);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(File.Exists(SaveWorld.SlotFile(9)));
    }

    [Fact]
    public void PeerAcknowledgementsCommitTheirSnapshotAndReplayBufferedPackets()
    {
        _ = Started.Plugin;
        SaveWorld.ClearSlot(10);
        using var world = new SaveWorld(true, 76561198000000004UL);
        Server.InitializeServerPackets();
        var replayed = new List<int>();
        // Packet 9001 records the int it reads, giving an ordinary gameplay packet to watch during
        // the checkpoint.
        Server.PacketHandlers[9001] = (from, packet) => replayed.Add(packet.ReadInt());
        Assert.False(RunSaveService.SaveSlot(10, false));
        // The checkpoint token is private, so it is read by reflection to build matching
        // acknowledgements.
        string token = (string)HarmonyLib.AccessTools.Field(typeof(SaveCheckpointSafety), "token").GetValue(null);
        // The first acknowledgement from client 1 carries 0 and an empty payload. The checkpoint
        // stays open, and a 9001 packet arriving now is held back.
        Server.PacketHandlers[SaveCheckpointSafety.AckId](1, Started.Written(token, 0, ""));
        Host.Frames(1);
        Server.PacketHandlers[9001](1, Started.Written(77));
        Assert.Empty(replayed);
        var snapshot = new PlayerRunSave { Hp = 55f, PendingContractCoins = 9 };
        string log = SaveWorld.Logged(() =>
        {
            // The second acknowledgement carries 1 and the encoded snapshot. One frame later the
            // slot is written, the barrier lifts, time resumes and the held 77 is replayed.
            Server.PacketHandlers[SaveCheckpointSafety.AckId](1, Started.Written(token, 1, ParticipantSaves.Encode(snapshot)));
            Host.Frames(1);
        });
        Assert.Contains("Saved run slot 10", log);
        Assert.False(SaveCheckpointSafety.Active);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(new[] { 77 }, replayed);
        // The peer's snapshot is kept both in ParticipantSaves and on disk, with hp 55 and 9
        // contract coins.
        ParticipantSave saved = Assert.Single(ParticipantSaves.Export());
        Assert.Equal(76561198000000004UL, saved.SteamId);
        Assert.True(RunSaveService.QueueSlot(10));
        ParticipantSave onDisk = Assert.Single(RunSaveService.Pending.Participants);
        Assert.Equal((76561198000000004UL, 55f, 9), (onDisk.SteamId, onDisk.Player.Hp, onDisk.Player.PendingContractCoins));
        WorldModifierState.SetPending(new WorldModifierSettings());
        SaveWorld.ClearSlot(10);
    }

    [Fact]
    public void PeerLeavingMidCheckpointAbortsItAndKeepsTheirLastSnapshot()
    {
        _ = Started.Plugin;
        using var world = new SaveWorld(true, 76561198000000005UL);
        // Tick runs once with the peer present before the checkpoint starts.
        ParticipantSaves.Tick();
        // SaveSlot(11, true) opens a checkpoint and returns false while it waits.
        Assert.False(RunSaveService.SaveSlot(11, true));
        Assert.True(SaveCheckpointSafety.Active);
        // Removing client 1 mid-checkpoint makes the next Tick abort it for the roster change,
        // mark the departure as uncertain and restore time scale.
        Server.clients.Remove(1);
        string log = SaveWorld.Logged(ParticipantSaves.Tick);
        Assert.False(SaveCheckpointSafety.Active);
        Assert.True(ParticipantSaves.HasUncertainDepartures);
        Assert.Contains("Participant 76561198000000005 left without an exit checkpoint", log);
        Assert.Contains("Checkpoint refused: Participant roster changed during checkpoint.", log);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void HostOpensTheRunningWorldToLateJoiners()
    {
        _ = Started.Plugin;
        // The Steam client is initialised only if it isn't already valid; lobby creation below
        // needs it.
        if (!SteamClient.IsValid) SteamClient.Init(1625450);
        using var world = new SaveWorld();
        // Result blocks on the async lobby creation; 10 is the lobby's member limit.
        Steamworks.Data.Lobby lobby = SteamMatchmaking.CreateLobbyAsync(10).Result.Value;
        string log = SaveWorld.Logged(() => LateJoinService.OpenHostedGame(lobby, true));
        // Opening as host with listing on sets MRListed and MRInProgress to 1, MRDay to the
        // world's day 4 and MRProtocol to 50.
        Assert.Equal(("1", "1", "4", "50"), (lobby.GetData("MRListed"), lobby.GetData("MRInProgress"), lobby.GetData("MRDay"), lobby.GetData("MRProtocol")));
        Assert.Contains("This run is listed publicly and accepts late joins.", log);
        Assert.True(LateJoinService.IsPublic);
        // Closing sets MRInProgress back to 0.
        LateJoinService.ClosePublicGame(lobby);
        Assert.Equal("0", lobby.GetData("MRInProgress"));
        LocalClient.serverOwner = false;
        Steamworks.Data.Lobby other = SteamMatchmaking.CreateLobbyAsync(10).Result.Value;
        // A non-host open leaves MRInProgress unset, so it reads back as an empty string.
        LateJoinService.OpenHostedGame(other, false);
        Assert.Equal("", other.GetData("MRInProgress"));
    }

    [Fact]
    public void LateJoinerStaysFrozenUntilTheWorldSnapshotIsAppliedThenReplaysUpdates()
    {
        _ = Started.Plugin;
        using var world = new SaveWorld();
        // The snapshot is captured while this side is still the host, then it becomes a loading
        // client to receive it.
        string snapshot = RunSaveService.CaptureWorldSnapshotBase64();
        Assert.NotEmpty(snapshot);
        LocalClient.serverOwner = false;
        GameManager.state = GameManager.GameState.Loading;
        LocalClient.InitializeClientData();
        var replayed = new List<int>();
        LocalClient.packetHandlers[9002] = packet => replayed.Add(packet.ReadInt());
        // The bootstrap packet ends with the captured snapshot; its other fields are fixed values.
        var bootstrap = Started.Written(1, 0, "Host", Vector3.one, new Vector3(5, 10, 5), 0f, 4, 0.3f, snapshot);
        LocalClient.packetHandlers[LateJoinService.BootstrapPacketId](bootstrap);
        // Receiving the bootstrap freezes time and raises the late-join gate, so a 9002 packet
        // sent meanwhile is buffered.
        Assert.Equal(0f, Time.timeScale);
        Assert.True(SaveLateJoinGate.Active);
        LocalClient.packetHandlers[9002](Started.Written(88));
        Assert.Empty(replayed);
        // Within three frames the snapshot is applied at day 4. The gate drops, time resumes, the
        // state becomes Playing and the buffered 88 is replayed.
        string log = SaveWorld.Logged(() => Host.Frames(3));
        Assert.Contains("Applied late-join world snapshot: day 4", log);
        Assert.False(SaveLateJoinGate.Active);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(GameManager.GameState.Playing, GameManager.state);
        Assert.Equal(new[] { 88 }, replayed);
    }

    [Fact]
    public void LateJoinerThawsWhenTheWorldEndsDuringReplay()
    {
        _ = Started.Plugin;
        using var world = new SaveWorld();
        string snapshot = RunSaveService.CaptureWorldSnapshotBase64();
        LocalClient.serverOwner = false;
        GameManager.state = GameManager.GameState.Loading;
        LocalClient.InitializeClientData();
        // Replaying this packet destroys the GameManager, ending the world in the middle of the
        // replay.
        LocalClient.packetHandlers[9002] = _ => UnityEngine.Object.DestroyImmediate(world.Game);
        LocalClient.packetHandlers[LateJoinService.BootstrapPacketId](Started.Written(1, 0, "Host", Vector3.one, new Vector3(5, 10, 5), 0f, 4, 0.3f, snapshot));
        LocalClient.packetHandlers[9002](Started.Written(88));
        // Even so, after three frames the gate is down and time scale is back to 1, so the client
        // isn't left frozen.
        Host.Frames(3);
        Assert.False(SaveLateJoinGate.Active);
        Assert.Equal(1f, Time.timeScale);
    }
}
