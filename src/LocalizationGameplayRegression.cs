/*
 * Runs a regression pass over gameplay localization. It builds a hidden overlay canvas holding a
 * probe ItemInfo tooltip and TMP labels, then switches between Korean and English through the
 * private LanguageIndex and Revision setters, reached by reflection. It checks tooltip translation
 * and source round-trips, mob display names, CJK glyph coverage with font fallback, and mythical
 * powerup hover text. Each result is buffered in a local list, and the caller sees none until the
 * language index, ItemInfo.Instance and the temporary objects have been restored and a final
 * state-restored check has been added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged;

internal static class LocalizationGameplayRegression {
    /// <summary>
    /// The check callback receives a prefixed check name, a pass flag and a detail string. It is
    /// only called after all cleanup, so it never runs while the probe tooltip is the live
    /// instance.
    /// </summary>
    internal static void Run(Action<string, bool, string> check) {
        if (check == null) { throw new ArgumentNullException(nameof(check)); }
        List<Tuple<string, bool, string>> results = new();
        Action<string, bool, string> record = (name, passed, detail) => results.Add(Tuple.Create("localization-gameplay-" + name, passed, detail));
        // These snapshots feed both the finally-block restoration and the closing state-restored
        // check.
        int previousLanguage = LocalizationService.LanguageIndex;
        bool previousAutomatic = LocalizationService.Automatic;
        string previousSetting = Plugin.Settings.Language.Value;
        ItemInfo previousTooltip = ItemInfo.Instance;
        string previousTooltipText = previousTooltip?.text?.text;
        GameObject canvas = null;
        InventoryItem stats = null;
        Powerup ordinaryStats = null;
        MethodInfo languageSetter = typeof(LocalizationService).GetProperty("LanguageIndex", BindingFlags.Static | BindingFlags.NonPublic)?.GetSetMethod(true);
        MethodInfo revisionSetter = typeof(LocalizationService).GetProperty("Revision", BindingFlags.Static | BindingFlags.NonPublic)?.GetSetMethod(true);
        // Array.IndexOf turns a language code into its index. Each switch also increments Revision
        // by one, so 5 becomes 6.
        Action<string> setLanguage = code => { languageSetter.Invoke(null, new object[] { Array.IndexOf(LocalizationService.Codes, code) }); revisionSetter.Invoke(null, new object[] { LocalizationService.Revision + 1 }); };
        try {
            // These preconditions throw inside the try, so a missing setter or font surfaces as a
            // failed "exception" result rather than escaping Run.
            if (languageSetter == null) { throw new InvalidOperationException("LanguageIndex setter unavailable"); }
            if (TMP_Settings.defaultFontAsset == null) { throw new InvalidOperationException("Run after TMP's default font has loaded"); }
            canvas = new GameObject("Localization Gameplay Regression", typeof(RectTransform), typeof(Canvas));
            // The object stays inactive while components are wired, so under Unity rules
            // ItemInfo's Awake and OnEnable run only at SetActive(true), after text, image and
            // padding are assigned.
            canvas.SetActive(false);
            Canvas root = canvas.GetComponent<Canvas>();
            root.renderMode = RenderMode.ScreenSpaceOverlay;
            TextMeshProUGUI tooltipText = NewLabel(canvas.transform, "Tooltip probe");
            GameObject background = new("Tooltip backing", typeof(RectTransform), typeof(RawImage));
            background.transform.SetParent(canvas.transform, false);
            ItemInfo tooltip = canvas.AddComponent<ItemInfo>();
            tooltip.text = tooltipText;
            tooltip.image = background.GetComponent<RawImage>();
            tooltip.padding = 8f;
            canvas.SetActive(true);
            // Making the probe the global tooltip lets the real SetText and hover code write into
            // tooltipText.
            ItemInfo.Instance = tooltip;
            setLanguage("ko");

            stats = ScriptableObject.CreateInstance<InventoryItem>();
            stats.name = "Wooden Chair";
            stats.description = "Crafted wooden furniture. Place freely and rotate with the building controls.";
            stats.type = InventoryItem.ItemType.Weapon;
            stats.attackDamage = 10;
            stats.resourceDamage = 2;
            stats.attackSpeed = 1f;
            // The foreign link and color tags test that translation keeps markup it does not own.
            string english = "<color=#FA11BB><link=\"mod:help\">" + stats.name + "</link></color>\n<size=50%><i>" + stats.description + "</i></size>";
            tooltip.SetText(english, false);
            record("tooltip-ko", tooltipText.text.Contains("나무 의자") && tooltipText.text.Contains("나무로 만든 가구"), "Real ItemInfo.SetText with Korean tooltip postfix");
            ItemStatDisplayService.Apply(stats);
            // The expected cached source is the English text, the formatted stats block, and the
            // zero-size MR_ITEM_STATS marker.
            string source = english + "\n<size=85%><color=#FFFFFF>" + ItemStatDisplayService.Format(stats) + "</color></size><size=0>MR_ITEM_STATS</size>";
            record("tooltip-source", LocalizationService.SourceText(tooltipText) == source, "Production item decorator retains English source plus stats");
            setLanguage("en");
            // With the label already holding Korean, re-translating in English must give back the
            // stored source exactly.
            LocalizationService.TranslateLabel(tooltipText, null);
            record("tooltip-en-roundtrip", tooltipText.text == source, "Exact source, third-party link/color tags and stat marker restored");
            setLanguage("ko");
            LocalizationService.TranslateLabel(tooltipText, null);
            // Exactly one MR_ITEM_STATS match shows that switching back to Korean did not append
            // the stats decorator a second time.
            record("tooltip-ko-roundtrip", tooltipText.text.Contains("나무 의자") && tooltipText.text.Contains("<link=\"mod:help\">") && Regex.Matches(tooltipText.text, "MR_ITEM_STATS").Count == 1, "Korean restored; decorator not duplicated");

            // The new text carries a different link, so this checks that SourceText follows fresh
            // text rather than the cached Wooden Chair source.
            tooltip.SetText("<color=#123456><link=\"other:mod\">Untranslated Custom Effect</link></color>", false);
            record("tooltip-foreign", tooltipText.text == "<color=#123456><link=\"other:mod\">Untranslated Custom Effect</link></color>" && LocalizationService.SourceText(tooltipText) == "<color=#123456><link=\"other:mod\">Untranslated Custom Effect</link></color>", "A new foreign producer's text is preserved, not replaced by cached source");

            // Korean runs before English, so English is the active language after this loop.
            foreach (string language in new[] { "ko", "en" }) {
                setLanguage(language);
                record("mob-name-" + language, ReplayableMobHealthBar.DisplayName("MobGoblin") == (language == "ko" ? "고블린" : "Goblin") &&
                    ReplayableMobHealthBar.DisplayName("Crystal Golem") == (language == "ko" ? "수정 골렘" : "Crystal Golem") &&
                    ReplayableMobHealthBar.DisplayName("Unlisted Beast") == "Unlisted Beast",
                    "Exact production DisplayName; no mob or pooled bar changes");
            }

            TextMeshProUGUI chat = NewLabel(canvas.transform, "Chat-like glyph probe");
            chat.text = "<link=\"player:17\"><color=#00FF00>똠똣 / 日本語 / 繁體中文</color></link> Ready";
            setLanguage("ko");
            TMP_FontAsset originalFont = chat.font;
            Color originalColor = chat.color;
            float originalSize = chat.fontSize;
            // An empty array means no coverage problems. Otherwise each entry becomes part of the
            // detail, joined by "; ".
            string[] coverage = FontFallbackService.ValidateRenderedGlyphs(chat);
            record("chat-glyphs", coverage.Length == 0 && chat.textInfo.characterCount > 0, coverage.Length == 0 ? "Native TMP coverage and rendered CJK codepoints pass" : string.Join("; ", coverage));
            // The fallback count is taken before Apply. An equal count afterwards means the second
            // coverage request added no fallback assets.
            int fallbackCount = chat.font.fallbackFontAssetTable?.Count ?? 0;
            FontFallbackService.Apply(chat);
            record("chat-text-unchanged", chat.text == "<link=\"player:17\"><color=#00FF00>똠똣 / 日本語 / 繁體中文</color></link> Ready" && chat.font == originalFont && chat.color == originalColor && chat.fontSize == originalSize && chat.enabled && chat.richText, "Ready remains English; original text/tags/font/style/renderer unchanged");
            record("chat-fallback-reuse", fallbackCount == (chat.font.fallbackFontAssetTable?.Count ?? 0), "Second coverage request reuses fallback assets");

            // This picks the first powerup with at least one owned mythical copy. It is null when
            // ItemManager or its table is absent.
            Powerup active = ItemManager.Instance?.allPowerups?.Values.FirstOrDefault(powerup => powerup != null && MythicalArtifactService.Count(powerup.id) > 0);
            // The hover component sits on the chat label's object, so destroying the canvas
            // removes it too.
            PowerupInfo hover = chat.gameObject.AddComponent<PowerupInfo>();
            if (active != null) {
                hover.powerup = active;
                foreach (string language in new[] { "ko", "en" }) {
                    setLanguage(language);
                    int copies = MythicalArtifactService.Count(active.id);
                    // Passing null stands in for the pointer event and drives the patched hover
                    // path into tooltipText.
                    hover.OnPointerEnter(null);
                    string content = tooltipText.text;
                    string stackLine = (language == "ko" ? "중첩: " : "Stacks: ") + copies;
                    // A number-only matcher would let 11 satisfy stacks 1.  The
                    // terminator rejects a longer number.
                    record("mythical-hover-" + language, content.Contains("<color=#ff2020>" + (language == "ko" ? "신화" : "MYTHICAL") + "</color>") && Regex.Matches(content, Regex.Escape(stackLine) + @"(?=\D|$)").Count == 1 && NoFooter(content), "Actual patched PowerupInfo hover; owned mythical pickup count=" + copies);
                }
            } else {
                // With no owned mythical, the Korean decorated text is built by hand and only the
                // stat postfix is invoked directly. The postfix must leave the text unchanged and
                // free of any footer.
                setLanguage("ko");
                ordinaryStats = ScriptableObject.CreateInstance<Powerup>();
                ordinaryStats.name = "Dracula";
                ordinaryStats.id = -1;
                hover.powerup = ordinaryStats;
                string decorated = "<color=#ff2020>" + "신화" + "</color> " + MythicalArtifactService.DisplayName("Dracula") + "\n" + "중첩: 1" + "\n" + MythicalArtifactService.DescriptionForStacks("Dracula", 1, 1);
                tooltip.SetText(decorated, false);
                typeof(PowerupStatTooltipPatch).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { hover, null });
                record("mythical-footer-postfix", tooltipText.text == decorated && NoFooter(tooltipText.text), "Exact production postfix passed; full mythical hover NOT exercised (no owned mythical)");
            }
        } catch (Exception ex) {
            // GetBaseException unwraps the TargetInvocationException that reflective Invoke wraps
            // around the real failure.
            record("exception", false, ex.GetBaseException().ToString());
        } finally {
            // The nested finally makes sure the tooltip instance and the temporary objects are
            // released even if restoring the language throws.
            try {
                if (languageSetter != null) { languageSetter.Invoke(null, new object[] { previousLanguage }); }
            } finally {
                ItemInfo.Instance = previousTooltip;
                // Destroy is deferred, so deactivating first stops the probe canvas from staying
                // active for the rest of the frame.
                if (canvas != null) { canvas.SetActive(false); UnityEngine.Object.Destroy(canvas); }
                if (stats != null) { UnityEngine.Object.Destroy(stats); }
                if (ordinaryStats != null) { UnityEngine.Object.Destroy(ordinaryStats); }
            }
        }
        // This check is evaluated after cleanup. Automatic mode and the Language setting are never
        // written here, so it confirms the services under test did not change them.
        record("state-restored",
            LocalizationService.LanguageIndex == previousLanguage &&
            LocalizationService.Automatic == previousAutomatic &&
            Plugin.Settings.Language.Value == previousSetting &&
            ItemInfo.Instance == previousTooltip &&
            (previousTooltip == null || previousTooltip.text == null || previousTooltip.text.text == previousTooltipText),
            "Language/config/automatic mode and live ItemInfo retained; glyph atlas cache intentionally reusable");
        // Results reach the callback in the order they were recorded.
        foreach (Tuple<string, bool, string> result in results) { check(result.Item1, result.Item2, result.Item3); }
    }

    /// <summary>
    /// The regex matches a newline, then "Stacks", a space and digits, as in "\nStacks 3". The
    /// stack line "Stacks: 3" has a colon, so it does not match.
    /// </summary>
    private static bool NoFooter(string text) => !text.Contains("MR_POWERUP_STATS") && !text.Contains("Effect values update with each stack.") && !Regex.IsMatch(text, @"\nStacks \d+");

    /// <summary>
    /// Labels use the default TMP font, a 1600 by 600 rect and no wrapping, so each probe line lays
    /// out unbroken. They do not take raycasts.
    /// </summary>
    private static TextMeshProUGUI NewLabel(Transform parent, string name) {
        GameObject gameObject = new(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        gameObject.transform.SetParent(parent, false);
        TextMeshProUGUI label = gameObject.GetComponent<TextMeshProUGUI>();
        label.font = TMP_Settings.defaultFontAsset;
        label.fontSize = 24f;
        label.richText = true;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        label.raycastTarget = false;
        label.rectTransform.sizeDelta = new Vector2(1600, 600);
        return label;
    }
}
