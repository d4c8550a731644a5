// Stand-in for the Unity engine: renderers, cameras, lights and global render settings (nothing is drawn).
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's renderers, cameras, lights and static render, quality, screen and cursor
    /// settings, mostly as plain stored values. The members that compute anything cover
    /// per-renderer material copies, property blocks, mesh bounds, a simple camera projection and a
    /// nearest-pixel texture copy.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Always = 8 }
    public enum CullMode { Off }
    public enum AmbientMode { Skybox, Flat = 3 }
}

namespace UnityEngine
{
    public enum LightType { Directional = 1, Point }
    public enum LightShadows { None }
    public enum LightRenderMode { Auto, ForcePixel }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum FogMode { ExponentialSquared = 3 }
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }
    public enum CursorLockMode { None, Locked }

    public partial class Renderer : Component
    {
        Material[] shared = Array.Empty<Material>();
        System.Collections.Generic.Dictionary<int, PropertySheet> blocks = new();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { shared = shared.Length > 1 ? (Material[])shared.Clone() : new Material[1]; shared[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (shared.Any(m => m != null && m.owner != this)) shared = shared.Select(m => m == null || m.owner == this ? m : new Material(m) { name = m.name + " (Instance)", owner = this }).ToArray();
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return transform.TransformBounds(mesh.bounds);
            }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.props.Clear();
            if (blocks.TryGetValue(materialIndex, out var p)) foreach (var kv in p) properties.props[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            blocks = new(blocks); if (properties == null) blocks.Remove(materialIndex); else blocks[materialIndex] = new PropertySheet(properties.props);
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public partial class TrailRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        Mesh shared;
        public Mesh sharedMesh { get => shared; set => shared = value; }
    }

    public partial class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool layerCullSpherical { get; set; }
        public float[] layerCullDistances { get => (float[])cullDistances.Clone(); set => cullDistances = (float[])value.Clone(); }
        float[] cullDistances = new float[32];
        float? aspectSet;
        public float aspect { get => aspectSet ?? (targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height); set => aspectSet = value; }
        /// <summary>
        /// Render has an empty body here, whereas Unity renders the camera's view into its target.
        /// </summary>
        public void Render() { }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = orthographic ? orthographicSize : p.z * MathF.Tan(fieldOfView * MathF.PI / 360f);
            if (h == 0) h = 1e-6f;
            return new Vector3(0.5f + p.x / (h * aspect) * 0.5f, 0.5f + p.y / h * 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
            return new Vector3(v.x * w, v.y * h, v.z);
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static float ambientIntensity { get; set; } = 1f;
        public static AmbientMode ambientMode { get; set; }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height start at a fixed 1920 by 1080 and change only through SetResolution,
        /// unlike Unity, where they report the actual window or display size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null destination makes Blit return here, while Unity draws to the screen in that
            // case. The loop below also copies the nearest source pixel directly instead of
            // drawing through a shader.
            if (source == null || dest == null) return;
            dest.Create();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    dest.pixels[y * dest.width + x] = source is Texture2D t ? t.pixels[sy * t.width + sx] : source is RenderTexture r ? r.Get(sx, sy) : new Color(0, 0, 0, 1);
                }
        }
    }
}
