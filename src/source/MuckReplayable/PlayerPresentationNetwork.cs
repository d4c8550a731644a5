/*
 * Keeps each player's crouch and slide pose in sync across the network and bends remote player
 * models to show it. The local client samples its own movement and either applies it directly when
 * hosting or sends a request packet. The server throttles each sender, records the state and
 * relays it as a visual packet. Receivers store remote states, and UpdateRemoteVisuals pushes them
 * to a RemotePlayerPresentation component on each player model. That component smooths the values
 * and calls HumanoidPresentationPose in LateUpdate. States expire after 2 seconds, so senders
 * repeat them on a 0.45 second heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class PlayerPresentationNetwork
    {
        /// <summary>
        /// The request packet goes from client to server with two bools; the visual packet goes
        /// from server to clients with an int id and two bools.
        /// </summary>
        internal const int RequestPacketId = 252;
        internal const int VisualPacketId = 253;
        /// <summary>
        /// Server-side record per player id, used to throttle incoming requests and to build
        /// snapshots.
        /// </summary>
        private static readonly Dictionary<int, State> ServerStates = new Dictionary<int, State>();
        /// <summary>
        /// The states this machine renders for other players; UpdateRemoteVisuals drops entries
        /// older than 2 seconds.
        /// </summary>
        private static readonly Dictionary<int, State> RemoteStates = new Dictionary<int, State>();
        /// <summary>
        /// The last values sent and the next forced send time, so TickLocal sends only on a change
        /// or when the heartbeat is due.
        /// </summary>
        private static bool lastCrouching;
        private static bool lastSliding;
        private static float nextHeartbeat;
        /// <summary>
        /// Looked up by name through reflection; when a lookup returns null, the send that needs it
        /// is skipped.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SendTcp = AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) });
        private static readonly System.Reflection.MethodInfo SendToAllExcept = AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new[] { typeof(int), typeof(Packet) });
        private static readonly System.Reflection.MethodInfo SendDirect = AccessTools.Method(typeof(ServerSend), "SendTCPData", new[] { typeof(int), typeof(Packet) });

        /// <summary>
        /// Clears every table and makes the next TickLocal send at once, because nextHeartbeat goes
        /// back to 0.
        /// </summary>
        internal static void Reset()
        {
            ServerStates.Clear(); RemoteStates.Clear(); lastCrouching=false; lastSliding=false; nextHeartbeat=0f;
        }

        internal static void TickLocal()
        {
            PlayerMovement movement=PlayerMovement.Instance;
            if(movement==null || LocalClient.instance==null || GameManager.state!=GameManager.GameState.Playing) return;
            bool crouched=movement.crouching || movement.sliding;
            Vector3 velocity=movement.GetVelocity();
            // Sliding needs crouched, grounded and a horizontal speed above 3.5. With velocity
            // (3,5,2) the flat speed is √13 ≈ 3.61, so the player counts as sliding; the vertical
            // 5 is ignored.
            bool sliding=crouched && movement.grounded && new Vector2(velocity.x,velocity.z).magnitude>3.5f;
            // The 0.45 s heartbeat keeps remote entries well inside their 2 s expiry even while
            // nothing changes.
            if(crouched==lastCrouching && sliding==lastSliding && Time.unscaledTime<nextHeartbeat) return;
            lastCrouching=crouched; lastSliding=sliding; nextHeartbeat=Time.unscaledTime+0.45f;
            // The host applies and relays its own state straight away instead of sending a packet.
            if(LocalClient.serverOwner)
            {
                SetServer(LocalClient.instance.myId,crouched,sliding,true);
            }
            else if(SendTcp!=null)
            {
                using(Packet packet=new Packet(RequestPacketId)) { packet.Write(crouched); packet.Write(sliding); SendTcp.Invoke(null,new object[]{packet}); }
            }
        }

        internal static void Receive(int fromClient, Packet packet)
        {
            try
            {
                bool crouched=packet.ReadBool(true), sliding=packet.ReadBool(true);
                // A repeat of the same state within 0.3 s is dropped, and a changed state within
                // 0.05 s is dropped. Sliding is masked by crouched before the compare, matching
                // how it is stored. An unchanged packet 0.2 s after the last is ignored; a changed
                // one after 0.1 s is accepted.
                if(ServerStates.TryGetValue(fromClient,out State old) && Time.unscaledTime-old.UpdatedAt<(old.Crouching==crouched && old.Sliding==(crouched&&sliding)?.3f:.05f)) return;
                SetServer(fromClient,crouched,sliding,true);
            }
            catch(Exception ex) { Plugin.Log.LogWarning("Rejected player presentation state: "+ex.Message); }
        }

        private static void SetServer(int playerId, bool crouching, bool sliding, bool broadcast)
        {
            // Ids without a connected client or a spawned player are ignored, so no state is
            // stored or relayed for them.
            if(Server.clients==null || !Server.clients.TryGetValue(playerId,out Client client) || client?.player==null) return;
            State state=new State{Crouching=crouching,Sliding=crouching&&sliding,UpdatedAt=Time.unscaledTime};
            ServerStates[playerId]=state;
            // The host renders other players too, so it writes their state into its own
            // RemoteStates here.
            if(LocalClient.instance!=null && playerId!=LocalClient.instance.myId) RemoteStates[playerId]=new State{Crouching=state.Crouching,Sliding=state.Sliding,UpdatedAt=Time.unscaledTime};
            if(!broadcast || SendToAllExcept==null) return;
            // The packet is disposed once the reflective send returns.
            using(Packet packet=MakeVisualPacket(playerId,state)) SendToAllExcept.Invoke(null,new object[]{playerId,packet});
        }

        internal static void ReceiveVisual(Packet packet)
        {
            try
            {
                // The read order must match the write order in MakeVisualPacket: id, crouching,
                // sliding.
                int id=packet.ReadInt(true);
                bool crouching=packet.ReadBool(true), sliding=packet.ReadBool(true);
                // The local player's own pose comes from local animation, so relayed copies of it
                // are ignored.
                if(LocalClient.instance!=null && id==LocalClient.instance.myId) return;
                RemoteStates[id]=new State{Crouching=crouching,Sliding=crouching&&sliding,UpdatedAt=Time.unscaledTime};
            }
            catch(Exception ex) { Plugin.Log.LogWarning("Rejected remote presentation state: "+ex.Message); }
        }

        internal static void SendSnapshot(int toClient)
        {
            if(SendDirect==null) return;
            foreach(KeyValuePair<int,State> item in ServerStates)
            {
                // Skips the recipient's own state and any state older than 2 s, which receivers
                // would drop anyway.
                if(item.Key==toClient || Time.unscaledTime-item.Value.UpdatedAt>2f) continue;
                using(Packet packet=MakeVisualPacket(item.Key,item.Value)) SendDirect.Invoke(null,new object[]{toClient,packet});
            }
        }

        private static Packet MakeVisualPacket(int playerId, State state)
        {
            Packet packet=new Packet(VisualPacketId); packet.Write(playerId); packet.Write(state.Crouching); packet.Write(state.Sliding); return packet;
        }

        internal static void UpdateRemoteVisuals()
        {
            if(GameManager.players==null) return;
            // The keys are copied first because the loop removes entries.
            foreach(int playerId in RemoteStates.Keys.ToArray())
            {
                State state=RemoteStates[playerId];
                GameManager.players.TryGetValue(playerId,out PlayerManager manager);
                // Removes the state if it is stale or the player has no model, and resets any
                // existing pose to upright.
                if(Time.unscaledTime-state.UpdatedAt>2f || manager?.onlinePlayer==null)
                {
                    RemoteStates.Remove(playerId);
                    if(manager?.onlinePlayer!=null)
                    {
                        RemotePlayerPresentation old=manager.onlinePlayer.GetComponent<RemotePlayerPresentation>();
                        old?.SetState(false,false);
                    }
                    continue;
                }
                // The component is added the first time a state arrives for that model.
                RemotePlayerPresentation presentation=manager.onlinePlayer.GetComponent<RemotePlayerPresentation>() ?? manager.onlinePlayer.gameObject.AddComponent<RemotePlayerPresentation>();
                presentation.SetState(state.Crouching,state.Sliding);
            }
        }

        /// <summary>
        /// Writes local render state directly and sends nothing; it expires after 2 s unless called
        /// again.
        /// </summary>
        internal static void SetAuditState(int playerId, bool crouching, bool sliding)
        {
            RemoteStates[playerId]=new State{Crouching=crouching,Sliding=crouching&&sliding,UpdatedAt=Time.unscaledTime};
        }

        private sealed class State
        {
            internal bool Crouching;
            internal bool Sliding;
            internal float UpdatedAt;
        }
    }

    /// <summary>
    /// A high execution order runs this LateUpdate after default-order scripts, so the pose offsets
    /// land on top of the animated pose.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    internal sealed class RemotePlayerPresentation : MonoBehaviour
    {
        private OnlinePlayer player;
        private Transform visualRoot;
        private Transform leftHand;
        internal Transform VisualRoot => visualRoot;
        internal Transform LeftHand => leftHand;
        private bool crouching;
        private bool sliding;
        private float crouchBlend;
        private float slideBlend;

        /// <summary>
        /// AlwaysAnimate keeps the bones updating off-screen. The left hand comes from the humanoid
        /// bone map, or from ShieldNetwork.FindLeftHand for other rigs.
        /// </summary>
        private void Awake()
        {
            player=GetComponent<OnlinePlayer>();
            visualRoot=ResolveVisualRoot(player);
            if(visualRoot==null)
                visualRoot=transform;
            if(player?.animator!=null)
            {
                player.animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
                if(player.animator.isHuman)
                    leftHand=player.animator.GetBoneTransform(HumanBodyBones.LeftHand);
            }
            if(leftHand==null)
                leftHand=ShieldNetwork.FindLeftHand(transform);
        }

        internal void SetState(bool crouch, bool slide)
        {
            crouching=crouch; sliding=crouch&&slide;
        }
        private void LateUpdate()
        {
            // A sleeping player snaps both blends to 0 and gets no pose applied.
            if(SleepService.IsOnlinePlayerSleeping(player))
            {
                crouchBlend=0f;
                slideBlend=0f;
                return;
            }
            // Frame-rate independent smoothing. At 60 fps, dt ≈ 0.0167 gives 1 − e^−0.233 ≈ 0.21,
            // so each frame closes about 21% of the remaining gap.
            float blend=1f-Mathf.Exp(-Time.deltaTime*14f);
            crouchBlend=Mathf.Lerp(crouchBlend,crouching?1f:0f,blend);
            slideBlend=Mathf.Lerp(slideBlend,sliding?1f:0f,blend);
            HumanoidPresentationPose.Apply(player?.animator,crouchBlend,slideBlend);
        }

        /// <summary>
        /// Returns the animator's transform when it sits on a child. Otherwise it walks up from the
        /// first skinned mesh's root bone to the direct child of the player. If neither is found,
        /// it falls back to the player's own transform.
        /// </summary>
        private static Transform ResolveVisualRoot(OnlinePlayer online)
        {
            if(online==null) return null;
            if(online.animator!=null && online.animator.transform!=online.transform)
                return online.animator.transform;
            SkinnedMeshRenderer skinned=online.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(value=>value!=null && value.rootBone!=null);
            if(skinned?.rootBone==null)
                return online.transform;
            Transform child=skinned.rootBone;
            while(child.parent!=null && child.parent!=online.transform)
                child=child.parent;
            return child;
        }
    }

    internal static class HumanoidPresentationPose
    {
        /// <summary>
        /// Keyed by animator instance id. The whole cache is cleared once it holds more than 64
        /// entries.
        /// </summary>
        private static readonly Dictionary<int, Transform[]> HierarchyCache=new Dictionary<int, Transform[]>();
        internal static void Apply(Animator animator, float crouch, float slide)
        {
            if(animator==null) return;
            // When both blends are near zero, the animated pose is left untouched.
            if(Mathf.Clamp01(Mathf.Max(crouch,slide))<=0.001f) return;
            // Re-evaluates the animation without advancing time, so the offsets below start from
            // the animated pose.
            animator.Update(0f);
            Transform hips=Bone(animator,HumanBodyBones.Hips,"Hips"), torso=Bone(animator,HumanBodyBones.Spine,"Torso 1"), head=animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Chest) : torso;
            Transform leftLeg=Bone(animator,HumanBodyBones.LeftUpperLeg,"Leg.L"), rightLeg=Bone(animator,HumanBodyBones.RightUpperLeg,"Leg.R");
            Transform leftFoot=Bone(animator,HumanBodyBones.LeftLowerLeg,"Foot.L"), rightFoot=Bone(animator,HumanBodyBones.RightLowerLeg,"Foot.R");
            Transform leftShin=animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.LeftFoot) : null, rightShin=animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightFoot) : null;
            Transform leftArm=Bone(animator,HumanBodyBones.LeftUpperArm,"Shoulder.L"), rightArm=Bone(animator,HumanBodyBones.RightUpperArm,"Shoulder.R");
            // Humanoid chain ends are the foot bones; generic rigs use the named end bones.
            Transform leftEnd=animator.isHuman ? leftShin : FindGeneric(animator,"Foot.L_end"), rightEnd=animator.isHuman ? rightShin : FindGeneric(animator,"Foot.R_end");
            Vector3 right=animator.transform.right, forward=animator.transform.forward;
            // Targets are taken before any rotation, so the generic-rig IK pulls the feet back
            // toward their pre-crouch positions plus the slide offsets.
            Vector3 leftTarget=leftEnd != null ? leftEnd.position : Vector3.zero, rightTarget=rightEnd != null ? rightEnd.position : Vector3.zero;

            // Sliding suppresses crouch. With crouch 1 and slide 1, crouchBlend is 0.35 and
            // hipDrop is 0.38·0.35 + 0.48 ≈ 0.61.
            float crouchBlend=Mathf.Clamp01(crouch - slide * 0.65f);
            float hipDrop=0.38f*crouchBlend+0.48f*slide;
            if(hips!=null) hips.position += Vector3.down*hipDrop + forward*(0.16f*slide);
            RotateWorld(torso,right,8f*crouchBlend+52f*slide); if(head!=torso) RotateWorld(head,right,4f*crouchBlend+18f*slide);
            RotateWorld(leftLeg,right,18f*crouchBlend+34f*slide); RotateWorld(rightLeg,right,18f*crouchBlend+16f*slide);
            RotateWorld(leftFoot,right,-35f*crouchBlend-52f*slide); RotateWorld(rightFoot,right,-35f*crouchBlend-30f*slide);
            RotateWorld(leftShin,right,15f*crouchBlend+28f*slide); RotateWorld(rightShin,right,15f*crouchBlend+18f*slide);
            RotateWorld(leftArm,right,58f*slide); RotateWorld(rightArm,right,52f*slide);
            // Only generic rigs get leg splay and two-bone foot solving.
            if(!animator.isHuman)
            {
                RotateWorld(leftLeg,forward,-5f*crouchBlend-9f*slide); RotateWorld(rightLeg,forward,5f*crouchBlend+9f*slide);
                // The left foot moves forward and to the left; the right foot moves back and to
                // the right.
                leftTarget += forward*(0.45f*slide)-right*(0.1f*slide); rightTarget -= forward*(0.14f*slide)-right*(0.08f*slide);
                SolveTwoBone(leftLeg,leftFoot,leftEnd,leftTarget); SolveTwoBone(rightLeg,rightFoot,rightEnd,rightTarget);
            }
        }

        private static Transform Bone(Animator animator, HumanBodyBones humanoid, string genericName)
        {
            if(animator.isHuman)
            {
                Transform value=animator.GetBoneTransform(humanoid);
                if(value!=null) return value;
            }
            return FindGeneric(animator,genericName);
        }
        private static Transform FindGeneric(Animator animator, string name)
        {
            int key=animator.GetInstanceID();
            // The cache is rebuilt on a miss, on an empty array, or when its first transform has
            // been destroyed.
            if(!HierarchyCache.TryGetValue(key,out Transform[] hierarchy) || hierarchy.Length==0 || hierarchy[0]==null)
            {
                if(HierarchyCache.Count>64) HierarchyCache.Clear();
                hierarchy=animator.GetComponentsInChildren<Transform>(true);
                HierarchyCache[key]=hierarchy;
            }
            // A case-insensitive linear scan in which the first match wins.
            for(int i=0;i<hierarchy.Length;i++)
                if(hierarchy[i]!=null && string.Equals(hierarchy[i].name,name,StringComparison.OrdinalIgnoreCase))
                    return hierarchy[i];
            return null;
        }
        private static void SolveTwoBone(Transform upper, Transform lower, Transform end, Vector3 target)
        {
            if(upper==null || lower==null || end==null) return;
            // Cyclic coordinate descent, lower joint first, for up to 10 passes. It stops once the
            // end is within 0.005 units of the target.
            for(int i=0;i<10;i++)
            {
                RotateToward(lower,end,target);
                RotateToward(upper,end,target);
                if((end.position-target).sqrMagnitude<0.005f*0.005f) break;
            }
        }
        private static void RotateToward(Transform joint, Transform end, Vector3 target)
        {
            Vector3 current=end.position-joint.position;
            Vector3 desired=target-joint.position;
            // Near-zero vectors would make FromToRotation unstable, so they are skipped.
            if(current.sqrMagnitude<0.000001f || desired.sqrMagnitude<0.000001f) return;
            joint.rotation=Quaternion.FromToRotation(current,desired)*joint.rotation;
        }
        private static void RotateWorld(Transform bone, Vector3 axis, float angle)
        { if(bone!=null && Mathf.Abs(angle)>0.01f) bone.rotation=Quaternion.AngleAxis(angle,axis)*bone.rotation; }
    }

    [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
    internal static class PlayerPresentationServerPacketPatch
    {
        /// <summary>
        /// Runs after the server builds its handler table and adds Receive for the request packet
        /// id.
        /// </summary>
        private static void Postfix()
        {
            if(Server.PacketHandlers!=null)
                Server.PacketHandlers[PlayerPresentationNetwork.RequestPacketId]=new Server.PacketHandler(PlayerPresentationNetwork.Receive);
        }
    }
}
