/*
 * Holds one biome mineral: its biome, rank, names and color, plus item references for ore, bar,
 * sword and four armor pieces. Its power, mining tier and effect text are all derived from rank.
 * Only the item references are assigned after construction.
 */
using UnityEngine;

namespace MuckReforged
{
    internal sealed class BiomeMineral
    {
        internal readonly ExpansionBiome Biome;
        internal readonly int Rank;
        internal readonly string Name, Korean;
        internal readonly Color Color;
        /// <summary>
        /// The constructor leaves these null; other code assigns them later.
        /// </summary>
        internal InventoryItem Ore, Bar, Sword;
        /// <summary>
        /// Always four slots. The field is readonly, but its entries are filled in after
        /// construction.
        /// </summary>
        internal readonly InventoryItem[] Armor = new InventoryItem[4];

        internal BiomeMineral(ExpansionBiome biome, int rank, string name, string korean, Color color)
        {
            Biome = biome; Rank = rank; Name = name; Korean = korean; Color = color;
        }

        /// <summary>
        /// Falls as rank rises: rank 1 gives 1.0, rank 2 gives 0.5 and rank 3 gives 0.
        /// </summary>
        internal float Power { get { return (3 - Rank) * 0.5f; } }
        /// <summary>
        /// Runs opposite to rank: rank 3 needs tier 2, rank 2 needs tier 3, and any other rank
        /// needs tier 4.
        /// </summary>
        internal int MiningTier { get { return Rank == 3 ? 2 : Rank == 2 ? 3 : 4; } }

        /// <summary>
        /// Text is chosen by biome, then by rank. Any biome other than Snow or Swamp gets the
        /// volcano text, and any rank other than 2 or 3 gets the rank 1 text. The korean flag picks
        /// the Korean set, which uses the same branching.
        /// </summary>
        internal string Effect(bool korean = false)
        {
            if (korean)
            {
                if (Biome == ExpansionBiome.Snow) return Rank == 3 ? "서리 위험 지대의 피해와 바이옴 몬스터의 빙결 둔화를 무시합니다." : Rank == 2 ? "근접 적중 시 20% 확률로 일반 적을 1.5초 빙결합니다. 재빙결 대기 4초; 보스는 둔화만 적용됩니다." : "8m 내 적을 20% 둔화하고, 근접 빙결 확률이 35%로 증가합니다.";
                if (Biome == ExpansionBiome.Swamp) return Rank == 3 ? "늪 독기와 바이옴 몬스터의 중독 피해를 무시합니다." : Rank == 2 ? "근접 적중 시 25% 확률로 3초간 매초 기본 독 피해 4를 줍니다." : "8m 내 적을 20% 둔화하고, 근접 중독 확률이 40%로 증가합니다.";
                return Rank == 3 ? "화산 분출·용암과 바이옴 몬스터의 화상 피해를 무시합니다." : Rank == 2 ? "근접 적중 시 25% 확률로 3초간 매초 기본 화상 피해 4를 줍니다." : "6m 내 적에게 매초 기본 화상 피해 2를 주고, 근접 화상 확률이 40%로 증가합니다.";
            }
            if (Biome == ExpansionBiome.Snow) return Rank == 3 ? "Ignore frost-hazard damage and biome-monster chills." : Rank == 2 ? "Melee hits have a 20% chance to freeze normal enemies for 1.5s. Freeze cooldown: 4s; bosses are only slowed." : "Slow nearby enemies by 20% within 8m; melee freeze chance increases to 35%.";
            if (Biome == ExpansionBiome.Swamp) return Rank == 3 ? "Ignore swamp miasma and biome-monster poison." : Rank == 2 ? "Melee hits have a 25% chance to poison for 4 base damage per second for 3s." : "Slow nearby enemies by 20% within 8m; melee poison chance increases to 40%.";
            return Rank == 3 ? "Ignore eruptions, lava and biome-monster burns." : Rank == 2 ? "Melee hits have a 25% chance to burn for 4 base damage per second for 3s." : "Scorch nearby enemies for 2 base damage per second within 6m; melee burn chance increases to 40%.";
        }
    }
}
