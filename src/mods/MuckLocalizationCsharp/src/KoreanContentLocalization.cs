/*
 * Translates English game text into Korean whenever LocalizationService.CurrentCode is "ko", and
 * otherwise hands the input back, with null usually turned into an empty string. Item, mob,
 * artifact and entity names come from static lookup tables. Descriptions, tooltips, runtime
 * prompts and system messages first go through exact-match switches, then through ordered
 * regular-expression templates that put the captured numbers, keys and player names into Korean
 * sentences. The template methods call back into ItemName, MobName, ArtifactName and StationName
 * for the parts they capture, and rich-text tags are split off and kept unchanged. The tables are
 * only read after static initialization, so calls share no changing state.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MuckReforged
{
    internal static class KoreanContentLocalization
    {
        /// <summary>
        /// Each value holds three strings: the Korean name, the exact English description it
        /// replaces, and the Korean description. Keys are matched case-insensitively, so "red pill"
        /// finds the same entry as "Red Pill".
        /// </summary>
        private static readonly Dictionary<string, string[]> Artifacts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Red Pill", new[] { "빨간 알약", "Increase max hp", "최대 체력 증가" } },
            { "Blue Pill", new[] { "파란 알약", "Increase shield capacity", "최대 보호막 증가" } },
            { "Dumbbell", new[] { "아령", "+Base strength", "기본 공격력 증가" } },
            { "Peanut Butter", new[] { "땅콩버터", "+Stamina", "스태미나 증가" } },
            { "Broccoli", new[] { "브로콜리", "+Health regeneration", "체력 재생 증가" } },
            { "Dracula", new[] { "드라큘라", "Permanently increase max hp on kill", "적을 처치하면 최대 체력이 영구적으로 증가합니다" } },
            { "Janniks Frog", new[] { "야니크의 개구리", "+1 Jump", "공중 점프 횟수 +1" } },
            { "Berserk", new[] { "광전사", "The lower hp, the more damage", "체력이 낮을수록 공격력이 증가합니다" } },
            { "Crimson Dagger", new[] { "진홍빛 단검", "Lifesteal - Dealing damage heals you", "흡혈 — 피해를 주면 체력을 회복합니다" } },
            { "Horseshoe", new[] { "말굽", "Increased chance to hit a critical strike", "치명타 확률 증가" } },
            { "Orange Juice", new[] { "오렌지 주스", "+Attack speed", "공격 속도 증가" } },
            { "Sneaker", new[] { "운동화", "+Movement speed", "이동 속도 증가" } },
            { "Piggybank", new[] { "돼지 저금통", "I'm feeling lucky, time to <i>hog</i> all the loot", "운이 좋은 날! 전리품을 <i>독차지</i>할 시간입니다" } },
            { "Checkered Shirt", new[] { "체크무늬 셔츠", "Increase damage dealt to resources", "자원에 가하는 피해 증가" } },
            { "Spooo Bean", new[] { "스푸 콩", "Hunger drains slower", "허기가 더 천천히 줄어듭니다" } },
            { "Juice", new[] { "주스", "Get juiced up when landing a crit", "치명타 적중 시 일시적으로 공격 속도가 증가합니다" } },
            { "Robin Hood Hat", new[] { "로빈 후드의 모자", "Increased draw speed, arrows speed & damage", "활시위 당기는 속도, 화살 속도 및 피해 증가" } },
            { "Jetpack", new[] { "제트팩", "To the moon", "달까지 뛰어오르자!" } },
            { "Wings of Glory", new[] { "영광의 날개", "Deal bonus damage while falling", "낙하 중 추가 피해를 줍니다" } },
            { "Bulldozer", new[] { "불도저", "Chance to knock back enemies", "일정 확률로 적을 밀쳐냅니다" } },
            { "Adrenaline", new[] { "아드레날린", "Falling below 30% boosts your stats", "체력이 30% 미만으로 떨어지면 능력치가 증가합니다" } },
            { "Enforcer", new[] { "집행자", "Deal more damage when moving faster", "빠르게 이동할수록 더 큰 피해를 줍니다" } },
            { "Danis Milk", new[] { "다니의 우유", "Strong bones", "튼튼한 뼈" } },
            { "Sniper Scope", new[] { "저격 조준경", "Small chance on hit to deal chunky damage", "공격 적중 시 낮은 확률로 막대한 피해를 줍니다" } },
            { "Knuts Hammer", new[] { "크누트의 망치", "And his hammer was electric", "그의 망치는 번개를 품고 있었습니다" } },
        };

        /// <summary>
        /// Keyed by the exact text before the first colon of an effect-summary line. The comparer
        /// is ordinal and case-sensitive, so "max HP" would not match "Max HP".
        /// </summary>
        private static readonly Dictionary<string, string> ArtifactEffectLabels = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Max HP", "최대 체력" }, { "Shield", "보호막" }, { "Base damage", "기본 공격력" }, { "Stamina efficiency", "스태미나 효율" },
            { "Health regen", "체력 재생" }, { "Extra jumps", "추가 점프" }, { "Damage at 1 HP", "체력 1일 때 공격력" }, { "Lifesteal", "흡혈" },
            { "Critical chance", "치명타 확률" }, { "Attack speed", "공격 속도" }, { "Move speed", "이동 속도" }, { "Bonus loot", "추가 전리품" },
            { "Resource yield", "자원 획득량" }, { "Hunger drain reduction", "허기 감소 속도 완화" }, { "Ranged damage", "원거리 공격력" },
            { "Jump height", "점프 높이" }, { "Falling attack damage", "낙하 중 공격력" }, { "Knockback chance", "밀쳐내기 확률" },
            { "Low-HP stat multiplier", "체력이 낮을 때 능력치 배율" }, { "Damage at full momentum", "최고 속도에서 공격력" },
            { "Defense", "방어력" }, { "Chunky chance", "막대한 피해 확률" }, { "Snipe damage", "저격 피해" },
            { "Lightning chance", "번개 발동 확률" }, { "Lightning damage", "번개 피해" }
        };

        /// <summary>
        /// Returns the Korean name (index 0) only for a known artifact while Korean is active. In
        /// every other case it returns the input, with null becoming an empty string.
        /// </summary>
        internal static string ArtifactName(string name) => LocalizationService.CurrentCode == "ko" && name != null && Artifacts.TryGetValue(name, out var value) ? value[0] : name ?? string.Empty;
        internal static string ArtifactDescription(string name, string original)
        {
            // Swaps in the Korean description only when the incoming English text equals the
            // stored index-1 string exactly. Any other wording for a known artifact passes through
            // unchanged.
            if (LocalizationService.CurrentCode == "ko" && name != null && Artifacts.TryGetValue(name, out var value) && string.Equals(original, value[1], StringComparison.Ordinal)) return value[2];
            return original ?? string.Empty;
        }
        /// <summary>
        /// Works line by line on a multi-line summary. Only lines whose label is in
        /// ArtifactEffectLabels, plus the one per-kill line, are rewritten; all other lines are
        /// returned as they are.
        /// </summary>
        internal static string ArtifactEffectSummary(string original)
        {
            if (LocalizationService.CurrentCode != "ko" || string.IsNullOrEmpty(original)) return original ?? string.Empty;
            // The pattern matches each run of characters between line breaks, so the \r and \n
            // separators stay in place and empty lines are never visited.
            return Regex.Replace(original, "[^\\r\\n]+", match =>
            {
                string line = match.Value;
                int colon = line.IndexOf(':');
                // A colon at index 0 or no colon at all (IndexOf returns -1) both fail the colon
                // <= 0 test, as does an unknown label. All three fall through to the special-case
                // check below.
                if (colon <= 0 || !ArtifactEffectLabels.TryGetValue(line.Substring(0, colon), out string label))
                {
                    // The remainder after the fixed prefix (the cap value) is copied over
                    // verbatim. For example, "+1 max HP per kill · cap 50" becomes "처치당 최대 체력 +1 ·
                    // 한도 50".
                    if (line.StartsWith("+1 max HP per kill · cap ", StringComparison.Ordinal))
                        return "처치당 최대 체력 +1 · 한도 " + line.Substring("+1 max HP per kill · cap ".Length);
                    return line;
                }
                // Keeps the colon and everything after it. For example, "Max HP: +10/stack, max
                // 50" becomes "최대 체력: +10/stack, max 50" before the phrase replacements below run.
                line = label + line.Substring(colon);
                // Plain substring replacements applied in sequence. Continuing the example, the
                // line becomes "최대 체력: +10/중첩, 최대 50". A phrase without its exact surrounding
                // punctuation, such as "max" with no leading comma, is left in English.
                line = line.Replace("/stack", "/중첩").Replace(", max ", ", 최대 ")
                    .Replace("; cap ", "; 최대 ").Replace("(first ", "(첫 중첩 ").Replace(", then ", ", 이후 ");
                // Because each line has no line breaks, $ anchors to the end of that line. A line
                // ending in " for 2.5 sec" ends in " 2.5초 동안" instead; an earlier " for N sec"
                // stays English.
                return Regex.Replace(line, " for ([0-9.,]+) sec$", " $1초 동안");
            });
        }
        /// <summary>
        /// The lookup order matters: biome minerals first, then exact names, then the
        /// material-plus-equipment composition. An exact entry such as "Wolfskin" therefore wins
        /// before the material scan could see it.
        /// </summary>
        internal static string ItemName(string name)
        {
            if (LocalizationService.CurrentCode != "ko" || string.IsNullOrWhiteSpace(name)) return name ?? string.Empty;
            // The result is used only when it differs from the input, which this code treats as
            // the signal that BiomeMinerals recognized the name.
            string biomeMineral = BiomeMinerals.KoreanName(name);
            if (biomeMineral != name) return biomeMineral;
            if (ExactItemNames.TryGetValue(name, out string exact)) return exact;
            // Materials is scanned in array order. The first material prefix whose remainder is a
            // known Equipment word wins. If the remainder is unknown, the scan moves on to the
            // next material rather than stopping.
            foreach (var material in Materials)
            {
                if (!name.StartsWith(material.Key + " ", StringComparison.OrdinalIgnoreCase)) continue;
                // Skips the material and the single space after it. For example, "Iron bar" gives
                // the remainder "bar", which Equipment matches case-insensitively, so the result
                // is "철 주괴". A name that matches no combination is returned unchanged.
                string equipment = name.Substring(material.Key.Length + 1);
                if (Equipment.TryGetValue(equipment, out string translatedEquipment)) return material.Value + " " + translatedEquipment;
            }
            return name;
        }
        internal static string ItemDescription(InventoryItem item)
        {
            // Outside Korean, or for a nameless item, the raw description is returned. A null item
            // gives an empty string.
            if (item == null || LocalizationService.CurrentCode != "ko" || string.IsNullOrEmpty(item.name)) return item?.description ?? string.Empty;
            // A non-blank existing description is only ever run through CommunityDescription,
            // which returns it in English if it is unrecognized. The generated Korean sentences
            // below apply only to items with an empty or whitespace description.
            if (!string.IsNullOrWhiteSpace(item.description)) return CommunityDescription(item.description);
            string name = ItemName(item.name);
            // Checks run in order and the first hit wins. The two maps are handled before the gem
            // test. Ruby is listed by name because it does not end in "Gem".
            if (item.name == "Boat Map" || item.name == "Gem Map") return "중요한 장소가 표시된 지도입니다.";
            if (item.name.EndsWith("Gem", StringComparison.OrdinalIgnoreCase) || item.name == "Ruby") return "빛나는 귀중한 보석입니다.";
            // The Korean item name computed above is placed into the armour, tool, weapon,
            // buildable and fallback sentences. For example, an Iron Pickaxe with no description
            // gets "광석과 돌을 캐는 데 효과적인 철 곡괭이입니다.".
            if (item.IsArmour()) return name + "입니다. 착용하면 받는 피해를 줄여 줍니다.";
            if (item.type == InventoryItem.ItemType.Axe) return "나무를 베는 데 효과적인 " + name + "입니다.";
            if (item.type == InventoryItem.ItemType.Pickaxe) return "광석과 돌을 캐는 데 효과적인 " + name + "입니다.";
            if (item.type == InventoryItem.ItemType.Weapon) return "적을 공격하는 데 사용하는 " + name + "입니다.";
            if (item.type == InventoryItem.ItemType.Ranged) return "화살을 발사하는 원거리 무기입니다.";
            // Food is recognized either by item type or by tag. Because this test comes before
            // buildable, a buildable food item still gets the food sentence.
            if (item.type == InventoryItem.ItemType.Food || item.tag == InventoryItem.ItemTag.Food) return "먹으면 체력, 허기 또는 스태미나를 회복합니다.";
            if (item.buildable) return "월드에 설치할 수 있는 " + name + "입니다.";
            // Coal is caught by name here even if its tag is not Fuel.
            if (item.tag == InventoryItem.ItemTag.Fuel || item.name == "Coal") return "용광로와 조리 시설의 연료로 사용할 수 있습니다.";
            // Any other name that contains "Map" in any case gets a generic map sentence.
            // Everything left after this gets the generic crafting sentence.
            if (item.name.IndexOf("Map", StringComparison.OrdinalIgnoreCase) >= 0) return "중요한 위치를 찾는 데 사용하는 지도입니다.";
            return "제작과 생존에 사용하는 " + name + "입니다.";
        }
        internal static string CommunityDescription(string original)
        {
            // Unlike most methods here, this one returns the original unchanged, including null,
            // when Korean is off or the input is empty.
            if (LocalizationService.CurrentCode != "ko" || string.IsNullOrEmpty(original)) return original;
            string biomeDescription = BiomeMinerals.KoreanText(original);
            if (biomeDescription != original) return biomeDescription;
            // Exact, case-sensitive matches on full English sentences. Any change in punctuation
            // or wording makes the text fall through to the templates below.
            switch (original)
            {
                case "Crafted wooden furniture. Place freely and rotate with the building controls.":
                    return "나무로 만든 가구입니다. 자유롭게 배치하고 건축 조작으로 회전할 수 있습니다.";
                case "Throw a lit charge. Explodes after 2.2 seconds in a 5m radius. Consumed on throw.":
                    return "불을 붙여 던지면 2.2초 후 반경 5m에 폭발합니다. 던지면 소모됩니다.";
                case "Cast into water with attack. Wait for a bite, then attack again to reel in. Stay near your cast.":
                    return "공격 버튼으로 물에 낚싯줄을 던지세요. 입질이 오면 공격 버튼을 다시 눌러 끌어올리세요. 낚싯줄을 던진 곳 근처에 머무르세요.";
                case "A fresh catch. Cook it in a cauldron or sell it to the Fisherman.":
                    return "갓 잡은 생선입니다. 가마솥에서 요리하거나 어부에게 판매할 수 있습니다.";
                case "Cooked fish restores health, hunger and stamina.":
                    return "구운 생선은 체력, 허기, 스태미나를 회복합니다.";
                case "Place on rails. Interact to ride; forward/back to drive, interact or jump to exit. Stops at gaps and unsafe ground.":
                    return "철로 위에 설치하세요. 상호작용으로 탑승하고 앞뒤 이동 키로 운전합니다. 상호작용 또는 점프로 내립니다. 철로가 끊기거나 지면이 불안정하면 멈춥니다.";
                case "Four metre straight track. Place end to end on supported ground; nearby aligned ends snap together. For surface and vanilla caves.":
                    return "길이 4m의 직선 철로입니다. 지면이 받쳐 주는 곳에 끝을 맞춰 배치하면 가까운 철로끼리 연결됩니다. 지상과 기본 동굴에서 사용할 수 있습니다.";
            }
            // The slot and page counts are captured as digit strings and reused as they are. For
            // example, "24 storage slots in 2 pages. Use the arrows above the chest inventory."
            // becomes "보관 공간 24칸, 2페이지입니다. …".
            Match storage = Regex.Match(original, "^(\\d+) storage slots in (\\d+) pages\\. Use the arrows above the chest inventory\\.$");
            if (storage.Success) return "보관 공간 " + storage.Groups[1].Value + "칸, " + storage.Groups[2].Value + "페이지입니다. 상자 인벤토리 위의 화살표로 페이지를 바꾸세요.";
            // Damage and range must be whole numbers, while the reload time may contain dots, for
            // example "1.5". All three are copied into the Korean sentence in the same order.
            Match flintlock = Regex.Match(original, "^Single-shot black-powder weapon\\. (\\d+) base damage, (\\d+)m range\\. Reload: ([0-9.]+) seconds\\. No separate ammunition required\\.$");
            if (flintlock.Success) return "단발 흑색화약 총기입니다. 기본 피해 " + flintlock.Groups[1].Value + ", 사거리 " + flintlock.Groups[2].Value + "m, 재장전 " + flintlock.Groups[3].Value + "초. 별도 탄약이 필요하지 않습니다.";
            return original;
        }
        /// <summary>
        /// Translates tooltip text while keeping its rich-text markup. Returns null or empty input,
        /// and any input outside Korean, unchanged.
        /// </summary>
        internal static string TranslateItemTooltip(string source)
        {
            if (LocalizationService.CurrentCode != "ko" || string.IsNullOrEmpty(source)) return source;
            // Splits the text into tokens. A token is a <noparse> block (up to its closing tag, or
            // to the end if that tag is missing), a complete tag, or a run of text with no '<' and
            // no line break. Line breaks and a lone '<' without '>' match none of these and stay
            // untouched.
            return Regex.Replace(source, "<noparse>[\\s\\S]*?(?:</noparse>|$)|<[^>]*>|[^<\\r\\n]+", match =>
            {
                string value = match.Value;
                // Tags and noparse blocks both start with '<', so this keeps them verbatim and
                // leaves the noparse contents untranslated.
                if (value.StartsWith("<", StringComparison.Ordinal)) return value;
                // A text run is first tried as a whole community description. Only if that changes
                // nothing is it treated as an item name.
                string description = CommunityDescription(value);
                if (description != value) return description;
                // Handles a stack-count suffix. For example, "Iron bar - 12" splits into "Iron
                // bar" and " - 12" and becomes "철 주괴 - 12". The greedy first group takes
                // everything up to the last " - N" at the end.
                Match stack = Regex.Match(value, "^(.+)( - \\d+)$");
                return stack.Success ? ItemName(stack.Groups[1].Value) + stack.Groups[2].Value : ItemName(value);
            });
        }
        /// <summary>
        /// Looks the name up case-insensitively in MobNames. Unknown names come back unchanged, and
        /// null becomes an empty string.
        /// </summary>
        internal static string MobName(string name) => LocalizationService.CurrentCode == "ko" && !string.IsNullOrEmpty(name) && MobNames.TryGetValue(name, out string value) ? value : name ?? string.Empty;

        /// <summary>
        /// Resolves any displayed entity name. It handles markup, surrounding whitespace, a set of
        /// fixed names, the "Buff " prefix, items and mobs, recursing on the inner text at each
        /// wrapping layer.
        /// </summary>
        internal static string EntityName(string name)
        {
            if (LocalizationService.CurrentCode != "ko" || string.IsNullOrWhiteSpace(name)) return name ?? string.Empty;
            name = LocalizationService.NormalizeRichText(name);
            // Uses the same tokenizer as TranslateItemTooltip. Each plain-text run is translated
            // through a recursive call that contains no '<', so this branch does not repeat for
            // the pieces.
            if (name.IndexOf('<') >= 0)
                return Regex.Replace(name, "<noparse>[\\s\\S]*?(?:</noparse>|$)|<[^>]*>|[^<\\r\\n]+", match =>
                    match.Value.StartsWith("<", StringComparison.Ordinal) ? match.Value : EntityName(match.Value));
            // If the name has surrounding whitespace, it is kept as is and only the core is
            // translated. For example, "  Wolf " becomes "  늑대 ". The recursive call gets a string
            // that is already trimmed, so it does not enter this branch again.
            string trimmed = name.Trim();
            if (trimmed.Length != name.Length)
            {
                int offset = name.IndexOf(trimmed, StringComparison.Ordinal);
                return name.Substring(0, offset) + EntityName(trimmed) + name.Substring(offset + trimmed.Length);
            }
            if (name.Equals("Adamanite Ore", StringComparison.OrdinalIgnoreCase)) return "아다만타이트 광석";
            if (name.Equals("Tree", StringComparison.OrdinalIgnoreCase)) return "나무";
            if (name.Equals("Cow", StringComparison.OrdinalIgnoreCase)) return "소";
            if (name.Equals("Goblin", StringComparison.OrdinalIgnoreCase)) return "고블린";
            if (name.Equals("Golem", StringComparison.OrdinalIgnoreCase)) return "골렘";
            if (name.Equals("Wolf", StringComparison.OrdinalIgnoreCase)) return "늑대";
            if (name.Equals("Wyvern", StringComparison.OrdinalIgnoreCase)) return "와이번";
            if (name.Equals("Dino", StringComparison.OrdinalIgnoreCase)) return "공룡";
            // Strips the five-character "Buff " and translates the rest recursively. For example,
            // "Buff Goblin" becomes "강화된 고블린".
            if (name.StartsWith("Buff ", StringComparison.OrdinalIgnoreCase)) return "강화된 " + EntityName(name.Substring(5));
            string item = ItemName(name);
            // If ItemName returned the name unchanged, ignoring case, the name is tried as a mob.
            // Otherwise the item translation is used.
            return item.Equals(name, StringComparison.OrdinalIgnoreCase) ? MobName(name) : item;
        }

        internal static string ItemTypeName(InventoryItem.ItemType type)
        {
            // Outside Korean this returns the enum member's name. In Korean, any type without a
            // case below becomes the generic word for item.
            if (LocalizationService.CurrentCode != "ko") return type.ToString();
            switch (type)
            {
                case InventoryItem.ItemType.Axe: return "도끼";
                case InventoryItem.ItemType.Pickaxe: return "곡괭이";
                case InventoryItem.ItemType.Weapon: return "근접 무기";
                case InventoryItem.ItemType.Shield: return "방패";
                case InventoryItem.ItemType.Shovel: return "삽";
                case InventoryItem.ItemType.Container: return "보관함";
                case InventoryItem.ItemType.Station: return "제작 시설";
                case InventoryItem.ItemType.Food: return "음식";
                case InventoryItem.ItemType.Ranged: return "활";
                default: return "아이템";
            }
        }
        internal static string StatName(string value)
        {
            // Stat keys are matched exactly and case-sensitively. Unknown keys are returned
            // unchanged in every language.
            if (LocalizationService.CurrentCode != "ko") return value;
            switch (value)
            {
                case "Kills": return "처치";
                case "Deaths": return "사망";
                case "Revives": return "부활";
                case "DamageDone": return "가한 피해";
                case "DamageTaken": return "받은 피해";
                case "Day": return "생존 일수";
                case "Powerups": return "유물";
                case "Chests": return "연 상자";
                case "Gold collected": return "획득한 금";
                default: return value;
            }
        }

        internal static string TranslateRuntime(string value)
        {
            if (LocalizationService.CurrentCode != "ko" || string.IsNullOrEmpty(value)) return value;
            // Fixed UI strings are matched whole and case-sensitively first. Only if none matches
            // are the ordered templates below tried, and the first template that matches wins.
            switch (value)
            {
                case "RAINBOW CHEST": return "무지개 상자";
                case "World generation settings do not match the host.": return "월드 생성 설정이 호스트와 일치하지 않습니다.";
                case "Everyone must use the same BiggerMap installation.": return "모든 참가자가 BiggerMap 설치 여부를 맞춰야 합니다.";
                case "BUY & SPIN": return "구매하고 뽑기";
                case "CANCEL": return "취소";
                case "Rolling price… No gold has been spent.": return "가격을 정하는 중… 아직 금화는 사용되지 않았습니다.";
                case "No Common. At least 3 Legendary-or-Mythical choices, including 1 Mythical.":
                    return "일반 등급 없음. 전설 이상 후보 최소 3개, 그중 신화 최소 1개 보장.";
                case "No Common. At least 2 Legendary-or-Mythical choices.":
                    return "일반 등급 없음. 전설 또는 신화 후보 최소 2개 보장.";
                case "All 5 choices are Rare or better. No Common.":
                    return "후보 5개 모두 희귀 이상. 일반 등급은 나오지 않습니다.";
                case "At least 1 choice is Rare or better.":
                    return "희귀 이상 후보 최소 1개 보장.";
                case "Higher prices improve reward quality. Mythical rewards are possible.":
                    return "가격이 높을수록 보상 등급이 좋아집니다. 신화 유물도 등장할 수 있습니다.";
                case "Choose 1 of 5. Nothing is charged until you buy.\nCancel keeps the same quote.":
                    return "유물 5개 중 하나를 선택하세요. 구매 전에는 금화가 차감되지 않습니다.\n취소해도 제시된 가격은 유지됩니다.";
                case "Pick one type. Matching reels give bonus copies.\nNo charge before buying. Cancel keeps this price.":
                    return "한 종류를 선택하세요. 같은 유물이 겹치면 보너스 개수를 받습니다.\n구매 전에는 금화가 차감되지 않으며, 취소해도 가격은 유지됩니다.";
                case "Choose 1 of 5 artifacts, including a chance of Mythical.\nNothing is charged until you buy. Cancel keeps the same quote.":
                    return "신화 등급도 등장할 수 있는 유물 5개 중 하나를 선택하세요.\n구매하기 전에는 금화가 차감되지 않습니다. 취소해도 제시된 가격은 유지됩니다.";
                case "Generating World Mesh": return "월드 지형 생성 중";
                case "Generating resources": return "자원 생성 중";
                case "Generating navmesh": return "이동 경로 생성 중";
                case "Finished loading": return "불러오기 완료";
                case "Loading": return "불러오는 중";
                case "HP\nShield\nArmor\nStrength\nCritical%\nAttack Speed\nSpeed\nMax Hit":
                    return "체력\n보호막\n방어력\n공격력\n치명타 확률\n공격 속도\n이동 속도\n최대 피해";
                case "Victory!": return "승리!";
                case "Defeat..": return "패배...";
                case "Draw...": return "무승부...";
                case "Inventory full": return "인벤토리가 가득 찼습니다";
                case "Buy": return "구매";
                case "Sell": return "판매";
                case "Open Door": return "문 열기";
                case "Close Door": return "문 닫기";
                case "Open chest": return "상자 열기";
                case "Start battle": return "전투 시작";
                case "Revive the homies": return "동료 부활시키기";
                case "Need at least 2 players to play versus.": return "대전 모드는 최소 2명이 필요합니다.";
                case "Server host left the lobby...": return "호스트가 로비를 떠났습니다...";
                case "Couldn't find lobby. Make sure it's a valid lobbyID from someone": return "로비를 찾을 수 없습니다. 전달받은 로비 번호가 올바른지 확인하세요.";
                case "Failed to kick player...": return "플레이어를 강퇴하지 못했습니다...";
            }
            // For example, "-DAY 5-" becomes "-5일차-". Case is ignored, so "-day 5-" also matches.
            Match match = Regex.Match(value, @"^-DAY (\d+)-$", RegexOptions.IgnoreCase);
            if (match.Success) return "-" + match.Groups[1].Value + "일차-";
            match = Regex.Match(value, @"^(.+) won!$", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value + " 승리!";
            // The optional count keeps its leading space. For example, "Revive P1 (3)" becomes "P1
            // 부활시키기 (3)". The lazy first group stops before that suffix so it does not end up in
            // the name.
            match = Regex.Match(value, @"^Revive (.+?)( \(\d+\))?$", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value + " 부활시키기" + match.Groups[2].Value;
            match = Regex.Match(value, @"^Can revive (.+) in (\d+) seconds$", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[2].Value + "초 후 " + match.Groups[1].Value + " 부활 가능";
            // Extracts the key text between "Hold " and " to revive". For example, "Hold E to
            // revive" becomes "E 키를 길게 눌러 부활".
            if (value.StartsWith("Hold ", StringComparison.OrdinalIgnoreCase) && value.EndsWith(" to revive", StringComparison.OrdinalIgnoreCase))
                return value.Substring(5, value.Length - 5 - " to revive".Length) + " 키를 길게 눌러 부활";
            if (value.Equals("Can only revive during day..", StringComparison.OrdinalIgnoreCase)) return "낮에만 부활시킬 수 있습니다...";
            // The line break and the size tag must match exactly. For example, "12
            // Gold\n<size=75%>open chest" becomes "금 12개\n<size=75%>상자 열기".
            match = Regex.Match(value, @"^(\d+) Gold\n<size=75%>open chest$", RegexOptions.IgnoreCase);
            if (match.Success) return "금 " + match.Groups[1].Value + "개\n<size=75%>상자 열기";
            match = Regex.Match(value, @"^Press (.+) to trade with (.+)$", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value + " 키로 " + match.Groups[2].Value + "와 거래";
            match = Regex.Match(value, @"^Press (.+) to leave Muck!\n(.+)$", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value + " 키로 Muck 탈출!\n" + match.Groups[2].Value;
            // Replaces only the leading sentence and keeps whatever follows it in the original
            // text.
            if (value.StartsWith("Get all players on the ship!", StringComparison.OrdinalIgnoreCase)) return value.Replace("Get all players on the ship!", "모든 플레이어가 배에 타야 합니다!");
            if (value.StartsWith("Challenge ", StringComparison.OrdinalIgnoreCase)) return MobName(value.Substring("Challenge ".Length)) + "에게 도전";
            // If the full pattern does not match, Regex.Replace returns the value unchanged even
            // though the prefix matched.
            if (value.StartsWith("<size=40%>Press ", StringComparison.OrdinalIgnoreCase)) return Regex.Replace(value, "^<size=40%>Press (.+) to wishlist KARLSON now gamer!$", "<size=40%>$1 키로 KARLSON 찜하기!");
            // This template is case-sensitive, unlike most of the others. For example, "3x Iron
            // bar" becomes "3개 철 주괴".
            match = Regex.Match(value, @"^(\d+)x (.+)$"); if (match.Success) return match.Groups[1].Value + "개 " + ItemName(match.Groups[2].Value);
            if (value.StartsWith("Unlocked ", StringComparison.OrdinalIgnoreCase)) return "해금: " + ItemName(value.Substring("Unlocked ".Length));
            // Because '.' does not match a line break, the item name and the key must each sit on
            // a single line.
            match = Regex.Match(value, @"^(.+)\n\((.+) to pickup\)$", RegexOptions.IgnoreCase);
            if (match.Success) return ItemName(match.Groups[1].Value) + "\n(" + match.Groups[2].Value + " 키로 줍기)";
            // The text is split at the first line break. The head is translated as an item name,
            // and the tail keeps its size tag with only the fixed English phrases replaced.
            if (value.Contains("\n<size=50%>(Press") && value.EndsWith("to pickup", StringComparison.OrdinalIgnoreCase))
            { int offset = value.IndexOf('\n'); return ItemName(value.Substring(0, offset)) + value.Substring(offset).Replace("(Press", "(").Replace("to pickup", "키로 줍기"); }
            // Same split as the pickup case, but the head is treated as a crafting station, so
            // names missing from StationName stay in English.
            if (value.Contains("\n<size=50%>(Press") && value.EndsWith("to use)", StringComparison.OrdinalIgnoreCase))
            { int offset = value.IndexOf('\n'); return StationName(value.Substring(0, offset)) + value.Substring(offset).Replace("(Press", "(").Replace("to use)", "키로 사용)"); }
            if (value.Contains("\n<size=50%>(Someone is already using it..)")) { int offset = value.IndexOf('\n'); return StationName(value.Substring(0, offset)) + "\n<size=50%>(다른 플레이어가 사용 중입니다...)"; }
            if (value.Contains("\n<size=50%>(Press") && value.EndsWith("to open", StringComparison.OrdinalIgnoreCase))
            { int offset = value.IndexOf('\n'); return StationName(value.Substring(0, offset)) + value.Substring(offset).Replace("(Press", "(").Replace("to open", "키로 열기"); }
            return value;
        }

        /// <summary>
        /// Translates a chat or system line while keeping the tags that wrap it. Returns null or
        /// empty input, and any input outside Korean, unchanged.
        /// </summary>
        internal static string TranslateSystemMessage(string value)
        {
            if (LocalizationService.CurrentCode != "ko" || string.IsNullOrEmpty(value)) return value;
            value = LocalizationService.NormalizeRichText(value);
            // Singleline lets the body span line breaks. The lazy body leaves trailing closing
            // tags to the close group. For example, "<color=red>P1 has died.</color>" gives open
            // "<color=red>", body "P1 has died." and close "</color>". Tags in the middle of the
            // text stay inside the body.
            Match shell = Regex.Match(value, "^(?<open>(?:<[^>]+>)*)(?<body>.*?)(?<close>(?:</[^>]+>)*)$", RegexOptions.Singleline);
            if (!shell.Success) return value;
            return shell.Groups["open"].Value + TranslateSystemBody(shell.Groups["body"].Value) + shell.Groups["close"].Value;
        }

        /// <summary>
        /// The templates are tried in order and the first match wins. Player names captured in
        /// group 1 are copied as they are, and only mob, item and artifact parts are translated.
        /// </summary>
        private static string TranslateSystemBody(string plain)
        {
            Match match = Regex.Match(plain, @"^(.+) has died\.$", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value + "님이 사망했습니다.";
            match = Regex.Match(plain, @"^(.+) has revived (.+)\.$", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value + "님이 " + match.Groups[2].Value + "님을 부활시켰습니다.";
            // The greedy first group ends at the last " summoned ", so only the text after it is
            // looked up as a mob.
            match = Regex.Match(plain, @"^(.+) summoned (.+)$", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value + "님이 " + MobName(match.Groups[2].Value) + "을(를) 소환했습니다.";
            match = Regex.Match(plain, @"^(.+) received rare drop: (.+)$", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value + "님이 희귀 전리품을 획득했습니다: " + ItemName(match.Groups[2].Value);
            match = Regex.Match(plain, @"^Picked up \((.+)\)$", RegexOptions.IgnoreCase);
            if (match.Success) return "획득: (" + ArtifactName(match.Groups[1].Value) + ")";
            // Any message with this prefix is replaced by one fixed sentence, and the version
            // numbers it carried are dropped.
            if (plain.StartsWith("You're on version ", StringComparison.OrdinalIgnoreCase)) return "게임 버전이 호스트와 다릅니다. Steam에서 Muck을 업데이트한 뒤 다시 참가하세요.";
            if (plain.StartsWith("Failed to connect to Steam", StringComparison.OrdinalIgnoreCase)) return "Steam에 연결하지 못해 로비를 시작할 수 없습니다. 인터넷 연결과 Steam 계정을 확인하세요.";
            return plain;
        }

        /// <summary>
        /// Exact, case-sensitive station names. This method has no language check of its own and is
        /// reached only through TranslateRuntime after that method has checked for Korean.
        /// </summary>
        private static string StationName(string value)
        {
            switch (value)
            {
                case "Chest": return "상자";
                case "Furnace": return "용광로";
                case "Workbench": return "작업대";
                case "Anvil": return "모루";
                case "Cauldron": return "가마솥";
                case "Fletch": return "화살 제작대";
                default: return value;
            }
        }

        /// <summary>
        /// Full item names are matched case-insensitively. The ItemName lookup uses this table
        /// after biome minerals and before the material-plus-equipment composition.
        /// </summary>
        private static readonly Dictionary<string,string> ExactItemNames = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
            {"Wooden Chair","나무 의자"},{"Wooden Table","나무 탁자"},{"Wooden Bench","나무 벤치"},{"Iron Storage Chest","철 보관 상자"},{"Mithril Storage Chest","미스릴 보관 상자"},{"Adamantite Storage Chest","아다만타이트 보관 상자"},{"Flintlock","수발식 권총"},{"Musket","머스킷"},{"Dynamite","다이너마이트"},{"Fishing Rod","낚싯대"},{"Raw Fish","생선"},{"Cooked Fish","구운 생선"},{"Rail","철로"},{"Minecart","광산 수레"},
            {"Bark","나무껍질"},{"Chest","상자"},{"Coal","석탄"},{"Coin","동전"},{"Flint","부싯돌"},{"Wood Doorway","나무 문틀"},{"Wood Floor","나무 바닥"},{"Wood Pole","나무 기둥"},
            {"Wood Roof","나무 지붕"},{"Wood stairs","나무 계단"},{"Wood stairs thinn","좁은 나무 계단"},{"Wood Wall","나무 벽"},{"Wood Wall Half","낮은 나무 벽"},{"Wood Wall Tilted","경사진 나무 벽"},{"Torch","횃불"},{"Red Apple","빨간 사과"},{"Bowl","그릇"},{"Dough","반죽"},{"Flax Fibers","아마 섬유"},{"Flax","아마"},{"Raw Meat","생고기"},{"Cooked Meat","익힌 고기"},
            {"Gulpon Shroom","걸폰 버섯"},{"Ligon Shroom","라이곤 버섯"},{"Slurbon Shroom","슬러본 버섯"},{"Sugon Shroom","슈곤 버섯"},{"Wheat","밀"},{"Bread","빵"},{"Apple Pie","사과 파이"},{"Meat Pie","고기 파이"},{"Meat Soup","고기 수프"},{"Purple Soup","보라색 수프"},{"Red Soup","빨간 수프"},{"Weird Soup","수상한 수프"},{"Yellow Soup","노란 수프"},
            {"AncientCore","고대의 코어"},{"Ancient Bone","고대의 뼈"},{"Dragonball","용의 화염구"},{"Fireball","화염구"},{"Lightningball","번개 구체"},{"Waterball","물 구체"},{"Windball","바람 구체"},{"Rock Projectile","돌 투사체"},{"Gronk Projectile","그롱크 투사체"},{"Spike Attack","가시 공격"},{"Ruby","루비"},{"Rock","돌"},{"Birch Wood","자작나무 목재"},{"Dark Oak Wood","검은 참나무 목재"},{"Fir Wood","전나무 목재"},{"Wood","목재"},{"Oak Wood","참나무 목재"},{"Anvil","모루"},{"Cauldron","가마솥"},{"Fletching Table","화살 제작대"},{"Furnace","용광로"},{"Workbench","작업대"},{"Boat Map","배 지도"},{"Gem Map","보석 지도"},{"Blue Gem","파란 보석"},{"Green Gem","초록 보석"},{"Pink Gem","분홍 보석"},{"Red Gem","빨간 보석"},{"Yellow Gem","노란 보석"},{"Oak Bow","참나무 활"},{"Wood Bow","나무 활"},{"Birch bow","자작나무 활"},{"Fir bow","전나무 활"},{"Ancient Bow","고대의 활"},{"Rope","밧줄"},{"Shovel","삽"},{"milk","우유"},{"Fire arrow","불 화살"},{"Flint Arrow","부싯돌 화살"},{"Lightning Arrow","번개 화살"},{"Water Arrow","물 화살"},{"Chiefs Spear","족장의 창"},{"Chunky Hammer","청키 망치"},{"Gronks Sword","그롱크의 검"},{"Gronks Sword Projectile","그롱크 검 투사체"},{"Night Blade","밤의 검"},{"Wyvern Dagger","와이번 단검"},{"Black Shard","검은 파편"},{"Blade","검날"},{"Hammer Shaft","망치 자루"},{"Spear Tip","창날"},{"Sword Hilt","검 손잡이"},{"Wolf Claws","늑대 발톱"},{"Wolfskin","늑대 가죽"},{"Wyvern Claws","와이번 발톱"}
        };
        /// <summary>
        /// An ordered array rather than a dictionary, because ItemName tests prefixes in this exact
        /// order and returns the first material whose remainder is a known Equipment word.
        /// </summary>
        private static readonly KeyValuePair<string,string>[] Materials = { new KeyValuePair<string,string>("Adamantite","아다만타이트"),new KeyValuePair<string,string>("Chunkium","청키움"),new KeyValuePair<string,string>("Wolfskin","늑대 가죽"),new KeyValuePair<string,string>("Mithril","미스릴"),new KeyValuePair<string,string>("Obamium","오바미움"),new KeyValuePair<string,string>("Steel","강철"),new KeyValuePair<string,string>("Gold","금"),new KeyValuePair<string,string>("Iron","철"),new KeyValuePair<string,string>("Wood","나무") };
        /// <summary>
        /// The equipment words that may follow a material prefix, matched case-insensitively. "bar"
        /// therefore also matches "Bar".
        /// </summary>
        private static readonly Dictionary<string,string> Equipment = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"Boots","장화"},{"Helmet","투구"},{"Pants","바지"},{"Chestplate","흉갑"},{"Axe","도끼"},{"Pickaxe","곡괭이"},{"Sword","검"},{"Arrow","화살"},{"Ore","광석"},{"bar","주괴"},{"Bow","활"}};
        /// <summary>
        /// Case-insensitive mob names, used by MobName and, through it, by EntityName, the
        /// "Challenge " prompt and summon messages.
        /// </summary>
        private static readonly Dictionary<string,string> MobNames = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"Big Chunk","빅 청크"},{"Gronk","그롱크"},{"Guardian","가디언"},{"Chief","족장"},{"Goblin Raptor Rider","고블린 랩터 기수"},{"Cave Stalker","동굴 추적자"},{"Powder Goblin","화약 고블린"},{"Storm Shaman","폭풍 주술사"},{"Crystal Golem","수정 골렘"},{"Ember Wyvern","잿불 와이번"},{"Forest Stag","숲의 수사슴"},{"Razor Boar","칼날 멧돼지"},{"Ancient Warden","고대의 감시자"},{"Rime Wolf","서리 늑대"},{"Frost Goblin","서리 고블린"},{"Glacial Golem","빙하 골렘"},{"Snowrunner Dave","설원 질주 데이브"},{"Blizzard Dave","눈보라 데이브"},{"Mire Wolf","늪 늑대"},{"Venom Goblin","맹독 고블린"},{"Bog Golem","늪 골렘"},{"Marshrunner Dave","늪지 질주 데이브"},{"Miasma Dave","독기 데이브"},{"Cinder Wolf","불씨 늑대"},{"Ash Goblin","잿빛 고블린"},{"Basalt Golem","현무암 골렘"},{"Emberrunner Dave","잿불 질주 데이브"},{"Eruption Dave","분출 데이브"}};
    }
}
