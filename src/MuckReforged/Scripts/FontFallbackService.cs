/*
 * Finds fonts that can draw the text of Unity UI labels and fills the gaps. For TextMeshPro
 * labels, Apply strips rich-text markup and asks TMP's fallback chain for each visible scalar. It
 * builds runtime SDF atlas pages from font files on disk for anything missing, up to eight pages
 * per file, and appends them to the label font's fallback table. For legacy Text labels it swaps
 * in the first cached OS font that has every character. EnsureInitialized lazily registers bundled
 * .ttf files with GDI on Windows, collects font file paths and creates dynamic OS fonts. A shared
 * revision counter decides when labels must rebuild their meshes, and Shutdown unhooks and
 * destroys the generated atlases and unregisters the fonts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged;

internal static class FontFallbackService
{
    /// <summary>
    /// Per-label record of the fontRevision value that was current when that label's mesh was last
    /// rebuilt.
    /// </summary>
    private sealed class GlyphRevision
    {
        internal int Revision;
    }

    // Private GDI font registration: visible to Unity, not installed for the OS.
    private const uint FrPrivate = 0x10;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int AddFontResourceEx(string fileName, uint flags, IntPtr reserved);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool RemoveFontResourceEx(string fileName, uint flags, IntPtr reserved);

    /// <summary>
    /// Dynamic OS fonts keyed case-insensitively by candidate family name; filled once by
    /// EnsureInitialized.
    /// </summary>
    private static readonly Dictionary<string, Font> Fonts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Atlas pages per font file path; a file gets its first page when glyphs are first needed, and
    /// another only when its last page overflows.
    /// </summary>
    private static readonly Dictionary<string, List<FileFontAtlas>> FileAtlases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Files whose atlas construction or filling threw; Apply skips them until Shutdown clears this
    /// set.
    /// </summary>
    private static readonly HashSet<string> FailedFontFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Comma-joined hex lists of missing scalars already logged, so each distinct set is warned
    /// about once.
    /// </summary>
    private static readonly HashSet<string> ReportedMissing = [];
    /// <summary>
    /// Scalars that every usable font file was found to lack; Apply filters them out first so they
    /// don't start another pass over the files.
    /// </summary>
    private static readonly HashSet<uint> NoFontHas = [];
    /// <summary>
    /// Ordered search list for Apply: registered bundled files first, then the system font files
    /// that exist.
    /// </summary>
    private static readonly List<string> FontFiles = [];
    /// <summary>
    /// TMP font assets whose fallback tables received atlas pages; Shutdown removes those entries
    /// again.
    /// </summary>
    private static readonly HashSet<TMP_FontAsset> ExtendedFonts = [];
    /// <summary>
    /// Paths successfully registered with AddFontResourceEx, kept so Shutdown can unregister them
    /// with the same flag.
    /// </summary>
    private static readonly List<string> RegisteredFontFiles = [];
    /// <summary>
    /// Weak keys let destroyed labels be collected without any explicit cleanup here.
    /// </summary>
    private static readonly ConditionalWeakTable<TMP_Text, GlyphRevision> LabelRevisions = new();
    private static bool initialized;
    private static Font guiFont;
    /// <summary>
    /// Bumped whenever a page gains characters or a page is linked as a fallback; any label whose
    /// stored revision differs is rebuilt.
    /// </summary>
    private static int fontRevision;
    internal static Font GuiFont => guiFont;

    /// <summary>
    /// Takes the first candidate family for the code that was loaded into Fonts. If none was, it
    /// uses whichever cached font enumerates first, or null when nothing loaded.
    /// </summary>
    internal static void SelectLanguage(string code)
    {
        EnsureInitialized();
        guiFont = Candidates(code).Select(name => Fonts.TryGetValue(name, out var font) ? font : null)
            .FirstOrDefault(font => font != null) ?? Fonts.Values.FirstOrDefault();
    }

    internal static void Apply(TMP_Text label)
    {
        // Null labels, labels without a font and empty text return before anything is measured or
        // rebuilt.
        if (label == null || label.font == null || string.IsNullOrEmpty(label.text)) return;
        // Rich-text tags are markup, not glyph slots. Only visible scalars are shared atlas entries.
        string visibleText = VisibleText(label);
        uint[] missing = MissingGlyphs(label.font, visibleText, label.fontStyle, label.fontWeight);
        // Drops scalars already known to be absent from every file, so only glyphs that might
        // still be found drive the atlas pass.
        if (missing.Length > 0 && NoFontHas.Count > 0) missing = missing.Where(code => !NoFontHas.Contains(code)).ToArray();
        // TMP measures with character-info caches. Refresh after making glyphs valid, whether a
        // label changed content or retained its text while a new loader font became active.
        if (missing.Length == 0) { RefreshFontMesh(label); return; }

        // Font discovery is deferred until a label actually lacks glyphs.
        EnsureInitialized();
        // Install loader-owned file-backed fallback atlases before layout when visible text needs
        // bundled/OS glyphs. Do not preempt an EN/JA/ZH font asset that already covers the text; this
        // lets every loader consistently follow Options -> Language instead of Win10 display language.
        foreach (string fontFile in FontFiles)
        {
            if (FailedFontFiles.Contains(fontFile)) continue;
            try
            {
                // Gets or creates the page list for this file; the assignment expression also
                // stores the new empty list in the dictionary.
                List<FileFontAtlas> pages = FileAtlases.TryGetValue(fontFile, out List<FileFontAtlas> cachedPages) ? cachedPages : FileAtlases[fontFile] = [];
                // Every page is no larger than Unity's 2K atlas cap.
                if (pages.Count == 0) pages.Add(new FileFontAtlas(fontFile));
                // pages.Count is re-read each iteration, so a page appended at the bottom of this
                // loop is filled in the same pass.
                for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
                {
                    FileFontAtlas atlas = pages[pageIndex];
                    int characterCount = atlas.Asset.characterTable.Count;
                    // Add returns true when at least one glyph could not be packed into this
                    // page's texture.
                    bool full = atlas.Add(missing);
                    // A grown character table means labels already built may now resolve more
                    // glyphs, so their meshes must be refreshed.
                    if (atlas.Asset.characterTable.Count != characterCount) fontRevision++;
                    label.font.fallbackFontAssetTable ??= [];
                    // Empty pages are not linked, so a file that lacks every requested scalar adds
                    // nothing to the fallback chain.
                    if (atlas.Asset.characterTable.Count > 0 && !label.font.fallbackFontAssetTable.Contains(atlas.Asset))
                    {
                        label.font.fallbackFontAssetTable.Add(atlas.Asset);
                        ExtendedFonts.Add(label.font);
                        fontRevision++;
                    }
                    label.havePropertiesChanged = true;
                    // Re-queries the whole chain, since glyphs may now come from this page, an
                    // earlier page or another file's page.
                    missing = MissingGlyphs(label.font, visibleText, label.fontStyle, label.fontWeight);
                    if (missing.Length == 0) { RefreshFontMesh(label); return; }
                    // A new page is opened only when the last page overflowed and the file has
                    // fewer than eight pages. A full earlier page just hands over to the next
                    // existing page.
                    if (full && pageIndex == pages.Count - 1 && pages.Count < 8) pages.Add(new FileFontAtlas(fontFile));
                }
            }
            catch (Exception error)
            {
                // The file is disabled for the rest of the session; the loop moves to the next
                // file, and missing keeps the last successful query's result.
                FailedFontFiles.Add(fontFile);
                Plugin.Log.LogWarning($"File-backed TMP font failed: {fontFile}: {error.GetBaseException().Message}");
            }
        }
        foreach (uint code in missing)
        {
            // A scalar is marked hopeless only if every file either failed or has a page that
            // recorded it as lacking. A file with no pages yet prevents the mark, and with no font
            // files at all every leftover scalar is marked.
            if (FontFiles.All(path => FailedFontFiles.Contains(path) ||
                  (FileAtlases.TryGetValue(path, out List<FileFontAtlas> pages) && pages.Any(page => page.Lacks(code)))))
                NoFontHas.Add(code);
        }

        // Example: leftovers 0x0E01 and 0x1F600 give the key "0E01,1F600"; X4 pads to at least
        // four hex digits.
        string missingKey = string.Join(",", missing.Select(code => code.ToString("X4", CultureInfo.InvariantCulture)));
        if (missing.Length > 0 && ReportedMissing.Add(missingKey))
            Plugin.Log.LogWarning($"TMP glyphs still missing for {label.name}: {missingKey}");
        // Runs even when glyphs stay missing, so the label still shows whatever coverage was
        // gained.
        RefreshFontMesh(label);
    }

    private static void RefreshFontMesh(TMP_Text label)
    {
        // A label seen for the first time gets Revision 0, so it is rebuilt only once fontRevision
        // has moved past 0. After that, each label is rebuilt at most once per revision.
        GlyphRevision revision = LabelRevisions.GetOrCreateValue(label);
        if (revision.Revision == fontRevision) return;
        label.havePropertiesChanged = true;
        label.ForceMeshUpdate(false, true);
        revision.Revision = fontRevision;
    }
    private static string VisibleText(TMP_Text label)
    {
        // Without rich text, the raw string is exactly what TMP lays out.
        if (!label.richText) return label.text ?? string.Empty;
        // Unclosed tags are outside Unity's parser too. Do not turn malformed markup into literal
        // visible glyphs (including ')' after an unclosed color tag).
        return Regex.Replace(label.text ?? string.Empty,
            @"<noparse>([\s\S]*?)(?:</noparse>|$)|</?(?:b|i|u|s|color|size|font|material|sprite|link|align|alpha|cspace|mspace|indent|line-indent|line-height|margin|margin-left|margin-right|mark|nobr|pos|rotate|space|voffset|width|sub|sup|lowercase|uppercase|allcaps|smallcaps|font-weight|gradient|style|br|page)(?=\s|=|>)(?:""[^""]*""|'[^']*'|[^>])*>",
            match => match.Groups[1].Success ? match.Groups[1].Value : string.Empty,
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Control characters are skipped, but spaces are kept. Valid surrogate pairs become one
    /// scalar, a lone surrogate becomes U+FFFD, and duplicates are removed in first-seen order.
    /// Example: "a😀a" gives [0x61, 0x1F600].
    /// </summary>
    internal static uint[] UnicodeScalars(string value)
    {
        if (string.IsNullOrEmpty(value)) return [];
        List<uint> values = [];
        for (int index = 0; index < value.Length; index++)
        {
            char character = value[index];
            if (char.IsControl(character)) continue;
            // The pre-increment consumes the low surrogate so the loop does not visit it again.
            if (char.IsHighSurrogate(character) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                values.Add((uint)char.ConvertToUtf32(character, value[++index]));
            else values.Add(char.IsSurrogate(character) ? 0xFFFDu : character);
        }
        return values.Distinct().ToArray();
    }

    /// <summary>
    /// Each scalar is looked up in the label font with its own fallbacks, then TMP's global
    /// fallback list, then the default font asset; only scalars none of them resolves are returned.
    /// </summary>
    private static uint[] MissingGlyphs(TMP_FontAsset font, string value, FontStyles style, FontWeight weight)
    {
        // GetCharacterFromFontAsset follows TMP's asset+global fallback chain.
        List<uint> missing = [];
        foreach (uint unicode in UnicodeScalars(value))
        {
            TMP_Character glyph = TMP_FontAssetUtilities.GetCharacterFromFontAsset(unicode, font, true, style, weight, out _);
            if (glyph == null && TMP_Settings.fallbackFontAssets != null)
                glyph = TMP_FontAssetUtilities.GetCharacterFromFontAssets(unicode, font, TMP_Settings.fallbackFontAssets, true, style, weight, out _);
            if (glyph == null && TMP_Settings.defaultFontAsset != null)
                glyph = TMP_FontAssetUtilities.GetCharacterFromFontAsset(unicode, TMP_Settings.defaultFontAsset, true, style, weight, out _);
            if (glyph == null) missing.Add(unicode);
        }
        return missing.ToArray();
    }

    internal static uint[] MissingGlyphs(TMP_Text label)
    {
        // A null label or font reports U+FFFD as missing, so callers get a failure instead of an
        // empty list.
        if (label == null || label.font == null) return [0xFFFD];
        return MissingGlyphs(label.font, VisibleText(label), label.fontStyle, label.fontWeight);
    }

    /// <summary>
    /// Applies fallbacks and forces a full mesh rebuild, then collects two kinds of error. The
    /// first is scalars still unresolved. The second is rendered characters in 0x2E80–0xD7AF whose
    /// element is absent, maps to another scalar, uses glyph index 0 or is invisible.
    /// </summary>
    internal static string[] ValidateRenderedGlyphs(TMP_Text label)
    {
        var errors = new List<string>();
        if (label == null) return ["TMP label is null"];
        Apply(label);
        label.ForceMeshUpdate(true, true);
        foreach (uint missing in MissingGlyphs(label)) errors.Add("Missing U+" + missing.ToString("X4"));
        for (int index = 0; index < label.textInfo.characterCount; index++)
        {
            TMP_CharacterInfo glyph = label.textInfo.characterInfo[index];
            // This fixture intentionally has no visible markup, so character info is 1:1 with text.
            if (glyph.elementType != TMP_TextElementType.Character || glyph.index >= label.text.Length) continue;
            char expected = label.text[glyph.index];
            if (expected >= 0x2E80 && expected <= 0xD7AF && (glyph.textElement == null ||
                glyph.textElement.unicode != expected ||
                glyph.textElement.glyphIndex == 0 || !glyph.isVisible))
                errors.Add("Rendered replacement/hidden glyph at " + glyph.index + ": expected U+" + ((int)expected).ToString("X4"));
        }
        return errors.ToArray();
    }

    internal static void Apply(Text label)
    {
        // Returns when the current font already covers the text; if BestFont finds nothing, the
        // label keeps its font.
        if (label == null || Supports(label.font, label.text)) return;
        // A disabled Text component retains a font but no mesh generator. Without this final
        // display, switching to a missing EN/JA/ZH asset leaves English favorite/menu labels blank.
        Font font = BestFont(label.text);
        // Fonts is only filled after EnsureInitialized has run through SelectLanguage, FontForText
        // or a TMP Apply; before that, BestFont can only return guiFont or null.
        if (font != null) label.font = font;
    }

    /// <summary>
    /// Order matters: pages are first unlinked from the TMP assets that received them, then their
    /// textures, materials and assets are destroyed. Only after that are the caches cleared and the
    /// bundled fonts unregistered.
    /// </summary>
    internal static void Shutdown()
    {
        // Do not destroy shared fallback assets owned by the active scene during graceful exit;
        // both the menu and live HUD font tables can still reference them.
        foreach (TMP_FontAsset asset in ExtendedFonts)
        {
            // Only entries that are pages built here are removed; other fallbacks the asset holds
            // are left in place.
            if (asset != null && asset.fallbackFontAssetTable != null)
                asset.fallbackFontAssetTable.RemoveAll(entry =>
                    FileAtlases.Values.SelectMany(pages => pages).Any(page => page.Asset == entry));
        }
        ExtendedFonts.Clear();
        foreach (TMP_FontAsset atlas in FileAtlases.Values.SelectMany(pages => pages).Select(page => page.Asset))
        {
            if (atlas == null) continue;
            // Textures and material are destroyed separately because destroying the asset does not
            // take them with it.
            if (atlas.atlasTextures != null) foreach (var texture in atlas.atlasTextures) if (texture != null) UnityEngine.Object.Destroy(texture);
            if (atlas.material != null) UnityEngine.Object.Destroy(atlas.material);
            UnityEngine.Object.Destroy(atlas);
        }
        FileAtlases.Clear();
        FailedFontFiles.Clear();
        ReportedMissing.Clear();
        NoFontHas.Clear();
        FontFiles.Clear();
        // Registration only happened on Windows, so unregistering is gated the same way and uses
        // the same private flag.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            foreach (string path in RegisteredFontFiles) RemoveFontResourceEx(path, FrPrivate, IntPtr.Zero);
        RegisteredFontFiles.Clear();
    }

    /// <summary>
    /// Unity's overloaded null comparison reports destroyed assets as null, so this drops them from
    /// the set.
    /// </summary>
    internal static void PruneDestroyedOverlays() => ExtendedFonts.RemoveWhere(font => font == null);

    internal static bool Supports(Font font, string value)
    {
        // A null font never supports anything; a non-null font supports null or empty text.
        if (font == null || string.IsNullOrEmpty(value)) return font != null;
        // Checks per UTF-16 char, so each half of a surrogate pair is tested on its own;
        // whitespace and control characters are ignored.
        foreach (char character in value)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character)) continue;
            if (!font.HasCharacter(character)) return false;
        }
        return true;
    }

    private static Font BestFont(string value)
    {
        // Prefers the language-selected GUI font, then the first cached font that covers every
        // character; returns null if none does.
        if (Supports(guiFont, value)) return guiFont;
        return Fonts.Values.FirstOrDefault(font => Supports(font, value));
    }

    internal static Font FontForText(string value)
    {
        EnsureInitialized();
        return BestFont(value);
    }

    private static void EnsureInitialized()
    {
        if (initialized) return;
        // Set before the work, so an exception below still leaves setup marked as done and it is
        // not retried; the catch only logs.
        initialized = true;
        try
        {
            RegisterBundledFonts();
            // Bundled files go first, so Apply tries them before system files.
            FontFiles.AddRange(RegisteredFontFiles.Where(File.Exists));
            string fontDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            // These system font files are appended in this order when present and not already
            // listed.
            foreach (string file in new[] { "malgun.ttf", "YuGothR.ttc", "msgothic.ttc", "msyh.ttc", "msjh.ttc", "simsun.ttc", "segoeui.ttf", "arial.ttf", "tahoma.ttf", "Nirmala.ttf", "Nirmala.ttc", "LeelawUI.ttf" })
            {
                string path = Path.Combine(fontDirectory, file);
                if (File.Exists(path) && !FontFiles.Contains(path)) FontFiles.Add(path);
            }

            HashSet<string> installed = new(Font.GetOSInstalledFontNames(), StringComparer.OrdinalIgnoreCase);
            // Every candidate family of every language code is tried once; ToArray snapshots the
            // names before fonts are created.
            foreach (string name in LocalizationService.Codes.SelectMany(Candidates).Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
            {
                // The two bundled family names bypass the installed-name check. The font created
                // for them must still contain the probe character, or it is dropped.
                bool isBundledKorean = name.Equals("Gmarket Sans TTF", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("G마켓 산스 TTF", StringComparison.OrdinalIgnoreCase);
                if (!installed.Contains(name) && !isBundledKorean) continue;
                if (Fonts.ContainsKey(name)) continue;
                Font font = Font.CreateDynamicFontFromOSFont(name, 20);
                if (font == null || (isBundledKorean && !font.HasCharacter('한'))) continue;
                font.name = "Muck Reforged " + name;
                // Kept across scene loads because the cache outlives any single scene.
                UnityEngine.Object.DontDestroyOnLoad(font);
                Fonts[name] = font;
            }
            bool hasBundledKorean = Fonts.ContainsKey("Gmarket Sans TTF") || Fonts.ContainsKey("G마켓 산스 TTF");
            Plugin.Log.LogInfo($"Loaded {Fonts.Count} multilingual font(s); bundled Gmarket Sans={(hasBundledKorean ? "ready" : "unavailable")}.");
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("Could not initialize multilingual fonts: " + error.Message);
        }
    }


    /// <summary>
    /// Windows only. Each .ttf in the asset folders next to the plugin assembly or under the plugin
    /// root is registered privately once. Directories are deduplicated case-insensitively, and
    /// registration failures are logged and skipped.
    /// </summary>
    private static void RegisterBundledFonts()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        string assembly = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;
        string[] directories =
        [
            Path.Combine(assembly, "MuckReplayableAssets", "Fonts"),
            Path.Combine(BepInEx.Paths.PluginPath, "MuckReplayableAssets", "Fonts"),
            Path.Combine(assembly, "MuckReforgedAssets", "Fonts"),
            Path.Combine(BepInEx.Paths.PluginPath, "MuckReforgedAssets", "Fonts")
        ];
        foreach (string directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(directory)) continue;
            foreach (string path in Directory.GetFiles(directory, "*.ttf"))
            {
                if (RegisteredFontFiles.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                // AddFontResourceEx returns the number of fonts added; zero means the file was not
                // registered.
                if (AddFontResourceEx(path, FrPrivate, IntPtr.Zero) > 0)
                    RegisteredFontFiles.Add(path);
                else Plugin.Log.LogWarning("Could not register bundled font: " + path);
            }
        }
    }

    /// <summary>
    /// Family names tried in order for a language code; any other code gets the default list.
    /// </summary>
    private static string[] Candidates(string code) => code switch
    {
        "ko" => ["Gmarket Sans TTF", "G마켓 산스 TTF", "Malgun Gothic", "Noto Sans KR", "Gulim", "Arial"],
        "ja" => ["Yu Gothic", "Meiryo", "MS Gothic", "Arial"],
        "zh-CN" => ["Microsoft YaHei", "SimSun", "Arial"],
        "zh-TW" => ["Microsoft JhengHei", "MingLiU", "Arial"],
        "ar" => ["Segoe UI", "Tahoma", "Arial"],
        "th" => ["Leelawadee UI", "Tahoma", "Arial Unicode MS", "Arial"],
        "hi" => ["Nirmala UI", "Mangal", "Arial Unicode MS", "Arial"],
        _ => ["Segoe UI", "Arial", "Tahoma"]
    };

    /// <summary>
    /// One 2048×2048 Alpha8 SDF atlas page built from a font file through TextCore's FontEngine,
    /// which is reached by reflection. Glyphs are packed on demand and registered as TMP characters
    /// on the page's own font asset.
    /// </summary>
    private sealed class FileFontAtlas
    {
        private const int Size = 2048, PointSize = 64, Padding = 6;
        private const BindingFlags StaticMethods = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Each lookup passes throwOnError, so a missing type fails the first construction; Apply's
        /// catch then marks the file as failed.
        /// </summary>
        private static readonly Type Engine = Type.GetType("UnityEngine.TextCore.LowLevel.FontEngine, UnityEngine.TextCoreModule", true)!;
        private static readonly Type RectType = Type.GetType("UnityEngine.TextCore.GlyphRect, UnityEngine.TextCoreModule", true)!;
        private static readonly Type RenderType = Type.GetType("UnityEngine.TextCore.LowLevel.GlyphRenderMode, UnityEngine.TextCoreModule", true)!;
        private static readonly Type PackingType = Type.GetType("UnityEngine.TextCore.LowLevel.GlyphPackingMode, UnityEngine.TextCoreModule", true)!;
        /// <summary>
        /// Enum values are parsed by name from the reflected types instead of being referenced
        /// directly.
        /// </summary>
        private static readonly object Render = Enum.Parse(RenderType, "SDFAA");
        private static readonly object Packing = Enum.Parse(PackingType, "BestShortSideFit");
        /// <summary>
        /// The (string, int) overload loads the file at PointSize.
        /// </summary>
        private static readonly MethodInfo Load = Engine.GetMethod("LoadFontFace", StaticMethods, null, [typeof(string), typeof(int)], null)!;
        private static readonly MethodInfo Index = Engine.GetMethod("GetGlyphIndex", StaticMethods)!;
        private static readonly MethodInfo Pack = Engine.GetMethod("TryAddGlyphToTexture", StaticMethods)!;
        private readonly string path;
        /// <summary>
        /// Glyph records keyed by glyph index, so distinct scalars that map to the same glyph share
        /// one packed rectangle.
        /// </summary>
        private readonly Dictionary<uint, object> glyphs = [];
        /// <summary>
        /// Scalars whose glyph index was 0 in this face; Lacks reports them to Apply.
        /// </summary>
        private readonly HashSet<uint> unavailable = [];
        /// <summary>
        /// free and used are the packer's rectangle lists and are handed to every pack call.
        /// glyphTable is the asset's own list, so adding to it registers a glyph with the asset.
        /// </summary>
        private readonly IList free, used, glyphTable;
        internal readonly TMP_FontAsset Asset;
        internal FileFontAtlas(string path)
        {
            this.path = path;
            // The face must be loaded before GetFaceInfo reads its metrics, and the texture must
            // exist before ResetAtlasTexture clears it.
            Engine.GetMethod("InitializeFontEngine", StaticMethods)!.Invoke(null, null);
            LoadFace();
            Asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            Asset.name = "Muck Replayable File Font " + Path.GetFileName(path);
            typeof(TMP_FontAsset).GetField("m_Version", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(Asset, "1.1.0");
            typeof(TMP_FontAsset).GetProperty("faceInfo")!.SetValue(Asset, Engine.GetMethod("GetFaceInfo", StaticMethods)!.Invoke(null, null));
            // Static mode keeps TMP from adding glyphs to this asset by itself; only Add fills it.
            Asset.atlasPopulationMode = AtlasPopulationMode.Static;
            typeof(TMP_FontAsset).GetProperty("atlasWidth")!.SetValue(Asset, Size);
            typeof(TMP_FontAsset).GetProperty("atlasHeight")!.SetValue(Asset, Size);
            typeof(TMP_FontAsset).GetProperty("atlasPadding")!.SetValue(Asset, Padding);
            typeof(TMP_FontAsset).GetProperty("atlasRenderMode")!.SetValue(Asset, Render);
            var texture = new Texture2D(Size, Size, TextureFormat.Alpha8, false) { name = Asset.name + " Atlas" };
            Engine.GetMethod("ResetAtlasTexture", StaticMethods)!.Invoke(null, new object[] { texture });
            Asset.atlasTextures = [texture];
            var shader = Shader.Find("TextMeshPro/Mobile/Distance Field") ?? Shader.Find("TextMeshPro/Distance Field");
            // Throwing here fails the construction inside Apply's try, which then marks the file
            // as failed.
            if (shader == null) throw new InvalidOperationException("TMP SDF shader is unavailable");
            Asset.material = new Material(shader) { name = Asset.name + " Material" };
            Asset.material.SetTexture("_MainTex", texture);
            Asset.material.SetFloat("_TextureWidth", Size);
            Asset.material.SetFloat("_TextureHeight", Size);
            Asset.material.SetFloat("_GradientScale", 7f);
            Asset.material.SetFloat("_WeightNormal", Asset.normalStyle);
            Asset.material.SetFloat("_WeightBold", Asset.boldStyle);
            Type listType = typeof(List<>).MakeGenericType(RectType);
            free = (IList)Activator.CreateInstance(listType)!;
            used = (IList)Activator.CreateInstance(listType)!;
            // At first the free space is a single 2047×2047 rectangle at the origin.
            free.Add(Activator.CreateInstance(RectType, 0, 0, Size - 1, Size - 1));
            glyphTable = (IList)typeof(TMP_FontAsset).GetProperty("glyphTable")!.GetValue(Asset)!;
            // Builds the asset's lookup tables from its still-empty tables so TMP can query it
            // right away.
            Asset.ReadFontAssetDefinition();
            UnityEngine.Object.DontDestroyOnLoad(Asset);
            UnityEngine.Object.DontDestroyOnLoad(texture);
            UnityEngine.Object.DontDestroyOnLoad(Asset.material);
            Plugin.Log.LogInfo("Loaded file-backed TMP face: " + path);
        }
        internal bool Lacks(uint unicode) => unavailable.Contains(unicode);
        private void LoadFace()
        {
            object result = Load.Invoke(null, [path, PointSize]);
            // A nonzero result aborts construction or Add with an exception that carries the
            // returned error value.
            if (Convert.ToInt32(result, CultureInfo.InvariantCulture) != 0) throw new InvalidOperationException("FontEngine.LoadFontFace: " + result);
        }
        /// <summary>
        /// Returns whether any glyph failed to pack for lack of room. Scalars already present or
        /// known to be unavailable are skipped before the face is loaded, so a call that needs
        /// nothing new never touches the engine.
        /// </summary>
        internal bool Add(uint[] characters)
        {
            bool full = false;
            bool changed = false;
            bool faceLoaded = false;
            foreach (uint unicode in characters)
            {
                if (Asset.characterLookupTable.ContainsKey(unicode) || unavailable.Contains(unicode)) continue;
                // Other TMP work can load a different face on the shared font engine between calls,
                // so re-bind this face before mutating glyphs.
                if (!faceLoaded) { LoadFace(); faceLoaded = true; }
                uint glyphIndex = Convert.ToUInt32(Index.Invoke(null, [unicode]), CultureInfo.InvariantCulture);
                // Index 0 means the face has no glyph for the scalar, so it is recorded as
                // unavailable for this page.
                if (glyphIndex == 0) { unavailable.Add(unicode); continue; }
                if (!glyphs.TryGetValue(glyphIndex, out object record))
                {
                    // The final slot is the packed glyph's out parameter; Invoke writes it back
                    // into the array.
                    object[] arguments = [glyphIndex, Padding, Packing, free, used, Render, Asset.atlasTextures[0], null];
                    // A failed pack leaves the scalar unrecorded, so the next page or a later call
                    // can try it again.
                    if (!(bool)Pack.Invoke(null, arguments)) { full = true; continue; }
                    record = arguments[7];
                    glyphs[glyphIndex] = record;
                    glyphTable.Add(record);
                }
                // The glyph record is held as object, so the (unicode, asset, glyph) constructor
                // is invoked reflectively.
                var character = (TMP_Character)Activator.CreateInstance(typeof(TMP_Character), unicode, Asset, record)!;
                Asset.characterTable.Add(character);
                changed = true;
            }
            if (changed)
            {
                // Uploads the texture once after all packs, then re-reads the asset so the new
                // characters enter characterLookupTable, which the skip check above uses.
                Asset.atlasTextures[0].Apply(false, false);
                Asset.ReadFontAssetDefinition();
            }
            return full;
        }
    }
}
