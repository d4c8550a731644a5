/*
 * Replaces the vanilla map picture with a larger hill-shaded, contour-lined texture built from the
 * terrain height map, and places cave, village, trader and ship markers on the map only after the
 * player has been near them. A Harmony postfix on Map.GenerateMap runs ApplyDetailedTexture and
 * then RefreshLandmarks, which rebuilds the shared Candidates table from the scene. TickDiscovery,
 * throttled to twice a second, turns candidates within range of the player into Discovered keys
 * and installs their markers through AddMarkerFor, which records them in Landmarks. The Discovered
 * set can be exported and imported as plain strings, and ResetLandmarks clears all shared state.
 * Marker icons are small anti-aliased textures drawn from shape predicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged
{
    internal static class DetailedMapService
    {
        /// <summary>
        /// Markers this service has added to landmarkMap; used to remove them on the next refresh
        /// and to stop AddMarkerFor from installing the same key twice.
        /// </summary>
        private static readonly List<Map.MapMarker> Landmarks = new List<Map.MapMarker>();
        /// <summary>
        /// Landmark key to candidate. Cleared and refilled by RefreshLandmarks, and village entries
        /// can also be added later by TickDiscovery.
        /// </summary>
        private static readonly Dictionary<string, LandmarkCandidate> Candidates = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys the player has found. They survive RefreshLandmarks and are cleared only by
        /// ImportDiscoveredKeys and ResetLandmarks. Index keys such as "cave:3" are copied to the
        /// matching position key during refresh.
        /// </summary>
        private static readonly HashSet<string> Discovered = new(StringComparer.Ordinal);
        private sealed class LandmarkCandidate
        {
            internal string Key, Label, MarkerName;
            internal Transform Transform;
            internal Texture2D Texture;
            internal Color Color;
            internal float Scale, DiscoveryRadius;
        }
        /// <summary>
        /// The Map that the Landmarks entries belong to. When Map.Instance differs, the old entries
        /// are dropped without calling RemoveMarker on the new map.
        /// </summary>
        private static Map landmarkMap;
        private static Texture2D detailedTexture;
        private static Texture2D caveMarkerTexture;
        private static Texture2D shipMarkerTexture;
        private static Texture2D villageMarkerTexture;
        private static Texture2D traderMarkerTexture;
        /// <summary>
        /// Next unscaled time at which TickDiscovery may run; spaces scans 0.5 s apart.
        /// </summary>
        private static float nextDiscoveryScan;
        private static float nextVillageScan;
        /// <summary>
        /// -1 means no village scan has happened yet, so the first comparison always counts as a
        /// change.
        /// </summary>
        private static int knownVillageCount = -1;
        /// <summary>
        /// Consecutive 10-second village scans with an unchanged count. At 3, village scanning
        /// stops until ResetLandmarks.
        /// </summary>
        private static int stableVillageScans;

        internal static void ApplyDetailedTexture(Map map)
        {
            // Bilinearly samples the height map into a square texture and colours each pixel with
            // the game's height colouring. It then shades by a normal estimated from neighbouring
            // heights and darkens thin contour bands. Any exception is logged and the map keeps
            // its current texture.
            if (map == null || MapGenerator.Instance?.heightMap == null || MapGenerator.Instance.textureData == null) return;
            try
            {
                var resolution = Mathf.Clamp(Plugin.Settings.DetailedMapResolution.Value, 512, 2048);
                var heightMap = MapGenerator.Instance.heightMap;
                int sourceWidth = heightMap.GetLength(0), sourceHeight = heightMap.GetLength(1);
                // At least two samples per axis are needed; the step sizes below divide by width -
                // 1 and height - 1.
                if (sourceWidth < 2 || sourceHeight < 2) return;
                var texture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, true) { name = "Muck Replayable Detailed Map" };
                texture.filterMode = FilterMode.Trilinear; texture.wrapMode = TextureWrapMode.Clamp; texture.anisoLevel = 4;
                var colors = new Color[resolution * resolution];
                var heights = new float[colors.Length];
                Vector3 light = new Vector3(-0.55f, 0.78f, 0.30f).normalized;
                for (int y = 0; y < resolution; y++)
                {
                    // v is flipped before sampling, so texture rows run in the opposite direction
                    // to the height map's second index.
                    float v = y / (float)(resolution - 1), worldZ = 1f - v;
                    for (int x = 0; x < resolution; x++)
                    {
                        float u = x / (float)(resolution - 1);
                        heights[y * resolution + x] = Sample(heightMap, sourceWidth, sourceHeight, u, worldZ);
                    }
                }
                // Neighbour distance, in texture pixels, that spans about one height-map cell, so
                // slopes are measured across real terrain cells and not between nearly identical
                // interpolated pixels. For example, resolution 1024 and source 256 give 1023/255 ≈
                // 4.01, so 4.
                int sourceStepX = Mathf.Max(1, Mathf.RoundToInt((resolution - 1f) / (sourceWidth - 1f)));
                int sourceStepZ = Mathf.Max(1, Mathf.RoundToInt((resolution - 1f) / (sourceHeight - 1f)));
                for (int y = 0; y < resolution; y++)
                {
                    // Clamped at the edges, so border pixels use a one-sided difference.
                    int beforeY = Mathf.Max(0, y - sourceStepZ), afterY = Mathf.Min(resolution - 1, y + sourceStepZ);
                    for (int x = 0; x < resolution; x++)
                    {
                        int index = y * resolution + x;
                        float height = heights[index];
                        var color = TextureGenerator.GetColor(height, MapGenerator.Instance.textureData);
                        int left = Mathf.Max(0, x - sourceStepX), right = Mathf.Min(resolution - 1, x + sourceStepX);
                        float hl = heights[y * resolution + left], hr = heights[y * resolution + right];
                        float hb = heights[beforeY * resolution + x], ha = heights[afterY * resolution + x];
                        // Height differences are scaled by 18 against a fixed vertical of 2, which
                        // exaggerates relief so small slopes still shade visibly.
                        Vector3 normal = new Vector3((hl - hr) * 18f, 2f, (hb - ha) * 18f).normalized;
                        // The dot product lies in -1..1, giving 0.58..1.06. The clamp only raises
                        // the darkest value to 0.68; slopes facing the light brighten by at most
                        // 6%.
                        float shade = Mathf.Clamp(0.82f + Vector3.Dot(normal, light) * 0.24f, 0.68f, 1.14f);
                        color.r = Mathf.Clamp01(color.r * shade); color.g = Mathf.Clamp01(color.g * shade); color.b = Mathf.Clamp01(color.b * shade);
                        float slope = Mathf.Abs(hr - hl) + Mathf.Abs(ha - hb);
                        // Distance of height × 28 from the middle of its unit band. It drops below
                        // 0.025 near heights (k + 0.5)/28, for example 0.5/28 ≈ 0.0179. The slope
                        // test keeps flat ground at those heights from being darkened as a whole
                        // area.
                        float contour = Mathf.Abs(Mathf.Repeat(height * 28f, 1f) - 0.5f);
                        if (slope > 0.002f && contour < 0.025f) color = Color.Lerp(color, Color.black, 0.12f);
                        colors[index] = color;
                    }
                }
                // Rebuilds mipmaps for the trilinear filter and keeps the pixels readable.
                texture.SetPixels(colors); texture.Apply(true, false);
                if (map.mapTextureMaterial != null) map.mapTextureMaterial.mainTexture = texture;
                if (map.mapRender != null)
                {
                    map.mapRender.texture = texture;
                    if (map.mapTextureMaterial != null) map.mapRender.material = map.mapTextureMaterial;
                }
                // The previous texture is destroyed only after the map points at the new one.
                if (detailedTexture != null) UnityEngine.Object.Destroy(detailedTexture);
                detailedTexture = texture;
                Plugin.Log.LogInfo($"Generated detailed {resolution}x{resolution} map from {sourceWidth}x{sourceHeight} terrain data.");
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Detailed map generation failed; keeping vanilla map: " + exception.Message); }
        }

        internal static void RefreshLandmarks()
        {
            // Rebuilds all candidates from the current scene and reinstalls markers for every
            // discovered key that has a candidate. Markers from an earlier refresh on the same map
            // are removed first.
            if (!Plugin.Settings.ShowMapLandmarks.Value || Map.Instance == null || Map.Instance.mapMarkerPrefab == null) return;
            var map = Map.Instance;
            if (landmarkMap != map) { Landmarks.Clear(); landmarkMap = map; }
            else
            {
                foreach (var marker in Landmarks)
                    if (marker != null && marker.marker != null && map.mapMarkers.Contains(marker)) map.RemoveMarker(marker);
                Landmarks.Clear();
            }
            EnsureMarkerTextures();
            Candidates.Clear();
            // Caves come from CaveNetwork.Entrances plus every Cave object, de-duplicated. They
            // are sorted by x then z so index i means the same cave on every refresh of the same
            // world.
            var caves = CaveNetwork.Entrances.Concat(UnityEngine.Object.FindObjectsOfType<Cave>().Where(cave => cave != null).Select(cave => cave.transform))
                .Where(value => value != null).Distinct().OrderBy(value => value.position.x).ThenBy(value => value.position.z).ToList();
            for (int i = 0; i < caves.Count; i++)
            {
                string key = PositionKey("cave", caves[i].position);
                // An imported index key "cave:i" marks the i-th cave in this sorted order; it is
                // translated to the position key that discovery uses.
                if (Discovered.Contains("cave:" + i)) Discovered.Add(key);
                AddCandidate(new LandmarkCandidate { Key = key, Label = "Cave", MarkerName = "Muck Replayable Cave Marker", Transform = caves[i], Texture = caveMarkerTexture, Color = new Color(0.45f, 0.88f, 1f, 1f), Scale = 0.72f, DiscoveryRadius = 72f });
            }
            var villages = FindVillages();
            RegisterVillageCandidates(villages);
            // Resets the village counters so TickDiscovery compares its next scan against this
            // one.
            knownVillageCount = villages.Count; stableVillageScans = 0;
            // Traders are grouped by rounding x/5 and z/5, and one trader is kept per cell. For
            // example, (11, 40) and (12, 41) both map to (2, 8) and merge. Trader keys are by
            // index, so they rely on the x-then-z order.
            var traders = UnityEngine.Object.FindObjectsOfType<TraderInteract>().Where(value => value != null).Select(value => value.transform).Where(value => value != null)
                .GroupBy(value => new Vector2Int(Mathf.RoundToInt(value.position.x / 5f), Mathf.RoundToInt(value.position.z / 5f))).Select(group => group.First())
                .OrderBy(value => value.position.x).ThenBy(value => value.position.z).ToList();
            for (int i = 0; i < traders.Count; i++) AddCandidate(new LandmarkCandidate { Key = "trader:" + i, Label = "Trader", MarkerName = "Muck Replayable Trader Marker", Transform = traders[i], Texture = traderMarkerTexture, Color = new Color(0.38f, 1f, 0.62f, 1f), Scale = 0.66f, DiscoveryRadius = 82f });
            // There is at most one Boat, so the ship uses the fixed key "ship".
            if (Boat.Instance != null) AddCandidate(new LandmarkCandidate { Key = "ship", Label = "Ship", MarkerName = "Muck Replayable Ship Marker", Transform = Boat.Instance.transform, Texture = shipMarkerTexture, Color = new Color(1f, 0.78f, 0.22f, 1f), Scale = 0.82f, DiscoveryRadius = 145f });
            // Keys without a candidate, such as untranslated index keys, are skipped inside
            // AddMarkerFor.
            foreach (string key in Discovered) AddMarkerFor(key);
        }
        internal static void TickDiscovery()
        {
            // Runs at most every 0.5 unscaled seconds, so it keeps working while the game is
            // paused or time-scaled.
            if (!Plugin.Settings.ShowMapLandmarks.Value || Time.unscaledTime < nextDiscoveryScan || PlayerMovement.Instance == null || Map.Instance == null) return;
            nextDiscoveryScan = Time.unscaledTime + 0.5f;
            // Also rebuilds when a new map has been generated since the last refresh.
            if (Candidates.Count == 0 || landmarkMap != Map.Instance) RefreshLandmarks();
            if (Time.unscaledTime >= nextVillageScan)
            {
                nextVillageScan = Time.unscaledTime + 10f;
                var villages = FindVillages();
                // Only a change in the number of villages re-registers them.
                if (villages.Count != knownVillageCount)
                {
                    knownVillageCount = villages.Count; stableVillageScans = 0; RegisterVillageCandidates(villages);
                }
                else if (++stableVillageScans >= 3) nextVillageScan = float.PositiveInfinity;
            }
            Vector3 player = PlayerMovement.Instance.transform.position;
            foreach (var candidate in Candidates.Values)
            {
                if (candidate.Transform == null || Discovered.Contains(candidate.Key)) continue;
                // Distance is horizontal only, and squared to avoid a root. With radius 72, an
                // offset of 60 x and 40 z gives 5200 > 5184, so the landmark is not yet
                // discovered.
                Vector3 delta = candidate.Transform.position - player; delta.y = 0f;
                if (delta.sqrMagnitude > candidate.DiscoveryRadius * candidate.DiscoveryRadius) continue;
                Discovered.Add(candidate.Key); AddMarkerFor(candidate.Key);
                string message = candidate.Label + " discovered — it is now marked on the map.";
                var statusMessage = StatusMessage.Instance;
                // The on-screen message is shown only when its UI objects exist; the log line is
                // written either way.
                if (statusMessage != null && statusMessage.status != null && statusMessage.statusText != null && statusMessage.status.transform.parent != null)
                    statusMessage.DisplayMessage(message);
                Plugin.Log.LogInfo($"Landmark discovered: {candidate.Key} at {candidate.Transform.position}");
            }
        }

        /// <summary>
        /// Returns a snapshot array, so callers can enumerate it while discovery keeps changing the
        /// set.
        /// </summary>
        internal static IEnumerable<string> GetDiscoveredKeys() => Discovered.ToArray();
        internal static void ImportDiscoveredKeys(IEnumerable<string> keys)
        {
            // Replaces the set rather than merging it. Blank keys are dropped and the rest
            // trimmed; the refresh then translates index keys and installs markers.
            Discovered.Clear(); if (keys != null) foreach (string key in keys.Where(value => !string.IsNullOrWhiteSpace(value))) Discovered.Add(key.Trim());
            RefreshLandmarks();
        }
        internal static void ResetLandmarks()
        {
            // Markers are forgotten, not removed from the map. The marker icon textures are kept.
            Landmarks.Clear(); Candidates.Clear(); Discovered.Clear(); landmarkMap = null;
            nextDiscoveryScan = 0f; nextVillageScan = 0f; knownVillageCount = -1; stableVillageScans = 0;
            if (detailedTexture != null) { UnityEngine.Object.Destroy(detailedTexture); detailedTexture = null; }
        }


        private static float Sample(float[,] heightMap, int width, int height, float u, float v)
        {
            // Bilinear sample at normalised (u, v). For width 5 and u = 0.3: fx = 1.2, so it
            // blends columns 1 and 2 with weight 0.2. At u = 1, x1 is clamped to the last column.
            float fx = Mathf.Clamp01(u) * (width - 1), fy = Mathf.Clamp01(v) * (height - 1);
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            int x1 = Mathf.Min(x0 + 1, width - 1), y1 = Mathf.Min(y0 + 1, height - 1);
            float tx = fx - x0, ty = fy - y0;
            return Mathf.Lerp(Mathf.Lerp(heightMap[x0, y0], heightMap[x1, y0], tx), Mathf.Lerp(heightMap[x0, y1], heightMap[x1, y1], tx), ty);
        }

        private static void EnsureMarkerTextures()
        {
            // Icons are created once and reused. Shapes are tested in -1..1 coordinates: a diamond
            // for caves, a tapering hull for the ship, a box with a roof for villages, and a head
            // over a widening body for traders.
            if (caveMarkerTexture == null) caveMarkerTexture = CreateMarkerTexture("Muck Replayable Cave Icon", (x, y) => Mathf.Abs(x) + Mathf.Abs(y) <= 0.78f);
            if (shipMarkerTexture == null) shipMarkerTexture = CreateMarkerTexture("Muck Replayable Ship Icon", (x, y) => y >= -0.65f && y <= 0.72f && Mathf.Abs(x) <= 0.75f - y * 0.45f);
            if (villageMarkerTexture == null) villageMarkerTexture = CreateMarkerTexture("Muck Replayable Village Icon", (x, y) => (y >= -0.65f && y <= 0.15f && Mathf.Abs(x) <= 0.62f) || (y > 0.05f && y <= 0.72f && Mathf.Abs(x) + y * 0.82f <= 0.78f));
            if (traderMarkerTexture == null) traderMarkerTexture = CreateMarkerTexture("Muck Replayable Trader Icon", (x, y) => (x * x + (y - 0.38f) * (y - 0.38f) <= 0.18f) || (y >= -0.72f && y <= 0.12f && Mathf.Abs(x) <= 0.48f * (1f + y)));
        }
        private static void AddCandidate(LandmarkCandidate candidate)
        {
            // Candidates without a transform or key are ignored. A later candidate with the same
            // key replaces the earlier one.
            if (candidate?.Transform == null || string.IsNullOrEmpty(candidate.Key)) return;
            Candidates[candidate.Key] = candidate;
        }
        private static List<Transform> FindVillages()
        {
            // Every GenerateCamp object counts as a village, sorted x then z so index keys stay
            // consistent.
            return UnityEngine.Object.FindObjectsOfType<GenerateCamp>().Where(value => value != null).Select(value => value.transform)
                .Where(value => value != null).Distinct().OrderBy(value => value.position.x).ThenBy(value => value.position.z).ToList();
        }
        private static void RegisterVillageCandidates(IReadOnlyList<Transform> villages)
        {
            if (villages == null) return;
            for (int i = 0; i < villages.Count; i++)
            {
                string key = PositionKey("village", villages[i].position);
                if (Discovered.Contains("village:" + i)) Discovered.Add(key);
                AddCandidate(new LandmarkCandidate { Key = key, Label = "Village", MarkerName = "Muck Replayable Village Marker", Transform = villages[i], Texture = villageMarkerTexture, Color = new Color(1f, 0.62f, 0.24f, 1f), Scale = 0.76f, DiscoveryRadius = 105f });
                // Installs markers here as well, because TickDiscovery calls this method outside
                // RefreshLandmarks.
                if (Discovered.Contains(key)) AddMarkerFor(key);
            }
        }

        /// <summary>
        /// Coordinates are rounded to whole units; a cave at (120.4, 7, -33.6) becomes
        /// "cave:120:-34". Two landmarks of one kind rounding to the same spot share a key.
        /// </summary>
        private static string PositionKey(string kind, Vector3 position) => $"{kind}:{Mathf.RoundToInt(position.x)}:{Mathf.RoundToInt(position.z)}";
        private static void AddMarkerFor(string key)
        {
            if (Map.Instance == null || !Candidates.TryGetValue(key, out var candidate) || candidate.Transform == null) return;
            // Duplicates are detected by the marker object's name, MarkerName + " " + key.
            if (Landmarks.Any(value => value?.marker != null && value.marker.name == candidate.MarkerName + " " + key)) return;
            var marker = Map.Instance.AddMarker(candidate.Transform, Map.MarkerType.small, candidate.Texture, candidate.Color, candidate.Label, candidate.Scale);
            if (marker?.marker == null) return;
            string stableName = candidate.MarkerName + " " + key;
            marker.marker.gameObject.name = stableName;
            // Reassert the marker name after vanilla Update for the first frames.
            marker.marker.gameObject.AddComponent<LandmarkMarkerIdentity>().Initialize(stableName);
            Landmarks.Add(marker);
            Plugin.Log.LogInfo($"Map marker installed: {stableName}, tracked={Map.Instance.mapMarkers.Contains(marker)}, total={Map.Instance.mapMarkers.Count}.");
        }

        [DefaultExecutionOrder(10000)]
        private sealed class LandmarkMarkerIdentity : MonoBehaviour
        {
            private string stableName;
            /// <summary>
            /// Counts down two Update calls, after which the component removes itself.
            /// </summary>
            private int framesRemaining;
            internal void Initialize(string value)
            {
                stableName = value;
                framesRemaining = 2;
                gameObject.name = value;
            }
            private void Update()
            {
                if (!string.IsNullOrEmpty(stableName)) gameObject.name = stableName;
                if (--framesRemaining <= 0) Destroy(this);
            }
        }
        private static Texture2D CreateMarkerTexture(string name, Func<float, float, bool> filled)
        {
            // Each pixel takes 3×3 subsamples of the shape; coverage becomes white alpha, so 5 of
            // 9 inside gives alpha ≈ 0.56. Empty pixels within √5 pixels of the shape get a dark
            // translucent outline.
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
            texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
            Color[] colors = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    int inside = 0;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                            if (filled((x + (sx + 0.5f) / 3f) / 32f * 2f - 1f, (y + (sy + 0.5f) / 3f) / 32f * 2f - 1f)) inside++;
                    float coverage = inside / 9f;
                    if (coverage > 0f) colors[y * 32 + x] = new Color(1f, 1f, 1f, coverage);
                    else
                    {
                        bool border = false;
                        for (int by = -2; by <= 2 && !border; by++)
                            for (int bx = -2; bx <= 2 && !border; bx++)
                                if (bx * bx + by * by <= 5)
                                    border = filled((x + bx + 0.5f) / 32f * 2f - 1f, (y + by + 0.5f) / 32f * 2f - 1f);
                        colors[y * 32 + x] = border ? new Color(0.16f, 0.16f, 0.16f, 0.78f) : Color.clear;
                    }
                }
            }
            // No mipmaps are built, and the CPU copy is released. DontDestroyOnLoad keeps the
            // icons alive across scene loads, matching their one-time lazy creation.
            texture.SetPixels(colors); texture.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return texture;
        }
    }

    [HarmonyPatch(typeof(Map), "GenerateMap")]
    internal static class DetailedMapGenerationPatch
    {
        private static void Postfix(Map __instance) { DetailedMapService.ApplyDetailedTexture(__instance); DetailedMapService.RefreshLandmarks(); }
    }
}
