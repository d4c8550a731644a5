/*
 * Intercepts three server-side handlers for client hit and build requests with Harmony prefixes.
 * Each prefix reads the packet's fields, clamps or rejects them, and swaps in a freshly written
 * packet with the same field order, so the game's own handler then reads the cleaned values.
 * Returning false from a prefix makes Harmony skip the handler, which drops the request; returning
 * true lets the handler run on the replacement. When the validation setting is off, every prefix
 * passes packets through unchanged, and any exception while reading drops the packet with a
 * warning.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class PacketSanitizer
    {
        internal static bool ValidFloat(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Rejects NaN and infinite components and any coordinate whose magnitude reaches 10,000,
        /// so both 10000 and -10000 fail.
        /// </summary>
        internal static bool ValidVector(Vector3 value)
        {
            return ValidFloat(value.x) && ValidFloat(value.y) && ValidFloat(value.z)
                && Mathf.Abs(value.x) < 10_000f && Mathf.Abs(value.y) < 10_000f && Mathf.Abs(value.z) < 10_000f;
        }

        /// <summary>
        /// Writes the fields in exactly the order the mob-damage prefix reads them; changing the
        /// order or the types here breaks the handler that reads the replacement.
        /// </summary>
        internal static Packet RebuildMobHit(
            int mobId, int damage, float sharpness, int effect, Vector3 position, int weaponType)
        {
            Packet sanitized = new Packet();
            sanitized.Write(mobId);
            sanitized.Write(damage);
            sanitized.Write(sharpness);
            sanitized.Write(effect);
            sanitized.Write(position);
            sanitized.Write(weaponType);
            sanitized.ToArray();
            return sanitized;
        }

        /// <summary>
        /// Field order mirrors the resource prefix's reads, with damage before the object id.
        /// </summary>
        internal static Packet RebuildResourceHit(int damage, int objectId, int effect, Vector3 position, int weaponType)
        {
            Packet sanitized = new Packet();
            sanitized.Write(damage);
            sanitized.Write(objectId);
            sanitized.Write(effect);
            sanitized.Write(position);
            sanitized.Write(weaponType);
            sanitized.ToArray();
            return sanitized;
        }

        internal static Packet RebuildBuild(int itemId, Vector3 position, int rotation)
        {
            Packet sanitized = new Packet();
            sanitized.Write(itemId);
            sanitized.Write(position);
            sanitized.Write(rotation);
            sanitized.ToArray();
            return sanitized;
        }
    }

    [HarmonyPatch(typeof(ServerHandle), "PlayerDamageMob")]
    internal static class ValidateMobDamagePacketPatch
    {
        /// <summary>
        /// Within this distance, compared as a squared length of 64, the facing-angle check is
        /// skipped.
        /// </summary>
        private const float MeleeExemptDistance = 8f;

        private static bool Prefix(int fromClient, ref Packet packet)
        {
            if (!Plugin.Settings.EnableServerValidation.Value) return true;
            try
            {
                int mobId = packet.ReadInt();
                int damage = packet.ReadInt();
                float sharpness = packet.ReadFloat();
                int effect = packet.ReadInt();
                Vector3 position = packet.ReadVector3();
                int weaponType = packet.ReadInt();
                // Negative damage becomes 0, and the cap is at least 1 even if the setting is 0 or
                // negative.
                damage = Mathf.Clamp(damage, 0, Mathf.Max(1, Plugin.Settings.MaxClientMobDamage.Value));
                if (!PacketSanitizer.ValidFloat(sharpness)) sharpness = 0f;
                sharpness = Mathf.Clamp(sharpness, -10f, 100f);
                effect = Mathf.Clamp(effect, 0, 16);
                weaponType = Mathf.Clamp(weaponType, -1, 2);
                // A bad position is replaced by the origin rather than rejecting the hit.
                if (!PacketSanitizer.ValidVector(position)) position = Vector3.zero;
                // The packet is dropped when the sender or mob cannot be resolved, so the handler
                // never acts on an unknown id.
                if (!InteractionGuard.TryPlayer(fromClient, out var player) ||
                    MobManager.Instance?.mobs == null ||
                    !MobManager.Instance.mobs.TryGetValue(mobId, out var mob) ||
                    mob == null || mob.GetComponent<HitableMob>() == null)
                    return false;
                // Hits from implausibly far away deal no damage.
                if (Vector3.Distance(player.transform.position, mob.transform.position) > 140f)
                    damage = 0;
                else
                {
                // Aim validation reduces spoofed reach/snap but cannot prove an
                // independent server ray, so values above 25° receive no extra protection.
                float aim = Mathf.Clamp(Plugin.Settings.AimAssistAngle.Value, 0f, 25f);
                if (aim > 0.01f && player.transform != null)
                {
                    Vector3 direction = mob.transform.position - player.transform.position;
                    if (direction.sqrMagnitude > MeleeExemptDistance * MeleeExemptDistance)
                    {
                        float angle = Vector3.Angle(player.transform.forward, direction.normalized);
                        if (angle > aim)
                        {
                            // The penalty grows with how far the aim is past the allowed cone and
                            // reaches its full strength at three times the allowed angle; for aim
                            // 10° and angle 25°, violation is 15/20 = 0.75, squared 0.5625, so
                            // soft is 1 − 0.65 × 0.5625 ≈ 0.634 and 40 damage becomes 25.
                            float violation = Mathf.Clamp01((angle - aim) / (aim * 2f));
                            float soft = Mathf.Lerp(1f, 0.35f, violation * violation);
                            // A hit that reaches this point still deals at least 1, even if the
                            // clamped damage was 0.
                            damage = Mathf.Max(1, Mathf.RoundToInt(damage * soft));
                        }
                    }
                }
                }
                packet = PacketSanitizer.RebuildMobHit(mobId, damage, sharpness, effect, position, weaponType);
                return true;
            }
            catch
            {
                Plugin.Log.LogWarning($"Rejected malformed mob damage packet from client {fromClient}");
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(ServerHandle), "PlayerHitObject")]
    internal static class ValidateResourceDamagePacketPatch
    {
        private const float MaxResourceInteractionDistance = 25f;

        private static bool Prefix(int fromClient, ref Packet packet)
        {
            if (!Plugin.Settings.EnableServerValidation.Value) return true;
            try
            {
                int damage = packet.ReadInt();
                int objectId = packet.ReadInt();
                int effect = packet.ReadInt();
                Vector3 position = packet.ReadVector3();
                int weaponType = packet.ReadInt();
                // Same clamp rule as mob damage, using the resource cap.
                damage = Mathf.Clamp(damage, 0, Mathf.Max(1, Plugin.Settings.MaxClientResourceDamage.Value));
                effect = Mathf.Clamp(effect, 0, 16);
                weaponType = Mathf.Clamp(weaponType, -1, 2);
                if (!PacketSanitizer.ValidVector(position)) position = Vector3.zero;
                // An unknown sender or object id, or an object without a Hitable component, drops
                // the packet.
                if (!InteractionGuard.TryPlayer(fromClient, out var player) ||
                    ResourceManager.Instance?.list == null ||
                    !ResourceManager.Instance.list.TryGetValue(objectId, out var resource) ||
                    resource == null || resource.GetComponent<Hitable>() == null)
                    return false;
                // Hits on resources out of reach deal no damage.
                if (Vector3.Distance(player.transform.position, resource.transform.position) > MaxResourceInteractionDistance)
                    damage = 0;
                packet = PacketSanitizer.RebuildResourceHit(damage, objectId, effect, position, weaponType);
                return true;
            }
            catch
            {
                Plugin.Log.LogWarning($"Rejected malformed resource packet from client {fromClient}");
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(ServerHandle), "RequestBuild")]
    internal static class ValidateBuildPacketPatch
    {
        private const float MaxBuildDistance = 20f;

        private static bool Prefix(int fromClient, ref Packet packet)
        {
            if (!Plugin.Settings.EnableServerValidation.Value) return true;
            try
            {
                int itemId = packet.ReadInt();
                Vector3 position = packet.ReadVector3();
                int rotation = packet.ReadInt();
                // Builds are rejected outright, not clamped, when the position is invalid or the
                // item id is unknown or not buildable.
                if (!PacketSanitizer.ValidVector(position) ||
                    ItemManager.Instance?.allItems == null ||
                    !ItemManager.Instance.allItems.TryGetValue(itemId, out var item) ||
                    item == null || !item.buildable)
                    return false;
                // The reach check runs only when the sender is found in GameManager.players;
                // otherwise the build passes without it.
                if (GameManager.players.TryGetValue(fromClient, out PlayerManager player)
                    && player != null && Vector3.Distance(player.transform.position, position) > MaxBuildDistance)
                    return false;
                // Normalizes into 0–359 for negative inputs too: -90 % 360 is -90, plus 360 is
                // 270, and 270 % 360 stays 270; 450 becomes 90.
                rotation = ((rotation % 360) + 360) % 360;
                packet = PacketSanitizer.RebuildBuild(itemId, position, rotation);
                return true;
            }
            catch
            {
                Plugin.Log.LogWarning($"Rejected malformed build packet from client {fromClient}");
                return false;
            }
        }
    }
}
