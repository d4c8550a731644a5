// Stand-in for the Muck game: arrows, mob projectiles and their impact damage.
using UnityEngine;

public partial class ProjectileController : MonoBehaviour
{
    public static ProjectileController Instance;
    void Awake() => Instance = this;
    public void SpawnProjectilePredictionTrajectory() { }
    public void SpawnMobProjectile(Vector3 pos, Vector3 direction, float force, int itemId, int mobObjectId)
    {
        var item = ItemManager.Instance.allItems[itemId];
        var go = item.prefab != null ? Instantiate(item.prefab, pos, Quaternion.LookRotation(direction)) : new GameObject("Projectile");
        go.transform.position = pos;
        var projectile = go.GetComponent<EnemyProjectile>() ?? go.AddComponent<EnemyProjectile>();
        projectile.damage = item.attackDamage;
    }
}

public partial class EnemyProjectile : MonoBehaviour
{
    public int damage { get; set; }
    void OnCollisionEnter() => Destroy(gameObject);
}

public partial class Arrow : MonoBehaviour
{
    public void OnCollisionEnter() => Destroy(gameObject);
}

public partial class ImpactDamage : MonoBehaviour
{
    public int baseDamage;
    public void SetDamage(int damage) => baseDamage = damage;
    public void Start() { }
}

public partial class ProjectileAttack : MonoBehaviour { public InventoryItem projectile; }

public partial class ProjectileAttackNoGravity : MonoBehaviour
{
    public InventoryItem projectile, predictionProjectile;
    public GameObject warningAttack;
}
