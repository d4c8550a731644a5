/*
 * Builds one shared IMGUI theme for the mod's overlays from textures and a font the game has
 * already loaded. Ensure makes tinted copies of a ground texture and an inventory slot frame, adds
 * small solid fills, and builds every GUIStyle property from them. Ensure must run inside an OnGUI
 * event. It builds only once. On later calls it reapplies the font and, every two seconds until a
 * slot frame is found, probes the live inventory again and repaints the card, hover and input
 * textures in place. The Draw helpers call Ensure themselves, so drawing code can call them first.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;

namespace MuckReforged
{
    /// <summary>
    /// All fields and style properties stay null or default until the first Ensure call made during
    /// an OnGUI event.
    /// </summary>
    internal static class ReforgedGuiTheme
    {
        // Orange accent matching the game's inventory and menu frames, so every replayer overlay
        // reuses Muck's own panel, button and font assets with a consistent colour scheme.
        internal static readonly Color Accent = new Color(1.00f, 0.647f, 0.412f, 1f);
        internal static readonly Color Text = new Color(0.96f, 0.91f, 0.84f, 1f);
        internal static readonly Color MutedText = new Color(0.79f, 0.66f, 0.53f, 1f);
        // Alias of Accent. New call sites use Accent.
        internal static readonly Color Cyan = Accent;
        /// <summary>
        /// Gates the one-time build. Once it is true, Ensure only refreshes the font and probes the
        /// inventory.
        /// </summary>
        private static bool ready;
        /// <summary>
        /// Set when a real inventory slot frame has fed the card, hover and input textures. After
        /// that the periodic probe stops.
        /// </summary>
        private static bool usedInventoryTexture;
        private static Texture2D dimTexture;
        private static Texture2D windowTexture;
        private static Texture2D cardTexture;
        private static Texture2D cardHoverTexture;
        private static Texture2D buttonTexture;
        private static Texture2D buttonHoverTexture;
        private static Texture2D buttonActiveTexture;
        private static Texture2D accentTexture;
        private static Texture2D inputTexture;
        private static Texture2D transparentTexture;
        private static Font nativeFont;
        /// <summary>
        /// Unscaled time in seconds before which Ensure skips the inventory probe. Zero means the
        /// next ready Ensure probes at once.
        /// </summary>
        private static float nextInventoryProbe;

        /// <summary>
        /// Each style property stays null until Ensure's first build, so callers must have run
        /// Ensure in the current OnGUI pass before reading it.
        /// </summary>
        internal static GUIStyle Window { get; private set; }
        internal static GUIStyle Card { get; private set; }
        internal static GUIStyle Title { get; private set; }
        internal static GUIStyle Heading { get; private set; }
        internal static GUIStyle Label { get; private set; }
        internal static GUIStyle Muted { get; private set; }
        internal static GUIStyle Centered { get; private set; }
        internal static GUIStyle Button { get; private set; }
        internal static GUIStyle PrimaryButton { get; private set; }
        internal static GUIStyle CardButton { get; private set; }
        internal static GUIStyle WorldButton { get; private set; }
        internal static GUIStyle Tab { get; private set; }
        internal static GUIStyle ActiveTab { get; private set; }
        internal static GUIStyle Input { get; private set; }
        internal static GUIStyle Hud { get; private set; }
        internal static GUIStyle CloseButton { get; private set; }
        // Incremented after Ensure creates the GUIStyle objects. Menu windows cache GUIContent label sizes for
        // performance; those labels must be measured again after the rich Roboto font/layout is applied.
        internal static int Revision { get; private set; }

        /// <summary>
        /// Clears the throttle so the next Ensure after the build probes immediately instead of
        /// waiting out the two-second interval.
        /// </summary>
        internal static void RequestInventoryProbe()
        {
            nextInventoryProbe = 0f;
        }

        internal static void ApplyFont()
        {
            // Before the build every style property is null, so passing the array would hand over
            // only nulls.
            if (!ready) return;
            // Re-apply every frame. Custom uGUI/TextMesh controls are rendered outside Unity's
            // IMGUI; before the menu lazily loads Roboto, applying a font to this array is a no-op.
            // When a font appears later, this makes all unified-menu skins pick it up immediately.
            LocalizationService.ApplyGuiFont(new[]{Window,Card,Title,Heading,Label,Muted,Centered,Button,PrimaryButton,CardButton,WorldButton,Tab,ActiveTab,Input,Hud,CloseButton});
        }

        internal static void Ensure()
        {
            // Styles can first be requested from a responsive window helper. GUI.skin is not yet
            // rooted, so remember the request and build on the following OnGUI callback instead of
            // trying to create a GUIStyle with GUI.skin == null.
            if (UnityEngine.Event.current == null) return;
            // After the build this branch never creates styles again. The throttled probe checks
            // only live inventory cells, with no global scan. A frame found then is painted into
            // the existing textures, so Revision does not change.
            if (ready) { ApplyFont(); if (!usedInventoryTexture && Time.unscaledTime >= nextInventoryProbe) { nextInventoryProbe = Time.unscaledTime + 2f; Texture inventoryPanel = FindInventorySlotTexture(false); if (inventoryPanel != null) UpgradeInventoryTextures(inventoryPanel); } return; }
            // Muck 1.1.0 has two useful native frames: full-screen/tab buttons and the large
            // ground material. The inventory's original slot/overlay art is the cleanest compact
            // frame for world and lobby selectors, so tint it rather than synthesising a flat box.
            Texture2D menu = FindTexture("Ground026_2K_AmbientOcclusion");
            // The first probe may also scan every loaded texture by name, because the inventory UI
            // may not exist yet.
            Texture inventory = FindInventorySlotTexture(true);
            usedInventoryTexture = inventory != null;
            nextInventoryProbe = Time.unscaledTime + 2f;
            // If the ground texture is missing, a white 2x2 source makes each Tinted result come
            // out as the flat tint colour.
            Texture2D fallback = menu ?? Solid("Muck Native Stone Fallback", Color.white);
            // Card, hover and input textures prefer the inventory frame and fall back to the same
            // source as the buttons.
            Texture inventoryPanelOrFallback = inventory ?? fallback;
            dimTexture = Solid("Muck Native Dim", new Color(0f, 0f, 0f, .58f));
            // Tinted multiplies each channel. For example, a red value of 200 under tint .538
            // gives round(107.6) = 108.
            buttonTexture = Tinted(fallback, "Muck Native Button", new Color(.538f, .408f, .241f, 1f), 128);
            buttonHoverTexture = Tinted(fallback, "Muck Native Button Hover", new Color(.210f, .120f, .070f, 1f), 128);
            buttonActiveTexture = Tinted(fallback, "Muck Native Button Active", new Color(.110f, .060f, .035f, 1f), 128);
            // The window texture is sampled at 192 pixels square, while the other tinted textures
            // use 128.
            windowTexture = Tinted(fallback, "Muck Native Window", new Color(.205f, .125f, .075f, .985f), 192);
            cardTexture = Tinted(inventoryPanelOrFallback,"Muck Native Inventory Panel",new Color(.630f,.405f,.300f,.985f),128);
            cardHoverTexture = Tinted(inventoryPanelOrFallback,"Muck Native Inventory Panel Hover",new Color(.820f,.530f,.340f,1f),128);
            inputTexture = Tinted(inventoryPanelOrFallback,"Muck Native Input",new Color(.380f,.235f,.170f,1f),128);
            accentTexture = Solid("Muck Native Orange", Accent);
            transparentTexture = Solid("Muck Native Transparent", Color.clear);
            nativeFont = FindNativeFont();
            // The border keeps the outer 8 texture pixels unstretched while the middle scales to
            // the window rectangle.
            Window = WithFont(new GUIStyle(GUI.skin.box) { normal = { background = windowTexture }, border = new RectOffset(8,8,8,8), padding = new RectOffset(24,24,20,22) });
            Card = WithFont(new GUIStyle(GUI.skin.box) { normal = { background = cardTexture }, border = new RectOffset(9,9,9,9), padding = new RectOffset(14,14,12,12), margin = new RectOffset(3,3,4,4) });
            Title = TextStyle(34, FontStyle.Bold, TextAnchor.MiddleLeft, Accent);
            Heading = TextStyle(20, FontStyle.Bold, TextAnchor.MiddleLeft, Accent);
            // Titles and headings stay on one line and are cut off at the rectangle edge rather
            // than growing taller.
            Title.wordWrap = false; Title.clipping = TextClipping.Clip; Heading.wordWrap = false; Heading.clipping = TextClipping.Clip;
            Label = TextStyle(16, FontStyle.Bold, TextAnchor.MiddleLeft, Text);
            Muted = TextStyle(14, FontStyle.Bold, TextAnchor.MiddleLeft, MutedText);
            Centered = TextStyle(16, FontStyle.Bold, TextAnchor.MiddleCenter, Text);
            Button = ButtonStyle(buttonTexture, buttonHoverTexture, buttonActiveTexture, Accent);
            PrimaryButton = ButtonStyle(buttonTexture, buttonHoverTexture, buttonActiveTexture, Color.white);
            CardButton = ButtonStyle(cardTexture, cardHoverTexture, buttonActiveTexture, Text);
            // Copies CardButton and switches on rich text, left alignment and single-line clipping
            // for list entries.
            WorldButton = new GUIStyle(CardButton){alignment=TextAnchor.MiddleLeft,fontSize=18,padding=new RectOffset(24,18,10,10),wordWrap=false,clipping=TextClipping.Clip,richText=true};
            Tab = ButtonStyle(buttonTexture, buttonHoverTexture, buttonActiveTexture, MutedText);
            // Uses the hover texture as its resting background so the selected tab reads as
            // pressed next to ordinary tabs.
            ActiveTab = ButtonStyle(buttonHoverTexture, buttonActiveTexture, buttonActiveTexture, Accent);
            Input = WithFont(new GUIStyle(GUI.skin.textField) { normal = { background = inputTexture, textColor = Text }, focused = { background = cardHoverTexture, textColor = Color.white }, hover = { background = inputTexture, textColor = Color.white }, border = new RectOffset(9,9,9,9), padding = new RectOffset(12,12,7,7), fontSize = 16, fontStyle = FontStyle.Bold });
            Hud = WithFont(new GUIStyle(Card) { alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold, normal = { background = cardTexture, textColor = Text } });
            // Invisible at rest; the close glyph shows its frame only on hover or press.
            CloseButton = ButtonStyle(transparentTexture, buttonHoverTexture, buttonActiveTexture, Accent);
            CloseButton.fontSize = 28;
            // Runs only at the end of the single build, so Revision changes once, telling cached
            // label sizes to be measured again.
            ready = true; Revision++;
            Plugin.Log?.LogInfo($"Native Muck UI skin ready (menuTexture={menu != null}, inventoryTexture={inventory != null}, font={nativeFont?.name ?? "skin default"}).");
        }

        /// <summary>
        /// Repaints the three inventory-based textures in place with the same names and tints as
        /// Ensure. Styles that already hold these Texture2D references show the new frame without
        /// being rebuilt.
        /// </summary>
        private static void UpgradeInventoryTextures(Texture slot)
        {
            // Set before repainting, so probing stops even if a target cannot be reused.
            usedInventoryTexture=true;
            Tinted(slot,"Muck Native Inventory Panel",new Color(.630f,.405f,.300f,.985f),128,cardTexture);
            Tinted(slot,"Muck Native Inventory Panel Hover",new Color(.820f,.530f,.340f,1f),128,cardHoverTexture);
            Tinted(slot,"Muck Native Input",new Color(.380f,.235f,.170f,1f),128,inputTexture);
            Plugin.Log?.LogInfo($"Native Muck UI skin upgraded with inventory frame '{slot.name}'.");
        }

        /// <summary>
        /// Returns the first non-null slot image texture, checking hotbar cells, then all cells,
        /// then armour cells. Exceptions from the live UI are logged at debug level and treated as
        /// not found.
        /// </summary>
        private static Texture FindInventorySlotTexture(bool allowGlobalScan)
        {
            try
            {
                InventoryUI ui=InventoryUI.Instance;
                if(ui!=null)foreach(InventoryCell[] cells in new[]{ui.hotkeyCells,ui.allCells,ui.armorCells})
                    { if(cells!=null)foreach(InventoryCell cell in cells){Texture texture=cell!=null&&cell.slot!=null?cell.slot.texture:null;if(texture!=null)return texture;}}
            }
            catch(Exception exception){Plugin.Log?.LogDebug("Inventory frame probe skipped: "+exception.Message);}
            // The throttled refresh passes false and stops here, avoiding a scan of all loaded
            // textures every two seconds.
            if(!allowGlobalScan)return null;
            // Tries the slot name first, then the overlay name, both matched case-insensitively.
            return FindTexture("InventorySlot") ?? FindTexture("InventorySlotOverlay");
        }

        /// <summary>
        /// Covers the whole screen with 58% opaque black behind a window.
        /// </summary>
        internal static void DrawDim() { Ensure(); GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height), dimTexture); }
        /// <summary>
        /// GUI.color multiplies the solid accent texture, so any colour can be drawn. The old
        /// colour is restored so later controls are not tinted.
        /// </summary>
        internal static void DrawAccent(Rect rect, Color? color=null) { Ensure(); Color previous=GUI.color; if(color.HasValue)GUI.color=color.Value; GUI.DrawTexture(rect,accentTexture); GUI.color=previous; }
        internal static void DrawCard(Rect rect, Color? tint=null) { Ensure(); Color previous=GUI.color; if(tint.HasValue)GUI.color=tint.Value; GUI.Box(rect,GUIContent.none,Card); GUI.color=previous; }

        /// <summary>
        /// Labels wrap by default; callers that need one line change the style afterwards, as Title
        /// and Heading do.
        /// </summary>
        private static GUIStyle TextStyle(int size, FontStyle style, TextAnchor anchor, Color color) { return WithFont(new GUIStyle(GUI.skin.label) { fontSize=size, fontStyle=style, alignment=anchor, wordWrap=true, normal={textColor=color} }); }
        /// <summary>
        /// The on-states mirror the off-states so toggles look the same whether on or off.
        /// </summary>
        private static GUIStyle ButtonStyle(Texture2D normal, Texture2D hover, Texture2D active, Color text)
        {
            return WithFont(new GUIStyle(GUI.skin.button)
            {
                normal={background=normal,textColor=text},hover={background=hover,textColor=Color.white},active={background=active,textColor=Color.white},
                focused={background=hover,textColor=Color.white},onNormal={background=normal,textColor=text},onHover={background=hover,textColor=Color.white},onActive={background=active,textColor=Color.white},onFocused={background=hover,textColor=Color.white},
                border=new RectOffset(6,6,6,6),alignment=TextAnchor.MiddleCenter,fontSize=17,fontStyle=FontStyle.Bold,clipping=TextClipping.Clip,wordWrap=false,padding=new RectOffset(12,12,8,8),margin=new RectOffset(3,3,3,3)
            });
        }

        /// <summary>
        /// With no font found, the style keeps whatever font it copied from the skin.
        /// </summary>
        private static GUIStyle WithFont(GUIStyle style)
        {
            if (nativeFont != null) style.font = nativeFont;
            return style;
        }

        private static Font FindNativeFont()
        {
            // Reuse Muck's bundled Roboto instead of asking the host for a proportional font by
            // name. Legacy OSFontNames changes with platform/font locale and has been observed to
            // return a monospace interface typeface, producing fixed-width controls on some hosts.
            Font bundled = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(value => value != null && value.name.IndexOf("Roboto", StringComparison.OrdinalIgnoreCase) >= 0);
            // A font already loaded in memory wins over anything from the operating system.
            if (bundled != null) return bundled;
            // Any exception while making an OS font falls back to the current skin font, or null
            // when no skin exists.
            try
            {
                // Without an installed match, a dynamic font is created from the hard-coded
                // default family name at size 24.
                string osFont = Font.GetOSInstalledFontNames().FirstOrDefault(value => value.IndexOf("Roboto", StringComparison.OrdinalIgnoreCase) >= 0);
                return Font.CreateDynamicFontFromOSFont(osFont ?? "Arial", 24);
            }
            catch { return GUI.skin != null ? GUI.skin.font : null; }
        }

        private static Texture2D FindTexture(string name)
        {
            // Searches every loaded Texture2D, including ones not in the scene, and returns the
            // first case-insensitive exact name match or null.
            return Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(value => value != null && string.Equals(value.name,name,StringComparison.OrdinalIgnoreCase));
        }

        private static Texture2D Tinted(Texture source, string name, Color tint, int size, Texture2D target=null)
        {
            // The active render texture is saved here and restored in finally, so the game's own
            // rendering target is left unchanged.
            RenderTexture previous=RenderTexture.active; RenderTexture temporary=RenderTexture.GetTemporary(size,size,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Default);
            try
            {
                // Blit scales the source to size by size, and ReadPixels then reads from the
                // active render texture.
                Graphics.Blit(source,temporary); RenderTexture.active=temporary;
                // An existing texture is rewritten only when it is readable and exactly the
                // requested size.
                bool reusable=target!=null&&target.width==size&&target.height==size&&target.isReadable;
                if(target!=null&&!reusable)return target;
                Texture2D texture=reusable?target:new Texture2D(size,size,TextureFormat.RGBA32,false){name=name,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Repeat};
                texture.ReadPixels(new Rect(0,0,size,size),0,0,false); Color32[] pixels=texture.GetPixels32();
                // Every channel, alpha included, is scaled and clamped. For example, alpha 255
                // under tint .985 gives round(251.175) = 251.
                for(int index=0;index<pixels.Length;index++){Color32 p=pixels[index];p.r=(byte)Mathf.Clamp(Mathf.RoundToInt(p.r*tint.r),0,255);p.g=(byte)Mathf.Clamp(Mathf.RoundToInt(p.g*tint.g),0,255);p.b=(byte)Mathf.Clamp(Mathf.RoundToInt(p.b*tint.b),0,255);p.a=(byte)Mathf.Clamp(Mathf.RoundToInt(p.a*tint.a),0,255);pixels[index]=p;}
                // Apply keeps the pixels readable so a later upgrade can rewrite this texture in
                // place. Only newly made textures are marked to survive scene loads.
                texture.SetPixels32(pixels);texture.Apply(false,false);if(!reusable)UnityEngine.Object.DontDestroyOnLoad(texture);return texture;
            }
            finally { RenderTexture.active=previous; RenderTexture.ReleaseTemporary(temporary); }
        }

        private static Texture2D Solid(string name, Color color)
        {
            // Solid fills are never rewritten, so Apply drops the CPU copy, and point filtering
            // keeps the 2x2 colour flat when stretched.
            Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name=name,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};
            texture.SetPixels(new[]{color,color,color,color});texture.Apply(false,true);UnityEngine.Object.DontDestroyOnLoad(texture);return texture;
        }
    }
}
