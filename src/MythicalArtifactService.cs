/*
 * Decides which loot chests are mythical, then reprices and tints them, and records which dropped
 * objects carry a mythical powerup. It also counts mythical pickups, both for the local player
 * and, on the host, per player id. Drops can be broadcast in a packet, and ReceiveDrop reads them
 * back in the same field order. Each local pickup adds four effective stacks to the game's own
 * powerup array and one to a separate mythical counter. Stat helpers choose the right counter by
 * comparing the passed inventory array reference with the local inventory or each server client's.
 * Private game members are reached through Harmony reflection, and every use checks the lookup for
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged
{
    internal static class MythicalArtifactService
    {
        /// <summary>
        /// Maps a dropped object's id to the powerup id it was registered as mythical for.
        /// RegisterDrop and ReceiveDrop fill it, and both resets clear it.
        /// </summary>
        private static readonly Dictionary<int, int> MythicalDrops = new Dictionary<int, int>();
        /// <summary>
        /// Holds sprites built from override textures, keyed by exact base name, so each icon is
        /// created once and then reused.
        /// </summary>
        private static readonly Dictionary<string, Sprite> MythicalIconSprites =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// Mythical pickups of the local player per powerup id. Every Count overload that resolves
        /// to the local inventory reads this table.
        /// </summary>
        private static readonly Dictionary<int, int> LocalCounts = new Dictionary<int, int>();
        /// <summary>
        /// Host-side counts per player id, then per powerup id. ResetLocal keeps them; only Reset
        /// or ForgetServerPlayer drop them.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, int>> ServerCounts = new Dictionary<int, Dictionary<int, int>>();
        private static readonly System.Reflection.FieldInfo PowerupsField = AccessTools.Field(typeof(PowerupInventory), "powerups");
        private static readonly System.Reflection.FieldInfo PowerupUiField = AccessTools.Field(typeof(PowerupUI), "powerups");
        private static readonly System.Reflection.FieldInfo ChestBasePrice =
            AccessTools.Field(typeof(LootContainerInteract), "basePrice");
        private static readonly System.Reflection.FieldInfo ChestOpened =
            AccessTools.Field(typeof(LootContainerInteract), "opened");
        private static readonly System.Reflection.FieldInfo ChestReady =
            AccessTools.Field(typeof(LootContainerInteract), "ready");
        private static readonly System.Reflection.FieldInfo JuiceSpeed = AccessTools.Field(typeof(PowerupInventory), "juiceSpeed");
        /// <summary>
        /// The (int, Packet) overload of SendTCPDataToAll, found by reflection; RegisterDrop passes
        /// the local client's id as the int.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SendToAllExcept =
            AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new Type[] { typeof(int), typeof(Packet) });
        private static readonly string[] MythicalBases = new[]
        {
            "Orange Juice", "Danis Milk", "Horseshoe", "Dumbbell", "Sneaker", "Dracula"
        };
        /// <summary>
        /// Shared packet id that ties RegisterDrop's writer to ReceiveDrop's reader.
        /// </summary>
        internal const int DropSyncPacketId = 251;
        /// <summary>
        /// Added to the inventory count on each mythical pickup and subtracted again per pickup by
        /// DisplayStacks.
        /// </summary>
        private const int ExtraEffectiveStacks = 4;

        internal static void Reset()
        {
            MythicalDrops.Clear();
            LocalCounts.Clear();
            ServerCounts.Clear();
        }

        /// <summary>
        /// Clears the drop map and the local counts but leaves the host's per-player counts in
        /// place.
        /// </summary>
        internal static void ResetLocal()
        {
            MythicalDrops.Clear();
            LocalCounts.Clear();
        }

        internal static void ForgetServerPlayer(int playerId)
        {
            ServerCounts.Remove(playerId);
        }

        /// <summary>
        /// Markers win over the hash: a free powerup chest is never mythical, and either mythical
        /// marker always is. Ids of zero or below are rejected before any marker is checked.
        /// </summary>
        internal static bool IsMythicalChest(LootContainerInteract chest)
        {
            if (chest == null || chest.GetId() <= 0) return false;
            if (chest.GetComponent<FreePowerupChestMarker>() != null) return false;
            if (chest.GetComponent<FreeMythicalChestMarker>() != null) return true;
            if (chest.GetComponent<MythicalChestMarker>() != null) return true;
            // An unmarked chest priced under 180 is never mythical.
            if (chest.price < 180) return false;
            // Example with id 1, seed 0: 1103515245 + 1831565813 wraps to the bit pattern
            // 2935081058. XOR with its top 16 bits (44785) gives 2935056019. That is 0 mod 7, so
            // the chest is mythical in a normal world, but it is 1 mod 3, so not in an epic world.
            int mixed = unchecked(chest.GetId() * 1103515245 + GameManager.GetSeed() * 486187739 + 1831565813);
            uint hash = (uint)mixed;
            hash ^= hash >> 16;
            // The odds are 1 in 3 in an epic world and 1 in 7 otherwise. The result depends only
            // on id, seed, price and that flag, so repeated calls agree.
            uint chance = (uint)(WorldModifierState.Active.EpicWorld ? 3 : 7);
            return hash % chance == 0;
        }

        internal static void ConfigureChest(LootContainerInteract chest)
        {
            if (!IsMythicalChest(chest)) return;
            // Reuses an existing marker, so a chest keeps a single marker however often it is
            // configured.
            MythicalChestMarker marker = chest.GetComponent<MythicalChestMarker>() ?? chest.gameObject.AddComponent<MythicalChestMarker>();
            // An already configured chest only gets its tint reapplied. Because ApplyRedAppearance
            // lerps from the current colour, each repeat pushes the materials further toward red.
            if (marker.Configured)
            {
                ApplyRedAppearance(chest);
                return;
            }
            marker.Configured = true;
            bool free = chest.GetComponent<FreeMythicalChestMarker>() != null;
            // Free mythical chests cost 0 and others 600. The reflected basePrice field is set
            // alongside the public price.
            chest.price = free ? 0 : 600;
            ChestBasePrice?.SetValue(chest, free ? 0 : 600);
            ApplyRedAppearance(chest);
            if (chest.GetComponent<MythicalChestGlow>() == null)
                chest.gameObject.AddComponent<MythicalChestGlow>();
        }

        /// <summary>
        /// Clones a plain chest at the position, registers it under objectId and configures it as a
        /// free mythical chest. It returns false only when no template, resource list or chest
        /// component is available.
        /// </summary>
        internal static bool SpawnFreeRewardChest(Vector3 position, int objectId)
        {
            if (objectId < 0 || ResourceManager.Instance?.list == null) return false;
            // An id already in the list counts as success, so repeated calls for the same id never
            // create a second chest.
            if (ResourceManager.Instance.list.ContainsKey(objectId)) return true;
            LootContainerInteract template = FindChestTemplate();
            if (template == null) return false;
            GameObject instance = UnityEngine.Object.Instantiate(template.gameObject, position, Quaternion.identity);
            instance.name = "Golitah Free Mythical Chest";
            instance.transform.SetParent(null, true);
            // The chest component may sit on a child of the clone rather than on its root.
            LootContainerInteract chest = instance.GetComponent<LootContainerInteract>() ?? instance.GetComponentInChildren<LootContainerInteract>(true);
            if (chest == null)
            {
                UnityEngine.Object.Destroy(instance);
                return false;
            }
            chest.gameObject.AddComponent<FreeMythicalChestMarker>();
            // The fallback template in FindChestTemplate is not filtered by markers, so a copied
            // marker may arrive already configured. Resetting the flag lets ConfigureChest do the
            // full setup.
            MythicalChestMarker marker = chest.GetComponent<MythicalChestMarker>();
            if (marker != null) marker.Configured = false;
            ChestOpened?.SetValue(chest, false);
            ChestReady?.SetValue(chest, true);
            ResourceManager.Instance.AddObject(objectId, instance);
            // SetId must precede ConfigureChest because IsMythicalChest reads the id. An objectId
            // of 0 passes the check above but is then rejected there, leaving the chest
            // unconfigured.
            chest.SetId(objectId);
            ConfigureChest(chest);
            return true;
        }

        /// <summary>
        /// Unlike SpawnFreeRewardChest, an id that is already registered counts as a failure here.
        /// The chest is marked and zero-priced but not tinted or configured as mythical.
        /// </summary>
        internal static bool SpawnFreePowerupChest(Vector3 position, int objectId, bool rare = false)
        {
            if (objectId < 0 || ResourceManager.Instance?.list == null ||
                ResourceManager.Instance.list.ContainsKey(objectId)) return false;
            LootContainerInteract template = FindChestTemplate();
            if (template == null) return false;
            GameObject instance = UnityEngine.Object.Instantiate(template.gameObject, position, Quaternion.identity);
            instance.name = rare
                ? "Enemy Camp Rare Powerup Chest"
                : "Enemy Camp Powerup Chest";
            instance.transform.SetParent(null, true);
            LootContainerInteract chest = instance.GetComponent<LootContainerInteract>() ??
                instance.GetComponentInChildren<LootContainerInteract>(true);
            if (chest == null)
            {
                UnityEngine.Object.Destroy(instance);
                return false;
            }
            chest.gameObject.AddComponent<FreePowerupChestMarker>();
            // The rare marker is added on top of the free powerup marker, so IsMythicalChest still
            // returns false for this chest.
            if (rare) chest.gameObject.AddComponent<RarePowerupChestMarker>();
            ChestOpened?.SetValue(chest, false);
            ChestReady?.SetValue(chest, true);
            chest.price = 0;
            ChestBasePrice?.SetValue(chest, 0);
            ResourceManager.Instance.AddObject(objectId, instance);
            chest.SetId(objectId);
            chest.price = 0;
            ChestBasePrice?.SetValue(chest, 0);
            return true;
        }

        /// <summary>
        /// Searches active scene chests first, then all loaded objects including inactive ones and
        /// assets. Both searches skip any chest carrying a mod marker, so a clone does not inherit
        /// mythical or free state.
        /// </summary>
        internal static LootContainerInteract FindChestTemplate()
        {
            LootContainerInteract target =
                UnityEngine.Object.FindObjectsOfType<LootContainerInteract>()
                    .FirstOrDefault(value => value != null &&
                        value.GetComponent<FreeMythicalChestMarker>() == null &&
                        value.GetComponent<FreePowerupChestMarker>() == null &&
                        value.GetComponent<MythicalChestMarker>() == null &&
                        value.GetComponent<RainbowChestMarker>() == null) ??
                Resources.FindObjectsOfTypeAll<LootContainerInteract>()
                    .FirstOrDefault(value => value != null &&
                        value.GetComponent<FreeMythicalChestMarker>() == null &&
                        value.GetComponent<FreePowerupChestMarker>() == null &&
                        value.GetComponent<MythicalChestMarker>() == null &&
                        value.GetComponent<RainbowChestMarker>() == null);
            if (target != null) return target;
            // Last resort: the chest prefab referenced by a chest spawner, taken without marker
            // filtering.
            GameObject source =
                UnityEngine.Object.FindObjectsOfType<SpawnChestsInLocations>()
                    .Select(value => value == null ? null : value.chest)
                    .FirstOrDefault(value => value != null) ??
                Resources.FindObjectsOfTypeAll<SpawnChestsInLocations>()
                    .Select(value => value == null ? null : value.chest)
                    .FirstOrDefault(value => value != null);
            return source?.GetComponent<LootContainerInteract>() ?? source?.GetComponentInChildren<LootContainerInteract>(true);
        }

        /// <summary>
        /// Also tints renderers found on the chest's parents when they look like part of the same
        /// object. A parent renderer qualifies if its bounds size has a squared length of at most
        /// 180 (about 13.4 units) and its centre is within 6 units of the chest.
        /// </summary>
        private static void ApplyRedAppearance(LootContainerInteract chest)
        {
            if (chest == null) return;
            List<Renderer> renderers = chest.GetComponentsInChildren<Renderer>(true).ToList();
            foreach (Renderer candidate in chest.GetComponentsInParent<Renderer>(true))
            {
                if (candidate == null || renderers.Contains(candidate)) continue;
                Bounds bounds = candidate.bounds;
                if (bounds.size.sqrMagnitude <= 180f &&
                    (bounds.center - chest.transform.position).sqrMagnitude <= 36f)
                    renderers.Add(candidate);
            }
            foreach (Renderer renderer in renderers)
            {
                // Renderer.materials yields per-renderer instances, so other objects sharing the
                // material keep their colour.
                foreach (Material mat in renderer.materials)
                {
                    if (mat == null) continue;
                    Color red = new Color(0.48f, 0.016f, 0.010f, 1f);
                    // Moves 56% toward dark red; a white material becomes about (0.71, 0.45, 0.45)
                    // with alpha kept at 1.
                    if (mat.HasProperty("_Color")) mat.color = Color.Lerp(mat.color, red, 0.56f);
                    if (mat.HasProperty("_BaseColor"))
                        mat.SetColor("_BaseColor", Color.Lerp(mat.GetColor("_BaseColor"), red, 0.56f));
                    if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", red * 0.14f);
                }
            }
        }

        /// <summary>
        /// Tints like the red version, but 62% toward blue with stronger emission, and only the
        /// chest's own child renderers.
        /// </summary>
        internal static void ApplyRareAppearance(LootContainerInteract chest)
        {
            if (chest == null) return;
            Color blue = new Color(0.06f, 0.76f, 0.95f, 1f);
            foreach (Renderer renderer in chest.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material mat in renderer.materials)
                {
                    if (mat == null) continue;
                    if (mat.HasProperty("_Color")) mat.color = Color.Lerp(mat.color, blue, 0.62f);
                    if (mat.HasProperty("_BaseColor"))
                        mat.SetColor("_BaseColor", Color.Lerp(mat.GetColor("_BaseColor"), blue, 0.62f));
                    if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", blue * 0.24f);
                }
            }
        }

        /// <summary>
        /// Negative ids are ignored. The drop is stored locally even when broadcasting is skipped
        /// because the reflected send method or the local client is missing.
        /// </summary>
        internal static void RegisterDrop(int objectId, int powerupId, bool broadcast)
        {
            if (objectId < 0 || powerupId < 0) return;
            MythicalDrops[objectId] = powerupId;
            if (!broadcast || SendToAllExcept == null || LocalClient.instance == null) return;
            // The write order (object id, then powerup id) must match the two reads in
            // ReceiveDrop.
            using (Packet packet = new Packet(DropSyncPacketId))
            {
                packet.Write(objectId);
                packet.Write(powerupId);
                SendToAllExcept.Invoke(null, new object[] { LocalClient.instance.myId, packet });
            }
        }

        internal static void ReceiveDrop(Packet packet)
        {
            // A short or malformed packet throws while reading. It is logged and leaves the drop
            // map unchanged.
            try
            {
                int objectId = packet.ReadInt();
                int powerupId = packet.ReadInt();
                if (objectId >= 0 && powerupId >= 0) MythicalDrops[objectId] = powerupId;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Rejected mythical artifact sync: " + ex.Message);
            }
        }

        /// <summary>
        /// True only when the object was registered with this exact powerup id, so the same object
        /// with a different powerup does not count.
        /// </summary>
        internal static bool IsMythicalDrop(int objectId, int powerupId)
        {
            return MythicalDrops.TryGetValue(objectId, out int registered) && registered == powerupId;
        }

        internal static void ForgetDrop(int objectId)
        {
            MythicalDrops.Remove(objectId);
        }

        /// <summary>
        /// Works on the inventory's private powerups array directly. Nothing happens when the
        /// inventory, the field or an in-range index is missing.
        /// </summary>
        internal static void ApplyLocalPickup(int powerupId)
        {
            if (PowerupInventory.Instance == null || PowerupsField == null) return;
            if (!(PowerupsField.GetValue(PowerupInventory.Instance) is int[] counts) || powerupId < 0 || powerupId >= counts.Length) return;
            // One pickup lifts a count of 3 to 7, capped at 9999.
            counts[powerupId] = Mathf.Min(9999, counts[powerupId] + ExtraEffectiveStacks);
            LocalCounts.TryGetValue(powerupId, out int count);
            LocalCounts[powerupId] = count + 1;
            // ApplyOutline requires Count > 0, so it has to run after the counter is incremented.
            ApplyOutline(powerupId);
            RefreshPowerupEntry(powerupId);
            PlayerStatus.Instance?.UpdateStats();
            ReplayableAchievementService.CheckMythicalSet();
        }

        /// <summary>
        /// Creates the player's table on first pickup; each call adds exactly one.
        /// </summary>
        internal static void RegisterServerPickup(int playerId, int powerupId)
        {
            if (!ServerCounts.TryGetValue(playerId, out Dictionary<int, int> values))
            {
                values = new Dictionary<int, int>();
                ServerCounts[playerId] = values;
            }
            values.TryGetValue(powerupId, out int count);
            values[powerupId] = count + 1;
        }

        /// <summary>
        /// Unknown names and a missing item manager both give 0.
        /// </summary>
        internal static int Count(string powerupName)
        {
            if (ItemManager.Instance?.stringToPowerupId == null ||
                !ItemManager.Instance.stringToPowerupId.TryGetValue(powerupName, out int id)) return 0;
            return LocalCounts.TryGetValue(id, out int count) ? count : 0;
        }

        internal static int Count(int powerupId)
        {
            return LocalCounts.TryGetValue(powerupId, out int count) ? count : 0;
        }

        internal static int ServerCount(int playerId, int powerupId)
        {
            return ServerCounts.TryGetValue(playerId, out Dictionary<int, int> values) &&
                values.TryGetValue(powerupId, out int count) ? count : 0;
        }

        /// <summary>
        /// Used by the stat helpers. The inventory array passed in decides whose mythical counter
        /// is read.
        /// </summary>
        internal static int Count(int[] source, string powerupName) => CountSource(source, powerupName);

        private static int CountSource(int[] source, string powerupName)
        {
            return Count(source, powerupName, false);
        }
        private static int Count(int[] source, string powerupName, bool unused)
        {
            if (ItemManager.Instance?.stringToPowerupId == null ||
                !ItemManager.Instance.stringToPowerupId.TryGetValue(powerupName, out int id)) return 0;
            // A null source, or the very array held by the local inventory (reference equality),
            // reads the local counts.
            if (source == null ||
                (PowerupInventory.Instance != null &&
                    PowerupsField?.GetValue(PowerupInventory.Instance) == source))
                return Count(id);
            if (Server.clients == null) return 0;
            // On the host, this finds the client whose player powerups array is the same
            // reference. A match without server counts is skipped, and no match gives 0.
            foreach (KeyValuePair<int, Client> pair in Server.clients)
            {
                if (pair.Value?.player?.powerups != source ||
                    !ServerCounts.TryGetValue(pair.Key, out Dictionary<int, int> values)) continue;
                return values.TryGetValue(id, out int count) ? count : 0;
            }
            return 0;
        }

        /// <summary>
        /// Gathers ids both by exact name lookup and by case-insensitive match on each powerup's
        /// name. The result is sorted ascending with duplicates removed.
        /// </summary>
        internal static IReadOnlyList<int> GetMythicalChoiceIds()
        {
            if (ItemManager.Instance == null) return Array.Empty<int>();
            HashSet<int> ids = new HashSet<int>();
            if (ItemManager.Instance.stringToPowerupId != null)
                foreach (string name in MythicalBases)
                    if (ItemManager.Instance.stringToPowerupId.TryGetValue(name, out int id) && id >= 0)
                        ids.Add(id);
            if (ItemManager.Instance.allPowerups != null)
                foreach (KeyValuePair<int, Powerup> pair in ItemManager.Instance.allPowerups)
                    if (pair.Value != null && MythicalBases.Any(name => string.Equals(name, pair.Value.name, StringComparison.OrdinalIgnoreCase)))
                        ids.Add(pair.Key);
            return ids.OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Only the six mythical base names map to a texture file; any other name returns null.
        /// </summary>
        internal static Texture2D GetIcon(string baseName)
        {
            string fileName;
            switch (baseName)
            {
                case "Orange Juice": fileName = "Mythical_OrangeJuice"; break;
                case "Danis Milk": fileName = "Mythical_WholeMilk"; break;
                case "Horseshoe": fileName = "Mythical_BlackHorseshoe"; break;
                case "Dumbbell": fileName = "Mythical_MassGainer"; break;
                case "Sneaker": fileName = "Mythical_FootballSneakers"; break;
                case "Dracula": fileName = "Mythical_DraculasHeart"; break;
                default: return null;
            }
            return TextureOverrideService.GetLoadedTexture(fileName);
        }

        internal static Sprite GetIconSprite(string baseName)
        {
            if (string.IsNullOrEmpty(baseName)) return null;
            // The Unity null check on the cached sprite means a destroyed sprite is rebuilt rather
            // than returned.
            if (MythicalIconSprites.TryGetValue(baseName, out Sprite cached) && cached != null) return cached;
            Texture2D texture = GetIcon(baseName);
            if (texture == null) return null;
            // Uses the whole texture with a centred pivot at 100 pixels per unit.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = "Muck Replayable " + baseName + " Mythical Icon";
            MythicalIconSprites[baseName] = sprite;
            return sprite;
        }

        internal static string DisplayName(string baseName)
        {
            // An unknown name in the Korean branch falls through to the English switch, which
            // returns it unchanged.
            if (LocalizationService.CurrentCode == "ko")
            {
                switch (baseName)
                {
                    case "Orange Juice": return "다니의 사과 주스";
                    case "Danis Milk": return "다니의 전지우유";
                    case "Horseshoe": return "검은 말굽";
                    case "Dumbbell": return "매스 게이너";
                    case "Sneaker": return "축구화";
                    case "Dracula": return "드라큘라의 심장";
                }
            }
            switch (baseName)
            {
                case "Orange Juice": return "Dani's Apple Juice";
                case "Danis Milk": return "Dani's Whole Milk";
                case "Horseshoe": return "Black Horseshoe";
                case "Dumbbell": return "MassGainer";
                case "Sneaker": return "Football Sneakers";
                case "Dracula": return "Dracula's Heart";
                default: return baseName;
            }
        }

        internal static string Description(string baseName)
        {
            // An unknown name gets a generic line in either language.
            if (LocalizationService.CurrentCode == "ko")
            {
                switch (baseName)
                {
                    case "Orange Juice": return "최대 2중첩. 중첩당 공격 속도 +50%. 공격 속도 상한이 4.0배로 증가합니다(주스 효과 중에는 5.5배).";
                    case "Danis Milk": return "최대 2중첩. 총 피해 감소 상한이 1중첩에서 65%, 2중첩에서 80%로 증가합니다.";
                    case "Horseshoe": return "최대 2중첩. 치명타 확률 상한이 200%, 300%로 증가하여 이중·삼중 치명타가 가능합니다.";
                    case "Dumbbell": return "최대 2중첩. 중첩마다 아령의 공격력 효과가 2배가 되며, 아령의 중첩 효율 감소가 사라집니다.";
                    case "Sneaker": return "최대 2중첩. 중첩당 이동 속도 +50%. 이동 속도 상한은 200%로 유지됩니다. 기존 운동화에 대해 상자 가격 기준의 금화를 보상받습니다.";
                    case "Dracula": return "최대 1중첩. 진홍빛 단검의 회복량이 1.5배가 되어 흡혈 상한이 75%가 되고 드라큘라의 중첩 제한이 사라집니다.";
                    default: return "연계 효과가 있는 신화 등급 강화입니다.";
                }
            }
            switch (baseName)
            {
                case "Orange Juice": return "Max 2. +50% attack speed per stack; attack-speed cap rises to 4.0 (5.5 during Juice).";
                case "Danis Milk": return "Max 2. Raises the total damage-reduction cap to 65%, then 80%.";
                case "Horseshoe": return "Max 2. Unlocks 200% then 300% crit for double/triple critical hits.";
                case "Dumbbell": return "Max 2. Doubles Dumbbell strength per stack and removes Dumbbell soft-cap scaling.";
                case "Sneaker": return "Max 2. +50% movement speed per stack; movement speed remains capped at 200%. Previous Sneakers grant chest-price gold compensation.";
                case "Dracula": return "Max 1. Crimson Dagger healing is 1.5x (up to 75% lifesteal) and Dracula's stack limit is removed.";
                default: return "Mythical upgrade with a linked bonus.";
            }
        }

        /// <summary>
        /// Dracula allows 1 stack and the other bases 2, matched case-insensitively. Any other name
        /// gives 0, which makes DescriptionForStacks skip its suffix.
        /// </summary>
        internal static int MaxStacks(string baseName)
        {
            if (string.Equals(baseName, "Dracula", StringComparison.OrdinalIgnoreCase)) return 1;
            return MythicalBases.Any(name => string.Equals(name, baseName, StringComparison.OrdinalIgnoreCase)) ? 2 : 0;
        }

        /// <summary>
        /// Example: Horseshoe with current 1 and gain 1 appends "Mythical stacks 1/2; next pickup
        /// 2/2."; current 2 appends "(MAX)". The next value never exceeds max.
        /// </summary>
        internal static string DescriptionForStacks(string baseName, int current, int gain = 1)
        {
            int max = MaxStacks(baseName);
            string description = Description(baseName);
            if (max <= 0) return description;
            if (LocalizationService.CurrentCode == "ko")
                return description + " " +
                    (current >= max
                        ? string.Format("신화 중첩 {0}/{1} (최대).", current, max)
                        : string.Format("신화 중첩 {0}/{1}; 다음 획득 시 {2}/{3}.",
                            current, max, Mathf.Min(max, current + gain), max));
            string suffix = current >= max
                ? string.Format("Mythical stacks {0}/{1} (MAX).", current, max)
                : string.Format("Mythical stacks {0}/{1}; next pickup {2}/{3}.",
                    current, max, Mathf.Min(max, current + gain), max);
            return description + " " + suffix;
        }

        /// <summary>
        /// Only the exact name "Dracula" limits to 1 here; every other name clamps to 0..2.
        /// </summary>
        internal static int Stacks(int[] source, string baseName)
        {
            return Mathf.Clamp(CountSource(source, baseName), 0,
                string.Equals(baseName, "Dracula", StringComparison.Ordinal) ? 1 : 2);
        }
        /// <summary>
        /// Two Orange Juice stacks give 2.0, one gives 1.5, none gives 1.0.
        /// </summary>
        internal static float AttackSpeedBonus(int[] source)
        {
            return 1f + 0.5f * Stacks(source, "Orange Juice");
        }
        /// <summary>
        /// The juice speed is read from the given inventory and floored at 1; above 1.01 the cap is
        /// 5.5. Otherwise the cap is 3 or 4, taken from the local mythical counts whatever
        /// inventory is passed.
        /// </summary>
        internal static float AttackSpeedHardCap(PowerupInventory inventory)
        {
            float juice = inventory != null && JuiceSpeed != null ? Mathf.Max(1f, (float)JuiceSpeed.GetValue(inventory)) : 1f;
            if (juice > 1.01f) return 5.5f;
            return Stacks(null, "Orange Juice") <= 0 ? 3f : 4f;
        }
        /// <summary>
        /// Milk stacks 0, 1 and 2 give caps of 50, 65 and 80.
        /// </summary>
        internal static float DefenseCap(int[] source) { return Mathf.Clamp(50f + 15f * Stacks(source, "Danis Milk"), 50f, 80f); }
        /// <summary>
        /// Each Horseshoe stack adds one to the crit cap, giving caps of 1, 2 and 3.
        /// </summary>
        internal static float CritCap(int[] source) { return 1f + Stacks(source, "Horseshoe"); }
        internal static float CritBonus(int[] source) { return Stacks(source, "Horseshoe"); }
        /// <summary>
        /// Dumbbell stacks 0, 1 and 2 give multipliers of 1, 2 and 4.
        /// </summary>
        internal static float DumbbellMultiplier(int[] source) { return Mathf.Pow(2f, Stacks(source, "Dumbbell")); }
        /// <summary>
        /// Each Sneaker stack adds 0.5, giving caps of 1.0, 1.5 and 2.0.
        /// </summary>
        internal static float SneakerCap(int[] source) { return 1f + 0.5f * Stacks(source, "Sneaker"); }
        internal static bool HasFang(int[] source) { return Stacks(source, "Dracula") > 0; }

        /// <summary>
        /// Builds a zero-filled list of the given length. Ids outside it are dropped, and negative
        /// counts are written as 0.
        /// </summary>
        internal static List<int> ExportCounts(int length)
        {
            List<int> values = Enumerable.Repeat(0, Mathf.Max(0, length)).ToList();
            foreach (KeyValuePair<int, int> pair in LocalCounts)
                if (pair.Key >= 0 && pair.Key < values.Count) values[pair.Key] = Mathf.Max(0, pair.Value);
            return values;
        }

        /// <summary>
        /// Replaces the local counts. Non-positive entries are skipped and others are clamped to
        /// 999.
        /// </summary>
        internal static void ImportCounts(IList<int> counts)
        {
            LocalCounts.Clear();
            if (counts == null) return;
            for (int i = 0; i < counts.Count; i++)
                if (counts[i] > 0) LocalCounts[i] = Mathf.Clamp(counts[i], 0, 999);
        }

        /// <summary>
        /// Replaces one player's counts by replaying RegisterServerPickup once per stack, clamped
        /// to 999 per powerup. A negative player id only removes existing counts.
        /// </summary>
        internal static void ImportServerCounts(int playerId, IList<int> counts)
        {
            ServerCounts.Remove(playerId);
            if (playerId < 0 || counts == null) return;
            for (int powerupId = 0; powerupId < counts.Count; powerupId++)
                for (int count = 0; count < Mathf.Clamp(counts[powerupId], 0, 999); count++)
                    RegisterServerPickup(playerId, powerupId);
        }

        /// <summary>
        /// Strips the four bonus stacks per mythical pickup. Effective 7 with one pickup shows 3,
        /// never below 0.
        /// </summary>
        internal static int DisplayStacks(int id, int effectiveStacks)
        {
            return Mathf.Max(0, effectiveStacks - ExtraEffectiveStacks * Count(id));
        }

        internal static void ApplyOutline(int powerupId)
        {
            // Only powerups with at least one local mythical pickup get an outline; an existing
            // Outline is reused.
            if (PowerupUI.Instance == null || PowerupUiField == null || Count(powerupId) <= 0) return;
            if (!(PowerupUiField.GetValue(PowerupUI.Instance) is Dictionary<int, GameObject> entries) ||
                !entries.TryGetValue(powerupId, out GameObject entry) || entry == null) return;
            Outline outline = entry.GetComponent<Outline>() ?? entry.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 0.02f, 0.02f, 1f);
            outline.effectDistance = new Vector2(4f, -4f);
            // Not using the graphic's alpha keeps the red outline opaque even over a faded icon.
            outline.useGraphicAlpha = false;
        }

        internal static void RefreshPowerupEntry(int powerupId)
        {
            if (PowerupUI.Instance == null || PowerupUiField == null) return;
            if (!(PowerupUiField.GetValue(PowerupUI.Instance) is Dictionary<int, GameObject> entries) ||
                !entries.TryGetValue(powerupId, out GameObject entry) || entry == null) return;
            TextMeshProUGUI amount = entry.GetComponentInChildren<TextMeshProUGUI>(true);
            if (amount != null)
            {
                int effective = ArtifactChoiceService.CurrentStacks(powerupId);
                // Powerups with mythical pickups show that count. Others show DisplayStacks, which
                // equals the effective stacks when there are no pickups.
                int display = Count(powerupId) > 0 ? Count(powerupId) : DisplayStacks(powerupId, effective);
                amount.text = Mathf.Max(0, display).ToString();
            }
            Powerup powerup = entry.GetComponentInChildren<PowerupInfo>(true)?.powerup;
            // Swaps in the mythical icon only when GetIconSprite finds one for this powerup's
            // name.
            Sprite icon = powerup != null ? GetIconSprite(powerup.name) : null;
            Image image = entry.GetComponent<Image>();
            if (image != null && icon != null) image.sprite = icon;
            ApplyOutline(powerupId);
        }
        /// <summary>
        /// Sums mythical counts per name, not inventory stacks. Two Orange Juice and one Juice give
        /// 1 + 0.30 + 0.08 = 1.38.
        /// </summary>
        internal static float AuxiliaryMoveSpeed(int[] source)
        {
            return 1f + Count(source, "Orange Juice") * 0.15f + Count(source, "Peanut Butter") * 0.08f +
                Count(source, "Juice") * 0.08f + Count(source, "Janniks Frog") * 0.06f +
                Count(source, "Jetpack") * 0.06f + Count(source, "Wings of Glory") * 0.06f +
                Count(source, "Adrenaline") * 0.08f;
        }
        internal static float AuxiliaryAttackSpeed(int[] source)
        {
            return 1f + Count(source, "Sneaker") * 0.12f + Count(source, "Dumbbell") * 0.08f +
                Count(source, "Horseshoe") * 0.08f + Count(source, "Robin Hood Hat") * 0.08f +
                Count(source, "Enforcer") * 0.08f + Count(source, "Berserk") * 0.08f;
        }
        /// <summary>
        /// Each Blue Pill or Crimson Dagger mythical pickup adds 20 max HP.
        /// </summary>
        internal static int AuxiliaryMaxHp(int[] source)
        {
            return (Count(source, "Blue Pill") + Count(source, "Crimson Dagger")) * 20;
        }
        /// <summary>
        /// Each Red Pill or Broccoli mythical pickup adds 4 defense.
        /// </summary>
        internal static float AuxiliaryDefense(int[] source)
        {
            return (Count(source, "Red Pill") + Count(source, "Broccoli")) * 4f;
        }
        internal static float AuxiliaryHealing(int[] source)
        {
            return 1f + (Count(source, "Danis Milk") + Count(source, "Dracula")) * 0.12f;
        }
        internal static float AuxiliaryStamina(int[] source)
        {
            return 1f + Count(source, "Spooo Bean") * 0.15f;
        }
        /// <summary>
        /// Each listed mythical pickup adds 12%; three in total give 1.36.
        /// </summary>
        internal static float AuxiliaryEconomy(int[] source)
        {
            return 1f + (Count(source, "Piggybank") + Count(source, "Checkered Shirt") + Count(source, "Bulldozer") +
                Count(source, "Knuts Hammer") + Count(source, "Sniper Scope")) * 0.12f;
        }
    }
}
