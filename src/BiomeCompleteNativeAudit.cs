/*
 * Runs a coroutine audit of the expanded biome content in the live game, folding every check into
 * one pass flag and appending a line per check to the shared report. It first checks the monster
 * catalog, then spawns each catalog monster near its biome's point of interest, screenshots it
 * alone, and tests its ability with the player both unarmored and wearing that biome's rank-3
 * armor. It then tests water points in three biomes with raycasts, a physics capsule and a player
 * lift, followed by shore vertex colours and per-biome fog. Player position, armor, held item,
 * camera settings and fog are saved before the main try and restored in its finally block.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace MuckReforged {
    internal static class BiomeCompleteNativeAudit {
        /// <summary>
        /// Reset to false when a run starts and assigned only after the finally block, so it stays
        /// false if the generator gate fails or the run ends early; callers should read it only
        /// after the coroutine finishes.
        /// </summary>
        internal static bool Passed { get; private set; }
        /// <summary>
        /// The capture callback takes an image file name and a caption and returns whether the
        /// capture succeeded; each result is ANDed into the check it belongs to.
        /// </summary>
        internal static IEnumerator Run(Camera camera, StringBuilder report, System.Func<string, string, bool> capture) {
            Passed = false;
            // Needs the expansion built with generator version 3 or higher; otherwise only the
            // header line is written and the coroutine stops with Passed still false.
            bool pass = BiomeExpansion.Built && BiomeExpansion.Settings.GeneratorVersion >= 3;
            report.AppendLine("NATIVE COMPLETE MAP: samples=" + MapGenerator.mapChunkSize + "; area=" + WorldGenerationRuntime.EffectiveArea + "; generator=" + BiomeExpansion.Settings.GeneratorVersion);
            if (!pass) yield break;
            // Requires exactly 15 definitions whose type ids are all distinct.
            pass &= BiomeMonsterCatalog.Definitions.Count == 15 && BiomeMonsterCatalog.Definitions.Select(v => v.Type.id).Distinct().Count() == 15;
            // The ids are captured before Install and compared afterwards, so installing into the
            // spawner must keep every id and their order unchanged.
            int[] catalogIds = BiomeMonsterCatalog.Definitions.Select(v => v.Type.id).ToArray();
            BiomeMonsterCatalog.Install(MobSpawner.Instance);
            pass &= catalogIds.SequenceEqual(BiomeMonsterCatalog.Definitions.Select(v => v.Type.id));

            // State that the loops below overwrite; the outer finally puts each value back.
            Vector3 playerPosition = PlayerMovement.Instance.transform.position;
            int[] previousArmor = Server.clients[LocalClient.instance.myId].player.armor;
            InventoryItem previousWeapon = Hotbar.Instance.currentItem;
            int originalCullingMask = camera.cullingMask;
            CameraClearFlags originalClearFlags = camera.clearFlags;
            Color originalFog = RenderSettings.fogColor;
            float originalFogDensity = RenderSettings.fogDensity;
            // A culling mask of int.MinValue sets only bit 31, so this light reaches only objects
            // on layer 31, which is where each inspected body is moved.
            Light previewLight = new GameObject("Isolated creature inspection light").AddComponent<Light>();
            previewLight.type = LightType.Directional;
            previewLight.color = Color.white;
            previewLight.intensity = 1f;
            previewLight.cullingMask = int.MinValue;
            try {
                // Runs inside the try so that the restoration in the finally still happens if this
                // check throws.
                pass &= BiomeSpawnNativeAudit.Run(report);
                foreach (BiomeMonsterDefinition definition in BiomeMonsterCatalog.Definitions) {
                    // Looks within 20 units, across all areas (mask -1), of a point 8 units
                    // forward of the biome's first type-1 point of interest; a miss fails the run
                    // and skips the monster.
                    if (!NavMesh.SamplePosition(BiomeExpansion.Pois.First(v => v.Biome == definition.Biome && v.Type == 1).Position + Vector3.forward * 8f, out NavMeshHit hit, 20f, -1)) {
                        pass = false;
                        continue;
                    }
                    PlayerMovement.Instance.transform.position = hit.position + Vector3.up * 2f;
                    int id = MobManager.Instance.GetNextId();
                    MobSpawner.Instance.ServerSpawnNewMob(id, definition.Type.id, hit.position, 1f, 1f, Mob.BossType.None, -1);
                    Mob mob = MobManager.Instance.mobs[id];
                    // Real-time wait, so it is not affected by Time.timeScale.
                    yield return new WaitForSecondsRealtime(0.15f);
                    BiomeMonster behavior = mob.GetComponent<BiomeMonster>();
                    // If the BiomeMonster component is missing, the null-conditional yields null,
                    // which does not equal the definition, so valid becomes false.
                    bool valid = behavior?.Definition == definition && mob.mobType == definition.Type;
                    // The generated body is the set of renderers that carry a material named
                    // "Imagegen " plus the monster name; every non-null material on them must use
                    // that monster's generated texture.
                    Renderer[] body = mob.GetComponentsInChildren<Renderer>(true).Where(r => r.sharedMaterials.Any(m => m != null && m.name == "Imagegen " + definition.Name)).ToArray();
                    valid &= body.Length > 0 && body.All(r => r.sharedMaterials.Where(m => m != null).All(m => m.mainTexture == GeneratedBiomeAssets.Texture(definition.TextureKey)));
                    // Original layers are saved per renderer so the finally below can restore
                    // them; entries already destroyed are skipped.
                    int[] layers = body.Select(r => r.gameObject.layer).ToArray();
                    try {
                        // Putting the body on layer 31 and limiting the camera to layer 31 draws
                        // only the body, lit only by the preview light, over a solid clear colour
                        // with fog turned off.
                        foreach (Renderer renderer in body) renderer.gameObject.layer = 31;
                        camera.cullingMask = int.MinValue;
                        camera.clearFlags = CameraClearFlags.SolidColor;
                        RenderSettings.fogDensity = 0;
                        // Combined bounds of all body renderers frame the shot.
                        Bounds bounds = body[0].bounds;
                        foreach (Renderer renderer in body.Skip(1)) bounds.Encapsulate(renderer.bounds);
                        mob.transform.rotation = Quaternion.identity;
                        // For example, a bounds diagonal of 4 gives distance 3 and a camera offset
                        // of (1.65, 0.6, 3) from the centre; small bodies are held at least 2
                        // units away.
                        float distance = Mathf.Max(2f, bounds.size.magnitude * .75f);
                        camera.transform.position = bounds.center + new Vector3(distance * .55f, distance * .2f, distance);
                        camera.transform.LookAt(bounds.center);
                        // Pointing the light the same way as the camera lights the side that is
                        // photographed.
                        previewLight.transform.rotation = camera.transform.rotation;
                        valid &= capture("monster-" + definition.Biome + "-" + definition.Role + ".png", definition.Name + " / " + definition.Ability);
                    } finally {
                        for (int i = 0; i < body.Length; i++) if (body[i] != null) body[i].gameObject.layer = layers[i];
                    }
                    // Sets up an unarmed, unarmored player standing on the mob with conditions
                    // cleared and HP recorded, so the ability resolve below starts from a known
                    // baseline.
                    PlayerManager player = GameManager.players[LocalClient.instance.myId];
                    Player playerData = Server.clients[player.id].player;
                    PlayerMovement.Instance.transform.position = mob.transform.position + Vector3.up * 2f;
                    Hotbar.Instance.currentItem = null;
                    playerData.armor = new int[] { -1, -1, -1, -1 };
                    BiomePlayerConditions.Reset();
                    int hp = playerData.currentHp;

                    behavior.Resolve(mob.transform.position);
                    // The moss golem is audited against the Stone Golem it is derived from, after
                    // waiting 1.05 s and running one condition tick.
                    if (definition.MossGolem) {
                        yield return new WaitForSecondsRealtime(1.05f);
                        BiomePlayerConditions.Tick();
                        MobType source = MobSpawner.Instance.allMobs.First(v => v.name == "Stone Golem");
                        HitboxDamage[] sourceHitboxes = source.mobPrefab.GetComponentsInChildren<HitboxDamage>(true);
                        HitboxDamage[] reacquiredGolemHitboxes = mob.GetComponentsInChildren<HitboxDamage>(true);
                        ImpactDamage[] sourceImpacts = source.mobPrefab.GetComponentsInChildren<ImpactDamage>(true);
                        ImpactDamage[] reacquiredGolemImpacts = mob.GetComponentsInChildren<ImpactDamage>(true);
                        // Damage components are compared index by index, which relies on the
                        // prefab and the instance returning them in the same order; for example, a
                        // base of 20 must become 23, and a base of 7 becomes RoundToInt(8.05) = 8.
                        bool physicalDamage = reacquiredGolemHitboxes.Length == sourceHitboxes.Length
                            && reacquiredGolemHitboxes.Select((v, i) => v.baseDamage == Mathf.RoundToInt(sourceHitboxes[i].baseDamage * 1.15f)).All(v => v)
                            && reacquiredGolemImpacts.Length == sourceImpacts.Length
                            && reacquiredGolemImpacts.Select((v, i) => v.baseDamage == Mathf.RoundToInt(sourceImpacts[i].baseDamage * 1.15f)).All(v => v);
                        SpawnAttackFx[] sourceFx = source.mobPrefab.GetComponentsInChildren<SpawnAttackFx>(true);
                        SpawnAttackFx[] bodyFx = mob.GetComponentsInChildren<SpawnAttackFx>(true);
                        int fxImpacts = 0;
                        physicalDamage &= sourceFx.Length == bodyFx.Length;
                        // Each attack effect on the golem must be a different object from the
                        // Stone Golem's, so scaling its impacts does not change the source prefab;
                        // fxImpacts counts the scaled impact nodes found.
                        for (int i = 0; i < bodyFx.Length; i++) for (int k = 0; k < bodyFx[i].attackFx.Length; k++) {
                                ImpactDamage[] from = sourceFx[i].attackFx[k].GetComponentsInChildren<ImpactDamage>(true);
                                ImpactDamage[] to = bodyFx[i].attackFx[k].GetComponentsInChildren<ImpactDamage>(true);
                                fxImpacts += to.Length;
                                physicalDamage &= from.Length == to.Length && sourceFx[i].attackFx[k] != bodyFx[i].attackFx[k] && to.Select((v, j) => v.baseDamage == Mathf.RoundToInt(from[j].baseDamage * 1.15f)).All(v => v);
                            }
                        // Diagnostic lines only; they do not affect the pass flag.
                        report.AppendLine("NATIVE MOSS COMPONENTS: " + string.Join(",", mob.GetComponentsInChildren<MonoBehaviour>(true).Where(v => v != null).Select(v => v.GetType().Name).Distinct()));
                        foreach (ProjectileAttackNoGravity attack in mob.GetComponentsInChildren<ProjectileAttackNoGravity>(true)) report.AppendLine("NATIVE MOSS PROJECTILE FIELDS: normal=" + (attack.projectile?.name ?? "null") + "; prediction=" + (attack.predictionProjectile?.name ?? "null") + "; warning=" + (attack.warningAttack?.name ?? "null"));
                        foreach (ProjectileAttack attack in mob.GetComponentsInChildren<ProjectileAttack>(true)) report.AppendLine("NATIVE MOSS OLD PROJECTILE: " + (attack.projectile?.name ?? "null"));
                        bool nativeProjectile = false;
                        ProjectileAttackNoGravity attackBehavior = mob.GetComponentInChildren<ProjectileAttackNoGravity>(true);
                        if (attackBehavior != null && attackBehavior.projectile != null) {
                            // Projectiles that already exist are recorded so that the newly
                            // spawned one is the first not in this list; it is spawned 60 units
                            // above the mob.
                            EnemyProjectile[] before = Object.FindObjectsOfType<EnemyProjectile>();
                            int baseProjectile = attackBehavior.projectile.attackDamage;
                            ProjectileController.Instance.SpawnMobProjectile(mob.transform.position + Vector3.up * 60f, Vector3.forward, 0f, attackBehavior.projectile.id, mob.id);
                            EnemyProjectile spawned = Object.FindObjectsOfType<EnemyProjectile>().First(v => !before.Contains(v));
                            // The spawned instance must deal 1.15 times the base (for example, 40
                            // becomes 46) while the shared projectile's attackDamage stays
                            // unchanged.
                            nativeProjectile = spawned.damage == Mathf.RoundToInt(baseProjectile * 1.15f) && attackBehavior.projectile.attackDamage == baseProjectile;
                            report.AppendLine("NATIVE MOSS BOULDER DAMAGE: base=" + baseProjectile + "; actual=" + spawned.damage + "; expected=" + Mathf.RoundToInt(baseProjectile * 1.15f));
                            Object.Destroy(spawned.gameObject);
                        }
                        // At least one damage node of any kind must exist, and the projectile
                        // check must also hold.
                        physicalDamage &= reacquiredGolemHitboxes.Length + reacquiredGolemImpacts.Length + fxImpacts > 0 && nativeProjectile;
                        // Scale must be within 0.001 of 1.2 times the prefab scale; the type speed
                        // must be 0.8 times the source speed, and the agent must actually use it.
                        bool size = Vector3.Distance(mob.transform.localScale, source.mobPrefab.transform.localScale * 1.2f) < .001f;
                        bool speed = Mathf.Approximately(definition.Type.speed, source.speed * .8f) && Mathf.Approximately(mob.agent.speed, definition.Type.speed);
                        // The golem ability must leave no ticks, no slow, no HP loss and no
                        // "<Name> Ability Warning" child.
                        bool protection = BiomePlayerConditions.AppliedTicks == 0 && BiomePlayerConditions.SlowUntil == 0 && playerData.currentHp == hp
                            && mob.transform.Find(definition.Name + " Ability Warning") == null;
                        valid &= physicalDamage && size && speed && protection;
                        report.AppendLine($"NATIVE MOSS GOLEM: size1.2={size}; speed0.8={speed}; physicalDamage1.15={physicalDamage}; hitboxes={reacquiredGolemHitboxes.Length}; impacts={reacquiredGolemImpacts.Length}; fxDamageNodes={fxImpacts}; nativeProjectile={nativeProjectile}; noDebuff={protection}");
                    } else {
                        // Yielding an IEnumerator runs the trait audit as a nested coroutine; its
                        // Passed flag is read only once it has finished.
                        yield return BiomeTraitNativeAudit.Run(mob, camera, report, capture);
                        valid &= BiomeTraitNativeAudit.Passed;
                    }
                    // With that biome's rank-3 mineral armor equipped, the same ability resolve
                    // must cost no HP and apply no slow.
                    BiomeMineral mineral = BiomeMinerals.Definitions.First(v => v.Biome == definition.Biome && v.Rank == 3);
                    playerData.armor = mineral.Armor.Select(v => v.id).ToArray();
                    BiomePlayerConditions.Reset();
                    hp = playerData.currentHp;
                    behavior.Resolve(mob.transform.position);
                    valid &= playerData.currentHp == hp && BiomePlayerConditions.SlowUntil == 0;
                    report.AppendLine("NATIVE COMPLETE MONSTER: " + definition.Name + "; id=" + definition.Type.id + "; role=" + definition.Role + "; generatedBody=" + (body.Length > 0) + "; abilityAndProtection=" + valid);
                    pass &= valid;
                    // Clears conditions, unregisters and destroys the mob, then waits one frame
                    // before the next definition.
                    BiomePlayerConditions.Reset();
                    MobManager.Instance.RemoveMob(id);
                    Object.Destroy(mob.gameObject);
                    yield return null;
                }
                // Restores the normal camera view so the water captures show the world rather than
                // only layer 31.
                camera.cullingMask = originalCullingMask;
                camera.clearFlags = originalClearFlags;
                foreach (ExpansionBiome biome in new[] { ExpansionBiome.Snow, ExpansionBiome.Swamp, ExpansionBiome.Volcano }) {
                    // Audit points are indexed by the biome enum value; a biome with no exposed
                    // point fails and is skipped.
                    List<Vector3> points = BiomeWater.AuditPoints[(int)biome];
                    bool valid = points.Count > 0;
                    if (!valid) { report.AppendLine("NATIVE COMPLETE WATER FAIL: no exposed " + biome); pass = false; continue; }
                    Vector3 center = new Vector3(BiomeExpansion.Layout.X(BiomeExpansion.Layout.Centers[(int)biome]), 0, BiomeExpansion.Layout.Z(BiomeExpansion.Layout.Centers[(int)biome]));
                    // Overwriting the centre's y with each point's own y makes the ordering use
                    // horizontal distance only, picking the exposed point nearest the biome
                    // centre.
                    Vector3 point = points.OrderBy(v => (v - new Vector3(center.x, v.y, center.z)).sqrMagnitude).First();
                    // A ray starting 5 units above and reaching 6 units down, against the Ground
                    // layer with triggers ignored, must hit a collider whose name begins with
                    // "Biome " within 0.02 of the water level.
                    bool collision = Physics.Raycast(point + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 6f, 1 << LayerMask.NameToLayer("Ground"), QueryTriggerInteraction.Ignore)
                        && hit.collider.gameObject.name.StartsWith("Biome ", System.StringComparison.Ordinal)
                        && Mathf.Abs(hit.point.y - BiomeWater.Level) < .02f;
                    // Fishing must not detect water within 0.7 of the point.
                    bool waterExcluded = !FishingSystem.Water(point, .7f);
                    // Volcano fluid must have no such surface, while snow and swamp fluid must be
                    // standable.
                    valid &= biome == ExpansionBiome.Volcano ? !collision : collision;
                    valid &= waterExcluded;
                    if (biome != ExpansionBiome.Volcano) {
                        // A capsule of height 3.8 on layer 12 is dropped from 6 units up; standing
                        // on the fluid puts its centre at Level + 1.9, checked within 0.15 with
                        // vertical speed under 0.2 after 1.4 s.
                        GameObject probe = new GameObject("Isolated native-sized fluid landing probe");
                        probe.layer = 12;
                        probe.transform.position = point + Vector3.up * 6f;
                        try {
                            CapsuleCollider capsule = probe.AddComponent<CapsuleCollider>();
                            capsule.radius = .6f;
                            capsule.height = 3.8f;
                            Rigidbody body = probe.AddComponent<Rigidbody>();
                            body.constraints = RigidbodyConstraints.FreezeRotation;
                            yield return new WaitForSecondsRealtime(1.4f);
                            bool landed = Mathf.Abs(probe.transform.position.y - (BiomeWater.Level + 1.9f)) < .15f && Mathf.Abs(body.velocity.y) < .2f;
                            valid &= landed;
                            report.AppendLine($"NATIVE COMPLETE FLUID CAPSULE: {biome}; landed={landed}; y={probe.transform.position.y}; velocity={body.velocity.y}");
                            // The player is placed 1 unit below the surface with zero velocity and
                            // must be at least 1.5 above the level after two frames.
                            PlayerMovement.Instance.transform.position = point - Vector3.up;
                            PlayerMovement.Instance.GetRb().velocity = Vector3.zero;
                            yield return null;
                            yield return null;
                            bool lifted = PlayerMovement.Instance.transform.position.y >= BiomeWater.Level + 1.5f;
                            valid &= lifted;
                            report.AppendLine("NATIVE COMPLETE FLUID RECOVERY: " + biome + "; liftedFromBelow=" + lifted);
                        } finally { Object.Destroy(probe); }
                    }
                    camera.transform.position = point + new Vector3(44f, 32f, -45f);
                    camera.transform.LookAt(point);
                    // Fog is reset before Apply, so the atmosphere is computed from the original
                    // values rather than from the previous biome's; DayCycle.time is fixed so
                    // every capture uses the same time of day.
                    RenderSettings.fogColor = originalFog;
                    RenderSettings.fogDensity = originalFogDensity;
                    DayCycle.time = .3f;
                    PlayerMovement.Instance.transform.position = point + Vector3.up * 2f;
                    BiomeAtmospherePatch.Apply(point + Vector3.up * 2f, Object.FindObjectOfType<DayCycle>());
                    valid &= capture("water-" + biome + ".png", "Native replacement water / shore: " + biome);
                    report.AppendLine("NATIVE COMPLETE WATER: " + biome + "; exposedCells=" + points.Count + "; walkable=" + collision + "; fishingExcluded=" + waterExcluded + "; point=" + point + "; valid=" + valid);
                    pass &= valid;
                }
                // Checks the named surface mesh for vertex-colour overlays on sand.
                MeshFilter beach = BiomeExpansion.Root.GetComponentsInChildren<MeshFilter>(true).First(v => v.name == "Biome Surface Snow Moss Basalt");
                Vector3[] vertices = beach.sharedMesh.vertices;
                Color[] colors = beach.sharedMesh.colors;
                int sand = 0, overlays = 0;
                for (int i = 0; i < vertices.Length; i++) {
                    // Each vertex is shifted 0.075 down before testing; only sand vertices whose
                    // first blend weight exceeds 0.999 (reported as plains) count, and any of
                    // those with alpha above 0.001 is a violation.
                    Vector3 world = beach.transform.TransformPoint(vertices[i]) - Vector3.up * 0.075f;
                    if (!BiomeVisuals.IsSand(world.y) || BiomeColorBlend.Weights(world).x <= .999f) continue;
                    sand++;
                    if (colors[i].a > .001f) overlays++;
                }
                // At least one such sand vertex is required, so an empty selection cannot pass.
                pass &= sand > 0 && overlays == 0;
                report.AppendLine("NATIVE COMPLETE SHORE: plainsSandVertices=" + sand + "; greenOverlayViolations=" + overlays);
                foreach (ExpansionBiome biome in new[] { ExpansionBiome.Snow, ExpansionBiome.Swamp, ExpansionBiome.Volcano }) {
                    int index = BiomeExpansion.Layout.Centers[(int)biome];
                    // Samples 2 units above the terrain height at each biome centre.
                    Vector3 position = new Vector3(BiomeExpansion.Layout.X(index), BiomeExpansion.Layout.Heights[index] + 2, BiomeExpansion.Layout.Z(index));
                    Vector4 blend = BiomeColorBlend.Weights(position);
                    // That biome's own blend weight must exceed 0.9.
                    pass &= blend[(int)biome] > .9f;
                    // Fog is reset first so that a change can only come from this Apply call.
                    RenderSettings.fogColor = originalFog;
                    RenderSettings.fogDensity = originalFogDensity;
                    BiomeAtmospherePatch.Apply(position, Object.FindObjectOfType<DayCycle>());
                    Color fog = RenderSettings.fogColor;
                    bool changed = fog != originalFog;
                    pass &= changed;
                    report.AppendLine("NATIVE COMPLETE FOG: " + biome + "; blend=" + blend + "; color=" + fog + "; changed=" + changed);
                }
            } finally {
                // Restores the saved player, camera and fog state and removes the preview light,
                // whether the loops above finish or throw.
                PlayerMovement.Instance.transform.position = playerPosition;
                Server.clients[LocalClient.instance.myId].player.armor = previousArmor;
                Hotbar.Instance.currentItem = previousWeapon;
                BiomePlayerConditions.Reset();
                camera.cullingMask = originalCullingMask;
                camera.clearFlags = originalClearFlags;
                RenderSettings.fogColor = originalFog;
                RenderSettings.fogDensity = originalFogDensity;
                Object.Destroy(previewLight.gameObject);
            }
            // Written only after restoration, so Passed reflects every check combined.
            Passed = pass;
            report.AppendLine(pass ? "NATIVE COMPLETE BIOMES PASS" : "NATIVE COMPLETE BIOMES FAIL");
            // The report records that only scripted single-process checks were run.
            report.AppendLine("Scripted native single-process checks; manual full combat, true multiplayer and framerate baseline not certified.");
        }
    }
}
