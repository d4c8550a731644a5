/*
 * Keeps Golitah reward chests and enemy camp powerup chests in step between host and clients. On
 * the host, each spawn method takes a fresh id from ResourceManager, creates the chest locally,
 * and only then broadcasts that id and position (plus rarity for camp chests) to every client. The
 * matching receive method on each client reads the fields in the same order and creates the chest
 * under the same id. Non-host callers, or a missing ResourceManager, get false and nothing is
 * spawned or sent.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

/// <summary>
/// Host-owned synchronization of Golitah reward chests and enemy camp powerup chests.
/// </summary>
internal static class GolitahCacheNetwork
{
    /// <summary>
    /// Each id selects a payload layout. The spawn packet holds an int id and a Vector3; the camp
    /// chest packet adds a trailing bool.
    /// </summary>
    internal const int SpawnPacketId = 255;
    internal const int CampChestPacketId = 238;

    /// <summary>
    /// Resolved once by reflection. If lookup fails this stays null: chests still spawn on the host
    /// and the methods return true, but clients receive nothing.
    /// </summary>
    private static readonly MethodInfo SendToAll =
        AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new[] { typeof(Packet) });

    internal static bool SpawnAndBroadcast(Vector3 position)
    {
        if (!LocalClient.serverOwner || ResourceManager.Instance == null)
        {
            return false;
        }

        // Taking the id before spawning lets the host object and the broadcast share one id.
        int id = ResourceManager.Instance.GetNextId();
        if (!MythicalArtifactService.SpawnFreeRewardChest(position, id))
        {
            return false;
        }

        if (SendToAll != null)
        {
            using var packet = new Packet(SpawnPacketId);
            packet.Write(id);
            packet.Write(position);
            SendToAll.Invoke(null, new object[] { packet });
        }

        return true;
    }

    internal static bool SpawnPowerupAndBroadcast(Vector3 position, bool rare = false)
    {
        if (!LocalClient.serverOwner || ResourceManager.Instance == null)
        {
            return false;
        }

        int id = ResourceManager.Instance.GetNextId();
        if (!MythicalArtifactService.SpawnFreePowerupChest(position, id, rare))
        {
            return false;
        }

        if (SendToAll != null)
        {
            using var packet = new Packet(CampChestPacketId);
            packet.Write(id);
            packet.Write(position);
            // Written last to match ReceivePowerupSpawn, which reads int, Vector3, bool in that
            // order.
            packet.Write(rare);
            SendToAll.Invoke(null, new object[] { packet });
        }

        return true;
    }

    internal static void ReceivePowerupSpawn(Packet packet)
    {
        // A malformed or short packet throws during reading. It is caught below and logged as a
        // warning, so nothing propagates to the caller.
        try
        {
            int id = packet.ReadInt();
            Vector3 position = packet.ReadVector3();
            bool rare = packet.ReadBool();
            if (!MythicalArtifactService.SpawnFreePowerupChest(position, id, rare))
            {
                Plugin.Log.LogWarning("Could not create a synchronized enemy camp powerup chest.");
            }
        }
        catch (Exception failure)
        {
            Plugin.Log.LogWarning($"Rejected enemy camp chest sync: {failure.Message}");
        }
    }

    internal static void ReceiveSpawn(Packet packet)
    {
        try
        {
            int id = packet.ReadInt();
            Vector3 position = packet.ReadVector3();
            if (!MythicalArtifactService.SpawnFreeRewardChest(position, id))
            {
                Plugin.Log.LogWarning("Could not create a synchronized Golitah reward chest.");
            }
        }
        catch (Exception failure)
        {
            Plugin.Log.LogWarning($"Rejected Golitah reward cache sync: {failure.Message}");
        }
    }
}
