/*
 * Runs a modal character editor drawn with IMGUI over the main menu. Open creates or reuses one
 * persistent component, copies the current appearance into a draft, builds a preview scene and
 * places a transparent uGUI shield over the menu. OnGUI lays out a fixed 1000×650 logical panel,
 * scaled to the screen, with a hue/saturation/value picker for the colour regions or angle sliders
 * for the eyes, while LateUpdate feeds the draft to the preview. Text goes through a shared
 * caption layer using styles cached per size and text. SaveDraft passes the draft to
 * CharacterAppearance, and Close releases the per-session objects. EyeLookRules clamps eye angles
 * and stores them as integer hundredths of a degree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Text.RegularExpressions;

namespace MuckReforged
{
    /// <summary>
    /// Only one instance exists; the static members act on it, and the component and its GameObject
    /// outlive Close so the textures and fonts can be reused.
    /// </summary>
    internal sealed class CharacterCustomizationOverlay : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by Open and cleared only in OnDestroy.
        /// </summary>
        private static CharacterCustomizationOverlay instance;
        /// <summary>
        /// Cleared at the start of each Repaint and refilled with one probe per caption that
        /// produced a texture.
        /// </summary>
        internal static readonly List<TextProbe> DrawnTexts = new List<TextProbe>();
        /// <summary>
        /// Maps each dynamic fallback font to its own OS-font copy; the copies are destroyed in
        /// OnDestroy.
        /// </summary>
        private static readonly Dictionary<Font, Font> EditorFonts = new Dictionary<Font, Font>();
        /// <summary>
        /// The key holds the physical width and height, so a style shrunk to fit one size is never
        /// reused at another; the cache is emptied on Close and in BuildStyles.
        /// </summary>
        private static readonly Dictionary<Tuple<GUIStyle, string, float, float>, GUIStyle> PreparedStyles =
            new Dictionary<Tuple<GUIStyle, string, float, float>, GUIStyle>();
        internal static bool Visible => instance != null && instance.visible;
        internal static CharacterPreviewScene Preview => instance?.preview;

        /// <summary>
        /// Static, recreated on every Open and disposed on Close, so it is null while the editor is
        /// hidden.
        /// </summary>
        private static CharacterCaptionRenderer captions;
        private bool visible;
        private MenuUI menu;
        private Color[] draft;
        /// <summary>
        /// x and y hold the left eye's horizontal and vertical angles, and z and w hold the right
        /// eye's.
        /// </summary>
        private Vector4 draftEyes;
        private int region;
        /// <summary>
        /// Hue, saturation and value range from 0 to 1 and mirror draft[region] while the picker is
        /// shown.
        /// </summary>
        private float hue;
        private float saturation;
        private float value;
        private string hex;
        private string error;
        private Texture2D sv;
        private Texture2D hues;
        /// <summary>
        /// The hue the saturation/value texture was last filled for; -1 can never match a hue, so
        /// assigning it forces a refill.
        /// </summary>
        private float textureHue = -1f;
        private CharacterPreviewScene preview;
        private GUIStyle panel;
        private GUIStyle title;
        private GUIStyle label;
        private GUIStyle button;
        private GUIStyle input;
        private GUIStyle note;
        private GUIStyle close;
        /// <summary>
        /// Language and scale used by the last BuildStyles; a mismatch with the current values
        /// triggers a rebuild.
        /// </summary>
        private string styleLanguage;
        private float styleScale;
        private GameObject blocker;
        private GameObject previousSelection;
        private bool draggingSV;
        private bool draggingHue;
        /// <summary>
        /// Degrees added by the arrow buttons; LateUpdate passes them to the preview and then
        /// resets them.
        /// </summary>
        private float rotationDelta;
        private float nextPreviewTry;
        /// <summary>
        /// Tab captions in region index order; the loop in OnGUI passes the index straight to
        /// Select.
        /// </summary>
        private readonly string[] regionKeys = { "ui_character_skin", "ui_hair_color", "ui_pants_color", "ui_eye_direction" };

        /// <summary>
        /// Records what one caption drew, with tags stripped from the text, so it can be inspected
        /// outside this class.
        /// </summary>
        internal sealed class TextProbe
        {
            internal string Text;
            internal Font Font;
            internal int RenderIssues;
            internal bool Fits;
            internal Rect Rect;
            internal CharacterCaptionRenderer.Caption Caption;
        }

        /// <summary>
        /// Does nothing unless the menu's main UI is active, and does nothing when already open.
        /// The draft must be loaded before Select, which reads draft[region].
        /// </summary>
        internal static void Open()
        {
            MenuUI selectedMenu = FindObjectOfType<MenuUI>();
            // When no MenuUI is found, the null-conditional yields null and the method returns.
            if (selectedMenu?.mainUi == null || !selectedMenu.mainUi.activeInHierarchy) return;
            if (instance == null)
            {
                GameObject go = new GameObject("Replayable Character Editor");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<CharacterCustomizationOverlay>();
            }
            if (instance.visible) return;
            instance.menu = selectedMenu;
            instance.visible = true;
            instance.draft = CharacterAppearance.Current();
            instance.draftEyes = CharacterAppearance.CurrentEyes();
            instance.region = (int)ReplayableCharacterRegion.Skin;
            captions = new CharacterCaptionRenderer();
            instance.error = null;
            instance.Select(0);
            // A null panel makes the next OnGUI call BuildStyles.
            instance.panel = null;
            instance.preview = new CharacterPreviewScene();
            instance.preview.Build();
            instance.CreateBlocker();
        }

        /// <summary>
        /// Hides the editor and releases the caption renderer, preview and input shield, but keeps
        /// the picker textures and fonts. UI selection is restored only if the object selected
        /// before Open is still active.
        /// </summary>
        internal static void Close()
        {
            if (instance == null) return;
            instance.visible = false;
            instance.draggingSV = instance.draggingHue = false;
            PreparedStyles.Clear();
            captions?.Dispose();
            captions = null;
            instance.preview?.Dispose();
            instance.preview = null;
            if (instance.blocker != null) Destroy(instance.blocker);
            instance.blocker = null;
            if (EventSystem.current != null && instance.previousSelection != null &&
                instance.previousSelection.activeInHierarchy) EventSystem.current.SetSelectedGameObject(instance.previousSelection);
            instance.previousSelection = null;
        }

        /// <summary>
        /// Overwrites one draft colour and switches to that region. The region must be a valid
        /// index into draft; calls made while hidden are ignored.
        /// </summary>
        internal static void AuditDraft(int region, Color color)
        {
            if (instance == null || !instance.visible) return;
            instance.draft[region] = color;
            instance.Select(region);
        }
        /// <summary>
        /// Angles are clamped through Normalize, so NaN or out-of-range input becomes 0 or ±45.
        /// Passing show as false updates the eyes without switching tabs.
        /// </summary>
        internal static void AuditEyes(Vector4 angles, bool show = true)
        {
            if (instance == null || !instance.visible) return;
            instance.draftEyes = EyeLookRules.Normalize(angles);
            if (show) instance.Select((int)ReplayableCharacterRegion.Eyes);
        }

        internal static void SaveDraft()
        {
            if (instance == null || !instance.visible) return;
            CharacterAppearance.Save(instance.draft);
            CharacterAppearance.SaveEyes(instance.draftEyes);
            Close();
        }

        /// <summary>
        /// Fits the 1000×650 layout inside a 12-pixel margin, keeps its aspect ratio, caps the
        /// scale at 1.15 and centres it. For 1920×1080 the scale is min(1.15, 1.896, 1.625) = 1.15,
        /// giving a 1150×747.5 rect at (385, 166.25). For 800×600 the scale is 0.776, giving a
        /// 776×504.4 rect at (12, 47.8).
        /// </summary>
        internal static Rect ScreenBounds(int width, int height)
        {
            float scale = Mathf.Min(1.15f, Mathf.Min((width - 24) / 1000f, (height - 24) / 650f));
            // On very small or zero-size screens the raw scale can be tiny or negative, so a floor
            // of 0.1 keeps the rect positive.
            scale = Mathf.Max(.1f, scale);
            return new Rect((width - 1000f * scale) * .5f, (height - 650f * scale) * .5f, 1000f * scale, 650f * scale);
        }

        /// <summary>
        /// A screen-space overlay canvas at sorting order 32760 holds a full-screen transparent
        /// Image. Its GraphicRaycaster lets that Image catch pointer events meant for the uGUI menu
        /// below. The current UI selection is cleared and remembered so Close can restore it.
        /// </summary>
        private void CreateBlocker()
        {
            blocker = new GameObject("Replayable Character Modal Input", typeof(RectTransform), typeof(Canvas),
                typeof(GraphicRaycaster));
            DontDestroyOnLoad(blocker);
            Canvas canvas = blocker.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32760;
            GameObject child = new GameObject("Input shield", typeof(RectTransform), typeof(Image));
            child.transform.SetParent(blocker.transform, false);
            RectTransform rect = child.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // Fully transparent, yet it still acts as a raycast target, so it blocks clicks
            // without being visible.
            child.GetComponent<Image>().color = Color.clear;
            if (EventSystem.current != null)
            {
                previousSelection = EventSystem.current.currentSelectedGameObject;
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Closes the editor on Escape, or when the menu is gone or its main UI is inactive. A
        /// destroyed menu reference is looked up again once before deciding.
        /// </summary>
        private void Update()
        {
            if (!visible) return;
            if (menu == null) menu = FindObjectOfType<MenuUI>();
            if (menu == null || menu.mainUi == null || !menu.mainUi.activeInHierarchy || Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        /// <summary>
        /// Pending captions are processed every frame. The preview renders every frame once Ready;
        /// until then it retries at most every half second. The render size matches the 444×418
        /// logical preview rect drawn in OnGUI.
        /// </summary>
        private void LateUpdate()
        {
            if (!visible || preview == null) return;
            captions?.ProcessPending();
            if (!preview.Ready && Time.unscaledTime < nextPreviewTry) return;
            nextPreviewTry = Time.unscaledTime + .5f;
            float scale = ScreenBounds(Screen.width, Screen.height).width / 1000f;
            preview.Render(draft, rotationDelta, draftEyes,
                region == (int)ReplayableCharacterRegion.Eyes,
                Mathf.RoundToInt(444f * scale), Mathf.RoundToInt(418f * scale));
            rotationDelta = 0f;
        }

        /// <summary>
        /// The eyes tab has no colour, so only the error is cleared. For colour regions, the HSV
        /// fields and hex text are derived from the draft, and textureHue is reset so the picker
        /// texture is redrawn.
        /// </summary>
        private void Select(int selected)
        {
            region = selected;
            if (selected == (int)ReplayableCharacterRegion.Eyes)
            {
                error = null;
                return;
            }
            Color.RGBToHSV(draft[region], out hue, out saturation, out value);
            hex = "#" + ColorUtility.ToHtmlStringRGB(draft[region]);
            textureHue = -1f;
            error = null;
        }

        /// <summary>
        /// GUI.matrix is set to identity, and every rect is converted with Physical instead. The
        /// mouse is mapped the other way into logical coordinates for the picker. Captions are
        /// collected during the pass and drawn as one layer at the end of Repaint, above the
        /// widgets. The finally block restores GUI state even on the early returns.
        /// </summary>
        private void OnGUI()
        {
            if (!visible) return;
            if (panel == null || styleLanguage != LocalizationService.CurrentCode ||
                Mathf.Abs(styleScale - UiScale) > .0001f) BuildStyles();
            ReforgedGuiTheme.DrawDim();
            Rect screen = ScreenBounds(Screen.width, Screen.height);
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            int previousDepth = GUI.depth;
            GUI.depth = -100;
            GUI.color = Color.white;
            Matrix4x4 toLogical = Matrix4x4.TRS(new Vector3(screen.x, screen.y, 0f), Quaternion.identity,
                new Vector3(screen.width / 1000f, screen.height / 650f, 1f));
            // Example: with the screen rect at x 385 and scale 1.15, a mouse x of 500 maps to
            // logical (500 − 385) / 1.15 = 100.
            Vector2 mouse = toLogical.inverse.MultiplyPoint3x4(Event.current.mousePosition);
            GUI.matrix = Matrix4x4.identity;
            if (Event.current.type == EventType.Repaint)
            {
                DrawnTexts.Clear();
                captions.BeginLayer();
            }
            try
            {
                GUI.Box(Physical(new Rect(0, 0, 1000, 650)), GUIContent.none, panel);
                DrawLabel(new Rect(28, 20, 880, 46), CharacterUiCatalog.Caption("customize"), title);
                // Returns at once because Close sets captions to null, and any later DrawCaption
                // in this pass would use it.
                if (DrawButton(new Rect(940, 22, 32, 32), "×", close))
                {
                    Close();
                    return;
                }
                for (int i = 0; i < 4; i++)
                {
                    // Tints the selected tab's caption; the colour is reset after the loop.
                    GUI.color = i == region ? new Color(1f, .78f, .56f) : Color.white;
                    if (DrawButton(new Rect(28 + i * 111, 82, 103, 38), CharacterUiCatalog.Caption(regionKeys[i]), button)) Select(i);
                }
                GUI.color = Color.white;

                if (region == (int)ReplayableCharacterRegion.Eyes)
                {
                    DrawEyes();
                }
                else
                {
                    Rect pickerRect = new Rect(28, 138, 340, 310);
                    Rect hueRect = new Rect(386, 138, 28, 310);
                    EnsureTextures();
                    GUI.DrawTexture(Physical(pickerRect), sv, ScaleMode.StretchToFill, false);
                    GUI.DrawTexture(Physical(hueRect), hues, ScaleMode.StretchToFill, false);
                    // Runs after the textures are drawn, but before the markers, so the markers
                    // show values changed by this event.
                    HandlePicker(pickerRect, hueRect, mouse);

                    GUI.color = Color.black;
                    // Saturation runs left to right and value runs bottom to top. For saturation
                    // 0.5 and value 0.25 the crosshair centre is (28 + 170, 138 + 0.75 × 310) =
                    // (198, 370.5).
                    float handleX = pickerRect.x + saturation * pickerRect.width;
                    float handleY = pickerRect.y + (1f - value) * pickerRect.height;
                    GUI.DrawTexture(Physical(new Rect(handleX - 6, handleY - 1, 12, 2)), Texture2D.whiteTexture);
                    GUI.DrawTexture(Physical(new Rect(handleX - 1, handleY - 6, 2, 12)), Texture2D.whiteTexture);
                    GUI.DrawTexture(Physical(new Rect(hueRect.x - 3, hueRect.y + (1f - hue) * hueRect.height - 2, hueRect.width + 6, 4)), Texture2D.whiteTexture);
                    GUI.color = draft[region];
                    // A swatch showing the current draft colour.
                    GUI.DrawTexture(Physical(new Rect(432, 138, 34, 310)), Texture2D.whiteTexture);
                    GUI.color = Color.white;

                    DrawLabel(new Rect(28, 472, 50, 34), "HEX", label);
                    Rect hexRect = Physical(new Rect(80, 470, 160, 36));
                    // Input is limited to 7 characters. Because the style is prepared with the
                    // typed text, each distinct text creates its own cache entry.
                    hex = GUI.TextField(hexRect, hex ?? "", 7, Prepare(hexRect, hex ?? "", input));
                    if (DrawButton(new Rect(250, 470, 122, 36), CharacterUiCatalog.Caption("ui_character_apply"), button))
                    {
                        // Besides parsing, the text must be exactly '#' plus six characters. This
                        // rejects shorthand or named colours that TryParseHtmlString would
                        // otherwise accept. Alpha is forced to opaque.
                        if (ColorUtility.TryParseHtmlString(hex, out Color parsed) && hex.Length == 7 && hex[0] == '#')
                        {
                            parsed.a = 1f;
                            draft[region] = parsed;
                            Select(region);
                        }
                        else
                        {
                            error = CharacterUiCatalog.Caption("ui_color_invalid");
                        }
                    }
                    if (DrawButton(new Rect(382, 470, 84, 36), CharacterUiCatalog.Caption("ui_character_reset"), button))
                    {
                        // Restores only this region from CharacterAppearance.Defaults().
                        draft[region] = CharacterAppearance.Defaults()[region];
                        Select(region);
                    }
                    // An error message takes the place of the usual note until Select or a picker
                    // drag clears it.
                    DrawLabel(new Rect(28, 518, 438, 48), error ?? CharacterUiCatalog.Caption("ui_character_color_note"), note);
                }

                GUI.Box(Physical(new Rect(492, 82, 480, 486)), GUIContent.none, panel);
                DrawLabel(new Rect(510, 96, 440, 28), CharacterUiCatalog.Caption("ui_character_preview"), label);
                if (preview?.Texture != null)
                    GUI.DrawTexture(Physical(new Rect(510, 132, 444, 418)), preview.Texture, ScaleMode.ScaleToFit, false);
                else
                    DrawLabel(new Rect(510, 230, 440, 80), CharacterUiCatalog.Caption("ui_character_loading"), note);
                // Each click adds ±25 degrees, which build up until the next LateUpdate.
                if (DrawButton(new Rect(510, 570, 55, 32), "‹", button)) rotationDelta -= 25f;
                if (DrawButton(new Rect(899, 570, 55, 32), "›", button)) rotationDelta += 25f;

                if (DrawButton(new Rect(28, 584, 210, 42), CharacterUiCatalog.Caption("back"), button)) { Close(); return; }
                if (DrawButton(new Rect(250, 584, 216, 42), CharacterUiCatalog.Caption("ui_character_save"), button))
                {
                    // SaveDraft closes the editor, so captions is null below; that is why the
                    // null-conditional is used there.
                    SaveDraft();
                }
                if (Event.current.type == EventType.Repaint)
                    captions?.DrawLayer(Physical(new Rect(0, 0, 1000, 650)));
            }
            finally
            {
                // Restored on every exit from the try, including the returns after Close.
                GUI.matrix = previousMatrix;
                GUI.color = previousColor;
                GUI.depth = previousDepth;
            }
        }

        private void DrawEyes()
        {
            // The left eye edits x and y, and the right eye edits z and w, through ref so the
            // sliders write straight into draftEyes.
            DrawEye(new Rect(28, 138, 438, 145), CharacterUiCatalog.Caption("ui_left_eye"), ref draftEyes.x, ref draftEyes.y);
            DrawEye(new Rect(28, 305, 438, 145), CharacterUiCatalog.Caption("ui_right_eye"), ref draftEyes.z, ref draftEyes.w);
            if (DrawButton(new Rect(28, 470, 210, 36), CharacterUiCatalog.Caption("ui_reset_left_eye"), button)) draftEyes.x = draftEyes.y = 0f;
            if (DrawButton(new Rect(250, 470, 216, 36), CharacterUiCatalog.Caption("ui_reset_right_eye"), button)) draftEyes.z = draftEyes.w = 0f;
            DrawLabel(new Rect(28, 518, 438, 48), CharacterUiCatalog.Caption("ui_eye_note"), note);
        }

        /// <summary>
        /// Both sliders are limited to ±EyeLookRules.Limit. The readouts are rounded to whole
        /// degrees in invariant culture, so they never show a locale-specific decimal separator.
        /// </summary>
        private void DrawEye(Rect box, string heading, ref float yaw, ref float pitch)
        {
            GUI.Box(Physical(box), GUIContent.none, panel);
            DrawLabel(new Rect(box.x + 12, box.y + 8, box.width - 24, 26), heading, label);
            DrawLabel(new Rect(box.x + 12, box.y + 45, 140, 26), CharacterUiCatalog.Caption("ui_eye_horizontal"), label);
            DrawLabel(new Rect(box.x + 12, box.y + 94, 140, 26), CharacterUiCatalog.Caption("ui_eye_vertical"), label);
            yaw = GUI.HorizontalSlider(Physical(new Rect(box.x + 160, box.y + 52, 195, 20)), yaw, -EyeLookRules.Limit, EyeLookRules.Limit);
            pitch = GUI.HorizontalSlider(Physical(new Rect(box.x + 160, box.y + 101, 195, 20)), pitch, -EyeLookRules.Limit, EyeLookRules.Limit);
            DrawLabel(new Rect(box.x + 365, box.y + 45, 60, 26), yaw.ToString("0", CultureInfo.InvariantCulture) + "°", label);
            DrawLabel(new Rect(box.x + 365, box.y + 94, 60, 26), pitch.ToString("0", CultureInfo.InvariantCulture) + "°", label);
        }

        /// <summary>
        /// The button is drawn with empty content and only supplies the background and click; the
        /// text is added through the caption layer.
        /// </summary>
        private static bool DrawButton(Rect rect, string text, GUIStyle style)
        {
            rect = Physical(rect);
            GUIStyle owned = Prepare(rect, text, style);
            bool clicked = GUI.Button(rect, GUIContent.none, owned);
            DrawCaption(rect, text, owned);
            return clicked;
        }

        private static void DrawLabel(Rect rect, string text, GUIStyle style)
        {
            rect = Physical(rect);
            DrawCaption(rect, text, Prepare(rect, text, style));
        }

        /// <summary>
        /// Copies the source style, scales its font size (at least 1) and padding by UiScale, then
        /// shrinks it to fit the rect. Example: a 20-point label at scale 1.15 starts at 23 points.
        /// The result is cached per source style, text and physical size.
        /// </summary>
        private static GUIStyle Prepare(Rect rect, string text, GUIStyle source)
        {
            Tuple<GUIStyle, string, float, float> key = Tuple.Create(source, text ?? "", rect.width, rect.height);
            if (!PreparedStyles.TryGetValue(key, out GUIStyle style))
            {
                style = new GUIStyle(source)
                {
                    fontSize = Mathf.Max(1, Mathf.RoundToInt(source.fontSize * UiScale)),
                    padding = Scaled(source.padding)
                };
                Fit(rect, text, style);
                PreparedStyles[key] = style;
            }
            return style;
        }

        /// <summary>
        /// Only acts on Repaint. A caption without a texture is neither layered nor recorded. The
        /// probe records text with rich-text tags removed.
        /// </summary>
        private static void DrawCaption(Rect rect, string text, GUIStyle style)
        {
            if (Event.current.type != EventType.Repaint) return;
            CharacterCaptionRenderer.Caption caption = captions.Get(rect, text, style);
            if (caption.Texture == null) return;
            captions.AddLayer(caption, rect, GUI.color);
            DrawnTexts.Add(new TextProbe
            {
                Text = Regex.Replace(text ?? "", "<[^>]*>", ""),
                Font = style.font,
                RenderIssues = caption.Issues,
                Fits = caption.Fits,
                Rect = rect,
                Caption = caption
            });
        }

        /// <summary>
        /// The font is chosen from the visible text, with tags removed. The size then drops one
        /// point at a time until the text fits, or until it reaches the floor max(6, round(10 ×
        /// scale)), which is 12 at scale 1.15. Wrapping styles are checked by height only;
        /// non-wrapping styles are checked by width and height.
        /// </summary>
        private static void Fit(Rect rect, string text, GUIStyle style)
        {
            string visible = Regex.Replace(text ?? "", "<[^>]*>", "");
            style.font = EditorFont(visible) ?? style.font;
            GUIContent content = new GUIContent(text);
            float width = rect.width;
            while (style.fontSize > Mathf.Max(6, Mathf.RoundToInt(10 * UiScale)) &&
                (style.wordWrap ? style.CalcHeight(content, width) > rect.height :
                style.CalcSize(content).x > width || style.CalcSize(content).y > rect.height))
                style.fontSize -= 1;
        }

        /// <summary>
        /// Non-dynamic fonts are returned unchanged. Each dynamic font is swapped for a size-20
        /// OS-font copy, created once and re-created if it has been destroyed. If creation fails,
        /// the source font is returned and nothing is cached, so the next call tries again.
        /// </summary>
        private static Font EditorFont(string text)
        {
            Font source = FontFallbackService.FontForText(text);
            if (source == null || !source.dynamic) return source;
            if (!EditorFonts.TryGetValue(source, out Font editor) || editor == null)
            {
                editor = Font.CreateDynamicFontFromOSFont(source.fontNames, 20);
                if (editor == null) return source;
                editor.name = "Replayable Owned Editor " + source.name;
                DontDestroyOnLoad(editor);
                EditorFonts[source] = editor;
            }
            return editor;
        }

        private static float UiScale => ScreenBounds(Screen.width, Screen.height).width / 1000f;
        /// <summary>
        /// Converts a logical rect to screen pixels, rounding each edge value separately. At scale
        /// 1.15 with origin (385, 166.25), the rect (28, 20, 880, 46) becomes (417, 189, 1012, 53).
        /// </summary>
        private static Rect Physical(Rect logical)
        {
            Rect screen = ScreenBounds(Screen.width, Screen.height);
            float scale = screen.width / 1000f;
            return new Rect(
                Mathf.RoundToInt(screen.x + logical.x * scale),
                Mathf.RoundToInt(screen.y + logical.y * scale),
                Mathf.RoundToInt(logical.width * scale),
                Mathf.RoundToInt(logical.height * scale));
        }

        private static RectOffset Scaled(RectOffset offset)
        {
            return new RectOffset(Mathf.RoundToInt(offset.left * UiScale),
                Mathf.RoundToInt(offset.right * UiScale),
                Mathf.RoundToInt(offset.top * UiScale),
                Mathf.RoundToInt(offset.bottom * UiScale));
        }

        /// <summary>
        /// A left mouse-down picks which area is being dragged, and mouse-up ends both drags. Only
        /// down and drag events change the colour, so a drag that starts outside both areas does
        /// nothing. Example: with the picker at x 28 and width 340, a mouse x of 198 gives
        /// saturation 0.5.
        /// </summary>
        private void HandlePicker(Rect rect, Rect bar, Vector2 mouse)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                draggingSV = rect.Contains(mouse);
                draggingHue = bar.Contains(mouse);
            }
            if (e.type == EventType.MouseUp)
            {
                draggingSV = draggingHue = false;
                return;
            }
            if (e.type != EventType.MouseDown && e.type != EventType.MouseDrag) return;
            if (draggingSV)
            {
                saturation = Mathf.Clamp01((mouse.x - rect.x) / rect.width);
                value = Mathf.Clamp01(1f - (mouse.y - rect.y) / rect.height);
            }
            else if (draggingHue)
            {
                // The hue grows from bottom to top, matching the marker drawn at (1 − hue).
                hue = Mathf.Clamp01(1f - (mouse.y - bar.y) / bar.height);
                textureHue = -1f;
            }
            else return;
            draft[region] = Color.HSVToRGB(hue, saturation, value);
            hex = "#" + ColorUtility.ToHtmlStringRGB(draft[region]);
            error = null;
            // Consuming the event stops other controls in this pass from also handling the drag.
            e.Use();
        }

        /// <summary>
        /// The hue strip is built once. The 192×192 saturation/value square is refilled only when
        /// the hue has moved more than 0.0001 since the last fill. Dividing by 191 makes the last
        /// row and column reach exactly 1. Row 0 is the bottom of a texture, which matches the
        /// picker's value and hue running upward.
        /// </summary>
        private void EnsureTextures()
        {
            if (sv == null) sv = new Texture2D(192, 192, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp };
            if (hues == null)
            {
                hues = new Texture2D(1, 192, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp };
                Color[] strip = new Color[192];
                for (int i = 0; i < 192; i++) strip[i] = Color.HSVToRGB(i / 191f, 1f, 1f);
                hues.SetPixels(strip);
                hues.Apply(false, false);
            }
            if (Mathf.Abs(textureHue - hue) < .0001f) return;
            Color[] pixels = new Color[192 * 192];
            for (int y = 0; y < 192; y++)
                for (int x = 0; x < 192; x++)
                    pixels[y * 192 + x] = Color.HSVToRGB(hue, x / 191f, y / 191f);
            sv.SetPixels(pixels);
            sv.Apply(false, false);
            textureHue = hue;
        }

        private void BuildStyles()
        {
            // Font sizes and the language may have changed, so cached styles and captions are
            // discarded first.
            PreparedStyles.Clear();
            captions?.Clear();
            ReforgedGuiTheme.Ensure();
            panel = new GUIStyle(ReforgedGuiTheme.Window);
            // Sizes are for the 1000-wide logical layout; Prepare scales them later.
            title = new GUIStyle(ReforgedGuiTheme.Title) { fontSize = 32 }; title.richText = true;
            label = new GUIStyle(ReforgedGuiTheme.Label) { fontSize = 20 }; label.richText = true;
            button = new GUIStyle(ReforgedGuiTheme.Button) { fontSize = 18 }; button.richText = true;
            button.wordWrap = label.wordWrap = false;
            input = new GUIStyle(ReforgedGuiTheme.Input) { fontSize = 20 };
            note = new GUIStyle(ReforgedGuiTheme.Label) { fontSize = 16, wordWrap = true }; note.richText = true;
            // Derived from the finished button style, with padding removed so the single glyph
            // stays centred.
            close = new GUIStyle(button) { padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter, fontSize = 20 };
            LocalizationService.ApplyGuiFont(panel, title, label, button, input, note, close);
            styleLanguage = LocalizationService.CurrentCode;
            styleScale = UiScale;
        }

        /// <summary>
        /// Besides the per-session objects, this releases the textures and the shared OS-font
        /// copies. The static instance is cleared only when it points to this component.
        /// </summary>
        private void OnDestroy()
        {
            preview?.Dispose();
            if (blocker != null) Destroy(blocker);
            if (sv != null) Destroy(sv);
            if (hues != null) Destroy(hues);
            captions?.Dispose();
            captions = null;
            foreach (Font font in EditorFonts.Values) if (font != null) Destroy(font);
            EditorFonts.Clear();
            if (instance == this) instance = null;
        }
    }

    /// <summary>
    /// Eye angles are in degrees and limited to ±45.
    /// </summary>
    internal static class EyeLookRules
    {
        internal const float Limit = 45f;
        /// <summary>
        /// NaN and infinities become 0; every other value is clamped to ±Limit.
        /// </summary>
        internal static float Clamp(float value) =>
            float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp(value, -Limit, Limit);
        internal static Vector4 Normalize(Vector4 value) =>
            new Vector4(Clamp(value.x), Clamp(value.y), Clamp(value.z), Clamp(value.w));
        /// <summary>
        /// Clamps, then writes four comma-separated integers in hundredths of a degree. Example:
        /// (10.5, −50, 0, 3) becomes "1050,-4500,0,300".
        /// </summary>
        internal static string Encode(Vector4 value)
        {
            value = Normalize(value);
            return string.Join(",", new[] { value.x, value.y, value.z, value.w }
                .Select(angle => Mathf.RoundToInt(angle * 100f).ToString(CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Accepts only four integers within ±4500, each with at most a sign. Spaces, decimals or
        /// out-of-range values fail instead of being clamped, and the output stays zero on failure.
        /// Example: "1050,-4500,0,300" gives (10.5, −45, 0, 3).
        /// </summary>
        internal static bool Decode(string text, out Vector4 angles)
        {
            angles = Vector4.zero;
            // Text longer than 27 characters is rejected before it is split.
            if (text == null || text.Length > 27) return false;
            string[] parts = text.Split(',');
            if (parts.Length != 4) return false;
            int[] values = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out values[i]) ||
                    values[i] < -4500 || values[i] > 4500) return false;
            }
            angles = new Vector4(values[0] / 100f, values[1] / 100f, values[2] / 100f, values[3] / 100f);
            return true;
        }
    }
}
