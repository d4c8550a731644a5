/*
 * Saves a run's world into numbered, gzip-compressed XML slot files under the config directory,
 * loads them back into a freshly generated world, and passes world-only snapshots to late-joining
 * clients. On the host, CommitCheckpoint captures the player, buildings, containers, drops and
 * clock into a RunSaveData. It writes a temporary file and swaps it into place, keeping the
 * previous file as .bak, and ReadSlot falls back to that backup. Loading happens in stages:
 * QueueSlot reads a save into Pending before the world exists, ResetForNewWorld binds the session
 * to the queued slot, and OnWorldReady starts a coroutine. That coroutine waits for the managers,
 * freezes time, rebuilds the world over two frames and, when hosting with remote players, pushes
 * the result to them. The static fields sessionGeneration, restoring and restoreFailed let stale
 * coroutines detect a newer world, and they feed RestoreBlocked into every commit and exit check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// All state is static and lasts for the whole process. Initialize must run before any slot
    /// path is built, because saveDirectory starts null and Path.Combine rejects a null first
    /// argument.
    /// </summary>
    internal static class RunSaveService
    {
        /// <summary>
        /// Slots are numbered 1 through 24. Entry points either reject values outside that range or
        /// clamp them, and SlotPath clamps as well, so slot 0 maps to the slot1 file and slot 30 to
        /// the slot24 file.
        /// </summary>
        internal const int MaxWorldSlots = 24;
        /// <summary>
        /// One instance serves both disk files and late-join snapshots, so both are written and
        /// read with the same RunSaveData XML shape.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RunSaveData));
        /// <summary>
        /// Ids of world resources removed during this session. The set is seeded from the queued
        /// save, grown by TrackRemovedResource and ApplyRemovedResourceReplay, and written in
        /// sorted order by Capture.
        /// </summary>
        private static readonly HashSet<int> RemovedResources = new HashSet<int>();
        private static string saveDirectory;
        /// <summary>
        /// True while RestoreIntoCurrentWorld is running. It makes TrackRemovedResource ignore
        /// removals and makes RestoreBlocked report true.
        /// </summary>
        private static bool restoring;
        /// <summary>
        /// Slot the current run writes to. 0 means the run is unbound, and ResolveAutosaveSlot then
        /// looks for an empty slot.
        /// </summary>
        private static int sessionSlot;
        /// <summary>
        /// Slot whose save sits in Pending. ResetForNewWorld copies it into sessionSlot when the
        /// queued world starts.
        /// </summary>
        private static int pendingSlot;
        private static string sessionWorldName;
        /// <summary>
        /// Limits the "slots full" notice to once until a manual save, a new queue or a fresh world
        /// resets it.
        /// </summary>
        private static bool warnedNoAutosaveSlot;
        /// <summary>
        /// Epoch counter raised by CancelPendingLoad and ResetForNewWorld. Coroutines capture it on
        /// start and stop once it differs, so they cannot act on a later session.
        /// </summary>
        private static int sessionGeneration;
        /// <summary>
        /// Set after any restore failure or interruption, by InvalidateLiveCheckpoint and by
        /// EndSession. Only ResetForNewWorld clears it.
        /// </summary>
        private static bool restoreFailed;
        /// <summary>
        /// Time scale that was in effect when PauseRestoreSimulation froze the game;
        /// ResumeRestoreSimulation puts it back.
        /// </summary>
        private static float restoreTimeScale;
        /// <summary>
        /// Per-slot summary cache, trusted only while the slot's file fingerprint is unchanged.
        /// </summary>
        private static readonly Dictionary<int, CachedSummary> SummaryCache = new Dictionary<int, CachedSummary>();
        /// <summary>
        /// Reflection handles for fields the game does not expose. Any of them may be null if the
        /// field is not found, and each use checks for that before reading or writing.
        /// </summary>
        private static readonly FieldInfoCache Fields = new FieldInfoCache();
        /// <summary>
        /// Realtime of the last successful exit save. Starting at -10 keeps the 0.5 second debounce
        /// in SaveBeforeExit from firing before any save has happened.
        /// </summary>
        private static float lastExitSaveTime = -10f;
        /// <summary>
        /// After a failed exit save, a repeated exit before this realtime leaves without saving; -1
        /// means no window is open.
        /// </summary>
        private static float leaveWithoutSaveUntil = -1f;
        /// <summary>
        /// Generation the leave-without-save window belongs to, so a window opened in one session
        /// does not apply in the next.
        /// </summary>
        private static int leaveWithoutSaveGeneration = -1;
        /// <summary>
        /// Summary paired with the fingerprint of the files it was built from.
        /// </summary>
        private sealed class CachedSummary
        {
            internal string Fingerprint;
            internal RunSaveSummary Summary;
        }

        private sealed class FieldInfoCache
        {
            internal readonly System.Reflection.FieldInfo Powerups = AccessTools.Field(typeof(PowerupInventory), "powerups");
            internal readonly System.Reflection.FieldInfo PowerupUiDictionary = AccessTools.Field(typeof(PowerupUI), "powerups");
            /// <summary>
            /// Static backing field of DayCycle's total time. It is read and written with a null
            /// target, and Capture falls back to the public DayCycle.totalTime when this field is
            /// not found.
            /// </summary>
            internal readonly System.Reflection.FieldInfo TotalTime = AccessTools.Field(typeof(DayCycle), "<totalTime>k__BackingField");
        }

        /// <summary>
        /// True only between PauseRestoreSimulation and ResumeRestoreSimulation.
        /// </summary>
        internal static bool RestoreSimulationPaused { get; private set; }
        internal static bool Restoring { get { return restoring; } }

        /// <summary>
        /// Does nothing if already paused, so a second call cannot record 0 as the time scale to
        /// restore later.
        /// </summary>
        private static void PauseRestoreSimulation()
        {
            if (RestoreSimulationPaused) return;
            RestoreSimulationPaused = true;
            restoreTimeScale = UnityEngine.Time.timeScale;
            UnityEngine.Time.timeScale = 0f;
            SaveUiInputPause.SetPaused(
                SaveUiInputPause.OwnerId.WorldRestore,
                true);
        }

        /// <summary>
        /// Does nothing when not paused. It can therefore run on every cancel, end and restore-exit
        /// path without overwriting a time scale it did not freeze.
        /// </summary>
        private static void ResumeRestoreSimulation()
        {
            if (!RestoreSimulationPaused) return;
            RestoreSimulationPaused = false;
            UnityEngine.Time.timeScale = restoreTimeScale;
            SaveUiInputPause.SetPaused(
                SaveUiInputPause.OwnerId.WorldRestore,
                false);
        }
        internal static int SessionGeneration { get { return sessionGeneration; } }

        /// <summary>
        /// True while a restore runs or a save is queued, after any restore failure, and while
        /// world generation is building or has failed. RequestExitCheckpoint lets the exit proceed
        /// unsaved in that case, and CommitCheckpoint passes the value to
        /// SaveCheckpointSafety.CanCommit.
        /// </summary>
        internal static bool RestoreBlocked
        {
            get
            {
                return restoring
                    || Pending != null
                    || restoreFailed
                    || WorldGenerationRuntime.Building
                    || WorldGenerationRuntime.Failed;
            }
        }

        /// <summary>
        /// Marks the live state as unfit to save by setting restoreFailed, which keeps
        /// RestoreBlocked true until ResetForNewWorld, then logs and notifies with the given
        /// reason.
        /// </summary>
        internal static void InvalidateLiveCheckpoint(string reason)
        {
            restoreFailed = true;
            Plugin.Log.LogError(reason);
            ReforgedRuntime.Instance?.Notify(
                "Saving blocked to preserve the last verified checkpoint: "
                + reason,
                10f);
        }

        /// <summary>
        /// Save waiting to be applied. It is set by QueueSlot, and cleared by a completed restore,
        /// by CancelPendingLoad or by a successful exit save.
        /// </summary>
        internal static RunSaveData Pending { get; private set; }

        /// <summary>
        /// Creates the save directory and forgets any session binding and cached summaries. It does
        /// not touch Pending or the restore flags.
        /// </summary>
        internal static void Initialize()
        {
            saveDirectory = Path.Combine(Paths.ConfigPath, "MuckReforged", "Saves");
            Directory.CreateDirectory(saveDirectory);
            sessionSlot = 0;
            pendingSlot = 0;
            sessionWorldName = null;
            SummaryCache.Clear();
        }

        /// <summary>
        /// Returns slot metadata for menus. A cached summary is reused while the primary and backup
        /// fingerprints match, and otherwise the slot is read again without logging. Unreadable and
        /// empty slots come back with Exists false.
        /// </summary>
        internal static RunSaveSummary GetSummary(int slot)
        {
            // For example, a 2048-byte primary with no backup gives "2048:<write ticks>|-", and
            // any rewrite of either file changes the string.
            string fingerprint = SaveFingerprint(slot);
            CachedSummary cached;
            if (SummaryCache.TryGetValue(slot, out cached)
                && cached.Fingerprint == fingerprint)
                return cached.Summary;
            // Errors are not logged here, because GetWorldSummaries calls this for all 24 slots.
            RunSaveData save = ReadSlot(slot, false);
            if (save == null)
            {
                // Absent results are cached as well, so an empty slot costs only the fingerprint
                // checks until a file appears.
                RunSaveSummary absent = new RunSaveSummary { Slot = slot };
                SummaryCache[slot] = new CachedSummary { Fingerprint = fingerprint, Summary = absent };
                return absent;
            }
            // If the stored timestamp does not parse, the raw string is shown instead of a
            // formatted local time.
            string localized = save.TimestampUtc;
            DateTime timestamp;
            if (DateTime.TryParse(
                save.TimestampUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out timestamp))
                localized = timestamp.ToLocalTime().ToString(
                    "yyyy-MM-dd HH:mm",
                    CultureInfo.CurrentCulture);
            // The ticks are used only for sorting; 0 puts saves with an unparseable timestamp last
            // in GetWorldSummaries.
            long timestampTicks = 0L;
            DateTime parsedTimestamp;
            if (DateTime.TryParse(
                save.TimestampUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out parsedTimestamp))
                timestampTicks = parsedTimestamp.ToUniversalTime().Ticks;
            // A blank world name becomes "World 7" for slot 7; other names are trimmed.
            RunSaveSummary summary = new RunSaveSummary
            {
                Slot = slot,
                Exists = true,
                WorldName = string.IsNullOrWhiteSpace(save.WorldName) ?
                    string.Format("World {0}", slot) :
                    save.WorldName.Trim(),
                Day = save.Day,
                Seed = save.Seed,
                Difficulty = save.Difficulty,
                GameMode = save.GameMode,
                TotalTime = save.TotalTime,
                ModifierMask = save.Modifiers.ToMask(),
                TimestampTicks = timestampTicks,
                Timestamp = localized
            };
            SummaryCache[slot] = new CachedSummary { Fingerprint = fingerprint, Summary = summary };
            return summary;
        }

        /// <summary>
        /// Lists only existing slots, newest first by timestamp; equal timestamps fall back to
        /// ascending slot number, so slot 3 comes before slot 5.
        /// </summary>
        internal static List<RunSaveSummary> GetWorldSummaries()
        {
            List<RunSaveSummary> summaries = new List<RunSaveSummary>();
            for (int slot = 1; slot <= MaxWorldSlots; slot++)
            {
                RunSaveSummary summary = GetSummary(slot);
                if (summary.Exists) summaries.Add(summary);
            }
            return summaries
                .OrderByDescending(value => value.TimestampTicks)
                .ThenBy(value => value.Slot)
                .ToList();
        }

        /// <summary>
        /// Works only from the menu, with no GameManager alive, and only on a slot that currently
        /// reads as existing. The slot's files are moved rather than deleted, into Trash under a
        /// folder named "slot4-" followed by the UTC time as yyyyMMdd-HHmmssfff (for slot 4).
        /// </summary>
        internal static bool ArchiveSlot(int slot)
        {
            if (GameManager.instance != null || slot < 1 || slot > MaxWorldSlots)
                return false;
            // A slot whose primary and backup both fail to read reports Exists false, so it cannot
            // be archived through this method.
            if (!GetSummary(slot).Exists) return false;
            try
            {
                string path = SlotPath(slot);
                string trash = Path.Combine(
                    Path.Combine(saveDirectory, "Trash"),
                    string.Format(
                        "slot{0}-{1:yyyyMMdd-HHmmssfff}",
                        slot,
                        DateTime.UtcNow));
                Directory.CreateDirectory(trash);
                // The primary, its .bak and any .tmp left by an interrupted write are all moved,
                // so a later ResolveAutosaveSlot sees the slot as empty.
                string[] suffixes = new string[] { string.Empty, ".bak", ".tmp" };
                for (int index = 0; index < suffixes.Length; index++)
                {
                    string current = path + suffixes[index];
                    if (File.Exists(current))
                        File.Move(
                            current,
                            Path.Combine(trash, Path.GetFileName(current)));
                }
                // After the move the cached summary is dropped. A queued or bound load for this
                // slot is cancelled, and the active slot setting falls back to 1 if it pointed
                // here.
                SummaryCache.Remove(slot);
                if (pendingSlot == slot || sessionSlot == slot)
                    CancelPendingLoad();
                if (Plugin.Settings.ActiveSaveSlot.Value == slot)
                    Plugin.Settings.ActiveSaveSlot.Value = 1;
                Plugin.Log.LogInfo(string.Format(
                    "Moved world slot {0} to recoverable trash: {1}",
                    slot,
                    trash));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    string.Format(
                        "Could not delete world slot {0}: {1}",
                        slot,
                        ex));
                return false;
            }
        }

        /// <summary>
        /// The fingerprint covers both files because ReadSlot may read either one.
        /// </summary>
        private static string SaveFingerprint(int slot)
        {
            string path = SlotPath(slot);
            string backup = path + ".bak";
            return FileFingerprint(path) + "|" + FileFingerprint(backup);
        }

        /// <summary>
        /// Missing files give "-"; otherwise the file length and last-write ticks, so a change in
        /// either invalidates the cached summary.
        /// </summary>
        private static string FileFingerprint(string path)
        {
            if (!File.Exists(path)) return "-";
            FileInfo info = new FileInfo(path);
            return info.Length.ToString(CultureInfo.InvariantCulture) + ":"
                + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the save with error logging and makes it Pending. Out-of-range slots are clamped,
        /// not rejected: 0 becomes 1 and 99 becomes 24. On a failed read Pending is left null, so
        /// any save queued earlier is dropped as well.
        /// </summary>
        internal static bool QueueSlot(int slot)
        {
            slot = Mathf.Clamp(slot, 1, MaxWorldSlots);
            Pending = ReadSlot(slot, true);
            if (Pending == null)
            {
                ReforgedRuntime.Instance?.Notify(string.Format(LocalizationService.T("save_slot_invalid"), slot), 4f);
                return false;
            }
            // The session is bound to the queued slot right away, so saves in the loaded world
            // target the same file.
            pendingSlot = slot;
            sessionSlot = slot;
            sessionWorldName = string.IsNullOrWhiteSpace(Pending.WorldName)
                ? string.Format("World {0}", slot)
                : Pending.WorldName.Trim();
            warnedNoAutosaveSlot = false;
            // The live removal set is replaced with the save's list, so later saves carry the old
            // removals forward.
            RemovedResources.Clear();
            foreach (int id in Pending.RemovedResourceIds) RemovedResources.Add(id);
            // Modifiers and generation settings are handed over before the world is built; saves
            // without Generation use the Legacy settings.
            WorldModifierState.SetPending(Pending.Modifiers);
            WorldGenerationRuntime.SetPending(
                Pending.Generation ?? WorldGenerationSettings.Legacy());
            return true;
        }

        /// <summary>
        /// Reads quietly and returns default modifiers when the slot is unreadable or has none.
        /// </summary>
        internal static WorldModifierSettings GetWorldModifiers(int slot)
        {
            RunSaveData save = ReadSlot(
                Mathf.Clamp(slot, 1, MaxWorldSlots),
                false);
            return (save == null || save.Modifiers == null) ?
                new WorldModifierSettings() :
                save.Modifiers.Clone();
        }

        /// <summary>
        /// Reads quietly and returns the Legacy generation settings when the slot is unreadable or
        /// has none.
        /// </summary>
        internal static WorldGenerationSettings GetWorldGeneration(int slot)
        {
            RunSaveData save = ReadSlot(
                Mathf.Clamp(slot, 1, MaxWorldSlots),
                false);
            return save == null || save.Generation == null
                ? WorldGenerationSettings.Legacy()
                : save.Generation.Clone();
        }

        /// <summary>
        /// Checks both the live set and the queued save's list. Once a restore completes, Pending
        /// is null and only RemovedResources answers.
        /// </summary>
        internal static bool WasRemovedAtLoad(int id)
        {
            return RemovedResources.Contains(id)
                || (Pending != null && Pending.RemovedResourceIds != null
                    && Pending.RemovedResourceIds.Contains(id));
        }

        /// <summary>
        /// Changes only the modifiers of a stored slot from the menu. The timestamp is refreshed,
        /// so the slot sorts as newest, and the file is written through the backup-keeping path.
        /// Unreadable slots and write errors return false.
        /// </summary>
        internal static bool UpdateWorldModifiers(
            int slot,
            WorldModifierSettings modifiers)
        {
            // Never rewrite a slot file while a session is loaded on it.
            if (GameManager.instance != null
                || slot < 1 || slot > MaxWorldSlots)
                return false;
            RunSaveData save = ReadSlot(slot, true);
            if (save == null) return false;
            try
            {
                save.Modifiers = (modifiers
                    ?? new WorldModifierSettings()).Clone();
                save.TimestampUtc = DateTime.UtcNow.ToString(
                    "O",
                    CultureInfo.InvariantCulture);
                WriteSlotData(slot, save);
                SummaryCache.Remove(slot);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not update world modifiers: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Unfreezes time and raises the generation, so any restore or snapshot coroutine stops at
        /// its next epoch check. restoring is cleared here because a stale coroutine's finally
        /// block will no longer match the epoch and so will not clear it.
        /// </summary>
        internal static void CancelPendingLoad()
        {
            ResumeRestoreSimulation();
            sessionGeneration++;
            restoring = false;
            Pending = null;
            pendingSlot = 0;
            sessionSlot = 0;
            sessionWorldName = null;
            RemovedResources.Clear();
        }

        /// <summary>
        /// Tears down the session and its co-op save state. restoreFailed is left true, so nothing
        /// commits until ResetForNewWorld clears it for the next world.
        /// </summary>
        internal static void EndSession()
        {
            ResumeRestoreSimulation();
            WorldGenerationRuntime.CancelGeneration();
            CancelPendingLoad();
            restoreFailed = true;
            SaveCheckpointSafety.ResetBarrier();
            ParticipantSaves.EndSession();
            SaveLateJoinGate.Reset();
        }

        /// <summary>
        /// Entry point for manual and automatic saves. It returns false while a checkpoint barrier
        /// is active. A host with participants hands the request to SaveCheckpointSafety and also
        /// returns false, so in that case false means "not written yet" rather than failed.
        /// Otherwise the save is committed directly.
        /// </summary>
        internal static bool SaveSlot(
            int slot,
            bool automatic,
            bool allowOutsidePlaying = false)
        {
            if (SaveCheckpointSafety.Active) return false;
            if (LocalClient.serverOwner
                && SaveCheckpointSafety.CurrentRoster().Count > 0)
            {
                if (!automatic)
                    ReforgedRuntime.Instance?.Notify(
                        "Saving: waiting for participant checkpoint acknowledgements.",
                        5f);
                SaveCheckpointSafety.Request(
                    slot,
                    automatic,
                    allowOutsidePlaying,
                    null);
                return false;
            }
            return CommitCheckpoint(
                slot,
                automatic,
                allowOutsidePlaying,
                null);
        }

        /// <summary>
        /// Decides whether an exit may proceed. Each path that does not hand off calls
        /// completed(true) at once. The handed-off paths pass the handled wrapper, which records
        /// the result before forwarding it. A null callback returns without doing anything.
        /// </summary>
        internal static void RequestExitCheckpoint(Action<bool> completed)
        {
            if (completed == null) return;
            if (Plugin.Settings == null
                || !Plugin.Settings.EnableRunSaves.Value
                || GameManager.instance == null
                || CaveAuditMode.Enabled || ArmorAuditMode.Enabled)
            {
                completed(true);
                return;
            }
            if (RestoreBlocked)
            {
                completed(true);
                return;
            }
            // A second exit in the same generation within 10 seconds of a failed save leaves
            // without saving. If a failure happens at realtime 100, an exit at 105 leaves unsaved,
            // while one at 111 tries to save again.
            if (leaveWithoutSaveGeneration == sessionGeneration
                && UnityEngine.Time.realtimeSinceStartup
                    <= leaveWithoutSaveUntil)
            {
                leaveWithoutSaveUntil = -1f;
                Plugin.Log.LogWarning(
                    "User repeated exit after the save-failure warning; leaving with the previous checkpoint preserved.");
                completed(true);
                return;
            }
            // Wraps the caller's callback: success stamps the exit-save time, and failure opens
            // the 10 second leave-without-save window and warns the player. The warning is in
            // Korean when the language code is "ko".
            Action<bool> handled = delegate(bool success)
            {
                if (success)
                {
                    // Only a completed checkpoint lets the exit save
                    // skip its retry.
                    lastExitSaveTime = UnityEngine.Time.realtimeSinceStartup;
                    leaveWithoutSaveUntil = -1f;
                }
                else
                {
                    leaveWithoutSaveGeneration = sessionGeneration;
                    leaveWithoutSaveUntil =
                        UnityEngine.Time.realtimeSinceStartup + 10f;
                    ReforgedRuntime.Instance?.Notify(
                        LocalizationService.CurrentCode == "ko"
                            ? "저장하지 못했습니다. 이전 저장은 보존됩니다. 10초 안에 나가기를 다시 누르면 최근 진행을 저장하지 않고 나갑니다. 기다리면 저장을 재시도할 수 있습니다."
                            : "Save failed; the previous save is preserved. Press Exit again within 10 seconds to leave WITHOUT recent progress, or wait to retry saving.",
                        10f);
                }
                completed(success);
            };
            // A non-host cannot write the world, so it asks the host through
            // SaveCheckpointSafety.RequestRemoteExit.
            if (!LocalClient.serverOwner)
            {
                SaveCheckpointSafety.RequestRemoteExit(handled);
                return;
            }
            // The host checkpoints its active slot as an automatic save that is allowed outside
            // the Playing state.
            SaveCheckpointSafety.Request(
                Plugin.Settings.ActiveSaveSlot.Value,
                true,
                true,
                handled);
        }

        /// <summary>
        /// Captures and writes the world on the host. The checks run in this order: audit modes, a
        /// live game, host ownership, Playing state and ready player managers, then the safety
        /// gate. When participants are on the roster, it writes only while SaveCheckpointSafety is
        /// committing and has supplied participant snapshots. The notifications are shown only for
        /// manual saves.
        /// </summary>
        internal static bool CommitCheckpoint(
            int slot,
            bool automatic,
            bool allowOutsidePlaying,
            IDictionary<ulong, PlayerRunSave> participantSnapshots)
        {
            if (CaveAuditMode.Enabled || ArmorAuditMode.Enabled) return false;
            if (GameManager.instance == null
                || GameManager.gameSettings == null)
                return false;
            if (!LocalClient.serverOwner)
            {
                if (!automatic)
                    ReforgedRuntime.Instance?.Notify(
                        LocalizationService.T("host_only"),
                        4f);
                return false;
            }
            if ((!allowOutsidePlaying
                    && GameManager.state != GameManager.GameState.Playing)
                || (PlayerMovement.Instance == null
                    || !PlayerManagersReady()))
            {
                if (!automatic)
                    ReforgedRuntime.Instance?.Notify(
                        LocalizationService.T("save_world_loading"),
                        4f);
                return false;
            }
            string safetyReason;
            if (!SaveCheckpointSafety.CanCommit(
                    RestoreBlocked,
                    out safetyReason))
            {
                SaveCheckpointSafety.ReportRefusal(
                    safetyReason,
                    !automatic);
                return false;
            }
            // With participants present, a direct call without the barrier's snapshots is refused,
            // so their progress is not saved from stale data.
            if (SaveCheckpointSafety.CurrentRoster().Count > 0
                && (!SaveCheckpointSafety.Committing
                    || participantSnapshots == null))
                return false;
            // Automatic saves go through ResolveAutosaveSlot, which may return 0 when no slot can
            // be bound, and then nothing is written. Manual saves clamp the slot and bind the
            // session to it.
            slot = automatic ? ResolveAutosaveSlot(slot) : Mathf.Clamp(slot, 1, MaxWorldSlots);
            if (slot == 0) return false;
            if (!automatic)
            {
                sessionSlot = slot;
                // An unnamed session takes the target slot's existing world name, or "World N" if
                // the slot is empty.
                if (string.IsNullOrWhiteSpace(sessionWorldName))
                {
                    RunSaveSummary metadata = GetSummary(slot);
                    sessionWorldName = metadata.Exists
                        ? metadata.WorldName
                        : string.Format("World {0}", slot);
                }
                warnedNoAutosaveSlot = false;
            }
            try
            {
                RunSaveData save = Capture();
                if (participantSnapshots != null)
                {
                    // Participant entries from Capture are overlaid with the fresh snapshots,
                    // keyed by SteamId, and the host's own id is removed so the host appears only
                    // in save.Player. Duplicate SteamIds in the captured list make ToDictionary
                    // throw, and the catch turns that into a failed save.
                    Dictionary<ulong, PlayerRunSave> merged =
                        save.Participants.ToDictionary(
                            entry => entry.SteamId,
                            entry => entry.Player);
                    foreach (KeyValuePair<ulong, PlayerRunSave> pair
                        in participantSnapshots)
                        merged[pair.Key] = pair.Value;
                    merged.Remove(save.SteamId);
                    save.Participants = merged.Select(pair =>
                        new ParticipantSave
                        {
                            SteamId = pair.Key,
                            Player = pair.Value
                        }).ToList();
                }
                // The safety gate is checked again right before writing. A refusal here is thrown,
                // so it is logged and reported like any other failed save.
                if (!SaveCheckpointSafety.CanCommit(
                        RestoreBlocked,
                        out safetyReason))
                    throw new InvalidOperationException(safetyReason);
                // Content preflight runs before the write, so an exception leaves the previous
                // file and backup untouched.
                SaveContentPreflight.World(save, true);
                WriteSlotData(slot, save);
                // Making this the active slot is what later exit saves target.
                Plugin.Settings.ActiveSaveSlot.Value = slot;
                SummaryCache.Remove(slot);
                if (!automatic) ReforgedRuntime.Instance?.Notify(LocalizationService.T("saved"), 4f);
                Plugin.Log.LogInfo(string.Format("Saved run slot {0}: day {1}, inventory {2}, ", slot, save.Day, save.Player.Inventory.Count)
                    + string.Format("position {0:0.##},{1:0.##},{2:0.##}, ", save.Player.Position.X, save.Player.Position.Y, save.Player.Position.Z)
                    + string.Format("builds {0}, removed resources {1}", save.Builds.Count, save.RemovedResourceIds.Count));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Run save failed: " + ex);
                if (!automatic) ReforgedRuntime.Instance?.Notify(string.Format(LocalizationService.T("save_failed"), ex.Message), 4f);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the world was saved, was saved less than 0.5 seconds ago, or is now
        /// owned by the co-op barrier. A save at realtime 200.0 followed by a call at 200.3 returns
        /// true without writing.
        /// </summary>
        internal static bool SaveBeforeExit(string reason)
        {
            // Audit instrumentation must never become a user-data write path.
            if (CaveAuditMode.Enabled || ArmorAuditMode.Enabled) return false;
            if (Plugin.Settings == null || !Plugin.Settings.EnableRunSaves.Value) return false;
            if (UnityEngine.Time.realtimeSinceStartup - lastExitSaveTime < 0.5f) return true;
            if (GameManager.instance == null) return false;
            // Late-join followers must not bind their synchronized live
            // state to a selected menu slot.
            if (!LocalClient.serverOwner)
            {
                // Followers hand their own state to ParticipantSaves and report false, since they
                // do not write a slot.
                ParticipantSaves.BeforeExit();
                return false;
            }
            Plugin.Log.LogInfo("Saving active host world before " + reason + ".");
            // automatic=true lets an unbound new run bind to an empty slot, preferring the active
            // one, instead of overwriting an occupied slot.
            if (!SaveSlot(Mathf.Clamp(Plugin.Settings.ActiveSaveSlot.Value, 1, MaxWorldSlots), true, true))
            {
                // With participants the co-op barrier now owns the checkpoint.
                if (SaveCheckpointSafety.Active) return true;
                // A refused or failed checkpoint must not be reported as
                // saved; the previous checkpoint stays in place.
                Plugin.Log.LogWarning(
                    "Exit checkpoint was refused or failed. The previous save has been preserved.");
                return false;
            }
            // After a successful host write, the queued save is dropped, so nothing restores over
            // the state just saved.
            lastExitSaveTime = UnityEngine.Time.realtimeSinceStartup;
            Pending = null;
            pendingSlot = 0;
            return true;
        }

        /// <summary>
        /// Builds a complete RunSaveData from the live world. Builds are captured before containers
        /// because CaptureContainers skips every id already saved as a build. The call throws if
        /// player managers are not ready, a placed building cannot be identified, or the container
        /// manager is missing.
        /// </summary>
        private static RunSaveData Capture()
        {
            GameSettings settings = GameManager.gameSettings;
            RunSaveData save = new RunSaveData
            {
                WorldName = string.IsNullOrWhiteSpace(sessionWorldName)
                    ? string.Format("World {0}", Mathf.Clamp(sessionSlot, 1, MaxWorldSlots))
                    : sessionWorldName,
                TimestampUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                SteamId = (ulong)(SteamManager.Instance?.PlayerSteamId.Value ?? 0UL)
            };

            save.Seed = settings.Seed;
            save.Day = GameManager.instance.currentDay;
            save.DayTime = DayCycle.time;
            // The reflected backing field is preferred; the public property is used only when that
            // field is not found.
            save.TotalTime = Fields.TotalTime != null
                ? (float)Fields.TotalTime.GetValue(null)
                : DayCycle.totalTime;
            save.Difficulty = (int)settings.difficulty;
            save.GameMode = (int)settings.gameMode;
            save.FriendlyFire = (int)settings.friendlyFire;
            save.ResourceGlobalId = ResourceManager.globalId;
            save.ItemGlobalId = ItemManager.currentId;
            // Sorted so the same world state serializes to the same content.
            save.RemovedResourceIds = RemovedResources.OrderBy(value => value).ToList();
            save.DiscoveredLandmarks = DetailedMapService.GetDiscoveredKeys()
                .OrderBy(value => value)
                .ToList();
            save.Modifiers = WorldModifierState.Active.Clone();
            save.Generation = WorldGenerationRuntime.Active.Clone();
            save.GenerationSignature =
                WorldGenerationRuntime.Active.Signature();
            save.GenerationLayoutSignature =
                WorldGenerationIdentity.Current();
            save.MapSize = MapGenerator.mapChunkSize;
            CapturePlayer(save.Player);
            // The host's own entry is excluded, since the host is stored in save.Player.
            save.Participants = ParticipantSaves.Export()
                .Where(entry => entry.SteamId != save.SteamId)
                .ToList();
            CaptureBuilds(save.Builds);
            CaptureContainers(save.Containers, save.Builds);
            CaptureWorldItems(save.WorldItems);
            return save;
        }
        /// <summary>
        /// Fills the given PlayerRunSave by appending to its lists, so it expects an empty object.
        /// Empty armor slots are saved as -1 and empty inventory cells are skipped, with each stack
        /// keeping its cell index. InventoryUI.Instance is used unchecked at the end because
        /// PlayerManagersReady has already required it.
        /// </summary>
        internal static void CapturePlayer(PlayerRunSave player)
        {
            if (!PlayerManagersReady())
                throw new InvalidOperationException("Player inventory has not finished initializing.");
            if (PlayerMovement.Instance != null) player.Position = new Vec3(PlayerMovement.Instance.transform.position);
            if (PlayerStatus.Instance != null)
            {
                player.Hp = PlayerStatus.Instance.hp;
                player.Shield = PlayerStatus.Instance.shield;
                player.Stamina = PlayerStatus.Instance.stamina;
                player.Hunger = PlayerStatus.Instance.hunger;
                player.DraculaStacks = PlayerStatus.Instance.draculaStacks;
                if (PlayerStatus.Instance.armor != null)
                    player.Armor.AddRange(PlayerStatus.Instance.armor.Select(item => item == null ? -1 : item.id));
            }
            if (InventoryUI.Instance?.allCells != null)
                for (int slot = 0; slot < InventoryUI.Instance.allCells.Length; slot++)
                {
                    InventoryItem item = InventoryUI.Instance.allCells[slot]?.currentItem;
                    if (item != null) player.Inventory.Add(CaptureStack(item, slot));
                }
            // Powerup counts come from the private array only when it exists and is an int array;
            // the mythical counts are exported for the same length.
            if (PowerupInventory.Instance != null && Fields.Powerups != null
                && Fields.Powerups.GetValue(PowerupInventory.Instance) is int[] powerups)
            {
                player.Powerups.AddRange(powerups);
                player.MythicalPowerups.AddRange(
                    MythicalArtifactService.ExportCounts(powerups.Length));
            }
            player.EquippedRing = AccessoryState.Ring;
            player.EquippedNecklace = AccessoryState.Necklace;
            // Pending contract coins are normalized before saving, the same way RestorePlayer
            // normalizes them on load.
            player.PendingContractCoins =
                SaveContentPreflight.NormalizePendingCoins(
                    WorldContractService.PendingRewardCoins);
            InventoryItem held = InventoryUI.Instance.currentMouseItem;
            if (held != null) player.MouseItem = CaptureStack(held, 0);
        }

        /// <summary>
        /// FuelUses of -1 means the item has no fuel component. The name is stored next to the id
        /// because TryResolveStack resolves by name first.
        /// </summary>
        internal static ItemStackSave CaptureStack(InventoryItem item, int cell)
        {
            return new ItemStackSave
            {
                Cell = cell,
                ItemId = item.id,
                ItemName = item.name,
                Amount = item.amount,
                FuelUses = item.fuel != null ? item.fuel.currentUses : -1
            };
        }

        /// <summary>
        /// Resolves the saved stack to a live item definition, writes the resolved id back into the
        /// stack, and returns a new InventoryItem copied from it with the saved amount.
        /// </summary>
        internal static InventoryItem RestoreStack(ItemStackSave stack)
        {
            InventoryItem source = SaveContentPreflight.Require(stack);
            stack.ItemId = source.id;
            InventoryItem copy = ScriptableObject.CreateInstance<InventoryItem>();
            copy.Copy(source, stack.Amount);
            // Only a non-negative saved value replaces the full charge.
            if (copy.fuel != null && stack.FuelUses >= 0) copy.fuel.currentUses = stack.FuelUses;
            return copy;
        }

        /// <summary>
        /// Saves every placed building by id order. Item ids are found by prefab name among
        /// buildable items; when several items share a prefab, the one the dictionary lists first
        /// wins. An unidentifiable building throws, which fails the whole save instead of writing a
        /// world with that building missing.
        /// </summary>
        private static void CaptureBuilds(List<BuildRunSave> output)
        {
            if (ResourceManager.Instance?.builds == null || ItemManager.Instance?.allItems == null) return;
            Dictionary<string, int> itemIdsByPrefab = ItemManager.Instance.allItems
                .Where(pair => pair.Value != null && pair.Value.buildable && pair.Value.prefab != null)
                .GroupBy(pair => pair.Value.prefab.name, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Key, StringComparer.Ordinal);
            foreach (KeyValuePair<int, GameObject> pair in ResourceManager.Instance.builds.OrderBy(pair => pair.Key))
            {
                GameObject build = pair.Value;
                if (build == null) continue;
                int itemId = FindBuildItemId(
                    build,
                    itemIdsByPrefab);
                if (itemId < 0)
                    throw new InvalidDataException(
                        "Cannot identify a placed building for saving: "
                        + build.name);
                InventoryItem item; ItemManager.Instance.allItems.TryGetValue(itemId, out item);
                BuildInfo info = build.GetComponent<BuildInfo>();
                // Hp and MaxHp are saved as 0 when the building has no HitableResource.
                HitableResource health = build.GetComponentInChildren<HitableResource>();
                BuildRunSave record = new BuildRunSave
                {
                    ObjectId = pair.Key, ItemId = itemId, ItemName = item != null ? item.name : null,
                    OwnerId = info != null ? info.ownerId : -1, Position = new Vec3(build.transform.position),
                    YRotation = BuildRotationFixes.ExtractYaw(item, build.transform.rotation),
                    UpgradeTier = StructureUpgradeService.GetTier(pair.Key),
                    Hp = health != null ? health.hp : 0, MaxHp = health != null ? health.maxHp : 0
                };
                // Chest contents inside a building are stored per cell on the build record, not as
                // a separate container.
                Chest chest = build.GetComponentInChildren<Chest>();
                if (chest?.cells != null)
                    for (int slot = 0; slot < chest.cells.Length; slot++)
                    {
                        InventoryItem content = chest.cells[slot];
                        if (content != null) record.Chest.Add(CaptureStack(content, slot));
                    }
                output.Add(record);
            }
        }

        /// <summary>
        /// Strips Unity's "(Clone)" suffix and trims, so "Wall(Clone)" looks up "Wall"; an unknown
        /// prefab gives -1.
        /// </summary>
        private static int FindBuildItemId(
            GameObject build,
            Dictionary<string, int> itemIdsByPrefab)
        {
            string prefabName = build.name.Replace("(Clone)", string.Empty).Trim();
            int itemId;
            return itemIdsByPrefab.TryGetValue(prefabName, out itemId)
                ? itemId : -1;
        }

        /// <summary>
        /// Saves chests that are not player buildings, such as world containers, with capacity,
        /// position and occupied cells. Unlike CaptureBuilds, a missing manager or an uninitialized
        /// chest throws here.
        /// </summary>
        private static void CaptureContainers(
            List<ContainerRunSave> output,
            List<BuildRunSave> builds)
        {
            if (ChestManager.Instance?.chests == null)
                throw new InvalidOperationException(
                    "Container manager is not ready.");
            HashSet<int> builtIds = new HashSet<int>(
                builds.Select(build => build.ObjectId));
            foreach (KeyValuePair<int, Chest> pair
                     in ChestManager.Instance.chests.OrderBy(pair => pair.Key))
            {
                Chest chest = pair.Value;
                if (chest == null || builtIds.Contains(pair.Key)) continue;
                if (chest.cells == null)
                    throw new InvalidOperationException(
                        "Container inventory is not ready: " + pair.Key);
                ContainerRunSave record = new ContainerRunSave
                {
                    ObjectId = pair.Key,
                    Capacity = chest.chestSize,
                    Position = new Vec3(chest.transform.position)
                };
                for (int slot = 0; slot < chest.cells.Length; slot++)
                    if (chest.cells[slot] != null)
                        record.Items.Add(CaptureStack(chest.cells[slot], slot));
                output.Add(record);
            }
        }

        /// <summary>
        /// Saves dropped items with their amount and fuel, and dropped powerups with amount 1 and
        /// their mythical flag. Drops that carry neither an item nor a powerup are skipped.
        /// </summary>
        private static void CaptureWorldItems(List<WorldItemRunSave> output)
        {
            if (ItemManager.Instance?.list == null) return;
            foreach (KeyValuePair<int, GameObject> pair in ItemManager.Instance.list.OrderBy(pair => pair.Key))
            {
                Item drop = pair.Value != null ? pair.Value.GetComponent<Item>() : null;
                if (drop?.item != null)
                    output.Add(new WorldItemRunSave
                    {
                        ObjectId = pair.Key, ItemId = drop.item.id, ItemName = drop.item.name,
                        Amount = drop.item.amount, FuelUses = drop.item.fuel != null ? drop.item.fuel.currentUses : -1,
                        Position = new Vec3(pair.Value.transform.position)
                    });
                else if (drop?.powerup != null)
                    output.Add(new WorldItemRunSave
                    {
                        ObjectId = pair.Key, IsPowerup = true,
                        PowerupId = drop.powerup.id,
                        Mythical = MythicalArtifactService.IsMythicalDrop(
                            pair.Key,
                            drop.powerup.id),
                        Amount = 1,
                        Position = new Vec3(pair.Value.transform.position)
                    });
            }
        }

        /// <summary>
        /// Builds a world-only snapshot for a late joiner: the player is blanked and participants
        /// are cleared, so it carries no personal state. It returns an empty string when the world
        /// is not ready or capture fails.
        /// </summary>
        internal static string CaptureWorldSnapshotBase64()
        {
            try
            {
                if (GameManager.instance == null
                    || GameManager.gameSettings == null
                    || !RestoreManagersReady())
                    return string.Empty;
                RunSaveData save = Capture();
                save.Player = new PlayerRunSave();
                save.Participants.Clear();
                using (MemoryStream memory = new MemoryStream())
                {
                    // leaveOpen is true, so disposing the GZip stream writes its trailer into
                    // memory while the MemoryStream stays readable for ToArray.
                    using (GZipStream compression = new GZipStream(
                        memory,
                        CompressionLevel.Fastest,
                        true))
                    {
                        Serializer.Serialize(compression, save);
                    }
                    return Convert.ToBase64String(memory.ToArray());
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    "Could not capture late-join world snapshot: " + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Coroutine that applies a host snapshot on a joining client. Decode, timeout and apply
        /// errors are reported through SaveLateJoinGate.Fail. A session or world change ends it
        /// silently, calling neither Fail nor Complete.
        /// </summary>
        internal static IEnumerator ApplyWorldSnapshotBase64(
            string encoded)
        {
            if (string.IsNullOrWhiteSpace(encoded))
            {
                SaveLateJoinGate.Fail("Empty world snapshot.");
                yield break;
            }
            // Captured so later checks can tell if the session ended or a new world started during
            // the waits.
            int epoch = sessionGeneration;
            // Pin the world this coroutine started for; the epoch alone
            // is static.
            GameManager world = GameManager.instance;
            RunSaveData snapshot;
            try
            {
                using (MemoryStream memory = new MemoryStream(
                    Convert.FromBase64String(encoded), false))
                using (GZipStream decompression = new GZipStream(
                    memory,
                    CompressionMode.Decompress))
                    snapshot = Normalize((RunSaveData)Serializer.Deserialize(decompression));
                // Snapshots newer than format 8 are rejected, the same limit DeserializeSave uses
                // for files.
                if (snapshot == null || snapshot.FormatVersion > 8)
                    throw new InvalidDataException("Unsupported world snapshot.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    "Could not decode late-join world snapshot: " + ex);
                SaveLateJoinGate.Fail(ex.Message);
                yield break;
            }
            // Wait briefly for the destination managers; a timeout
            // cancels the attempt.
            float deadline = Time.realtimeSinceStartup + 45f;
            while (!RestoreManagersReady()
                && Time.realtimeSinceStartup < deadline)
            {
                if (epoch != sessionGeneration || world == null
                    || world != GameManager.instance) yield break;
                yield return null;
            }
            if (epoch != sessionGeneration || world == null
                || world != GameManager.instance) yield break;
            if (!RestoreManagersReady())
            {
                Plugin.Log.LogError(
                    "Late-join world snapshot timed out waiting for managers.");
                SaveLateJoinGate.Fail("World managers did not initialize.");
                yield break;
            }
            try
            {
                // Preflight runs before the local world is cleared, so invalid content fails
                // without removing anything.
                SaveContentPreflight.World(snapshot, false);
                ClearCurrentBuildsAndItems();
                RemoveDestroyedResources(snapshot.RemovedResourceIds);
                // Never assign the snapshot's id space directly; only
                // raise it so new spawns cannot collide.
                ResourceManager.globalId = Math.Max(
                    ResourceManager.globalId,
                    snapshot.ResourceGlobalId);
                RestoreBuilds(snapshot.Builds);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    "Could not prepare late-join world snapshot: " + ex);
                SaveLateJoinGate.Fail(ex.Message);
                yield break;
            }
            // One frame passes before the contents stage. RestoreChests needs each built container
            // to be registered in ChestManager by then and throws otherwise.
            yield return null;
            if (epoch != sessionGeneration || world == null
                || world != GameManager.instance) yield break;
            try
            {
                RestoreChests(snapshot.Builds);
                RestoreContainers(snapshot.Containers);
                RestoreWorldItems(snapshot.WorldItems);
                RestoreClock(snapshot);
                DetailedMapService.ImportDiscoveredKeys(
                    snapshot.DiscoveredLandmarks);
                // The id counters are raised again after the second stage and are never lowered:
                // local 500 against a snapshot's 420 stays 500.
                ResourceManager.globalId = Math.Max(
                    ResourceManager.globalId,
                    snapshot.ResourceGlobalId);
                ItemManager.currentId = Math.Max(
                    ItemManager.currentId,
                    snapshot.ItemGlobalId);
                Plugin.Log.LogInfo(string.Format(
                    "Applied late-join world snapshot: day {0}, " +
                    "builds {1}, items {2}.",
                    snapshot.Day,
                    snapshot.Builds.Count,
                    snapshot.WorldItems.Count));
                SaveLateJoinGate.Complete();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    "Could not apply late-join world snapshot: " + ex);
                SaveLateJoinGate.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Starts the restore coroutine once the world is ready, if a save is queued and no restore
        /// is already running.
        /// </summary>
        internal static void OnWorldReady()
        {
            if (Pending != null && !restoring)
                ReforgedRuntime.Instance?.StartManagedCoroutine(RestoreIntoCurrentWorld());
        }

        /// <summary>
        /// Drives the core coroutine step by step inside try/finally, so the shared flags are reset
        /// whether the core finishes, breaks out, throws or the wrapper is disposed.
        /// </summary>
        internal static IEnumerator RestoreIntoCurrentWorld()
        {
            RunSaveData save = Pending;
            if (save == null) yield break;
            if (restoring) yield break;
            // The epoch and world are captured before restoring is set, so the finally block can
            // tell whether this run still owns the flags.
            int epoch = sessionGeneration;
            GameManager world = GameManager.instance;
            restoring = true;
            IEnumerator restore = RestoreIntoCurrentWorldCore(save, epoch, world);
            try
            {
                while (restore.MoveNext())
                    yield return restore.Current;
            }
            finally
            {
                (restore as IDisposable)?.Dispose();
                // Only the matching coroutine epoch may clear the shared
                // flag, so an old coroutine cannot release the new world's
                // restore guard.
                if (epoch == sessionGeneration)
                {
                    // Stopping before completion is a cancelled attempt,
                    // not a successful restore. Keep it blocked so an
                    // autosave cannot replace the original checkpoint.
                    if (Pending != null)
                        restoreFailed = true;
                    restoring = false;
                    // Never leave the game frozen when the restore ends.
                    ResumeRestoreSimulation();
                }
            }
        }

        /// <summary>
        /// Waits up to 60 seconds for the managers and the Playing state, then freezes time.
        /// Preflight and player selection run before any world change. It clears and rebuilds
        /// buildings, waits one frame, then restores the player, contents, drops and clock, and
        /// synchronizes remote players. Pending is cleared only after every stage succeeds.
        /// </summary>
        private static IEnumerator RestoreIntoCurrentWorldCore(RunSaveData save, int epoch, GameManager world)
        {
            // Wait until the world is playing and the managers this restore
            // touches have initialized, with a timeout.
            float managersDeadline = Time.realtimeSinceStartup + 60f;
            while ((!RestoreManagersReady() || GameManager.state != GameManager.GameState.Playing)
                && Time.realtimeSinceStartup < managersDeadline)
            {
                if (epoch != sessionGeneration || world == null || world != GameManager.instance) yield break;
                yield return null;
            }
            if (epoch != sessionGeneration || world == null || world != GameManager.instance) yield break;
            // On timeout the world is left as generated and restoreFailed blocks checkpoints over
            // it.
            if (!RestoreManagersReady() || GameManager.state != GameManager.GameState.Playing)
            {
                Plugin.Log.LogError("Save restore timed out while waiting for world managers.");
                ReforgedRuntime.Instance?.Notify(LocalizationService.T("load_timeout"), 4f);
                restoring = false;
                restoreFailed = true;
                yield break;
            }
            PauseRestoreSimulation();
            PlayerRunSave player;
            try
            {
                SaveContentPreflight.World(save, true);
                global::SteamManager steam = global::SteamManager.Instance;
                ulong localSteamId = steam == null ? 0UL : steam.PlayerSteamId.Value;
                // Picks which stored player record belongs to this machine's Steam id; a null
                // result leaves the local player state unchanged later.
                player = SavePlayerIdentity.Select(
                    save, localSteamId);
            }
            catch (Exception ex)
            {
                restoreFailed = true;
                restoring = false;
                ResumeRestoreSimulation();
                Plugin.Log.LogError("Restore preflight failed; source save preserved: " + ex);
                ReforgedRuntime.Instance?.Notify("Restore stopped: "
                    + ex.Message, 10f);
                yield break;
            }
            // Removed ids that still exist as non-building resources are computed before clearing,
            // because RemoveDestroyedResources deletes them from the list. They are split into
            // repairables, loot containers and other hitable objects, for example id 12 with a
            // RepairInteract goes to repairedExisting and id 40 with only a Hitable goes to
            // removedReplayExisting.
            List<int> removedExisting = save.RemovedResourceIds.Distinct().Where(
                id => ResourceManager.Instance.list.ContainsKey(id) && !ResourceManager.Instance.builds.ContainsKey(id)).ToList();
            List<int> repairedExisting = removedExisting.Where(
                id => ResourceManager.Instance.list[id]?.GetComponentInChildren<RepairInteract>(true) != null).ToList();
            List<int> consumedExisting = removedExisting.Where(
                id => ResourceManager.Instance.list[id]?
                    .GetComponentInChildren<LootContainerInteract>(true)
                    != null).ToList();
            List<int> removedReplayExisting = removedExisting.Where(id =>
                ResourceManager.Instance.list[id]?.GetComponent<Hitable>()
                != null).Except(repairedExisting)
                .Except(consumedExisting).ToList();
            try
            {
                // Existing builds and drops are cleared first, so saved building and drop ids do
                // not collide with the RestoreBuilds and RestoreWorldItems checks.
                ClearCurrentBuildsAndItems();
                RemoveDestroyedResources(removedExisting);
                ResourceManager.globalId = Math.Max(ResourceManager.globalId, save.ResourceGlobalId);
                RestoreBuilds(save.Builds);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("World restore stage failed: " + ex);
                restoreFailed = true;
                restoring = false;
                ResumeRestoreSimulation();
                yield break;
            }
            // One frame lets the rebuilt buildings register their chests before RestoreChests
            // runs.
            yield return null;
            if (epoch != sessionGeneration || world == null || world != GameManager.instance) yield break;
            try
            {
                if (player != null) RestorePlayer(player);
                RestoreChests(save.Builds);
                RestoreContainers(save.Containers);
                RestoreWorldItems(save.WorldItems);
                RestoreClock(save);
                DetailedMapService.ImportDiscoveredKeys(
                    save.DiscoveredLandmarks);
                // Counters are raised after everything has spawned, so new objects get ids above
                // all restored ones.
                ResourceManager.globalId = Math.Max(ResourceManager.globalId, save.ResourceGlobalId);
                ItemManager.currentId = Math.Max(ItemManager.currentId, save.ItemGlobalId);
                SynchronizeRestoredWorld(
                    save,
                    removedReplayExisting,
                    repairedExisting,
                    consumedExisting);
                ReforgedRuntime.Instance?.Notify(string.Format(
                    LocalizationService.T("loaded_day_seed"),
                    save.Day,
                    save.Seed), 4f);
                Plugin.Log.LogInfo(string.Format("Restored run: day {0}, builds {1}, items {2}", save.Day, save.Builds.Count, save.WorldItems.Count));
                // Only here is the save considered applied; the wrapper's finally then leaves
                // restoreFailed untouched.
                Pending = null;
                pendingSlot = 0;
            }
            catch (Exception ex)
            {
                // Pending is still set after a partial failure, so the wrapper's finally also
                // marks the attempt failed and clears restoring.
                restoreFailed = true;
                Plugin.Log.LogError("Player restore stage failed: " + ex);
                ReforgedRuntime.Instance?.Notify(string.Format(LocalizationService.T("load_partial_failed"), ex.Message), 4f);
            }
        }

        /// <summary>
        /// True only when every manager and collection the restore reads or writes exists,
        /// including the player managers.
        /// </summary>
        private static bool RestoreManagersReady()
        {
            return ResourceManager.Instance != null
                && ItemManager.Instance != null
                && BuildManager.Instance != null
                && ResourceManager.Instance.list != null
                && ResourceManager.Instance.builds != null
                && ItemManager.Instance.allItems != null
                && ItemManager.Instance.list != null
                && ChestManager.Instance?.chests != null
                && PlayerManagersReady();
        }

        /// <summary>
        /// Requires the rigidbody, the status, a non-empty inventory with every cell present, and
        /// the powerup inventory; CapturePlayer and RestorePlayer rely on all of these.
        /// </summary>
        internal static bool PlayerManagersReady()
        {
            return PlayerMovement.Instance != null
                && PlayerMovement.Instance.GetRb() != null
                && PlayerStatus.Instance != null
                && InventoryUI.Instance?.allCells != null
                && InventoryUI.Instance.allCells.Length > 0
                && InventoryUI.Instance.allCells.All(cell => cell != null)
                && PowerupInventory.Instance != null;
        }

        /// <summary>
        /// Destroys all placed buildings and all drops and removes their registry entries. The keys
        /// are copied to an array first because the builds dictionary changes during the loop.
        /// </summary>
        private static void ClearCurrentBuildsAndItems()
        {
            if (ResourceManager.Instance?.builds != null)
                foreach (int buildId in ResourceManager.Instance.builds.Keys.ToArray())
                {
                    GameObject build;
                    ResourceManager.Instance.builds.TryGetValue(
                        buildId, out build);
                    if (build != null)
                    {
                        foreach (DoorInteractable door in build
                            .GetComponentsInChildren<DoorInteractable>(true))
                        {
                            // A door's id is removed from the resource list only if that entry
                            // still points at this very door, so an unrelated object reusing the
                            // id keeps its entry.
                            int doorId = door.GetId();
                            GameObject doorObject;
                            if (ResourceManager.Instance.list.TryGetValue(doorId, out doorObject)
                                && doorObject != null
                                && doorObject.GetComponentInChildren<DoorInteractable>(true)
                                    == door)
                                ResourceManager.Instance.list.Remove(doorId);
                        }
                        UnityEngine.Object.Destroy(build);
                    }
                    ResourceManager.Instance.list.Remove(buildId);
                    ResourceManager.Instance.builds.Remove(buildId);
                    ChestManager.Instance?.chests?.Remove(buildId);
                }
            if (ItemManager.Instance?.list != null)
            {
                foreach (KeyValuePair<int, GameObject> pair in ItemManager.Instance.list)
                {
                    // Mythical drop records are forgotten with the drops, so restored drops
                    // register fresh.
                    MythicalArtifactService.ForgetDrop(pair.Key);
                    if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value);
                }
                ItemManager.Instance.list.Clear();
            }
        }

        /// <summary>
        /// Applies removals to objects still in the resource list, removing each id from the list
        /// first. Repairables run AllExecute instead of being destroyed, loot containers go to
        /// ArtifactChestSinkPatch.RemoveSavedChest, and anything else is destroyed along with any
        /// chest entry. Ids not in the list are skipped.
        /// </summary>
        private static void RemoveDestroyedResources(IEnumerable<int> ids)
        {
            if (ResourceManager.Instance?.list == null) return;
            foreach (int id in ids)
            {
                GameObject resource;
                if (!ResourceManager.Instance.list.TryGetValue(id, out resource)) continue;
                ResourceManager.Instance.list.Remove(id);
                RepairInteract repair = resource != null
                    ? resource.GetComponentInChildren<RepairInteract>(true)
                    : null;
                if (repair != null)
                {
                    repair.AllExecute();
                    continue;
                }
                LootContainerInteract container = resource != null
                    ? resource.GetComponentInChildren<LootContainerInteract>()
                    : null;
                if (container != null)
                {
                    ArtifactChestSinkPatch.RemoveSavedChest(container);
                    continue;
                }
                UnityEngine.Object.Destroy(resource);
                ChestManager.Instance?.chests?.Remove(id);
            }
        }
        /// <summary>
        /// Validates the whole batch before changing anything: one negative id or one id that is a
        /// building throws and nothing is applied. Duplicates are collapsed before the ids join the
        /// tracked set.
        /// </summary>
        internal static void ApplyRemovedResourceReplay(IEnumerable<int> ids)
        {
            int[] requested = ids.Distinct().ToArray();
            if (requested.Any(id => id < 0
                || ResourceManager.Instance?.builds?.ContainsKey(id)
                    == true))
                throw new InvalidDataException(
                    "Restored removal state targets an invalid or built object.");
            RemovedResources.UnionWith(requested);
            RemoveDestroyedResources(requested);
        }

        /// <summary>
        /// Places each saved building under its saved id. An id already in the resource list throws
        /// rather than overwriting. The item is resolved by name or id, and the saved upgrade tier
        /// and health are applied after BuildItem.
        /// </summary>
        private static void RestoreBuilds(IEnumerable<BuildRunSave> builds)
        {
            foreach (BuildRunSave record in builds)
            {
                if (record == null || ResourceManager.Instance.list.ContainsKey(record.ObjectId))
                    throw new InvalidDataException(
                        "Saved building ID cannot be restored without collision.");
                InventoryItem buildItem = SaveContentPreflight.Require(
                    new ItemStackSave
                    {
                        ItemId = record.ItemId,
                        ItemName = record.ItemName
                    });
                record.ItemId = buildItem.id;
                BuildManager.Instance.BuildItem(ResolveBuildOwner(record.OwnerId), record.ItemId, record.ObjectId, record.Position.ToVector3(), record.YRotation);
                StructureUpgradeService.ApplySaved(
                    record.ObjectId,
                    record.UpgradeTier,
                    record.Hp,
                    record.MaxHp);
            }
        }

        /// <summary>
        /// Fills chests inside rebuilt buildings; buildings without saved chest contents are
        /// skipped. A cell array is allocated at chestSize when missing, and an out-of-range cell
        /// throws: with chestSize 20, cell 20 fails.
        /// </summary>
        private static void RestoreChests(IEnumerable<BuildRunSave> builds)
        {
            if (ChestManager.Instance?.chests == null)
                throw new InvalidOperationException(
                    "Container manager unavailable during restore.");
            foreach (BuildRunSave build in builds)
            {
                if (build == null) throw new InvalidDataException("Invalid saved container.");
                if (build.Chest.Count == 0) continue;
                Chest target;
                if (!ChestManager.Instance.chests.TryGetValue(
                        build.ObjectId,
                        out target))
                    throw new InvalidDataException(
                        "Saved container did not initialize: " + build.ObjectId);
                if (target.cells == null || target.cells.Length == 0)
                    target.cells = new InventoryItem[target.chestSize];
                foreach (ItemStackSave stack in build.Chest)
                {
                    if (stack == null || stack.Cell < 0 || stack.Cell >= target.cells.Length)
                        throw new InvalidDataException(
                            "Saved container slot is unavailable.");
                    target.cells[stack.Cell] = RestoreStack(stack);
                }
                target.UpdateCraftables();
            }
        }

        /// <summary>
        /// Refills world containers by id with new cell and lock arrays of chestSize, so any cell
        /// absent from the save ends up empty. A null record list is treated as empty.
        /// </summary>
        private static void RestoreContainers(
            IEnumerable<ContainerRunSave> records)
        {
            foreach (ContainerRunSave record
                     in records ?? Enumerable.Empty<ContainerRunSave>())
            {
                Chest target;
                if (!ChestManager.Instance.chests.TryGetValue(record.ObjectId, out target)
                    || target == null)
                    throw new InvalidDataException(
                        "Saved world container is missing: " + record.ObjectId);
                target.cells = new InventoryItem[target.chestSize];
                target.locked = new bool[target.chestSize];
                foreach (ItemStackSave stack in record.Items)
                    target.cells[stack.Cell] = RestoreStack(stack);
                target.UpdateCraftables();
            }
        }

        /// <summary>
        /// Respawns each saved drop under its saved id and throws on a collision. Item amounts are
        /// clamped by SafeAmount. Saved fuel is applied after the spawn by finding the new object
        /// by id, and throws if it has no fuel component.
        /// </summary>
        private static void RestoreWorldItems(IEnumerable<WorldItemRunSave> items)
        {
            foreach (WorldItemRunSave record in items)
            {
                if (record == null
                    || ItemManager.Instance.list.ContainsKey(
                        record.ObjectId))
                    throw new InvalidDataException(
                        "Saved drop ID cannot be restored without collision.");
                if (record.IsPowerup)
                {
                    if (!ItemManager.Instance.allPowerups.ContainsKey(
                        record.PowerupId))
                        throw new InvalidDataException(
                            "Missing saved dropped powerup.");
                    // Register before the spawn.
                    if (record.Mythical)
                        MythicalArtifactService.RegisterDrop(
                            record.ObjectId,
                            record.PowerupId,
                            LocalClient.serverOwner);
                    ItemManager.Instance.DropPowerupAtPosition(record.PowerupId, record.Position.ToVector3(), record.ObjectId);
                }
                else
                {
                    InventoryItem source = SaveContentPreflight.Require(
                        new ItemStackSave
                        {
                            ItemId = record.ItemId,
                            ItemName = record.ItemName
                        });
                    record.ItemId = source.id;
                    int safeAmount = SafeAmount(source, record.Amount);
                    ItemManager.Instance.DropItemAtPosition(record.ItemId, safeAmount, record.Position.ToVector3(), record.ObjectId);
                    if (record.FuelUses >= 0)
                    {
                        GameObject spawned = ItemManager.Instance.list[record.ObjectId];
                        Item spawnedItem = spawned?.GetComponent<Item>();
                        InventoryItem droppedItem = spawnedItem?.item;
                        if (droppedItem?.fuel == null)
                            throw new InvalidDataException(
                                "Restored dropped fuel did not initialize.");
                        droppedItem.fuel.currentUses = record.FuelUses;
                    }
                }
            }
        }

        /// <summary>
        /// Negative saved owners are given the local client's id, so -1 becomes 3 when myId is 3;
        /// with no local client the negative value is kept.
        /// </summary>
        private static int ResolveBuildOwner(int savedOwner)
        {
            if (savedOwner >= 0) return savedOwner;
            return LocalClient.instance == null ? savedOwner : LocalClient.instance.myId;
        }

        /// <summary>
        /// Runs only on a host with at least one remote player. It replays removals, repairs and
        /// loot pickups, rebroadcasts the full removal list, resends buildings with their chest
        /// cells, drops, upgrade snapshots and fuel. Buildings and drops whose item or powerup is
        /// unknown are skipped.
        /// </summary>
        private static void SynchronizeRestoredWorld(
            RunSaveData save,
            IEnumerable<int> removedExisting,
            IEnumerable<int> repairedExisting,
            IEnumerable<int> consumedExisting)
        {
            if (!LocalClient.serverOwner
                || LocalClient.instance == null
                || Server.clients == null) return;
            int hostId = LocalClient.instance.myId;
            int remoteCount = Server.clients.Values.Count(
                client => client?.player != null && client.player.id != hostId);
            if (remoteCount == 0) return;
            foreach (int id in removedExisting)
                ServerSend.PlayerHitObject(hostId, id, 0, 0, Vector3.zero, -1);
            foreach (int id in repairedExisting)
                ServerSend.Interact(id, -1);
            foreach (int id in consumedExisting)
                ServerSend.PickupInteract(-1, id);
            WorldSyncPackets.BroadcastRemovedResources(
                save.RemovedResourceIds.Except(repairedExisting)
                    .Except(consumedExisting));
            // Only saved chest cells that hold a known item are sent for buildings, and amounts
            // pass through SafeAmount.
            foreach (BuildRunSave build in save.Builds.Where(
                build => build != null
                    && ItemManager.Instance.allItems.ContainsKey(build.ItemId)))
            {
                ServerSend.SendBuild(
                    ResolveBuildOwner(build.OwnerId),
                    build.ItemId,
                    build.ObjectId,
                    build.Position.ToVector3(),
                    build.YRotation);
                foreach (ItemStackSave stack in build.Chest)
                {
                    InventoryItem item;
                    if (stack == null || stack.Cell < 0
                        || !ItemManager.Instance.allItems.TryGetValue(
                            stack.ItemId,
                            out item))
                        continue;
                    ServerSend.UpdateChest(
                        hostId,
                        build.ObjectId,
                        stack.Cell,
                        stack.ItemId,
                        SafeAmount(item, stack.Amount));
                }
            }
            // For world containers every slot from 0 to Capacity-1 is sent, with -1 and 0 for
            // empty slots, so clients also clear cells that are empty in the save. Duplicate cells
            // in one container make ToDictionary throw.
            foreach (ContainerRunSave container in save.Containers)
            {
                Dictionary<int, ItemStackSave> contents =
                    container.Items.ToDictionary(
                        stack => stack.Cell);
                for (int slot = 0; slot < container.Capacity; slot++)
                {
                    ItemStackSave stack;
                    contents.TryGetValue(slot, out stack);
                    ServerSend.UpdateChest(
                        hostId,
                        container.ObjectId,
                        slot,
                        stack != null ? stack.ItemId : -1,
                        stack != null ? stack.Amount : 0);
                }
            }
            foreach (WorldItemRunSave record in save.WorldItems)
            {
                if (record == null) continue;
                if (record.IsPowerup)
                {
                    if (ItemManager.Instance.allPowerups.ContainsKey(
                        record.PowerupId))
                        ServerSend.DropPowerupAtPosition(
                            record.PowerupId,
                            record.ObjectId,
                            record.Position.ToVector3());
                }
                else
                {
                    InventoryItem item;
                    if (ItemManager.Instance.allItems.TryGetValue(
                            record.ItemId,
                            out item))
                        ServerSend.DropItemAtPosition(
                            record.ItemId,
                            SafeAmount(item, record.Amount),
                            record.ObjectId,
                            record.Position.ToVector3());
                }
            }
            // Each remote player, excluding the host, gets the structure upgrade snapshot.
            foreach (Client client in Server.clients.Values)
                if (client?.player != null
                    && client.player.id != hostId)
                    StructureUpgradeService.SendSnapshot(client.player.id);
            WorldSyncPackets.BroadcastRestoredFuel(save);
            Plugin.Log.LogInfo(string.Format(
                "Synchronized restored world to {0} remote player(s).",
                remoteCount));
        }

        /// <summary>
        /// Applies a saved player to the local player. Preflight and the item-resolution loop run
        /// before anything changes, so a missing item throws with the player untouched.
        /// </summary>
        internal static void RestorePlayer(PlayerRunSave player)
        {
            PreflightPlayer(player);
            InventoryItem source;
            foreach (ItemStackSave stack in player.Inventory)
                if (!TryResolveStack(stack, out source))
                    throw new InvalidDataException("Missing saved item: "
                                                   + (stack.ItemName ?? stack.ItemId.ToString()));
            if (player.MouseItem != null && !TryResolveStack(player.MouseItem, out source))
                throw new InvalidDataException("Missing saved cursor item.");

            // Force the main rigidbody and Unity Physics transforms to one
            // position so an immediate reload cannot keep the old location.
            Rigidbody body = PlayerMovement.Instance.GetRb();
            Vector3 position = player.Position.ToVector3();
            PlayerMovement.Instance.transform.position = position;
            if (body != null)
            {
                body.position = position;
                body.velocity = Vector3.zero;
            }
            Physics.SyncTransforms();

            // The cursor item is cleared first, so a save without one leaves the cursor empty.
            InventoryUI.Instance.currentMouseItem = null;
            if (player.MouseItem != null && TryResolveStack(player.MouseItem, out source))
                InventoryUI.Instance.currentMouseItem = RestoreStack(player.MouseItem);
            // UpdateMouseSprite is called by reflection; if the method is not found, the call is
            // skipped.
            AccessTools.Method(typeof(InventoryUI), "UpdateMouseSprite")?.Invoke(InventoryUI.Instance, null);

            InventoryCell[] cells = InventoryUI.Instance.allCells;
            if (cells != null)
            {
                // Every cell is emptied before saved stacks are placed, so cells not in the save
                // end up empty; stacks with out-of-range cells are skipped.
                foreach (InventoryCell cell in cells)
                    if (cell != null) { cell.currentItem = null; cell.UpdateCell(); }
                foreach (ItemStackSave stack in player.Inventory)
                {
                    InventoryItem sourceInventoryItem;
                    if (stack.Cell >= 0 && stack.Cell < cells.Length
                        && cells[stack.Cell] != null
                        && TryResolveStack(stack, out sourceInventoryItem))
                    {
                        cells[stack.Cell].currentItem = RestoreStack(stack);
                        cells[stack.Cell].UpdateCell();
                    }
                }
                Hotbar.Instance?.UpdateHotbar();
            }
            // The array is sized to the larger of the saved count and the highest known powerup id
            // plus one. With 30 saved entries and a highest id of 34 it holds 35, and entries 30
            // to 34 stay 0. Saved values are clamped to 0..9999.
            int intendedCount = player.Powerups.Count;
            ItemManager itemManager = ItemManager.Instance;
            int highestKnown = itemManager?.allPowerups?.Keys
                .DefaultIfEmpty(-1).Max() ?? -1;
            int count = Math.Max(intendedCount, highestKnown + 1);
            int[] powerups = new int[Mathf.Max(0, count)];
            for (int index = 0; index < powerups.Length && index < player.Powerups.Count;
                 index++)
                powerups[index] = Mathf.Clamp(player.Powerups[index], 0, 9999);
            Fields.Powerups?.SetValue(PowerupInventory.Instance, powerups);
            MythicalArtifactService.ImportCounts(player.MythicalPowerups);
            RebuildPowerupUi(powerups);
            int localId = LocalClient.instance != null ? LocalClient.instance.myId : -1;
            // On the host, the server-side record of the local player gets the same counts, so
            // server logic matches the restored UI.
            if (LocalClient.serverOwner && localId >= 0
                && Server.clients != null
                && Server.clients.TryGetValue(localId, out Client hostClient)
                && hostClient?.player != null)
            {
                hostClient.player.powerups = (int[])powerups.Clone();
                MythicalArtifactService.ImportServerCounts(
                    localId,
                    player.MythicalPowerups);
            }

            PlayerStatus status = PlayerStatus.Instance;
            AccessoryState.Import(
                player.EquippedRing,
                player.EquippedNecklace);
            AccessoryNetwork.SendLocalState();
            status.draculaStacks = player.DraculaStacks;
            WorldContractService.RestorePendingRewards(
                SaveContentPreflight.NormalizePendingCoins(
                    player.PendingContractCoins));
            // Stats are updated before and after the armor so the maxima used for clamping include
            // the restored armor.
            status.UpdateStats();
            // Four armor slots; an unknown id or a non-armour item becomes -1 (empty), and the
            // host's server-side player is updated per slot as well.
            for (int slot = 0; slot < 4; slot++)
            {
                int id = slot < player.Armor.Count
                    ? player.Armor[slot] : -1;
                if (id >= 0 && ItemManager.Instance?.allItems == null
                    || id >= 0 && (!ItemManager.Instance.allItems.TryGetValue(
                        id,
                        out InventoryItem armor) || !armor.IsArmour()))
                    id = -1;
                status.UpdateArmor(slot, id);
                if (LocalClient.serverOwner && localId >= 0
                    && Server.clients != null
                    && Server.clients.TryGetValue(localId, out Client armorClient)
                    && armorClient?.player != null)
                    armorClient.player.UpdateArmor(slot, id);
            }
            status.UpdateStats();
            // Hp has a floor of 1, so a saved 0 restores a living player at 1 hp.
            status.hp = Mathf.Clamp(
                player.Hp,
                1f,
                status.maxHp);
            status.shield = Mathf.Clamp(
                player.Shield,
                0f,
                status.maxShield);
            status.stamina = Mathf.Clamp(
                player.Stamina,
                0f,
                status.maxStamina);
            status.hunger = Mathf.Clamp(
                player.Hunger,
                0f,
                status.maxHunger);
        }

        /// <summary>
        /// Rebuilds the powerup bar from scratch: existing icons are destroyed, the private
        /// dictionary is replaced, and one icon is added per displayed stack before the mythical
        /// outline is applied.
        /// </summary>
        private static void RebuildPowerupUi(int[] powerups)
        {
            if (PowerupUI.Instance == null) return;
            foreach (Transform child in PowerupUI.Instance.transform)
                UnityEngine.Object.Destroy(child.gameObject);
            Fields.PowerupUiDictionary?.SetValue(
                PowerupUI.Instance,
                new Dictionary<int, GameObject>());
            if (powerups == null) return;
            for (int index = 0; index < powerups.Length; index++)
            {
                int stacks = MythicalArtifactService.DisplayStacks(index, powerups[index]);
                for (int stack = 0; stack < stacks; stack++)
                    PowerupUI.Instance.AddPowerup(index);
                MythicalArtifactService.ApplyOutline(index);
            }
        }

        /// <summary>
        /// DayTime is wrapped into 0..1, so 1.25 becomes 0.25 and -0.25 becomes 0.75, and a
        /// negative day becomes 0. The host advances through GameLoop's private NewDay; otherwise
        /// the day is set directly. Clients are then sent the restored clock.
        /// </summary>
        private static void RestoreClock(RunSaveData save)
        {
            DayCycle.time = Mathf.Repeat(save.DayTime, 1f);
            Fields.TotalTime?.SetValue(null, save.TotalTime);
            int day = Mathf.Max(0, save.Day);
            if (GameLoop.Instance != null && LocalClient.serverOwner)
            {
                AccessTools.Method(typeof(GameLoop), "NewDay")
                    ?.Invoke(GameLoop.Instance, new object[] { day });
            }
            else
            {
                GameManager.instance.UpdateDay(day);
                if (GameLoop.Instance != null)
                    GameLoop.Instance.currentDay = day;
            }
            WorldSyncPackets.BroadcastRestoredClock(save.DayTime, save.TotalTime);
        }

        /// <summary>
        /// Reads the primary first and falls back to the .bak when the primary is missing, fails to
        /// deserialize or fails Normalize. It returns null when neither can be read, logging only
        /// if logErrors is set.
        /// </summary>
        private static RunSaveData ReadSlot(int slot, bool logErrors)
        {
            string path = SlotPath(slot);
            string backup = path + ".bak";
            if (!File.Exists(path))
            {
                if (!File.Exists(backup)) return null;
                try
                {
                    RunSaveData fromBackup = DeserializeSave(backup);
                    if (logErrors)
                        Plugin.Log.LogWarning(string.Format(
                            "Loaded slot {0} from backup because its primary file is missing.",
                            slot));
                    return Normalize(fromBackup);
                }
                catch (Exception ex)
                {
                    if (logErrors)
                        Plugin.Log.LogError(string.Format(
                            "Could not load backup for slot {0}: {1}",
                            slot,
                            ex));
                    return null;
                }
            }
            try
            {
                return Normalize(DeserializeSave(path));
            }
            catch (Exception ex)
            {
                if (logErrors)
                    Plugin.Log.LogError(string.Format(
                        "Could not load slot {0}: {1}",
                        slot,
                        ex));
                if (!File.Exists(backup)) return null;
                try
                {
                    RunSaveData recovered = DeserializeSave(backup);
                    if (logErrors)
                        Plugin.Log.LogWarning(string.Format(
                            "Recovered slot {0} from its backup file.",
                            slot));
                    return Normalize(recovered);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Opens with read sharing so concurrent readers do not block each other, and rejects any
        /// format version above 8.
        /// </summary>
        private static RunSaveData DeserializeSave(string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (GZipStream decompression = new GZipStream(file, CompressionMode.Decompress))
            {
                RunSaveData save = (RunSaveData)Serializer.Deserialize(decompression);
                if (save == null || save.FormatVersion > 8)
                    throw new InvalidDataException("Unsupported save format.");
                return save;
            }
        }

        /// <summary>
        /// Validates generation data, then replaces null lists and positions with empty ones so
        /// later code does not test them. Null entries, negative or duplicate removal ids and blank
        /// landmark keys are dropped. A version-8 save with no Generation, or with a signature that
        /// does not match it, throws.
        /// </summary>
        private static RunSaveData Normalize(RunSaveData data)
        {
            data.WorldName = data.WorldName?.Trim();
            if ((data.Generation != null && !data.Generation.IsValid())
                || (data.FormatVersion >= 8
                    && (data.Generation == null
                        || data.GenerationSignature != data.Generation.Signature()
                        || (data.Generation.GeneratorVersion >= 1
                            && string.IsNullOrEmpty(data.GenerationLayoutSignature)))))
                throw new InvalidDataException(
                    "Invalid world generation configuration or signature.");
            data.Modifiers = data.Modifiers ?? new WorldModifierSettings();
            data.Player = data.Player ?? new PlayerRunSave();
            data.Player.Position = data.Player.Position ?? new Vec3();
            data.Player.Inventory = data.Player.Inventory ?? new List<ItemStackSave>();
            data.Player.Powerups = data.Player.Powerups ?? new List<int>();
            data.Player.MythicalPowerups = data.Player.MythicalPowerups ?? new List<int>();
            data.Player.Armor = data.Player.Armor ?? new List<int>();
            data.Player.Inventory = data.Player.Inventory
                .Where(item => item != null)
                .ToList();
            data.RemovedResourceIds = (data.RemovedResourceIds ?? new List<int>())
                .Where(id => id >= 0)
                .Distinct()
                .ToList();
            data.Builds = (data.Builds ?? new List<BuildRunSave>())
                .Where(build => build != null)
                .ToList();
            data.Containers = data.Containers ?? new List<ContainerRunSave>();
            data.WorldItems = (data.WorldItems ?? new List<WorldItemRunSave>())
                .Where(item => item != null)
                .ToList();
            data.DiscoveredLandmarks = (data.DiscoveredLandmarks ?? new List<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct()
                .ToList();
            foreach (BuildRunSave build in data.Builds)
            {
                build.Position = build.Position ?? new Vec3();
                build.Chest = (build.Chest ?? new List<ItemStackSave>())
                    .Where(item => item != null)
                    .ToList();
            }
            foreach (WorldItemRunSave item in data.WorldItems)
                item.Position = item.Position ?? new Vec3();
            return data;
        }

        private static void WriteSlotData(int slot, RunSaveData save)
        {
            WriteSaveFile(SlotPath(slot), save);
        }

        /// <summary>
        /// Writes to path.tmp and flushes it to disk, then File.Replace swaps it in and moves the
        /// old file to path.bak; a first save simply renames the temporary file. The previous good
        /// file therefore survives a failed write.
        /// </summary>
        private static void WriteSaveFile(string path, RunSaveData save)
        {
            string temporary = path + ".tmp";
            string backup = path + ".bak";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // leaveOpen is true, so the GZip trailer is written into the file before
                // Flush(true) pushes it to disk.
                using (GZipStream compression = new GZipStream(file, CompressionLevel.Fastest, true))
                {
                    Serializer.Serialize(compression, save);
                }
                file.Flush(true);
            }
            if (File.Exists(path))
            {
                File.Replace(temporary, path, backup, true);
                return;
            }
            File.Move(temporary, path);
        }

        internal static void PreflightPlayer(PlayerRunSave player)
        {
            SaveContentPreflight.Player(player);
        }

        /// <summary>
        /// A stored name wins over the id, with a linear scan for the first item of that name. The
        /// id is used only when the name is empty, so a named stack resolves even if its stored id
        /// now points at something else.
        /// </summary>
        internal static bool TryResolveStack(ItemStackSave stack, out InventoryItem source)
        {
            source = null;
            if (stack == null || ItemManager.Instance?.allItems == null) return false;
            if (!string.IsNullOrEmpty(stack.ItemName))
                source = ItemManager.Instance.allItems.Values.FirstOrDefault(
                    item => item != null && item.name == stack.ItemName);
            else
                ItemManager.Instance.allItems.TryGetValue(stack.ItemId, out source);
            return source != null;
        }

        /// <summary>
        /// Examples: a non-stackable item with amount 5 gives 1, a stackable item with max 50 and
        /// amount 100 gives 50, and amount 0 gives 1.
        /// </summary>
        private static int SafeAmount(InventoryItem source, int amount)
        {
            // A stale or hand-edited save must never create an invalid or
            // overflowing stack (e.g. a non-stackable item with amount > 1).
            int sourceLimit = source != null && source.stackable
                ? Mathf.Max(1, source.max) : 1;
            return Mathf.Clamp(amount, 1, sourceLimit);
        }

        /// <summary>
        /// Audit-only disk round trip. It plants a 7-item stack in cell 0 and on the cursor, moves
        /// the player, and saves a capture with those item ids set to int.MaxValue so reloading
        /// must resolve them by name. It then clears the state, reloads from disk, and checks
        /// position within 0.01 and both amounts. The finally block puts the original player back.
        /// </summary>
        internal static bool AuditPlayerRoundTrip(out string details)
        {
            details = "Player managers not ready";
            if (!ArmorAuditMode.Enabled || !RestoreManagersReady()) return false;
            RunSaveData original = Capture();
            try
            {
                InventoryItem source = ItemManager.Instance.allItems.Values
                    .First(item => item != null && item.stackable
                                   && item.max >= 7);
                InventoryItem copy = ScriptableObject.CreateInstance<InventoryItem>();
                copy.Copy(source, 7);
                InventoryUI.Instance.allCells[0].currentItem = copy;
                InventoryUI.Instance.currentMouseItem = copy;
                Vector3 origin = PlayerMovement.Instance.transform.position + new Vector3(7f, 3f, -9f);
                PlayerMovement.Instance.transform.position = origin;
                PlayerMovement.Instance.GetRb().position = origin;
                string path = Path.Combine(ArmorAuditMode.OutputDirectory, "player-roundtrip.mucksave");
                RunSaveData roundTrip = Capture();
                roundTrip.Player.Inventory.First(stack => stack.Cell == 0).ItemId = int.MaxValue;
                roundTrip.Player.MouseItem.ItemId = int.MaxValue;
                WriteSaveFile(path, roundTrip);
                InventoryUI.Instance.allCells[0].currentItem = null;
                InventoryUI.Instance.currentMouseItem = null;
                PlayerMovement.Instance.transform.position = Vector3.zero;
                RestorePlayer(Normalize(DeserializeSave(path)).Player);
                bool ok = Vector3.Distance(
                              PlayerMovement.Instance.transform.position,
                              origin) < 0.01f
                          && InventoryUI.Instance.allCells[0].currentItem
                              ?.id == source.id
                          && InventoryUI.Instance.allCells[0]
                              .currentItem?.amount == 7
                          && InventoryUI.Instance.currentMouseItem
                              ?.amount == 7;
                details = string.Format(
                    "disk reload: position={0}; item={1}; stack={2}; mouse={3}",
                    PlayerMovement.Instance.transform.position,
                    source.id,
                    InventoryUI.Instance.allCells[0].currentItem?.amount,
                    InventoryUI.Instance.currentMouseItem?.amount);
                return ok;
            }
            catch (Exception ex)
            {
                details = ex.ToString();
                return false;
            }
            finally { RestorePlayer(original.Player); }
        }

        /// <summary>
        /// A bound session slot always wins. Otherwise the preferred slot is tried first, then
        /// slots in ascending order, for one with neither a primary nor a backup file. If 5 is
        /// preferred but occupied and 1 is free, the run binds to 1. It returns 0 and warns once
        /// when every slot is occupied.
        /// </summary>
        private static int ResolveAutosaveSlot(int requested)
        {
            if (sessionSlot >= 1 && sessionSlot <= MaxWorldSlots) return sessionSlot;
            int preferred = Mathf.Clamp(requested, 1, MaxWorldSlots);
            foreach (int slot in Enumerable.Range(1, MaxWorldSlots)
                .OrderBy(value => value == preferred ? 0 : 1)
                .ThenBy(value => value))
            {
                string path = SlotPath(slot);
                if (!File.Exists(path) && !File.Exists(path + ".bak"))
                {
                    sessionSlot = slot;
                    sessionWorldName = string.Format("World {0}", slot);
                    Plugin.Settings.ActiveSaveSlot.Value = slot;
                    Plugin.Log.LogInfo(string.Format("Bound this new run to empty autosave slot {0}.", slot));
                    return slot;
                }
            }
            if (!warnedNoAutosaveSlot)
            {
                warnedNoAutosaveSlot = true;
                ReforgedRuntime.Instance?.Notify(LocalizationService.T("save_slots_full"), 7f);
                Plugin.Log.LogWarning("Autosave skipped because every slot is occupied and this new run is not bound to a slot.");
            }
            return 0;
        }

        /// <summary>
        /// Out-of-range slots are clamped, so no path outside slot1 to slot24 is ever produced.
        /// </summary>
        private static string SlotPath(int slot)
        {
            return Path.Combine(saveDirectory,
                string.Format("slot{0}.mucksave", Mathf.Clamp(slot, 1, MaxWorldSlots)));
        }

        /// <summary>
        /// Records a removal for the next save.
        /// </summary>
        internal static void TrackRemovedResource(int id)
        {
            // Ignore removals while a save's state is being re-applied;
            // they would otherwise be recorded by the next save.
            if (!restoring && !SaveLateJoinGate.Active)
                RemovedResources.Add(id);
        }

        /// <summary>
        /// Prepares for a newly started world. It unfreezes time, raises the generation, re-enables
        /// saving, resets the co-op gates and seeds participant saves from the queued save's
        /// players. Without a queued save the run starts unbound with no removals or accessory
        /// state; with one, the session binds to the queued slot and its name.
        /// </summary>
        internal static void ResetForNewWorld()
        {
            ResumeRestoreSimulation();
            sessionGeneration++;
            // A fresh host session may be allowed to save again even if the
            // previous client session ended inside a restore failure.
            restoreFailed = false;
            SaveLateJoinGate.Reset();
            SaveCheckpointSafety.BeginWorld();
            ParticipantSaves.Reset(
                Pending == null
                    ? null
                    : SavePlayerIdentity.Index(Pending).Select(
                        pair => new ParticipantSave
                        {
                            SteamId = pair.Key,
                            Player = pair.Value
                        }));
            restoring = false;
            lastExitSaveTime = -10f;
            if (Pending == null)
            {
                // A normal world has no foreign checkpoint identity.
                AccessoryState.Reset();
                AccessoryNetwork.Reset();
                RemovedResources.Clear();
                sessionSlot = 0; pendingSlot = 0; sessionWorldName = null;
                warnedNoAutosaveSlot = false;
            }
            else if (pendingSlot >= 1 && pendingSlot <= MaxWorldSlots)
            {
                sessionSlot = pendingSlot;
                sessionWorldName = string.IsNullOrWhiteSpace(Pending.WorldName)
                    ? string.Format("World {0}", pendingSlot)
                    : Pending.WorldName.Trim();
            }
        }

    }
}
