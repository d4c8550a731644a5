/*
 * Generates cave geometry and, alongside it, fills the shared collections the rest of CaveNetwork
 * reads: IntegritySamples, NavigationNodes with NavigationLinks, Volumes, and ore probe lists
 * passed in by the caller. CreateCorridor builds a sculpted centerline and hands it to
 * CreateCurvedTunnelMesh. That method sweeps a 16-vertex oval ring with a flat floor along the
 * path, emits the mesh through CreateCaveMeshObject, and adds a floor ribbon, one corridor volume
 * per segment, ore probes and route lights. CreateTunnelMesh does the same along a straight line,
 * with optional collider data and rocks. CreateCavernMesh builds a round chamber whose wall is cut
 * where an exit's sector matches, then adds a floor seal and seam liners. RebuildVolumeIndex
 * buckets whatever is in Volumes at call time, so volumes added afterwards are not in the grid
 * until it runs again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MuckReforged;

internal static partial class CaveNetwork
{
    /// <summary>
    /// Sweeps a ring of 16 vertices along the given centerline, with one ring per center. Each
    /// section also adds an integrity sample and a floor-level navigation node chained to the
    /// previous section's node. Indices are computed from section and segment numbers, so vertex k
    /// of section s always sits at s * 16 + k.
    /// </summary>
    private static void CreateCurvedTunnelMesh(Transform root, string name, Vector3[] centers, float width, float height, Material material, List<OreSlotCandidate> oreSlots)
    {
        // A single center gives no segment to sweep and no tangent to orient by, so nothing is
        // built or registered.
        if (centers == null || centers.Length < 2)
        {
            return;
        }

        int sectionCount = centers.Length;
        // Hashing the name makes the noise, and the route light offset below, repeat for the same
        // tunnel name.
        int seed = StableHash(name);
        Vector3[] vertices = new Vector3[sectionCount * 16];
        Vector2[] uvs = new Vector2[vertices.Length];
        // Each of the (sections - 1) gaps holds 16 quads of two triangles, which is 6 indices per
        // quad.
        int[] terrainIndices = new int[(sectionCount - 1) * 16 * 6];
        List<int> walkableIndices = new List<int>((sectionCount - 1) * 10 * 6);
        float cumulativeLength = 0f;
        int previousNavigationNode = -1;
        for (int section = 0; section < sectionCount; section++)
        {
            if (section > 0)
            {
                // Running arc length along the path, which drives the v texture coordinate and the
                // light spacing later on.
                cumulativeLength += Vector3.Distance(centers[section - 1], centers[section]);
            }
            // End sections use a one-sided difference and inner sections use a central difference,
            // so each ring faces along the local path direction.
            Vector3 tangent = section == 0
                ? centers[1] - centers[0]
                : section == sectionCount - 1 ? centers[sectionCount - 1] - centers[sectionCount - 2] : centers[section + 1] - centers[section - 1];
            // The tangent is flattened to the horizontal plane, so rings stay upright on slopes
            // and "up" is always world up.
            Quaternion rotation = Quaternion.LookRotation(new Vector3(tangent.x, 0f, tangent.z).normalized, Vector3.up);
            Vector3 right = rotation * Vector3.right;
            Vector3 up = rotation * Vector3.up;
            IntegritySamples.Add(new CaveIntegritySample
            {
                Source = name,
                Center = centers[section],
                Rotation = rotation,
                Width = width,
                Height = height,
                AllowOpenSides = section <= 1 || section >= sectionCount - 2
            });

            int navigationNode = NavigationNodes.Count;
            // The node sits on the floor (half the height below the center), and each one links
            // only to the node before it, giving a simple chain.
            NavigationNodes.Add(centers[section] - Vector3.up * (height * 0.5f));
            if (previousNavigationNode >= 0)
            {
                NavigationLinks.Add(new Vector2Int(previousNavigationNode, navigationNode));
            }
            previousNavigationNode = navigationNode;
            // This weight is 0 at both end rings and 1 in the middle. The ends therefore keep the
            // exact nominal profile and line up with neighbouring pieces, while the noise only
            // bends the middle.
            float ellipse = Mathf.Sin(section / (sectionCount - 1f) * Mathf.PI);
            for (int segment = 0; segment < 16; segment++)
            {
                float theta = segment * Mathf.PI * 2f / 16f;
                // Per-vertex jitter of 0.97 plus up to 0.06 times the Noise01 value, seeded by
                // section, segment and name.
                float organic = 0.97f + Noise01(section, segment, seed) * 0.06f;
                // Floor segments 9 to 15 keep scale 1 so the flat floor keeps its full width.
                float shapeScale = segment >= 9 && segment <= 15 ? 1f : Mathf.Lerp(1f, organic, ellipse);
                float localX = Mathf.Cos(theta) * width * 0.5f * shapeScale;
                float localY = Mathf.Sin(theta) * height * 0.5f * shapeScale;
                // Segments 9 to 15 lie on the lower half of the circle (theta past pi), so pinning
                // their y to -height/2 turns the bottom arc into a flat floor. Segment 8 (theta =
                // pi) stays at mid-height on the left side.
                if (segment >= 9 && segment <= 15)
                {
                    localY = -height * 0.5f;
                }

                int vertex = section * 16 + segment;
                vertices[vertex] = centers[section] + right * localX + up * localY;
                // u advances 7/16 per segment around the ring; v repeats every 8 units of path
                // length.
                uvs[vertex] = new Vector2(segment / 16f * 7f, cumulativeLength / 8f);
            }
        }

        int terrainCursor = 0;
        for (int section = 0; section < sectionCount - 1; section++)
        {
            for (int segment = 0; segment < 16; segment++)
            {
                // The modulo closes the ring, so segment 15 joins back to segment 0.
                int nextSegment = (segment + 1) % 16;
                int a = section * 16 + segment;
                int b = section * 16 + nextSegment;
                int c = (section + 1) * 16 + segment;
                int d = (section + 1) * 16 + nextSegment;
                terrainIndices[terrainCursor++] = a;
                // Quad corners: a and b lie on this section, c and d on the next. The triangles
                // (a,d,b) and (a,c,d) share the diagonal a-d.
                terrainIndices[terrainCursor++] = d;
                terrainIndices[terrainCursor++] = b;
                terrainIndices[terrainCursor++] = a;
                terrainIndices[terrainCursor++] = c;
                terrainIndices[terrainCursor++] = d;
                // Quads starting at segments 8 to 15 run from the left mid-height vertex across
                // the flat floor and back up to segment 0 on the right. This whole lower half is
                // also collected as the walkable surface.
                if (segment >= 8)
                {
                    walkableIndices.Add(a);
                    walkableIndices.Add(d);
                    walkableIndices.Add(b);
                    walkableIndices.Add(a);
                    walkableIndices.Add(c);
                    walkableIndices.Add(d);
                }
            }
        }

        CreateCaveMeshObject(root, name + " Terrain Tunnel", vertices, uvs, terrainIndices, material,
            true, walkableIndices.ToArray());
        // A separate solid slab just under the floor is laid along the same centers.
        CreateContinuousFloorRibbon(root, name, centers, width, height, material);
        for (int section = 0; section < sectionCount - 1; section++)
        {
            // One oriented box per gap between consecutive centers; the boxes overlap because each
            // is padded along its length.
            AddCorridorVolume(name, centers[section], centers[section + 1], width, height);
        }
        // Probes skip the first two and last two sections, where the tunnel meets other pieces.
        // The loop is empty when there are fewer than 5 centers.
        for (int section = 2; section < sectionCount - 2; section++)
        {
            Vector3 tangent = (centers[section + 1] - centers[section - 1]).normalized;
            Quaternion rotation = Quaternion.LookRotation(new Vector3(tangent.x, 0f, tangent.z).normalized, Vector3.up);
            Vector3 right = rotation * Vector3.right;
            Vector3 up = rotation * Vector3.up;
            // Even sections get a floor probe 1.1 above the floor, pointing down. Bit 2 alternates
            // the side: section 2 goes right (+1), 4 goes left, 6 goes right.
            if ((section & 1) == 0)
            {
                float side = (section & 2) == 0 ? -1f : 1f;
                AddOreProbe(oreSlots, centers[section] + right * side * (width * 0.31f) - up * (height * 0.5f - 1.1f), -up, CaveSurfaceKind.Floor);
            }
            // Every third section gets a wall probe 1.6 above the floor, pointing outward. Even
            // multiples such as 6 and 12 go left, odd ones such as 3 and 9 go right.
            if (section % 3 == 0)
            {
                float side = (section & 1) == 0 ? -1f : 1f;
                AddOreProbe(oreSlots, centers[section] + right * side * (width * 0.18f) - up * (height * 0.5f - 1.6f), right * side, CaveSurfaceKind.Wall);
            }
        }
        float averageSectionLength = cumulativeLength / Mathf.Max(1, sectionCount - 1);
        // Target light spacing is about 82 units of path, but never fewer than 9 sections.
        // Example: average section length 7 gives ceil(82 / 7) = 12 sections; average 10 gives
        // ceil(8.2) = 9.
        int routeLightSpacing = Mathf.Max(9, Mathf.CeilToInt(82f / Mathf.Max(1f, averageSectionLength)));
        // The start is 3 plus a value from PositiveModulo of the name hash, so lights of different
        // tunnels are staggered. The loop stops 3 sections before the end.
        int routeLightOffset = 3 + PositiveModulo(seed, Mathf.Max(1, routeLightSpacing - 2));
        for (int routeSection = routeLightOffset; routeSection < sectionCount - 3; routeSection += routeLightSpacing)
        {
            Vector3 routeTangent = (centers[Mathf.Min(sectionCount - 1, routeSection + 1)] - centers[Mathf.Max(0, routeSection - 1)]).normalized;
            Quaternion routeRotation = Quaternion.LookRotation(new Vector3(routeTangent.x, 0f, routeTangent.z).normalized, Vector3.up);
            Vector3 routeUp = routeRotation * Vector3.up;
            // The index of the light along the tunnel (routeSection / spacing) switches between
            // the two warm colours for alternating lights.
            Color routeColor = ((routeSection / routeLightSpacing) & 1) == 0 ? new Color(0.96f, 0.56f, 0.25f) : new Color(0.86f, 0.43f, 0.2f);
            // Placed 1.45 above the floor level, using the flattened path direction for "up".
            CreateCaveLight(root, name + " Route Light " + routeSection, centers[routeSection] - routeUp * (height * 0.5f - 1.45f), routeColor, 34f, 0.78f);
        }
    }

    /// <summary>
    /// Registers an oriented box around one straight gap between centers, used as the inside-cave
    /// test volume for that gap.
    /// </summary>
    private static void AddCorridorVolume(string source, Vector3 start, Vector3 end, float width, float height)
    {
        Vector3 delta = end - start;
        float length = delta.magnitude;
        // A near-zero gap has no direction to build a LookRotation from, so it is skipped.
        if (length < 0.01f)
        {
            return;
        }
        Volumes.Add(new CaveVolume
        {
            Source = source,
            Center = (start + end) * 0.5f,
            Rotation = Quaternion.LookRotation(new Vector3(delta.x, 0f, delta.z).normalized, Vector3.up),
            HalfExtents = new Vector3(width * 0.68f, height * 0.72f, (length + 3f) * 0.5f),
            WalkableFloorOffset = -height * 0.5f
        });
        CaveVolume volume = Volumes[Volumes.Count - 1];
        // The inverse is taken from the rotation already stored on the newest entry of Volumes.
        volume.InverseRotation = Quaternion.Inverse(volume.Rotation);
    }

    /// <summary>
    /// Builds a 2D grid on x/z with cells of VolumeCellSize. Each volume is listed in every cell
    /// its horizontal bounding rectangle touches, so a lookup only needs to scan one bucket.
    /// </summary>
    private static void RebuildVolumeIndex()
    {
        VolumeCells.Clear();
        foreach (CaveVolume volume in Volumes)
        {
            Vector3 localX = volume.Rotation * Vector3.right;
            Vector3 localY = volume.Rotation * Vector3.up;
            Vector3 localZ = volume.Rotation * Vector3.forward;
            // Half width in world x of the rotated box: each local axis adds |axis.x| times its
            // half extent. Example: with a 90° yaw, local z lies on world x, so extentX equals
            // HalfExtents.z.
            float extentX = Mathf.Abs(localX.x) * volume.HalfExtents.x
                + Mathf.Abs(localY.x) * volume.HalfExtents.y
                + Mathf.Abs(localZ.x) * volume.HalfExtents.z;
            float extentZ = Mathf.Abs(localX.z) * volume.HalfExtents.x
                + Mathf.Abs(localY.z) * volume.HalfExtents.y
                + Mathf.Abs(localZ.z) * volume.HalfExtents.z;
            // Floor division maps negative coordinates to the correct cell, for example -0.5 cells
            // to -1 rather than 0.
            int minX = Mathf.FloorToInt((volume.Center.x - extentX) / VolumeCellSize);
            int maxX = Mathf.FloorToInt((volume.Center.x + extentX) / VolumeCellSize);
            int minZ = Mathf.FloorToInt((volume.Center.z - extentZ) / VolumeCellSize);
            int maxZ = Mathf.FloorToInt((volume.Center.z + extentZ) / VolumeCellSize);
            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    Vector2Int key = new Vector2Int(x, z);
                    if (!VolumeCells.TryGetValue(key, out List<CaveVolume> bucket))
                    {
                        bucket = new List<CaveVolume>(4);
                        VolumeCells.Add(key, bucket);
                    }
                    // A volume that spans several cells is added to each of their buckets, so
                    // buckets can share volumes.
                    bucket.Add(volume);
                }
            }
        }
        // cachedInsideFrame is reset to -1 together with the rebuilt grid.
        cachedInsideFrame = -1;
        Plugin.Log.LogInfo($"Indexed {Volumes.Count} cave volumes into {VolumeCells.Count} spatial cells.");
    }

    private static void CreateCorridor(Transform root, string name, Vector3 start, Vector3 end, float width, float height, Material material, List<OreSlotCandidate> oreSlots, bool addOreSlots = true)
    {
        Vector3 delta = end - start;
        // Endpoints closer than 4 units produce no corridor and register nothing.
        if (delta.magnitude < 4f)
        {
            return;
        }
        // Mixing the name hash with the game seed by XOR varies the centerline per game while
        // keeping it repeatable for one seed.
        Vector3[] centers = BuildSculptedCenterline(start, end, width, StableHash(name) ^ GameManager.GetSeed());
        // When ore slots are disabled, probes go into a throwaway list that nobody keeps, so the
        // caller's list is left alone.
        CreateCurvedTunnelMesh(root, name, centers, width, height, material, addOreSlots ? oreSlots : new List<OreSlotCandidate>());
    }

    private static void AddOreProbe(List<OreSlotCandidate> slots, Vector3 origin, Vector3 direction, CaveSurfaceKind kind)
    {
        // A near-zero direction cannot be normalized into a usable ray, so the probe is dropped.
        if (direction.sqrMagnitude < 0.01f)
        {
            return;
        }
        slots.Add(new OreSlotCandidate { Origin = origin, Direction = direction.normalized, Kind = kind });
    }

    /// <summary>
    /// Straight-line variant of the tunnel sweep. Unlike the curved version, its rings use the full
    /// 3D direction, so on a slope they tilt with the tunnel instead of staying upright.
    /// </summary>
    private static void CreateTunnelMesh(Transform root, string name, Vector3 start, Vector3 end, float width, float height, Material material, bool addDecorations = true, bool addCollider = true, bool irregular = true)
    {
        Vector3 delta = end - start;
        float length = delta.magnitude;
        // About one section per 7 units, and at least 2. Example: length 30 gives ceil(30 / 7) + 1
        // = 6 sections.
        int sectionCount = Mathf.Max(2, Mathf.CeilToInt(length / 7f) + 1);
        Quaternion baseRotation = Quaternion.LookRotation(delta.normalized, Vector3.up);
        Vector3 right = baseRotation * Vector3.right;
        Vector3 up = baseRotation * Vector3.up;
        int seed = StableHash(name);
        Vector3[] sectionCenters = new Vector3[sectionCount];
        Vector3[] vertices = new Vector3[sectionCount * 16];
        Vector2[] uvs = new Vector2[vertices.Length];
        int[] terrainIndices = new int[(sectionCount - 1) * 16 * 6];
        List<int> walkableIndices = new List<int>((sectionCount - 1) * 10 * 6);
        int previousNavigationNode = -1;

        for (int section = 0; section < sectionCount; section++)
        {
            float t = section / (float)(sectionCount - 1);
            Vector3 center = Vector3.Lerp(start, end, t);
            float ellipse = Mathf.Sin(t * Mathf.PI);
            // Sideways and vertical wobble from sine waves phased by the seed, scaled by the
            // end-to-end sine weight. The first and last centers stay exactly on start and end.
            if (irregular)
            {
                center += right * (Mathf.Sin(t * Mathf.PI * 3f + seed * 0.013f) * width * 0.035f + Mathf.Sin(t * Mathf.PI * 7f + seed * 0.004f) * width * 0.012f) * ellipse;
                center += up * Mathf.Sin(t * Mathf.PI * 4f + seed * 0.007f) * height * 0.018f * ellipse;
            }
            sectionCenters[section] = center;
            // Without a collider, no integrity samples, navigation nodes, walkable indices or
            // floor ribbon are produced; only the visual mesh is built.
            if (addCollider)
            {
                IntegritySamples.Add(new CaveIntegritySample
                {
                    Source = name,
                    Center = center,
                    Rotation = baseRotation,
                    Width = width,
                    Height = height,
                    AllowOpenSides = section <= 1 || section >= sectionCount - 2
                });
                int navigationNode = NavigationNodes.Count;
                NavigationNodes.Add(center - Vector3.up * (height * 0.5f));
                if (previousNavigationNode >= 0)
                {
                    NavigationLinks.Add(new Vector2Int(previousNavigationNode, navigationNode));
                }
                previousNavigationNode = navigationNode;
            }

            for (int segment = 0; segment < 16; segment++)
            {
                float theta = segment * Mathf.PI * 2f / 16f;
                float organic = irregular ? 0.97f + Noise01(section, segment, seed) * 0.06f : 1f;
                float ellipseScale = irregular ? Mathf.Lerp(1f, organic, Mathf.Sin(t * Mathf.PI)) : 1f;
                float localX = Mathf.Cos(theta) * width * 0.5f * ellipseScale;
                float localY = Mathf.Sin(theta) * height * 0.5f * ellipseScale;
                if (segment >= 9 && segment <= 15)
                {
                    // The cross-section is an oval with a flattened walking floor.
                    // Keep the upper arc round but remove the low-poly diamond bottom.
                    localY = -height * 0.5f;
                }
                int vertex = section * 16 + segment;
                vertices[vertex] = center + right * localX + up * localY;
                        // Here v uses straight-line distance t * length, because the centers
                        // follow a line rather than a measured path.
                        uvs[vertex] = new Vector2(segment / 16f * 7f, t * length / 8f);
            }
        }

        int terrainCursor = 0;
        for (int section = 0; section < sectionCount - 1; section++)
        {
            for (int segment = 0; segment < 16; segment++)
            {
                int nextSegment = (segment + 1) % 16;
                int a = section * 16 + segment;
                int b = section * 16 + nextSegment;
                int c = (section + 1) * 16 + segment;
                int d = (section + 1) * 16 + nextSegment;
                terrainIndices[terrainCursor++] = a;
                terrainIndices[terrainCursor++] = d;
                terrainIndices[terrainCursor++] = b;
                terrainIndices[terrainCursor++] = a;
                terrainIndices[terrainCursor++] = c;
                terrainIndices[terrainCursor++] = d;
                if (segment >= 8)
                {
                    walkableIndices.Add(a);
                    walkableIndices.Add(d);
                    walkableIndices.Add(b);
                    walkableIndices.Add(a);
                    walkableIndices.Add(c);
                    walkableIndices.Add(d);
                }
            }
        }

        CreateCaveMeshObject(root, name + " Terrain Tunnel", vertices, uvs, terrainIndices, material,
            addCollider, addCollider ? walkableIndices.ToArray() : null);
        if (addCollider)
        {
            CreateContinuousFloorRibbon(root, name, sectionCenters, width, height, material);
        }
        if (!addDecorations)
        {
            return;
        }
        // One rock per 55 units, clamped to between 1 and 6. Example: length 120 gives 2 rocks at
        // t = 1/3 and 2/3.
        int rocks = Mathf.Clamp(Mathf.FloorToInt(length / 55f), 1, 6);
        for (int rock = 1; rock <= rocks; rock++)
        {
            float t = rock / (float)(rocks + 1);
            // Odd rocks go to the right (+1) and even rocks to the left, 0.37 of the width out and
            // 1.4 above the floor.
            float side = (rock & 1) == 0 ? -1f : 1f;
            Vector3 position = Vector3.Lerp(start, end, t) + right * side * width * 0.37f - up * (height * 0.5f - 1.4f);
            // Size is 1.7 plus up to 1.6 times the noise value, stretched 1.3 times on local x,
            // and turned by a different fixed rotation per rock index.
            float size = 1.7f + Noise01(rock, 17, seed) * 1.6f;
                    CreateLowPolyRock(root, name + " Wall Rock " + rock,
                position, new Vector3(size * 1.3f, size, size), baseRotation * Quaternion.Euler(rock * 19f, rock * 41f, rock * 13f), material, false);
        }
    }

    /// <summary>
    /// Builds a flat elliptical ring facing the given direction, between an outer and an inner
    /// ellipse. It is passed false for the collider flag.
    /// </summary>
    private static void CreateEntranceVisualAnnulus(Transform root, string name, Vector3 center, Vector3 direction, float outerWidth, float outerHeight, float innerWidth, float innerHeight, Material material)
    {
        if (direction.sqrMagnitude < 0.01f)
        {
            return;
        }
        Quaternion rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        Vector3 right = rotation * Vector3.right;
        Vector3 up = rotation * Vector3.up;
        // 20 steps with two vertices each: even indices on the outer ellipse, odd ones on the
        // inner.
        Vector3[] vertices = new Vector3[40];
        Vector2[] uvs = new Vector2[vertices.Length];
        List<int> indices = new List<int>(240);
        for (int step = 0; step < 20; step++)
        {
            float theta = step * Mathf.PI * 2f / 20f;
            float cos = Mathf.Cos(theta);
            float sin = Mathf.Sin(theta);
            vertices[step * 2] = center + right * (cos * outerWidth * 0.5f) + up * (sin * outerHeight * 0.5f);
            vertices[step * 2 + 1] = center + right * (cos * innerWidth * 0.5f) + up * (sin * innerHeight * 0.5f);
            uvs[step * 2] = new Vector2(cos * 0.5f + 0.5f, sin * 0.5f + 0.5f);
            // Inner vertices map to radius 0.32 of the UV disc and outer ones to 0.5, so the
            // texture spans the ring.
            uvs[step * 2 + 1] = new Vector2(cos * 0.32f + 0.5f, sin * 0.32f + 0.5f);
        }
        for (int section = 0; section < 20; section++)
        {
            // The modulo wraps step 19 back to step 0, closing the ring.
            int nextSection = (section + 1) % 20;
            int outer = section * 2;
            int inner = outer + 1;
            int nextOuter = nextSection * 2;
            int nextInner = nextOuter + 1;
            indices.Add(outer);
            indices.Add(nextInner);
            indices.Add(inner);
            indices.Add(outer);
            indices.Add(nextOuter);
            indices.Add(nextInner);
        }
        CreateCaveMeshObject(root, name, vertices, uvs, indices.ToArray(), material, false);
    }

    /// <summary>
    /// Builds a closed box-section slab along the centers, with four corners per section: top-left,
    /// top-right, bottom-left and bottom-right.
    /// </summary>
    private static void CreateContinuousFloorRibbon(Transform root, string name,
        Vector3[] centers, float width, float height, Material material)
    {
        if (centers == null || centers.Length < 2)
        {
            return;
        }
        Vector3[] vertices = new Vector3[centers.Length * 4];
        Vector2[] uvs = new Vector2[vertices.Length];
        List<int> indices = new List<int>((centers.Length - 1) * 24 + 12);
        float length = 0f;
        for (int section = 0; section < centers.Length; section++)
        {
            if (section > 0)
            {
                length += Vector3.Distance(centers[section - 1], centers[section]);
            }
            Vector3 tangent = section == 0
                ? centers[1] - centers[0]
                : section == centers.Length - 1 ? centers[section] - centers[section - 1] : centers[section + 1] - centers[section - 1];
            Quaternion rotation = Quaternion.LookRotation(new Vector3(tangent.x, 0f, tangent.z).normalized, Vector3.up);
            Vector3 right = rotation * Vector3.right;
            Vector3 up = rotation * Vector3.up;
            // The top sits 0.055 below the tunnel floor and reaches 0.515 of the width to each
            // side, slightly past the floor edge at 0.5. This keeps a solid surface under seams in
            // the tunnel mesh.
            Vector3 floorCenter = centers[section] - up * (height * 0.5f + 0.055f);
            int cursor = section * 4;
            vertices[cursor] = floorCenter - right * width * 0.515f;
            vertices[cursor + 1] = floorCenter + right * width * 0.515f;
            // The slab is 0.72 deep below the top corners.
            vertices[cursor + 2] = vertices[cursor] - up * 0.72f;
            vertices[cursor + 3] = vertices[cursor + 1] - up * 0.72f;
            // All four corners share the same v, and the v texture coordinate repeats every 7
            // units of path length.
            float uvY = length / 7f;
            uvs[cursor] = new Vector2(0f, uvY);
            uvs[cursor + 1] = new Vector2(1f, uvY);
            uvs[cursor + 2] = new Vector2(0f, uvY);
            uvs[cursor + 3] = new Vector2(1f, uvY);
        }
        for (int section = 0; section < centers.Length - 1; section++)
        {
            int a = section * 4;
            int b = a + 1;
            int c = a + 2;
            int d = a + 3;
            // e to h are the four corners of the next section, at the same offsets as a to d.
            int e = a + 4;
            int f = a + 5;
            int g = a + 6;
            int h = a + 7;
            // Per gap, in order: top face, bottom face, left side (a, c, g, e), right side (b, d,
            // h, f).
            indices.Add(a); indices.Add(f); indices.Add(b);
            indices.Add(a); indices.Add(e); indices.Add(f);
            indices.Add(c); indices.Add(d); indices.Add(h);
            indices.Add(c); indices.Add(h); indices.Add(g);
            indices.Add(a); indices.Add(g); indices.Add(e);
            indices.Add(a); indices.Add(c); indices.Add(g);
            indices.Add(b); indices.Add(f); indices.Add(h);
            indices.Add(b); indices.Add(h); indices.Add(d);
        }
        // End caps close the first and last cross-section, so the slab is sealed at both ends.
        int entry = 0;
        indices.Add(entry); indices.Add(entry + 1); indices.Add(entry + 3);
        indices.Add(entry); indices.Add(entry + 3); indices.Add(entry + 2);
        int exit = (centers.Length - 1) * 4;
        indices.Add(exit); indices.Add(exit + 3); indices.Add(exit + 1);
        indices.Add(exit); indices.Add(exit + 2); indices.Add(exit + 3);
        CreateCaveMeshObject(root, name + " Solid Continuous Walkable Floor",
            vertices, uvs, indices.ToArray(), material, true);
    }

    /// <summary>
    /// Builds a round chamber as a floor fan, a roof fan, and two annular bands joined by an outer
    /// wall. The wall is left out in sectors that face an exit.
    /// </summary>
    private static void CreateCavernMesh(Transform root, string name,
        Vector3 center, float radius, float height, List<CaveOpening> exits, Material material)
    {
        int seed = StableHash(name);
        // Three seeded phases shift the sine ripples, so each chamber name gets its own outline.
        float phaseA = Noise01(17, 461, seed) * Mathf.PI * 2f;
        float phaseB = Noise01(18, 462, seed) * Mathf.PI * 2f;
        float phaseC = Noise01(19, 463, seed) * Mathf.PI * 2f;
        // Openings that are null, lack a direction, or have zero size are dropped, and a null list
        // is treated as empty.
        CaveOpening[] openings = (exits ?? new List<CaveOpening>()).Where(value => value != null && value.Direction.sqrMagnitude > 0.1f && value.Width > 0f && value.Height > 0f).ToArray();
        // The inner ring sits 5 units inside the radius, but never closer than 4 units to the
        // center.
        float inner = Mathf.Max(4f, radius - 5f);
        List<Vector3> vertices = new List<Vector3>(258);
        List<Vector2> uvs = new List<Vector2>(258);
        // Four vertices per step: inner-radius floor, inner-radius top, outer-radius floor,
        // outer-radius top. 64 steps plus two centers give the 258 reserved.
        for (int step = 0; step < 64; step++)
        {
            float theta = step * Mathf.PI * 2f / 64f;
            Vector3 radial = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
            float profileA = Mathf.Sin(theta * 3f + phaseA) * 0.032f + Mathf.Sin(theta * 5f + phaseB) * 0.018f;
            float profileB = Mathf.Sin(theta * 2f + phaseC) * 0.035f + Mathf.Sin(theta * 4f + phaseB) * 0.016f;
            // The outer outline ripples by profileA; the inner ring follows at 42% of that ripple.
            float outerRadius = radius * (1f + profileA);
            float innerRadius = inner * (1f + profileA * 0.42f);
            float lowSkin = height * (0.49f + profileB);
            float highWallSkin = height * (0.5f + profileB * 0.62f);
            vertices.Add(center + radial * innerRadius + Vector3.down * (height * 0.5f));
            uvs.Add(new Vector2(step / 64f * 9f, inner / 8f));
            vertices.Add(center + radial * innerRadius + Vector3.up * highWallSkin);
            uvs.Add(new Vector2(step / 64f * 9f, height / 7f));
            vertices.Add(center + radial * outerRadius + Vector3.down * (height * 0.5f));
            uvs.Add(new Vector2(step / 64f * 9f, 0f));
            vertices.Add(center + radial * outerRadius + Vector3.up * lowSkin);
            uvs.Add(new Vector2(step / 64f * 9f, height / 7f));
        }
        // Index 256 is the floor center and 257 the roof apex.
        int lowCenter = vertices.Count;
        vertices.Add(center + Vector3.down * (height * 0.5f));
        uvs.Add(new Vector2(0.5f, 0.5f));
        int highCenter = vertices.Count;
        Vector3 roofOffset = new Vector3((Noise01(7, 201, seed) - 0.5f) * radius * 0.14f,
            0f, (Noise01(8, 202, seed) - 0.5f) * radius * 0.14f);
        // The apex rises 0.68 to 0.76 of the height above the center, shifted on x and z by (noise
        // - 0.5) * 0.14 * radius. This breaks the symmetry of the dome.
        vertices.Add(center + roofOffset + Vector3.up * (height * (0.68f + Noise01(9, 203, seed) * 0.08f)));
        uvs.Add(new Vector2(0.5f, 0.5f));
        List<int> indices = new List<int>(64 * 24);
        for (int step = 0; step < 64; step++)
        {
            int next = (step + 1) % 64;
            // outer is step * 4, which is the inner-radius floor vertex, and middleLow and
            // middleHigh are the outer-radius floor and top vertices. The names are kept as they
            // are.
            int outer = step * 4;
            int outerHigh = outer + 1;
            int middleLow = outer + 2;
            int middleHigh = outer + 3;
            int nextOuter = next * 4;
            int nextOuterHigh = nextOuter + 1;
            int nextMiddleLow = nextOuter + 2;
            int nextMiddleHigh = nextOuter + 3;
            float mid = (step + 0.5f) * Mathf.PI * 2f / 64f;
            Vector3 radial = new Vector3(Mathf.Cos(mid), 0f, Mathf.Sin(mid));
            // The sector is tested at its mid-angle, so an exit claims whole steps of 360/64
            // degrees.
            bool isOpening = openings.Any(exit => IsOpeningSector(radial, exit, radius));
            // A floor fan to the inner floor ring and a roof fan to the inner top ring are built
            // for every step, opening or not.
            indices.Add(lowCenter); indices.Add(nextOuter); indices.Add(outer);
            indices.Add(highCenter); indices.Add(outerHigh); indices.Add(nextOuterHigh);
            if (isOpening)
            {
                CaveOpening[] matchedOpenings = openings.Where(exit => IsOpeningSector(radial, exit, radius)).ToArray();
                // For opening sectors, AddOpeningWallBands fills the space between the outer floor
                // and top vertices, appending to the same lists, instead of the plain wall quad.
                AddOpeningWallBands(vertices, uvs, indices, middleLow, middleHigh,
                    nextMiddleLow, nextMiddleHigh, matchedOpenings);
                indices.Add(outer); indices.Add(nextMiddleLow); indices.Add(middleLow);
                indices.Add(outer); indices.Add(nextOuter); indices.Add(nextMiddleLow);
                indices.Add(outerHigh); indices.Add(middleHigh); indices.Add(nextMiddleHigh);
                indices.Add(outerHigh); indices.Add(nextMiddleHigh); indices.Add(nextOuterHigh);
            }
            else
            {
                indices.Add(outer); indices.Add(nextMiddleLow); indices.Add(middleLow);
                indices.Add(outer); indices.Add(nextOuter); indices.Add(nextMiddleLow);
                indices.Add(outerHigh); indices.Add(middleHigh); indices.Add(nextMiddleHigh);
                indices.Add(outerHigh); indices.Add(nextMiddleHigh); indices.Add(nextOuterHigh);
                // Only non-opening steps get this outer wall quad from the outer floor up to the
                // outer top.
                indices.Add(middleLow); indices.Add(nextMiddleHigh); indices.Add(middleHigh);
                indices.Add(middleLow); indices.Add(nextMiddleLow); indices.Add(nextMiddleHigh);
            }
        }
        Volumes.Add(new CaveVolume
        {
            Source = name,
            Center = center,
            Rotation = Quaternion.identity,
            InverseRotation = Quaternion.identity,
            HalfExtents = new Vector3(radius + 1.5f, height * 0.82f, radius + 1.5f),
            WalkableFloorOffset = -height * 0.5f,
            Radial = true
        });
        // Integrity sample for the whole chamber, 1.6 times the inner radius wide, plus four
        // gallery samples below.
        IntegritySamples.Add(new CaveIntegritySample { Source = name, Center = center, Rotation = Quaternion.identity, Width = inner * 1.6f, Height = height, AllowOpenSides = true });
        int chamberNode = NavigationNodes.Count;
        NavigationNodes.Add(center - Vector3.up * (height * 0.5f));
        for (int gallery = 0; gallery < 4; gallery++)
        {
            // Four galleries a quarter turn apart, starting at 0.37 radians and placed at 0.48 of
            // the inner radius.
            float angle = gallery * Mathf.PI * 0.5f + 0.37f;
            IntegritySamples.Add(new CaveIntegritySample { Source = name, Center = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * inner * 0.48f, Rotation = Quaternion.identity, Width = inner * 0.55f, Height = height, AllowOpenSides = true });
            int galleryNode = NavigationNodes.Count;
            NavigationNodes.Add(IntegritySamples[IntegritySamples.Count - 1].Center - Vector3.up * (height * 0.5f));
            // Each gallery node links only to the chamber node, forming a star with no links
            // between galleries.
            NavigationLinks.Add(new Vector2Int(chamberNode, galleryNode));
        }
        Vector3[] terrainVertices = vertices.ToArray();
        int[] terrainIndices = indices.ToArray();
        // The same index array is passed as the walkable set, so every chamber triangle counts as
        // walkable.
        int[] walkableIndices = terrainIndices;
        CreateCaveMeshObject(root, name + " Terrain Chamber", terrainVertices,
            uvs.ToArray(), terrainIndices, material, true, walkableIndices);
        CreateCavernFloorSeal(root, name, center, radius, height, material);
        foreach (CaveOpening exit in openings)
        {
            // A seam liner is built for each valid opening, using both the inner and outer radius.
            CreateOpeningSeamLiner(root, name, center, inner, radius, exit, material);
        }
    }

    /// <summary>
    /// Builds a solid disc 0.85 thick below the chamber floor, reaching 1.25 beyond the outer
    /// radius.
    /// </summary>
    private static void CreateCavernFloorSeal(Transform root, string name,
        Vector3 center, float radius, float height, Material material)
    {
        // Layout: 0 is the top center, 1 to 64 the top ring, 65 the bottom center and 66 to 129
        // the bottom ring.
        Vector3[] vertices = new Vector3[130];
        Vector2[] uvs = new Vector2[vertices.Length];
        List<int> indices = new List<int>(64 * 12);
        // The top sits 0.075 below the chamber floor.
        float floorY = center.y - height * 0.5f - 0.075f;
        vertices[0] = new Vector3(center.x, floorY, center.z);
        uvs[0] = new Vector2(0.5f, 0.5f);
        int lowerCenter = 65;
        vertices[lowerCenter] = vertices[0] + Vector3.down * 0.85f;
        uvs[lowerCenter] = new Vector2(0.5f, 0.5f);
        float sealRadius = radius + 1.25f;
        for (int step = 0; step < 64; step++)
        {
            float theta = step * Mathf.PI * 2f / 64f;
            int outer = step + 1;
            int outerLower = lowerCenter + step + 1;
            vertices[outer] = new Vector3(center.x + Mathf.Cos(theta) * sealRadius,
                floorY, center.z + Mathf.Sin(theta) * sealRadius);
            vertices[outerLower] = vertices[outer] + Vector3.down * 0.85f;
            uvs[outer] = new Vector2(Mathf.Cos(theta) * 0.5f + 0.5f,
                Mathf.Sin(theta) * 0.5f + 0.5f);
            uvs[outerLower] = uvs[outer];
            int nextStep = (step + 1) % 64;
            int nextOuter = nextStep + 1;
            int nextLower = lowerCenter + nextStep + 1;
            // Per step: a top fan triangle, a bottom fan triangle with reversed winding, and a
            // side quad joining the two rings.
            indices.Add(0); indices.Add(nextOuter); indices.Add(outer);
            indices.Add(lowerCenter); indices.Add(outerLower); indices.Add(nextLower);
            indices.Add(outer); indices.Add(nextOuter); indices.Add(nextLower);
            indices.Add(outer); indices.Add(nextLower); indices.Add(outerLower);
        }
        CreateCaveMeshObject(root, name + " Solid Continuous Chamber Floor",
            vertices, uvs, indices.ToArray(), material, true);
    }
}
