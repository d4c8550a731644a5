/*
 * Drives the plugin's map, achievement, statistics, appearance, camera, localization, inventory,
 * tooltip, LOD, health bar and input-lock behaviour through the game's own components and packet
 * handlers, while SentPackets captures what the mod sends. Each test first touches Started.Plugin
 * so the shared plugin is running. It saves any setting or static value it changes and restores it
 * in a finally block. Host.Frames and EngineLoop.Frame advance time so per-frame updates run and
 * destroyed objects are gone before the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MuckReforged.Tests;

// Records the packets the mod hands to the game's send methods (which send nowhere on the stand-in).
static class SentPackets
{
    /// <summary>
    /// Each entry holds a destination code and a copy of the packet bytes. A single send records
    /// the client id, and a send to all records minus one minus the excluded client, so excluding 2
    /// records -3. A send from the client records -1000.
    /// </summary>
    internal static readonly List<(int to, byte[] data)> Sent = new();
    /// <summary>
    /// Harmony patches are process-wide, so they are applied only on the first Start, and later
    /// calls just clear the record.
    /// </summary>
    static bool patched;

    internal static void Start()
    {
        if (!patched)
        {
            var harmony = new Harmony("muck.reforged.tests.sent");
            var record = new HarmonyMethod(typeof(SentPackets), nameof(Record));
            var recordAll = new HarmonyMethod(typeof(SentPackets), nameof(RecordAll));
            harmony.Patch(AccessTools.Method(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) }), record);
            harmony.Patch(AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new[] { typeof(int), typeof(Packet) }), recordAll);
            harmony.Patch(AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) }), new HarmonyMethod(typeof(SentPackets), nameof(RecordClient)));
            patched = true;
        }
        // Clearing here means each test sees only the packets sent after its own call.
        Sent.Clear();
    }

    static void Record(int toClient, Packet packet) => Sent.Add((toClient, packet.ToArray()));
    static void RecordAll(int exceptClient, Packet packet) => Sent.Add((-1 - exceptClient, packet.ToArray()));
    static void RecordClient(Packet packet) => Sent.Add((-1000, packet.ToArray()));

    /// <summary>
    /// Opens the recorded bytes as a packet and checks that its leading int is the expected packet
    /// id. The read position is left at the first payload field.
    /// </summary>
    internal static Packet Read(byte[] data, int id)
    {
        var packet = new Packet(data);
        Assert.Equal(id, packet.ReadInt());
        return packet;
    }
}

public class UiTests
{
    /// <summary>
    /// Each component sits on its own new game object, named after the type unless a name is given,
    /// so tests destroy the game object and not only the component.
    /// </summary>
    static T Make<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();

    [Fact]
    public void MapShowsDetailedTerrainPingMarkersAndGreysDeadPlayers()
    {
        _ = Started.Plugin;
        // The resolution setting is shared, so its value is kept for the finally block.
        int oldResolution = Plugin.Settings.DetailedMapResolution.Value;
        var world = Make<GameManager>();
        var generator = Make<MapGenerator>();
        var map = Make<Map>();
        var prefab = new GameObject("marker", typeof(RawImage));
        new GameObject("label", typeof(TextMeshProUGUI)).transform.SetParent(prefab.transform);
        var pingPrefab = new GameObject("ping", typeof(PlayerPing));
        var pings = Make<PingController>();
        var player = Make<PlayerManager>("Ann");
        try
        {
            // The asserted 512 by 512 texture is far larger than this 8 by 8 height map, so its
            // size comes from the resolution setting of 256 and not from the map.
            generator.heightMap = new float[8, 8];
            generator.textureData = new TextureData { layers = new[] { new TextureData.Layer { tint = Color.green } } };
            map.mapMarkerPrefab = prefab;
            map.mapRender = Make<RawImage>("map render");
            Plugin.Settings.DetailedMapResolution.Value = 256;
            map.GenerateMap();
            Assert.Equal(512, map.mapRender.texture.width);
            Assert.Equal(512, map.mapRender.texture.height);

            pings.pingPrefab = pingPrefab;
            // A ping adds one Ping marker with a cyan tint, a half-size label with the sender's
            // name and a 0.72 scale. Hiding the ping removes that marker again.
            pings.MakePing(new Vector3(5, 0, 5), "Bob", "");
            var ping = map.mapMarkers.Single(marker => marker.type == Map.MarkerType.Ping);
            Assert.Equal(new Color(0f, 0.81f, 1f), ping.marker.GetComponent<RawImage>().color);
            Assert.Equal("<size=50%>Bob", ping.marker.GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.Equal(0.72f, ping.marker.localScale.x, 3);
            ping.worldObject.GetComponent<PlayerPing>().HidePing();
            Assert.DoesNotContain(ping, map.mapMarkers);

            player.id = 7;
            // Registering the player under id 7 lets KillPlayer and RespawnPlayer find it and its
            // marker.
            GameManager.players[7] = player;
            var own = map.AddMarker(player.transform, Map.MarkerType.Player, null, Color.white, "Ann", 1f);
            world.KillPlayer(7);
            Assert.Equal(new Color(0.55f, 0.55f, 0.55f, 0.42f), own.marker.GetComponent<RawImage>().color);
            // Deactivating the player and then running the private UpdateMap shows that a dead
            // player's marker stays visible in grey instead of being hidden along with its object.
            player.gameObject.SetActive(false);
            AccessTools.Method(typeof(Map), "UpdateMap").Invoke(map, null);
            Assert.True(own.marker.gameObject.activeSelf);
            world.RespawnPlayer(7, Vector3.zero);
            Assert.Equal(Color.white, own.marker.GetComponent<RawImage>().color);
        }
        finally
        {
            Plugin.Settings.DetailedMapResolution.Value = oldResolution;
            foreach (var item in new Component[] { world, generator, map, pings, player, map.mapRender })
                if (item != null) UnityEngine.Object.Destroy(item.gameObject);
            UnityEngine.Object.Destroy(prefab);
            UnityEngine.Object.Destroy(pingPrefab);
            // Object.Destroy takes effect only at the end of the frame, so one more frame lets
            // these objects go before the next test.
            Host.Frames(1);
        }
    }

    [Fact]
    public void AchievementsUnlockFromGolitahKillHostGrantAndTenContracts()
    {
        _ = Started.Plugin;
        // Resetting the stored flags to 0 makes each run start with these achievements locked.
        // This includes the contract counter that the final check counts from.
        foreach (var id in new[] { "golitah", "rich", "contractor", "contract_count" })
            PlayerPrefs.SetInt("MuckReplayable.Achievement." + id, 0);
        // A HitableMob that carries GolitahMarker counts as a Golitah kill when it is killed.
        var golitah = new GameObject("Golitah", typeof(HitableMob), typeof(GolitahMarker));
        golitah.GetComponent<HitableMob>().OnKill(Vector3.zero);
        Assert.Equal(1, PlayerPrefs.GetInt("MuckReplayable.Achievement.golitah"));
        // After one frame, the toast singleton is read through its private fields to check that it
        // shows the Golitah definition and has a chime set.
        Host.Frames(1);
        var toast = (UiAchievementToast)AccessTools.Field(typeof(UiAchievementToast), "instance").GetValue(null);
        Assert.Equal("golitah", ((ReplayableAchievementService.Definition)AccessTools.Field(typeof(UiAchievementToast), "current").GetValue(toast)).Id);
        Assert.NotNull(AccessTools.Field(typeof(UiAchievementToast), "chime").GetValue(toast));

        LocalClient.InitializeClientData();
        // Packet id 269 carries a leading kind byte. Here 2 grants the named achievement on a
        // client, and in the next test 1 asks the host for run statistics.
        LocalClient.packetHandlers[269](Started.Written((byte)2, "rich"));
        Assert.True(ReplayableAchievementService.IsUnlocked("rich"));

        var local = Make<LocalClient>();
        bool wasOwner = LocalClient.serverOwner;
        try
        {
            // Relocking rich first shows that a host granting it to client 3 does not unlock it
            // locally. The host instead sends one grant packet to that client only.
            PlayerPrefs.SetInt("MuckReplayable.Achievement.rich", 0);
            LocalClient.serverOwner = true;
            Server.clients[3] = new Client(3);
            SentPackets.Start();
            UiNetwork.GrantAchievement(3, "rich");
            Assert.False(ReplayableAchievementService.IsUnlocked("rich"));
            var (to, data) = Assert.Single(SentPackets.Sent);
            Assert.Equal(3, to);
            var grant = SentPackets.Read(data, 269);
            Assert.Equal(2, grant.ReadByte());
            Assert.Equal("rich", grant.ReadString());
        }
        finally
        {
            LocalClient.serverOwner = wasOwner;
            Server.clients.Remove(3);
            UnityEngine.Object.Destroy(local.gameObject);
        }

        // Completed contracts are counted: nine leave contractor locked and the tenth unlocks it.
        for (int i = 0; i < 9; i++) ReplayableAchievementService.RecordContractCompleted();
        Assert.False(ReplayableAchievementService.IsUnlocked("contractor"));
        ReplayableAchievementService.RecordContractCompleted();
        Assert.True(ReplayableAchievementService.IsUnlocked("contractor"));
        Host.Frames(1);
    }

    [Fact]
    public void RunStatisticsToggleOnF3AndHostAnswersEachClientOncePerWindowWithTheRowsItShows()
    {
        _ = Started.Plugin;
        var world = Make<GameManager>();
        bool wasOwner = LocalClient.serverOwner;
        var overlay = Started.Plugin.GetComponent<RunStatisticsOverlay>();
        var visible = AccessTools.Field(typeof(RunStatisticsOverlay), "visible");
        try
        {
            // The overlay is exercised in the Playing state with this client as host.
            GameManager.state = GameManager.GameState.Playing;
            LocalClient.serverOwner = true;
            var ann = new Player { id = 1, username = "Ann" };
            var bo = new Player { id = 2, username = "Bo" };
            string[] names = { "Kills", "DamageDone", "DamageTaken", "Deaths", "Revives", "Chests", "Powerups" };
            // Ann gets 1 to 7 and Bo gets 10 to 70 in the order of names, which is the order the
            // ui_stats_row arguments take, so each column can be told apart.
            for (int i = 0; i < names.Length; i++) { ann.stats[names[i]] = i + 1; bo.stats[names[i]] = 10 * (i + 1); }
            Server.clients[1] = new Client(1) { player = ann };
            Server.clients[2] = new Client(2) { player = bo };
            // Holding F3 for one frame and releasing it the next counts as one press, which makes
            // the overlay visible.
            Input.SetKey(KeyCode.F3, true);
            Host.Frames(1);
            Input.SetKey(KeyCode.F3, false);
            Host.Frames(1);
            Assert.True((bool)visible.GetValue(overlay));
            // Rows is a private static method, called by reflection to read the lines the overlay
            // would draw.
            var rows = (List<string>)AccessTools.Method(typeof(RunStatisticsOverlay), "Rows").Invoke(null, null);
            Assert.Contains(LocalizationService.Ui("ui_stats_row", "Ann", 1, 2, 3, 4, 5, 6, 7), rows);

            Server.InitializeServerPackets();
            SentPackets.Start();
            // Two requests from client 1 at the same moment get one reply. After 0.8 seconds pass,
            // a third request is answered again, so a client is served at most once within that
            // window.
            Server.PacketHandlers[269](1, Started.Written((byte)1));
            Server.PacketHandlers[269](1, Started.Written((byte)1));
            var (to, data) = Assert.Single(SentPackets.Sent);
            Assert.Equal(1, to);
            UnityEngine.EngineLoop.Frame(0.8f);
            Server.PacketHandlers[269](1, Started.Written((byte)1));
            Assert.Equal(2, SentPackets.Sent.Count);

            // A client that has no statistics yet shows a single syncing line.
            LocalClient.serverOwner = false;
            Assert.Equal(LocalizationService.Ui("ui_statistics_syncing"), Assert.Single((List<string>)AccessTools.Method(typeof(RunStatisticsOverlay), "Rows").Invoke(null, null)));
            LocalClient.InitializeClientData();
            // The captured reply, whose packet id is 58, is fed to the client handler to fill the
            // rows. The names come out as the numbered fallback for ids 1 and 2. The rows are
            // sorted before comparing so the check does not depend on their order.
            LocalClient.packetHandlers[58](SentPackets.Read(data, 58));
            rows = (List<string>)AccessTools.Method(typeof(RunStatisticsOverlay), "Rows").Invoke(null, null);
            Assert.Equal(new[] { LocalizationService.Ui("ui_stats_row", LocalizationService.Ui("ui_stats_player_fallback", 1), 1, 2, 3, 4, 5, 6, 7),
                LocalizationService.Ui("ui_stats_row", LocalizationService.Ui("ui_stats_player_fallback", 2), 10, 20, 30, 40, 50, 60, 70) }, rows.Order());

            // A second press hides the overlay again.
            Input.SetKey(KeyCode.F3, true);
            Host.Frames(1);
            Input.SetKey(KeyCode.F3, false);
            Assert.False((bool)visible.GetValue(overlay));
        }
        finally
        {
            Input.SetKey(KeyCode.F3, false);
            LocalClient.serverOwner = wasOwner;
            Server.clients.Remove(1);
            Server.clients.Remove(2);
            // GameManager.state is static, so it is set back instead of being left at Playing for
            // later tests.
            GameManager.state = GameManager.GameState.Loading;
            UnityEngine.Object.Destroy(world.gameObject);
            Host.Frames(1);
        }
    }

    [Fact]
    public void AppearanceChoiceIsSavedAndPublishedToLobbyMemberData()
    {
        _ = Started.Plugin;
        var settings = Plugin.Settings;
        // All seven appearance settings are saved as one tuple and put back together in the
        // finally block.
        var old = (settings.SkinTone.Value, settings.HairColor.Value, settings.PantsColor.Value, settings.LeftEyeYaw.Value, settings.LeftEyePitch.Value, settings.RightEyeYaw.Value, settings.RightEyePitch.Value);
        var steam = Make<SteamManager>();
        try
        {
            var colors = CharacterAppearance.Defaults();
            // Only the second color is changed, to pure red, so FF0000 marks it in the published
            // text.
            colors[1] = new Color(1f, 0f, 0f);
            CharacterAppearance.Save(colors);
            // Eyes are published in hundredths: 10 becomes 1000 and 0.5 becomes 50. The pitch of
            // -60 comes out as -4500, because it is limited to -45.
            CharacterAppearance.SaveEyes(new Vector4(10f, -60f, 0f, 0.5f));
            Host.Frames(1);
            // Advancing 1.1 seconds after joining a lobby lets the appearance be written to this
            // member's lobby data. The v2 key carries the colors and then the eyes after a bar,
            // and the v1 key carries the colors alone.
            steam.currentLobby = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
            UnityEngine.EngineLoop.Frame(1.1f);
            var me = new Friend(SteamClient.SteamId);
            Assert.Equal("A9AF57;FF0000;371D0C|1000,-4500,0,50", steam.currentLobby.GetMemberData(me, "mr_avatar_v2"));
            Assert.Equal("A9AF57;FF0000;371D0C", steam.currentLobby.GetMemberData(me, "mr_avatar_rgb_v1"));
        }
        finally
        {
            (settings.SkinTone.Value, settings.HairColor.Value, settings.PantsColor.Value, settings.LeftEyeYaw.Value, settings.LeftEyePitch.Value, settings.RightEyeYaw.Value, settings.RightEyePitch.Value) = old;
            UnityEngine.Object.Destroy(steam.gameObject);
            Host.Frames(1);
        }
    }

    [Fact]
    public void AppearanceProfilesDecodeOnlyWellFormedText()
    {
        _ = Started.Plugin;
        // The color text is three six-digit hex colors joined by semicolons, and a profile adds
        // four comma-separated eye values after a bar.
        Assert.Equal("A9AF57;080503;371D0C", CharacterAppearance.Encode(CharacterAppearance.Defaults()));
        Assert.Equal("A9AF57;080503;371D0C|0,0,0,0", CharacterAppearance.EncodeProfile(CharacterAppearance.Defaults(), Vector4.zero));
        // Decoding divides the eye values by 100, so 1000, -4500 and 50 give 10, -45 and 0.5.
        Assert.True(CharacterAppearance.DecodeProfile("A9AF57;FF0000;371D0C|1000,-4500,0,50", out var colors, out var eyes));
        Assert.Equal("A9AF57;FF0000;371D0C", CharacterAppearance.Encode(colors));
        Assert.Equal(new Vector4(10f, -45f, 0f, 0.5f), eyes);
        // Each of these fails to decode: an eye value of 4501, which is past the 45 limit, a
        // seven-digit color, a non-hex digit, and commas in place of semicolons.
        Assert.False(CharacterAppearance.DecodeProfile("A9AF57;FF0000;371D0C|0,0,0,4501", out _, out _));
        Assert.False(CharacterAppearance.DecodeProfile("A9AF57;FF0000;371D0CC|0,0,0,0", out _, out _));
        Assert.False(CharacterAppearance.Decode("A9AF57;FF00G0;371D0C", out _));
        Assert.False(CharacterAppearance.Decode("A9AF57,FF0000,371D0C", out _));
        // Region picks a color slot from an object name, its material names and a material index.
        // A body material gives 0 even with the Instance suffix. On a Cube, the first slot (Hair)
        // gives 1 and the third slot gives 2, while an object named Sword gives -1.
        Assert.Equal(0, CharacterAppearance.Region("Any", new[] { "BodyMaterial (Instance)" }, 0));
        var ordinary = new[] { "Hair", "BodyMaterial", "Material.001" };
        Assert.Equal(1, CharacterAppearance.Region("Cube", ordinary, 0));
        Assert.Equal(2, CharacterAppearance.Region("Cube", ordinary, 2));
        Assert.Equal(-1, CharacterAppearance.Region("Sword", ordinary, 2));
    }

    [Fact]
    public void ThirdPersonToggleAndCrouchStateIsRelayedToRemotePlayers()
    {
        _ = Started.Plugin;
        var world = Make<GameManager>();
        var camera = Make<MoveCamera>();
        var status = Make<PlayerStatus>();
        var local = Make<LocalClient>();
        var remote = Make<PlayerManager>("Remote");
        bool wasOwner = LocalClient.serverOwner;
        var lockState = Cursor.lockState;
        try
        {
            // The cursor is locked, as during play, before B is pressed.
            Cursor.lockState = CursorLockMode.Locked;
            // One press of B turns third person on and a second press turns it off. The last check
            // runs after one frame with B still held.
            Input.SetKey(KeyCode.B, true);
            Host.Frames(1);
            Input.SetKey(KeyCode.B, false);
            Host.Frames(1);
            Assert.True(ThirdPersonController.Active);
            Input.SetKey(KeyCode.B, true);
            Host.Frames(1);
            Input.SetKey(KeyCode.B, false);
            Assert.False(ThirdPersonController.Active);

            LocalClient.serverOwner = true;
            // Client 2 sends packet 252 with two flags. The host relays them to everyone except
            // client 2, as the -3 destination shows, in packet 253 with the sender's id in front.
            Server.clients[2] = new Client(2) { player = new Player { id = 2 } };
            Server.InitializeServerPackets();
            LocalClient.InitializeClientData();
            SentPackets.Start();
            Server.PacketHandlers[252](2, Started.Written(true, false));
            var (to, data) = Assert.Single(SentPackets.Sent);
            Assert.Equal(-1 - 2, to);
            var visual = SentPackets.Read(data, 253);
            Assert.Equal(2, visual.ReadInt());
            Assert.True(visual.ReadBool());
            Assert.False(visual.ReadBool());

            // On a client, packet 253 for a registered player id that has an OnlinePlayer attaches
            // a RemotePlayerPresentation after one frame.
            remote.id = 5;
            remote.onlinePlayer = remote.gameObject.AddComponent<OnlinePlayer>();
            GameManager.players[5] = remote;
            LocalClient.packetHandlers[253](Started.Written(5, true, true));
            Host.Frames(1);
            Assert.NotNull(remote.GetComponent<RemotePlayerPresentation>());
        }
        finally
        {
            Input.SetKey(KeyCode.B, false);
            Cursor.lockState = lockState;
            LocalClient.serverOwner = wasOwner;
            Server.clients.Remove(2);
            // The presentation network keeps static state, so it is reset before later tests.
            PlayerPresentationNetwork.Reset();
            foreach (var item in new Component[] { world, camera, status, local, remote }) UnityEngine.Object.Destroy(item.gameObject);
            Host.Frames(1);
        }
    }

    [Fact]
    public void SpectatorFKeySwitchesToFreeCamThatFliesAtFifteenOrSixtyMetresPerSecond()
    {
        _ = Started.Plugin;
        var camera = Make<MoveCamera>();
        var keys = (InputManager.forward, InputManager.sprint);
        try
        {
            (InputManager.forward, InputManager.sprint) = (KeyCode.UpArrow, KeyCode.LeftShift);
            camera.state = MoveCamera.CameraState.Spectator;
            // Holding F during a spectator update switches the camera to free cam.
            Input.SetKey(KeyCode.F, true);
            camera.SpectateCamera();
            Assert.Equal(MoveCamera.CameraState.FreeCam, camera.state);
            Input.SetKey(KeyCode.F, false);
            Input.SetKey(InputManager.forward, true);
            // A 0.1 second frame sets the step: flying forward at 15 metres per second moves 1.5.
            // Adding sprint at 60 moves 6 more along the same line, for 7.5 from the origin.
            UnityEngine.EngineLoop.Frame(0.1f);
            camera.FreeCam();
            Assert.Equal(1.5f, camera.transform.position.magnitude, 3);
            Input.SetKey(InputManager.sprint, true);
            camera.FreeCam();
            Assert.Equal(7.5f, camera.transform.position.magnitude, 3);
        }
        finally
        {
            Input.SetKey(KeyCode.F, false);
            Input.SetKey(InputManager.forward, false);
            Input.SetKey(InputManager.sprint, false);
            (InputManager.forward, InputManager.sprint) = keys;
            UnityEngine.Object.Destroy(camera.gameObject);
            Host.Frames(1);
        }
    }

    [Fact]
    public void KoreanTranslatesModUiNativeDayLabelAndUserDictionaryWins()
    {
        _ = Started.Plugin;
        // The user dictionary folder sits under BepInEx's config path. The finally block deletes
        // it and reloads the dictionaries without it.
        string dictionary = Path.Combine(Paths.ConfigPath, "RALRIVO.Muck.Translater", "Translation");
        var load = AccessTools.Method(typeof(LocalizationService), "LoadExternalDictionaries");
        var day = Make<DayUi>();
        try
        {
            // With persist set to false, the language changes for this run without being written
            // to settings, so the finally block can restore it from the saved setting.
            LocalizationService.SetLanguage("ko", persist: false);
            Assert.Equal("게임 시작", LocalizationService.T("start_game"));
            Assert.Equal("3일차 불러옴 • 시드 42", LocalizationService.Ui("loaded_day_seed", 3, 42));
            day.dayText = new GameObject("day", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            // SetDay rewrites the game's own day label into the translated form.
            day.dayText.text = "-DAY 5-";
            day.SetDay(5);
            Assert.Equal("-5일차-", day.dayText.text);

            Directory.CreateDirectory(dictionary);
            // A user file for ko holds a comment line and a key=value pair. After reloading, its
            // entry replaces the built-in text for start_game.
            File.WriteAllText(Path.Combine(dictionary, "ko.cfg"), "# user\nstart_game=시작!\n");
            load.Invoke(null, null);
            Assert.Equal("시작!", LocalizationService.T("start_game"));

            // Switching back to English shows that the same formatted key now uses the English
            // text.
            LocalizationService.SetLanguage("en", persist: false);
            Assert.Equal("Loaded day 3 • seed 42", LocalizationService.Ui("loaded_day_seed", 3, 42));
        }
        finally
        {
            if (Directory.Exists(dictionary)) Directory.Delete(dictionary, true);
            load.Invoke(null, null);
            LocalizationService.SetLanguage(Plugin.Settings.Language.Value, persist: false);
            UnityEngine.Object.Destroy(day.dayText?.gameObject);
            UnityEngine.Object.Destroy(day.gameObject);
            Host.Frames(1);
        }
    }

    [Fact]
    public void PickupsFillHotbarFirstAndPickupCooldownEndsAfterPingBoundedDelay()
    {
        _ = Started.Plugin;
        bool old = Plugin.Settings.HotbarFirstPickup.Value;
        var ui = Make<InventoryUI>();
        try
        {
            ui.hotkeysTransform = new GameObject("hotbar").transform;
            ui.inventoryParent = new GameObject("inventory").transform;
            // The two cells differ only in their parent, hotbar or inventory, and allCells lists
            // the bag cell first.
            InventoryCell Cell(Transform parent) { var cell = new GameObject("cell", typeof(InventoryCell)).GetComponent<InventoryCell>(); cell.transform.SetParent(parent); return cell; }
            var bag = Cell(ui.inventoryParent);
            var hot = Cell(ui.hotkeysTransform);
            ui.hotkeyCells = new InventoryCell[0];
            ui.allCells = new[] { bag, hot };
            // With hotbar-first pickup on, the hotbar cell moves ahead of the bag cell. With it
            // off, the allCells order is kept.
            Plugin.Settings.HotbarFirstPickup.Value = true;
            ui.FillCellList();
            Assert.Equal(new[] { hot, bag }, ui.cells);
            Plugin.Settings.HotbarFirstPickup.Value = false;
            ui.FillCellList();
            Assert.Equal(new[] { bag, hot }, ui.cells);

            // The pickup cooldown is still on after 0.03 seconds and off after 0.06, so its delay
            // here ends between the two.
            ui.CooldownPickup();
            Assert.True(ui.pickupCooldown);
            UnityEngine.EngineLoop.Frame(0.03f);
            Assert.True(ui.pickupCooldown);
            UnityEngine.EngineLoop.Frame(0.03f);
            Assert.False(ui.pickupCooldown);
        }
        finally
        {
            Plugin.Settings.HotbarFirstPickup.Value = old;
            UnityEngine.Object.Destroy(ui.hotkeysTransform.gameObject);
            UnityEngine.Object.Destroy(ui.inventoryParent.gameObject);
            UnityEngine.Object.Destroy(ui.gameObject);
            Host.Frames(1);
        }
    }

    [Fact]
    public void ItemTooltipStatsFollowTheItemKind()
    {
        _ = Started.Plugin;
        InventoryItem Item(Action<InventoryItem> set) { var item = ScriptableObject.CreateInstance<InventoryItem>(); set(item); return item; }
        // Food lists heal, hunger and stamina. Weapons show damage and a draw multiplier to two
        // decimals. Arrows show projectile damage and stack size. Axes add resource damage and
        // speed.
        Assert.Equal("Heal 4\nHunger 12\nStamina 4", ItemStatDisplayService.Format(Item(i => { i.tag = InventoryItem.ItemTag.Food; i.heal = 4; i.hunger = 12; i.stamina = 4; })));
        Assert.Equal("Damage 9\nDraw x1.50", ItemStatDisplayService.Format(Item(i => { i.type = InventoryItem.ItemType.Weapon; i.attackDamage = 9; i.attackSpeed = 1.5f; })));
        Assert.Equal("Projectile damage 7\nStack 50", ItemStatDisplayService.Format(Item(i => { i.tag = InventoryItem.ItemTag.Arrow; i.attackDamage = 7; i.max = 50; })));
        Assert.Equal("Damage 3\nResource 8\nSpeed x1.00", ItemStatDisplayService.Format(Item(i => { i.type = InventoryItem.ItemType.Axe; i.attackDamage = 3; i.resourceDamage = 8; })));
        // A plain item and a null item both give an empty string.
        Assert.Equal("", ItemStatDisplayService.Format(Item(i => i.type = InventoryItem.ItemType.Item)));
        Assert.Equal("", ItemStatDisplayService.Format(null));
    }

    [Fact]
    public void LodStretchesCameraDrawDistanceOnceAndDroppedWheatIsEnlarged()
    {
        _ = Started.Plugin;
        var settings = Plugin.Settings;
        var old = (settings.EnableLod.Value, settings.LodDistanceMultiplier.Value);
        var camera = Make<Camera>();
        var wheat = Make<Item>();
        try
        {
            // With a 1.5 multiplier, the 1000 far clip becomes 1500. A second five-second frame
            // leaves it at 1500 instead of 2250, so the stretch is applied once and not
            // compounded.
            camera.farClipPlane = 1000f;
            settings.EnableLod.Value = true;
            settings.LodDistanceMultiplier.Value = 1.5f;
            UnityEngine.EngineLoop.Frame(5f);
            Assert.Equal(1500f, camera.farClipPlane, 2);
            UnityEngine.EngineLoop.Frame(5f);
            Assert.Equal(1500f, camera.farClipPlane, 2);

            // An item named Wheat is enlarged to at least 1.6 on x and z, while its height stays
            // at 1.
            wheat.item = ScriptableObject.CreateInstance<InventoryItem>();
            wheat.item.name = "Wheat";
            wheat.UpdateMesh();
            Assert.True(wheat.transform.localScale.x >= 1.6f && wheat.transform.localScale.z >= 1.6f);
            Assert.Equal(1f, wheat.transform.localScale.y);
        }
        finally
        {
            (settings.EnableLod.Value, settings.LodDistanceMultiplier.Value) = old;
            UnityEngine.Object.Destroy(camera.gameObject);
            UnityEngine.Object.Destroy(wheat.gameObject);
            Host.Frames(1);
        }
    }

    [Theory]
    [InlineData("MobGoblin", "Goblin")]
    [InlineData("DaveLil", "Dave")]
    [InlineData("Enemies.Mob_Wolf", "Wolf")]
    [InlineData("", "Enemy")]
    [InlineData(null, "Enemy")]
    public void MobHealthBarNamesDropPrefixesAndNamespaces(string raw, string shown)
    {
        // The cases show that a Mob prefix, a Lil suffix, a dotted namespace and an underscore are
        // dropped. Empty and null names fall back to Enemy.
        _ = Started.Plugin;
        Assert.Equal(shown, ReplayableMobHealthBar.NormalizeName(raw));
    }

    [Fact]
    public void InputLockDisablesPlayerInputUntilLastOwnerReleasesAndBlocksClicks()
    {
        _ = Started.Plugin;
        var input = Make<PlayerInput>();
        try
        {
            input.active = true;
            // Locks are held per owner key. With two owners, releasing one keeps player input off
            // and the cursor free, and only the last release turns input back on.
            UiInputLock.Acquire("t7-a");
            UiInputLock.Acquire("t7-b");
            Assert.False(input.active);
            Assert.True(UiInputLock.Any);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            UiInputLock.Release("t7-a");
            Assert.False(input.active);
            UiInputLock.Release("t7-b");
            Assert.True(input.active);
            Assert.False(UiInputLock.Any);
            // BlocksVanillaInput stays true for the rest of the frame in which the last lock was
            // released, and clears after the next frame.
            Assert.True(UiInputLock.BlocksVanillaInput);
            Host.Frames(1);
            Assert.False(UiInputLock.BlocksVanillaInput);

            // Blocking under key 925110 activates a canvas named for the overlay input blocker, at
            // sorting order 32767, the highest Unity allows, so it sits above other canvases.
            // Unblocking hides it.
            UiOverlayInputBlocker.SetBlocked(925110, true);
            var blocker = UnityEngine.Object.FindObjectsOfType<Canvas>().Single(canvas => canvas.name == "Muck Replayable Overlay Input Blocker");
            Assert.Equal(32767, blocker.sortingOrder);
            Assert.True(blocker.gameObject.activeSelf);
            UiOverlayInputBlocker.SetBlocked(925110, false);
            Assert.False(blocker.gameObject.activeSelf);
        }
        finally
        {
            // The locks and the blocker are released again here so a failed assertion does not
            // leave them held for later tests.
            UiInputLock.Release("t7-a");
            UiInputLock.Release("t7-b");
            UiOverlayInputBlocker.SetBlocked(925110, false);
            UnityEngine.Object.Destroy(input.gameObject);
            Host.Frames(1);
        }
    }
}
