/*
 * Draws an IMGUI editor for a draft copy of the world generation settings and a seed string, and
 * hands back a normalised copy on confirm. Begin copies the incoming settings, so edits never
 * reach the caller's object. Draw lays out the controls with GUILayout and writes each slider and
 * toggle result straight into the draft. TryConfirm returns the normalised draft and the trimmed
 * seed. Labels come from a two-language table, with Korean used when the current language code is
 * "ko". Static helpers size the window, decide whether editing is allowed and open an audit
 * preview through the runtime.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MuckReforged
{
    internal sealed class WorldGenerationSettingsUi
    {
        /// <summary>
        /// Index 0 holds English and index 1 Korean; Text falls back to the key itself when an
        /// entry is missing.
        /// </summary>
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            ["title"] = new[] { "World generation", "월드 생성" },
            ["view"] = new[] { "View world settings", "월드 설정 보기" },
            ["read_only"] = new[] { "Read only: only the host can change a new world before it starts.", "읽기 전용: 시작 전의 새 월드만 호스트가 바꿀 수 있습니다." },
            ["seed"] = new[] { "Seed", "시드" },
            ["seed_hint"] = new[] { "Whole number; leave empty for a random world.", "정수를 입력하세요. 비워 두면 무작위 월드입니다." },
            ["seed_invalid"] = new[] { "The seed must be a whole number (or empty for random).", "시드는 정수여야 합니다 (비우면 무작위)." },
            ["legacy"] = new[] { "Classic world: the native island without biomes or caves.", "클래식 월드: 바이옴과 동굴이 없는 기본 섬입니다." },
            ["area"] = new[] { "Island area", "섬 면적" },
            ["samples"] = new[] { "samples", "샘플" },
            ["bigger_map"] = new[] { "Island size is set by BiggerMap.", "섬 크기는 BiggerMap이 정합니다." },
            ["map_size"] = new[] { "Current map", "현재 지도" },
            ["biomes"] = new[] { "Biomes", "바이옴" },
            ["snow"] = new[] { "Snow", "설원" },
            ["swamp"] = new[] { "Swamp", "늪" },
            ["volcano"] = new[] { "Volcano", "화산" },
            ["plains"] = new[] { "Plains", "평원" },
            ["caves"] = new[] { "Caves", "동굴" },
            ["cave_count"] = new[] { "Cave entrances", "동굴 입구" },
            ["resources"] = new[] { "Resources", "자원" },
            ["enemies"] = new[] { "Enemies", "적" },
            ["landmarks"] = new[] { "Landmarks", "랜드마크" },
            ["events"] = new[] { "Events", "이벤트" },
            ["reset"] = new[] { "Reset to Normal", "기본값으로 되돌리기" }
        };

        /// <summary>
        /// Starts as the Normal preset until Begin replaces it.
        /// </summary>
        WorldGenerationSettings draft = WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal);
        string seed = string.Empty;

        internal void Begin(WorldGenerationSettings settings, string seedText)
        {
            // A null settings object becomes Legacy, so the editor shows the classic-world note.
            draft = (settings ?? WorldGenerationSettings.Legacy()).Clone();
            seed = seedText ?? string.Empty;
        }

        /// <summary>
        /// The settings are filled in even when the seed is rejected; false only reports a bad
        /// seed.
        /// </summary>
        internal bool TryConfirm(out WorldGenerationSettings settings, out string seedText)
        {
            settings = draft.Normalized();
            seedText = (seed ?? string.Empty).Trim();
            return ValidSeed(seedText);
        }

        internal void Draw(bool editable, bool biggerMapLoaded, int mapSize)
        {
            // The incoming GUI.enabled is remembered so it can be restored on both exit paths.
            bool ko = LocalizationService.CurrentCode == "ko", enabled = GUI.enabled;
            GUILayout.Label(Text("title", ko), ReforgedGuiTheme.Heading, GUILayout.Height(30f));
            if (!editable) GUILayout.Label(Text("read_only", ko), ReforgedGuiTheme.Muted, GUILayout.Height(26f));
            // Controls stay live only if they were already enabled and editing is allowed.
            GUI.enabled = enabled && editable;
            GUILayout.Label(Text("seed", ko), ReforgedGuiTheme.Label, GUILayout.Height(26f));
            // A limit of 11 characters fits the longest int, "-2147483648".
            seed = GUILayout.TextField(seed ?? string.Empty, 11, ReforgedGuiTheme.Input, GUILayout.Height(40f));
            GUILayout.Label(Text(ValidSeed(seed.Trim()) ? "seed_hint" : "seed_invalid", ko), ReforgedGuiTheme.Muted, GUILayout.Height(24f));
            if (mapSize > 0) GUILayout.Label(Text("map_size", ko) + ": " + mapSize + " " + Text("samples", ko), ReforgedGuiTheme.Muted, GUILayout.Height(24f));
            // A legacy draft shows only the note, and GUI.enabled is restored before the early
            // return.
            if (draft.GeneratorVersion < 1)
            {
                GUILayout.Label(Text("legacy", ko), ReforgedGuiTheme.Muted, GUILayout.Height(26f));
                GUI.enabled = enabled;
                return;
            }
            // With BiggerMap loaded, the area slider is hidden and AreaPercent keeps its current
            // value.
            if (biggerMapLoaded) GUILayout.Label(Text("bigger_map", ko), ReforgedGuiTheme.Muted, GUILayout.Height(24f));
            else draft.AreaPercent = Slider(Text("area", ko) + ": " + draft.AreaPercent + "% (" + WorldGenerationRuntime.SamplesForArea(draft.AreaPercent) + " " + Text("samples", ko) + ")", draft.AreaPercent, 100, 400, 25);
            draft.EnableBiomes = Toggle(draft.EnableBiomes, Text("biomes", ko));
            if (draft.EnableBiomes)
            {
                draft.SnowPercent = Slider(Text("snow", ko) + ": " + draft.SnowPercent + "%", draft.SnowPercent, 0, 30, 5);
                draft.SwampPercent = Slider(Text("swamp", ko) + ": " + draft.SwampPercent + "%", draft.SwampPercent, 0, 30, 5);
                draft.VolcanoPercent = Slider(Text("volcano", ko) + ": " + draft.VolcanoPercent + "%", draft.VolcanoPercent, 0, 30, 5);
                // Plains is the remainder; since each biome slider stops at 30, plains never drops
                // below 10%, and 20/20/20 leaves 40%.
                GUILayout.Label(Text("plains", ko) + ": " + (100 - draft.SnowPercent - draft.SwampPercent - draft.VolcanoPercent) + "%", ReforgedGuiTheme.Muted, GUILayout.Height(24f));
            }
            draft.EnableCaves = Toggle(draft.EnableCaves, Text("caves", ko));
            // CaveCount keeps its value while caves are off.
            if (draft.EnableCaves) draft.CaveCount = Slider(Text("cave_count", ko) + ": " + draft.CaveCount, draft.CaveCount, 1, 6, 1);
            draft.ResourceDensity = Slider(Text("resources", ko) + ": " + draft.ResourceDensity + "%", draft.ResourceDensity, 50, 150, 10);
            draft.EnemyDensity = Slider(Text("enemies", ko) + ": " + draft.EnemyDensity + "%", draft.EnemyDensity, 50, 150, 10);
            draft.LandmarkDensity = Slider(Text("landmarks", ko) + ": " + draft.LandmarkDensity + "%", draft.LandmarkDensity, 50, 150, 10);
            draft.EventFrequency = Slider(Text("events", ko) + ": " + draft.EventFrequency + "%", draft.EventFrequency, 50, 150, 10);
            // Reset replaces the whole draft, including its generator version.
            if (GUILayout.Button(Text("reset", ko), ReforgedGuiTheme.Button, GUILayout.Height(38f)))
                draft = WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal);
            GUI.enabled = enabled;
        }

        static int Slider(string label, int value, int min, int max, int step)
        {
            GUILayout.Label(label, ReforgedGuiTheme.Label, GUILayout.Height(24f));
            float next = GUILayout.HorizontalSlider(value, min, max);
            // Snaps to the step: a raw 137 with step 25 gives 5.48, which rounds to 5 and yields
            // 125. Mathf.RoundToInt rounds halves to even, so 112.5 gives 4, i.e. 100.
            return Mathf.Clamp(Mathf.RoundToInt(next / step) * step, min, max);
        }

        static bool Toggle(bool value, string title)
        {
            // The on and off words come from LocalizationService rather than the Texts table.
            return GUILayout.Toggle(value, "  " + title + ": " + LocalizationService.Ui(value ? "ui_on" : "ui_off"), ReforgedGuiTheme.CardButton, GUILayout.Height(38f));
        }

        static bool ValidSeed(string value)
        {
            // An empty seed means a random world; callers trim first, so a seed of only spaces
            // also counts as empty.
            return value.Length == 0 || int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);
        }

        internal static Rect WindowBounds(int screenWidth, int screenHeight)
        {
            // Leaves a 16-pixel margin on each side, caps the window at 840 by 720 and keeps it at
            // least 120. On 1920 by 1080 it gives 840 by 720 at (540, 180).
            float width = Mathf.Max(120f, Mathf.Min(840f, screenWidth - 32f)), height = Mathf.Max(120f, Mathf.Min(720f, screenHeight - 32f));
            return new Rect((screenWidth - width) * 0.5f, (screenHeight - height) * 0.5f, width, height);
        }

        internal static string Text(string key, bool korean)
        {
            // An unknown key is returned as it stands, and a null key gives null.
            return Texts.TryGetValue(key ?? string.Empty, out string[] text) ? text[korean ? 1 : 0] : key;
        }

        internal static bool CanEdit(int hostWorldSlot, bool inGame, bool joinedAsNonHost, bool savedOrPendingLoad)
        {
            // Editing needs all four conditions: no host world slot above 0, not in a game, not
            // joined as a non-host, and no save or pending load.
            return hostWorldSlot <= 0 && !inGame && !joinedAsNonHost && !savedOrPendingLoad;
        }
    }

    internal static class WorldGenerationUiAudit
    {
        internal static void ShowAuditPreview(WorldGenerationSettings settings, bool readOnly, string seed, float scrollY)
        {
            ReforgedRuntime runtime = ReforgedRuntime.Instance;
            // Passes slot 0 when read-only with a GameManager present and -1 otherwise; it stops
            // if there is no runtime or the setup window does not open.
            if (runtime == null || !runtime.OpenWorldGenerationSetup(readOnly && GameManager.instance != null ? 0 : -1, readOnly)) return;
            runtime.SetWorldGenerationAuditPreview(settings, seed, scrollY);
        }
    }
}
