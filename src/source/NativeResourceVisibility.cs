/*
 * Harmony patches that take over chunk drawing, lobby slots, item drops, pickups, interactions and
 * chest requests. Chunk updates get their viewer from View, and InitChunks is followed by resizing
 * the visibility and LOD arrays to whatever list was rebuilt. The server handlers for drops,
 * pickups, interactions and chests are replaced by prefixes that read the packet, look up the
 * sender through InteractionGuard, clamp counts and distances, and then act and broadcast
 * themselves. The chest prefixes on both server and client share InteractionGuard's map of which
 * player ids hold each chest open. While the host's PlayerDied runs, HostDeathDropActive sends
 * inventory drops through DeathDropRecovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace MuckReforged
{
    internal static class NativeResourceVisibility
    {
        /// <summary>
        /// Set only by RefreshAudit. View returns it only while both audit flags are enabled, so
        /// turning either flag off falls back to the camera without clearing it.
        /// </summary>
        private static Transform auditView;
        /// <summary>
        /// Picks the viewer in this order: the audit transform when auditing, then the local
        /// player's camera, then the transform passed in. With no PlayerMovement instance and no
        /// audit running, the cached value comes back unchanged.
        /// </summary>
        internal static Transform View(Transform cached)
        {
            if (auditView != null && WorldExpansionVisualAudit.Enabled && CaveAuditMode.Enabled) return auditView;
            Transform playerCamera = PlayerMovement.Instance?.playerCam;
            return playerCamera != null ? playerCamera : cached;
        }

        /// <summary>
        /// Does nothing unless both audit flags are on. Otherwise it stores the view and makes
        /// every DrawChunks run UpdateChunks through reflection at once. Each of those calls goes
        /// through NativeResourceCameraPatch, so the new view applies without waiting for the next
        /// regular update.
        /// </summary>
        internal static void RefreshAudit(Transform view)
        {
            if (!WorldExpansionVisualAudit.Enabled || !CaveAuditMode.Enabled) return;
            auditView = view;
            // FindObjectsOfType returns only active objects, so inactive chunk drawers are not
            // refreshed.
            foreach (DrawChunks drawChunks in UnityEngine.Object.FindObjectsOfType<DrawChunks>())
            {
                // Skips drawers whose chunks array has not been built yet by InitChunks.
                if (drawChunks.chunks != null)
                    AccessTools.Method(typeof(DrawChunks), "UpdateChunks").Invoke(drawChunks, null);
            }
        }
    }

    [HarmonyPatch(typeof(DrawChunks), "UpdateChunks")]
    internal static class NativeResourceCameraPatch
    {
        /// <summary>
        /// Writes the chosen transform back into the player field, so it persists. The next call
        /// then passes that field in as the cached fallback.
        /// </summary>
        private static void Prefix(DrawChunks __instance) => __instance.player = NativeResourceVisibility.View(__instance.player);
    }

    [HarmonyPatch(typeof(DrawChunks), "InitChunks")]
    internal static class NativeResourceCachePatch
    {
        /// <summary>
        /// The triple-underscore parameters are Harmony injections of the private fields. They are
        /// ref so that the arrays can be replaced, not just edited.
        /// </summary>
        private static void Postfix(DrawChunks __instance, List<GameObject>[] chunks, ref bool[] ___visibleChunks, ref int[] ___chunkLOD)
        {
            // InitChunks can run for world chunks and tutorial spawn points.
            // Match whichever array was rebuilt instead of assuming chunk count.
            int count = chunks != null ? chunks.Length : Math.Max(1, __instance.nChunks);
            // Fresh arrays match the rebuilt list. With no list and nChunks of 0, count is 1, so
            // the arrays are never empty.
            ___visibleChunks = new bool[count];
            ___chunkLOD = new int[count];
            // Every slot starts at -1 rather than the default 0, so no chunk begins recorded with
            // LOD 0.
            for (int index = 0; index < count; index++) ___chunkLOD[index] = -1;
            // Resets the tree counter to match the freshly rebuilt, undrawn state.
            __instance.drawnTrees = 0;
        }
    }
    internal static class LobbySlotRepair
    {
        /// <summary>
        /// Ignores negative ids and a missing client table. Otherwise it puts a new Client in an
        /// absent or null slot and leaves a non-null one as it is. It then removes the first Steam
        /// id mapped to this client id, so the slot no longer reads as taken.
        /// </summary>
        internal static void Restore(int id)
        {
            if (Server.clients == null || id < 0) return;
            if (!Server.clients.TryGetValue(id, out Client client) || client == null) Server.clients[id] = new Client(id);
            if (SteamLobby.steamIdToClientId == null) return;
            ulong steamId = 0UL;
            foreach (KeyValuePair<ulong, int> pair in SteamLobby.steamIdToClientId)
            {
                if (pair.Value != id) continue;
                steamId = pair.Key;
                break;
            }
            if (steamId != 0UL) SteamLobby.steamIdToClientId.Remove(steamId);
        }

        /// <summary>
        /// Makes sure ids 0 through lobbySize minus 1 each hold a non-null Client. With lobbySize
        /// 4, ids 0 to 3 are filled and higher ids are left alone.
        /// </summary>
        internal static void FillEmpty()
        {
            if (Server.clients == null) return;
            for (int id = 0; id < SteamLobby.lobbySize; id++)
            {
                if (!Server.clients.TryGetValue(id, out Client client) || client == null) Server.clients[id] = new Client(id);
            }
        }
    }

    /// <summary>
    /// Priority.Last runs this postfix after other postfixes, so the slot is restored only once
    /// they have handled the disconnect.
    /// </summary>
    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.DisconnectPlayer), new[] { typeof(int) })]
    internal static class DisconnectSlotRepairPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(int fromClient) => LobbySlotRepair.Restore(fromClient);
    }

    /// <summary>
    /// Harmony binds the argument by name, so the parameter is named client here rather than
    /// fromClient.
    /// </summary>
    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.KickPlayer), new[] { typeof(int) })]
    internal static class KickSlotRepairPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(int client) => LobbySlotRepair.Restore(client);
    }

    /// <summary>
    /// Cancels a pending save load when the host leaves the lobby before any GameManager exists.
    /// </summary>
    [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.leaveLobby))]
    internal static class PendingLoadLobbyExitPatch
    {
        private static void Prefix(SteamManager __instance)
        {
            // A host may leave while still on the title/world setup screen.
            if (GameManager.instance != null || RunSaveService.Pending == null) return;
            // Reading the lobby id is wrapped in try because any exception there just abandons the
            // cancel. A lobby id of 0 also returns without cancelling.
            try { if (__instance.currentLobby.Id.Value == 0UL) return; }
            catch { return; }
            RunSaveService.CancelPendingLoad();
        }
    }

    /// <summary>
    /// Returning false skips the achievement call while a save is being restored or the late-join
    /// gate is active. Builds replayed from a save therefore award nothing.
    /// </summary>
    [HarmonyPatch(typeof(AchievementManager), nameof(AchievementManager.BuildItem))]
    internal static class ReplayedBuildAchievementPatch
    {
        private static bool Prefix() => !RunSaveService.Restoring && !SaveLateJoinGate.Active;
    }

    /// <summary>
    /// Fills any empty client slots before the lobby looks for a free id.
    /// </summary>
    [HarmonyPatch(typeof(SteamLobby), nameof(SteamLobby.FindAvailableLobbyId))]
    internal static class AvailableLobbySlotPatch
    {
        private static void Prefix() => LobbySlotRepair.FillEmpty();
    }
    internal static class DeathDropRecovery
    {
        /// <summary>
        /// True only between the PlayerDied prefix and postfix, and only on the host.
        /// </summary>
        internal static bool HostDeathDropActive;
        /// <summary>
        /// Returns false, letting the original drop run, when the window is closed, this is not the
        /// host, or a manager is missing. Otherwise it drops and broadcasts the item itself. An
        /// amount of 0 becomes 1. A dead host drops at SafeDeathPosition, and a living one drops
        /// from its own player id.
        /// </summary>
        internal static bool TryDropHostItem(InventoryItem item)
        {
            if (!HostDeathDropActive || !LocalClient.serverOwner || item == null || ItemManager.Instance == null || LocalClient.instance == null) return false;
            // One id is used for both the local drop and the broadcast, so every client refers to
            // the same world object.
            int droppedId = ItemManager.Instance.GetNextId();
            int count = Mathf.Max(1, item.amount);
            if (GameManager.players != null && GameManager.players.TryGetValue(LocalClient.instance.myId, out PlayerManager player) && player != null && player.dead)
            {
                Vector3 point = SafeDeathPosition(player);
                ItemManager.Instance.DropItemAtPosition(item.id, count, point, droppedId);
                ServerSend.DropItemAtPosition(item.id, count, droppedId, point);
            }
            else
            {
                ItemManager.Instance.DropItem(LocalClient.instance.myId, item.id, count, droppedId);
                ServerSend.DropItem(LocalClient.instance.myId, item.id, count, droppedId);
            }
            return true;
        }

        /// <summary>
        /// Casts downward from 12 units above the player over 40 units, covering y+12 down to y-28.
        /// The mask ~4 clears bit 2, so layer 2 colliders are skipped. Hits are taken highest
        /// first, water children are ignored, and the first hit above water level plus 0.45 is
        /// returned, raised by 0.65.
        /// </summary>
        internal static Vector3 SafeDeathPosition(PlayerManager player)
        {
            // A null player gives (0,1,0).
            if (player == null) return Vector3.up;
            Vector3 original = player.transform.position;
            // With no water, waterY is negative infinity, so any hit qualifies and the fallback
            // never lifts the position.
            float waterY = World.Instance?.water != null ? World.Instance.water.position.y : float.NegativeInfinity;
            RaycastHit[] hits = Physics.RaycastAll(original + Vector3.up * 12f, Vector3.down, 40f, ~4, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits.OrderByDescending(value => value.point.y))
            {
                if (hit.collider == null) continue;
                if (World.Instance?.water != null && hit.collider.transform.IsChildOf(World.Instance.water)) continue;
                if (hit.point.y > waterY + 0.45f) return hit.point + Vector3.up * 0.65f;
            }
            // Keep the existing horizontal location; only lift the feet above water.
            if (original.y <= waterY + 0.45f) original.y = waterY + 0.65f;
            // For example, with water at y 10, no usable hit and the player at y 9, the result is
            // y 10.65 plus 0.25, which is 10.9.
            return original + Vector3.up * 0.25f;
        }
    }

    [HarmonyPatch(typeof(PlayerStatus), nameof(PlayerStatus.PlayerDied))]
    internal static class HostDeathDropWindowPatch
    {
        /// <summary>
        /// Opens the drop window only when this machine owns the server, and the postfix always
        /// closes it.
        /// </summary>
        private static void Prefix() => DeathDropRecovery.HostDeathDropActive = LocalClient.serverOwner;
        private static void Postfix() => DeathDropRecovery.HostDeathDropActive = false;
    }

    [HarmonyPatch(typeof(InventoryUI), nameof(InventoryUI.DropItemIntoWorld))]
    internal static class HostDeathDropPatch
    {
        /// <summary>
        /// Skips the original only when the window is open and TryDropHostItem actually handled the
        /// item.
        /// </summary>
        private static bool Prefix(InventoryItem item) => !DeathDropRecovery.HostDeathDropActive || !DeathDropRecovery.TryDropHostItem(item);
    }
    internal static class InteractionGuard
    {
        /// <summary>
        /// Maps each chest id to the player ids that currently have it open. An entry is removed
        /// once its set is empty.
        /// </summary>
        private static readonly Dictionary<int, System.Collections.Generic.HashSet<int>> ChestUsers = new Dictionary<int, System.Collections.Generic.HashSet<int>>();

        /// <summary>
        /// Requires a client slot with a player, a registered PlayerManager and a living player.
        /// When the player is dead, player is still set but the result is false.
        /// </summary>
        internal static bool TryPlayer(int clientId, out PlayerManager player)
        {
            player = null;
            if (!(Server.clients != null && Server.clients.TryGetValue(clientId, out Client client) && client?.player != null && GameManager.players != null && GameManager.players.TryGetValue(clientId, out player) && player != null))
                return false;

            return !player.dead;
        }

        /// <summary>
        /// The same lookup without the death check. This lets dead players drop their inventory and
        /// close chests.
        /// </summary>
        internal static bool TryPlayerForDrop(int clientId, out PlayerManager player)
        {
            player = null;
            return Server.clients != null && Server.clients.TryGetValue(clientId, out Client client) && client?.player != null && GameManager.players != null && GameManager.players.TryGetValue(clientId, out player) && player != null;
        }

        /// <summary>
        /// Rejects positions that PacketSanitizer considers invalid before measuring distance.
        /// </summary>
        internal static bool InRange(PlayerManager player, Vector3 position, float distance) => player != null && PacketSanitizer.ValidVector(position) && Vector3.Distance(player.transform.position, position) <= distance;
        /// <summary>
        /// Builds a new packet that holds only the given int, used to replace incoming packets once
        /// they have been validated.
        /// </summary>
        internal static Packet SingleInt(int value) { Packet packet = new Packet(); packet.Write(value); packet.ToArray(); return packet; }

        internal static void Reset() => ChestUsers.Clear();

        /// <summary>
        /// Clears everything when no chest table exists. Otherwise it drops only entries whose
        /// chests are gone.
        /// </summary>
        internal static void Prune()
        {
            if (ChestManager.Instance?.chests == null)
            {
                ChestUsers.Clear();
                return;
            }
            // ToArray takes a snapshot because removing keys while enumerating the dictionary
            // would throw.
            foreach (int chestId in ChestUsers.Keys.Where(id => !ChestManager.Instance.chests.ContainsKey(id)).ToArray())
                ChestUsers.Remove(chestId);
        }

        internal static bool CanUseChest(int chestId, int playerId) => ChestUsers.TryGetValue(chestId, out HashSet<int> users) && users.Contains(playerId);

        /// <summary>
        /// Adding a player who is already listed changes nothing, because the set ignores
        /// duplicates.
        /// </summary>
        internal static bool TryOpenChest(int chestId, int playerId)
        {
            if (!ChestUsers.TryGetValue(chestId, out HashSet<int> users))
                ChestUsers[chestId] = users = new HashSet<int>();
            users.Add(playerId);
            return true;
        }

        /// <summary>
        /// Returns whether anyone still uses the chest. With users {3,5}, closing 3 leaves {5} and
        /// returns true. Closing 5 then removes the entry and returns false, as does an unknown
        /// chest.
        /// </summary>
        internal static bool CloseChest(int chestId, int playerId)
        {
            if (!ChestUsers.TryGetValue(chestId, out HashSet<int> users))
                return false;
            users.Remove(playerId);
            if (users.Count > 0)
                return true;
            ChestUsers.Remove(chestId);
            return false;
        }

        /// <summary>
        /// Applies a client's open or close and reports whether any user remains.
        /// </summary>
        internal static bool SetClientChestUse(int chestId, int playerId, bool use)
        {
            if (use) TryOpenChest(chestId, playerId);
            else CloseChest(chestId, playerId);
            return ChestUsers.TryGetValue(chestId, out HashSet<int> users) && users.Count > 0;
        }

        /// <summary>
        /// Closes every chest this player holds, updating each chest's use state and sending a
        /// close packet. ToArray is needed because CloseChest may remove entries during the loop.
        /// </summary>
        internal static void ReleasePlayer(int playerId)
        {
            foreach (int chestId in ChestUsers.Where(pair => pair.Value.Contains(playerId)).Select(pair => pair.Key).ToArray())
            {
                bool open = CloseChest(chestId, playerId);
                if (ChestManager.Instance?.chests != null && ChestManager.Instance.chests.ContainsKey(chestId))
                {
                    ChestManager.Instance.UseChest(chestId, open);
                    ServerSend.OpenChest(playerId, chestId, false);
                }
            }
        }
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.ItemDroppedAtPosition))]
    internal static class FixDroppedItemIdPatch
    {
        /// <summary>
        /// Always returns false, so the original handler never runs. Read failures are logged
        /// instead of thrown.
        /// </summary>
        private static bool Prefix(int fromClient, Packet packet)
        {
            try
            {
                if (!InteractionGuard.TryPlayerForDrop(fromClient, out PlayerManager player) || ItemManager.Instance?.allItems == null) return false;
                int referenceId = packet.ReadInt(true);
                int count = packet.ReadInt(true);
                Vector3 point = packet.ReadVector3(true);
                if (!ItemManager.Instance.allItems.TryGetValue(referenceId, out InventoryItem reference) || reference == null) return false;
                // For a stackable item with max 64, a count of 500 becomes 64. Non-stackable items
                // and counts of 0 or less become 1.
                count = Mathf.Clamp(count, 1, Mathf.Max(1, reference.stackable ? reference.max : 1));
                // An out-of-range or invalid point does not reject the drop. The item instead
                // appears one unit above the player.
                if (!InteractionGuard.InRange(player, point, 15f)) point = player.transform.position + Vector3.up;
                // The server allocates the object id rather than trusting anything from the
                // client.
                int droppedId = ItemManager.Instance.GetNextId();
                ItemManager.Instance.DropItemAtPosition(referenceId, count, point, droppedId);
                ServerSend.DropItemAtPosition(referenceId, count, droppedId, point);
            }
            catch (Exception exception) { Plugin.Log.LogWarning($"Rejected malformed positioned item drop from {fromClient}: {exception.Message}"); }
            return false;
        }
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.ItemDropped))]
    internal static class ValidateDroppedItemPatch
    {
        private static bool Prefix(int fromClient, Packet packet)
        {
            try
            {
                // Uses the drop lookup so that dead players' inventories can still be dropped.
                if (!InteractionGuard.TryPlayerForDrop(fromClient, out _) || ItemManager.Instance?.allItems == null) return false;
                int itemId = packet.ReadInt(true);
                int count = packet.ReadInt(true);
                if (!ItemManager.Instance.allItems.TryGetValue(itemId, out InventoryItem reference) || reference == null) return false;
                count = Mathf.Clamp(count, 1, Mathf.Max(1, reference.stackable ? reference.max : 1));
                int droppedId = ItemManager.Instance.GetNextId();
                // A dead sender's item lands at a safe spot near the corpse, while a living sender
                // drops from their own id.
                if (GameManager.players != null && GameManager.players.TryGetValue(fromClient, out PlayerManager player) && player != null && player.dead)
                {
                    // Death inventory: drop the item at a safe point near the corpse.
                    Vector3 point = DeathDropRecovery.SafeDeathPosition(player);
                    ItemManager.Instance.DropItemAtPosition(itemId, count, point, droppedId);
                    ServerSend.DropItemAtPosition(itemId, count, droppedId, point);
                }
                else
                {
                    ItemManager.Instance.DropItem(fromClient, itemId, count, droppedId);
                    ServerSend.DropItem(fromClient, itemId, count, droppedId);
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning($"Rejected malformed item drop from {fromClient}: {exception.Message}"); }
            return false;
        }
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.ItemPickedUp))]
    internal static class FixItemPickupPatch
    {
        private static bool Prefix(int fromClient, Packet packet)
        {
            try
            {
                int objectId = packet.ReadInt(true);
                // The sender must be alive and within 15 units of an object in the item list.
                if (!InteractionGuard.TryPlayer(fromClient, out PlayerManager player) || ItemManager.Instance?.list == null || !ItemManager.Instance.list.TryGetValue(objectId, out GameObject objectInWorld) || objectInWorld == null || !InteractionGuard.InRange(player, objectInWorld.transform.position, 15f)) return false;
                Item itemInWorld = objectInWorld.GetComponent<Item>();
                if (itemInWorld == null || (itemInWorld.item == null && itemInWorld.powerup == null)) return false;

                // The slot exists and has a player, because TryPlayer already checked both.
                Player serverPlayer = Server.clients[fromClient].player;
                if (itemInWorld.powerup != null)
                {
                    int powerupId = itemInWorld.powerup.id;
                    // Rejects powerup ids outside the player's powerup array.
                    if (powerupId < 0 || powerupId >= serverPlayer.powerups.Length) return false;
                    bool mythical = MythicalArtifactService.IsMythicalDrop(objectId, powerupId);
                    // A mythical drop adds 5 stacks of the powerup, and a normal one adds 1.
                    serverPlayer.powerups[powerupId] += mythical ? 5 : 1;
                    if (mythical) MythicalArtifactService.RegisterServerPickup(fromClient, powerupId);
                    if (GameManager.instance != null) GameManager.instance.powerupsPickedup = true;
                    if (serverPlayer.stats != null)
                    {
                        // TryGetValue leaves 0 when the key is missing, so the counter starts at
                        // 1.
                        serverPlayer.stats.TryGetValue("Powerups", out int powerups); serverPlayer.stats["Powerups"] = powerups + 1;
                    }
                }

                // The host's own pickups are granted here, because the client pickup prefix skips
                // inventory changes on the server owner.
                if (LocalClient.instance != null && fromClient == LocalClient.instance.myId)
                {
                    if (itemInWorld.item != null) InventoryUI.Instance.AddItemToInventory(itemInWorld.item);
                    else
                    {
                        PowerupInventory.Instance.AddPowerup(itemInWorld.powerup.name, itemInWorld.powerup.id, objectId);
                        if (MythicalArtifactService.IsMythicalDrop(objectId, itemInWorld.powerup.id))
                            MythicalArtifactService.ApplyLocalPickup(itemInWorld.powerup.id);
                    }
                }

                // Removes the item locally, broadcasts the pickup, and only then forgets the
                // mythical tag, which was checked above.
                ItemManager.Instance.PickupItem(objectId);
                ServerSend.PickupItem(fromClient, objectId);
                MythicalArtifactService.ForgetDrop(objectId);
            }
            catch (Exception exception) { Plugin.Log.LogWarning($"Rejected malformed pickup from {fromClient}: {exception.Message}"); }
            return false;
        }
    }

    [HarmonyPatch(typeof(ClientHandle), nameof(ClientHandle.PickupItem))]
    internal static class SafeClientPickupPatch
    {
        private static bool Prefix(Packet packet)
        {
            int client, objectId;
            // A malformed packet is dropped silently.
            try { client = packet.ReadInt(true); objectId = packet.ReadInt(true); } catch { return false; }
            if (ItemManager.Instance?.list == null || !ItemManager.Instance.list.TryGetValue(objectId, out GameObject objectInWorld) || objectInWorld == null) return false;
            Item itemInWorld = objectInWorld.GetComponent<Item>();
            if (itemInWorld == null) return false;
            if (itemInWorld.powerup != null && GameManager.instance != null) GameManager.instance.powerupsPickedup = true;
            // Only a non-host recipient adds to its inventory, since the host already did so in
            // the server handler.
            if (LocalClient.instance != null && LocalClient.instance.myId == client && !LocalClient.serverOwner)
            {
                if (itemInWorld.item != null) InventoryUI.Instance.AddItemToInventory(itemInWorld.item);
                else if (itemInWorld.powerup != null)
                {
                    PowerupInventory.Instance.AddPowerup(itemInWorld.powerup.name, itemInWorld.powerup.id, objectId);
                    if (MythicalArtifactService.IsMythicalDrop(objectId, itemInWorld.powerup.id))
                        MythicalArtifactService.ApplyLocalPickup(itemInWorld.powerup.id);
                }
            }
            // The host skips removal because the server handler already removed the object.
            if (!LocalClient.serverOwner && ItemManager.Instance.list.ContainsKey(objectId)) ItemManager.Instance.PickupItem(objectId);
            MythicalArtifactService.ForgetDrop(objectId);
            return false;
        }
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.ItemInteract))]
    internal static class ValidatePickupInteractionPatch
    {
        /// <summary>
        /// Returns true so that the original handler runs, but only after validation, and within 15
        /// units.
        /// </summary>
        private static bool Prefix(int fromClient, ref Packet packet)
        {
            try
            {
                int objectId = packet.ReadInt(true);
                if (!InteractionGuard.TryPlayer(fromClient, out PlayerManager player) || ResourceManager.Instance?.list == null || !ResourceManager.Instance.list.TryGetValue(objectId, out GameObject objectInWorld) || objectInWorld == null || !InteractionGuard.InRange(player, objectInWorld.transform.position, 15f) || objectInWorld.GetComponentInChildren<Interactable>() == null) return false;
                // The id has already been read from the incoming packet, so the original gets a
                // fresh packet that holds just that id to read from the start.
                packet = InteractionGuard.SingleInt(objectId);
                return true;
            }
            catch { return false; }
        }
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.Interact))]
    internal static class ValidateGeneralInteractionPatch
    {
        /// <summary>
        /// The same validation as item interaction, with a range of 20 units.
        /// </summary>
        private static bool Prefix(int fromClient, ref Packet packet)
        {
            try
            {
                int objectId = packet.ReadInt(true);
                if (!InteractionGuard.TryPlayer(fromClient, out PlayerManager player) || ResourceManager.Instance?.list == null || !ResourceManager.Instance.list.TryGetValue(objectId, out GameObject objectInWorld) || objectInWorld == null || !InteractionGuard.InRange(player, objectInWorld.transform.position, 20f) || objectInWorld.GetComponentInChildren<Interactable>() == null) return false;
                packet = InteractionGuard.SingleInt(objectId);
                return true;
            }
            catch { return false; }
        }
    }

    [HarmonyPatch(typeof(ClientHandle), nameof(ClientHandle.PickupInteract))]
    internal static class FixMultiplayerDoorInteractionPatch
    {
        private static bool Prefix(Packet packet)
        {
            int client, objectId;
            try { client = packet.ReadInt(true); objectId = packet.ReadInt(true); } catch { return false; }
            if (ResourceManager.Instance?.list == null || !ResourceManager.Instance.list.TryGetValue(objectId, out GameObject objectInWorld) || objectInWorld == null) return false;
            Interactable interactable = objectInWorld.GetComponentInChildren<Interactable>();
            if (interactable == null) return false;
            // AllExecute runs on every receiver, while LocalExecute runs only for a requester who
            // is not the host.
            interactable.AllExecute();
            if (LocalClient.instance != null && LocalClient.instance.myId == client && !LocalClient.serverOwner) interactable.LocalExecute();
            // Non-hosts remove the interactable after use, except for doors, which stay listed so
            // they can be used again.
            if (!LocalClient.serverOwner && interactable is not DoorInteractable && ResourceManager.Instance.list.ContainsKey(objectId)) ResourceManager.Instance.RemoveInteractItem(objectId);
            return false;
        }
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.RequestChest))]
    internal static class GuardChestOpenPatch
    {
        private static bool Prefix(int fromClient, Packet packet)
        {
            try
            {
                int chestId = packet.ReadInt(true);
                bool open = packet.ReadBool(true);
                if (ChestManager.Instance?.chests == null) return false;
                // Stale entries are pruned before any lookup.
                InteractionGuard.Prune();
                PlayerManager player;
                Chest requestedChest;
                // Opening needs a living player, while closing accepts a dead one.
                if (!(open ? InteractionGuard.TryPlayer(fromClient, out player) : InteractionGuard.TryPlayerForDrop(fromClient, out player))
                    || !ChestManager.Instance.chests.TryGetValue(chestId, out requestedChest) || requestedChest == null)
                    return false;
                if (!open)
                {
                    // Opening checks distance; closing must still work after the player walks away.
                    if (InteractionGuard.CanUseChest(chestId, fromClient))
                    {
                        bool stillOpen = InteractionGuard.CloseChest(chestId, fromClient);
                        // The chest stays in use while other players still have it open.
                        ChestManager.Instance.UseChest(chestId, stillOpen);
                        ServerSend.OpenChest(fromClient, chestId, false);
                    }
                    return false;
                }
                if (!InteractionGuard.InRange(player, requestedChest.transform.position, 15f))
                    return false;
                if (open)
                {
                    if (!InteractionGuard.TryOpenChest(chestId, fromClient))
                        return false;
                    ChestManager.Instance.UseChest(chestId, true);
                    ServerSend.OpenChest(fromClient, chestId, true);
                    // Runs the chest's server-side behaviour if a ChestInteract sits on the same
                    // object.
                    requestedChest.GetComponent<ChestInteract>()?.ServerExecute(fromClient);
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning($"Rejected malformed chest request from {fromClient}: {exception.Message}"); }
            return false;
        }
    }

    [HarmonyPatch(typeof(ClientHandle), nameof(ClientHandle.OpenChest))]
    internal static class MultiUserChestClientPatch
    {
        /// <summary>
        /// Mirrors the server's user tracking on each client, and always skips the original
        /// handler.
        /// </summary>
        private static bool Prefix(Packet packet)
        {
            try
            {
                int playerId = packet.ReadInt(true);
                int chestId = packet.ReadInt(true);
                bool opened = packet.ReadBool(true);
                if (ChestManager.Instance?.chests == null) return false;
                InteractionGuard.Prune();
                if (!ChestManager.Instance.chests.ContainsKey(chestId)) return false;
                // Records this player's open or close and learns whether anyone still has the
                // chest open.
                bool anyoneUsing = InteractionGuard.SetClientChestUse(chestId, playerId, opened);

                // Keep the physical chest active until this client has no users.
                ChestManager.Instance.UseChest(chestId, anyoneUsing);
                if (opened && LocalClient.instance != null && playerId == LocalClient.instance.myId)
                {
                    // When the local player opens a different chest, the one still held is
                    // released first.
                    if (OtherInput.Instance.currentChest != null && OtherInput.Instance.currentChest.id != chestId)
                        ClientSend.RequestChest(OtherInput.Instance.currentChest.id, false);
                    OtherInput.Instance.currentChest = ChestManager.Instance.chests[chestId];
                    ChestInteract chestInteract = ChestManager.Instance.chests[chestId].GetComponentInChildren<ChestInteract>();
                    // Opens the inventory in the state of the chest's ChestInteract, if one is
                    // found in its children.
                    if (chestInteract != null) OtherInput.Instance.ToggleInventory(chestInteract.state);
                }
                else if (!opened && LocalClient.instance != null && playerId == LocalClient.instance.myId && OtherInput.Instance.currentChest != null && OtherInput.Instance.currentChest.id == chestId)
                {
                    // Clears the local current chest only when the close refers to that same
                    // chest.
                    OtherInput.Instance.currentChest = null;
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning($"Ignored malformed multi-user chest packet: {exception.Message}"); }
            return false;
        }
    }
}
