/*
 * Lets the host open a run that is already playing to players who join late, and brings those
 * players into the live world. On the host, a Harmony prefix on the Steam lobby-join callback
 * sends each new member to HandleMemberJoined. That method registers the member, sends StartGame
 * and records their id as pending. When that client reports it has finished loading, a second
 * prefix runs FinishLateJoin, which spawns the player, tells the other clients about them and
 * sends the bootstrap and snapshot packets. On the joining client, two custom packet ids are
 * registered when client data is set up; their handlers rebuild the roster and apply the world
 * snapshot. Access and the pending set are static and are reset whenever a GameManager awakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

static class LateJoinService
{
    /// <summary>
    /// The host writes these ids and the client looks them up in LocalClient.packetHandlers, so
    /// both sides must use the same values.
    /// </summary>
    internal const int BootstrapPacketId = 242;
    internal const int PlayerAddedPacketId = 243;

    /// <summary>
    /// Holds ids that got StartGame from HandleMemberJoined but have not reported loading yet.
    /// FinishLateJoin only takes over loading reports for ids in this set, so normal start-of-game
    /// loading still goes through the game's own handler.
    /// </summary>
    static readonly HashSet<int> PendingPlayers = new();
    /// <summary>
    /// Looked up once by reflection. If it is null, every send method below returns without
    /// sending.
    /// </summary>
    static readonly MethodInfo? SendTcp =
        AccessTools.Method(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) });

    internal enum LobbyAccess
    {
        /// <summary>
        /// Closed is 0, so Access starts out Closed before any call.
        /// </summary>
        Closed = 0,
        Public = 1,
        Private = 2
    }

    internal static LobbyAccess Access { get; private set; }
    internal static bool IsPublic => Access == LobbyAccess.Public;
    internal static bool IsPrivate => Access == LobbyAccess.Private;

    internal static void Reset()
    {
        PendingPlayers.Clear();
        Access = LobbyAccess.Closed;
    }

    internal static void OpenPublicGame(Steamworks.Data.Lobby lobby) => OpenHostedGame(lobby, true);

    internal static void OpenHostedGame(Steamworks.Data.Lobby lobby, bool publicListing)
    {
        // Only a host with a real lobby id can open the run.
        if (lobby.Id.Value == 0 || !LocalClient.serverOwner) return;
        if (publicListing) lobby.SetPublic();
        else lobby.SetFriendsOnly();
        lobby.SetJoinable(true);
        LobbyMetadata.Apply(lobby);
        lobby.SetData("MRListed", publicListing ? "1" : "0");
        // HandleMemberJoined checks for "1" here; any other value leaves join callbacks to the
        // original handler.
        lobby.SetData("MRInProgress", "1");
        // Falls back to day 0 when there is no GameManager instance.
        int day = GameManager.instance?.currentDay ?? 0;
        lobby.SetData("MRDay", day.ToString());
        if (GameManager.gameSettings != null)
            GameManager.gameSettings.multiplayer = GameSettings.Multiplayer.On;
        Time.timeScale = 1f;
        Access = publicListing ? LobbyAccess.Public : LobbyAccess.Private;
        ReforgedRuntime.Instance?.Notify(publicListing
            ? "This run is listed publicly and accepts late joins."
            : "This run accepts late joins from friends and Steam invites.", 6f);
        Plugin.Log.LogInfo(publicListing
            ? "Opened the active run to public late joining."
            : "Opened the active run to friends/invite late joining.");
    }

    internal static void ClosePublicGame(Steamworks.Data.Lobby lobby)
    {
        if (lobby.Id.Value == 0 || !LocalClient.serverOwner) return;
        lobby.SetJoinable(false);
        lobby.SetFriendsOnly();
        // Setting this to "0" makes later join callbacks fall through to the game's normal
        // handling.
        lobby.SetData("MRInProgress", "0");
        Access = LobbyAccess.Closed;
        ReforgedRuntime.Instance?.Notify(LocalizationService.Ui("ui_public_join_closed"), 5f);
        Plugin.Log.LogInfo("Closed public late joining for the active run.");
    }

    /// <summary>
    /// Returns true when the original callback must be skipped. It returns false only when the
    /// precondition check fails. After that it returns true even if preparation throws or no player
    /// id is assigned.
    /// </summary>
    internal static bool HandleMemberJoined(Steamworks.Data.Lobby lobby, Steamworks.Friend friend)
    {
        if (!LocalClient.serverOwner || GameManager.instance == null ||
            GameManager.state != GameManager.GameState.Playing ||
            lobby.GetData("MRInProgress") != "1" || SteamManager.Instance == null)
            return false;
        // The host's own membership event is swallowed.
        if (friend.Id.Value == SteamManager.Instance.PlayerSteamId.Value) return true;

        try
        {
            SteamManager.Instance.LobbyPartner = friend;
            SteamManager.Instance.lobbyOwnerSteamId = lobby.Owner.Id;
            AccessTools.Method(typeof(SteamManager), "AcceptP2P")?.Invoke(SteamManager.Instance, new object[] { friend.Id });
            // A repeated callback for a friend who is already mapped reuses their existing id
            // instead of adding them again.
            if (!SteamLobby.steamIdToClientId.ContainsKey(friend.Id.Value))
                SteamLobby.Instance.AddPlayerToLobby(friend);
            // With no id, the join is still consumed but no StartGame is sent.
            if (!SteamLobby.steamIdToClientId.TryGetValue(friend.Id.Value, out int playerId)) return true;

            PendingPlayers.Add(playerId);
            GameSettings settings = GameManager.gameSettings;
            settings.multiplayer = GameSettings.Multiplayer.On;
            // Makes this one client load the game; its later loading report reaches
            // FinishLateJoin.
            ServerSend.StartGame(playerId, settings);
            Plugin.Log.LogInfo($"Prepared in-progress join for {friend.Name} as player {playerId}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not prepare late join: " + e);
        }
        return true;
    }

    /// <summary>
    /// Returns true, so the original PlayerFinishedLoading is skipped, for any pending id that has
    /// a client and player, even if the bootstrap below throws. The finally block clears the
    /// pending mark, so a second report goes to the original handler.
    /// </summary>
    internal static bool FinishLateJoin(int playerId)
    {
        if (!PendingPlayers.Contains(playerId) || Server.clients == null ||
            !Server.clients.TryGetValue(playerId, out Client client) || client?.player == null)
            return false;

        try
        {
            client.player.ready = true;
            ServerSend.PlayerFinishedLoading(playerId);
            // Places the joiner 3 units to the host's right and 1 up. For example, a host at
            // (10,0,5) whose right is (1,0,0) gives (13,1,5). Without a local player the fallback
            // is (0,3,0).
            Vector3 position = PlayerMovement.Instance != null
                ? PlayerMovement.Instance.transform.position + PlayerMovement.Instance.transform.right * 3f + Vector3.up
                : Vector3.up * 3f;
            client.player.pos = position;
            if (GameManager.players != null && !GameManager.players.ContainsKey(playerId))
                GameManager.instance.SpawnPlayer(playerId, client.player.username, client.player.color, position, 0f);

            // Skips the joiner and the host's own id, because the host already spawned the joiner
            // locally above.
            foreach (Client other in Server.clients.Values)
            {
                if (other?.player != null && other.player.id != playerId && other.player.id != LocalClient.instance.myId)
                    SendPlayerAdded(other.player.id, client.player, position);
            }

            // Sent in this order after the join announcements: roster and world first, then mobs
            // and the other snapshot services.
            SendBootstrap(playerId);
            SendMobSnapshot(playerId);
            EpicTotemNetwork.SendSnapshot(playerId);
            StructureUpgradeService.SendSnapshot(playerId);
            ShieldNetwork.SendSnapshot(playerId);
            PlayerPresentationNetwork.SendSnapshot(playerId);
            ServerSend.SendChatMessage(-1, "Server", client.player.username + " joined the running world.");
            Plugin.Log.LogInfo($"Completed in-progress join bootstrap for player {playerId}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Late join bootstrap failed for player {playerId}: {e}");
        }
        finally
        {
            PendingPlayers.Remove(playerId);
        }
        return true;
    }

    /// <summary>
    /// Layout is a count, then per player the id, name, colour as RGB (alpha dropped), position and
    /// yOrientation, then the day, DayCycle.time and a base64 world snapshot. The roster includes
    /// the host and the joiner.
    /// </summary>
    static void SendBootstrap(int toClient)
    {
        if (SendTcp == null || Server.clients == null) return;
        using var packet = new Packet(BootstrapPacketId);
        List<Player> players = Server.clients.Values
            .Where(value => value?.player != null)
            .Select(value => value.player)
            .ToList();
        packet.Write(players.Count);
        foreach (Player player in players)
        {
            // Uses the live transform when a PlayerManager exists, otherwise the stored pos.
            Vector3 position = GameManager.players != null &&
                GameManager.players.TryGetValue(player.id, out PlayerManager manager) && manager != null
                    ? manager.transform.position
                    : player.pos;
            packet.Write(player.id);
            packet.Write(player.username ?? "Player");
            packet.Write(new Vector3(player.color.r, player.color.g, player.color.b));
            packet.Write(position);
            packet.Write(player.yOrientation);
        }
        packet.Write(GameManager.instance?.currentDay ?? 0);
        packet.Write(DayCycle.time);
        packet.Write(RunSaveService.CaptureWorldSnapshotBase64());
        SendTcp.Invoke(null, new object[] { toClient, packet });
    }

    /// <summary>
    /// Uses the same per-player layout as a bootstrap entry, so SpawnPacketPlayer can read both.
    /// </summary>
    static void SendPlayerAdded(int toClient, Player player, Vector3 position)
    {
        if (SendTcp == null || player == null) return;
        using var packet = new Packet(PlayerAddedPacketId);
        packet.Write(player.id);
        packet.Write(player.username ?? "Player");
        packet.Write(new Vector3(player.color.r, player.color.g, player.color.b));
        packet.Write(position);
        packet.Write(player.yOrientation);
        SendTcp.Invoke(null, new object[] { toClient, packet });
    }

    /// <summary>
    /// Reuses packet id 30 with position, the type's index in allMobs, mob id, both multipliers and
    /// the guardian type. Mobs whose type is not in allMobs are skipped.
    /// </summary>
    static void SendMobSnapshot(int toClient)
    {
        if (SendTcp == null || MobManager.Instance?.mobs == null || MobSpawner.Instance?.allMobs == null) return;
        int sent = 0;
        foreach (Mob mob in MobManager.Instance.mobs.Values.Where(value => value != null))
        {
            int mobType = Array.IndexOf(MobSpawner.Instance.allMobs, mob.mobType);
            if (mobType < 0) continue;
            Guardian guardian = mob.GetComponent<Guardian>();
            // -1 marks a mob without a Guardian component.
            int guardianType = guardian != null ? (int)guardian.type : -1;
            using var packet = new Packet(30);
            packet.Write(mob.transform.position);
            packet.Write(mobType);
            packet.Write(mob.id);
            packet.Write(mob.multiplier);
            packet.Write(mob.bossMultiplier);
            packet.Write(guardianType);
            SendTcp.Invoke(null, new object[] { toClient, packet });
            sent++;
        }
        Plugin.Log.LogInfo($"Sent {sent} active mobs to late-joining player {toClient}.");
    }

    /// <summary>
    /// Reads must follow SendBootstrap's write order exactly. Any failure, including a roster count
    /// outside 1 to lobbySize, is passed to SaveLateJoinGate.Fail after Begin has run.
    /// </summary>
    internal static void ReceiveBootstrap(Packet packet)
    {
        try
        {
            SaveLateJoinGate.Begin();
            int count = packet.ReadInt(true);
            if (count < 1 || count > SteamLobby.lobbySize)
                throw new InvalidOperationException("Invalid bootstrap roster size.");
            for (int i = 0; i < count; i++) SpawnPacketPlayer(packet);
            // Day and time are read and discarded only to move the cursor to the snapshot string.
            packet.ReadInt(true);
            packet.ReadFloat(true);
            string snapshot = packet.ReadString(true);
            if (NetworkController.Instance != null) NetworkController.Instance.nPlayers = count;
            if (ReforgedRuntime.Instance == null || string.IsNullOrWhiteSpace(snapshot))
                throw new InvalidOperationException("World snapshot or restore runner is unavailable.");
            // Restores the world through a coroutine, so it finishes after this handler returns.
            ReforgedRuntime.Instance.StartManagedCoroutine(RunSaveService.ApplyWorldSnapshotBase64(snapshot));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Rejected late-join bootstrap: " + e);
            SaveLateJoinGate.Fail(e.Message);
        }
    }

    internal static void ReceivePlayerAdded(Packet packet)
    {
        try
        {
            SpawnPacketPlayer(packet);
        }
        catch (Exception e)
        {
            // A bad added-player packet is only logged; no gate state changes.
            Plugin.Log.LogWarning("Rejected late-join player packet: " + e.Message);
        }
    }

    static void SpawnPacketPlayer(Packet packet)
    {
        int id = packet.ReadInt(true);
        string username = packet.ReadString(true);
        Vector3 color = packet.ReadVector3(true);
        Vector3 position = packet.ReadVector3(true);
        float orientation = packet.ReadFloat(true);
        // All five fields are read before this check, so a rejected entry still advances the
        // cursor. An invalid id or position is dropped without an error, so fewer players than the
        // roster count may spawn.
        if (id < 0 || id >= SteamLobby.lobbySize || !PacketSanitizer.ValidVector(position)) return;
        GameManager.instance.SpawnPlayer(id, username, new Color(color.x, color.y, color.z), position, orientation);
    }
}

[HarmonyPatch(typeof(SteamManager), "OnLobbyMemberJoinedCallback")]
static class RunningLobbyMemberJoinedPatch
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original, so a handled join suppresses the
    /// game's callback.
    /// </summary>
    static bool Prefix(Steamworks.Data.Lobby lobby, Steamworks.Friend friend) =>
        !LateJoinService.HandleMemberJoined(lobby, friend);
}

[HarmonyPatch(typeof(ServerHandle), "PlayerFinishedLoading")]
static class RunningLobbyFinishedLoadingPatch
{
    /// <summary>
    /// A handled late join replaces the game's loading handler for that client.
    /// </summary>
    static bool Prefix(int fromClient) => !LateJoinService.FinishLateJoin(fromClient);
}

[HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
static class LateJoinPacketRegistrationPatch
{
    /// <summary>
    /// Runs after the game fills its handler table and overwrites any entries already at these two
    /// ids.
    /// </summary>
    static void Postfix()
    {
        if (LocalClient.packetHandlers == null) return;
        LocalClient.packetHandlers[LateJoinService.BootstrapPacketId] = LateJoinService.ReceiveBootstrap;
        LocalClient.packetHandlers[LateJoinService.PlayerAddedPacketId] = LateJoinService.ReceivePlayerAdded;
    }
}

[HarmonyPatch(typeof(GameManager), "Awake")]
static class ResetLateJoinPatch
{
    /// <summary>
    /// Runs before each GameManager Awake, so pending ids and the access state do not carry over
    /// into a new game.
    /// </summary>
    static void Prefix() => LateJoinService.Reset();
}
