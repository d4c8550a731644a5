// Stand-in for the Muck game: the world object, caves, biome lookup and the seeded random.
using UnityEngine;

public partial class World : MonoBehaviour
{
    public static World Instance;
    public Transform water;
    public GameObject worldMesh;
    void Awake() => Instance = this;
}

public static partial class WorldUtility
{
    public static TextureData.TerrainType WorldHeightToBiome(float height)
    {
        float water = World.Instance?.water != null ? World.Instance.water.position.y : 0f;
        return height < water ? TextureData.TerrainType.Water : height < water + 2f ? TextureData.TerrainType.Sand : TextureData.TerrainType.Grass;
    }
}

public partial class Cave : MonoBehaviour
{
    public SpawnChestsInLocations chestSpawner;
}

public class ConsistentRandom : System.Random
{
    ulong state;
    public ConsistentRandom(int seed) => state = (ulong)(uint)seed;
    protected override double Sample()
    {
        ulong z = state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return ((z ^ (z >> 31)) >> 11) * (1.0 / (1UL << 53));
    }
    public override int Next() => (int)(Sample() * int.MaxValue);
    public override int Next(int maxValue) => (int)(Sample() * maxValue);
    public override int Next(int minValue, int maxValue) => minValue + (int)(Sample() * ((long)maxValue - minValue));
    public override double NextDouble() => Sample();
}
