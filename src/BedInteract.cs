/*
 * Lets players sleep in a placed bed at night and speeds up the night while every living,
 * connected player is validly in bed. A bed interaction sends a request to sleep or wake. The host
 * decides it in SetServer, updates the shared Sleeping and Beds tables, sends a sync packet to all
 * clients and applies the change itself; other clients apply the sync through ReceiveSync.
 * SleepController runs each frame to revalidate host state, lock local input, watch for wake keys
 * and pin the sleeper, the camera and remote bodies to their beds. Harmony patches register both
 * packet handlers, scale the day cycle, wake the player on damage and clear all state when a
 * GameManager awakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// Interaction hook on a bed object; only Interact and GetName do any work, and the other
    /// members are empty.
    /// </summary>
    internal sealed class BedInteract : MonoBehaviour, Interactable
    {
        public void Interact()
        {
            // Searches every child under the hierarchy's root, so the hook works wherever it sits
            // on the bed; the resource id is what SetServer later looks up in ResourceManager's
            // list.
            var bed = transform.root.GetComponentInChildren<HitableResource>();
            if (bed != null)
                SleepService.RequestLocal(bed.GetId());
        }
        public void LocalExecute() { }
        public void AllExecute() { }
        public void ServerExecute(int fromClient = -1) { }
        public void RemoveObject() { }
        public string GetName()
        {
            // The prompt follows IsNight, so it switches by itself as the day cycle crosses the
            // night bounds.
            return SleepService.IsNight
                ? $"Sleep\n<size=50%>(Press \"{InputManager.interact}\")</size>"
                : "Bed\n<size=50%>(Can only sleep at night)</size>";
        }
        public bool IsStarted() => false;
    }

    internal static class SleepService
    {
        /// <summary>
        /// A request goes from a client to the host with a bed id and the wanted state; a sync goes
        /// from the host to all clients with player id, bed id and state.
        /// </summary>
        internal const int RequestPacketId = 248;
        internal const int SyncPacketId = 249;
        /// <summary>
        /// Sleeping holds player ids and Beds maps player id to bed id; every path that adds to or
        /// removes from one does the same to the other.
        /// </summary>
        private static readonly HashSet<int> Sleeping = new();
        private static readonly Dictionary<int, int> Beds = new();
        /// <summary>
        /// Bounds are exclusive, so a time of exactly 0.5 or anything from 0.99 up counts as day.
        /// </summary>
        internal static bool IsNight => DayCycle.time > 0.5f && DayCycle.time < 0.99f;
        internal static bool LocalSleeping => LocalClient.instance != null && Sleeping.Contains(LocalClient.instance.myId);
        internal static bool IsSleeping(int playerId) => Sleeping.Contains(playerId);
        /// <summary>
        /// Finds the manager entry whose onlinePlayer is this exact object, then checks that
        /// entry's id.
        /// </summary>
        internal static bool IsOnlinePlayerSleeping(OnlinePlayer player) =>
            player != null && GameManager.players != null && GameManager.players.Values.Any(value =>
                value?.onlinePlayer == player && Sleeping.Contains(value.id));

        internal static bool FastNight
        {
            get
            {
                if (!IsNight || GameManager.players == null) return false;
                // Dead and disconnected players are left out, so they never hold the night back.
                var ids = GameManager.players.Values
                    .Where(player => player != null && !player.dead && !player.disconnected)
                    .Select(player => player.id)
                    .ToArray();
                // An empty set returns false. Example: three players, one dead, the other two
                // asleep within range of their beds gives true.
                return ids.Length > 0 && ids.All(id => Sleeping.Contains(id) && IsValidSleepEntry(id));
            }
        }

        /// <summary>
        /// Needs a recorded bed, a live connected player and an active bed that still carries a
        /// BedInteract. The 10-unit limit is looser than the 8 units SetServer checks when granting
        /// sleep, so small drift does not wake anyone.
        /// </summary>
        private static bool IsValidSleepEntry(int playerId)
        {
            if (!Beds.TryGetValue(playerId, out var bedId) || GameManager.players == null ||
                !GameManager.players.TryGetValue(playerId, out var player) || player == null || player.dead ||
                player.disconnected || ResourceManager.Instance?.list == null ||
                !ResourceManager.Instance.list.TryGetValue(bedId, out var bed) || bed == null ||
                !bed.activeInHierarchy || bed.GetComponentInChildren<BedInteract>(true) == null) return false;
            return Vector3.Distance(player.transform.position, bed.transform.position) <= 10f;
        }

        internal static void Reset()
        {
            // Bones are put back before the table is cleared so no avatar stays in the lying pose.
            foreach (var pose in AppliedPoses.Values)
                if (pose?.Bone != null)
                {
                    pose.Bone.localPosition = pose.LocalPosition;
                    pose.Bone.localRotation = pose.LocalRotation;
                }
            AppliedPoses.Clear();
            Sleeping.Clear();
            Beds.Clear();
        }

        internal static void RequestLocal(int bedId)
        {
            if (LocalClient.instance == null || GameManager.instance == null) return;
            // The request toggles: a sleeping player asks to wake, anyone else asks to sleep.
            bool sleep = !LocalSleeping;
            // Only going to sleep needs night; waking is allowed at any time. When refused, only a
            // local notice is shown and nothing is sent.
            if (sleep && !IsNight) { ReforgedRuntime.Instance?.Notify(LocalizationService.Ui("ui_beds_night")); return; }
            // The host decides its own request directly; other clients write the bed id before the
            // bool, the order ReceiveRequest reads them in.
            if (LocalClient.serverOwner) SetServer(LocalClient.instance.myId, bedId, sleep);
            else
            {
                using var packet = new Packet(RequestPacketId);
                packet.Write(bedId); packet.Write(sleep);
                // Invoked as a static method with no target; if the reflected lookup found
                // nothing, the send is skipped without error.
                ClientSendTcp?.Invoke(null, new object[] { packet });
            }
        }

        internal static void ReceiveRequest(int fromClient, Packet packet)
        {
            // The sender's client id becomes the player id. A malformed packet is logged and
            // dropped.
            try { SetServer(fromClient, packet.ReadInt(), packet.ReadBool()); }
            catch (Exception exception) { Plugin.Log.LogWarning("Rejected bed request: " + exception.Message); }
        }

        private static void SetServer(int playerId, int bedId, bool sleep)
        {
            if (sleep)
            {
                // A rejected request returns without broadcasting: not night, unknown or dead
                // player, unknown bed, a bed with no BedInteract, or a bed already held by another
                // player. Asking again for one's own bed passes the occupancy check.
                if (!IsNight || GameManager.players == null || !GameManager.players.TryGetValue(playerId, out var sleeper) ||
                    sleeper == null || sleeper.dead || ResourceManager.Instance?.list == null ||
                    !ResourceManager.Instance.list.TryGetValue(bedId, out var bed) || bed.GetComponentInChildren<BedInteract>() == null ||
                    Beds.Any(pair => pair.Key != playerId && pair.Value == bedId)) return;
                // The 8-unit check uses the server's record of the player's position and applies
                // only when that client record exists.
                if (Server.clients != null && Server.clients.TryGetValue(playerId, out var client) &&
                    client?.player != null && Vector3.Distance(client.player.pos, bed.transform.position) > 8f) return;
                Sleeping.Add(playerId); Beds[playerId] = bedId;
            }
            else { Sleeping.Remove(playerId); Beds.Remove(playerId); }
            // Both granted sleep and any wake request reach the broadcast, even a wake for a
            // player who was not asleep.
            Broadcast(playerId, bedId, sleep);
        }

        private static void Broadcast(int playerId, int bedId, bool sleeping)
        {
            using var packet = new Packet(SyncPacketId);
            // Written in the order ReceiveSync reads them.
            packet.Write(playerId); packet.Write(bedId); packet.Write(sleeping);
            ServerSendAll?.Invoke(null, new object[] { packet });
            // The host applies its own copy right after sending.
            ApplyState(playerId, bedId, sleeping);
        }

        internal static void ReceiveSync(Packet packet)
        {
            try { ApplyState(packet.ReadInt(), packet.ReadInt(), packet.ReadBool()); }
            catch (Exception exception) { Plugin.Log.LogWarning("Rejected bed state: " + exception.Message); }
        }

        private static void ApplyState(int playerId, int bedId, bool sleeping)
        {
            if (sleeping) { Sleeping.Add(playerId); Beds[playerId] = bedId; }
            else { Sleeping.Remove(playerId); Beds.Remove(playerId); RestorePose(playerId); }
            // Only the local player is moved: onto the bed surface at 0.91 up and 0.08 forward in
            // bed space, facing the bed's yaw alone, with velocity zeroed so physics does not
            // carry the body away.
            if (sleeping && LocalClient.instance != null && playerId == LocalClient.instance.myId &&
                ResourceManager.Instance?.list != null && ResourceManager.Instance.list.TryGetValue(bedId, out var bed) &&
                PlayerMovement.Instance != null)
            {
                PlayerMovement.Instance.transform.position = bed.transform.TransformPoint(BedRegistry.ScaleBuiltPoint(new Vector3(0f, 0.91f, 0.08f)));
                PlayerMovement.Instance.transform.rotation = UnityEngine.Quaternion.Euler(0f, bed.transform.eulerAngles.y, 0f);
                PlayerMovement.Instance.GetRb().velocity = Vector3.zero;
            }
        }

        internal static void WakeLocal()
        {
            if (!LocalSleeping || LocalClient.instance == null) return;
            // Asks to wake for the recorded bed, or for -1 if none is recorded; SetServer does not
            // check the bed id when waking.
            RequestLocal(Beds.TryGetValue(LocalClient.instance.myId, out int bed) ? bed : -1);
        }

        /// <summary>
        /// Returns false whenever any link from player to bed id to live object is missing.
        /// </summary>
        internal static bool TryGetBed(int playerId, out Transform bed)
        {
            bed = null;
            if (!Beds.TryGetValue(playerId, out var bedId) || ResourceManager.Instance?.list == null ||
                !ResourceManager.Instance.list.TryGetValue(bedId, out var bedObject) || bedObject == null) return false;
            bed = bedObject.transform; return true;
        }

        internal static void ValidateServerState()
        {
            if (!LocalClient.serverOwner) return;
            // Copied first because SetServer removes entries while the loop runs. At dawn, when
            // time reaches 0.99, every sleeper gets a wake broadcast.
            foreach (var playerId in Sleeping.ToArray())
                if (!IsNight || !IsValidSleepEntry(playerId))
                    SetServer(playerId, Beds.TryGetValue(playerId, out int bedId) ? bedId : -1, false);
        }

        internal static void ApplyRemotePose()
        {
            if (GameManager.players == null) return;
            foreach (var player in GameManager.players.Values)
            {
                if (player?.onlinePlayer?.upperBody == null) continue;
                if (!Sleeping.Contains(player.id)) { RestorePose(player.id); continue; }
                // On the first frame of sleep this takes the hips bone from a humanoid animator,
                // falls back to upperBody, and stores the bone's rest pose.
                if (!AppliedPoses.TryGetValue(player.id, out var pose) || pose?.Bone == null)
                {
                    Transform bone = null;
                    Animator animator = player.onlinePlayer.animator;
                    try { if (animator != null && animator.isHuman) bone = animator.GetBoneTransform(HumanBodyBones.Hips); }
                    catch { bone = null; }
                    if (bone == null) bone = player.onlinePlayer.upperBody;
                    pose = new SleepPose { Bone = bone, LocalPosition = bone.localPosition, LocalRotation = bone.localRotation };
                    AppliedPoses[player.id] = pose;
                }
                // Rebuilt from the stored rest pose every frame instead of rotating the current
                // bone, so the 86-degree tilt about local X never builds up.
                pose.Bone.localPosition = pose.LocalPosition;
                pose.Bone.localRotation = pose.LocalRotation * UnityEngine.Quaternion.Euler(86f, 0f, 0f);
                if (TryGetBed(player.id, out Transform bed))
                {
                    player.transform.position = bed.TransformPoint(BedRegistry.ScaleBuiltPoint(new Vector3(0f, 0.91f, 0.08f)));
                    player.transform.rotation = UnityEngine.Quaternion.Euler(0f, bed.eulerAngles.y, 0f);
                }
            }
            // Players no longer in the manager get their bones restored and their entries dropped.
            foreach (var playerId in AppliedPoses.Keys.Where(id => !GameManager.players.ContainsKey(id)).ToArray())
                RestorePose(playerId);
        }

        private static void RestorePose(int playerId)
        {
            if (!AppliedPoses.TryGetValue(playerId, out var pose)) return;
            if (pose?.Bone != null) { pose.Bone.localPosition = pose.LocalPosition; pose.Bone.localRotation = pose.LocalRotation; }
            AppliedPoses.Remove(playerId);
        }

        private static readonly Dictionary<int, SleepPose> AppliedPoses = new();
        /// <summary>
        /// Resolved once when the type initializes; a null result makes the matching send a silent
        /// no-op.
        /// </summary>
        private static readonly MethodInfo ClientSendTcp = AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) });
        private static readonly MethodInfo ServerSendAll = AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new[] { typeof(Packet) });
        /// <summary>
        /// A bone together with the local pose it had before sleep began.
        /// </summary>
        private sealed class SleepPose
        {
            internal Transform Bone;
            internal Vector3 LocalPosition;
            internal UnityEngine.Quaternion LocalRotation;
        }
    }

    /// <summary>
    /// The high execution order runs these callbacks after scripts with lower order, so the bed
    /// snapping in LateUpdate wins over their placement.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    internal sealed class SleepController : MonoBehaviour
    {
        /// <summary>
        /// inputSuppressed marks that this controller disabled PlayerInput, and inputWasActive
        /// holds the value to put back.
        /// </summary>
        private bool inputSuppressed;
        private bool inputWasActive;
        private float nextValidation;

        /// <summary>
        /// Wake keys are ignored until 0.12 s have passed and every key is released, so the press
        /// that started sleep cannot end it at once.
        /// </summary>
        private bool wakeInputArmed;
        private float wakeInputEligibleAt;

        private void Update()
        {
            // Throttled to every 0.25 s of unscaled time; on non-hosts ValidateServerState returns
            // straight away.
            if (Time.unscaledTime >= nextValidation) { nextValidation = Time.unscaledTime + 0.25f; SleepService.ValidateServerState(); }
            bool sleeping = SleepService.LocalSleeping;
            // Runs once per sleep because inputSuppressed stays set until waking; without
            // PlayerInput it is tried again next frame.
            if (sleeping && !inputSuppressed && PlayerInput.Instance != null)
            {
                inputSuppressed = true;
                inputWasActive = PlayerInput.Instance.active;
                PlayerInput.Instance.active = false;

                wakeInputArmed = false;
                wakeInputEligibleAt = Time.unscaledTime + 0.12f;
                ReforgedRuntime.Instance?.Notify(LocalizationService.Ui("ui_sleeping", InputManager.interact), 5f);
            }
            if (sleeping)
            {
                if (!wakeInputArmed)
                {
                    // Example: sleep starts at 10.00 s, keys are polled from 10.12 s, arming
                    // happens once none is held, and the next fresh press wakes.
                    if (Time.unscaledTime >= wakeInputEligibleAt && !AnyWakeKeyHeld()) wakeInputArmed = true;
                }
                else if (AnyWakeKeyPressed()) SleepService.WakeLocal();
            }
            if (!sleeping && inputSuppressed)
            {
                inputSuppressed = false;
                wakeInputArmed = false;
                // Puts back the earlier active state rather than forcing input on.
                if (PlayerInput.Instance != null) PlayerInput.Instance.active = inputWasActive;
            }
        }

        /// <summary>
        /// GetKey here checks for release before arming, while the GetKeyDown version below only
        /// sees new presses.
        /// </summary>
        private static bool AnyWakeKeyHeld() =>
            Input.GetKey(InputManager.interact) || Input.GetKey(InputManager.forward) ||
            Input.GetKey(InputManager.backwards) || Input.GetKey(InputManager.left) ||
            Input.GetKey(InputManager.right) || Input.GetKey(InputManager.jump) ||
            Input.GetKey(InputManager.sprint) || Input.GetKey(KeyCode.C);

        private static bool AnyWakeKeyPressed() =>
            Input.GetKeyDown(InputManager.interact) || Input.GetKeyDown(InputManager.forward) ||
            Input.GetKeyDown(InputManager.backwards) || Input.GetKeyDown(InputManager.left) ||
            Input.GetKeyDown(InputManager.right) || Input.GetKeyDown(InputManager.jump) ||
            Input.GetKeyDown(InputManager.sprint) || Input.GetKeyDown(KeyCode.C);

        private void LateUpdate()
        {
            // Remote poses are applied first, then the local body and camera are pinned to the
            // bed.
            SleepService.ApplyRemotePose();
            if (!SleepService.LocalSleeping || MoveCamera.Instance == null || LocalClient.instance == null ||
                !SleepService.TryGetBed(LocalClient.instance.myId, out Transform bed)) return;

            if (PlayerMovement.Instance != null)
            {
                PlayerMovement.Instance.transform.position = bed.TransformPoint(BedRegistry.ScaleBuiltPoint(new Vector3(0f, 0.91f, 0.08f)));
                PlayerMovement.Instance.transform.rotation = UnityEngine.Quaternion.Euler(0f, bed.eulerAngles.y, 0f);
                var rigidbody = PlayerMovement.Instance.GetRb();
                if (rigidbody != null) { rigidbody.velocity = Vector3.zero; rigidbody.angularVelocity = Vector3.zero; }
            }

            // The camera sits 1.04 up and 0.34 behind in bed space, pitched 10 degrees and rolled
            // 76 degrees around the bed's yaw.
            MoveCamera.Instance.transform.position = bed.TransformPoint(BedRegistry.ScaleBuiltPoint(new Vector3(0f, 1.04f, -0.34f)));
            MoveCamera.Instance.transform.rotation = UnityEngine.Quaternion.Euler(10f, bed.eulerAngles.y, 76f);
        }
    }

    [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
    internal static class BedServerPacketPatch
    {
        /// <summary>
        /// Runs after the game fills its own handlers, and assigning by index replaces any earlier
        /// handler for this id.
        /// </summary>
        private static void Postfix()
        {
            if (Server.PacketHandlers != null)
                Server.PacketHandlers[SleepService.RequestPacketId] = SleepService.ReceiveRequest;
        }
    }

    [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
    internal static class BedClientPacketPatch
    {
        private static void Postfix()
        {
            if (LocalClient.packetHandlers != null)
                LocalClient.packetHandlers[SleepService.SyncPacketId] = SleepService.ReceiveSync;
        }
    }

    [HarmonyPatch(typeof(BuildManager), "BuildItem")]
    internal static class ActivateBedBuildPatch
    {
        private static void Postfix(int itemID, GameObject __result)
        {
            // Built beds are forced active, since IsValidSleepEntry needs the bed active in the
            // hierarchy.
            if (BedRegistry.Item != null && itemID == BedRegistry.Item.id && __result != null) __result.SetActive(true);
        }
    }

    [HarmonyPatch(typeof(Item), "UpdateMesh")]
    internal static class BedDroppedItemScalePatch
    {
        private static void Postfix(Item __instance)
        {
            if (__instance?.item == null || BedRegistry.Item == null || __instance.item.id != BedRegistry.Item.id) return;
            // Set again after every mesh update, so a dropped bed always shows at 0.12 scale.
            __instance.transform.localScale = Vector3.one * 0.12f;
        }
    }

    [HarmonyPatch(typeof(DayCycle), "Update")]
    internal static class SleepingNightSpeedPatch
    {
        private static void Prefix(DayCycle __instance, out float __state)
        {
            // Example: a speed of 1 becomes 7 for this Update only, and the postfix puts 1 back,
            // so the multiplier never persists.
            __state = __instance.timeSpeed;
            if (SleepService.FastNight) __instance.timeSpeed *= 7f;
        }
        private static void Postfix(DayCycle __instance, float __state) => __instance.timeSpeed = __state;
    }

    [HarmonyPatch(typeof(PlayerStatus), "HandleDamage")]
    internal static class DamageWakesSleepingPlayerPatch
    {
        /// <summary>
        /// Any damage handled locally triggers a wake request; WakeLocal does nothing when the
        /// local player is awake.
        /// </summary>
        private static void Postfix() => SleepService.WakeLocal();
    }

    [HarmonyPatch(typeof(GameManager), "Awake")]
    internal static class SleepResetPatch
    {
        /// <summary>
        /// Clears state before the new GameManager starts, so ids from an earlier session do not
        /// carry over.
        /// </summary>
        private static void Prefix() => SleepService.Reset();
    }
}
