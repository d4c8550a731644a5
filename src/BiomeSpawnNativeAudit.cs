/*
 * Runs an in-game self-check of the biome-aware spawn policy against the loaded world and appends
 * summary lines to the caller's report. Run adds an inactive fake player record and moves the
 * host's PlayerMovement transform between sample points. At each point it checks what
 * BiomeSpawnPolicy.Prepare, Matches, TypeFor and StandingBiome return. It then hands off to
 * AuditZone and AuditTotem, which drive a real SpawnZone and a cloned shrine through reflection,
 * and finishes with a real GameLoop spawn. Every step changes the same shared state (host
 * position, dead flag, player table, policy state), so each step sets the position it needs first
 * and the finally blocks put things back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace MuckReforged
{
    internal static class BiomeSpawnNativeAudit
    {
        /// <summary>
        /// Returns true only when every sub-check passes. It needs the local client's entry in
        /// GameManager.players, a built biome layout and a "Wolf" mob type, because the First calls
        /// throw if any of these is missing.
        /// </summary>
        internal static bool Run(StringBuilder report)
        {
            PlayerManager local = GameManager.players[LocalClient.instance.myId];
            var original = PlayerMovement.Instance.transform.position;
            // The fake second player lives on an inactive GameObject with a disabled component. It
            // is only registered under this id in GameManager.players, and the outer finally
            // removes and destroys it.
            var remoteHost = new GameObject("Inactive synthetic spawn-target record");
            remoteHost.SetActive(false);
            var remote = remoteHost.AddComponent<PlayerManager>();
            remote.enabled = false; remote.id = 987654321;
            int cases = 0, violations = 0, typeCases = 0;
            bool night = false, scope = true, rejected = false, layoutRejected = false;
            try
            {
                GameManager.players.Add(remote.id, remote);
                // This is the compiler-generated backing field of the Built auto-property. Forcing
                // it to false makes the layout look unbuilt, so Prepare must refuse while
                // WaitingForLayout is true. The finally then sets it to true regardless of its
                // earlier value.
                var builtField = AccessTools.Field(typeof(BiomeExpansion), "<Built>k__BackingField");
                Vector3 layoutStanding = original;
                int layoutType = MobSpawner.Instance.allMobs.First(m => m.name == "Wolf").id;
                try { builtField.SetValue(null, false); layoutRejected = BiomeSpawnPolicy.WaitingForLayout && !BiomeSpawnPolicy.Prepare(ref layoutStanding, ref layoutType); }
                finally { builtField.SetValue(null, true); }
                // Index 0 is the host's starting point and indexes 1 to 3 are the first type-1 POI
                // of biomes 1 to 3, raised 2 units.
                var hostPoints = new Vector3[4];
                hostPoints[0] = original;
                for (int b = 1; b <= 3; b++)
                    hostPoints[b] = BiomeExpansion.Pois.First(p => (int)p.Biome == b && p.Type == 1).Position + Vector3.up * 2f;
                // Slot 0 must be Temperate, so if the start is elsewhere it is replaced with a
                // Temperate candidate cell more than 3 units above the water level.
                if (BiomeExpansion.Sample(hostPoints[0]) != ExpansionBiome.Temperate)
                {
                    int index = BiomeExpansion.Layout.Candidates(ExpansionBiome.Temperate, 7).First(i => BiomeExpansion.Layout.Heights[i] > BiomeExpansion.Layout.Water + 3f);
                    hostPoints[0] = new Vector3(BiomeExpansion.Layout.X(index), BiomeExpansion.Layout.Heights[index] + 2f, BiomeExpansion.Layout.Z(index));
                }
                // Every host point is paired with every target point, so 4 × 4 gives 16 cases,
                // which is the count the final check expects.
                foreach (var livePoint in hostPoints)
                    foreach (var target in hostPoints)
                    {
                        PlayerMovement.Instance.transform.position = livePoint;
                        remote.transform.position = target;
                        using (new BiomeSpawnPolicy.Scope(local.id))
                        {
                            int mob = MobSpawner.Instance.allMobs.First(m => m.name == "Wolf").id; Vector3 chosen = target;
                            bool valid = BiomeSpawnPolicy.Prepare(ref chosen, ref mob); cases++;
                            // An accepted point breaks the rule if it is not in the host's biome.
                            // It also breaks the rule if it lies more than 60.1 units from the
                            // host on the XZ plane.
                            if (valid && (!BiomeSpawnPolicy.Matches(chosen, local) || Vector2.Distance(new Vector2(chosen.x, chosen.z), new Vector2(livePoint.x, livePoint.z)) > 60.1f)) violations++;
                            // Outside Temperate, the resolved mob type must be a catalog monster
                            // whose biome is the host's biome.
                            if (valid && BiomeExpansion.Sample(livePoint) != ExpansionBiome.Temperate && (!BiomeMonsterCatalog.TryGet(mob, out var monster) || monster.Biome != BiomeExpansion.Sample(livePoint))) violations++;
                            foreach (var definition in BiomeMonsterCatalog.Definitions)
                            {
                                // typeCases grows by the catalog size on every one of the 16
                                // cases. The expected 240 therefore means 15 definitions.
                                int type = BiomeSpawnPolicy.TypeFor(definition.Type.id, BiomeExpansion.Sample(livePoint)); typeCases++;
                                // In Temperate, TypeFor must give a type that is not in the
                                // catalog. In any other biome it must give a catalog type of that
                                // same biome.
                                if (BiomeExpansion.Sample(livePoint) == ExpansionBiome.Temperate ? BiomeMonsterCatalog.TryGet(type, out _) : !BiomeMonsterCatalog.TryGet(type, out var same) || same.Biome != BiomeExpansion.Sample(livePoint)) violations++;
                            }
                        }
                        // Once the Scope is disposed, Target must be back at -1. One failure
                        // anywhere clears the flag for good.
                        scope &= BiomeSpawnPolicy.Target == -1;
                    }
                var layout = BiomeExpansion.Layout;
                int boundaryCases = 0, boundaryAllowed = 0;
                // This scans horizontal neighbour pairs of cells, stopping after 160. The check on
                // i % Width skips the last column so that i + 1 never wraps onto the next row;
                // with Width 100, i = 99 is skipped. Both cells must lie in different biomes and
                // both must be more than 3 units above water.
                for (int i = 0; i < layout.Cells.Length && boundaryCases < 160; i++) if (i % layout.Width != layout.Width - 1 && layout.Cells[i] != layout.Cells[i + 1] && layout.Heights[i] > layout.Water + 3f && layout.Heights[i + 1] > layout.Water + 3f)
                {
                    var player = new Vector3(layout.X(i), layout.Heights[i] + 2f, layout.Z(i)); var target = new Vector3(layout.X(i + 1), layout.Heights[i + 1], layout.Z(i + 1));
                    // The using declaration disposes the scope at the end of each loop pass, not
                    // at the end of Run.
                    PlayerMovement.Instance.transform.position = player; remote.transform.position = target; using var scoped = new BiomeSpawnPolicy.Scope(local.id);
                    int mob = MobSpawner.Instance.allMobs.First(m => m.name == "Wolf").id; Vector3 chosen = target;
                    // Prepare may refuse a target across the border. Any target it accepts must
                    // resolve into the host's biome, and the final check needs at least one
                    // acceptance.
                    if (BiomeSpawnPolicy.Prepare(ref chosen, ref mob))
                    {
                        boundaryAllowed++; if (!BiomeSpawnPolicy.Matches(chosen, local)) violations++;
                    }
                    boundaryCases++;
                }
                // Standing at or above each biome's water audit point must
                // still resolve to that biome.
                bool fluidBiomes = true;
                for (int biome = 1; biome <= 3; biome++)
                {
                    // The host is placed 1.9 units and then 7.9 units above the first water audit
                    // point of each biome, and both heights must report that biome.
                    Vector3 source = BiomeWater.AuditPoints[biome].First() + Vector3.up * 1.9f;
                    PlayerMovement.Instance.transform.position = source;
                    fluidBiomes &= BiomeSpawnPolicy.StandingBiome(local) == (ExpansionBiome)biome;
                    PlayerMovement.Instance.transform.position = source + Vector3.up * 6f;
                    fluidBiomes &= BiomeSpawnPolicy.StandingBiome(local) == (ExpansionBiome)biome;
                }
                // The fake record stays disconnected during the zone and totem audits. It is
                // reconnected at hostPoints[2] only for the GameLoop spawn.
                remote.disconnected = true;
                bool zoneParity = AuditZone(local, hostPoints, report);
                bool totemParity = AuditTotem(local, hostPoints[1], report);
                PlayerMovement.Instance.transform.position = hostPoints[1]; remote.transform.position = hostPoints[2]; remote.disconnected = false;
                // Exercise the native controller actually spawning a mob around the host.
                var game = UnityEngine.Object.FindObjectOfType<GameLoop>();
                // These are private GameLoop methods, so they are reached by name through
                // reflection. The returned id is looked up in MobManager, and if it is not found
                // night stays false.
                Vector3 spawnPoint = (Vector3)AccessTools.Method(typeof(GameLoop), "FindPositionAroundPlayer").Invoke(game, new object[]{ local.id });
                var snowWolf = MobSpawner.Instance.allMobs.First(m => m.name == "Wolf");
                int spawned = (int)AccessTools.Method(typeof(GameLoop), "SpawnMob").Invoke(game, new object[]{ snowWolf, spawnPoint, 1f, 1f, Mob.BossType.None, true });
                if (MobManager.Instance.mobs.TryGetValue(spawned, out var spawnedMob))
                {
                    // The spawned mob passes only if it sits in the host's biome and its type is a
                    // Snow catalog monster.
                    night = BiomeSpawnPolicy.Matches(spawnedMob.transform.position, local) && BiomeMonsterCatalog.TryGet(spawnedMob.mobType.id, out var actualMonster) && actualMonster.Biome == ExpansionBiome.Snow;
                    // The mob is unregistered and destroyed so that the audit leaves no extra mob
                    // behind.
                    MobManager.Instance.RemoveMob(spawned); UnityEngine.Object.Destroy(spawnedMob.gameObject);
                }
                // With the host dead and the only other record disconnected, Prepare must refuse
                // the target. The dead flag is cleared at once.
                local.dead = true; remote.disconnected = true; Vector3 deathPoint = hostPoints[1]; int snowType = snowWolf.id; rejected = !BiomeSpawnPolicy.Prepare(ref deathPoint, ref snowType); local.dead = false;
                bool combined = cases == 16 && violations == 0 && typeCases == 240 && boundaryCases > 0 && boundaryAllowed > 0 && fluidBiomes && zoneParity && totemParity && night && scope && rejected && layoutRejected;
                report.AppendLine("NATIVE SPAWN POLICY: pointCases=" + cases + "; typeCases=" + typeCases + "; boundaryCases=" + boundaryCases + "; boundaryAllowed=" + boundaryAllowed + "; fluidStandingBiomes=" + fluidBiomes + "; wrongBiomeViolations=" + violations + "; actualNightTarget=" + night + "; nestedScopeRestored=" + scope + "; noLivePlayerRejected=" + rejected + "; valid=" + combined);
                report.AppendLine("Synthetic second player record validates host target selection; not a real two-client transport test.");
                report.AppendLine("NATIVE SPAWN LAYOUT: pendingLayoutRejected=" + layoutRejected);
                return combined;
            }
            finally { local.dead = false; PlayerMovement.Instance.transform.position = original; GameManager.players.Remove(remote.id); UnityEngine.Object.Destroy(remoteHost); BiomeSpawnPolicy.Reset(); }
        }
        private static bool AuditZone(PlayerManager local, Vector3[] points, StringBuilder report)
        {
            // This picks the first zone with a hostile mob type whose ground lies more than 3
            // units above water and outside the cave network. If none matches, the method reports
            // that and fails.
            var zone = MobZoneManager.Instance.zones.Values.OfType<MobZone>().FirstOrDefault(z => BiomeSpawnPolicy.Hostile(z.mobType?.id ?? -1) && BiomeExpansion.Ground(z.transform.position, out var ground) && ground.point.y > BiomeExpansion.Layout.Water + 3f && !CaveNetwork.IsInside(ground.point));
            if (zone == null) { report.AppendLine("NATIVE SPAWN ZONE: missing native hostile zone"); return false; }
            // These are private SpawnZone fields, read and written by name.
            var queueField = AccessTools.Field(typeof(SpawnZone), "entityQueue"); var bufferField = AccessTools.Field(typeof(SpawnZone), "entityBuffer"); var renderField = AccessTools.Field(typeof(SpawnZone), "rendered");
            // Preserve every backlog/threshold so this lifecycle probe cannot
            // perturb a real world that was already being populated.
            int originalQueue = (int)queueField.GetValue(zone), originalBuffer = (int)bufferField.GetValue(zone), originalCap = zone.entityCap; float originalRadius = zone.renderDistance; bool originalRendered = (bool)renderField.GetValue(zone);
            // This snapshot is the baseline for spotting newly spawned entities both here and in
            // the cleanup.
            var before = zone.entities.ToArray();
            bool retained = false, newSpawn = false;
            try
            {
                // A huge render distance, a cap of 1 and a queue and buffer of 1 set up exactly
                // one pending spawn.
                zone.renderDistance = 10000f; zone.entityCap = 1; queueField.SetValue(zone, 1); bufferField.SetValue(zone, 1);
                // While the host is dead the update must not consume its
                // backlog or change the zone's mobs.
                PlayerMovement.Instance.transform.position = points[1]; local.dead = true;
                AccessTools.Method(typeof(SpawnZone), "SlowUpdate").Invoke(zone, null);
                // While the host is dead, SlowUpdate must leave both counters at 1 and the entity
                // list unchanged.
                retained = (int)queueField.GetValue(zone) == 1 && (int)bufferField.GetValue(zone) == 1 && zone.entities.SequenceEqual(before);
                // Standing on the zone's ground lets the deferred work perform a real spawn pass.
                local.dead = false;
                // This early return still goes through the finally, so the zone is restored.
                if (!BiomeExpansion.Ground(zone.transform.position, out var land)) return false;
                PlayerMovement.Instance.transform.position = land.point + Vector3.up * 2f;
                AccessTools.Method(typeof(SpawnZone), "SlowUpdate").Invoke(zone, null);
                var added = zone.entities.Where(go => go != null && !before.Contains(go)).ToArray();
                // The second pass must add exactly one entity, drain both counters to 0 and place
                // the new mob in the host's biome.
                newSpawn = added.Length == 1 && (int)queueField.GetValue(zone) == 0 && (int)bufferField.GetValue(zone) == 0 && BiomeSpawnPolicy.Matches(added[0].transform.position, local);
                report.AppendLine("NATIVE SPAWN ZONE: deferredQueueRetained=" + retained + "; sameBiomeSpawn=" + newSpawn + "; zone=" + zone.id);
                return retained && newSpawn;
            }
            finally
            {
                // Any entities added during the audit are unregistered, removed from the zone and
                // destroyed before the saved fields are written back.
                foreach (var go in zone.entities.Where(go => go != null && !before.Contains(go)).ToArray()) { MobManager.Instance.RemoveMob(go.GetComponent<Mob>().id); zone.entities.Remove(go); UnityEngine.Object.Destroy(go); }
                queueField.SetValue(zone, originalQueue); bufferField.SetValue(zone, originalBuffer); renderField.SetValue(zone, originalRendered); zone.entityCap = originalCap; zone.renderDistance = originalRadius; local.dead = false;
            }
        }
        private static bool AuditTotem(PlayerManager local, Vector3 point, StringBuilder report)
        {
            PlayerMovement.Instance.transform.position = point; Vector3 forward;
            // This needs an accepted point 8 units forward that lies within 60 units of the host.
            // Without one the method fails and writes no report line.
            if (!BiomeSpawnPolicy.TryPoint(point + Vector3.forward * 8f, local, point, 60f, out forward)) return false;
            point = forward + Vector3.up * 2f;
            // The source is the first shrine that has not started and has no EpicTotemController;
            // First throws if there is none. The clone then gets a new id.
            var source = UnityEngine.Object.FindObjectsOfType<ShrineInteractable>().First(v => !v.started && v.GetComponent<EpicTotemController>() == null).gameObject;
            var totem = UnityEngine.Object.Instantiate(source);
            totem.transform.position = point; var shrine = totem.GetComponent<ShrineInteractable>();
            int id; uint hash; int epicEvery;
            do
            {
                id = ResourceManager.Instance.GetNextId();
                // The id and seed are mixed, cut down to their low 32 bits, and folded with their
                // upper half. Ids are drawn again while the hash is a multiple of epicEvery, which
                // is 3 in epic worlds and 8 otherwise; for example, a hash of 24 is skipped in
                // both cases.
                uint mixed = (uint)(id * 747796405 + GameManager.GetSeed() * 2891336453L);
                hash = mixed ^ mixed >> 16;
                epicEvery = WorldModifierState.Active.EpicWorld ? 3 : 8;
            } while (hash % (uint)epicEvery == 0u);
            shrine.SetId(id);
            bool activationRejected, endpointCorrect, regularTotemValid;
            Mob[] mobs;
            var before = MobManager.Instance.mobs.Keys.ToArray();
            try
            {
                PlayerMovement.Instance.transform.position = point; local.dead = true;
                // With the host dead, ServerExecute must neither start the shrine nor add mobs.
                shrine.ServerExecute(local.id); activationRejected = !shrine.started && MobManager.Instance.mobs.Keys.SequenceEqual(before);
                local.dead = false; shrine.ServerExecute(local.id);
                mobs = MobManager.Instance.mobs.Where(v => !before.Contains(v.Key)).Select(v => v.Value).ToArray();
                // Once the host is alive again, the shrine must start and add exactly 3 mobs, all
                // in the host's biome.
                endpointCorrect = shrine.started && mobs.Length == 3 && mobs.All(m => BiomeSpawnPolicy.Matches(m.transform.position, local));
                regularTotemValid = activationRejected && endpointCorrect;
                report.AppendLine("NATIVE SPAWN REGULAR TOTEM: unavailableTargetRejected=" + activationRejected + "; threeSameBiomeMobs=" + endpointCorrect + "; started=" + shrine.started + "; count=" + mobs.Length + "; epic=" + (shrine.GetComponent<EpicTotemController>() != null) + "; mobs=" + string.Join(",", mobs.Select(m => m.mobType.name + "@" + BiomeExpansion.Sample(m.transform.position)).ToArray()) + "; player=" + BiomeSpawnPolicy.StandingBiome(local));
                return regularTotemValid;
            }
            finally
            {
                local.dead = false;
                // Mobs that were not present before the audit are removed and destroyed, and then
                // the cloned totem is destroyed too.
                foreach (var m in MobManager.Instance.mobs.Where(v => !before.Contains(v.Key)).Select(v => v.Value).ToArray()) { MobManager.Instance.RemoveMob(m.id); UnityEngine.Object.Destroy(m.gameObject); }

                UnityEngine.Object.Destroy(totem);
            }
        }
    }
}
