/*
 * Runs the guarded-site encounter for one biome point of interest, together with the Harmony
 * patches that gate its loot chest. Initialize creates a start seal and a victory seal and
 * registers them as native interactables. On the host, the start seal's interaction or a player
 * lingering nearby calls Activate. Activate spawns the guards on the navmesh around the site and
 * consumes the start seal. Update polls every half second and consumes the victory seal once no
 * guard is alive. BiomeLootGate reports the chest as locked while the victory seal exists or
 * guards live, and the patches refuse chest requests, interactions and hits in that state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UInput = UnityEngine.Input;

namespace MuckReforged
{
    internal sealed class BiomeEncounter : MonoBehaviour
    {
        /// <summary>
        /// Keyed by plan Id, this holds the guard mob ids of encounters that were active when the
        /// expansion was last reset. It is static so the ids outlive the component being destroyed
        /// by a rebuild, and Initialize can adopt them.
        /// </summary>
        private static readonly Dictionary<int, List<int>> RebuildWaves = new Dictionary<int, List<int>>();
        /// <summary>
        /// Ids of this encounter's guard mobs. Activate only fills the list after every spawn
        /// succeeded, and Initialize only fills it from a remembered wave.
        /// </summary>
        private readonly List<int> guards = new List<int>();
        private bool active;
        /// <summary>
        /// Time gate for Update, pushed 0.5 seconds ahead on each pass that gets past the early
        /// checks.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Cooldown set 10 seconds ahead after a failed activation, so the host does not retry the
        /// spawn every poll.
        /// </summary>
        private float nextActivation;
        internal BiomePoi Poi { get; private set; }
        /// <summary>
        /// Counts only ids still present in MobManager whose hitable has hp above zero. Killed or
        /// despawned guards stay in the list but stop counting, so the value reaches 0 when the
        /// wave is beaten.
        /// </summary>
        internal int ActiveGuardCount => guards.Count(id => MobManager.Instance?.mobs != null
            && MobManager.Instance.mobs.TryGetValue(id, out Mob mob) && mob != null && mob.hitable != null && mob.hitable.hp > 0);
        /// <summary>
        /// A null Poi yields id -1, which SealPresent treats as absent.
        /// </summary>
        internal bool Locked => BiomeRules.Locked(SealPresent(Poi?.VictoryId ?? -1), ActiveGuardCount > 0);

        /// <summary>
        /// A seal counts as present only while its id maps to a non-null object in the native
        /// resource list; Consume removes that entry.
        /// </summary>
        internal static bool SealPresent(int id) => id >= 0 && ResourceManager.Instance?.list != null
            && ResourceManager.Instance.list.TryGetValue(id, out GameObject seal) && seal != null;

        /// <summary>
        /// Must run right after AddComponent because Update and the seals read Poi.
        /// </summary>
        internal void Initialize(BiomePoi poi)
        {
            Poi = poi;
            // A removed victory id means the encounter was already won, so no seals are created
            // and Update keeps returning early.
            if (BiomeExpansion.WasRemoved(poi.VictoryId)) return;
            CreateSeal(poi.VictoryId, false, new Vector3(0f, .9f, -2f));
            // The start seal is omitted when it was consumed earlier. Update then auto-activates
            // instead of waiting for an interaction.
            if (!BiomeExpansion.WasRemoved(poi.StartId)) CreateSeal(poi.StartId, true, new Vector3(0f, 1f, 6f));
            // Restores a wave remembered by Remember, marking the encounter active so Update
            // watches the existing mobs instead of spawning new ones. The biome variant is
            // re-attached to each mob that still exists.
            if (RebuildWaves.TryGetValue(poi.Plan.Id, out List<int> wave))
            {
                guards.AddRange(wave);
                active = true;
                foreach (int id in wave)
                    if (MobManager.Instance?.mobs != null && MobManager.Instance.mobs.TryGetValue(id, out Mob mob) && mob != null)
                        BiomeEnemyVariant.Attach(mob, poi.Biome);
            }
        }

        /// <summary>
        /// Called by BiomeExpansion.Reset before its POI list is cleared. Clearing first keeps only
        /// the encounters active at the latest reset. The guard lists are copied, so later changes
        /// to the old components do not leak in.
        /// </summary>
        internal static void Remember(IEnumerable<BiomePoi> pois)
        {
            RebuildWaves.Clear();
            foreach (BiomePoi poi in pois)
                if (poi.Encounter != null && poi.Encounter.active)
                    RebuildWaves[poi.Plan.Id] = new List<int>(poi.Encounter.guards);
        }
        internal static void ClearRebuildMemory() => RebuildWaves.Clear();

        /// <summary>
        /// Colour is orange for Volcano, green for Swamp and light blue otherwise. The start seal
        /// uses the larger size.
        /// </summary>
        private void CreateSeal(int id, bool start, Vector3 offset)
        {
            GameObject seal = BiomeVisuals.Part(transform, start ? "Awakening Seal" : "Guarded Victory Seal", offset,
                start ? new Vector3(1.4f, 2f, 1.4f) : new Vector3(.8f, 1.5f, .8f),
                Poi.Biome == ExpansionBiome.Volcano ? new Color(1f, .35f, .06f)
                : Poi.Biome == ExpansionBiome.Swamp ? new Color(.6f, .85f, .25f) : new Color(.4f, .85f, 1f), true, false, true);
            // The trigger box gives the seal an interaction volume without blocking movement.
            seal.AddComponent<BoxCollider>().isTrigger = true;
            // The seal is put on the layer of the first native chest interaction found, so the
            // game's interaction checks treat it like a chest. If there is no chest, the build
            // fails.
            ChestInteract nativeHitLayer = ResourceManager.Instance.list.Values
                .Where(o => o != null).Select(o => o.GetComponentInChildren<ChestInteract>(true)).FirstOrDefault(c => c != null);
            if (nativeHitLayer == null)
                throw new InvalidOperationException("Native interaction layer unavailable for biome seal.");
            seal.layer = nativeHitLayer.gameObject.layer;
            seal.AddComponent<BiomeEncounterSeal>().Initialize(this, id, start);
            BiomeExpansion.Register(id, seal);
        }

        /// <summary>
        /// Host-only. It is refused while already active, after the victory seal is gone, while
        /// saves block changes, outside Playing, or during the failure cooldown.
        /// </summary>
        internal void Activate(int player)
        {
            if (!BiomeExpansion.StructuresEnabled || !LocalClient.serverOwner || active || !SealPresent(Poi.VictoryId)
                || SaveCheckpointSafety.MutationsBlocked
                || GameManager.state != GameManager.GameState.Playing || Time.time < nextActivation) return;
            PlayerManager approaching = BiomeSpawnPolicy.Player(player);
            // With the spawn policy enabled, the requesting player must exist and match the site's
            // position.
            if (BiomeSpawnPolicy.Enabled && (approaching == null || !BiomeSpawnPolicy.Matches(Poi.Position, approaching))) return;
            using (BiomeSpawnPolicy.Scope context = new BiomeSpawnPolicy.Scope(player))
            {
                List<int> spawned = new List<int>();
                try
                {
                    MobType baseMob = EnemyType(Poi.Biome);
                    if (baseMob == null || MobManager.Instance?.mobs == null)
                        throw new InvalidOperationException("Required biome enemy template unavailable: " + Poi.Biome);
                    int count = BiomeRules.Guards(BiomeExpansion.Settings.EnemyDensity);
                    // All guard positions are resolved before any mob is spawned, so a missing
                    // ground hit or navmesh point aborts with nothing to roll back.
                    var navigationPoints = new List<Vector3>();
                    for (int i = 0; i < count; i++)
                    {
                        // Guards are spread evenly on a 5-unit ring, starting at a seed-derived
                        // angle. For example, a hash of 90 and 4 guards gives 90, 180, 270 and 360
                        // degrees.
                        float angle = (BiomeLayout.Hash(BiomeExpansion.Seed, Poi.Plan.Id, 91) % 360) * Mathf.Deg2Rad + i * Mathf.PI * 2f / count;
                        // Each spot needs a terrain hit in the site's biome and a navmesh point
                        // within 5 units. That point may be at most 2 units above or below the
                        // hit.
                        if (!BiomeExpansion.Ground(Poi.Position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 5f, out RaycastHit guardHit)
                            || BiomeExpansion.Sample(guardHit.point) != Poi.Biome
                            || !NavMesh.SamplePosition(guardHit.point, out NavMeshHit guardTarget, 5f, NavMesh.AllAreas)
                            || Mathf.Abs(guardTarget.position.y - guardHit.point.y) > 2f)
                            throw new InvalidOperationException("Biome guard lacks reachable native navigation: " + Poi.Plan.StableId);
                        if (BiomeExpansion.Sample(guardTarget.position) != Poi.Biome || CaveNetwork.IsInside(guardTarget.position))
                            throw new InvalidOperationException("Biome guard navigation projects outside its dry-land biome: " + Poi.Plan.StableId);
                        navigationPoints.Add(guardTarget.position);
                    }
                    // Guard ids are Plan.Id + 48 + i, so plan 5000 with 4 guards uses 5048 to
                    // 5051. All ids are checked before the first spawn.
                    for (int i = 0; i < count; i++)
                        if (MobManager.Instance.mobs.ContainsKey(Poi.Plan.Id + 48 + i))
                            throw new InvalidOperationException("Biome guard ID collision: " + (Poi.Plan.Id + 48 + i));
                    for (int i = 0; i < count; i++)
                    {
                        int id = Poi.Plan.Id + 48 + i;
                        // From generator version 3, each guard index may get its own catalog type,
                        // falling back to the biome's base enemy.
                        MobType mob = BiomeExpansion.Settings.GeneratorVersion >= 3
                            ? BiomeMonsterCatalog.For(Poi.Biome, i) ?? baseMob
                            : baseMob;
                        MobSpawner.Instance.ServerSpawnNewMob(id, mob.id, navigationPoints[i], 1f, 1f, Mob.BossType.None, -1);
                        // The id is recorded as soon as the mob exists, before the null check, so
                        // a half-made guard is still rolled back.
                        if (MobManager.Instance.mobs.ContainsKey(id)) spawned.Add(id);
                        if (!MobManager.Instance.mobs.TryGetValue(id, out Mob m) || m == null)
                            throw new InvalidOperationException("Biome guard spawn failed: " + id);
                        BiomeEnemyVariant.Attach(m, Poi.Biome);
                    }
                    // Guards, the active flag and the start-seal consumption are only committed
                    // after every guard spawned.
                    guards.AddRange(spawned);
                    active = true;
                    Consume(Poi.StartId, player);
                }
                catch (Exception exception)
                {
                    // Any failure kills the mobs already spawned, clears them from the guard list
                    // and starts a 10-second cooldown. The live checkpoint is only invalidated
                    // when mobs had actually been spawned.
                    RollBack(spawned);
                    foreach (int id in spawned) guards.Remove(id);
                    active = false;
                    nextActivation = Time.time + 10f;
                    Plugin.Log.LogWarning("Biome encounter activation rolled back: " + exception.Message);
                    if (spawned.Count > 0) RunSaveService.InvalidateLiveCheckpoint("Biome encounter failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Kills are made with SuppressKills set and reset in finally, whether or not a kill
        /// throws. A failing mob is logged, and the loop goes on with the rest.
        /// </summary>
        private static void RollBack(List<int> ids)
        {
            if (MobManager.Instance?.mobs == null) return;
            WorldContractService.SuppressKills = true;
            try
            {
            foreach (int id in ids)
                if (MobManager.Instance.mobs.TryGetValue(id, out Mob mob) && mob != null && mob.hitable != null)
                {
                    Vector3 at = mob.transform.position;
                    // After OnKill, a zero-damage hit for this id is sent from the host's id, at
                    // the mob's last position.
                    try { mob.hitable.OnKill(Vector3.zero); ServerSend.PlayerHitMob(LocalClient.instance.myId, id, 0, 0, at, 0); }
                    catch (Exception exception) { Plugin.Log.LogWarning($"Biome guard rollback for {id} failed: {exception.Message}"); }
                }
            }
            finally { WorldContractService.SuppressKills = false; }
        }

        private void Update()
        {
            if (!BiomeExpansion.Built || !LocalClient.serverOwner || SaveCheckpointSafety.MutationsBlocked
                || GameManager.state != GameManager.GameState.Playing
                || Time.time < nextCheck) return;
            nextCheck = Time.time + .5f;
            // Without a victory seal there is nothing left to guard, so the encounter is switched
            // off.
            if (!SealPresent(Poi.VictoryId)) { active = false; return; }
            if (active)
            {
                // The wave is won once no guard is alive. The victory seal is consumed for the
                // host's id, which unlocks the loot gate.
                if (ActiveGuardCount == 0)
                {
                    Consume(Poi.VictoryId, LocalClient.instance.myId);
                    active = false;
                }
                return;
            }
            // Automatic activation needs the start seal to be already gone while no wave is
            // active, and a living, connected player within 45 units. While the start seal exists,
            // activation waits for an interaction.
            if (SealPresent(Poi.StartId) || GameManager.players == null
                || !GameManager.players.Values.Any(p => p != null && !p.dead && !p.disconnected && Vector3.Distance(p.transform.position, Poi.Position) < 45f))
                return;
            // Picks the nearest live player within range that also satisfies the spawn policy when
            // it is enabled.
            PlayerManager player = GameManager.players.Values
                .Where(p => BiomeSpawnPolicy.Live(p) && Vector3.Distance(p.transform.position, Poi.Position) < 45f
                    && (!BiomeSpawnPolicy.Enabled || BiomeSpawnPolicy.Matches(Poi.Position, p)))
                .OrderBy(p => (p.transform.position - Poi.Position).sqrMagnitude).FirstOrDefault();
            if (player != null) Activate(player.id);
        }

        /// <summary>
        /// A missing seal is a no-op. AllExecute records the id in BiomeExpansion's removed set so
        /// rebuilds skip it, then the pickup is broadcast and the object unregistered.
        /// </summary>
        private static void Consume(int id, int player)
        {
            if (!SealPresent(id)) return;
            BiomeEncounterSeal seal = ResourceManager.Instance.list[id].GetComponent<BiomeEncounterSeal>();
            if (seal == null)
                throw new InvalidOperationException("Biome encounter seal registration changed.");
            seal.AllExecute();
            ServerSend.PickupInteract(player, id);
            ResourceManager.Instance.RemoveInteractItem(id);
        }

        internal static MobType EnemyType(ExpansionBiome biome)
        {
            MobType[] types = MobSpawner.Instance?.allMobs;
            if (types == null) return null;
            // Swamp maps to goblin, Snow to wolf, and Volcano or any other value to golem.
            string word = biome == ExpansionBiome.Swamp ? "goblin" : biome == ExpansionBiome.Snow ? "wolf" : "golem";
            // Returns the first native, non-boss, non-passive mob type, in allMobs order, whose
            // name contains the word; null if none matches. Types listed in NewMonsterRegistry are
            // excluded.
            return types.FirstOrDefault(m => m != null && !m.boss && m.mobPrefab != null && !NewMonsterRegistry.TryGet(m.id, out _)
                && (m.name ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 && m.behaviour != MobType.MobBehaviour.Passive);
        }
    }

    /// <summary>
    /// Native interactable for both seals. The id set by Initialize ties it to the resource-list
    /// entry that Consume and the request patch look up.
    /// </summary>
    internal sealed class BiomeEncounterSeal : MonoBehaviour, Interactable, SharedObject
    {
        private int id;
        internal BiomeEncounter Encounter { get; private set; }
        internal bool StartSeal { get; private set; }
        internal void Initialize(BiomeEncounter encounter, int value, bool start)
        {
            Encounter = encounter;
            id = value;
            StartSeal = start;
        }
        public void Interact()
        {
            // Only the start seal sends a request, and only while saves allow changes. The host
            // routes it through BiomeSealRequestPatch.
            if (StartSeal && !SaveCheckpointSafety.MutationsBlocked) ClientSend.PickupInteract(id);
        }
        public void LocalExecute() { }
        public void AllExecute() => BiomeExpansion.NoteRemoved(id);
        /// <summary>
        /// Passes the requesting client id on, so Activate can check the spawn policy for that
        /// player.
        /// </summary>
        public void ServerExecute(int fromClient = -1) { if (StartSeal) Encounter.Activate(fromClient); }
        public void RemoveObject() => Destroy(gameObject);
        public string GetName() => BiomeCaptions.Seal((int)Encounter.Poi.Biome, Encounter.Poi.Type, StartSeal, LocalizationService.CurrentCode == "ko");
        public bool IsStarted() => false;
        public void SetId(int value) => id = value;
        public int GetId() => id;
    }

    /// <summary>
    /// Attached only to chests of guarded sites (type 1) by CreateChest.
    /// </summary>
    internal sealed class BiomeLootGate : MonoBehaviour
    {
        internal BiomePoi Poi { get; private set; }
        internal void Initialize(BiomePoi poi) => Poi = poi;
        /// <summary>
        /// Locked while the victory seal is present or any guard lives. A null encounter counts as
        /// no live guards.
        /// </summary>
        internal bool Locked => BiomeEncounter.SealPresent(Poi.VictoryId) || Poi.Encounter?.ActiveGuardCount > 0;
    }

    [HarmonyPatch(typeof(ServerHandle), "ItemInteract")]
    [HarmonyPriority(Priority.First)]
    internal static class BiomeSealRequestPatch
    {
        private static bool Prefix(int fromClient, Packet packet)
        {
            // Reads the item id without a moving read; if the id is not a biome seal, the original
            // handler runs.
            int id = packet.ReadInt(false);
            if (ResourceManager.Instance?.list == null || !ResourceManager.Instance.list.TryGetValue(id, out GameObject sealObject) || sealObject == null) return true;
            BiomeEncounterSeal seal = sealObject.GetComponent<BiomeEncounterSeal>();
            if (seal == null) return true;
            // Only a start seal, on the host, from a live, connected player within 9 units of the
            // seal starts the encounter.
            if (seal.StartSeal && LocalClient.serverOwner && !SaveCheckpointSafety.MutationsBlocked
                && InteractionGuard.TryPlayer(fromClient, out PlayerManager player)
                && !player.dead && !player.disconnected
                && Vector3.Distance(player.transform.position, sealObject.transform.position) <= 9f) seal.ServerExecute(fromClient);
            // Returning false for every seal id keeps the native handler away from seals, even
            // when the request was refused.
            return false;
        }
    }

    [HarmonyPatch(typeof(ServerHandle), "RequestChest")]
    [HarmonyPriority(Priority.First)]
    internal static class BiomeChestHostGatePatch
    {
        private static bool Prefix(Packet packet)
        {
            int id = packet.ReadInt(false);
            // The original chest request runs unless the chest carries a loot gate that reports
            // Locked; a missing gate compares as not true.
            return ChestManager.Instance?.chests == null
                || !ChestManager.Instance.chests.TryGetValue(id, out Chest chest) || chest == null
                || chest.GetComponent<BiomeLootGate>()?.Locked != true;
        }
    }

    [HarmonyPatch(typeof(ServerHandle), "UpdateChest")]
    [HarmonyPriority(Priority.First)]
    internal static class BiomeChestUpdateGatePatch
    {
        private static bool Prefix(Packet packet) => BiomeChestHostAllowed(packet.ReadInt(false));

        /// <summary>
        /// Shared by the update and hit patches. An unknown id or an ungated chest is allowed, and
        /// only a locked gate blocks.
        /// </summary>
        internal static bool BiomeChestHostAllowed(int id)
        {
            return ChestManager.Instance?.chests == null
                || !ChestManager.Instance.chests.TryGetValue(id, out Chest chest) || chest == null
                || chest.GetComponent<BiomeLootGate>()?.Locked != true;
        }
    }

    [HarmonyPatch(typeof(ChestInteract), "Interact")]
    internal static class BiomeChestLocalGatePatch
    {
        /// <summary>
        /// Client-side counterpart: a locked chest ignores the interaction before any request is
        /// sent.
        /// </summary>
        private static bool Prefix(ChestInteract __instance) =>
            __instance.GetComponent<BiomeLootGate>()?.Locked != true;
    }

    [HarmonyPatch(typeof(ChestInteract), nameof(ChestInteract.GetName))]
    internal static class BiomeChestGateLabelPatch
    {
        private static void Postfix(ChestInteract __instance, ref string __result)
        {
            // Replaces the hover name of a locked chest; the current language code "ko" selects
            // the alternate text.
            if (__instance.GetComponent<BiomeLootGate>()?.Locked == true) __result = LocalizationService.CurrentCode == "ko"
                ? "봉인된 보물 · 봉인을 깨우고 모든 수호자를 처치하세요"
                : "Guarded cache · awaken seal and defeat all guards";
        }
    }

    [HarmonyPatch(typeof(ServerHandle), "PlayerHitObject")]
    [HarmonyPriority(Priority.First)]
    internal static class BiomeGuardedChestDamagePatch
    {
        private static bool Prefix(Packet packet)
        {
            // Skips the first int, reads the next one as the object id and rewinds the packet with
            // Reset(false) for the original handler.
            packet.ReadInt(true);
            int id = packet.ReadInt(false);
            packet.Reset(false);
            return BiomeChestUpdateGatePatch.BiomeChestHostAllowed(id);
        }
    }
}
