/*
 * Resolves captions for the character overlay and reorders Arabic text for left-to-right
 * renderers. Caption looks first for a user override, then in the per-language table held here,
 * then in LocalizationService, and every result goes through Display. Validate reports shared keys
 * that LocalizationService cannot resolve and, for each requested language code, blank entries in
 * the local table. Local arrays are indexed by LocalizationService.LanguageIndex and fall back to
 * their first entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MuckReforged
{
    // Captions of the character overlay. The eye keys are supplied here; the rest come
    // from LocalizationService. A user dictionary may override any of them.
    internal static class CharacterUiCatalog
    {
        // en, ko, ja, zh-CN, zh-TW, es, fr, de, pt-BR, ru, pl, tr, ar; later languages use English.
        private static readonly Dictionary<string, string[]> Own = new Dictionary<string, string[]>
        {
            ["ui_eye_direction"] = new[] { "Eyes", "눈", "目", "眼睛", "眼睛", "Ojos", "Yeux", "Augen", "Olhos", "Глаза", "Oczy", "Gözler", "العيون" },
            ["ui_left_eye"] = new[] { "Left eye", "왼쪽 눈", "左目", "左眼", "左眼", "Ojo izquierdo", "Œil gauche", "Linkes Auge", "Olho esquerdo", "Левый глаз", "Lewe oko", "Sol göz", "العين اليسرى" },
            ["ui_right_eye"] = new[] { "Right eye", "오른쪽 눈", "右目", "右眼", "右眼", "Ojo derecho", "Œil droit", "Rechtes Auge", "Olho direito", "Правый глаз", "Prawe oko", "Sağ göz", "العين اليمنى" },
            ["ui_reset_left_eye"] = new[] { "Reset left eye", "왼쪽 눈 초기화", "左目をリセット", "重置左眼", "重設左眼", "Restablecer ojo izq.", "Réinit. œil gauche", "Linkes Auge zurücksetzen", "Redefinir olho esq.", "Сбросить левый глаз", "Resetuj lewe oko", "Sol gözü sıfırla", "إعادة ضبط العين اليسرى" },
            ["ui_reset_right_eye"] = new[] { "Reset right eye", "오른쪽 눈 초기화", "右目をリセット", "重置右眼", "重設右眼", "Restablecer ojo der.", "Réinit. œil droit", "Rechtes Auge zurücksetzen", "Redefinir olho dir.", "Сбросить правый глаз", "Resetuj prawe oko", "Sağ gözü sıfırla", "إعادة ضبط العين اليمنى" },
            ["ui_eye_note"] = new[] { "Eye direction shows in the preview; save to keep it.", "눈 방향은 미리보기에 표시되며 저장하면 유지됩니다.", "目の向きはプレビューに表示され、保存すると維持されます。", "眼睛方向显示在预览中，保存后保留。", "眼睛方向顯示在預覽中，儲存後保留。", "La mirada se ve en la vista previa; guarda para conservarla.", "Le regard s'affiche dans l'aperçu ; enregistrez pour le garder.", "Die Blickrichtung erscheint in der Vorschau; speichern, um sie zu behalten.", "A direção dos olhos aparece na prévia; salve para mantê-la.", "Направление взгляда видно в предпросмотре; сохраните, чтобы оставить.", "Kierunek oczu widać w podglądzie; zapisz, aby go zachować.", "Göz yönü önizlemede görünür; korumak için kaydedin.", "يظهر اتجاه العينين في المعاينة؛ احفظ للاحتفاظ به." },
            ["ui_eye_horizontal"] = new[] { "Horizontal", "좌우", "左右", "水平", "水平", "Horizontal", "Horizontal", "Horizontal", "Horizontal", "По горизонтали", "Poziomo", "Yatay", "أفقي" },
            ["ui_eye_vertical"] = new[] { "Vertical", "상하", "上下", "垂直", "垂直", "Vertical", "Vertical", "Vertikal", "Vertical", "По вертикали", "Pionowo", "Dikey", "عمودي" }
        };

        /// <summary>
        /// These are the keys the overlay takes from LocalizationService. Validate only checks that
        /// each one resolves to something other than itself.
        /// </summary>
        private static readonly string[] Shared =
        {
            "customize", "back", "ui_character_skin", "ui_hair_color", "ui_pants_color", "ui_character_apply", "ui_character_reset",
            "ui_character_save", "ui_character_preview", "ui_character_loading", "ui_color_invalid", "ui_character_color_note"
        };

        internal static string Caption(string key)
        {
            // A whitespace-only override is ignored and the normal lookup runs. A real override
            // has its rich text normalized before display.
            if (LocalizationService.TryCaptionOverride(key, out string custom) && !string.IsNullOrWhiteSpace(custom))
                return Display(LocalizationService.NormalizeRichText(custom));
            // Keys not in Own go to LocalizationService.T. Validate treats T returning the key
            // unchanged as a missing caption.
            return Display(Own.TryGetValue(key, out string[] values) ? Pick(values, LocalizationService.LanguageIndex) : LocalizationService.T(key));
        }

        // TextMeshPro and IMGUI lay text out left to right: Arabic lines are given in
        // visual order, keeping embedded left-to-right runs (numbers, Latin) readable.
        internal static string Display(string text)
        {
            // Text without Arabic is returned unchanged, line breaks included.
            if (!LocalizationService.ContainsArabic(text)) return text;
            // Each line is split into runs of Arabic letters, whitespace or other text. Arabic
            // runs are reversed character by character, then the order of runs is reversed, so
            // other runs keep their inner order. With A and B as Arabic letters, "AB 12" gives the
            // runs "AB", " " and "12", which become "12 BA".
            return string.Join("\n", text.Split('\n').Select(line => string.Concat(
                Regex.Matches(line, "[\u0600-\u06FF]+|\\s+|[^\u0600-\u06FF\\s]+").Cast<Match>()
                    .Select(run => LocalizationService.ContainsArabic(run.Value) ? new string(run.Value.Reverse().ToArray()) : run.Value)
                    .Reverse())));
        }

        internal static string[] Validate(string[] codes)
        {
            List<string> issues = new List<string>();
            foreach (string key in Shared)
                if (LocalizationService.T(key) == key) issues.Add("missing caption " + key);
            // A null codes array checks only the shared keys.
            foreach (string code in codes ?? Array.Empty<string>())
            {
                // A language's position in LocalizationService.Codes is the column it uses in Own.
                int index = Array.IndexOf(LocalizationService.Codes, code);
                if (index < 0) { issues.Add("unknown language " + code); continue; }
                foreach (KeyValuePair<string, string[]> entry in Own)
                    if (string.IsNullOrWhiteSpace(Pick(entry.Value, index))) issues.Add(code + ": empty caption " + entry.Key);
            }
            return issues.ToArray();
        }

        /// <summary>
        /// An index out of range, or a blank entry, yields values[0]. For example, index 15 on a
        /// 13-entry array returns the English caption.
        /// </summary>
        private static string Pick(string[] values, int index)
            => index >= 0 && index < values.Length && !string.IsNullOrWhiteSpace(values[index]) ? values[index] : values[0];
    }
}
