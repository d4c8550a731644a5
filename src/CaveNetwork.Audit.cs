/*
 * Audits the generated cave network and writes the results as files in
 * CaveAuditMode.OutputDirectory. AuditOreDistribution reads the shared IntegritySamples and
 * PlacedOres collections. It assigns each placed ore to a section of samples, measures how far
 * samples lie from ore, checks spatial coverage and writes ore-distribution.csv. Its
 * OreDistributionAudit result is passed on to WriteAuditReports, which writes views.csv with one
 * row per captured view and summary.json with the overall totals. Fail logs an error, records it
 * through CaveAuditMode and can end the process.
 */
using BepInEx;
using HarmonyLib;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged
{
    internal static partial class CaveNetwork
    {
        private sealed partial class CaveVisualAuditController : MonoBehaviour
        {
            /// <summary>
            /// One captured audit view: where the camera stood, which way it faced, whether the
            /// inside, floor and headroom checks passed, and image statistics. Each instance
            /// becomes one row of views.csv.
            /// </summary>
            private sealed class AuditView
            {
                internal int Index;
                internal string Source;
                internal Vector3 Position;
                internal Vector3 Forward;
                internal bool Inside;
                internal bool Floor;
                internal bool Headroom;
                internal float MeanLuminance;
                internal float BlackFraction;
                internal float CyanFraction;
            }

            /// <summary>
            /// Counters from checking one surface entrance. Of these fields, WriteAuditReports
            /// reads only Passed, which it adds to the entrancePasses total.
            /// </summary>
            private sealed class EntranceAudit
            {
                internal int Index;
                internal string Source;
                internal int SeamFloorChecks;
                internal int SeamFloorPasses;
                internal int SeamClearanceChecks;
                internal int SeamClearancePasses;
                internal int RouteChecks;
                internal int RouteFloorPasses;
                internal int RouteHeadroomPasses;
                internal float MaximumSeamStep;
                internal string FailureDetails;
                internal bool Passed;
            }

            /// <summary>
            /// Ore coverage totals for summary.json. A distance field stays positive infinity when
            /// there was nothing to measure.
            /// </summary>
            private sealed class OreDistributionAudit
            {
                internal int Sections;
                internal int OccupiedSections;
                internal int EmptyLongSections;
                internal int SpatialBins;
                internal int OccupiedSpatialBins;
                internal float MeanNearestOre;
                internal float P95NearestOre;
                internal float MaximumNearestOre;
                internal float MaximumNearestCommonOre;
            }

            /// <summary>
            /// Groups integrity samples into sections by Source and credits each ore to the section
            /// of its nearest sample. It then computes nearest-ore distances from every sample,
            /// including the mean, the 95th percentile and the maxima. It also counts occupied
            /// coarse grid cells and writes one CSV row per section.
            /// </summary>
            private static OreDistributionAudit AuditOreDistribution()
            {
                OreDistributionAudit result = new OreDistributionAudit();
                // A null Source is treated as an empty-string key. Sections with fewer than 4
                // samples are dropped from every section count.
                List<IGrouping<string, CaveIntegritySample>> sections = IntegritySamples
                    .GroupBy(sample => sample.Source ?? string.Empty)
                    .Where(group => group.Count() >= 4)
                    .ToList();
                // Creates one empty list per kept section. An ore whose nearest sample belongs to
                // a dropped section matches no key, so it is silently left uncounted.
                Dictionary<string, List<PlacedOreAudit>> assigned = sections.ToDictionary(
                    group => group.Key,
                    group => new List<PlacedOreAudit>()
                );
                foreach (PlacedOreAudit ore in PlacedOres)
                {
                    // This is a linear scan over all samples for every ore. OrderBy is stable, so
                    // on a distance tie the sample that comes first in IntegritySamples wins.
                    CaveIntegritySample nearestSample = IntegritySamples.OrderBy(sample =>
                        (sample.Center - ore.Position).sqrMagnitude).FirstOrDefault();
                    if (nearestSample != null && assigned.TryGetValue(nearestSample.Source ?? string.Empty, out List<PlacedOreAudit> candidates))
                        candidates.Add(ore);
                }
                result.Sections = sections.Count;
                result.OccupiedSections = assigned.Count(entry => entry.Value.Count > 0);
                // A long section has 8 or more samples. For example, a 10-sample section with no
                // assigned ore counts here, while a 5-sample section with no ore counts only as
                // unoccupied.
                result.EmptyLongSections = sections.Count(group =>
                    group.Count() >= 8 && assigned[group.Key].Count == 0);
                // Holds each sample's straight-line distance to its closest ore, sorted ascending
                // so percentiles can be read by index. If no ores exist, every entry is positive
                // infinity.
                List<float> nearest = IntegritySamples
                    .Select(sample => PlacedOres.Count == 0
                        ? float.PositiveInfinity
                        : Mathf.Sqrt(PlacedOres.Min(ore =>
                            (ore.Position - sample.Center).sqrMagnitude)))
                    .OrderBy(value => value)
                    .ToList();
                List<PlacedOreAudit> common = PlacedOres.Where(ore =>
                    ore.Tier == OreTier.Stone || ore.Tier == OreTier.Coal ||
                    ore.Tier == OreTier.Iron).ToList();
                result.MeanNearestOre = nearest.Count == 0 ? float.PositiveInfinity : nearest.Average();
                // Uses the nearest-rank percentile. For example, with 40 samples, ceil(40 × 0.95)
                // − 1 = 37, so it picks the 38th smallest distance. The clamp keeps the index
                // inside the list.
                result.P95NearestOre = nearest.Count == 0 ? float.PositiveInfinity
                    : nearest[Mathf.Clamp(Mathf.CeilToInt(nearest.Count * 0.95f) - 1, 0, nearest.Count - 1)];
                result.MaximumNearestOre = nearest.Count == 0 ? float.PositiveInfinity : nearest.Last();
                // Finds the worst case over all samples of the distance to the nearest stone, coal
                // or iron ore.
                result.MaximumNearestCommonOre = common.Count == 0 ? float.PositiveInfinity
                    : IntegritySamples.Max(sample => Mathf.Sqrt(common.Min(ore =>
                        (ore.Position - sample.Center).sqrMagnitude)));
                // Coarse bins are 72 units wide on x and z and 36 units tall on y. Flooring keeps
                // negative coordinates correct: for example, (100, −50, 10) maps to cell (1, −2,
                // 0).
                Func<Vector3, Vector3Int> cell = position => new Vector3Int(
                    Mathf.FloorToInt(position.x / 72f),
                    Mathf.FloorToInt(position.y / 36f),
                    Mathf.FloorToInt(position.z / 72f));
                HashSet<Vector3Int> sampleCells = new HashSet<Vector3Int>(
                    IntegritySamples.Select(sample => cell(sample.Center)));
                HashSet<Vector3Int> occupiedCells = new HashSet<Vector3Int>(
                    PlacedOres.Select(ore => cell(ore.Position)));
                result.SpatialBins = sampleCells.Count;
                // Only cells that contain at least one sample are counted. Ore lying in a cell
                // with no samples adds nothing to either total.
                result.OccupiedSpatialBins = sampleCells.Count(value => occupiedCells.Contains(value));
                // Rows are written in section-key order. Each key is quoted with embedded quotes
                // doubled, and the tier columns follow the header order.
                StringBuilder csv = new StringBuilder("source,samples,total,stone,coal,iron,gold,mithril,adamantite,obamium,ruby\n");
                foreach (IGrouping<string, CaveIntegritySample> section in sections.OrderBy(group => group.Key))
                {
                    List<PlacedOreAudit> oreAtSection = assigned[section.Key];
                    csv.Append('"').Append(section.Key.Replace("\"", "\"\"")).Append("\",")
                        .Append(section.Count()).Append(',')
                        .Append(oreAtSection.Count);
                    foreach (OreTier tier in new[] { OreTier.Stone, OreTier.Coal, OreTier.Iron,
                        OreTier.Gold, OreTier.Mithril, OreTier.Adamantite, OreTier.Obamium, OreTier.Ruby })
                    {
                        csv.Append(',').Append(oreAtSection.Count(ore => ore.Tier == tier));
                    }
                    csv.Append('\n');
                }
                // Overwrites any ore-distribution.csv left by an earlier run.
                File.WriteAllText(
                    Path.Combine(CaveAuditMode.OutputDirectory, "ore-distribution.csv"),
                    csv.ToString());
                return result;
            }

            /// <summary>
            /// Writes views.csv from the per-view results and summary.json from the view totals,
            /// entrance passes, the ore distribution and the counts passed in. It also gathers
            /// scene state itself: underground resource counts and visible water renderers.
            /// </summary>
            private static void WriteAuditReports(
                List<AuditView> results,
                List<EntranceAudit> entranceAudits,
                OreDistributionAudit oreDistribution,
                int allSampleFloorPasses,
                int allSampleHeadroomPasses,
                int caveMobs,
                int movedCaveMobs,
                int escapedCaveMobs)
            {
                // Booleans are written as 1 or 0, and floats go through F so the output does not
                // depend on the machine's culture.
                StringBuilder csv = new StringBuilder(
                    "index,source,x,y,z,forwardX,forwardY,forwardZ,inside,floor,headroom,meanLuminance,blackFraction,cyanFraction\n");
                foreach (AuditView result in results)
                {
                    csv.Append(result.Index).Append(',').Append('"')
                        .Append((result.Source ?? string.Empty).Replace("\"", "\"\"")).Append("\",")
                        .Append(F(result.Position.x)).Append(',').Append(F(result.Position.y)).Append(',').Append(F(result.Position.z)).Append(',')
                        .Append(F(result.Forward.x)).Append(',').Append(F(result.Forward.y)).Append(',').Append(F(result.Forward.z)).Append(',')
                        .Append(result.Inside ? 1 : 0).Append(',').Append(result.Floor ? 1 : 0).Append(',')
                        .Append(result.Headroom ? 1 : 0).Append(',').Append(F(result.MeanLuminance)).Append(',')
                        .Append(F(result.BlackFraction)).Append(',').Append(F(result.CyanFraction)).Append('\n');
                }
                File.WriteAllText(Path.Combine(CaveAuditMode.OutputDirectory, "views.csv"), csv.ToString());

                // FindObjectsOfTypeAll also returns inactive objects and assets. The scene.IsValid
                // test keeps only scene instances, and y < −20 limits the count to underground
                // resources. Resources whose tier is Unknown are dropped.
                Dictionary<OreTier, int> oreCounts = Resources.FindObjectsOfTypeAll<HitableResource>()
                    .Where(resource => resource != null && resource.gameObject.scene.IsValid() && resource.transform.position.y < -20f)
                    .GroupBy(GetOreTier)
                    .Where(group => group.Key != OreTier.Unknown)
                    .ToDictionary(group => group.Key, group => group.Count());
                // Counts enabled, not force-hidden water renderers, including those on inactive
                // children. The count is 0 when World.Instance or its water is null.
                int visibleWaterRenderersWhileInside = World.Instance?.water?.GetComponentsInChildren<Renderer>(true)
                    .Count(renderer => renderer != null && renderer.enabled && !renderer.forceRenderingOff) ?? 0;
                int floorPasses = results.Count(view => view.Floor);
                int headroomPasses = results.Count(view => view.Headroom);
                int insidePasses = results.Count(view => view.Inside);
                int entrancePasses = entranceAudits.Count(audit => audit.Passed);
                // When there are no views, these default to their failing extremes: luminance 0
                // and black and cyan fractions of 1.
                float luminance = results.Count == 0 ? 0f : results.Average(view => view.MeanLuminance);
                float blackMaximum = results.Count == 0 ? 1f : results.Max(view => view.BlackFraction);
                float cyanMaximum = results.Count == 0 ? 1f : results.Max(view => view.CyanFraction);
                // Every tier except Unknown is listed, with 0 for tiers that had no underground
                // resources.
                string ores = string.Join(",", Enum.GetValues(typeof(OreTier)).Cast<OreTier>()
                    .Where(tier => tier != OreTier.Unknown)
                    .Select(tier => string.Format("\"{0}\":{1}", tier, oreCounts.TryGetValue(tier, out int count) ? count : 0)));
                // The JSON is built by hand in a fixed key order. distinctPoses counts unique
                // pairs of position and forward formatted to two decimals, so poses that differ by
                // less than that rounding count once.
                string json = "{\n" +
                    string.Format("  \"seed\": {0},\n", GameManager.GetSeed()) +
                    string.Format("  \"images\": {0},\n", results.Count) +
                    string.Format("  \"distinctPoses\": {0},\n", results.Select(view => string.Format("{0:F2}|{1:F2}", view.Position, view.Forward)).Distinct().Count()) +
                    string.Format("  \"entrances\": {0},\n", SurfaceEntrances.Count) +
                    string.Format("  \"volumes\": {0},\n", Volumes.Count) +
                    string.Format("  \"integritySamples\": {0},\n", IntegritySamples.Count) +
                    string.Format("  \"navigationNodes\": {0},\n", NavigationNodes.Count) +
                    string.Format("  \"navigationComponents\": {0},\n", navigationComponentCount) +
                    string.Format("  \"emergencyFloorRepairs\": {0},\n", lastEmergencyFloors) +
                    string.Format("  \"unresolvedHeadroomCapsules\": {0},\n", lastBlockedCapsules) +
                    string.Format("  \"insidePasses\": {0},\n", insidePasses) +
                    string.Format("  \"floorPasses\": {0},\n", floorPasses) +
                    string.Format("  \"headroomPasses\": {0},\n", headroomPasses) +
                    string.Format("  \"allSampleFloorPasses\": {0},\n", allSampleFloorPasses) +
                    string.Format("  \"allSampleHeadroomPasses\": {0},\n", allSampleHeadroomPasses) +
                    "  \"meanLuminance\": " + F(luminance) + ",\n" +
                    "  \"maximumBlackFraction\": " + F(blackMaximum) + ",\n" +
                    "  \"maximumCyanFraction\": " + F(cyanMaximum) + ",\n" +
                    string.Format("  \"visibleWaterRenderersWhileInside\": {0},\n", visibleWaterRenderersWhileInside) +
                    string.Format("  \"entrancePasses\": {0},\n", entrancePasses) +
                    string.Format("  \"entranceChecks\": {0},\n", entranceAudits.Count) +
                    string.Format("  \"oreSections\": {0},\n", oreDistribution.Sections) +
                    string.Format("  \"oreOccupiedSections\": {0},\n", oreDistribution.OccupiedSections) +
                    string.Format("  \"oreEmptyLongSections\": {0},\n", oreDistribution.EmptyLongSections) +
                    string.Format("  \"oreSpatialBins\": {0},\n", oreDistribution.SpatialBins) +
                    string.Format("  \"oreOccupiedSpatialBins\": {0},\n", oreDistribution.OccupiedSpatialBins) +
                    "  \"meanNearestOreDistance\": " + F(oreDistribution.MeanNearestOre) + ",\n" +
                    "  \"p95NearestOreDistance\": " + F(oreDistribution.P95NearestOre) + ",\n" +
                    "  \"maximumNearestOreDistance\": " + F(oreDistribution.MaximumNearestOre) + ",\n" +
                    "  \"maximumNearestCommonOreDistance\": " + F(oreDistribution.MaximumNearestCommonOre) + ",\n" +
                    string.Format("  \"auditCaveMobs\": {0},\n", caveMobs) +
                    string.Format("  \"movingCaveMobs\": {0},\n", movedCaveMobs) +
                    string.Format("  \"escapedCaveMobs\": {0},\n", escapedCaveMobs) +
                    "  \"undergroundOreCounts\": {" + ores + "}\n}\n";
                // Overwrites any existing summary.json.
                File.WriteAllText(Path.Combine(CaveAuditMode.OutputDirectory, "summary.json"), json);
            }

            /// <summary>
            /// Formats a float with at most six decimals and a '.' decimal point in every culture.
            /// For example, 1f becomes "1" and 0.25f becomes "0.25".
            /// </summary>
            private static string F(float value)
            {
                return value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Reports an audit failure both to the plugin log and through
            /// CaveAuditMode.WriteFailure. Only when AutoExit is set does it quit, with exit code
            /// 18.
            /// </summary>
            private static void Fail(string message)
            {
                Plugin.Log.LogError(message);
                CaveAuditMode.WriteFailure(message);
                if (CaveAuditMode.AutoExit) Application.Quit(18);
            }
        }
    }
}
