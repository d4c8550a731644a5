// Stand-in for the Muck game: the night spawner and the day/night clock.
using UnityEngine;

public class GameLoop : MonoBehaviour
{
    public class MobSpawn
    {
        public MobType mob;
        public int dayStart, dayPeak;
        public float maxWeight, currentWeight;
    }
    public static GameLoop Instance;
    public MobSpawn[] mobs = new MobSpawn[0];
    public MobType[] bosses = new MobType[0];
    public int currentDay;

    public void Awake() { Instance = this; }
    /// <summary>
    /// Update is empty in this stub, so nothing spawns at night on its own, whereas the game's loop
    /// drives the night spawning from here.
    /// </summary>
    public void Update() { }
    public void NewDay(int day)
    {
        currentDay = day;
        GameManager.instance?.UpdateDay(day);
    }
    void ResetBossRotations() { }
    public void StartBoss(MobType bossType) => SpawnMob(bossType, FindBossPosition(), 1f, 1f, Mob.BossType.BossNight);
    public float CalculateSpawnWeights(int day)
    {
        float total = 0f;
        foreach (MobSpawn s in mobs)
        {
            s.currentWeight = day < s.dayStart ? 0f : s.maxWeight * Mathf.Clamp01((day - s.dayStart + 1f) / Mathf.Max(1, s.dayPeak - s.dayStart + 1));
            total += s.currentWeight;
        }
        return total;
    }
    public MobType SelectMobToSpawn(bool shrine)
    {
        float pick = Random.value * CalculateSpawnWeights(currentDay + (shrine ? 2 : 0));
        foreach (MobSpawn s in mobs)
        {
            if (pick < s.currentWeight) return s.mob;
            pick -= s.currentWeight;
        }
        return mobs.Length > 0 ? mobs[mobs.Length - 1].mob : null;
    }
    public int SpawnMob(MobType mob, Vector3 pos, float multiplier = 1f, float bossMultiplier = 1f, Mob.BossType bossType = Mob.BossType.None, bool forceSpawn = false)
    {
        if (mob == null || MobManager.Instance == null || MobSpawner.Instance == null) return -1;
        int id = MobManager.Instance.GetNextId();
        MobSpawner.Instance.ServerSpawnNewMob(id, mob.id, pos, multiplier, bossMultiplier, bossType);
        return id;
    }
    public Vector3 FindPositionAroundPlayer(int selectedPlayerId)
    {
        if (!GameManager.players.TryGetValue(selectedPlayerId, out PlayerManager p) || p == null) return Vector3.zero;
        Vector2 offset = Random.insideUnitCircle.normalized * 40f;
        return p.transform.position + new Vector3(offset.x, 0f, offset.y);
    }
    public Vector3 FindBossPosition()
    {
        foreach (PlayerManager p in GameManager.players.Values)
            if (p != null && !p.dead && !p.disconnected) return FindPositionAroundPlayer(p.id);
        return Vector3.zero;
    }
}

public class DayCycle : MonoBehaviour
{
    public static float time;
    public static float totalTime { get; set; }
    public float timeSpeed = 1f;
    public Color dayFog, nightFog;
    public AnimationCurve waterGraph;
    public Light sunLight, moonLight;
    float fogDensity;

    void Awake() => fogDensity = RenderSettings.fogDensity;
    public void Update()
    {
        float length = GameManager.gameSettings?.DayLength() ?? 540;
        time = (time + Time.deltaTime * timeSpeed / length) % 1f;
        totalTime += Time.deltaTime;
        RenderSettings.fogColor = Color.Lerp(dayFog, nightFog, .5f - .5f * Mathf.Sin(time * 2f * Mathf.PI));
        RenderSettings.fogDensity = fogDensity;
    }
}
