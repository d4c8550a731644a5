/*
 * Adds custom weapons to the game through Harmony patches on its item-use, melee, equip,
 * packet-setup and mob-damage handlers. When the hotbar item is one of these weapons, item use is
 * sent to CommunityWeapons.LocalUse and the melee hitbox is skipped. The server records each
 * client's held id from WeaponInHand packets and drops that client's own mob-damage packets unless
 * CommunityWeapons.ApplyingDamage is set. CommunityWeapons state is reset whenever
 * GameManager.instance changes or GameManager.Awake runs. Thrown charges fly under gravity and
 * explode once on the server owner. Weapon models are built at runtime from Unity primitives
 * coloured from a four-texel atlas.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// The class-level HarmonyPatch names the target that the reverse patch below copies.
    /// </summary>
    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.PlayerDamageMob))]
    internal static class CommittedCommunityMobDamage
    {
        /// <summary>
        /// Harmony swaps in the body of ServerHandle.PlayerDamageMob, so calling Apply runs that
        /// damage logic directly; the throw only runs if that binding never happened.
        /// </summary>
        [HarmonyReversePatch]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Apply(int fromClient, Packet packet)
        {
            throw new NotImplementedException("Harmony must bind the original server mob-damage body.");
        }
    }

    internal sealed class CommunityWeaponRuntime : MonoBehaviour
    {
        private GameManager previous;
        private void Awake() { previous = GameManager.instance; }
        /// <summary>
        /// Awake stores the starting GameManager, so the first frame does not reset; any later swap
        /// of the instance clears the weapon state once.
        /// </summary>
        private void Update()
        {
            CommunityWeapons.TickPending();
            if (previous == GameManager.instance) return;
            previous = GameManager.instance;
            CommunityWeapons.Reset();
        }
    }

    internal sealed class CommunityDynamiteCharge : MonoBehaviour
    {
        internal int Id;
        internal int Owner;
        internal bool Hostile;
        internal bool Authority;
        internal Vector3 Velocity;
        private float age;
        private bool stopped;
        private bool exploded;

        /// <summary>
        /// Flight is stepped by hand in FixedUpdate: move along Velocity, stop on the first surface
        /// hit, and explode or despawn based on age.
        /// </summary>
        private void FixedUpdate()
        {
            if (exploded) return;
            age += Time.fixedDeltaTime;
            if (!stopped)
            {
                var step = Velocity * Time.fixedDeltaTime;
                // The mask ~4 leaves out layer 2, Unity's Ignore Raycast layer. The ray reaches
                // 0.08 past this step so the charge does not tunnel into a surface. Players and
                // mobs are filtered out, so charges pass through them. With no hit, FirstOrDefault
                // returns a default RaycastHit whose collider is null.
                var hit = Physics.RaycastAll(transform.position, step.normalized, step.magnitude + .08f, ~4,
                    QueryTriggerInteraction.Ignore).Where(h => h.collider.GetComponentInParent<PlayerManager>() == null
                        && h.collider.GetComponentInParent<Mob>() == null).OrderBy(h => h.distance).FirstOrDefault();
                if (hit.collider != null)
                {
                    // Pushing 0.12 along the surface normal keeps the resting charge from sinking
                    // into the geometry.
                    transform.position = hit.point + hit.normal * 0.12f;
                    stopped = true;
                }
                else
                {
                    // Explicit Euler: the move uses the old velocity and gravity is added
                    // afterwards. At a 0.02 s step and 10 m/s, the charge moves 0.2 m and the ray
                    // is 0.28 m long.
                    transform.position += step;
                    Velocity += Physics.gravity * Time.fixedDeltaTime;
                }
                transform.Rotate(160 * Time.fixedDeltaTime, 0, 0);
            }
            // Only an authoritative copy on the server owner explodes, at 2.2 s. Any other copy,
            // including an authoritative one on a non-owner, is destroyed at 5 s without
            // exploding.
            if (Authority && LocalClient.serverOwner && age >= 2.2f)
            {
                exploded = true;
                // The finally destroys the object even if Explode throws; exploded is set first so
                // later ticks cannot trigger Explode again.
                try { CommunityWeapons.Explode(this); }
                finally { Destroy(gameObject); }
            }
            else if (age > 5) Destroy(gameObject);
        }
    }

    internal static class CommunityWeaponModels
    {
        private static Material material;
        private static Material flash;
        internal static Material Material
        {
            get
            {
                // Unity's bool check also rebuilds the material if it has been destroyed.
                if (material) return material;
                // Point filtering and clamping keep each of the four texels a flat, unblended
                // colour.
                var atlas = new Texture2D(4, 1) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                atlas.SetPixels(new[]
                {
                    new Color(0.27f, 0.12f, 0.05f), new Color(0.32f, 0.35f, 0.38f),
                    new Color(0.78f, 0.10f, 0.06f), new Color(0.92f, 0.74f, 0.32f)
                });
                atlas.Apply();
                material = new Material(Shader.Find("Standard")) { mainTexture = atlas, name = "Community weapon atlas" };
                UnityEngine.Object.DontDestroyOnLoad(atlas);
                UnityEngine.Object.DontDestroyOnLoad(material);
                return material;
            }
        }
        internal static Material Flash
        {
            get
            {
                if (!flash)
                {
                    flash = new Material(Shader.Find("Unlit/Color")) { color = new Color(1f, .55f, .08f) };
                    UnityEngine.Object.DontDestroyOnLoad(flash);
                }
                return flash;
            }
        }
        /// <summary>
        /// The mesh is assembled from primitives. kind 2 gives three cylinders side by side on a
        /// cube. Any other kind gives a stock-and-barrel shape whose length is 0.5 for kind 0 and
        /// 1.1 otherwise.
        /// </summary>
        internal static Mesh Mesh(int kind)
        {
            var parts = new List<CombineInstance>();
            var meshes = new List<Mesh>();
            Action<PrimitiveType, Vector3, Vector3, Vector3, int> add = (type, pos, scale, rot, color) =>
            {
                var primitive = GameObject.CreatePrimitive(type);
                // Copying the primitive's shared mesh keeps the UV change from altering Unity's
                // built-in primitive.
                var mesh = UnityEngine.Object.Instantiate(primitive.GetComponent<MeshFilter>().sharedMesh);
                // Every vertex gets the centre of one texel: color 2 gives u = 2.5/4 = 0.625, the
                // third (red) texel.
                mesh.uv = Enumerable.Repeat(new Vector2((color + .5f) / 4f, .5f), mesh.vertexCount).ToArray();
                meshes.Add(mesh);
                parts.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(pos, Quaternion.Euler(rot), scale) });
                // CreatePrimitive makes a whole GameObject with a collider, so it is destroyed
                // right after its mesh is copied.
                UnityEngine.Object.DestroyImmediate(primitive);
            };
            if (kind == 2)
            {
                for (var x = -1; x <= 1; x++) add(PrimitiveType.Cylinder, new Vector3(x * .10f, 0, 0), new Vector3(.10f, .19f, .10f), Vector3.zero, 2);
                add(PrimitiveType.Cube, Vector3.zero, new Vector3(.32f, .060f, .12f), Vector3.zero, 0);
                add(PrimitiveType.Cylinder, new Vector3(0, .23f, 0), new Vector3(.025f, .055f, .025f), new Vector3(0, 0, -20), 3);
            }
            else
            {
                var length = kind == 0 ? .50f : 1.10f;
                add(PrimitiveType.Cube, new Vector3(0, -.07f, length * .15f), new Vector3(.12f, .10f, length * .85f), Vector3.zero, 0);
                add(PrimitiveType.Cylinder, new Vector3(0, .025f, length * .3f), new Vector3(.09f, length * .5f, .09f), new Vector3(90, 0, 0), 1);
                add(PrimitiveType.Cube, new Vector3(0, -.17f, -.12f), new Vector3(.11f, .27f, kind == 0 ? .12f : .32f), new Vector3(-20, 0, 0), 0);
                add(PrimitiveType.Cube, new Vector3(.07f, .04f, -.08f), new Vector3(.025f, .12f, .04f), new Vector3(0, 0, -25), 3);
                add(PrimitiveType.Cube, new Vector3(0, -.16f, .04f), new Vector3(.035f, .08f, .025f), new Vector3(-20, 0, 0), 3);
                add(PrimitiveType.Cube, new Vector3(0, .083f, length * .7f), new Vector3(.025f, .05f, .035f), Vector3.zero, 1);
            }
            var combined = new Mesh { name = "Community weapon model " + kind };
            // Passing true merges everything into one submesh with the transforms baked in, so one
            // material covers it. After that the temporary copies are no longer needed and are
            // destroyed.
            combined.CombineMeshes(parts.ToArray(), true);
            combined.RecalculateBounds();
            foreach (var mesh in meshes) UnityEngine.Object.DestroyImmediate(mesh);
            UnityEngine.Object.DontDestroyOnLoad(combined);
            return combined;
        }
        internal static Sprite Icon(Mesh mesh)
        {
            var clone = UnityEngine.Object.Instantiate(mesh);
            // A clone is scaled up five times for the icon so the shared weapon mesh stays
            // unchanged. The clone is destroyed in finally even if the reflected call throws.
            clone.vertices = clone.vertices.Select(v => v * 5f).ToArray();
            clone.RecalculateBounds();
            try { return (Sprite)AccessTools.Method(typeof(BedRegistry), "CreateIcon").Invoke(null, new object[] { clone, Material }); }
            finally { UnityEngine.Object.DestroyImmediate(clone); }
        }
    }

    [HarmonyPatch(typeof(UseInventory), nameof(UseInventory.Use))]
    internal static class CommunityWeaponUsePatch
    {
        private static bool Prefix()
        {
            // A missing hotbar or item maps to -1 and is passed to IsWeapon. Returning false skips
            // the game's own Use.
            if (!CommunityWeapons.IsWeapon(Hotbar.Instance?.currentItem?.id ?? -1)) return true;
            CommunityWeapons.LocalUse();
            return false;
        }
    }

    [HarmonyPatch(typeof(HitBox), nameof(HitBox.UseHitbox))]
    internal static class CommunityWeaponNoMeleePatch
    {
        private static bool Prefix() => !CommunityWeapons.IsWeapon(Hotbar.Instance?.currentItem?.id ?? -1);
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.WeaponInHand))]
    internal static class CommunityWeaponEquipPatch
    {
        private static void Prefix(int fromClient, Packet packet)
        {
            // At least four bytes, the size of an int, must remain before the held item id is
            // read.
            if (packet.UnreadLength() >= 4) CommunityWeapons.RecordHeld(fromClient, packet.ReadInt(false));
        }
    }

    [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.PlayerDamageMob))]
    internal static class CommunityWeaponRejectClientDamage
    {
        /// <summary>
        /// Running first lets this prefix block the damage packet before other prefixes act. The
        /// packet goes through only when the server is applying damage itself or the client holds
        /// no custom weapon.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(int fromClient)
        {
            return CommunityWeapons.ApplyingDamage || !CommunityWeapons.IsWeapon(CommunityWeapons.Held(fromClient));
        }
    }

    [HarmonyPatch(typeof(Server), nameof(Server.InitializeServerPackets))]
    internal static class CommunityWeaponServerPackets
    {
        /// <summary>
        /// Runs after the game fills its handler table, so the custom request id is added or
        /// replaces an existing entry.
        /// </summary>
        private static void Postfix() => Server.PacketHandlers[CommunityWeapons.RequestPacket] = CommunityWeapons.ReceiveRequest;
    }

    [HarmonyPatch(typeof(LocalClient), nameof(LocalClient.InitializeClientData))]
    internal static class CommunityWeaponClientPackets
    {
        private static void Postfix() => LocalClient.packetHandlers[CommunityWeapons.SyncPacket] = CommunityWeapons.ReceiveSync;
    }

    [HarmonyPatch(typeof(GameManager), nameof(GameManager.Awake))]
    internal static class CommunityWeaponReset
    {
        private static void Prefix() => CommunityWeapons.Reset();
    }
}
