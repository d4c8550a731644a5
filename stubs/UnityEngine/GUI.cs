// Stand-in for the Unity engine: immediate-mode GUI (draws nothing; controls return the values given to them).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter, MiddleRight, LowerLeft }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7 }

    public class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = (EventType)12;
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public string[] fontNames { get; set; } = Array.Empty<string>();
        public bool dynamic { get; private set; }
        public int fontSize { get; private set; }
        public Material material { get; set; }
        /// <summary>
        /// The result comes from a fixed code-point cutoff, not from the font's glyphs as in Unity.
        /// </summary>
        public bool HasCharacter(char c) => c < 0x250;
        /// <summary>
        /// This method does nothing here, while Unity renders the requested characters into the
        /// font texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.FirstOrDefault() ?? "") { fontNames = fontnames, dynamic = true, fontSize = size };
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0, 0, 0, 1);
        internal GUIStyleState Copy() => new() { background = background, textColor = textColor };
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        public GUIStyleState onHover { get; set; } = new();
        public GUIStyleState onActive { get; set; } = new();
        public GUIStyleState onFocused { get; set; } = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }
        float Size => fontSize > 0 ? fontSize : 13;
        /// <summary>
        /// With richText on, every span between angle brackets is stripped before measuring,
        /// whether or not Unity would recognise it as a tag.
        /// </summary>
        string Visible(GUIContent c) => richText ? System.Text.RegularExpressions.Regex.Replace(c?.text ?? "", "<[^>]*>", "") : c?.text ?? "";
        internal static float Advance(char c, float size) => (c > 0x2E80 ? 1f : c == ' ' ? 0.3f : 0.55f) * size;
        float Width(string line) => line.Sum(ch => Advance(ch, Size));
        /// <summary>
        /// Size is estimated from fixed per-character advances, not from the font's glyph metrics
        /// as in Unity. With fontSize 0 the size is taken as 13, so "ab" is 2 × 0.55 × 13 = 14.3
        /// wide and one line is 1.2 × 13 = 15.6 high, plus padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Visible(content).Split('\n');
            return new Vector2(lines.Max(Width) + padding.horizontal, lines.Length * Size * 1.2f + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            float inner = Math.Max(1f, width - padding.horizontal); int count = 0;
            foreach (var line in Visible(content).Split('\n'))
            {
                float x = 0; count++;
                foreach (var word in line.Split(' '))
                {
                    float w = Width(word + " ");
                    if (x > 0 && x + w > inner) { count++; x = 0; }
                    x += w;
                }
            }
            return count * Size * 1.2f + padding.vertical;
        }
    }

    public class GUISkin : Object
    {
        public Font font { get; set; } = Font.CreateDynamicFontFromOSFont("Arial", 16);
        public GUIStyle box { get; set; } = new() { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle button { get; set; } = new() { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; set; } = new() { name = "label", wordWrap = true };
        public GUIStyle textField { get; set; } = new() { name = "textfield" };
    }

    public sealed class GUILayoutOption { }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin skinField;
        public static GUISkin skin { get => skinField ??= new GUISkin(); set => skinField = value; }
        public static Color color { get; set; } = new Color(1, 1, 1, 1);
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void Label(Rect position, string text, GUIStyle style = null) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style = null) { }
        public static void Box(Rect position, string text, GUIStyle style = null) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style = null) { }
        /// <summary>
        /// A click is never reported, unlike Unity, which returns true when the button is clicked.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style = null) => false;
        public static bool Button(Rect position, GUIContent content, GUIStyle style = null) => false;
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => text;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        /// <summary>
        /// The window function is called once, right away, and the rect comes back unchanged; in
        /// Unity the returned rect moves when the window is dragged.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) { func?.Invoke(id); return clientRect; }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        static readonly GUILayoutOption option = new();
        /// <summary>
        /// Every option factory returns the same shared instance and drops its argument, so options
        /// carry no width, height or expand setting, unlike Unity's.
        /// </summary>
        public static GUILayoutOption Width(float width) => option;
        public static GUILayoutOption Height(float height) => option;
        public static GUILayoutOption ExpandWidth(bool expand) => option;
        public static GUILayoutOption ExpandHeight(bool expand) => option;
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => value;
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => text;
        public static string PasswordField(string password, char maskChar, int maxLength, GUIStyle style, params GUILayoutOption[] options) => password;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}
