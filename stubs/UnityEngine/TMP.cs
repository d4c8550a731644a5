// Stand-in for the Unity engine: TextMesh Pro text with font assets, glyph tables, rich-text parsing and a simple character layout (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Imitates TextMesh Pro's font assets, fallback character lookup and text components. The text
    /// component handles only the size, color and br rich-text tags, wraps only at spaces, and
    /// fills character info with per-character boxes; it never builds a mesh.
    /// </summary>
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum FontWeight { Regular = 400 }
    public enum TextAlignmentOptions { Center = 514, MidlineLeft = 4097, Midline = 4098 }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate = 3 }
    public enum TMP_TextElementType { Character }
    public enum AtlasPopulationMode { Static }

    public class TMP_TextElement
    {
        public uint unicode { get; set; }
        public uint glyphIndex { get; set; }
    }

    public class TMP_Character : TMP_TextElement
    {
        public TMP_Character() { }
        public TMP_Character(uint unicode, uint glyphIndex) { this.unicode = unicode; this.glyphIndex = glyphIndex; }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public TMP_TextElementType elementType;
        public TMP_TextElement textElement;
        public bool isVisible;
        public float pointSize;
        public Color32 color;
        public Vector3 bottomLeft, topRight;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public Texture2D[] atlasTextures = Array.Empty<Texture2D>();
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public float normalStyle, boldStyle = 0.75f;
        public List<TMP_FontAsset> fallbackFontAssetTable;
        public List<TMP_Character> characterTable { get; private set; } = new();
        public Dictionary<uint, TMP_Character> characterLookupTable { get; private set; } = new();
        public void ReadFontAssetDefinition() { characterLookupTable = new(); foreach (var c in characterTable) characterLookupTable[c.unicode] = c; }
        public bool HasCharacters(string text, out uint[] missingCharacters)
        {
            missingCharacters = (text ?? "").Where(c => !char.IsControl(c) && !characterLookupTable.ContainsKey(c)).Select(c => (uint)c).Distinct().ToArray();
            return missingCharacters.Length == 0;
        }
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset font;
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                // The default font is built in code from code points 0x20 to 0x24F, skipping 0x7F
                // to 0x9F, and each glyph index equals its code point. TextMesh Pro loads this
                // font from its settings resource instead.
                if (font == null)
                {
                    font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    font.name = "LiberationSans SDF";
                    font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                    for (uint c = 0x20; c < 0x250; c++) if (c < 0x7F || c > 0x9F) font.characterTable.Add(new TMP_Character(c, c));
                    font.ReadFontAssetDefinition();
                }
                return font;
            }
        }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new();
    }

    public static class TMP_FontAssetUtilities
    {
        public static TMP_Character GetCharacterFromFontAsset(uint unicode, TMP_FontAsset sourceFontAsset, bool includeFallbacks, FontStyles fontStyle, FontWeight fontWeight, out bool isAlternativeTypeface)
        {
            // Font style and weight are ignored and no alternative typeface is ever reported,
            // unlike TextMesh Pro, which can pick a bold or weighted typeface.
            isAlternativeTypeface = false;
            return Find(unicode, sourceFontAsset, includeFallbacks, new HashSet<TMP_FontAsset>());
        }
        public static TMP_Character GetCharacterFromFontAssets(uint unicode, TMP_FontAsset sourceFontAsset, List<TMP_FontAsset> fontAssets, bool includeFallbacks, FontStyles fontStyle, FontWeight fontWeight, out bool isAlternativeTypeface)
        {
            isAlternativeTypeface = false; var seen = new HashSet<TMP_FontAsset>();
            return fontAssets?.Select(f => Find(unicode, f, includeFallbacks, seen)).FirstOrDefault(c => c != null);
        }
        static TMP_Character Find(uint unicode, TMP_FontAsset font, bool fallbacks, HashSet<TMP_FontAsset> seen)
        {
            if (font == null || !seen.Add(font)) return null;
            if (font.characterLookupTable.TryGetValue(unicode, out var c)) return c;
            return fallbacks ? font.fallbackFontAssetTable?.Select(f => Find(unicode, f, true, seen)).FirstOrDefault(x => x != null) : null;
        }
    }

    public class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tag = new(@"<(/?)([a-z-]+)(?:[=:]""?([^"">]*)""?)?[^>]*>", RegexOptions.IgnoreCase);
        string content = "";
        public TMP_Text() { font = TMP_Settings.defaultFontAsset; }
        public virtual string text { get => content; set { if (content != (value ?? "")) { content = value ?? ""; havePropertiesChanged = true; } } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial => font?.material;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public bool havePropertiesChanged { get; set; }
        public bool isTextOverflowing { get; private set; }
        public TMP_TextInfo textInfo { get; } = new();
        public Mesh mesh { get; } = new() { name = "TextMeshPro Mesh" };

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = Parse(text, fontSize).GroupBy(g => g.line).ToArray();
            float w = lines.Length == 0 ? 0 : lines.Max(l => l.Sum(g => GUIStyle.Advance(g.character, g.pointSize)));
            return new Vector2(w + margin.x + margin.z, Math.Max(1, lines.Length) * fontSize * 1.2f + margin.y + margin.w);
        }

        /// <summary>
        /// Only textInfo, the overflow flag and the change flag are updated; the mesh stays empty,
        /// whereas TextMesh Pro builds the text geometry. Alignment, auto-sizing and overflow modes
        /// are not applied, so lines always start at the left and top edges.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var glyphs = Parse(content, fontSize);
            var r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, float.PositiveInfinity, float.PositiveInfinity);
            if (textInfo.characterInfo.Length < glyphs.Count) textInfo.characterInfo = new TMP_CharacterInfo[Math.Max(8, glyphs.Count * 2)];
            float x = r.xMin + margin.x, top = r.yMax - margin.y; int line = 0; float widest = 0, bottom = top;
            for (int i = 0; i < glyphs.Count; i++)
            {
                var g = glyphs[i];
                if (g.line != line) { line = g.line; x = r.xMin + margin.x; }
                float adv = GUIStyle.Advance(g.character, g.pointSize), lineTop = top - line * fontSize * 1.2f;
                var element = TMP_FontAssetUtilities.GetCharacterFromFontAsset(g.character, font, true, fontStyle, fontWeight, out _)
                    ?? TMP_FontAssetUtilities.GetCharacterFromFontAssets(g.character, font, TMP_Settings.fallbackFontAssets, true, fontStyle, fontWeight, out _);
                textInfo.characterInfo[i] = new TMP_CharacterInfo
                {
                    character = g.character, index = g.index, elementType = TMP_TextElementType.Character, textElement = element, pointSize = g.pointSize, color = g.color,
                    isVisible = !char.IsWhiteSpace(g.character) && element != null, bottomLeft = new Vector3(x, lineTop - g.pointSize, 0), topRight = new Vector3(x + adv, lineTop, 0)
                };
                x += adv; widest = Math.Max(widest, x - r.xMin + margin.z); bottom = Math.Min(bottom, lineTop - g.pointSize);
            }
            textInfo.characterCount = glyphs.Count;
            isTextOverflowing = glyphs.Count > 0 && (widest > r.width + 0.01f || r.yMin > bottom - margin.w + 0.01f);
            havePropertiesChanged = false;
        }

        List<(char character, int index, int line, float pointSize, Color32 color)> Parse(string value, float baseSize)
        {
            var result = new List<(char, int, int, float, Color32)>();
            var sizes = new Stack<float>(); var colors = new Stack<Color32>(); float size = baseSize; Color32 color = this.color; int line = 0;
            value ??= "";
            for (int i = 0; i < value.Length; i++)
            {
                if (richText && value[i] == '<' && Tag.Match(value, i) is { Success: true } m && m.Index == i)
                {
                    string name = m.Groups[2].Value.ToLowerInvariant(), arg = m.Groups[3].Value.Trim();
                    bool close = m.Groups[1].Value == "/";
                    if (name == "size") { if (close) size = sizes.Count > 0 ? sizes.Pop() : baseSize; else { sizes.Push(size); size = arg.EndsWith("%") && float.TryParse(arg.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? baseSize * p / 100f : float.TryParse(arg.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : size; } }
                    else if (name == "color") { if (close) color = colors.Count > 0 ? colors.Pop() : (Color32)this.color; else { colors.Push(color); if (ColorUtility.TryParseHtmlString(arg, out var c)) color = c; } }
                    else if (name == "br") line++;
                    i += m.Length - 1;
                    continue;
                }
                if (value[i] == '\n') { line++; continue; }
                if (char.IsControl(value[i])) continue;
                result.Add((value[i], i, line, size, color));
            }
            if (enableWordWrapping && rectTransform != null && rectTransform.rect.width > 0) Wrap(result, rectTransform.rect.width - margin.x - margin.z);
            return result;
        }

        static void Wrap(List<(char character, int index, int line, float pointSize, Color32 color)> gs, float width)
        {
            int extra = 0, origLine = -1, start = 0; float x = 0;
            for (int i = 0; i < gs.Count; i++)
            {
                if (gs[i].line != origLine) { origLine = gs[i].line; x = 0; start = i; }
                gs[i] = gs[i] with { line = gs[i].line + extra };
                x += GUIStyle.Advance(gs[i].character, gs[i].pointSize);
                if (x <= width || i == start) continue;
                int sp = gs.FindLastIndex(i - 1, i - start, g => g.character == ' ');
                if (sp < 0) continue;
                extra++; x = 0; start = sp + 1;
                for (int k = sp + 1; k <= i; k++) { gs[k] = gs[k] with { line = gs[k].line + 1 }; x += GUIStyle.Advance(gs[k].character, gs[k].pointSize); }
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        public TextMeshPro() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
    }

    public class TMP_InputField : Selectable
    {
        /// <summary>
        /// Assigning text here raises no onValueChanged, unlike TextMesh Pro's input field, which
        /// passes the new text to its listeners.
        /// </summary>
        public string text { get; set; } = "";
        public int caretPosition { get; set; }
        public UnityEngine.Events.UnityEvent<string> onValueChanged { get; set; } = new();
    }
}
