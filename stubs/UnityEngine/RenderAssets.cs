// Stand-in for the Unity engine: textures, sprites, materials, shaders and meshes holding the data given to them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps textures, render textures, sprites, materials and meshes as arrays and dictionaries in
    /// memory, with no GPU behind them. ReadPixels copies from the pixels stored in whichever
    /// RenderTexture is set as active. Material and Mesh swap in fresh collections on writes rather
    /// than editing shared ones. ImageConversion turns Texture2D pixels into unfiltered 8-bit RGBA
    /// PNG bytes and back.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum SpriteMeshType { FullRect }
    public enum MeshTopology { Triangles = 0, Points = 5 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;
    }

    public partial class Texture2D : Texture
    {
        internal Color[] pixels;
        bool readable = true;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat; pixels = new Color[Math.Max(0, width * height)];
        }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4); white.SetPixels(Enumerable.Repeat(new Color(1, 1, 1, 1), 16).ToArray()); } return white; } }
        public override bool isReadable => readable;
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Unity accepts an array at least width*height long, but this stub throws unless the
        /// length matches exactly.
        /// </summary>
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, pixels, pixels.Length); }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        /// <summary>
        /// Unity uploads pixel changes to the GPU here, but this stub does nothing.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Unity uploads and can rebuild mipmaps, but this stub only clears the readable flag when
        /// asked to.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
        internal bool Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; return true; }
        /// <summary>
        /// Unity reads from the current GPU render target, or the screen when none is active. This
        /// stub copies from the active RenderTexture's stored pixels, and writes opaque black when
        /// none is set.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from != null ? from.Get((int)source.x + x, (int)source.y + y) : new Color(0, 0, 0, 1));
        }
        public void LoadRawTextureData(byte[] data)
        {
            int n = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            if (data.Length < pixels.Length * n) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++)
            {
                int o = i * n;
                pixels[i] = n == 1 ? new Color(1, 1, 1, data[o] / 255f) : format == TextureFormat.ARGB32
                    ? new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]) : new Color32(data[o], data[o + 1], data[o + 2], n == 4 ? data[o + 3] : (byte)255);
            }
        }
    }

    public partial class RenderTexture : Texture
    {
        internal Color[] pixels = Array.Empty<Color>();
        bool created;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public bool Create() { if (!created) pixels = new Color[width * height]; return created = true; }
        public void Release() { created = false; pixels = Array.Empty<Color>(); }
        internal Color Get(int x, int y) => x >= 0 && y >= 0 && x < width && y < height && pixels.Length == width * height ? pixels[y * width + x] : new Color(0, 0, 0, 1);
        /// <summary>
        /// Unity hands out pooled textures, but this stub makes and creates a new one on every
        /// call.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        { var t = new RenderTexture(width, height, depthBuffer, format); t.Create(); return t; }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.FullRect, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        /// <summary>
        /// Unity returns null for a shader it cannot find, but this stub makes and caches a shader
        /// for any non-empty name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    internal sealed class PropertySheet : Dictionary<string, object>
    {
        public PropertySheet() { }
        public PropertySheet(PropertySheet from) : base(from) { }
        public T Get<T>(string name) => TryGetValue(name, out var v) && v is T t ? t : default;
    }

    public partial class Material : Object
    {
        internal PropertySheet props = new();
        internal Renderer owner;
        HashSet<string> keywords = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Material(Shader shader) { this.shader = shader; props["_Color"] = new Color(1, 1, 1, 1); }
        public Material(Material source) { name = source.name; CopyPropertiesFromMaterial(source); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => props.TryGetValue("_MainTex_ST", out var v) ? new Vector2(((Vector4)v).x, ((Vector4)v).y) : Vector2.one; set { var o = mainTextureOffset; W["_MainTex_ST"] = new Vector4(value.x, value.y, o.x, o.y); } }
        public Vector2 mainTextureOffset { get { var v = props.Get<Vector4>("_MainTex_ST"); return new Vector2(v.z, v.w); } set { var s = mainTextureScale; W["_MainTex_ST"] = new Vector4(s.x, s.y, value.x, value.y); } }
        /// <summary>
        /// Unity checks whether the shader declares the property, but this stub answers true for
        /// any name once a shader is set.
        /// </summary>
        public bool HasProperty(string name) => shader != null;
        PropertySheet W => props = new PropertySheet(props);
        public void SetColor(string name, Color value) => W[name] = value;
        public Color GetColor(string name) => props.Get<Color>(name);
        public void SetFloat(string name, float value) => W[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out var v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string name, int value) => W[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => W[name] = value;
        public void SetTexture(string name, Texture value) => W[name] = value;
        public Texture GetTexture(string name) => props.Get<Texture>(name);
        public void EnableKeyword(string keyword) => keywords = new(keywords) { keyword };
        public void DisableKeyword(string keyword) { keywords = new(keywords); keywords.Remove(keyword); }
        public void CopyPropertiesFromMaterial(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing; globalIlluminationFlags = source.globalIlluminationFlags;
            props = new PropertySheet(source.props); keywords = new(source.keywords);
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertySheet props = new();
        public bool isEmpty => props.Count == 0;
        public void Clear() => props.Clear();
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.Get<Color>(name);
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => props.Get<float>(name);
        public void SetVector(string name, Vector4 value) => props[name] = value;
    }

    public struct BoneWeight { public float weight0, weight1, weight2, weight3; public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; }
    public struct CombineInstance { public Mesh mesh; public Matrix4x4 transform; }

    public sealed partial class Mesh : Object
    {
        internal Vector3[] verts = Array.Empty<Vector3>();
        internal List<(int[] indices, MeshTopology topology)> subs = new() { (Array.Empty<int>(), MeshTopology.Triangles) };
        public Mesh() { }
        Vector3[] norms = Array.Empty<Vector3>(); Vector4[] tans = Array.Empty<Vector4>(); Vector2[] uvs = Array.Empty<Vector2>(); Color[] cols = Array.Empty<Color>();
        BoneWeight[] weights = Array.Empty<BoneWeight>(); Matrix4x4[] poses = Array.Empty<Matrix4x4>();
        static T[] C<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
        public Vector3[] vertices { get => C(verts); set => verts = C(value); }
        public Vector3[] normals { get => C(norms); set => norms = C(value); }
        public Vector4[] tangents { get => C(tans); set => tans = C(value); }
        public Vector2[] uv { get => C(uvs); set => uvs = C(value); }
        public Color[] colors { get => C(cols); set => cols = C(value); }
        public BoneWeight[] boneWeights { get => C(weights); set => weights = C(value); }
        public Matrix4x4[] bindposes { get => C(poses); set => poses = C(value); }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public int[] triangles
        {
            get => subs.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set { subs = new() { ((int[])(value ?? Array.Empty<int>()).Clone(), MeshTopology.Triangles) }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => subs.Count;
            set { subs = subs.Take(value).ToList(); while (subs.Count < value) subs.Add((Array.Empty<int>(), MeshTopology.Triangles)); }
        }
        /// <summary>
        /// Unity treats this as a hint for frequently updated buffers, but this stub ignores it.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>
        /// Unity uploads the mesh to the GPU here, but this stub only clears isReadable when asked
        /// to.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Unity fills the extra UV channels from 1 upward, but this stub drops every channel
        /// except 0.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Invalid submesh index " + submesh);
            if (indices.Any(i => i < 0 || i >= verts.Length)) return;
            subs = new(subs); subs[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetIndices(int submesh) => (int[])subs[submesh].indices.Clone();
        public MeshTopology GetTopology(int submesh) => subs[submesh].topology;
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            norms = n.Select(v => v.normalized).ToArray();
        }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true)
        {
            var v = new List<Vector3>(); var nr = new List<Vector3>(); var u = new List<Vector2>(); var c = new List<Color>(); var groups = new List<int[]>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                int offset = v.Count, count = ci.mesh.vertexCount;
                v.AddRange(ci.mesh.verts.Select(p => ci.transform.MultiplyPoint3x4(p)));
                nr.AddRange(ci.mesh.norms.Length == count ? ci.mesh.norms.Select(p => ci.transform.MultiplyVector(p).normalized) : new Vector3[count]);
                u.AddRange(ci.mesh.uvs.Length == count ? ci.mesh.uvs : new Vector2[count]);
                c.AddRange(ci.mesh.cols.Length == count ? ci.mesh.cols : Enumerable.Repeat(new Color(1, 1, 1, 1), count));
                groups.AddRange(ci.mesh.subs.Select(s => s.indices.Select(i => i + offset).ToArray()));
            }
            verts = v.ToArray(); norms = nr.ToArray(); uvs = u.ToArray(); cols = c.ToArray(); tans = Array.Empty<Vector4>(); weights = Array.Empty<BoneWeight>();
            subs = new();
            if (mergeSubMeshes) subs.Add((groups.SelectMany(g => g).ToArray(), MeshTopology.Triangles));
            else subs.AddRange(groups.Select(g => (g, MeshTopology.Triangles)));
            if (subs.Count == 0) subs.Add((Array.Empty<int>(), MeshTopology.Triangles));
            RecalculateBounds();
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Unity encodes from the texture's own format, but this stub always writes 8-bit RGBA from
        /// the stored pixels.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = tex.pixels[y * w + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var hdr = new byte[13]; Be(hdr, 0, w); Be(hdr, 4, h); hdr[8] = 8; hdr[9] = 6;
            Chunk(png, "IHDR", hdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>
        /// Unity declares this as an extension method and also decodes JPG and any PNG variant.
        /// This stub is a plain static method and returns false for anything except unfiltered
        /// 8-bit RGBA PNG.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Reads what EncodeToPNG writes: 8-bit RGBA rows without filters.
            try
            {
                if (data == null || data.Length < 33 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
                int w = 0, h = 0, p = 8; var idat = new MemoryStream();
                while (p + 8 <= data.Length)
                {
                    int len = Int(data, p);
                    string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                    if (kind == "IHDR") { w = Int(data, p + 8); h = Int(data, p + 12); if (data[p + 16] != 8 || data[p + 17] != 6 || data[p + 20] != 0) return false; }
                    else if (kind == "IDAT") idat.Write(data, p + 8, len);
                    else if (kind == "IEND") break;
                    p += 12 + len;
                }
                if (w <= 0 || h <= 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream(); using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
                byte[] b = raw.ToArray(); var px = new Color[w * h];
                for (int y = 0; y < h; y++)
                {
                    int row = y * (w * 4 + 1);
                    if (b[row] != 0) return false;
                    for (int x = 0; x < w; x++) { int o = row + 1 + x * 4; px[(h - 1 - y) * w + x] = new Color32(b[o], b[o + 1], b[o + 2], b[o + 3]); }
                }
                tex.Reinitialize(w, h); tex.pixels = px; tex.Apply(false, markNonReadable);
                return true;
            }
            catch (Exception) { return false; }
        }

        static int Int(byte[] b, int o) => b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];
        static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(Stream s, string kind, byte[] body)
        {
            var head = new byte[8]; Be(head, 0, body.Length); System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
            s.Write(head); s.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (var x in head.Skip(4).Concat(body)) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            var t = new byte[4]; Be(t, 0, (int)~crc); s.Write(t);
        }
    }
}
