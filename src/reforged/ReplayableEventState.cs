/*
 * Deterministically places a merchant and numbered camps for the current world seed and caches
 * them, decides which days are blood moons, and swaps scene lighting for the blood moon.
 * EnsureWorld clears the cached positions whenever the seed changes, and the lookup methods call
 * it before using the cache. Each candidate point comes from hashing the seed, an event id and the
 * attempt number into a ring offset around the origin. That offset is dropped onto terrain by
 * raycast and snapped to the NavMesh. The merchant is found before any camp, and camps are found
 * in index order, so each camp can be kept away from the merchant and from lower-numbered camps.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace MuckReforged
{
    /// <summary>Deterministic event rules and shared world positions for one world seed.</summary>
    internal static class ReplayableEventState
    {
        private static int worldSeed = int.MinValue;
        private static Vector3 merchantPosition;
        private static Vector3 campPosition;
        private static readonly List<Vector3> campPositions = new List<Vector3>(2);
        private static bool hasMerchantPosition;
        private static bool bloodMoonActive;
        internal static bool BloodMoonActive => bloodMoonActive;
        internal static Vector3 MerchantPosition => merchantPosition;
        internal static Vector3 CampPosition => campPosition;
        internal static IReadOnlyList<Vector3> CampPositions => campPositions;
        private static bool savedLighting;
        private static Color savedAmbient;
        private static float savedAmbientIntensity;
        private static bool savedFog;
        private static Color savedFogColor;
        private static float savedFogDensity;

        /// <summary>
        /// Without expansion, blood moons fall on days 3, 6, 9 and so on; day 0 passes the modulo
        /// test but fails the day &gt;= 3 check.
        /// </summary>
        internal static bool IsBloodMoon(int day) =>
            WorldGenerationRuntime.Expanded
                ? WorldGenerationSchedule.BloodMoon(day,
                    WorldGenerationRuntime.Active.EventFrequency)
                : day >= 3 && day % 3 == 0;

        internal static void EnsureWorld()
        {
            // With no GameManager the seed counts as 0; because worldSeed starts at int.MinValue,
            // the first call resets the cache unless the seed equals that value.
            int seed = GameManager.instance == null ? 0 : GameManager.GetSeed();
            if (seed == worldSeed) return;
            worldSeed = seed;
            hasMerchantPosition = false;
            campPositions.Clear();
        }

        internal static void UpdateLighting(bool active)
        {
            // Settings are saved only on the first activation, so repeated active calls never
            // overwrite the saved values with the red ones.
            if (active && !savedLighting)
            {
                savedAmbient = RenderSettings.ambientLight;
                savedAmbientIntensity = RenderSettings.ambientIntensity;
                savedFog = RenderSettings.fog;
                savedFogColor = RenderSettings.fogColor;
                savedFogDensity = RenderSettings.fogDensity;
                savedLighting = true;
            }
            if (active)
            {
                bloodMoonActive = true;
                RenderSettings.ambientLight = new Color(0.26f, 0.055f, 0.065f);
                // Max raises intensity and density only when they are lower, so a brighter or
                // foggier scene is not reduced.
                RenderSettings.ambientIntensity = Mathf.Max(
                    RenderSettings.ambientIntensity, 0.48f);
                RenderSettings.fog = true;
                RenderSettings.fogColor = new Color(0.16f, 0.018f, 0.025f);
                RenderSettings.fogDensity = Mathf.Max(RenderSettings.fogDensity, 0.006f);
            }
            else if (savedLighting)
            {
                bloodMoonActive = false;
                RenderSettings.ambientLight = savedAmbient;
                RenderSettings.ambientIntensity = savedAmbientIntensity;
                RenderSettings.fog = savedFog;
                RenderSettings.fogColor = savedFogColor;
                RenderSettings.fogDensity = savedFogDensity;
                savedLighting = false;
            }
            else bloodMoonActive = false;
        }

        internal static bool TryGetEventPosition(bool merchant, out Vector3 position) =>
            TryGetEventPosition(merchant, 0, out position);

        internal static bool TryGetEventPosition(bool merchant, int variant, out Vector3 position)
        {
            EnsureWorld();
            // Negative variants are clamped to 0.
            variant = Mathf.Max(0, variant);
            if (merchant && hasMerchantPosition) { position = merchantPosition; return true; }
            if (!merchant && variant < campPositions.Count) { position = campPositions[variant]; return true; }
            // The merchant is resolved first so the camp spacing check below can measure against
            // it.
            if (!merchant && !hasMerchantPosition) TryGetEventPosition(true, out _);
            // Camps are appended to the list, so a camp's index matches its variant only if every
            // lower variant already exists; those are built here first, and if any fails, this
            // lookup fails too.
            if (!merchant)
                for (int missing = campPositions.Count; missing < variant; missing++)
                    if (!TryGetEventPosition(false, missing, out _)) { position = Vector3.zero; return false; }

            var center = Vector3.zero;
            // Each camp variant gets its own id, so different variants hash to different
            // candidates.
            int eventId = merchant ? 0x4D455243 : 0x43414D50 + variant * 7919;
            for (int attempt = 0; attempt < 48; attempt++)
            {
                // Example: hash 1000 gives angle 1.0 radian and distance 85 + (1000 >> 8) = 88.
                uint hash = (uint)(GameManager.GetSeed() * 486187739L + eventId * 16777619L + attempt * 2654435761L);
                float angle = (hash % 6283u) / 1000f;
                float distance = 85f + ((hash >> 8) % 210u);
                // The ray starts 250 units up and reaches 520 units down, ignoring trigger
                // colliders.
                if (!Physics.Raycast(center + new Vector3(Mathf.Cos(angle) * distance, 250f,
                    Mathf.Sin(angle) * distance), Vector3.down, out var hit, 520f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    continue;
                float water = World.Instance?.water != null ? World.Instance.water.position.y : 0f;
                // Rejects points within 2 units above the water level, points inside a cave at
                // foot or head height, and points with no NavMesh within 10 units.
                if (hit.point.y <= water + 2f || CaveNetwork.IsInside(hit.point)
                    || CaveNetwork.IsInside(hit.point + Vector3.up * 1.5f)
                    || !NavMesh.SamplePosition(hit.point, out var nav, 10f, NavMesh.AllAreas))
                    continue;
                var candidate = nav.position + Vector3.up * 0.05f;
                position = candidate;
                if (merchant) { merchantPosition = position; hasMerchantPosition = true; }
                else
                {
                    // 14400 is 120 squared, so camps stay at least 120 units from lower camps and
                    // from the merchant.
                    if (campPositions.Take(variant).Any(existing =>
                        (existing - candidate).sqrMagnitude < 14400f)) continue;
                    if (hasMerchantPosition && (merchantPosition - candidate).sqrMagnitude < 14400f) continue;
                    campPosition = position;
                    campPositions.Add(position);
                }
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        internal static bool IsMerchantPosition(Vector3 position)
        {
            if (!hasMerchantPosition) TryGetEventPosition(true, out _);
            // 324 is 18 squared, which gives a guard radius of 18 units.
            return hasMerchantPosition && (position - merchantPosition).sqrMagnitude < 324f;
        }

        /// <summary>
        /// Checks only camps already found; this neither calls EnsureWorld nor generates any camp.
        /// </summary>
        internal static bool IsCampGuardPosition(Vector3 position) =>
            campPositions.Any(camp => (position - camp).sqrMagnitude < 324f);

        internal static bool IsFortifiedCampGuardPosition(Vector3 position)
        {
            EnsureWorld();
            // Asking for variant 2 builds variants 0 and 1 first.
            if (campPositions.Count < 3) TryGetEventPosition(false, 2, out _);
            return campPositions.Count >= 3 && (position - campPositions[2]).sqrMagnitude < 324f;
        }
    }
}
