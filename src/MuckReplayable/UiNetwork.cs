/*
 * Adds a custom packet id whose first byte selects a subtype. Clients send a statistics request;
 * the host answers with a stats packet, and the host also sends achievement grants that clients
 * unlock locally. The Harmony postfixes register the receive handlers after the game fills its
 * handler tables, and sending goes through reflected SendTCPData methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace MuckReforged {
internal static class UiNetwork {
	internal const int PacketId = 269;
	const byte StatsRequest = 1, AchievementGrant = 2;
	const int StatsPacketId = 58;
	/// <summary>
	/// If either send method cannot be found, the null-conditional Invoke turns sending into a
	/// no-op.
	/// </summary>
	static readonly MethodInfo ClientSendTcp = AccessTools.Method(typeof(ClientSend), "SendTCPData", new Type[] { typeof(Packet) });
	static readonly MethodInfo ServerSendTcp = AccessTools.Method(typeof(ServerSend), "SendTCPData", new Type[] { typeof(int), typeof(Packet) });
	/// <summary>
	/// Stores the last request time for each client, used to throttle replies.
	/// </summary>
	static readonly Dictionary<int, float> LastStatsRequest = new Dictionary<int, float>();

	internal static void RequestStats() {
		// The server owner sends no request.
		if (LocalClient.instance == null || LocalClient.serverOwner) return;
		try {
			using (var packet = new Packet(PacketId)) {
				packet.Write(StatsRequest);
				ClientSendTcp?.Invoke(null, new object[] { packet });
			}
		} catch (Exception error) { Plugin.Log.LogDebug("Statistics request failed: " + error.Message); }
	}

	internal static void ReceiveServer(int fromClient, Packet packet) {
		try {
			// Only the server owner answers, and only to the request subtype.
			if (packet.ReadByte() != StatsRequest || !LocalClient.serverOwner || Server.clients == null) return;
			float now = Time.unscaledTime;
			// Replies are throttled to one per 0.75 s for each client: requests at 10.0 and 10.8
			// get answers, but one at 10.5 does not.
			if (LastStatsRequest.TryGetValue(fromClient, out float last) && now - last < 0.75f) return;
			LastStatsRequest[fromClient] = now;
			SendStatsTo(fromClient);
		} catch (Exception error) { Plugin.Log.LogDebug($"Rejected malformed UI request from {fromClient}: {error.Message}"); }
	}

	static void SendStatsTo(int toClient) {
		if (!Server.clients.ContainsKey(toClient)) return;
		// The reply uses the stats packet id rather than PacketId.
		using (var packet = new Packet(StatsPacketId)) {
			var players = new List<Player>();
			foreach (var client in Server.clients.Values) if (client?.player?.stats != null) players.Add(client.player);
			// Layout: the player count, then for each player its id and one int per name in
			// Player.allStats; absent stats are written as 0, so every record has the same length.
			packet.Write(players.Count);
			foreach (var player in players) {
				packet.Write(player.id);
				foreach (var name in Player.allStats) packet.Write(player.stats.TryGetValue(name, out int value) ? value : 0);
			}
			ServerSendTcp?.Invoke(null, new object[] { toClient, packet });
		}
	}

	internal static void GrantAchievement(int toClient, string id) {
		if (string.IsNullOrEmpty(id)) return;
		// A negative target, no local client, or the local player's own id unlocks directly;
		// otherwise only the server owner forwards the grant, and only to a connected client.
		if (LocalClient.instance == null || toClient < 0 || toClient == LocalClient.instance.myId)
			ReplayableAchievementService.Unlock(id);
		else if (LocalClient.serverOwner && Server.clients != null && Server.clients.ContainsKey(toClient)) {
			try {
				using (var packet = new Packet(PacketId)) {
					packet.Write(AchievementGrant); packet.Write(id);
					ServerSendTcp?.Invoke(null, new object[] { toClient, packet });
				}
			} catch (Exception error) { Plugin.Log.LogDebug("Achievement grant failed: " + error.Message); }
		}
	}

	internal static void ReceiveClient(Packet packet) {
		try {
			if (packet.ReadByte() != AchievementGrant) return;
			// Ids longer than 48 characters are rejected.
			if (!(packet.ReadString() is string id) || id.Length > 48) return;
			ReplayableAchievementService.Unlock(id);
		} catch (Exception error) { Plugin.Log.LogDebug("Malformed UI packet: " + error.Message); }
	}

	internal static void Reset() { LastStatsRequest.Clear(); }
}

[HarmonyPatch(typeof(Server), "InitializeServerPackets")]
static class UiNetworkServerPacketPatch {
	static void Postfix() {
		UiNetwork.Reset();
		// Runs after the server packet table is built, clearing the throttle times and adding this
		// handler.
		if (Server.PacketHandlers != null) Server.PacketHandlers[UiNetwork.PacketId] = UiNetwork.ReceiveServer;
	}
}

[HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
static class UiNetworkClientPacketPatch {
	/// <summary>
	/// Registers the client-side handler once the client's handler table exists.
	/// </summary>
	static void Postfix() { if (LocalClient.packetHandlers != null) LocalClient.packetHandlers[UiNetwork.PacketId] = UiNetwork.ReceiveClient; }
}
}
