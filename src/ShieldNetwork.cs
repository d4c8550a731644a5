/*
 * Tracks which shield each player holds and whether they are blocking, syncs that over two custom
 * packets, lowers damage on the host and draws a shield on remote players' left arms. A client
 * polls its own state in TickLocal and sends it to the server, or applies it directly when it is
 * the host. Receive and SetServer store it in States, and SetServer forwards it to every other
 * client. Clients keep what they receive in RemoteStates, which UpdateRemoteVisuals turns into
 * meshes each frame through ShieldVisualPlacement. ReduceDamage reads States, and all the
 * dictionaries are static shared state that Reset and ForgetPlayer clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

internal static class ShieldNetwork
{
    /// <summary>
    /// Packet id the client uses to send its own blocking flag and item id to the server.
    /// </summary>
    internal const int BlockStatePacketId = 246;
    /// <summary>
    /// Packet id the server uses to forward one player's shield state to the other clients.
    /// </summary>
    internal const int VisualStatePacketId = 247;
    /// <summary>
    /// Extra fraction added on top of the defense cap in MaxShieldReduction; a cap of 60 gives a
    /// target of 0.6 + 0.2 = 0.8.
    /// </summary>
    internal const float ShieldCapAllowance = 0.2f;
    /// <summary>
    /// Upper bound both on the armor-plus-shield target and on a surged shield reduction.
    /// </summary>
    internal const float CombinedReductionCeiling = 0.9f;
    internal static bool LocalBlocking { get; private set; }
    /// <summary>
    /// UpdatedAt is refreshed on every message and drives staleness checks; ChangedAt keeps the
    /// time the item id last changed and is only set for entries in States.
    /// </summary>
    internal sealed class ShieldState
    {
        internal int ItemId;
        internal bool Blocking;
        internal float UpdatedAt;
        internal float ChangedAt;
    }
    /// <summary>
    /// Per-player record of the last damage value reduced and its result, kept so repeated calls in
    /// one frame agree.
    /// </summary>
    private sealed class DamageResolution
    {
        internal int Frame;
        internal int InputDamage;
        internal int OutputDamage;
    }
    /// <summary>
    /// States holds what the server has accepted and feeds damage and snapshots; RemoteStates holds
    /// what this client draws for other players.
    /// </summary>
    private static readonly Dictionary<int, ShieldState> States = new(), RemoteStates = new();
    private static readonly Dictionary<int, GameObject> RemoteVisuals = new();
    private static readonly Dictionary<int, DamageResolution> DamageResolutions = new();
    /// <summary>
    /// Looked up by reflection; each may be null, and every sender checks for that before invoking.
    /// </summary>
    private static readonly MethodInfo SendTcp = AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) });
    private static readonly MethodInfo SendToAllExcept = AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new[] { typeof(int), typeof(Packet) });
    private static readonly MethodInfo SendDirect = AccessTools.Method(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) });

    internal static void Reset()
    {
        States.Clear(); RemoteStates.Clear();
        DamageResolutions.Clear();
        LocalBlocking = false;
        // Shield objects are destroyed here, not only hidden, so none remain attached to the old
        // players.
        foreach (var visual in RemoteVisuals.Values)
            if (visual != null) UnityEngine.Object.Destroy(visual);
        RemoteVisuals.Clear();
    }
    private static float nextHeartbeat;
    internal static void TickLocal()
    {
        if (LocalClient.instance == null || GameManager.state != GameManager.GameState.Playing) return;
        bool equipped = ShieldRegistry.TryGetEquipped(out var item, out _, out _);
        bool blocking = equipped && Input.GetMouseButton(1);
        // Returns when nothing is equipped and no block is active, so a single false is sent after
        // unequipping. It also returns while the state is unchanged and the 0.45 s heartbeat is
        // not due. That heartbeat keeps UpdatedAt inside the 1.1 s window that Reduction and
        // ReduceDamage require.
        if ((!equipped && !LocalBlocking) || (blocking == LocalBlocking && Time.unscaledTime < nextHeartbeat)) return;
        nextHeartbeat = Time.unscaledTime + 0.45f;
        // An item id of -1 means no shield, and SetServer then removes the player's entry.
        SetLocal(blocking, equipped ? item.id : -1);
    }
    internal static void SetLocal(bool blocking, int itemId)
    {
        LocalBlocking = blocking;
        if (LocalClient.instance == null) return;
        // The host skips the network and writes its own state straight into States, broadcasting
        // it like any received packet.
        if (LocalClient.serverOwner) { SetServer(LocalClient.instance.myId, blocking, itemId, true); return; }
        using Packet packet = new(BlockStatePacketId);
        // The bool is written before the int, and Receive reads them in that order.
        packet.Write(blocking); packet.Write(itemId); SendTcp?.Invoke(null, new object[] { packet });
    }
    internal static void Receive(int fromClient, Packet packet)
    {
        try
        {
            bool blocking = packet.ReadBool();
            int itemId = packet.ReadInt();
            // An unknown or dead sender is forced to -1, which clears their entry instead of
            // keeping a shield.
            if (!InteractionGuard.TryPlayer(fromClient, out var player) || player.dead) itemId = -1;
            // Drops a switch to a different item that arrives within 0.5 s of the last item change
            // while the current item is still a shield. With ChangedAt 10.0, a new item at 10.3 is
            // ignored and at 10.6 is accepted. Unequip messages (-1) always pass.
            if (itemId >= 0 && States.TryGetValue(fromClient, out var exactCurrent) &&
                exactCurrent.ItemId != itemId && ShieldRegistry.TryGet(exactCurrent.ItemId, out _) &&
                Time.unscaledTime - exactCurrent.ChangedAt < 0.5f)
                return;
            SetServer(fromClient, blocking, itemId, true);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Rejected shield state: " + ex.Message); }
    }
    /// <summary>
    /// Removes every per-player entry and destroys that player's shield object.
    /// </summary>
    internal static void ForgetPlayer(int playerId)
    {
        States.Remove(playerId); RemoteStates.Remove(playerId);
        DamageResolutions.Remove(playerId);
        if (RemoteVisuals.TryGetValue(playerId, out var visual) && visual != null) UnityEngine.Object.Destroy(visual);
        RemoteVisuals.Remove(playerId);
    }

    private static void SetServer(int playerId, bool blocking, int itemId, bool broadcast)
    {
        bool isShield = ShieldRegistry.TryGet(itemId, out _);
        // ChangedAt carries over while the item stays the same, so heartbeats and block toggles do
        // not restart the 0.5 s switch window in Receive.
        float changedAt = States.TryGetValue(playerId, out var previous) && previous.ItemId == itemId ? previous.ChangedAt : Time.unscaledTime;
        if (!isShield) States.Remove(playerId);
        else States[playerId] = new ShieldState { ItemId = itemId, Blocking = blocking, UpdatedAt = Time.unscaledTime, ChangedAt = changedAt };
        // The host is also a client, so it mirrors other players into RemoteStates to draw their
        // shields; its own entry is left out.
        if (LocalClient.instance != null && playerId != LocalClient.instance.myId)
        {
            if (!isShield) RemoteStates.Remove(playerId);
            else RemoteStates[playerId] = new ShieldState { ItemId = itemId, Blocking = blocking, UpdatedAt = Time.unscaledTime };
        }
        if (!broadcast || SendDirect == null || LocalClient.instance == null || Server.clients == null || NetworkController.Instance == null) return;
        // Iterates over a copy of the client table and skips the player who sent the state and
        // slots without a player.
        foreach (var pair in Server.clients.ToArray())
            if (pair.Key != playerId && pair.Value?.player != null)
                try
                {
                    using Packet packet = new(VisualStatePacketId);
                    // The write order playerId, itemId, blocking must match ReceiveVisual. The try
                    // sits per client, so one failed send does not stop the rest.
                    packet.Write(playerId); packet.Write(itemId); packet.Write(blocking); SendDirect.Invoke(null, new object[] { pair.Key, packet });
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"Skipped shield state broadcast to client {pair.Key}: {ex.Message}"); }
    }
    internal static void ReceiveVisual(Packet packet)
    {
        try
        {
            int playerId = packet.ReadInt(), itemId = packet.ReadInt(); bool blocking = packet.ReadBool();
            // Ignores the server echoing this client's own state, which TickLocal already owns.
            if (LocalClient.instance != null && playerId == LocalClient.instance.myId) return;
            if (!ShieldRegistry.TryGet(itemId, out _)) RemoteStates.Remove(playerId);
            else RemoteStates[playerId] = new ShieldState { ItemId = itemId, Blocking = blocking, UpdatedAt = Time.unscaledTime };
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Rejected remote shield visual: " + ex.Message); }
    }
    /// <summary>
    /// Sends a client every other player's state from States, skipping entries older than 2 s or
    /// whose item is no longer a shield.
    /// </summary>
    internal static void SendSnapshot(int toClient)
    {
        if (SendDirect == null) return;
        foreach (var pair in States)
        {
            if (pair.Key == toClient || Time.unscaledTime - pair.Value.UpdatedAt > 2f || !ShieldRegistry.TryGet(pair.Value.ItemId, out _)) continue;
            using Packet packet = new(VisualStatePacketId);
            packet.Write(pair.Key); packet.Write(pair.Value.ItemId); packet.Write(pair.Value.Blocking); SendDirect.Invoke(null, new object[] { toClient, packet });
        }
    }
    /// <summary>
    /// Writes RemoteStates without a registry check; UpdateRemoteVisuals drops the entry on its
    /// next pass if the item is not a shield.
    /// </summary>
    internal static void SetAuditState(int playerId, int itemId, bool blocking)
    {
        RemoteStates[playerId] = new ShieldState { ItemId = itemId, Blocking = blocking, UpdatedAt = Time.unscaledTime };
    }
    internal static float Reduction(int playerId)
    {
        if (!States.TryGetValue(playerId, out var state) || Time.unscaledTime - state.UpdatedAt > 1.1f ||
            !ShieldRegistry.TryGet(state.ItemId, out var item)) return 0f;
        // Blocking triples the passive value, so a passive 0.1 gives 0.3; the MaxShieldReduction
        // cap is not applied here.
        return Mathf.Clamp01(item.PassiveReduction * (state.Blocking ? 3f : 1f));
    }
    /// <summary>
    /// Returns the largest shield fraction that, stacked on armor as 1 − (1 − base)(1 − shield),
    /// still reaches only the target. With target 0.8 and base 0.5: 1 − 0.2 / 0.5 = 0.6, and (1 −
    /// 0.5)(1 − 0.6) = 0.2 leaves a combined 0.8.
    /// </summary>
    internal static float MaxShieldReduction(int playerId)
    {
        // With no client table or no entry, client stays null and the armor part stays 0.
        Client client = null; Server.clients?.TryGetValue(playerId, out client);
        int[] powerups = client?.player?.powerups;
        float cap = MythicalArtifactService.DefenseCap(powerups);
        float baseReduction = 0f;
        if (client?.player != null && PowerupInventory.Instance != null)
            baseReduction = DamageReductionRules.Percent(client.player.totalArmor,
                PowerupInventory.Instance.GetDefenseMultiplier(powerups), cap) / 100f;
        float target = Mathf.Min(CombinedReductionCeiling, cap / 100f + ShieldCapAllowance);
        // Armor alone already meets the target, so the shield adds nothing.
        if (baseReduction >= target) return 0f;
        return Mathf.Clamp01(1f - (1f - target) / Mathf.Max(0.01f, 1f - baseReduction));
    }
    internal static int ReduceDamage(int playerId, int damage)
    {
        if (damage <= 0) return damage;
        // A second call in the same frame with the same damage returns the cached result, so one
        // hit gets a single surge roll.
        if (DamageResolutions.TryGetValue(playerId, out var previous) &&
            previous.Frame == Time.frameCount && previous.InputDamage == damage)
            return previous.OutputDamage;
        // A value equal to this frame's cached output is taken as already reduced and passed
        // through unchanged, so it is not reduced twice.
        if (previous != null && previous.Frame == Time.frameCount && previous.OutputDamage == damage)
            return damage;
        if (!States.TryGetValue(playerId, out var state) || Time.unscaledTime - state.UpdatedAt > 1.1f ||
            !ShieldRegistry.TryGet(state.ItemId, out var item))
            return damage;
        float reduction = Mathf.Clamp01(item.PassiveReduction * (state.Blocking ? 3f : 1f));
        // A surge triples the reduction again, capped at 0.9: a blocking 0.3 becomes 0.9 before
        // the headroom cap below.
        if (UnityEngine.Random.value < item.SurgeChance) reduction = Mathf.Min(CombinedReductionCeiling, reduction * 3f);
        reduction = Mathf.Min(reduction, MaxShieldReduction(playerId));
        // Any reduced hit still deals at least 1. Damage 10 at 0.6 gives 4. Mathf.RoundToInt
        // rounds exact halves to the even integer.
        int output = reduction <= 0f ? damage :
            Mathf.Max(1, Mathf.RoundToInt(damage * (1f - reduction)));
        // Only hits that a shield actually touched are cached; the early returns leave the
        // previous record in place.
        DamageResolutions[playerId] = new DamageResolution { Frame = Time.frameCount, InputDamage = damage, OutputDamage = output };
        return output;
    }
    internal static void UpdateRemoteVisuals()
    {
        if (RemoteStates.Count == 0 || GameManager.players == null) return;
        // Iterates over a copy of the keys because entries are removed inside the loop.
        foreach (int id in RemoteStates.Keys.ToArray())
        {
            var state = RemoteStates[id];
            // Entries are dropped after 2 s without an update, when the player or their object is
            // gone, or when the item is not a shield. The shield object is then hidden, not
            // destroyed, so GetRemoteVisual can reuse it.
            if (Time.unscaledTime - state.UpdatedAt > 2f || !GameManager.players.TryGetValue(id, out var player) ||
                player?.onlinePlayer == null || !ShieldRegistry.TryGet(state.ItemId, out var item))
            {
                RemoteStates.Remove(id);
                if (RemoteVisuals.TryGetValue(id, out var old) && old != null) old.SetActive(false);
                continue;
            }
            var visual = GetRemoteVisual(id, player.onlinePlayer);
            if (visual == null) continue;
            // A shield that was hidden snaps into place instead of sliding in from its old
            // position.
            bool appeared = !visual.activeSelf;
            visual.SetActive(true); visual.GetComponent<MeshFilter>().sharedMesh = item.Item.mesh;
            visual.GetComponent<MeshRenderer>().sharedMaterial = item.Item.material;
            var presentation = player.onlinePlayer.GetComponent<RemotePlayerPresentation>();
            ShieldVisualPlacement.Apply(visual, player.onlinePlayer.transform,
                presentation?.LeftHand, state.Blocking, appeared, Time.deltaTime);
        }
    }
    /// <summary>
    /// Returns the player's cached shield object, or creates an empty inactive one holding only a
    /// MeshFilter and MeshRenderer. It is parented under the presentation's VisualRoot when there
    /// is one, otherwise under the player. An existing object is reparented if that root changed.
    /// </summary>
    private static GameObject GetRemoteVisual(int id, OnlinePlayer player)
    {
        var presentation = player.GetComponent<RemotePlayerPresentation>();
        Transform root = presentation?.VisualRoot != null ? presentation.VisualRoot : player.transform;
        if (RemoteVisuals.TryGetValue(id, out var existing) && existing != null)
        {
            if (existing.transform.parent != root) existing.transform.SetParent(root, false);
            return existing;
        }
        var visual = new GameObject($"Muck Replayable Remote Shield {id}");
        visual.transform.SetParent(root, false);
        visual.layer = 0;
        visual.AddComponent<MeshFilter>(); visual.AddComponent<MeshRenderer>(); visual.SetActive(false);
        RemoteVisuals[id] = visual; return visual;
    }
    internal static Transform FindLeftHand(Transform root)
    {
        if (root == null) return null;
        // Names are lowercased with spaces removed before matching. The first match in hierarchy
        // order wins, inactive children included, and the result is null when nothing matches.
        return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(value =>
        {
            string name = (value.name ?? string.Empty).ToLowerInvariant().Replace(" ", string.Empty);
            return name.Contains("lefthand") || name.Contains("hand_l") || name.Contains("hand.l") ||
                name.Contains("l_hand") || name.Contains("handleft") || (name.Contains("left") && name.Contains("hand"));
        });
    }
}

internal static class ShieldVisualPlacement
{
    internal static void Apply(GameObject visual, Transform bodyRoot, Transform leftHand,
        bool blocking, bool snap, float deltaTime)
    {
        if (visual == null || bodyRoot == null) return;
        // Forward is horizontal, so up × forward yields a horizontal right vector in Unity's
        // left-handed space.
        Vector3 forward = VisualForward(bodyRoot), right = Vector3.Cross(Vector3.up, forward).normalized;
        // The blend lives on the shield object, so its 0–1 value persists between frames for each
        // player.
        var blend = visual.GetComponent<ShieldArmBlend>() ?? visual.AddComponent<ShieldArmBlend>();
        float target = blocking ? 1f : 0f;
        // Smoothing that does not depend on frame rate: at 60 fps, 1 − e^(−15/60) ≈ 0.22 of the
        // remaining gap is closed each frame.
        blend.Amount = snap ? target : Mathf.Lerp(blend.Amount, target,
            1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) * 15f));

        ResolveLeftArm(bodyRoot, leftHand, out var upper, out var forearm, out var end);
        // The arm is posed only while some blocking blend remains and all three bones were found.
        if (blend.Amount > 0.001f && upper != null && forearm != null && end != null)
        {
            // Measure the real body, then use fixed offsets above and in front of it.
            Transform torso = bodyRoot.GetComponentsInChildren<Transform>(true).FirstOrDefault(value => string.Equals(value.name, "Torso 1", StringComparison.OrdinalIgnoreCase));
            Vector3 body = torso != null ? torso.position + Vector3.up * 0.24f : bodyRoot.position + Vector3.up * 0.82f;
            // The unblocked target is the hand's current end position, so a blend of 0 leaves the
            // animated arm as it is.
            Vector3 unblockedTarget = end.position;
            Vector3 blockedTarget = body + forward * 0.56f - right * 0.03f + Vector3.up * 0.43f;
            SolveArm(upper, forearm, end, Vector3.Lerp(
                unblockedTarget,
                blockedTarget,
                blend.Amount), forward, right);
        }
        // The shield sits 46 % along the forearm-to-end segment, pushed forward. It falls back to
        // the hand, then to a fixed offset from the body.
        Vector3 position;
        if (forearm != null && end != null)
            position = Vector3.Lerp(forearm.position, end.position, .46f) + forward * .22f - right * .055f;
        else if (leftHand != null) position = leftHand.position + forward * 0.075f;
        else position = bodyRoot.position + Vector3.up * 0.72f - right * 0.42f + forward * 0.075f;
        var rotation = Quaternion.LookRotation(forward, Vector3.up) *
            Quaternion.Euler(3f, 1f, Mathf.Lerp(-11f, -2f, blend.Amount));
        var parent = visual.transform.parent;
        Vector3 lossyScale = parent != null ? parent.lossyScale : Vector3.one;
        // Dividing by the parent's absolute lossy scale keeps the world size near 0.714; a parent
        // scaled 2 gives a local 0.357.
        var localScale = new Vector3(0.714f / Mathf.Max(0.01f, Mathf.Abs(lossyScale.x)),
            0.714f / Mathf.Max(0.01f, Mathf.Abs(lossyScale.y)),
            0.714f / Mathf.Max(0.01f, Mathf.Abs(lossyScale.z)));
        if (snap)
        {
            visual.transform.position = position; visual.transform.rotation = rotation;
            visual.transform.localScale = localScale;
        }
        else
        {
            float smoothing = 1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) * 22f);
            visual.transform.position = Vector3.Lerp(visual.transform.position, position, smoothing);
            visual.transform.rotation = Quaternion.Slerp(visual.transform.rotation, rotation, smoothing);
            visual.transform.localScale = Vector3.Lerp(visual.transform.localScale, localScale, smoothing);
        }
    }
    /// <summary>
    /// Uses the humanoid bones when the animator provides all three, otherwise bones with the names
    /// below. Missing ones fall back to the supplied hand, the forearm's first child and the
    /// forearm's parent. If forearm and end both become the supplied hand, their length is 0 and
    /// SolveArm does nothing.
    /// </summary>
    private static void ResolveLeftArm(Transform root, Transform suppliedHand,
        out Transform upper, out Transform forearm, out Transform end)
    {
        upper = null; forearm = null; end = null;
        var animator = root.GetComponentInChildren<Animator>(true);
        if (animator != null && animator.isHuman)
        {
            upper = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            forearm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            end = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            if (upper != null && forearm != null && end != null) return;
        }
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        upper = all.FirstOrDefault(value => string.Equals(value.name, "Shoulder.L", StringComparison.OrdinalIgnoreCase));
        forearm = all.FirstOrDefault(value => string.Equals(value.name, "Hand.L", StringComparison.OrdinalIgnoreCase));
        end = all.FirstOrDefault(value => string.Equals(value.name, "Hand.L_end", StringComparison.OrdinalIgnoreCase));
        if (forearm == null) forearm = suppliedHand;
        if (end == null && forearm != null && forearm.childCount > 0) end = forearm.GetChild(0);
        if (end == null) end = suppliedHand;
        if (upper == null && forearm != null) upper = forearm.parent;
    }
    /// <summary>
    /// A two-bone solver. The target distance is clamped to what the bones can reach, so the square
    /// root stays real. With both lengths 0.3 and distance 0.4: x = 0.16 / 0.8 = 0.2 and y = √(0.09
    /// − 0.04) ≈ 0.224.
    /// </summary>
    private static void SolveArm(Transform upper, Transform forearm, Transform end,
        Vector3 target, Vector3 forward, Vector3 right)
    {
        Vector3 shoulder = upper.position;
        var upperLength = Vector3.Distance(shoulder, forearm.position);
        var lowerLength = Vector3.Distance(forearm.position, end.position);
        Vector3 offset = target - shoulder;
        if (upperLength < .001f || lowerLength < .001f || offset.sqrMagnitude < .000001f) return;
        Vector3 direction = offset.normalized;
        float distance = Mathf.Clamp(offset.magnitude,
            Mathf.Abs(upperLength - lowerLength) + .001f, upperLength + lowerLength - .001f);
        target = shoulder + direction * distance;
        // The pole points left, down and slightly forward, and its part perpendicular to the reach
        // direction decides which way the elbow bends.
        var pole = -right * .9f - Vector3.up * .62f + forward * .12f;
        var across = pole - direction * Vector3.Dot(pole, direction);
        // When the pole lies along the reach direction, a horizontal perpendicular stands in.
        if (across.sqrMagnitude < .0001f) across = Vector3.Cross(direction, Vector3.up);
        across.Normalize();
        float x = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
        float y = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - x * x));
        var elbow = shoulder + direction * x + across * y;
        var oldUpper = forearm.position - shoulder;
        var newUpper = elbow - shoulder;
        if (oldUpper.sqrMagnitude > .000001f && newUpper.sqrMagnitude > .000001f)
            upper.rotation = Quaternion.FromToRotation(oldUpper, newUpper) * upper.rotation;
        // Read after the upper rotation, so when the forearm hangs under the upper arm its new
        // elbow position is used.
        var oldLower = end.position - forearm.position;
        var newLower = target - forearm.position;
        if (oldLower.sqrMagnitude > .000001f && newLower.sqrMagnitude > .000001f)
            forearm.rotation = Quaternion.FromToRotation(oldLower, newLower) * forearm.rotation;
    }
    /// <summary>
    /// Facing comes from the head toward the average of its "Eye" children, flattened onto the
    /// ground. It falls back to the root's flattened forward, then to world forward.
    /// </summary>
    private static Vector3 VisualForward(Transform root)
    {
        Transform head = root.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(value => string.Equals(value.name, "Head", StringComparison.OrdinalIgnoreCase));
        if (head != null)
        {
            Transform[] eyes = head.GetComponentsInChildren<Transform>(true)
                .Where(value => value != head && (value.name ?? string.Empty).StartsWith(
                    "Eye", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (eyes.Length > 0)
            {
                Vector3 average = Vector3.zero;
                foreach (Transform eye in eyes) average += eye.position;
                average /= eyes.Length;
                var gazeFromEyes = average - head.position; gazeFromEyes.y = 0f;
                if (gazeFromEyes.sqrMagnitude > .001f) return gazeFromEyes.normalized;
            }
        }
        var fallback = root.forward; fallback.y = 0f;
        return fallback.sqrMagnitude > .001f ? fallback.normalized : Vector3.forward;
    }
}

/// <summary>
/// Blend between unblocked (0) and blocked (1), eased by Apply and reset by a snap.
/// </summary>
internal sealed class ShieldArmBlend : MonoBehaviour
{
    internal float Amount;
}
