/*
 * Patches the game's own main menu and pause menu at runtime. On the main menu it turns a cloned
 * or reused vanilla button into Worlds, Join, Customize and an optional mod-list entry, and sends
 * the achievements button to a replayable overlay. It then reorders, de-duplicates and repositions
 * the menu buttons by screen coordinates. On the pause menu it clones the Resume button into
 * Achievements and a host-only Multiplayer button, and stacks them in a fixed column. Static
 * fields cache the scene objects already processed, so later Apply calls take a lighter refresh
 * path; ResetSceneState clears that cache so the next Apply rebuilds. RefreshMainButton limits
 * reordering to once per unscaled second and ties the Join button's interactability to Steam
 * readiness.
 */
using System.Linq;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged;

internal static class NativeMenuIntegration
{
    /// <summary>
    /// These object names let later passes find the buttons this class created with Transform.Find,
    /// so an existing clone is reused instead of a second one being made.
    /// </summary>
    private const string HubButtonName = "Muck Replayable Servers And Worlds";
    private const string PauseHubButtonName = "Muck Replayable Multiplayer";
    private const string PauseAchievementsButtonName = "Muck Replayable Achievements";
    /// <summary>
    /// Any child with one of these names under the menu root is deactivated, not destroyed.
    /// </summary>
    private static readonly string[] LegacyMainButtons = ["Muck Replayable Public Servers", "Muck Replayable Private Servers", "Muck Replayable Worlds"];
    private static readonly string[] LegacyPauseButtons = ["Muck Replayable Open Public", "Muck Replayable Open Private"];
    /// <summary>
    /// Font size recorded the first time FitOneLine sees a label, keyed by instance ID. Later fits
    /// scale from this recorded size, so repeated shrinking does not compound.
    /// </summary>
    private static readonly Dictionary<int, float> BaseFontSizes = new Dictionary<int, float>();
    /// <summary>
    /// Pause-menu references filled by ApplyPauseMenu and read by RefreshPauseButton and
    /// LayoutPauseButtons.
    /// </summary>
    private static Button pauseHubButton;
    private static TMP_Text pauseHubLabel;
    private static Button pauseAchievementsButton;
    private static TMP_Text pauseAchievementsLabel;
    private static Button pauseResumeButton;
    private static Button pauseSettingsButton;
    private static Button pauseLeaveButton;
    /// <summary>
    /// Unscaled time before which RefreshMainButton skips reordering; zero lets the first call
    /// reorder at once.
    /// </summary>
    private static float nextOrderCheck;
    private static Button mainJoinButton;
    private static Transform mainMenuButtonsRoot;
    private static Button vanillaAchievementsButton;
    /// <summary>
    /// The achievements button's original click event. It is kept so OpenVanillaAchievements can
    /// still run the game's own handler after the button is rerouted to the overlay.
    /// </summary>
    private static Button.ButtonClickedEvent vanillaAchievementsClick;
    /// <summary>
    /// The menu and pause root already processed; a match lets Apply take the short refresh path
    /// instead of a full rebuild.
    /// </summary>
    private static MenuUI appliedMainMenu;
    private static GameObject appliedPauseRoot;

    /// <summary>
    /// Clears every cached scene reference and the reorder timer, so the next Apply does a full
    /// pass. The font-size cache is left as is.
    /// </summary>
    internal static void ResetSceneState()
    {
        appliedMainMenu = null;
        appliedPauseRoot = null;
        pauseHubButton = null;
        pauseHubLabel = null;
        pauseAchievementsButton = null;
        pauseAchievementsLabel = null;
        pauseResumeButton = null;
        pauseSettingsButton = null;
        pauseLeaveButton = null;
        nextOrderCheck = 0f;
        mainJoinButton = null;
        mainMenuButtonsRoot = null;
        vanillaAchievementsButton = null;
        vanillaAchievementsClick = null;
    }

    /// <summary>
    /// Main menu first, then pause menu. Each returns early when its UI is absent, so calling this
    /// on every UI refresh only does work where a menu exists.
    /// </summary>
    internal static void Apply()
    {
        ApplyMainMenu();
        ApplyPauseMenu();
    }

    /// <summary>
    /// Does nothing until ApplyPauseMenu has found the hub button and its label.
    /// </summary>
    internal static void RefreshPauseButton()
    {
        if (pauseHubButton == null || pauseHubLabel == null) return;
        // Host means the local client owns the server and a GameManager exists. The hub button is
        // shown only then, and the column is re-laid so no gap is left.
        bool host = LocalClient.serverOwner && GameManager.instance != null;
        pauseHubButton.gameObject.SetActive(host);
        LayoutPauseButtons(host);
        if (pauseAchievementsButton != null && pauseAchievementsLabel != null)
        {
            LocalizationService.BindLabel(pauseAchievementsLabel, "achievements");
            ConfigureOneLine(pauseAchievementsLabel);
            EnsureButtonFallbackLabel(pauseAchievementsButton, pauseAchievementsLabel.text, pauseAchievementsLabel);
        }
        // The achievements label is refreshed for every player; the Multiplayer label only while
        // the hub button is visible.
        if (!host) return;
        LocalizationService.BindLabel(pauseHubLabel, "multiplayer");
        ConfigureOneLine(pauseHubLabel);
        EnsureButtonFallbackLabel(pauseHubButton, pauseHubLabel.text, pauseHubLabel);
        // Keeps the hub button inside its parent rect with an 8-unit margin.
        NativeUiLayoutSafety.ClampToParent(pauseHubButton.transform as RectTransform, 8f);
    }

    /// <summary>
    /// Stacks the pause buttons downward from y = -390 in steps of 72, skipping nulls. With all
    /// five present and host true, the positions are -390, -462, -534, -606 and -678. For a
    /// non-host the hub is skipped, so Leave moves up to -606.
    /// </summary>
    private static void LayoutPauseButtons(bool host)
    {
        float y = -390f;
        foreach (Button button in new[] { pauseResumeButton, pauseSettingsButton, pauseAchievementsButton, host ? pauseHubButton : null, pauseLeaveButton })
        {
            if (button == null) continue;
            SetPausePosition(button, y);
            y -= 72f;
        }
    }

    private static void ApplyMainMenu()
    {
        MenuUI menu = Object.FindObjectOfType<MenuUI>();
        if (menu?.mainUi == null) return;
        // Refresh path for an already processed menu. It finds the root again and reapplies
        // hiding, customize, sanitizing, order, de-duplication and layout. It does not relabel the
        // template or rebind Join or Achievements.
        if (appliedMainMenu == menu)
        {
            Transform[] transforms = menu.mainUi.GetComponentsInChildren<Transform>(true);
            Transform existingRoot = transforms.FirstOrDefault(value => value.name.Equals("Buttons", System.StringComparison.OrdinalIgnoreCase)) ?? menu.mainUi.transform;
            mainMenuButtonsRoot = existingRoot;
            Transform existingLegacyJoin = transforms.FirstOrDefault(value => value.name.Equals("JoinBtn", System.StringComparison.OrdinalIgnoreCase));
            HideLegacyJoinInput(existingRoot, existingLegacyJoin);
            EnsureCustomizationButton(existingRoot);
            SanitizeDuplicateButtonLabels(existingRoot);
            NormalizeMainMenuOrder(existingRoot);
            HideDuplicateMainMenuButtons(existingRoot);
            TightenMainMenuLayout(existingRoot);
            RefreshMainButton();
            return;
        }

        // Full pass over every transform, inactive ones included.
        Transform[] allTransforms = menu.mainUi.GetComponentsInChildren<Transform>(true);
        // Root choice: a child named "Buttons", else a non-button transform whose name contains
        // "Button" and has children, else mainUi itself.
        Transform root = allTransforms.FirstOrDefault(value => value.name.Equals("Buttons", System.StringComparison.OrdinalIgnoreCase))
            ?? allTransforms.FirstOrDefault(value => value.name.IndexOf("Button", System.StringComparison.OrdinalIgnoreCase) >= 0 && value.GetComponent<Button>() == null && value.childCount > 0)
            ?? menu.mainUi.transform;
        // Template preference: MultiplayerButton, then HostLobbyBtn, then JoinBtn, then the first
        // Button found anywhere.
        Button template = allTransforms.FirstOrDefault(value => value.name.Equals("MultiplayerButton", System.StringComparison.OrdinalIgnoreCase))?.GetComponent<Button>()
            ?? allTransforms.FirstOrDefault(value => value.name.Equals("HostLobbyBtn", System.StringComparison.OrdinalIgnoreCase))?.GetComponent<Button>()
            ?? allTransforms.FirstOrDefault(value => value.name.Equals("JoinBtn", System.StringComparison.OrdinalIgnoreCase))?.GetComponent<Button>()
            ?? allTransforms.Select(value => value.GetComponent<Button>()).FirstOrDefault(value => value != null);

        Plugin.Log?.LogInfo($"Main menu integration found {allTransforms.Length} transforms, {allTransforms.Count(value => value.GetComponent<Button>() != null)} buttons, template={(template != null ? template.name : "none")}, root={(root != null ? root.name : "none")}");

        // With no template nothing is changed and appliedMainMenu stays unset, so the next Apply
        // tries the full pass again.
        if (template == null)
        {
            Plugin.Log.LogWarning("Main menu integration could not find a vanilla button template; retrying on the next UI refresh.");
            return;
        }

        // The template button itself becomes the Worlds button. Its click handler is replaced, and
        // buttons cloned from it later copy its current state.
        ConfigureMainButton(template, LocalizationService.Ui("ui_worlds"), () => ReforgedRuntime.Instance.OpenPanel(Panel.Worlds), "ui_worlds");
        // The achievements button is found by object name first. Otherwise the first button whose
        // first label contains "Achievement" or the localized alternative is used.
        Button achievementsButton = allTransforms.FirstOrDefault(value => value.name.IndexOf("Achievement", System.StringComparison.OrdinalIgnoreCase) >= 0)?.GetComponent<Button>()
            ?? allTransforms.Select(value => value.GetComponent<Button>()).FirstOrDefault(value =>
            {
                TMP_Text label = value != null ? value.GetComponentInChildren<TMP_Text>(true) : null;
                string text = label != null ? label.text : string.Empty;
                return text.IndexOf("Achievement", System.StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("도전", System.StringComparison.Ordinal) >= 0;
            });
        // The mod-list button is added only when the setting is on and the chainloader has no
        // plugin with that ID loaded.
        if ((Plugin.Settings?.EnableModList.Value ?? false) && !Chainloader.PluginInfos.ContainsKey("dev.millzy.ModList"))
        {
            Button existingModList = allTransforms.FirstOrDefault(value => value.name.Equals("Muck Replayable Mod List", System.StringComparison.OrdinalIgnoreCase))?.GetComponent<Button>();
            if (existingModList == null)
            {
                // Placed at zero here; NormalizeMainMenuOrder and TightenMainMenuLayout give it
                // its final slot and position.
                existingModList = CreateMainButton(root, template, "Muck Replayable Mod List", LocalizationService.T("mod_list"),
                    new Vector2(0f, 0f), ModListOverlay.Open, "mod_list");
            }
            else
            {
                ConfigureMainButton(existingModList, LocalizationService.T("mod_list"), ModListOverlay.Open, "mod_list");
            }
        }

        if (achievementsButton != null)
        {
            SetSingleButtonLabel(achievementsButton, LocalizationService.T("achievements"), "achievements");
            // Handlers are swapped only the first time a given button is seen. On a later pass the
            // stored event would already be the overlay listener, and OpenVanillaAchievements
            // would just reopen the overlay.
            if (vanillaAchievementsButton != achievementsButton)
            {
                vanillaAchievementsButton = achievementsButton;
                vanillaAchievementsClick = achievementsButton.onClick;
                achievementsButton.onClick = new Button.ButtonClickedEvent();
                achievementsButton.onClick.AddListener(ReplayableAchievementOverlay.Open);
            }
        }

        EnsureCustomizationButton(root);
        SanitizeDuplicateButtonLabels(root);

        // This lookup matches the exact name with case, unlike the case-insensitive lookup on the
        // refresh path.
        Transform legacyJoin = allTransforms.FirstOrDefault(value => value.name == "JoinBtn");
        foreach (string legacyName in LegacyMainButtons)
        {
            Transform legacy = root.Find(legacyName);
            if (legacy != null)
            {
                legacy.gameObject.SetActive(false);
            }
        }

        Button joinButton = legacyJoin != null ? legacyJoin.GetComponent<Button>() : null;
        // The JoinLobbyBtn is taken from the legacy object or its parents, else from anywhere in
        // the menu. Its input field is hidden, because Join now opens a panel instead.
        JoinLobbyBtn legacyJoinBtn = legacyJoin != null ? legacyJoin.GetComponent<JoinLobbyBtn>() ?? legacyJoin.GetComponentInParent<JoinLobbyBtn>() : allTransforms.Select(value => value.GetComponent<JoinLobbyBtn>()).FirstOrDefault(value => value != null);
        if (legacyJoinBtn?.inputField != null) legacyJoinBtn.inputField.gameObject.SetActive(false);
        HideLegacyJoinInput(root, legacyJoin);

        // A JoinBtn that carries a Button is relabeled and reused. Otherwise a clone is placed one
        // spacing below the template. Example: a template 70 high gives clamp(70 + 16, 72, 96) =
        // 86, so the clone goes at start + (0, -86).
        if (joinButton != null)
        {
            ConfigureMainButton(joinButton, LocalizationService.T("join"), () => ReforgedRuntime.Instance.OpenPanel(Panel.Join), "join");
        }
        else
        {
            RectTransform templateRect = template.transform as RectTransform;
            Vector2 start = templateRect != null ? templateRect.anchoredPosition : new Vector2(165f, -36f);
            float spacing = Mathf.Clamp((templateRect != null ? Mathf.Max(templateRect.rect.height, templateRect.sizeDelta.y) : 70f) + 16f, 72f, 96f);
            joinButton = CreateMainButton(root, template, HubButtonName, LocalizationService.T("join"), start + (Vector2.down * spacing),
                () => ReforgedRuntime.Instance.OpenPanel(Panel.Join), "join");
        }

        // A JoinBtn without a Button component is hidden, since a separate clone now serves as
        // Join.
        if (legacyJoin != null && legacyJoin.GetComponent<Button>() == null)
        {
            legacyJoin.gameObject.SetActive(false);
        }

        // Join is moved right after Worlds only when it is a direct child of the root;
        // NormalizeMainMenuOrder then enforces the full order.
        Button worldsButton = FindDirectButtonByLabel(root, "Worlds", "월드");
        if (joinButton != null && worldsButton != null && joinButton.transform.parent == root)
        {
            joinButton.transform.SetSiblingIndex(worldsButton.transform.GetSiblingIndex() + 1);
        }

        mainJoinButton = joinButton;
        mainMenuButtonsRoot = root;
        NormalizeMainMenuOrder(root);
        HideDuplicateMainMenuButtons(root);
        TightenMainMenuLayout(root);
        appliedMainMenu = menu;
        RefreshMainButton();
    }

    /// <summary>
    /// Hides every TMP and legacy input field under the legacy join object and under the root, and
    /// also each field's direct parent. Distinct keeps a field that both searches find from being
    /// handled twice.
    /// </summary>
    private static void HideLegacyJoinInput(Transform buttonsRoot, Transform legacyJoin)
    {
        foreach (TMP_InputField field in (legacyJoin != null ? legacyJoin.GetComponentsInChildren<TMP_InputField>(true) : System.Array.Empty<TMP_InputField>())
            .Concat(buttonsRoot != null ? buttonsRoot.GetComponentsInChildren<TMP_InputField>(true) : System.Array.Empty<TMP_InputField>()).Distinct())
        {
            field.gameObject.SetActive(false);
            if (field.transform.parent != null) field.transform.parent.gameObject.SetActive(false);
        }

        foreach (InputField field in (legacyJoin != null ? legacyJoin.GetComponentsInChildren<InputField>(true) : System.Array.Empty<InputField>())
            .Concat(buttonsRoot != null ? buttonsRoot.GetComponentsInChildren<InputField>(true) : System.Array.Empty<InputField>()).Distinct())
        {
            field.gameObject.SetActive(false);
            if (field.transform.parent != null) field.transform.parent.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Uses the first direct-child button of the root as the template. CreateMainButton reuses an
    /// existing "Customize" child, so repeated calls rebind it without adding clones.
    /// </summary>
    private static void EnsureCustomizationButton(Transform root)
    {
        if (root == null) return;
        Button template = root.GetComponentsInChildren<Button>(true).FirstOrDefault(button => button.transform.parent == root);
        if (template == null) return;
        CreateMainButton(root, template, "Muck Replayable Customize", LocalizationService.T("customize"), Vector2.zero,
            CharacterCustomizationOverlay.Open, "customize");
    }

    /// <summary>
    /// Deactivates legacy Text objects with either helper-label name inside any button under the
    /// root. EnsureButtonFallbackLabel hides the same two names.
    /// </summary>
    private static void SanitizeDuplicateButtonLabels(Transform root)
    {
        if (root == null) return;
        foreach (Button button in root.GetComponentsInChildren<Button>(true))
        {
            if (button == null) continue;
            foreach (Text text in button.GetComponentsInChildren<Text>(true))
            {
                if (text == null) continue;
                if (text.gameObject.name == "Muck Reforged Unicode Text" || text.gameObject.name == "Muck Reforged Button Label")
                    text.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Walks the active direct-child buttons in sibling order and keeps only the first button for
    /// each trimmed label, ignoring case. The label comes from the first non-empty TMP text, else
    /// the first non-empty legacy Text. Example: "Settings" at index 3 and "settings " at index 6
    /// leave index 6 disabled. Because it runs after NormalizeMainMenuOrder, the button in the
    /// preferred slot wins.
    /// </summary>
    private static void HideDuplicateMainMenuButtons(Transform root)
    {
        if (root == null) return;
        HashSet<string> seenLabels = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        Button[] buttons = root.GetComponentsInChildren<Button>(true)
            .Where(value => value != null && value.transform.parent == root)
            .OrderBy(value => value.transform.GetSiblingIndex())
            .ToArray();

        foreach (Button button in buttons)
        {
            // Inactive buttons are skipped, so an already hidden copy never causes a visible one
            // to be disabled.
            if (!button.gameObject.activeInHierarchy) continue;
            string label = string.Empty;
            TMP_Text tmp = button.GetComponentsInChildren<TMP_Text>(true)
                .FirstOrDefault(value => value != null && value.text != null && value.text.Trim().Length > 0);
            if (tmp != null) label = tmp.text.Trim();
            if (label.Length == 0)
            {
                Text text = button.GetComponentsInChildren<Text>(true)
                    .FirstOrDefault(value => value != null && value.text != null && value.text.Trim().Length > 0);
                if (text != null) label = text.text.Trim();
            }

            // Buttons without any text are never treated as duplicates.
            if (label.Length == 0) continue;
            if (!seenLabels.Add(label))
            {
                button.gameObject.SetActive(false);
                Plugin.Log?.LogDebug($"Disabled duplicate main-menu button '{label}' ({button.name}).");
            }
        }
    }

    /// <summary>
    /// Puts the known buttons first in a fixed order: Worlds, Join, Customize, Settings,
    /// Achievements, Mod List, About, Quit. Every other direct-child button follows, keeping its
    /// relative order. Buttons not found are simply left out of the sequence.
    /// </summary>
    private static void NormalizeMainMenuOrder(Transform root)
    {
        if (root == null) return;
        Button worlds = FindDirectButton(root, new[] { "Worlds", "Muck Replayable Worlds" }, new[] { "Worlds", "월드" });
        Button join = FindDirectButton(root, new[] { "JoinBtn", HubButtonName }, new[] { "Join", "참가" });
        Button settings = FindDirectButton(root, new[] { "Settings", "SettingsBtn" }, new[] { "Settings", "설정" });
        Button achievements = FindDirectButton(root, new[] { "Achievements", "AchievementsBtn" }, new[] { "Achievements", "도전 과제" });
        Button about = FindDirectButton(root, new[] { "About", "AboutBtn" }, new[] { "About", "정보" });
        Button quit = FindDirectButton(root, new[] { "Quit", "QuitBtn" }, new[] { "Quit", "종료" });
        Button modList = FindDirectButton(root, new[] { "ModsButton", "Muck Replayable Mod List" }, new[] { "Mod List", "모드 목록" });
        Button customize = root.Find("Muck Replayable Customize")?.GetComponent<Button>();

        // Distinct keeps one button that satisfies two lookups from being placed twice and pushing
        // the counter past a slot.
        List<Button> desired = new[] { worlds, join, customize, settings, achievements, modList, about, quit }
            .Where(value => value != null)
            .Distinct()
            .ToList();
        int nextIndex = 0;
        foreach (Button button in desired)
        {
            if (button.transform.GetSiblingIndex() != nextIndex)
                button.transform.SetSiblingIndex(nextIndex);
            nextIndex++;
        }

        foreach (Button button in root.GetComponentsInChildren<Button>(true).Where(value => value != null && value.transform.parent == root && !desired.Contains(value)))
        {
            if (button.transform.GetSiblingIndex() != nextIndex)
                button.transform.SetSiblingIndex(nextIndex);
            nextIndex++;
        }
    }

    /// <summary>
    /// Returns the first direct child in hierarchy order whose object name contains any token, or
    /// whose first TMP label equals any label exactly. Both tests ignore case. Returns null when
    /// nothing matches or the root is null.
    /// </summary>
    private static Button FindDirectButton(Transform root, string[] nameTokens, string[] labels)
    {
        if (root == null) return null;
        foreach (Button button in root.GetComponentsInChildren<Button>(true))
        {
            if (button == null || button.transform.parent != root) continue;
            string name = button.name ?? string.Empty;
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            string text = label != null ? label.text : string.Empty;
            if (nameTokens.Any(token => name.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0)
                || labels.Any(value => text.Equals(value, System.StringComparison.OrdinalIgnoreCase)))
                return button;
        }
        return null;
    }

    /// <summary>
    /// Disables the root's layout group and size fitter, then fixes each active direct child's
    /// height to clamp(min(h, 70), 58, 70). For example, 80 becomes 70 and 50 becomes 58. The
    /// buttons are then placed by hand in screen space.
    /// </summary>
    private static void TightenMainMenuLayout(Transform root)
    {
        if (root == null) return;
        VerticalLayoutGroup layout = root.GetComponent<VerticalLayoutGroup>();
        if (layout != null) layout.enabled = false;
        ContentSizeFitter fitter = root.GetComponent<ContentSizeFitter>();
        if (fitter != null) fitter.enabled = false;

        foreach (Button button in root.GetComponentsInChildren<Button>(false).Where(value => value != null && value.transform.parent == root))
        {
            LayoutElement element = button.GetComponent<LayoutElement>() ?? button.gameObject.AddComponent<LayoutElement>();
            ContentSizeFitter buttonFitter = button.GetComponent<ContentSizeFitter>();
            if (buttonFitter != null) buttonFitter.enabled = false;
            RectTransform rect = button.transform as RectTransform;
            float height = Mathf.Clamp(Mathf.Min(rect != null ? Mathf.Max(rect.rect.height, rect.sizeDelta.y) : 70f, 70f), 58f, 70f);
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleHeight = 0f;
            rect?.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }
        // Forces the canvases to rebuild so the rect sizes set above are current before
        // positioning.
        Canvas.ForceUpdateCanvases();

        // Any layout group was just disabled above, so this manual placement runs on every call.
        if (layout == null || !layout.isActiveAndEnabled)
        {
            Button[] buttons = root.GetComponentsInChildren<Button>(false)
                .Where(value => value.transform.parent == root)
                .OrderBy(value => value.transform.GetSiblingIndex())
                .ToArray();
            RectTransform rootRect = root as RectTransform;
            Canvas canvas = root.GetComponentInParent<Canvas>();
            Camera uiCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            float scaleFactor = canvas != null ? Mathf.Max(0.01f, canvas.scaleFactor) : 1f;
            // Example at 1920x1080: height min(54, 81) = 54, spacing min(8, 11.88) = 8, width
            // clamp(480, 190, 320) = 320 and margin min(40, 67.2) = 40. With 8 buttons, topOffset
            // = min(270, 1080 - 62*8 - 18 = 566) = 270.
            float buttonHeight = Mathf.Min(54f, Screen.height * 0.075f);
            float buttonSpacing = Mathf.Min(8f, Screen.height * 0.011f);
            float buttonWidth = Mathf.Clamp(Screen.width * 0.25f, 190f, 320f);
            float leftMargin = Mathf.Min(40f, Screen.width * 0.035f);
            // The second term raises the stack when a quarter-screen offset would push the last
            // button below the bottom edge, keeping 18 pixels spare.
            float topOffset = Mathf.Min(Screen.height * 0.25f, Screen.height - (buttonHeight + buttonSpacing) * buttons.Length - 18f);

            for (int i = 0; i < buttons.Length; i++)
            {
                RectTransform rect = buttons[i].transform as RectTransform;
                if (rect == null || rootRect == null) continue;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.localScale = Vector3.one;
                // Sizes are in screen pixels, so they are divided by the canvas scale. At scale
                // 1.5 the 320-pixel width becomes about 213.3 local units.
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, buttonWidth / scaleFactor);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, buttonHeight / scaleFactor);
                // Centre of button i in screen pixels, measured from the bottom. At 1080p with the
                // numbers above, button 0 sits at (200, 783) and each later button is 62 pixels
                // lower.
                Vector2 screenPoint = new Vector2(leftMargin + buttonWidth * 0.5f,
                    Screen.height - topOffset - buttonHeight * 0.5f - (i * (buttonHeight + buttonSpacing)));
                // The camera is null for overlay canvases, as ScreenPointToWorldPointInRectangle
                // expects; a failed conversion leaves the button where it was.
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(rootRect, screenPoint, uiCamera, out Vector3 world))
                    rect.position = world;
            }
        }
    }

    /// <summary>
    /// Like FindDirectButton, but it matches only on exact label text, ignoring case, and ignores
    /// object names.
    /// </summary>
    private static Button FindDirectButtonByLabel(Transform root, params string[] labels)
    {
        if (root == null) return null;
        foreach (Button button in root.GetComponentsInChildren<Button>(true))
        {
            if (button == null || button.transform.parent != root) continue;
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            string value = label != null ? label.text : string.Empty;
            if (labels.Any(candidate => value.Equals(candidate, System.StringComparison.OrdinalIgnoreCase))) return button;
        }
        return null;
    }

    /// <summary>
    /// Meant to be called repeatedly. Reordering runs at most once per second of unscaled time,
    /// which keeps counting while the game is paused by time scale. Join is forced active and is
    /// interactable only while Steam reports ready.
    /// </summary>
    internal static void RefreshMainButton()
    {
        if (mainMenuButtonsRoot != null && Time.unscaledTime >= nextOrderCheck)
        {
            nextOrderCheck = Time.unscaledTime + 1f;
            NormalizeMainMenuOrder(mainMenuButtonsRoot);
        }
        if (mainJoinButton == null) return;
        if (!mainJoinButton.gameObject.activeSelf)
            mainJoinButton.gameObject.SetActive(true);
        bool ready = SteamNetworkSafety.IsReady();
        if (mainJoinButton.interactable != ready)
            mainJoinButton.interactable = ready;
    }

    /// <summary>
    /// Does nothing until a button has been rerouted. Otherwise it closes the replayable overlay,
    /// then fires the saved original event.
    /// </summary>
    internal static void OpenVanillaAchievements()
    {
        Button.ButtonClickedEvent click = vanillaAchievementsClick;
        if (click == null) return;
        ReplayableAchievementOverlay.Close();
        click.Invoke();
    }

    /// <summary>
    /// Replaces the whole click event, so every earlier listener is dropped, not just the runtime
    /// ones. The button is then activated.
    /// </summary>
    private static void ConfigureMainButton(Button button, string label, System.Action action, string key = null)
    {
        if (button == null) return;
        SetSingleButtonLabel(button, label, key);
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => action());
        button.gameObject.SetActive(true);
    }
    /// <summary>
    /// Reuses a child that has the same object name and instantiates the template only when none
    /// exists, so repeated calls keep one object. The position, label and listener are reapplied on
    /// every call.
    /// </summary>
    private static Button CreateMainButton(Transform parent, Button template, string objectName, string label, Vector2 anchoredPosition, System.Action action, string key = null)
    {
        Transform existing = parent.Find(objectName);
        Button button = existing != null ? existing.GetComponent<Button>() : null;
        if (button == null)
        {
            button = Object.Instantiate(template, parent);
            button.gameObject.name = objectName;
        }

        RectTransform rect = button.transform as RectTransform;
        if (rect != null) rect.anchoredPosition = anchoredPosition;
        SetSingleButtonLabel(button, label, key);
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => action());
        button.gameObject.SetActive(true);
        return button;
    }

    /// <summary>
    /// Writes the label into the first TMP text and hides any other TMP texts. If the button has no
    /// TMP text at all, the first legacy Text is used instead and the other Text objects are
    /// hidden.
    /// </summary>
    private static void SetSingleButtonLabel(Button button, string label, string key = null)
    {
        if (button == null) return;
        TMP_Text[] labels = button.GetComponentsInChildren<TMP_Text>(true);
        if (labels.Length == 0)
        {
            Text[] legacyLabels = button.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < legacyLabels.Length; i++)
            {
                Text text = legacyLabels[i];
                if (i == 0)
                {
                    text.gameObject.SetActive(true);
                    text.text = label;
                    text.horizontalOverflow = HorizontalWrapMode.Overflow;
                    text.resizeTextForBestFit = false;
                    NormalizeLegacyButtonTextLayout(text);
                    FontFallbackService.Apply(text);
                }
                else
                {
                    text.gameObject.SetActive(false);
                }
            }
            return;
        }

        for (int i = 0; i < labels.Length; i++)
        {
            TMP_Text text = labels[i];
            if (i == 0)
            {
                text.gameObject.SetActive(true);
                text.text = label;
                // A non-null key is passed to LocalizationService.BindLabel after the literal text
                // is set.
                if (key != null) LocalizationService.BindLabel(text, key);
                EnsureVisibleLabel(text);
                NormalizeButtonTextLayout(text);
            }
            else
            {
                text.gameObject.SetActive(false);
            }
        }
        // In the TMP path every legacy Text is hidden, and labels[0] is known to exist here.
        foreach (Text text in button.GetComponentsInChildren<Text>(true)) text.gameObject.SetActive(false);
        EnsureButtonFallbackLabel(button, label, labels[0]);
    }

    /// <summary>
    /// Hides the two helper-label objects anywhere inside the button, then re-enables the source
    /// TMP label and applies font fallback to it.
    /// </summary>
    private static void EnsureButtonFallbackLabel(Button button, string label, TMP_Text source)
    {
        if (button == null || source == null) return;
        foreach (Transform child in button.GetComponentsInChildren<Transform>(true))
        {
            if (child == null) continue;
            if (child.name == "Muck Reforged Button Label" || child.name == "Muck Reforged Unicode Text")
                child.gameObject.SetActive(false);
        }
        source.enabled = true;
        FontFallbackService.Apply(source);
    }

    /// <summary>
    /// Reuses the cached buttons when the same pause root was processed and the hub button still
    /// exists; otherwise it rebuilds.
    /// </summary>
    private static void ApplyPauseMenu()
    {
        OtherInput pause = OtherInput.Instance;
        if (pause?.pauseUi == null) return;
        Transform pauseTransform = pause.pauseUi.transform;
        if (appliedPauseRoot == pauseTransform.gameObject && pauseHubButton != null)
        {
            RefreshPauseButton();
            return;
        }
        // Both ResumeBtn and LeaveBtn must exist by exact name. If either is missing nothing is
        // changed, and a later Apply tries again.
        Button resume = pauseTransform.GetComponentsInChildren<Button>(true).FirstOrDefault(value => value.name == "ResumeBtn");
        Button leave = pauseTransform.GetComponentsInChildren<Button>(true).FirstOrDefault(value => value.name == "LeaveBtn");
        if (resume == null || leave == null) return;

        foreach (string legacyName in LegacyPauseButtons)
        {
            Transform legacy = pauseTransform.Find(legacyName);
            if (legacy != null) legacy.gameObject.SetActive(false);
        }

        Transform existingHubTransform = pauseTransform.Find(PauseHubButtonName);
        pauseHubButton = existingHubTransform != null ? existingHubTransform.GetComponent<Button>() : null;
        if (pauseHubButton == null)
        {
            // The clone copies Resume's look. Its click event is replaced below, so it does not
            // resume the game.
            pauseHubButton = Object.Instantiate(resume, pauseTransform);
            pauseHubButton.gameObject.name = PauseHubButtonName;
        }

        // First button whose name contains "Settings". It may be null, and LayoutPauseButtons
        // skips nulls.
        Button settingsButton = pauseTransform.GetComponentsInChildren<Button>(true)
            .FirstOrDefault(value => value.name.IndexOf("Settings", System.StringComparison.OrdinalIgnoreCase) >= 0);

        Transform existingAchievementsTransform = pauseTransform.Find(PauseAchievementsButtonName);
        pauseAchievementsButton = existingAchievementsTransform != null ? existingAchievementsTransform.GetComponent<Button>() : null;
        if (pauseAchievementsButton == null)
        {
            pauseAchievementsButton = Object.Instantiate(resume, pauseTransform);
            pauseAchievementsButton.gameObject.name = PauseAchievementsButtonName;
        }

        pauseResumeButton = resume;
        pauseSettingsButton = settingsButton;
        pauseLeaveButton = leave;

        pauseHubLabel = pauseHubButton.GetComponentInChildren<TMP_Text>(true);
        EnsureVisibleLabel(pauseHubLabel);
        NormalizeButtonTextLayout(pauseHubLabel);
        pauseHubButton.onClick = new Button.ButtonClickedEvent();
        pauseHubButton.onClick.AddListener(() => ReforgedRuntime.Instance?.OpenPanel(Panel.Join));
        NativeUiLayoutSafety.StabilizeCustomButton(pauseHubButton);

        pauseAchievementsLabel = pauseAchievementsButton.GetComponentInChildren<TMP_Text>(true);
        EnsureVisibleLabel(pauseAchievementsLabel);
        NormalizeButtonTextLayout(pauseAchievementsLabel);
        pauseAchievementsButton.onClick = new Button.ButtonClickedEvent();
        pauseAchievementsButton.onClick.AddListener(ReplayableAchievementOverlay.Open);
        NativeUiLayoutSafety.StabilizeCustomButton(pauseAchievementsButton);
        pauseAchievementsButton.gameObject.SetActive(true);

        // Calling SetAsLastSibling in sequence leaves the hierarchy ending Resume, Settings,
        // Achievements, Hub, Leave, the same order LayoutPauseButtons uses for positions.
        resume.transform.SetAsLastSibling();
        if (settingsButton != null) settingsButton.transform.SetAsLastSibling();
        pauseAchievementsButton.transform.SetAsLastSibling();
        pauseHubButton.transform.SetAsLastSibling();
        leave.transform.SetAsLastSibling();

        appliedPauseRoot = pauseTransform.gameObject;
        RefreshPauseButton();
    }

    /// <summary>
    /// Sets the anchored position to a fixed x of 960 and the given y; a null button or a
    /// non-RectTransform is ignored.
    /// </summary>
    private static void SetPausePosition(Button button, float y)
    {
        RectTransform rect = button != null ? button.transform as RectTransform : null;
        if (rect != null) rect.anchoredPosition = new Vector2(960f, y);
    }

    private static void ConfigureOneLine(TMP_Text text)
    {
        if (text == null) return;
        text.enableWordWrapping = false;
        FitOneLine(text);
    }

    /// <summary>
    /// Turns off wrapping overflow and auto-sizing, then shrinks the font only when the text is
    /// wider than its rect. Example: recorded size 40, current size 30, rect 200 wide, preferred
    /// width 180 at size 30. The width at size 40 is 180*40/30 = 240, so the size becomes
    /// floor(40*200/240) = 33. The result never goes below 18, and a rect of 1 or less restores the
    /// recorded size.
    /// </summary>
    internal static void FitOneLine(TMP_Text text)
    {
        if (text == null) return;
        text.overflowMode = TextOverflowModes.Overflow;
        text.enableAutoSizing = false;
        int id = text.GetInstanceID();
        if (!BaseFontSizes.TryGetValue(id, out float designFontSize))
        {
            // Past 256 entries the cache is cleared whole; a label's current size, shrunk or not,
            // then becomes its recorded size.
            if (BaseFontSizes.Count > 256) BaseFontSizes.Clear();
            designFontSize = text.fontSize;
            BaseFontSizes[id] = designFontSize;
        }

        RectTransform rect = text.transform as RectTransform;
        float width = rect != null ? rect.rect.width : 0f;
        float currentSize = text.fontSize;
        float measuredWidth = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x
            * (currentSize > 0f ? designFontSize / currentSize : 1f);
        text.fontSize = width > 1f && measuredWidth > width
            ? Mathf.Max(18f, Mathf.Floor(designFontSize * width / measuredWidth))
            : designFontSize;
    }

    /// <summary>
    /// Stretches the TMP label across its button with 8-unit side insets, aligns it middle-left,
    /// turns off wrapping, then fits it to one line and marks it for redraw.
    /// </summary>
    private static void NormalizeButtonTextLayout(TMP_Text text)
    {
        if (text == null) return;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableWordWrapping = false;
        RectTransform rect = text.transform as RectTransform;
        if (rect == null)
        {
            FitOneLine(text);
            return;
        }
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(8f, 0f);
        rect.offsetMax = new Vector2(-8f, 0f);
        rect.localScale = Vector3.one;
        FitOneLine(text);
        text.SetLayoutDirty();
        text.SetVerticesDirty();
    }

    /// <summary>
    /// Legacy Text counterpart with 18-unit left and 12-unit right insets and overflow in both
    /// directions; no size fitting is done.
    /// </summary>
    private static void NormalizeLegacyButtonTextLayout(Text text)
    {
        if (text == null) return;
        text.alignment = TextAnchor.MiddleLeft;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        RectTransform rect = text.transform as RectTransform;
        if (rect == null) return;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(18f, 0f);
        rect.offsetMax = new Vector2(-12f, 0f);
        rect.localScale = Vector3.one;
    }

    /// <summary>
    /// Activates and enables the label, applies font fallback, and forces an immediate mesh rebuild
    /// instead of waiting for the next canvas update.
    /// </summary>
    private static void EnsureVisibleLabel(TMP_Text text)
    {
        if (text == null) return;
        text.gameObject.SetActive(true);
        text.enabled = true;
        FontFallbackService.Apply(text);
        text.SetLayoutDirty();
        text.SetVerticesDirty();
        text.ForceMeshUpdate(true, true);
    }

    /// <summary>
    /// Only the server owner can toggle, and only while SteamManager and GameManager exist.
    /// </summary>
    private static void TogglePublicGame()
    {
        if (!LocalClient.serverOwner || SteamManager.Instance == null || GameManager.instance == null) return;
        Lobby lobby = SteamManager.Instance.currentLobby;
        // A lobby ID of 0 means no Steam lobby; a notice shows for 6 seconds and nothing changes.
        if (lobby.Id.Value == 0)
        {
            ReforgedRuntime.Instance?.Notify(LocalizationService.Ui("ui_no_steam_lobby"), 6f);
            return;
        }
        // Flips the lobby's public state through LateJoinService, then refreshes the pause
        // buttons.
        if (LateJoinService.IsPublic) LateJoinService.ClosePublicGame(lobby);
        else LateJoinService.OpenPublicGame(lobby);
        RefreshPauseButton();
    }
}
