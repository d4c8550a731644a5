/*
 * Builds and caches snow-cap meshes that sit on the upward-facing triangles of a prop mesh, plus
 * one shared snow material. TryGet keys the cache by mesh id, quantized up direction and level,
 * and calls Build on a miss when building is allowed. Build measures each triangle in a
 * right/forward/up frame. It keeps triangles that face up steeply enough and whose lifted sample
 * points are not all covered from above, which it checks through Occluded and RayHitsTriangle. It
 * then welds coincident corners so they share one random lift, and adds skirt quads along edges
 * that only one kept triangle uses. Reset empties the cache and drops the material reference, so
 * the next calls rebuild both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// Deterministic snow shells for plain local Vis prop meshes.
    /// Only upward-facing faces with a clear vertical ray are covered.
    /// Boundary edges of the covered area get skirt faces reaching just
    /// below the surface.
    /// </summary>
    internal static class VisSnowCaps
    {
        internal static readonly Color Snow = new Color(0.930f, 0.960f, 1.000f, 1f);
        /// <summary>
        /// Keys look like "id|qx,qy,qz|level"; an entry may be null when a build found no exposed
        /// faces.
        /// </summary>
        static readonly Dictionary<string, Mesh> Caps = new Dictionary<string, Mesh>();
        static Material material;

        /// <summary>
        /// Creates the material once and returns it on later calls; if the Standard shader cannot
        /// be found it returns null and tries again next call.
        /// </summary>
        internal static Material Material()
        {
            if (material != null)
                return material;
            Shader shader = Shader.Find("Standard");
            if (shader == null)
                return null;
            material = new Material(shader);
            material.name = "Vis Snow Cap";
            material.color = Snow;
            material.enableInstancing = true;
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", 0.08f);
            if (material.HasProperty("_Metallic"))
                material.SetFloat("_Metallic", 0f);
            BiomeVisuals.Own(material);
            return material;
        }

        /// <summary>
        /// Scales by 20 and rounds, so components fall into 0.05 steps: 0.97 becomes 19.4, which
        /// rounds to 19.
        /// </summary>
        static int Quantize(float value)
        {
            return Mathf.RoundToInt(value * 20f);
        }

        internal static bool TryGet(VisAssets.MeshData data, Vector3 up, int level, bool allowBuild, out Mesh cap)
        {
            // A near-zero direction falls back to world up instead of normalizing to garbage.
            up = up.sqrMagnitude < 0.000001f ? Vector3.up : up.normalized;
            int qx = Quantize(up.x), qy = Quantize(up.y), qz = Quantize(up.z);
            // For id "Rock", straight up and level 1 the key is "Rock|0,20,0|1"; directions whose
            // components differ by under about 0.025 share an entry.
            string key = data.Id + "|" + qx + "," + qy + "," + qz + "|" + level;
            if (Caps.TryGetValue(key, out cap))
                return true;
            if (!allowBuild)
                return false;
            // Builds from the re-normalized quantized direction, so the mesh is the same for every
            // caller direction that maps to this key.
            cap = Build(data, new Vector3(qx, qy, qz).normalized, level);
            if (cap != null)
                BiomeVisuals.Own(cap);
            // A null build result is stored too, so later calls return true with a null cap and
            // callers must check it.
            Caps[key] = cap;
            return true;
        }

        /// <summary>
        /// Keeps the low 10 bits of the hash and divides by 1023, giving values in [0, 1] in 1024
        /// steps.
        /// </summary>
        static float Hash01(int a, int b)
        {
            return (BiomeLayout.Hash(a, b, 977) & 1023u) / 1023f;
        }

        static Mesh Build(VisAssets.MeshData data, Vector3 up, int level)
        {
            Vector3[] vertices = data.Vertices;
            int[] indices = data.Indices;
            int faceCount = indices.Length / 3;
            float extent = data.Extent.magnitude * 2f;
            // Example: an Extent magnitude of 5 gives extent 10, so 10 × 0.006 = 0.06 stays inside
            // the clamp. Level 1 then makes it 0.066, level 2 makes it 0.087 and level 0 makes it
            // 0.048.
            float thick = Mathf.Clamp(extent * 0.006f, 0.025f, 0.12f) * (level >= 2 ? 1.45f : level == 1 ? 1.10f : 0.80f);
            // Minimum cosine between a face normal and up: about 70° of tilt is allowed at level
            // 2, 65° at level 1 and 57° at level 0.
            float coverage = level >= 2 ? 0.34f : level == 1 ? 0.42f : 0.55f;

            // Crossing with world right when up is nearly vertical keeps the cross product from
            // collapsing toward zero.
            Vector3 right = Vector3.Cross(up, Mathf.Abs(up.y) < 0.90f ? Vector3.up : Vector3.right).normalized;
            Vector3 forward = Vector3.Cross(right, up);

            // Per-face bounds in the right/forward plane and the highest up coordinate let
            // Occluded reject most faces without a ray test.
            float[] minR = new float[faceCount];
            float[] maxR = new float[faceCount];
            float[] minF = new float[faceCount];
            float[] maxF = new float[faceCount];
            float[] maxU = new float[faceCount];
            Vector3[] normals = new Vector3[faceCount];
            for (int face = 0; face < faceCount; face++)
            {
                Vector3 a = vertices[indices[face * 3 + 0]];
                Vector3 b = vertices[indices[face * 3 + 1]];
                Vector3 c = vertices[indices[face * 3 + 2]];
                // Left unnormalized: its direction follows the winding order and its length is
                // twice the triangle's area.
                normals[face] = Vector3.Cross(b - a, c - a);
                float ar = Vector3.Dot(a, right), af = Vector3.Dot(a, forward), au = Vector3.Dot(a, up);
                float br = Vector3.Dot(b, right), bf = Vector3.Dot(b, forward), bu = Vector3.Dot(b, up);
                float cr = Vector3.Dot(c, right), cf = Vector3.Dot(c, forward), cu = Vector3.Dot(c, up);
                minR[face] = Mathf.Min(ar, Mathf.Min(br, cr));
                maxR[face] = Mathf.Max(ar, Mathf.Max(br, cr));
                minF[face] = Mathf.Min(af, Mathf.Min(bf, cf));
                maxF[face] = Mathf.Max(af, Mathf.Max(bf, cf));
                maxU[face] = Mathf.Max(au, Mathf.Max(bu, cu));
            }

            List<int> exposed = new List<int>();
            for (int face = 0; face < faceCount; face++)
            {
                float raw = normals[face].magnitude;
                // Degenerate faces are skipped, and so are faces whose winding-based normal leans
                // too far from up.
                if (raw < 0.0000001f || Vector3.Dot(normals[face] / raw, up) < coverage)
                    continue;
                // Level 0 thins the snow by dropping about 30% of faces, chosen from the seed and
                // face index so the result repeats.
                if (level == 0 && Hash01(data.Seed, face) < 0.30f)
                    continue;
                // Samples start half a thickness above the face, so geometry below that height
                // never counts as cover.
                float centreU = thick * 0.5f;
                Vector3 centre = (vertices[indices[face * 3 + 0]] + vertices[indices[face * 3 + 1]] + vertices[indices[face * 3 + 2]]) / 3f;
                Vector3 lift = up * centreU;
                // A face is dropped only when the centroid and all three points 70% of the way
                // toward its corners are covered; the first clear sample keeps the face.
                if (Occluded(vertices, indices, face, centre + lift, up, right, forward, minR, maxR, minF, maxF, maxU) &&
                    Occluded(vertices, indices, face, centre + (vertices[indices[face * 3 + 0]] - centre) * 0.70f + lift, up, right, forward, minR, maxR, minF, maxF, maxU) &&
                    Occluded(vertices, indices, face, centre + (vertices[indices[face * 3 + 1]] - centre) * 0.70f + lift, up, right, forward, minR, maxR, minF, maxF, maxU) &&
                    Occluded(vertices, indices, face, centre + (vertices[indices[face * 3 + 2]] - centre) * 0.70f + lift, up, right, forward, minR, maxR, minF, maxF, maxU))
                    continue;
                exposed.Add(face);
            }
            // With nothing exposed no mesh is made, and TryGet caches the null.
            if (exposed.Count == 0)
                return null;

            // Weld split-attribute meshes so coincident corners share one lift.
            Dictionary<Vector3Int, int> weld = new Dictionary<Vector3Int, int>();
            // weldOf remembers each original index; weld maps positions on a 1/500 grid to
            // canonical ids.
            Dictionary<int, int> weldOf = new Dictionary<int, int>();
            int Weld(int index)
            {
                int existing;
                if (weldOf.TryGetValue(index, out existing))
                    return existing;
                Vector3 source = vertices[index];
                Vector3Int key = new Vector3Int(
                    Mathf.RoundToInt(source.x * 500f),
                    Mathf.RoundToInt(source.y * 500f),
                    Mathf.RoundToInt(source.z * 500f));
                if (!weld.TryGetValue(key, out existing))
                    weld[key] = existing = weld.Count;
                weldOf[index] = existing;
                return existing;
            }
            Vector3 Lift(int index)
            {
                int canonical = Weld(index);
                // Lifts each corner by 0.70 to 1.30 times thick, seeded by its canonical id, so
                // welded duplicates rise equally and the cap has no cracks. For example, thick
                // 0.066 and a hash of 0.5 give a lift of 0.066.
                return vertices[index] + up * (thick * (0.70f + 0.60f * Hash01(data.Seed + 7919, canonical)));
            }

            List<Vector3> positions;
            List<int> tris;
            // Every triangle gets three fresh vertices, so RecalculateNormals later produces
            // flat-shaded faces.
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                int n = positions.Count;
                positions.Add(a); positions.Add(b); positions.Add(c);
                tris.Add(n); tris.Add(n + 1); tris.Add(n + 2);
            }
            // Counts how many exposed faces use each welded edge; the key puts the smaller id in
            // the high 32 bits, so both directions of an edge match.
            Dictionary<long, int> edgeUse = new Dictionary<long, int>();
            foreach (int face in exposed)
            {
                for (int edge = 0; edge < 3; edge++)
                {
                    int a = Weld(indices[face * 3 + edge]);
                    int b = Weld(indices[face * 3 + (edge + 1) % 3]);
                    // For welded ids 3 and 7 in either order the key is (3 << 32) | 7.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    int already;
                    edgeUse[key] = edgeUse.TryGetValue(key, out already) ? already + 1 : 1;
                }
            }
            positions = new List<Vector3>(exposed.Count * 9);
            tris = new List<int>(exposed.Count * 9);
            foreach (int face in exposed)
            {
                int face0 = indices[face * 3 + 0], face1 = indices[face * 3 + 1], face2 = indices[face * 3 + 2];
                Vector3 d = Lift(face0), e = Lift(face1), f = Lift(face2);
                Tri(d, e, f);
                Vector3 outsideReference = (d + e + f) / 3f;
                // Edges used by only one exposed face get an outward-facing skirt.
                int[] corners = { face0, face1, face2 };
                for (int corner = 0; corner < 3; corner++)
                {
                    int ai = corners[corner], bi = corners[(corner + 1) % 3];
                    int aw = Weld(ai), bw = Weld(bi);
                    long key = aw < bw ? ((long)aw << 32) | (uint)bw : ((long)bw << 32) | (uint)aw;
                    // Counts of two or more mean the edge lies inside the cap and needs no skirt.
                    if (edgeUse[key] != 1)
                        continue;
                    Vector3 a0 = Lift(ai);
                    Vector3 b0 = Lift(bi);
                    // The skirt bottom sits 0.35 × thick below the original surface, tucking under
                    // the prop.
                    Vector3 a1 = vertices[ai] - up * (thick * 0.35f);
                    Vector3 b1 = vertices[bi] - up * (thick * 0.35f);
                    Vector3 triNormal = Vector3.Cross(b0 - a0, a1 - a0);
                    Vector3 edgeMid = (a0 + b0) * 0.5f;
                    // The quad keeps this winding when its normal points away from the cap
                    // triangle's centroid and is flipped otherwise, so the skirt always faces
                    // outward.
                    if (Vector3.Dot(triNormal, edgeMid - outsideReference) >= 0f)
                    {
                        Tri(a0, b0, b1);
                        Tri(a0, b1, a1);
                    }
                    else
                    {
                        Tri(b0, a0, a1);
                        Tri(b0, a1, b1);
                    }
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = "Vis Snow Cap " + data.Name;
            // Past 65000 vertices the mesh switches to 32-bit indices, because the default 16-bit
            // format tops out at 65535.
            if (positions.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(positions);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Passing true frees the CPU-side copy, so scripts can no longer read this mesh's
            // vertices.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Casts a ray from origin along up and skips faces whose top is not above the origin or
        /// whose right/forward bounds do not contain it.
        /// </summary>
        static bool Occluded(
            Vector3[] vertices,
            int[] indices,
            int self,
            Vector3 origin,
            Vector3 up,
            Vector3 right,
            Vector3 forward,
            float[] minR,
            float[] maxR,
            float[] minF,
            float[] maxF,
            float[] maxU)
        {
            float originR = Vector3.Dot(origin, right), originF = Vector3.Dot(origin, forward), originU = Vector3.Dot(origin, up);
            for (int other = 0; other < minR.Length; other++)
            {
                if (other == self || maxU[other] <= originU ||
                    originR < minR[other] || originR > maxR[other] ||
                    originF < minF[other] || originF > maxF[other])
                    continue;
                if (RayHitsTriangle(origin, up, vertices[indices[other * 3 + 0]], vertices[indices[other * 3 + 1]], vertices[indices[other * 3 + 2]]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the barycentric u and v and the hit distance; rays nearly parallel to the plane
        /// are rejected. Either winding can be hit, and only hits more than 0.0001 ahead of the
        /// origin count.
        /// </summary>
        static bool RayHitsTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 edge1 = b - a;
            Vector3 edge2 = c - a;
            Vector3 pvec = Vector3.Cross(direction, edge2);
            float det = Vector3.Dot(edge1, pvec);
            if (Mathf.Abs(det) < 0.000000001f)
                return false;
            float inv = 1f / det;
            Vector3 tvec = origin - a;
            float u = Vector3.Dot(tvec, pvec) * inv;
            if (u < 0f || u > 1f)
                return false;
            Vector3 qvec = Vector3.Cross(tvec, edge1);
            float v = Vector3.Dot(direction, qvec) * inv;
            if (v < 0f || u + v > 1f)
                return false;
            return Vector3.Dot(edge2, qvec) * inv > 0.0001f;
        }

        internal static void Reset()
        {
            Caps.Clear();
            material = null;
        }
    }
}
