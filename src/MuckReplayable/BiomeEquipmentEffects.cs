/*
 * Applies biome-mineral equipment effects to hostile mobs: freezing, slowing and damage over time,
 * all decided by the host. A Harmony prefix on PlayerDamageMob records the mob's hp before a
 * committed hit, and the postfix passes it to AfterHit, which rolls procs for the attacker's
 * active minerals. BiomeEquipmentController calls AuraTick every quarter second and UpdateStates
 * every frame; both share the States table keyed by mob id. UpdateStates scales agent speed, ticks
 * damage and broadcasts speed and effect kind, which clients apply in Receive until the sync
 * lapses.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MuckReforged {
  internal static class BiomeEquipmentEffects {
    internal const int SyncPacket=266;
    /// <summary>
    /// Per-mob timers keyed by mob id; an entry is dropped when its mob is gone or every effect and
    /// the freeze cooldown have expired.
    /// </summary>
    static readonly Dictionary<int,Status> States=new Dictionary<int,Status>();
    internal static bool ApplyingDot;
    internal sealed class Status {
      internal Mob Mob;
      /// <summary>
      /// Times are Time.time values. LastSpeed is the agent speed this code last wrote, -1 before
      /// any write; BaseSpeed is the speed that factors scale.
      /// </summary>
      internal float FreezeUntil,FreezeReady,SlowUntil,DotUntil,NextDot,BaseSpeed,LastSpeed=-1f,NextSync;
      /// <summary>
      /// Kind is what clients are told: 1 freeze, 2 swamp DoT, 3 other DoT; -1 on the wire means
      /// none.
      /// </summary>
      internal int DotOwner,DotDamage,Kind;
      internal float RemoteUntil,RemoteSpeed;
    }
    /// <summary>
    /// Yields at most two minerals: the held weapon's, then that of a complete four-piece armour
    /// set. Each slot must hold that mineral's exact piece for that slot, all from one mineral; any
    /// mismatch ends the sequence, though an already yielded weapon match stands. A set equal to
    /// the weapon's mineral is not yielded twice.
    /// </summary>
    internal static IEnumerable<BiomeMineral> Active(int playerId) {
      if (Server.clients==null || !Server.clients.TryGetValue(playerId,out Client client) || client?.player==null || client.player.dead || !InteractionGuard.TryPlayer(playerId,out PlayerManager entity)) yield break;
      int weaponId=playerId==LocalClient.instance?.myId?Hotbar.Instance?.currentItem?.id??-1:entity.onlinePlayer?.currentWeaponId??-1;
      BiomeMineral weaponMatch=weaponId>=0&&ItemManager.Instance.allItems.TryGetValue(weaponId,out InventoryItem weapon)&&weapon.type==InventoryItem.ItemType.Weapon?BiomeMinerals.For(weapon):null; if(weaponMatch!=null)yield return weaponMatch;
      var armor=client.player.armor; if(armor==null||armor.Length!=4)yield break; BiomeMineral armorSet=null;
      for(int i=0;i<4;++i){
        if(!ItemManager.Instance.allItems.TryGetValue(armor[i],out InventoryItem item)||!item.IsArmour())yield break;
        BiomeMineral match=BiomeMinerals.For(item);
        if(match==null||match.Armor[i]?.id!=item.id||armorSet!=null&&armorSet!=match)yield break;
        armorSet=match;
      }
      if(armorSet!=null&&armorSet!=weaponMatch)yield return armorSet;
    }
    internal static bool Protected(int player,ExpansionBiome biome)=>Active(player).Any(mineral=>mineral.Biome==biome&&mineral.Rank==3);
    internal static bool Hostile(Mob mob)=>mob!=null&&mob.mobType!=null&&mob.mobType.behaviour != MobType.MobBehaviour.Passive&&!CaveNetwork.IsVillagerType(mob.mobType)&&mob.GetComponent<HitableMob>()?.hp>0;
    static Status Get(Mob mob){
      // A reused id held by a different Mob gets a fresh Status, so old timers never carry over.
      if(!States.TryGetValue(mob.id,out Status value)||value.Mob!=mob)States[mob.id]=value=new Status{Mob=mob,BaseSpeed=mob.agent!=null?mob.agent.speed:mob.mobType.speed};
      return value;
    }
    internal static bool Frozen(Mob mob)=>mob!=null&&States.TryGetValue(mob.id,out Status value)&&!mob.mobType.boss&&Time.time<value.FreezeUntil;
    internal static float SpeedFactor(Mob mob){return mob==null||!States.TryGetValue(mob.id,out Status status)?1f:BiomeAilmentRules.Speed(Time.time,status.FreezeUntil,status.SlowUntil,mob.mobType.boss);}
    /// <summary>
    /// If the observed speed is the one this code wrote, the stored unslowed base is returned;
    /// otherwise the speed was changed elsewhere and is returned as is.
    /// </summary>
    internal static float UnmodifiedSpeed(Mob mob,float observed){return mob!=null&&States.TryGetValue(mob.id,out Status status)&&status.LastSpeed>=0&&Mathf.Approximately(observed,status.LastSpeed)?status.BaseSpeed:observed;}
    internal static void Proc(int player,Mob mob,BiomeMineral mineral,float roll){
      // Rank 3 minerals only grant protection and never proc.
      if(!LocalClient.serverOwner||SaveCheckpointSafety.MutationsBlocked||!Hostile(mob)||mineral==null||mineral.Rank==3)return;
      if(!BiomeAilmentRules.Roll(mineral.Biome,mineral.Rank,roll))return;
      Status status=Get(mob);
      if(mineral.Biome==ExpansionBiome.Snow){
        // The 4 s cooldown starts at proc time, so after a 1.5 s freeze the mob has 2.5 s before
        // it can freeze again.
        if(Time.time<status.FreezeReady)return;
        status.FreezeUntil=Time.time+1.5f;status.FreezeReady=Time.time+4f;status.Kind=1;
      }else{
        // Computed before DotUntil is refreshed so the rule sees whether a DoT was already
        // running.
        status.NextDot=BiomeAilmentRules.NextDot(Time.time,status.DotUntil,status.NextDot);
        status.DotUntil=Time.time+3.05f;status.DotOwner=player;status.DotDamage=4;
        status.Kind=mineral.Biome==ExpansionBiome.Swamp?2:3;
      }
    }
    internal static void AfterHit(int player,Mob mob,int weaponType,int before){
      // Only weapon type 0 hits that lowered hp, from a player within 10 units, can proc; DoT
      // damage is excluded through ApplyingDot.
      if(!LocalClient.serverOwner||ApplyingDot||SaveCheckpointSafety.MutationsBlocked||weaponType!=0||!Hostile(mob)||mob.GetComponent<HitableMob>().hp>=before||!InteractionGuard.TryPlayer(player,out PlayerManager character)||Vector3.Distance(character.transform.position,mob.transform.position)>10f)return;
      // Where minerals share a biome only the lowest rank rolls, each with its own random value.
      foreach(var mineral in Active(player).GroupBy(value=>value.Biome).Select(group=>group.OrderBy(value=>value.Rank).First()))Proc(player,mob,mineral,UnityEngine.Random.value);
    }
    internal static void AuraTick(){
      if(!LocalClient.serverOwner||SaveCheckpointSafety.MutationsBlocked||GameManager.players==null||MobManager.Instance?.mobs==null)return;
      foreach(PlayerManager player in GameManager.players.Values.Where(value=>value!=null&&!value.dead&&!value.disconnected))
        foreach(BiomeMineral mineral in Active(player.id).Where(value=>value.Rank==1).GroupBy(value=>value.Biome).Select(group=>group.First())){
          float radius=mineral.Biome==ExpansionBiome.Volcano?6f:8f;
          foreach(Mob mob in MobManager.Instance.mobs.Values.ToArray())
            if(Hostile(mob)&&Vector3.Distance(player.transform.position,mob.transform.position)<=radius&&CommunityWeapons.ClearPath(player.transform.position+Vector3.up,mob.transform.position+Vector3.up,mob.transform,player.transform)){
              Status status=Get(mob);
              // The 0.4 s slow is refreshed every 0.25 s, so it holds while the mob stays in range
              // and lapses soon after.
              if(mineral.Biome!=ExpansionBiome.Volcano)status.SlowUntil=Time.time+.4f;
              else{
                // The 2-damage aura takes over only when no DoT runs or the running one is weaker,
                // so it never downgrades a 4-damage proc.
                if(status.DotUntil<Time.time || status.DotDamage<2){status.DotDamage=2;status.DotOwner=player.id;status.Kind=3;}
                // NextDot of 0 marks a fresh Status, whose first tick is set one second out.
                status.DotUntil=Mathf.Max(status.DotUntil,Time.time+1.1f);if(status.NextDot<=0)status.NextDot=Time.time+1f;
              }
            }
        }
    }
    internal static void UpdateStates(){
      foreach(var entry in States.ToArray()){
        Status status=entry.Value;Mob mob=status.Mob;
        if(mob==null||mob.agent==null){States.Remove(entry.Key);continue;}
        if(!LocalClient.serverOwner){
          if(Time.time<status.RemoteUntil)mob.agent.speed=status.RemoteSpeed;else{mob.agent.speed=status.BaseSpeed;States.Remove(entry.Key);}
          continue;
        }
        if(SaveCheckpointSafety.MutationsBlocked)continue;
        // ApplyingDot is set around the damage and restored to its prior value, so the hit patch
        // ignores it and nested calls keep the outer flag.
        if(Time.time<status.DotUntil&&Time.time>=status.NextDot)
          {status.NextDot=Time.time+1f;if(InteractionGuard.TryPlayer(status.DotOwner,out _)){bool before=ApplyingDot;ApplyingDot=true;try{CommunityWeapons.DamageMob(status.DotOwner,mob.GetComponent<HitableMob>(),status.DotDamage,mob.transform.position+Vector3.up);}finally{ApplyingDot=before;}}}
        // The damage may have destroyed the mob.
        if(mob==null)continue;
        float factor=SpeedFactor(mob);
        // A speed differing from the last write was set elsewhere and becomes the new base.
        // Example: base 5 at factor 0.5 writes 2.5; if the game sets 6, the next frame writes 3.
        if(status.LastSpeed<0||!Mathf.Approximately(mob.agent.speed,status.LastSpeed))status.BaseSpeed=mob.agent.speed;
        mob.agent.speed=status.BaseSpeed*factor;status.LastSpeed=mob.agent.speed;
        if(Time.time>=status.NextSync){status.NextSync=Time.time+.5f;Send(mob.id,mob.agent.speed,factor<1||Time.time<status.DotUntil?status.Kind:-1);}
        // The final -1 sync lets clients restore speed at once.
        if(factor==1&&Time.time>=status.DotUntil&&Time.time>=status.FreezeReady){Send(mob.id,mob.agent.speed,-1);States.Remove(entry.Key);}
      }
    }
    /// <summary>
    /// Payload is 12 bytes: id, speed clamped to 0..500, kind, sent through a reflection lookup
    /// with the host's own id.
    /// </summary>
    static void Send(int id,float speed,int kind){
      if(!LocalClient.serverOwner||LocalClient.instance==null)return;
      using(Packet packet=new Packet(SyncPacket)){
        packet.Write(id);packet.Write(Mathf.Clamp(speed,0,500));packet.Write(kind);
        MethodInfo send=AccessTools.Method(typeof(ServerSend),"SendTCPDataToAll",new Type[]{typeof(int),typeof(Packet)});
        send.Invoke(null,new object[]{LocalClient.instance.myId,packet});
      }
    }
    internal static void Receive(Packet packet){
      if(LocalClient.serverOwner)return;
      try{
        if(packet.UnreadLength()!=12)return;
        int id=packet.ReadInt();float speed=packet.ReadFloat();int kind=packet.ReadInt();
        if(!BiomeLayout.Finite(speed)||speed<0||speed>500||kind<-1||kind>3||MobManager.Instance?.mobs==null||!MobManager.Instance.mobs.TryGetValue(id,out Mob mob)||mob==null)return;
        // 1.25 s outlasts two missed 0.5 s syncs before the client falls back to base speed.
        Status status=Get(mob);status.RemoteSpeed=speed;status.RemoteUntil=Time.time+(kind<0?0:1.25f);
        if(kind<0){mob.agent.speed=speed;States.Remove(id);}else status.Kind=kind;
      }catch(Exception){}
    }
    internal static void Reset(){
      foreach(Status status in States.Values)
        if(status.Mob?.agent!=null)
          if(status.LastSpeed<0||Mathf.Approximately(status.Mob.agent.speed,status.LastSpeed))status.Mob.agent.speed=status.BaseSpeed;
      States.Clear();ApplyingDot=false;
    }
  }

  [DefaultExecutionOrder(1000)] internal sealed class BiomeEquipmentController : MonoBehaviour {
    float nextAura;
    void LateUpdate() {
      if(GameManager.state!=GameManager.GameState.Playing||GameManager.instance==null){BiomeEquipmentEffects.Reset();return;}
      if(Time.time>=nextAura){nextAura=Time.time+.25f;BiomeEquipmentEffects.AuraTick();}
      BiomeEquipmentEffects.UpdateStates();
    }
    void OnDestroy(){BiomeEquipmentEffects.Reset();}
  }

  [HarmonyPatch(typeof(ServerHandle),"PlayerDamageMob")] internal static class BiomeEquipmentCommittedHitPatch {
    [HarmonyPriority(-200)]
    static void Prefix(Packet packet,out Hit __state){
      __state=null;if(!LocalClient.serverOwner||BiomeEquipmentEffects.ApplyingDot)return;
      try{
        // Reads a copy of the unread payload so PlayerDamageMob still reads the original from its
        // position. The 32 bytes are mob id, damage, a float, an int, a Vector3 and weapon type.
        byte[] bytes=packet.ToArray();int header=bytes.Length-packet.UnreadLength();if(packet.UnreadLength()!=32)return;
        using(Packet copy=new Packet(bytes.Skip(header).ToArray())){
          int mobId=copy.ReadInt(),damage=copy.ReadInt(),weapon;copy.ReadFloat();copy.ReadInt();copy.ReadVector3();weapon=copy.ReadInt();
          if(damage>0&&MobManager.Instance.mobs.TryGetValue(mobId,out Mob mob)&&BiomeEquipmentEffects.Hostile(mob))
            __state=new Hit{Mob=mob,Hp=mob.GetComponent<HitableMob>().hp,Weapon=weapon};
        }
      }catch(Exception){}
    }
    static void Postfix(int fromClient,Hit __state){
      if(__state!=null)BiomeEquipmentEffects.AfterHit(fromClient,__state.Mob,__state.Weapon,__state.Hp);
    }
    internal sealed class Hit{internal Mob Mob;internal int Hp,Weapon;}
  }
  [HarmonyPatch(typeof(MobServerEnemy),"TryAttack")] internal static class BiomeFreezeAttackPatch {
    /// <summary>
    /// Returning false skips the attack while the mob is frozen.
    /// </summary>
    static bool Prefix(MobServerEnemy __instance)=>!BiomeEquipmentEffects.Frozen(__instance.GetComponent<Mob>());
  }

  [HarmonyPatch(typeof(LocalClient),"InitializeClientData")] internal static class BiomeEquipmentSyncPatch {
    static void Postfix() {
      LocalClient.packetHandlers[BiomeEquipmentEffects.SyncPacket]=new LocalClient.PacketHandler(BiomeEquipmentEffects.Receive);
    }
  }
}
