// Stand-in for the Muck game: mobs, their types, spawner and manager.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public partial class Mob : MonoBehaviour
{
    public enum BossType { None, BossNight }
    public int id;
    public MobType mobType;
    public HitableMob hitable;
    public NavMeshAgent agent;
    public Animator animator;
    public Transform target;
    public int targetPlayerId = -1;
    public bool knocked, ready = true;
    public float multiplier = 1f, bossMultiplier = 1f, attackCooldown;
    public float[] attackTimes;
    bool attacking;
    public int GetId() => id;
    public bool IsAttacking() => attacking;
    public bool IsBuff() => multiplier > 1f;
    public void SetSpeed(float speedMultiplier) { if (agent != null && mobType != null) agent.speed = mobType.speed * speedMultiplier; }
    protected void Awake() { hitable = GetComponent<HitableMob>(); agent = GetComponent<NavMeshAgent>(); }
    void Start() { ready = true; }
    public void Attack(int targetPlayerId, int attackAnimationIndex) { this.targetPlayerId = targetPlayerId; attacking = true; }
    void Animate() { }
    void FootSteps() { }
    public void Knockback(Vector3 dir) => knocked = true;
    public void SetDestination(Vector3 dest) { }
    public void SetTarget(int targetId) => targetPlayerId = targetId;
    public void SetPosition(Vector3 nextPosition) { }
}

public partial class MobType : ScriptableObject
{
    public enum MobBehaviour { Normal, Passive, Flee, Ranged }
    public enum Weakness { Blunt, Piercing, Explosive }
    public int id;
    public new string name;
    public GameObject mobPrefab;
    public MobBehaviour behaviour;
    public bool boss, ranged;
    public float speed = 1f, rangedCooldown, defense, sharpDefense, knockbackThreshold;
    public float followPlayerDistance, followPlayerAccuracy, spawnTime;
}

public partial class MobManager : MonoBehaviour
{
    public static MobManager Instance;
    public Dictionary<int, Mob> mobs = new Dictionary<int, Mob>();
    public LayerMask whatIsRaycastable;
    int mobId;
    void Awake() => Instance = this;
    public int GetNextId() => mobId++;
    public void RemoveMob(int id) => mobs.Remove(id);
}

public partial class MobSpawner : MonoBehaviour
{
    public static MobSpawner Instance;
    public MobType[] allMobs = new MobType[0];
    void Awake() => Instance = this;
    public void ServerSpawnNewMob(int mobId, int mobType, Vector3 pos, float multiplier = 1f, float bossMultiplier = 1f, Mob.BossType bossType = Mob.BossType.None, int guardianType = -1)
        => SpawnMob(pos, mobType, mobId, multiplier, bossMultiplier, bossType, guardianType);
    public void SpawnMob(Vector3 pos, int mobType, int mobId, float multiplier, float bossMultiplier, Mob.BossType bossType = Mob.BossType.None, int guardianType = -1)
    {
        MobType type = allMobs[mobType];
        GameObject go = type.mobPrefab != null ? Instantiate(type.mobPrefab, pos, Quaternion.identity) : new GameObject(type.name);
        go.transform.position = pos;
        Mob mob = go.GetComponent<Mob>() ?? go.AddComponent<Mob>();
        mob.id = mobId;
        mob.mobType = type;
        mob.multiplier = multiplier;
        mob.bossMultiplier = bossMultiplier;
        go.GetComponent<HitableMob>()?.SetId(mobId);
        MobManager.Instance.mobs[mobId] = mob;
    }
}

public partial class MobServer : MonoBehaviour { }

public partial class MobServerEnemy : MobServer
{
    protected virtual void TryAttack() { }
    protected virtual void AttackBehaviour() { }
    // Where the mob heads: its target.
    protected Vector3 FindNextPosition() { var target = GetComponent<Mob>()?.target; return target != null ? target.position : default; }
}

public partial class MobServerEnemyMeleeAndRanged : MobServerEnemy
{
    protected override void AttackBehaviour() { }
}

public partial class MobFlying : MonoBehaviour { }
public partial class Guardian : MonoBehaviour
{
    public enum Type { }
    public Type type;
}
public partial class HitboxDamage : MonoBehaviour { public int baseDamage; }
public partial class SpawnAttackFx : MonoBehaviour { public GameObject[] attackFx; }
public partial class SendToBossUi : MonoBehaviour { }

public partial class MobHpBar : MonoBehaviour
{
    public GameObject attachedObject, buffIcon;
    public UnityEngine.UI.Image hpBar;
    HitableMob mob;
    Vector3 offsetPos;
    public void SetMob(GameObject mob)
    {
        attachedObject = mob;
        this.mob = mob != null ? mob.GetComponent<HitableMob>() : null;
    }
    void Update()
    {
        if (mob != null && hpBar != null) hpBar.transform.localScale = new Vector3((float)mob.hp / mob.maxHp, 1f, 1f);
    }
}

public partial class Dragon : MonoBehaviour
{
    public GameObject roar;
    public void OnDestroy() { }
}

public partial class BobMob : Mob
{
    public ProjectileController projectileController;
    new void Awake() => base.Awake();
}
