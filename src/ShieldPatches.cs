/*
 * Hooks mod content into the game through Harmony patches. Registries install their items after
 * the game initialises its items, and recipes are injected into the crafting UI at Awake, at Start
 * and before every craftable refresh. Extra packet handlers are added to the server and client
 * tables once the game has built them. Incoming player damage passes through the shield logic, or
 * becomes zero in creative mode. Stamina spending sets a shared deadline in
 * StaminaRegenerationGate that holds back regeneration for a short time. Steam polling is skipped
 * while Steam is not ready, and spawned structures get their pre-spawn rotation back. Both
 * GameManager.Awake prefixes clear the shield and stamina state.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
    [HarmonyPriority(Priority.Last)]
    internal static class ShieldItemRegistrationPatch
    {
        /// <summary>
        /// Priority.Last orders this postfix after other patches on InitAllItems at the same hook.
        /// The installers then run one after another in the listed order, with shields first.
        /// </summary>
        static void Postfix(ItemManager __instance)
        {
            ShieldRegistry.Install(__instance);
            FishingSystem.Install(__instance); RailTransport.Install(__instance); CommunityWeapons.Install(__instance); CommunityFurniture.Install(__instance); TieredStorage.Install(__instance); AccessoryRegistry.Install(__instance); BiomeMinerals.Install(__instance);
        }
    }

    [HarmonyPatch(typeof(CraftingUI), "Awake")]
    internal static class ShieldCraftingTabPatch
    {
        static void Postfix(CraftingUI __instance)
        {
            // Awake injects only shields and the Obamium equipment. Beds and the other content
            // injectors first run at Start. All of these run again before every UpdateCraftables,
            // so each injector is called several times on the same UI.
            ShieldRegistry.InjectCrafting(__instance);
            ObamiumEquipmentRegistry.InjectCrafting(__instance);
        }
    }

    [HarmonyPatch(typeof(CraftingUI), "Start")]
    internal static class ShieldCraftingStartPatch
    {
        static void Postfix(CraftingUI __instance)
        {
            ShieldRegistry.InjectCrafting(__instance);
            BedRegistry.InjectCrafting(__instance);
            ObamiumEquipmentRegistry.InjectCrafting(__instance);
            ContentCrafting.Inject(__instance);
        }
    }

    [HarmonyPatch(typeof(CraftingUI), "UpdateCraftables")]
    internal static class ReplayableRecipeRefreshPatch
    {
        static void Prefix(CraftingUI __instance)
        {
            // As a prefix, this puts the recipes in place before the game rebuilds its list of
            // craftables.
            ShieldRegistry.InjectCrafting(__instance);
            BedRegistry.InjectCrafting(__instance);
            ObamiumEquipmentRegistry.InjectCrafting(__instance);
            ContentCrafting.Inject(__instance);
        }
    }

    static class ContentCrafting
    {
        /// <summary>
        /// Calls each content module's crafting injector in a fixed order. The same order is used
        /// from Start and from the UpdateCraftables prefix.
        /// </summary>
        internal static void Inject(CraftingUI ui) { FishingSystem.InjectCrafting(ui); RailTransport.InjectCrafting(ui); CommunityWeapons.InjectCrafting(ui); CommunityFurniture.InjectCrafting(ui); TieredStorage.InjectCrafting(ui); AccessoryRegistry.InjectCrafting(ui); BiomeMinerals.InjectCrafting(ui); }
    }

    [HarmonyPatch(typeof(SpawnChestsInLocations), "SetChests")]
    internal static class ShieldStructureChestLootPatch
    {
        static void Prefix(SpawnChestsInLocations __instance)
        {
            // Runs before SetChests, so any loot added here is already present when the game fills
            // the structure chests.
            ShieldRegistry.InjectStructureChestLoot(__instance);
        }
    }

    [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
    internal static class ShieldPacketRegistrationPatch
    {
        static void Postfix()
        {
            // If the game has not built the table, no handlers are added. Assigning by index
            // replaces any handler already registered under the same id.
            if (Server.PacketHandlers != null)
            {
                Server.PacketHandlers[ShieldNetwork.BlockStatePacketId] = ShieldNetwork.Receive;
                Server.PacketHandlers[RailTransport.RequestPacketId] = RailTransport.ReceiveRequest;
                Server.PacketHandlers[AccessoryNetwork.RequestPacketId] = AccessoryNetwork.ReceiveRequest;
            }
        }
    }

    [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
    internal static class ShieldVisualPacketRegistrationPatch
    {
        static void Postfix()
        {
            // Client-side counterpart: each id is mapped to its handler only when the client's
            // table exists.
            if (LocalClient.packetHandlers != null)
            {
                LocalClient.packetHandlers[ShieldNetwork.VisualStatePacketId] = ShieldNetwork.ReceiveVisual;
                LocalClient.packetHandlers[RailTransport.SyncPacketId] = RailTransport.ReceiveSync;
                LocalClient.packetHandlers[AccessoryNetwork.SyncPacketId] = AccessoryNetwork.ReceiveSync;
                LocalClient.packetHandlers[PlayerPresentationNetwork.VisualPacketId] = PlayerPresentationNetwork.ReceiveVisual;
            }
        }
    }

    [HarmonyPatch(typeof(GameManager), "Awake")]
    internal static class ShieldResetPatch
    {
        static void Prefix()
        {
            // Runs as a prefix, so shield state is cleared before the new GameManager's own Awake
            // code.
            ShieldNetwork.Reset();
        }
    }

    [HarmonyPatch(typeof(Player), "Damage")]
    internal static class ServerShieldDamagePatch
    {
        static void Prefix(Player __instance, ref int damageDone)
        {
            // Writing to the ref parameter changes the damage the original Damage method uses. In
            // creative mode the result is 0; otherwise ShieldNetwork decides the reduced value
            // from the player id.
            damageDone = ReforgedModes.Creative ? 0 : ShieldNetwork.ReduceDamage(__instance.id, damageDone);
        }
    }

    [HarmonyPatch(typeof(ServerSend), "HitPlayer")]
    internal static class ShieldDamageSyncPatch
    {
        static void Prefix(ref int damage, int hurtPlayerId)
        {
            // Same rule, applied to the damage value sent with the hit packet.
            damage = ReforgedModes.Creative ? 0 : ShieldNetwork.ReduceDamage(hurtPlayerId, damage);
        }
    }

    [HarmonyPatch(typeof(PlayerStatus), "HandleDamage")]
    internal static class ShieldStaminaOnHitPatch
    {
        static void Prefix(int damageTaken)
        {
            // Acts only while the local player is blocking. Each hit costs 18% of the damage as
            // stamina, with a floor of 2, and the total never goes below 0. For example, 30 damage
            // costs 5.4 and 5 damage costs 2.
            if (ReforgedModes.Creative || !ShieldNetwork.LocalBlocking || PlayerStatus.Instance == null) return;
            PlayerStatus.Instance.stamina = Mathf.Max(0f, PlayerStatus.Instance.stamina - Mathf.Max(2f, damageTaken * 0.18f));
            StaminaRegenerationGate.MarkSpent();
        }
    }

    internal static class StaminaRegenerationGate
    {
        /// <summary>
        /// Length of time, in seconds of Time.time, that regeneration stays held back after any
        /// spend.
        /// </summary>
        const float RegenDelay = 0.2f;
        static float blockedUntil;

        internal static void MarkSpent()
        {
            // Max means a new mark can only push the deadline later, never earlier. A mark at time
            // 10 sets the deadline to 10.2.
            blockedUntil = Mathf.Max(blockedUntil, Time.time + RegenDelay);
        }

        /// <summary>
        /// Uses scaled Time.time, so a paused or slowed timescale also stretches the delay.
        /// </summary>
        internal static bool IsBlocked => Time.time < blockedUntil;

        internal static void Reset()
        {
            // Zero clears any pending deadline, so regeneration is allowed again at once.
            blockedUntil = 0f;
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), "StartCrouch")]
    internal static class SlideStaminaPatch
    {
        static void Prefix(PlayerMovement __instance)
        {
            // The slide cost applies only to a live, grounded player who is not already sliding,
            // outside creative mode, with a positive configured cost.
            if (__instance == null || __instance.sliding || __instance.dead || ReforgedModes.Creative ||
                Plugin.Settings == null || Plugin.Settings.SlideStaminaCost.Value <= 0f ||
                PlayerStatus.Instance == null || !__instance.grounded) return;
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null) return;
            Vector3 velocity = new Vector3(body.velocity.x, 0f, body.velocity.z);
            // 12.25 is 3.5 squared, so slower slides cost nothing. Only horizontal speed counts,
            // because y was zeroed.
            if (velocity.sqrMagnitude < 12.25f) return;
            // The cost is clamped to 0–25, then divided by the stamina multiplier, which has a
            // floor of 0.1. A cost of 10 with a multiplier of 2 takes 5 stamina.
            float cost = Mathf.Clamp(Plugin.Settings.SlideStaminaCost.Value, 0f, 25f);
            if (PowerupInventory.Instance != null) cost /= Mathf.Max(0.1f, PowerupInventory.Instance.GetStaminaMultiplier(null));
            PlayerStatus.Instance.stamina = Mathf.Max(0f, PlayerStatus.Instance.stamina - cost);
            StaminaRegenerationGate.MarkSpent();
        }
    }

    [HarmonyPatch(typeof(PlayerStatus), "Stamina")]
    internal static class DelayedStaminaRegenerationPatch
    {
        static void Prefix(PlayerStatus __instance, out float __state)
        {
            // Records stamina before the game's Stamina method runs. A null instance records 0.
            __state = __instance?.stamina ?? 0f;
        }

        static void Postfix(PlayerStatus __instance, float __state)
        {
            if (__instance == null) return;
            // A drop of more than 0.001 counts as spending and restarts the delay. A rise while
            // the gate is blocked is undone by restoring the earlier value. So if stamina goes
            // from 40 to 41 within 0.2s of a spend, it is set back to 40.
            if (__instance.stamina < __state - 0.001f) StaminaRegenerationGate.MarkSpent();
            else if (__instance.stamina > __state && StaminaRegenerationGate.IsBlocked) __instance.stamina = __state;
        }
    }

    [HarmonyPatch(typeof(PlayerStatus), "Jump")]
    internal static class JumpStaminaDelayPatch
    {
        static void Prefix(PlayerStatus __instance, out float __state)
        {
            // Jump only marks a spend; unlike the Stamina patch it never reverts a rise.
            __state = __instance?.stamina ?? 0f;
        }

        static void Postfix(PlayerStatus __instance, float __state)
        {
            if (__instance != null && __instance.stamina < __state - 0.001f)
                StaminaRegenerationGate.MarkSpent();
        }
    }

    [HarmonyPatch(typeof(GameManager), "Awake")]
    internal static class StaminaDelayResetPatch
    {
        static void Prefix()
        {
            // Clears any deadline left from an earlier GameManager, so the new one starts with
            // regeneration allowed.
            StaminaRegenerationGate.Reset();
        }
    }

    internal static class SteamNetworkSafety
    {
        /// <summary>
        /// Shared by every WarnThrottled call, so at most one warning is logged per 10 seconds of
        /// real time.
        /// </summary>
        static float nextWarningAt;

        /// <summary>
        /// Checks, in order, that the manager exists, the Steam client is valid, the connection is
        /// up and the player id is nonzero. The first failure sets reason and returns false. Any
        /// exception also counts as not ready, with a retry message. On success reason stays empty.
        /// </summary>
        internal static bool IsReady(out string reason)
        {
            reason = string.Empty;
            try
            {
                if (SteamManager.Instance == null)
                {
                    reason = "Steam is still starting.";
                    return false;
                }
                if (!Steamworks.SteamClient.IsValid)
                {
                    reason = "Steam is unavailable. Start Steam in online mode, then retry.";
                    return false;
                }
                if (!SteamManager.Instance.ConnectedToSteam() || SteamManager.Instance.PlayerSteamId.Value == 0)
                {
                    reason = "Steam is not connected. Check Steam's connection, then retry.";
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                reason = "Steam networking is recovering. Please retry in a moment.";
                WarnThrottled("Steam readiness check failed", exception);
                return false;
            }
        }

        internal static bool IsReady() => IsReady(out _);

        /// <summary>
        /// A reconnect is tried only when Steam is not ready and a manager exists. A reconnect
        /// exception is logged, not thrown. The readiness check then runs again, and reason comes
        /// from that second check.
        /// </summary>
        internal static bool TryRecover(out string reason)
        {
            if (IsReady(out reason)) return true;
            SteamManager manager = SteamManager.Instance;
            if (manager == null) return false;
            try
            {
                manager.TryToReconnectToSteam();
            }
            catch (Exception exception)
            {
                WarnThrottled("Steam reconnect attempt failed", exception);
            }
            return IsReady(out reason);
        }

        internal static Exception SuppressPollingFailure(Exception exception, string source)
        {
            if (exception == null) return null;
            // Treats an exception as a Steam failure when its stack trace mentions Steamworks.
            // Only NullReferenceExceptions are swallowed, and only if they come from Steamworks or
            // Steam is not ready. Any other exception is returned so Harmony rethrows it.
            bool steamFailure = (exception.StackTrace ?? string.Empty).IndexOf("Steamworks.", StringComparison.Ordinal) >= 0;
            if (exception is NullReferenceException && (steamFailure || !IsReady()))
            {
                WarnThrottled(source + " paused because Steam networking is unavailable", exception);
                return null;
            }
            return exception;
        }

        static void WarnThrottled(string message, Exception exception)
        {
            // realtimeSinceStartup ignores the timescale, so throttling still works while the game
            // is paused.
            if (Time.realtimeSinceStartup < nextWarningAt) return;
            nextWarningAt = Time.realtimeSinceStartup + 10f;
            Plugin.Log?.LogWarning(message + ": " + exception.Message);
        }
    }

    [HarmonyPatch(typeof(SteamPacketManager), "Update")]
    internal static class SafeSteamPacketPollingPatch
    {
        /// <summary>
        /// Returning false skips the game's Update for that frame. Returning null from the
        /// finalizer swallows the exception.
        /// </summary>
        static bool Prefix() => SteamNetworkSafety.IsReady();
        static Exception Finalizer(Exception __exception)
        {
            return SteamNetworkSafety.SuppressPollingFailure(__exception, "Steam packet polling");
        }
    }

    [HarmonyPatch(typeof(SteamPacketManager), "HandlePacket")]
    internal static class IsolatedPacketHandlerPatch
    {
        static float nextLogAt;

        static Exception Finalizer(Exception __exception)
        {
            // The exception is always swallowed. Only the log line is throttled, to one per
            // second, so failures inside that second go unlogged.
            if (__exception == null) return null;
            // A malformed inbound packet must never poison Steam's entire receive loop.
            if (Time.realtimeSinceStartup >= nextLogAt)
            {
                nextLogAt = Time.realtimeSinceStartup + 1f;
                Plugin.Log?.LogError("Packet handler failed: " + __exception);
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(SteamManager), "Update")]
    internal static class SafeSteamCallbackPollingPatch
    {
        static bool Prefix() => SteamNetworkSafety.IsReady();
        static Exception Finalizer(Exception __exception)
        {
            return SteamNetworkSafety.SuppressPollingFailure(__exception, "Steam callback polling");
        }
    }

    internal static class StructureOrientationFixes
    {
        /// <summary>
        /// A boat fixture is any object with a Boat in its parents or children, a RepairInteract in
        /// its parents, or a parent–child link with the boat's transform. It also counts if it lies
        /// within 34 units horizontally and 18 vertically of the boat. For example, an object 30
        /// units away and 10 units higher counts.
        /// </summary>
        internal static bool IsBoatFixture(GameObject root)
        {
            if (root == null) return false;
            if (root.GetComponentInParent<Boat>() != null || root.GetComponentInChildren<Boat>(true) != null ||
                root.GetComponentInParent<RepairInteract>() != null) return true;
            if (Boat.Instance == null) return false;
            Transform boat = Boat.Instance.transform;
            if (root.transform.IsChildOf(boat) || boat.IsChildOf(root.transform)) return true;
            Vector3 offset = root.transform.position - boat.position;
            offset.y = 0f;
            return offset.sqrMagnitude <= 34f * 34f && Mathf.Abs(root.transform.position.y - boat.position.y) <= 18f;
        }

        /// <summary>
        /// Puts back the given rotation and moves the root exactly onto the ground point. Carts are
        /// then shifted so their visible bottom rests on that height.
        /// </summary>
        internal static void RestoreAuthoredOrientation(GameObject root, Quaternion authoredRotation,
            Vector3 groundNormal, Vector3 groundPoint)
        {
            if (root == null) return;
            root.transform.rotation = authoredRotation;
            root.transform.position = new Vector3(groundPoint.x, groundPoint.y, groundPoint.z);
            GroundCartVisual(root, groundPoint.y);
        }

        /// <summary>
        /// Leaves rotation as it is; only the position is moved to the ground point, with the same
        /// cart adjustment.
        /// </summary>
        internal static void PreserveRotationAndPlaceAtGround(GameObject root, Vector3 groundPoint)
        {
            if (root == null) return;
            root.transform.position = new Vector3(groundPoint.x, groundPoint.y, groundPoint.z);
            GroundCartVisual(root, groundPoint.y);
        }

        /// <summary>
        /// Returns an upright rotation that keeps only the authored horizontal heading. If the
        /// forward axis is nearly vertical, the heading comes from the right axis crossed with up.
        /// A right axis along +x gives a forward along +z.
        /// </summary>
        internal static Quaternion AlignToGround(Quaternion authoredRotation, Vector3 groundNormal)
        {
            Vector3 up = Vector3.up;
            Vector3 forward = Vector3.ProjectOnPlane(authoredRotation * Vector3.forward, up);
            if (forward.sqrMagnitude < 0.001f)
            {
                Vector3 right = Vector3.ProjectOnPlane(authoredRotation * Vector3.right, up);
                if (right.sqrMagnitude >= 0.001f) forward = Vector3.Cross(right.normalized, up);
            }
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.ProjectOnPlane(Vector3.forward, up);
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.Cross(Vector3.right, up);
            return Quaternion.LookRotation(forward.normalized, up);
        }

        /// <summary>
        /// Finds the lowest bounds among enabled renderers, including those on inactive children.
        /// It then moves the root so that point sits 0.025 above groundY. With ground at 10 and
        /// lowest at 9.5, the root rises by 0.525; a shift larger than 4 is skipped.
        /// </summary>
        static void GroundCartVisual(GameObject root, float groundY)
        {
            if (!IsCart(root)) return;
            Renderer[] renderers = Array.FindAll(root.GetComponentsInChildren<Renderer>(true),
                renderer => renderer != null && renderer.enabled);
            if (renderers.Length == 0) return;
            float lowest = Mathf.Min(Array.ConvertAll(renderers, renderer => renderer.bounds.min.y));
            float correction = groundY - lowest + 0.025f;
            if (Mathf.Abs(correction) > 4f) return;    // Preserve authored flight/levitation exactly.
            root.transform.position += Vector3.up * correction;
        }

        /// <summary>
        /// An object is a cart if its prefab name, or the entityName of any Hitable beneath it,
        /// contains "cart" in any letter case.
        /// </summary>
        internal static bool IsCart(GameObject root)
        {
            if (root == null) return false;
            if (PrefabKey(root.name).IndexOf("cart", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            foreach (Hitable hitable in root.GetComponentsInChildren<Hitable>(true))
            {
                if (hitable != null && (hitable.entityName ?? string.Empty)
                    .IndexOf("cart", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// First casts down from height 1400 against the cached terrain collider, over 3000 units.
        /// If that fails, it does a physics raycast from 200 above the position over 500 units,
        /// ignoring triggers. An empty mask becomes -5, which is every layer except layer 2,
        /// Unity's Ignore Raycast layer.
        /// </summary>
        internal static bool TryTerrainBelow(Vector3 position, LayerMask groundMask, out RaycastHit hit)
        {
            MeshCollider terrain = TerrainColliderCache.Collider;
            Ray ray = new Ray(new Vector3(position.x, 1400f, position.z), Vector3.down);
            if (terrain != null && terrain.Raycast(ray, out hit, 3000f)) return true;
            int layers = groundMask.value == 0 ? -5 : groundMask.value;
            return Physics.Raycast(position + Vector3.up * 200f, Vector3.down, out hit, 500f,
                layers, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Removes every "(Clone)" occurrence and trims spaces; null becomes an empty string.
        /// </summary>
        internal static string PrefabKey(string name)
        {
            return (name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }
    }

    [HarmonyPatch(typeof(StructureSpawnerWithChests), "Process")]
    internal static class StructureSpawnerWithChestsOrientationPatch
    {
        /// <summary>
        /// Captures the rotation before Process runs, so the postfix can restore it.
        /// </summary>
        static void Prefix(GameObject newStructure, out Quaternion __state)
        {
            __state = newStructure != null ? newStructure.transform.rotation : Quaternion.identity;
        }

        [HarmonyPriority(Priority.Last)]
        static void Postfix(GameObject newStructure, RaycastHit hit, Quaternion __state)
        {
            if (StructureOrientationFixes.IsBoatFixture(newStructure)) return;
            if (newStructure != null && CaveNetwork.TryRelocateStructureOutsideEntrance(
                newStructure.transform.position, -5, out RaycastHit cave)) hit = cave;
            StructureOrientationFixes.RestoreAuthoredOrientation(newStructure, __state, hit.normal, hit.point);
        }
    }
}
