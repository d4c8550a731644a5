// Stand-in for the Muck game: spawn zones, zone generators and structure spawners.
using System.Collections.Generic;
using UnityEngine;

public abstract partial class SpawnZone : MonoBehaviour
{
    public int id, entityCap = 3;
    public float renderDistance = 100f, roamDistance = 20f;
    public LayerMask whatIsGround;
    public List<GameObject> entities = new List<GameObject>();
    int entityQueue, entityBuffer;
    bool rendered;
    void SlowUpdate()
    {
        rendered = false;
        foreach (PlayerManager p in GameManager.players.Values)
            if (p != null && !p.dead && Vector3.Distance(p.transform.position, transform.position) < renderDistance) rendered = true;
        if (!rendered) return;
        for (int n = entityQueue; n > 0 && entities.Count < entityCap; n--) { entityQueue--; ServerSpawnEntity(); }
        entityBuffer = entityQueue;
    }
    public Vector3 FindRandomPos()
    {
        Vector3 p = transform.position + new Vector3(Random.Range(-roamDistance, roamDistance), 200f, Random.Range(-roamDistance, roamDistance));
        return Physics.Raycast(p, Vector3.down, out RaycastHit hit, 500f, whatIsGround) ? hit.point : transform.position;
    }
    public abstract void ServerSpawnEntity();
}

public partial class MobZone : SpawnZone
{
    public MobType mobType;
    public override void ServerSpawnEntity() => LocalSpawnEntity(FindRandomPos(), mobType.id, MobManager.Instance.GetNextId(), id);
    public GameObject LocalSpawnEntity(Vector3 pos, int mobType, int mobId, int zoneId)
    {
        MobSpawner.Instance.SpawnMob(pos, mobType, mobId, 1f, 1f);
        GameObject go = MobManager.Instance.mobs[mobId].gameObject;
        entities.Add(go);
        return go;
    }
}

public partial class MobZoneManager : MonoBehaviour
{
    public static MobZoneManager Instance;
    public Dictionary<int, SpawnZone> zones = new Dictionary<int, SpawnZone>();
    void Awake() => Instance = this;
}

public abstract partial class SpawnZoneGenerator<T> : MonoBehaviour
{
    public T[] entities;
    public int nZones;
    public void Start()
    {
        var random = new ConsistentRandom(GameManager.GetSeed() + ResourceManager.GetNextGenOffset());
        for (int i = 0; i < nZones; i++)
        {
            Vector3 pos = new Vector3((float)(random.NextDouble() * 2 - 1) * 500f, 200f, (float)(random.NextDouble() * 2 - 1) * 500f);
            if (!Physics.Raycast(pos, Vector3.down, out RaycastHit hit, 500f)) continue;
            SpawnZone zone = ProcessZone(hit.point, random);
            if (zone != null && MobZoneManager.Instance != null) MobZoneManager.Instance.zones[zone.id] = zone;
        }
    }
    public abstract SpawnZone ProcessZone(Vector3 pos, ConsistentRandom random);
}

public partial class MobZoneGenerator : SpawnZoneGenerator<MobType>
{
    int zoneId;
    public override SpawnZone ProcessZone(Vector3 pos, ConsistentRandom random)
    {
        var go = new GameObject("MobZone");
        go.transform.position = pos;
        MobZone zone = go.AddComponent<MobZone>();
        zone.id = zoneId++;
        if (entities?.Length > 0) zone.mobType = entities[random.Next(entities.Length)];
        return zone;
    }
}

public partial class StructureSpawner : MonoBehaviour
{
    public partial class WeightedSpawn { public GameObject prefab; }
    public WeightedSpawn[] structurePrefabs;
    public int nShrines;
    List<GameObject> structures = new List<GameObject>();
    public void Start()
    {
        var random = new ConsistentRandom(GameManager.GetSeed() + ResourceManager.GetNextGenOffset());
        structures.Clear();
        for (int i = 0; i < nShrines && structurePrefabs?.Length > 0; i++)
        {
            float half = MapGenerator.mapChunkSize / 2f;
            Vector3 pos = new Vector3((float)(random.NextDouble() * 2 - 1) * half, 500f, (float)(random.NextDouble() * 2 - 1) * half);
            if (!Physics.Raycast(pos, Vector3.down, out RaycastHit hit, 1000f)) continue;
            GameObject s = Instantiate(structurePrefabs[random.Next(structurePrefabs.Length)].prefab, hit.point, Quaternion.identity);
            structures.Add(s);
            Process(s, hit);
        }
    }
    public virtual void Process(GameObject newStructure, RaycastHit hit) { }
}

public partial class StructureSpawnerWithChests : StructureSpawner
{
    public override void Process(GameObject newStructure, RaycastHit hit) { }
}

public partial class BillySpawner : StructureSpawner
{
    public override void Process(GameObject newStructure, RaycastHit hit) { }
}

public partial class GenerateCamp : MonoBehaviour
{
    public LayerMask whatIsGround;
    public List<GameObject> SpawnObjects(GameObject obj, int amount, ConsistentRandom rand)
    {
        var spawned = new List<GameObject>();
        for (int i = 0; i < amount; i++)
        {
            Vector3 pos = transform.position + new Vector3((float)(rand.NextDouble() * 2 - 1) * 20f, 50f, (float)(rand.NextDouble() * 2 - 1) * 20f);
            if (Physics.Raycast(pos, Vector3.down, out RaycastHit hit, 100f, whatIsGround))
                spawned.Add(Instantiate(obj, hit.point, Quaternion.identity));
        }
        return spawned;
    }
    public List<GameObject> SpawnObjects(StructureSpawner houses, int amount, ConsistentRandom rand)
    {
        var spawned = new List<GameObject>();
        for (int i = 0; i < amount && houses?.structurePrefabs?.Length > 0; i++)
            spawned.AddRange(SpawnObjects(houses.structurePrefabs[rand.Next(houses.structurePrefabs.Length)].prefab, 1, rand));
        return spawned;
    }
}

public partial class SpawnChestsInLocations : MonoBehaviour
{
    public partial class WeightedTables { public LootDrop table; public float weight; }
    public Transform[] positions;
    public GameObject chest;
    public WeightedTables[] lootTables;
    public void SetChests(ConsistentRandom rand)
    {
        foreach (Transform pos in positions ?? new Transform[0])
        {
            GameObject go = Instantiate(chest, pos.position, pos.rotation);
            int id = ResourceManager.Instance.GetNextId();
            ResourceManager.Instance.AddObject(id, go);
            Chest c = go.GetComponentInChildren<Chest>(true);
            if (c != null) ChestManager.Instance?.AddChest(c, id);
        }
    }
    public LootDrop FindLootTable(WeightedTables[] tables, float totalWeight, ConsistentRandom rand)
    {
        float roll = (float)rand.NextDouble() * totalWeight;
        foreach (WeightedTables t in tables)
            if ((roll -= t.weight) <= 0f) return t.table;
        return tables.Length > 0 ? tables[tables.Length - 1].table : null;
    }
}

public partial class SpawnPowerupsInLocations : MonoBehaviour
{
    public Transform[] positions;
    public void SetChests(ConsistentRandom rand) { }
}
