/*
 * Hosts the mod's in-game panel and its background duties: it lives across scenes, reapplies
 * texture and native-menu integration after every scene load, runs periodic autosaves for the
 * host, and asks for a save checkpoint before the application quits. The F6 window drawn in OnGUI
 * has three tabs (public lobbies, friends' lobbies, saved worlds) plus a host-setup page and a
 * saved-world settings editor, and these share draft fields such as hostWorldSlot, hostModifiers
 * and generationUi. Lobby creation, hosting a saved world and entering a saved world run as
 * coroutines that wait on Steam's CreateLobby task, then write lobby metadata and lobby-screen
 * settings. A revision counter and a request counter let late-finishing lobby creations and lobby
 * searches drop their results. Two audit modes skip the menu and start a hidden private Creative
 * world with a fixed seed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using MuckReforged;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MuckReforged
{
    /// <summary>
    /// Single MonoBehaviour exposed through Instance; IMGUI window state, host drafts and quit-save
    /// flags are all per-instance fields that the Update, OnGUI and coroutine paths read and write
    /// on the main thread.
    /// </summary>
    internal sealed class ReforgedRuntime : MonoBehaviour
    {
        /// <summary>
        /// Window rectangle; OnGUI replaces its size from WorldGenerationSettingsUi.WindowBounds on
        /// every frame, so only its position survives between frames.
        /// </summary>
        private Rect window = new Rect(60f, 50f, 820f, 690f);
        private bool visible;
        /// <summary>
        /// Selected tab: 0 public lobbies, 1 friends' lobbies, 2 saved worlds; OpenPanel clamps it
        /// to this range.
        /// </summary>
        private int tab;
        private Lobby[] lobbies = Array.Empty<Lobby>();
        private Vector2 lobbyScroll;
        private Vector2 saveScroll;
        private Vector2 pageScroll;
        /// <summary>
        /// True while a RefreshLobbies call owns the search; only the newest request may clear it.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Set for the duration of CreateConfiguredLobbyRoutine; it disables hosting buttons, the
        /// F9 shortcut and new creations.
        /// </summary>
        private bool creatingLobby;
        private string status = string.Empty;
        /// <summary>
        /// Unscaled time until which the status line is drawn under the page.
        /// </summary>
        private float statusUntil;
        /// <summary>
        /// Unscaled time of the next autosave check; the interval is never shorter than 30 seconds.
        /// </summary>
        private float nextAutosave;
        /// <summary>
        /// Owner key for UiInputLock; Toggle acquires and CloseWindow releases under the same key.
        /// </summary>
        private const string InputOwner = "reforged-runtime";
        /// <summary>
        /// Monotonic search counter; each RefreshLobbies takes the next value and drops its results
        /// if a newer search has started.
        /// </summary>
        private int lobbyRequest;
        /// <summary>
        /// Tab that the running search belongs to, -1 before any search, so a second refresh of the
        /// same tab is ignored while one is in flight.
        /// </summary>
        private int lobbyTab = -1;
        /// <summary>
        /// Cached saved-world list, refreshed at most once a second by WorldSummaries or on demand
        /// after InvalidateWorldSummaries.
        /// </summary>
        private List<RunSaveSummary> worldSummaries;
        private float worldSummariesUntil;
        private float nextNativeUiRefresh;
        private float nextModifierRefresh;
        /// <summary>
        /// Saved-world slot picked in the Worlds tab; -1 means none, and it is reset when the slot
        /// vanishes from the list.
        /// </summary>
        private int selectedWorldSlot = -1;
        /// <summary>
        /// Slot armed for deletion by the first click; a second click within deleteConfirmUntil
        /// archives it.
        /// </summary>
        private int deleteConfirmSlot = -1;
        private float deleteConfirmUntil;
        private bool hostSetupVisible;
        private string hostRoomName = string.Empty;
        private string hostPassword = string.Empty;
        private bool hostPublicListing = true;
        /// <summary>
        /// Host-setup target: -1 creates a new world, 0 edits the current lobby, a positive value
        /// hosts that saved world slot.
        /// </summary>
        private int hostWorldSlot = -1;
        private WorldModifierSettings hostModifiers = new WorldModifierSettings();
        private readonly WorldGenerationSettingsUi generationUi = new WorldGenerationSettingsUi();
        /// <summary>
        /// Forces the generation section read-only even where CanEditGeneration would allow edits;
        /// set by OpenWorldGenerationSetup.
        /// </summary>
        private bool generationForceReadOnly;
        /// <summary>
        /// Preview mode opened by OpenWorldGenerationSetup; it disables every host-setup control,
        /// hosting itself and the F9 shortcut.
        /// </summary>
        private bool generationAuditPreview;
        /// <summary>
        /// Bumped by CancelHostDraft; a lobby-creation coroutine that finds a different value on
        /// completion abandons its lobby.
        /// </summary>
        private int hostCreationRevision;
        private bool modifierEditorVisible;
        /// <summary>
        /// Saved slot being edited by the modifier editor; its draft lives in modifierDraft until
        /// saved.
        /// </summary>
        private int modifierEditorSlot = -1;
        private WorldModifierSettings modifierDraft = new WorldModifierSettings();
        private bool passwordPromptVisible;
        /// <summary>
        /// Lobby awaiting a password; only read while passwordPromptVisible is true.
        /// </summary>
        private Lobby pendingPasswordLobby;
        private string joinPassword = string.Empty;
        /// <summary>
        /// Set once a pre-quit save or exit checkpoint has succeeded, so later quit requests go
        /// straight through.
        /// </summary>
        private bool quitSaveRequested;
        /// <summary>
        /// True while an asynchronous exit checkpoint is pending; further quit requests are refused
        /// until its callback runs.
        /// </summary>
        private bool quitCheckpointWaiting;

        internal static ReforgedRuntime Instance { get; private set; }

        /// <summary>
        /// Registers scene, quit and force-close handlers once, since the object survives scene
        /// loads, and starts the first scene-service pass; the first autosave comes after Max(30,
        /// AutosaveSeconds), e.g. 120 with a setting of 120 or 30 with a setting of 10. Only one
        /// audit coroutine can start, cave audit winning if both modes are enabled.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            TextureOverrideService.Initialize();
            RunSaveService.Initialize();
            SceneManager.sceneLoaded += OnSceneLoaded;
            UiInputLock.ForceClose += ForceCloseForScene;
            UnityEngine.Application.wantsToQuit += OnWantsToQuit;
            UnityEngine.Application.quitting += OnQuitting;
            nextAutosave = Time.unscaledTime + Mathf.Max(30, Plugin.Settings.AutosaveSeconds.Value);
            StartCoroutine(ApplySceneServices());
            if (CaveAuditMode.Enabled)
            {
                StartCoroutine(StartHiddenCaveAuditWorld());
            }
            else if (ArmorAuditMode.Enabled)
            {
                StartCoroutine(StartHiddenArmorAuditWorld());
            }
        }

        /// <summary>
        /// Attempts a final save before unsubscribing; the window is closed first so the overlay
        /// blocker and input lock are released. Instance is cleared only if it still points at this
        /// object.
        /// </summary>
        private void OnDestroy()
        {
            RequestQuitSave("runtime shutdown");
            if (visible) CloseWindow();
            SceneManager.sceneLoaded -= OnSceneLoaded;
            UiInputLock.ForceClose -= ForceCloseForScene;
            UnityEngine.Application.wantsToQuit -= OnWantsToQuit;
            UnityEngine.Application.quitting -= OnQuitting;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Quit gate: returning false cancels the quit. The checkpoint callback may run inside
        /// RequestExitCheckpoint or later. If it runs inline with success, completedSynchronously
        /// is set before the return and the quit proceeds now; if it runs later, this returns false
        /// and the callback calls Application.Quit again, which re-enters here and passes the
        /// quitSaveRequested check. On failure the waiting flag is cleared and quitSaveRequested
        /// stays false, so the quit stays cancelled and the next attempt asks again.
        /// </summary>
        private bool OnWantsToQuit()
        {
            if (quitSaveRequested || CaveAuditMode.Enabled || ArmorAuditMode.Enabled) return true;
            if (quitCheckpointWaiting) return false;
            quitCheckpointWaiting = true;
            bool synchronous = true, completedSynchronously = false;
            RunSaveService.RequestExitCheckpoint(success =>
            {
                quitCheckpointWaiting = false;
                if (!success) return;
                quitSaveRequested = true;
                if (synchronous) completedSynchronously = true; else UnityEngine.Application.Quit();
            });
            // Cleared after the request call so a callback arriving later takes the
            // Application.Quit path instead of setting the local flag.
            synchronous = false;
            return completedSynchronously;
        }

        private void OnQuitting() { RequestQuitSave("application quitting"); }

        private void OnApplicationQuit() { RequestQuitSave("application quit"); }

        /// <summary>
        /// Shared by destroy and both quit events; quitSaveRequested takes SaveBeforeExit's result,
        /// so a failed save leaves the next event free to try again while a success makes the rest
        /// no-ops.
        /// </summary>
        private void RequestQuitSave(string reason)
        {
            if (CaveAuditMode.Enabled || ArmorAuditMode.Enabled || quitSaveRequested) return;
            quitSaveRequested = RunSaveService.SaveBeforeExit(reason);
        }

        /// <summary>
        /// Resets per-scene menu and input state, then defers the service pass by one frame through
        /// the coroutine.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            NativeMenuIntegration.ResetSceneState();
            UiInputLock.OnSceneLoaded();
            ReforgedGuiTheme.RequestInventoryProbe();
            nextNativeUiRefresh = 0f;
            StartCoroutine(ApplySceneServices());
        }

        /// <summary>
        /// Handler for UiInputLock.ForceClose; it hides the window, drops any host draft and typed
        /// join password, and unblocks overlay input. Unlike CloseWindow it leaves
        /// UiInputLock.Release uncalled; this path is driven by UiInputLock's own event.
        /// </summary>
        private void ForceCloseForScene()
        {
            if (!visible) return;
            CancelHostDraft();
            passwordPromptVisible = false;
            joinPassword = string.Empty;
            visible = false;
            UiOverlayInputBlocker.SetBlocked(925110, false);
        }

        /// <summary>
        /// Returns the cached list, calling RunSaveService.GetWorldSummaries again only after one
        /// second of unscaled time or after invalidation, since DrawSaves calls it on every IMGUI
        /// event.
        /// </summary>
        private List<RunSaveSummary> WorldSummaries()
        {
            if (worldSummaries == null || Time.unscaledTime >= worldSummariesUntil)
            {
                worldSummaries = RunSaveService.GetWorldSummaries();
                worldSummariesUntil = Time.unscaledTime + 1f;
            }
            return worldSummaries;
        }

        private void InvalidateWorldSummaries() { worldSummaries = null; }

        /// <summary>
        /// Waits one frame so objects of the newly loaded scene exist, then removes leftover text
        /// overlays, reapplies texture overrides and reinstalls native menu hooks.
        /// </summary>
        private IEnumerator ApplySceneServices()
        {
            yield return null;
            UiStabilityService.CleanupLegacyTextOverlays();
            TextureOverrideService.ApplyAll();
            NativeMenuIntegration.Apply();
            yield break;
        }

        /// <summary>
        /// Audit start-up: waits for Steam, creates a private lobby, waits for the lobby UI
        /// singletons, applies default modifiers and a hidden room named for the audit, then sets
        /// the audit seed and starts the game. All waits share one 75-second real-time deadline, so
        /// a slow Steam login leaves less time for later steps. Any failure goes to
        /// FailHiddenCaveAudit.
        /// </summary>
        private IEnumerator StartHiddenCaveAuditWorld()
        {
            Plugin.Log.LogInfo($"Hidden cave audit requested: seed={CaveAuditMode.Seed}, output={CaveAuditMode.OutputDirectory}");
            float deadline = Time.realtimeSinceStartup + 75f;
            while ((SteamManager.Instance == null || !SteamManager.Instance.ConnectedToSteam()) && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (SteamManager.Instance == null || !SteamManager.Instance.ConnectedToSteam())
            {
                FailHiddenCaveAudit("Steam did not become ready within 75 seconds.");
                yield break;
            }
            Task<bool> create;
            try { create = SteamManager.Instance.CreateLobby(); }
            catch (Exception exception) { FailHiddenCaveAudit("Lobby creation threw: " + exception); yield break; }
            while (create != null && !create.IsCompleted && Time.realtimeSinceStartup < deadline) yield return null;
            if (create == null || !create.IsCompleted || create.IsCanceled || create.IsFaulted || !create.Result)
            {
                FailHiddenCaveAudit("The private audit lobby could not be created.");
                yield break;
            }
            while ((SteamLobby.Instance == null || LobbyVisuals.Instance == null || LobbySettings.Instance == null) && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (SteamLobby.Instance == null || LobbyVisuals.Instance == null || LobbySettings.Instance == null)
            {
                FailHiddenCaveAudit("Lobby UI services did not become ready.");
                yield break;
            }
            // Empty modifier settings so the audit world runs with no modifiers regardless of
            // earlier choices.
            WorldModifierState.SetPending(new WorldModifierSettings());
            Lobby lobby = SteamManager.Instance.currentLobby;
            LobbyHostingSettings.Apply(lobby, "Hidden Cave Audit", string.Empty, false);
            LobbyVisuals.Instance.OpenLobby(lobby);
            // One frame lets OpenLobby build the settings UI before its seed field and setting
            // widgets are written.
            yield return null;
            LobbySettings settings = LobbySettings.Instance;
            if (settings.seed != null) settings.seed.text = CaveAuditMode.Seed.ToString();
            // UpdateSetting is invoked through reflection; the values 1, 2 and 0 are the same
            // indices DifficultyName and ModeName map to normal difficulty and Creative mode. If
            // the method is not found, the widgets keep their current values.
            MethodInfo setter = AccessTools.Method(typeof(UiSettings), "UpdateSetting");
            if (setter != null)
            {
                setter.Invoke(settings.difficultySetting, new object[] { 1 });
                setter.Invoke(settings.gamemodeSetting, new object[] { 2 });
                setter.Invoke(settings.friendlyFireSetting, new object[] { 0 });
            }
            // Short real-time pause before StartGame so the lobby settings take effect.
            yield return new WaitForSecondsRealtime(0.8f);
            Plugin.Log.LogInfo("Starting hidden Creative cave audit world.");
            SteamLobby.Instance.StartGame();
        }
        /// <summary>
        /// Logs the failure, writes it through CaveAuditMode.WriteFailure and, when auto-exit is
        /// on, quits with exit code 17. OnWantsToQuit passes audit-mode quits without a checkpoint.
        /// </summary>
        private static void FailHiddenCaveAudit(string message)
        {
            Plugin.Log.LogError($"Hidden cave audit failed: {message}");
            CaveAuditMode.WriteFailure(message);
            if (CaveAuditMode.AutoExit) Application.Quit(17);
        }
        /// <summary>
        /// Mirror of the cave-audit start-up driven by ArmorAuditMode: same 75-second shared
        /// deadline, private hidden lobby, default modifiers, audit seed and reflective difficulty
        /// 1, mode 2, friendly fire 0.
        /// </summary>
        private IEnumerator StartHiddenArmorAuditWorld()
        {
            Plugin.Log.LogInfo($"Hidden armor audit requested: seed={ArmorAuditMode.Seed}, output={ArmorAuditMode.OutputDirectory}");
            float deadline = Time.realtimeSinceStartup + 75f;
            while ((SteamManager.Instance == null || !SteamManager.Instance.ConnectedToSteam()) && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (SteamManager.Instance == null || !SteamManager.Instance.ConnectedToSteam())
            {
                FailHiddenArmorAudit("Steam did not become ready within 75 seconds.");
                yield break;
            }
            Task<bool> create;
            try { create = SteamManager.Instance.CreateLobby(); }
            catch (Exception exception) { FailHiddenArmorAudit("Lobby creation threw: " + exception); yield break; }
            while (create != null && !create.IsCompleted && Time.realtimeSinceStartup < deadline) yield return null;
            if (create == null || !create.IsCompleted || create.IsCanceled || create.IsFaulted || !create.Result)
            {
                FailHiddenArmorAudit("The private audit lobby could not be created.");
                yield break;
            }
            while ((SteamLobby.Instance == null || LobbyVisuals.Instance == null || LobbySettings.Instance == null) && Time.realtimeSinceStartup < deadline) yield return null;
            if (SteamLobby.Instance == null || LobbyVisuals.Instance == null || LobbySettings.Instance == null)
            {
                FailHiddenArmorAudit("Lobby UI services did not become ready.");
                yield break;
            }
            WorldModifierState.SetPending(new WorldModifierSettings());
            Lobby lobby = SteamManager.Instance.currentLobby;
            LobbyHostingSettings.Apply(lobby, "Hidden Armor Audit", string.Empty, false);
            LobbyVisuals.Instance.OpenLobby(lobby);
            yield return null;
            LobbySettings settings = LobbySettings.Instance;
            if (settings.seed != null) settings.seed.text = ArmorAuditMode.Seed.ToString();
            MethodInfo setter = AccessTools.Method(typeof(UiSettings), "UpdateSetting");
            if (setter != null)
            {
                setter.Invoke(settings.difficultySetting, new object[] { 1 });
                setter.Invoke(settings.gamemodeSetting, new object[] { 2 });
                setter.Invoke(settings.friendlyFireSetting, new object[] { 0 });
            }
            yield return new WaitForSecondsRealtime(0.8f);
            Plugin.Log.LogInfo("Starting hidden Creative armor audit world.");
            SteamLobby.Instance.StartGame();
        }
        /// <summary>
        /// Armor-audit failure path; auto-exit uses exit code 19, so a caller can tell the two
        /// audits' failures apart.
        /// </summary>
        private static void FailHiddenArmorAudit(string message)
        {
            Plugin.Log.LogError($"Hidden armor audit failed: {message}");
            ArmorAuditMode.WriteFailure(message);
            if (ArmorAuditMode.AutoExit) Application.Quit(19);
        }
        /// <summary>
        /// Per-frame driver. Escape while the window is open closes it and returns early, skipping
        /// this frame's hotkeys, menu refresh, autosave and modifier sync. F9 continues the active
        /// slot clamped into 1..MaxWorldSlots, e.g. a stored 0 becomes slot 1.
        /// </summary>
        private void Update()
        {
            ParticipantSaves.Tick();
            UiInputLock.Tick();
            if (visible && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseWindow();
                return;
            }
            if (Input.GetKeyDown(KeyCode.F6)) Toggle();
            if (Input.GetKeyDown(KeyCode.F5)) SaveActiveSlot();
            if (!creatingLobby && !generationAuditPreview && Input.GetKeyDown(KeyCode.F9)) ContinueSlot(Mathf.Clamp(Plugin.Settings.ActiveSaveSlot.Value, 1, RunSaveService.MaxWorldSlots));
            DetailedMapService.TickDiscovery();
            NativeMenuIntegration.RefreshMainButton();
            // Native menu hooks are reapplied every five seconds; OnSceneLoaded zeroes the timer
            // to force a pass straight after a scene change.
            if (Time.unscaledTime >= nextNativeUiRefresh)
            {
                nextNativeUiRefresh = Time.unscaledTime + 5f;
                NativeMenuIntegration.Apply();
                NativeMenuIntegration.RefreshPauseButton();
            }
            // The timer advances even when no save happens, so a client or a menu scene waits a
            // full interval after the host starts playing. Only the server owner in Playing state
            // saves; the two boolean arguments differ from the manual save in SaveActiveSlot.
            if (Plugin.Settings.EnableRunSaves.Value && Time.unscaledTime >= nextAutosave)
            {
                nextAutosave = Time.unscaledTime + Mathf.Max(30, Plugin.Settings.AutosaveSeconds.Value);
                if (GameManager.instance != null && LocalClient.serverOwner && GameManager.state == GameManager.GameState.Playing)
                    RunSaveService.SaveSlot(Mathf.Clamp(Plugin.Settings.ActiveSaveSlot.Value, 1, RunSaveService.MaxWorldSlots), true, false);
            }
            // Clients (non-owners) poll the lobby's modifier metadata once a second so their
            // active rules follow the host's changes.
            if (GameManager.instance != null && !LocalClient.serverOwner && Time.unscaledTime >= nextModifierRefresh)
            {
                nextModifierRefresh = Time.unscaledTime + 1f;
                if (SteamManager.Instance != null) WorldModifierState.RefreshActiveFromLobby(SteamManager.Instance.currentLobby);
            }
        }

        /// <summary>
        /// Shows a message in the window's status line for the given seconds and logs it; a null
        /// message shows empty text.
        /// </summary>
        internal void Notify(string message, float seconds = 4f)
        {
            status = message ?? string.Empty;
            statusUntil = Time.unscaledTime + seconds;
            Plugin.Log.LogInfo(message);
        }

        /// <summary>
        /// Lets other code run coroutines on this persistent object, so they survive scene loads;
        /// null is ignored.
        /// </summary>
        internal void StartManagedCoroutine(IEnumerator routine)
        {
            if (routine != null) StartCoroutine(routine);
        }

        /// <summary>
        /// Opening centres the window at up to 840x720 with a 16-pixel margin, e.g. on 1280x720 it
        /// starts at (220, 16) sized 840x688; OnGUI then resizes it. The overlay blocker key
        /// matches the GUI window id, and the summary cache is dropped so the Worlds tab starts
        /// fresh.
        /// </summary>
        private void Toggle()
        {
            if (!visible)
            {
                visible = true;
                UiOverlayInputBlocker.SetBlocked(925110, true);
                float width = Mathf.Min(840f, Screen.width - 32f);
                float height = Mathf.Min(720f, Screen.height - 32f);
                window = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
                InvalidateWorldSummaries();
                UiInputLock.Acquire(InputOwner);
            }
            else CloseWindow();
        }

        /// <summary>
        /// Clamps to tabs 0..2 and starts a lobby search for the two lobby tabs; opening happens
        /// before the refresh so the search sees the chosen tab.
        /// </summary>
        internal void OpenPanel(int selectedTab)
        {
            tab = Mathf.Clamp(selectedTab, 0, 2);
            pageScroll = Vector2.zero;
            if (!visible) Toggle();
            if (tab <= 1) RefreshLobbies();
        }

        /// <summary>
        /// Closing always drops any host draft, which also bumps hostCreationRevision and so
        /// cancels a lobby creation still in flight.
        /// </summary>
        private void CloseWindow()
        {
            CancelHostDraft();
            visible = false;
            UiOverlayInputBlocker.SetBlocked(925110, false);
            UiInputLock.Release(InputOwner);
        }

        /// <summary>
        /// Draws only while visible. The window size comes from
        /// WorldGenerationSettingsUi.WindowBounds and the position is clamped to keep a 16-pixel
        /// margin, e.g. on a 1920-wide screen with an 820-wide window x stays within 16..1084;
        /// Max(16, ...) keeps the range valid when the window is wider than the screen.
        /// </summary>
        private void OnGUI()
        {
            if (!visible) return;
            ReforgedGuiTheme.Ensure();
            LocalizationService.ApplyGuiFont(ReforgedGuiTheme.Window, ReforgedGuiTheme.Card, ReforgedGuiTheme.Title, ReforgedGuiTheme.Heading, ReforgedGuiTheme.Label, ReforgedGuiTheme.Muted, ReforgedGuiTheme.Centered, ReforgedGuiTheme.Button, ReforgedGuiTheme.PrimaryButton, ReforgedGuiTheme.CardButton, ReforgedGuiTheme.WorldButton, ReforgedGuiTheme.Input, ReforgedGuiTheme.Hud, ReforgedGuiTheme.CloseButton, ReforgedGuiTheme.ActiveTab);
            ReforgedGuiTheme.DrawDim();
            Rect bounds = WorldGenerationSettingsUi.WindowBounds(Screen.width, Screen.height);
            window.width = bounds.width;
            window.height = bounds.height;
            window.x = Mathf.Clamp(window.x, 16f, Mathf.Max(16f, Screen.width - window.width - 16f));
            window.y = Mathf.Clamp(window.y, 16f, Mathf.Max(16f, Screen.height - window.height - 16f));
            window = GUI.Window(925110, window, DrawWindow, GUIContent.none, ReforgedGuiTheme.Window);
        }

        /// <summary>
        /// Title picks the most specific view: modifier editor, then host setup, then the tab. The
        /// close button returns right away, before any layout area begins. The body scrolls in one
        /// area and the footer buttons sit in a fixed 42-pixel strip; the drag handle covers the
        /// top 80 pixels except the close-button corner.
        /// </summary>
        private void DrawWindow(int id)
        {
            string title = modifierEditorVisible ? LocalizationService.Ui("ui_world_settings") : hostSetupVisible ? LocalizationService.Ui("ui_host_game") : tab == 0 ? LocalizationService.Ui("ui_public_servers") : tab == 1 ? LocalizationService.Ui("ui_friends") : LocalizationService.Ui("ui_worlds");
            GUI.Label(new Rect(24f, 14f, window.width - 100f, 40f), title, ReforgedGuiTheme.Title);
            if (GUI.Button(new Rect(window.width - 62f, 16f, 38f, 38f), "×", ReforgedGuiTheme.CloseButton)) { Toggle(); return; }

            GUILayout.BeginArea(new Rect(18f, 58f, Mathf.Max(120f, window.width - 36f), Mathf.Max(120f, window.height - 124f)));
            pageScroll = GUILayout.BeginScrollView(pageScroll, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            if (modifierEditorVisible) DrawModifierEditor();
            else if (hostSetupVisible) DrawHostSetup();
            else if (tab <= 1) DrawLobbies();
            else DrawSaves();
            if (Time.unscaledTime < statusUntil) GUILayout.Label(status, ReforgedGuiTheme.Hud, GUILayout.Height(34f));
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            GUILayout.BeginArea(new Rect(18f, window.height - 58f, Mathf.Max(120f, window.width - 36f), 42f));
            GUILayout.BeginHorizontal();
            bool compact = window.width < 620f;
            if (hostSetupVisible || modifierEditorVisible)
            {
                if (GUILayout.Button(LocalizationService.Ui("ui_back"), ReforgedGuiTheme.Button, GUILayout.Height(38f))) { CancelHostDraft(); pageScroll = Vector2.zero; }
                if (GUILayout.Button(LocalizationService.Ui("ui_close"), ReforgedGuiTheme.Button, GUILayout.Width(compact ? 86f : 120f), GUILayout.Height(38f))) CloseWindow();
                // Host and editor pages have only Back and Close; the layout groups are ended
                // before returning so IMGUI's Begin/End calls stay balanced.
                GUILayout.EndHorizontal(); GUILayout.EndArea(); GUI.DragWindow(new Rect(0f, 0f, window.width - 72f, 80f)); return;
            }
            // Switching to a lobby tab resets scrolling and starts a new search; the Worlds tab
            // needs no search.
            if (GUILayout.Button(compact ? LocalizationService.Ui("ui_public") : LocalizationService.Ui("ui_public_servers"), tab == 0 ? ReforgedGuiTheme.ActiveTab : ReforgedGuiTheme.Button, GUILayout.Height(38f))) { tab = 0; pageScroll = Vector2.zero; RefreshLobbies(); }
            if (GUILayout.Button(LocalizationService.Ui("ui_friends"), tab == 1 ? ReforgedGuiTheme.ActiveTab : ReforgedGuiTheme.Button, GUILayout.Height(38f))) { tab = 1; pageScroll = Vector2.zero; RefreshLobbies(); }
            if (GUILayout.Button(LocalizationService.Ui("ui_worlds"), tab == 2 ? ReforgedGuiTheme.ActiveTab : ReforgedGuiTheme.Button, GUILayout.Height(38f))) { tab = 2; pageScroll = Vector2.zero; }
            if (GUILayout.Button(LocalizationService.Ui("ui_back"), ReforgedGuiTheme.Button, GUILayout.Width(compact ? 86f : 120f), GUILayout.Height(38f))) CloseWindow();
            GUILayout.EndHorizontal(); GUILayout.EndArea(); GUI.DragWindow(new Rect(0f, 0f, window.width - 72f, 80f));
        }

        /// <summary>
        /// Lists the current lobbies; a pending password prompt replaces the whole list. The list
        /// height is window height minus 350 clamped to 110..420, e.g. 340 for a 690-high window.
        /// The empty message is suppressed while a search runs.
        /// </summary>
        private void DrawLobbies()
        {
            if (!Plugin.Settings.EnableLobbyBrowser.Value) { GUILayout.Label(LocalizationService.T("lobby_disabled"), ReforgedGuiTheme.Centered); return; }
            bool friendsTab = tab == 1;
            if (passwordPromptVisible) { DrawJoinPasswordPrompt(); return; }
            DrawLobbyActions();
            GUILayout.Label(friendsTab ? LocalizationService.Ui("ui_join_friend") : LocalizationService.Ui("ui_join_no_code"), ReforgedGuiTheme.Heading);
            GUILayout.Label(friendsTab ? LocalizationService.Ui("ui_friends_rules") : LocalizationService.Ui("ui_public_rules"), ReforgedGuiTheme.Muted);
            GUILayout.Space(10f);
            float viewHeight = Mathf.Clamp(window.height - 350f, 110f, 420f);
            lobbyScroll = GUILayout.BeginScrollView(lobbyScroll, ReforgedGuiTheme.Card, GUILayout.Height(viewHeight));
            if (!refreshing && (lobbies == null || lobbies.Length == 0)) { GUILayout.Space(70f); GUILayout.Label(friendsTab ? LocalizationService.Ui("ui_friends_none") : LocalizationService.T("no_lobbies"), ReforgedGuiTheme.Centered); }
            if (lobbies != null) foreach (Lobby lobby in lobbies)
            {
                GUILayout.BeginVertical(ReforgedGuiTheme.Card);
                GUILayout.BeginHorizontal();
                // The room name falls back to the owner's Steam name when the lobby has no name
                // metadata, and password-protected rooms get the locked-room wording.
                string roomName = lobby.GetData("MRName");
                if (string.IsNullOrWhiteSpace(roomName)) roomName = lobby.Owner.Name;
                if (LobbyHostingSettings.RequiresPassword(lobby)) roomName = LocalizationService.Ui("ui_locked_room", roomName);
                bool inProgress = lobby.GetData("MRInProgress") == "1";
                GUILayout.Label(roomName, ReforgedGuiTheme.Heading, GUILayout.ExpandWidth(true), GUILayout.Height(30f));
                if (GUILayout.Button(LocalizationService.T("join"), ReforgedGuiTheme.PrimaryButton, GUILayout.Width(108f), GUILayout.Height(38f))) RequestJoinLobby(lobby);
                GUILayout.EndHorizontal();
                string lobbyState = inProgress ? LocalizationService.Ui("ui_running_world") + " • " + LocalizationService.T("day") + " " + lobby.GetData("MRDay") : LocalizationService.Ui("ui_waiting_lobby");
                GUILayout.Label(lobbyState + "     " + lobby.MemberCount + "/" + lobby.MaxMembers + " " + LocalizationService.T("players") + "     v" + lobby.GetData("MRVersion"), ReforgedGuiTheme.Muted, GUILayout.Height(24f));
                // Modifier metadata is parsed as an integer mask; a missing, unparsable or zero
                // value shows no modifier line.
                if (int.TryParse(lobby.GetData("MRModifiers"), out int modifiers) && modifiers != 0) GUILayout.Label(LocalizationService.Ui("ui_modifiers") + ": " + WorldModifierSettings.FromMask(modifiers).Summary(), ReforgedGuiTheme.Muted, GUILayout.Height(24f));
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Action row above the list. Refresh needs a ready network and no search running; Join
        /// needs at least one listed lobby; the host button reads as settings for the current host,
        /// as a read-only view when already in a lobby or game, and otherwise opens new-world
        /// setup.
        /// </summary>
        private void DrawLobbyActions()
        {
            GUILayout.BeginVertical(ReforgedGuiTheme.Card);
            bool currentHost = IsCurrentLobbyHost();
            GUILayout.Label(currentHost ? LocalizationService.Ui("ui_current_lobby") : LocalizationService.Ui("ui_play_with_others"), ReforgedGuiTheme.Heading, GUILayout.Height(28f));
            bool networkReady = SteamNetworkSafety.IsReady(out string networkMessage);
            bool hasListedLobby = !refreshing && networkReady && lobbies != null && lobbies.Length != 0;
            GUILayout.BeginHorizontal();
            GUI.enabled = !refreshing && networkReady;
            if (GUILayout.Button(LocalizationService.T("refresh"), ReforgedGuiTheme.Button, GUILayout.Width(126f), GUILayout.Height(42f))) RefreshLobbies();
            GUI.enabled = hasListedLobby;
            if (GUILayout.Button(LocalizationService.T("join"), ReforgedGuiTheme.PrimaryButton, GUILayout.Height(42f))) QuickJoin();
            // A lobby id of 0 means not in a lobby; in that case, and with no running game, host
            // setup opens for a new world (-1), otherwise for the current lobby (0).
            bool inLobby = SteamManager.Instance != null && SteamManager.Instance.currentLobby.Id.Value != 0;
            GUI.enabled = !creatingLobby;
            if (GUILayout.Button(currentHost ? LocalizationService.Ui("ui_hosting_settings") : inLobby || GameManager.instance != null ? GenerationText("view") : LocalizationService.Ui("ui_host_game"), ReforgedGuiTheme.PrimaryButton, GUILayout.Height(42f))) OpenHostSetup(inLobby || GameManager.instance != null ? 0 : -1);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (refreshing) GUILayout.Label(LocalizationService.Ui("ui_searching"), ReforgedGuiTheme.Muted, GUILayout.Height(22f));
            else if (!hasListedLobby) GUILayout.Label(LocalizationService.Ui("ui_join_available"), ReforgedGuiTheme.Muted, GUILayout.Height(22f));
            if (!networkReady) GUILayout.Label(networkMessage, ReforgedGuiTheme.Muted, GUILayout.Height(26f));
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }

        /// <summary>
        /// Hosting counts when in a lobby (non-zero id) and either LocalClient reports server
        /// ownership or the lobby owner's Steam id equals the local player's.
        /// </summary>
        private static bool IsCurrentLobbyHost()
        {
            SteamManager manager = SteamManager.Instance;
            if (manager == null || manager.currentLobby.Id.Value == 0) return false;
            return LocalClient.serverOwner || manager.currentLobby.Owner.Id.Value == manager.PlayerSteamId.Value;
        }

        /// <summary>
        /// Resets every host draft field and seeds generation settings by slot. For the current
        /// lobby (0) the source is the running game, then a queued saved-world load (Legacy
        /// settings if it has none), then the lobby's published generation metadata, then the
        /// pending settings. Saved slots read name, modifiers, generation and seed from the save.
        /// Ignored while a lobby is being created.
        /// </summary>
        private void OpenHostSetup(int worldSlot)
        {
            if (creatingLobby) return;
            generationForceReadOnly = false;
            generationAuditPreview = false;
            hostWorldSlot = worldSlot;
            hostPassword = string.Empty;
            hostPublicListing = true;
            hostRoomName = LobbyHostingSettings.DefaultRoomName();
            hostModifiers = new WorldModifierSettings();
            // Pending settings with a GeneratorVersion below 1 are replaced by Preset(1).
            WorldGenerationSettings generation = WorldGenerationRuntime.Pending.GeneratorVersion >= 1
                ? WorldGenerationRuntime.Pending
                : WorldGenerationSettings.Preset(1);
            string seedDraft = string.Empty;
            if (worldSlot == 0 && SteamManager.Instance != null)
            {
                Lobby lobby = SteamManager.Instance.currentLobby;
                string currentName = lobby.GetData("MRName");
                if (!string.IsNullOrWhiteSpace(currentName)) hostRoomName = currentName;
                hostPublicListing = lobby.GetData("MRListed") != "0";
                hostModifiers = (GameManager.instance != null ? WorldModifierState.Active : WorldModifierState.Pending).Clone();
                generation = GameManager.instance != null
                    ? WorldGenerationRuntime.Active
                    : RunSaveService.Pending != null
                        ? RunSaveService.Pending.Generation ?? WorldGenerationSettings.Legacy()
                        : WorldGenerationSettings.TryDecode(lobby.GetData("MRWorldGeneration"), out WorldGenerationSettings metadata)
                            ? metadata
                            : WorldGenerationRuntime.Pending;
                seedDraft = GameManager.instance != null
                    ? GameManager.GetSeed().ToString(CultureInfo.InvariantCulture)
                    : LobbySettings.Instance?.seed?.text ?? string.Empty;
            }
            else if (worldSlot > 0)
            {
                // FirstOrDefault yields a default summary when the slot is missing, so Exists
                // guards the name; the modifiers, generation and seed still come straight from
                // RunSaveService.
                RunSaveSummary selected = RunSaveService.GetWorldSummaries().FirstOrDefault(value => value.Slot == worldSlot);
                if (selected.Exists) hostRoomName = selected.WorldName;
                hostModifiers = RunSaveService.GetWorldModifiers(worldSlot);
                generation = RunSaveService.GetWorldGeneration(worldSlot);
                seedDraft = selected.Seed.ToString(CultureInfo.InvariantCulture);
            }
            // New worlds get a clone with GeneratorVersion 3, so the shared pending settings are
            // left untouched.
            if (worldSlot < 0)
            {
                generation = generation.Clone();
                generation.GeneratorVersion = 3;
            }
            generationUi.Begin(generation, seedDraft);
            hostSetupVisible = true;
            pageScroll = Vector2.zero;
            passwordPromptVisible = false;
        }

        /// <summary>
        /// Entry point for external callers: accepts slots -1 through 24 only. It opens the Worlds
        /// tab and host setup, then sets the preview flags afterwards because OpenHostSetup clears
        /// them; the scroll position is also set after OpenHostSetup zeroes it. Returns false when
        /// refused, including during lobby creation.
        /// </summary>
        internal bool OpenWorldGenerationSetup(int slot, bool forceReadOnly)
        {
            if (creatingLobby || slot < -1 || slot > 24) return false;
            OpenPanel(2);
            OpenHostSetup(slot);
            generationForceReadOnly = forceReadOnly;
            generationAuditPreview = true;
            pageScroll = new Vector2(0f, 390f);
            return true;
        }

        /// <summary>
        /// Only works in audit preview mode: reloads the generation widgets with the given settings
        /// and seed and scrolls to scrollY, negative values becoming 0.
        /// </summary>
        internal void SetWorldGenerationAuditPreview(WorldGenerationSettings settings, string seed, float scrollY)
        {
            if (!generationAuditPreview || creatingLobby) return;
            generationUi.Begin(settings, seed);
            pageScroll = new Vector2(0f, Mathf.Max(0f, scrollY));
        }

        /// <summary>
        /// Generation-section text, chosen by whether the current language code is Korean.
        /// </summary>
        private static string GenerationText(string key)
        {
            return WorldGenerationSettingsUi.Text(key, LocalizationService.CurrentCode == "ko");
        }

        /// <summary>
        /// The forced read-only flag and lobby creation always block edits; otherwise
        /// WorldGenerationSettingsUi.CanEdit decides from the slot, whether a game runs, whether
        /// the player is a non-host lobby member, and whether settings come from a saved world or a
        /// queued load.
        /// </summary>
        private bool CanEditGeneration()
        {
            if (generationForceReadOnly || creatingLobby) return false;
            return WorldGenerationSettingsUi.CanEdit(
                hostWorldSlot,
                GameManager.instance != null,
                SteamManager.Instance != null && SteamManager.Instance.currentLobby.Id.Value != 0 && !IsCurrentLobbyHost(),
                hostWorldSlot > 0 || RunSaveService.Pending != null);
        }

        /// <summary>
        /// Increments hostCreationRevision before hiding the pages so an in-flight
        /// CreateConfiguredLobbyRoutine sees the change and abandons its lobby; also clears the
        /// typed host password.
        /// </summary>
        private void CancelHostDraft()
        {
            hostCreationRevision++;
            hostSetupVisible = false;
            modifierEditorVisible = false;
            generationAuditPreview = false;
            hostPassword = string.Empty;
        }

        /// <summary>
        /// Host setup page. Room, password and listing fields are editable by the current host for
        /// slot 0 and only outside a running game for other slots; GUI.enabled is reset after each
        /// group so later widgets are not greyed out.
        /// </summary>
        private void DrawHostSetup()
        {
            GUILayout.BeginVertical(ReforgedGuiTheme.Card);
            bool canEdit = hostWorldSlot == 0 ? IsCurrentLobbyHost() : GameManager.instance == null;
            GUI.enabled = canEdit && !creatingLobby && !generationAuditPreview;
            GUILayout.Label(LocalizationService.Ui("ui_room_name"), ReforgedGuiTheme.Heading, GUILayout.Height(28f));
            // Input is length-limited by the text field (40 characters for the name, 32 for the
            // password) and sanitised on every keystroke.
            hostRoomName = LobbyHostingSettings.SanitizeRoomNameInput(GUILayout.TextField(hostRoomName ?? string.Empty, 40, ReforgedGuiTheme.Input, GUILayout.Height(40f)));
            GUILayout.Space(10f);
            GUILayout.Label(LocalizationService.Ui("ui_password_optional"), ReforgedGuiTheme.Heading, GUILayout.Height(28f));
            hostPassword = LobbyHostingSettings.SanitizePassword(GUILayout.PasswordField(hostPassword ?? string.Empty, '•', 32, ReforgedGuiTheme.Input, GUILayout.Height(40f)));
            GUILayout.Label(hostWorldSlot == 0 && SteamManager.Instance != null && LobbyHostingSettings.RequiresPassword(SteamManager.Instance.currentLobby) ? LocalizationService.Ui("ui_password_hint_existing") : LocalizationService.Ui("ui_password_hint_new"), ReforgedGuiTheme.Muted, GUILayout.Height(26f));
            GUILayout.Space(10f);
            hostPublicListing = GUILayout.Toggle(hostPublicListing, LocalizationService.CurrentCode == "ko" ? hostPublicListing ? "  공개 목록: 켜짐" : "  공개 목록: 꺼짐 (친구 및 초대 전용)" : hostPublicListing ? "  Public listing: ON" : "  Public listing: OFF (friends and invites only)", ReforgedGuiTheme.CardButton, GUILayout.Height(42f));
            GUILayout.Label(LocalizationService.Ui("ui_listing_hint"), ReforgedGuiTheme.Muted, GUILayout.Height(42f));
            GUI.enabled = true;
            GUILayout.Space(14f);
            // The map-size argument is the effective size of a running game, 0 when settings come
            // from a saved slot or a queued load, and otherwise MapGenerator.mapChunkSize.
            generationUi.Draw(
                CanEditGeneration(),
                BiggerMapCompatibility.IsLoaded,
                GameManager.instance != null ? WorldGenerationRuntime.EffectiveMapSize :
                hostWorldSlot > 0 || RunSaveService.Pending != null ? 0 : MapGenerator.mapChunkSize);
            GUILayout.Space(14f);
            GUILayout.Label(LocalizationService.Ui("ui_world_modifiers"), ReforgedGuiTheme.Heading, GUILayout.Height(30f));
            GUILayout.Label(LocalizationService.Ui("ui_rules_sync"), ReforgedGuiTheme.Muted, GUILayout.Height(28f));
            // Modifier toggles are locked only when editing the current lobby (slot 0) during a
            // running game as a non-host.
            bool localControl = hostWorldSlot != 0 || GameManager.instance == null || IsCurrentLobbyHost();
            GUI.enabled = localControl && canEdit && !creatingLobby && !generationAuditPreview;
            DrawModifierToggles(hostModifiers);
            GUI.enabled = true;
            if (!localControl) GUILayout.Label(LocalizationService.Ui("ui_only_host"), ReforgedGuiTheme.Muted, GUILayout.Height(24f));
            GUILayout.Space(12f);
            bool networkReady = SteamNetworkSafety.IsReady(out string networkMessage);
            GUI.enabled = !creatingLobby && canEdit && !generationAuditPreview;
            // The action label follows the target: apply settings to the current lobby, host the
            // selected saved world, or create a new hosted world.
            if (GUILayout.Button(hostWorldSlot == 0 ? LocalizationService.Ui("ui_apply_hosting") : hostWorldSlot > 0 ? LocalizationService.Ui("ui_host_selected_world") : LocalizationService.Ui("ui_host_game_action"), ReforgedGuiTheme.PrimaryButton, GUILayout.Height(46f))) StartConfiguredHosting();
            GUI.enabled = true;
            if (creatingLobby) GUILayout.Label(LocalizationService.Ui("ui_creating_lobby"), ReforgedGuiTheme.Muted, GUILayout.Height(24f));
            else if (!networkReady) GUILayout.Label(networkMessage, ReforgedGuiTheme.Muted, GUILayout.Height(28f));
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Validates and dispatches the host setup. Generation is confirmed only when editable; an
        /// invalid seed aborts. For slot 0 it updates modifiers, lobby metadata and, if edited,
        /// published generation and the lobby seed field, and reopens a running hosted game for
        /// late joiners. For a saved slot it saves the modifiers, makes it the active slot and
        /// continues it with the chosen room settings. For a new world it starts lobby creation
        /// with cloned modifiers.
        /// </summary>
        private void StartConfiguredHosting()
        {
            if (creatingLobby || generationAuditPreview) return;
            if (hostWorldSlot == 0 && !IsCurrentLobbyHost()) { Notify(LocalizationService.Ui("ui_host_only_change"), 6f); return; }
            // Saved and new worlds cannot be hosted while a game is running; this returns without
            // a message.
            if (hostWorldSlot != 0 && GameManager.instance != null) return;
            WorldGenerationSettings generation = null;
            string confirmedSeed = string.Empty;
            if (CanEditGeneration() && !generationUi.TryConfirm(out generation, out confirmedSeed)) { Notify(GenerationText("seed_invalid"), 8f); return; }
            if (!SteamNetworkSafety.TryRecover(out string networkMessage)) { Notify(networkMessage, 8f); return; }
            string roomName = LobbyHostingSettings.SanitizeRoomName(hostRoomName);
            string password = LobbyHostingSettings.SanitizePassword(hostPassword);
            bool publicListing = hostPublicListing;
            if (hostWorldSlot == 0)
            {
                // Host status is checked again after network recovery, which may have changed it.
                if (!IsCurrentLobbyHost()) { Notify(LocalizationService.Ui("ui_host_only_change"), 6f); return; }
                Lobby lobby = SteamManager.Instance.currentLobby;
                WorldModifierState.SetPending(hostModifiers);
                // Pending modifiers apply to the next world; a running game also gets them
                // immediately.
                if (GameManager.instance != null) WorldModifierState.ApplyNow(hostModifiers);
                LobbyHostingSettings.Apply(lobby, roomName, password, publicListing);
                if (generation != null)
                {
                    WorldGenerationRuntime.SetPending(generation);
                    WorldGenerationRuntime.Publish(lobby);
                    if (LobbySettings.Instance?.seed != null) LobbySettings.Instance.seed.text = confirmedSeed;
                }
                if (GameManager.instance != null && LocalClient.serverOwner) LateJoinService.OpenHostedGame(lobby, publicListing);
                hostPassword = string.Empty; hostSetupVisible = false;
                Notify(LocalizationService.Ui("ui_host_settings_updated"), 5f);
            }
            else if (hostWorldSlot > 0)
            {
                int slot = hostWorldSlot;
                if (!RunSaveService.UpdateWorldModifiers(slot, hostModifiers)) { Notify(LocalizationService.Ui("ui_world_save_failed"), 6f); return; }
                hostPassword = string.Empty; hostSetupVisible = false;
                Plugin.Settings.ActiveSaveSlot.Value = slot;
                CloseWindow();
                ContinueSlot(slot, publicListing, roomName, password);
            }
            else
            {
                // A new world needs confirmed generation settings; if the section was not
                // editable, generation stays null and nothing happens.
                if (generation == null) return;
                CreateConfiguredLobby(roomName, password, publicListing, generation, confirmedSeed, hostModifiers.Clone());
            }
        }

        /// <summary>
        /// Writes each toggle's result straight back into the passed settings object, so the
        /// caller's draft is edited in place.
        /// </summary>
        private static void DrawModifierToggles(WorldModifierSettings settings)
        {
            settings.InfiniteCoins = DrawModifierToggle(settings.InfiniteCoins, LocalizationService.Ui("mod_infinite_coins"), LocalizationService.Ui("mod_infinite_coins_desc"));
            settings.FriendlyVillagers = DrawModifierToggle(settings.FriendlyVillagers, LocalizationService.Ui("mod_friendly_villagers"), LocalizationService.Ui("mod_friendly_villagers_desc"));
            settings.ResourceBounty = DrawModifierToggle(settings.ResourceBounty, LocalizationService.Ui("mod_resource_bounty"), LocalizationService.Ui("mod_resource_bounty_desc"));
            settings.IndestructibleBuilds = DrawModifierToggle(settings.IndestructibleBuilds, LocalizationService.Ui("mod_protected_builds"), LocalizationService.Ui("mod_protected_builds_desc"));
            settings.NoHunger = DrawModifierToggle(settings.NoHunger, LocalizationService.Ui("mod_no_hunger"), LocalizationService.Ui("mod_no_hunger_desc"));
            settings.EpicWorld = DrawModifierToggle(settings.EpicWorld, LocalizationService.Ui("mod_epic_world"), LocalizationService.Ui("mod_epic_world_desc"));
        }

        /// <summary>
        /// The button label shows the current state, e.g. "Title: ON", with the description below;
        /// the returned value is the toggled state.
        /// </summary>
        private static bool DrawModifierToggle(bool value, string title, string description)
        {
            bool next = GUILayout.Toggle(value, (value ? "  " + title + ": " + LocalizationService.Ui("ui_on") : "  " + title + ": " + LocalizationService.Ui("ui_off")), ReforgedGuiTheme.CardButton, GUILayout.Height(38f));
            GUILayout.Label(description, ReforgedGuiTheme.Muted, GUILayout.Height(34f));
            return next;
        }

        /// <summary>
        /// Loads a modifier draft for the slot and shows its generation settings and seed in the
        /// shared generation widgets; host setup is hidden so the editor takes over the body.
        /// </summary>
        private void OpenModifierEditor(int slot)
        {
            modifierEditorSlot = slot;
            modifierDraft = RunSaveService.GetWorldModifiers(slot);
            generationUi.Begin(RunSaveService.GetWorldGeneration(slot), RunSaveService.GetSummary(slot).Seed.ToString(CultureInfo.InvariantCulture));
            modifierEditorVisible = true;
            hostSetupVisible = false;
            pageScroll = Vector2.zero;
        }

        /// <summary>
        /// Saved-world settings editor. Generation is always drawn read-only with map size 0.
        /// Modifiers are editable only outside a game and either without Steam or as the current
        /// lobby host. Saving requires an existing slot; on success the editor closes, on failure
        /// it stays open with a message, and the summary cache is dropped either way.
        /// </summary>
        private void DrawModifierEditor()
        {
            RunSaveSummary summary = RunSaveService.GetSummary(modifierEditorSlot);
            GUILayout.BeginVertical(ReforgedGuiTheme.Card);
            GUILayout.Label(summary.Exists ? summary.WorldName : LocalizationService.Ui("ui_saved_world"), ReforgedGuiTheme.Heading, GUILayout.Height(30f));
            GUILayout.Label(LocalizationService.Ui("ui_saved_modifiers_hint"), ReforgedGuiTheme.Muted, GUILayout.Height(42f));
            generationUi.Draw(
                false,
                BiggerMapCompatibility.IsLoaded,
                0);
            bool localControl = GameManager.instance == null && (SteamManager.Instance == null || IsCurrentLobbyHost());
            GUI.enabled = localControl;
            DrawModifierToggles(modifierDraft);
            GUI.enabled = true;
            if (!localControl) GUILayout.Label(LocalizationService.Ui("ui_only_host_saved"), ReforgedGuiTheme.Muted, GUILayout.Height(24f));
            GUILayout.Space(10f);
            GUI.enabled = summary.Exists && localControl;
            if (GUILayout.Button(LocalizationService.Ui("ui_save_world_settings"), ReforgedGuiTheme.PrimaryButton, GUILayout.Height(46f)))
            {
                bool saved = RunSaveService.UpdateWorldModifiers(modifierEditorSlot, modifierDraft);
                InvalidateWorldSummaries();
                if (saved) { modifierEditorVisible = false; pageScroll = Vector2.zero; Notify(LocalizationService.Ui("ui_world_saved"), 5f); }
                else Notify(LocalizationService.Ui("ui_world_save_failed"), 6f);
            }
            GUI.enabled = true;
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Password prompt for pendingPasswordLobby. The lobby is copied to a local before the
        /// prompt state is cleared and the join starts; a wrong password keeps the prompt open with
        /// a message, and Cancel clears the typed text.
        /// </summary>
        private void DrawJoinPasswordPrompt()
        {
            string name = pendingPasswordLobby.GetData("MRName");
            GUILayout.BeginVertical(ReforgedGuiTheme.Card);
            GUILayout.Label(LocalizationService.Ui("ui_password_required"), ReforgedGuiTheme.Heading, GUILayout.Height(30f));
            GUILayout.Label(string.IsNullOrWhiteSpace(name) ? LocalizationService.Ui("ui_room_locked") : name, ReforgedGuiTheme.Muted, GUILayout.Height(28f));
            joinPassword = LobbyHostingSettings.SanitizePassword(GUILayout.PasswordField(joinPassword ?? string.Empty, '•', 32, ReforgedGuiTheme.Input, GUILayout.Height(40f)));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(LocalizationService.T("join"), ReforgedGuiTheme.PrimaryButton, GUILayout.Height(42f)))
            {
                if (LobbyHostingSettings.ValidatePassword(pendingPasswordLobby, joinPassword))
                {
                    Lobby target = pendingPasswordLobby; passwordPromptVisible = false; joinPassword = string.Empty; JoinLobbyNow(target);
                }
                else Notify(LocalizationService.Ui("ui_incorrect_password"), 5f);
            }
            if (GUILayout.Button(LocalizationService.Ui("ui_cancel"), ReforgedGuiTheme.Button, GUILayout.Width(140f), GUILayout.Height(42f))) { passwordPromptVisible = false; joinPassword = string.Empty; }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Worlds tab. The list height reserves more room when a world is selected, e.g. a 690-high
        /// window gives 280 with a selection and 375 without, clamped to 110..445. Row and action
        /// buttons are disabled during a running game; saving the current world needs a running
        /// game as server owner.
        /// </summary>
        private void DrawSaves()
        {
            GUILayout.Label(LocalizationService.Ui("ui_your_worlds"), ReforgedGuiTheme.Heading);
            GUILayout.Label(LocalizationService.Ui("ui_autosave_hint", Mathf.Max(30, Plugin.Settings.AutosaveSeconds.Value)), ReforgedGuiTheme.Muted);
            GUILayout.Space(10f);
            float viewHeight = Mathf.Clamp(window.height - (selectedWorldSlot > 0 ? 410f : 315f), 110f, 445f);
            saveScroll = GUILayout.BeginScrollView(saveScroll, ReforgedGuiTheme.Card, GUILayout.Height(viewHeight));
            List<RunSaveSummary> summaries = WorldSummaries();
            // Drops a selection whose slot no longer appears in the summaries, e.g. after it was
            // archived.
            if (selectedWorldSlot > 0 && !summaries.Any(value => value.Slot == selectedWorldSlot)) selectedWorldSlot = -1;
            if (summaries.Count == 0) { GUILayout.Space(90f); GUILayout.Label(LocalizationService.Ui("ui_no_saved_worlds"), ReforgedGuiTheme.Centered); GUILayout.Label(LocalizationService.Ui("ui_create_world_hint"), ReforgedGuiTheme.Centered); }
            foreach (RunSaveSummary summary in summaries)
            {
                // Play time is rounded to whole minutes and split into hours and minutes, e.g.
                // 3725 seconds gives 62 minutes, shown as 1 and 2.
                int minutes = Mathf.Max(0, Mathf.RoundToInt(summary.TotalTime / 60f));
                string row = LocalizationService.Ui("ui_world_row", summary.WorldName, summary.Day, DifficultyName(summary.Difficulty), ModeName(summary.GameMode), minutes / 60, minutes % 60, summary.Seed);
                GUI.enabled = GameManager.instance == null;
                if (GUILayout.Button(row, ReforgedGuiTheme.WorldButton, GUILayout.Height(56f))) { selectedWorldSlot = summary.Slot; deleteConfirmSlot = -1; }
                GUI.enabled = true;
            }
            GUILayout.EndScrollView();
            // FirstOrDefault yields a default summary when nothing is selected, and its Exists
            // flag hides the detail block.
            RunSaveSummary selected = summaries.FirstOrDefault(value => value.Slot == selectedWorldSlot);
            if (selected.Exists)
            {
                GUILayout.Label(LocalizationService.Ui("ui_selected", selected.WorldName, selected.Day, selected.Seed), ReforgedGuiTheme.Heading, GUILayout.Height(28f));
                GUILayout.Label(LocalizationService.Ui("ui_rules", WorldModifierSettings.FromMask(selected.ModifierMask).Summary()), ReforgedGuiTheme.Muted, GUILayout.Height(28f));
                GUILayout.BeginHorizontal();
                GUI.enabled = GameManager.instance == null;
                // Entering sets the active slot and starts the solo path; hosting sets the active
                // slot and opens host setup for that slot.
                if (GUILayout.Button(LocalizationService.Ui("ui_enter_world"), ReforgedGuiTheme.PrimaryButton, GUILayout.Height(42f))) { int slot = selected.Slot; Plugin.Settings.ActiveSaveSlot.Value = slot; EnterSlot(slot); }
                if (GUILayout.Button(LocalizationService.Ui("ui_host_world"), ReforgedGuiTheme.Button, GUILayout.Height(42f))) { int slot = selected.Slot; Plugin.Settings.ActiveSaveSlot.Value = slot; OpenHostSetup(slot); }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(LocalizationService.Ui("ui_world_settings"), ReforgedGuiTheme.Button, GUILayout.Height(42f))) OpenModifierEditor(selected.Slot);
                // The label switches to the confirm wording only while this slot is armed and the
                // five-second window is open.
                if (GUILayout.Button(deleteConfirmSlot == selected.Slot && Time.unscaledTime < deleteConfirmUntil ? LocalizationService.Ui("ui_confirm_delete") : LocalizationService.Ui("ui_delete_world"), ReforgedGuiTheme.Button, GUILayout.Width(170f), GUILayout.Height(42f))) HandleWorldDelete(selected.Slot);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            GUI.enabled = GameManager.instance == null;
            if (GUILayout.Button(LocalizationService.Ui("ui_create_new_world"), ReforgedGuiTheme.PrimaryButton, GUILayout.Height(42f))) OpenHostSetup(-1);
            GUI.enabled = GameManager.instance != null && LocalClient.serverOwner;
            if (GUILayout.Button(LocalizationService.Ui("ui_save_current_world"), ReforgedGuiTheme.Button, GUILayout.Height(42f))) SaveActiveSlot();
            GUI.enabled = true; GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Maps 0, 1 and 2 to easy, normal and gamer; other values show the impossible label when
        /// BalanceCurves reports them as such, otherwise the raw number.
        /// </summary>
        private static string DifficultyName(int value)
        {
            return value switch { 0 => LocalizationService.T("difficulty_easy"), 1 => LocalizationService.T("difficulty_normal"), 2 => LocalizationService.T("difficulty_gamer"),
                _ when BalanceCurves.IsImpossible((GameSettings.Difficulty)value) => LocalizationService.Ui("difficulty_impossible"),
                _ => value.ToString(CultureInfo.InvariantCulture) };
        }
        /// <summary>
        /// Maps 0, 1 and 2 to survival, versus and creative; other values show the raw number.
        /// </summary>
        private static string ModeName(int value)
        {
            return value switch { 0 => LocalizationService.T("mode_survival"), 1 => LocalizationService.T("mode_versus"), 2 => LocalizationService.T("mode_creative"), _ => value.ToString(CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// Two-step delete: the first click arms the slot for five seconds, a second click within
        /// that window archives it. After the attempt the arm is cleared either way, and the
        /// selection is kept if archiving failed.
        /// </summary>
        private void HandleWorldDelete(int slot)
        {
            selectedWorldSlot = slot;
            if (deleteConfirmSlot == slot && Time.unscaledTime < deleteConfirmUntil)
            {
                bool archived = RunSaveService.ArchiveSlot(slot);
                InvalidateWorldSummaries();
                if (archived) { Notify(LocalizationService.Ui("ui_world_deleted"), 6f); selectedWorldSlot = -1; }
                else Notify(LocalizationService.Ui("ui_world_delete_failed"), 6f);
                deleteConfirmSlot = -1;
            }
            else { deleteConfirmSlot = slot; deleteConfirmUntil = Time.unscaledTime + 5f; }
        }

        /// <summary>
        /// Async search for the current tab; the Worlds tab is ignored. Each call takes a new
        /// request number and clears the list at once; after every await it checks that it is still
        /// the newest request and the same tab before writing results, so a late search cannot
        /// overwrite a newer one. Only the newest request clears refreshing in finally.
        /// </summary>
        private async void RefreshLobbies()
        {
            int requestedTab = tab;
            if (requestedTab > 1 || (refreshing && lobbyTab == requestedTab)) return;
            int request = ++lobbyRequest;
            refreshing = true; lobbyTab = requestedTab; lobbies = Array.Empty<Lobby>();
            try
            {
                Lobby[] found;
                if (requestedTab == 1)
                {
                    List<Lobby> friendLobbies = new List<Lobby>();
                    foreach (Friend friend in SteamFriends.GetFriends())
                    {
                        // Stops the friend scan once a newer search has started; the finally
                        // leaves refreshing to that newer request.
                        if (request != lobbyRequest) return;
                        if (!friend.IsPlayingThisGame) continue;
                        await friend.RequestInfoAsync();
                        Lobby? info = friend.GameInfo?.Lobby;
                        if (!info.HasValue) continue;
                        Lobby friendLobby = info.Value;
                        // Refreshes lobby data before reading metadata; only lobbies whose
                        // protocol metadata equals "50" are kept.
                        friendLobby.Refresh();
                        if (friendLobby.GetData("MRProtocol") == "50") friendLobbies.Add(friendLobby);
                    }
                    // Several friends in one lobby would add it more than once, so lobbies are
                    // grouped by id and the first of each kept.
                    found = friendLobbies.GroupBy(lobby => lobby.Id.Value).Select(group => group.First()).ToArray();
                }
                else
                {
                    // Steam-side filter on protocol metadata with at least one free slot, up to 50
                    // results, worldwide distance.
                    var query = SteamMatchmaking.LobbyList.WithKeyValue("MRProtocol", "50").WithSlotsAvailable(1).WithMaxResults(50).FilterDistanceWorldwide();
                    found = await query.RequestAsync();
                    // An empty indexed result triggers one unfiltered search; the local filter
                    // below then applies the protocol check and hides lobbies whose listed flag is
                    // "0".
                    if ((found == null || found.Length == 0) && request == lobbyRequest)
                    {
                        Plugin.Log.LogInfo("Indexed public lobby search returned no rows; retrying without metadata index.");
                        query = SteamMatchmaking.LobbyList.WithSlotsAvailable(1).WithMaxResults(50).FilterDistanceWorldwide();
                        found = await query.RequestAsync();
                    }
                    found = Array.FindAll(found ?? Array.Empty<Lobby>(), lobby => lobby.GetData("MRProtocol") == "50" && lobby.GetData("MRListed") != "0");
                    Plugin.Log.LogInfo($"Public lobby search returned {found.Length} listed Reforged lobby/lobbies (local rules are not used as a visibility filter).");
                }
                if (request != lobbyRequest || tab != requestedTab) return;
                // Sorted by member count, most players first, so QuickJoin picks the fullest room.
                Array.Sort(found, (a, b) => b.MemberCount.CompareTo(a.MemberCount));
                lobbies = found;
            }
            catch (Exception exception)
            {
                // Errors from a superseded search are dropped silently; only the current one
                // reports and empties the list.
                if (request != lobbyRequest || tab != requestedTab) return;
                Notify(LocalizationService.T("lobby_refresh_failed") + exception.Message, 4f);
                lobbies = Array.Empty<Lobby>();
            }
            finally { if (request == lobbyRequest) refreshing = false; }
        }

        /// <summary>
        /// Joins the first, fullest listed lobby, or starts a search when none is listed.
        /// </summary>
        private void QuickJoin()
        {
            if (lobbies != null && lobbies.Length != 0) RequestJoinLobby(lobbies[0]);
            else RefreshLobbies();
        }

        /// <summary>
        /// Password-protected lobbies open the prompt and wait there; others are joined at once.
        /// </summary>
        private void RequestJoinLobby(Lobby lobby)
        {
            if (LobbyHostingSettings.RequiresPassword(lobby)) { pendingPasswordLobby = lobby; joinPassword = string.Empty; passwordPromptVisible = true; }
            else JoinLobbyNow(lobby);
        }

        /// <summary>
        /// Joins only when SteamNetworkSafety reports ready, then closes the window.
        /// </summary>
        private void JoinLobbyNow(Lobby lobby)
        {
            SteamManager manager = SteamManager.Instance;
            if (!SteamNetworkSafety.IsReady()) { Notify(LocalizationService.T("lobby_refresh_failed"), 4f); return; }
            manager.JoinLobby(lobby);
            CloseWindow();
        }

        /// <summary>
        /// Ignored while a creation is in flight; the settings are cloned and the current
        /// hostCreationRevision captured so later draft edits or cancellation can be detected.
        /// </summary>
        private void CreateConfiguredLobby(string roomName, string password, bool publicListing, WorldGenerationSettings generation, string seed, WorldModifierSettings modifiers)
        {
            if (creatingLobby) return;
            StartCoroutine(CreateConfiguredLobbyRoutine(roomName, password, publicListing, generation.Clone(), seed, modifiers.Clone(), hostCreationRevision));
        }

        /// <summary>
        /// Creates a lobby for a new world. Steam gets 25 real seconds; timeout, fault, a false
        /// result or a zero lobby id fail with a message. If the draft was cancelled, a game
        /// started, a saved load was queued or host status was lost meanwhile, it stops and leaves
        /// the lobby it hosts. Otherwise it applies modifiers, room metadata, lobby visuals,
        /// generation and seed in that order.
        /// </summary>
        private IEnumerator CreateConfiguredLobbyRoutine(string roomName, string password, bool publicListing, WorldGenerationSettings generation, string seed, WorldModifierSettings modifiers, int revision)
        {
            if (!SteamNetworkSafety.IsReady(out string preflight)) { Notify(preflight, 8f); yield break; }
            creatingLobby = true;
            Task<bool> create;
            try { create = SteamManager.Instance.CreateLobby(); }
            catch (Exception exception) { FailConfiguredHosting("Lobby creation could not start.", exception); yield break; }
            float deadline = Time.realtimeSinceStartup + 25f;
            while (create != null && !create.IsCompleted && Time.realtimeSinceStartup < deadline) yield return null;
            if (create == null || !create.IsCompleted) { FailConfiguredHosting("Steam did not answer within 25 seconds. Check that Steam is online, then retry.", null); yield break; }
            if (create.IsCanceled || create.IsFaulted) { FailConfiguredHosting("Steam rejected lobby creation.", create.Exception?.GetBaseException()); yield break; }
            if (!create.Result || SteamManager.Instance == null || SteamManager.Instance.currentLobby.Id.Value == 0) { FailConfiguredHosting(LocalizationService.T("lobby_create_failed")); yield break; }
            Lobby lobby = SteamManager.Instance.currentLobby;
            if (revision != hostCreationRevision || GameManager.instance != null || RunSaveService.Pending != null || !IsCurrentLobbyHost())
            {
                creatingLobby = false;
                if (IsCurrentLobbyHost()) SteamManager.Instance.leaveLobby();
                yield break;
            }
            if (LobbyVisuals.Instance == null || LobbySettings.Instance?.seed == null) { FailConfiguredHosting(LocalizationService.T("saved_scene_not_ready")); yield break; }
            // Snapshots the pending generation and modifiers so an exception while applying
            // restores them.
            WorldGenerationSettings previousGeneration = WorldGenerationRuntime.Pending.Clone();
            WorldModifierSettings previousModifiers = WorldModifierState.Pending.Clone();
            try
            {
                WorldModifierState.SetPending(modifiers);
                LobbyHostingSettings.Apply(lobby, roomName, password, publicListing);
                if (LobbyVisuals.Instance != null) LobbyVisuals.Instance.OpenLobby(lobby);
                WorldGenerationRuntime.SetPending(generation);
                WorldGenerationRuntime.Publish(lobby);
                if (LobbySettings.Instance?.seed != null) LobbySettings.Instance.seed.text = seed;
            }
            catch (Exception exception)
            {
                WorldGenerationRuntime.SetPending(previousGeneration);
                WorldModifierState.SetPending(previousModifiers);
                FailConfiguredHosting("Lobby was created, but its settings could not be applied.", exception);
                yield break;
            }
            // Success path: clears the creation flag and the typed password, hides host setup and
            // closes the window.
            creatingLobby = false; hostPassword = string.Empty; hostSetupVisible = false;
            Notify(publicListing ? LocalizationService.Ui("ui_public_room_created") : LocalizationService.Ui("ui_friend_room_created"), 4f);
            CloseWindow();
        }

        /// <summary>
        /// Clears the creation flag so hosting can be retried, shows the message for eight seconds
        /// and logs any exception as a warning.
        /// </summary>
        private void FailConfiguredHosting(string message, Exception exception = null)
        {
            creatingLobby = false;
            Notify(message, 8f);
            if (exception != null) Plugin.Log.LogWarning("Lobby creation failed: " + exception);
        }

        /// <summary>
        /// Manual save (F5 or button) of the active slot clamped into 1..MaxWorldSlots; does
        /// nothing when run saves are disabled. The summary cache is dropped so the new entry
        /// shows.
        /// </summary>
        private void SaveActiveSlot()
        {
            if (!Plugin.Settings.EnableRunSaves.Value) return;
            RunSaveService.SaveSlot(Mathf.Clamp(Plugin.Settings.ActiveSaveSlot.Value, 1, RunSaveService.MaxWorldSlots), false, false);
            InvalidateWorldSummaries();
        }

        /// <summary>
        /// Hosts a saved slot with sanitised room settings; a null room name falls back to the
        /// default.
        /// </summary>
        private void ContinueSlot(int slot, bool publicListing = true, string roomName = null, string password = "")
        {
            if (!Plugin.Settings.EnableRunSaves.Value) return;
            StartCoroutine(ContinueRoutine(slot, publicListing, LobbyHostingSettings.SanitizeRoomName(roomName ?? LobbyHostingSettings.DefaultRoomName()), LobbyHostingSettings.SanitizePassword(password), false));
        }
        /// <summary>
        /// Solo entry: unlisted lobby named "Solo World" with no password, started immediately.
        /// </summary>
        private void EnterSlot(int slot)
        {
            if (!Plugin.Settings.EnableRunSaves.Value) return;
            StartCoroutine(ContinueRoutine(slot, false, "Solo World", string.Empty, true));
        }

        /// <summary>
        /// Queues the slot's save, creates a lobby, writes its metadata, waits 0.75 real seconds,
        /// applies the save's seed and settings to the lobby screen and opens it. Every failure
        /// after queuing calls CancelPendingLoad so the queued save cannot leak into a later world,
        /// and failures after lobby creation also leave the lobby.
        /// </summary>
        private IEnumerator ContinueRoutine(int slot, bool publicListing, string roomName, string password, bool startImmediately)
        {
            if (GameManager.instance != null) { Notify(LocalizationService.T("leave_run_before_load"), 7f); yield break; }
            // QueueSlot's false result ends the routine without a message here.
            if (!RunSaveService.QueueSlot(slot)) yield break;
            if (SteamManager.Instance == null) { Notify(LocalizationService.T("steam_not_ready"), 4f); RunSaveService.CancelPendingLoad(); yield break; }
            Task<bool> task;
            try { task = SteamManager.Instance.CreateLobby(); }
            catch (Exception exception) { Plugin.Log.LogWarning("Saved-run lobby creation failed before starting: " + exception); Notify(LocalizationService.T("saved_lobby_failed"), 4f); RunSaveService.CancelPendingLoad(); yield break; }
            if (task == null) { Notify(LocalizationService.T("saved_lobby_failed"), 4f); RunSaveService.CancelPendingLoad(); yield break; }
            while (!task.IsCompleted) yield return null;
            if (task.IsCanceled || task.IsFaulted || !task.Result)
            { Notify(LocalizationService.T("saved_lobby_failed"), 4f); RunSaveService.CancelPendingLoad(); yield break; }
            if (SteamManager.Instance == null || SteamLobby.Instance == null) { Notify(LocalizationService.T("saved_scene_not_ready"), 4f); RunSaveService.CancelPendingLoad(); SteamManager.Instance?.leaveLobby(); yield break; }
            try { LobbyHostingSettings.Apply(SteamManager.Instance.currentLobby, roomName, password, publicListing); }
            catch (Exception exception) { Plugin.Log.LogWarning("Saved-run lobby metadata failed: " + exception); Notify(LocalizationService.T("saved_prepare_failed"), 4f); RunSaveService.CancelPendingLoad(); SteamManager.Instance?.leaveLobby(); yield break; }
            yield return new WaitForSecondsRealtime(0.75f);
            if (SteamManager.Instance != null && SteamLobby.Instance != null && LobbyVisuals.Instance != null)
            {
                ApplyPendingLobbyControls();
                LobbyVisuals.Instance.OpenLobby(SteamManager.Instance.currentLobby);
                // Immediate start closes the window and waits one frame before StartGame; hosting
                // instead leaves the lobby open and announces its access mode.
                if (startImmediately) { CloseWindow(); yield return null; if (SteamLobby.Instance != null) SteamLobby.Instance.StartGame(); }
                else Notify(LocalizationService.Ui("ui_saved_world_ready", LocalizationService.Ui(publicListing ? "ui_access_public" : "ui_access_friends")), 8f);
            }
            else { Notify(LocalizationService.T("saved_lobby_closed"), 4f); RunSaveService.CancelPendingLoad(); }
        }

        /// <summary>
        /// Copies the queued save's seed, difficulty, game mode and friendly fire into the
        /// lobby-screen widgets via reflection on UiSettings.UpdateSetting; nothing happens without
        /// a queued save or settings object, and the widget updates are skipped when the method is
        /// not found.
        /// </summary>
        private static void ApplyPendingLobbyControls()
        {
            RunSaveData data = RunSaveService.Pending;
            LobbySettings settings = LobbySettings.Instance;
            if (data == null || settings == null) return;
            if (settings.seed != null) settings.seed.text = data.Seed.ToString(CultureInfo.InvariantCulture);
            MethodInfo setter = AccessTools.Method(typeof(UiSettings), "UpdateSetting");
            setter?.Invoke(settings.difficultySetting, new object[] { data.Difficulty });
            setter?.Invoke(settings.gamemodeSetting, new object[] { data.GameMode });
            setter?.Invoke(settings.friendlyFireSetting, new object[] { data.FriendlyFire });
        }
    }
}
