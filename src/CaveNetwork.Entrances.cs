/*
 * Clears the ground around generated cave entrances and picks ore surface slots. Water surface
 * meshes get holes cut where terrain above an entrance is confirmed dry, and terrain meshes are
 * rebuilt with tapered cutouts along entrance paths. Resources and named structures near entrance
 * mouths are moved to nearby valid ground. Each replaced water mesh is recorded in
 * OriginalBiomeSurfaces and OwnedWaterMeshes so ReleaseWaterVisual can restore the original and
 * destroy the copy. SelectSurfaceSlots draws a weighted, kind-balanced subset of candidate slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MuckReforged;

internal static partial class CaveNetwork
{
    /// <summary>
    /// Builds one XZ rectangle per entrance, keeps only rectangles whose whole area sits well above
    /// the water, then asks CaveWaterSurfaceClip.Cut to open those windows in each water mesh.
    /// </summary>
    static void CutDryLandWaterApertures(List<Transform> entrances)
    {
        if (World.Instance?.water == null || terrainCollider == null)
            return;
        var waterY = World.Instance.water.position.y;
        var openings = new List<Rect>();
        foreach (var entrance in entrances)
        {
            // Points from the entrance toward the world origin on the XZ plane; at the origin
            // Unity's normalized gives a zero vector, so start and end collapse to the entrance
            // and the window becomes a 14 by 14 square around it.
            var inward = new Vector3(-entrance.position.x, 0f, -entrance.position.z).normalized;
            // Distances along the inward line scale with height above water over AccessSlope; e.g.
            // entrance y=30, water y=10 and a slope of 2 give drySample 20/2-3=7 and transition
            // 30/2+3=18, so the window spans 7 to 18 units inward plus a 7 unit margin.
            var drySample = (entrance.position.y - waterY) / CaveExpansionPlan.AccessSlope - 3f;
            var transition = (entrance.position.y + 10f - waterY) / CaveExpansionPlan.AccessSlope + 3f;
            var start = entrance.position + inward * drySample;
            var end = entrance.position + inward * transition;
            var opening = Rect.MinMaxRect(Math.Min(start.x, end.x) - 7f, Math.Min(start.z, end.z) - 7f,
                Math.Max(start.x, end.x) + 7f, Math.Max(start.z, end.z) + 7f);
            var validated = true;
            // Samples a 2 unit grid over the window, edges included via the 0.01 tolerance; a
            // single ray that misses terrain or lands within 5 units of the water rejects the
            // entire window.
            for (var x = opening.xMin; validated && x <= opening.xMax + 0.01f; x += 2f)
                for (var z = opening.yMin; validated && z <= opening.yMax + 0.01f; z += 2f)
                    validated = terrainCollider.Raycast(new Ray(new Vector3(x, 1200f, z), Vector3.down), out var terrain, 2400f) && terrain.point.y > waterY + 5f;
            if (validated) openings.Add(opening);
        }
        // With no validated window, no mesh is touched.
        if (openings.Count == 0)
            return;
        var cut = 0;
        // Candidates are every MeshFilter under the water object, inactive ones included, plus
        // biome replacement water meshes under BiomeExpansion.Root that carry the name prefix.
        foreach (var filter in World.Instance.water.GetComponentsInChildren<MeshFilter>(true)
            .Concat(BiomeExpansion.Root == null ? Array.Empty<MeshFilter>()
                : BiomeExpansion.Root.GetComponentsInChildren<MeshFilter>(true)
                    .Where(value => value.sharedMesh != null && value.sharedMesh.name.StartsWith("Biome Replacement Water", StringComparison.Ordinal))))
        {
            var original = filter.sharedMesh;
            var replacement = CaveWaterSurfaceClip.Cut(original, filter.transform, openings);
            // A null result leaves that filter's mesh and collider as they were.
            if (replacement == null)
                continue;
            // Recording the original per filter and owning the replacement is what lets
            // ReleaseWaterVisual undo this later.
            OriginalBiomeSurfaces[filter] = original;
            OwnedWaterMeshes.Add(replacement);
            filter.sharedMesh = replacement;
            var collider = filter.GetComponent<MeshCollider>();
            if (collider != null) collider.sharedMesh = replacement;
            cut++;
        }
        Plugin.Log.LogInfo($"Water visual apertures under validated dry land: windows={openings.Count}, meshes={cut}; native water colliders unchanged.");
    }

    /// <summary>
    /// Acts only when the filter still shows a mesh this class owns and an original is recorded;
    /// otherwise it returns without changes.
    /// </summary>
    internal static void ReleaseWaterVisual(MeshFilter filter)
    {
        if (filter == null || !OwnedWaterMeshes.Contains(filter.sharedMesh) ||
            !OriginalBiomeSurfaces.TryGetValue(filter, out var original)) return;
        // The replacement is captured before reassignment because it is needed afterward to update
        // the collider, the bookkeeping and the Destroy call.
        var replacement = filter.sharedMesh;
        filter.sharedMesh = original;
        var collider = filter.GetComponent<MeshCollider>();
        // The collider is restored only if it still shares the replacement, so a collider given
        // some other mesh since then is left alone.
        if (collider != null && collider.sharedMesh == replacement) collider.sharedMesh = original;
        OriginalBiomeSurfaces.Remove(filter);
        OwnedWaterMeshes.Remove(replacement);
        UnityEngine.Object.Destroy(replacement);
    }

    /// <summary>
    /// Copies the source mesh, keeping triangles clear of every cut as they are, and splits each
    /// triangle that touches a cut into 100 sub-triangles, dropping those that fall inside a cut.
    /// Source vertices stay in place, so original indices remain valid.
    /// </summary>
    static Mesh BuildClippedEntranceTerrainMesh(Mesh source, List<Vector2[]> cuts, float startRadius, float endRadius, string name)
    {
        var sourceVertices = source.vertices;
        var sourceUvs = source.uv;
        var sourceColors = source.colors;
        var sourceTriangles = source.triangles;
        var vertices = new List<Vector3>(sourceVertices.Length + 4096);
        vertices.AddRange(sourceVertices);
        // Missing or mismatched UVs are padded with zeros so the UV list always matches the vertex
        // count; colors are kept only when they match exactly.
        var uvs = sourceUvs != null && sourceUvs.Length == sourceVertices.Length
            ? new List<Vector2>(sourceUvs)
            : Enumerable.Repeat(Vector2.zero, sourceVertices.Length).ToList();
        var triangles = new List<int>(sourceTriangles.Length + 8192);
        var colors = sourceColors != null && sourceColors.Length == sourceVertices.Length ? new List<Color>(sourceColors) : null;
        Func<Vector3, Vector2> flat = value => new Vector2(value.x, value.z);
        // Each cut is read as a pair of XZ points, cut[0] as the start and cut[1] as the end, so
        // every entry needs at least two elements.
        Func<Vector2, bool> insideAny = point => cuts.Any(cut => IsInsideTaperedEntranceCut(point, cut[0], cut[1], startRadius, endRadius));
        Action<Vector3, Vector2, Color, Vector3, Vector2, Color, Vector3, Vector2, Color> addTriangle = (a, auv, ac, b, buv, bc, c, cuv, cc) =>
        {
            var fa = flat(a);
            var fb = flat(b);
            var fc = flat(c);
            // A sub-triangle is dropped when any corner or its centroid lies inside any tapered
            // cut.
            if (insideAny(fa) || insideAny(fb) || insideAny(fc) || insideAny((fa + fb + fc) / 3f)) return;
            // Every kept sub-triangle appends three fresh vertices that are never shared, so
            // RecalculateNormals gives these pieces flat, per-face normals.
            var index = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            uvs.Add(auv);
            uvs.Add(buv);
            uvs.Add(cuv);
            if (colors != null)
            {
                colors.Add(ac);
                colors.Add(bc);
                colors.Add(cc);
            }
            triangles.Add(index);
            triangles.Add(index + 1);
            triangles.Add(index + 2);
        };

        // The t + 2 bound ignores a trailing partial triangle if the index count is not a multiple
        // of three.
        for (var t = 0; t + 2 < sourceTriangles.Length; t += 3)
        {
            var ia = sourceTriangles[t];
            var ib = sourceTriangles[t + 1];
            var ic = sourceTriangles[t + 2];
            var a = sourceVertices[ia];
            var b = sourceVertices[ib];
            var c = sourceVertices[ic];
            if (!cuts.Any(cut => TriangleIntersectsTaperedEntranceCut(flat(a), flat(b), flat(c), cut[0], cut[1], startRadius, endRadius)))
            {
                triangles.Add(ia);
                triangles.Add(ib);
                triangles.Add(ic);
                continue;
            }
            // UVs fall back to zero when the index lies outside the source UV array.
            var auv = sourceUvs != null && ia < sourceUvs.Length ? sourceUvs[ia] : Vector2.zero;
            var buv = sourceUvs != null && ib < sourceUvs.Length ? sourceUvs[ib] : Vector2.zero;
            var cuv = sourceUvs != null && ic < sourceUvs.Length ? sourceUvs[ic] : Vector2.zero;
            // Maps grid coordinates to barycentric points on the triangle; point(0,0) is a,
            // point(10,0) is b and point(0,10) is c.
            Func<int, int, Vector3> point = (i, j) =>
            {
                var u = i / 10f;
                var v = j / 10f;
                return a + (b - a) * u + (c - a) * v;
            };
            Func<int, int, Vector2> uv = (i, j) =>
            {
                var u = i / 10f;
                var v = j / 10f;
                return auv + (buv - auv) * u + (cuv - auv) * v;
            };
            Func<int, int, Color> color = (i, j) =>
            {
                if (colors == null)
                    return Color.clear;
                var u = i / 10f;
                var v = j / 10f;
                // sourceColors can be indexed directly here because colors is non-null only when
                // its length equals the vertex count.
                return sourceColors[ia] + (sourceColors[ib] - sourceColors[ia]) * u + (sourceColors[ic] - sourceColors[ia]) * v;
            };
            // For each row i, j < 10 - i adds 55 upright cells in total, and i + j < 9 adds 45
            // inverted cells between them, covering the triangle with 100 pieces.
            for (var i = 0; i < 10; i++)
                for (var j = 0; j < 10 - i; j++)
                {
                    addTriangle(point(i, j), uv(i, j), color(i, j), point(i + 1, j), uv(i + 1, j), color(i + 1, j), point(i, j + 1), uv(i, j + 1), color(i, j + 1));
                    if (i + j < 9)
                        addTriangle(point(i + 1, j), uv(i + 1, j), color(i + 1, j), point(i + 1, j + 1), uv(i + 1, j + 1), color(i + 1, j + 1), point(i, j + 1), uv(i, j + 1), color(i, j + 1));
                }
        }

        var result = new Mesh { name = name };
        // Vertex counts beyond 65535 overflow 16-bit indices, so the mesh switches to 32-bit
        // indices.
        if (vertices.Count > 65535) result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        result.SetVertices(vertices);
        result.SetUVs(0, uvs);
        if (colors != null) result.SetColors(colors);
        result.SetTriangles(triangles, 0);
        result.RecalculateNormals();
        result.RecalculateBounds();
        return result;
    }

    /// <summary>
    /// The projection is clamped to the segment; a near-zero-length segment reduces to the distance
    /// from the start point.
    /// </summary>
    static float DistanceToSegmentSquared(Vector2 point, Vector2 start, Vector2 end)
    {
        var direction = end - start;
        var length = direction.sqrMagnitude;
        if (length < 0.0001f)
            return (point - start).sqrMagnitude;
        var t = Mathf.Clamp01(Vector2.Dot(point - start, direction) / length);
        return (point - (start + direction * t)).sqrMagnitude;
    }

    /// <summary>
    /// Tests a capsule whose radius eases from startRadius to endRadius with a smoothstep of the
    /// projection parameter; e.g. radii 4 and 10 give 7 at t=0.5 and 4+6*0.15625=4.9375 at t=0.25.
    /// </summary>
    static bool IsInsideTaperedEntranceCut(Vector2 point, Vector2 start, Vector2 end, float startRadius, float endRadius)
    {
        var direction = end - start;
        var length = direction.sqrMagnitude;
        // A degenerate cut is treated as a circle of startRadius.
        if (length < 0.0001f)
            return (point - start).sqrMagnitude <= startRadius * startRadius;
        var t = Mathf.Clamp01(Vector2.Dot(point - start, direction) / length);
        var blend = t * t * (3f - 2f * t);
        var radius = Mathf.Lerp(startRadius, endRadius, blend);
        var nearest = start + direction * t;
        return (point - nearest).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Uses three stages: an early reject when bounding boxes miss by more than the larger radius,
    /// then seven sample points of the triangle, then 13 points along the cut axis checked against
    /// the triangle. The last stage catches a narrow cut crossing a large triangle without
    /// containing any of its samples.
    /// </summary>
    static bool TriangleIntersectsTaperedEntranceCut(Vector2 a, Vector2 b, Vector2 c, Vector2 start, Vector2 end, float startRadius, float endRadius)
    {
        var maximumRadius = Mathf.Max(startRadius, endRadius);
        var minimum = new Vector2(Mathf.Min(a.x, Mathf.Min(b.x, c.x)), Mathf.Min(a.y, Mathf.Min(b.y, c.y)));
        var maximum = new Vector2(Mathf.Max(a.x, Mathf.Max(b.x, c.x)), Mathf.Max(a.y, Mathf.Max(b.y, c.y)));
        if (maximum.x < Mathf.Min(start.x, end.x) - maximumRadius || minimum.x > Mathf.Max(start.x, end.x) + maximumRadius ||
            maximum.y < Mathf.Min(start.y, end.y) - maximumRadius || minimum.y > Mathf.Max(start.y, end.y) + maximumRadius)
            return false;
        var centroid = (a + b + c) / 3f;
        foreach (var sample in new[] { a, b, c, centroid, (a + b) * 0.5f, (b + c) * 0.5f, (c + a) * 0.5f })
            if (IsInsideTaperedEntranceCut(sample, start, end, startRadius, endRadius))
                return true;

        const int samples = 12;
        for (var i = 0; i <= samples; i++)
        {
            var along = i / (float)samples;
            var blend = along * along * (3f - 2f * along);
            var center = Vector2.Lerp(start, end, along);
            var radius = Mathf.Lerp(startRadius, endRadius, blend);
            if (DistanceToTriangleSquared(center, a, b, c) <= radius * radius)
                return true;
        }
        return false;
    }

    /// <summary>
    /// When all three edge cross products share a sign or are zero, the point lies inside or on the
    /// triangle, whatever its winding, and the distance is zero; otherwise it is the nearest of the
    /// three edge distances.
    /// </summary>
    static float DistanceToTriangleSquared(Vector2 point, Vector2 a, Vector2 b, Vector2 c)
    {
        var d1 = Cross(b - a, point - a);
        var d2 = Cross(c - b, point - b);
        var d3 = Cross(a - c, point - c);
        var hasNegative = d1 < 0f || d2 < 0f || d3 < 0f;
        var hasPositive = d1 > 0f || d2 > 0f || d3 > 0f;
        if (!(hasNegative && hasPositive))
            return 0f;
        return Mathf.Min(DistanceToSegmentSquared(point, a, b), Mathf.Min(DistanceToSegmentSquared(point, b, c), DistanceToSegmentSquared(point, c, a)));
    }

    /// <summary>
    /// Z component of the 2D cross product; its sign tells which side of a directed edge the second
    /// vector lies on.
    /// </summary>
    static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

    static void ClearEntranceObstacles(List<Transform> entrances)
    {
        if (ResourceManager.Instance?.list == null)
            return;
        // Iterates a copy so that changes to the resource list cannot disturb the loop.
        foreach (var resource in ResourceManager.Instance.list.ToArray())
        {
            // Skips null entries, resources more than 22 units horizontally from every entrance,
            // biome-owned objects and anything registered as a build.
            if (resource.Value == null ||
                entrances.All(entrance => HorizontalDistance(entrance.position, resource.Value.transform.position) > 22f) ||
                BiomeExpansion.OwnsObject(resource.Key) ||
                (ResourceManager.Instance.builds != null && ResourceManager.Instance.builds.ContainsKey(resource.Key)))
            {
                continue;
            }
            var hitable = resource.Value.GetComponentInChildren<HitableResource>();
            // Resources within 85 units of a native cave stay put, and only objects with a
            // HitableResource are moved.
            var isNativeResource = NativeCavePositions.Any(point => HorizontalDistance(point, resource.Value.transform.position) < 85f);
            if (!isNativeResource && hitable != null)
                TryRelocateEntranceResource(resource.Value, entrances, resource.Key);
        }
        // Pushes the moved transforms to the physics scene so later raycasts and overlaps see the
        // new positions.
        Physics.SyncTransforms();
    }

    static void ClearEntranceStructures(Transform caveRoot, List<Transform> entrances)
    {
        if (caveRoot == null || entrances == null || entrances.Count == 0)
            return;
        var roots = new HashSet<GameObject>();
        foreach (var entrance in entrances.Where(value => value != null))
        {
            // Trigger colliders are ignored; colliders inside the cave, on map displays or on
            // hitable resources are skipped.
            foreach (var collider in Physics.OverlapSphere(entrance.position, 25f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (collider == null || collider.transform.IsChildOf(caveRoot) ||
                    collider.GetComponentInParent<MapDisplay>() != null ||
                    collider.GetComponentInParent<HitableResource>() != null)
                {
                    continue;
                }
                var root = FindEntranceStructureRoot(collider.transform);
                // The set makes sure a structure reached from several entrances or colliders is
                // relocated only once.
                if (root == null || !roots.Add(root.gameObject))
                    continue;
                if (TryRelocateStructureOutsideEntrance(root.position, (LayerMask)Physics.DefaultRaycastLayers, out var hit))
                {
                    StructureOrientationFixes.PreserveRotationAndPlaceAtGround(root.gameObject, hit.point);
                    Plugin.Log.LogInfo($"Relocated {root.name} away from a generated cave mouth.");
                }
            }
        }
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Walks from the collider up to the scene root and keeps the last match, so the topmost
    /// ancestor with a keyword wins; e.g. Camp/Tent/Mesh returns Camp, and a chain with no keyword
    /// returns null.
    /// </summary>
    static Transform FindEntranceStructureRoot(Transform value)
    {
        Transform match = null;
        for (var current = value; current != null; current = current.parent)
        {
            var name = current.name ?? string.Empty;
            if (name.IndexOf("Tent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("House", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Hut", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Camp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Tower", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Structure", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Totem", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                match = current;
            }
            if (current.parent == null)
                break;
        }
        return match;
    }

    static bool TryRelocateEntranceResource(GameObject resource, List<Transform> entrances, int resourceId)
    {
        if (BiomeExpansion.OwnsObject(resourceId))
            return false;
        var entrance = entrances.Where(value => value != null)
            .OrderBy(value => HorizontalDistance(value.position, resource.transform.position))
            .FirstOrDefault();
        if (entrance == null)
            return false;
        // Pushes outward from the world origin through the nearest entrance; an entrance at the
        // origin falls back to Vector3.back.
        var radial = new Vector3(entrance.position.x, 0f, entrance.position.z).normalized;
        if (radial.sqrMagnitude < 0.1f)
            radial = Vector3.back;
        var lateral = Vector3.Cross(Vector3.up, radial).normalized;
        // Tries up to 12 spots: distance 26, 33 or 40 in groups of four attempts, lateral offset
        // 8, 14, 20 or 26, with the side flipping on the parity of resourceId + attempt; e.g. id 0
        // on attempt 5 gives distance 33 and offset +14.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            var side = ((resourceId + attempt) & 1) == 0 ? -1f : 1f;
            var distance = 26f + (attempt / 4) * 7f;
            var lateralDistance = side * (8f + (attempt % 4) * 6f);
            var candidate = entrance.position + radial * distance + lateral * lateralDistance;
            // A spot is rejected when no terrain is found below it, the ground height maps to
            // water, the slope exceeds about 52 degrees (normal dot up below 0.62) or the hit is
            // within 22 units of any entrance.
            if (!StructureOrientationFixes.TryTerrainBelow(candidate, (LayerMask)Physics.DefaultRaycastLayers, out var hit) ||
                WorldUtility.WorldHeightToBiome(hit.point.y) == TextureData.TerrainType.Water ||
                Vector3.Dot(hit.normal, Vector3.up) < 0.62f ||
                entrances.Any(value => value != null && HorizontalDistance(value.position, hit.point) < 22f))
            {
                continue;
            }
            resource.transform.position = hit.point + Vector3.up * 0.06f;
            return true;
        }
        return false;
    }

    static List<CaveOreSurfaceSlot> SelectSurfaceSlots(List<CaveOreSurfaceSlot> candidates, int desired)
    {
        // With no more candidates than wanted, the same list is returned unchanged.
        if (candidates.Count <= desired)
            return candidates;

        var seed = GameManager.GetSeed();
        var grouped = candidates
            .GroupBy(candidate => candidate.Kind)
            .ToDictionary(group => group.Key, group => new Queue<CaveOreSurfaceSlot>(
                SpreadSurfaceSlots(group.ToList(), desired, seed ^ ((int)group.Key + 1) * 7919)));
        var counts = grouped.Keys.ToDictionary(kind => kind, _ => 0);
        var selected = new List<CaveOreSurfaceSlot>(desired);

        while (selected.Count < desired)
        {
            // Greedily picks the kind with the lowest (count + 1) / weight, breaking ties by kind
            // order; e.g. weights A=2 and B=1 pick A first (0.5 vs 1), then tie at 1.0.
            var kind = grouped
                .Where(entry => entry.Value.Count > 0)
                .OrderBy(entry => (counts[entry.Key] + 1f) / CaveSurfaceWeight(entry.Key))
                .ThenBy(entry => entry.Key)
                .Select(entry => entry.Key)
                .FirstOrDefault();
            // FirstOrDefault yields a default kind once every queue is empty; this check stops the
            // loop then, so fewer than desired slots can be returned.
            if (!grouped.TryGetValue(kind, out var queue) || queue.Count == 0)
                break;
            selected.Add(queue.Dequeue());
            counts[kind]++;
        }
        return selected;
    }
}
