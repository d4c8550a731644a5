/*
 * Runs an IMGUI overlay that lists replayable challenges and Steam achievements, and tracks the
 * totem and wood goals in the background. Open creates a persistent instance on demand. SetVisible
 * takes and releases the overlay input blocker and the UiInputLock owner together. Update toggles
 * the overlay, resets totem counters when the game changes and polls the inventory about once per
 * second. OnGUI draws the header and two tabs, then a scroll list of DrawRow cards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    internal sealed class ReplayableAchievementOverlay : MonoBehaviour
    {
        private const string InputOwner = "achievements";
        /// <summary>
        /// Fixed id under which this overlay registers with UiOverlayInputBlocker; SetVisible and
        /// ForceClose use the same value.
        /// </summary>
        private const int BlockerId = 925120;

        internal static ReplayableAchievementOverlay Instance { get; private set; }

        private bool visible;
        private int tab;
        private Vector2 scroll;
        /// <summary>
        /// -1 means normal totems in the current game have not been counted yet; RecordNormalTotem
        /// counts them on the first completion.
        /// </summary>
        private int expectedTotems = -1;
        private int completedTotems;
        internal int ExpectedTotems => expectedTotems;
        internal int CompletedTotems => completedTotems;
        /// <summary>
        /// Unscaled time before which Update skips the wood scan, so scans keep their pace even
        /// when the time scale is zero.
        /// </summary>
        private float nextInventoryCheck;
        private GUIStyle statusStyle;
        private GUIStyle statusUnlockedStyle;
        private GameManager trackedGame;

        private void Awake()
        {
            // Only the first instance becomes Instance, but every instance subscribes to
            // ForceClose; OnDestroy clears Instance only when it is this one.
            if (Instance == null) Instance = this;
            UiInputLock.ForceClose += ForceClose;
        }
        private void OnDestroy()
        {
            UiInputLock.ForceClose -= ForceClose;
            if (visible) SetVisible(false);
            if (Instance == this) Instance = null;
        }

        internal static void Open()
        {
            if (Instance == null)
            {
                var container = new GameObject("Muck Replayable Achievements");
                UnityEngine.Object.DontDestroyOnLoad(container);
                Instance = container.AddComponent<ReplayableAchievementOverlay>();
            }
            Instance.SetVisible(true);
        }

        internal static void Close()
        {
            if (Instance != null) Instance.SetVisible(false);
        }

        private void ForceClose()
        {
            // Unlike SetVisible(false), this does not call UiInputLock.Release; it only hides the
            // overlay and lifts the input blocker.
            if (!visible) return;
            visible = false;
            UiOverlayInputBlocker.SetBlocked(BlockerId, false);
        }

        private void SetVisible(bool value)
        {
            // Returning on an unchanged value keeps Acquire and Release calls balanced and avoids
            // repeated catalog refreshes.
            if (visible == value) return;
            visible = value;
            UiOverlayInputBlocker.SetBlocked(BlockerId, value);
            if (value)
            {
                scroll = Vector2.zero;
                SteamAchievementCatalog.Refresh();
                UiInputLock.Acquire(InputOwner);
            }
            else UiInputLock.Release(InputOwner);
        }

        private void Update()
        {
            // Escape only closes. F7 toggles, but not while chat is being typed or an IMGUI
            // control holds keyboard focus.
            if (visible && Input.GetKeyDown(KeyCode.Escape)) SetVisible(false);
            else if (Input.GetKeyDown(KeyCode.F7) && !UiInputLock.ChatTyping && GUIUtility.keyboardControl == 0)
                SetVisible(!visible);

            // Runs every frame even while hidden, so a new or ended game (including null) starts
            // totem counting from scratch.
            if (trackedGame != GameManager.instance)
            {
                trackedGame = GameManager.instance;
                expectedTotems = -1;
                completedTotems = 0;
            }
            // The next scan time is set one unscaled second ahead before scanning, and no scan
            // runs outside a game.
            if (GameManager.instance == null || Time.unscaledTime < nextInventoryCheck) return;
            nextInventoryCheck = Time.unscaledTime + 1f;
            CheckWoodInventory();
        }
        internal void RecordNormalTotem()
        {
            // Example: with three normal shrines in the scene at the first completion,
            // expectedTotems becomes 3 and the third call unlocks "towers"; later calls unlock
            // again. If none are found, it stays 0 and nothing unlocks.
            if (expectedTotems < 0)
                expectedTotems = UnityEngine.Object.FindObjectsOfType<ShrineInteractable>()
                    .Count(value => value != null
                        && value.GetComponent<EpicTotemController>() == null);
            completedTotems++;
            if (expectedTotems > 0 && completedTotems >= expectedTotems)
                ReplayableAchievementService.Unlock("towers");
        }
        /// <summary>
        /// Counts distinct item names containing "wood", ignoring case, so "Oak Wood", "oak wood"
        /// and "Birch Wood" count as 2. Empty cells give an empty name that never matches. The
        /// count is stored on every scan, and five or more unlock "woodcutter".
        /// </summary>
        private static void CheckWoodInventory()
        {
            var cells = InventoryUI.Instance?.cells;
            if (cells == null) return;
            var distinctWoodTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cell in cells)
            {
                string itemName = cell?.currentItem?.name ?? string.Empty;
                if (itemName.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0)
                    distinctWoodTypes.Add(itemName);
            }
            ReplayableAchievementService.LastWoodCount = distinctWoodTypes.Count;
            if (distinctWoodTypes.Count >= 5) ReplayableAchievementService.Unlock("woodcutter");
        }

        private void OnGUI()
        {
            if (!visible) return;
            ReforgedGuiTheme.Ensure();
            // The styles are built once, after Ensure, as copies of ReforgedGuiTheme.Muted; the
            // unlocked variant differs only in its accent text colour.
            if (statusStyle == null)
            {
                statusStyle = new GUIStyle(ReforgedGuiTheme.Muted)
                {
                    alignment = TextAnchor.MiddleRight,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
                statusUnlockedStyle = new GUIStyle(statusStyle)
                {
                    normal = { textColor = ReforgedGuiTheme.Accent }
                };
            }
            // Fonts are applied every frame, not only when the styles are created.
            LocalizationService.ApplyGuiFont(statusStyle, statusUnlockedStyle);
            GUI.depth = -50;
            ReforgedGuiTheme.DrawDim();
            // The window is capped at 960 by 700 and keeps 18-pixel sides and 24-pixel top and
            // bottom margins. On a 1280x720 screen it is 960 wide at x 160 and 672 high.
            float width = Mathf.Min(960f, Screen.width - 36f);
            var window = new Rect((Screen.width - width) * 0.5f, 24f,
                width, Mathf.Min(700f, Screen.height - 48f));
            GUI.Box(window, GUIContent.none, ReforgedGuiTheme.Window);
            GUI.Label(new Rect(window.x + 20f, window.y + 12f, window.width - 90f, 32f),
                LocalizationService.Ui("ui_achievements"), ReforgedGuiTheme.Title);
            if (GUI.Button(new Rect(window.xMax - 58f, window.y + 12f, 38f, 30f),
                    "×", ReforgedGuiTheme.CloseButton))
            {
                SetVisible(false);
                return;
            }

            float y = window.y + 52f;
            // Each tab gets half of the width left after the margins and the 116 pixels for the
            // back button and gaps, capped at 260. For a 960-wide window, (960-156)/2 = 402, which
            // is capped to 260.
            float halfWidth = Mathf.Min(260f, (window.width - 40f - 116f) * 0.5f);
            if (GUI.Button(new Rect(window.x + 20f, y, 108f, 38f),
                LocalizationService.Ui("ui_back"), ReforgedGuiTheme.Button))
            {
                SetVisible(false);
                return;
            }
            string replayTab = LocalizationService.Ui("ui_achievements_tab_replayable",
                ReplayableAchievementService.UnlockedCount,
                ReplayableAchievementService.Definitions.Length);
            var steamEntries = SteamAchievementCatalog.Entries;
            // The Steam caption drops its unlocked/total counts when the catalog is unavailable.
            string steamTab = SteamAchievementCatalog.Available
                ? LocalizationService.Ui("ui_achievements_tab_steam",
                    steamEntries.Count(value => value.Unlocked), steamEntries.Count)
                : LocalizationService.Ui("ui_achievements_tab_steam_plain");
            if (GUI.Button(new Rect(window.x + 136f, y, halfWidth, 38f),
                    replayTab, tab == 0 ? ReforgedGuiTheme.ActiveTab : ReforgedGuiTheme.Tab))
            {
                tab = 0;
                scroll = Vector2.zero;
            }
            if (GUI.Button(new Rect(window.x + 144f + halfWidth, y, halfWidth, 38f),
                    steamTab, tab == 1 ? ReforgedGuiTheme.ActiveTab : ReforgedGuiTheme.Tab))
            {
                tab = 1;
                scroll = Vector2.zero;
                SteamAchievementCatalog.Refresh();
            }
            GUI.Label(new Rect(window.x + 22f, window.y + 98f, window.width - 44f, 24f),
                tab == 0
                    ? LocalizationService.Ui("ui_replayable_challenges")
                    : LocalizationService.Ui("ui_steam_achievements_hint"),
                ReforgedGuiTheme.Muted);

            // The list starts below the hint line and ends 18 pixels above the window bottom.
            var view = new Rect(window.x + 20f, window.y + 130f, window.width - 40f, window.height - 148f);
            if (tab == 0) DrawReplayable(view);
            else DrawSteam(view);
        }

        private void DrawReplayable(Rect view)
        {
            var definitions = ReplayableAchievementService.Definitions;
            // Each definition gets an 82-pixel slot (72-pixel card plus gap), plus 10 pixels at
            // the end; every definition is drawn.
            scroll = GUI.BeginScrollView(view, scroll,
                new Rect(0f, 0f, view.width - 22f, definitions.Length * 82f + 10f));
            for (int i = 0; i < definitions.Length; i++)
            {
                var definition = definitions[i];
                bool unlocked = ReplayableAchievementService.IsUnlocked(definition.Id);
                string status;
                float progress = -1f;
                // The unlock date is shown if recorded, else plain unlocked. Locked entries show
                // progress text and a bar only when TryGetProgress succeeds with a positive
                // target; for example, 3 of 5 gives 0.6. Otherwise the entry shows locked, and a
                // progress of -1 means no bar.
                if (unlocked)
                {
                    var time = ReplayableAchievementService.UnlockTime(definition.Id);
                    status = time.HasValue
                        ? LocalizationService.Ui("ui_achievement_unlocked_on",
                            time.Value.ToString("d", CultureInfo.CurrentCulture))
                        : LocalizationService.Ui("ui_achievement_status_unlocked");
                }
                else if (ReplayableAchievementService.TryGetProgress(definition.Id,
                        out int current, out int target) && target > 0)
                {
                    status = LocalizationService.Ui("ui_achievement_progress", current, target);
                    progress = Mathf.Clamp01(current / (float)target);
                }
                else
                {
                    status = LocalizationService.Ui("ui_achievement_status_locked");
                }
                DrawRow(
                    i, view.width, ReplayableAchievementService.Icon(definition), unlocked,
                    ReplayableAchievementService.LocalizedName(definition),
                    ReplayableAchievementService.LocalizedDescription(definition),
                    status, progress);
            }
            GUI.EndScrollView();
        }

        private void DrawSteam(Rect view)
        {
            var entries = SteamAchievementCatalog.Entries;
            if (!SteamAchievementCatalog.Available || entries.Count == 0)
            {
                GUI.Label(view, LocalizationService.Ui("ui_steam_achievements_unavailable"),
                    ReforgedGuiTheme.Centered);
                return;
            }
            scroll = GUI.BeginScrollView(view, scroll,
                new Rect(0f, 0f, view.width - 22f, entries.Count * 82f + 10f));
            // Only rows near the visible range are drawn, with one spare row on each side.
            // Example: scroll.y 410 and view height 400 give first = 5-1 = 4 and last =
            // ceil(810/82)+1 = 11.
            int first = Mathf.Max(0, Mathf.FloorToInt(scroll.y / 82f) - 1);
            int last = Mathf.Min(entries.Count - 1, Mathf.CeilToInt((scroll.y + view.height) / 82f) + 1);
            for (int i = first; i <= last; i++)
            {
                var entry = entries[i];
                // Icons are requested only for rows actually drawn.
                SteamAchievementCatalog.RequestIcon(entry);
                string status = entry.Unlocked
                    ? entry.UnlockedAt.HasValue
                        ? LocalizationService.Ui("ui_achievement_unlocked_on",
                            entry.UnlockedAt.Value.ToLocalTime()
                                .ToString("d", CultureInfo.CurrentCulture))
                        : LocalizationService.Ui("ui_achievement_status_unlocked")
                    : LocalizationService.Ui("ui_achievement_status_locked");
                // A missing name falls back to the id, and Steam rows never get a progress bar.
                DrawRow(
                    i, view.width, entry.Icon, entry.Unlocked,
                    entry.Name ?? entry.Id, entry.Description ?? string.Empty, status, -1f);
            }
            GUI.EndScrollView();
        }

        private void DrawRow(
            int index,
            float viewWidth,
            Texture2D icon,
            bool unlocked,
            string name,
            string description,
            string status,
            float progress)
        {
            // Rows are placed by index in scroll-view coordinates, so rows skipped in the Steam
            // list leave their slots empty and the content height stays right.
            var row = new Rect(5f, 5f + index * 82f, viewWidth - 32f, 72f);
            GUI.Box(row, GUIContent.none, ReforgedGuiTheme.Card);
            if (icon != null)
            {
                var previous = GUI.color;
                // Locked icons are tinted dark grey, and GUI.color is restored so later controls
                // are unaffected.
                GUI.color = unlocked ? Color.white : new Color(0.30f, 0.30f, 0.30f, 1f);
                GUI.DrawTexture(new Rect(row.x + 8f, row.y + 6f, 60f, 60f), icon, ScaleMode.ScaleToFit, true);
                GUI.color = previous;
            }
            // The status column takes 30 percent of the row, at most 210 pixels, and the name and
            // description narrow by that width.
            float statusWidth = Mathf.Min(210f, row.width * 0.3f);
            var previousColor = GUI.color;
            if (!unlocked) GUI.color = new Color(1f, 1f, 1f, 0.72f);
            GUI.Label(new Rect(row.x + 80f, row.y + 9f, row.width - 94f - statusWidth, 28f),
                (unlocked ? "✓ " : string.Empty) + name, ReforgedGuiTheme.Heading);
            GUI.Label(new Rect(row.x + 82f, row.y + 39f, row.width - 98f - statusWidth, 25f),
                description, ReforgedGuiTheme.Muted);
            GUI.color = previousColor;
            var statusRect = new Rect(row.xMax - statusWidth - 12f, row.y + 12f, statusWidth, 24f);
            GUI.Label(statusRect, status, unlocked ? statusUnlockedStyle : statusStyle);
            // The bar spans the right three quarters of the status column: a dark track, then an
            // accent fill scaled by progress, which is skipped at zero.
            if (progress >= 0f)
            {
                var bar = new Rect(statusRect.x + statusWidth * 0.25f, row.y + 44f,
                    statusWidth * 0.75f, 8f);
                ReforgedGuiTheme.DrawAccent(bar, new Color(0f, 0f, 0f, 0.45f));
                if (progress > 0f)
                    ReforgedGuiTheme.DrawAccent(new Rect(bar.x, bar.y, bar.width * progress, bar.height));
            }
        }
    }
}
