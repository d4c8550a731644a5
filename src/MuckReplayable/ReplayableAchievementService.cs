/*
 * Tracks a fixed set of local achievements in PlayerPrefs and mirrors the Steam achievement list
 * for display. ReplayableAchievementService stores an unlocked flag and a Unix-seconds timestamp
 * per id, turns game events into Unlock calls, reports partial progress for a few ids and supplies
 * icons, drawing and caching a fallback when no override texture is loaded.
 * SteamAchievementCatalog rebuilds its entry list on each Refresh and loads icons on request,
 * caching them by id and locked state so later refreshes reuse them. Unlock does nothing for an id
 * that is already set, so the toast and timestamp happen once per id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    internal static class ReplayableAchievementService
    {
        /// <summary>
        /// Every persisted key starts with this prefix: Prefix + id holds the 0/1 flag, and Prefix
        /// + id + TimeSuffix holds the unlock time as invariant-culture Unix seconds.
        /// </summary>
        private const string Prefix = "MuckReplayable.Achievement.";
        private const string TimeSuffix = ".unlockedUtc";

        internal sealed class Definition
        {
            internal string Id;
            internal string Name;
            internal string Description;
            internal string Icon;
        }

        /// <summary>
        /// Each Id is part of the PlayerPrefs keys and of the localization keys, so renaming one
        /// hides earlier unlocks. Array order also picks the fallback icon color. The contractor
        /// and golden_touch entries reuse other entries' icon names.
        /// </summary>
        internal static readonly Definition[] Definitions = new[]
        {
            new Definition { Id = "impossible", Name = "How?? That's Impossible!", Description = "Beat the game in Impossible mode.", Icon = "Achievement_01_Impossible" },
            new Definition { Id = "rich", Name = "Rich", Description = "Open your first paid Mythical Chest.", Icon = "Achievement_02_Rich" },
            new Definition { Id = "golitah", Name = "The Caves Rumble..", Description = "Defeat Goliath.", Icon = "Achievement_03_Golitah" },
            new Definition { Id = "overpowered", Name = "Overpowered", Description = "Get all six Mythical powerups in one run.", Icon = "Achievement_04_Overpowered" },
            new Definition { Id = "epic", Name = "Epic", Description = "Complete an Epic Battle Totem.", Icon = "Achievement_05_Epic" },
            new Definition { Id = "impossible_fast", Name = "An Impossible Move", Description = "Beat Impossible mode in fewer than 12 days.", Icon = "Achievement_06_ImpossibleMove" },
            new Definition { Id = "towers", Name = "No More Towers", Description = "Complete every normal Battle Totem in one run.", Icon = "Achievement_07_NoMoreTowers" },
            new Definition { Id = "woodcutter", Name = "Professional Woodcutter", Description = "Carry every type of wood at once.", Icon = "Achievement_08_Woodcutter" },
            new Definition { Id = "contractor", Name = "Contractor", Description = "Complete 10 World Contracts.", Icon = "Achievement_02_Rich" },
            new Definition { Id = "golden_touch", Name = "Golden Touch", Description = "Defeat a Golden Goblin.", Icon = "Achievement_04_Overpowered" }
        };

        /// <summary>
        /// Reads PlayerPrefs for every definition on each access; ids stored but absent from
        /// Definitions are not counted.
        /// </summary>
        internal static int UnlockedCount => Definitions.Count(value => IsUnlocked(value.Id));

        /// <summary>
        /// Looks up "achievement_&lt;id&gt;_name" through LocalizationService instead of using the
        /// English Name field; a null definition gives an empty string.
        /// </summary>
        internal static string LocalizedName(Definition definition) => definition == null ? string.Empty : LocalizationService.Ui("achievement_" + definition.Id + "_name");

        internal static string LocalizedDescription(Definition definition) => definition == null ? string.Empty : LocalizationService.Ui("achievement_" + definition.Id + "_desc");

        internal static int ServerExecuteClient = -1;

        /// <summary>
        /// Any nonzero stored int counts as unlocked; a missing key reads as 0.
        /// </summary>
        internal static bool IsUnlocked(string id) => PlayerPrefs.GetInt(Prefix + id, 0) != 0;

        internal static DateTime? UnlockTime(string id)
        {
            // A missing, empty, non-numeric, zero or negative timestamp all give null, so callers
            // see an unlocked achievement with no known time.
            if (!long.TryParse(PlayerPrefs.GetString(Prefix + id + TimeSuffix, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out long seconds) || seconds <= 0L)
            {
                return null;
            }

            try
            {
                // FromUnixTimeSeconds throws for values beyond the DateTimeOffset range, which the
                // catch turns into null; the result is shown in local time.
                return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
            }
            catch
            {
                return null;
            }
        }

        internal static void Unlock(string id)
        {
            Definition definition = Definitions.FirstOrDefault(value => value.Id == id);
            // Unknown ids and repeat unlocks return early, so the first unlock time is kept and
            // the toast appears only once.
            if (definition == null || IsUnlocked(id))
            {
                return;
            }

            PlayerPrefs.SetInt(Prefix + id, 1);
            PlayerPrefs.SetString(Prefix + id + TimeSuffix, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            // Flag and timestamp are written and saved before the toast, so the unlock is stored
            // even if showing the toast fails.
            PlayerPrefs.Save();
            Plugin.Log?.LogInfo("Replayable achievement unlocked: " + id);
            UiAchievementToast.Show(definition);
        }

        internal static void RecordMythicalChestOpened() => RecordMythicalChestOpened(ServerExecuteClient);

        /// <summary>
        /// Goes through UiNetwork.GrantAchievement with a client number rather than calling Unlock
        /// directly; the parameterless overload passes ServerExecuteClient.
        /// </summary>
        internal static void RecordMythicalChestOpened(int client) => UiNetwork.GrantAchievement(client, "rich");

        internal static void RecordGolitahDefeated() => Unlock("golitah");

        internal static void RecordEpicTotemCompleted() => Unlock("epic");

        internal static void RecordContractCompleted()
        {
            // The counter keeps rising past 10; reaching it calls Unlock, and later calls find it
            // already unlocked. Example: stored 9 becomes 10 and unlocks contractor.
            int count = PlayerPrefs.GetInt(Prefix + "contract_count", 0) + 1;
            PlayerPrefs.SetInt(Prefix + "contract_count", count);
            if (count >= 10)
            {
                Unlock("contractor");
            }

            // Saves the counter even when no unlock happened, since Unlock saves only on the call
            // that unlocks.
            PlayerPrefs.Save();
        }

        internal static int LastWoodCount;

        internal static void RecordVictory()
        {
            // Missing game settings are treated as Normal difficulty, so no achievement is granted
            // unless BalanceCurves reports an Impossible difficulty.
            if (!BalanceCurves.IsImpossible(GameManager.gameSettings?.difficulty ?? GameSettings.Difficulty.Normal))
            {
                return;
            }

            Unlock("impossible");
            // A missing GameManager gives int.MaxValue, which fails the check. Day 11 unlocks
            // impossible_fast; day 12 does not.
            if ((GameManager.instance?.currentDay ?? int.MaxValue) < 12)
            {
                Unlock("impossible_fast");
            }
        }

        internal static void CheckMythicalSet()
        {
            IReadOnlyList<int> ids = MythicalArtifactService.GetMythicalChoiceIds();
            // Requires exactly six mythical choice ids, each held at least once; any other count
            // never grants overpowered.
            if (ids.Count == 6 && ids.All(id => MythicalArtifactService.Count(id) > 0))
            {
                Unlock("overpowered");
            }
        }

        /// <summary>
        /// Returns true only for ids with a progress bar, with current clamped to maximum; other
        /// ids, or a missing game or overlay, give false with both outputs at 0.
        /// </summary>
        internal static bool TryGetProgress(string id, out int current, out int maximum)
        {
            current = 0;
            maximum = 0;
            switch (id)
            {
                case "contractor":
                    maximum = 10;
                    current = Mathf.Min(maximum, PlayerPrefs.GetInt(Prefix + "contract_count", 0));
                    return true;
                case "woodcutter":
                    maximum = 5;
                    // Uses LastWoodCount as held in memory, so this value is not persisted between
                    // sessions.
                    current = Mathf.Min(maximum, LastWoodCount);
                    return true;
                case "overpowered":
                    if (GameManager.instance == null)
                    {
                        return false;
                    }

                    try
                    {
                        IReadOnlyList<int> ids = MythicalArtifactService.GetMythicalChoiceIds();
                        maximum = ids.Count;
                        current = ids.Count(value => MythicalArtifactService.Count(value) > 0);
                        // A zero-length choice list gives false, so no 0/0 bar is shown.
                        return maximum > 0;
                    }
                    catch
                    {
                        return false;
                    }

                case "towers":
                    var overlay = ReplayableAchievementOverlay.Instance;
                    if (GameManager.instance == null || overlay == null || overlay.ExpectedTotems <= 0)
                    {
                        return false;
                    }

                    maximum = overlay.ExpectedTotems;
                    current = Mathf.Min(maximum, overlay.CompletedTotems);
                    return true;
                default:
                    return false;
            }
        }

        internal static Texture2D Icon(Definition definition)
        {
            if (definition == null)
            {
                return null;
            }

            // A loaded override texture named by definition.Icon is preferred; otherwise a
            // generated image is used.
            return TextureOverrideService.GetLoadedTexture(definition.Icon) ?? FallbackIcon(definition);
        }

        private static Texture2D FallbackIcon(Definition achievement)
        {
            // The null check also catches cached textures that Unity has destroyed, which compare
            // equal to null, and draws them again.
            if (fallbackIcons.TryGetValue(achievement.Id, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            Color32[] colors =
            {
                new Color32(90, 45, 24, 255),
                new Color32(48, 80, 118, 255),
                new Color32(112, 54, 38, 255),
                new Color32(73, 93, 42, 255),
                new Color32(57, 57, 66, 255),
                new Color32(102, 48, 88, 255),
                new Color32(70, 70, 70, 255),
                new Color32(126, 86, 36, 255)
            };
            int index = Array.IndexOf(Definitions, achievement);
            Texture2D icon = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "Muck Replayable Achievement Fallback " + achievement.Id,
                filterMode = FilterMode.Bilinear
            };
            // Eight colors serve ten definitions: the index is clamped, so golden_touch at index 9
            // gets color 7, and an index of -1 for a definition outside the array gets color 0.
            Color32 background = colors[Mathf.Clamp(index, 0, colors.Length - 1)];
            Color32 frame = new Color32(228, 164, 78, 255);
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Draws a 3-pixel frame, then a filled circle of radius 16 around (32, 32).
                    // For example, (40, 40) gives 64 + 64 = 128 < 256 and is inside, while (48,
                    // 32) gives exactly 256 and stays background.
                    bool border = x < 3 || y < 3 || x >= 61 || y >= 61;
                    bool circle = ((x - 32) * (x - 32)) + ((y - 32) * (y - 32)) < 256;
                    pixels[(y * 64) + x] = border ? frame : circle ? new Color32(244, 210, 130, 255) : background;
                }
            }

            icon.SetPixels32(pixels);
            // Builds no mipmaps and drops the CPU-side copy, so the pixels can't be read back
            // after this call.
            icon.Apply(false, true);
            // Keeps the texture across scene loads so the cached entry stays valid.
            UnityEngine.Object.DontDestroyOnLoad(icon);
            fallbackIcons[achievement.Id] = icon;
            return icon;
        }

        private static readonly Dictionary<string, Texture2D> fallbackIcons = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class SteamAchievementCatalog
    {
        internal sealed class Entry
        {
            internal string Id;
            internal string Name;
            internal string Description;
            internal bool Unlocked;
            internal DateTime? UnlockedAt;
            internal Texture2D Icon;
            /// <summary>
            /// Set once a load has started, so repeated RequestIcon calls for the same entry start
            /// no second load, even after a failed one.
            /// </summary>
            internal bool IconRequested;
        }

        internal static List<Entry> Entries { get; private set; } = new List<Entry>();

        internal static bool Available { get; private set; }

        /// <summary>
        /// Keys are id plus ":1" or ":0", so the locked and unlocked images of one achievement are
        /// cached separately.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Icons = new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        internal static void Refresh()
        {
            // The list is built separately and assigned at the end, so readers never see it
            // mid-build. If Steam throws partway, Available stays false while Entries holds the
            // entries read before the failure.
            List<Entry> result = new List<Entry>();
            Available = false;
            try
            {
                if (Steamworks.SteamClient.IsValid)
                {
                    foreach (Steamworks.Data.Achievement achievement in Steamworks.SteamUserStats.Achievements)
                    {
                        Entry entry = new Entry
                        {
                            Id = achievement.Identifier,
                            Name = achievement.Name,
                            Description = achievement.Description,
                            Unlocked = achievement.State,
                            UnlockedAt = achievement.UnlockTime
                        };

                        // Only icons already loaded for the same id and state are attached; other
                        // entries start with no icon until RequestIcon is called.
                        if (entry.Id != null && Icons.TryGetValue(entry.Id + (entry.Unlocked ? ":1" : ":0"), out Texture2D icon) && icon != null)
                        {
                            entry.Icon = icon;
                        }

                        result.Add(entry);
                    }

                    Available = true;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogDebug("Steam achievements unavailable: " + exception.Message);
            }

            Entries = result;
        }

        internal static void RequestIcon(Entry entry)
        {
            // Entries made by a later Refresh are new objects with IconRequested false, so they
            // can request icons again.
            if (entry == null || entry.Icon != null || entry.IconRequested || entry.Id == null)
            {
                return;
            }

            entry.IconRequested = true;
            LoadIcon(entry);
        }

        /// <summary>
        /// async void: the caller does not wait, and the icon appears on the entry later. The catch
        /// keeps exceptions from escaping, since no caller could observe them.
        /// </summary>
        private static async void LoadIcon(Entry entry)
        {
            try
            {
                Steamworks.Data.Achievement achievement = new Steamworks.Data.Achievement(entry.Id);
                // Uses the image Steam already has when GetIcon returns one; otherwise it waits on
                // GetIconAsync with a limit of 5000.
                Steamworks.Data.Image? image = achievement.GetIcon() ?? await achievement.GetIconAsync(5000);
                if (!image.HasValue)
                {
                    return;
                }

                Texture2D texture = ToTexture(image.Value);
                if (texture == null)
                {
                    return;
                }

                // Caches under the state the entry had when the load began, which is the key
                // Refresh uses to reuse the icon.
                Icons[entry.Id + (entry.Unlocked ? ":1" : ":0")] = texture;
                entry.Icon = texture;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogDebug("Steam achievement icon failed: " + exception.Message);
            }
        }

        private static Texture2D ToTexture(Steamworks.Data.Image image)
        {
            int width = (int)image.Width;
            int height = (int)image.Height;
            // Rejects empty sizes and buffers shorter than 4 bytes per pixel; a longer buffer is
            // accepted and only its first width * height * 4 bytes are used.
            if (width <= 0 || height <= 0 || image.Data == null || image.Data.Length < width * height * 4)
            {
                return null;
            }

            byte[] data = new byte[width * height * 4];
            int stride = width * 4;
            for (int y = 0; y < height; y++)
            {
                // Reverses the row order, because Unity's raw texture data starts at the bottom
                // row: with height 64, source row 0 becomes row 63.
                Buffer.BlockCopy(image.Data, y * stride, data, (height - 1 - y) * stride, stride);
            }

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "Steam Achievement Icon",
                filterMode = FilterMode.Bilinear
            };
            texture.LoadRawTextureData(data);
            texture.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return texture;
        }
    }
}
