/*
 * Harmony postfixes run after many game UI methods have set their text, and most pass the changed
 * TextMeshPro label to LocalizationService.TranslateLabel. Some also pass a function that, when
 * the current code is "ko", builds Korean text from the method's own arguments, and otherwise
 * returns the source text unchanged. A chat prefix rewrites system messages before they are
 * stored. A postfix on Settings.Start attaches an IMGUI overlay that cycles through the automatic
 * choice and each entry in LocalizationService.Codes. The overlay rebuilds its styles whenever
 * screen size, language or theme revision changes. A separate host behaviour ticks the
 * localization and grass-press services every frame.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace MuckReforged;

[HarmonyPatch(typeof(ItemInfo), "SetText")]
static class KoreanItemTooltipPatch
{
    /// <summary>
    /// Priority.Last makes this postfix run after any other SetText postfixes, so it translates the
    /// tooltip's final text.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(ItemInfo __instance)
    {
        if (__instance?.text == null) return;
        LocalizationService.TranslateLabel(__instance.text, KoreanContentLocalization.TranslateItemTooltip);
        // The mesh is regenerated before FitToText so the resize can measure the translated text's
        // current geometry.
        __instance.text.ForceMeshUpdate(false, false);
        __instance.FitToText();
    }
}

[HarmonyPatch(typeof(DayUi), "SetDay")]
static class KoreanDayUiPatch
{
    static void Postfix(DayUi __instance) => LocalizationService.TranslateLabel(__instance.dayText, null);
}

[HarmonyPatch(typeof(LoadingScreen), "SetText")]
static class KoreanLoadingTextPatch
{
    static void Postfix(LoadingScreen __instance) => LocalizationService.TranslateLabel(__instance.text, null);
}

[HarmonyPatch(typeof(PlayerLoading), "SetStatus")]
static class KoreanPlayerLoadingSetPatch
{
    static void Postfix(PlayerLoading __instance)
    {
        LocalizationService.TranslateLabel(__instance.status, null);
        FontFallbackService.Apply(__instance.name);
    }
}

[HarmonyPatch(typeof(PlayerLoading), "ChangeStatus")]
static class KoreanPlayerLoadingChangePatch
{
    static void Postfix(PlayerLoading __instance) => LocalizationService.TranslateLabel(__instance.status, null);
}

[HarmonyPatch(typeof(GameoverUI), "HeaderText")]
static class KoreanGameoverHeaderPatch
{
    static void Postfix(GameoverUI __instance) => LocalizationService.TranslateLabel(__instance.header, null);
}

[HarmonyPatch(typeof(InventoryStats), "UpdateStats")]
static class KoreanInventoryStatsPatch
{
    static void Postfix(InventoryStats __instance) => LocalizationService.TranslateLabel(__instance.text, null);
}

[HarmonyPatch(typeof(StatusMessage), "DisplayMessage")]
static class KoreanStatusMessagePatch
{
    /// <summary>
    /// Status text goes through two lookups: first the runtime translator, then the system-message
    /// translator on that result.
    /// </summary>
    static void Postfix(StatusMessage __instance) =>
        LocalizationService.TranslateLabel(__instance.statusText,
            source => KoreanContentLocalization.TranslateSystemMessage(LocalizationService.TranslateRuntime(source)));
}

[HarmonyPatch(typeof(ItemPickedupUI), "SetItem")]
static class KoreanItemPickupPatch
{
    static void Postfix(ItemPickedupUI __instance, InventoryItem i) => LocalizationService.TranslateLabel(__instance.item, null);
}

[HarmonyPatch(typeof(ItemPickedupUI), "SetPowerup")]
static class KoreanPowerupPickupPatch
{
    /// <summary>
    /// In Korean the label's current text is ignored. It is rebuilt from the Powerup's name and
    /// description, with the description on a second line at 75% size.
    /// </summary>
    static void Postfix(ItemPickedupUI __instance, Powerup i) =>
        LocalizationService.TranslateLabel(__instance.item, source =>
            LocalizationService.CurrentCode == "ko"
                ? KoreanContentLocalization.ArtifactName(i.name) + "\n<size=75%>" +
                  KoreanContentLocalization.ArtifactDescription(i.name, i.description) + "</size>"
                : source);
}

[HarmonyPatch(typeof(ItemUnlcokedUI), "SetItem")]
static class KoreanItemUnlockedPatch
{
    static void Postfix(ItemUnlcokedUI __instance, InventoryItem i) => LocalizationService.TranslateLabel(__instance.item, null);
}

[HarmonyPatch(typeof(KeyListener), "ListenForKey")]
static class KoreanKeyListenerPatch
{
    /// <summary>
    /// The Korean prompt is rebuilt from the translated actionName and adds an Esc hint line. Other
    /// languages keep the game's own text.
    /// </summary>
    static void Postfix(KeyListener __instance, string actionName) =>
        LocalizationService.TranslateLabel(__instance.alertText, source =>
            LocalizationService.CurrentCode == "ko"
                ? "\"" + LocalizationService.TranslateRuntime(actionName) + "\"에 사용할 키를 누르세요\n\n<i><size=60%>Esc: 뒤로</size></i>"
                : source);
}

[HarmonyPatch(typeof(GravePing), "Update")]
static class KoreanGravePingPatch
{
    static void Postfix(GravePing __instance) => LocalizationService.TranslateLabel(__instance.pingText, null);
}

[HarmonyPatch(typeof(DetectInteractables), "Update")]
static class KoreanInteractTextPatch
{
    /// <summary>
    /// The triple-underscore parameter injects DetectInteractables' private interactText field.
    /// Because the method is Update, this runs every frame.
    /// </summary>
    static void Postfix(TextMeshProUGUI ___interactText) => LocalizationService.TranslateLabel(___interactText, null);
}

[HarmonyPatch(typeof(HitableInspector), "Update")]
static class KoreanInspectedEntityPatch
{
    static void Postfix(HitableInspector __instance)
    {
        if (__instance?.info != null)
            LocalizationService.TranslateLabel(__instance.info, KoreanContentLocalization.EntityName);
    }
}

[HarmonyPatch(typeof(TradeUi), "SetTrade")]
static class KoreanTradeUiPatch
{
    /// <summary>
    /// With amount 5, the Korean label reads "&lt;item name&gt; (×5)".
    /// </summary>
    static void Postfix(TradeUi __instance, WoodmanTrades.Trade t, bool buy)
    {
        // A trade with no item returns before either label is touched, so buyText also keeps its
        // original text.
        if (t?.item == null) return;
        LocalizationService.TranslateLabel(__instance.name, source =>
            LocalizationService.CurrentCode == "ko"
                ? string.Format("{0} (×{1})", KoreanContentLocalization.ItemName(t.item.name), t.amount)
                : source);
        LocalizationService.TranslateLabel(__instance.buyText, null);
    }
}

[HarmonyPatch(typeof(StatPrefab), "SetStat")]
static class KoreanGameoverStatPatch
{
    /// <summary>
    /// The Korean stat name is followed by " |".
    /// </summary>
    static void Postfix(StatPrefab __instance, System.Collections.Generic.KeyValuePair<string, int> s) =>
        LocalizationService.TranslateLabel(__instance.statName, source =>
            LocalizationService.CurrentCode == "ko" ? KoreanContentLocalization.StatName(s.Key) + " |" : source);
}

[HarmonyPatch(typeof(BossUI), "SetBoss")]
static class KoreanBossNamePatch
{
    static void Postfix(BossUI __instance) =>
        LocalizationService.TranslateLabel(__instance.bossName, KoreanContentLocalization.EntityName);
}

[HarmonyPatch(typeof(ChatBox), "AppendMessage")]
static class KoreanSystemChatPatch
{
    static void Postfix(ChatBox __instance)
    {
        // Font fallback is reapplied to the messages text after every append, player messages
        // included.
        if (__instance != null) FontFallbackService.Apply(__instance.messages);
    }

    /// <summary>
    /// Only messages with fromUser == -1 are rewritten, and player chat passes through. The ref
    /// parameter replaces the argument before the original method runs.
    /// </summary>
    static void Prefix(int fromUser, ref string message)
    {
        if (fromUser == -1 && !string.IsNullOrEmpty(message))
            message = KoreanContentLocalization.TranslateSystemMessage(message);
    }
}

[HarmonyPatch(typeof(Settings), "Start")]
static class SettingsLanguageRowPatch
{
    static void Postfix(Settings __instance)
    {
        if (__instance == null) return;
        // The check keeps a second overlay from being added if Start runs again on the same
        // object.
        if (__instance.GetComponent<LanguageSettingsOverlay>() == null)
            __instance.gameObject.AddComponent<LanguageSettingsOverlay>();
    }
}

sealed class LanguageSettingsOverlay : MonoBehaviour
{
    /// <summary>
    /// Holds the UI scale, which OnGUI and RebuildStyles both overwrite through PanelBounds.
    /// </summary>
    float scale = 1f;
    int lastThemeRevision = -1;
    GUIStyle? panel;
    GUIStyle? label;
    GUIStyle? value;
    GUIStyle? arrow;
    GUIStyle? hint;
    /// <summary>
    /// The last* fields record the screen size, language key and theme revision used by the last
    /// RebuildStyles, so OnGUI can tell when the styles are stale.
    /// </summary>
    int lastWidth;
    int lastHeight;
    string? lastLanguage;
    /// <summary>
    /// The blocker is shown over the panel rect on each repaint, hidden on disable or when
    /// inactive, and disposed on destroy.
    /// </summary>
    readonly UiRectInputBlocker blocker = new("Muck Replayable Language Row Input Blocker");

    void OnEnable()
    {
        // Clearing panel and lastLanguage forces a style rebuild on the next OnGUI after
        // re-enabling.
        panel = null;
        lastLanguage = null;
    }

    void OnDisable() => blocker.Hide();
    void OnDestroy() => blocker.Dispose();

    void OnGUI()
    {
        if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
        {
            blocker.Hide();
            return;
        }

        // The ":auto" suffix makes the key change when switching between automatic and an explicit
        // pick of the same language, so the styles still rebuild.
        string current = LocalizationService.CurrentCode +
            (LocalizationService.Automatic ? ":auto" : string.Empty);
        if (panel is null || lastWidth != Screen.width || lastHeight != Screen.height ||
            lastLanguage != current || lastThemeRevision != ReforgedGuiTheme.Revision)
            RebuildStyles();

        Rect rect = PanelBounds(Screen.width, Screen.height, out scale);
        float width = rect.width;
        // The blocker is updated only on Repaint events, once per frame rather than once for every
        // layout or input event.
        if (Event.current.type == EventType.Repaint) blocker.Show(rect);
        GUI.Box(rect, GUIContent.none, panel!);

        float pad = 18f * scale;
        float top = rect.y + 19f * scale;
        // The title takes the left third of the panel. The selector starts at 36% of the width and
        // spans 60%.
        DrawFittedLabel(new Rect(rect.x + pad, top, width * 0.33f - pad, 34f * scale),
            LocalizationService.T("settings_language_title"), label!);

        float x = rect.x + width * 0.36f;
        float selectorWidth = width * 0.60f;
        float arrowWidth = 38f * scale;
        if (GUI.Button(new Rect(x, top, arrowWidth, 34f * scale), "‹", arrow!)) SelectRelative(-1);

        string selectedLanguage = LocalizationService.Automatic ?
            LocalizationService.T("automatic") :
            LocalizationService.LanguageDisplayName(LocalizationService.LanguageIndex);
        // The value cell sits between the two arrows, with a scaled 6-unit gap on each side.
        Rect valueRect = new(x + arrowWidth + 6f * scale, top,
            selectorWidth - arrowWidth * 2f - 12f * scale, 34f * scale);
        DrawFittedLabel(valueRect, selectedLanguage, value!);

        if (GUI.Button(new Rect(valueRect.xMax + 6f * scale, top, arrowWidth, 34f * scale),
            "›", arrow!)) SelectRelative(1);
        DrawFittedLabel(new Rect(rect.x + pad, top + 39f * scale, width - pad * 2f, 24f * scale),
            LocalizationService.T("settings_language_hint"), hint!);
    }

    internal static Rect PanelBounds(int screenWidth, int screenHeight, out float uiScale)
    {
        // Margins are 5% of each screen dimension, capped at 12.
        float margin = Mathf.Min(12f, Mathf.Max(0f, screenWidth) * 0.05f);
        float marginY = Mathf.Min(12f, Mathf.Max(0f, screenHeight) * 0.05f);
        float width = Mathf.Min(Mathf.Clamp(screenWidth * 0.44f, 500f, 760f),
            Mathf.Max(0f, screenWidth - margin * 2f));
        float height = Mathf.Min(Mathf.Clamp(screenHeight * 0.105f, 92f, 122f),
            Mathf.Max(0f, screenHeight - marginY * 2f));
        // Example at 1920x1080: margin 12, width 760, height 113.4, and uiScale = min(1.2,
        // min(1.52, 1.233)) = 1.2. The rect's y is clamp(815.4, 12, 954.6) = 815.4. On narrow
        // screens the width/500 term can drive the scale below 0.82.
        uiScale = Mathf.Min(Mathf.Clamp(screenHeight / 900f, 0.82f, 1.22f), Mathf.Min(width / 500f, height / 92f));

        var rect = new Rect((screenWidth - width) * 0.5f,
            Mathf.Clamp(screenHeight * 0.755f, marginY, Mathf.Max(marginY, screenHeight - height - marginY)),
            width, height);
        return rect;
    }

    static void DrawFittedLabel(Rect rect, string text, GUIStyle style)
    {
        // Text too wide for its rect shrinks the font in proportion. For example, base 19 with
        // rect width 100 and measured width 150 gives floor(12.67) = 12. The finally block
        // restores the size because the same style object is reused on later calls.
        int baseSize = style.fontSize;
        var content = new GUIContent(text);
        float measured = style.CalcSize(content).x;
        if (measured > rect.width && measured > 0f)
            style.fontSize = Mathf.Max(1, Mathf.FloorToInt(baseSize * rect.width / measured));
        try { GUI.Label(rect, content, style); }
        finally { style.fontSize = baseSize; }
    }

    void SelectRelative(int delta)
    {
        // Slot 0 is the automatic choice, and explicit languages sit at LanguageIndex + 1. The
        // double modulo keeps negative steps in range: with 3 codes, count is 4, and stepping -1
        // from automatic gives ((-1 % 4) + 4) % 4 = 3, which selects Codes[2].
        int count = LocalizationService.Codes.Length + 1;
        int zeroBased = (LocalizationService.Automatic ? 0 : LocalizationService.LanguageIndex + 1) + delta;
        int next = ((zeroBased % count) + count) % count;
        LocalizationService.SetLanguage(next == 0 ? "auto" : LocalizationService.Codes[next - 1], true);
        // Rebuilding here lets the rest of this OnGUI pass draw with styles and font for the new
        // language.
        RebuildStyles();
    }

    void RebuildStyles()
    {
        ReforgedGuiTheme.Ensure();
        // PanelBounds is called here only for its scale output. The rect is discarded.
        PanelBounds(Screen.width, Screen.height, out scale);
        panel = new GUIStyle(ReforgedGuiTheme.Card)
        {
            padding = new RectOffset(Mathf.RoundToInt(16f * scale), Mathf.RoundToInt(16f * scale), Mathf.RoundToInt(12f * scale), Mathf.RoundToInt(10f * scale))
        };
        label = new GUIStyle(ReforgedGuiTheme.Heading)
        {
            fontSize = Mathf.RoundToInt(19f * scale), wordWrap = false, clipping = TextClipping.Clip
        };
        value = new GUIStyle(ReforgedGuiTheme.Centered)
        {
            fontSize = Mathf.RoundToInt(17f * scale), wordWrap = false, clipping = TextClipping.Clip, normal = { textColor = ReforgedGuiTheme.Text }
        };
        arrow = new GUIStyle(ReforgedGuiTheme.Button)
        {
            fontSize = Mathf.RoundToInt(24f * scale), padding = new RectOffset(0, 0, 0, 2), wordWrap = false
        };
        hint = new GUIStyle(ReforgedGuiTheme.Muted)
        {
            fontSize = Mathf.RoundToInt(12f * scale), wordWrap = false, clipping = TextClipping.Clip
        };
        // The GUI font for the current language is applied to all five styles together.
        LocalizationService.ApplyGuiFont(new[] { panel, label, value, arrow, hint });
        lastWidth = Screen.width;
        lastHeight = Screen.height;
        // This key must match the format built in OnGUI, or the styles would rebuild on every
        // frame.
        lastLanguage = LocalizationService.CurrentCode + (LocalizationService.Automatic ? ":auto" : string.Empty);
        lastThemeRevision = ReforgedGuiTheme.Revision;
    }
}

sealed class LanguageSettingsOverlayHost : MonoBehaviour
{
    void Update()
    {
        // LocalizationService ticks before GrassPressService once per frame while the host is
        // enabled.
        LocalizationService.Tick();
        GrassPressService.Tick();
    }
}
