/*
 * Builds a deterministic world layout from the game seed and settings, and hashes it so two runs
 * can be compared. WorldGenerationRandom derives an independent stream for each subsystem by
 * salting the seed with a name and an ordinal. Create lays out biome sectors, then landmarks
 * inside each sector, then caves, and signs the result with SHA-256. Callers then resolve each
 * planned landmark against real terrain with TryResolveLandmark and hash the final positions with
 * RealizedSignature. WorldGenerationIdentity separately hashes the runtime biome and cave state
 * for checkpoints, and WorldGenerationSchedule decides which days have a blood moon.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace MuckReforged
{
    internal static class WorldGenerationIdentity
    {
        internal static string Current()
        {
            // An unexpanded world has an empty identity, so vanilla worlds all match each other.
            if (!WorldGenerationRuntime.Expanded) return "";
            WorldGenerationSettings settings = WorldGenerationRuntime.Active;
            bool biomes = settings.EnableBiomes && settings.SnowPercent + settings.SwampPercent + settings.VolcanoPercent > 0;
            // Biomes count only when enabled and at least one percent is nonzero; a requested
            // layout that is not built yet throws rather than hashing a partial world.
            if (biomes && !BiomeExpansion.Built) throw new InvalidDataException("Biome layout is not ready for a checkpoint.");
            if (CaveNetwork.Requested && CaveNetwork.BuildResult.State != CaveBuildState.Passed) throw new InvalidDataException("Cave geometry is not validated for a checkpoint.");
            StringBuilder layout = new StringBuilder("world-layout:1|").Append(GameManager.GetSeed()).Append('|').Append(MapGenerator.mapChunkSize)
                .Append('|').Append(settings.Signature()).Append('|').Append(biomes ? BiomeExpansion.LayoutSignature : "no-biomes");
            if (CaveNetwork.Requested)
            {
                // Entrances and path samples keep their list order, but resource and chest ids are
                // sorted below, so their order does not change the hash.
                foreach (Vector3 entrance in CaveNetwork.BuildResult.Entrances) Append(layout, entrance);
                foreach (CavePathSample sample in CaveNetwork.BuildResult.PathSamples) { layout.Append('|').Append(sample.Source); Append(layout, sample.Floor); }
                foreach (int resourceId in CaveNetwork.BuildResult.ResourceIds.OrderBy(id => id)) layout.Append('|').Append(resourceId);
                foreach (int chestId in CaveNetwork.BuildResult.ChestIds.OrderBy(id => id)) layout.Append('|').Append(chestId);
            }
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(layout.ToString()))).Replace("-", "").ToLowerInvariant();
        }

        private static void Append(StringBuilder value, Vector3 position)
        {
            // Coordinates are scaled by 100 and rounded, so the hash sees centimetres: x = 12.3456
            // becomes 1235, and float noise below that precision does not change the identity.
            value.Append('|').Append(Math.Round(position.x * 100d).ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(Math.Round(position.y * 100d).ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(Math.Round(position.z * 100d).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal struct WorldGenerationRandom
    {
        private uint state;
        /// <summary>
        /// The seed bits are reinterpreted unchecked, so a negative seed such as -1 starts at state
        /// 0xFFFFFFFF.
        /// </summary>
        internal WorldGenerationRandom(int seed) { state = unchecked((uint)seed); }
        /// <summary>
        /// Hashes each character of the subsystem name, then the seed and then the ordinal, with
        /// xor-multiply steps, and finishes with shift-xor-multiply mixing. Different names or
        /// ordinals give unrelated seeds, so each subsystem's stream does not shift when another
        /// draws more values. A null name is treated as empty.
        /// </summary>
        internal static int Salt(int seed, string subsystem, int ordinal = 0)
        {
            uint h = 2166136261U; string s = subsystem ?? string.Empty;
            for (int i = 0; i < s.Length; i++) unchecked { h = (h ^ s[i]) * 16777619U; }
            unchecked { h = (h ^ (uint)seed) * 16777619U; h = (h ^ (uint)ordinal) * 16777619U; h ^= h >> 16; h *= 0x7feb352dU; h ^= h >> 15; h *= 0x846ca68bU; h ^= h >> 16; }
            return unchecked((int)h);
        }
        internal uint NextUInt()
        {
            // Each call advances the state by a fixed odd step and returns a mixed copy, so the
            // same seed always yields the same sequence.
            unchecked { state += 0x9e3779b9U; uint x = state; x = (x ^ (x >> 16)) * 0x21f0aaadU; x = (x ^ (x >> 15)) * 0x735a2d97U; return x ^ (x >> 15); }
        }
        /// <summary>
        /// Keeps the top 24 bits, 0 to 16777215, and scales them by 2^-24, so the result lies in
        /// [0, 1) and never reaches 1.
        /// </summary>
        internal double NextDouble() { return (NextUInt() >> 8) * (1.0 / 16777216.0); }
    }

    internal sealed class WorldGenerationPlan
    {
        internal const int PlanningVersion = 1;
        internal const float VanillaMapRadius = 1100f;
        internal const int MaximumPlacementAttempts = 12;
        internal const int MaximumBiomeSearchAttempts = 64;
        internal int Seed { get; private set; }
        internal float MapRadius { get; private set; }
        internal WorldPopulationBudget Budget { get; private set; }
        internal ReadOnlyCollection<BiomeRegion> Biomes { get; private set; }
        internal ReadOnlyCollection<LandmarkEntry> Landmarks { get; private set; }
        internal ReadOnlyCollection<CaveEntry> Caves { get; private set; }
        internal string Signature { get; private set; }

        /// <summary>
        /// Signs the plan from its version, seed, radius, encoded settings, biome sectors,
        /// landmarks and then caves. The "R" format round-trips floats, so any change to a planned
        /// value changes the signature.
        /// </summary>
        private WorldGenerationPlan(int seed, float radius, WorldGenerationSettings settings,
            WorldPopulationBudget budget, List<BiomeRegion> biomes, List<LandmarkEntry> landmarks, List<CaveEntry> caves)
        {
            Seed = seed; MapRadius = radius; Budget = budget;
            Biomes = biomes.AsReadOnly(); Landmarks = landmarks.AsReadOnly(); Caves = caves.AsReadOnly();
            StringBuilder layout = new StringBuilder("MR-plan:").Append(PlanningVersion).Append('|')
                .Append(seed.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(radius.ToString("R", CultureInfo.InvariantCulture)).Append('|').Append(settings.Encode());
            foreach (BiomeRegion r in Biomes)
                layout.Append('|').Append((int)r.Kind).Append(':').Append(r.CenterAngleRadians.ToString("R", CultureInfo.InvariantCulture))
                    .Append(':').Append(r.HalfAngleRadians.ToString("R", CultureInfo.InvariantCulture));
            foreach (PoiEntry entry in Landmarks) AppendEntry(layout, entry);
            foreach (PoiEntry entry in Caves) AppendEntry(layout, entry);
            using (SHA256 sha = SHA256.Create())
                Signature = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(layout.ToString()))).Replace("-", "").ToLowerInvariant();
        }

        private static void AppendEntry(StringBuilder layout, PoiEntry entry)
        {
            layout.Append('|').Append(entry.StableId).Append(':').Append(entry.Seed.ToString(CultureInfo.InvariantCulture)).Append(':')
                .Append(entry.Position.x.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                .Append(entry.Position.z.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                .Append(entry.YawDegrees.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Overload without a candidate sequence; past the nearby attempts it falls back to the
        /// seeded search.
        /// </summary>
        internal bool TryResolveLandmark(LandmarkEntry entry, Func<Vector3, Vector3?> projectGround, Func<Vector3, WorldPlanBiome> actualBiome, out Vector3 position)
        { return TryResolveLandmark(entry, projectGround, actualBiome, null, out position); }
        /// <summary>
        /// First tries the entry's PlacementAttempts candidates around its planned spot. It then
        /// takes up to MaximumBiomeSearchAttempts more samples, from biomeCandidates when given or
        /// otherwise from a seeded search. A sample is accepted only if it projects to finite
        /// ground whose actual biome matches the planned one. A candidate sequence that runs out
        /// ends the search with false, and position stays zero on failure.
        /// </summary>
        internal bool TryResolveLandmark(LandmarkEntry entry, Func<Vector3, Vector3?> projectGround, Func<Vector3, WorldPlanBiome> actualBiome, IEnumerable<Vector3> biomeCandidates, out Vector3 position)
        {
            if (entry == null || !ContainsEntry(entry)) throw new ArgumentException("Landmark does not belong to this plan.", "entry");
            if (projectGround == null) throw new ArgumentNullException("projectGround");
            if (actualBiome == null) throw new ArgumentNullException("actualBiome");
            position = Vector3.zero;
            // A using statement on a null enumerator is allowed and simply disposes nothing.
            using (IEnumerator<Vector3> candidates = biomeCandidates != null ? biomeCandidates.GetEnumerator() : null)
            for (int attempt = 0; attempt < entry.PlacementAttempts + MaximumBiomeSearchAttempts; attempt++)
            {
                Vector3 sample;
                if (attempt < entry.PlacementAttempts) sample = entry.Candidate(attempt);
                else if (candidates != null) { if (!candidates.MoveNext()) return false; sample = candidates.Current; }
                else
                {
                    WorldGenerationRandom random = new WorldGenerationRandom(
                        WorldGenerationRandom.Salt(entry.Seed, "actual-biome-search", attempt));
                    // The square root makes samples uniform by area over the ring from 0.25 (sqrt
                    // 0.0625) to 0.85 (sqrt 0.7225) of MapRadius.
                    sample = Polar((float)(random.NextDouble() * Math.PI * 2d), MapRadius * (float)Math.Sqrt(0.0625d + random.NextDouble() * 0.66d));
                }
                Vector3? projected = projectGround(sample);
                if (projected.HasValue && Finite(projected.Value) && actualBiome(projected.Value) == entry.Biome)
                {
                    position = projected.Value;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Sorts placements by entry Id, so the hash does not depend on input order. It rejects
        /// null, non-finite, foreign or duplicate entries, and chains the plan Signature with each
        /// final x, y and z.
        /// </summary>
        internal string RealizedSignature(IEnumerable<Placement> placements)
        {
            if (placements == null) throw new ArgumentNullException("placements");
            SortedDictionary<int, Placement> ordered = new SortedDictionary<int, Placement>();
            foreach (Placement placement in placements)
            {
                if (placement == null || !Finite(placement.Position)) throw new ArgumentException("Invalid realized placement.", "placements");
                if (!ContainsEntry(placement.Entry) || ordered.ContainsKey(placement.Entry.Id)) throw new ArgumentException("Unknown or duplicate realized POI.", "placements");
                ordered.Add(placement.Entry.Id, placement);
            }
            StringBuilder realized = new StringBuilder("MR-realized:").Append(Signature);
            foreach (Placement placement in ordered.Values)
                realized.Append('|').Append(placement.Entry.StableId).Append(':')
                    .Append(placement.Position.x.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                    .Append(placement.Position.y.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                    .Append(placement.Position.z.ToString("R", CultureInfo.InvariantCulture));
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(realized.ToString()))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Matches entries by value rather than by reference, so an equal entry rebuilt from the
        /// same seed and settings is accepted. Caves must also match their room and population
        /// budgets.
        /// </summary>
        private bool ContainsEntry(PoiEntry entry)
        {
            LandmarkEntry landmark = entry as LandmarkEntry;
            if (landmark != null)
            {
                foreach (LandmarkEntry candidate in Landmarks) if (candidate.Kind == landmark.Kind && SameEntry(candidate, landmark)) return true;
                return false;
            }
            CaveEntry cave = entry as CaveEntry;
            if (cave != null)
            {
                foreach (CaveEntry candidate in Caves)
                    if (candidate.RoomCount == cave.RoomCount && candidate.ResourceBudget == cave.ResourceBudget && candidate.EnemyBudget == cave.EnemyBudget && SameEntry(candidate, cave)) return true;
            }
            return false;
        }
        private static bool SameEntry(PoiEntry a, PoiEntry b)
        {
            // Only x and z are compared, because planned positions from Polar always have y = 0.
            return a.Id == b.Id && a.StableId == b.StableId && a.Seed == b.Seed && a.Biome == b.Biome && a.Position.x == b.Position.x
                && a.Position.z == b.Position.z && a.YawDegrees == b.YawDegrees;
        }
        private static bool Finite(Vector3 value) { return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z); }

        internal static WorldGenerationPlan ForCurrentWorld()
        {
            // Scales the vanilla radius by chunk size: a mapChunkSize of 241 gives 1100 * 240 /
            // 240 = 1100.
            return Create(GameManager.GetSeed(), WorldGenerationRuntime.Active, VanillaMapRadius * (MapGenerator.mapChunkSize - 1f) / 240f);
        }

        internal static WorldGenerationPlan Create(int seed, WorldGenerationSettings settings, float mapRadius)
        {
            // Rejects NaN, infinite, non-positive and oversized radii before any sizing math.
            if (float.IsNaN(mapRadius) || float.IsInfinity(mapRadius) || mapRadius <= 0f || mapRadius > 100000f) throw new ArgumentOutOfRangeException("mapRadius");
            WorldGenerationSettings normalized = (settings ?? WorldGenerationSettings.Legacy()).Normalized();
            // Budgets scale with map area relative to a radius of 1100; for example, a radius of
            // 2200 gives a factor of 4.
            WorldPopulationBudget budget = WorldPopulationBudget.Create(normalized, (double)mapRadius * mapRadius / (1100d * 1100d));
            List<BiomeRegion> biomes = new List<BiomeRegion>(3); List<LandmarkEntry> landmarks = new List<LandmarkEntry>(18); List<CaveEntry> caves = new List<CaveEntry>(6);
            // Generator versions below 1 plan no biomes, landmarks or caves, so the plan stays
            // empty.
            if (normalized.GeneratorVersion >= 1)
            {
                WorldGenerationRandom random = new WorldGenerationRandom(WorldGenerationRandom.Salt(seed, "biomes.v1"));
                float angle = (float)(random.NextDouble() * Math.PI * 2d); float finalGap = 0.9085f;
                int[] percents = { normalized.SnowPercent, normalized.SwampPercent, normalized.VolcanoPercent };
                if (normalized.EnableBiomes) for (int i = 0; i < 3; i++)
                {
                    if (percents[i] == 0) continue;
                    // Each sector spans its share of a full turn divided by finalGap. For example,
                    // 20 percent gives 2π * 0.2 / 0.9085 ≈ 1.383 rad, and a 0.03 rad gap follows
                    // each sector. Zero-percent biomes are skipped without advancing the angle.
                    float arc = (float)(Math.PI * 2d * percents[i] / 100d / finalGap), half = arc * 0.5f;
                    BiomeRegion region = new BiomeRegion((WorldPlanBiome)(i + 1), percents[i], angle + half, half, mapRadius * 0.18f, mapRadius * 0.97f);
                    biomes.Add(region);
                    for (int l = 0; l < 2; l++) for (int ordinal = 0; ordinal < budget.LandmarksPerType; ordinal++)
                    {
                        // Each biome owns two landmark kinds, i * 2 and i * 2 + 1.
                        WorldLandmarkKind kind = (WorldLandmarkKind)(i * 2 + l); int poiSeed = WorldGenerationRandom.Salt(seed, "landmark.v1." + ((int)kind).ToString(), ordinal);
                        // Slots spread landmarks across the sector: l = 0, ordinal 0 gives slot
                        // 1/12 and an angle offset of -0.625 half-widths, while l = 1, ordinal 2
                        // gives slot 11/12 and +0.625. The radius falls between 0.43 and 0.74 of
                        // the map radius.
                        WorldGenerationRandom poiRandom = new WorldGenerationRandom(poiSeed); float slot = ((l * 3) + ordinal + 0.5f) / 6f;
                        float theta = region.CenterAngleRadians + region.HalfAngleRadians * (slot * 1.5f - 0.75f); float radius = mapRadius * (float)(0.43d + poiRandom.NextDouble() * 0.31d);
                        landmarks.Add(new LandmarkEntry(seed, kind, ordinal, poiSeed, region.Kind, Polar(theta, radius), (float)(poiRandom.NextDouble() * 360d)));
                    }
                    angle += arc + 0.03f;
                }
                if (normalized.EnableCaves) for (int c = 0; c < normalized.CaveCount; c++)
                {
                    int poiSeed = WorldGenerationRandom.Salt(seed, "caves.v1", c); WorldGenerationRandom poiRandom = new WorldGenerationRandom(poiSeed);
                    // Caves sit about 60 degrees apart, each jittered by up to 0.32 rad, at 0.40
                    // to 0.64 of the map radius.
                    Vector3 position = Polar((float)(c * Math.PI / 3d + poiRandom.NextDouble() * 0.32d), mapRadius * (float)(0.40d + poiRandom.NextDouble() * 0.24d));
                    WorldPlanBiome biome = WorldPlanBiome.Temperate;
                    // A cave takes the first sector containing it; outside every sector it is
                    // Temperate.
                    foreach (BiomeRegion r in biomes) { if (r.Contains(position)) { biome = r.Kind; break; } }
                    caves.Add(new CaveEntry(seed, c, poiSeed, biome, position, (float)(poiRandom.NextDouble() * 360d), budget));
                }
            }
            return new WorldGenerationPlan(seed, mapRadius, normalized, budget, biomes, landmarks, caves);
        }

        private static Vector3 Polar(float angle, float radius) { return new Vector3((float)Math.Cos(angle) * radius, 0f, (float)Math.Sin(angle) * radius); }

        internal sealed class BiomeRegion
        {
            internal WorldPlanBiome Kind { get; private set; }
            internal int Percent { get; private set; }
            internal float CenterAngleRadians { get; private set; }
            internal float HalfAngleRadians { get; private set; }
            internal float InnerRadius { get; private set; }
            internal float OuterRadius { get; private set; }
            /// <summary>
            /// Midpoint of the radial band along the centre angle.
            /// </summary>
            internal Vector3 Center { get { return Polar(CenterAngleRadians, (InnerRadius + OuterRadius) * 0.5f); } }
            internal BiomeRegion(WorldPlanBiome kind, int percent, float angle, float halfAngle, float inner, float outer)
            { Kind = kind; Percent = percent; CenterAngleRadians = angle; HalfAngleRadians = halfAngle; InnerRadius = inner; OuterRadius = outer; }
            internal bool Contains(Vector3 position)
            {
                double radius = Math.Sqrt((double)position.x * position.x + (double)position.z * position.z);
                // Wrapping the difference through atan2(sin, cos) handles the ±π seam: a centre of
                // 3.0 and a point at -3.0 give -6.0, which wraps to about 0.283.
                double delta = Math.Atan2(position.z, position.x) - CenterAngleRadians; delta = Math.Atan2(Math.Sin(delta), Math.Cos(delta));
                return radius >= InnerRadius && radius <= OuterRadius && Math.Abs(delta) <= HalfAngleRadians;
            }
        }

        internal abstract class PoiEntry
        {
            internal int Id { get; private set; }
            internal string StableId { get; private set; }
            internal int Seed { get; private set; }
            internal WorldPlanBiome Biome { get; private set; }
            internal Vector3 Position { get; private set; }
            internal float YawDegrees { get; private set; }
            internal float ClearanceRadius { get; private set; }
            internal int PlacementAttempts { get { return MaximumPlacementAttempts; } }
            protected PoiEntry(int worldSeed, int domain, int ordinal, int seed, WorldPlanBiome biome, Vector3 position, float yaw, float clearance)
            {
                // Landmarks use domains 1 to 6 and caves use 16. Ids stay distinct while the
                // ordinal is below 64, because ordinal * 64 then stays under the 4096 domain step.
                // For example, cave 2 is 0x52000000 + 65536 + 128.
                Id = 0x52000000 + domain * 4096 + ordinal * 64;
                // The seed is printed as eight hex digits of its unsigned bits, so seed -1 becomes
                // "wg1:ffffffff:domain:ordinal".
                StableId = "wg1:" + ((uint)worldSeed).ToString("x8", CultureInfo.InvariantCulture) + ":" + domain + ":" + ordinal;
                Seed = seed; Biome = biome; Position = position; YawDegrees = yaw; ClearanceRadius = clearance;
            }
            /// <summary>
            /// Attempt 0 is the planned spot. Later attempts are area-uniform offsets within 1.5
            /// times the clearance, up to 36 units for landmarks and 97.5 for caves, each seeded by
            /// the attempt number.
            /// </summary>
            internal Vector3 Candidate(int attempt)
            {
                if (attempt < 0 || attempt >= PlacementAttempts) throw new ArgumentOutOfRangeException("attempt");
                if (attempt == 0) return Position;
                WorldGenerationRandom random = new WorldGenerationRandom(WorldGenerationRandom.Salt(Seed, "placement", attempt));
                Vector3 offset = Polar((float)(random.NextDouble() * Math.PI * 2d), (float)(Math.Sqrt(random.NextDouble()) * ClearanceRadius * 1.5d));
                return new Vector3(Position.x + offset.x, 0f, Position.z + offset.z);
            }
        }
        internal sealed class LandmarkEntry : PoiEntry
        {
            internal WorldLandmarkKind Kind { get; private set; }
            internal int Ordinal { get; private set; }
            internal LandmarkEntry(int worldSeed, WorldLandmarkKind kind, int ordinal, int seed, WorldPlanBiome biome, Vector3 position, float yaw)
                : base(worldSeed, 1 + (int)kind, ordinal, seed, biome, position, yaw, 24f) { Kind = kind; Ordinal = ordinal; }
        }
        internal sealed class CaveEntry : PoiEntry
        {
            internal int Index { get; private set; }
            internal int RoomCount { get; private set; }
            internal int ResourceBudget { get; private set; }
            internal int EnemyBudget { get; private set; }
            internal CaveEntry(int worldSeed, int index, int seed, WorldPlanBiome biome, Vector3 position, float yaw, WorldPopulationBudget budget)
                : base(worldSeed, 0x10, index, seed, biome, position, yaw, 65f)
            { Index = index; RoomCount = budget.CaveRooms; ResourceBudget = budget.ResourcesPerCave; EnemyBudget = budget.EnemiesPerCave; }
        }
        internal sealed class Placement
        {
            internal PoiEntry Entry { get; private set; }
            internal Vector3 Position { get; private set; }
            internal Placement(PoiEntry entry, Vector3 position) { Entry = entry ?? throw new ArgumentNullException("entry"); Position = position; }
        }
    }

    internal static class WorldGenerationSchedule
    {
        /// <summary>
        /// Day 3 is always a blood moon, and earlier days never are. Frequency is clamped to
        /// 50..150, and a later day is a blood moon when floor((day - 3) * f / 300) steps up from
        /// the previous day. For example, f = 100 gives days 3, 6, 9 and so on, f = 150 gives every
        /// second day, and f = 50 gives every sixth day.
        /// </summary>
        internal static bool BloodMoon(int day, int frequency)
        {
            if (day < 3) return false;
            if (day == 3) return true;
            long f = Math.Max(50, Math.Min(150, frequency));
            return ((day - 3L) * f / 300L) > ((day - 4L) * f / 300L);
        }
    }
}
