// Stand-in for the Unity engine: primitives (a GameObject with a shared box mesh, a renderer with the default material and a collider) and 3D text meshes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's PrimitiveType also has Plane and Quad, which this stub leaves out.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new();
        static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every type gets a box mesh from Box here, unlike Unity, where Sphere, Capsule and
            // Cylinder get round meshes; only the collider choice below follows Unity.
            if (!primitiveMeshes.TryGetValue(type, out var mesh) || mesh == null) primitiveMeshes[type] = mesh = Box(type);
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

        // Every primitive is a box of the primitive's size: 1 across, 2 tall for capsule and cylinder.
        static Mesh Box(PrimitiveType type)
        {
            var scale = type is PrimitiveType.Capsule or PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var f in axes)
            {
                Vector3 u = Math.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up, w = Vector3.Cross(f, u);
                int s = v.Count;
                foreach (var (x, y) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    v.Add(Vector3.Scale((f + u * y + w * x) * 0.5f, scale)); n.Add(f); uv.Add(new Vector2((x + 1) / 2, (y + 1) / 2));
                }
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            var mesh = new Mesh { name = type.ToString(), vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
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
