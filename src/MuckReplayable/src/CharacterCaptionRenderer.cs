/*
 * Turns styled strings into cached caption textures and composites them into one GUI texture. Get
 * hands back a cache entry at once and queues new keys, and ProcessPending later renders each
 * queued key through a hidden TextMeshPro object and an off-screen orthographic camera. It also
 * counts glyphs that produced no pixels and converts the capture to straight alpha. Each frame,
 * callers run BeginLayer, then AddLayer for each caption, then DrawLayer, which rebuilds the
 * composite only when the part list differs from the last one drawn. Clear drops every cached
 * texture, and Dispose also destroys the material copies and the renderer objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace MuckReforged
{
    // Consumer-owned text has no Muck source or materials. Render once in a private orthographic layer, then replay.
    internal sealed class CharacterCaptionRenderer : IDisposable
    {
        /// <summary>
        /// Keyed by style, text (null becomes empty), and the rounded-up pixel size, so one string
        /// at two sizes gets two textures.
        /// </summary>
        private readonly Dictionary<Tuple<GUIStyle, string, int, int>, Caption> cache = new Dictionary<Tuple<GUIStyle, string, int, int>, Caption>();
        /// <summary>
        /// Keys that Get has added but that have not been rendered yet. They are drained in order
        /// by ProcessPending.
        /// </summary>
        private readonly Queue<Tuple<GUIStyle, string, int, int>> pending = new Queue<Tuple<GUIStyle, string, int, int>>();
        /// <summary>
        /// The shared layer for the caption text object and the camera culling mask, so the camera
        /// sees only that text.
        /// </summary>
        private const int Layer = 28;
        /// <summary>
        /// Maps each source TMP material to its owned copy with masking turned off. Unmasked reuses
        /// the copy on later renders.
        /// </summary>
        private readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();
        /// <summary>
        /// Parts collected for the current frame. previousParts holds the set last written to the
        /// layer texture, for the dirty check.
        /// </summary>
        private readonly List<LayerPart> parts = new List<LayerPart>();
        private readonly List<LayerPart> previousParts = new List<LayerPart>();
        private Texture2D layer;
        private GameObject root;
        private Camera camera;
        private TextMeshPro text;

        /// <summary>
        /// Until ProcessPending replaces the entry, a placeholder from Get has a null Texture and
        /// AuditPixels, zero Issues and Fits false.
        /// </summary>
        internal sealed class Caption
        {
            internal Texture2D Texture;
            /// <summary>
            /// A CPU copy of the straight-alpha pixels. DrawLayer reads these because the texture
            /// is made non-readable at the end of Render.
            /// </summary>
            internal Color32[] AuditPixels;
            /// <summary>
            /// The number of glyphs the font service rejected, plus visible glyphs with no drawn
            /// pixel in their bounds.
            /// </summary>
            internal int Issues;
            internal bool Fits;
        }

        internal void BeginLayer()
        {
            parts.Clear();
        }

        /// <summary>
        /// The caption must already be rendered, because DrawLayer reads its Texture size and
        /// AuditPixels.
        /// </summary>
        internal void AddLayer(Caption caption, Rect rect, Color tint)
        {
            parts.Add(new LayerPart { Caption = caption, Rect = rect, Tint = tint });
        }

        internal void DrawLayer(Rect rect)
        {
            int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            // The layer is rebuilt when the size changes, when there is no texture yet, or when
            // the part count differs. The loop below also rebuilds it when any part differs by
            // caption identity, rect or tint.
            bool dirty = layer == null || layer.width != width || layer.height != height || parts.Count != previousParts.Count;
            for (int i = 0; i < parts.Count && !dirty; i++)
            {
                dirty = !ReferenceEquals(parts[i].Caption, previousParts[i].Caption) || parts[i].Rect != previousParts[i].Rect || parts[i].Tint != previousParts[i].Tint;
            }
            if (dirty)
            {
                // A texture whose size has changed is destroyed and recreated. One with the same
                // size is reused and fully overwritten.
                if (layer != null && (layer.width != width || layer.height != height))
                {
                    UnityEngine.Object.Destroy(layer);
                    layer = null;
                }
                if (layer == null)
                {
                    layer = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "Replayable Owned Text Layer" };
                    layer.filterMode = FilterMode.Point;
                    layer.wrapMode = TextureWrapMode.Clamp;
                }
                // A new array starts all zero, so area not covered by any caption stays
                // transparent.
                Color32[] pixels = new Color32[width * height];
                foreach (LayerPart part in parts)
                {
                    int x = Mathf.RoundToInt(part.Rect.x - rect.x);
                    // GUI rects count y downward, but texture rows count upward from the bottom.
                    // With a layer 100 high, a part 10 below the layer top and a caption 20 high,
                    // y = 100 - 10 - 20 = 70, so rows 70 to 89 are written.
                    int y = height - Mathf.RoundToInt(part.Rect.y - rect.y) - part.Caption.Texture.height;
                    int w = part.Caption.Texture.width;
                    int h = part.Caption.Texture.height;
                    for (int row = 0; row < h; row++)
                    {
                        for (int column = 0; column < w; column++)
                        {
                            int px = x + column;
                            int py = y + row;
                            // Pixels that fall outside the layer are clipped one by one, so a part
                            // can hang partly off any edge.
                            if (px < 0 || py < 0 || px >= width || py >= height)
                            {
                                continue;
                            }
                            Color32 source = part.Caption.AuditPixels[row * w + column];
                            // Only pixels with zero alpha are skipped. Other pixels replace what
                            // an earlier part wrote instead of blending with it, so later parts
                            // win where they overlap.
                            if (source.a == 0)
                            {
                                continue;
                            }
                            // The tint is baked into the pixels by truncating multiplication. For
                            // example, r 200 with tint 0.5 gives 100.
                            source.r = (byte)(source.r * part.Tint.r);
                            source.g = (byte)(source.g * part.Tint.g);
                            source.b = (byte)(source.b * part.Tint.b);
                            source.a = (byte)(source.a * part.Tint.a);
                            pixels[py * width + px] = source;
                        }
                    }
                }
                layer.SetPixels32(pixels);
                layer.Apply(false, false);
                // References to the parts are copied here. AddLayer makes a new LayerPart each
                // time, so later frames cannot change them.
                previousParts.Clear();
                previousParts.AddRange(parts);
            }
            Color color = GUI.color;
            // The tint is already in the pixels, so GUI.color is set to white to stop the draw
            // applying a colour again. The caller's colour is restored after.
            GUI.color = Color.white;
            GUI.DrawTextureWithTexCoords(rect, layer, new Rect(0f, 0f, 1f, 1f), true);
            GUI.color = color;
        }

        internal Caption Get(Rect rect, string value, GUIStyle style)
        {
            // Rounding up means a 99.2-wide rect and a 100-wide rect share the key width 100.
            int width = Mathf.Max(1, Mathf.CeilToInt(rect.width));
            int height = Mathf.Max(1, Mathf.CeilToInt(rect.height));
            Tuple<GUIStyle, string, int, int> key = Tuple.Create(style, value ?? "", width, height);
            if (cache.TryGetValue(key, out Caption cached))
            {
                return cached;
            }
            // A new key returns an empty placeholder straight away. ProcessPending stores a
            // different Caption object under the key, so callers must call Get again to obtain the
            // rendered one.
            Caption caption = new Caption();
            cache[key] = caption;
            pending.Enqueue(key);
            return caption;
        }

        internal void ProcessPending()
        {
            while (pending.Count > 0)
            {
                Tuple<GUIStyle, string, int, int> request = pending.Dequeue();
                // Each rendered Caption replaces the placeholder in the cache under the same key.
                cache[request] = Render(request.Item3, request.Item4, request.Item2, request.Item1);
            }
        }

        private Caption Render(int width, int height, string value, GUIStyle style)
        {
            // Everything is built lazily on the first render and kept across scene loads. The
            // camera is disabled, so it draws only when Render is called below.
            if (root == null)
            {
                root = new GameObject("Replayable Owned Caption Renderer");
                UnityEngine.Object.DontDestroyOnLoad(root);
                // No OnGUI is attached to this camera component.
                GameObject cameraObject = new GameObject("Owned Caption Camera");
                cameraObject.transform.SetParent(root.transform, false);
                camera = cameraObject.AddComponent<Camera>();
                camera.enabled = false;
                camera.orthographic = true;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.clear;
                camera.cullingMask = 1 << Layer;
                camera.nearClipPlane = 0.1f;
                camera.farClipPlane = 10f;
                camera.transform.localPosition = new Vector3(0f, 0f, -2f);
                GameObject textObject = new GameObject("Owned Caption", typeof(RectTransform));
                textObject.transform.SetParent(root.transform, false);
                textObject.layer = Layer;
                text = textObject.AddComponent<TextMeshPro>();
                text.font = TMP_Settings.defaultFontAsset;
                // TMP's neutral unit is too large for a 1:1 pixel camera; this keeps 18px glyphs 18px.
                text.transform.localScale = Vector3.one * 10f;
                // Hidden from every normal camera. Its renderers are switched on only for the
                // explicit capture and switched off again in finally.
                text.GetComponent<Renderer>().forceRenderingOff = true;
            }
            // The rect is a tenth of the pixel size and is scaled by ten, and orthographicSize is
            // half the height. So one world unit is one pixel: a 200x40 caption gives a 20x4 rect,
            // shown as 200x40 units under an orthographic size of 20.
            text.rectTransform.sizeDelta = new Vector2(width / 10f, height / 10f);
            // GUIStyle padding is in pixels, so it is divided by the same factor of ten.
            text.margin = new Vector4(style.padding.left, style.padding.top, style.padding.right, style.padding.bottom) / 10f;
            // Only FontStyle.Bold maps to bold. Italic and BoldAndItalic both render as normal.
            text.fontStyle = style.fontStyle == FontStyle.Bold ? FontStyles.Bold : FontStyles.Normal;
            text.fontSize = style.fontSize;
            text.enableAutoSizing = true;
            text.fontSizeMax = style.fontSize;
            // Auto sizing may shrink text to fit, down to 6 or to the style size if that is
            // smaller. Size 18 allows 6 to 18, and size 4 stays at 4.
            text.fontSizeMin = Mathf.Min(style.fontSize, 6);
            text.enableWordWrapping = style.wordWrap;
            text.richText = style.richText;
            text.overflowMode = TextOverflowModes.Truncate;
            // Only MiddleCenter keeps centring. Every other anchor becomes vertically centred and
            // left aligned.
            text.alignment = style.alignment == TextAnchor.MiddleCenter ? TextAlignmentOptions.Midline : TextAlignmentOptions.MidlineLeft;
            text.color = style.normal.textColor;
            text.text = value ?? "";
            FontFallbackService.Apply(text);
            // The mesh is rebuilt now so that textInfo, overflow state and glyph validation
            // reflect the settings above before capture.
            text.ForceMeshUpdate(true, true);
            // Fits is false once truncation has hidden any text.
            Caption caption = new Caption { Texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "Replayable Cached Caption" }, Issues = FontFallbackService.ValidateRenderedGlyphs(text).Length, Fits = !text.isTextOverflowing };
            caption.Texture.filterMode = FilterMode.Bilinear;
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            camera.targetTexture = target;
            camera.aspect = width / (float)height;
            camera.orthographicSize = height * 0.5f;
            Renderer[] renderers = text.GetComponentsInChildren<Renderer>(true);
            // ReadPixels reads from RenderTexture.active. The caller's active target is saved here
            // and restored in finally.
            RenderTexture previous = RenderTexture.active;
            try
            {
                foreach (Renderer renderer in renderers)
                {
                    renderer.gameObject.layer = Layer;
                    renderer.forceRenderingOff = false;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Materials are swapped for the unmasked copies so that UI clip rects or
                    // stencil masks cannot hide the off-screen capture.
                    renderer.sharedMaterials = renderer.sharedMaterials.Select(Unmasked).ToArray();
                }
                camera.Render();
                RenderTexture.active = target;
                caption.Texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                caption.Texture.Apply();
                Color32[] pixels = caption.Texture.GetPixels32();
                // Compare retained TMP layout with captured pixels. Measured fallback fonts can still have
                // blank/advance-only glyphs even when the font, sprite asset, character id, and layout exist.
                for (int index = 0; index < text.textInfo.characterCount; index++)
                {
                    TMP_CharacterInfo glyph = text.textInfo.characterInfo[index];
                    if (!glyph.isVisible)
                    {
                        continue;
                    }
                    Vector3 minimum = camera.WorldToViewportPoint(text.transform.TransformPoint(glyph.bottomLeft));
                    Vector3 maximum = camera.WorldToViewportPoint(text.transform.TransformPoint(glyph.topRight));
                    // Glyph corners are taken to viewport space and then to pixel bounds, clamped
                    // to the texture. A glyph lying wholly outside collapses to an empty range and
                    // is counted as missing.
                    int left = Mathf.Clamp(Mathf.FloorToInt(minimum.x * width), 0, width);
                    int right = Mathf.Clamp(Mathf.CeilToInt(maximum.x * width), 0, width);
                    int bottom = Mathf.Clamp(Mathf.FloorToInt(minimum.y * height), 0, height);
                    int top = Mathf.Clamp(Mathf.CeilToInt(maximum.y * height), 0, height);
                    bool drawn = false;
                    for (int y = bottom; y < top && !drawn; y++)
                    {
                        for (int x = left; x < right; x++)
                        {
                            Color32 pixel = pixels[y * width + x];
                            // A pixel counts as drawn only if alpha is above 8 and the RGB sum is
                            // above 12, so faint or near-black fringes do not count.
                            if (pixel.a > 8 && pixel.r + pixel.g + pixel.b > 12)
                            {
                                drawn = true;
                                break;
                            }
                        }
                    }
                    if (!drawn)
                    {
                        caption.Issues++;
                        Plugin.Log.LogWarning("Caption pixel missing: " + LocalizationService.CurrentCode + "; " + value + "; index=" + index + "; bounds=" + minimum + ".." + maximum);
                    }
                }
                // Metal does not promise unmapped GUI RenderTexture alpha. Store straight alpha for the replay shader.
                for (int index = 0; index < pixels.Length; index++)
                {
                    if (pixels[index].a <= 0)
                    {
                        continue;
                    }
                    Color32 pixel = pixels[index];
                    // The capture is un-premultiplied with a cap at 255. For example, r 64 with
                    // alpha 128 gives 64*255/128 = 127.
                    pixel.r = (byte)Mathf.Min(255, pixel.r * 255 / pixel.a);
                    pixel.g = (byte)Mathf.Min(255, pixel.g * 255 / pixel.a);
                    pixel.b = (byte)Mathf.Min(255, pixel.b * 255 / pixel.a);
                    pixels[index] = pixel;
                }
                caption.Texture.SetPixels32(pixels);
                caption.Texture.Apply(false, false);
                caption.AuditPixels = pixels;
                // Explicit runtime proof only; normal launches never write private UI pixels.
                if (caption.Issues > 0 && Environment.GetCommandLineArgs().Contains("-mr-character-ui-audit"))
                {
                    // The PNG is written only when issues exist, the audit flag is present and an
                    // output path argument follows. The path is the text after the first '=', with
                    // quotes trimmed.
                    string outputArgument = Environment.GetCommandLineArgs().FirstOrDefault(arg => arg.StartsWith("-mr-world-expansion-output=", StringComparison.Ordinal));
                    if (outputArgument != null)
                    {
                        string directory = System.IO.Path.Combine(outputArgument.Substring(outputArgument.IndexOf('=') + 1).Trim('"'), "caption-issues");
                        System.IO.Directory.CreateDirectory(directory);
                        System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, LocalizationService.CurrentCode + "-" + (value ?? "").GetHashCode() + "-" + width + "x" + height + ".png"), caption.Texture.EncodeToPNG());
                    }
                }
                // Making the texture non-readable frees its CPU copy. Encoding and GetPixels must
                // therefore happen before this point, which is why AuditPixels is kept.
                caption.Texture.Apply(false, true);
            }
            finally
            {
                foreach (Renderer renderer in renderers)
                {
                    // This runs even if capture throws, so the text never shows in normal cameras
                    // and the temporary target is always released.
                    renderer.forceRenderingOff = true;
                }
                camera.targetTexture = null;
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
            return caption;
        }

        private Material Unmasked(Material source)
        {
            if (source == null)
            {
                return null;
            }
            // Renderers keep the copies assigned on earlier renders, so a source that is already
            // an owned copy is returned as it is rather than copied again.
            if (materials.Values.Contains(source))
            {
                return source;
            }
            if (!materials.TryGetValue(source, out Material material))
            {
                materials[source] = material = new Material(source) { name = "Replayable Owned Caption Material" };
            }
            // Properties are copied from the source again on each render, so changes made to the
            // source material carry over before masking is stripped.
            material.CopyPropertiesFromMaterial(source);
            foreach (string keyword in new[] { "UNITY_UI_CLIP_RECT", "UNITY_UI_ALPHACLIP", "MASK_SOFT", "MASK_HARD", "MASK_TEX" })
            {
                material.DisableKeyword(keyword);
            }
            if (material.HasProperty("_ClipRect"))
            {
                // The clip rect and mask coordinates are widened far beyond any caption size, so
                // nothing is clipped.
                material.SetVector("_ClipRect", new Vector4(-32767f, -32767f, 32767f, 32767f));
            }
            if (material.HasProperty("_MaskCoord"))
            {
                material.SetVector("_MaskCoord", new Vector4(0f, 0f, 100000f, 100000f));
            }
            if (material.HasProperty("_StencilComp"))
            {
                // In Unity's CompareFunction, 8 is Always, so the stencil test never rejects a
                // fragment.
                material.SetFloat("_StencilComp", 8f);
            }
            return material;
        }

        // Language and exact layout identity are part of replay ownership.
        internal void Clear()
        {
            // Placeholders that were never rendered have no texture and are skipped. Material
            // copies and the renderer objects are kept for reuse.
            foreach (Caption caption in cache.Values)
            {
                if (caption.Texture != null)
                {
                    UnityEngine.Object.Destroy(caption.Texture);
                }
            }
            cache.Clear();
            pending.Clear();
            parts.Clear();
            previousParts.Clear();
            if (layer != null)
            {
                UnityEngine.Object.Destroy(layer);
            }
            layer = null;
        }

        public void Dispose()
        {
            Clear();
            // The owned material copies outlive Clear, so only Dispose destroys them.
            foreach (Material material in materials.Values)
            {
                UnityEngine.Object.Destroy(material);
            }
            materials.Clear();
            if (root != null)
            {
                // Destroying the root also removes its child camera and text objects. With root
                // null, a later Render would build them again.
                UnityEngine.Object.Destroy(root);
            }
            root = null;
        }

        /// <summary>
        /// One caption placed in GUI coordinates with its tint. DrawLayer compares these field by
        /// field to decide whether to rebuild.
        /// </summary>
        private sealed class LayerPart
        {
            internal Caption Caption;
            internal Rect Rect;
            internal Color Tint;
        }
    }
}
