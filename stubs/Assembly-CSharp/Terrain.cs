// Stand-in for the Muck game: terrain generation (height map, mesh, colours, chunks, grass).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class NoiseData
{
    public float noiseScale = 50f, persistance = 0.5f, lacunarity = 2f;
    public int octaves = 4;
}

public partial class TerrainData
{
    public float heightMultiplier = 1f;
    public AnimationCurve heightCurve;
}

public partial class TextureData
{
    public enum TerrainType { Water, Sand, Grass }
    public partial class Layer
    {
        public TerrainType type;
        public Color tint;
        public float startHeight;
    }
    public Layer[] layers;
}

public partial class MapGenerator : MonoBehaviour
{
    public static int mapChunkSize = 241;
    public static MapGenerator Instance;
    public NoiseData noiseData = new NoiseData();
    public TerrainData terrainData = new TerrainData();
    public TextureData textureData;
    public bool useFalloff = true;
    public float[,] heightMap;
    float[,] falloffMap;
    void Awake() => Instance = this;
    public void GenerateMap() => heightMap = GeneratePerlinNoiseMap(GameManager.GetSeed());
    public float[,] GeneratePerlinNoiseMap(int seed) => GeneratePerlinNoiseMap(noiseData, seed, useFalloff);
    public float[,] GeneratePerlinNoiseMap(NoiseData noise, int seed, bool useFalloffMap)
    {
        int size = mapChunkSize;
        if (useFalloffMap && falloffMap == null) falloffMap = GenerateFalloffMap(size);
        var map = new float[size, size];
        float scale = Mathf.Max(0.0001f, noise.noiseScale), max = 0f;
        for (int o = 0; o < noise.octaves; o++) max += Mathf.Pow(noise.persistance, o);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float value = 0f, amplitude = 1f, frequency = 1f;
                for (int o = 0; o < noise.octaves; o++)
                {
                    value += Noise((x - size / 2f) / scale * frequency, (y - size / 2f) / scale * frequency, seed + o) * amplitude;
                    amplitude *= noise.persistance;
                    frequency *= noise.lacunarity;
                }
                value /= max;
                map[x, y] = useFalloffMap ? Mathf.Clamp01(value - falloffMap[x, y]) : value;
            }
        return map;
    }
    static float Noise(float x, float y, int seed)
    {
        int xi = (int)System.Math.Floor(x), yi = (int)System.Math.Floor(y);
        float tx = x - xi, ty = y - yi;
        tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
        float a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed), c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
        return a + (b - a) * tx + (c - a + (a - b - c + d) * tx) * ty;
    }
    static float Hash(int x, int y, int seed)
    {
        uint h = unchecked((uint)(x * 374761393 + y * 668265263 + seed * 1442695041));
        h = unchecked((h ^ (h >> 13)) * 1274126177u);
        return (h ^ (h >> 16)) / (float)uint.MaxValue;
    }
    static float[,] GenerateFalloffMap(int size)
    {
        var map = new float[size, size];
        for (int i = 0; i < size; i++)
            for (int j = 0; j < size; j++)
            {
                float v = Mathf.Max(Mathf.Abs(i / (float)size * 2 - 1), Mathf.Abs(j / (float)size * 2 - 1));
                map[i, j] = Mathf.Pow(v, 3) / (Mathf.Pow(v, 3) + Mathf.Pow(2.2f - 2.2f * v, 3));
            }
        return map;
    }
}

public partial class MeshData
{
    public Vector3[] vertices;
    public int[] triangles;
    public Vector2[] uvs;
    int triangleIndex;
    public MeshData(int meshWidth, int meshHeight)
    {
        vertices = new Vector3[meshWidth * meshHeight];
        uvs = new Vector2[meshWidth * meshHeight];
        triangles = new int[(meshWidth - 1) * (meshHeight - 1) * 6];
    }
    public void AddTriangle(int a, int b, int c)
    {
        triangles[triangleIndex] = a;
        triangles[triangleIndex + 1] = b;
        triangles[triangleIndex + 2] = c;
        triangleIndex += 3;
    }
    public Mesh CreateMesh()
    {
        var mesh = new Mesh { vertices = vertices, triangles = triangles, uv = uvs };
        mesh.RecalculateNormals();
        return mesh;
    }
}

public static partial class MeshGenerator
{
    public static MeshData GenerateTerrainMesh(float[,] heightMap, float heightMultiplier, AnimationCurve heightCurve, int levelOfDetail)
    {
        int width = heightMap.GetLength(0), height = heightMap.GetLength(1);
        int step = levelOfDetail <= 0 ? 1 : levelOfDetail * 2;
        int w = (width - 1) / step + 1, h = (height - 1) / step + 1;
        var data = new MeshData(w, h);
        for (int y = 0, i = 0; y < h; y++)
            for (int x = 0; x < w; x++, i++)
            {
                float sample = heightMap[x * step, y * step];
                data.vertices[i] = new Vector3(x * step - (width - 1) / 2f, (heightCurve != null ? heightCurve.Evaluate(sample) : sample) * heightMultiplier, (height - 1) / 2f - y * step);
                data.uvs[i] = new Vector2(x / (float)w, y / (float)h);
                if (x < w - 1 && y < h - 1) { data.AddTriangle(i, i + w + 1, i + w); data.AddTriangle(i + w + 1, i, i + 1); }
            }
        return data;
    }
}

public static partial class TextureGenerator
{
    public static Texture2D textureFromColorMap(Color[] colorMap, int width, int height)
    {
        var texture = new Texture2D(width, height);
        texture.SetPixels(colorMap);
        texture.Apply();
        return texture;
    }
    public static Texture2D ColorTextureFromHeightMap(float[,] heightMap, TextureData textureData)
    {
        int width = heightMap.GetLength(0), height = heightMap.GetLength(1);
        var colors = new Color[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) colors[y * width + x] = GetColor(heightMap[x, y], textureData);
        return textureFromColorMap(colors, width, height);
    }
    public static Color GetColor(float height, TextureData data)
    {
        Color color = Color.black;
        if (data?.layers == null) return color;
        foreach (TextureData.Layer layer in data.layers)
            if (layer != null && height >= layer.startHeight) color = layer.tint;
        return color;
    }
}

public partial class MapDisplay : MonoBehaviour
{
    public MeshFilter meshFilter;
    public MeshCollider meshCollider;
}

public partial class DrawChunks : MonoBehaviour
{
    public int nChunks = 16, totalTrees, drawnTrees;
    public float drawDistance = 300f;
    public Transform player;
    public List<GameObject>[] chunks;
    int chunkLength = 4, chunkSize = 60;
    bool[] visibleChunks;
    int[] chunkLOD;
    public void Awake()
    {
        chunkLength = Mathf.Max(1, Mathf.RoundToInt(Mathf.Sqrt(nChunks)));
        chunkSize = Mathf.Max(1, Mathf.CeilToInt(MapGenerator.mapChunkSize / (float)chunkLength));
    }
    public int FindChunk(int x, int y) => Mathf.Clamp(y / chunkSize, 0, chunkLength - 1) * chunkLength + Mathf.Clamp(x / chunkSize, 0, chunkLength - 1);
    public void InitChunks(List<GameObject>[] chunks)
    {
        this.chunks = chunks;
        visibleChunks = new bool[chunks.Length];
        chunkLOD = new int[chunks.Length];
    }
    void UpdateChunks() { }
}

public partial class DrawGrass : MonoBehaviour
{
    public MeshFilter filter;
    public Mesh mesh;
    public Transform target;
    Vector3 currentGridPos;
    public void Awake() { }
    // One point per blade on the ground at grass height, on a grid around the target, drawn as a single point mesh.
    void UpdateGrass()
    {
        currentGridPos = target != null ? target.position : Vector3.zero;
        var points = new List<Vector3>();
        for (int x = -16; x <= 16; x++)
            for (int z = -16; z <= 16; z++)
                if (Physics.Raycast(currentGridPos + new Vector3(x * 1.5f, 300f, z * 1.5f), Vector3.down, out RaycastHit hit, 600f, 1 << LayerMask.NameToLayer("Ground"))
                    && WorldUtility.WorldHeightToBiome(hit.point.y) == TextureData.TerrainType.Grass)
                    points.Add(filter.transform.InverseTransformPoint(hit.point));
        mesh = new Mesh { vertices = points.ToArray(), normals = points.ConvertAll(_ => Vector3.up).ToArray(), uv = new Vector2[points.Count], colors = points.ConvertAll(_ => Color.white).ToArray() };
        mesh.SetIndices(Enumerable.Range(0, points.Count).ToArray(), MeshTopology.Points, 0);
        filter.sharedMesh = mesh;
    }
    void ClearMesh() { }
}

public partial class Grass : MonoBehaviour
{
    GameObject[,] grassPool = new GameObject[0, 0];
    public void MakeGrass() { }
}

public partial class ColorAtmosphere : MonoBehaviour
{
    public TextureData textureData;
    public Color defaultGrassColor;
    void Awake() { }
}
