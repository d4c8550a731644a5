// Stand-in for the Unity engine: primitives (a GameObject with a shared simple mesh, a renderer with the default material and a collider) and 3D text meshes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new();
        static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out var mesh) || mesh == null) primitiveMeshes[type] = mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var profile = new List<Vector2>();
            if (type == PrimitiveType.Cube) return Cube();
            if (type == PrimitiveType.Cylinder) profile.AddRange(new[] { new Vector2(0, -1), new Vector2(0.5f, -1), new Vector2(0.5f, 1), new Vector2(0, 1) });
            else
                for (int j = 0; j <= 8; j++)
                {
                    float a = MathF.PI * j / 8 - MathF.PI / 2, r = 0.5f * MathF.Cos(a), y = 0.5f * MathF.Sin(a);
                    if (type != PrimitiveType.Capsule) profile.Add(new Vector2(r, y));
                    else { if (j <= 4) profile.Add(new Vector2(r, y - 0.5f)); if (j >= 4) profile.Add(new Vector2(r, y + 0.5f)); }
                }
            const int seg = 16;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int j = 0; j < profile.Count; j++)
                for (int i = 0; i <= seg; i++)
                {
                    float a = 2 * MathF.PI * i / seg;
                    v.Add(new Vector3(profile[j].x * MathF.Cos(a), profile[j].y, profile[j].x * MathF.Sin(a)));
                    uv.Add(new Vector2((float)i / seg, (float)j / (profile.Count - 1)));
                }
            for (int j = 0; j + 1 < profile.Count; j++)
                for (int i = 0; i < seg; i++)
                {
                    int a = j * (seg + 1) + i, b = a + seg + 1;
                    t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            var mesh = new Mesh { name = type.ToString(), vertices = v.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var f in axes)
            {
                Vector3 u = Math.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up, w = Vector3.Cross(f, u);
                int s = v.Count;
                foreach (var (x, y) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    v.Add((f + u * y + w * x) * 0.5f); n.Add(f); uv.Add(new Vector2((x + 1) / 2, (y + 1) / 2));
                }
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            var mesh = new Mesh { name = "Cube", vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public class TextMesh : Component
    {
        public TextMesh() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public Color color { get; set; } = new Color(1, 1, 1, 1);
    }
}
