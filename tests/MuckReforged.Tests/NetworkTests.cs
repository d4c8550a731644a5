/*
 * Exercises lobby slot repair, host checks on client mob damage, proximity voice and chat, all
 * through static game state. Each test sets the globals it needs before running and resets them in
 * a finally block so later tests start clean. The globals include Server.clients,
 * GameManager.players, LocalClient.serverOwner, singleton Instance fields and plugin settings. The
 * host damage tests share three helpers: HostWithMob builds a one-player host with a registered
 * mob, Hit pushes a damage packet through ServerHandle.PlayerDamageMob, and Cleanup undoes both.
 * Tests that change a config value save the old value and restore it, because settings outlive
 * each test.
 */
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;

namespace MuckReforged.Tests;

public class NetworkTests
{
    [Fact]
    public void SixteenPlayerLobbiesRepairSlotsAfterDisconnectAndKick()
    {
        // Reads Started.Plugin only for its side effect; the value is discarded.
        _ = Started.Plugin;
        var root = new GameObject("Network");
        try
        {
            root.AddComponent<NetworkController>();
            // Both caps are checked so that the server and the lobby agree on 16 seats.
            Assert.Equal(16, NetworkController.maxPlayers);
            Assert.Equal(16, SteamLobby.lobbySize);

            Server.clients = new Dictionary<int, Client>();
            // FindAvailableLobbyId runs against an empty client table and must fill it with
            // exactly the ids 0 to 15, one Client per seat.
            root.AddComponent<SteamLobby>().FindAvailableLobbyId();
            Assert.Equal(Enumerable.Range(0, 16), Server.clients.Keys.OrderBy(id => id));

            SteamLobby.steamIdToClientId = new Dictionary<ulong, int> { [111UL] = 3, [222UL] = 4, [333UL] = 5 };
            // Slot 3 is left as a null entry and slot 4 is removed outright. Disconnecting 3 and
            // kicking 4 must each rebuild a Client whose id matches its key.
            Server.clients[3] = null;
            Server.clients.Remove(4);
            ServerHandle.DisconnectPlayer(3);
            ServerHandle.KickPlayer(4);
            Assert.Equal(3, Server.clients[3].id);
            Assert.Equal(4, Server.clients[4].id);
            // Only steam id 333, mapped to the untouched client 5, survives, so both the
            // disconnect and the kick drop the departing player's steam mapping.
            Assert.Equal(new[] { 333UL }, SteamLobby.steamIdToClientId.Keys);
        }
        finally
        {
            // Reset happens in finally, so a failed assertion can't leave a half-built lobby for
            // the next test.
            UnityEngine.Object.DestroyImmediate(root);
            SteamLobby.Instance = null;
            SteamLobby.steamIdToClientId = new Dictionary<ulong, int>();
            Server.clients = new Dictionary<int, Client>();
        }
    }

    // A host with client 1 standing at the origin facing +z, and one mob with 1000 hp.
    static HitableMob HostWithMob(GameObject root, Vector3 mobPosition)
    {
        // With serverOwner true, the damage handler takes the host path, where the amount is
        // checked before it reaches the mob.
        LocalClient.serverOwner = true;
        GameManager.players = new Dictionary<int, PlayerManager>();
        // Client 1 must exist with a player so the handler can resolve the sender that Hit names.
        Server.clients = new Dictionary<int, Client> { [1] = new Client(1) { player = new Player { id = 1 } } };
        var player = new GameObject("Client 1");
        player.transform.SetParent(root.transform);
        GameManager.players[1] = player.AddComponent<PlayerManager>();
        var mobs = root.AddComponent<MobManager>();
        var body = new GameObject("Mob");
        body.transform.SetParent(root.transform);
        body.transform.position = mobPosition;
        var mob = body.AddComponent<Mob>();
        mob.id = 7;
        var hitable = body.AddComponent<HitableMob>();
        hitable.hp = hitable.maxHp = 1000;
        // Registering the mob under id 7 lets the damage packet, which names mob 7, reach this
        // HitableMob.
        mobs.mobs[7] = mob;
        return hitable;
    }

    /// <summary>
    /// Sends a packet from client 1 at mob 7 with the given damage; every other field is fixed, so
    /// only the damage varies between calls.
    /// </summary>
    static void Hit(int damage) => ServerHandle.PlayerDamageMob(1, Started.Written(7, damage, 0.5f, 0, Vector3.zero, 0));

    static void Cleanup(GameObject root)
    {
        // Undoes HostWithMob: destroys the objects, clears the MobManager singleton and the player
        // and client tables, and drops host status.
        UnityEngine.Object.DestroyImmediate(root);
        MobManager.Instance = null;
        GameManager.players = new Dictionary<int, PlayerManager>();
        Server.clients = new Dictionary<int, Client>();
        LocalClient.serverOwner = false;
    }

    [Fact]
    public void HostClampsClientMobDamageToTheConfiguredMaximum()
    {
        _ = Started.Plugin;
        var root = new GameObject("Host");
        int max = Plugin.Settings.MaxClientMobDamage.Value;
        try
        {
            var mob = HostWithMob(root, new Vector3(0f, 0f, 5f));
            Plugin.Settings.MaxClientMobDamage.Value = 300;
            // The 100000 hit is cut to the 300 cap, so 1000 hp becomes 700.
            Hit(100000);
            Assert.Equal(700, mob.hp);
            // A negative amount neither heals nor harms, and hp stays at 700.
            Hit(-50);
            Assert.Equal(700, mob.hp);
        }
        finally
        {
            Plugin.Settings.MaxClientMobDamage.Value = max;
            Cleanup(root);
        }
    }

    /// <summary>
    /// Each row puts the mob degreesOffAim beside the player's +z aim at the given distance. Dead
    /// ahead at 20 takes the full 100, and 25 degrees off with a 10-degree aim assist drops to 63.
    /// At 90 degrees but only 5 units away it still takes 100, and dead ahead at 150 it takes none.
    /// </summary>
    [Theory]
    [InlineData(0f, 20f, 100)]
    [InlineData(25f, 20f, 63)]
    [InlineData(90f, 5f, 100)]
    [InlineData(0f, 150f, 0)]
    public void HostReducesHitsFromOffAimOrOutOfReach(float degreesOffAim, float distance, int expectedDamage)
    {
        _ = Started.Plugin;
        var root = new GameObject("Host");
        float aim = Plugin.Settings.AimAssistAngle.Value;
        try
        {
            Plugin.Settings.AimAssistAngle.Value = 10f;
            // Yawing +z by the angle and scaling by the distance places the mob; for example, 90
            // degrees at 5 gives (5, 0, 0).
            var mob = HostWithMob(root, Quaternion.Euler(0f, degreesOffAim, 0f) * Vector3.forward * distance);
            Hit(100);
            Assert.Equal(1000 - expectedDamage, mob.hp);
        }
        finally
        {
            Plugin.Settings.AimAssistAngle.Value = aim;
            Cleanup(root);
        }
    }

    [Fact]
    public void ProximityVoicePlaysNearbySpeakersAttenuatedAndDropsFarOnes()
    {
        var plugin = Started.Plugin;
        var root = new GameObject("Voice World");
        // Bind returns the already-bound entry for the same section and key, so these handles
        // change the shared values.
        var allow = plugin.Config.Bind("ProximityVoice", "AllowVoice", false, "");
        var volume = plugin.Config.Bind("ProximityVoice", "Volume", 0.8f, "");
        var state = GameManager.state;
        try
        {
            root.AddComponent<SteamManager>();
            root.AddComponent<GameManager>();
            GameManager.state = GameManager.GameState.Playing;
            root.AddComponent<NetworkController>();
            var client = root.AddComponent<LocalClient>();
            client.myId = 0;
            client.serverHost = 76561197960265729UL;
            LocalClient.InitializeClientData();
            root.AddComponent<PlayerMovement>();
            root.AddComponent<PlayerStatus>();
            // Peer 2 stands 10 units along x and peer 3 stands 26 units along x, on either side of
            // the 25f sent in the first sync packet.
            foreach (var (id, distance) in new[] { (2, 10f), (3, 26f) })
            {
                var peer = new GameObject("Peer " + id);
                peer.transform.SetParent(root.transform);
                peer.transform.position = new Vector3(distance, 0f, 0f);
                GameManager.players[id] = peer.AddComponent<PlayerManager>();
            }
            Cursor.lockState = CursorLockMode.Locked;
            Time.timeScale = 1f;
            allow.Value = true;
            volume.Value = 0.8f;
            Host.Frames(1);
            var voice = plugin.GetComponent<ProximityVoice>();
            // Consent is a private field, so it is set by reflection because there is no public
            // way to grant it here.
            HarmonyLib.AccessTools.Field(typeof(ProximityVoice), "consent").SetValue(voice, true);

            var receive = LocalClient.packetHandlers[ProximityVoice.SyncPacketId];
            // The first sync packet is a 0 byte followed by 25f.
            receive(Started.Written((byte)0, 25f));
            // Each speaker then sends a frame whose header ends in 200, matching the 200 payload
            // bytes, 0 to 199, appended after it.
            foreach (int speaker in new[] { 2, 3 })
                receive(Started.Written(new object[] { (byte)1, speaker, 1, 200, 0 }.Concat(Enumerable.Range(0, 200).Select(i => (object)(byte)i)).ToArray()));

            // Only sources with this exact name are counted, so other AudioSources under the
            // plugin don't affect the result.
            var sources = plugin.GetComponentsInChildren<AudioSource>(true).Where(source => source.name == "Proximity voice (ephemeral)").ToArray();
            Assert.Single(sources);
            // A single source means the speaker at 26 was dropped. Its volume of 0.288, below the
            // configured 0.8, shows the speaker at 10 was attenuated.
            Assert.Equal(0.288f, sources[0].volume, 3);
            Assert.True(sources[0].isPlaying);
        }
        finally
        {
            // Voice state is reset before the world objects are destroyed and the singletons
            // nulled.
            ProximityVoice.Reset();
            allow.Value = false;
            Cursor.lockState = CursorLockMode.None;
            GameManager.state = state;
            UnityEngine.Object.DestroyImmediate(root);
            GameManager.instance = null;
            GameManager.players = new Dictionary<int, PlayerManager>();
            LocalClient.instance = null;
            PlayerMovement.Instance = null;
            PlayerStatus.Instance = null;
            NetworkController.Instance = null;
            SteamManager.Instance = null;
        }
    }

    [Fact]
    public void ChatSkipsBlankMessagesRecallsHistoryAndAnswersClientCommandsLocally()
    {
        _ = Started.Plugin;
        var root = new GameObject("Chat");
        try
        {
            LocalClient.serverOwner = false;
            var chat = root.AddComponent<ChatBox>();
            chat.messages = root.AddComponent<TextMeshProUGUI>();
            chat.inputField = new GameObject("Input").AddComponent<TMP_InputField>();
            chat.inputField.transform.SetParent(root.transform);
            chat.typing = true;
            // Whitespace-only text closes the input, setting typing to false, and adds nothing to
            // the log.
            chat.SendMessage("   ");
            Assert.False(chat.typing);
            Assert.Equal(string.Empty, chat.messages.text);

            chat.SendMessage("hello");
            chat.SendMessage("/merchant");
            // "hello" is appended as typed. "/merchant" from a non-host is answered in the local
            // log instead.
            Assert.Equal("hello\nOnly the lobby host can use Replayable event commands.\n", chat.messages.text);

            chat.typing = true;
            // Up arrow is held for a single UserInput call, which recalls the last sent line into
            // the input field.
            Input.SetKey(KeyCode.UpArrow, true);
            chat.UserInput();
            Input.SetKey(KeyCode.UpArrow, false);
            Assert.Equal("/merchant", chat.inputField.text);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(root);
            ChatBox.Instance = null;
        }
    }

    [Fact]
    public void ServerChatMessagesAreNotTrimmedButPlayerMessagesAre()
    {
        _ = Started.Plugin;
        var root = new GameObject("Chat");
        try
        {
            var chat = root.AddComponent<ChatBox>();
            chat.messages = root.AddComponent<TextMeshProUGUI>();
            string longLine = new string('x', 1000);
            // Sender -1 with an empty name appends the 1000-character line whole, plus a newline.
            chat.AppendMessage(-1, longLine, string.Empty);
            Assert.Equal(longLine + "\n", chat.messages.text);
            chat.AppendMessage(0, "hi", "Player");
            // Appending a player line afterwards cuts the whole log text to 800 characters, so the
            // cap is applied on player appends but not on the -1 line.
            Assert.Equal(800, chat.messages.text.Length);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(root);
            ChatBox.Instance = null;
        }
    }
}
