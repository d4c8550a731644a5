/*
 * Dresses world trees, rocks and other resource objects with visual-only biome touches, and leaves
 * gameplay objects alone. VisBiomeDressing polls the resource list and structure spawners, queues
 * each object once, and dresses up to 12 per frame. Each object gets a snow-cap mesh, a frost
 * material, or a moss or ash material variant, chosen from biome weights and a hash of the world
 * seed and the object's id. Material swaps and cap objects are recorded so ResetAll can undo them
 * and clear the shared static state. A Harmony postfix puts hand-made models onto scattered biome
 * decorations. VisLighting tints registered Sprites/Default materials to follow day and night
 * light.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MuckReforged
{
    /// <summary>Runtime legibility/light work only: no biome truth, resource or network objects are changed.</summary>
    internal sealed class VisBiomeDressing : MonoBehaviour
    {
        /// <summary>
        /// The active instance; Update does nothing on any other instance, and ResetAll sets this
        /// to null.
        /// </summary>
        internal static VisBiomeDressing Current;
        private readonly Queue<GameObject> queue = new Queue<GameObject>();
        private float nextScan;
        private float nextLight;
        private float nextReport;
        private int spawnerScans;
        /// <summary>
        /// -1 makes the next Scan treat the list as changed.
        /// </summary>
        private int lastListCount = -1;
        private static readonly List<Swap> Swaps = new List<Swap>();
        private static readonly List<GameObject> CapObjects = new List<GameObject>();
        /// <summary>
        /// Instance ids of every object ever queued, so each is dressed at most once per world.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();
        /// <summary>
        /// Renderers already given a cap or a swap; Candidate skips them, so a partly dressed
        /// object can be retried.
        /// </summary>
        private static readonly HashSet<int> HandledRenderers = new HashSet<int>();
        /// <summary>
        /// Reflects the spawner's private structure list; when the field is absent, spawner polling
        /// is skipped.
        /// </summary>
        private static readonly FieldInfo SpawnedStructures = AccessTools.Field(typeof(StructureSpawner), "structures");
        internal static int Caps, Frosted, Mossy, Ashen;
        private static int capBuildFrame = -1;

        // Only original tree/rock/log materials are swapped.  Textures are
        // matched by name, so gameplay/equipment/deliberate modded variants
        // are ignored.
        private static readonly HashSet<string> NaturalTextures = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "TreeTexture", "BirchTexture", "FirTexture", "OakTexture", "DarkOak", "RockTexture", "LogMat" };

        private sealed class Swap { internal Renderer Renderer; internal Material[] Original; }
        /// <summary>
        /// Ensures a VisWeather sits on the same GameObject.
        /// </summary>
        private void Awake() { Current = this; if (GetComponent<VisWeather>() == null) gameObject.AddComponent<VisWeather>(); }
        private void OnDestroy() { if (Current == this) Current = null; }
        private void Update()
        {
            if (Current != this || !BiomeExpansion.Built || GameManager.state != GameManager.GameState.Playing) return;
            try
            {
                // Runs the lighting tick every 0.2 seconds of unscaled time.
                if (Time.unscaledTime >= nextLight && Plugin.Settings.NightCorrectOverlays.Value)
                {
                    nextLight = Time.unscaledTime + 0.2f;
                    VisLighting.Tick();
                }
                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + 1f;
                    Scan();
                }
                int budget = 12;
                // Dresses at most 12 objects per frame. A false result from Dress leaves the
                // object at the head of the queue, so it is retried next frame. Null (destroyed)
                // objects are simply dequeued.
                while (budget-- > 0 && queue.Count > 0)
                {
                    var go = queue.Peek();
                    if (go != null && !Dress(go)) break;
                    queue.Dequeue();
                }
                // The summary is logged once the queue drains, no earlier than 2 seconds after the
                // last scan that added work.
                if (queue.Count == 0 && nextReport > 0f && Time.unscaledTime >= nextReport)
                {
                    nextReport = 0f;
                    Plugin.Log.LogInfo("Biome immersion dressing: snowCaps=" + Caps + " frosted=" + Frosted + " mossy=" + Mossy + " ashen=" + Ashen);
                }
            }
            catch (Exception e) { enabled = false; Plugin.Log.LogWarning("Biome immersion dressing disabled: " + e); }
        }

        /// <summary>
        /// Forces a full scan on the next Update; spawnerScans is not reset here.
        /// </summary>
        internal void Rescan() { lastListCount = -1; nextScan = 0f; }
        private void Scan()
        {
            var list = ResourceManager.Instance?.list;
            if (list == null) return;
            bool changed = list.Count != lastListCount;
            // When the list count is unchanged, Scan still runs until the spawners have been
            // polled three times.
            if (!changed && spawnerScans >= 3) return;
            lastListCount = list.Count;
            int before = queue.Count;
            foreach (var entry in list)
            {
                // Player builds are excluded; only world resources are dressed.
                if (entry.Value == null || ResourceManager.Instance.builds != null && ResourceManager.Instance.builds.ContainsKey(entry.Key)) continue;
                Enqueue(entry.Value);
            }
            // Structure resource entries are components on pooled prefabs, while
            // rendered spawns are only tracked by each StructureSpawner.  Poll
            // that private collection again for a bounded window after a sync.
            if (SpawnedStructures != null && (changed || spawnerScans < 3))
            {
                spawnerScans++;
                foreach (var spawner in UnityEngine.Object.FindObjectsOfType<StructureSpawner>())
                {
                    var structures = SpawnedStructures.GetValue(spawner) as List<GameObject>;
                    if (structures != null) foreach (var go in structures) if (go != null) Enqueue(go);
                }
            }
            if (queue.Count > before) nextReport = Time.unscaledTime + 2f;
        }
        private void Enqueue(GameObject go)
        {
            // Marks the object as seen even if the next check rejects it, so rejected objects are
            // not tested again.
            if (!Seen.Add(go.GetInstanceID())) return;
            // Never dress generated arenas/towns themselves, only replaceable
            // world objects outside the custom biome root.
            if (BiomeExpansion.Root != null && go.transform.IsChildOf(BiomeExpansion.Root.transform)) return;
            queue.Enqueue(go);
        }

        private static float Smooth(float a, float b, float x)
        {
            // Smoothstep over [a, b]; a and b must differ. Smooth(0.12, 0.55, 0.335) gives t = 0.5
            // and a result of 0.5.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        private static bool CapBudget()
        {
            // Limit first-use mesh construction to one per frame.  Existing
            // cap meshes can still be reused on this frame.
            if (capBuildFrame == Time.frameCount) return false;
            return true;
        }

        /// <summary>
        /// Returns false only when the per-frame cap budget or a material variant is not ready yet,
        /// which asks Update to retry. Weight y drives snow, z drives moss (kind 2) and w drives
        /// ash (kind 3).
        /// </summary>
        private static bool Dress(GameObject go)
        {
            var position = go.transform.position;
            var weights = BiomeColorBlend.Weights(position);
            // Objects with weak weights in all three biomes count as done without any change.
            if (weights.y < 0.12f && weights.z < 0.2f && weights.w < 0.2f) return true;
            var shared = go.GetComponentInChildren<SharedObject>(true);
            // Without a SharedObject, the id is a hash of x and z rounded to tenths of a unit, so
            // the same spot gives the same id on every client.
            int stableId = shared != null ? shared.GetId() : Mathf.RoundToInt(position.x * 10f) * 73856093 ^ Mathf.RoundToInt(position.z * 10f) * 19349663;
            uint hash = BiomeLayout.Hash(BiomeExpansion.Seed, stableId, 4241);
            // Low 10 bits choose whether to dress at all; the next 10 bits choose the variant
            // level.
            float selection = (hash & 1023) / 1023f;
            float feature = ((hash >> 10) & 1023) / 1023f;
            bool natural = go.GetComponentInChildren<HitableTree>(true) != null || go.GetComponentInChildren<HitableRock>(true) != null;
            if (Plugin.Settings.BiomeSnowCaps.Value && selection < Smooth(0.12f, 0.55f, weights.y))
            {
                // Example: y = 0.8 with feature 0.3 gives level 2; y = 0.5 with feature 0.7 gives
                // level 0.
                int level = weights.y > 0.75f ? (feature < 0.5f ? 2 : 1) : weights.y > 0.4f ? (feature < 0.6f ? 1 : 0) : 0;
                // Derived from the world seed and object id, so every client
                // chooses the same visual-only cap without syncing props.
                return DressSnow(go, level);
            }
            if (!natural || !Plugin.Settings.BiomeMossAshVariants.Value) return true;
            if (selection < Smooth(0.2f, 0.6f, weights.z)) return DressSwap(go, 2);
            if (selection < Smooth(0.2f, 0.6f, weights.w)) return DressSwap(go, 3);
            return true;
        }

        private static bool Candidate(MeshRenderer renderer, out Mesh mesh)
        {
            mesh = null;
            if (renderer == null || renderer.name.StartsWith("Vis ", StringComparison.Ordinal) || HandledRenderers.Contains(renderer.GetInstanceID())) return false;
            mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return false;
            var size = Vector3.Scale(mesh.bounds.size, renderer.transform.lossyScale);
            // Skip small ground grass/rubble models.
            if (Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z))) < 0.6f) return false;
            var material = renderer.sharedMaterial;
            // Only materials drawn before Unity's AlphaTest queue (2450) qualify, which rules out
            // cutout and transparent surfaces.
            return material != null && material.renderQueue < 2450;
        }

        private static bool DressSnow(GameObject go, int level)
        {
            var frostMaterial = VisSnowCaps.Material();
            foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!Candidate(renderer, out Mesh mesh)) continue;
                var data = VisAssets.Geometry(mesh);
                if (data != null && frostMaterial != null)
                {
                    // World up expressed in the renderer's local space, so caps sit on top
                    // whatever the object's rotation.
                    var up = renderer.transform.InverseTransformDirection(Vector3.up);
                    // A new mesh is a separate first-use Unity resource spike,
                    // so build at most one per frame rather than dressing
                    // many unique tree prefabs at once.
                    if (!VisSnowCaps.TryGet(data, up, level, false, out Mesh capMesh))
                    {
                        // On a budget miss the object is retried; renderers already capped are
                        // skipped through HandledRenderers.
                        if (!CapBudget()) return false;
                        capBuildFrame = Time.frameCount;
                        VisSnowCaps.TryGet(data, up, level, true, out capMesh);
                    }
                    // Marked handled even when no cap mesh results, so it is not attempted again.
                    HandledRenderers.Add(renderer.GetInstanceID());
                    if (capMesh == null) continue;
                    var cap = new GameObject("Vis Snow Cap");
                    cap.layer = renderer.gameObject.layer;
                    // worldPositionStays false puts the cap in the renderer's local frame,
                    // matching the mesh it was built from.
                    cap.transform.SetParent(renderer.transform, false);
                    cap.AddComponent<MeshFilter>().sharedMesh = capMesh;
                    var capRenderer = cap.AddComponent<MeshRenderer>();
                    capRenderer.sharedMaterial = frostMaterial;
                    capRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    CapObjects.Add(cap); Caps++;
                }
                else if (Natural(renderer.sharedMaterial))
                {
                    if (!SwapRenderer(renderer, 1)) return false;
                    Frosted++;
                }
            }
            return true;
        }

        private static bool DressSwap(GameObject go, int kind)
        {
            foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!Candidate(renderer, out _)) continue;
                if (!SwapRenderer(renderer, kind)) return false;
                if (kind == 2) Mossy++; else Ashen++;
            }
            return true;
        }

        private static bool Natural(Material material)
        {
            // Resolves an already swapped material back to its source, so variants are recognised
            // as natural.
            material = VisMaterialVariants.Origin(material);
            var texture = material != null && material.HasProperty("_MainTex") ? material.mainTexture : null;
            return texture != null && NaturalTextures.Contains(texture.name);
        }

        private static bool SwapRenderer(Renderer renderer, int kind)
        {
            var original = renderer.sharedMaterials;
            // Works on a copy so the original array can be restored by ResetAll.
            var replacement = (Material[])original.Clone();
            bool changed = false;
            for (int i = 0; i < replacement.Length; i++)
            {
                if (!Natural(replacement[i])) continue;
                // A false result aborts before the renderer is marked handled, so the whole
                // renderer is retried later.
                if (!VisMaterialVariants.TryGet(replacement[i], kind, true, out Material variant)) return false;
                if (variant != null && variant != replacement[i]) { replacement[i] = variant; changed = true; }
            }
            HandledRenderers.Add(renderer.GetInstanceID());
            if (!changed) return true;
            Swaps.Add(new Swap { Renderer = renderer, Original = original });
            renderer.sharedMaterials = replacement;
            return true;
        }

        internal static void ResetAll()
        {
            // Restores the original materials before the lists are cleared.
            foreach (var swap in Swaps) if (swap.Renderer != null) swap.Renderer.sharedMaterials = swap.Original;
            Swaps.Clear();
            foreach (var cap in CapObjects) if (cap != null) Destroy(cap);
            CapObjects.Clear();
            Seen.Clear(); HandledRenderers.Clear();
            Caps = Frosted = Mossy = Ashen = 0;
            // Clearing Current makes the old component's Update return early.
            if (Current != null) { Current.queue.Clear(); Current.lastListCount = -1; Current.spawnerScans = 0; Current = null; }
            VisSnowCaps.Reset();
            VisMaterialVariants.ResetWorld();
            VisAssets.ResetWorld();
            VisLighting.Reset();
            VisWeather.ResetAll();
        }
    }

    /// <summary>Adds hand-made low-poly/PNG models to local copies of the game's own biome decorations.  Missing models leave proven fallback pieces visible.</summary>
    [HarmonyPatch(typeof(BiomeVisuals), "Scatter")]
    internal static class VisBiomeScatterModels
    {
        private const string ModelChild = "Vis Scatter Model";
        private static readonly string[] Snow = { "SnowBoulder", "SnowIceSpires", "SnowStump", "SnowRuinedPillars", "SnowSled" };
        private static readonly string[] Swamp = { "SwampReeds", "SwampMossBoulder", "SwampLog", "SwampWatchPost", "SwampToadstools" };
        private static readonly string[] Volcano = { "VolcanoBasalt", "VolcanoVent", "VolcanoObsidian", "VolcanoArchRuin", "VolcanoMagmaRock" };

        /// <summary>
        /// Runs after other postfixes on Scatter, so it sees their final children.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Transform parent)
        {
            if (parent == null || !VisModelLibrary.Enabled) return;
            int applied = 0;
            try
            {
                foreach (Transform child in parent)
                {
                    var variants = Variants(child.name);
                    // Skips unknown root names and children that already carry a model, which
                    // keeps repeated calls from stacking overlays.
                    if (variants == null || child.Find(ModelChild) != null) continue;
                    var at = child.position;
                    uint hash = (uint)(Mathf.RoundToInt(at.x * 10f) * 73856093 ^ Mathf.RoundToInt(at.z * 10f) * 19349663);
                    // A child at x = 0.1, z = 0 hashes to 73856093, which is 3 mod 5, so a snow
                    // root gets "SnowRuinedPillars".
                    string model = variants[(int)(hash % (uint)variants.Length)];
                    var overlay = VisModelLibrary.Attach(child, model, ModelChild, Vector3.zero, 0f, 1f);
                    if (overlay == null) continue;   // keep proven fallback
                    // Hides the original renderers without destroying them, so the fallback pieces
                    // remain underneath the overlay.
                    foreach (var renderer in child.GetComponentsInChildren<Renderer>(true)) if (renderer != overlay) renderer.forceRenderingOff = true;
                    applied++;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Hand-made scatter models skipped: " + e.Message); }
            if (applied > 0) Plugin.Log.LogInfo("Hand-made biome scatter models applied to " + applied + " decorations.");
        }

        private static string[] Variants(string rootName)
        {
            if (rootName == "Biome Snow Scenery") return Snow;
            if (rootName == "Biome Swamp Scenery") return Swamp;
            if (rootName == "Biome Volcano Scenery") return Volcano;
            return null;
        }
    }

    internal static class VisLighting
    {
        private static readonly List<Material> Unlit = new List<Material>();
        private static DayCycle cycle;
        private static float nextFind;
        /// <summary>
        /// A negative red channel means no tint has been computed yet.
        /// </summary>
        private static Color last = new Color(-1f, -1f, -1f, -1f);

        internal static void Register(Material material)
        {
            // Accepts only Sprites/Default materials and ignores duplicates.
            if (material == null || material.shader == null || material.shader.name != "Sprites/Default" || Unlit.Contains(material)) return;
            Unlit.Add(material);
            if (last.r >= 0f) material.color = last;
        }

        internal static float Light()
        {
            // While no DayCycle is found, the search is repeated at most every 5 seconds.
            if (cycle == null && Time.unscaledTime >= nextFind) { nextFind = Time.unscaledTime + 5f; cycle = UnityEngine.Object.FindObjectOfType<DayCycle>(); }
            float ambient = RenderSettings.ambientSkyColor.grayscale;
            float sun = cycle != null && cycle.sunLight != null ? cycle.sunLight.intensity : 0.6f;
            float moon = cycle != null && cycle.moonLight != null ? cycle.moonLight.intensity : 0f;
            // Example: ambient 0.4, sun 1 and moon 0 give 0.42 + 0.55 = 0.97; the result is
            // clamped to 0.3 to 1.
            return Mathf.Clamp(ambient * 1.05f + sun * 0.55f + moon * 0.35f, 0.3f, 1f);
        }

        /// <summary>
        /// Night is any light level below 0.62.
        /// </summary>
        internal static bool Night { get { return Light() < 0.62f; } }

        internal static void Tick()
        {
            if (Unlit.Count == 0) return;
            float light = Light();
            // Blends from blue-white at light 0.3 to white at 1, then scales by light; light 0.3
            // gives about (0.23, 0.26, 0.3).
            var color = Color.Lerp(new Color(0.78f, 0.85f, 1f), Color.white, Mathf.InverseLerp(0.3f, 1f, light)) * light;
            color.a = 1f;
            // Skips the update when red and blue have each moved less than 0.005.
            if (Mathf.Abs(color.r - last.r) < 0.005f && Mathf.Abs(color.b - last.b) < 0.005f) return;
            last = color;
            // Walks backwards so destroyed materials can be removed during the loop.
            for (int i = Unlit.Count - 1; i >= 0; i--)
            {
                if (Unlit[i] == null) Unlit.RemoveAt(i);
                else Unlit[i].color = color;
            }
        }

        internal static void Reset() { Unlit.Clear(); last = new Color(-1f, -1f, -1f, -1f); }
    }
}
