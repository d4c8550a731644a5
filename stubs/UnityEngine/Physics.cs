// Stand-in for the Unity engine: physics queries (rays, overlaps and sweeps against the enabled colliders of active objects), colliders and bodies.
// No rigid-body simulation. As in Unity, a ray that starts inside a solid shape misses it and a mesh triangle is hit only from its front side.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// UseGlobal always lets triggers through, matching Unity's default queriesHitTriggers; there
    /// is no global setting to change that, and there is no Collide value.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    [Flags] public enum RigidbodyConstraints { FreezeRotationX = 16, FreezeRotationZ = 64, FreezeRotation = 112 }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public const int AllLayers = -1, DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        /// <summary>
        /// Does nothing here. Queries rebuild world bounds and mesh trees from Transform.version,
        /// so moved transforms are seen at once. Unity, with automatic transform sync off, needs
        /// this call (or a simulation step) first.
        /// </summary>
        public static void SyncTransforms() { }
        /// <summary>
        /// Always false here, so every layer pair counts as colliding. Unity returns the setting
        /// from its layer collision matrix.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        // The enabled colliders of active objects on the mask's layers whose bounds meet the query's area.
        static Collider[] Colliders(int layerMask, QueryTriggerInteraction query, Vector3 from, Vector3 to, float margin) => Collider.all.Where(c => c.enabled
            && (layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore) && c.Near(from, to, margin) && c.gameObject.activeInHierarchy).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction); var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction, origin, ray.GetPoint(Math.Min(maxDistance, 1e6f)), 0)) if (c.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            return hits.ToArray();
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction).Length > 0;
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).Where(h => h.distance > 0).ToArray(), out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).Any(h => h.distance > 0);
        // Colliders the capsule already touches come back at distance zero, as in Unity.
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction, point0, point1, radius).Where(c => c.Touches(point0, point1, radius)).ToArray();

        static bool Nearest(RaycastHit[] hits, out RaycastHit nearest)
        {
            nearest = default;
            foreach (var hit in hits) if (nearest.collider is null || hit.distance < nearest.distance) nearest = hit;
            return nearest.collider is not null;
        }
        static RaycastHit[] Sweep(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            direction = direction.normalized; var hits = new List<RaycastHit>();
            if (direction == Vector3.zero) return hits.ToArray();
            var far = direction * Math.Min(maxDistance, 1e6f);
            foreach (var c in Colliders(layerMask, query, TriangleTree.Min(a, b) + TriangleTree.Min(far, Vector3.zero), TriangleTree.Max(a, b) + TriangleTree.Max(far, Vector3.zero), radius))
            {
                float reach = Math.Min(maxDistance, c.Reach(a, b, radius));
                float s = c.Contact(a, b, radius, direction, reach);
                if (s < 0) continue;
                Vector3 pa = a + direction * s, pb = b + direction * s;
                c.Distance(pa, pb, out var point, out var axis, radius + .01f);
                // Colliders touched at the start get distance 0 and a normal against the sweep, as
                // in Unity. Their point is the computed contact point, whereas Unity returns the
                // zero vector there.
                hits.Add(new RaycastHit { point = point, normal = s > 0 ? (axis - point).normalized : -direction, distance = s, collider = c });
            }
            return hits.ToArray();
        }

        // The first s in [0, max] where the convex gap(s) reaches zero, or -1.
        internal static float FirstContact(Func<float, float> gap, float max)
        {
            if (gap(0) <= 0) return 0;
            if (!(max > 0)) return -1;
            float lo = 0, hi = max, inside = gap(max) <= 0 ? max : -1;
            for (int i = 0; inside < 0 && i < 48; i++)
            {
                float m1 = lo + (hi - lo) * .382f, m2 = lo + (hi - lo) * .618f, g1 = gap(m1), g2 = gap(m2);
                if (g1 <= 0) inside = m1; else if (g2 <= 0) inside = m2; else if (g1 < g2) hi = m2; else lo = m1;
            }
            if (inside < 0) return -1;
            for (float from = 0, i = 0; i < 32; i++) { float m = (from + inside) / 2; if (gap(m) <= 0) inside = m; else from = m; }
            return inside;
        }
        // FirstContact for a gap that shrinks by at most the distance travelled: steps by the gap itself, and stops once it grows again.
        internal static float Advance(Func<float, float> gap, float max)
        {
            float s = 0, last = float.PositiveInfinity;
            for (int i = 0; i < 24; i++)
            {
                float g = gap(s);
                if (g <= 1e-4f) return s;
                if (g >= last) return -1;
                last = g; s += g;
                if (s > max) return -1;
            }
            return FirstContact(gap, max);
        }
        // The point of segment a-b nearest to p.
        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var d = b - a; float dd = Vector3.Dot(d, d);
            return dd < 1e-12f ? a : a + d * Mathf.Clamp01(Vector3.Dot(p - a, d) / dd);
        }
        // The closest points of segments p-q and a-b.
        internal static void Segments(Vector3 p, Vector3 q, Vector3 a, Vector3 b, out Vector3 onFirst, out Vector3 onSecond)
        {
            Vector3 d1 = q - p, d2 = b - a, r = p - a;
            float aa = Vector3.Dot(d1, d1), ee = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s = 0, t = 0;
            if (aa < 1e-12f) t = ee < 1e-12f ? 0 : Mathf.Clamp01(f / ee);
            else
            {
                float c = Vector3.Dot(d1, r);
                if (ee < 1e-12f) s = Mathf.Clamp01(-c / aa);
                else
                {
                    float bb = Vector3.Dot(d1, d2), den = aa * ee - bb * bb;
                    s = den > 1e-12f ? Mathf.Clamp01((bb * f - c * ee) / den) : 0;
                    t = (bb * s + f) / ee;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / aa); }
                    else if (t > 1) { t = 1; s = Mathf.Clamp01((bb - c) / aa); }
                }
            }
            onFirst = p + d1 * s; onSecond = a + d2 * t;
        }
        // The point of triangle a-b-c nearest to p.
        internal static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var n = Vector3.Cross(b - a, c - a); float nn = n.sqrMagnitude;
            if (nn > 1e-12f)
            {
                var x = p - n * (Vector3.Dot(p - a, n) / nn);
                if (Vector3.Dot(Vector3.Cross(b - a, x - a), n) >= 0 && Vector3.Dot(Vector3.Cross(c - b, x - b), n) >= 0 && Vector3.Dot(Vector3.Cross(a - c, x - c), n) >= 0) return x;
            }
            Vector3 best = OnSegment(p, a, b), e2 = OnSegment(p, b, c), e3 = OnSegment(p, c, a);
            if ((e2 - p).sqrMagnitude < (best - p).sqrMagnitude) best = e2;
            return (e3 - p).sqrMagnitude < (best - p).sqrMagnitude ? e3 : best;
        }
        // Distance from segment p-q to triangle a-b-c, with the nearest points of each.
        internal static float SegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 onTriangle, out Vector3 onSegment)
        {
            if (Crosses(p, q - p, 1f, a, b, c, false, out float t)) { onSegment = onTriangle = p + (q - p) * t; return 0; }
            onSegment = p; onTriangle = OnTriangle(p, a, b, c); float best = (onTriangle - p).magnitude;
            var candidates = new (Vector3, Vector3)[4];
            candidates[0] = (q, OnTriangle(q, a, b, c));
            Segments(p, q, a, b, out candidates[1].Item1, out candidates[1].Item2);
            Segments(p, q, b, c, out candidates[2].Item1, out candidates[2].Item2);
            Segments(p, q, c, a, out candidates[3].Item1, out candidates[3].Item2);
            foreach (var (s, tri) in candidates) { float d = (tri - s).magnitude; if (d < best) { best = d; onSegment = s; onTriangle = tri; } }
            return best;
        }
        // Where o + d * t crosses triangle a-b-c for t in [0, max]; frontOnly skips a triangle seen from behind (its winding clockwise from the front).
        internal static bool Crosses(Vector3 o, Vector3 d, float max, Vector3 a, Vector3 b, Vector3 c, bool frontOnly, out float t)
        {
            t = 0;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p), parallel = 1e-6f * Vector3.Cross(e1, e2).magnitude * d.magnitude;
            if (frontOnly ? det <= parallel : Math.Abs(det) <= parallel) return false;
            Vector3 s = o - a; float u = Vector3.Dot(s, p) / det;
            if (u < 0 || u > 1) return false;
            var qv = Vector3.Cross(s, e1); float v = Vector3.Dot(d, qv) / det;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, qv) / det;
            return t >= 0 && t <= max;
        }
    }

    public partial class Collider : Component
    {
        internal static readonly HashSet<Collider> all = new();
        public Collider() { all.Add(this); }
        internal override void Dispose() { all.Remove(this); base.Dispose(); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        int boundsVersion = -1; Bounds localBounds, worldBounds;
        /// <summary>
        /// Computed for disabled colliders and inactive objects as well, whereas Unity returns an
        /// empty box in those cases. The cache is rebuilt when any transform changes or the local
        /// shape changes.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                if (boundsVersion != Transform.version || local.center != localBounds.center || local.extents != localBounds.extents)
                { worldBounds = transform.TransformBounds(local); localBounds = local; boundsVersion = Transform.version; }
                return worldBounds;
            }
        }
        /// <summary>
        /// Returns the nearest point of the world-space bounding box, not of the shape: a point
        /// near a sphere's corner region gets a box corner. Unity returns the point on the collider
        /// itself.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy || !Hit(ray.origin, ray.direction, Math.Min(maxDistance, Reach(ray.origin, ray.origin, 0)), out float d, out var normal, out int triangle)) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = normal, distance = d, triangleIndex = triangle, collider = this };
            return true;
        }

        // A solid convex shape gives the point of itself nearest to p (p itself inside); a mesh overrides the queries per triangle.
        internal virtual Vector3 Closest(Vector3 p) => p;
        // How far a query from segment a-b of this radius can travel before it has passed the shape.
        internal bool Near(Vector3 from, Vector3 to, float margin)
        {
            var w = bounds; Vector3 lo = w.min - Vector3.one * margin, hi = w.max + Vector3.one * margin;
            return Math.Min(from.x, to.x) <= hi.x && Math.Max(from.x, to.x) >= lo.x && Math.Min(from.y, to.y) <= hi.y && Math.Max(from.y, to.y) >= lo.y && Math.Min(from.z, to.z) <= hi.z && Math.Max(from.z, to.z) >= lo.z;
        }
        internal float Reach(Vector3 a, Vector3 b, float radius) { var w = bounds; return (w.center - a).magnitude + (b - a).magnitude + w.extents.magnitude + radius + 1f; }
        internal virtual bool Hit(Vector3 o, Vector3 d, float max, out float distance, out Vector3 normal, out int triangle)
        {
            distance = -1; normal = default; triangle = -1;
            if (Gap(o) <= 0) return false;
            distance = Physics.Advance(t => Gap(o + d * t) - 1e-4f, max);
            if (distance < 0) return false;
            var before = o + d * Math.Max(0, distance - 1e-3f);
            normal = (before - Closest(before)).normalized;
            return true;
        }
        float Gap(Vector3 p) => (p - Closest(p)).magnitude;
        // The distance from segment a-b to the shape, its nearest point and the segment's point nearest to it.
        internal virtual float Distance(Vector3 a, Vector3 b, out Vector3 point, out Vector3 onSegment, float limit = float.PositiveInfinity)
        {
            float lo = 0, hi = 1;
            for (int i = 0; i < 40 && (b - a).sqrMagnitude > 1e-12f; i++)
            {
                float m1 = lo + (hi - lo) * .382f, m2 = lo + (hi - lo) * .618f;
                if (Gap(Vector3.Lerp(a, b, m1)) < Gap(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1;
            }
            onSegment = Vector3.Lerp(a, b, (lo + hi) / 2); point = Closest(onSegment);
            return (point - onSegment).magnitude;
        }
        internal bool Touches(Vector3 a, Vector3 b, float radius) => Distance(a, b, out _, out _, radius) <= radius;
        // The first distance along direction at which the capsule a-b of this radius touches the shape, or -1.
        internal virtual float Contact(Vector3 a, Vector3 b, float radius, Vector3 direction, float max)
            => Physics.Advance(s => Distance(a + direction * s, b + direction * s, out _, out _) - radius, max);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
        internal override Vector3 Closest(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p) - center; Vector3 e = size * .5f;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(local.x, -e.x, e.x), Mathf.Clamp(local.y, -e.y, e.y), Mathf.Clamp(local.z, -e.z, e.z)));
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2);
        internal override Vector3 Closest(Vector3 p)
        {
            var s = transform.lossyScale; float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            var c = transform.TransformPoint(center);
            return (p - c).magnitude <= r ? p : c + (p - c).normalized * r;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get { var s = Vector3.one * radius * 2; float h = Math.Max(height, radius * 2); s = direction == 0 ? new Vector3(h, s.y, s.z) : direction == 1 ? new Vector3(s.x, h, s.z) : new Vector3(s.x, s.y, h); return new Bounds(center, s); }
        }
        internal override Vector3 Closest(Vector3 p)
        {
            var axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward; var s = transform.lossyScale;
            float half = Math.Max(0, height / 2 - radius), r = radius * Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            var q = Physics.OnSegment(p, transform.TransformPoint(center - axis * half), transform.TransformPoint(center + axis * half));
            return (p - q).magnitude <= r ? p : q + (p - q).normalized * r;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Stored but never read. Queries always use the triangles one-sidedly, whereas Unity
        /// treats a convex mesh collider as a solid hull.
        /// </summary>
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
        TriangleTree tree;
        // The mesh's triangles in world space, built again when the mesh data or the transform changes.
        TriangleTree Tree()
        {
            if (sharedMesh == null) return null;
            if (tree != null && tree.Matches(sharedMesh, Transform.version)) return tree;
            var pose = (transform.position, transform.rotation, transform.lossyScale);
            if (tree == null || !tree.Matches(sharedMesh, pose)) tree = new TriangleTree(sharedMesh, pose);
            tree.version = Transform.version;
            return tree;
        }
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float distance, out Vector3 normal, out int triangle)
        {
            distance = -1; normal = default; triangle = -1;
            return Tree()?.Raycast(o, d, max, out distance, out normal, out triangle) == true;
        }
        internal override float Distance(Vector3 a, Vector3 b, out Vector3 point, out Vector3 onSegment, float limit = float.PositiveInfinity)
        {
            point = onSegment = a;
            return Tree()?.Distance(a, b, limit, out point, out onSegment) ?? float.PositiveInfinity;
        }
        internal override float Contact(Vector3 a, Vector3 b, float radius, Vector3 direction, float max)
            => Tree()?.Contact(a, b, radius, direction, max) ?? -1;
        // The nearest point of an up-facing triangle within maxDistance of p, for navigation.
        internal bool Walkable(Vector3 p, float maxDistance, out Vector3 point)
        {
            point = p;
            return Tree()?.NearestUpFacing(p, maxDistance, out point) == true;
        }
    }

    // A bounding-volume tree over a mesh's world-space triangles.
    sealed class TriangleTree
    {
        struct Node { public Vector3 min, max; public int a, b; public bool leaf; }
        readonly Vector3[] source; readonly object indices; readonly (Vector3, Quaternion, Vector3) pose;
        readonly Vector3[] v; readonly int[] t, order; readonly float[] keys; readonly List<Node> nodes = new();

        internal TriangleTree(Mesh mesh, (Vector3 position, Quaternion rotation, Vector3 scale) pose)
        {
            source = mesh.verts; indices = mesh.subs; this.pose = pose;
            var m = Matrix4x4.TRS(pose.position, pose.rotation, pose.scale);
            v = source.Select(m.MultiplyPoint3x4).ToArray(); t = mesh.triangles;
            order = Enumerable.Range(0, t.Length / 3).ToArray(); keys = new float[order.Length];
            if (order.Length > 0) Build(0, order.Length);
        }
        internal int version = -1;
        internal bool Matches(Mesh mesh, int transforms) => ReferenceEquals(source, mesh.verts) && ReferenceEquals(indices, mesh.subs) && version == transforms;
        internal bool Matches(Mesh mesh, (Vector3, Quaternion, Vector3) now) => ReferenceEquals(source, mesh.verts) && ReferenceEquals(indices, mesh.subs) && pose.Equals(now);
        Vector3 A(int i) => v[t[i * 3]];
        Vector3 B(int i) => v[t[i * 3 + 1]];
        Vector3 C(int i) => v[t[i * 3 + 2]];

        int Build(int start, int end)
        {
            Vector3 min = Vector3.one * float.MaxValue, max = -min;
            for (int i = start; i < end; i++) foreach (var p in new[] { A(order[i]), B(order[i]), C(order[i]) }) { min = Min(min, p); max = Max(max, p); }
            int id = nodes.Count; nodes.Add(default);
            if (end - start <= 4) { nodes[id] = new Node { min = min, max = max, a = start, b = end, leaf = true }; return id; }
            var size = max - min; int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            for (int i = start; i < end; i++) keys[i] = A(order[i])[axis] + B(order[i])[axis] + C(order[i])[axis];
            Array.Sort(keys, order, start, end - start);
            int mid = (start + end) / 2, left = Build(start, mid), right = Build(mid, end);
            nodes[id] = new Node { min = min, max = max, a = left, b = right };
            return id;
        }
        // Visits the triangles of every node that enter accepts.
        void Visit(Func<Vector3, Vector3, bool> enter, Action<int> triangle)
        {
            if (nodes.Count == 0) return;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var n = nodes[stack.Pop()];
                if (!enter(n.min, n.max)) continue;
                if (n.leaf) for (int i = n.a; i < n.b; i++) triangle(order[i]);
                else { stack.Push(n.b); stack.Push(n.a); }
            }
        }
        internal static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        static float BoxDistance(Vector3 p, Vector3 min, Vector3 max) => (p - Max(min, Min(max, p))).magnitude;
        static Func<Vector3, Vector3, bool> Around(Vector3 a, Vector3 b, float margin)
        {
            Vector3 lo = Min(a, b) - Vector3.one * margin, hi = Max(a, b) + Vector3.one * margin;
            return (min, max) => min.x <= hi.x && max.x >= lo.x && min.y <= hi.y && max.y >= lo.y && min.z <= hi.z && max.z >= lo.z;
        }

        internal bool Raycast(Vector3 o, Vector3 d, float max, out float distance, out Vector3 normal, out int triangle)
        {
            float best = max; int found = -1;
            Visit((min, lo) => new Bounds((min + lo) / 2, lo - min).IntersectRay(new Ray(o, d), out float enter) && enter <= best,
                i => { if (Physics.Crosses(o, d, best, A(i), B(i), C(i), true, out float hit)) { best = hit; found = i; } });
            distance = best; triangle = found;
            normal = found < 0 ? default : Vector3.Cross(B(found) - A(found), C(found) - A(found)).normalized;
            return found >= 0;
        }
        internal float Distance(Vector3 a, Vector3 b, float limit, out Vector3 point, out Vector3 onSegment)
        {
            float best = limit; Vector3 p = a, s = a; bool any = false;
            Visit((min, max) => Math.Min(BoxDistance(a, min, max), BoxDistance(b, min, max)) - (b - a).magnitude <= best, i =>
            {
                float d = Physics.SegmentTriangle(a, b, A(i), B(i), C(i), out var onTriangle, out var near);
                if (d <= best) { best = d; p = onTriangle; s = near; any = true; }
            });
            point = p; onSegment = s;
            return any ? best : float.PositiveInfinity;
        }
        internal float Contact(Vector3 a, Vector3 b, float radius, Vector3 direction, float max)
        {
            float best = -1;
            Vector3 far = direction * max;
            Visit(Around(Min(Min(a, b), Min(a, b) + far), Max(Max(a, b), Max(a, b) + far), radius), i =>
            {
                float s = Physics.Advance(x => Physics.SegmentTriangle(a + direction * x, b + direction * x, A(i), B(i), C(i), out _, out _) - radius, best < 0 ? max : best);
                if (s >= 0 && (best < 0 || s < best)) best = s;
            });
            return best;
        }
        internal bool NearestUpFacing(Vector3 p, float maxDistance, out Vector3 point)
        {
            float best = maxDistance; Vector3 found = p; bool any = false;
            Visit((min, max) => BoxDistance(p, min, max) <= best, i =>
            {
                if (Vector3.Cross(B(i) - A(i), C(i) - A(i)).normalized.y < .7f) return;
                var q = Physics.OnTriangle(p, A(i), B(i), C(i)); float d = (q - p).magnitude;
                if (d <= best) { best = d; found = q; any = true; }
            });
            point = found;
            return any;
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }
}
