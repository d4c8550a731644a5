/*
 * Carries biome monster warning telegraphs and player slow and damage-over-time conditions from
 * the host to clients over two custom packet ids, and hooks the game's mob spawning, attack, speed
 * and projectile code through Harmony. The host calls Send, Slow and Dot. Clients route incoming
 * packets to the Receive methods through handlers registered when client data is initialized.
 * TickAt runs on the host, applying each tracked player's biome damage at most once a second. The
 * speed patch multiplies the player's speed by the shared SlowFactor while SlowUntil lies in the
 * future.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks;
using UnityEngine;
namespace MuckReforged
{
    internal static class BiomeMonsterWarnings
    {
        /// <summary>
        /// Packet id shared by Send and the client handler registered in
        /// BiomePlayerConditionSyncPatch.
        /// </summary>
        internal const int Sync = 268;
        /// <summary>
        /// Writes an int, two Vector3s, an int and a float, which is 4 + 12 + 12 + 4 + 4 = 36
        /// bytes, the exact length Receive accepts; the host's own id is passed as the first
        /// argument of the reflected SendTCPDataToAll.
        /// </summary>
        internal static void Send(int id, Vector3 point, Vector3 direction, int phase, float remaining)
        {
            if (!LocalClient.serverOwner || LocalClient.instance == null) return;
            using (Packet packet = new Packet(Sync))
            {
                packet.Write(id); packet.Write(point); packet.Write(direction);
                packet.Write(phase); packet.Write(remaining);
                AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll",
                    new Type[] { typeof(int), typeof(Packet) })
                    .Invoke(null, new object[] { LocalClient.instance.myId, packet });
            }
        }
        internal static void Receive(Packet packet)
        {
            if (LocalClient.serverOwner) return;
            try
            {
                // Any other payload size is dropped before reading, so a short or padded packet
                // never reaches the reads.
                if (packet.UnreadLength() != 36) return;
                int id = packet.ReadInt();
                Vector3 point = packet.ReadVector3();
                Vector3 direction = packet.ReadVector3();
                int phase = packet.ReadInt();
                float remaining = packet.ReadFloat();
                // The direction must be horizontal (|y| ≤ 0.01) with squared length between 0.8
                // and 1.2, and the remaining time must be finite and between 0 and 6 seconds.
                if (!PacketSanitizer.ValidVector(point) || !PacketSanitizer.ValidVector(direction)
                    || Mathf.Abs(direction.y) > .01f || direction.sqrMagnitude < .80f
                    || direction.sqrMagnitude > 1.20f || !BiomeLayout.Finite(remaining)
                    || remaining < 0f || remaining > 6f) return;
                // The mob must exist locally and stand within 80 units of the warned point.
                if (MobManager.Instance?.mobs == null || !MobManager.Instance.mobs.TryGetValue(id, out Mob mob)
                    || mob == null || Vector3.Distance(point, mob.transform.position) > 80f) return;
                BiomeMonster behavior = mob.GetComponent<BiomeMonster>();
                // Valid phases run from 0 to 1 + Pulses; with 2 pulses that is 0 through 3.
                if (behavior == null || phase < 0 || phase > 1 + behavior.Trait.Pulses) return;
                behavior.Warning(point, direction, phase, remaining);
            }
            catch (Exception) { }
        }
    }
    internal static class BiomePlayerConditions
    {
        internal const int Sync = 267;
        /// <summary>
        /// Per-player damage-over-time entry: Until ends it, Next is the time of the next tick, and
        /// Source is where the player stood at the last Dot call.
        /// </summary>
        private sealed class DotState {
            internal int Id, Damage;
            internal ExpansionBiome Biome;
            internal float Until, Next;
            internal Vector3 Source;
        }
        /// <summary>
        /// Keyed by player id and filled only on the host.
        /// </summary>
        private static readonly Dictionary<int, DotState> Dots = new Dictionary<int, DotState>();
        internal static float SlowUntil;
        internal static float SlowFactor = 1f;
        internal static int AppliedTicks, LastTickDamage;
        /// <summary>
        /// On the host the local player's slow is applied directly; any other player gets an 8-byte
        /// packet sent only to them. While a slow is still active, the lower factor is kept and the
        /// end time only moves later. Example: 0.7 until t=10, then at t=8 a call with 0.9 for 5 s
        /// keeps 0.7 and sets the end to 13.
        /// </summary>
        internal static void Slow(int id, float factor, float seconds)
        {
            if (!LocalClient.serverOwner) return;
            if (id == LocalClient.instance?.myId)
            {
                SlowFactor = Time.time >= SlowUntil ? factor : Mathf.Min(SlowFactor, factor);
                SlowUntil = Mathf.Max(SlowUntil, Time.time + seconds);
                return;
            }
            using (Packet packet = new Packet(Sync))
            {
                packet.Write(factor); packet.Write(seconds);
                AccessTools.Method(typeof(ServerSend), "SendTCPData",
                    new Type[] { typeof(int), typeof(Packet) }).Invoke(null, new object[] { id, packet });
            }
        }
        internal static void Receive(Packet packet)
        {
            if (LocalClient.serverOwner) return;
            try
            {
                // Two floats, 8 bytes; the factor must be within 0.5..1 and the duration within
                // (0, 5] seconds.
                if (packet.UnreadLength() != 8) return;
                float factor = packet.ReadFloat(), seconds = packet.ReadFloat();
                if (!BiomeLayout.Finite(factor) || !BiomeLayout.Finite(seconds)
                    || factor < .5f || factor > 1f || seconds <= 0f || seconds > 5f) return;
                SlowFactor = Time.time < SlowUntil ? Mathf.Min(SlowFactor, factor) : factor;
                SlowUntil = Mathf.Max(SlowUntil, Time.time + seconds);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// An explicit damage is clamped to 1..8; otherwise Swamp deals 6 and other biomes 8. A new
        /// entry first ticks one second after creation.
        /// </summary>
        internal static void Dot(PlayerManager player, ExpansionBiome biome, float seconds, int damage = 0)
        {
            if (!LocalClient.serverOwner || !BiomeSpawnPolicy.Live(player)
                || SaveCheckpointSafety.MutationsBlocked) return;
            damage = damage > 0 ? Mathf.Clamp(damage, 1, 8)
                : biome == ExpansionBiome.Swamp ? 6 : 8;
            if (!Dots.TryGetValue(player.id, out DotState state))
                Dots[player.id] = state = new DotState { Id = player.id, Next = Time.time + 1f };
            // The biome and damage are replaced only when the old entry has expired or the new
            // damage is higher, so a weaker source cannot lower an active one.
            if (state.Until <= Time.time || damage > state.Damage)
            {
                state.Biome = biome; state.Damage = damage;
            }
            // The minimum of 1.05 s lets a fresh entry outlive its first tick at +1 s; a call with
            // 0.5 s still lasts until +1.05.
            state.Until = Mathf.Max(state.Until, Time.time + Mathf.Clamp(seconds, 1.05f, 4f));
            state.Source = player.transform.position;
        }
        internal static void Tick() { TickAt(Time.time); }
        internal static void TickAt(float now)
        {
            // Leaving the Playing state or lacking built biomes clears all conditions.
            if (GameManager.state != GameManager.GameState.Playing || !BiomeExpansion.Built)
            { Reset(); return; }
            // This runs on clients too, before the host-only check, so received slows expire there
            // as well.
            if (Time.time >= SlowUntil) SlowFactor = 1f;
            if (!LocalClient.serverOwner || SaveCheckpointSafety.MutationsBlocked) return;
            // Iterates a snapshot because entries are removed inside the loop.
            foreach (var pair in Dots.ToArray())
            {
                DotState state = pair.Value;
                if (now > state.Until || GameManager.players == null
                    || !GameManager.players.TryGetValue(state.Id, out PlayerManager player)
                    || player == null || player.dead || player.disconnected)
                {
                    Dots.Remove(pair.Key); continue;
                }
                // Next is advanced from the current time, giving at most one tick per second per
                // player.
                if (now < state.Next) continue;
                state.Next = now + 1f;
                LastTickDamage = BiomeEnvironment.Damage(player, state.Biome, state.Source, state.Damage);
                // AppliedTicks counts only ticks where BiomeEnvironment.Damage returned a positive
                // amount.
                if (LastTickDamage > 0) AppliedTicks++;
            }
        }
        internal static void Reset() { Dots.Clear(); SlowUntil = 0f; SlowFactor = 1f; AppliedTicks = LastTickDamage = 0; }
    }
    [HarmonyPatch(typeof(MobSpawner), "Awake")]
    internal static class BiomeMobRegistryPatch
    {
        /// <summary>
        /// Priority.Last runs this postfix after other patches on Awake.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MobSpawner __instance) => BiomeMonsterCatalog.Install(__instance);
    }
    [HarmonyPatch(typeof(Mob), "Attack")]
    internal static class BiomeTraitAttackLockPatch
    {
        /// <summary>
        /// Returning false skips the original Attack while a special move is busy; a mob without
        /// BiomeMonster yields null, which is not true, so it attacks normally.
        /// </summary>
        private static bool Prefix(Mob __instance) => __instance.GetComponent<BiomeMonster>()?.SpecialBusy != true;
    }
    [HarmonyPatch(typeof(ServerSend), "MobAttack")]
    internal static class BiomeTraitAttackMessageLockPatch
    {
        /// <summary>
        /// Blocks the attack message for the same busy mobs, looked up by id.
        /// </summary>
        private static bool Prefix(int mobId) => !(MobManager.Instance?.mobs != null && MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob) && mob != null && mob.GetComponent<BiomeMonster>()?.SpecialBusy == true);
    }
    [HarmonyPatch(typeof(MobSpawner), "ServerSpawnNewMob")]
    internal static class BiomeMobHostSelectionPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ref Vector3 pos, ref int mobType) => BiomeSpawnPolicy.Prepare(ref pos, ref mobType);
    }
    [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
    internal static class BiomePlayerConditionSyncPatch
    {
        private static void Postfix()
        {
            LocalClient.packetHandlers[BiomePlayerConditions.Sync] =
                new LocalClient.PacketHandler(BiomePlayerConditions.Receive);
            LocalClient.packetHandlers[BiomeMonsterWarnings.Sync] =
                new LocalClient.PacketHandler(BiomeMonsterWarnings.Receive);
        }
    }
    [HarmonyPatch(typeof(PowerupInventory), "GetSpeedMultiplier")]
    internal static class BiomePlayerSlowPatch
    {
        private static void Postfix(int[] playerPowerups, ref float __result)
        {
            // Applies only to calls made with a null powerup array; a result of 1.2 under a 0.7
            // slow becomes 0.84.
            if (playerPowerups == null && GameManager.state == GameManager.GameState.Playing
                && Time.time < BiomePlayerConditions.SlowUntil) __result *= BiomePlayerConditions.SlowFactor;
        }
    }
    [HarmonyPatch(typeof(MobZone), "LocalSpawnEntity")]
    internal static class BiomeMobZoneSelectionPatch
    {
        private static void Prefix(Vector3 pos, ref int mobType)
        {
            if (!BiomeSpawnPolicy.Enabled) return;
            // Uses the policy's target player, or else the nearest player at any distance, and
            // swaps hostile types for that player's standing biome.
            PlayerManager player = BiomeSpawnPolicy.Player(BiomeSpawnPolicy.Target)
                ?? BiomeSpawnPolicy.Nearest(pos, float.PositiveInfinity);
            if (player != null && BiomeSpawnPolicy.Hostile(mobType))
                mobType = BiomeSpawnPolicy.TypeFor(mobType, BiomeSpawnPolicy.StandingBiome(player));
        }
    }
    [HarmonyPatch(typeof(ServerSend), "MobZoneSpawn")]
    internal static class BiomeMobZoneTypeSyncPatch
    {
        private static void Prefix(int mobId, ref int mobType)
        {
            // On the host, an outgoing spawn message carries the spawned mob's catalog type, so
            // clients create the same biome variant the host substituted.
            if (LocalClient.serverOwner && MobManager.Instance?.mobs != null
                && MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob) && mob != null
                && BiomeMonsterCatalog.TryGet(mob.mobType?.id ?? -1, out BiomeMonsterDefinition _))
                mobType = mob.mobType.id;
        }
    }
    [HarmonyPatch(typeof(ProjectileController), "SpawnMobProjectile")]
    internal static class BogGolemBoulderDamagePatch
    {
        /// <summary>
        /// Scales damage by the catalog DamageFactor and rounds; mobs outside the catalog keep
        /// their damage, and 10 at factor 1.5 becomes 15.
        /// </summary>
        internal static int Boost(int damage, int mobObjectId)
        {
            if (!(MobManager.Instance?.mobs != null
                && MobManager.Instance.mobs.TryGetValue(mobObjectId, out Mob mob)
                && mob != null && BiomeMonsterCatalog.TryGet(mob.mobType?.id ?? -1,
                    out BiomeMonsterDefinition definition))) return damage;
            return Mathf.RoundToInt(damage * definition.DamageFactor);
        }
        /// <summary>
        /// Before each call to the EnemyProjectile damage setter, loads argument 5 and calls Boost,
        /// which takes the damage already on the stack and returns the replacement value.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction>
            Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var setter = AccessTools.PropertySetter(typeof(EnemyProjectile), "damage");
            int patched = 0;
            foreach (CodeInstruction code in instructions)
            {
                if (code.Calls(setter))
                {
                    var argument = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_S, (byte)5);
                    // Labels and exception blocks move to the inserted first instruction so jumps
                    // to the setter also run Boost.
                    argument.labels.AddRange(code.labels); code.labels.Clear();
                    argument.blocks.AddRange(code.blocks); code.blocks.Clear();
                    yield return argument;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                        AccessTools.Method(typeof(BogGolemBoulderDamagePatch), nameof(Boost)));
                    patched++;
                }
                yield return code;
            }
            // Requires exactly one setter call; any other count throws once enumeration finishes,
            // failing the patch.
            if (patched != 1) throw new InvalidOperationException(
                "Native boulder damage assignment unavailable: " + patched);
        }
    }
}
