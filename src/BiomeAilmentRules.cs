/*
 * Rules for biome ailments: a chance per biome and rank, a check of a random roll against it, a
 * movement speed factor, and the time of the next damage tick.
 */
namespace MuckReforged
{
    internal static class BiomeAilmentRules
    {
        /// <summary>
        /// Ranks other than 1 and 2, and unlisted biomes, give 0.
        /// </summary>
        internal static float Chance(ExpansionBiome biome, int rank)
        {
            if (rank == 1)
            {
                switch (biome)
                {
                    case ExpansionBiome.Swamp:
                    case ExpansionBiome.Volcano:
                        return 0.4f;
                    case ExpansionBiome.Snow:
                        return 0.35f;
                    default:
                        return 0f;
                }
            }
            if (rank == 2)
            {
                switch (biome)
                {
                    case ExpansionBiome.Swamp:
                    case ExpansionBiome.Volcano:
                        return 0.25f;
                    case ExpansionBiome.Snow:
                        return 0.2f;
                    default:
                        return 0f;
                }
            }
            return 0f;
        }

        internal static bool Roll(ExpansionBiome biome, int rank, float roll)
        {
            // A roll succeeds only in [0, chance), so a chance of 0 never passes.
            if (float.IsNaN(roll) || float.IsInfinity(roll)) return false;
            float chance = Chance(biome, rank);
            return roll >= 0f && roll < chance;
        }

        /// <summary>
        /// Freeze is checked before slow; a frozen boss moves at 0.7 instead of stopping.
        /// </summary>
        internal static float Speed(float now, float freezeUntil, float slowUntil, bool boss)
        {
            if (now < freezeUntil) return boss ? 0.7f : 0f;
            if (now < slowUntil) return 0.8f;
            return 1f;
        }

        /// <summary>
        /// Starts a new tick one second ahead when the previous effect has ended or no tick was
        /// set; otherwise the existing tick is kept. Example: now 5, previousUntil 3 gives 6.
        /// </summary>
        internal static float NextDot(float now, float previousUntil, float previousTick)
        {
            if (previousUntil <= now || previousTick <= 0f) return now + 1f;
            return previousTick;
        }
    }
}
