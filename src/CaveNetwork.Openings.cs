/*
 * Builds the geometry that joins cave chambers to the outside world: wall bands with gaps at
 * opening heights, connector tunnels with floor ribbons and roof seals, rock collars and blends
 * around each exit, and a pass that carves terrain triangles away at each entrance. The rock and
 * mesh helpers turn vertex and triangle lists into GameObjects on the "Ground" layer when that
 * layer exists, with two-sided render meshes and optional separate collision triangle lists.
 * StableHash and Noise01 give repeatable variation per name or direction, so the same inputs
 * rebuild the same shapes and object names. The seam liner appends to the shared NavigationNodes
 * and NavigationLinks lists and links its new chain to the nearest nodes already present, so it
 * relies on chamber nodes being added first. CreateCaveMeshObject registers extra colliders in
 * OrePlacementQueries, which ClearOrePlacementQueries destroys and empties.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Steamworks;
using BepInEx;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace MuckReforged
{
    internal static partial class CaveNetwork
    {
        /// <summary>
        /// Splits the quad between the left edge (leftBottom to leftTop) and the right edge into
        /// horizontal bands, and emits a quad only for bands whose mid-height lies outside every
        /// opening's vertical span, leaving holes where openings pass through. Each band appends
        /// four new vertices instead of reusing the corner indices, so each band carries its own
        /// UVs.
        /// </summary>
        private static void AddOpeningWallBands(
            List<Vector3> vertices,
            List<Vector2> uvs,
            List<int> triangles,
            int leftBottom,
            int leftTop,
            int rightBottom,
            int rightTop,
            CaveOpening[] openings)
        {
            Vector3 lowerLeft = vertices[leftBottom];
            Vector3 upperLeft = vertices[leftTop];
            Vector3 lowerRight = vertices[rightBottom];
            Vector3 upperRight = vertices[rightTop];
            // With eight bands each one covers an eighth of the edge; band 3, for example, spans
            // u0 = 0.375 to u1 = 0.5.
            const int bands = 8;

            for (int band = 0; band < bands; band++)
            {
                float u0 = band / (float)bands;
                float u1 = (band + 1f) / (float)bands;
                Vector3 leftLower = Vector3.Lerp(lowerLeft, upperLeft, u0);
                Vector3 rightLower = Vector3.Lerp(lowerRight, upperRight, u0);
                Vector3 leftUpper = Vector3.Lerp(lowerLeft, upperLeft, u1);
                Vector3 rightUpper = Vector3.Lerp(lowerRight, upperRight, u1);
                // Averaging all four band corners gives the band's mid-height even when the left
                // and right edges sit at different heights.
                float middleY = (leftLower.y + rightLower.y + leftUpper.y + rightUpper.y) * 0.25f;
                // The span is AxisOrigin.y plus or minus 0.54 of Height, slightly more than half
                // the opening; e.g. AxisOrigin.y = 10 and Height = 6 skip bands centred from 6.76
                // to 13.24. With an empty openings array Any is false and every band is kept.
                bool withinAnyOpening = openings.Any(opening =>
                    middleY >= opening.AxisOrigin.y - opening.Height * 0.54f &&
                    middleY <= opening.AxisOrigin.y + opening.Height * 0.54f);
                if (withinAnyOpening) continue;

                // start is the index of the first of the four vertices added below, so the
                // triangle indices refer to this band only.
                int start = vertices.Count;
                vertices.Add(leftLower);
                vertices.Add(rightLower);
                vertices.Add(leftUpper);
                vertices.Add(rightUpper);
                // U follows the band's position up the edge, V is 0 on the left edge and 1 on the
                // right.
                uvs.Add(new Vector2(u0, 0f));
                uvs.Add(new Vector2(u0, 1f));
                uvs.Add(new Vector2(u1, 0f));
                uvs.Add(new Vector2(u1, 1f));
                // The triangles (start, start+3, start+2) and (start, start+1, start+3) cover the
                // quad with one winding throughout.
                triangles.Add(start);
                triangles.Add(start + 3);
                triangles.Add(start + 2);
                triangles.Add(start);
                triangles.Add(start + 1);
                triangles.Add(start + 3);
            }
        }

        /// <summary>
        /// Builds the connector for one opening: a tunnel mesh, a walkable floor ribbon and a roof
        /// block along the same start and end distances, then lays a chain of navigation nodes
        /// through it.
        /// </summary>
        private static void CreateOpeningSeamLiner(
            Transform root,
            string chamberName,
            Vector3 center,
            float innerRadius,
            float radius,
            CaveOpening opening,
            Material material)
        {
            // Normalising first makes the horizontal length below a pure measure of slope, between
            // 0 and 1.
            Vector3 direction = opening.Direction.normalized;
            Vector3 horizontalDirection = new Vector3(direction.x, 0f, direction.z);
            float denominator = horizontalDirection.magnitude;
            // A horizontal length under 0.1 means the direction is nearly vertical; dividing by it
            // would give huge distances, so such openings get no liner.
            if (denominator < 0.1f) return;

            // The terrain cut reaches the cave's inner radius along the horizontal terrain normal.
            // Start the native tunnel outside that contact point instead of burying it inside the same
            // radial layer that directly frames the pit. The same start preserves the invisible
            // walkable floor bridge, while a roof seal prevents the shallow diagonal connector
            // from revealing daylight between terrain and a cave.
            float startDistance = Mathf.Max(0f, innerRadius - 2.5f) / denominator;
            // Dividing by the horizontal length turns radial distances into distances along the
            // sloped direction with the same horizontal reach; e.g. innerRadius 20, radius 30 and
            // a length of 0.8 give start 21.875 and end 41.25.
            float endDistance = (radius + 3f) / denominator;
            Vector3 axisOrigin = opening.AxisOrigin;
            // If the axis origin lies farther from the centre than about 0.67 of the radius (the
            // square root of 0.45), the chamber centre is used instead.
            if ((axisOrigin - center).sqrMagnitude > radius * radius * 0.45f) axisOrigin = center;
            // up is the local up of a frame looking along direction, scaled to 0.6, so the tunnel
            // is lifted at right angles to its slope.
            Vector3 up = Quaternion.LookRotation(direction, Vector3.up) * Vector3.up * 0.6f;
            // Hashing the direction text gives a name suffix that stays the same on every rebuild
            // for the same opening direction.
            int openingSeed = StableHash(opening.Direction.ToString());
            // The tunnel is 1.6 wider and 1.2 taller than the opening so it overlaps the opening's
            // edges.
            CreateTunnelMesh(
                root,
                chamberName + " Opening Seam Liner " + openingSeed,
                axisOrigin + direction * startDistance + up,
                axisOrigin + direction * endDistance + up,
                opening.Width + 1.6f,
                opening.Height + 1.2f,
                material,
                false,
                false,
                false);
            CreateOpeningFloorBridge(
                root,
                chamberName,
                axisOrigin,
                direction,
                opening.Width,
                opening.Height,
                startDistance,
                endDistance,
                material);
            CreateOpeningCeilingSeal(
                root,
                chamberName,
                axisOrigin,
                direction,
                opening.Width,
                opening.Height,
                startDistance,
                endDistance,
                material);

            // nodeStart marks where this opening's nodes will begin; only the nodes that were
            // already present are searched for nearest neighbours.
            int nodeStart = NavigationNodes.Count;
            // The nearest earlier node to the axis origin is found by sorting all earlier indices
            // by squared distance; with no earlier nodes the value is -1 and no inner link is
            // made.
            int centerNode = nodeStart > 0
                ? Enumerable.Range(0, nodeStart).OrderBy(index => (NavigationNodes[index] - axisOrigin).sqrMagnitude).First()
                : -1;
            // The outer end point matches the tunnel's far end, before the 0.6 lift.
            Vector3 outerPoint = axisOrigin + direction * endDistance;
            int outerCenterNode = nodeStart > 0
                ? Enumerable.Range(0, nodeStart).OrderBy(index => (NavigationNodes[index] - outerPoint).sqrMagnitude).First()
                : -1;
            int previousNode = -1;
            // Nodes are placed every 6 units from the axis origin out to endDistance, and the 0.01
            // tolerance lets an exact multiple land on the end; e.g. endDistance 41.25 gives seven
            // nodes, at 0, 6 and so on up to 36.
            for (float distance = 0f; distance <= endDistance + 0.01f; distance += 6f)
            {
                int node = NavigationNodes.Count;
                // Lowering by half the opening height puts the nodes at floor level instead of on
                // the axis.
                NavigationNodes.Add(axisOrigin + direction * distance - Vector3.up * (opening.Height * 0.5f));
                // Only the first node links to the inner nearest node; each later node links to
                // the node before it.
                if (previousNode < 0 && centerNode >= 0) NavigationLinks.Add(new Vector2Int(centerNode, node));
                if (previousNode >= 0) NavigationLinks.Add(new Vector2Int(previousNode, node));
                previousNode = node;
            }
            // Closes the chain by linking its last node to the earlier node nearest the outer end
            // point, which may be the same node the chain started from.
            if (previousNode >= 0 && outerCenterNode >= 0 && previousNode != outerCenterNode)
                NavigationLinks.Add(new Vector2Int(previousNode, outerCenterNode));
        }

        /// <summary>
        /// Lays a three-point floor ribbon along the axis from 0.8 before startDistance (never
        /// behind the origin) to 0.8 past endDistance, 10% wider than the opening.
        /// </summary>
        private static void CreateOpeningFloorBridge(
            Transform root,
            string chamberName,
            Vector3 axisOrigin,
            Vector3 direction,
            float width,
            float height,
            float startDistance,
            float endDistance,
            Material material)
        {
            // A near-zero direction falls back to world forward, so the points below never
            // collapse onto the origin.
            Vector3 unitDirection = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            Vector3[] floorPoints =
            {
                axisOrigin + unitDirection * Mathf.Max(0f, startDistance - 0.8f),
                axisOrigin + unitDirection * ((startDistance + endDistance) * 0.5f),
                axisOrigin + unitDirection * (endDistance + 0.8f)
            };
            CreateContinuousFloorRibbon(
                root,
                chamberName + " Seam Walkable Floor " + StableHash(direction.ToString()),
                floorPoints,
                width * 1.1f,
                height,
                material);
        }

        /// <summary>
        /// Places a thin roof block, 0.24 thick, midway between the start and end distances, raised
        /// half the opening height plus 0.18 along the connector's own up; it is 1.8 wider and 1.5
        /// longer than the span it covers.
        /// </summary>
        private static void CreateOpeningCeilingSeal(
            Transform root,
            string chamberName,
            Vector3 axisOrigin,
            Vector3 direction,
            float width,
            float height,
            float startDistance,
            float endDistance,
            Material material)
        {
            // LookRotation lines the block's length up with direction, so the block tilts with a
            // sloped connector.
            Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
            Vector3 up = rotation * Vector3.up;
            // Both the midpoint and the rise use the connector's frame, so the seal stays just
            // above the tunnel roof whatever the slope.
            Vector3 position = axisOrigin + direction * ((startDistance + endDistance) * 0.5f) +
                up * (height * 0.5f + 0.18f);
            CreateOrientedBlock(
                root,
                chamberName + " Opening Ceiling Seal " + StableHash(direction.ToString()),
                position,
                new Vector3(width + 1.8f, 0.24f, endDistance - startDistance + 1.5f),
                rotation,
                material,
                false,
                true);
        }

        /// <summary>
        /// Tests whether a radial direction falls inside the angular wedge that an opening cuts
        /// through a ring of radius apertureRadius.
        /// </summary>
        private static bool IsOpeningSector(Vector3 radial, CaveOpening opening, float apertureRadius)
        {
            Vector3 flatDirection = new Vector3(opening.Direction.x, 0f, opening.Direction.z);
            // A near-vertical opening has no horizontal wedge and never matches.
            if (flatDirection.sqrMagnitude < 0.01f) return false;
            flatDirection.Normalize();
            // The half angle is the arcsine of the opening's half-width (0.56 of Width plus 0.4)
            // over the radius, with the ratio clamped to 0.08 to 0.94 so the arcsine stays
            // defined; e.g. Width 6 and radius 10 give 0.376, about 22.1 degrees.
            float halfAngle = Mathf.Asin(Mathf.Clamp((opening.Width * 0.56f + 0.4f) / apertureRadius, 0.08f, 0.94f)) * Mathf.Rad2Deg;
            return Vector3.Angle(radial, flatDirection) <= halfAngle;
        }

        /// <summary>
        /// Scatters four noise-shaped rocks around an exit: i = 0 and 1 on one side, 2 and 3 on the
        /// other, with even i low and odd i high.
        /// </summary>
        private static void CreateNaturalOpeningBlend(
            Transform root,
            string chamberName,
            Vector3 center,
            float radius,
            float height,
            float exitWidth,
            Vector3 direction,
            Material material)
        {
            // side is horizontal and at right angles to direction, so rocks spread across the
            // exit's width.
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
            // Seeding from chamber name plus direction makes each exit's rocks repeatable between
            // builds yet different from other exits.
            int seed = StableHash(chamberName + direction.ToString());
            for (int i = 0; i < 4; i++)
            {
                // Each side's offset is 0.48 to 0.66 of exitWidth; the Noise01 channels 131 to 139
                // give each property of a rock its own value.
                float horizontal = (i < 2 ? -1f : 1f) * (exitWidth * (0.48f + Noise01(i, 131, seed) * 0.18f));
                float vertical = i % 2 == 0
                    ? -height * 0.27f
                    : height * (0.25f + Noise01(i, 132, seed) * 0.12f);
                // Depth ranges from 1.2 inside the radius to 1.3 beyond it.
                Vector3 position = center +
                    direction * (radius - 1.2f + Noise01(i, 133, seed) * 2.5f) +
                    side * horizontal +
                    Vector3.up * vertical;
                Vector3 scale = new Vector3(
                    2.2f + Noise01(i, 134, seed) * 2.5f,
                    2.5f + Noise01(i, 135, seed) * 3.4f,
                    3f + Noise01(i, 136, seed) * 2.7f);
                // The roll sign follows the side, so the two pairs lean in mirrored directions.
                Quaternion pieceRotation = rotation * Quaternion.Euler(
                    (Noise01(i, 137, seed) - 0.5f) * 26f,
                    (Noise01(i, 138, seed) - 0.5f) * 34f,
                    (i < 2 ? -1f : 1f) * (7f + Noise01(i, 139, seed) * 15f));
                // The last argument turns off the collider, so these rocks are only visual.
                CreateLowPolyRock(
                    root,
                    chamberName + " Natural Opening Blend " + i + " " + seed,
                    position,
                    scale,
                    pieceRotation,
                    material,
                    false);
            }
        }

        /// <summary>
        /// Frames an exit with two side rocks and a three-rock crown at 0.96 of the radius, using
        /// fixed sizes and mirrored tilts instead of noise.
        /// </summary>
        private static void CreateCaveOpeningCollar(
            Transform root,
            string chamberName,
            Vector3 center,
            float radius,
            float height,
            float exitWidth,
            Vector3 direction,
            Material material)
        {
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
            // opening is the centre of the exit frame, just inside the wall radius.
            Vector3 opening = center + direction * (radius * 0.96f);
            float collarWidth = exitWidth * 0.56f;
            float sideHeight = height * 0.62f;
            // sign takes only -1 and 1, placing side rocks at plus or minus 0.56 of exitWidth and
            // 0.17 of the height below the frame centre.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 position = opening +
                    side * (sign * collarWidth) +
                    Vector3.down * (height * 0.17f);
                CreateLowPolyRock(
                    root,
                    chamberName + " Opening Side " + sign + " " + StableHash(direction.ToString()),
                    position,
                    new Vector3(3.2f, sideHeight, 4.6f),
                    rotation * Quaternion.Euler(sign * 4f, sign * 8f, sign * 3f),
                    material,
                    false);
            }

            // Crown rocks sit at -0.34, 0 and +0.34 of exitWidth, the middle one higher (0.43
            // against 0.35 of the height), forming an arch.
            for (int i = -1; i <= 1; i++)
            {
                float horizontal = i * exitWidth * 0.34f;
                float vertical = height * (i == 0 ? 0.43f : 0.35f);
                Vector3 position = opening + side * horizontal + Vector3.up * vertical;
                CreateLowPolyRock(
                    root,
                    chamberName + " Opening Crown " + i + " " + StableHash(direction.ToString()),
                    position,
                    new Vector3(4.4f, 3.4f, 4.5f),
                    rotation * Quaternion.Euler(i * 5f, i * 9f, i * 8f),
                    material,
                    false);
            }
        }


        /// <summary>
        /// Drops each triangle whose three vertices all lie above upperCutoff; a triangle with any
        /// vertex at or below it is kept whole, and indices past the last full triple are dropped.
        /// </summary>
        private static int[] FilterUpperCollisionTriangles(Vector3[] vertices, int[] triangles, float upperCutoff)
        {
            var filtered = new List<int>(triangles.Length);
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                if (vertices[a].y > upperCutoff && vertices[b].y > upperCutoff && vertices[c].y > upperCutoff)
                    continue;
                filtered.Add(a); filtered.Add(b); filtered.Add(c);
            }
            return filtered.ToArray();
        }

        /// <summary>
        /// The render mesh is made two-sided by duplicating the vertices and adding a reversed copy
        /// of every triangle; RecalculateNormals then gives each copy normals facing the opposite
        /// way. The collider keeps the original one-sided vertices, with an optionally reduced
        /// triangle list.
        /// </summary>
        private static void CreateCaveMeshObject(Transform root, string name, Vector3[] vertices, Vector2[] uvs, int[] triangles, Material material, bool addCollider = true, int[] collisionTriangles = null)
        {
            int count = vertices.Length;
            var doubled = new Vector3[count * 2];
            var doubledUvs = new Vector2[count * 2];
            Array.Copy(vertices, 0, doubled, 0, count);
            // The second copy fills indices count to 2·count−1, so the reversed triangles add
            // count to each index.
            Array.Copy(vertices, 0, doubled, count, count);
            // UVs are copied only when their count matches the vertices; otherwise doubledUvs
            // stays all zero.
            if (uvs != null && uvs.Length == count)
            {
                Array.Copy(uvs, 0, doubledUvs, 0, count);
                Array.Copy(uvs, 0, doubledUvs, count, count);
            }
            var doubledTriangles = new int[triangles.Length * 2];
            Array.Copy(triangles, doubledTriangles, triangles.Length);
            int cursor = triangles.Length;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                // Swapping the second and third index reverses the winding; with count 100, the
                // triangle (0, 1, 2) becomes (100, 102, 101).
                doubledTriangles[cursor++] = triangles[i] + count;
                doubledTriangles[cursor++] = triangles[i + 2] + count;
                doubledTriangles[cursor++] = triangles[i + 1] + count;
            }
            var mesh = new Mesh { name = name + " Two Sided Mesh" };
            mesh.vertices = doubled;
            mesh.uv = doubledUvs;
            mesh.triangles = doubledTriangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var meshObject = new GameObject(name);
            meshObject.transform.SetParent(root);
            // NameToLayer returns -1 when no layer has that name, and the object then keeps its
            // default layer.
            int groundLayer = LayerMask.NameToLayer("Ground");
            if (groundLayer >= 0)
            {
                meshObject.layer = groundLayer;
            }
            meshObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = meshObject.AddComponent<MeshRenderer>();
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            if (addCollider)
            {
                var colliderMesh = new Mesh { name = name + " Collision Mesh" };
                colliderMesh.vertices = vertices;
                colliderMesh.uv = uvs;
                // Without collisionTriangles the collider uses every triangle.
                colliderMesh.triangles = collisionTriangles ?? triangles;
                colliderMesh.RecalculateNormals();
                colliderMesh.RecalculateBounds();
                meshObject.AddComponent<MeshCollider>().sharedMesh = colliderMesh;
                // When the collision list is shorter, a child collider with every triangle is
                // added and listed in OrePlacementQueries, so the full surface can still be hit by
                // queries where the main collider is trimmed.
                if (collisionTriangles != null && collisionTriangles.Length < triangles.Length)
                {
                    var query = new GameObject(name + " Ore Placement Query");
                    // Passing false keeps an identity local transform, so the child's collider
                    // lines up with its parent's mesh.
                    query.transform.SetParent(meshObject.transform, false);
                    if (groundLayer >= 0)
                    {
                        query.layer = groundLayer;
                    }
                    var queryMesh = new Mesh
                    {
                        name = name + " Ore Placement Query Mesh",
                        vertices = vertices,
                        uv = uvs,
                        triangles = triangles
                    };
                    queryMesh.RecalculateNormals();
                    queryMesh.RecalculateBounds();
                    var collider = query.AddComponent<MeshCollider>();
                    collider.sharedMesh = queryMesh;
                    OrePlacementQueries.Add(collider);
                }
            }
        }

        /// <summary>
        /// Disabling each collider takes it out of physics at once, while Destroy only removes the
        /// object at the end of the frame; SyncTransforms then pushes pending transform changes to
        /// the physics scene.
        /// </summary>
        private static void ClearOrePlacementQueries()
        {
            foreach (var query in OrePlacementQueries)
                if (query != null)
                {
                    query.enabled = false;
                    UnityEngine.Object.Destroy(query.gameObject);
                }
            OrePlacementQueries.Clear();
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Builds a closed rock from three rings of eight points plus an apex and a floor point
        /// inside roughly a unit box, then scales each vertex. Every face gets its own three
        /// vertices, which gives flat shading: 8 segments × 6 faces × 3 = 144 vertices, the
        /// capacity used below. The seed comes from the name, so the same name always yields the
        /// same shape.
        /// </summary>
        private static void CreateLowPolyRock(Transform root, string name, Vector3 position, Vector3 scale, Quaternion rotation, Material material, bool collider = true)
        {
            int seed = StableHash(name);
            var upper = new Vector3[8];
            var middle = new Vector3[8];
            var lower = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * 2f / 8f;
                float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                // The middle ring is widest (0.46 to 0.53) and the top and bottom rings narrower,
                // giving the rock a bulge.
                float bottomRadius = 0.31f + Noise01(i, 1, seed) * 0.06f;
                float middleRadius = 0.46f + Noise01(i, 2, seed) * 0.07f;
                float topRadius = 0.31f + Noise01(i, 3, seed) * 0.08f;
                lower[i] = new Vector3(cos * bottomRadius, -0.43f + Noise01(i, 4, seed) * 0.035f, sin * bottomRadius);
                middle[i] = new Vector3(cos * middleRadius, -0.03f + Noise01(i, 5, seed) * 0.06f, sin * middleRadius);
                upper[i] = new Vector3(cos * topRadius, 0.34f + Noise01(i, 6, seed) * 0.055f, sin * topRadius);
            }
            // The apex and floor points are jittered slightly off the centre line so the caps are
            // not symmetric.
            var apex = new Vector3((Noise01(0, 7, seed) - 0.5f) * 0.12f, 0.51f, (Noise01(1, 7, seed) - 0.5f) * 0.12f);
            var floor = new Vector3((Noise01(2, 7, seed) - 0.5f) * 0.08f, -0.5f, (Noise01(3, 7, seed) - 0.5f) * 0.08f);
            var vertices = new List<Vector3>(144);
            var uvs = new List<Vector2>(144);
            var triangles = new List<int>(144);
            // The scale is baked into the vertices, so the rock's transform keeps unit scale.
            Action<Vector3, Vector3, Vector3> addFace = (a, b, c) =>
            {
                int start = vertices.Count;
                foreach (var vertex in new[] { a, b, c })
                {
                    vertices.Add(Vector3.Scale(vertex, scale));
                    // UVs come from the unscaled point: U from the angle around the vertical axis,
                    // V from the height.
                    uvs.Add(new Vector2(Mathf.Atan2(vertex.z, vertex.x) / (Mathf.PI * 2f) + 0.5f, vertex.y + 0.5f));
                }
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            };
            for (int i = 0; i < 8; i++)
            {
                // next wraps 7 back to 0, closing each ring.
                int next = (i + 1) % 8;
                addFace(lower[i], middle[i], middle[next]);
                addFace(lower[i], middle[next], lower[next]);
                addFace(middle[i], upper[i], upper[next]);
                addFace(middle[i], upper[next], middle[next]);
                // The apex and floor fans cap the top and the bottom.
                addFace(apex, upper[next], upper[i]);
                addFace(floor, lower[i], lower[next]);
            }

            var mesh = new Mesh { name = name + " Low Poly Rock Mesh" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var rock = new GameObject(name);
            rock.transform.SetParent(root);
            rock.transform.position = position;
            rock.transform.rotation = rotation;
            int groundLayer = LayerMask.NameToLayer("Ground");
            if (groundLayer >= 0)
            {
                rock.layer = groundLayer;
            }
            rock.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = rock.AddComponent<MeshRenderer>();
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            if (collider)
            {
                // The collider shares the render mesh.
                rock.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
        }

        /// <summary>
        /// Folds the string into an int, starting at 23 and multiplying by 31 before adding each
        /// char, with overflow wrapping; null hashes like the empty string. For "A" (65) the result
        /// is 23·31 + 65 = 778.
        /// </summary>
        private static int StableHash(string value)
        {
            unchecked
            {
                int hash = 23;
                string safeValue = value ?? string.Empty;
                for (int i = 0; i < safeValue.Length; i++)
                {
                    char c = safeValue[i];
                    hash = hash * 31 + c;
                }
                return hash;
            }
        }

        /// <summary>
        /// Mixes the two ints into the seed with fixed multipliers, scrambles the result with a
        /// shift-xor and one more multiply, clears the sign bit and divides by int.MaxValue, giving
        /// a repeatable value from 0 to 1; different b values act as separate channels.
        /// </summary>
        private static float Noise01(int a, int b, int seed)
        {
            unchecked
            {
                int n = seed ^ (a * 374761393) ^ (b * 668265263);
                return (((n ^ (n >> 13)) * 1274126177) & 0x7fffffff) / 2147483647f;
            }
        }

        /// <summary>
        /// Carves each entrance into the terrain: builds a cut segment pointing horizontally away
        /// from the world origin, counts the triangles the cuts would remove, gives both the
        /// terrain's mesh filter and its collider a clipped mesh, clips matching biome surfaces the
        /// same way, and finally cuts water apertures.
        /// </summary>
        private static void CarveTerrainEntrances(List<Transform> entrances)
        {
            MapDisplay terrain = UnityEngine.Object.FindObjectOfType<MapDisplay>();
            MeshFilter filter = terrain != null ? terrain.meshFilter : null;
            MeshCollider collider = terrain != null ? terrain.meshCollider : null;
            Mesh sharedMesh = filter?.sharedMesh;
            // Without a terrain mesh, a collider or any entrances, the terrain is left untouched
            // and a warning is logged.
            if (sharedMesh == null || collider == null || entrances.Count == 0)
            {
                Plugin.Log.LogWarning("Terrain entrance carving skipped: world mesh was unavailable.");
                return;
            }

            Vector3[] vertices = sharedMesh.vertices;
            int[] sourceTriangles = sharedMesh.triangles;
            var collisionCuts = entrances.Select(value =>
            {
                Vector3 world = value.position;
                // Negating the flattened position points away from the world origin; an entrance
                // at the origin gives a zero vector and falls back to forward.
                Vector3 outward = new Vector3(-world.x, 0f, -world.z).normalized;
                if (outward.sqrMagnitude < 0.1f) outward = Vector3.forward;
                // The segment runs from 0.65 to 22 units out, converted to the terrain's local
                // space and flattened to XZ, because cuts are tested in the mesh's 2D footprint.
                Vector3 a = filter.transform.InverseTransformPoint(world + outward * 0.65f);
                Vector3 b = filter.transform.InverseTransformPoint(world + outward * 22f);
                return new[] { new Vector2(a.x, a.z), new Vector2(b.x, b.z) };
            }).ToList();
            // Visual cuts use a shorter segment, reaching only 14 units out.
            var visualCuts = entrances.Select(value =>
            {
                Vector3 world = value.position;
                Vector3 outward = new Vector3(-world.x, 0f, -world.z).normalized;
                if (outward.sqrMagnitude < 0.1f) outward = Vector3.forward;
                Vector3 a = filter.transform.InverseTransformPoint(world + outward * 0.65f);
                Vector3 b = filter.transform.InverseTransformPoint(world + outward * 14f);
                return new[] { new Vector2(a.x, a.z), new Vector2(b.x, b.z) };
            }).ToList();
            Vector3 worldScale = filter.transform.lossyScale;
            // Radii given in world units are divided by the largest horizontal scale to get local
            // units; with scale 2, collisionRadius becomes 3.025. The 0.01 floor keeps the
            // division finite.
            float horizontalScale = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(worldScale.x), Mathf.Abs(worldScale.z)));
            float collisionRadius = 6.05f / horizontalScale;
            float collisionEndRadius = 5.7f / horizontalScale;
            float visualRadius = 5.85f / horizontalScale;
            float visualEndRadius = 5.15f / horizontalScale;
            var collisionTriangles = new List<int>(sourceTriangles.Length);
            var renderTriangles = new List<int>(sourceTriangles.Length);
            int removedCollision = 0, removedVisual = 0;
            // Tests each triangle's XZ footprint against every cut with both radius pairs; the
            // removed counts are reported in the log message.
            for (int i = 0; i + 2 < sourceTriangles.Length; i += 3)
            {
                Vector3 a = vertices[sourceTriangles[i]];
                Vector3 b = vertices[sourceTriangles[i + 1]];
                Vector3 c = vertices[sourceTriangles[i + 2]];
                Vector2 pa = new Vector2(a.x, a.z), pb = new Vector2(b.x, b.z), pc = new Vector2(c.x, c.z);
                bool removeCollision = collisionCuts.Any(cut => TriangleIntersectsTaperedEntranceCut(
                    pa, pb, pc, cut[0], cut[1], collisionRadius, collisionEndRadius));
                bool removeVisual = visualCuts.Any(cut => TriangleIntersectsTaperedEntranceCut(
                    pa, pb, pc, cut[0], cut[1], visualRadius, visualEndRadius));
                if (removeCollision) { removedCollision++; } else { collisionTriangles.Add(sourceTriangles[i]); collisionTriangles.Add(sourceTriangles[i + 1]); collisionTriangles.Add(sourceTriangles[i + 2]); }
                if (removeVisual) { removedVisual++; } else { renderTriangles.Add(sourceTriangles[i]); renderTriangles.Add(sourceTriangles[i + 1]); renderTriangles.Add(sourceTriangles[i + 2]); }
            }

            // The clipped mesh is built from the original shared mesh with the collision cuts and
            // radii, and it is used for both drawing and physics.
            Mesh collisionMesh = BuildClippedEntranceTerrainMesh(
                sharedMesh,
                collisionCuts,
                collisionRadius,
                collisionEndRadius,
                "Muck Replayable Matched Cave Mouth Terrain");
            Mesh renderMesh = collisionMesh;
            filter.sharedMesh = collisionMesh;
            // Clearing the collider first makes it drop its old shape before it takes the new
            // mesh.
            collider.sharedMesh = null;
            collider.sharedMesh = renderMesh;

            // The visible biome surface is a separate Unity mesh. Apply the same opening to every
            // live dry biome surface.
            if (BiomeExpansion.Root != null)
            {
                // GetComponentsInChildren skips inactive children by default, so only active
                // surfaces are clipped.
                MeshFilter[] surfaces = BiomeExpansion.Root.GetComponentsInChildren<MeshFilter>();
                for (int i = 0; i < surfaces.Length; i++)
                {
                    MeshFilter surface = surfaces[i];
                    if (surface.sharedMesh == null || surface.sharedMesh.name != "Biome Owned Dry Land Vertex Tint") continue;
                    // Keeps the mesh as it was before clipping in OriginalBiomeSurfaces, keyed by
                    // its filter; a later pass over the same filter replaces the entry.
                    OriginalBiomeSurfaces[surface] = surface.sharedMesh;
                    // Cuts are recomputed in each surface's own local space, with the same 22-unit
                    // length and collision radii as the terrain, so the two holes line up.
                    var matchedVisualCuts = entrances.Select(value =>
                    {
                        Vector3 world = value.position;
                        Vector3 outward = new Vector3(-world.x, 0f, -world.z).normalized;
                        Vector3 a = surface.transform.InverseTransformPoint(world + outward * 0.65f);
                        Vector3 b = surface.transform.InverseTransformPoint(world + outward * 22f);
                        return new[] { new Vector2(a.x, a.z), new Vector2(b.x, b.z) };
                    }).ToList();
                    // Only the surface's x scale converts the radii here.
                    float matchedScale = Mathf.Max(0.01f, Mathf.Abs(surface.transform.lossyScale.x));
                    surface.sharedMesh = BuildClippedEntranceTerrainMesh(
                        surface.sharedMesh,
                        matchedVisualCuts,
                        6.05f / matchedScale,
                        5.7f / matchedScale,
                        "Biome Cave Mouth Matched Tint");
                    BiomeVisuals.RestorePlainsColor(surface.sharedMesh, surface.transform);
                }
            }

            Plugin.Log.LogInfo($"Carved {entrances.Count} cave mouths with split meshes: " +
                $"visualRemoved={removedVisual}, collisionRemoved={removedCollision}.");

            // Water apertures are cut last, after the terrain and biome surfaces have been
            // clipped.
            CutDryLandWaterApertures(entrances);
        }
    }
}
