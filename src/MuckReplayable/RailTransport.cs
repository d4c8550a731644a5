/*
 * Lets players place rails and ride carts, records who rides each cart, and freezes the rider's
 * own controls while mounted; the route movement itself sits in RailTransport. Placed pieces join
 * RailTransport.Pieces when enabled or when BuildItem finishes, and the placement preview snaps to
 * the ends of aligned rails. Each frame the controller first runs RailTransport.Tick, then handles
 * exit keys and drops stale mounts, and in LateUpdate pins every rider's body to their cart. A set
 * of pure functions turns a wallet and a price into rainbow chest costs, guarantees and tier
 * weights. A marker component recolours the chest's edging strips through the hue wheel.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace MuckReforged
{
    // Physical-only occupant tracking for placed rails and carts.
    internal sealed class RailPiece : MonoBehaviour
    {
        /// <summary>
        /// Marks a piece as a cart rather than a track segment: only carts seat riders, and only
        /// non-cart pieces act as snap targets.
        /// </summary>
        public bool Cart;
        internal int Id => GetComponent<Hitable>().GetId();
        /// <summary>
        /// A Rider below zero means the cart is empty; the controller and LateUpdate both test
        /// Rider &lt; 0.
        /// </summary>
        internal int Rider = -1, ExitRider = -1;
        /// <summary>
        /// LastSync is compared with Time.unscaledTime, so clients must stamp it from unscaled time
        /// when sync data arrives.
        /// </summary>
        internal float Throttle, Speed, LastInput, LastSync;
        internal Vector3 BoardPoint, ExitPosition;
        void OnEnable()
        {
            // BuildItem enables pieces asynchronously. Do not trust the transient component list in
            // InitNewObject; the gameplay patch registers placed rails after activation completes.
            if (GetComponent<BuildInfo>() != null) RailTransport.Pieces.Add(this);
        }

        /// <summary>
        /// Removes the piece from RailTransport's tracking whenever it is deactivated or destroyed.
        /// </summary>
        void OnDisable() => RailTransport.Removed(this);
    }

    internal sealed class RailCartInteract : MonoBehaviour, Interactable
    {
        public void Interact()
        {
            var rail = GetComponentInParent<RailPiece>();
            // Sends 1 when this cart is already the local player's cart and 0 otherwise, so the
            // same Interact call both mounts and dismounts.
            if (rail != null) RailTransport.RequestLocal(rail.Id, RailTransport.LocalCart == rail ? 1 : 0);
        }
        public string GetName() => "Ride minecart\n<size=50%>Forward/back: drive | Interact/jump: exit</size>";
        /// <summary>
        /// The remaining Interactable members do nothing; all cart interaction goes through
        /// Interact.
        /// </summary>
        public bool IsStarted() => false;
        public void LocalExecute() { }
        public void AllExecute() { }
        public void ServerExecute(int fromClient = -1) { }
        public void RemoveObject() { }
    }

    /// <summary>
    /// Unity runs lower execution orders first, so this Update and LateUpdate run after most
    /// default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(11500)]
    internal sealed class RailTransportController : MonoBehaviour
    {
        /// <summary>
        /// Stays false until interact and jump have both been seen released during an earlier
        /// mounted frame. A key still held from mounting therefore cannot dismount at once, since
        /// GetKeyDown implies GetKey in the same frame.
        /// </summary>
        bool armed;
        void Update()
        {
            RailTransport.Tick();
            var cart = RailTransport.LocalCart;
            if (cart != null)
            {
                // Clear a mount whose local player is already gone/dead, or, on a client, which has
                // stopped receiving guideway sync for more than three seconds.
                if (PlayerMovement.Instance == null || PlayerMovement.Instance.dead ||
                    (!LocalClient.serverOwner && Time.unscaledTime - cart.LastSync > 3f))
                {
                    // Only clears the local record. Setting cart to null sends control into the
                    // early return below, which also disarms the exit keys.
                    cart.Rider = -1;
                    cart = null;
                }
            }
            if (cart == null || RailTransport.ControlsBlocked())
            {
                armed = false;
                return;
            }

            // MyInput and FixedUpdate return early while mounted, closing walking movement,
            // jumping, inventory slot switching and action keys together.
            PlayerMovement.Instance?.SetInput(Vector2.zero, false, false, false);
            if (!Input.GetKey(InputManager.interact) && !Input.GetKey(InputManager.jump)) armed = true;
            if (armed && (Input.GetKeyDown(InputManager.interact) || Input.GetKeyDown(InputManager.jump)))
                RailTransport.RequestLocal(cart.Id, 1);
        }

        // Every client locks mounted bodies to their cart's position after the route tick.
        void LateUpdate()
        {
            foreach (var rail in RailTransport.Pieces)
            {
                if (rail == null || !rail.Cart || rail.Rider < 0) continue;
                // The seat sits 1.7 units above the cart's pivot.
                Vector3 seat = rail.transform.position + Vector3.up * 1.7f;
                if (LocalClient.instance != null && rail.Rider == LocalClient.instance.myId && PlayerMovement.Instance != null)
                {
                    PlayerMovement.Instance.transform.position = seat;
                    // Zeroing velocity each frame keeps physics from pulling the local body off
                    // the seat between LateUpdates.
                    PlayerMovement.Instance.GetRb().velocity = Vector3.zero;
                }
                else if (GameManager.players != null && GameManager.players.TryGetValue(rail.Rider, out var remote) && remote != null)
                    remote.transform.position = seat;
            }
        }

        void OnDisable() => armed = false;
    }

    [HarmonyPatch(typeof(PlayerInput), "MyInput")]
    internal static class RailPlayerActionsPatch
    {
        // Never call MyInput while mounted: mining, chopping, rotation, construction and
        // build/emote toggles all live in that method. The Prefix skips the normal method;
        // this lowest-priority Postfix also clears movement input for call orders that other
        // patches can produce.
        internal static bool Prefix() => RailTransport.LocalCart == null;
        [HarmonyPriority(Priority.Last)]
        internal static void Postfix()
        {
            if (RailTransport.LocalCart != null)
                PlayerMovement.Instance?.SetInput(Vector2.zero, false, false, false);
        }
    }

    [HarmonyPatch(typeof(PlayerInput), "FixedUpdate")]
    internal static class RailPlayerLocomotionPatch
    {
        internal static bool Prefix() => RailTransport.LocalCart == null;
    }

    [HarmonyPatch(typeof(PlayerInput), "Look")]
    internal static class RailPlayerLookPatch
    {
        /// <summary>
        /// Camera look stays live while mounted, and is skipped only when ControlsBlocked also
        /// holds.
        /// </summary>
        internal static bool Prefix() => RailTransport.LocalCart == null || !RailTransport.ControlsBlocked();
    }

    // PlaceInInventory places rail pieces as an inactive preview. BuildItem is the real completion
    // point and is patched on host and every client, so both InitNewObject and listener timings work.
    [HarmonyPatch(typeof(BuildManager), "BuildItem")]
    internal static class RailBuildActivationPatch
    {
        internal static void Postfix(GameObject __result)
        {
            var piece = __result != null ? __result.GetComponent<RailPiece>() : null;
            if (piece == null) return;
            // Activation raises OnEnable, and the piece is then registered directly as well.
            __result.SetActive(true);
            RailTransport.Pieces.Add(piece);
        }
    }

    [HarmonyPatch(typeof(BuildManager), "NewestBuild")]
    internal static class RailPlacementSnapPatch
    {
        internal static void Postfix(BuildManager __instance, InventoryItem ___currentItem, bool ___canBuild, ref Vector3 ___lastPosition)
        {
            if (!___canBuild || ___currentItem == null || RailTransport.RailItem == null ||
                ___currentItem.id != RailTransport.RailItem.id ||
                __instance.ghostItem == null || !__instance.ghostItem.activeInHierarchy) return;
            // Yaw of the preview as a flat forward vector; |dot| ≥ 0.99 accepts rails within about
            // 8° of parallel, facing either way.
            var aim = Quaternion.Euler(0, __instance.yRotation, 0) * Vector3.forward;
            float best = 0.9f;
            Vector3 snapped = ___lastPosition;
            foreach (var rail in RailTransport.Pieces)
            {
                if (rail == null || rail.Cart || Mathf.Abs(Vector3.Dot(aim, rail.transform.forward)) < 0.99f) continue;
                foreach (float direction in new[] { -1f, 1f })
                {
                    // Each rail offers two snap points, 4 units ahead and 4 units behind its
                    // centre.
                    var candidate = rail.transform.position + rail.transform.forward * (4f * direction);
                    float distance = Vector3.Distance(candidate, ___lastPosition);
                    // Only points closer than 0.9 qualify, and the closest wins. If the cursor is
                    // 0.5 from one rail end and 0.7 from another, it takes the 0.5 end. With no
                    // point in range, snapped keeps the original position.
                    if (distance < best) { best = distance; snapped = candidate; }
                }
            }
            // Snap to the nearest end of an aligned straight rail without changing rotation.
            ___lastPosition = snapped;
            __instance.ghostItem.transform.position = snapped;
        }
    }

    internal static class RainbowChestRules
    {
        internal static uint Hash(int id, int seed)
        {
            // Mixes id and seed with multiplies and xor-shifts; unchecked lets the arithmetic wrap
            // instead of throwing on overflow.
            unchecked { uint x = (uint)(id * 16777619 + seed * 486187739); x ^= x >> 16; x *= 0x7FEB352D; x ^= x >> 15; return x; }
        }

        /// <summary>
        /// Gives a cost from 0 to wallet inclusive. Wallet 300 with roll 1000 gives 1000 % 301 =
        /// 97; a negative wallet always costs 0.
        /// </summary>
        internal static int RollCost(int wallet, uint roll) => (int)(roll % (uint)(Math.Max(0, wallet) + 1));

        /// <summary>
        /// Scales wallet to 0–1 and saturates at 2000. Wallet 1000 gives 0.5.
        /// </summary>
        internal static float Wealth(int wallet) => Mathf.Clamp01(Math.Max(0, wallet) / 2000f);

        internal static int GuaranteedRare(int cost) =>
            cost >= 1000 ? 5 :
            cost >= 500 ? 1 : 0;

        internal static int GuaranteedHigh(int cost) =>
            cost >= 4000 ? 3 :
            cost >= 2000 ? 2 : 0;

        internal static int GuaranteedMythical(int cost) => cost >= 4000 ? 1 : 0;

        internal static int MatchReward(int matches) =>
            matches >= 5 ? 20 :
            matches == 4 ? 10 :
            matches == 3 ? 5 :
            matches == 2 ? 2 : 1;

        /// <summary>
        /// The bands are cumulative: below 0.0001 gives 5, the next 0.001 gives 4, the next 0.01
        /// gives 3, the next 0.1 gives 2, and everything else gives 1.
        /// </summary>
        internal static int MatchSize(double roll) =>
            roll < 0.0001 ? 5 :
            roll < 0.0011 ? 4 :
            roll < 0.0111 ? 3 :
            roll < 0.1111 ? 2 : 1;

        // Negative tokens weigh one tenth; higher tiers weigh less than common ones.
        internal static double MatchRarityFactor(int token, Powerup.PowerTier tier)
        {
            // The sign check comes first, so a negative token weighs 0.1 whatever its tier. Tiers
            // other than Orange and Blue weigh 1.
            if (token < 0) return 0.1;
            if (tier == Powerup.PowerTier.Orange) return 0.25;
            if (tier == Powerup.PowerTier.Blue) return 0.6;
            return 1;
        }

        /// <summary>
        /// Ranges from 0.05 (no wallet, free) to 0.30. Wallet 1000 at cost 2000 gives 0.10 + 0.075
        /// = 0.175.
        /// </summary>
        internal static float MythicalChance(int wallet, int cost) =>
            Mathf.Lerp(0.05f, 0.15f, Wealth(wallet)) + 0.15f * Mathf.Clamp01(Math.Max(0, cost) / 4000f);

        /// <summary>
        /// The thresholds mirror GuaranteedRare, GuaranteedHigh and GuaranteedMythical, so the text
        /// must change alongside them.
        /// </summary>
        internal static string GuaranteeText(int cost) =>
            cost >= 4000 ? "No Common. At least 3 Legendary-or-Mythical choices, including 1 Mythical." :
            cost >= 2000 ? "No Common. At least 2 Legendary-or-Mythical choices." :
            cost >= 1000 ? "All 5 choices are Rare or better. No Common." :
            cost >= 500 ? "At least 1 choice is Rare or better." :
            "Higher prices improve reward quality. Mythical rewards are possible.";

        internal static void Weights(int wallet, int cost, out float white, out float blue, out float gold)
        {
            float wealth = Wealth(wallet);
            float risk = Mathf.Clamp01(Math.Max(0, cost) / 4000f);
            // White falls linearly to zero as cost nears 1000 and is zero from 1000 on.
            white = cost >= 1000 ? 0 : Mathf.Lerp(75f, 45f, wealth) * (1f - Mathf.Clamp01(Math.Max(0, cost) / 1000f));
            gold = Mathf.Lerp(Mathf.Lerp(5f, 20f, wealth), 75f, risk);
            // Blue takes the remainder, so the three always sum to 100. Wallet 1000 at cost 500
            // gives white 60×0.5 = 30, gold 12.5 + 62.5×0.125 ≈ 20.31, and blue ≈ 49.69. The
            // lowest blue is 20, at wallet 0 and cost 0.
            blue = 100f - white - gold;
        }
    }

    // Splits the native chest mesh into its wooden body and seven edging strips, then cycles the
    // strips through the hue wheel. Mesh and materials are built once and shared by every marker.
    internal sealed class RainbowChestMarker : MonoBehaviour
    {
        static Mesh framedMesh;
        static Material[] framedMaterials;
        internal static int WoodTriangles, FrameTriangles;
        static int lastFrame = -1;

        void Start()
        {
            // The marker recolours the skinned renderer found on itself or a parent.
            var renderer = GetComponentInParent<SkinnedMeshRenderer>();
            if (renderer == null) return;
            if (framedMesh == null || framedMaterials == null)
            {
                var white = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(material => material != null && material.name == "ChestWhite");
                if (white == null)
                {
                    Plugin.Log.LogWarning("Rainbow chest: native ChestWhite material missing.");
                    // The shared mesh stays unbuilt here, so the next marker's Start tries again.
                    return;
                }
                var native = NativePaidChestMesh.Create();
                BuildFrame(native, white);
                // framedMesh is an Instantiate copy, so the temporary native mesh can be destroyed
                // once the frame is built.
                Destroy(native);
            }
            renderer.sharedMesh = framedMesh;
            renderer.sharedMaterials = framedMaterials;
            // Clearing the property block stops per-renderer overrides from hiding the colours set
            // on the shared materials.
            renderer.SetPropertyBlock(null);
        }

        static void BuildFrame(Mesh native, Material white)
        {
            framedMesh = Instantiate(native);
            framedMesh.name = "Muck Replayable Native Chest Frame";
            var uv = native.uv;
            var vertices = native.vertices;
            var groups = Enumerable.Range(0, 8).Select(_ => new List<int>()).ToArray();
            var triangles = native.triangles;
            for (int t = 0; t < triangles.Length; t += 3)
            {
                int i0 = triangles[t], i1 = triangles[t + 1], i2 = triangles[t + 2];
                Vector2 uvCenter = (uv[i0] + uv[i1] + uv[i2]) / 3f;
                Vector3 center = (vertices[i0] + vertices[i1] + vertices[i2]) / 3f;
                // A triangle counts as edging by the centre of its UVs, unless its position centre
                // falls inside the box around the lock.
                bool edging = uvCenter.x > 0.485f && uvCenter.y < 0.48f;
                bool lockArea = Mathf.Abs(center.x) < 0.43f && center.y > -0.4f && center.y < 0.65f;
                // Edging across x from -1.75 to 1.75 is cut into seven 0.5-wide strips, numbered
                // 1–7. At x = 0.2, (1.95/3.5)×7 = 3.9 floors to 3, which puts it in group 4. Group
                // 0 is wood.
                int group = edging && !lockArea ? 1 + Mathf.Clamp(Mathf.FloorToInt((center.x + 1.75f) / 3.5f * 7f), 0, 6) : 0;
                groups[group].Add(i0);
                groups[group].Add(i1);
                groups[group].Add(i2);
            }
            framedMesh.subMeshCount = groups.Length;
            for (int g = 0; g < groups.Length; g++) framedMesh.SetTriangles(groups[g], g, false);
            // SetTriangles was told not to recompute bounds, so the native bounds are copied over.
            framedMesh.bounds = native.bounds;
            WoodTriangles = groups[0].Count / 3;
            FrameTriangles = (triangles.Length - groups[0].Count) / 3;
            framedMaterials = new Material[8];
            for (int m = 0; m < 8; m++)
            {
                framedMaterials[m] = new Material(white) { name = m == 0 ? "Rainbow Chest Native Wood" : "Rainbow Chest Frame " + m };
                DontDestroyOnLoad(framedMaterials[m]);
            }
            DontDestroyOnLoad(framedMesh);
            Plugin.Log.LogInfo("Rainbow chest native mesh preserved: body=" + WoodTriangles + ", edging=" + FrameTriangles + " triangles.");
        }

        void Update()
        {
            // The static lastFrame lets only the first marker to update each frame recolour the
            // shared materials.
            if (framedMaterials == null || lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            for (int m = 1; m < framedMaterials.Length; m++)
                framedMaterials[m].color = Color.HSVToRGB(Mathf.Repeat(Time.time * 0.12f + (m - 1) / 7f, 1f), 0.85f, 1f);
        }
    }
}
