/*
 * Sends an Epic Totem's wave state from host to client. SendSnapshot writes one TCP packet for
 * each totem whose wave has started, holding shrine id, wave, mob count and mob ids in that order,
 * and ReceiveSnapshot reads them back in the same order. The received values are bounds-checked
 * and then passed to a coroutine. That coroutine waits for the shrine object to exist before
 * applying them, because the shrine may not be registered yet when the packet arrives.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

/// <summary>
/// Host-owned snapshot packet that synchronizes an Epic Totem shrine's wave state for late joiners.
/// </summary>
internal static class EpicTotemNetwork
{
    internal const int SnapshotPacketId = 254;

    /// <summary>
    /// The send method is found by reflection, and if the lookup fails SendSnapshot sends nothing.
    /// </summary>
    private static readonly MethodInfo SendTcp = AccessTools.Method(
        typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) });

    private static IEnumerator ApplyDeferred(int shrineId, int wave, int[] ids)
    {
        // Polls once per frame against real time for up to 8 seconds, so game time scale does not
        // stretch the wait, and a timeout only logs a warning.
        float deadline = Time.realtimeSinceStartup + 8f;
        while (Time.realtimeSinceStartup < deadline)
        {
            GameObject target = null;
            if (ResourceManager.Instance?.list != null &&
                ResourceManager.Instance.list.TryGetValue(shrineId, out target) && target != null)
            {
                // The controller may sit on the shrine object itself or on one of its children.
                EpicTotemController controller = target.GetComponent<EpicTotemController>() ??
                    target.GetComponentInChildren<EpicTotemController>();
                if (controller != null)
                {
                    controller.ApplySnapshot(wave, ids);
                    yield break;
                }
            }
            yield return null;
        }
        Plugin.Log.LogWarning($"Epic Totem snapshot target {shrineId} was not available after late join.");
    }

    internal static void SendSnapshot(int toClient)
    {
        if (SendTcp == null || toClient < 0)
        {
            return;
        }

        foreach (EpicTotemController controller in UnityEngine.Object.FindObjectsOfType<EpicTotemController>())
        {
            // Totems with no started wave are skipped, and each remaining totem gets its own
            // packet.
            if (controller == null || controller.CurrentWave <= 0)
            {
                continue;
            }

            ShrineInteractable shrine = controller.GetComponent<ShrineInteractable>();
            if (shrine == null || shrine.GetId() <= 0)
            {
                continue;
            }

            int[] ids = controller.CurrentMobIds;
            using var packet = new Packet(SnapshotPacketId);
            packet.Write(shrine.GetId());
            packet.Write(controller.CurrentWave);
            // The count is written before the ids so the reader knows how many ints follow.
            packet.Write(ids.Length);
            foreach (int id in ids)
            {
                packet.Write(id);
            }
            SendTcp.Invoke(null, new object[] { toClient, packet });
        }
    }

    internal static void ReceiveSnapshot(Packet packet)
    {
        try
        {
            int shrineId = packet.ReadInt();
            int wave = packet.ReadInt();
            int length = packet.ReadInt();
            // Waves 0 to 3 are accepted, and the length is checked before allocating so a bad
            // count cannot size the array.
            if (shrineId < 0 || wave < 0 || wave > 3 || length < 0 ||
                length > EpicTotemController.MaxMobs)
            {
                throw new InvalidOperationException("Epic Totem snapshot bounds are invalid.");
            }

            int[] ids = new int[length];
            for (int index = 0; index < length; index += 1)
            {
                ids[index] = packet.ReadInt();
            }
            // Ids must be non-negative and unique, and a running wave must list at least one mob,
            // while wave 0 with ids still passes.
            if (ids.Any(id => id < 0) || ids.Distinct().Count() != length || (wave > 0 && length == 0))
            {
                throw new InvalidOperationException("Epic Totem snapshot mob IDs are invalid.");
            }

            if (ReforgedRuntime.Instance == null)
            {
                // Without a runtime to host the coroutine, the snapshot is dropped with no log.
                return;
            }
            ReforgedRuntime.Instance.StartManagedCoroutine(ApplyDeferred(shrineId, wave, ids));
        }
        catch (Exception failure)
        {
            // Any exception while reading or validating ends here as a warning instead of leaving
            // the handler.
            Plugin.Log.LogWarning($"Rejected Epic Totem snapshot: {failure.Message}");
        }
    }
}
