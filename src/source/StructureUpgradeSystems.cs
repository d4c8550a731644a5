/*
 * Lets a player swing a hammer at a placed build to repair it or raise its tier (0 to 3), and
 * keeps every peer's copy of that build in step. A client checks the target, takes the materials
 * and stores one pending request, which the host checks against its own per-object tier table. The
 * host then replies to the requester and broadcasts the new tier and hp to the others. A host that
 * swings the hammer itself skips the network and runs the same checks and reply locally. Tiers
 * also tint the build's renderers and shorten furnace and cauldron processing times.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MuckReforged
{
    // Structure upgrades use the server's authoritative HitableResource object id. Terrain is never touched.
    internal static class StructureUpgradeService
    {
        /// <summary>
        /// Per-build record keyed by object id; BaseMaxHp is the max hp seen at tier 0 and drives
        /// each tier's hp multiplier.
        /// </summary>
        private sealed class State
        {
            internal int Tier;
            internal int BaseMaxHp;
        }
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        internal const int RequestPacketId = 244;
        internal const int SyncPacketId = 245;
        /// <summary>
        /// Found through reflection and may be null; each use is null-checked or called with ?.
        /// </summary>
        private static readonly MethodInfo ClientSendTcp = AccessTools.Method(typeof(ClientSend), "SendTCPData");
        private static readonly MethodInfo ServerSendTcp = AccessTools.Method(typeof(ServerSend), "SendTCPData", new Type[] { typeof(int), typeof(Packet) });
        private static readonly MethodInfo SendToAllExcept = AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new Type[] { typeof(int), typeof(Packet) });
        private const int ActionRepair = 0, ActionUpgrade = 1;
        private const int ResultAccepted = 0, ResultRejected = 1;
        /// <summary>
        /// The one request a client has in flight; Nonce pairs it with its reply, and ItemId/Amount
        /// record what to refund.
        /// </summary>
        private sealed class PendingRequest
        {
            internal int ObjectId, Nonce, Action, Tier, ItemId, Amount;
            internal float SentAt;
        }
        private static PendingRequest pending;
        private static int nextNonce;
        /// <summary>
        /// Run on GameManager Awake so tiers and a pending request from an earlier session are not
        /// carried over.
        /// </summary>
        internal static void Reset() { States.Clear(); pending = null; }

        /// <summary>
        /// Returns false only when the held item is not a hammer or the target is not a known
        /// build; otherwise it returns true, even when nothing is sent. While a request is pending,
        /// further swings return true but do nothing.
        /// </summary>
        internal static bool TryUseHammer(HitableResource resource)
        {
            if (resource == null || Hotbar.Instance?.currentItem == null || ResourceManager.Instance?.builds == null || !ResourceManager.Instance.builds.ContainsKey(resource.GetId())) return false;
            if ((Hotbar.Instance.currentItem.name ?? string.Empty).IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) < 0) return false;
            TickPending();
            if (pending != null) return true;
            int tier = GetTier(resource.GetId());
            // A damaged build is always repaired first; an upgrade is only offered at full hp.
            bool repair = resource.hp < resource.maxHp;
            if (!repair && tier >= 3) { ReforgedRuntime.Instance?.Notify("This structure is already fully upgraded.", 3f); return true; }
            // Tier is this client's view of the build; the host rejects the upgrade if its own
            // tier differs, so a stale view cannot skip or repeat a tier.
            PendingRequest request = new PendingRequest { ObjectId = resource.GetId(), Nonce = ++nextNonce, Action = repair ? ActionRepair : ActionUpgrade, Tier = tier, ItemId = -1, SentAt = Time.unscaledTime };
            // In creative mode no cost is taken, so ItemId stays -1 and Refund gives nothing back.
            if (!ReforgedModes.Creative && !ConsumeCost(repair, tier + 1, request)) return true;
            pending = request;
            Submit(request);
            return true;
        }

        /// <summary>
        /// Repair costs 3 Wood. Upgrades cost 15 Wood for tier 1, 18 Rock for tier 2 and 8 Iron Bar
        /// for tier 3. On any false return no items were removed, so the caller sends nothing and
        /// does not refund.
        /// </summary>
        private static bool ConsumeCost(bool repair, int nextTier, PendingRequest request)
        {
            string itemName = repair ? "Wood" : nextTier == 1 ? "Wood" : nextTier == 2 ? "Rock" : "Iron Bar";
            int amount = repair ? 3 : nextTier == 1 ? 15 : nextTier == 2 ? 18 : 8;
            InventoryItem item = ItemManager.Instance?.allItems?.Values.FirstOrDefault(i => i != null && string.Equals(i.name, itemName, StringComparison.OrdinalIgnoreCase));
            if (item == null || InventoryUI.Instance == null) return false;
            if (MpInventory.Count(item.id) < amount) { ReforgedRuntime.Instance?.Notify($"Need {amount} {itemName}.", 3f); return false; }
            if (!MpInventory.RemoveExact(item.id, amount)) return false;
            request.ItemId = item.id;
            request.Amount = amount;
            return true;
        }

        private static void Submit(PendingRequest request)
        {
            // With no client there is no one to answer, so the materials are returned at once.
            if (LocalClient.instance == null) { Refund(request); pending = null; return; }
            // The host calls the handler directly; Reply then sees its own id and resolves the
            // pending request in the same call.
            if (LocalClient.serverOwner) { HandleRequest(LocalClient.instance.myId, request.ObjectId, request.Action, request.Tier, request.Nonce); return; }
            // Field order (object id, action, tier, nonce) must match the four reads in
            // ReceiveRequest.
            using (Packet packet = new Packet(RequestPacketId)) { packet.Write(request.ObjectId); packet.Write(request.Action); packet.Write(request.Tier); packet.Write(request.Nonce); ClientSendTcp?.Invoke(null, new object[] { packet }); }
        }

        /// <summary>
        /// After 15 seconds of real time without a reply, the request is dropped and refunded, so
        /// one lost packet cannot block the hammer for good. This check runs only when the hammer
        /// is next used.
        /// </summary>
        private static void TickPending() { if (pending == null || Time.unscaledTime - pending.SentAt < 15f) return; Plugin.Log.LogWarning($"Structure request {pending.Nonce} for {pending.ObjectId} timed out; refunding materials."); Refund(pending); pending = null; }
        private static void Refund(PendingRequest request) { if (request != null && request.ItemId >= 0 && request.Amount > 0) MpInventory.GiveOrDrop(request.ItemId, request.Amount); }

        internal static void ReceiveRequest(int fromClient, Packet packet)
        {
            // A short or malformed packet throws on read and is only logged, so no reply is sent;
            // the client then falls back on the timeout refund.
            try { HandleRequest(fromClient, packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadInt()); }
            catch (Exception ex) { Plugin.Log.LogWarning("Rejected structure upgrade request: " + ex.Message); }
        }

        private static void HandleRequest(int fromClient, int objectId, int action, int expectedTier, int nonce)
        {
            if (!LocalClient.serverOwner) return;
            string result = Decide(fromClient, objectId, action, expectedTier, out int tier);
            Reply(fromClient, objectId, nonce, result == null ? ResultRejected : ResultAccepted, tier, action);
        }

        /// <summary>
        /// Returns the success message, or null to reject. The out tier is always the host's
        /// current value, so even a rejection tells the client the real tier.
        /// </summary>
        private static string Decide(int fromClient, int objectId, int action, int expectedTier, out int tier)
        {
            tier = GetTier(objectId);
            if (!InteractionGuard.TryPlayer(fromClient, out PlayerManager player) || ResourceManager.Instance?.builds == null || !ResourceManager.Instance.builds.TryGetValue(objectId, out GameObject structure) || structure == null) return null;
            HitableResource resource = structure.GetComponentInChildren<HitableResource>();
            // Requester must be within 12 units of the build.
            if (resource == null || Vector3.Distance(player.transform.position, resource.transform.position) > 12f) return null;
            State state = GetOrCreate(resource);
            tier = state.Tier;
            string success;
            if (action == ActionRepair && resource.hp < resource.maxHp) { resource.hp = resource.maxHp; success = "Structure repaired."; }
            else if (action == ActionUpgrade && resource.hp >= resource.maxHp && state.Tier == expectedTier && state.Tier < 3)
            { state.Tier++; float multiplier = state.Tier == 1 ? 1.5f : state.Tier == 2 ? 2.2f : 3.2f; resource.maxHp = Mathf.Max(resource.maxHp, Mathf.RoundToInt(state.BaseMaxHp * multiplier)); resource.hp = resource.maxHp; success = $"Structure upgraded to tier {state.Tier}."; }
            else return null;
            tier = state.Tier;
            ApplyVisual(resource, state.Tier);
            // Other peers get the new values here; the requester gets them through Reply.
            Broadcast(objectId, state.Tier, resource.hp, resource.maxHp, fromClient);
            return success;
        }

        private static void Reply(int toClient, int objectId, int nonce, int status, int tier, int action)
        {
            if (LocalClient.instance != null && toClient == LocalClient.instance.myId) { ApplyResult(objectId, nonce, status, tier, action); return; }
            // Packet id 272 must match the handler registered in
            // StructureUpgradeClientRegistrationPatch.
            using (Packet packet = new Packet(272)) { packet.Write(objectId); packet.Write(nonce); packet.Write(status); packet.Write(tier); packet.Write(action); MpNet.ToPeer(toClient, packet); }
        }

        internal static void ReceiveResult(Packet packet)
        {
            try { ApplyResult(packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadInt()); }
            catch (Exception ex) { Plugin.Log.LogWarning("Rejected structure result: " + ex.Message); }
        }

        private static void ApplyResult(int objectId, int nonce, int status, int tier, int action)
        {
            // Replies that don't match the current request's object id and nonce are ignored. This
            // covers late replies that arrive after a timeout already refunded.
            if (pending == null || pending.ObjectId != objectId || pending.Nonce != nonce) return;
            PendingRequest request = pending;
            pending = null;
            if (status == ResultAccepted) { ReforgedRuntime.Instance?.Notify(action == ActionRepair ? "Structure repaired." : $"Structure upgraded to tier {Mathf.Clamp(tier, 0, 3)}.", 3f); return; }
            Refund(request);
            // Rejection means the host's state differed from what the client saw, so the materials
            // go back. The notice is in Korean when that language is active.
            ReforgedRuntime.Instance?.Notify(LocalizationService.CurrentCode == "ko" ? "구조물 상태가 바뀌어 요청이 거절되었습니다. 재료를 돌려받았습니다." : "Structure changed before the request arrived; materials refunded.", 3f);
        }

        private static State GetOrCreate(HitableResource resource)
        {
            int id = resource.GetId();
            // The first time a build is touched, its current maxHp becomes its base (at least 1).
            if (!States.TryGetValue(id, out State state)) States[id] = state = new State { Tier = 0, BaseMaxHp = Mathf.Max(1, resource.maxHp) };
            return state;
        }

        /// <summary>
        /// Excludes only the host's own id, which already holds the new values.
        /// </summary>
        private static void Broadcast(int id, int tier, int hp, int maxHp, int requester)
        {
            if (SendToAllExcept == null || LocalClient.instance == null) return;
            using (Packet packet = CreateSyncPacket(id, tier, hp, maxHp)) SendToAllExcept.Invoke(null, new object[] { LocalClient.instance.myId, packet });
        }

        /// <summary>
        /// The caller owns the returned packet and must dispose it; both callers use using.
        /// </summary>
        private static Packet CreateSyncPacket(int id, int tier, int hp, int maxHp)
        {
            Packet packet = new Packet(SyncPacketId);
            packet.Write(id);
            packet.Write(tier);
            packet.Write(hp);
            packet.Write(maxHp);
            return packet;
        }

        internal static void ReceiveSync(Packet packet)
        {
            try { int id = packet.ReadInt(), tier = packet.ReadInt(), hp = packet.ReadInt(), maxHp = packet.ReadInt(); Apply(id, tier, hp, maxHp); }
            catch (Exception ex) { Plugin.Log.LogWarning("Rejected structure sync: " + ex.Message); }
        }

        /// <summary>
        /// Values out of range, or an id for a build that doesn't exist, are dropped without a
        /// message. The base is rebuilt by dividing by the tier multiplier, e.g. maxHp 220 at tier
        /// 2 gives 220 / 2.2 = 100, so later upgrades here scale from the same base as on the host.
        /// </summary>
        private static void Apply(int id, int tier, int hp, int maxHp)
        {
            if (tier < 0 || tier > 3 || hp < 0 || maxHp < 1 || hp > maxHp || ResourceManager.Instance?.builds == null || !ResourceManager.Instance.builds.TryGetValue(id, out GameObject structure) || structure == null) return;
            HitableResource resource = structure.GetComponentInChildren<HitableResource>();
            if (resource == null) return;
            States[id] = new State { Tier = tier, BaseMaxHp = tier == 0 ? maxHp : Mathf.Max(1, Mathf.RoundToInt(maxHp / (tier == 1 ? 1.5f : tier == 2 ? 2.2f : 3.2f))) };
            resource.maxHp = maxHp;
            resource.hp = hp;
            ApplyVisual(resource, tier);
        }

        /// <summary>
        /// Fills gaps in saved data: a maxHp of 0 or less takes the build's current maxHp, and an
        /// hp of 0 or less becomes full hp. Hp is clamped to at least 1.
        /// </summary>
        internal static void ApplySaved(int id, int tier, int hp, int maxHp)
        {
            if (ResourceManager.Instance?.builds == null || !ResourceManager.Instance.builds.TryGetValue(id, out GameObject structure) || structure == null) return;
            HitableResource resource = structure.GetComponentInChildren<HitableResource>();
            if (resource == null) return;
            if (maxHp <= 0) maxHp = resource.maxHp;
            if (hp <= 0) hp = maxHp;
            Apply(id, Mathf.Clamp(tier, 0, 3), Mathf.Clamp(hp, 1, maxHp), maxHp);
        }

        /// <summary>
        /// Sends one sync packet per build in States, using live hp. Builds never repaired or
        /// upgraded have no entry and are not sent; they read as tier 0 by default.
        /// </summary>
        internal static void SendSnapshot(int toClient)
        {
            if (!LocalClient.serverOwner || ServerSendTcp == null || ResourceManager.Instance?.builds == null) return;
            foreach (KeyValuePair<int, State> entry in States)
            {
                if (!ResourceManager.Instance.builds.TryGetValue(entry.Key, out GameObject structure) || structure == null) continue;
                HitableResource resource = structure.GetComponentInChildren<HitableResource>();
                if (resource == null) continue;
                using (Packet packet = CreateSyncPacket(entry.Key, entry.Value.Tier, resource.hp, resource.maxHp))
                    ServerSendTcp.Invoke(null, new object[] { toClient, packet });
            }
        }

        internal static int GetTier(int id) => States.TryGetValue(id, out State state) ? state.Tier : 0;

        private static void ApplyVisual(HitableResource resource, int tier)
        {
            // Starts from the root object so every renderer of the build is tinted, inactive ones
            // included.
            Renderer[] renderers = resource.transform.root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers) ApplyRendererTint(renderer, tier);
        }

        internal static Color TierColor(Color original, int tier)
        {
            if (tier <= 0) return original;
            Color target = tier == 1 ? new Color(0.75f, 0.76f, 0.80f) : tier == 2 ? new Color(0.85f, 0.64f, 0.28f) : new Color(0.35f, 0.86f, 0.80f);
            // Moves 28% toward the tier colour. Example: a white channel of 1.0 at tier 1 becomes
            // 1 + (0.75 - 1) * 0.28 = 0.93.
            return Color.Lerp(original, target, 0.28f);
        }

        internal static void ApplyRendererTint(Renderer renderer, int tier)
        {
            if (renderer == null) return;
            // Colours are set through per-material property blocks, so shared materials and other
            // builds using them are unchanged. The tint starts from the shared material's colour,
            // so applying it again does not stack.
            Material[] materials = renderer.sharedMaterials;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null || !material.HasProperty("_Color")) continue;
                block.Clear();
                // Reads the existing block first so that other overrides on that material slot are
                // kept.
                renderer.GetPropertyBlock(block, i);
                block.SetColor("_Color", TierColor(material.color, tier));
                renderer.SetPropertyBlock(block, i);
            }
        }

        /// <summary>
        /// Returns a factor on processing time: 0.82, 0.62 and 0.42 for tiers 1 to 3. Example: a 10
        /// s job at tier 3 takes 4.2 s.
        /// </summary>
        internal static float StationTimeMultiplier(Component station)
        {
            HitableResource resource = station != null ? station.transform.root.GetComponentInChildren<HitableResource>() : null;
            switch (resource != null ? GetTier(resource.GetId()) : 0) { case 3: return 0.42f; case 2: return 0.62f; case 1: return 0.82f; default: return 1f; }
        }
    }

    [HarmonyPatch(typeof(Server), nameof(Server.InitializeServerPackets))]
    internal static class StructureUpgradeServerRegistrationPatch
    {
        /// <summary>
        /// Added after the game builds its server handler table, so the entry is not overwritten.
        /// </summary>
        private static void Postfix() { if (Server.PacketHandlers != null) Server.PacketHandlers[StructureUpgradeService.RequestPacketId] = StructureUpgradeService.ReceiveRequest; }
    }

    [HarmonyPatch(typeof(LocalClient), nameof(LocalClient.InitializeClientData))]
    internal static class StructureUpgradeClientRegistrationPatch
    {
        private static void Postfix()
        {
            if (LocalClient.packetHandlers == null) return;
            LocalClient.packetHandlers[StructureUpgradeService.SyncPacketId] = StructureUpgradeService.ReceiveSync;
            LocalClient.packetHandlers[272] = StructureUpgradeService.ReceiveResult;
        }
    }

    [HarmonyPatch(typeof(GameManager), "Awake")]
    internal static class StructureUpgradeResetPatch
    {
        private static void Prefix() => StructureUpgradeService.Reset();
    }

    [HarmonyPatch(typeof(FurnaceSync), nameof(FurnaceSync.StartProcessing))]
    internal static class UpgradedFurnaceSpeedPatch
    {
        /// <summary>
        /// Processing time never drops below 0.1 s.
        /// </summary>
        private static void Postfix(FurnaceSync __instance, ref float ___timeToProcess) => ___timeToProcess = Mathf.Max(0.1f, ___timeToProcess * StructureUpgradeService.StationTimeMultiplier(__instance));
    }

    [HarmonyPatch(typeof(CauldronSync), "UpdateCraftables")]
    internal static class UpgradedCauldronSpeedPatch
    {
        /// <summary>
        /// Saves whether the cauldron was already processing before the call.
        /// </summary>
        private static void Prefix(bool ___processing, out bool __state) => __state = ___processing;
        /// <summary>
        /// Scales only when this call started processing, so a job already running is not shortened
        /// again on later calls.
        /// </summary>
        private static void Postfix(CauldronSync __instance, bool __state, bool ___processing, ref float ___timeToProcess)
        { if (!__state && ___processing) ___timeToProcess = Mathf.Max(0.1f, ___timeToProcess * StructureUpgradeService.StationTimeMultiplier(__instance)); }
    }
}
