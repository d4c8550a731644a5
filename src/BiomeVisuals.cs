/*
 * Builds the procedural visuals for the biome expansion: cached flat-color materials and one
 * shared crystal mesh, cube or crystal parts assembled into scattered scenery, points of interest,
 * shelters and traders, and a vertex-colored overlay over dry terrain. Part is the building block
 * that most other methods call, and Material and CrystalMesh lazily fill the caches it relies on.
 * Every created material and mesh, plus any asset passed to Own, goes into one list. Reset
 * destroys that list and clears the caches, so the next build recreates them. Grass color comes
 * from CaptureNativeGrass when it found a green plains tint, otherwise from the scene's
 * ColorAtmosphere default, and feeds both Surface and RestorePlainsColor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace MuckReforged
{
    /// <summary>
    /// All state is static and lives across builds until Reset runs, so repeated calls share
    /// materials and the crystal mesh.
    /// </summary>
    internal static class BiomeVisuals
    {
        /// <summary>
        /// Every object created here or adopted through Own. Reset destroys each one that still
        /// exists and then empties the list.
        /// </summary>
        private static readonly List<UnityEngine.Object> Assets = new List<UnityEngine.Object>();
        /// <summary>
        /// Keyed by the color packed to 8-bit RGBA plus the emissive flag, so two colors that round
        /// to the same bytes share one material.
        /// </summary>
        private static readonly Dictionary<(int, bool), Material> Materials = new Dictionary<(int, bool), Material>();
        /// <summary>
        /// Built on the first pointed part and reused by all later ones; set back to null by Reset
        /// so the next call rebuilds it.
        /// </summary>
        private static Mesh crystal;
        /// <summary>
        /// Null when the captured layer was missing or not green-dominant; NativeGrassColor then
        /// falls back to the live atmosphere.
        /// </summary>
        private static Color? nativePlainsGrass;
        /// <summary>
        /// The TextureData the last capture read from, compared by reference so the same source is
        /// not inspected twice.
        /// </summary>
        private static TextureData nativeGrassSource;

        /// <summary>
        /// Null assets are ignored. Materials are also registered with VisLighting, the same way
        /// Material and Surface treat the materials they create themselves.
        /// </summary>
        internal static void Own(UnityEngine.Object asset)
        {
            if (asset == null)
            {
                return;
            }

            Assets.Add(asset);
            if (asset is Material material)
            {
                VisLighting.Register(material);
            }
        }

        internal static void CaptureNativeGrass(ColorAtmosphere atmosphere)
        {
            // Skips work only when the source is unchanged and a green tint was already found; a
            // source that yielded nothing is inspected again on every call.
            if (nativeGrassSource == atmosphere?.textureData && nativePlainsGrass.HasValue)
            {
                return;
            }

            nativeGrassSource = atmosphere?.textureData;
            nativePlainsGrass = null;
            // Index 2 of the texture layers is read as the plains layer, so an array with fewer
            // than three layers leaves no captured grass.
            TextureData.Layer[] layers = atmosphere?.textureData?.layers;
            if (layers is { Length: > 2 } && layers[2] != null)
            {
                Color candidate = layers[2].tint;
                // Green must strictly exceed both other channels: (0.4, 0.7, 0.3) is kept, while a
                // gray (0.5, 0.5, 0.5) is rejected.
                if (candidate.g > candidate.r && candidate.g > candidate.b)
                {
                    nativePlainsGrass = candidate;
                }
            }
        }

        /// <summary>
        /// Only the three expansion biomes have a color; every other value returns Color.clear,
        /// whose alpha is zero.
        /// </summary>
        internal static Color Tint(ExpansionBiome biome)
        {
            switch (biome)
            {
                case ExpansionBiome.Volcano:
                    return new Color(0.21f, 0.19f, 0.22f);
                case ExpansionBiome.Swamp:
                    return new Color(0.27f, 0.40f, 0.22f);
                case ExpansionBiome.Snow:
                    return new Color(0.72f, 0.87f, 0.96f);
                default:
                    return Color.clear;
            }
        }

        /// <summary>
        /// Returns a cached material for the same rounded color and emissive flag. Otherwise it
        /// builds one, caches it and records it for Reset.
        /// </summary>
        internal static Material Material(Color color, bool emissive = false)
        {
            var key = (Color32Key(color), emissive);
            if (Materials.TryGetValue(key, out Material material))
            {
                return material;
            }

            // Standard is preferred and Unlit/Color is the fallback. The HasProperty checks below
            // skip any setting the chosen shader lacks. If neither shader is found, the throw
            // stops scenery creation.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                throw new InvalidOperationException("Biome scenery shader unavailable.");
            }

            material = new Material(shader)
            {
                name = "Biome Owned Low Poly",
                color = color
            };

            // A glossiness of 0.05 keeps the low-poly parts nearly matte under the Standard
            // shader.
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.05f);
            }

            // Biome color is part of their identity and must remain visible when
            // the host's native directional and ambient lights are low or dark.
            if (emissive && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Emission is 65 percent of the base color: the ember color (1, 0.26, 0.06) glows
                // at about (0.65, 0.169, 0.039).
                material.SetColor("_EmissionColor", color * 0.65f);
            }

            // Adding after the lookup miss keeps one material per key. Reset clears both this
            // cache and the owned list together.
            Materials.Add(key, material);
            Assets.Add(material);
            return material;
        }

        /// <summary>
        /// The Color to Color32 conversion clamps each channel and scales it to a byte. Color(1,
        /// 0.26, 0.06, 1) becomes bytes 255, 66, 15, 255 and packs as
        /// (255&lt;&lt;24)|(66&lt;&lt;16)|(15&lt;&lt;8)|255. A red byte of 128 or more lands in the
        /// sign bit, which still gives a distinct key.
        /// </summary>
        private static int Color32Key(Color value)
        {
            Color32 value32 = value;
            return (value32.r << 24) | (value32.g << 16) | (value32.b << 8) | value32.a;
        }

        /// <summary>
        /// Creates one child shape with local position and scale. A pointed part uses the crystal
        /// mesh and gets a unit BoxCollider only when solid. Other parts are cube primitives that
        /// lose their collider unless solid. Solid parts move to the Ground layer when it exists.
        /// </summary>
        internal static GameObject Part(Transform parent, string name, Vector3 position,
            Vector3 scale, Color color, bool pointed = false, bool solid = false,
            bool emissive = false)
        {
            GameObject part;
            if (pointed)
            {
                // A bare GameObject is used here because the crystal has no primitive; its filter
                // and renderer are added by hand.
                part = new GameObject(name);
                part.AddComponent<MeshFilter>().sharedMesh = CrystalMesh();
                part.AddComponent<MeshRenderer>().sharedMaterial = Material(color, emissive);
                if (solid)
                {
                    // A unit box matches the crystal's extent of -0.5 to 0.5 on every axis, so
                    // localScale sizes the collider with the mesh.
                    part.AddComponent<BoxCollider>().size = Vector3.one;
                }
            }
            else
            {
                part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                part.name = name;
                Collider collider = part.GetComponent<Collider>();
                if (!solid)
                {
                    // Destroy only takes effect at the end of the frame, so disabling the collider
                    // first keeps it out of physics in the meantime.
                    collider.enabled = false;
                    UnityEngine.Object.Destroy(collider);
                }

                part.GetComponent<Renderer>().sharedMaterial = Material(color, emissive);
            }

            // Passing false keeps the transform in parent space, so the position and scale below
            // are relative to the parent.
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            if (solid)
            {
                // NameToLayer returns -1 for an unknown name, in which case the part keeps its
                // default layer.
                int layer = LayerMask.NameToLayer("Ground");
                if (layer >= 0)
                {
                    part.layer = layer;
                }
            }

            return part;
        }

        // A pentagonal bipyramid with flat normals gives geometric POIs a
        // distinctly faceted silhouette while still using an ordinary mesh.
        private static Mesh CrystalMesh()
        {
            // The mesh is built only once and shared through sharedMesh by every pointed part.
            if (crystal != null)
            {
                return crystal;
            }

            List<Vector3> vertices = new List<Vector3>();
            List<int> indices = new List<int>();
            Vector3 top = new Vector3(0f, 0.5f, 0f);
            Vector3 bottom = new Vector3(0f, -0.5f, 0f);
            // Each of the five slices adds an upper triangle (apex, next rim point, rim point) and
            // a lower triangle in the reverse rim order. Both normals then point outward. The rim
            // sits at y -0.15, so the upper cone rises 0.65 and the lower one drops 0.35. No
            // vertex is shared, giving 30 vertices and 30 indices.
            for (int slice = 0; slice < 5; slice++)
            {
                float angle = slice * Mathf.PI * 2f / 5f;
                float nextAngle = (slice + 1) * Mathf.PI * 2f / 5f;
                Vector3 a = new Vector3(Mathf.Cos(angle) * 0.5f, -0.15f, Mathf.Sin(angle) * 0.5f);
                Vector3 b = new Vector3(Mathf.Cos(nextAngle) * 0.5f, -0.15f,
                    Mathf.Sin(nextAngle) * 0.5f);
                // The first index is taken before the six vertices are added, so the inner loop's
                // indices point at this slice's own vertices.
                int firstIndex = vertices.Count;
                vertices.Add(top);
                vertices.Add(b);
                vertices.Add(a);
                vertices.Add(bottom);
                vertices.Add(a);
                vertices.Add(b);
                for (int corner = 0; corner < 6; corner++)
                {
                    indices.Add(firstIndex + corner);
                }
            }

            crystal = new Mesh
            {
                name = "Biome Flat Pentagonal Crystal",
                vertices = vertices.ToArray(),
                triangles = indices.ToArray()
            };
            // Vertices come in triangle order, so index % 3 gives each corner's place in its
            // triangle. Every triangle maps to the same texture triangle: (0.5, 1), (0, 0), (1,
            // 0).
            crystal.uv = vertices.Select((_, index) => index % 3 == 0
                ? new Vector2(0.5f, 1f)
                : index % 3 == 1 ? Vector2.zero : Vector2.right).ToArray();
            // Because no triangle shares a vertex, recalculated normals are per face, which
            // produces the flat faceted shading.
            crystal.RecalculateNormals();
            crystal.RecalculateBounds();
            // The mesh is owned here so Reset destroys it together with the materials.
            Assets.Add(crystal);
            return crystal;
        }

        // The native ColorAtmosphere plains layer tint is a light green. Generated
        // walkable terrain must sample it rather than the muted layer base gray,
        // independently of whether universal lighting/material recovery has run.
        internal static Color NativeGrassColor()
        {
            // A captured plains tint is used as it stands. Otherwise the scene's ColorAtmosphere
            // default grass is checked for green dominance, and a missing atmosphere yields clear,
            // which fails that check and throws.
            Color grass;
            if (nativePlainsGrass.HasValue)
            {
                grass = nativePlainsGrass.Value;
            }
            else
            {
                ColorAtmosphere atmosphere = UnityEngine.Object.FindObjectOfType<ColorAtmosphere>();
                grass = atmosphere == null
                    ? Color.clear
                    : atmosphere.defaultGrassColor;
                if (!(grass.g > grass.r && grass.g > grass.b))
                {
                    throw new InvalidOperationException(
                        "Authored native light-green ground color unavailable.");
                }
            }

            // Alpha is forced to 1 so the returned grass is always opaque, whatever alpha the
            // source tint carried.
            grass.a = 1f;
            return grass;
        }

        /// <summary>
        /// Without a MapGenerator instance, no height counts as sand.
        /// </summary>
        internal static bool IsSand(float height)
        {
            if (MapGenerator.Instance == null)
            {
                return false;
            }

            // Heights already in the native Sand band count directly. The water check below
            // extends sand only a little into the Water band.
            if (WorldUtility.WorldHeightToBiome(height) == TextureData.TerrainType.Sand)
            {
                return true;
            }

            // The native water sand band sits immediately above the shared sample
            // water plane. Keeping it shore-scale preserves shallow beach blending
            // without treating generic Plains lowlands as water shores.
            return WorldUtility.WorldHeightToBiome(height)
                    == TextureData.TerrainType.Water
                && World.Instance?.water != null
                && height >= World.Instance.water.position.y - 0.75f;
        }

        /// <summary>
        /// Overwrites existing vertex colors in place, turning dry Temperate vertices back to
        /// grass-based color. All other vertices keep the color they already had.
        /// </summary>
        internal static void RestorePlainsColor(Mesh mesh, Transform frame)
        {
            Vector3[] vertices = mesh.vertices;
            Color[] colors = mesh.colors;
            // The vertex and color arrays must match in length. A mesh without vertex colors
            // returns an empty color array and therefore throws here.
            if (colors.Length != vertices.Length)
            {
                throw new InvalidOperationException("Biome surface lost vertex colors.");
            }

            Color grass = NativeGrassColor();
            for (int index = 0; index < vertices.Length; index++)
            {
                // The 0.075 drop matches the upward offset Surface gives its overlay object, so an
                // overlay vertex is sampled where it sits on the terrain.
                Vector3 worldPoint = frame.TransformPoint(vertices[index])
                    - Vector3.up * 0.075f;
                // Uses the same water plus 0.6 dry threshold as Surface. Vertices at or below it,
                // and vertices outside Temperate, are left untouched.
                if (worldPoint.y <= BiomeExpansion.Layout.Water + 0.6f
                    || BiomeExpansion.Sample(worldPoint) != ExpansionBiome.Temperate)
                {
                    continue;
                }

                // Passes a flat normal and a variation of 1, so restored grass carries none of the
                // per-vertex shading Surface applies.
                colors[index] = BiomeColorBlend.Surface(worldPoint, grass, 1f, 1f);
            }

            // The colors getter returns a copy, so the edited array must be assigned back for the
            // mesh to change.
            mesh.colors = colors;
        }

        // Returns the number of dry-land vertices of the generated terrain that the
        // vertex-tinted overlay surface covers.
        internal static int Surface(Transform parent, MeshCollider terrain)
        {
            // Builds a vertex-colored copy of the terrain mesh that keeps only dry, visibly tinted
            // triangles, and places it slightly above the terrain.
            Mesh source = terrain.sharedMesh;
            if (!source.isReadable)
            {
                throw new InvalidOperationException(
                    "Generated terrain mesh is not CPU-readable for biome vertex tints.");
            }

            // The vertices, normals and colors here are read through Mesh getters, which require
            // the CPU-readable check above.
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            Color[] colors = new Color[vertices.Length];
            bool[] dry = new bool[vertices.Length];
            int tinted = 0;
            Color grass = NativeGrassColor();
            for (int index = 0; index < vertices.Length; index++)
            {
                Vector3 worldPoint = terrain.transform.TransformPoint(vertices[index]);
                // A vertex is dry only when strictly more than 0.6 above the layout water height
                // in world space.
                dry[index] = worldPoint.y > BiomeExpansion.Layout.Water + 0.6f;
                BiomeExpansion.Sample(worldPoint);
                // The hash's low five bits give 0 to 31, so the variation runs from 0.94 to 1.002.
                // For example, bits equal to 25 give 0.94 + 0.05 = 0.99.
                float spatialVariation = 0.94f
                    + (BiomeLayout.Hash(BiomeExpansion.Seed, index, 31) & 31u) / 500f;
                // The normal's y feeds slope shading. When the mesh has no matching normals, every
                // vertex is treated as flat with y of 1.
                colors[index] = BiomeColorBlend.Surface(worldPoint, grass,
                    normals.Length == vertices.Length ? normals[index].y : 1f,
                    spatialVariation);
                if (dry[index])
                {
                    // The returned count includes every dry vertex, even ones whose triangles are
                    // dropped below for zero alpha.
                    tinted++;
                }
            }

            // Triangles are filtered three indices at a time. The vertex array stays whole, so
            // filtered-out vertices simply go unreferenced.
            int[] indices = source.triangles;
            List<int> dryTriangles = new List<int>(indices.Length);
            for (int index = 0; index < indices.Length; index += 3)
            {
                // Only triangles lying wholly on dry land with at least one visibly
                // tinted vertex are kept in the overlay.
                if (!dry[indices[index]] || !dry[indices[index + 1]]
                    || !dry[indices[index + 2]])
                {
                    continue;
                }

                // A triangle is dropped only when all three corners have zero alpha, so one
                // visible corner keeps it and its color blends across the face.
                if (colors[indices[index]].a <= 0f
                    && colors[indices[index + 1]].a <= 0f
                    && colors[indices[index + 2]].a <= 0f)
                {
                    continue;
                }

                dryTriangles.Add(indices[index]);
                dryTriangles.Add(indices[index + 1]);
                dryTriangles.Add(indices[index + 2]);
            }

            // The copy leaves the terrain's shared mesh and its collider untouched. Colors go on
            // the copy before its triangle list is replaced.
            Mesh mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = "Biome Owned Dry Land Vertex Tint";
            mesh.colors = colors;
            mesh.triangles = dryTriangles.ToArray();
            Assets.Add(mesh);

            // Vertex colors must be visible before universal lighting recovery can
            // create its native-shader clone. This one owned, non-lit, double-sided
            // material is registered with VisLighting and then shared by the mesh.
            Shader vertexColor = Shader.Find("Sprites/Default");
            // A missing vertex-color shader throws rather than leaving an overlay without its
            // colors.
            if (vertexColor == null)
            {
                throw new InvalidOperationException(
                    "Native vertex-color surface shader unavailable.");
            }
            // A fresh material is made on each call and never placed in the Materials cache,
            // though Reset still destroys it through Assets.
            Material material = new Material(vertexColor)
            {
                name = "Biome Owned Surface Tint"
            };
            Assets.Add(material);
            VisLighting.Register(material);

            GameObject surface = new GameObject("Biome Surface Snow Moss Basalt");
            surface.transform.SetParent(parent, false);
            // The overlay sits 0.075 above the terrain with the terrain's rotation, so it draws
            // over the ground it copies.
            surface.transform.SetPositionAndRotation(terrain.transform.position
                + Vector3.up * 0.075f, terrain.transform.rotation);
            Vector3 parentScale = parent.lossyScale;
            Vector3 scale = terrain.transform.lossyScale;
            // Dividing each axis by the parent's lossy scale makes the world scale match the
            // terrain. For example, terrain (2, 1, 2) under a parent of (2, 2, 2) gives (1, 0.5,
            // 1).
            surface.transform.localScale = new Vector3(scale.x / parentScale.x,
                scale.y / parentScale.y, scale.z / parentScale.z);
            surface.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // The native terrain receives shadows. Casting the coplanar dry-land
            // overlay as well can make its grazing silhouette occlude grass.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            // Attach is called only after the filter holds the overlay mesh.
            VisGroundDetail.Attach(surface.GetComponent<MeshFilter>());
            return tinted;
        }

        // Places seed-stable biome scenery on suitable ground, capped by a budget
        // derived from the world area and the resource density setting.
        internal static int Scatter(Transform parent)
        {
            // Counts is indexed by biome value, and a biome with no layout cells gets no scenery
            // at all.
            IReadOnlyList<int> counts = BiomeExpansion.Layout.Counts;
            int placed = 0;
            // Values 1 to 3 are cast to ExpansionBiome. The branches below give Snow and Swamp
            // their own shapes, and any other value gets basalt columns.
            for (int type = 1; type <= 3; type++)
            {
                if (counts[type] == 0)
                {
                    continue;
                }

                // Each biome gets its own budget: min(180, ceil(45 x min(3, area) x density /
                // 100)). With area 2 and density 100 that is 90. With area 5 and density 150, the
                // area caps at 3, giving 203, which is then capped to 180.
                int remaining = Math.Min(180, (int)Math.Ceiling(45f
                    * Math.Min(3f, WorldGenerationRuntime.EffectiveArea)
                    * BiomeExpansion.Settings.ResourceDensity / 100f));
                // The candidate order is seeded with 541 plus the biome value, so each biome's
                // order is stable for a given layout.
                foreach (int candidate in BiomeExpansion.Layout.Candidates(
                             (ExpansionBiome)type, 541 + type))
                {
                    if (remaining <= 0)
                    {
                        break;
                    }

                    Vector3 position = new Vector3(
                        BiomeExpansion.Layout.X(candidate),
                        BiomeExpansion.Layout.Heights[candidate],
                        BiomeExpansion.Layout.Z(candidate));
                    // Rejects candidates with no ground hit, a normal y below 0.7 (slopes steeper
                    // than about 45.6 degrees), a biome mismatch at the hit point, obstacles
                    // within 5, a reservation within 4, or a point one unit up inside a cave.
                    if (!BiomeExpansion.Ground(position, out RaycastHit ground)
                        || ground.normal.y < 0.7f
                        || (int)BiomeExpansion.Sample(ground.point) != type
                        || !BiomeExpansion.Clear(ground.point, 5f)
                        || BiomeExpansion.IsReserved(ground.point, 4f)
                        || CaveNetwork.IsInside(ground.point + Vector3.up))
                    {
                        continue;
                    }

                    GameObject scenery = new GameObject("Biome " + ((ExpansionBiome)type).ToString()
                        + " Scenery");
                    scenery.transform.SetParent(parent, false);
                    scenery.transform.position = ground.point;
                    // The yaw is the hash modulo 360 degrees, so the same seed and candidate
                    // always face the same way.
                    scenery.transform.rotation = Quaternion.Euler(0f,
                        BiomeLayout.Hash(BiomeExpansion.Seed, candidate, 51)
                        % 360u, 0f);
                    // The scale is 0.8 plus (hash modulo 80) / 100, giving 0.8 to 1.59. For
                    // example, a hash of 1234 leaves 34 and yields 1.14.
                    float scale = 0.8f + (BiomeLayout.Hash(BiomeExpansion.Seed,
                        candidate, 52) % 80u) / 100f;
                    scenery.transform.localScale = Vector3.one * scale;

                    if (type == (int)ExpansionBiome.Snow)
                    {
                        // Two faceted pieces: a frosted boulder plus an ice outcrop.
                        Part(scenery.transform, "Frosted Boulder", new Vector3(0f, .6f, 0f),
                            new Vector3(2.2f, 1.4f, 1.8f), Tint(ExpansionBiome.Snow),
                            true);
                        Part(scenery.transform, "Ice Outcrop", new Vector3(2f, .6f, 1f),
                            new Vector3(1.1f, 1.8f, 1.1f), new Color(.4f, .75f, .9f),
                            true);
                    }
                    else if (type == (int)ExpansionBiome.Swamp)
                    {
                        // Four cube reeds alternate between z 0 and 0.4. Each reed spans 0 to 2.2
                        // in height, and its crystal cattail spans 1.8 to 2.4, so the cattail caps
                        // the reed top.
                        for (int reed = 0; reed < 4; reed++)
                        {
                            Part(scenery.transform, "Reed", new Vector3(reed * .3f, 1.1f,
                                (reed % 2) * .4f), new Vector3(.1f, 2.2f, .1f),
                                new Color(.37f, .45f, .18f));
                            Part(scenery.transform, "Cattail", new Vector3(reed * .3f, 2.1f,
                                (reed % 2) * .4f), new Vector3(.2f, .6f, .2f),
                                new Color(.34f, .22f, .12f), true);
                        }
                        Part(scenery.transform, "Moss Boulder", new Vector3(-1.2f, .6f, 0),
                            new Vector3(2f, 1.4f, 1.6f), Tint(ExpansionBiome.Swamp),
                            true);
                    }
                    else
                    {
                        Part(scenery.transform, "Basalt Column", new Vector3(0f, 2.4f, 0f),
                            new Vector3(2.8f, 6f, 2.8f), Tint(ExpansionBiome.Volcano),
                            true);
                        Part(scenery.transform, "Basalt Companion Column",
                            new Vector3(2f, 1.5f, -0.5f), new Vector3(1.9f, 4.2f, 1.9f),
                            Tint(ExpansionBiome.Volcano), true);
                        // Only the ember seam is emissive, which keeps it bright when scene
                        // lighting is low.
                        Part(scenery.transform, "Visible Ember Seam",
                            new Vector3(.85f, 1.8f, .85f), new Vector3(.25f, 3.5f, .3f),
                            new Color(1f, .26f, .06f), true, false, true);
                    }

                    // Only placed scenery uses the budget; rejected candidates cost nothing, so a
                    // biome can still fill its budget after many misses.
                    remaining--;
                    placed++;
                }
            }

            return placed;
        }

        /// <summary>
        /// Builds a point of interest's geometry by biome and type, then adds a sign. Type 0 is a
        /// shelter: its parts hang off the levelled contents from ShelterFoundation instead of the
        /// root.
        /// </summary>
        internal static void AuthorPoi(BiomePoi poi)
        {
            Transform anchor = poi.Root.transform;
            Color wood = new Color(.32f, .22f, .14f);
            Color snow = Tint(ExpansionBiome.Snow);
            Color moss = new Color(.36f, .46f, .22f);
            Color ash = Tint(ExpansionBiome.Volcano);
            if (poi.Type == 0)
            {
                // Settlement shelters bridge outside the native slope-fitted terrain
                // instead of sinking a flat deck into one side of a hill.
                anchor = ShelterFoundation(poi, poi.Biome == ExpansionBiome.Volcano ? ash : wood);
            }
            if (poi.Biome == ExpansionBiome.Snow && poi.Type == 0)
            {
                // The x and z loops each take -1 and 1, giving four posts at the corners of an 8
                // by 8 square.
                for (int x = -1; x <= 1; x += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Part(anchor, "Watch Refuge Post", new Vector3(x * 4f, 2f, z * 4f),
                            new Vector3(.55f, 4f, .55f), wood);
                    }
                }
                Part(anchor, "Snow Refuge Roof", new Vector3(0, 4, 1), new Vector3(12, .6f, 14),
                    snow);
                Part(anchor, "Watch Platform", new Vector3(5, 3.5f, -4), new Vector3(3, .4f, 3),
                    wood);
                Part(anchor, "Watch Spire", new Vector3(5, 5.5f, -4), new Vector3(3, 4, 3),
                    snow, true);
                Beacon(anchor, new Vector3(0, .5f, -2), new Color(1f, .65f, .25f));
            }
            else if (poi.Biome == ExpansionBiome.Snow)
            {
                // Eight teeth at 45 degree steps form a ring of radius 6 around the idol.
                for (int tooth = 0; tooth < 8; tooth++)
                {
                    float angle = tooth * Mathf.PI / 4f;
                    Part(anchor, "Frozen Shrine Ice Tooth",
                        new Vector3(Mathf.Cos(angle) * 6f, 1.8f, Mathf.Sin(angle) * 6f),
                        new Vector3(1.3f, 4f, 1.3f), snow, true);
                }
                Part(anchor, "Wolf Idol Body", new Vector3(0, 2f, -2), new Vector3(2f, 1f, 3f),
                    new Color(.45f, .65f, .8f), true);
                Part(anchor, "Wolf Idol Head", new Vector3(0, 2.9f, -3.2f),
                    new Vector3(1.2f, 1.7f, 1.2f), snow, true);
                Part(anchor, "Wolf Idol Plinth", new Vector3(0, .5f, -2), new Vector3(3, 1, 4),
                    new Color(.34f, .46f, .54f));
            }
            else if (poi.Biome == ExpansionBiome.Swamp && poi.Type == 0)
            {
                // For each side x, one loop places two stilt posts at z -4.5 and 6.5 plus one roof
                // slab. The slab is tilted 18 degrees about z, with the sign flipped per side, so
                // the two slabs form a ridged roof.
                for (int x = -1; x <= 1; x += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Part(anchor, "Stilt Lodge Posts", new Vector3(x * 4.5f, 1.5f,
                            1f + z * 5.5f), new Vector3(.4f, 3, .4f), wood);
                    }
                    GameObject slope = Part(anchor, "Reed Lodge Roof",
                        new Vector3(x * 2.65f, 3.6f, 1f), new Vector3(5.8f, .4f, 14f),
                        moss);
                    slope.transform.localRotation = Quaternion.Euler(0f, 0f, -x * 18f);
                }
                for (int fish = 0; fish < 4; fish++)
                {
                    Part(anchor, "Drying Fish Rack", new Vector3(4, 1f + fish * .45f, 3),
                        new Vector3(.25f, .18f, 2), wood);
                }
                Beacon(anchor, new Vector3(-3, 1.2f, -2), new Color(1f, .66f, .25f));
                // A jetty appears only when TryWaterShore finds water within its 15-unit ring;
                // otherwise the lodge has none.
                if (TryWaterShore(poi.Position, out Vector3 water))
                {
                    Vector3 toWater = new Vector3(water.x - poi.Position.x, 0f,
                        water.z - poi.Position.z).normalized;
                    // Each plank is 2.1 deep and sits at 2.1, 4.2, 6.3 and 8.4 along the water
                    // direction, so the planks meet end to end. Setting world position after Part
                    // overrides the zero local position.
                    for (int plank = 1; plank <= 4; plank++)
                    {
                        GameObject step = Part(anchor, "Fishing Jetty Plank", Vector3.zero,
                            new Vector3(3f, .24f, 2.1f), wood, solid: true);
                        step.transform.position = new Vector3(poi.Position.x,
                            poi.ShelterFloorY - .12f, poi.Position.z) + toWater
                            * (plank * 2.1f);
                        step.transform.rotation = Quaternion.LookRotation(toWater);
                    }
                }
            }
            else if (poi.Biome == ExpansionBiome.Swamp)
            {
                // Six effigies at 60 degree steps ring the altar at radius 6.
                for (int idol = 0; idol < 6; idol++)
                {
                    float angle = idol * Mathf.PI / 3;
                    Part(anchor, "Bog Altar Reed Effigy", new Vector3(Mathf.Cos(angle) * 6f, 2f,
                        Mathf.Sin(angle) * 6f), new Vector3(.7f, 4f, .7f), moss, true);
                }
                Part(anchor, "Bog Altar Stone Table", new Vector3(0, 1.1f, -2), new Vector3(3.5f,
                    1.2f, 2.5f), new Color(.28f, .34f, .27f), true);
                // Three emissive glow caps sit two units apart at x -2, 0 and 2.
                for (int cap = -1; cap <= 1; cap++)
                {
                    Part(anchor, "Bog Glow Cap", new Vector3(cap * 2, .5f, -4), new Vector3(1, .6f,
                        1), new Color(.46f, .86f, .24f), true, false, true);
                }
            }
            else if (poi.Type == 0)
            {
                Part(anchor, "Caravan Forge Canopy", new Vector3(0, 3.5f, 1), new Vector3(12, .45f,
                    14), new Color(.52f, .3f, .17f));
                for (int x = -1; x <= 1; x += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Part(anchor, "Forge Stone Post", new Vector3(x * 4f, 1.8f,
                            z * 4f), new Vector3(.6f, 3.6f, .6f), ash, true);
                    }
                }
                Part(anchor, "Forge Furnace", new Vector3(4, 1, -2), new Vector3(2.8f, 2.8f,
                    2.8f), ash, true);
                Part(anchor, "Furnace Ember Opening", new Vector3(3.1f, 1f, -0.8f),
                    new Vector3(.7f, .8f, .15f), new Color(1f, .3f, .05f), false, false,
                    true);
                Part(anchor, "Smith Anvil", new Vector3(2, 1, -2), new Vector3(1.7f, .8f, .7f),
                    new Color(.35f, .36f, .4f));
                Beacon(anchor, new Vector3(0, .5f, -2), new Color(1f, .43f, .12f));
            }
            else
            {
                Part(anchor, "Obsidian Spire", new Vector3(0, 4f, -3), new Vector3(4f, 10f,
                    4f), ash, true);
                for (int x = -1; x <= 1; x += 2)
                {
                    Part(anchor, "Caldera Broken Column", new Vector3(x * 6f, 2f, -1f),
                        new Vector3(1.7f, 5f, 1.7f), ash, true);
                    Part(anchor, "Spire Ember Vein", new Vector3(x * 1.1f, 2.4f, -1.5f),
                        new Vector3(.3f, 4f, .3f), new Color(1f, .25f, .06f), true, false,
                        true);
                }
            }

            // The sign is a child of the anchor. It stands 7.2 in front of shelters and 10 in
            // front of other points of interest, with a dark board just behind the text.
            GameObject sign = new GameObject("Biome POI Sign");
            sign.transform.SetParent(anchor, false);
            sign.transform.localPosition = new Vector3(0, 2.5f,
                poi.Type == 0 ? -7.2f : -10f);
            TextMesh text = sign.AddComponent<TextMesh>();
            text.fontSize = 56;
            text.characterSize = .09f;
            text.anchor = TextAnchor.MiddleCenter;
            text.color = Color.white;
            Part(sign.transform, "Readable POI Signboard", new Vector3(0, 0, .05f),
                new Vector3(11, 1.8f, .08f), new Color(.16f, .12f, .08f));
            // TextMesh text is not set here; the billboard component receives the point of
            // interest.
            sign.AddComponent<BiomeBillboard>().Poi = poi;
        }

        // Levels the shelter deck at the floor height derived from terrain probes,
        // fits stilts down to the ground beneath it and adds an approach ramp.
        private static Transform ShelterFoundation(BiomePoi poi, Color color)
        {
            // FloorTop gets a probe that returns the ground height at any x, z. A probe that
            // misses terrain throws and names the plan's StableId instead of returning a made-up
            // height.
            poi.ShelterFloorY = BiomeFoundationRules.FloorTop(poi.Position.x,
                poi.Position.z, poi.Plan.YawDegrees, (x, z) =>
                {
                    if (!BiomeExpansion.Ground(new Vector3(x, poi.Position.y, z),
                            out RaycastHit hit))
                    {
                        throw new InvalidOperationException("Shelter foundation terrain query failed: "
                            + poi.Plan.StableId);
                    }
                    return hit.point.y;
                });
            var contents = new GameObject("Slope Safe Shelter Contents");
            contents.transform.SetParent(poi.Root.transform, false);
            // Offsetting the contents by the floor height minus the point of interest's y puts the
            // contents' local origin at floor level.
            contents.transform.localPosition = Vector3.up
                * (poi.ShelterFloorY - poi.Position.y);
            poi.ShelterContents = contents.transform;
            // The deck is 0.3 thick and centered 0.15 below the origin, so its top is exactly at
            // ShelterFloorY. It spans x -6 to 6 and z -6 to 8.
            Part(contents.transform, "Level Shelter Deck", new Vector3(0f, -.15f, 1f),
                new Vector3(12f, .3f, 14f), color, solid: true);
            // Six stilts at x ±5.4 and z -5.4, 1 and 7.4 stay inside the deck edges. Each is
            // probed through the root transform, so they follow the shelter's yaw.
            foreach (int side in new[] { -1, 1 })
            {
                foreach (float z in new[] { -5.4f, 1f, 7.4f })
                {
                    Vector3 local = new Vector3(side * 5.4f, 0f, z);
                    if (!BiomeExpansion.Ground(poi.Root.transform.TransformPoint(local),
                            out RaycastHit hit))
                    {
                        throw new InvalidOperationException("Shelter stilt has no terrain backing: "
                            + poi.Plan.StableId);
                    }
                    float terrain = hit.point.y - .25f;
                    float floor = poi.ShelterFloorY - .3f;
                    // Each stilt runs from 0.25 below the ground to the deck underside. With the
                    // floor at 12 and the ground at 10, it spans 9.75 to 11.7: height 1.95,
                    // centered at 10.725. The local y treats the root origin as lying at
                    // poi.Position.y.
                    local.y = (floor + terrain) * .5f - poi.Position.y;
                    Part(poi.Root.transform, "Slope Fitted Shelter Foundation", local,
                        new Vector3(.55f, floor - terrain, .55f), color);
                }
            }

            // The ramp runs after ShelterFloorY is set, since it reads that floor height.
            ShelterRamp(poi, color);
            return contents.transform;
        }

        // Picks the side whose ground lies below the deck, preferring one with clear
        // access, and spans it with a walkable ramp.
        private static void ShelterRamp(BiomePoi poi, Color color)
        {
            // The four candidates are midpoints of the deck's front (z 8), back (z -6) and side (x
            // ±6) edges. Each pairs with the outward direction at the same index.
            Vector3[] candidates =
            {
                new Vector3(0f, 0f, 8f), new Vector3(0f, 0f, -6f),
                new Vector3(6f, 0f, 1f), new Vector3(-6f, 0f, 1f)
            };
            Vector3[] outward =
            {
                Vector3.forward, Vector3.back, Vector3.right, Vector3.left
            };
            Vector3 bestBase = default;
            Vector3 bestTop = default;
            float bestClearance = float.NegativeInfinity;
            for (int index = 0; index < candidates.Length; index++)
            {
                Vector3 top = poi.Root.transform.TransformPoint(candidates[index]);
                top.y = poi.ShelterFloorY;
                Vector3 outwardDirection = poi.Root.transform.TransformDirection(outward[index]);
                // Ground is probed 6 units beyond the edge, and sides where the probe misses are
                // skipped.
                if (!BiomeExpansion.Ground(top + outwardDirection * 6f, out RaycastHit hit))
                {
                    continue;
                }

                Vector3 bottom = hit.point + Vector3.up * .1f;
                // A side whose ground is at or above the deck is skipped, because the ramp must
                // run downward from the floor.
                if (bottom.y >= top.y)
                {
                    continue;
                }
                bool access = BiomeExpansion.Clear(bottom, 1.5f)
                    && BiomeExpansion.Clear(Vector3.Lerp(bottom, top, .5f), 1.5f);
                // A clear base and midpoint add 1000, so any accessible side beats any blocked
                // one. Within the same group, the highest ground, and so the shortest drop, wins.
                float clearance = bottom.y + (access ? 1000f : 0f);
                if (clearance > bestClearance)
                {
                    bestClearance = clearance;
                    bestBase = bottom;
                    bestTop = top;
                }
            }

            // Negative infinity survives only if every side was skipped, and then the shelter has
            // no usable approach.
            if (float.IsNegativeInfinity(bestClearance))
            {
                throw new InvalidOperationException("Shelter approach has no native terrain backing: "
                    + poi.Plan.StableId);
            }

            Vector3 delta = bestTop - bestBase;
            // The extra 0.4 of length lets the ramp overlap the deck edge and the ground a little.
            GameObject ramp = Part(poi.Root.transform, "Walkable Shelter Approach",
                Vector3.zero, new Vector3(2.6f, .25f, delta.magnitude + .4f), color,
                solid: true);
            ramp.transform.position = (bestTop + bestBase) * .5f;
            // Centering at the midpoint and looking along the base-to-top vector tilts the ramp
            // along the slope.
            ramp.transform.rotation = Quaternion.LookRotation(delta, Vector3.up);
        }

        /// <summary>
        /// Tests 16 points 22.5 degrees apart on a ring of radius 15 at the layout water height.
        /// The first wet point is returned, starting from +x and turning toward +z; with no hit,
        /// water stays default and the result is false.
        /// </summary>
        internal static bool TryWaterShore(Vector3 point, out Vector3 water)
        {
            water = default;
            for (int index = 0; index < 16; index++)
            {
                float angle = index * Mathf.PI / 8f;
                Vector3 candidate = point + new Vector3(Mathf.Cos(angle), 0f,
                    Mathf.Sin(angle)) * 15f;
                candidate.y = BiomeExpansion.Layout.Water;
                if (FishingSystem.Water(candidate, 0.7f))
                {
                    water = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both pieces are non-solid crystals. The flame sits 0.7 above the brazier, glows, and
        /// carries a 12-unit point light.
        /// </summary>
        internal static void Beacon(Transform parent, Vector3 local, Color color)
        {
            Part(parent, "Warm Shelter Brazier", local, new Vector3(1.1f, .8f, 1.1f),
                new Color(.25f, .22f, .2f), true);
            Light light = Part(parent, "Visible Shelter Flame", local + Vector3.up * .7f,
                new Vector3(.5f, 1f, .5f), color, true, false, true).AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 12f;
            light.intensity = 1.5f;
        }

        /// <summary>
        /// Builds a trader under the shelter contents when present, otherwise under the root. Its
        /// trigger box covers the counter and figure.
        /// </summary>
        internal static GameObject Vendor(BiomePoi poi)
        {
            GameObject vendor = new GameObject("Native " + poi.Biome + " Trader");
            vendor.transform.SetParent(poi.ShelterContents ?? poi.Root.transform, false);
            vendor.transform.localPosition = new Vector3(3f, 0f, 2f);
            Part(vendor.transform, "Trader Counter", new Vector3(0f, .6f, 0f),
                new Vector3(2.2f, 1.2f, 1f), new Color(.38f, .25f, .13f));
            Part(vendor.transform, "Trader Coat", new Vector3(0f, 1.5f, -.7f),
                new Vector3(.9f, 1.4f, .6f), Tint(poi.Biome), true);
            Part(vendor.transform, "Trader Head", new Vector3(0f, 2.3f, -.7f),
                new Vector3(.6f, .6f, .6f), new Color(.8f, .6f, .4f), true);
            BoxCollider interactTrigger = vendor.AddComponent<BoxCollider>();
            interactTrigger.center = new Vector3(0, 1.2f, 0);
            interactTrigger.size = new Vector3(2.5f, 2.4f, 2f);
            interactTrigger.isTrigger = true;
            int interact = LayerMask.NameToLayer("Interact");
            // The layer is copied from the first resource with a ChestInteract among its children,
            // inactive ones included. Failing that, it uses the Interact layer, and failing that,
            // layer 0.
            ChestInteract native = ResourceManager.Instance.list.Values.Where(o => o != null)
                .Select(o => o.GetComponentInChildren<ChestInteract>(true))
                .FirstOrDefault(c => c != null);
            vendor.layer = native != null
                ? native.gameObject.layer : (interact >= 0 ? interact : 0);
            return vendor;
        }

        /// <summary>
        /// VisBiomeDressing is reset before the owned assets are destroyed. The captured grass
        /// color is not cleared here.
        /// </summary>
        internal static void Reset()
        {
            VisBiomeDressing.ResetAll();
            foreach (UnityEngine.Object asset in Assets)
            {
                if (asset != null)
                {
                    UnityEngine.Object.Destroy(asset);
                }
            }

            // The list and cache are cleared after destruction, so later Material calls build
            // fresh materials instead of returning destroyed ones.
            Assets.Clear();
            Materials.Clear();
            crystal = null;
        }
    }
}
