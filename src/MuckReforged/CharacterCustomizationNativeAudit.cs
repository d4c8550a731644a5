/*
 * Runs an in-game audit coroutine over the native character customization and language menus,
 * writing findings to a text report and PNG screenshots. It first lists the materials on the lobby
 * character model, then drives the menu's customize button once per localization code. For each
 * code it checks the label text, glyphs, button bounds, preview readiness, isolation of the source
 * materials, proportions, eye binding and cleanup after closing. It then checks that eyes survive
 * a save, a config reload and a reopen, restores the saved settings, and runs repeated language
 * switches and a relocated-label fixture. The static `Passed` flag is combined with `&=`
 * throughout, so any failed check leaves it false, and `activeReport` lets `CaptureScreen` append
 * to the report that `Run` was given.
 */
using System.Collections;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.IO;

namespace MuckReforged;

internal static class CharacterCustomizationNativeAudit
{
    /// <summary>
    /// Holds the report from the current `Run` so `CaptureScreen`, which takes no report parameter,
    /// can append pixel findings to it.
    /// </summary>
    private static StringBuilder? activeReport;
    /// <summary>
    /// Reset to false at the start of each run and then narrowed with `&amp;=`, so one failed check
    /// keeps the final result false.
    /// </summary>
    internal static bool Passed { get; private set; }

    internal static IEnumerator Run(string output, StringBuilder report)
    {
        Passed = false;
        activeReport = report;
        // Realtime wait, so a zero time scale does not stall the audit while the lobby visuals
        // load.
        yield return new WaitForSecondsRealtime(3f);
        var visuals = Resources.FindObjectsOfTypeAll<LobbyVisuals>().FirstOrDefault();
        var source = visuals?.lobbyPlayers?.FirstOrDefault(value => value != null);
        report.AppendLine("NATIVE CHARACTER MODEL: source=" + (source == null ? "missing" : source.name));
        if (source != null) foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
        {
            report.AppendLine("CHARACTER RENDERER: " + renderer.name + "; type=" + renderer.GetType().Name);
            var materials = renderer.sharedMaterials; for (var i = 0; i < materials.Length; i++)
            {
                var material = materials[i]; report.AppendLine("  slot=" + i + "; material=" + material?.name + "; shader=" + material?.shader?.name + "; texture=" + (material != null && material.mainTexture != null ? material.mainTexture.name : "none") + "; color=" + (material != null && material.HasProperty("_Color") ? material.color.ToString() : "none"));
            }
        }
        // Set before the early exit below, so a model-only probe run still reports whether a
        // source model was found.
        Passed = source != null;
        File.WriteAllText(Path.Combine(output, "character-model.txt"), report.ToString());
        // Ends after writing character-model.txt when the probe flag is on the command line or no
        // lobby model exists; everything after this needs the source model.
        if (global::System.Environment.GetCommandLineArgs().Contains("-mr-character-model-probe") || source == null) yield break;
        // Snapshots the colours of each distinct shared material that has `_Color`, so the
        // isolation check can compare by index after the overlay drafts new colours.
        var sourceMaterials = source.GetComponentsInChildren<Renderer>(true).SelectMany(renderer => renderer.sharedMaterials).Where(material => material != null && material.HasProperty("_Color")).Distinct().ToArray(); var sourceColors = sourceMaterials.Select(material => material.color).ToArray(); NativeMenuIntegration.Apply();
        var menu = Object.FindObjectOfType<MenuUI>();
        var customize = menu.mainUi.GetComponentsInChildren<Button>(true).FirstOrDefault(value => value.name == "Muck Replayable Customize");
        // The custom button must exist and be active in the hierarchy after the menu integration
        // is applied.
        Passed &= customize != null && customize.gameObject.activeInHierarchy;
        if (customize == null) yield break;
        var buttonLabel = customize.GetComponentInChildren<TMP_Text>(true);
        // Stores the saved appearance so the later cleanup can restore it after the audit's drafts
        // and eye save.
        var originalTone = Plugin.Settings.SkinTone.Value; var originalHair = Plugin.Settings.HairColor.Value; var originalPants = Plugin.Settings.PantsColor.Value; var originalEyes = CharacterAppearance.CurrentEyes();
        Passed &= CharacterUiCatalog.Validate(LocalizationService.Codes).Length == 0;
        foreach (var language in LocalizationService.Codes)
        {
            // Switches language, reapplies the menu integration and waits briefly so TMP labels
            // refresh before the button text is compared with the catalog's display form of the
            // `customize` key.
            LocalizationService.SetLanguage(language, false); NativeMenuIntegration.Apply(); yield return new WaitForSecondsRealtime(0.2f); Passed &= buttonLabel.text == CharacterUiCatalog.Display(LocalizationService.T("customize"));
            // Adds up unrendered-glyph counts over every active label in the main menu, so any
            // missing glyph in any label fails this language.
            var glyphIssues = menu.mainUi.GetComponentsInChildren<TMP_Text>(true).Where(label => label.gameObject.activeInHierarchy).Sum(label => FontFallbackService.ValidateRenderedGlyphs(label).Length); Passed &= glyphIssues == 0; report.AppendLine("NATIVE LANGUAGE MENU: language=" + language + "; glyphIssues=" + glyphIssues);
            yield return new WaitForEndOfFrame(); CaptureScreen(output, "menu-" + language + ".png");
            if (language == "en")
            {
                NativeMenuIntegration.Apply(); yield return null;
                // A null camera is what `RectTransformUtility.WorldToScreenPoint` expects for
                // screen-space overlay canvases, while other render modes use the canvas's world
                // camera.
                var mainFrame = customize.transform.parent; var uiCamera = customize.GetComponentInParent<Canvas>().renderMode == RenderMode.ScreenSpaceOverlay ? null : customize.GetComponentInParent<Canvas>().worldCamera;
                foreach (var button in mainFrame.GetComponentsInChildren<Button>(false).Where(value => value.transform.parent == mainFrame))
                {
                    // `GetWorldCorners` fills bottom-left, top-left, top-right, bottom-right, so
                    // `screen[0]` and `screen[2]` are the reported min and max.
                    var corners = new Vector3[4]; ((RectTransform)button.transform).GetWorldCorners(corners); var screen = corners.Select(point => RectTransformUtility.WorldToScreenPoint(uiCamera, point)).ToArray();
                    // A 0.1 pixel tolerance absorbs float rounding at the screen edges, so a
                    // button flush with the border still counts as inside.
                    var inside = screen.All(point => point.x >= -.1f && point.y >= -.1f && point.x <= Screen.width + .1f && point.y <= Screen.height + .1f); Passed &= inside; report.AppendLine("NATIVE MENU BOUNDS: " + button.name + "; inside=" + inside + "; min=" + screen[0] + "; max=" + screen[2]);
                }
                yield return new WaitForEndOfFrame(); CaptureScreen(output, "main-menu-customize.png");
            }
            customize.onClick.Invoke(); yield return new WaitForSecondsRealtime(.3f);
            // Ready requires that the overlay is visible, that the preview was built from the same
            // lobby model found earlier, and that it has exactly three colour slots.
            var preview = CharacterCustomizationOverlay.Preview; var ready = CharacterCustomizationOverlay.Visible && preview?.Ready == true && preview.Source == source && preview.ColorSlots == 3; Passed &= ready;
            report.AppendLine("NATIVE CHARACTER PREVIEW: language=" + language + "; actualModel=" + ready + "; colorSlots=" + preview?.ColorSlots);
            var resolutions = new[] { new Vector2Int(1280, 720), new Vector2Int(640, 480) };
            foreach (var resolution in resolutions)
            {
                // Windowed resolution changes apply over later frames, hence the realtime wait
                // plus end-of-frame before measuring the overlay bounds.
                Screen.SetResolution(resolution.x, resolution.y, false); yield return new WaitForSecondsRealtime(.25f); yield return new WaitForEndOfFrame();
                var screenArea = CharacterCustomizationOverlay.ScreenBounds(Screen.width, Screen.height); Passed &= screenArea.x >= 0 && screenArea.y >= 0 && screenArea.xMax <= Screen.width && screenArea.yMax <= Screen.height;
                CaptureScreen(output, "character-" + language + "-" + resolution.x + "x" + resolution.y + ".png");
            }
            // Drafts distinct colours into slots 0, 1 and 2 so the next check can detect any leak
            // into the source model's shared materials.
            CharacterCustomizationOverlay.AuditDraft(0, new Color(.45f, .82f, .95f)); CharacterCustomizationOverlay.AuditDraft(1, new Color(.95f, .20f, .55f)); CharacterCustomizationOverlay.AuditDraft(2, new Color(.20f, .85f, .45f));
            yield return new WaitForSecondsRealtime(.1f);
            // Compares each material to its snapshot by index; any drafted colour reaching a
            // shared material makes this false.
            var materialsUnchanged = sourceMaterials.Select((material, index) => material.color == sourceColors[index]).All(value => value); Passed &= materialsUnchanged;
            report.AppendLine("NATIVE CHARACTER ISOLATION: sourceActive=" + source.activeSelf + "; sharedMaterialsUnchanged=" + materialsUnchanged + "; nativeBehavioursCopied=" + preview!.Root.GetComponentsInChildren<MonoBehaviour>(true).Count(behaviour => behaviour.GetType().Assembly == typeof(GameManager).Assembly));
            // The camera aspect must match the render texture within 1e-05 (for example 512x256
            // must give 2.0), and the model must keep the source's world scale.
            var proportionsCorrect = Mathf.Abs(preview.Camera.aspect - (float)preview.Texture.width / preview.Texture.height) < 1e-05f && preview.Model.localScale == source.transform.lossyScale; Passed &= proportionsCorrect;
            report.AppendLine("NATIVE CHARACTER PROPORTIONS: language=" + language + "; correct=" + proportionsCorrect + "; sourceScale=" + source.transform.lossyScale + "; modelScale=" + preview.Model.localScale + "; aspect=" + preview.Camera.aspect);
            // Sets eye angles through the audit hook; the same vector is used later for the save
            // and reopen check.
            CharacterCustomizationOverlay.AuditEyes(new Vector4(30, 12, -25, -16), true);
            yield return new WaitForSecondsRealtime(.15f); yield return new WaitForEndOfFrame();
            var eyeBound = preview.Model.GetComponent<CharacterEyeLook>()?.Bound ?? false; Passed &= eyeBound;
            var missingGlyphs = CharacterCustomizationOverlay.DrawnTexts.Count(probe => !FontFallbackService.Supports(probe.Font, probe.Text));
            var clipped = CharacterCustomizationOverlay.DrawnTexts.Count(probe => !probe.Fits);
            var rasterMissing = CharacterCustomizationOverlay.DrawnTexts.Sum(probe => probe.RenderIssues);
            foreach (var issue in CharacterCustomizationOverlay.DrawnTexts.Where(probe => !probe.Fits || !FontFallbackService.Supports(probe.Font, probe.Text)))
                report.AppendLine("NATIVE CHARACTER TEXT ISSUE: " + language + "; " + issue.Text);
            // This language passes only if exactly 24 overlay texts were drawn and none lack
            // glyphs, are clipped or miss raster pixels.
            Passed &= CharacterCustomizationOverlay.DrawnTexts.Count == 24 && missingGlyphs == 0 && clipped == 0 && rasterMissing == 0;
            report.AppendLine("NATIVE CHARACTER LANGUAGE: " + language + "; labels=" + CharacterCustomizationOverlay.DrawnTexts.Count + "; missingGlyphs=" + missingGlyphs + "; clipped=" + clipped + "; eyeBound=" + eyeBound + "; rasterMissing=" + rasterMissing);
            // The "eyes-" prefix makes `CaptureScreen` also run the per-caption pixel comparison
            // on this screenshot.
            CaptureScreen(output, "eyes-" + language + ".png");
            if (language == "en") CaptureTexture(output, "native-eye-directions.png", preview.Texture);
            if (language == "en")
            {
                yield return new WaitForEndOfFrame(); CaptureScreen(output, "character-three-colors.png");
                CaptureTexture(output, "character-native-model.png", preview.Texture);
            }
            // Closing must hide the overlay and drop the preview; unsaved drafts must not change
            // the stored eyes or skin tone.
            CharacterCustomizationOverlay.Close(); yield return null; Passed &= !CharacterCustomizationOverlay.Visible && CharacterCustomizationOverlay.Preview == null;
            Passed &= CharacterAppearance.CurrentEyes() == originalEyes && Plugin.Settings.SkinTone.Value == originalTone;
        }
        // Opens, sets eyes and saves, then reloads the config so the reopened preview is compared
        // against values read back from storage.
        customize.onClick.Invoke();
        CharacterCustomizationOverlay.AuditEyes(new Vector4(30, 12, -25, -16), true);
        CharacterCustomizationOverlay.SaveDraft();
        Plugin.Instance.Config.Reload();
        var reopenedMatched = CharacterAppearance.CurrentEyes() == new Vector4(30, 12, -25, -16);
        customize.onClick.Invoke(); yield return new WaitForSecondsRealtime(.15f);
        // The reopened preview's eye component must carry the same angles as the reloaded
        // appearance.
        reopenedMatched &= CharacterCustomizationOverlay.Preview!.Model.GetComponent<CharacterEyeLook>()?.Angles == CharacterAppearance.CurrentEyes();
        CharacterCustomizationOverlay.Close();
        Passed &= reopenedMatched;
        report.AppendLine("NATIVE EYE SAVE/REOPEN: configReloadAndPreviewMatched=" + reopenedMatched);
        // Restores the appearance captured before the language loop, undoing the eye save made
        // above.
        Plugin.Settings.SkinTone.Value = originalTone;
        Plugin.Settings.HairColor.Value = originalHair; Plugin.Settings.PantsColor.Value = originalPants; CharacterAppearance.SaveEyes(originalEyes);
        Screen.SetResolution(1280, 720, false);
        // Records each main-menu label's font size and colour so repeated language switches can be
        // checked for style drift.
        var styles = new System.Collections.Generic.Dictionary<TMP_Text, System.Tuple<float, Color>>();
        foreach (var label in menu.mainUi.GetComponentsInChildren<TMP_Text>(true)) styles[label] = System.Tuple.Create(label.fontSize, label.color);
        // Eight passes over four languages, 32 switches in total; each switch must leave every
        // recorded label's style and the button text intact.
        for (var pass = 0; pass < 8; pass++)
        {
            foreach (var code in new[] { "ko", "en", "ja", "zh-CN" })
            {
                LocalizationService.SetLanguage(code, false);
                foreach (var entry in styles)
                    if (entry.Key != null) Passed &= entry.Key.fontSize == entry.Value.Item1 && entry.Key.color == entry.Value.Item2;
                Passed &= buttonLabel.text == CharacterUiCatalog.Display(LocalizationService.T("customize"));
            }
        }
        foreach (var label in menu.mainUi.GetComponentsInChildren<TMP_Text>(true).Where(value => value.gameObject.activeInHierarchy))
        {
            var issues = FontFallbackService.ValidateRenderedGlyphs(label); Passed &= issues.Length == 0;
            report.AppendLine("NATIVE MENU GLYPHS: " + label.name + "; issues=" + issues.Length + "; text=" + label.text);
        }
        // Each regression case reports through this callback, which folds its result into `Passed`
        // and logs its detail.
        LocalizationGameplayRegression.Run((name, passed, detail) =>
        {
            Passed &= passed;
            report.AppendLine("NATIVE LOCALIZATION: " + name + "; pass=" + passed + "; " + detail);
        });
        VerifyRelocatedLabel(report);
        report.AppendLine("NATIVE CHARACTER/LANGUAGE " + (Passed ? "PASS" : "FAIL") + ": native button/model, original proportions, independent eyes, 23-language fonts/layout, saved preferences and close cleanup.");
        report.AppendLine("Not a real two-client session or full third-party-mod certification.");
    }

    /// <summary>
    /// Checks that localization translates a label owned by an inactive menu, and that after the
    /// label moves under a foreign parent, reapplying localization leaves its text, size and colour
    /// alone.
    /// </summary>
    private static void VerifyRelocatedLabel(StringBuilder report)
    {
        var original = LocalizationService.CurrentCode;
        // The owner is deactivated before `MenuUI` is added, so the fixture menu component starts
        // out inactive.
        var inactiveOwner = new GameObject("Inactive native-label fixture"); inactiveOwner.SetActive(false); inactiveOwner.AddComponent<MenuUI>();
        var foreignOwner = new GameObject("Foreign label fixture"); foreignOwner.SetActive(false);
        var label = new GameObject("Moved caption", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(inactiveOwner.transform, false);
        var text = label.GetComponent<TextMeshProUGUI>();
        text.font = TMP_Settings.defaultFontAsset; text.fontSize = 27; text.color = Color.magenta; text.text = "Ready";
        try
        {
            LocalizationService.SetLanguage("ko", false);
            // Switching to Korean should rewrite "Ready" through the `ready` key while the label
            // is still under the menu fixture.
            var translated = text.text == LocalizationService.T("ready");
            // Resets the text after the move so a later rewrite by `ApplyToLoadedText` would show
            // up as a change.
            label.transform.SetParent(foreignOwner.transform, false); text.text = "Ready"; LocalizationService.ApplyToLoadedText();
            var untouched = text.text == "Ready" && text.fontSize == 27 && text.color == Color.magenta;
            Passed &= translated && untouched;
            report.AppendLine("NATIVE LOCALIZATION RELOCATION: initialTranslation=" + translated + "; foreignProducerUntouched=" + untouched);
        }
        finally
        {
            // Destroys both fixtures and restores the starting language even when a check throws.
            Object.Destroy(inactiveOwner); Object.Destroy(foreignOwner); LocalizationService.SetLanguage(original, false);
        }
    }

    /// <summary>
    /// Reads the current screen into a PNG; for "eyes-" files it first compares each overlay
    /// caption's expected ink pixels against the screenshot.
    /// </summary>
    private static void CaptureScreen(string output, string file)
    {
        var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        var previous = RenderTexture.active;
        try
        {
            // A null active render texture makes `ReadPixels` read from the screen back buffer
            // instead of any target left active.
            RenderTexture.active = null;
            texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            texture.Apply();
            if (file.StartsWith("eyes-", global::System.StringComparison.Ordinal))
            {
                var pixels = texture.GetPixels32(); var bad = 0; var inkPixels = 0;
                foreach (var probe in CharacterCustomizationOverlay.DrawnTexts)
                {
                    var caption = probe.Caption; if (caption?.AuditPixels == null) continue;
                    var captionInk = 0; var missing = 0;
                    for (var y = 0; y < caption.Texture.height; y++) for (var x = 0; x < caption.Texture.width; x++)
                    {
                        var source = caption.AuditPixels[y * caption.Texture.width + x];
                        // Only bright, mostly opaque caption pixels (alpha ≥ 128, red ≥ 160) count
                        // as ink.
                        if (source.a < 128 || source.r < 160) continue;
                        var screenX = Mathf.RoundToInt(probe.Rect.x + x);
                        // Flips the caption row: with rect y 100, caption height 20 and y 0 this
                        // gives 119, and on a 720-pixel screen the texture row becomes 720-1-119 =
                        // 600.
                        var unityScreenY = Mathf.RoundToInt(probe.Rect.y + caption.Texture.height - 1 - y);
                        var textureY = Screen.height - 1 - unityScreenY;
                        if (screenX < 0 || textureY < 0 || screenX >= Screen.width || textureY >= Screen.height) continue;
                        captionInk++;
                        // A pixel is missing when the captured red plus 20 is below the expected
                        // premultiplied red; for example source red 200 at alpha 255 expects 200,
                        // so a captured 170 (190 < 200) is missing.
                        if (pixels[textureY * Screen.width + screenX].r + 20 < source.r * source.a / 255) missing++;
                    }
                    inkPixels += captionInk;
                    // A caption fails when misses exceed the larger of 4 and a tenth of its ink;
                    // 300 ink pixels allow 30.
                    if (missing > Mathf.Max(4, captionInk / 10))
                    {
                        bad++; activeReport?.AppendLine("NATIVE SCREEN TEXT ISSUE: " + file + "; " + probe.Text + "; missingPixels=" + missing + "/" + captionInk);
                    }
                }
                // More than 100 tested ink pixels are required so an empty or off-screen capture
                // cannot pass vacuously.
                Passed &= bad == 0 && inkPixels > 100;
                activeReport?.AppendLine("NATIVE SCREEN TEXT PIXELS: " + file + "; issues=" + bad + "; testedInkPixels=" + inkPixels);
            }
            File.WriteAllBytes(Path.Combine(output, file), texture.EncodeToPNG());
        }
        finally { RenderTexture.active = previous; Object.Destroy(texture); }
    }

    /// <summary>
    /// Copies a render texture such as the preview target into a PNG, restoring the previously
    /// active render texture and destroying the temporary texture afterwards.
    /// </summary>
    private static void CaptureTexture(string output, string file, RenderTexture render)
    {
        var previous = RenderTexture.active; var texture = new Texture2D(render.width, render.height, TextureFormat.RGB24, false);
        try { RenderTexture.active = render; texture.ReadPixels(new Rect(0, 0, render.width, render.height), 0, 0); texture.Apply(); File.WriteAllBytes(Path.Combine(output, file), texture.EncodeToPNG()); }
        finally { RenderTexture.active = previous; Object.Destroy(texture); }
    }
}
