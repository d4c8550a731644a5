/*
 * Opens the character-customization overlay when the game is launched with a preview flag. It also
 * stores the player's skin tone in Plugin.Settings.SkinTone and reapplies the local player's
 * appearance. A stored tone is either one of the names warm, tan, deep or olive, or a "#RRGGBB"
 * hex string, and SkinColor turns either form into a colour. Tick reapplies the appearance at most
 * twice a second, and each setter reapplies it at once.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged
{
    internal sealed class CustomizationAuditLauncher : MonoBehaviour
    {
        private float nextCheck = 1f;
        private bool opened;

        private void Update()
        {
            // Unscaled time keeps the once-a-second command-line check running while the game is
            // paused. The check repeats until the flag is found and stops once the overlay has
            // opened.
            if (opened || Time.unscaledTime < nextCheck) { return; }
            nextCheck = Time.unscaledTime + 1f;
            var requested = Environment.GetCommandLineArgs().Any(a =>
                string.Equals(a, "-muckreplayable-customization-preview", StringComparison.OrdinalIgnoreCase));
            if (!requested) { return; }
            if (!opened)
            {
                opened = true;
                CharacterCustomizationOverlay.Open();
            }
        }
    }

    internal static class CustomizationService
    {
        private static readonly string[] SkinKeywords = { "body", "head", "skin", "arm", "hand", "leg", "foot", "feet" };
        private static readonly string[] ExcludedKeywords = { "hair", "shirt", "pants", "clothes", "armor", "helmet", "hat", "weapon", "shield", "eye", "mouth" };

        private static float nextApply;

        internal static void Tick()
        {
            // Throttles reapplication to at most once every 0.5 s of unscaled time.
            if (Time.unscaledTime < nextApply) { return; }
            nextApply = Time.unscaledTime + .5f;
            ApplyLocal();
        }

        internal static void ApplyLocal()
        {
            var local = PlayerMovement.Instance;
            // Does nothing before a local player exists.
            if (local == null) { return; }
            CharacterAppearance.Apply(local.gameObject, CharacterAppearance.Current());
        }

        internal static void SetSkin(string value)
        {
            if (Plugin.Settings == null) { return; }
            // Only named tones can be stored this way: "  TAN " becomes "tan", while "pale" or a
            // hex string becomes "olive".
            Plugin.Settings.SkinTone.Value = NormalizeTone(value);
            ApplyLocal();
        }

        internal static Color GetSkinColor() { return SkinColor(Plugin.Settings?.SkinTone?.Value); }

        internal static string SkinHex
        {
            get { return "#" + ColorUtility.ToHtmlStringRGB(GetSkinColor()); }
            set
            {
                if (Plugin.Settings == null) { return; }
                // Input that does not parse is ignored. Accepted input is stored as uppercase
                // RRGGBB without alpha, so "#ff000080" becomes "#FF0000".
                if (ColorUtility.TryParseHtmlString(value, out Color color))
                {
                    Plugin.Settings.SkinTone.Value = "#" + ColorUtility.ToHtmlStringRGB(color);
                    ApplyLocal();
                }
            }
        }

        internal static void SetSkinColor(Color color)
        {
            if (Plugin.Settings == null) { return; }
            color.a = 1f;
            Plugin.Settings.SkinTone.Value = "#" + ColorUtility.ToHtmlStringRGB(color);
            ApplyLocal();
        }

        internal static string NormalizeTone(string value)
        {
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            return normalized == "warm" || normalized == "tan" || normalized == "deep" ? normalized : "olive";
        }

        private static Color SkinColor(string value)
        {
            // Hex is tried only when the value starts with '#'. Anything else, including null,
            // falls through to the named tones, with olive as the default.
            if (!string.IsNullOrWhiteSpace(value) && value.TrimStart().StartsWith("#", StringComparison.Ordinal)
                && ColorUtility.TryParseHtmlString(value.Trim(), out Color parsed)) { parsed.a = 1f; return parsed; }
            switch (NormalizeTone(value))
            {
                case "warm": return new Color(.82f, .52f, .36f, 1f);
                case "tan": return new Color(.62f, .38f, .22f, 1f);
                case "deep": return new Color(.30f, .16f, .10f, 1f);
                default: return new Color(.67f, .72f, .34f, 1f);
            }
        }
    }
}
