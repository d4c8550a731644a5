/*
 * Runs a small population of fish and reef sharks in the world's water. The server owner seeds up
 * to 18 animals from the game seed, moves them each frame, lets sharks bite swimmers and every
 * half second sends each other connected player a full snapshot. Clients only apply snapshots
 * through Receive and never simulate. Every peer eases its own GameObject toward each animal's
 * latest position. Hits go the other way: the Use postfix calls TryAttack, which sends a request
 * naming the aimed animal, and Strike applies the damage and drops raw fish on the server owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    internal sealed class AquaticLife : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and read by the static Receive, Strike and TryAttack; OnDestroy clears it
        /// only if it still points at this component.
        /// </summary>
        private static AquaticLife instance;
        /// <summary>
        /// Id doubles as the dictionary key (0 to 17). Home is the surface spot the animal circles,
        /// and Position is the authoritative location below it, which Visual only trails. Hp 0
        /// means dead: the animal stays listed but is hidden and skipped by Simulate and TryAttack.
        /// </summary>
        private sealed class Animal { internal int Id, Hp; internal bool Shark; internal Vector3 Home, Position; internal float Phase; internal GameObject Visual; }
        private readonly Dictionary<int, Animal> animals = new Dictionary<int, Animal>();
        /// <summary>
        /// Per-player Time.time stamps keyed by player id: attacks holds each player's last
        /// accepted Strike, and bites holds the last bite that player took from any shark.
        /// </summary>
        private readonly Dictionary<int, float> attacks = new Dictionary<int, float>(), bites = new Dictionary<int, float>();
        private World world;
        private bool populated;
        /// <summary>
        /// Absolute Time.time deadlines; Clear resets them to 0 so the next Update acts at once.
        /// </summary>
        private float nextSync, nextSpawn, nextLocalAttack;
        private Material sharkMaterial;
        internal static void Initialize(GameObject root) { if (root != null && root.GetComponent<AquaticLife>() == null) root.AddComponent<AquaticLife>(); }
        private void Awake() { instance = this; }
        private void Clear()
        {
            foreach (Animal animal in animals.Values) if (animal.Visual != null) Destroy(animal.Visual);
            // Visuals are destroyed before the map is emptied so none are orphaned, and populated
            // = false lets the server owner seed again.
            animals.Clear(); attacks.Clear(); bites.Clear(); populated = false; nextSpawn = nextSync = nextLocalAttack = 0f;
        }
        private void OnDestroy() { Clear(); if (sharkMaterial != null) Destroy(sharkMaterial); if (instance == this) instance = null; }
        private void Update()
        {
            // A new or unloaded World leaves the old animals tied to water that is gone, so they
            // are dropped.
            if (world != World.Instance) { world = World.Instance; Clear(); }
            // Nothing runs, not even rendering, until a game is playing with water and the raw
            // fish asset that every visual copies.
            if (GameManager.state != GameManager.GameState.Playing || world?.water == null || FishingSystem.RawFish == null) return;
            if (LocalClient.serverOwner)
            {
                // Populate is retried at most once every 5 seconds until it places at least one
                // animal.
                if (!populated && Time.time >= nextSpawn) { nextSpawn = Time.time + 5f; Populate(); }
                Simulate();
                if (Time.time >= nextSync) { nextSync = Time.time + 0.5f; Broadcast(); }
            }
            foreach (Animal animal in animals.Values)
            {
                // Visuals are built lazily, so animals added by Populate or Receive appear on the
                // next frame.
                if (animal.Visual == null) CreateVisual(animal);
                animal.Visual.SetActive(animal.Hp > 0);
                Vector3 direction = animal.Position - animal.Visual.transform.position;
                // Turns only when the gap is above about 0.03 units (0.001 squared), which keeps
                // LookRotation away from a near-zero vector.
                if (direction.sqrMagnitude > 0.001f) animal.Visual.transform.rotation = Quaternion.Slerp(animal.Visual.transform.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 5f);
                animal.Visual.transform.position = Vector3.Lerp(animal.Visual.transform.position, animal.Position, Time.deltaTime * 8f);
            }
        }
        private void Populate()
        {
            // Seeding with GameManager.GetSeed() XOR a fixed constant makes the same seed give the
            // same layout.
            System.Random random = new System.Random(GameManager.GetSeed() ^ 323923); float surface = world.water.position.y;
            // Stops at 18 animals or after 600 candidates. Candidates lie in a 1600 by 1600 square
            // around the origin, at surface height.
            for (int tries = 0; tries < 600 && animals.Count < 18; tries++)
            {
                Vector3 point = new Vector3((float)(random.NextDouble() * 1600 - 800), surface, (float)(random.NextDouble() * 1600 - 800));
                // Rejects points FishingSystem.Water refuses and points within 25 units of an
                // existing home.
                if (!FishingSystem.Water(point, 2.5f) || animals.Values.Any(a => Vector3.Distance(a.Home, point) < 25f)) continue;
                // Every fourth animal is a shark: ids 3, 7, 11 and 15, so at most four of 18. Ids
                // follow insertion order, which is why Receive accepts only 0 to 17.
                bool shark = animals.Count % 4 == 3; int id = animals.Count;
                // Sharks start with 80 Hp and sit 0.65 below the surface; fish start with 10 Hp
                // and sit 1 below. Phase spreads the orbit angles.
                animals.Add(id, new Animal { Id = id, Shark = shark, Hp = shark ? 80 : 10, Home = point, Position = point - Vector3.up * (shark ? 0.65f : 1f), Phase = (float)random.NextDouble() * 6f });
            }
            populated = animals.Count > 0;
        }
        private void Simulate()
        {
            foreach (Animal animal in animals.Values) if (animal.Hp > 0)
            {
                // Idle motion circles Home: a shark sweeps radius 9 at 0.18 rad/s, a fish radius 4
                // at 0.5 rad/s.
                float angle = Time.time * (animal.Shark ? .18f : .5f) + animal.Phase;
                Vector3 target = animal.Home + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (animal.Shark ? 9f : 4f);
                PlayerManager hunted = null;
                // A shark takes the nearest live, connected player who is between 4 below and 0.3
                // above the surface, within 30 of the shark's home, outside caves, over water and
                // in clear view.
                if (animal.Shark && GameManager.players != null)
                    hunted = GameManager.players.Values.Where(p => p != null && !p.dead && !p.disconnected && p.transform.position.y < world.water.position.y + .3f && p.transform.position.y > world.water.position.y - 4f && Vector3.Distance(p.transform.position, animal.Home) < 30f && !CaveNetwork.IsInside(p.transform.position) && FishingSystem.Water(new Vector3(p.transform.position.x, animal.Home.y, p.transform.position.z), 1.4f) && CommunityWeapons.ClearPath(animal.Position, p.transform.position + Vector3.up, p.transform, null)).OrderBy(p => Vector3.SqrMagnitude(p.transform.position - animal.Position)).FirstOrDefault();
                if (hunted != null) { target = hunted.transform.position; target.y = animal.Home.y; }
                // The chase target is flattened to Home height before the depth offset is
                // subtracted. Sharks move 4 units/s, fish 1.5.
                Vector3 next = Vector3.MoveTowards(animal.Position, target - Vector3.up * (animal.Shark ? .65f : 1f), Time.deltaTime * (animal.Shark ? 4f : 1.5f));
                // A step is taken only if it stays over water and no collider lies in between.
                // Mask -5 clears only bit 2, so that one layer is ignored. A blocked animal holds
                // still for the frame.
                if (FishingSystem.Water(new Vector3(next.x, animal.Home.y, next.z), 1.4f) && !Physics.Linecast(animal.Position, next, -5, QueryTriggerInteraction.Ignore)) animal.Position = next;
                // A bite needs 2.7 units, a clear path and 2.5 s since that player's last bite,
                // and deals 12. Because bites is keyed by player, two sharks cannot double the
                // rate.
                if (hunted != null && Vector3.Distance(hunted.transform.position, animal.Position) < 2.7f && CommunityWeapons.ClearPath(animal.Position, hunted.transform.position + Vector3.up, hunted.transform, null) && (!bites.TryGetValue(hunted.id, out float last) || Time.time - last >= 2.5f)) { bites[hunted.id] = Time.time; CommunityWeapons.DamagePlayer(hunted.id, hunted, 12, animal.Position); }
            }
        }
        private void CreateVisual(Animal animal)
        {
            // One tinted copy of the raw fish material is shared by all sharks and destroyed in
            // OnDestroy; fish use the original.
            if (sharkMaterial == null) { sharkMaterial = Instantiate(FishingSystem.RawFish.material); sharkMaterial.color = new Color(.27f, .34f, .40f); }
            animal.Visual = FishingModels.Visual(animal.Shark ? "Reef Shark" : "Coastal Fish", FishingSystem.RawFish.mesh, animal.Shark ? sharkMaterial : FishingSystem.RawFish.material, transform);
            animal.Visual.transform.position = animal.Position; animal.Visual.transform.localScale = animal.Shark ? new Vector3(2.4f,1.6f,3) : Vector3.one * .7f;
        }
        private void Broadcast()
        {
            if (GameManager.players == null) return;
            // Each packet carries the whole table, dead animals included, so clients learn of
            // deaths through Hp 0.
            foreach (PlayerManager player in GameManager.players.Values)
                if (player != null && !player.disconnected && player.id != LocalClient.instance.myId) FishingSystem.Send(player.id, packet => { packet.Write(1); packet.Write(animals.Count); foreach (Animal animal in animals.Values) { packet.Write(animal.Id); packet.Write(animal.Shark); packet.Write(animal.Hp); packet.Write(animal.Position); } });
        }
        internal static void Receive(Packet packet)
        {
            // Only non-owners apply snapshots; the owner's own table is authoritative.
            if (instance == null || LocalClient.serverOwner || World.Instance == null || FishingSystem.RawFish == null) return;
            // The count may not exceed Populate's 18 cap, and the rest must be exactly 21 bytes
            // per animal, or the packet is dropped unread.
            int count = packet.ReadInt(); if (count < 0 || count > 18 || packet.UnreadLength() != count * 21) return;
            List<Animal> snapshot = new List<Animal>();
            for (int i = 0; i < count; i++)
            {
                Animal animal = new Animal { Id = packet.ReadInt(), Shark = packet.ReadBool(), Hp = packet.ReadInt(), Position = packet.ReadVector3() };
                // One bad entry (an id or Hp out of range, an invalid position or a repeated id)
                // discards the whole snapshot before any state changes.
                if (animal.Id < 0 || animal.Id >= 18 || animal.Hp < 0 || animal.Hp > 80 || !PacketSanitizer.ValidVector(animal.Position) || snapshot.Any(v => v.Id == animal.Id)) return;
                snapshot.Add(animal);
            }
            if (instance.world != World.Instance) { instance.Clear(); instance.world = World.Instance; }
            // Animals missing from the snapshot lose their visual and their entry.
            foreach (int id in instance.animals.Keys.Where(id => !snapshot.Any(a => a.Id == id)).ToArray()) { if (instance.animals[id].Visual != null) Destroy(instance.animals[id].Visual); instance.animals.Remove(id); }
            // Existing entries keep their Visual and are updated in place. New ids store the
            // snapshot object itself, and Update builds its visual.
            foreach (Animal animal in snapshot) if (instance.animals.TryGetValue(animal.Id, out Animal current)) { current.Position = animal.Position; current.Hp = animal.Hp; } else instance.animals.Add(animal.Id, animal);
        }
        internal static void Strike(int player, int id)
        {
            // Runs on the server owner for a player's hit request. It quietly ignores dead or
            // unknown animals, players InteractionGuard.TryPlayer rejects, and dead or
            // disconnected players.
            if (!LocalClient.serverOwner || instance == null || !instance.animals.TryGetValue(id, out Animal animal) || animal.Hp <= 0 || !InteractionGuard.TryPlayer(player, out PlayerManager p) || p.dead || p.disconnected) return;
            InventoryItem held = FishingSystem.Held(player); if (held == null || (held.type != InventoryItem.ItemType.Weapon && held.type != InventoryItem.ItemType.Pickaxe && held.type != InventoryItem.ItemType.Axe)) return;
            // Server-side reach is 5 units. Ground between a point one unit above the player and
            // the animal blocks the hit.
            if (Vector3.Distance(p.transform.position, animal.Position) > 5f || Physics.Linecast(p.transform.position + Vector3.up, animal.Position, GameManager.instance.whatIsGround, QueryTriggerInteraction.Ignore)) return;
            // The cooldown is per player and comes from the held item's attackSpeed; only accepted
            // hits refresh it.
            float cooldown = FishingTradeRules.AttackInterval(held.attackSpeed); if (instance.attacks.TryGetValue(player, out float previous) && Time.time - previous < cooldown) return; instance.attacks[player] = Time.time;
            // Damage is clamped to 1..60, so a shark needs at least two hits: 80 - 60 = 20, then
            // 20 - 60 clamps to 0 and drops 3 raw fish at the player. A fish drops 1.
            animal.Hp = Math.Max(0, animal.Hp - Mathf.Clamp(held.attackDamage, 1, 60)); if (animal.Hp == 0) FishingSystem.Drop(FishingSystem.RawFish, animal.Shark ? 3 : 1, p.transform.position + Vector3.up * .5f);
        }
        internal static void TryAttack()
        {
            // Client-side gate: skips while a menu is open, while input is inactive, or before the
            // local cooldown has passed.
            if (instance == null || LocalClient.instance == null || Camera.main == null || OtherInput.Instance == null || OtherInput.Instance.IsAnyMenuOpen() || PlayerInput.Instance == null || !PlayerInput.Instance.active || Time.time < instance.nextLocalAttack) return;
            InventoryItem held = Hotbar.Instance?.currentItem; if (held == null) return;
            Ray ray = new Ray(Camera.main.transform.position, Camera.main.transform.forward);
            // Aiming uses a cone from the camera: within 6 units and a dot product above 0.93,
            // about 21.6 degrees off the view ray. The nearest match wins.
            Animal target = instance.animals.Values.Where(a => a.Hp > 0 && Vector3.Distance(ray.origin, a.Position) < 6f && Vector3.Dot(ray.direction, (a.Position - ray.origin).normalized) > .93f).OrderBy(a => Vector3.SqrMagnitude(a.Position - ray.origin)).FirstOrDefault();
            // The local cooldown starts only when a request is sent, so swinging at nothing costs
            // nothing. Strike still checks reach and cooldown on the server.
            if (target != null) { instance.nextLocalAttack = Time.time + FishingTradeRules.AttackInterval(held.attackSpeed); FishingSystem.SendRequest(3, target.Id, Vector3.zero); }
        }
    }
    /// <summary>
    /// Runs after every UseInventory.Use. Only weapons, pickaxes and axes try to hit an animal, the
    /// same item types Strike accepts.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(UseInventory), "Use")] internal static class AquaticAttackPatch { private static void Postfix(InventoryItem ___currentItem) { if (___currentItem != null && (___currentItem.type == InventoryItem.ItemType.Weapon || ___currentItem.type == InventoryItem.ItemType.Pickaxe || ___currentItem.type == InventoryItem.ItemType.Axe)) AquaticLife.TryAttack(); } }
}
