/*
 * Harmony patches and helpers that change the game's inventory, chest, respawn, camera, menu and
 * damage code, plus a mod-list overlay and shared multiplayer utilities. Most patches are prefixes
 * that return false, so they replace the original method. Several patches check a Plugin.Settings
 * toggle first and fall back to the original method when it is off. The spectator and free-camera
 * patches share state through SpectatorFix: free camera clears RotationReady before switching, so
 * the spectator patch re-seeds its orbit angles. Two disconnect hooks, one server-side and one
 * Steam-lobby, both send departing players into MpPlayerCleanup, which runs each service's
 * per-player cleanup on the host.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MuckReforged
{
    /// <summary>
    /// Reorders the private cells list after it is filled so hotbar cells come before
    /// inventory-panel cells; code that walks this list in order reaches hotbar slots first.
    /// </summary>
    [HarmonyPatch(typeof(InventoryUI), nameof(InventoryUI.FillCellList))]
    static class HotbarFirstPickupPatch
    {
        /// <summary>
        /// ___cells is the private cells field injected by Harmony's triple-underscore convention;
        /// assigning it replaces the list the InventoryUI holds.
        /// </summary>
        static void Postfix(InventoryUI __instance, ref List<InventoryCell> ___cells)
        {
            // With the setting off, the list built by the original method is left untouched.
            if (!Plugin.Settings.HotbarFirstPickup.Value)
                return;

            // A missing parent transform gives an empty sequence instead of throwing;
            // includeInactive is true, so cells under hidden objects are still collected.
            IEnumerable<InventoryCell> hotbarCells = __instance.hotkeysTransform != null
                ? __instance.hotkeysTransform.GetComponentsInChildren<InventoryCell>(true)
                : Enumerable.Empty<InventoryCell>();
            IEnumerable<InventoryCell> inventoryCells = __instance.inventoryParent != null
                ? __instance.inventoryParent.GetComponentsInChildren<InventoryCell>(true)
                : Enumerable.Empty<InventoryCell>();

            // Nulls are dropped, and Distinct keeps one entry for a cell found under both parents,
            // so no slot is listed twice.
            ___cells = hotbarCells.Concat(inventoryCells)
                .Where(cell => cell != null)
                .Distinct()
                .ToList();
        }
    }

    [HarmonyPatch(typeof(InventoryUI), nameof(InventoryUI.CooldownPickup))]
    static class BoundedPickupCooldownPatch
    {
        /// <summary>
        /// Replaces the pickup cooldown with one that scales with ping and is bounded in time.
        /// </summary>
        static bool Prefix(InventoryUI __instance)
        {
            __instance.pickupCooldown = true;
            // Cancelling first means repeated pickups restart the timer instead of stacking
            // several ResetCooldown calls.
            __instance.CancelInvoke("ResetCooldown");
            // Delay is twice the ping divided by 1000, clamped: ping 100 gives 0.2, ping 10 gives
            // 0.02 raised to 0.05, ping 500 gives 1.0 lowered to 0.35.
            __instance.Invoke("ResetCooldown", Mathf.Clamp(NetStatus.GetPing() * 2 / 1000f, 0.05f, 0.35f));
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryCell), nameof(InventoryCell.ShiftClick))]
    static class SafeChestShiftClickPatch
    {
        /// <summary>
        /// Handles shift-click on chest cells by moving the stack into the player's inventory and
        /// sending the chest slot's new content.
        /// </summary>
        static bool Prefix(InventoryCell __instance, ref bool __result)
        {
            // Only Placed cells take this path; every other cell type runs the original
            // ShiftClick.
            if (__instance.cellType != InventoryCell.CellType.Placed)
                return true;

            InventoryItem sourceItem = __instance.currentItem;
            // If the cell is empty, no chest is open, or the item can't be picked up, it reports
            // failure and skips the original, so nothing moves.
            if (sourceItem == null
                || InventoryUI.Instance == null
                || OtherInput.Instance?.currentChest == null
                || !InventoryUI.Instance.CanPickup(sourceItem))
            {
                __result = false;
                return false;
            }

            int sourceAmount = sourceItem.amount;
            // The code treats the return value as the amount that did not fit into the inventory.
            int remaining = InventoryUI.Instance.AddItemToInventory(sourceItem);
            // Nothing fit, for example 10 items with 10 returned, so the chest cell and the server
            // are left as they were.
            if (remaining >= sourceAmount)
            {
                __result = false;
                return false;
            }

            // Partial move: with 10 in the cell and 4 returned, the chest cell keeps 4.
            if (remaining > 0)
            {
                sourceItem.amount = remaining;
                __instance.UpdateCell();
            }
            else
            {
                __instance.RemoveItem();
            }

            // Read after the cell was updated so the packet carries what the slot now holds; an
            // emptied slot is sent as id -1 and amount 0.
            int sentId = __instance.currentItem != null ? __instance.currentItem.id : -1;
            int sentAmount = __instance.currentItem != null ? __instance.currentItem.amount : 0;
            ClientSend.ChestUpdate(OtherInput.Instance.currentChest.id, __instance.cellId, sentId, sentAmount);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(GameManager), nameof(GameManager.RespawnPlayer))]
    static class SafeRespawnPatch
    {
        /// <summary>
        /// The parameter named zero is the requested spawn position; the method replaces the
        /// original respawn entirely.
        /// </summary>
        static bool Prefix(GameManager __instance, int id, Vector3 zero)
        {
            // An unknown id or a destroyed player object ends the call without doing anything.
            if (GameManager.players == null || !GameManager.players.TryGetValue(id, out PlayerManager player) || player == null)
                return false;

            // An invalid or zero request falls back to the player's current position.
            Vector3 requested = PacketSanitizer.ValidVector(zero) && zero != Vector3.zero ? zero : player.transform.position;
            int graveId = player.graveId;
            // A live grave overrides the request: the player respawns at the grave, and the grave
            // is removed.
            if (graveId >= 0 && ResourceManager.Instance?.list != null && ResourceManager.Instance.list.TryGetValue(graveId, out GameObject grave) && grave != null)
            {
                requested = grave.transform.position;
                player.RemoveGrave();
            }
            else
            {
                // A grave id that no longer resolves to an object is cleared so later respawns
                // don't look for it.
                player.graveId = -1;
            }

            // Last guard: an invalid position or one below y -100 becomes the world origin.
            if (!PacketSanitizer.ValidVector(requested) || requested.y < -100f)
                requested = Vector3.zero;

            player.dead = false;
            // When this machine holds the server client table, the server-side player copy is also
            // marked alive.
            if (Server.clients != null && Server.clients.TryGetValue(id, out Client serverClient) && serverClient?.player != null)
                serverClient.player.dead = false;

            // The local player is moved 3 units above the spawn point and its status reset; a
            // remote player only has its avatar reactivated.
            if (LocalClient.instance != null && LocalClient.instance.myId == id && PlayerMovement.Instance != null)
            {
                PlayerMovement.Instance.transform.position = requested + Vector3.up * 3f;
                PlayerMovement.Instance.gameObject.SetActive(true);
                PlayerStatus.Instance?.Respawn();
            }
            else
            {
                player.gameObject.SetActive(true);
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(MoveCamera), "SpectateCamera")]
    static class EnhancedSpectateCameraPatch
    {
        /// <summary>
        /// Replaces spectator mode with an orbit camera around the watched player, with target
        /// cycling and a switch to free camera.
        /// </summary>
        static bool Prefix(
            MoveCamera __instance,
            ref Transform ___target,
            ref Transform ___playerTarget,
            ref int ___spectatingId,
            ref Vector3 ___desiredSpectateRotation,
            ref float ___desiredX,
            ref float ___yRotation)
        {
            if (!Plugin.Settings.EnableEnhancedSpectator.Value)
                return true;

            // F switches to free camera, seeding its yaw and pitch from the current rotation so
            // the view doesn't jump; a pitch of 350 becomes -10.
            if (Input.GetKeyDown(KeyCode.F))
            {
                __instance.state = MoveCamera.CameraState.FreeCam;
                Vector3 eulers = __instance.transform.eulerAngles;
                ___desiredX = eulers.y;
                ___yRotation = eulers.x > 180f ? eulers.x - 360f : eulers.x;
                ___target = null;
                ___playerTarget = null;
                SpectatorFix.SetTargetName(null);
                return false;
            }

            // Keeps the current target while SpectatorFix.Valid accepts it; otherwise falls back
            // to SpectatorFix.Select with a step of 1.
            PlayerManager current = GameManager.players != null
                && GameManager.players.TryGetValue(___spectatingId, out PlayerManager spectated)
                && SpectatorFix.Valid(spectated)
                ? spectated
                : SpectatorFix.Select(___spectatingId, 1);

            // Right click passes a step of 1 to Select and left click a step of -1, starting from
            // the current target's id.
            if (Input.GetKeyDown(InputManager.rightClick))
                current = SpectatorFix.Select(current?.id ?? ___spectatingId, 1);
            else if (Input.GetKeyDown(InputManager.leftClick))
                current = SpectatorFix.Select(current?.id ?? ___spectatingId, -1);

            // With no target left, the camera drops to free camera using the same angle seeding as
            // the F key.
            if (current == null)
            {
                __instance.state = MoveCamera.CameraState.FreeCam;
                Vector3 freeEulers = __instance.transform.eulerAngles;
                ___desiredX = freeEulers.y;
                ___yRotation = freeEulers.x > 180f ? freeEulers.x - 360f : freeEulers.x;
                SpectatorFix.SetTargetName(null);
                return false;
            }

            ___spectatingId = current.id;
            ___target = current.transform;
            ___playerTarget = current.transform;
            // Unparenting lets the camera move freely in world space around the target.
            __instance.transform.parent = null;
            SpectatorFix.SetTargetName(current);

            // Orbit angles are seeded once from the camera's current rotation; the free-camera
            // patch clears RotationReady so each new spectate session seeds again.
            if (!SpectatorFix.RotationReady)
            {
                Vector3 eulers = __instance.transform.eulerAngles;
                ___desiredSpectateRotation = new Vector3(eulers.x > 180f ? eulers.x - 360f : eulers.x, eulers.y, 0f);
                SpectatorFix.RotationReady = true;
            }

            Vector2 mouse = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
            // Vertical mouse movement changes pitch and horizontal movement changes yaw, both
            // scaled by 1.5; pitch is kept within ±80 degrees.
            ___desiredSpectateRotation += new Vector3(-mouse.y, mouse.x, 0f) * 1.5f;
            ___desiredSpectateRotation.x = Mathf.Clamp(___desiredSpectateRotation.x, -80f, 80f);
            SpectatorFix.OrbitDistance -= Input.mouseScrollDelta.y;

            // The camera aims 1.2 units above the player's spectateOrbit point, or above its
            // transform when that is missing.
            Vector3 focus = (current.spectateOrbit != null ? current.spectateOrbit : current.transform).position + Vector3.up * 1.2f;
            Quaternion rotation = Quaternion.Euler(___desiredSpectateRotation);
            Vector3 desiredPosition = focus - rotation * Vector3.forward * SpectatorFix.OrbitDistance;
            Vector3 direction = desiredPosition - focus;
            // A ray from the focus toward the wanted position against ground layers pulls the
            // camera in front of any hit surface, 0.35 units along its normal.
            if (Physics.Raycast(focus, direction.normalized, out RaycastHit hit, direction.magnitude, __instance.whatIsGround))
                desiredPosition = hit.point + hit.normal * 0.35f;

            // Lerp factors scale with frame time; at 60 fps, position moves about 0.2 of the
            // remaining gap each frame.
            __instance.transform.position = Vector3.Lerp(__instance.transform.position, desiredPosition, Time.deltaTime * 12f);
            Vector3 lookDirection = focus - __instance.transform.position;
            // LookRotation is skipped when the camera sits almost on the focus point, where the
            // direction would be near zero.
            if (lookDirection.sqrMagnitude > 0.001f)
                __instance.transform.rotation = Quaternion.Lerp(__instance.transform.rotation, Quaternion.LookRotation(lookDirection, Vector3.up), Time.deltaTime * 14f);

            return false;
        }
    }

    [HarmonyPatch(typeof(MoveCamera), "FreeCam")]
    static class EnhancedFreeCameraPatch
    {
        /// <summary>
        /// Replaces free camera with mouse look and keyboard flight, with F returning to spectator.
        /// </summary>
        static bool Prefix(
            MoveCamera __instance,
            ref Transform ___target,
            ref Transform ___playerTarget,
            ref float ___desiredX,
            ref float ___yRotation,
            ref Vector3 ___cameraRot)
        {
            if (!Plugin.Settings.EnableEnhancedSpectator.Value)
                return true;

            SpectatorFix.SetTargetName(null);
            // F only returns to spectator when Select finds some target; the spectator patch then
            // picks its target from the stored spectating id.
            if (Input.GetKeyDown(KeyCode.F) && SpectatorFix.Select(-1, 1) != null)
            {
                ___target = null;
                ___playerTarget = null;
                SpectatorFix.RotationReady = false;
                __instance.state = MoveCamera.CameraState.Spectator;
                return false;
            }

            // Mouse sensitivity comes from the player's input settings, and falls back to 1 when
            // playerInput is missing.
            float sensitivity = __instance.playerInput != null ? __instance.playerInput.sensitivity * 0.02f * PlayerInput.sensMultiplier : 1f;
            float mouseX = Input.GetAxis("Mouse X") * sensitivity;
            float mouseY = Input.GetAxis("Mouse Y") * sensitivity;
            if (CurrentSettings.invertedHor)
                mouseX = -mouseX;
            if (CurrentSettings.invertedVer)
                mouseY = -mouseY;

            ___desiredX += mouseX;
            // Pitch is clamped to ±90 so the camera can't flip over the vertical.
            ___yRotation = Mathf.Clamp(___yRotation - mouseY, -90f, 90f);
            ___cameraRot = new Vector3(___yRotation, ___desiredX, 0f);
            __instance.transform.rotation = Quaternion.Euler(___cameraRot);

            Vector3 movement = Vector3.zero;
            if (Input.GetKey(InputManager.forward))
                movement += __instance.transform.forward;
            if (Input.GetKey(InputManager.backwards))
                movement -= __instance.transform.forward;
            if (Input.GetKey(InputManager.right))
                movement += __instance.transform.right;
            if (Input.GetKey(InputManager.left))
                movement -= __instance.transform.right;
            if (Input.GetKey(InputManager.jump))
                movement += Vector3.up;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C))
                movement -= Vector3.up;

            // Speed is 60 while sprinting and 15 otherwise; movement is normalized so diagonals
            // aren't faster, and unscaled time keeps flight working whatever Time.timeScale is.
            float speed = Input.GetKey(InputManager.sprint) ? 60f : 15f;
            if (movement.sqrMagnitude > 0.001f)
                __instance.transform.position += movement.normalized * speed * Time.unscaledDeltaTime;
            return false;
        }
    }

    /// <summary>
    /// IMGUI window listing loaded BepInEx plugins and recent log errors; one static instance
    /// receives Open and Close, and it blocks game input while shown.
    /// </summary>
    sealed class ModListOverlay : MonoBehaviour
    {
        const string InputOwner = "mod-list";
        /// <summary>
        /// Fixed key that identifies this overlay to UiOverlayInputBlocker.
        /// </summary>
        const int BlockerId = 0xE1DCA;
        const int MaxErrors = 12;
        static ModListOverlay instance;

        bool visible;
        Rect window = new Rect(90f, 55f, 760f, 620f);
        Vector2 scroll;
        List<string> rows = new List<string>();
        float nextRefresh;
        string rowsLanguage;

        void Awake()
        {
            // Registers the static instance, keeps it across scene loads, and subscribes to
            // UiInputLock.ForceClose.
            instance = this;
            DontDestroyOnLoad(gameObject);
            UiInputLock.ForceClose += ForceClose;
        }

        void OnDestroy()
        {
            // Unsubscribes and releases any input it holds; the static is cleared only if it still
            // points at this object.
            UiInputLock.ForceClose -= ForceClose;
            if (visible)
                SetVisible(false);
            if (instance == this)
                instance = null;
        }

        internal static void Open()
        {
            // Ignored before Awake has run or when the mod-list setting is off; each open starts
            // scrolled to the top.
            if (instance == null || Plugin.Settings == null || !Plugin.Settings.EnableModList.Value)
                return;
            instance.scroll = Vector2.zero;
            instance.SetVisible(true);
        }

        internal static void Close()
        {
            if (instance != null)
                instance.SetVisible(false);
        }

        /// <summary>
        /// Responds to a forced close by hiding the window and lifting the blocker directly,
        /// without calling UiInputLock.Release.
        /// </summary>
        void ForceClose()
        {
            if (!visible)
                return;
            visible = false;
            UiOverlayInputBlocker.SetBlocked(BlockerId, false);
        }

        void SetVisible(bool value)
        {
            // Repeated calls with the same value do nothing, so lock acquire and release stay
            // paired; opening zeroes nextRefresh so rows reload on the next Update.
            if (visible == value)
                return;
            visible = value;
            UiOverlayInputBlocker.SetBlocked(BlockerId, value);
            if (value)
            {
                nextRefresh = 0f;
                UiInputLock.Acquire(InputOwner);
            }
            else
            {
                UiInputLock.Release(InputOwner);
            }
        }

        void Update()
        {
            if (!visible)
                return;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                SetVisible(false);
                return;
            }

            // Rows reload every 5 seconds of unscaled time, or at once when the UI language
            // changes, so the localized headers follow it.
            if (Time.unscaledTime >= nextRefresh || rowsLanguage != LocalizationService.CurrentCode)
            {
                nextRefresh = Time.unscaledTime + 5f;
                rowsLanguage = LocalizationService.CurrentCode;
                rows = LoadedRows();
            }
        }

        void OnGUI()
        {
            if (!visible)
                return;

            // Negative depth draws this GUI over other OnGUI calls; the window is re-centred each
            // frame, capped at 820×680 and 16 pixels from the edges. A 1280×720 screen gives
            // 820×680 at x 230, y 20.
            GUI.depth = -50;
            ReforgedGuiTheme.Ensure();
            ReforgedGuiTheme.DrawDim();
            window.width = Mathf.Min(820f, Screen.width - 32f);
            window.height = Mathf.Min(680f, Screen.height - 32f);
            window.x = (Screen.width - window.width) * 0.5f;
            window.y = (Screen.height - window.height) * 0.5f;
            GUI.Box(window, GUIContent.none, ReforgedGuiTheme.Window);
            GUI.Label(new Rect(window.x + 22f, window.y + 16f, window.width - 110f, 34f), LocalizationService.Ui("mod_list"), ReforgedGuiTheme.Title);
            if (GUI.Button(new Rect(window.xMax - 54f, window.y + 14f, 34f, 30f), "×", ReforgedGuiTheme.CloseButton))
            {
                SetVisible(false);
                return;
            }

            Rect list = new Rect(window.x + 22f, window.y + 62f, window.width - 44f, window.height - 88f);
            // Content height is 34 pixels per row plus 10, and never less than the view, so 30
            // rows scroll over 1030 pixels.
            scroll = GUI.BeginScrollView(list, scroll, new Rect(0f, 0f, list.width - 22f, Mathf.Max(list.height, rows.Count * 34f + 10f)));
            for (int i = 0; i < rows.Count; i++)
                GUI.Label(new Rect(8f, 8f + i * 34f, list.width - 34f, 30f), rows[i], ReforgedGuiTheme.Label);
            GUI.EndScrollView();
        }

        static List<string> LoadedRows()
        {
            // Plugins are sorted by GUID without regard to case and shown as name, version and
            // GUID; an exception adds one error row after any rows already built.
            var values = new List<string>();
            try
            {
                foreach (KeyValuePair<string, PluginInfo> plugin in Chainloader.PluginInfos.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                    values.Add($"{plugin.Value.Metadata.Name}  v{plugin.Value.Metadata.Version}  [{plugin.Key}]");

                // Error rows are added only when LogOutput.log exists in the BepInEx root: a blank
                // line, a header, then each line cut to 150 characters plus an ellipsis.
                string logPath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (File.Exists(logPath))
                {
                    var errors = RecentErrors(logPath);
                    values.Add(string.Empty);
                    values.Add(errors.Count == 0 ? LocalizationService.Ui("ui_no_recent_errors") : LocalizationService.Ui("ui_recent_errors", errors.Count));
                    values.AddRange(errors.Select(value => value.Length > 150 ? value.Substring(0, 150) + "…" : value));
                }
            }
            catch (Exception e)
            {
                values.Add(LocalizationService.Ui("ui_mod_list_unavailable", e.Message));
            }
            return values;
        }

        static List<string> RecentErrors(string path)
        {
            // Keeps a sliding window of the last MaxErrors matching lines; sharing ReadWrite and
            // Delete lets the file be read while another writer still has it open.
            var recent = new Queue<string>(MaxErrors + 1);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Matches "[Error" or "[Fatal" anywhere in the line, ignoring case.
                    if (line.IndexOf("[Error", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("[Fatal", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        recent.Enqueue(line);
                        if (recent.Count > MaxErrors)
                            recent.Dequeue();
                    }
                }
            }
            var values = recent.ToList();
            values.Reverse();
            return values;
        }
    }

    static class MpNet
    {
        /// <summary>
        /// Looks up the non-public SendTCPData overloads once by reflection; either may be null if
        /// the signature is not found.
        /// </summary>
        static readonly MethodInfo SendHostMethod = AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) });
        static readonly MethodInfo SendPeerMethod = AccessTools.Method(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) });

        internal static bool ToHost(Packet packet)
        {
            // A missing method skips Invoke through the null check and returns false; exceptions
            // are logged and also return false.
            try { SendHostMethod?.Invoke(null, new object[] { packet }); return SendHostMethod != null; }
            catch (Exception e) { Plugin.Log.LogWarning("Host packet send failed: " + e.Message); return false; }
        }

        internal static bool ToPeer(int player, Packet packet)
        {
            // Sends only to ids that have a connected client with a spawned player.
            if (SendPeerMethod == null || Server.clients == null || !Server.clients.TryGetValue(player, out Client client) || client?.player == null) return false;
            try { SendPeerMethod.Invoke(null, new object[] { player, packet }); return true; }
            catch (Exception e) { Plugin.Log.LogWarning($"Peer packet send to {player} failed: {e.Message}"); return false; }
        }

        internal static void ToAllPeers(Packet packet)
        {
            if (Server.clients == null || LocalClient.instance == null) return;
            // Iterates a snapshot so changes to the client table during sends don't break the
            // loop; the host's own id is skipped.
            foreach (KeyValuePair<int, Client> pair in Server.clients.ToArray())
                if (pair.Key != LocalClient.instance.myId && pair.Value?.player != null) ToPeer(pair.Key, packet);
        }
    }

    /// <summary>Atomically debit transaction items so rapid purchases/crafts cannot spend one resource twice.</summary>
    static class MpInventory
    {
        /// <summary>
        /// Sums every stack of the item, counting negative amounts as 0; the long total is capped
        /// at int.MaxValue to avoid overflow.
        /// </summary>
        internal static int Count(int itemId)
        {
            InventoryUI ui = InventoryUI.Instance;
            if (ui?.cells == null) return 0;
            long total = 0;
            foreach (InventoryCell cell in ui.cells)
                if (cell?.currentItem != null && cell.currentItem.id == itemId) total += Math.Max(0, cell.currentItem.amount);
            return (int)Math.Min(int.MaxValue, total);
        }

        internal static bool RemoveExact(InventoryItem requirement)
        {
            return requirement != null && RemoveExact(requirement.id, requirement.amount);
        }

        /// <summary>
        /// Checks the full total before touching any cell, so a short inventory returns false with
        /// nothing removed. Otherwise stacks are drained in cell order: taking 7 from stacks of 5
        /// and 5 empties the first and leaves 3.
        /// </summary>
        internal static bool RemoveExact(int itemId, int amount)
        {
            InventoryUI ui = InventoryUI.Instance;
            if (amount < 0 || ui?.cells == null) return false;
            if (amount == 0) return true;
            if (Count(itemId) < amount) return false;

            int remaining = amount;
            foreach (InventoryCell cell in ui.cells)
            {
                if (remaining == 0) break;
                if (cell == null || cell.currentItem == null || cell.currentItem.id != itemId) continue;
                int take = Math.Min(remaining, Math.Max(0, cell.currentItem.amount));
                remaining -= take;
                cell.currentItem.amount -= take;
                if (cell.currentItem.amount <= 0) cell.currentItem = null;
                // A refresh failure is logged and the loop continues, so the debit still finishes
                // across all cells.
                try { cell.UpdateCell(); }
                catch (Exception e) { Plugin.Log.LogWarning("Inventory cell refresh deferred: " + e.Message); }
            }
            try { Hotbar.Instance?.UpdateHotbar(); } catch (Exception) { }
            return remaining == 0;
        }

        internal static bool UseMoneyExact(int amount)
        {
            InventoryUI ui = InventoryUI.Instance;
            if (amount < 0 || ui?.cells == null) return false;
            if (amount == 0) return true;
            // Fails when no item named Coin exists or the wallet holds less than the amount.
            InventoryItem coin = ItemManager.Instance?.GetItemByName("Coin");
            if (coin == null || ui.GetMoney() < amount) return false;
            // Preserve the vanilla debit when its virtual wallet is separate from the coin
            // stacks. Only direct coin stacks use the generic atomic remover.
            if (ui.GetMoney() != Count(coin.id)) { ui.UseMoney(amount); return true; }
            return RemoveExact(coin.id, amount);
        }

        /// <summary>
        /// Adds a temporary copy of the item template to the inventory, destroys it, and drops what
        /// didn't fit; if adding throws, the whole amount is dropped.
        /// </summary>
        internal static void GiveOrDrop(int itemId, int amount)
        {
            if (amount <= 0 || ItemManager.Instance?.allItems == null || !ItemManager.Instance.allItems.TryGetValue(itemId, out InventoryItem template) || template == null)
                return;

            int leftover = amount;
            if (InventoryUI.Instance != null)
            {
                InventoryItem copy = UnityEngine.Object.Instantiate(template);
                copy.amount = amount;
                try { leftover = Mathf.Clamp(InventoryUI.Instance.AddItemToInventory(copy), 0, amount); }
                catch (Exception e) { Plugin.Log.LogWarning("Inventory refund deferred to ground drop: " + e.Message); }
                UnityEngine.Object.Destroy(copy);
            }
            Drop(itemId, leftover);
        }

        internal static void Drop(int itemId, int amount)
        {
            if (amount <= 0 || ItemManager.Instance?.allItems == null || !ItemManager.Instance.allItems.TryGetValue(itemId, out InventoryItem template) || template == null)
                return;
            // Drops in stacks of the item's max size, or one at a time for unstackable items: 130
            // with max 50 gives 50, 50 and 30.
            int chunk = Math.Max(1, template.stackable ? template.max : 1);
            int remaining = amount;
            while (remaining > 0)
            {
                ClientSend.DropItem(itemId, Math.Min(chunk, remaining));
                remaining -= chunk;
            }
        }
    }
    static class MpPlayerCleanup
    {
        /// <summary>
        /// Clears a departed player's state in each service; each step runs inside Run, so one
        /// failing step doesn't stop the others.
        /// </summary>
        internal static void PlayerLeft(int playerId)
        {
            // Only the current server/host revokes gameplay state.
            if (!LocalClient.serverOwner || playerId < 0) return;
            // The host's own id is never cleaned up here.
            if (LocalClient.instance != null && playerId == LocalClient.instance.myId) return;
            Run(() => ArtifactChoiceService.ForgetPlayer(playerId));
            Run(() => RainbowChestService.ForgetPlayer(playerId));
            Run(() => MythicalArtifactService.ForgetServerPlayer(playerId));
            Run(() => TieredStorageTransactions.ForgetPlayer(playerId));
            Run(() => ShieldNetwork.ForgetPlayer(playerId));
        }

        static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Plugin.Log.LogWarning("Disconnect cleanup step failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ServerHandle), "DisconnectPlayer", new Type[] { typeof(int) })]
    static class MpDisconnectCleanupPatch
    {
        // Runs as a prefix, so cleanup happens before the original DisconnectPlayer.
        static void Prefix(int fromClient) => MpPlayerCleanup.PlayerLeft(fromClient);
    }

    [HarmonyPatch(typeof(SteamLobby), "RemovePlayerFromLobby")]
    static class MpLobbyRemoveCleanupPatch
    {
        static void Prefix(Friend friend)
        {
            // Steam ids with no mapped client id are ignored; this hook and the disconnect hook
            // can both report the same player.
            if (SteamLobby.steamIdToClientId != null && SteamLobby.steamIdToClientId.TryGetValue(friend.Id.Value, out int id))
                MpPlayerCleanup.PlayerLeft(id);
        }
    }

    static class MythicalCriticalMath
    {
        /// <summary>
        /// Crit chance is read as a number of stages, from 0 to 3. The whole part always applies,
        /// and the fraction is the chance of one extra stage: 1.3 gives 1 stage, or 2 stages 30% of
        /// the time.
        /// </summary>
        internal static int RollStages(float chance)
        {
            chance = Mathf.Clamp(chance, 0f, 3f);
            int stages = Mathf.FloorToInt(chance);
            if (stages < 3 && UnityEngine.Random.value < chance - stages)
                stages++;
            return stages;
        }

        internal static int MaxStages(float chance)
        {
            // Worst case for the same chance: 1.3 gives 2 stages, and any value at or below 0
            // gives 0.
            return Mathf.Clamp(Mathf.CeilToInt(chance), 0, 3);
        }
    }

    [HarmonyPatch(typeof(PowerupCalculations), nameof(PowerupCalculations.GetDamageMultiplier))]
    static class MythicalOvercritPatch
    {
        /// <summary>
        /// Damage is a roll between 0.4 and 1.2, times strength, times (1 + crit stages), times
        /// scope, fall and enforcer multipliers; a roll of 1.0 with strength 1 and 2 stages gives
        /// 3.0. Any stage sets the crit flag.
        /// </summary>
        static bool Prefix(bool falling, float speedWhileShooting, ref PowerupCalculations.DamageResult __result)
        {
            PowerupInventory inv = PowerupInventory.Instance;
            if (inv == null) return true;

            int critStages = MythicalCriticalMath.RollStages(inv.GetCritChance(null));
            float damage = UnityEngine.Random.Range(0.4f, 1.2f)
                * inv.GetStrengthMultiplier(null)
                * (1 + critStages);
            float lifeSteal = inv.GetLifestealMultiplier(null);
            float scope = inv.GetSniperScopeMultiplier(null);
            bool scoped = scope > 1f;
            damage *= scope;
            float lightning = inv.GetLightningMultiplier(null);
            // The fall-wings multiplier applies only while falling; otherwise it is 1 and the
            // falling flag is false.
            float falls = falling ? inv.GetFallWingsMultiplier(null) : 1f;
            damage *= falls * inv.GetEnforcerMultiplier(null, speedWhileShooting);

            __result = new PowerupCalculations.DamageResult(damage, critStages > 0, lifeSteal, scoped, lightning, falls > 1f);
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerupCalculations), nameof(PowerupCalculations.GetMaxMultiplier))]
    static class MythicalOvercritMaxPatch
    {
        static bool Prefix(ref PowerupCalculations.DamageResult __result)
        {
            PowerupInventory inv = PowerupInventory.Instance;
            if (inv == null) return true;
            int critStages = MythicalCriticalMath.MaxStages(inv.GetCritChance(null));
            // Upper bound for the same formula: it uses the top roll of 1.2, MaxStages, the scope
            // damage multiplier and fall wings whether or not the player is falling, and it has no
            // enforcer term.
            float maxDamage = 1.2f * inv.GetStrengthMultiplier(null) * (1 + critStages);
            float lifeSteal = inv.GetLifestealMultiplier(null);
            float scope = inv.GetSniperScopeDamageMultiplier(null);
            bool scoped = scope > 1f;
            maxDamage *= scope;
            float lightning = inv.GetLightningMultiplier(null);
            float falls = inv.GetFallWingsMultiplier(null);
            maxDamage *= falls;
            __result = new PowerupCalculations.DamageResult(maxDamage, critStages > 0, lifeSteal, scoped, lightning, falls > 1f);
            return false;
        }
    }

    [HarmonyPatch(typeof(MenuUI), "Start")]
    static class MainMenuStartIntegrationPatch
    {
        /// <summary>
        /// Runs after the postfixes registered under the Harmony id named in the attribute; it sets
        /// the version label, logs, then calls NativeMenuIntegration.Apply.
        /// </summary>
        [HarmonyAfter("dev.example.ModList")]
        static void Postfix(MenuUI __instance)
        {
            if (__instance == null) return;
            if (__instance.version != null) __instance.version.text = "ver_2.0.3";
            Plugin.Log?.LogInfo("MenuUI.Start integration callback reached.");
            NativeMenuIntegration.Apply();
        }
    }

    [HarmonyPatch(typeof(JoinLobbyBtn), nameof(JoinLobbyBtn.JoinLobby))]
    static class UnifiedJoinLobbyPatch
    {
        /// <summary>
        /// When the runtime exists, joining a lobby opens the saved-servers panel instead;
        /// otherwise the original JoinLobby runs.
        /// </summary>
        static bool Prefix()
        {
            if (ReforgedRuntime.Instance == null) return true;
            ReforgedRuntime.Instance.OpenPanel(ModMenuPanel.SaveServers);
            return false;
        }
    }
}
