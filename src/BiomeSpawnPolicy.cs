/*
 * On the host, this steers where hostile mobs appear once the biome layout exists. Each spawn
 * moves to a navigable surface point in the biome its target player stands in, and standard
 * hostile types are swapped for that biome's variant. Harmony patches feed shared static state.
 * FindPositionAroundPlayer records the night target for the next SpawnMob, which opens a Scope
 * setting Target for that spawn. ServerSpawnEntity opens a Scope carrying a point that
 * FindRandomPos then returns. Until the layout is built, hostile spawns are refused. Night bosses
 * that found no position are retried from GameLoop.Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace MuckReforged
{
    internal static class BiomeSpawnPolicy
    {
        /// <summary>
        /// Player id the current spawn aims at, or -1 for none, in which case Prepare uses the
        /// nearest player. Only Scope sets and restores it.
        /// </summary>
        internal static int Target = -1;
        /// <summary>
        /// Handoff from FindPositionAroundPlayer or FallbackPoint to the next SpawnMob prefix,
        /// which reads it and resets it to -1.
        /// </summary>
        internal static int NextNightTarget = -1;
        /// <summary>
        /// The SpawnZone whose SlowUpdate is running now. ServerSpawnEntity refunds a refused spawn
        /// to the zone's queue only when the spawn came from that update.
        /// </summary>
        internal static SpawnZone UpdatingZone;
        /// <summary>
        /// Point found by the MobZone spawn prefix, returned by FindRandomPos while its Scope is
        /// open.
        /// </summary>
        internal static Vector3? ZonePoint;
        internal static MobType PendingBoss;
        internal static int BossRetries;
        private static float nextBossRetry;

        /// <summary>
        /// True only on the server owner, after the expansion is built, with generator version 3 or
        /// later.
        /// </summary>
        internal static bool Enabled => LocalClient.serverOwner && BiomeExpansion.Built && BiomeExpansion.Settings.GeneratorVersion >= 3;
        /// <summary>
        /// True while the host uses generator 3 or later with biomes on and a non-zero total snow,
        /// swamp and volcano share, but the layout is not yet built. For example, 10 + 0 + 0 = 10
        /// &gt; 0 means waiting.
        /// </summary>
        internal static bool WaitingForLayout => LocalClient.serverOwner && WorldGenerationRuntime.Active.GeneratorVersion >= 3 && WorldGenerationRuntime.Active.EnableBiomes && WorldGenerationRuntime.Active.SnowPercent + WorldGenerationRuntime.Active.SwampPercent + WorldGenerationRuntime.Active.VolcanoPercent > 0 && !BiomeExpansion.Built;

        /// <summary>
        /// Runs after BiomeExpansion.Reset through the patch below, dropping targets, zone state
        /// and any queued boss.
        /// </summary>
        internal static void Reset()
        {
            Target = NextNightTarget = -1;
            UpdatingZone = null;
            ZonePoint = null;
            PendingBoss = null;
            BossRetries = 0;
        }

        /// <summary>
        /// Tries living players, with those inside caves sorted last and then by id, and searches
        /// 60 units around each one's own position. TryPoint rejects cave players, so they never
        /// succeed. On success it records that player as the night target, so the SpawnMob scope
        /// aims at them.
        /// </summary>
        internal static bool FallbackPoint(ref Vector3 result)
        {
            if (GameManager.players == null) return false;
            foreach (PlayerManager player in GameManager.players.Values.Where(Live).OrderBy(p => CaveNetwork.IsInside(p.transform.position) ? 1 : 0).ThenBy(p => p.id))
            {
                Vector3 requested = player.transform.position;
                if (TryPoint(requested, player, requested, 60f, out Vector3 point))
                {
                    result = point;
                    NextNightTarget = player.id;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Re-queuing the same boss keeps its retry count, while a different boss restarts it at 0.
        /// Each call pushes the next attempt 5 seconds out.
        /// </summary>
        internal static void QueueBossRetry(MobType boss)
        {
            if (boss == null) return;
            if (PendingBoss != boss)
            {
                PendingBoss = boss;
                BossRetries = 0;
            }
            nextBossRetry = Time.time + 5f;
            Plugin.Log.LogWarning("Boss spawn deferred: no valid surface position near any living player; retrying.");
        }

        /// <summary>
        /// Clears the queue only when the spawned boss is the pending one, so an unrelated boss
        /// spawn does not cancel a retry.
        /// </summary>
        internal static void BossSpawned(MobType boss)
        {
            if (PendingBoss == boss)
            {
                PendingBoss = null;
                BossRetries = 0;
            }
        }

        /// <summary>
        /// Runs every GameLoop.Update, but acts at most once per 5 seconds. The count is
        /// incremented before it is compared, so the 61st due tick abandons the boss, allowing at
        /// most 60 StartBoss calls, about five minutes. The boss is also dropped as soon as the
        /// game leaves Playing. If StartBoss reaches SpawnMob again without a position, the prefix
        /// re-queues the same boss and keeps the count.
        /// </summary>
        internal static void TickBossRetry(GameLoop loop)
        {
            if (PendingBoss == null || !LocalClient.serverOwner || Time.time < nextBossRetry || loop == null) return;
            if (GameManager.state != GameManager.GameState.Playing || ++BossRetries > 60)
            {
                Plugin.Log.LogWarning("Boss spawn abandoned after retries: " + PendingBoss.name);
                PendingBoss = null;
                BossRetries = 0;
                return;
            }
            nextBossRetry = Time.time + 5f;
            loop.StartBoss(PendingBoss);
        }

        internal static bool Live(PlayerManager player) => player != null && !player.dead && !player.disconnected;
        internal static PlayerManager Player(int id)
        {
            PlayerManager player;
            return GameManager.players != null && GameManager.players.TryGetValue(id, out player) && Live(player) ? player : null;
        }
        /// <summary>
        /// Compares squared distances. With the default infinite range, infinity squared stays
        /// infinite, so every living player qualifies. Ties go to the lower id.
        /// </summary>
        internal static PlayerManager Nearest(Vector3 point, float range = float.PositiveInfinity)
        {
            Dictionary<int, PlayerManager> players = GameManager.players;
            return players == null ? null : players.Values
                .Where(p => Live(p) && (p.transform.position - point).sqrMagnitude <= range * range)
                .OrderBy(p => (p.transform.position - point).sqrMagnitude)
                .ThenBy(p => p.id)
                .FirstOrDefault();
        }
        /// <summary>
        /// False for ids outside allMobs, including -1 from a zone with no mob type, and for null,
        /// passive or villager types.
        /// </summary>
        internal static bool Hostile(int id)
        {
            MobType[] mobs = MobSpawner.Instance?.allMobs;
            return mobs != null && id >= 0 && id < mobs.Length && mobs[id] != null && mobs[id].behaviour != MobType.MobBehaviour.Passive && !CaveNetwork.IsVillagerType(mobs[id]);
        }
        /// <summary>
        /// A player in a cave is treated as Temperate so the surface sample decides. Otherwise
        /// water is checked 1 unit above the water level at the player's x and z, and any
        /// non-Temperate water biome wins over the ground sample.
        /// </summary>
        internal static ExpansionBiome StandingBiome(PlayerManager player)
        {
            Vector3 p = player.transform.position;
            ExpansionBiome water = CaveNetwork.IsInside(p) ? ExpansionBiome.Temperate : BiomeWater.At(new Vector3(p.x, BiomeWater.Level + 1f, p.z));
            return water == ExpansionBiome.Temperate ? BiomeExpansion.Sample(p) : water;
        }
        internal static bool Matches(Vector3 point, PlayerManager player) => Live(player) && BiomeExpansion.Sample(point) == StandingBiome(player);
        /// <summary>
        /// Tests up to 49 candidates. Candidate 0 is the requested point itself. The rest lie on a
        /// golden-angle spiral around center at distance radius * sqrt(i / 48), for example 60 *
        /// sqrt(12 / 48) = 30 for i = 12, reaching the full radius at i = 48. The term id % 17 *
        /// 0.37 rotates the spiral per player. A null, dead or caved player gets no point.
        /// </summary>
        internal static bool TryPoint(Vector3 requested, PlayerManager player, Vector3 center, float radius, out Vector3 result)
        {
            result = Vector3.zero;
            if (!Live(player) || CaveNetwork.IsInside(player.transform.position)) return false;
            for (int i = 0; i < 49; i++)
            {
                float angle = i * 2.39996307f + player.id % 17 * .37f, distance = radius * Mathf.Sqrt(i / 48f);
                Vector3 candidate = i == 0 ? requested : center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                // Only candidate 0 can fail this, because spiral candidates never lie beyond
                // radius, so a requested point more than radius + 3 away is skipped.
                if (Vector2.Distance(new Vector2(candidate.x, candidate.z), new Vector2(center.x, center.z)) > radius + 3f) continue;
                // The ground hit must sample to the player's standing biome, be more than 0.6
                // above water, and lie outside caves.
                if (!BiomeExpansion.Ground(candidate, out RaycastHit surface) || !Matches(surface.point, player) || surface.point.y <= BiomeExpansion.Layout.Water + .6f || CaveNetwork.IsInside(surface.point)) continue;
                // The nearest NavMesh point within 3 units must be within 2 units vertically of
                // the ground. It must still match the biome, lie outside caves, and sit within
                // radius + 0.1 of center horizontally.
                if (!NavMesh.SamplePosition(surface.point, out NavMeshHit navigation, 3f, -1) || Mathf.Abs(navigation.position.y - surface.point.y) > 2f || !Matches(navigation.position, player) || CaveNetwork.IsInside(navigation.position) || Vector2.Distance(new Vector2(navigation.position.x, navigation.position.z), new Vector2(center.x, center.z)) > radius + .1f) continue;
                result = navigation.position + Vector3.up * .12f;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Non-hostile ids come back unchanged. A catalog monster maps to the entry for its role in
        /// a non-Temperate biome, or back to its source mob by name on Temperate ground, where
        /// First throws if that source is missing. Bosses and registered new monsters keep their
        /// id. Wolf, Goblin, Stone Golem, lil Dave and "Dave (" names map to roles 0 to 4, so a
        /// Goblin standing in Snow becomes the Snow role-1 entry when one exists. Any other name
        /// keeps its id.
        /// </summary>
        internal static int TypeFor(int id, ExpansionBiome biome)
        {
            if (!Hostile(id)) return id;
            MobType original = MobSpawner.Instance.allMobs[id];
            if (BiomeMonsterCatalog.TryGet(id, out BiomeMonsterDefinition monster))
                return biome != ExpansionBiome.Temperate ? BiomeMonsterCatalog.For(biome, (int)monster.Role)?.id ?? id : MobSpawner.Instance.allMobs.First(v => v != null && v.name == monster.SourceName && !v.name.StartsWith("MuckReplayable_BiomeMob_", StringComparison.Ordinal)).id;
            if (original.boss || NewMonsterRegistry.TryGet(id, out _)) return id;
            string name = original.name ?? "";
            int role = name == "Wolf" ? 0 : name == "Goblin" ? 1 : name == "Stone Golem" ? 2 : name == "lil Dave" ? 3 : name.StartsWith("Dave (", StringComparison.OrdinalIgnoreCase) ? 4 : -1;
            return role >= 0 ? BiomeMonsterCatalog.For(biome, role)?.id ?? id : id;
        }
        /// <summary>
        /// Returning false refuses the spawn. Hostiles are refused while waiting for the layout.
        /// Non-hostiles, the disabled state and cave ground relocation pass through untouched.
        /// Otherwise the spawn needs a point for the targeted or nearest player, and a null player
        /// fails inside TryPoint.
        /// </summary>
        internal static bool Prepare(ref Vector3 point, ref int type)
        {
            if (Hostile(type) && WaitingForLayout) return false;
            if (!Enabled || !Hostile(type) || CaveSpawnContext.RelocatingGroundMob) return true;
            PlayerManager player = Target >= 0 ? Player(Target) : Nearest(point);
            if (!TryPoint(point, player, player != null ? player.transform.position : point, 60f, out Vector3 result)) return false;
            point = result;
            type = TypeFor(type, StandingBiome(player));
            return true;
        }
        /// <summary>
        /// Returns the nearest living player only if the point samples to the same biome that
        /// player stands in, otherwise null.
        /// </summary>
        internal static PlayerManager CaveTarget(Vector3 final)
        {
            PlayerManager player = Nearest(final);
            return player != null && Matches(final, player) ? player : null;
        }

        /// <summary>
        /// The previous values are captured by field initializers before the constructor body
        /// overwrites them. Nested scopes therefore unwind correctly: an inner Scope(5) inside an
        /// outer Scope(2) restores Target to 2 on Dispose.
        /// </summary>
        internal sealed class Scope : IDisposable
        {
            private readonly int previousTarget = Target;
            private readonly Vector3? previousZonePoint = ZonePoint;
            internal Scope(int player, Vector3? position = null) { Target = player; ZonePoint = position; }
            public void Dispose() { Target = previousTarget; ZonePoint = previousZonePoint; }
        }
    }

    [HarmonyPatch(typeof(BiomeExpansion), nameof(BiomeExpansion.Reset))]
    internal static class BiomeSpawnResetPatch
    {
        private static void Postfix() => BiomeSpawnPolicy.Reset();
    }

    [HarmonyPatch(typeof(GameLoop), "FindPositionAroundPlayer")]
    internal static class BiomeNightTargetPatch
    {
        /// <summary>
        /// Records the selected player for the next SpawnMob. It then replaces the position with a
        /// biome-matching point within 60 of that player, or with Vector3.zero, which the SpawnMob
        /// prefix treats as no position.
        /// </summary>
        private static void Postfix(int selectedPlayerId, ref Vector3 __result)
        {
            if (!BiomeSpawnPolicy.Enabled) return;
            BiomeSpawnPolicy.NextNightTarget = selectedPlayerId;
            if (!BiomeSpawnPolicy.TryPoint(__result, BiomeSpawnPolicy.Player(selectedPlayerId), BiomeSpawnPolicy.Player(selectedPlayerId)?.transform.position ?? __result, 60f, out Vector3 point)) __result = Vector3.zero;
            else __result = point;
        }
    }
    [HarmonyPatch(typeof(GameLoop), "FindBossPosition")]
    internal static class BiomeBossPositionFallbackPatch
    {
        /// <summary>
        /// Acts only when the original search found nothing, shown by Vector3.zero.
        /// </summary>
        private static void Postfix(ref Vector3 __result)
        {
            if (!BiomeSpawnPolicy.Enabled || __result != Vector3.zero) return;
            BiomeSpawnPolicy.FallbackPoint(ref __result);
        }
    }
    [HarmonyPatch(typeof(GameLoop), "Update")]
    internal static class BiomeBossRetryPatch
    {
        private static void Postfix(GameLoop __instance) => BiomeSpawnPolicy.TickBossRetry(__instance);
    }
    [HarmonyPatch(typeof(GameLoop), "SpawnMob")]
    internal static class BiomeNightSpawnScopePatch
    {
        /// <summary>
        /// Always consumes the night target and opens a scope, even when refusing, and the
        /// Finalizer disposes it. A zero position skips the original, returns id -1, and queues a
        /// night boss for retry. A real position lets the spawn run and marks a pending night boss
        /// as spawned.
        /// </summary>
        private static bool Prefix(MobType mob, Vector3 pos, Mob.BossType bossType, ref int __result, out BiomeSpawnPolicy.Scope __state)
        {
            __state = null;
            if (!BiomeSpawnPolicy.Enabled) return true;
            int target = BiomeSpawnPolicy.NextNightTarget;
            BiomeSpawnPolicy.NextNightTarget = -1;
            __state = new BiomeSpawnPolicy.Scope(target);
            if (pos != Vector3.zero) { if (bossType == Mob.BossType.BossNight) BiomeSpawnPolicy.BossSpawned(mob); return true; }
            if (bossType == Mob.BossType.BossNight) BiomeSpawnPolicy.QueueBossRetry(mob);
            __result = -1;
            return false;
        }
        /// <summary>
        /// Harmony runs finalizers whether or not the original threw. Returning the exception
        /// unchanged rethrows it after the scope is restored.
        /// </summary>
        private static Exception Finalizer(Exception __exception, BiomeSpawnPolicy.Scope __state) { __state?.Dispose(); return __exception; }
    }

    [HarmonyPatch(typeof(SpawnZone), "SlowUpdate")]
    internal static class BiomeZoneUpdateScopePatch
    {
        /// <summary>
        /// Keeps the outer zone in the state, so a nested SlowUpdate restores it instead of
        /// clearing it.
        /// </summary>
        private static void Prefix(SpawnZone __instance, out SpawnZone __state) { __state = BiomeSpawnPolicy.UpdatingZone; BiomeSpawnPolicy.UpdatingZone = __instance; }
        private static Exception Finalizer(Exception __exception, SpawnZone __state) { BiomeSpawnPolicy.UpdatingZone = __state; return __exception; }
    }
    [HarmonyPatch(typeof(MobZone), "ServerSpawnEntity")]
    internal static class BiomeZoneSpawnScopePatch
    {
        /// <summary>
        /// The zone's private count of pending spawns, which the refunds below raise by 1.
        /// </summary>
        private static readonly FieldInfo Queue = AccessTools.Field(typeof(SpawnZone), "entityQueue");
        /// <summary>
        /// A refused hostile spawn that came from this zone's own SlowUpdate adds 1 back to the
        /// queue so it can be retried. The player is searched within renderDistance, and the point
        /// within roamDistance of the zone.
        /// </summary>
        private static bool Prefix(MobZone __instance, out BiomeSpawnPolicy.Scope __state)
        {
            __state = null;
            int type = __instance.mobType?.id ?? -1;
            if (!BiomeSpawnPolicy.Hostile(type)) return true;
            if (BiomeSpawnPolicy.WaitingForLayout)
            {
                if (BiomeSpawnPolicy.UpdatingZone == __instance) Queue.SetValue(__instance, (int)Queue.GetValue(__instance) + 1);
                return false;
            }
            if (!BiomeSpawnPolicy.Enabled) return true;
            PlayerManager player = BiomeSpawnPolicy.Nearest(__instance.transform.position, __instance.renderDistance);
            if (!BiomeSpawnPolicy.TryPoint(__instance.transform.position, player, __instance.transform.position, __instance.roamDistance, out Vector3 point))
            {
                if (BiomeSpawnPolicy.UpdatingZone == __instance) Queue.SetValue(__instance, (int)Queue.GetValue(__instance) + 1);
                return false;
            }
            // TryPoint succeeded, so player is non-null here. The scope aims type selection at
            // them and hands the point to FindRandomPos.
            __state = new BiomeSpawnPolicy.Scope(player.id, point);
            return true;
        }
        private static Exception Finalizer(Exception __exception, BiomeSpawnPolicy.Scope __state) { __state?.Dispose(); return __exception; }
    }
    [HarmonyPatch(typeof(SpawnZone), "FindRandomPos")]
    internal static class BiomeZonePointPatch
    {
        /// <summary>
        /// Runs after the other FindRandomPos postfixes, so the scope's point overrides any
        /// position they set.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(SpawnZone __instance, ref Vector3 __result)
        {
            if (BiomeSpawnPolicy.Enabled && __instance is MobZone && BiomeSpawnPolicy.ZonePoint.HasValue) __result = BiomeSpawnPolicy.ZonePoint.Value;
        }
    }

    [HarmonyPatch(typeof(ShrineInteractable), "ServerExecute")]
    internal static class BiomeRegularTotemSpawnPatch
    {
        /// <summary>
        /// Runs before other prefixes. Every path returns false except the epic totem or disabled
        /// case, so the original runs only there.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ShrineInteractable __instance, int fromClient)
        {
            if (BiomeSpawnPolicy.WaitingForLayout) return false;
            if (!BiomeSpawnPolicy.Enabled || __instance.GetComponent<EpicTotemController>() != null) return true;
            // A started shrine is refused, as is any activation with more than 297 mobs, so the
            // three new mobs keep the count at 300 or below.
            if (__instance.started || MobManager.Instance.mobs.Count > 297) return false;
            PlayerManager player = fromClient >= 0 ? BiomeSpawnPolicy.Player(fromClient) : BiomeSpawnPolicy.Nearest(__instance.transform.position);
            Vector3[] points = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                float angle = i * Mathf.PI * 2f / 3f;
                // Three targets 10 units out at 120-degree steps, each searched within 14 of the
                // shrine. One failure refuses the whole activation. A null player fails here,
                // before the scope dereferences it.
                if (!BiomeSpawnPolicy.TryPoint(__instance.transform.position + new Vector3(Mathf.Cos(angle) * 10f, 0f, Mathf.Sin(angle) * 10f), player, __instance.transform.position, 14f, out points[i])) return false;
            }
            using BiomeSpawnPolicy.Scope scope = new BiomeSpawnPolicy.Scope(player.id);
            // The mob type is chosen while the scope holds the player as Target, and all three use
            // it.
            int type = GameLoop.Instance.SelectMobToSpawn(true).id;
            List<int> ids = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                int id = MobManager.Instance.GetNextId();
                MobSpawner.Instance.ServerSpawnNewMob(id, type, points[i], 1.75f, 1f, Mob.BossType.None, -1);
                if (MobManager.Instance.mobs.ContainsKey(id)) ids.Add(id);
            }
            // If any spawn did not register, the ones that did are killed and reported to clients
            // as hits, and the shrine does not start.
            if (ids.Count != 3)
            {
                foreach (int id in ids)
                {
                    Mob mob = MobManager.Instance.mobs[id];
                    Vector3 point = mob.transform.position;
                    mob.hitable.OnKill(Vector3.zero);
                    ServerSend.PlayerHitMob(LocalClient.instance.myId, id, 0, 0, point, 0);
                }
                return false;
            }
            __instance.StartShrine(ids.ToArray());
            ServerSend.ShrineStart(ids.ToArray(), __instance.GetId());
            return false;
        }
    }

    internal static class BiomeStructureVisibilityAudit
    {
        /// <summary>
        /// The check requires the expansion to be built with structures disabled and at least one
        /// POI. Each POI root must exist, be inactive, and not be sheltered. No active renderer,
        /// collider or resource may appear in ids Plan.Id through Plan.Id + 11. Activating an
        /// encounter must not change its guard count. It also needs active field deposits, no
        /// hazards, no POI positions and exactly 15 catalog definitions.
        /// </summary>
        internal static bool Verify(StringBuilder report)
        {
            bool ok = BiomeExpansion.Built && !BiomeExpansion.StructuresEnabled && BiomeExpansion.Pois.Count > 0;
            int parts = 0, contents = 0;
            foreach (BiomePoi poi in BiomeExpansion.Pois)
            {
                ok &= poi.Root != null && !poi.Root.activeInHierarchy && !BiomeEnvironment.Sheltered(poi.Position);
                if (poi.Root != null)
                {
                    parts += poi.Root.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled && r.gameObject.activeInHierarchy);
                    parts += poi.Root.GetComponentsInChildren<Collider>(true).Count(c => c.enabled && c.gameObject.activeInHierarchy);
                }
                for (int i = 0; i <= 11; i++) if (ResourceManager.Instance.list.TryGetValue(poi.Plan.Id + i, out GameObject content) && content != null && content.activeInHierarchy) contents++;
                if (poi.Encounter != null)
                {
                    int before = poi.Encounter.ActiveGuardCount;
                    poi.Encounter.Activate(LocalClient.instance.myId);
                    ok &= poi.Encounter.ActiveGuardCount == before;
                }
            }
            int activeFieldDeposits = ResourceManager.Instance.list.Count(entry => entry.Value != null && entry.Value.activeInHierarchy && BiomeExpansion.OwnsObject(entry.Key) && entry.Value.name.EndsWith(" Field Deposit", StringComparison.Ordinal));
            int hazards = UnityEngine.Object.FindObjectsOfType<BiomeHazard>().Length;
            ok &= parts == 0 && contents == 0 && activeFieldDeposits > 0 && hazards == 0 && !BiomeExpansion.GetPoiPositions().Any() && BiomeMonsterCatalog.Definitions.Count == 15;
            report.AppendLine("NATIVE STRUCTURE VISIBILITY: activeParts=" + parts + "; activeContents=" + contents + "; activeFieldDeposits=" + activeFieldDeposits + "; hazards=" + hazards + "; catalog=" + BiomeMonsterCatalog.Definitions.Count);
            report.AppendLine(ok ? "NATIVE STRUCTURE VISIBILITY PASS" : "NATIVE STRUCTURE VISIBILITY FAIL");
            return ok;
        }
    }

    internal static class BiomeSurfaceRules
    {
        /// <summary>
        /// Wet vertices and Temperate ones are transparent, leaving native terrain colour. Others
        /// use the tint scaled by 0.7 to 1.0 as the normal turns upward, times variation. For
        /// example, normalY 1 and variation 1 keep the tint, and normalY 0 or below gives 0.7.
        /// Alpha is 0.96 for snow and 0.87 elsewhere.
        /// </summary>
        internal static Color Vertex(ExpansionBiome biome, bool dry, Color nativeGrass, Color biomeTint, float normalY, float variation)
        {
            if (!dry) return UnityEngine.Color.clear;
            if (biome == ExpansionBiome.Temperate) return UnityEngine.Color.clear;
            Color color = biomeTint * ((.7f + Mathf.Max(0f, normalY) * .3f) * variation);
            color.a = biome == ExpansionBiome.Snow ? .96f : .87f;
            return color;
        }
    }
}
