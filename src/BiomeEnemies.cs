/*
 * Harmony postfixes on mob start and on spawning attach a BiomeEnemyVariant to hostile, non-boss
 * wildlife standing in Snow, Swamp or Volcano ground. The component tints the mob, adds ornaments
 * hung from its bones after a short delay, and each frame pulses their glow from the shared event
 * phase. On the server owner it also scales nav agent speed and drives a volcano charge. A postfix
 * on FindNextPosition sends each chosen destination through Destination for flanking, retreating
 * or charging. BiomeEnvironment derives that phase from the day clock, judges warmth and shelter
 * from cached heat sources, gives localized advice and applies hazard damage with a broadcast hit
 * packet.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace MuckReforged
{
    [HarmonyPatch(typeof(Mob), "Start")]
    internal static class BiomeEnemyPresentationPatch
    {
        private static void Postfix(Mob __instance)
        {
            // Runs for every mob start; Attach filters out ineligible mobs and mobs that already
            // carry a variant, so this and the spawn postfix can both fire without adding a second
            // component.
            BiomeEnemyVariant.Attach(__instance);
        }
    }
    [HarmonyPatch(typeof(MobSpawner), "SpawnMob")]
    internal static class BiomeEnemySpawnPatch
    {
        private static void Postfix(int mobId)
        {
            // The spawned mob is found by ID in the manager's table; if the table or entry is
            // absent, nothing is attached.
            if (MobManager.Instance?.mobs != null && MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob))
                BiomeEnemyVariant.Attach(mob);
        }
    }
    /// <summary>Server-owned visual and navigation variant for normal wildlife in expanded biome fields.</summary>
    internal sealed class BiomeEnemyVariant : MonoBehaviour
    {
        internal ExpansionBiome Biome { get; private set; }
        private Mob mob;
        /// <summary>
        /// originalSpeed is the agent speed before any biome factor; lastFactor is the factor
        /// applied last frame, used to tell this component's own speed writes apart from outside
        /// changes.
        /// </summary>
        private float originalSpeed, lastFactor = 1f;
        private GameObject ornament;
        private readonly List<GameObject> ornamentParts = new List<GameObject>();
        /// <summary>
        /// Property blocks captured before tinting, keyed by renderer, so OnDestroy can restore
        /// each renderer exactly.
        /// </summary>
        private readonly Dictionary<Renderer, MaterialPropertyBlock> originals = new Dictionary<Renderer, MaterialPropertyBlock>();
        /// <summary>
        /// One block reused every frame for the ornaments' emission colour, so no block is
        /// allocated per frame.
        /// </summary>
        private readonly MaterialPropertyBlock tint = new MaterialPropertyBlock();
        private Renderer[] ornamentRenderers;
        /// <summary>
        /// Static registry of live variants so ResetAll can tear all of them down.
        /// </summary>
        private static readonly HashSet<BiomeEnemyVariant> Instances = new HashSet<BiomeEnemyVariant>();
        private Vector3 chargePoint;
        /// <summary>
        /// chargePrepared means a volcano charge point is locked for the current warning/danger
        /// window; disposed makes teardown run once.
        /// </summary>
        private bool chargePrepared, disposed;
        /// <summary>
        /// A force of Temperate means no override, so the biome is sampled at the mob's position;
        /// Temperate can therefore never be forced.
        /// </summary>
        internal static void Attach(Mob mob, ExpansionBiome force = ExpansionBiome.Temperate)
        {
            if (mob != null
                && BiomeMonsterCatalog.TryGet(mob.mobType?.id ?? -1, out _))
            {
                return;
            }
            if (mob == null || mob.mobType == null
                || mob.mobType.boss || mob.GetComponent<BiomeEnemyVariant>() != null
                || mob.mobType.behaviour == MobType.MobBehaviour.Passive
                || CaveNetwork.IsVillagerType(mob.mobType))
                return;
            ExpansionBiome biome = force == ExpansionBiome.Temperate ? BiomeExpansion.Sample(mob.transform.position) : force;
            if (biome == ExpansionBiome.Temperate)
                return;
            string name = (mob.mobType.name ?? "").ToLowerInvariant();
            // Each biome only restyles its matching species by lowercase name: wolves in Snow,
            // goblins in Swamp, golems in Volcano. A null name becomes empty and matches none.
            if ((biome == ExpansionBiome.Snow && !name.Contains("wolf"))
                || (biome == ExpansionBiome.Swamp && !name.Contains("goblin")) || (biome == ExpansionBiome.Volcano && !name.Contains("golem")))
                return;
            mob.gameObject.AddComponent<BiomeEnemyVariant>().Initialize(mob, biome);
        }
        private void Initialize(Mob value, ExpansionBiome biome)
        {
            mob = value; Biome = biome;
            // The base speed comes from the live agent when there is one, otherwise from the mob
            // type.
            originalSpeed = mob.agent != null ? mob.agent.speed : mob.mobType.speed;
            Instances.Add(this);
            Color color = biome == ExpansionBiome.Swamp ? new Color(.42f, .66f, .24f)
                : biome == ExpansionBiome.Snow ? new Color(.7f, .85f, 1f)
                : new Color(.37f, .24f, .18f);
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers are tinted; other renderer kinds keep their
                // look.
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
                    continue;
                MaterialPropertyBlock original = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(original);
                originals[renderer] = original;
                // A second block is read so the tint does not overwrite the copy kept for
                // restoring.
                MaterialPropertyBlock tinted = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(tinted);
                tinted.SetColor("_Color", color);
                renderer.SetPropertyBlock(tinted);
            }
            // Ornaments are built after a 0.1 second realtime delay rather than here.
            StartCoroutine(AuthorOrnamentsDelayed());
        }
        private IEnumerator AuthorOrnamentsDelayed()
        {
            yield return new WaitForSecondsRealtime(0.1f);
            // The mob may have been destroyed, or the variant reset, during the wait.
            if (mob == null || disposed)
                yield break;
            AuthorOrnaments();
        }
        private void AuthorOrnaments()
        {
            ExpansionBiome biome = Biome;
            ornament = new GameObject("Biome Enemy Readability");
            ornament.transform.SetParent(transform, false);
            Renderer[] renderers = mob.GetComponentsInChildren<Renderer>(true).Where(renderer => renderer is MeshRenderer || renderer is SkinnedMeshRenderer).ToArray();
            // With no mesh renderers, a 2-unit cube centred one unit above the mob stands in for
            // its bounds.
            Bounds bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds(transform.position + Vector3.up, Vector3.one * 2f);
            foreach (Renderer renderer in renderers.Skip(1))
                bounds.Encapsulate(renderer.bounds);
            // Bounds are turned into the mob's local space so ornament heights track its pose;
            // with low 0 and high 2, the snow mane sits at 0 + 2 × .70 = 1.4.
            Vector3 center = transform.InverseTransformPoint(bounds.center);
            float low = transform.InverseTransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z)).y;
            float high = transform.InverseTransformPoint(new Vector3(bounds.center.x, bounds.max.y, bounds.center.z)).y;
            // side is the world bounds width measured along the mob's local x axis, used for
            // sideways offsets.
            float side = Mathf.Abs(transform.InverseTransformVector(Vector3.right * bounds.size.x).x);
            if (biome == ExpansionBiome.Snow)
            {
                // Frost Wolf: a crest following the backbone.
                Accent("Frost Wolf Mane", new Vector3(center.x, low + (high - low) * .70f, center.z),
                    new Vector3(.5f, .8f, .7f), new Color(.35f, .75f, 1f), "spine", true);
            }
            else if (biome == ExpansionBiome.Swamp)
            {
                // Bog Goblin: reeds on the head and a charm satchel on the backbone.
                Accent("Bog Goblin Reed Crest", new Vector3(center.x, high, center.z),
                    new Vector3(.5f, .9f, .5f), new Color(.5f, .8f, .18f), "head", false);
                // The satchel sits 30% of the width to the side and at 45% of the height.
                Accent("Bog Glow Satchel", new Vector3(center.x + side * .30f, low + (high - low) * .45f, center.z),
                    new Vector3(.35f, .5f, .35f), new Color(.5f, .8f, .18f), "spine", true);
            }
            else
            {
                // Basalt Golem: embers beside the rock shoulders.
                for (int sign = -1; sign <= 1; sign += 2)
                    Accent("Basalt Golem Ember Shoulder", new Vector3(center.x + sign * side * .30f, low + (high - low) * .72f, center.z),
                        new Vector3(.6f, 1f, .6f), new Color(1f, .3f, .07f), sign < 0 ? "leftshoulder" : "rightshoulder", true);
            }
            // Ornament renderers are cached once so LateUpdate need not search for them every
            // frame.
            ornamentRenderers = ornamentParts.SelectMany(part => part.GetComponentsInChildren<Renderer>(true)).ToArray();
        }
        private void Accent(string name, Vector3 position, Vector3 scale, Color color, string boneName, bool glow)
        {
            GameObject part = BiomeVisuals.Part(ornament.transform, name,
                position, scale, color, true, false, glow);
            // Bones from all skinned renderers, with nulls and duplicates dropped.
            Transform[] candidates = mob.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .SelectMany(renderer => renderer.bones).Where(value => value != null).Distinct().ToArray();
            // Bone names are matched without underscores and in lowercase, so "Left_Shoulder"
            // matches the hint "leftshoulder".
            Transform hinted = candidates.FirstOrDefault(value => value.name.Replace("_", "").ToLowerInvariant().Contains(boneName));
            // Without a name match, the bone nearest the ornament's first position is used.
            hinted = hinted ?? candidates.OrderBy(value => Vector3.Distance(value.position, part.transform.position)).FirstOrDefault();
            if (hinted != null)
            {
                // The world position is kept while reparenting so the bone carries the ornament;
                // it is then lifted along the mob's scaled up axis by .15 for head, .1 for spine
                // and .05 otherwise.
                part.transform.SetParent(hinted, true);
                Vector3 local = boneName == "head" ? Vector3.up * .15f : boneName == "spine" ? Vector3.up * .1f : Vector3.up * .05f;
                part.transform.position = hinted.position + transform.TransformVector(local);
            }
            else
            {
                // A rig with no bones falls back to the nearest mesh renderer that is not itself
                // an ornament; if none exists, the part stays under the ornament root.
                Renderer nearest = mob.GetComponentsInChildren<Renderer>(true)
                    .Where(value => (value is MeshRenderer || value is SkinnedMeshRenderer) && !value.transform.IsChildOf(ornament.transform) && !ornamentParts.Any(piece => piece != null && value.transform.IsChildOf(piece.transform)))
                    .OrderBy(value => Vector3.Distance(value.bounds.center, part.transform.position)).FirstOrDefault();
                if (nearest != null)
                {
                    part.transform.SetParent(nearest.transform, true);
                    part.transform.position = nearest.bounds.center;
                }
            }
            ornamentParts.Add(part);
        }
        private void LateUpdate()
        {
            if (mob == null || !BiomeExpansion.Built || GameManager.state != GameManager.GameState.Playing)
                return;
            float phase = BiomeEnvironment.Phase(mob.id);
            bool warning = BiomeRules.Warning(phase), dangerous = BiomeRules.Dangerous(phase);
            if (ornament != null)
            {
                // While warning or dangerous, emission pulses between 0.4 and 1.2 (0.8 ± 0.4) at
                // six radians per second; otherwise it stays at 0.2.
                tint.SetColor("_EmissionColor", (Biome == ExpansionBiome.Volcano ? new Color(1f, .2f, .02f) : Biome == ExpansionBiome.Snow ? Color.cyan : Color.green) * ((warning || dangerous) ? .8f + .4f * Mathf.Sin(Time.time * 6f) : .2f));
                foreach (Renderer renderer in ornamentRenderers)
                {
                    if (renderer != null)
                        renderer.SetPropertyBlock(tint);
                }
            }
            // Glow runs for everyone, but speed and steering change only on the server owner and
            // only while the agent is usable and the mob is neither knocked nor attacking.
            if (!LocalClient.serverOwner || SaveCheckpointSafety.MutationsBlocked || mob.agent == null || !mob.agent.enabled || !mob.agent.isOnNavMesh || mob.knocked || mob.IsAttacking())
                return;
            bool warmSickOnIce = Biome == ExpansionBiome.Snow && BiomeEnvironment.Warm(transform.position);
            float factor = BiomeRules.EnemySpeed(Biome, phase, warmSickOnIce);
            // Lava Stride is a visible dash cadence, not a permanent sprint.
            if (Biome == ExpansionBiome.Volcano && warning)
                factor = .28f;
            // When the speed found differs from base × last factor, something else changed it, so
            // it becomes the new base. With base 4 and factor .5, a speed of 2 keeps base 4, while
            // a speed of 6 makes 6 the base. After a zero factor the speed carries no base, so the
            // base is kept.
            float nativeSpeed = BiomeEquipmentEffects.UnmodifiedSpeed(mob, mob.agent.speed);
            if (!Mathf.Approximately(nativeSpeed, originalSpeed * lastFactor) && lastFactor > 0f)
                originalSpeed = nativeSpeed;
            mob.agent.speed = originalSpeed * factor;
            lastFactor = factor;
            if (Biome == ExpansionBiome.Volcano && mob.target != null)
            {
                // The target's position is locked once per warning window, so the charge aims
                // where the target stood, not where it moves.
                if (warning && !chargePrepared)
                {
                    chargePoint = mob.target.position;
                    chargePrepared = true;
                }
                // During danger the agent runs to the navmesh point within 3 units of the lock;
                // the lock clears once both phases end.
                if (dangerous && chargePrepared && NavMesh.SamplePosition(chargePoint, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                    mob.agent.SetDestination(hit.position);
                if (!warning && !dangerous)
                    chargePrepared = false;
            }
        }
        internal Vector3 Destination(Vector3 native)
        {
            // On clients, or whenever the mob can't steer, the game's own destination passes
            // through unchanged.
            if (!LocalClient.serverOwner || mob == null || mob.target == null || mob.knocked || mob.IsAttacking() || SaveCheckpointSafety.MutationsBlocked)
                return native;
            Vector3 toTarget = mob.target.position - transform.position; toTarget.y = 0f;
            // Below √0.2 ≈ 0.45 units of flat distance the direction is unreliable, so no
            // steering.
            if (toTarget.sqrMagnitude < .2f)
                return native;
            float phase = BiomeEnvironment.Phase(mob.id);
            Vector3 desired = native;
            if (Biome == ExpansionBiome.Snow && BiomeRules.Warning(phase))
                desired = mob.target.position + Vector3.Cross(toTarget.normalized, Vector3.up) * (mob.id % 2 == 0 ? 4f : -4f);
            else if (Biome == ExpansionBiome.Swamp && BiomeRules.Warning(phase))
                desired = toTarget.sqrMagnitude < 64f ? transform.position - toTarget.normalized * 5f : mob.target.position + Vector3.Cross(toTarget.normalized, Vector3.up) * 5f;
            else if (Biome == ExpansionBiome.Volcano && chargePrepared && BiomeRules.Dangerous(phase))
                desired = chargePoint;
            // A steered point counts only if it lies near navmesh, inside the mob's own biome and
            // outside caves; otherwise the native destination is kept.
            if (NavMesh.SamplePosition(desired, out NavMeshHit hit, 3f, NavMesh.AllAreas) && BiomeExpansion.Sample(hit.position) == Biome && !CaveNetwork.IsInside(hit.position))
                return hit.position;
            return native;
        }
        private void OnDestroy()
        {
            // ResetAll calls this directly before Destroy, which calls it again, so the flag makes
            // the second call a no-op.
            if (disposed)
                return;
            disposed = true;
            Instances.Remove(this);
            // The base speed is written back so the mob outlives its biome factor unchanged.
            if (mob != null && mob.agent != null && LocalClient.serverOwner)
                mob.agent.speed = originalSpeed;
            foreach (var pair in originals)
                if (pair.Key != null) pair.Key.SetPropertyBlock(pair.Value);
            originals.Clear();
            foreach (GameObject part in ornamentParts)
                if (part != null) { part.SetActive(false); UnityEngine.Object.Destroy(part); }
            ornamentParts.Clear();
            if (ornament != null) { ornament.SetActive(false); UnityEngine.Object.Destroy(ornament); }
        }
        internal static void ResetAll()
        {
            // A copy is iterated because OnDestroy removes each instance from the set.
            foreach (BiomeEnemyVariant instance in new List<BiomeEnemyVariant>(Instances))
                if (instance != null) { instance.enabled = false; instance.OnDestroy(); Object.Destroy(instance); }
            Instances.Clear();
        }
    }

    [HarmonyPatch(typeof(MobServerEnemy), "FindNextPosition")]
    internal static class BiomeEnemyNavigationPatch
    {
        private static void Postfix(MobServerEnemy __instance, ref Vector3 __result)
        {
            // A zero result is passed through untouched.
            if (__result == Vector3.zero)
                return;
            BiomeEnemyVariant variant = __instance.GetComponent<BiomeEnemyVariant>();
            if (variant != null)
                __result = variant.Destination(__result);
        }
    }
    internal static class BiomeEnvironment
    {
        private static readonly List<Transform> Heat = new List<Transform>(); private static float nextHeatScan;
        private const int PlayerHitPacket = 29;
        /// <summary>
        /// The clock is the day count plus DayCycle.time, each kept at zero or above; day 3 with
        /// time 0.25 gives 3.25.
        /// </summary>
        internal static double Clock => Mathf.Max(0, GameManager.instance == null ? 0 : GameManager.instance.currentDay) + Mathf.Max(0f, DayCycle.time);
        /// <summary>
        /// With no settings, event frequency defaults to 100.
        /// </summary>
        internal static float Phase(int id) => BiomeRules.Phase(Clock, BiomeExpansion.Seed, id, BiomeExpansion.Settings?.EventFrequency ?? 100);
        /// <summary>
        /// Sheltered means within 12 units of a Type 0 POI while structures are enabled.
        /// </summary>
        internal static bool Sheltered(Vector3 point) => BiomeExpansion.StructuresEnabled && BiomeExpansion.Pois.Any(p => p.Type == 0 && Vector3.Distance(point, p.Position) < 12f);
        internal static bool Warm(Vector3 point)
        {
            if (Sheltered(point)) return true;
            // Heat sources are rescanned at most every 2 seconds; calls in between only check
            // distance against the cached list.
            if (Time.time >= nextHeatScan)
            {
                nextHeatScan = Time.time + 2f; Heat.Clear();
                if (ResourceManager.Instance?.builds != null)
                    foreach (GameObject build in ResourceManager.Instance.builds.Values)
                        if (build != null && build.activeInHierarchy && ((build.GetComponentInChildren<HitableResource>(true)?.dropItem?.name ?? "").Equals("Torch", System.StringComparison.OrdinalIgnoreCase) || build.GetComponentInChildren<BedInteract>(true) != null)) Heat.Add(build.transform);
                foreach (BiomePoi poi in BiomeExpansion.Pois.Where(p => p.Type == 0))
                    if (ResourceManager.Instance?.list != null && ResourceManager.Instance.list.TryGetValue(poi.Plan.Id + 11, out GameObject retained) && retained != null) Heat.Add(retained.transform);
                if (GameManager.players != null && ItemManager.Instance?.allItems != null)
                    foreach (PlayerManager manager in GameManager.players.Values)
                    {
                        if (manager == null || manager.dead || manager.disconnected) continue;
                        // During join, the admitted local manager can become
                        // visible before onlinePlayer. Fall back to the local
                        // hotbar so its own Torch still counts.
                        int weapon = manager.onlinePlayer != null
                            ? manager.onlinePlayer.currentWeaponId
                            : manager.id == LocalClient.instance?.myId ? Hotbar.Instance?.currentItem?.id ?? -1 : -1;
                        // Living, connected players holding an item named Torch are heat sources.
                        if (weapon >= 0 && ItemManager.Instance.allItems.TryGetValue(weapon,out InventoryItem item) && item != null && item.name.Equals("Torch",System.StringComparison.OrdinalIgnoreCase)) Heat.Add(manager.transform);
                    }
            }
            // A point is warm within 9 units of any still-active cached source.
            return Heat.Any(t => t != null && t.gameObject.activeInHierarchy && Vector3.Distance(t.position, point) < 9f);
        }
        internal static bool Counterplay(ExpansionBiome biome, Vector3 point)
        {
            if (Sheltered(point)) return true;
            if (biome == ExpansionBiome.Snow || biome == ExpansionBiome.Swamp)
            { if (Warm(point)) return true; if (biome == ExpansionBiome.Swamp && BiomeExpansion.Ground(point, out RaycastHit hit) && point.y - hit.point.y >= 2.4f) return true; }
            return false;
        }
        internal static string Advice(ExpansionBiome biome)
        {
            // Only the "ko" language code gets Korean text; every other code gets English.
            bool ko = LocalizationService.CurrentCode == "ko";
            if (biome == ExpansionBiome.Snow) return ko
                ? "설원: 푸른 서리 원이 빛나면 벗어나세요. 횃불·침대·쉼터는 추위를 막습니다."
                : "Snow: leave glowing frost circles. Torches, beds and refuges keep you warm.";
            if (biome == ExpansionBiome.Swamp) return ko
                ? "늪: 녹색 독기 원을 피하세요. 횃불·쉼터·높은 발판으로 독기를 피할 수 있습니다."
                : "Swamp: avoid green miasma circles. Torches, shelters and raised platforms protect you.";
            return ko
                ? "화산: 붉은 분출 원이 빛나면 벗어나세요. 대장간 차양 아래에서 쉴 수 있습니다."
                : "Volcano: leave glowing eruption circles. Rest beneath the caravan forge canopy.";
        }
        internal static void Reset() { Heat.Clear(); nextHeatScan = 0f; }
        /// <summary>
        /// Returns the damage actually taken, or 0 when protected, creative, off-server, blocked,
        /// or when the player is missing or dead.
        /// </summary>
        internal static int Damage(PlayerManager manager, ExpansionBiome biome, Vector3 source, int rawDamage = 0)
        {
            if (manager == null || ReforgedModes.Creative || BiomeEquipmentEffects.Protected(manager.id, biome)) return 0;
            if (!LocalClient.serverOwner || SaveCheckpointSafety.MutationsBlocked || Server.clients == null || !Server.clients.TryGetValue(manager.id, out Client client) || client?.player == null || client.player.dead) return 0;
            Player player = client.player;
            // Given raw damage is clamped to 1–12, so 20 becomes 12; without it, swamp uses 6,
            // snow 5 and volcano 8.
            int raw = rawDamage > 0 ? Mathf.Clamp(rawDamage, 1, 12) : biome == ExpansionBiome.Swamp ? 6 : biome == ExpansionBiome.Snow ? 5 : 8;
            float armor = PowerupInventory.Instance.GetDefenseMultiplier(player.powerups) + player.totalArmor;
            int damage = GameManager.instance.CalculateDamage(raw, armor, 0f, .5f);
            // Damage taken is the HP actually lost, never negative, so any reduction inside
            // player.Damage is counted.
            int hpBefore = player.currentHp, hpAfter = player.Damage(damage), damageTaken = Mathf.Max(0, hpBefore - hpAfter);
            float maxHp = Mathf.Max(1, PowerupInventory.Instance.GetMaxHpAndShield(player.powerups));
            float hpRatio = Mathf.Clamp01(hpAfter / maxHp);
            if (player.stats != null && player.stats.ContainsKey("DamageTaken")) player.stats["DamageTaken"] += damageTaken;
            // When nothing was lost, stats update but no hit packet is sent.
            if (damageTaken == 0) return 0;
            Packet packet = new Packet(PlayerHitPacket);
            try
            {
                packet.Write(manager.id); packet.Write(damageTaken); packet.Write(hpRatio); packet.Write(manager.id); packet.Write(0); packet.Write(source);
                // A copy of the bytes has its leading int read off and is handed to
                // ClientHandle.PlayerHit, so the host shows the hit as peers do.
                using (Packet local = new Packet(packet.CloneBytes())) { local.ReadInt(); ClientHandle.PlayerHit(local); }
                MpNet.ToAllPeers(packet);
                return damageTaken;
            }
            finally { packet?.Dispose(); }
        }
    }
}
