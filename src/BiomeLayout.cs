/*
 * Its constructor builds a seed-stable assignment of terrain grid cells to three biomes plus owner
 * 0. Each cell gets an angle around the grid centre, warped by value noise, or the key -1 inside a
 * noisy central core. Land cells with an angle are sorted by it and split into consecutive runs
 * sized from the three percentages of the land count, giving angular sectors. Owners covers every
 * cell, Cells only land cells, Counts tallies land per owner, and Centers holds each owner's most
 * interior land cell. Index, Sample and Candidates answer lookups and seeded orderings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MuckReforged
{
    // Seed-stable biome grid over the sampled terrain. Biomes take angular sectors of the island
    // (as in WorldGenerationPlan), with noisy borders and a plains core around the spawn.
    internal sealed class BiomeLayout
    {
        /// <summary>
        /// CoreRadius is a fraction of the layout radius. Warp is the full span, in radians, of the
        /// noise added to each angle, so the shift is at most ±0.225.
        /// </summary>
        const float CoreRadius = .18f, Warp = .45f;
        readonly int seed;
        internal byte[] Cells { get; }
        internal byte[] Owners { get; }
        internal float[] Heights { get; }
        internal float Water { get; }
        internal int Width { get; }
        internal int Depth { get; }
        internal float MinX { get; }
        internal float MinZ { get; }
        internal float StepX { get; }
        internal float StepZ { get; }
        internal IReadOnlyList<int> Counts { get; }
        internal int LandCount { get; }
        internal int[] Centers { get; }

        internal BiomeLayout(int seed, int width, int depth, float minX, float minZ, float stepX, float stepZ, float water, float[] heights, int[] percents)
        {
            if (percents == null || percents.Length != 3) throw new ArgumentException("Biome layout needs three biome percentages.");
            this.seed = seed; Width = width; Depth = depth; MinX = minX; MinZ = minZ; StepX = stepX; StepZ = stepZ; Water = water; Heights = heights;
            int cells = width * depth;
            Cells = new byte[cells]; Owners = new byte[cells];
            // A salted seed picks where the first sector starts, rotating the whole layout per
            // seed.
            double start = new WorldGenerationRandom(WorldGenerationRandom.Salt(seed, "biomes.v1")).NextDouble() * Math.PI * 2d;
            double cx = minX + (width - 1) * stepX * .5d, cz = minZ + (depth - 1) * stepZ * .5d;
            // radius is half the shorter grid span, so r reaches 1 at the edge of the shorter
            // side.
            double radius = Math.Min((width - 1) * stepX, (depth - 1) * stepZ) * .5d;
            double[] keys = new double[cells];
            List<int> ring = new List<int>();
            for (int i = 0; i < cells; i++)
            {
                double dx = X(i) - cx, dz = Z(i) - cz, r = Math.Sqrt(dx * dx + dz * dz) / radius;
                double angle = Math.Atan2(dz, dx) - start + Warp * (Noise(X(i), Z(i), radius / 3d, 1) - .5d);
                // C#'s % keeps the sign of its operand, so a negative remainder gets 2π added to
                // land in [0, 2π).
                angle %= Math.PI * 2d; if (angle < 0) angle += Math.PI * 2d;
                // The core boundary sits at r ≈ 0.18 ± 0.04, varied by a second, finer noise. Core
                // cells get key -1 and stay owner 0.
                keys[i] = r < CoreRadius + .08d * (Noise(X(i), Z(i), radius / 6d, 2) - .5d) ? -1d : angle;
                // LandCount includes core land, but ring excludes it. The percentages are
                // therefore shares of all land, and the core always stays owner 0.
                if (Land(i)) { LandCount++; if (keys[i] >= 0) ring.Add(i); }
            }
            // Ties on the key fall back to cell index, so the order is deterministic.
            ring.Sort((a, b) => keys[a] != keys[b] ? keys[a].CompareTo(keys[b]) : a.CompareTo(b));
            double[] limits = new double[3];
            int taken = 0;
            for (int b = 0; b < 3; b++)
            {
                int pct = Math.Max(0, Math.Min(100, percents[b]));
                // Rounds half away from zero, and any nonzero percentage gets at least one cell.
                // For example, 25% of 1000 land cells gives 250. taken accumulates across the
                // three biomes.
                int quota = pct == 0 ? 0 : Math.Max(1, (int)Math.Round(pct * LandCount / 100d, MidpointRounding.AwayFromZero));
                taken = Math.Min(ring.Count, taken + quota);
                // Each limit lies halfway between the key of the last cell taken and the next
                // cell's key. If nothing is taken, the limit is 0; if every ring cell is taken, it
                // is MaxValue. For example, taken = 250 puts the limit between the 250th and 251st
                // sorted keys.
                limits[b] = taken == 0 ? 0d : taken == ring.Count ? double.MaxValue : (keys[ring[taken - 1]] + keys[ring[taken]]) * .5d;
            }
            int[] counts = new int[4];
            for (int i = 0; i < cells; i++)
            {
                byte owner = 0;
                // The first limit above the key picks the biome. Keys past the last limit, and
                // core keys, stay owner 0. Water cells also get an owner, which the colour
                // blending uses.
                if (keys[i] >= 0) for (int b = 0; b < 3; b++) if (keys[i] < limits[b]) { owner = (byte)(b + 1); break; }
                Owners[i] = owner;
                if (Land(i)) { Cells[i] = owner; counts[owner]++; }
            }
            Counts = counts;
            Centers = Enumerable.Range(0, 4).Select(FindCenter).ToArray();
        }

        /// <summary>
        /// Land means more than 0.6 above water, the same threshold Sample and BiomeColorBlend use.
        /// </summary>
        bool Land(int i) { return Heights[i] > Water + .6f; }

        internal float X(int cell) { return MinX + cell % Width * StepX; }
        internal float Z(int cell) { return MinZ + cell / Width * StepZ; }

        internal int Index(float x, float z)
        {
            if (!Finite(x) || !Finite(z)) return -1;
            // Rounds to the nearest cell. Cells are row-major, so the index is row × Width +
            // column; anything outside the grid gives -1.
            double fx = Math.Round((x - MinX) / StepX), fz = Math.Round((z - MinZ) / StepZ);
            return fx < 0 || fz < 0 || fx >= Width || fz >= Depth ? -1 : (int)fz * Width + (int)fx;
        }

        internal ExpansionBiome Sample(float x, float y, float z)
        {
            int index = Index(x, z);
            // Outside the grid or at or below water + 0.6 reads as Temperate. Otherwise the owner
            // byte is cast straight to ExpansionBiome.
            return index < 0 || !(y > Water + .6f) ? ExpansionBiome.Temperate : (ExpansionBiome)Owners[index];
        }

        internal IEnumerable<int> Candidates(ExpansionBiome biome, int order)
        {
            byte value = (byte)biome;
            // Land cells of the biome in a seeded shuffle: the hash of seed, order and index
            // decides position, so different order values give different orders. Ties fall back to
            // index. The query is lazy and reruns on each enumeration.
            return Enumerable.Range(0, Cells.Length).Where(i => Land(i) && Cells[i] == value).OrderBy(i => Hash(seed, order, i)).ThenBy(i => i);
        }

        // The land cell of a biome that lies deepest inside it (most same-biome cells within four cells).
        int FindCenter(int biome)
        {
            // -1 when the biome has no land.
            if (Counts[biome] == 0) return -1;
            double sx = 0, sz = 0;
            for (int i = 0; i < Cells.Length; i++) if (Land(i) && Cells[i] == biome) { sx += X(i); sz += Z(i); }
            sx /= Counts[biome]; sz /= Counts[biome];
            int best = -1, bestScore = -1; double bestDistance = 0;
            for (int i = 0; i < Cells.Length; i++)
            {
                if (!Land(i) || Cells[i] != biome) continue;
                int x = i % Width, z = i / Width, score = 0;
                for (int dz = -4; dz <= 4; dz++) for (int dx = -4; dx <= 4; dx++)
                {
                    // Neighbour coordinates are clamped to the grid, so edge cells count repeated
                    // edge cells. Owners is used, so water of the same biome counts too; the score
                    // is at most 81.
                    int nx = Math.Max(0, Math.Min(Width - 1, x + dx)), nz = Math.Max(0, Math.Min(Depth - 1, z + dz));
                    if (Owners[nz * Width + nx] == biome) score++;
                }
                double distance = (X(i) - sx) * (X(i) - sx) + (Z(i) - sz) * (Z(i) - sz);
                // The highest score wins. Ties go to the cell closer to the biome's land centroid,
                // and on an exact tie the lower index stays.
                if (score > bestScore || score == bestScore && distance < bestDistance) { best = i; bestScore = score; bestDistance = distance; }
            }
            return best;
        }

        double Noise(double x, double z, double scale, int salt)
        {
            double gx = x / scale, gz = z / scale;
            int ix = (int)Math.Floor(gx), iz = (int)Math.Floor(gz);
            double tx = gx - ix, tz = gz - iz;
            // Smoothstep fade, 3t² − 2t³, blends the four lattice corners without visible creases.
            tx = tx * tx * (3 - 2 * tx); tz = tz * tz * (3 - 2 * tz);
            double a = Lattice(ix, iz, salt), b = Lattice(ix + 1, iz, salt), c = Lattice(ix, iz + 1, salt), d = Lattice(ix + 1, iz + 1, salt);
            return (a + (b - a) * tx) * (1 - tz) + (c + (d - c) * tx) * tz;
        }

        /// <summary>
        /// The low 24 bits of the hash are scaled to [0, 1]. Multiplication binds tighter than ^,
        /// so the seed is combined with salt × 7919.
        /// </summary>
        double Lattice(int x, int z, int salt) { return (Hash(seed ^ salt * 7919, x, z) & 0xFFFFFF) / 16777215d; }

        internal static uint Hash(int a, int b, int c)
        {
            // unchecked makes the multiplications wrap on overflow, as the mixing relies on.
            unchecked
            {
                uint h = 0x9E3779B9u ^ (uint)a;
                h = (h ^ h >> 16) * 0x85EBCA6Bu; h ^= (uint)b * 0xC2B2AE35u;
                h = (h ^ h >> 13) * 0x27D4EB2Fu; h ^= (uint)c * 0x165667B1u;
                h = (h ^ h >> 15) * 0x85EBCA6Bu; h ^= h >> 13; h *= 0xC2B2AE35u;
                return h ^ h >> 16;
            }
        }

        internal static bool Finite(float value) => BiomeMonsterTraits.Finite(value);
    }

    internal static class MapBiome
    {
        // Water that is not a biome fluid reads as Temperate: the open ocean.
        internal const ExpansionBiome Ocean = ExpansionBiome.Temperate;
    }
}
