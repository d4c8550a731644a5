/*
 * Harmony patches hook resource removal, chest opening and boat repair to record object ids
 * through RunSaveService. Other patches guard door destruction, signal when a game has started,
 * hold back leaving until an exit checkpoint succeeds, and autosave the host's run when a new day
 * begins. RunStatisticsOverlay toggles a centered panel of per-player statistics; clients
 * re-request the data every three seconds while it is open. SaveBarrierVotes counts which expected
 * peers have frozen and then snapshotted. SaveReplayQueue holds byte payloads with their callbacks
 * for later replay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    [HarmonyLib.HarmonyPatch(typeof(ResourceManager), "RemoveItem")]
    internal static class RemovedResourceTrackingPatch
    {
        /// <summary>
        /// Only ids found in list but not in builds are recorded. If either dictionary is missing,
        /// nothing is tracked. As a prefix, the check sees list as it was before RemoveItem runs.
        /// </summary>
        private static void Prefix(ResourceManager __instance, int id)
        {
            if (__instance?.list == null || __instance.builds == null)
            {
                return;
            }

            if (__instance.list.ContainsKey(id) && !__instance.builds.ContainsKey(id))
            {
                RunSaveService.TrackRemovedResource(id);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ResourceManager), "RemoveInteractItem")]
    internal static class ConsumedInteractableTrackingPatch
    {
        /// <summary>
        /// Uses the same rule as the RemoveItem prefix: track only ids present in list and absent
        /// from builds.
        /// </summary>
        private static void Prefix(ResourceManager __instance, int id)
        {
            if (__instance?.list == null || __instance.builds == null)
            {
                return;
            }

            if (__instance.list.ContainsKey(id) && !__instance.builds.ContainsKey(id))
            {
                RunSaveService.TrackRemovedResource(id);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(LootContainerInteract), "AllExecute")]
    internal static class OpenedChestSaveTrackingPatch
    {
        /// <summary>
        /// Records the container's id on every AllExecute, with no list or builds check.
        /// </summary>
        private static void Prefix(LootContainerInteract __instance)
        {
            if (__instance != null)
            {
                RunSaveService.TrackRemovedResource(__instance.GetId());
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(RepairInteract), "AllExecute")]
    internal static class RepairedBoatSaveTrackingPatch
    {
        private static void Prefix(RepairInteract __instance)
        {
            if (__instance != null)
            {
                RunSaveService.TrackRemovedResource(__instance.GetId());
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(DoorInteractable), "OnDestroy")]
    internal static class RestoredDoorDestructionPatch
    {
        /// <summary>
        /// Returning false skips the original OnDestroy. It runs only when the resource stored
        /// under this door's id exists and holds this exact door among its children, including
        /// inactive ones. A door whose id maps to nothing, or to another object, skips it.
        /// </summary>
        private static bool Prefix(DoorInteractable __instance)
        {
            return ResourceManager.Instance?.list != null && __instance != null &&
                ResourceManager.Instance.list.TryGetValue(__instance.GetId(), out GameObject resource) &&
                resource != null && resource.GetComponentInChildren<DoorInteractable>(true) == __instance;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameManager), "StartGame")]
    internal static class RestoreOnGameStartedPatch
    {
        /// <summary>
        /// Runs after StartGame finishes, so the world exists when the save service reacts.
        /// </summary>
        private static void Postfix() { RunSaveService.OnWorldReady(); }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameManager), "LeaveGame")]
    internal static class SaveBeforeLeavingWorldPatch
    {
        /// <summary>
        /// While true, the next LeaveGame call passes straight to the original method.
        /// </summary>
        private static bool approved;
        /// <summary>
        /// True while an exit checkpoint is pending, so repeated LeaveGame calls are swallowed.
        /// </summary>
        private static bool waiting;

        /// <summary>
        /// Leaves without a checkpoint by setting approved around the call. The finally block
        /// resets approved even if LeaveGame throws.
        /// </summary>
        internal static void LeaveWithoutCheckpoint(GameManager world)
        {
            if (world == null)
            {
                return;
            }

            waiting = false;
            approved = true;
            try
            {
                world.LeaveGame();
            }
            finally
            {
                approved = false;
            }
        }

        /// <summary>
        /// The host never counts as having left. For a client, a missing SteamManager, a lobby id
        /// of zero, or any exception while reading it all count as already left.
        /// </summary>
        private static bool ClientLobbyAlreadyLeft()
        {
            if (LocalClient.serverOwner)
            {
                return false;
            }

            try
            {
                return SteamManager.Instance == null ||
                    SteamManager.Instance.currentLobby.Id.Value == 0UL;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Priority.First makes this prefix run before other prefixes on LeaveGame, so it can hold
        /// the leave before they act.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        private static bool Prefix(GameManager __instance)
        {
            if (approved)
            {
                RunSaveService.EndSession();
                return true;
            }

            if (ClientLobbyAlreadyLeft())
            {
                waiting = false;
                RunSaveService.EndSession();
                return true;
            }

            // LeaveGame can be called again while the checkpoint is still
            // pending. Only the first call waits for it and then leaves.
            if (waiting)
            {
                return false;
            }
            waiting = true;

            // Captures the generation now. If SessionGeneration has changed by the time the
            // callback runs, the callback does nothing.
            int generation = RunSaveService.SessionGeneration;
            RunSaveService.RequestExitCheckpoint(success =>
            {
                waiting = false;
                // On a failed checkpoint the player stays in the world. waiting is already
                // cleared, so the next LeaveGame call requests a new checkpoint.
                if (!success || __instance == null || __instance != GameManager.instance ||
                    generation != RunSaveService.SessionGeneration)
                {
                    return;
                }

                approved = true;
                try
                {
                    __instance.LeaveGame();
                }
                finally
                {
                    approved = false;
                }
            });
            // The original is suppressed here. The real leave happens later from the callback,
            // through the approved path.
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameLoop), "NewDay")]
    internal static class NewDayAutosavePatch
    {
        private static void Postfix()
        {
            // No autosave happens while a restore is in progress.
            if (RunSaveService.Restoring)
            {
                return;
            }
            if (Plugin.Settings.EnableRunSaves.Value && LocalClient.serverOwner &&
                GameManager.instance != null && GameManager.instance.currentDay > 0)
            {
                // Only the host saves, and only after day 0. The slot is clamped, so a setting of
                // 0 saves to slot 1 and a value above MaxWorldSlots saves to the last slot.
                RunSaveService.SaveSlot(Mathf.Clamp(Plugin.Settings.ActiveSaveSlot.Value, 1, RunSaveService.MaxWorldSlots), true, false);
            }
        }
    }

    internal sealed class RunStatisticsOverlay : MonoBehaviour
    {
        private bool visible;
        private Vector2 scroll;
        private float nextRequest;

        /// <summary>
        /// Falls back to F3 when the settings or the key entry is null.
        /// </summary>
        private static KeyCode Key => Plugin.Settings?.RunStatisticsKey?.Value ?? KeyCode.F3;

        private void Update()
        {
            // Leaving the Playing state hides the panel, so it starts closed when play resumes.
            if (GameManager.instance == null || GameManager.state != GameManager.GameState.Playing)
            {
                visible = false;
                return;
            }

            if (Input.GetKeyDown(Key) && !UiInputLock.ChatTyping)
            {
                visible = !visible;
                // Resetting nextRequest lets a client send a request on this same frame instead of
                // waiting out the old timer.
                nextRequest = 0f;
            }

            // The host already holds the statistics; only clients request them.
            if (!visible || LocalClient.serverOwner || Time.unscaledTime < nextRequest)
            {
                return;
            }
            // Uses unscaled time, so the three-second interval keeps running even when the game's
            // time scale is zero.
            nextRequest = Time.unscaledTime + 3f;
            UiNetwork.RequestStats();
        }

        private void OnGUI()
        {
            if (!visible || GameManager.instance == null || GameManager.state != GameManager.GameState.Playing)
            {
                return;
            }

            ReforgedGuiTheme.Ensure();
            // Width is capped at 620 and leaves 14 pixels on each side. A 500-pixel-wide screen
            // gives width 472 at x = 14. Height is capped at 520 or the screen height minus 52.
            float width = Mathf.Min(620f, Screen.width - 28f);
            Rect panel = new Rect((Screen.width - width) * 0.5f, 26f, width, Mathf.Min(520f, Screen.height - 52f));
            GUI.Box(panel, GUIContent.none, ReforgedGuiTheme.Window);
            GUI.Label(new Rect(panel.x + 18, panel.y + 13, panel.width - 90, 30),
                LocalizationService.Ui("ui_run_statistics"), ReforgedGuiTheme.Heading);
            if (GUI.Button(new Rect(panel.xMax - 56, panel.y + 10, 38, 30), "×", ReforgedGuiTheme.CloseButton))
            {
                visible = false;
                return;
            }

            GUI.Label(new Rect(panel.x + 18, panel.y + 45, panel.width - 36, 22),
                LocalizationService.Ui("ui_run_statistics_hint", Key), ReforgedGuiTheme.Muted);
            Rect viewport = new Rect(panel.x + 18, panel.y + 74, panel.width - 36, panel.height - 92);
            List<string> rows = Rows();
            // Content height is 30 per row plus 8, never less than the viewport. For example, 20
            // rows give 608, which scrolls inside a shorter viewport.
            scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0, 0, viewport.width - 18,
                Mathf.Max(viewport.height, rows.Count * 30f + 8f)));
            for (int index = 0; index < rows.Count; index++)
            {
                GUI.Label(new Rect(8, 6 + index * 30, viewport.width - 34, 25), rows[index], ReforgedGuiTheme.Muted);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// The host reads each connected client's player stats, ordered by player id, and skips
        /// entries without a player. Clients read GameManager.instance.stats instead. An empty
        /// result becomes a single syncing row.
        /// </summary>
        private static List<string> Rows()
        {
            List<string> rows = new List<string>();
            if (LocalClient.serverOwner && Server.clients != null)
            {
                foreach (Client client in Server.clients.Values.Where(value => value?.player != null)
                    .OrderBy(value => value.player.id))
                {
                    rows.Add(Format(client.player.username, client.player.stats));
                }
            }
            else if (GameManager.instance?.stats != null)
            {
                // Clients read the statistic dictionaries kept on the game manager.
                foreach (Dictionary<string, int> values in GameManager.instance.stats.Where(value => value != null))
                {
                    rows.Add(Format(PlayerName(values), values));
                }
            }
            if (rows.Count == 0)
            {
                rows.Add(LocalizationService.Ui("ui_statistics_syncing"));
            }
            return rows;
        }

        private static string PlayerName(Dictionary<string, int> values)
        {
            // A dictionary without an "Id" entry is labelled with "?".
            if (!values.TryGetValue("Id", out int player))
            {
                return LocalizationService.Ui("ui_stats_player_fallback", "?");
            }
            // Without a known username, keep the numeric identity visible
            // instead of dropping the statistics row behind an empty name.
            if (GameManager.players != null && GameManager.players.TryGetValue(player, out PlayerManager manager) &&
                manager != null && !string.IsNullOrWhiteSpace(manager.username))
            {
                return manager.username;
            }
            return LocalizationService.Ui("ui_stats_player_fallback", player);
        }

        private static string Format(string name, Dictionary<string, int> values)
        {
            // A null dictionary or a missing key shows as 0.
            int V(string key) { return values != null && values.TryGetValue(key, out int value) ? value : 0; }
            return LocalizationService.Ui("ui_stats_row", name, V("Kills"), V("DamageDone"), V("DamageTaken"),
                V("Deaths"), V("Revives"), V("Chests"), V("Powerups"));
        }
    }

    /// <summary>
    /// The expected set is fixed at construction, and duplicate peers collapse. With no peers,
    /// AllFrozen and AllSnapshots are both true at once, because empty sets compare equal.
    /// </summary>
    internal sealed class SaveBarrierVotes
    {
        private readonly HashSet<int> expected;
        private readonly HashSet<int> frozen = new HashSet<int>();
        private readonly HashSet<int> snapshots = new HashSet<int>();

        internal SaveBarrierVotes(IEnumerable<int> peers) { expected = new HashSet<int>(peers); }
        /// <summary>
        /// frozen only gains expected peers, so set equality means every expected peer has frozen.
        /// </summary>
        internal bool AllFrozen { get { return expected.SetEquals(frozen); } }
        internal bool AllSnapshots { get { return AllFrozen && expected.SetEquals(snapshots); } }
        /// <summary>
        /// Returns false for unknown peers and for repeat votes, so each peer counts once.
        /// </summary>
        internal bool Freeze(int peer) { return expected.Contains(peer) && frozen.Add(peer); }
        /// <summary>
        /// Snapshot votes are refused until every expected peer has frozen, which keeps the two
        /// phases in order.
        /// </summary>
        internal bool Snapshot(int peer) { return AllFrozen && expected.Contains(peer) && snapshots.Add(peer); }
        internal bool HasSnapshot(int peer) { return snapshots.Contains(peer); }
    }

    // Buffers accepted updates so they can be replayed later, bounded both
    // by the number of queued updates and by their total size.
    internal sealed class SaveReplayQueue
    {
        internal const int MaxBytes = 4 * 1024 * 1024;
        private readonly Queue<KeyValuePair<byte[], Action<byte[]>>> queue =
            new Queue<KeyValuePair<byte[], Action<byte[]>>>();
        private int bytes;

        internal int Count { get { return queue.Count; } }

        /// <summary>
        /// Rejects null input, a queue already at 2048 entries, or a payload larger than the
        /// remaining budget. Writing it as MaxBytes - bytes avoids overflowing the sum. With 3 MiB
        /// queued, 1 MiB is accepted but 1.5 MiB is not. The caller's array is stored as is, not
        /// copied.
        /// </summary>
        internal bool Enqueue(byte[] data, Action<byte[]> replay)
        {
            if (data == null || replay == null || queue.Count >= 2048 ||
                data.Length > MaxBytes - bytes)
            {
                return false;
            }
            queue.Enqueue(new KeyValuePair<byte[], Action<byte[]>>(data, replay));
            bytes += data.Length;
            return true;
        }

        /// <summary>
        /// Drains in FIFO order and keeps going after an exception. Every buffer is zeroed after
        /// its callback. Only the first exception is rethrown, wrapped, once the queue is empty.
        /// </summary>
        internal void Replay()
        {
            Exception failure = null;
            while (queue.Count > 0)
            {
                KeyValuePair<byte[], Action<byte[]>> item = queue.Dequeue();
                bytes -= item.Key.Length;
                try { item.Value(item.Key); }
                catch (Exception exception) { if (failure == null) { failure = exception; } }
                finally { Array.Clear(item.Key, 0, item.Key.Length); }
            }
            if (failure != null) { throw new InvalidOperationException("A buffered update failed; subsequent accepted updates were still drained.", failure); }
        }

        internal void Clear()
        {
            // Drops entries without running their callbacks and zeroes each buffer before the byte
            // count is reset.
            while (queue.Count > 0)
            {
                KeyValuePair<byte[], Action<byte[]>> item = queue.Dequeue();
                Array.Clear(item.Key, 0, item.Key.Length);
            }
            bytes = 0;
        }
    }
}
