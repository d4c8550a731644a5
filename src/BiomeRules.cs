/*
 * Rules for biome sites and hazards, plus their captions. BiomeRules decides whether a site is
 * locked, how many guards spawn, and where each hazard object is in its repeating cycle. It also
 * says which part of the cycle warns or is dangerous, how fast enemies move per biome and phase,
 * and whether a hazard may strike a player. BiomeCaptions returns English or Korean text for
 * points of interest, seals and hazards, indexed by biome 1 to 3.
 */
using System;

namespace MuckReforged
{
    internal static class BiomeRules
    {
        const double CyclesPerDay = 4d;
        /// <summary>
        /// Within each cycle, 0.70–0.82 is the warning, 0.82–0.92 is dangerous, and the rest is
        /// calm.
        /// </summary>
        const float WarningStart = .70f, DangerStart = .82f, DangerEnd = .92f;

        internal static bool Locked(bool sealPresent, bool guardsAlive) => sealPresent || guardsAlive;

        /// <summary>
        /// Density 100 gives 3 guards. Halves round away from zero and the result is clamped to
        /// 1..6: density 50 gives 1.5 → 2, 0 gives 1, 250 gives 7.5 → 6.
        /// </summary>
        internal static int Guards(int enemyDensity) => Math.Max(1, Math.Min(6, (int)Math.Round(3d * enemyDensity / 100d, MidpointRounding.AwayFromZero)));

        // Position in the hazard cycle of one object: 0..1, restarting at 0. Each object has its own seed-stable offset.
        internal static float Phase(double clock, int seed, int id, int frequency)
        {
            // A NaN or infinite clock counts as 0, and a negative clock is clamped to 0 below.
            if (double.IsNaN(clock) || double.IsInfinity(clock)) clock = 0d;
            // At frequency 100 there are 4 cycles per clock unit; frequency is clamped to 50..150
            // and scales that rate. The offset is 16 hash bits in [0, 1). For example, clock 0.3,
            // frequency 100 and offset 0.25 give 1.45 cycles, so phase 0.45.
            double cycles = Math.Max(0d, clock) * CyclesPerDay * Math.Max(50, Math.Min(150, frequency)) / 100d
                + (BiomeLayout.Hash(seed, id, 5501) & 0xFFFF) / 65536d;
            // The cap keeps float rounding from returning exactly 1.
            return Math.Min(.9999999f, (float)(cycles - Math.Floor(cycles)));
        }

        internal static bool Warning(float phase) => phase >= WarningStart && phase < DangerStart;

        internal static bool Dangerous(float phase) => phase >= DangerStart && phase < DangerEnd;

        internal static float EnemySpeed(ExpansionBiome biome, float phase, bool warmSickOnIce)
        {
            switch (biome)
            {
                // Warm-sick enemies on ice slow to 0.7 whatever the phase; otherwise snow enemies
                // speed up during the warning.
                case ExpansionBiome.Snow: return warmSickOnIce ? .7f : Warning(phase) ? 1.2f : 1.05f;
                case ExpansionBiome.Swamp: return Dangerous(phase) ? 1.15f : .9f;
                case ExpansionBiome.Volcano: return Dangerous(phase) ? 1.9f : 1f;
                default: return 1f;
            }
        }

        // A hazard strikes once a cycle, only while dangerous, and only a player who stayed inside after the warning was visible.
        internal static bool CanStrike(bool serverOwner, bool mutationsBlocked, bool alive, bool inside, bool counterplay, float phase, double secondsExposed, bool alreadyStruck)
        {
            // All eight conditions must hold. alreadyStruck is supplied by the caller, which
            // tracks the once-per-cycle limit.
            return serverOwner && !mutationsBlocked && alive && inside && !counterplay && Dangerous(phase) && secondsExposed >= 1d && !alreadyStruck;
        }
    }

    internal static class BiomeCaptions
    {
        /// <summary>
        /// One row per biome 1 to 3. Columns: the shelter site in English, then Korean, then the
        /// guarded cache in English, then Korean.
        /// </summary>
        static readonly string[,] Pois =
        {
            { "Ice Watch Refuge · warm shelter", "얼음 감시 쉼터 · 따뜻한 쉼터", "Frozen Wolf Shrine · guarded cache", "얼어붙은 늑대 제단 · 수호되는 보물" },
            { "Reed Fisher Lodge · shelter and trader", "갈대 낚시꾼 오두막 · 쉼터와 상인", "Bog Altar · guarded cache", "늪 제단 · 수호되는 보물" },
            { "Basalt Caravan Forge · shelter and trader", "현무암 대상 대장간 · 쉼터와 상인", "Obsidian Spire · guarded cache", "흑요석 첨탑 · 수호되는 보물" }
        };
        static readonly string[,] Hazards =
        {
            { "Frost fissure", "서리 균열" },
            { "Miasma cleft", "독기 균열" },
            { "Eruption vent", "분화구" }
        };

        internal static string Poi(int biome, int type, bool korean)
        {
            // biome is clamped to 1..3, so out-of-range values reuse the nearest row. Any type
            // other than 0 picks the guarded-cache columns.
            int b = Math.Max(1, Math.Min(3, biome)) - 1;
            return Pois[b, (type == 0 ? 0 : 2) + (korean ? 1 : 0)];
        }

        internal static string Seal(int biome, int type, bool startSeal, bool korean)
        {
            string site = Poi(biome, type, korean);
            // Keeps the site name before " · ". Every Pois entry contains that separator, so
            // IndexOf finds it.
            site = site.Substring(0, site.IndexOf(" · ", StringComparison.Ordinal));
            if (startSeal) return korean ? site + " · 봉인을 깨워 수호자를 부르세요" : site + " · Awaken the seal to summon its guards";
            return korean ? site + " · 승리의 봉인: 모든 수호자를 처치하세요" : site + " · Victory seal: defeat every guard";
        }

        internal static string Hazard(int biome, bool active, bool warning, bool korean)
        {
            // The same clamp as Poi.
            string name = Hazards[Math.Max(1, Math.Min(3, biome)) - 1, korean ? 1 : 0];
            if (active) return korean ? name + " · 분출 중! 원에서 벗어나세요" : name + " · ERUPTING! Leave the circle";
            if (warning) return korean ? name + " · 곧 분출합니다" : name + " · About to erupt";
            return korean ? name + " · 잠잠함" : name + " · Dormant";
        }
    }
}
