/*
 * Tints the game's native point-based grass by biome and checks the result in the running game.
 * BiomeGrassVisuals swaps each DrawGrass's rebuilt point mesh for a copy it owns. The copy's
 * vertex colours come from BiomeColorBlend, and it can be thinned by KeepPoint. The renderer gets
 * a matching copied material, and the native mesh and materials are restored when the state is
 * released. Harmony patches apply the tint after every UpdateGrass and release it before
 * ClearMesh, while BiomeGrassController reconciles every half second. BiomeGrassNativeAudit moves
 * the player and the grass target through each biome and its boundaries, forces rebuilds, and
 * compares meshes, colours and materials against the blend rules. It also captures screenshots and
 * restores the scene when it finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;

namespace MuckReforged
{
    internal static class BiomeGrassRules
    {
        /// <summary>
        /// The three expansion biomes get fixed colours and any other value keeps the native
        /// colour. Alpha is forced to 1 either way.
        /// </summary>
        internal static Color Bottom(ExpansionBiome biome, Color native)
        {
            Color result;
            switch (biome)
            {
                case ExpansionBiome.Volcano:
                    result = new Color(0.19f, 0.17f, 0.19f);
                    break;
                case ExpansionBiome.Swamp:
                    result = new Color(0.22f, 0.32f, 0.12f);
                    break;
                case ExpansionBiome.Snow:
                    result = new Color(0.55f, 0.72f, 0.82f);
                    break;
                default:
                    result = native;
                    break;
            }
            result.a = 1f;
            return result;
        }

        internal static Color Top(ExpansionBiome biome, Color native)
        {
            switch (biome)
            {
                case ExpansionBiome.Volcano: return new Color(0.39f, 0.34f, 0.33f);
                case ExpansionBiome.Swamp: return new Color(0.43f, 0.53f, 0.23f);
                case ExpansionBiome.Snow: return new Color(0.88f, 0.96f, 1f);
                // Moves 45% of the way from the bottom colour toward a fixed green. For a black
                // native colour this gives about (0.30, 0.39, 0.14) with alpha 1.
                default: return Color.Lerp(Bottom(biome, native), new Color(0.67f, 0.86f, 0.32f), 0.45f);
            }
        }
    }

    internal static class BiomeGrassNativeAudit
    {
        /// <summary>
        /// Stays false until a run reaches its end, so an early exit or an exception leaves it
        /// false.
        /// </summary>
        internal static bool Passed { get; private set; }

        internal static IEnumerator Run(
            Camera camera,
            StringBuilder report,
            Func<string, string, bool> capture)
        {
            // Cleared first so a result from an earlier run cannot survive this one.
            Passed = false;
            // Uses the first DrawGrass whose filter is set. Without one, or without a built
            // expansion or a player, the audit stops at once.
            DrawGrass draw = UnityEngine.Object.FindObjectsOfType<DrawGrass>()
                .FirstOrDefault(value => value.filter != null);
            if (draw == null || !BiomeExpansion.Built || PlayerMovement.Instance == null)
            {
                report.AppendLine("NATIVE BIOME GRASS FAIL: no native grass/player/world");
                yield break;
            }

            // First throws if no child mesh has this exact name. Candidates are that surface's
            // vertices in world space, lowered 0.075, kept only where their height maps to the
            // Grass terrain type.
            MeshFilter surface = BiomeExpansion.Root.GetComponentsInChildren<MeshFilter>(true)
                .First(value => value.name == "Biome Surface Snow Moss Basalt");
            Vector3[] candidates = surface.sharedMesh.vertices
                .Select(value => surface.transform.TransformPoint(value) - Vector3.up * 0.075f)
                .Where(value => WorldUtility.WorldHeightToBiome(value.y) == TextureData.TerrainType.Grass)
                .ToArray();
            Renderer renderer = draw.filter.GetComponent<Renderer>();
            Transform player = PlayerMovement.Instance.transform;
            // The real grass target and player position are saved here and put back in the outer
            // finally block.
            Transform originalTarget = draw.target;
            Vector3 originalPosition = player.position;
            // A throwaway target lets the audit move the grass centre without depending on the
            // real target.
            GameObject target = new GameObject("Isolated grass audit target");
            bool pass = true;
            int audited = 0;
            int mixed = 0;
            try
            {
                // Each biome is checked on its own: pick land, force a rebuild there, compare the
                // owned mesh with the native one, then capture before and after images.
                draw.target = target.transform;
                foreach (ExpansionBiome biome in Enum.GetValues(typeof(ExpansionBiome)).Cast<ExpansionBiome>())
                {
                    Vector3[] land = candidates.Where(value => BiomeExpansion.Sample(value) == biome).ToArray();
                    if (land.Length == 0)
                    {
                        pass = false;
                        report.AppendLine("NATIVE BIOME GRASS FAIL: no grass-height land for " + biome);
                        continue;
                    }
                    // The centroid can fall off the land, so the candidate nearest to it is used
                    // instead.
                    Vector3 centroid = land.Aggregate(Vector3.zero, (sum, value) => sum + value) / land.Length;
                    Vector3 location = land.OrderBy(value => (value - centroid).sqrMagnitude).First();
                    player.position = location + Vector3.up * 2f;
                    target.transform.position = player.position;
                    // Writes a far-off value into the private grid position and then calls
                    // UpdateGrass by reflection. The patched postfix then runs Apply on the fresh
                    // native mesh. The same sequence is repeated wherever the audit forces a
                    // rebuild.
                    AccessTools.Field(typeof(DrawGrass), "currentGridPos")
                        .SetValue(draw, new Vector3(float.MaxValue, 0f, float.MaxValue));
                    // Pushes the moved player and target transforms into the physics scene before
                    // the rebuild runs.
                    Physics.SyncTransforms();
                    AccessTools.Method(typeof(DrawGrass), "UpdateGrass").Invoke(draw, null);
                    Mesh source = draw.mesh;
                    Mesh rebuilt = draw.filter.sharedMesh;
                    // draw.mesh is the native output and the filter should now hold the owned
                    // copy. If they are the same object, Apply declined to take over.
                    if (source == null || rebuilt == source || rebuilt.subMeshCount != 1)
                    {
                        pass = false;
                        report.AppendLine("NATIVE BIOME GRASS FAIL: no owned blend for " + biome);
                        continue;
                    }
                    Vector3[] vertices = source.vertices;
                    Color[] colors = source.colors;
                    Material[] materials = renderer.sharedMaterials;
                    int violations = 0;
                    int mixedPoints = 0;
                    int[] native = source.GetIndices(0);
                    int[] retained = rebuilt.GetIndices(0).OrderBy(index => index).ToArray();
                    // Geometry counts as preserved only when positions, normals and UVs match
                    // exactly. The kept indices must also equal the native indices filtered by
                    // KeepPoint, which keeps every index below generator version 3.
                    bool geometryPreserved = rebuilt.vertices.SequenceEqual(vertices)
                        && rebuilt.normals.SequenceEqual(source.normals)
                        && rebuilt.uv.SequenceEqual(source.uv)
                        && retained.SequenceEqual(native.Where(index => BiomeGrassVisuals.KeepPoint(
                            draw.filter.transform.TransformPoint(vertices[index]))).OrderBy(index => index))
                        && source.subMeshCount == 1;
                    // Apply copies each source alpha when the vertex counts match, so the alpha
                    // channels must be identical.
                    bool alphaPreserved = rebuilt.colors.Select(value => value.a).SequenceEqual(colors.Select(value => value.a));
                    Color[] rendered = rebuilt.colors;
                    foreach (int index in retained)
                    {
                        Vector3 point = draw.filter.transform.TransformPoint(vertices[index]);
                        Color expected = BiomeColorBlend.Grass(point, BiomeVisuals.NativeGrassColor());
                        // Each kept point's RGB must equal the blend rule's colour to within 1e-5,
                        // otherwise it counts as a violation.
                        if (Mathf.Abs(expected.r - rendered[index].r) > 1e-05f
                            || Mathf.Abs(expected.g - rendered[index].g) > 1e-05f
                            || Mathf.Abs(expected.b - rendered[index].b) > 1e-05f)
                        {
                            violations++;
                        }
                        Vector4 weights = BiomeColorBlend.Weights(point);
                        // A point counts as blended when no weight component reaches 0.999.
                        if (weights.x < 0.999f && weights.y < 0.999f && weights.z < 0.999f && weights.w < 0.999f)
                        {
                            mixedPoints++;
                        }
                    }
                    // groups counts the distinct biomes among the kept points; a mesh spanning
                    // more than one biome adds to mixed.
                    int groups = retained.Select(index => BiomeExpansion.Sample(draw.filter.transform.TransformPoint(vertices[index]))).Distinct().Count();
                    int[] members = retained.Where(index => BiomeExpansion.Sample(draw.filter.transform.TransformPoint(vertices[index])) == biome).ToArray();
                    int localPoints = members.Length;
                    // Checks the copied material Apply installs: one slot, bottom red exactly 1
                    // and top red about 1.4.
                    pass &= materials.Length == 1
                        && materials[0].GetColor("_BottomColor").r == 1f
                        && Mathf.Approximately(materials[0].GetColor("_TopColor").r, 1.4f);
                    pass &= geometryPreserved && alphaPreserved && violations == 0 && localPoints > 0;
                    if (groups > 1) mixed++;

                    // A second Apply on an unchanged mesh must return early and leave the same
                    // owned mesh in place.
                    BiomeGrassVisuals.Apply(draw);
                    bool stable = draw.filter.sharedMesh == rebuilt;
                    pass &= stable;
                    report.AppendLine("NATIVE BIOME GRASS: biome=" + biome + "; points=" + vertices.Length
                        + "; localPoints=" + localPoints
                        + "; groups=" + groups + "; membershipViolations=" + violations
                        + "; geometryPreserved=" + geometryPreserved + "; alphaPreserved=" + alphaPreserved
                        + "; repeatedApplyStable=" + stable + "; shader=" + materials[0].shader.name
                        + "; blendedPoints=" + mixedPoints + "; materialCount=" + materials.Length);

                    int nearest = members.OrderBy(index =>
                        (draw.filter.transform.TransformPoint(vertices[index]) - location).sqrMagnitude).First();
                    Vector3 focus = draw.filter.transform.TransformPoint(vertices[nearest]);
                    Aim(camera, focus);
                    // The day-cycle time is pinned to the same value before every biome capture.
                    DayCycle.time = 0.30f;
                    // Releasing must put the native source mesh back on the filter before the
                    // untinted capture. The original material's colours are recorded to prove that
                    // Apply never edits them.
                    BiomeGrassVisuals.Release(draw);
                    Material originalMaterial = renderer.sharedMaterial;
                    Color beforeBottom = originalMaterial.GetColor("_BottomColor");
                    Color beforeTop = originalMaterial.GetColor("_TopColor");
                    pass &= draw.filter.sharedMesh == source;
                    pass &= capture("grass-" + biome + "-before.png", "Native seed-colored grass before biome tint: " + biome);
                    BiomeGrassVisuals.Apply(draw);
                    yield return new WaitForEndOfFrame();
                    pass &= capture("grass-" + biome + ".png", "Actual native grass blades with biome gradient: " + biome);
                    // Apply must write only to its copies: the source colours and the original
                    // material colours have to be unchanged.
                    pass &= source.colors.SequenceEqual(colors)
                        && originalMaterial.GetColor("_BottomColor") == beforeBottom
                        && originalMaterial.GetColor("_TopColor") == beforeTop;
                    audited++;
                }
                // For each of these biomes, looks for grass where the weights' x component,
                // labelled Plains in the capture, and the biome's own component (indexed by its
                // enum value) both exceed 0.15. The spot used is the one whose x weight is closest
                // to 0.5.
                ExpansionBiome[] boundaries = { ExpansionBiome.Snow, ExpansionBiome.Swamp, ExpansionBiome.Volcano };
                int boundaryBlendedMeshes = 0;
                for (int index = 0; index < boundaries.Length; index++)
                {
                    ExpansionBiome biome = boundaries[index];
                    Vector3[] eligible = candidates.Where(value =>
                    {
                        Vector4 weights = BiomeColorBlend.Weights(value);
                        return weights.x > 0.15f && weights[(int)biome] > 0.15f;
                    }).ToArray();
                    if (eligible.Length == 0)
                    {
                        pass = false;
                        continue;
                    }
                    Vector3 spot = eligible.OrderBy(value => Mathf.Abs(BiomeColorBlend.Weights(value).x - 0.5f)).First();
                    player.position = spot + Vector3.up * 2f;
                    target.transform.position = player.position;
                    AccessTools.Field(typeof(DrawGrass), "currentGridPos")
                        .SetValue(draw, new Vector3(float.MaxValue, 0f, float.MaxValue));
                    Physics.SyncTransforms();
                    AccessTools.Method(typeof(DrawGrass), "UpdateGrass").Invoke(draw, null);
                    Mesh rebuilt = draw.filter.sharedMesh;
                    Vector3[] vertices = rebuilt.vertices;
                    Color[] colors = rebuilt.colors;
                    int interpolated = 0;
                    // Every vertex of the rebuilt mesh, not only the kept ones, must match the
                    // blend colour. Points where both weights exceed 0.05 count as interpolated.
                    for (int vertex = 0; vertex < vertices.Length; vertex++)
                    {
                        Vector3 point = draw.filter.transform.TransformPoint(vertices[vertex]);
                        Vector4 weights = BiomeColorBlend.Weights(point);
                        if (weights.x > 0.05f && weights[(int)biome] > 0.05f) interpolated++;
                        Color expected = BiomeColorBlend.Grass(point, BiomeVisuals.NativeGrassColor());
                        pass &= Mathf.Abs(expected.r - colors[vertex].r) < 1e-05f
                            && Mathf.Abs(expected.g - colors[vertex].g) < 1e-05f
                            && Mathf.Abs(expected.b - colors[vertex].b) < 1e-05f;
                    }
                    Aim(camera, spot);
                    pass &= capture("boundary-" + biome + ".png", "Actual smooth grass/ground biome boundary: Plains / " + biome);
                    // A boundary with no interpolated point fails the run; all three must count
                    // for the final check.
                    if (interpolated > 0) boundaryBlendedMeshes++; else pass = false;
                    report.AppendLine("NATIVE BIOME BLEND: biome=" + biome + "; interpolatedGrassPoints=" + interpolated
                        + "; materialCount=" + renderer.sharedMaterials.Length);
                }

                // Reset must leave the filter on the native mesh with a single material, and the
                // following Reconcile must install a new single-submesh owned copy.
                Mesh blended = draw.mesh;
                BiomeGrassVisuals.Reset();
                bool reset = draw.filter.sharedMesh == blended && renderer.sharedMaterials.Length == 1;
                BiomeGrassVisuals.Reconcile();
                bool reapplied = draw.filter.sharedMesh != blended && draw.filter.sharedMesh.subMeshCount == 1;
                bool previousSetting = CurrentSettings.grass;
                bool disabledRestored = false;
                try
                {
                    // With grass turned off, Reconcile falls through to Reset and the native mesh
                    // has to come back. The finally block restores the setting and reconciles so
                    // the tint returns.
                    CurrentSettings.grass = false;
                    BiomeGrassVisuals.Reconcile();
                    disabledRestored = draw.filter.sharedMesh == blended;
                    pass &= disabledRestored;
                }
                finally
                {
                    CurrentSettings.grass = previousSetting;
                    BiomeGrassVisuals.Reconcile();
                }
                // Every biome iteration must finish, at least one mesh must span several biomes,
                // and all three boundaries must blend.
                pass &= reset && reapplied && audited == 4 && mixed > 0 && boundaryBlendedMeshes == 3;
                report.AppendLine("NATIVE BIOME GRASS LIFECYCLE: resetRestored=" + reset + "; reapplied=" + reapplied
                    + "; disabledRestored=" + disabledRestored + "; audited=" + audited + "; mixedMeshes=" + mixed);
            }
            finally
            {
                // Runs even when the body exits early or throws. It rebuilds grass at the restored
                // position and destroys the temporary target.
                player.position = originalPosition;
                draw.target = originalTarget;
                AccessTools.Field(typeof(DrawGrass), "currentGridPos")
                    .SetValue(draw, new Vector3(float.MaxValue, 0f, float.MaxValue));
                AccessTools.Method(typeof(DrawGrass), "UpdateGrass").Invoke(draw, null);
                UnityEngine.Object.Destroy(target);
            }
            Passed = pass;
            report.AppendLine(pass ? "NATIVE BIOME GRASS PASS" : "NATIVE BIOME GRASS FAIL");
        }

        /// <summary>
        /// Tries 12 camera spots on a 12-unit circle, 5 above the point, every 30° starting at
        /// offset (0, 5, 12). It takes the first spot whose 0.35 sphere is clear and which has a
        /// clear line to a focus 0.8 above the point; otherwise it uses offset (8, 5, -9). Mask -5
        /// covers every layer except layer 2.
        /// </summary>
        private static void Aim(Camera camera, Vector3 point)
        {
            Vector3 focus = point + Vector3.up * 0.8f;
            Vector3 selected = point + new Vector3(8f, 5f, -9f);
            for (int step = 0; step < 12; step++)
            {
                float angle = step * Mathf.PI / 6f;
                Vector3 candidate = point + new Vector3(Mathf.Sin(angle) * 12f, 5f, Mathf.Cos(angle) * 12f);
                if (!Physics.CheckSphere(candidate, 0.35f, -5, QueryTriggerInteraction.Ignore)
                    && !Physics.Linecast(focus, candidate, -5, QueryTriggerInteraction.Ignore))
                {
                    selected = candidate;
                    break;
                }
            }
            camera.transform.position = selected;
            camera.transform.LookAt(focus);
        }
    }

    [HarmonyPatch(typeof(DrawGrass), "UpdateGrass")]
    internal static class BiomeGrassRebuildPatch
    {
        /// <summary>
        /// Runs after every native rebuild so freshly built grass is taken over again.
        /// </summary>
        static void Postfix(DrawGrass __instance) { BiomeGrassVisuals.Apply(__instance); }
    }

    [HarmonyPatch(typeof(DrawGrass), "ClearMesh")]
    internal static class BiomeGrassClearPatch
    {
        /// <summary>
        /// Hands the native mesh and materials back and destroys the copies before the native clear
        /// runs.
        /// </summary>
        static void Prefix(DrawGrass __instance) { BiomeGrassVisuals.Release(__instance); }
    }

    internal static class BiomeGrassVisuals
    {
        /// <summary>
        /// One entry per DrawGrass whose mesh and materials are currently replaced.
        /// </summary>
        private static readonly Dictionary<DrawGrass, State> States = new Dictionary<DrawGrass, State>();

        private sealed class State
        {
            internal MeshFilter Filter;
            internal Renderer Renderer;
            /// <summary>
            /// Source is the native mesh the filter held, and Owned is the coloured copy. Original
            /// is the renderer's material array and Materials is the array of copies.
            /// </summary>
            internal Mesh Source, Owned;
            internal Material[] Original, Materials;
        }

        /// <summary>
        /// Does nothing while the expansion is unbuilt or grass is off.
        /// </summary>
        internal static void Apply(DrawGrass draw)
        {
            if (draw == null || !BiomeExpansion.Built || !CurrentSettings.grass || draw.filter == null) return;
            MeshFilter filter = draw.filter;
            Mesh rebuilt = filter.sharedMesh;
            State existing;
            if (States.TryGetValue(draw, out existing))
            {
                // The copy is still in place, so there is nothing to do. A different mesh means a
                // native rebuild replaced it, so the old state is disposed and the filter re-read.
                if (rebuilt == existing.Owned) return;
                Release(draw);
                rebuilt = filter.sharedMesh;
            }
            Renderer renderer = filter.GetComponent<Renderer>();
            // Only readable, non-empty point meshes with a single submesh are taken over. A single
            // material with both colour properties is also required, otherwise the grass stays
            // native.
            if (rebuilt == null || renderer == null || !rebuilt.isReadable || rebuilt.vertexCount == 0
                || rebuilt.subMeshCount != 1 || rebuilt.GetTopology(0) != MeshTopology.Points)
            {
                return;
            }
            Material[] original = renderer.sharedMaterials;
            if (original.Length != 1 || original[0] == null
                || !original[0].HasProperty("_BottomColor") || !original[0].HasProperty("_TopColor")) return;
            Vector3[] positions = rebuilt.vertices;
            State state = new State { Filter = filter, Renderer = renderer, Source = rebuilt, Original = original, Materials = new Material[1] };
            try
            {
                state.Owned = UnityEngine.Object.Instantiate(rebuilt);
                state.Owned.name = "Biome Owned Native Grass Points";
                Color[] previous = rebuilt.colors;
                Color native = BiomeVisuals.NativeGrassColor();
                // Colours each vertex by its world position. The source alpha is kept when colour
                // and vertex counts match, otherwise alpha is 1.
                state.Owned.colors = Enumerable.Range(0, positions.Length).Select(index =>
                {
                    Color color = BiomeColorBlend.Grass(filter.transform.TransformPoint(positions[index]), native);
                    color.a = previous.Length == positions.Length ? previous[index].a : 1f;
                    return color;
                }).ToArray();
                if (BiomeExpansion.Settings.GeneratorVersion >= 3)
                {
                    // From generator version 3, the copy's point indices are filtered through
                    // KeepPoint; vertices stay in place and only indices drop.
                    int[] retained = rebuilt.GetIndices(0).Where(index =>
                        KeepPoint(filter.transform.TransformPoint(positions[index]))).ToArray();
                    state.Owned.SetIndices(retained, MeshTopology.Points, 0);
                }
                Material material = new Material(original[0]) { name = "Biome Owned Blended Native Grass" };
                state.Materials[0] = material;
                // The copied material gets white bottom and 1.4 top colours, each keeping its
                // original alpha. The original material is never written.
                material.SetColor("_BottomColor", new Color(1f, 1f, 1f, original[0].GetColor("_BottomColor").a));
                material.SetColor("_TopColor", new Color(1.4f, 1.4f, 1.4f, original[0].GetColor("_TopColor").a));
                filter.sharedMesh = state.Owned;
                renderer.sharedMaterials = state.Materials;
                States[draw] = state;
            }
            catch
            {
                // Dispose reverts the mesh or materials only if they were already swapped, then
                // destroys whatever copies exist before the exception goes on.
                Dispose(state);
                throw;
            }
        }

        internal static void Reconcile()
        {
            // Entries whose DrawGrass has been destroyed are disposed and dropped before Apply
            // runs on every live DrawGrass. Apply returns at once for those still holding their
            // copy.
            if (!BiomeExpansion.Built || !CurrentSettings.grass) { Reset(); return; }
            foreach (KeyValuePair<DrawGrass, State> pair in States.ToArray())
                if (pair.Key == null) { Dispose(pair.Value); States.Remove(pair.Key); }
            foreach (DrawGrass draw in UnityEngine.Object.FindObjectsOfType<DrawGrass>()) Apply(draw);
        }

        /// <summary>Generation 3 exposes native survivors on dense volcanic terrain.</summary>
        internal static bool KeepPoint(Vector3 point)
        {
            if (BiomeExpansion.Settings.GeneratorVersion < 3) return true;
            // The keep chance is 1 - 0.75 × the weights' w component: 1 at w = 0 and 0.25 at w =
            // 1. The seed-hashed value is taken per 1/8-unit cell, so each cell's decision is the
            // same on every rebuild.
            float probability = 1f - 0.75f * BiomeColorBlend.Weights(point).w;
            int cellX = Mathf.RoundToInt(point.x * 8f);
            int cellZ = Mathf.RoundToInt(point.z * 8f);
            return BiomeLayout.Hash(BiomeExpansion.Seed, cellX, cellZ) % 65536u / 65536f < probability;
        }

        internal static void Release(DrawGrass draw)
        {
            State state;
            if (!States.TryGetValue(draw, out state)) return;
            Dispose(state);
            States.Remove(draw);
        }

        private static void Dispose(State state)
        {
            // Restores the mesh and materials only if they are still the owned ones, so a
            // replacement set by other code is left alone. The copies are destroyed either way.
            if (state.Filter != null && state.Filter.sharedMesh == state.Owned) state.Filter.sharedMesh = state.Source;
            if (state.Renderer != null && state.Materials != null && state.Renderer.sharedMaterials.SequenceEqual(state.Materials))
                state.Renderer.sharedMaterials = state.Original;
            if (state.Owned != null) UnityEngine.Object.Destroy(state.Owned);
            if (state.Materials != null) foreach (Material material in state.Materials) if (material != null) UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Reverts and destroys every tracked state and empties the table.
        /// </summary>
        internal static void Reset()
        {
            foreach (State state in States.Values) Dispose(state);
            States.Clear();
        }
    }

    internal sealed class BiomeGrassController : MonoBehaviour
    {
        private float next;

        private void Update()
        {
            // Uses unscaled time so reconciling continues while the game is paused. Since next
            // starts at 0, the first Update reconciles at once.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            BiomeGrassVisuals.Reconcile();
        }
    }
}
