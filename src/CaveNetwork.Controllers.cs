/*
 * Three controllers nested in CaveNetwork keep cave content usable at runtime. The first moves a
 * warm point light with the local player while they are alive inside the cave. The second
 * re-anchors ores that lack solid cave backing once at start, then checks them in round-robin
 * batches: it toggles each by player distance and snaps drifted ones back. The third runs only on
 * the server owner: it sets one encounter point per guarded ore and spawns hostile ground mobs
 * near ores that a player is close to but not looking at, under a global mob cap. The ore and
 * guard controllers act only once BuildResult.State is Passed, and Initialize disables either when
 * it gets no usable entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace MuckReforged
{
    internal static partial class CaveNetwork
    {
        /// <summary>
        /// Owns a single child point light that acts as a fill light for the local player while in
        /// the cave.
        /// </summary>
        private sealed class CavePresentationSafetyController : MonoBehaviour
        {
            private Light fillLight;
            internal void Initialize(Material value) { }

            private void Awake()
            {
                // The light is parented with worldPositionStays false so it starts at the
                // controller's origin; it begins disabled and only Update turns it on.
                GameObject node = new GameObject("Cave Explorer Fill Light");
                node.transform.SetParent(transform, false);
                fillLight = node.AddComponent<Light>();
                fillLight.type = LightType.Point;
                // Warm inspection fill, not ordinary Muck darkness.
                fillLight.color = new Color(1f, 0.78f, 0.52f);
                fillLight.range = 18f;
                fillLight.intensity = 1.05f;
                // No shadows and forced per-pixel rendering keep the fill even across cave walls
                // within its 18-unit range.
                fillLight.shadows = LightShadows.None;
                fillLight.renderMode = LightRenderMode.ForcePixel;
                fillLight.enabled = false;
            }

            private void Update()
            {
                PlayerMovement player = PlayerMovement.Instance;
                // Both singletons must exist and the player must not be dead; any missing piece
                // switches the light off rather than leaving it lit at a stale spot.
                bool alive = player != null && PlayerStatus.Instance != null &&
                             !PlayerStatus.Instance.IsPlayerDead();
                if (player == null || !alive)
                {
                    if (fillLight != null) fillLight.enabled = false;
                    return;
                }

                Vector3 playerPosition = player.transform.position;
                bool inside = CaveNetwork.IsInside(playerPosition);
                if (fillLight != null)
                {
                    // Outside the cave the light is disabled, so it never brightens the surface.
                    fillLight.enabled = inside;
                    if (inside)
                        fillLight.transform.position = playerPosition + Vector3.up * 1.45f;
                }
            }
        }

        /// <summary>
        /// Holds a list of anchored ores and keeps them on cave surfaces: one backing check after
        /// startup, then throttled drift repair.
        /// </summary>
        private sealed class CaveOreStabilityController : MonoBehaviour
        {
            private readonly List<AnchoredOre> ores = new List<AnchoredOre>();
            /// <summary>
            /// cursor persists across frames so successive batches continue the sweep; repaired
            /// accumulates until the next throttled log line.
            /// </summary>
            private int cursor;
            private int repaired;
            private float nextCheck;
            private float nextReport;

            /// <summary>
            /// Runs as a coroutine, so the ores list must be filled by Initialize before these
            /// waits finish or nothing is checked. SyncTransforms makes the raycasts below see
            /// current collider positions.
            /// </summary>
            private IEnumerator Start()
            {
                // Let the server-side cave-core and run-compensation passes settle
                // first.
                yield return null;
                yield return new WaitForFixedUpdate();
                Physics.SyncTransforms();
                int recovered = 0;
                foreach (AnchoredOre ore in ores)
                {
                    if (ore == null || ore.Object == null) continue;
                    if (!HasPersistentCaveBacking(ore))
                    {
                        CaveOreSurfaceSlot slot;
                        // An ore with no floor reachable is reported through FailBuild and left
                        // where it is.
                        if (!TryFindCaveFloor(transform, ore.Position, out slot)) { FailBuild("Cave mineral has no persistent floor/wall backing: " + ore.Id); continue; }
                        float clearance = VisibleSurfaceOffset(ore.Object, slot.Normal);
                        // Lifted off the slot along its normal by the mesh's visible offset plus
                        // 0.06, e.g. a clearance of 0.4 puts the pivot 0.46 units out.
                        ore.Position = slot.Position + slot.Normal * (clearance + 0.06f);
                        // First tilts up onto the normal, then spins about the normal by Id mod
                        // 360 degrees, so Id 725 always gets 5 degrees of spin.
                        ore.Rotation = Quaternion.AngleAxis(ore.Id % 360, slot.Normal) * Quaternion.FromToRotation(Vector3.up, slot.Normal);
                        ore.SurfaceNormal = slot.Normal;
                        // The AnchoredOre objects are the caller's instances, so these new values
                        // replace the stored anchor that Update later restores to.
                        ore.SurfaceKind = CaveSurfaceKind.Floor;
                        ore.Object.transform.SetPositionAndRotation(ore.Position, ore.Rotation);
                        recovered++;
                    }
                }
                if (recovered > 0)
                {
                    Plugin.Log.LogInfo("Re-anchored " + recovered +
                        " cave minerals from temporary geometry onto solid cave floors.");
                }
            }

            internal void Initialize(IEnumerable<AnchoredOre> values)
            {
                ores.Clear();
                // Entries that are null or have no object are dropped here, so later loops only
                // meet ores whose object was destroyed afterwards.
                ores.AddRange(values.Where(delegate(AnchoredOre value)
                {
                    return value != null && value.Object != null;
                }));
                enabled = ores.Count > 0;
            }

            private void Update()
            {
                // Unscaled time keeps the 0.25-second cadence independent of Time.timeScale.
                if (BuildResult.State != CaveBuildState.Passed ||
                    Time.unscaledTime < nextCheck || ores.Count == 0)
                    return;
                nextCheck = Time.unscaledTime + 0.25f;

                // At most 96 ores per tick; with 200 ores the cursor wraps after the third tick,
                // so each ore is revisited within about 0.75 seconds.
                int batch = Mathf.Min(96, ores.Count);
                for (int checkedCount = 0; checkedCount < batch; checkedCount += 1)
                {
                    if (cursor >= ores.Count) cursor = 0;
                    AnchoredOre ore = ores[cursor++];
                    if (ore == null || ore.Object == null) continue;
                    GameObject tracked;
                    // Only ores still registered under their Id and mapped to this exact object
                    // are managed; mined or replaced ones stay in the list but are skipped.
                    if (ResourceManager.Instance == null ||
                        ResourceManager.Instance.list == null ||
                        !ResourceManager.Instance.list.TryGetValue(ore.Id, out tracked) ||
                        tracked != ore.Object)
                        continue;

                    // Ores farther than 240 units from every connected player are deactivated and
                    // not repaired until someone comes near.
                    bool shouldBeActive = IsNearAnyPlayer(ore.Position);
                    if (ore.Object.activeSelf != shouldBeActive)
                        ore.Object.SetActive(shouldBeActive);
                    if (!shouldBeActive) continue;

                    float positionError = (ore.Object.transform.position - ore.Position).sqrMagnitude;
                    float angle = Quaternion.Angle(ore.Object.transform.rotation, ore.Rotation);
                    // Tolerance is a squared distance of 0.36 (0.6 units) and 8 degrees; anything
                    // beyond either snaps back to the stored anchor.
                    if (positionError <= 0.36f && angle <= 8f) continue;
                    ore.Object.transform.SetPositionAndRotation(ore.Position, ore.Rotation);
                    repaired += 1;
                }

                // Logging is throttled to once per 10 seconds, and the count keeps growing between
                // reports.
                if (repaired > 0 && Time.unscaledTime >= nextReport)
                {
                    nextReport = Time.unscaledTime + 10f;
                    Plugin.Log.LogWarning("Restored " + repaired +
                        " cave minerals that drifted from their validated surfaces.");
                    repaired = 0;
                }
            }

            private static bool IsNearAnyPlayer(Vector3 position)
            {
                // With no player table, every ore counts as near, so ores stay active instead of
                // vanishing.
                if (GameManager.players == null || GameManager.players.Count == 0)
                    return true;
                foreach (PlayerManager player in GameManager.players.Values)
                {
                    if (player == null || player.disconnected) continue;
                    float distance = (player.transform.position - position).sqrMagnitude;
                    if (distance <= 240f * 240f) return true;
                }
                return false;
            }

            /// <summary>
            /// Ceiling ores always fail this test, so Start always re-anchors them onto a floor.
            /// </summary>
            private bool HasPersistentCaveBacking(AnchoredOre ore)
            {
                if (ore.SurfaceKind == CaveSurfaceKind.Ceiling) return false;
                Vector3 normal = ore.SurfaceNormal.sqrMagnitude > 0.01f
                    ? ore.SurfaceNormal.normalized : Vector3.up;
                int groundLayer = LayerMask.NameToLayer("Ground");
                // Falls back to every layer except layer 2, Unity's built-in Ignore Raycast layer,
                // when no Ground layer exists.
                int layerMask = groundLayer >= 0 ? 1 << groundLayer : ~(1 << 2);
                // Casts from 0.7 units out along the surface normal back through the ore for 4.5
                // units, so the hit lands on the surface behind it.
                RaycastHit[] hits = Physics.RaycastAll(ore.Position + normal * 0.7f, -normal,
                    4.5f, layerMask, QueryTriggerInteraction.Ignore);
                return hits.Any(delegate(RaycastHit hit)
                {
                    // Backing counts only if the collider belongs to this cave's hierarchy and
                    // faces within about 71 degrees of the ore's normal (dot above 0.32).
                    return hit.collider != null && hit.collider.transform.IsChildOf(transform) &&
                           Vector3.Dot(hit.normal, normal) > 0.32f;
                });
            }
        }

        // Bounded, server-owned defense for existing cave ore.
        private sealed class CaveOreGuardController : MonoBehaviour
        {
            private const int GlobalMobCap = 300;
            /// <summary>
            /// Applied once per one-second check, so an already spawned guard respawns after
            /// roughly 1/0.0007, about 1429 seconds, on average.
            /// </summary>
            private const float RespawnChancePerSecond = 0.0007f;
            private readonly List<GuardedOre> guards = new List<GuardedOre>();
            /// <summary>
            /// Reused buffer for the sight check; hits beyond 16 are dropped by RaycastNonAlloc.
            /// </summary>
            private readonly RaycastHit[] observationHits = new RaycastHit[16];
            private float nextCheck;

            internal void Initialize(IEnumerable<GuardedOre> values)
            {
                guards.Clear();
                foreach (GuardedOre value in values)
                {
                    // The guard point sits 2.8 units from the ore in a direction fixed by ore Id
                    // and world seed, so the same seed gives the same layout.
                    float angle = Noise01(value.Id, 951, GameManager.GetSeed()) * Mathf.PI * 2f;
                    Vector3 horizontal = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Vector3 desired = value.Position + horizontal * 2.8f;
                    CaveOreSurfaceSlot slot;
                    // Falls back to the floor under the ore itself; ores with neither floor get no
                    // guard.
                    if (!TryFindCaveFloor(transform, desired, out slot) &&
                        !TryFindCaveFloor(transform, value.Position, out slot)) continue;
                    Vector3 ground = slot.Position;
                    int encounterId = RegisterEncounter("Mineral Guard " + value.Id,
                        slot.Position);
                    guards.Add(new GuardedOre {
                        Id = value.Id, Object = value.Object, EncounterId = encounterId,
                        Position = ground + Vector3.up * 0.08f
                    });
                }
                Plugin.Log.LogInfo("Prepared " + guards.Count +
                    " ground-only cave mineral guards with 0.07% unseen respawn rolls and a " +
                    GlobalMobCap + "-mob cap.");
                enabled = guards.Count > 0;
            }

            private void Update()
            {
                // Only the server owner runs spawns, and nothing happens while a save restore is
                // blocked or before the build passes.
                if (!LocalClient.serverOwner || RunSaveService.RestoreBlocked ||
                    BuildResult.State != CaveBuildState.Passed ||
                    Time.unscaledTime < nextCheck ||
                    guards.Count == 0) return;
                // The next check is scheduled before the singleton tests, so missing managers
                // still only retry once per second.
                nextCheck = Time.unscaledTime + 1f;
                if (MobSpawner.Instance == null || MobSpawner.Instance.allMobs == null ||
                    MobManager.Instance == null || GameManager.players == null) return;
                // The cap is tested before the loop and again after each attempt, so the mob count
                // cannot run past it.
                if (MobManager.Instance.mobs != null && MobManager.Instance.mobs.Count >= GlobalMobCap)
                    return;

                int spawns = 0;
                foreach (GuardedOre guard in guards)
                {
                    if (RunSaveService.WasRemovedAtLoad(guard.Id)) continue;
                    if (!IsLiveVisibleOre(guard)) continue;

                    if (IsGuardAlive(guard)) continue;
                    // A guard whose encounter was removed at load counts as already spawned, so
                    // only the rare respawn roll can bring it back.
                    if (RunSaveService.WasRemovedAtLoad(guard.EncounterId))
                        guard.SpawnedOnce = true;
                    Vector3 ore = guard.Object.transform.position;
                    bool nearPlayer = GameManager.players.Values.Any(
                        delegate(PlayerManager player) { return PlayerActivatesCave(player, ore); });
                    // Spawning needs an activating player nearby and no player currently looking
                    // at the ore.
                    if (!nearPlayer || IsOreBeingObserved(guard, ore)) continue;
                    // The first spawn is unconditional; later ones need Random.value below 0.0007.
                    if (guard.SpawnedOnce && UnityEngine.Random.value >= RespawnChancePerSecond)
                        continue;

                    int mobId;
                    if (TrySpawnGuard(guard, out mobId))
                    {
                        guard.MobId = mobId;
                        guard.SpawnedOnce = true;
                        spawns += 1;
                    }
                    // At most two guards spawn per one-second tick.
                    if (spawns >= 2) break; // never catch a burst of new spawns
                    if (MobManager.Instance.mobs.Count >= GlobalMobCap) return;
                }
            }

            private static bool IsGuardAlive(GuardedOre guard)
            {
                // A guard is alive only while its stored MobId is still a key in MobManager's mob
                // table.
                return guard.MobId >= 0 && MobManager.Instance != null &&
                       MobManager.Instance.mobs != null &&
                       MobManager.Instance.mobs.ContainsKey(guard.MobId);
            }

            private static bool IsLiveVisibleOre(GuardedOre guard)
            {
                GameObject tracked;
                if (guard == null || guard.Object == null || !guard.Object.activeInHierarchy ||
                    ResourceManager.Instance == null || ResourceManager.Instance.list == null ||
                    !ResourceManager.Instance.list.TryGetValue(guard.Id, out tracked) ||
                    tracked != guard.Object) return false;
                // Visible means at least one enabled renderer on an active object in the ore's
                // hierarchy; inactive children are not even collected.
                return guard.Object.GetComponentsInChildren<Renderer>(false).Any(
                    delegate(Renderer renderer)
                    {
                        return renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy;
                    });
            }

            private static bool PlayerActivatesCave(PlayerManager player, Vector3 ore)
            {
                // A player more than 75 units from the ore, dead or disconnected, never activates
                // it.
                if (player == null || player.dead || player.disconnected ||
                    (player.transform.position - ore).sqrMagnitude > 75f * 75f)
                    return false;
                if (IsInside(player.transform.position)) return true;
                // Outside the cave, a player still activates ores while within 70 units of any
                // surface entrance.
                return SurfaceEntrances.Any(delegate(Transform entrance)
                    {
                        return entrance != null &&
                               (player.transform.position - entrance.position).sqrMagnitude <= 70f * 70f;
                    });
            }

            private bool IsOreBeingObserved(GuardedOre guard, Vector3 ore)
            {
                foreach (PlayerManager player in GameManager.players.Values)
                {
                    if (player == null || player.dead || player.disconnected) continue;
                    Vector3 eye = player.transform.position + Vector3.up * 1.6f;
                    Vector3 toOre = ore - eye;
                    // Only players within 95 units whose body forward lies within about 22 degrees
                    // of the ore (dot of at least 0.93) are tested.
                    if (toOre.sqrMagnitude > 95f * 95f) continue;
                    if (Vector3.Dot(player.transform.forward, toOre.normalized) < 0.93f) continue;

                    float distance = toOre.magnitude;
                    // The direction is normalized by hand, with a 0.01 floor on the divisor, and
                    // the ray runs 1.2 units past the ore so the ore's own collider can be hit.
                    int count = Physics.RaycastNonAlloc(eye, toOre / Mathf.Max(0.01f, distance),
                        observationHits, distance + 1.2f, MobManager.Instance.whatIsRaycastable,
                        QueryTriggerInteraction.Ignore);
                    // Raycast order is not guaranteed; examine every hit.
                    RaycastHit closest = default(RaycastHit);
                    float closestDistance = Mathf.Infinity;
                    for (int i = 0; i < count; i += 1)
                    {
                        RaycastHit hit = observationHits[i];
                        if (hit.collider == null || hit.distance >= closestDistance) continue;
                        closestDistance = hit.distance;
                        closest = hit;
                    }
                    // Observed if nothing was hit or the nearest hit belongs to the ore's
                    // hierarchy; any other blocker hides the ore from that player.
                    if (closest.collider == null || closest.collider.transform.IsChildOf(guard.Object.transform) ||
                        guard.Object.transform.IsChildOf(closest.collider.transform))
                        return true;
                }
                return false;
            }

            private static bool TrySpawnGuard(GuardedOre guard, out int mobId)
            {
                mobId = -1;
                // With the biome policy enabled, a guard point that has no cave target gets no
                // spawn.
                if (BiomeSpawnPolicy.Enabled &&
                    BiomeSpawnPolicy.CaveTarget(guard.Position) == null)
                    return false;
                // Keeps only hostile, non-boss, melee, normal-behaviour ground mobs with a prefab,
                // outside the biome catalog and without the three excluded names.
                MobType[] definitions = MobSpawner.Instance.allMobs.Where(delegate(MobType value) {
                    BiomeMonsterDefinition ignored;
                    return value != null && !value.boss && !value.ranged && // ranged variants fire their own projectiles
                           value.behaviour == MobType.MobBehaviour.Normal && value.mobPrefab != null &&
                           !BiomeMonsterCatalog.TryGet(value.id, out ignored) &&
                           !IsVillagerType(value) && // hostile guards only
                           value.mobPrefab.GetComponent<MobFlying>() == null &&
                           (value.name ?? string.Empty).IndexOf("Cave Stalker", StringComparison.OrdinalIgnoreCase) < 0 &&
                           (value.name ?? string.Empty).IndexOf("Wyvern", StringComparison.OrdinalIgnoreCase) < 0 &&
                           (value.name ?? string.Empty).IndexOf("Dragon", StringComparison.OrdinalIgnoreCase) < 0;
                }).ToArray();
                if (definitions.Length == 0) return false;
                // The type is fixed per ore and seed: Id 7 with seed 10 over 4 candidates picks
                // index 17 mod 4 = 1.
                MobType definition = definitions[PositiveModulo(guard.Id + GameManager.GetSeed(),
                    definitions.Length)];
                if (definition == null) return false;
                // The spawner needs the index into allMobs; definition.id is used only if IndexOf
                // fails, and both go through the bounds check.
                int typeIndex = Array.IndexOf(MobSpawner.Instance.allMobs, definition);
                if (typeIndex < 0) typeIndex = definition.id;
                if (typeIndex < 0 || typeIndex >= MobSpawner.Instance.allMobs.Length) return false;

                try
                {
                    Transform nearestEntrance = SurfaceEntrances.Where(
                        delegate(Transform value) { return value != null; })
                        .OrderBy(delegate(Transform value) { return (value.position - guard.Position).sqrMagnitude; }).FirstOrDefault();
                    // Emerge from the nearest entrance, then move onto the guarded floor.
                    Vector3 position = nearestEntrance != null ? nearestEntrance.position : guard.Position;
                    NavMeshHit hit;
                    // Searches all NavMesh areas within 120 units; without a hit the spawn is
                    // abandoned and mobId stays -1.
                    if (!NavMesh.SamplePosition(position, out hit, 120f, -1))
                        return false;
                    position = hit.position;
                    mobId = MobManager.Instance.GetNextId();
                    // This flag stays set only around the spawn call; the finally block clears it
                    // on every return and on exceptions.
                    CaveSpawnContext.RelocatingGroundMob = true;
                    MobSpawner.Instance.ServerSpawnNewMob(mobId, typeIndex, position, 1f, 1f,
                        Mob.BossType.None, -1);
                    Mob spawned;
                    if (MobManager.Instance.mobs.TryGetValue(mobId, out spawned) && spawned != null)
                    {
                        // The marker carries the encounter id on the spawned mob, then the mob is
                        // moved to the guard point and the move is sent to clients.
                        CaveGuardDefeatMarker defeatMarker = spawned.gameObject.AddComponent<CaveGuardDefeatMarker>();
                        defeatMarker.EncounterId = guard.EncounterId;
                        spawned.SetPosition(guard.Position);
                        ServerSend.MobMove(mobId, guard.Position);
                        return true;
                    }
                    return false;
                }
                catch (Exception exception)
                {
                    // Any exception resets mobId so callers never keep an id for a mob that may
                    // not exist.
                    mobId = -1;
                    Plugin.Log.LogWarning("Cave mineral guard spawn failed safely: " + exception.Message);
                    return false;
                }
                finally
                {
                    CaveSpawnContext.RelocatingGroundMob = false;
                }
            }

            /// <summary>
            /// Audit-only spawn for the first visible ore without a live guard; it skips the
            /// proximity, observation, respawn and cap checks used in Update.
            /// </summary>
            internal bool SpawnAuditGuard(out int mobId)
            {
                mobId = -1;
                if (!CaveAuditMode.Enabled || !LocalClient.serverOwner) return false;
                GuardedOre guard = guards.FirstOrDefault(
                    delegate(GuardedOre value) {
                        return IsLiveVisibleOre(value) && !IsGuardAlive(value);
                    });
                if (guard == null) return false;
                Vector3 playerBefore = PlayerMovement.Instance.transform.position;
                bool spawned;
                try
                {
                    // The local player is moved 2 units above the guard point only for the spawn
                    // call, and the finally block restores the old position even if spawning
                    // throws.
                    PlayerMovement.Instance.transform.position = guard.Position + Vector3.up * 2f;
                    spawned = TrySpawnGuard(guard, out mobId);
                }
                finally
                {
                    PlayerMovement.Instance.transform.position = playerBefore;
                }
                if (!spawned) return false;
                // Records the mob like Update does, so the regular loop treats this guard as alive
                // and later only as a respawn.
                guard.MobId = mobId;
                guard.SpawnedOnce = true;
                return true;
            }
        }
    }
}
