/*
 * Sends restored save state from the host to the other clients, and checks and applies it on each
 * receiving client. The state covers removed resource IDs, fuel uses of item stacks, and the world
 * clock. Each Broadcast method runs only when the local client owns the server and the reflected
 * ServerSend method was found. Lists go out in batches of at most 512 records, each batch starting
 * with its count. Each Receive method checks count, length and values before changing anything. A
 * Harmony postfix on InitializeClientData adds the three receivers to LocalClient.packetHandlers
 * under the IDs declared here.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
internal static class WorldSyncPackets
{
    /// <summary>
    /// These IDs are the keys the postfix below registers in LocalClient.packetHandlers, so sender
    /// and receiver must use the same constant.
    /// </summary>
    internal const int RestoreClockPacketId = 241;
    internal const int RestoreFuelPacketId = 264;
    internal const int RemovedResourcesPacketId = 265;

    internal static void BroadcastRemovedResources(IEnumerable<int> removed)
    {
        // Only the server owner broadcasts; a missing reflected send method turns every broadcast
        // into a silent no-op.
        if (!LocalClient.serverOwner ||
            LocalClient.instance == null ||
            SendToAllExcept == null)
            return;
        // Negatives are dropped and duplicates removed so every batch passes the receiver's
        // checks, which reject any negative or repeated ID.
        var ids = removed.Where(id => id >= 0)
            .Distinct()
            .OrderBy(id => id)
            .ToArray();
        // For example, 1100 IDs go out as batches of 512, 512 and 76.
        const int maxRemoved = 512;
        for (int start = 0; start < ids.Length; start += maxRemoved)
        {
            int count = Math.Min(
                maxRemoved, ids.Length - start);
            using (Packet packet =
                new Packet(RemovedResourcesPacketId))
            {
                // The count comes first, then four bytes per ID, which the receiver checks as
                // count * 4 unread bytes.
                packet.Write(count);
                for (int i = start; i < start + count; i++)
                    packet.Write(ids[i]);
                // The method is static, so the target is null; the local client's own id is passed
                // as the int argument.
                SendToAllExcept.Invoke(null,
                    new object[]
                    {
                        LocalClient.instance.myId,
                        packet
                    });
            }
        }
    }

    internal static void ReceiveRemovedResources(Packet packet)
    {
        // The server owner already holds this state and ignores the packet.
        if (LocalClient.serverOwner) return;
        try
        {
            int count = packet.ReadInt(true);
            // An exact length match also rejects trailing bytes, not only short packets.
            if (count < 1 || count > 512 ||
                packet.UnreadLength() != count * 4)
                throw new InvalidDataException(
                    "Invalid restored removal packet length.");
            var removed = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                int id = packet.ReadInt(true);
                // Every ID is checked before the replay runs, so a bad ID anywhere in the batch
                // rejects the whole batch.
                if (id < 0 || !removed.Add(id))
                    throw new InvalidDataException(
                        "Invalid or duplicate restored removal ID.");
            }
            RunSaveService.ApplyRemovedResourceReplay(removed);
        }
        catch (Exception exception)
        {
            // A rejected batch invalidates the live checkpoint rather than leaving a partial
            // replay.
            RunSaveService.InvalidateLiveCheckpoint(
                "Restored removal state rejected: " +
                exception.Message);
        }
    }

    internal static void BroadcastRestoredFuel(RunSaveData save)
    {
        if (!LocalClient.serverOwner ||
            LocalClient.instance == null ||
            SendToAllExcept == null)
            return;
        // Build chests, containers and non-powerup world drops become flat (object id, stack)
        // records. Drops get Cell -1, which tells the receiver to look in ItemManager instead of a
        // chest. Stacks with negative FuelUses are left out.
        var stacks = save.Builds
            .SelectMany(build => build.Chest.Select(stack =>
                new { Id = build.ObjectId, Stack = stack }))
            .Concat(save.Containers
                .SelectMany(chest => chest.Items.Select(stack =>
                    new { Id = chest.ObjectId, Stack = stack })))
            .Concat(save.WorldItems.Where(drop => !drop.IsPowerup)
                .Select(drop => new
                {
                    Id = drop.ObjectId,
                    Stack = new ItemStackSave
                    {
                        Cell = -1,
                        ItemId = drop.ItemId,
                        FuelUses = drop.FuelUses
                    }
                }))
            .Where(record => record.Stack.FuelUses >= 0)
            .ToArray();
        // Each record is four ints, or 16 bytes, matching the receiver's count * 16 length check.
        const int maxStacks = 512;
        for (int start = 0; start < stacks.Length; start += maxStacks)
        {
            int count = Math.Min(
                maxStacks, stacks.Length - start);
            using (Packet packet = new Packet(RestoreFuelPacketId))
            {
                packet.Write(count);
                for (int i = start; i < start + count; i++)
                {
                    var record = stacks[i];
                    packet.Write(record.Id);
                    packet.Write(record.Stack.Cell);
                    packet.Write(record.Stack.ItemId);
                    packet.Write(record.Stack.FuelUses);
                }
                SendToAllExcept.Invoke(null,
                    new object[]
                    {
                        LocalClient.instance.myId,
                        packet
                    });
            }
        }
    }

    internal static void ReceiveRestoredFuel(Packet packet)
    {
        if (LocalClient.serverOwner) return;
        try
        {
            int count = packet.ReadInt(true);
            if (count < 1 || count > 512 ||
                packet.UnreadLength() != count * 16)
                throw new InvalidDataException(
                    "Invalid restored fuel packet length.");
            var seen = new HashSet<long>();
            var assignments =
                new List<KeyValuePair<InventoryItem, int>>();
            for (int i = 0; i < count; i++)
            {
                int objectId = packet.ReadInt(true);
                int cell = packet.ReadInt(true);
                int itemId = packet.ReadInt(true);
                int uses = packet.ReadInt(true);
                // Packs the object id into the high 32 bits and the cell, as unsigned, into the
                // low 32 bits. For example, object 3 with cell -1 gives 0x00000003FFFFFFFF, which
                // differs from cell 0.
                long slot = ((long)objectId << 32) |
                    unchecked((uint)cell);
                if (!seen.Add(slot))
                    throw new InvalidDataException(
                        "Duplicate restored fuel slot.");

                InventoryItem item;
                // A cell of -1 marks a world drop; any other value is an index into a chest's
                // cells.
                if (cell == -1)
                {
                    GameObject drop;
                    if (ItemManager.Instance?.list == null ||
                        !ItemManager.Instance.list.TryGetValue(
                            objectId, out drop) ||
                        drop == null)
                        throw new InvalidDataException(
                            "Restored fuel drop is missing.");
                    item = drop.GetComponent<Item>()?.item;
                }
                else
                {
                    Chest chest;
                    if (ChestManager.Instance?.chests == null ||
                        !ChestManager.Instance.chests.TryGetValue(
                            objectId, out chest) ||
                        chest == null || chest.cells == null ||
                        cell < 0 || cell >= chest.cells.Length)
                        throw new InvalidDataException(
                            "Restored fuel container slot is missing.");
                    item = chest.cells[cell];
                }
                // The live item must have the sent item id and a fuel component, and uses must lie
                // between 0 and max(1, maxUses).
                if (item == null || item.id != itemId ||
                    item.fuel == null || uses < 0 ||
                    uses > Math.Max(1, item.fuel.maxUses))
                    throw new InvalidDataException(
                        "Restored fuel does not match the live stack.");
                // Assignments are only collected here and applied after the loop, so one bad
                // record leaves every stack unchanged.
                assignments.Add(
                    new KeyValuePair<InventoryItem, int>(item, uses));
            }

            foreach (var assignment in assignments)
                assignment.Key.fuel.currentUses = assignment.Value;
        }
        catch (Exception exception)
        {
            // Unlike a rejected removal batch, a fuel failure is only logged and does not touch
            // the checkpoint.
            Plugin.Log.LogWarning(
                "Rejected restored fuel metadata: " +
                exception.Message);
        }
    }

    internal static void BroadcastRestoredClock(
        float dayTime, float totalTime)
    {
        if (!LocalClient.serverOwner ||
            LocalClient.instance == null ||
            SendToAllExcept == null)
            return;
        try
        {
            using (Packet packet =
                new Packet(RestoreClockPacketId))
            {
                // Day time is wrapped into [0, 1), so 1.25 is sent as 0.25; total time is clamped
                // to at least zero.
                packet.Write(Mathf.Repeat(dayTime, 1f));
                packet.Write(Mathf.Max(0f, totalTime));
                SendToAllExcept.Invoke(null, new object[]
                {
                    LocalClient.instance.myId,
                    packet
                });
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning(
                "Could not synchronize restored clock: " +
                exception.Message);
        }
    }

    internal static void ReceiveRestoredClock(Packet packet)
    {
        try
        {
            // There is no server-owner check here; the values are validated, wrapped and clamped
            // again before use.
            float dayTime = packet.ReadFloat();
            float totalTime = packet.ReadFloat();
            // Non-valid floats make the handler return without logging or applying anything.
            if (!PacketSanitizer.ValidFloat(dayTime) ||
                !PacketSanitizer.ValidFloat(totalTime))
                return;
            DayCycle.time = Mathf.Repeat(dayTime, 1f);
            // Writes the compiler backing field of DayCycle's totalTime property on the static
            // type; nothing is written if the field was not found.
            TotalTime?.SetValue(
                null, Mathf.Max(0f, totalTime));
            Plugin.Log.LogInfo(
                "Applied restored world clock (" +
                DayCycle.time.ToString("0.000") +
                ", total " +
                Mathf.Max(0f, totalTime).ToString("0.000") +
                ").");
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning(
                "Rejected malformed restored-clock packet: " +
                exception.Message);
        }
    }

    /// <summary>
    /// Both members are resolved once when the class is first used. A null result disables
    /// broadcasting or the total-time write rather than throwing.
    /// </summary>
    private static readonly MethodInfo SendToAllExcept =
        AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll",
            new Type[] { typeof(int), typeof(Packet) });

    private static readonly FieldInfo TotalTime =
        AccessTools.Field(typeof(DayCycle),
            "<totalTime>k__BackingField");
}

/// <summary>
/// Runs after InitializeClientData, once the handler table exists. Assigning by index replaces any
/// earlier entry under the same ID.
/// </summary>
[HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
internal static class RestoredClockPacketRegistrationPatch
{
    static void Postfix()
    {
        if (LocalClient.packetHandlers == null) return;
        LocalClient.packetHandlers[
            WorldSyncPackets.RestoreClockPacketId] =
            WorldSyncPackets.ReceiveRestoredClock;
        LocalClient.packetHandlers[
            WorldSyncPackets.RestoreFuelPacketId] =
            WorldSyncPackets
                .ReceiveRestoredFuel;
        LocalClient.packetHandlers[
            WorldSyncPackets.RemovedResourcesPacketId] =
            WorldSyncPackets
                .ReceiveRemovedResources;
    }
}
}
