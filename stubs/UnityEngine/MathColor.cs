// Stand-in for the Unity engine: colors, rectangles, rays, planes, frustum tests, bounds, layer masks and the seeded Random.
using System;
using System.Globalization;
namespace UnityEngine
{
    public partial struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
        public static Color green => new(0, 1, 0);
        public static Color cyan => new(0, 1, 1);
        public static Color magenta => new(1, 0, 1);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public float maxColorComponent => MathF.Max(r, MathF.Max(g, b));
        public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator -(Color x, Color y) => new(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
        public static Color HSVToRGB(float h, float s, float v)
        {
            if (s == 0) return new(v, v, v);
            h = (h - MathF.Floor(h)) * 6f; var i = (int)MathF.Floor(h) % 6; var f = h - MathF.Floor(h);
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            return i switch { 0 => new(v, t, p), 1 => new(q, v, p), 2 => new(p, v, t), 3 => new(p, q, v), 4 => new(t, p, v), _ => new(v, p, q) };
        }
        public static void RGBToHSV(Color c, out float H, out float S, out float V)
        {
            var max = c.maxColorComponent; var min = MathF.Min(c.r, MathF.Min(c.g, c.b)); var d = max - min;
            V = max; S = max > 0 ? d / max : 0;
            if (d <= 0) { H = 0; return; }
            H = max == c.r ? (c.g - c.b) / d : max == c.g ? 2 + (c.b - c.r) / d : 4 + (c.r - c.g) / d;
            H /= 6f; if (H < 0) H += 1;
        }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public partial struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255f);
        public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}"; }
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] != '#')
            {
                // Only these nine names are accepted here; Unity's list of colour names is longer,
                // so names such as grey or orange fail in this stub.
                var named = s.ToLowerInvariant() switch { "white" => Color.white, "black" => Color.black, "clear" => Color.clear, "green" => Color.green, "cyan" => Color.cyan, "magenta" => Color.magenta, "red" => new(1, 0, 0), "blue" => new(0, 0, 1), "yellow" => new(1, 0.92f, 0.016f), _ => (Color?)null };
                if (named == null) return false;
                color = named.Value; return true;
            }
            var h = s[1..];
            if (h.Length is 3 or 4) h = string.Concat(System.Linq.Enumerable.Select(h, ch => new string(ch, 2)));
            if (h.Length is not (6 or 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            if (h.Length == 6) v = v << 8 | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin { get => x; set { var m = xMax; x = value; width = m - x; } }
        public float yMin { get => y; set { var m = yMax; y = value; height = m - y; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 size { get => new(width, height); set { width = value.x; height = value.y; } }
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && r == this;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public partial struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public partial struct Plane
    {
        public Vector3 normal; public float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        internal float GetDistanceToPoint(Vector3 p) => Vector3.Dot(normal, p) + distance;
        public bool Raycast(Ray ray, out float enter)
        {
            var v = Vector3.Dot(ray.direction, normal);
            if (MathF.Abs(v) < 1e-6f) { enter = 0; return false; }
            enter = -GetDistanceToPoint(ray.origin) / v;
            return enter > 0;
        }
    }

    public static class GeometryUtility
    {
        /// <summary>
        /// The six planes are built from the transform, field of view or orthographic size, aspect
        /// and clip distances, not from the camera's projection and world-to-camera matrices as in
        /// Unity, so a custom projection matrix has no effect. The perspective side planes pass
        /// through the camera position with normals such as (1, 0, w) before normalizing, and near
        /// and far face each other at n and f along forward.
        /// </summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var t = camera.transform; float n = camera.nearClipPlane, f = camera.farClipPlane;
            float h = camera.orthographic ? camera.orthographicSize : MathF.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2), w = h * camera.aspect;
            Plane P(Vector3 normal, Vector3 point) => new(t.rotation * normal, t.position + t.rotation * point);
            return camera.orthographic
                ? new[] { P(Vector3.right, new(-w, 0, 0)), P(Vector3.left, new(w, 0, 0)), P(Vector3.up, new(0, -h, 0)), P(Vector3.down, new(0, h, 0)), P(Vector3.forward, new(0, 0, n)), P(Vector3.back, new(0, 0, f)) }
                : new[] { P(new(1, 0, w), Vector3.zero), P(new(-1, 0, w), Vector3.zero), P(new(0, 1, h), Vector3.zero), P(new(0, -1, h), Vector3.zero), P(Vector3.forward, new(0, 0, n)), P(Vector3.back, new(0, 0, f)) };
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var e = bounds.extents; var n = p.normal;
                if (p.GetDistanceToPoint(bounds.center) + MathF.Abs(n.x) * e.x + MathF.Abs(n.y) * e.y + MathF.Abs(n.z) * e.z < 0) return false;
            }
            return true;
        }
    }

    public partial struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        void SetMinMax(Vector3 mn, Vector3 mx) { extents = (mx - mn) * 0.5f; center = mn + extents; }
        internal void Encapsulate(Vector3 p) => SetMinMax(new(MathF.Min(min.x, p.x), MathF.Min(min.y, p.y), MathF.Min(min.z, p.z)), new(MathF.Max(max.x, p.x), MathF.Max(max.y, p.y), MathF.Max(max.z, p.z)));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(Vector3 amount) => extents += amount * 0.5f;
        public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        public Vector3 ClosestPoint(Vector3 p) { Vector3 a = min, b = max; return new(Mathf.Clamp(p.x, a.x, b.x), Mathf.Clamp(p.y, a.y, b.y), Mathf.Clamp(p.z, a.z, b.z)); }
        public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);
        public bool IntersectRay(Ray ray, out float distance)
        {
            float lo = float.NegativeInfinity, hi = float.PositiveInfinity; distance = 0;
            for (var i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], a = min[i], b = max[i];
                if (MathF.Abs(d) < 1e-12f) { if (o < a || o > b) return false; continue; }
                float t1 = (a - o) / d, t2 = (b - o) / d;
                lo = MathF.Max(lo, MathF.Min(t1, t2)); hi = MathF.Min(hi, MathF.Max(t1, t2));
            }
            if (hi < 0 || lo > hi) return false;
            distance = MathF.Max(lo, 0); return true;
        }
    }

    public partial struct LayerMask
    {
        public int value;
        static readonly string[] names = new string[32];
        /// <summary>
        /// Layer names are a fixed table here, while Unity reads them from the project's layer
        /// settings; unnamed slots give -1 from NameToLayer and an empty string from LayerToName.
        /// </summary>
        static LayerMask() { names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI"; names[8] = "Ground"; names[9] = "Interact"; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string n) => Array.IndexOf(names, n);
        public static string LayerToName(int l) => l is >= 0 and < 32 ? names[l] ?? "" : "";
    }

    public static class Random
    {
        public struct State { internal uint s0, s1, s2, s3; }
        static State st;
        static Random() => InitState(Environment.TickCount);
        public static State state { get => st; set => st = value; }
        public static void InitState(int seed)
        {
            st.s0 = (uint)seed; st.s1 = st.s0 * 1812433253u + 1; st.s2 = st.s1 * 1812433253u + 1; st.s3 = st.s2 * 1812433253u + 1;
        }
        static uint Next()
        {
            var t = st.s0 ^ (st.s0 << 11); st.s0 = st.s1; st.s1 = st.s2; st.s2 = st.s3;
            return st.s3 = st.s3 ^ (st.s3 >> 19) ^ t ^ (t >> 8);
        }
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
        public static Vector2 insideUnitCircle { get { var a = value * MathF.PI * 2f; var r = MathF.Sqrt(value); return new(MathF.Cos(a) * r, MathF.Sin(a) * r); } }
    }
}
