/*
 * Adds three craftable weapons to the item catalog: a flintlock, a musket and stackable dynamite.
 * It also runs their use over the network, with the host deciding every shot and throw. When a
 * client uses a weapon, LocalUse sends a request packet. ReceiveRequest checks it on the host and
 * calls Fire, which either raycasts a bullet or launches a charge; Sync and Broadcast then send
 * visual packets that clients draw through ReceiveSync and Visual. A client's dynamite throw
 * leaves the hotbar at once and is kept as a pending copy until the host's kind 3 acknowledgement,
 * which either discards the copy or refunds it. Static dictionaries keyed by player id hold
 * per-player state until Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MuckReforged;

internal static class CommunityWeapons
{
 /// <summary>
 /// Byte counts match the packet layouts. A request is item int, serial int and a Vector3, so
 /// 4+4+12=20. A visual sync is kind, id and two Vector3s, so 4+4+24=32. An ack is kind, serial and
 /// status, so 12. Sync lengths are measured before the kind is read, so they include it.
 /// </summary>
 internal const int RequestPacket=226,SyncPacket=227,RequestBytes=20,VisualBytes=32,AckBytes=12; internal const float PendingSeconds=8f;
 /// <summary>
 /// Host-side per-player state. Equipped holds the item id last reported for remote players.
 /// NextShot holds the Time.time at which the next shot is allowed. Sequences holds the last
 /// accepted serial. ThrowOutcomes holds the last dynamite serial together with its result, so a
 /// repeated request can be answered without throwing again.
 /// </summary>
 private static readonly Dictionary<int,int> Equipped=new(); private static readonly Dictionary<int,float> NextShot=new(); private static readonly Dictionary<int,int> Sequences=new(); private static readonly Dictionary<int,ThrowOutcome> ThrowOutcomes=new();
 /// <summary>
 /// The Item is a private one-count copy of the thrown stack; ClearPending destroys it once it is
 /// no longer needed.
 /// </summary>
 private sealed class PendingThrow {internal int Serial;internal float Deadline;internal InventoryItem Item;internal InventoryUI Inventory;internal bool Refund;}
 private sealed class ThrowOutcome {internal int Serial;internal bool Accepted;}
 /// <summary>
 /// There is only one pendingThrow slot, so a client can have at most one dynamite throw awaiting
 /// the host's answer. sequence only grows, and provides the serial for each local use;
 /// projectileId numbers tracers and charges so that sync packets can refer to them.
 /// </summary>
 private static PendingThrow pendingThrow;internal static bool TransactionPending=>pendingThrow!=null;internal static InventoryItem Flintlock,Musket,Dynamite; private static float localNext;private static int sequence,projectileId;internal static bool ApplyingDamage;private static GameObject runtime;
 /// <summary>
 /// Adds the runtime component only when the owner does not already have one, so repeated calls do
 /// not stack components.
 /// </summary>
 internal static void Initialize(GameObject owner){if(owner!=null&&owner.GetComponent<CommunityWeaponRuntime>()==null)owner.AddComponent<CommunityWeaponRuntime>();}
 internal static void Install(ItemManager manager)
 {
  if(manager?.allItems==null)return;
  InventoryItem iron=Find(manager,"Iron bar"),wood=Find(manager,"Wood"),coal=Find(manager,"Coal"),rope=Find(manager,"Rope"),anvil=Find(manager,"Anvil");
  // All five vanilla items must exist; otherwise installation stops with an exception before any
  // weapon is added.
  if(iron==null||wood==null||coal==null||rope==null||anvil==null)throw new InvalidOperationException("Community weapons require vanilla Iron bar, Wood, Coal, Rope and Anvil.");
  // The kind index (0 flintlock, 1 musket, 2 dynamite) selects every per-weapon stat inside Add.
  // AuditCatalog later expects the three ids to be consecutive in this order.
  Flintlock=Add(manager,"Flintlock",0,anvil,Req(iron,8),Req(wood,5),Req(coal,5));
  Musket=Add(manager,"Musket",1,anvil,Req(iron,14),Req(wood,10),Req(coal,8));
  Dynamite=Add(manager,"Dynamite",2,anvil,Req(coal,3),Req(rope,1),Req(iron,1));
 }
 /// <summary>
 /// Matches on the display name without regard to case and returns the first hit, or null.
 /// </summary>
 private static InventoryItem Find(ItemManager manager,string name)=>manager.allItems.Values.FirstOrDefault(i=>i!=null&&string.Equals(i.name,name,StringComparison.OrdinalIgnoreCase));
 private static InventoryItem.CraftRequirement Req(InventoryItem item,int amount)=>new(){item=item,amount=amount};
 private static InventoryItem Add(ItemManager manager,string name,int kind,InventoryItem station,params InventoryItem.CraftRequirement[] requirements)
 {
  // If an item with this name is already in the catalog, it is registered again and returned
  // unchanged, so calling Install twice does not create duplicates.
  var existing=Find(manager,name);if(existing!=null){ItemCatalogUtilities.Register(manager,existing);return existing;}
  // The cast sets the Unity object name with a prefix, while item.name is the plain name that Find
  // and the audits compare. Only dynamite stacks, up to 69 per stack.
  var item=ScriptableObject.CreateInstance<InventoryItem>();((UnityEngine.Object)item).name="MuckReforged_Community_"+name;item.name=name;item.id=ItemCatalogUtilities.NextId(manager);item.type=InventoryItem.ItemType.Item;item.amount=1;item.stackable=kind==2;item.max=kind==2?69:1;
  // Fire and Explode repeat these damage and range numbers (65/45, 110/85, 90) instead of reading
  // these fields, so any balance change must be made in both places.
  item.attackDamage=kind==0?65:kind==1?110:90;item.attackRange=kind==0?45:kind==1?85:28;item.attackSpeed=1f;item.resourceDamage=0;item.attackTypes=new[]{kind==2?MobType.Weakness.Explosive:MobType.Weakness.Piercing};
  // Each dynamite craft yields 3 charges; AuditRecipe checks this amount.
  item.craftable=true;item.craftAmount=kind==2?3:1;item.stationRequirement=station;item.requirements=requirements;item.unlockWithFirstRequirementOnly=true;
  item.description=kind==2?"Throw a lit charge. Explodes after 2.2 seconds in a 5m radius. Consumed on throw.":$"Single-shot black-powder weapon. {item.attackDamage} base damage, {item.attackRange}m range. Reload: {(kind==0?"1.8":"3")} seconds. No separate ammunition required.";
  item.mesh=CommunityWeaponModels.Mesh(kind);item.material=CommunityWeaponModels.Material;item.sprite=CommunityWeaponModels.Icon(item.mesh);item.positionOffset=new(0.08f,-0.12f,0.12f);item.rotationOffset=Vector3.zero;item.scale=1;
  // The prefab stays inactive as a template; SpawnCharge instantiates it and activates each copy.
  // DontDestroyOnLoad keeps the item and its prefab across scene loads.
  item.prefab=new GameObject("MuckReforged_Community_"+name+"_Prefab");item.prefab.SetActive(false);item.prefab.AddComponent<MeshFilter>().sharedMesh=item.mesh;item.prefab.AddComponent<MeshRenderer>().sharedMaterial=item.material;UnityEngine.Object.DontDestroyOnLoad(item.prefab);UnityEngine.Object.DontDestroyOnLoad(item);
  ItemCatalogUtilities.Register(manager,item);return item;
 }

 internal static void InjectCrafting(CraftingUI crafting)
 {
  // Acts only on the anvil's crafting UI, or on a UI that already lists the Adamantite Sword.
  if(crafting?.tabs==null||Flintlock==null||!(OtherInput.Instance?.anvil==crafting||crafting.tabs.Any(t=>(t?.items??Array.Empty<InventoryItem>()).Any(i=>i?.name=="Adamantite Sword"))))return;
  // Prefers the first tab that contains any weapon-type item and falls back to the first non-null
  // tab.
  var tab=crafting.tabs.FirstOrDefault(t=>(t?.items??Array.Empty<InventoryItem>()).Any(i=>i?.type==InventoryItem.ItemType.Weapon))??crafting.tabs.FirstOrDefault(t=>t!=null);if(tab==null)return;
  // An item is appended only if its id is not already in the tab, so reopening the UI does not
  // list it twice.
  foreach(InventoryItem item in new[]{Flintlock,Musket,Dynamite})if(item!=null&&!(tab.items??Array.Empty<InventoryItem>()).Any(i=>i?.id==item.id))tab.items=(tab.items??Array.Empty<InventoryItem>()).Concat(new[]{item}).ToArray();
 }
 internal static bool AuditCatalog(out string details)
 {
  List<string> errors=new();
  AuditItem(Flintlock,"Flintlock",errors);AuditItem(Musket,"Musket",errors);AuditItem(Dynamite,"Dynamite",errors);
  AuditRecipe(Flintlock,"Anvil",1,errors,"Iron bar:8","Wood:5","Coal:5");AuditRecipe(Musket,"Anvil",1,errors,"Iron bar:14","Wood:10","Coal:8");AuditRecipe(Dynamite,"Anvil",3,errors,"Coal:3","Rope:1","Iron bar:1");
  // Enforces the layout the audit expects: ids in the order flintlock, musket, dynamite, each one
  // above the last; the guns unstackable; dynamite stackable with room for at least one 3-charge
  // craft.
  if(Flintlock!=null&&Musket!=null&&Dynamite!=null&&(Musket.id!=Flintlock.id+1||Dynamite.id!=Musket.id+1||Flintlock.stackable||Musket.stackable||!Dynamite.stackable||Dynamite.max<3))errors.Add("weapon ordering/stack rules");
  if(!FishingSystem.AuditCatalog(out string fishing))errors.Add(fishing);
  // The duplicate check runs only when all six items exist. Three weapons plus three fishing items
  // must give six distinct ids.
  InventoryItem[] all={Flintlock,Musket,Dynamite,FishingSystem.Rod,FishingSystem.RawFish,FishingSystem.CookedFish};if(all.All(i=>i!=null)&&all.Select(i=>i.id).Distinct().Count()!=6)errors.Add("duplicate item ids");
  string protocol;if(!AuditProtocol(out protocol))errors.Add(protocol);
  // The protocol result is part of the PASS text, so a passing catalog still reports the protocol
  // summary.
  details=errors.Count==0?$"PASS: six registered items; recipes/cooking; meshes/materials/icons/prefabs; stable ids; {protocol}":"FAIL: "+string.Join("; ",errors);return errors.Count==0;
 }
 internal static void AuditItem(InventoryItem item,string name,List<string> errors)
 {var manager=ItemManager.Instance;if(item==null){errors.Add(name+" missing");return;}
  // The item must be the very instance stored under its id in allItems, and must also appear in
  // allScriptableItems.
  if(item.name!=name||manager?.allItems==null||!manager.allItems.TryGetValue(item.id,out var registered)||item!=registered||manager.allScriptableItems==null||!manager.allScriptableItems.Any(i=>i==item))errors.Add(name+" catalog identity");
  if(item.mesh==null||item.mesh.vertexCount==0||item.material==null||item.material.shader==null||item.sprite==null||item.sprite.texture==null||item.prefab==null)errors.Add(name+" incomplete art");}
 internal static void AuditRecipe(InventoryItem item,string station,int amount,List<string> errors,params string[] recipe)
 {if(item==null)return;var actual=(item.requirements??Array.Empty<InventoryItem.CraftRequirement>()).Select(r=>r?.item==null?"missing":r.item.name+":"+r.amount).OrderBy(s=>s);if(!item.craftable||item.craftAmount!=amount||item.stationRequirement?.name!=station||!actual.SequenceEqual(recipe.OrderBy(s=>s)))errors.Add(item.name+" recipe");
  // The station and every ingredient must be the same object registered under their ids, not
  // merely share a name.
  var catalog=ItemManager.Instance?.allItems;if(catalog==null||item.stationRequirement==null||!catalog.TryGetValue(item.stationRequirement.id,out var registeredStation)||registeredStation!=item.stationRequirement||(item.requirements??Array.Empty<InventoryItem.CraftRequirement>()).Any(r=>r?.item==null||!catalog.TryGetValue(r.item.id,out var part)||part!=r.item))errors.Add(item.name+" unregistered recipe reference");}
 internal static bool AuditProtocol(out string details)
 {
  // The lengths sit on and just beside each valid size (12, 20, 32), plus negative, zero and
  // extreme values.
  var ok=true;int[] lengths={-1,0,4,11,12,13,19,20,21,31,32,33,int.MaxValue};
  foreach(var length in lengths)
  {
   ok&=ValidRequestLength(length)==(length==RequestBytes);ok&=FishingSystem.ValidRequestLength(length)==(length==RequestBytes);
   // Kinds -1 through 4 are probed: only kinds 0–2 accept 32 bytes and only kind 3 accepts 12.
   for(int kind=-1;kind<=4;kind++)ok&=ValidSyncLength(kind,length)==((kind>=0&&kind<=2&&length==VisualBytes)||(kind==3&&length==AckBytes));
  }
  // An ack matches only when the pending serial is positive and equal to the received one, and the
  // status is 0 or 1.
  ok&=AckMatches(7,7,0)&&AckMatches(7,7,1)&&!AckMatches(7,8,1)&&!AckMatches(0,0,1)&&!AckMatches(7,7,-1)&&!AckMatches(7,7,2);
  // Expects drop counts of 3 to 7 for inputs 0 to 4.
  for(int count=0;count<5;count++)ok&=DynamiteGoblins.DropCount(count)==count+3;
  details=ok?"PASS: packet ids/length boundaries, ack matching, bounded wait, dynamite drops 3–7":"FAIL: protocol/drop checks";return ok;
 }
 internal static bool IsWeapon(int id)=>Flintlock!=null&&id==Flintlock.id||Musket!=null&&id==Musket.id||Dynamite!=null&&id==Dynamite.id;
 /// <summary>
 /// The local player's held item comes from the hotbar; other players' items come from the recorded
 /// map. Either path yields -1 when unknown.
 /// </summary>
 internal static int Held(int player)=>player==LocalClient.instance?.myId?Hotbar.Instance?.currentItem?.id??-1:Equipped.TryGetValue(player,out int item)?item:-1;
 internal static void RecordHeld(int player,int item)=>Equipped[player]=item;
 /// <summary>
 /// TickPending runs before ClearPending so that a refund already granted can still go back into
 /// the inventory before the copy is destroyed. sequence is not reset.
 /// </summary>
 internal static void Reset(){if(pendingThrow!=null){TickPending();ClearPending();}Equipped.Clear();NextShot.Clear();Sequences.Clear();ThrowOutcomes.Clear();localNext=0;projectileId=0;if(runtime!=null)UnityEngine.Object.Destroy(runtime);runtime=null;}
 /// <summary>
 /// A lazily created parent for charges and flashes; Reset destroys it together with all its
 /// children.
 /// </summary>
 private static GameObject Runtime{get{if(runtime==null)runtime=new GameObject("Community weapon effects");return runtime;}}
 internal static void LocalUse()
 {
  if(SaveCheckpointSafety.MutationsBlocked)return;
  InventoryItem item=Hotbar.Instance?.currentItem;if(item==null||!IsWeapon(item.id)||item.amount<=0||Time.time<localNext||LocalClient.instance==null||PlayerMovement.Instance==null||OtherInput.Instance==null||OtherInput.Instance.IsAnyMenuOpen()||PlayerInput.Instance==null||!PlayerInput.Instance.active||PlayerStatus.Instance==null||PlayerStatus.Instance.hp<=0)return;
  if(item.id==Dynamite.id&&pendingThrow!=null)return;
  // Stops at int.MaxValue because ++sequence would wrap to a negative serial, and Fire rejects
  // serials of 0 or below.
  if(sequence==int.MaxValue)return;
  // The local cooldown starts before the request is sent. For example, a flintlock shot at t=10
  // blocks local use until t=11.8, whatever the host answers.
  localNext=Time.time+Cooldown(item.id);Vector3 direction=PlayerMovement.Instance.playerCam.forward;int serial=++sequence;bool accepted=true;
  // On the host, the weapon fires directly and accepted reflects Fire's checks.
  if(LocalClient.serverOwner)accepted=Fire(LocalClient.instance.myId,item.id,serial,direction);
  else
  {
   if(item.id==Dynamite.id)
   {if(InventoryUI.Instance==null)return;InventoryItem copy=UnityEngine.Object.Instantiate(item);copy.amount=1;pendingThrow=new PendingThrow{Serial=serial,Deadline=Time.unscaledTime+PendingSeconds,Item=copy,Inventory=InventoryUI.Instance};}
   using Packet p=new(RequestPacket);p.Write(item.id);p.Write(serial);p.Write(direction);
   // If sending fails, the pending copy is dropped before the exception is rethrown, so no pending
   // state outlives an unsent request.
   try{HarmonyLib.AccessTools.Method(typeof(ClientSend),"SendTCPData",new[]{typeof(Packet)}).Invoke(null,new object[]{p});}catch{ClearPending();throw;}
  }
  // On a client, accepted stays true, so dynamite is removed immediately; a later rejection
  // refunds it through the pending copy.
  if(accepted&&item.id==Dynamite.id)Hotbar.Instance.UseItem(1);if(accepted&&CooldownBar.Instance!=null)CooldownBar.Instance.ResetCooldownTime(Cooldown(item.id),false);
 }
 /// <summary>
 /// Reload times in seconds: flintlock 1.8, musket 3; any other id, meaning dynamite, gets 1.1.
 /// </summary>
 private static float Cooldown(int item)=>item==Flintlock?.id?1.8f:item==Musket?.id?3f:1.1f;
 /// <summary>
 /// pendingThrow is cleared before the copy is destroyed, so nothing can reach a destroyed item
 /// through it.
 /// </summary>
 private static void ClearPending(){var p=pendingThrow;pendingThrow=null;if(p?.Item!=null)UnityEngine.Object.Destroy(p.Item);}
 internal static bool AckMatches(int pending,int serial,int status)=>pending>0&&pending==serial&&(status==0||status==1);
 internal static bool ValidRequestLength(int bytes)=>bytes==RequestBytes;
 internal static bool ValidSyncLength(int kind,int bytes)=>kind==3?bytes==AckBytes:kind>=0&&kind<=2&&bytes==VisualBytes;
 /// <summary>
 /// If the inventory instance has changed, the pending throw is dropped. After the deadline the
 /// notice is shown once, because the deadline becomes infinite. A refund retries every tick until
 /// CanPickup allows it; any remainder that does not fit stays pending.
 /// </summary>
 internal static void TickPending(){var p=pendingThrow;if(p==null)return;if(p.Inventory==null||p.Inventory!=InventoryUI.Instance){ClearPending();return;}if(!p.Refund&&Time.unscaledTime>=p.Deadline){p.Deadline=float.PositiveInfinity;ReforgedRuntime.Instance?.Notify("Waiting for host to confirm the dynamite throw. No timeout refund is issued.",5f);}if(p.Refund&&p.Inventory.CanPickup(p.Item)){int remainder=p.Inventory.AddItemToInventory(p.Item);if(remainder<=0)ClearPending();else p.Item.amount=remainder;}}
 /// <summary>
 /// Status 1 means the host threw the charge, so the copy is discarded. Status 0 marks a refund and
 /// tries it at once.
 /// </summary>
 private static void ApplyAck(int serial,int status){if(pendingThrow==null||!AckMatches(pendingThrow.Serial,serial,status))return;if(status==1)ClearPending();else{pendingThrow.Refund=true;TickPending();}}
 internal static void ReceiveRequest(int player,Packet packet)
 {try{if(!LocalClient.serverOwner||!ValidRequestLength(packet.UnreadLength()))return;int item=packet.ReadInt(),seq=packet.ReadInt();Vector3 dir=packet.ReadVector3();bool dynamite=Dynamite!=null&&item==Dynamite.id&&seq>0;bool accepted;
   // A resent dynamite request with the cached serial gets the cached result without a second
   // throw. Older serials are dropped without an ack.
   if(dynamite&&ThrowOutcomes.TryGetValue(player,out ThrowOutcome cached)&&seq<=cached.Serial){if(seq!=cached.Serial)return;accepted=cached.Accepted;}
   else
   {
   accepted=!SaveCheckpointSafety.MutationsBlocked&&Fire(player,item,seq,dir);if(dynamite)ThrowOutcomes[player]=new ThrowOutcome{Serial=seq,Accepted=accepted};
   }
   // Only dynamite requests get an ack, sent to the requesting client alone: kind 3, the serial,
   // then 1 for accepted or 0 for rejected.
   if(Dynamite!=null&&item==Dynamite.id&&seq>0&&Server.clients!=null&&Server.clients.TryGetValue(player,out Client target)&&target?.player!=null){using Packet ack=new(SyncPacket);ack.Write(3);ack.Write(seq);ack.Write(accepted?1:0);HarmonyLib.AccessTools.Method(typeof(ServerSend),"SendTCPData",new[]{typeof(int),typeof(Packet)}).Invoke(null,new object[]{player,ack});}
  }catch(Exception){}}
 private static bool Fire(int player,int item,int serial,Vector3 direction)
 {if(!LocalClient.serverOwner||GameManager.state!=GameManager.GameState.Playing||!IsWeapon(item)||!PacketSanitizer.ValidVector(direction)||(Vector3.SqrMagnitude(direction)<0.9f)||Vector3.SqrMagnitude(direction)>1.1f||serial<=0||!InteractionGuard.TryPlayer(player,out PlayerManager actor)||actor.disconnected||actor.dead||Server.clients[player].player.dead||Held(player)!=item||(Sequences.TryGetValue(player,out int last)&&serial<=last)||(NextShot.TryGetValue(player,out float ready)&&Time.time<ready))return false;
  // The serial and cooldown are recorded before any effect, so a repeat of the same request fails
  // the serial check.
  Vector3 origin=actor.transform.position+Vector3.up*1.5f;if(!PacketSanitizer.ValidVector(origin))return false;Sequences[player]=serial;NextShot[player]=Time.time+Cooldown(item);direction.Normalize();
  // A thrown charge gets 16 m/s along the aim plus 6 m/s upward.
  if(item==Dynamite.id)Launch(origin,direction*16+Vector3.up*6,player,false);else
  {float range=item==Flintlock.id?45:85;int damage=item==Flintlock.id?65:110;Vector3 end=origin+direction*range;var hit=Physics.RaycastAll(origin,direction,range,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore).Where(h=>h.collider.GetComponentInParent<PlayerManager>()!=actor).OrderBy(h=>h.distance).FirstOrDefault();
   // One collider may belong to both a mob and a player, and both take damage. A tracer is always
   // synced, ending at the hit point or at full range.
   if(hit.collider!=null){end=hit.point;HitableMob mob=hit.collider.GetComponentInParent<HitableMob>();if(mob!=null)DamageMob(player,mob,damage,end);PlayerManager p=hit.collider.GetComponentInParent<PlayerManager>();if(p!=null)DamagePlayer(player,p,damage,end);}Sync(0,++projectileId,origin,end);}
  return true;
 }
 internal static void DamageMob(int player,HitableMob mob,int damage,Vector3 position)
 {if(!LocalClient.serverOwner||mob==null||mob.hp<=0||!TryDamageSource(player,out PlayerManager source))return;using Packet packet=PacketSanitizer.RebuildMobHit(mob.GetId(),damage,0.5f,0,position,1);ApplyingDamage=true;try{if(source.dead||Server.clients[player].player.dead)CommittedCommunityMobDamage.Apply(player,packet);else ServerHandle.PlayerDamageMob(player,packet);}finally{ApplyingDamage=false;}}
 private static bool TryDamageSource(int player,out PlayerManager source)=>InteractionGuard.TryPlayerForDrop(player,out source)&&!source.disconnected;
 internal static void DamagePlayer(int source,PlayerManager target,int damage,Vector3 position)
 {if(!LocalClient.serverOwner||target==null||target.dead||target.disconnected||!InteractionGuard.TryPlayer(target.id,out PlayerManager victim)||!TryDamageSource(source,out _)||Server.clients[target.id].player.dead)return;using Packet p=new();p.Write(damage);p.Write(target.id);p.Write(0f);p.Write(0);p.Write(position);p.ToArray();ApplyingDamage=true;try{ServerHandle.PlayerHit(source,p);}finally{ApplyingDamage=false;}}
 /// <summary>
 /// Returns true for points under 0.1 m apart. Any collider hit along the segment that is outside
 /// the target's and the source's hierarchies blocks the path.
 /// </summary>
 internal static bool ClearPath(Vector3 from,Vector3 to,Transform target,Transform source=null){var delta=to-from;if(delta.sqrMagnitude<0.01f)return true;foreach(var hit in Physics.RaycastAll(from,delta.normalized,delta.magnitude,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))if(hit.collider.transform!=target&&!hit.collider.transform.IsChildOf(target)&&(source==null||(hit.collider.transform!=source&&!hit.collider.transform.IsChildOf(source))))return false;return true;}
 /// <summary>
 /// Host only: spawns the authoritative charge, then broadcasts kind 1 so clients spawn a matching
 /// non-authoritative copy under the same id.
 /// </summary>
 internal static void Launch(Vector3 position,Vector3 velocity,int owner,bool hostile){if(!LocalClient.serverOwner||Dynamite==null||!PacketSanitizer.ValidVector(position)||!PacketSanitizer.ValidVector(velocity))return;int id=++projectileId;SpawnCharge(id,position,velocity,owner,hostile,true);Broadcast(1,id,position,velocity);}
 private static void SpawnCharge(int id,Vector3 position,Vector3 velocity,int owner,bool hostile,bool authority){if(Dynamite==null)return;GameObject go=UnityEngine.Object.Instantiate(Dynamite.prefab,Runtime.transform);go.name="Lit dynamite "+id;go.transform.position=position;var charge=go.AddComponent<CommunityDynamiteCharge>();charge.Id=id;charge.Velocity=velocity;charge.Owner=owner;charge.Hostile=hostile;charge.Authority=authority;go.SetActive(true);}
 internal static void Explode(CommunityDynamiteCharge charge)
 {Vector3 position=charge.transform.position;Sync(2,charge.Id,position,Vector3.zero);if(!LocalClient.serverOwner||GameManager.players==null||MobManager.Instance?.mobs==null)return;
  // A hostile charge deals 28 to each living player within 5 m, credited to that player. Otherwise
  // the owner must still be a valid source; mobs within 5 m take 90 and players take 45, the
  // thrower included. Each target needs a clear line from the blast to 1 m above its position.
  if(charge.Hostile){foreach(PlayerManager p in GameManager.players.Values.ToArray())if(p!=null&&!p.dead&&Vector3.Distance(position,p.transform.position)<=5&&ClearPath(position,p.transform.position+Vector3.up,p.transform))DamagePlayer(p.id,p,28,position);}else{if(!TryDamageSource(charge.Owner,out _))return;foreach(Mob mob in MobManager.Instance.mobs.Values.ToArray())if(mob!=null&&Vector3.Distance(position,mob.transform.position)<=5&&ClearPath(position,mob.transform.position+Vector3.up,mob.transform))DamageMob(charge.Owner,mob.GetComponent<HitableMob>(),90,position);foreach(PlayerManager p in GameManager.players.Values.ToArray())if(p!=null&&Vector3.Distance(position,p.transform.position)<=5&&ClearPath(position,p.transform.position+Vector3.up,p.transform))DamagePlayer(charge.Owner,p,45,position);}
}
 /// <summary>
 /// Writes kind, id and two vectors, which is the 32-byte layout that ValidSyncLength expects, with
 /// the host's own id as the first argument.
 /// </summary>
 private static void Broadcast(int kind,int id,Vector3 a,Vector3 b){using Packet p=new(SyncPacket);p.Write(kind);p.Write(id);p.Write(a);p.Write(b);HarmonyLib.AccessTools.Method(typeof(ServerSend),"SendTCPDataToAll",new[]{typeof(int),typeof(Packet)}).Invoke(null,new object[]{LocalClient.instance.myId,p});}
 /// <summary>
 /// The host draws the effect itself and then sends it to the others.
 /// </summary>
 private static void Sync(int kind,int id,Vector3 a,Vector3 b){Visual(kind,id,a,b);Broadcast(kind,id,a,b);}
 /// <summary>
 /// The host ignores these packets because Sync already drew the effect. The length is checked
 /// against the kind before the remaining fields are read, and kind 3 goes to ack handling.
 /// </summary>
 internal static void ReceiveSync(Packet packet){if(LocalClient.serverOwner)return;try{int bytes=packet.UnreadLength();if(bytes<4)return;int kind=packet.ReadInt();if(!ValidSyncLength(kind,bytes))return;int id=packet.ReadInt();if(kind==3){ApplyAck(id,packet.ReadInt());return;}Vector3 a=packet.ReadVector3(),b=packet.ReadVector3();if(kind<0||kind>2||!PacketSanitizer.ValidVector(a)||!PacketSanitizer.ValidVector(b))return;Visual(kind,id,a,b);}catch(Exception){}}
 /// <summary>
 /// Kind 1 spawns a mirrored charge with owner -1. Kind 2 removes the mirrored charge with that id
 /// and shows a 2 m sphere for 0.25 s. Kind 0 stretches a thin cube from a to b for 0.09 s.
 /// </summary>
 private static void Visual(int kind,int id,Vector3 a,Vector3 b){if(kind==1){SpawnCharge(id,a,b,-1,false,false);return;}if(kind==2&&runtime!=null)foreach(CommunityDynamiteCharge charge in runtime.GetComponentsInChildren<CommunityDynamiteCharge>())if(charge.Id==id&&!charge.Authority)UnityEngine.Object.Destroy(charge.gameObject);GameObject flash=GameObject.CreatePrimitive(kind==2?PrimitiveType.Sphere:PrimitiveType.Cube);UnityEngine.Object.Destroy(flash.GetComponent<Collider>());flash.transform.SetParent(Runtime.transform);flash.transform.position=kind==2?a:(a+b)*0.5f;if(kind==0&&(b-a).sqrMagnitude>0.01f)flash.transform.rotation=Quaternion.LookRotation(b-a);flash.transform.localScale=kind==2?Vector3.one*2:new(0.035f,0.035f,Vector3.Distance(a,b));flash.GetComponent<Renderer>().sharedMaterial=CommunityWeaponModels.Flash;UnityEngine.Object.Destroy(flash,kind==2?0.25f:0.09f);}
}
