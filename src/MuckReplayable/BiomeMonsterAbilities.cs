/*
 * Gives a mob a biome skin by cloning and retexturing its body materials, and on the server owner
 * casts a telegraphed area ability at the mob's target. Update decides when to start a cast.
 * BeginAbility fixes the strike point and direction and shows the marker. TickAbility then fires
 * pulses through ApplyPulse after the windup and ends the cast, starting the cooldown. Non-owners
 * only mirror phase updates through Warning until remoteUntil lapses, while LateUpdate scales
 * agent speed for haste and rushes, and OnDestroy puts the original materials back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.AI;
namespace MuckReforged
{
    internal sealed class BiomeMonster : MonoBehaviour
    {
        /// <summary>
        /// Cloned materials created in Initialize; destroyed in OnDestroy.
        /// </summary>
        private readonly List<Material> owned = new List<Material>();
        /// <summary>
        /// Pre-replacement material arrays per body renderer, written back in OnDestroy.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> original = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Player ids already damaged by a Blast pulse, so one cast hits each player once; cleared
        /// by BeginAbility and Resolve.
        /// </summary>
        private readonly HashSet<int> blasted = new HashSet<int>();
        /// <summary>
        /// Player id to the time first seen within 24 units of the strike point during a cast.
        /// </summary>
        private readonly Dictionary<int, float> observed = new Dictionary<int, float>();
        private Mob mob;
        internal BiomeMonsterDefinition Definition { get; private set; }
        internal MonsterTrait Trait => Definition.Trait;
        internal bool Casting => casting;
        /// <summary>
        /// With no effect this is false; off the owner it follows the remote warning window; on the
        /// owner it covers casting and rushing.
        /// </summary>
        internal bool SpecialBusy => Trait.Effect == MonsterTraitEffect.None ? false : !LocalClient.serverOwner ? Time.time < remoteUntil : casting || Time.time < rushUntil;
        private BiomeMonsterTelegraph warning;
        internal int ResolvedPulses { get; private set; }
        internal int PlayersAffected { get; private set; }
        internal int AlliesHastened { get; private set; }
        /// <summary>
        /// Factor applied on the previous TickMovement, used to spot speed changes made elsewhere.
        /// </summary>
        private float lastFactor = 1f;
        private bool casting;
        private Vector3 direction = Vector3.forward;
        /// <summary>
        /// Pulses already fired this cast; 0 means still in windup.
        /// </summary>
        private int pulse;
        internal Vector3 Strike => strike;
        internal Vector3 Direction => direction;
        internal GameObject Telegraph => warning?.Root;
        internal bool TelegraphGrassReadable =>
            warning?.GrassReadable ?? false;
        private float nextAbility;
        private float nextPulse;
        private float hideAt;
        private float nextSync;
        private float remoteUntil;
        private float hasteUntil;
        private float rushUntil;
        private float baseSpeed;
        private bool remoteActive;
        private Vector3 strike;
        private Vector3 rushDestination;
        /// <summary>
        /// Set only by an ally's PackHaste pulse through hasteUntil.
        /// </summary>
        internal float HasteFactor => Time.time < hasteUntil ? (1.15f) : 1f;
        internal void Initialize(Mob value, BiomeMonsterDefinition definition)
        {
            mob = value; Definition = definition;
            baseSpeed = definition.Type.speed;
            // mob.id & 3 adds 0 to 3 seconds, staggering first casts; id 6 gives 2, so the first
            // cast is 6 s in.
            nextAbility = Time.time + 4f + (mob.id & 3);
            mob.transform.localScale *= definition.SizeFactor;
            foreach (var source in mob.GetComponentsInChildren<Renderer>(true).Where(v=>v is MeshRenderer || v is SkinnedMeshRenderer))
            {
                var before = source.sharedMaterials;
                // Body parts are skinned meshes or names containing render or golem; attack or
                // effect names override that.
                bool body = source is SkinnedMeshRenderer || source.name.IndexOf("render", StringComparison.OrdinalIgnoreCase) >= 0 || source.name.IndexOf("golem", StringComparison.OrdinalIgnoreCase) >= 0;
                if (source.name.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0 || source.name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0)
                    body = false;
                if (!body) continue;
                original[source] = before;
                // Null slots stay null so the slot count is unchanged; only real clones go into
                // owned.
                source.sharedMaterials = before.Select(sourceMaterial =>
                {
                    if (sourceMaterial == null) return null;
                    var material = new Material(sourceMaterial) { name = "Imagegen " + definition.Name };
                    GeneratedBiomeAssets.Apply(material, definition.TextureKey);
                    owned.Add(material);
                    return material;
                }).ToArray();
            }
            // Counts clones, so body renderers holding only null materials also end here.
            if (owned.Count == 0)
                throw new InvalidOperationException("Biome mob has no body renderer: " + definition.Name);
            warning = new BiomeMonsterTelegraph();
        }
        internal bool BeginAbility(Vector3 target)
        {
            if (!LocalClient.serverOwner || Trait.Effect == MonsterTraitEffect.None
                || SaveCheckpointSafety.MutationsBlocked || !PacketSanitizer.ValidVector(target)) return false;
            // Direction is flattened; a target within 0.1 units horizontally falls back to the
            // mob's forward.
            direction = target - transform.position; direction.y = 0f;
            if (direction.sqrMagnitude < .01f) direction = transform.forward;
            // transform.forward may tilt, so y is zeroed again before normalizing.
            direction.y = 0f; direction.Normalize();
            strike = Trait.Targeted ? target : transform.position;
            if (Trait.Id == 4)
                strike = transform.position + direction * Mathf.Min(7f, Vector3.Distance(transform.position, target));
            if (Trait.Id == 13)
                strike = strike + direction * 4f;
            if (BiomeExpansion.Ground(strike, out RaycastHit hit)) strike.y = hit.point.y;
            // Per-cast counters and sets start fresh.
            pulse = ResolvedPulses = PlayersAffected = AlliesHastened = 0;
            blasted.Clear(); observed.Clear(); casting = true;
            nextPulse = Time.time + Trait.Windup; hideAt = 0f;
            // Seeding observed now gives players the windup toward their 0.6 s grace.
            ObservePlayers();
            warning.Build(transform, Trait, strike, direction, MarkerColor());
            warning.Show(true);
            // Phase 1 is the windup, lasting Trait.Windup seconds.
            SendWarning(1, Trait.Windup);
            return true;
        }
        private Color MarkerColor()
        {
            if (Trait.Effect == MonsterTraitEffect.PackHaste) return new Color(.15f, .55f, 1f);
            return Definition.Biome == ExpansionBiome.Snow ? new Color(.05f, .32f, .95f)
                : Definition.Biome == ExpansionBiome.Swamp
                    ? (Trait.Effect == MonsterTraitEffect.Poison
                        ? new Color(.6f, .8f, .15f) : new Color(.6f, .42f, .17f))
                : new Color(1f, .38f, .12f);
        }
        private void Update()
        {
            // These checks run on every instance, so any client hides the marker when the mob dies
            // or play stops.
            if (mob?.hitable == null || mob.hitable.hp < 1 || !BiomeExpansion.Built
                || GameManager.state != GameManager.GameState.Playing)
            {
                CancelAbility();
                return;
            }
            if (!LocalClient.serverOwner)
            {
                // Clients show the marker until remoteUntil, animating it as active once past the
                // windup phase.
                if (Time.time >= remoteUntil) warning?.Show(false);
                else warning?.Pulse(remoteActive);
                return;
            }
            if (SaveCheckpointSafety.MutationsBlocked)
            {
                CancelAbility();
                return;
            }
            // Auto-cast needs the cooldown passed, a live targeted player within 24 units, and the
            // mob neither attacking nor knocked.
            if (!casting && Trait.Effect != MonsterTraitEffect.None && Time.time >= nextAbility
                && mob.target != null && mob.targetPlayerId >= 0
                && BiomeSpawnPolicy.Player(mob.targetPlayerId) != null
                && Vector3.Distance(mob.target.position, transform.position) < 24f
                && !mob.IsAttacking() && !mob.knocked)
                BeginAbility(mob.target.position);
            // Returns early when not casting, so calling it every frame is harmless.
            TickAbility(Time.time);
        }
        private void ObservePlayers()
        {
            // Existing entries are kept, so the recorded time is the first sighting.
            if (GameManager.players == null) return;
            foreach (var player in GameManager.players.Values)
                if (BiomeSpawnPolicy.Live(player) && Vector3.Distance(player.transform.position, strike) < 24f
                    && !observed.ContainsKey(player.id)) observed[player.id] = Time.time;
        }
        internal void TickAbility(float now)
        {
            if (!LocalClient.serverOwner || !casting
                || SaveCheckpointSafety.MutationsBlocked) return;
            ObservePlayers(); warning.Pulse(pulse > 0);
            // At most one pulse per frame; with 3 pulses and Interval 1, they fire at windup, +1 s
            // and +2 s, and the marker hides 0.45 s after the third. With Pulses 0 the cast ends
            // on the first tick because hideAt is 0.
            if (pulse < Trait.Pulses && now >= nextPulse)
            {
                // Movement starts with the first pulse, not during windup.
                if (pulse == 0) StartMovement();
                ApplyPulse(strike, direction, pulse); ResolvedPulses++; pulse++;
                // Phase is 1 + pulses fired, so 2 after the first; remaining covers the interval
                // plus the 0.45 s fade.
                SendWarning(1 + pulse, Trait.Interval + .45f);
                nextPulse = now + Trait.Interval;
                if (pulse == Trait.Pulses) hideAt = now + .45f;
            }
            if (pulse == Trait.Pulses && now >= hideAt)
            {
                // Phase 0 tells clients to hide the marker.
                casting = false; warning.Show(false); nextAbility = now + Trait.Cooldown;
                SendWarning(0, 0f);
            }
            else if (Time.time >= nextSync)
                SendWarning(pulse == 0 ? 1 : 1 + pulse,
                    Mathf.Max(.05f, (pulse == Trait.Pulses ? hideAt : nextPulse) - now) + .3f);
        }
        private void SendWarning(int phase, float remaining)
        {
            // Any send pushes the next periodic resync 0.5 s out.
            nextSync = Time.time + .5f;
            BiomeMonsterWarnings.Send(mob.id, strike, direction, phase, remaining);
        }
        internal void Warning(Vector3 point, Vector3 forward, int phase, float remaining)
        {
            // Moss golem definitions ignore remote phases entirely.
            if (Definition.MossGolem) return;
            if (phase == 0)
            {
                remoteUntil = 0f; warning.Show(false); return;
            }
            // Rebuilds only when point or direction moved beyond about 0.03 units.
            bool rebuild = warning.Root == null || (strike - point).sqrMagnitude > .001f
                || (direction - forward).sqrMagnitude > .001f;
            strike = point; direction = forward;
            if (rebuild) warning.Build(transform, Trait, strike, direction, MarkerColor());
            warning.Show(true);
            remoteActive = phase > 1;
            // Without a refresh or phase 0, the client marker expires 0.3 s after the sent
            // remaining time.
            remoteUntil = Time.time + remaining + .3f;
        }
        private void CancelAbility()
        {
            // Clients are told to hide only if a cast was actually running.
            if (casting && LocalClient.serverOwner)
                SendWarning(0, 0f);
            casting = false; rushUntil = 0f;
            warning?.Show(false);
        }
        internal void Resolve(Vector3 point)
        {
            // One pulse at index 0 along the mob's forward; blasted is cleared so Blast can hit
            // again, and the observation grace still applies if a cast is running.
            blasted.Clear(); ApplyPulse(point, transform.forward, 0);
        }
        private void ApplyPulse(Vector3 point, Vector3 forward, int index)
        {
            if (Trait.Effect == MonsterTraitEffect.None || !LocalClient.serverOwner
                || SaveCheckpointSafety.MutationsBlocked) return;
            // PackHaste targets same-biome biome monsters within Radius and a clear path, not
            // players.
            if (Trait.Effect == MonsterTraitEffect.PackHaste)
            {
                // Iterates a snapshot of the mob collection.
                foreach (var other in MobManager.Instance.mobs.Values.ToArray())
                {
                    if (other == null || !(other.hitable?.hp > 0)
                        || Vector3.Distance(other.transform.position, point) > Trait.Radius) continue;
                    var ally = other.GetComponent<BiomeMonster>();
                    if (ally == null || ally.Definition.Biome != Definition.Biome
                        || !CommunityWeapons.ClearPath(point + Vector3.up,
                            other.transform.position + Vector3.up, other.transform, transform)) continue;
                    // Max keeps a longer existing haste instead of shortening it.
                    ally.hasteUntil = Mathf.Max(ally.hasteUntil, Time.time + Trait.Duration);
                    AlliesHastened++;
                }
                return;
            }
            if (GameManager.players == null) return;
            Vector3 origin = PulseCenter(point, forward, index);
            foreach (var player in GameManager.players.Values)
            {
                if (!BiomeSpawnPolicy.Live(player)) continue;
                // During a cast, a player must have been observed at least 0.6 s earlier; outside
                // a cast this check is skipped.
                if (casting && (!observed.TryGetValue(player.id, out float first)
                    || Time.time - first < .6f)) continue;
                // Players more than 5 units above or below the pulse center are skipped.
                if (Mathf.Abs(player.transform.position.y - origin.y) > 5f) continue;
                // The shape test takes offsets from point, not origin, plus the pulse index.
                if (!BiomeMonsterTraits.Contains(Trait,
                    player.transform.position.x - point.x,
                    player.transform.position.z - point.z,
                    forward.x, forward.z, index)) continue;
                if (BiomeEquipmentEffects.Protected(player.id, Definition.Biome)) continue;
                // Ground between a spot 1.5 units above the center and the player blocks the
                // pulse.
                if (Physics.Linecast(origin + Vector3.up * 1.5f,
                    player.transform.position, (int)GameManager.instance.whatIsGround,
                    QueryTriggerInteraction.Ignore)) continue;
                if (Trait.Effect == MonsterTraitEffect.Slow)
                    BiomePlayerConditions.Slow(player.id, Trait.Slow, Trait.Duration);
                else if (Trait.Effect == MonsterTraitEffect.Poison || Trait.Effect == MonsterTraitEffect.Burn) BiomePlayerConditions.Dot(player, Definition.Biome, Trait.Duration, Trait.Damage);
                else if (Trait.Effect == MonsterTraitEffect.Blast)
                {
                    if (!blasted.Add(player.id)) continue;
                    BiomeEnvironment.Damage(player, Definition.Biome, origin, Trait.Damage);
                }
                // Counts every application, so one player hit by three Slow pulses adds 3.
                PlayersAffected++;
            }
        }
        internal Vector3 PulseCenter(Vector3 point, Vector3 forward, int index)
        {
            // Steps advance 2.5 units per pulse. Triple offsets sideways along (forward.z, 0,
            // -forward.x) by (index-1)*4; with forward (0,0,1), indices 0, 1, 2 land at x -4, 0,
            // +4.
            Vector3 center = Trait.Shape == MonsterTraitShape.Steps ? point + forward * (index * 2.5f)
                : Trait.Shape == MonsterTraitShape.Triple
                    ? point + new Vector3(forward.z, 0f, -forward.x) * ((index - 1) * 4f)
                    : point;
            if (BiomeExpansion.Ground(center, out RaycastHit hit)) center.y = hit.point.y;
            return center;
        }
        private void StartMovement()
        {
            if (Trait.Movement == MonsterTraitMovement.None || mob.agent == null
                || !mob.agent.enabled || !mob.agent.isOnNavMesh) return;
            // Retreat backs off 6 units, a Single shape charges the strike point, and other shapes
            // push 7 units forward.
            Vector3 goal = Trait.Movement == MonsterTraitMovement.Retreat
                ? transform.position - direction * 6f
                : Trait.Shape == MonsterTraitShape.Single ? strike
                    : transform.position + direction * 7f;
            // Gives up without ground, without navmesh within 2 units, on a height gap over 2, in
            // another biome, or inside a cave.
            if (!BiomeExpansion.Ground(goal, out RaycastHit hit)
                || !NavMesh.SamplePosition(hit.point, out NavMeshHit sample, 2f, NavMesh.AllAreas)
                || Mathf.Abs(sample.position.y - hit.point.y) > 2f
                || BiomeExpansion.Sample(sample.position) != Definition.Biome
                || CaveNetwork.IsInside(sample.position)) return;
            NavMeshPath path = new NavMeshPath();
            if (!mob.agent.CalculatePath(sample.position, path)
                || path.status != NavMeshPathStatus.PathComplete) return;
            // The rush lasts 1.2 s and is applied in TickMovement.
            rushDestination = sample.position; rushUntil = Time.time + 1.2f;
            mob.agent.isStopped = false;
        }
        internal void TickMovement()
        {
            if (!LocalClient.serverOwner || mob?.agent == null
                || !mob.agent.enabled || !mob.agent.isOnNavMesh) return;
            float actual = BiomeEquipmentEffects.UnmodifiedSpeed(mob, mob.agent.speed);
            // If the unmodified speed differs from base times lastFactor, something else changed
            // it and it becomes the new base; base 5 at 1.15 expects 5.75, so finding 6 sets base
            // to 6.
            if (!Mathf.Approximately(actual, baseSpeed * lastFactor))
                baseSpeed = actual;
            float factor = HasteFactor;
            if (!SaveCheckpointSafety.MutationsBlocked && Time.time < rushUntil
                && !mob.knocked && !mob.IsAttacking())
            {
                // Rush multiplies any haste, and the destination is reapplied every frame of the
                // rush.
                factor *= Trait.Rush;
                mob.agent.SetDestination(rushDestination);
            }
            mob.agent.speed = baseSpeed * factor;
            lastFactor = factor;
        }
        private void LateUpdate()
        {
            TickMovement();
        }
        private void OnDestroy()
        {
            // Restores the original material arrays, then destroys every clone.
            warning?.Dispose();
            foreach (var pair in original)
                if (pair.Key != null) pair.Key.sharedMaterials = pair.Value;
            foreach (var material in owned)
                if (material != null) GameObject.Destroy(material);
            owned.Clear();
        }
    }
}
