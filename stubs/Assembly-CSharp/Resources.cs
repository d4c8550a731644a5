// Stand-in for the Muck game: hitable objects, resources and their generator.
using System.Collections.Generic;
using UnityEngine;

public abstract partial class Hitable : MonoBehaviour, SharedObject
{
    public int hp = 100, maxHp = 100;
    public string entityName;
    protected int id;
    protected Collider hitCollider;
    public int GetId() => id;
    public void SetId(int id) => this.id = id;
    public virtual void Damage(int newHp, int fromClient, int hitEffect, Vector3 pos)
    {
        hp = newHp;
        if (hp <= 0) OnKill(pos); else ExecuteHit();
    }
    public abstract void ExecuteHit();
    public abstract void OnKill(Vector3 dir);
}

public partial class HitableMob : Hitable
{
    public Mob mob;
    public MobServer mobServer;
    void Awake() { mob = GetComponent<Mob>(); mobServer = GetComponent<MobServer>(); }
    public override void ExecuteHit() { }
    public override void OnKill(Vector3 dir)
    {
        hp = 0;
        if (mob != null) MobManager.Instance?.RemoveMob(mob.id);
        Destroy(gameObject);
    }
}

public partial class HitableResource : Hitable
{
    public InventoryItem dropItem;
    public InventoryItem[] dropExtra;
    public float[] dropChance;
    public int amount = 1, minTier;
    public InventoryItem.ItemType compatibleItem;
    public LootDrop dropTable;
    Vector3 defaultScale = Vector3.one;
    public void SetDefaultScale(Vector3 scale) => defaultScale = scale;
    public void Hit(int damage, float sharpness, int hitEffect, Vector3 pos, int hitWeaponType)
    {
        hp = Mathf.Max(0, hp - damage);
        if (hp <= 0) OnKill(pos); else ExecuteHit();
    }
    public override void ExecuteHit() { }
    public override void OnKill(Vector3 dir) => ResourceManager.Instance?.RemoveItem(id);
}

public partial class HitableTree : HitableResource { }
public partial class HitableChest : HitableResource { }
public partial class HitableRock : HitableResource { }
public partial class AddToResources : MonoBehaviour { }

public partial class HitBox : MonoBehaviour
{
    public void UseHitbox() { }
}

public partial class ResourceManager : MonoBehaviour
{
    public static ResourceManager Instance;
    public static int globalId, generatorSeedOffset;
    public Dictionary<int, GameObject> list = new Dictionary<int, GameObject>();
    public Dictionary<int, GameObject> builds = new Dictionary<int, GameObject>();
    void Awake() => Instance = this;
    public int GetNextId() => globalId++;
    public static int GetNextGenOffset() => generatorSeedOffset++;
    public void AddObject(int id, GameObject obj) => list[id] = obj;
    public void RemoveItem(int id) { list.Remove(id); builds.Remove(id); }
    public void RemoveInteractItem(int id) => list.Remove(id);
}

public partial class ResourceGenerator : MonoBehaviour
{
    public MapGenerator mapGenerator;
    public DrawChunks drawChunks;
    public NoiseData noiseData;
    public StructureSpawner.WeightedSpawn[] resourcePrefabs;
    public AnimationCurve noiseDistribution;
    public bool useFalloffMap;
    public int forceSeedOffset, width, height, minSpawnAmount, randPos;
    public float minSpawnHeight, maxSpawnHeight, spawnThreshold, worldScale = 1f;
    public List<GameObject>[] resources;
    public float topLeftX { get; private set; }
    public float topLeftZ { get; private set; }
    int density = 1, totalResources;
    ConsistentRandom randomGen;
    public void GenerateForest()
    {
        randomGen = new ConsistentRandom(GameManager.GetSeed() + ResourceManager.GetNextGenOffset() + forceSeedOffset);
        float[,] heights = mapGenerator.heightMap ?? mapGenerator.GeneratePerlinNoiseMap(GameManager.GetSeed());
        float[,] noise = mapGenerator.GeneratePerlinNoiseMap(noiseData, GameManager.GetSeed() + forceSeedOffset, useFalloffMap);
        width = heights.GetLength(0);
        height = heights.GetLength(1);
        topLeftX = -(width - 1) * 0.5f;
        topLeftZ = (height - 1) * 0.5f;
        resources = new List<GameObject>[Mathf.Max(1, drawChunks.nChunks)];
        for (int i = 0; i < resources.Length; i++) resources[i] = new List<GameObject>();
        totalResources = 0;
        for (int z = 0; z < height; z += density)
            for (int x = 0; x < width; x += density)
            {
                if (heights[x, z] < minSpawnHeight || heights[x, z] > maxSpawnHeight || noise[x, z] < spawnThreshold) continue;
                Vector3 pos = new Vector3(topLeftX + x, 100f, topLeftZ - z) * worldScale;
                if (!Physics.Raycast(pos, Vector3.down, out RaycastHit hit, 1200f)) continue;
                resources[Mathf.Clamp(drawChunks.FindChunk(x, z), 0, resources.Length - 1)].Add(SpawnTree(hit.point));
                totalResources++;
            }
        drawChunks.InitChunks(resources);
        drawChunks.totalTrees = totalResources;
    }
    GameObject SpawnTree(Vector3 pos)
    {
        GameObject tree = Instantiate(resourcePrefabs[randomGen.Next(resourcePrefabs.Length)].prefab, pos, Quaternion.identity);
        int id = ResourceManager.Instance.GetNextId();
        foreach (Hitable h in tree.GetComponentsInChildren<Hitable>(true)) h.SetId(id);
        ResourceManager.Instance.AddObject(id, tree);
        return tree;
    }
}
