/*
 * Adds biome-specific minerals and monsters to the game's existing item and mob catalogs by
 * cloning native templates instead of building assets from scratch. BiomeMinerals.Install turns
 * each mineral definition into an ore, a bar, a sword and four armor pieces cloned from Mithril
 * gear, sets their stats between the Mithril and Adamantite tiers, registers them and adds the
 * gear to crafting tabs. BiomeMonsterCatalog.Install clones native mob types into inactive
 * templates for three biomes, and Replacement later swaps a native spawn id for the biome variant
 * at the spawn point. Lookups such as For, KoreanName and KoreanText only find generated content
 * after the matching Install has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Steamworks;
using System.Runtime.CompilerServices;

namespace MuckReforged
{
    internal static class BiomeMinerals
    {
        /// <summary>
        /// Asset-name prefix that Get uses to find items created by an earlier Install, so a
        /// repeated Install reuses them instead of adding duplicates.
        /// </summary>
        internal const string Prefix = "MuckReplayable_BiomeMineral_";
        /// <summary>
        /// Three minerals per biome with ranks 3, 2 and 1; the rank sets the ore's smelt time in
        /// Install.
        /// </summary>
        internal static readonly BiomeMineral[] Definitions = new[]
        {
            new BiomeMineral(ExpansionBiome.Snow,3,"Rimeiron","서리철",new Color(.55f,.75f,.88f)),
            new BiomeMineral(ExpansionBiome.Snow,2,"Cryolith","빙정석",new Color(.20f,.67f,.95f)),
            new BiomeMineral(ExpansionBiome.Snow,1,"Borealite","극광석",new Color(.61f,.46f,.96f)),
            new BiomeMineral(ExpansionBiome.Swamp,3,"Bogiron","늪철",new Color(.53f,.63f,.23f)),
            new BiomeMineral(ExpansionBiome.Swamp,2,"Venomite","독정석",new Color(.47f,.80f,.23f)),
            new BiomeMineral(ExpansionBiome.Swamp,1,"Verdantite","녹영석",new Color(.12f,.72f,.49f)),
            new BiomeMineral(ExpansionBiome.Volcano,3,"Ashsteel","잿강석",new Color(.48f,.44f,.43f)),
            new BiomeMineral(ExpansionBiome.Volcano,2,"Cinderite","불씨석",new Color(.95f,.43f,.16f)),
            new BiomeMineral(ExpansionBiome.Volcano,1,"Pyroclast","화심석",new Color(.84f,.16f,.29f))
        };
        /// <summary>
        /// Maps the item id of every sword and armor piece passed through PrepareGear to its
        /// mineral; ores and bars are never added, so For returns null for them.
        /// </summary>
        static readonly Dictionary<int, BiomeMineral> Equipment = new Dictionary<int, BiomeMineral>();
        internal static BiomeMineral For(InventoryItem item) { return item != null && Equipment.TryGetValue(item.id, out var value) ? value : null; }
        internal static InventoryItem Find(ItemManager manager, string name) { return manager.allItems.Values.FirstOrDefault(value => value != null && string.Equals(value.name, name, StringComparison.OrdinalIgnoreCase)); }
        internal static void Install(ItemManager manager)
        {
            // Clearing before rebuilding drops ids left over from a previous Install.
            if (manager?.allItems == null) return; Equipment.Clear();
            // Wood falls back to an item named "Wood" when "Birch Wood" is absent.
            var ore=Find(manager,"Mithril Ore"); var bar=Find(manager,"Mithril bar"); var anvil=Find(manager,"Anvil"); var wood=Find(manager,"Birch Wood")??Find(manager,"Wood");
            // This check runs before the loop, so a missing template throws before any mineral
            // item is created.
            if(ore==null||bar==null||anvil==null||wood==null) throw new InvalidOperationException("Biome minerals require native ore/bar/anvil/wood.");
            foreach(var mineral in Definitions)
            {
                // The bar is built before the ore because the ore's processedItem must point at
                // it.
                mineral.Bar=Get(manager,mineral,"bar",bar); mineral.Bar.processable=mineral.Bar.craftable=false; mineral.Bar.processedItem=null; mineral.Bar.description="Smelted biome metal. Craft its sword and four-piece armor set at an Anvil.";
                // Smelt time comes from the rank: rank 3 takes 5, rank 2 takes 7 and rank 1 takes
                // 10.
                mineral.Ore=Get(manager,mineral,"Ore",ore); mineral.Ore.craftable=false; mineral.Ore.processable=true; mineral.Ore.processType=InventoryItem.ProcessType.Smelt; mineral.Ore.processedItem=mineral.Bar; mineral.Ore.processTime=mineral.Rank==3?5:mineral.Rank==2?7:10; mineral.Ore.description=$"Biome-exclusive ore. Smelt in a Furnace to make {mineral.Name} bars.";
                // A throw here happens inside the loop, after earlier minerals have already been
                // registered.
                var mithrilSword=Find(manager,"Mithril Sword"); var adamantiteSword=Find(manager,"Adamantite Sword"); if(mithrilSword==null||adamantiteSword==null) throw new InvalidOperationException("Native sword tiers missing.");
                // Stats are interpolated by Power, which Mathf.Lerp clamps to 0..1: with Mithril
                // damage 20, Adamantite damage 30 and Power 0.5, the result is 25.
                mineral.Sword=Get(manager,mineral,"Sword",mithrilSword); mineral.Sword.attackDamage=Mathf.RoundToInt(Mathf.Lerp(mithrilSword.attackDamage,adamantiteSword.attackDamage,mineral.Power)); mineral.Sword.resourceDamage=Mathf.RoundToInt(Mathf.Lerp(mithrilSword.resourceDamage,adamantiteSword.resourceDamage,mineral.Power)); mineral.Sword.attackSpeed=Mathf.Lerp(mithrilSword.attackSpeed,adamantiteSword.attackSpeed,mineral.Power);
                // The sword costs 5 bars and 5 wood.
                mineral.Sword.requirements=new[] { Requirement(mineral.Bar,5), Requirement(wood,5) }; PrepareGear(mineral,mineral.Sword,anvil,false);
                // These three arrays are read by the same index, and that index is also the slot
                // in mineral.Armor; bar costs are 5, 10, 8 and 5.
                InventoryItem.ItemTag[] tags={InventoryItem.ItemTag.Helmet,InventoryItem.ItemTag.Chestplate,InventoryItem.ItemTag.Greaves,InventoryItem.ItemTag.Boots}; string[] names={"Helmet","Chestplate","Pants","Boots"}; int[] counts={5,10,8,5};
                for(int index=0;index<4;index++)
                {
                    // Templates are matched by slot tag plus a name prefix that includes a
                    // trailing space.
                    var tag=tags[index]; var mithril=manager.allItems.Values.FirstOrDefault(value=>value!=null&&value.tag==tag&&value.name.StartsWith("Mithril ",StringComparison.OrdinalIgnoreCase)); var adamantite=manager.allItems.Values.FirstOrDefault(value=>value!=null&&value.tag==tag&&value.name.StartsWith("Adamantite ",StringComparison.OrdinalIgnoreCase)); if(mithril==null||adamantite==null) throw new InvalidOperationException("Native armor template unavailable: "+tag);
                    // When the clone shares the Mithril piece's ArmorComponent, a fresh, empty
                    // component is created so that writing setBonus does not change the native
                    // set's text.
                    var item=Get(manager,mineral,names[index],mithril); mineral.Armor[index]=item; item.armor=Mathf.RoundToInt(Mathf.Lerp(mithril.armor,adamantite.armor,mineral.Power)); item.requirements=new[] { Requirement(mineral.Bar,counts[index]) }; if(item.armorComponent==mithril.armorComponent) { item.armorComponent=ScriptableObject.CreateInstance<ArmorComponent>(); UnityEngine.Object.DontDestroyOnLoad(item.armorComponent); } item.armorComponent.setBonus="Full set: "+mineral.Effect(false); PrepareGear(mineral,item,anvil,true);
                }
            }
            // FindObjectsOfTypeAll also returns inactive UIs, so crafting screens that are not
            // currently open get the gear too.
            foreach(var crafting in Resources.FindObjectsOfTypeAll<CraftingUI>()) InjectCrafting(crafting);
        }
        static void PrepareGear(BiomeMineral mineral,InventoryItem item,InventoryItem anvil,bool armor)
        {
            // The description built here is the exact English text that KoreanText matches
            // against.
            item.craftable=true; item.stationRequirement=anvil; item.unlockWithFirstRequirementOnly=true; item.stackable=false; item.max=1; item.amount=item.craftAmount=1; item.processable=false; item.tier=mineral.MiningTier; item.description=(armor?"Requires all four matching armor pieces. ":"While held. ")+mineral.Effect(false); Equipment[item.id]=mineral;
        }
        static InventoryItem Get(ItemManager manager,BiomeMineral mineral,string suffix,InventoryItem source)
        {
            // A reused item is returned without its fields being reset; the callers overwrite the
            // fields they need right afterward.
            var asset=Prefix+mineral.Name+"_"+suffix; var existing=manager.allItems.Values.FirstOrDefault(value=>value!=null&&((UnityEngine.Object)value).name==asset); if(existing!=null) { ItemCatalogUtilities.EnsureCatalogContains(manager,existing); return existing; }
            // The clone gets a fresh id from NextId.
            var item=ScriptableObject.CreateInstance<InventoryItem>(); item.Copy(source,1); ((UnityEngine.Object)item).name=asset; item.name=mineral.Name+" "+suffix; item.id=ItemCatalogUtilities.NextId(manager); item.rarity=InventoryItem.ItemRarity.Uncommon;
            // The material is duplicated so the biome tint does not change the source item's
            // material, while the sprite stays shared; DontDestroyOnLoad keeps both assets across
            // scene loads.
            if(source.material!=null) { item.material=UnityEngine.Object.Instantiate(source.material); item.material.name=asset+" Material"; GeneratedBiomeAssets.Apply(item.material,mineral.Name); UnityEngine.Object.DontDestroyOnLoad(item.material); } item.sprite=source.sprite; UnityEngine.Object.DontDestroyOnLoad(item); ItemCatalogUtilities.Register(manager,item); return item;
        }
        static InventoryItem.CraftRequirement Requirement(InventoryItem item,int amount) { return new InventoryItem.CraftRequirement { item=item, amount=amount }; }
        internal static void InjectCrafting(CraftingUI crafting)
        {
            // Only UIs that already list a Mithril or Adamantite sword receive the gear; every
            // other UI returns unchanged.
            if(crafting?.tabs==null||!crafting.tabs.Any(tab=>(tab?.items??Array.Empty<InventoryItem>()).Any(item=>item?.name=="Mithril Sword"||item?.name=="Adamantite Sword"))) return;
            foreach(var item in Definitions.SelectMany(mineral=>new[] { mineral.Sword }.Concat(mineral.Armor)).Where(item=>item!=null))
            {
                // Armor goes into the first tab that holds any armor, and the sword into the first
                // tab holding an item of the same type; when no tab matches, the item is skipped.
                var target=crafting.tabs.FirstOrDefault(value=>(value?.items??Array.Empty<InventoryItem>()).Any(entry=>entry!=null&&(item.IsArmour()?entry.IsArmour():entry.type==item.type)));
                // Grouping by id keeps the first occurrence, so injecting more than once never
                // lists the same item twice.
                if(target!=null) target.items=target.items.Concat(new[]{item}).Where(entry=>entry!=null).GroupBy(entry=>entry.id).Select(group=>group.First()).ToArray();
            }
        }
        /// <summary>
        /// For example, "Rimeiron Ore" becomes the mineral's Korean name followed by the Korean
        /// word for ore; the match is ordinal and case-sensitive, and an unknown suffix is kept in
        /// English.
        /// </summary>
        internal static string KoreanName(string name)
        {
            if(string.IsNullOrEmpty(name)) return name;
            foreach(var mineral in Definitions) if(name.StartsWith(mineral.Name+" ",StringComparison.Ordinal)) { string suffix=name.Substring(mineral.Name.Length+1); return mineral.Korean+" "+(suffix=="Ore"?"광석":suffix=="bar"?"주괴":suffix=="Sword"?"검":suffix=="Helmet"?"투구":suffix=="Chestplate"?"흉갑":suffix=="Pants"?"바지":suffix=="Boots"?"장화":suffix); }
            return name;
        }
        /// <summary>
        /// Only whole strings that exactly equal a generated English description are replaced; any
        /// other text is returned unchanged.
        /// </summary>
        internal static string KoreanText(string original)
        {
            foreach(var mineral in Definitions)
            {
                // Effect(false) gives the English wording that PrepareGear and Install wrote, and
                // Effect(true) gives the Korean wording.
                var effect=mineral.Effect(false);
                if(original=="While held. "+effect) return "손에 들고 있을 때: "+mineral.Effect(true);
                if(original=="Requires all four matching armor pieces. "+effect) return "동일 광물의 방어구 4부위 착용 시: "+mineral.Effect(true);
                if(original=="Full set: "+effect) return "세트 효과: "+mineral.Effect(true);
                if(original=="Biome-exclusive ore. Smelt in a Furnace to make "+mineral.Name+" bars.") return "바이옴 전용 광석입니다. 용광로에서 제련하면 "+mineral.Korean+" 주괴가 됩니다.";
            }
            // The bar description is the same for every mineral, so it is checked once after the
            // loop.
            if(original=="Smelted biome metal. Craft its sword and four-piece armor set at an Anvil.") return "바이옴 금속 주괴입니다. 모루에서 검과 방어구 4부위를 제작하세요.";
            return original;
        }
    }

    internal sealed class BiomeMonsterDefinition
    {
        internal ExpansionBiome Biome; internal BiomeMonsterRole Role; internal string Name; internal MobType Type; internal string SourceName;
        /// <summary>
        /// Only the Swamp golem gets the 1.2x size and 1.15x damage factors; every other definition
        /// gets 1.
        /// </summary>
        internal bool MossGolem { get { return Biome==ExpansionBiome.Swamp && Role==BiomeMonsterRole.Golem; } }
        internal float SizeFactor { get { return MossGolem ? 1.20f : 1f; } }
        internal float DamageFactor { get { return MossGolem ? 1.15f : 1f; } }
        internal MonsterTrait Trait { get { return BiomeMonsterTraits.Get(Biome,Role); } }
        /// <summary>
        /// Built from the enum names, for example "mob-Snow-Wolf".
        /// </summary>
        internal string TextureKey { get { return "mob-"+Biome+"-"+Role; } }
        internal string Ability { get { return MossGolem ? "Moss-covered brute: 1.2x size, +15% physical damage, -20% speed; no debuffs" : Trait.Title; } }
    }

    internal static class BiomeMonsterCatalog
    {
        internal const string Prefix="MuckReplayable_BiomeMob_";
        internal static readonly List<BiomeMonsterDefinition> Definitions=new List<BiomeMonsterDefinition>();
        /// <summary>
        /// Inactive root that holds the cloned prefabs so they never run as live objects; it is
        /// rebuilt on each Install.
        /// </summary>
        static UnityEngine.GameObject templates;
        internal static bool TryGet(int id,out BiomeMonsterDefinition definition) { definition=Definitions.FirstOrDefault(v=>v.Type!=null&&v.Type.id==id); return definition!=null; }
        internal static void Install(MobSpawner spawner)
        {
            if(spawner?.allMobs==null) return;
            // Skips the rebuild when all 15 expected types exist and are still in the spawner's
            // list.
            if(Definitions.Count==15 && Definitions.All(v=>v.Type!=null && spawner.allMobs.Contains(v.Type))) return;
            // Types made by earlier runs are left out by their prefix, so their ids are assigned
            // again below.
            var source=spawner.allMobs.Where(v=>v!=null&&!((UnityEngine.Object)v).name.StartsWith(Prefix,StringComparison.Ordinal)).ToList();
            var natives=source.Where(v=>!NewMonsterRegistry.TryGet(v.id,out _)&&!v.boss&&v.mobPrefab!=null).ToArray();
            // Destroying the old root also removes the prefab clones parented under it.
            if(templates!=null) UnityEngine.Object.Destroy(templates);
            templates=new UnityEngine.GameObject("Biome Mob Inactive Templates"); templates.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(templates);
            Definitions.Clear();
            // Indexed first by biome number 1 to 3, with slot 0 unused, and then by the role's
            // integer value.
            var names=new[]{null,new[]{"Rime Wolf","Frost Goblin","Glacial Golem","Snowrunner Dave","Blizzard Dave"},new[]{"Mire Wolf","Venom Goblin","Bog Golem","Marshrunner Dave","Miasma Dave"},new[]{"Cinder Wolf","Ash Goblin","Basalt Golem","Emberrunner Dave","Eruption Dave"}};
            for(int biome=1;biome<=3;biome++) foreach(BiomeMonsterRole role in Enum.GetValues(typeof(BiomeMonsterRole)))
            {
                // The last role clones "Dave (Fire)" for biome 3 and "Dave (Water)" for the other
                // biomes.
                string sourceName=role==BiomeMonsterRole.Wolf?"Wolf":role==BiomeMonsterRole.Goblin?"Goblin":role==BiomeMonsterRole.Golem?"Stone Golem":role==BiomeMonsterRole.Dave?"lil Dave":(biome==3?"Dave (Fire)":"Dave (Water)");
                // If this throws, Definitions is already empty but spawner.allMobs is untouched,
                // because it is only replaced at the end.
                var native=natives.FirstOrDefault(v=>string.Equals(v.name,sourceName,StringComparison.OrdinalIgnoreCase)); if(native==null) throw new InvalidOperationException("Native biome mob source unavailable: "+sourceName);
                // The id equals source.Count before the Add, so each id matches its index in the
                // final array; with 40 kept entries, the new ids run from 40 to 54.
                var type=UnityEngine.Object.Instantiate(native); type.name=names[biome][(int)role]; ((UnityEngine.Object)type).name=Prefix+biome+"_"+role; type.id=source.Count;
                // The prefab is cloned under the inactive root, and its Mob is pointed at the new
                // type instead of the native one.
                type.mobPrefab=UnityEngine.Object.Instantiate(native.mobPrefab,templates.transform,false); type.mobPrefab.name=type.name+" Template"; type.mobPrefab.GetComponent<Mob>().mobType=type;
                // Golem defenses rise by 0.12 but are capped at 0.80, so 0.75 becomes 0.80.
                if(role==BiomeMonsterRole.Golem){ type.defense=Mathf.Min(.80f,native.defense+.12f); type.sharpDefense=Mathf.Min(.80f,native.sharpDefense+.12f); }
                // Swamp golem: 20% slower and 15% more physical damage; a base damage of 30
                // becomes 34.5, which RoundToInt rounds to 34.
                if(biome==2 && role==BiomeMonsterRole.Golem)
                {
                    type.speed=native.speed*.80f;
                    foreach(var melee in type.mobPrefab.GetComponentsInChildren<HitboxDamage>(true)) melee.baseDamage=Mathf.RoundToInt(melee.baseDamage*1.15f);
                    foreach(var projectile in type.mobPrefab.GetComponentsInChildren<ImpactDamage>(true)) projectile.baseDamage=Mathf.RoundToInt(projectile.baseDamage*1.15f);
                    // Attack effects are cloned rather than edited, so the native golem's spawned
                    // attacks keep their original damage.
                    foreach(var attack in type.mobPrefab.GetComponentsInChildren<SpawnAttackFx>(true)) attack.attackFx=attack.attackFx.Select(original=>{
                        if(original==null) return null;
                        var variant=UnityEngine.Object.Instantiate(original,templates.transform,false); variant.name="Bog Golem Physical Attack";
                        foreach(var projectile in variant.GetComponentsInChildren<ImpactDamage>(true)) projectile.baseDamage=Mathf.RoundToInt(projectile.baseDamage*1.15f);
                        foreach(var melee in variant.GetComponentsInChildren<HitboxDamage>(true)) melee.baseDamage=Mathf.RoundToInt(melee.baseDamage*1.15f);
                        return variant;
                    }).ToArray();
                }
                source.Add(type); Definitions.Add(new BiomeMonsterDefinition{Biome=(ExpansionBiome)biome,Role=role,Name=type.name,Type=type,SourceName=sourceName}); UnityEngine.Object.DontDestroyOnLoad(type);
            }
            spawner.allMobs=source.ToArray(); Plugin.Log.LogInfo("Registered 15 native-model biome mob types; legacy mob IDs retained.");
        }
        /// <summary>
        /// The role wraps modulo 5; a biome without definitions yields null.
        /// </summary>
        internal static MobType For(ExpansionBiome biome,int role) { return Definitions.FirstOrDefault(v=>v.Biome==biome&&(int)v.Role==role%5)?.Type; }
        /// <summary>
        /// The BiomeMonster component is added only once, even if Attach is called again for the
        /// same mob.
        /// </summary>
        internal static bool Attach(Mob mob,int type) { BiomeMonsterDefinition definition; if(mob==null||!TryGet(type,out definition)) return false; mob.mobType=definition.Type; if(mob.GetComponent<BiomeMonster>()==null) mob.gameObject.AddComponent<BiomeMonster>().Initialize(mob,definition); return true; }
        internal static int Replacement(int id,Vector3 point)
        {
            // The original id is kept unless this client owns the server, the expansion is built
            // with generator version 3 or later, the id is neither a biome nor a registered new
            // monster, and the point is outside caves.
            if(!LocalClient.serverOwner||!BiomeExpansion.Built||BiomeExpansion.Settings.GeneratorVersion<3||TryGet(id,out _)||NewMonsterRegistry.TryGet(id,out _)||CaveNetwork.IsInside(point)) return id;
            // Out-of-range ids, bosses, passive mobs and villagers keep their native type.
            var all=MobSpawner.Instance?.allMobs; if(all==null||id<0||id>=all.Length) return id; var source=all[id]; if(source==null||source.boss||source.behaviour==MobType.MobBehaviour.Passive||CaveNetwork.IsVillagerType(source)) return id;
            // The family number is compared with the role's integer value in For; names that match
            // no family keep the original id.
            string name=source.name??""; int family= string.Equals(name,"Wolf",StringComparison.OrdinalIgnoreCase)?0:string.Equals(name,"Goblin",StringComparison.OrdinalIgnoreCase)?1:string.Equals(name,"Stone Golem",StringComparison.OrdinalIgnoreCase)?2:string.Equals(name,"lil Dave",StringComparison.OrdinalIgnoreCase)?3:name.StartsWith("Dave (",StringComparison.OrdinalIgnoreCase)?4:-1; if(family<0) return id;
            // When the sampled biome has no matching definition, the native id is returned.
            return For(BiomeExpansion.Sample(point),family)?.id??id;
        }
    }
}
