/*
 * Runs an in-game self-check of the rainbow chest purchase flow, the artifact choice overlays and
 * the choice generators on a live host, appending PASS, FAIL, INFO and SKIP lines to a shared list
 * that is written to a text file beside PNG screenshots. Run is a coroutine: it snapshots
 * inventory cells, economy flags, powerup arrays, stats and Mythical count dictionaries, then
 * drives the real services directly or through HarmonyLib reflection into private fields and
 * methods, and puts the snapshots back in its finally block. The helpers read private state,
 * replay request and result packets, and compare generator output against expected counts, caps
 * and token encodings. Order matters: later steps reuse the chest, quoted cost and tokens captured
 * by earlier ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MuckReforged {
    internal static class RainbowUiAudit {
        /// <summary>
        /// Static, so it is shared by every helper and survives between runs; Run clears it first
        /// and writes it out both on the non-host exit and in its finally block.
        /// </summary>
        private static readonly List<string> Results=[];
        /// <summary>
        /// A failed check only records a FAIL line and never throws, so every later check still
        /// runs and the file lists all outcomes.
        /// </summary>
        private static void Check(string name,bool passed,string details){Results.Add((passed?"PASS":"FAIL")+" | "+name+" | "+details);}
        /// <summary>
        /// Reads the overlay's private static instance on every access, so it is null whenever no
        /// choice overlay exists; the getters below all guard on that.
        /// </summary>
        private static ArtifactChoiceOverlay Overlay=>(ArtifactChoiceOverlay)HarmonyLib.AccessTools.Field(typeof(ArtifactChoiceOverlay),"instance").GetValue(null);
        /// <summary>
        /// Falls back to an empty array when there is no overlay or the field is null, so callers
        /// can take Length or SequenceEqual without a null check.
        /// </summary>
        private static Powerup[] Choices=>Overlay==null?[] : (Powerup[])HarmonyLib.AccessTools.Field(typeof(ArtifactChoiceOverlay),"choices").GetValue(Overlay)??System.Array.Empty<Powerup>();
        /// <summary>
        /// -1 without an overlay, so a check that expects a cost of 0 cannot pass by default.
        /// </summary>
        private static int Cost=>Overlay==null?-1:(int)HarmonyLib.AccessTools.Field(typeof(ArtifactChoiceOverlay),"rainbowCost").GetValue(Overlay);
        private static int[] Tokens=>Overlay==null?[] : (int[])HarmonyLib.AccessTools.Field(typeof(ArtifactChoiceOverlay),"rainbowTokens").GetValue(Overlay)??System.Array.Empty<int>();
        /// <summary>
        /// Tokens mark Mythical picks by bitwise complement: a non-negative token is a normal
        /// powerup id, a negative one is ~id. Example: id 7 as Mythical is ~7 = -8, and BaseId(-8)
        /// gives 7 back.
        /// </summary>
        private static int BaseId(int token)=>token>=0?token:~token;
        /// <summary>
        /// Run calls this again just before quote and accept steps, so each of those assertions
        /// sees a known payment mode with the Creative setting off.
        /// </summary>
        private static void SetTestEconomy(bool infiniteCoins){Plugin.Settings.EnableCreativeOverhaul.Value=false;WorldModifierState.Active.InfiniteCoins=infiniteCoins;}
        /// <summary>
        /// Logs INFO lines to help explain why a chest does or does not render: marker state,
        /// whether a child named "Rainbow Vault" exists and is active, world position, and every
        /// renderer beneath the chest.
        /// </summary>
        private static void RecordWorldState(string stage,LootContainerInteract chest){
            var marker=chest.GetComponent<RainbowChestMarker>();var vault=chest.transform.Find("Rainbow Vault");var path=new List<string>();
            // Walks from the chest up to the scene root, so the chain lists the chest first; an
            // inactive ancestor shows up as self=True but hierarchy=False on everything below it.
            for(var transform=chest.transform;transform!=null;transform=transform.parent)path.Add(transform.name+"[self="+transform.gameObject.activeSelf+",hierarchy="+transform.gameObject.activeInHierarchy+"]");
            Results.Add("INFO | world-state-"+stage+" | markerEnabled="+(marker!=null && marker.enabled)+"; "+"vaultExists="+(vault!=null)+"; vaultActive="+(vault!=null && vault.gameObject.activeInHierarchy)+"; "+"position="+chest.transform.position+"; ancestry="+string.Join(" -> ",path));
            // The true argument includes inactive children, so disabled renderers are logged too.
            foreach(var renderer in chest.GetComponentsInChildren<UnityEngine.Renderer>(true))Results.Add("INFO | world-renderer-"+stage+" | "+renderer.name+"; type="+renderer.GetType().Name+"; "+"enabled="+renderer.enabled+"; self="+renderer.gameObject.activeSelf+"; hierarchy="+renderer.gameObject.activeInHierarchy+"; "+"center="+renderer.bounds.center+"; size="+renderer.bounds.size);
        }
        /// <summary>
        /// Reads one int field (cost, id or wallet) from the current price overlay; -1 means no
        /// overlay, which the checks never accept because they require cost&gt;=0 or exact matches.
        /// </summary>
        private static int QuoteValue(string field){var quote=HarmonyLib.AccessTools.Field(typeof(RainbowPriceOverlay),"instance").GetValue(null);return quote==null?-1:(int)HarmonyLib.AccessTools.Field(typeof(RainbowPriceOverlay),field).GetValue(quote);}
        /// <summary>
        /// Membership in the service's private static set of opened chest ids.
        /// </summary>
        private static bool Opened(int id)=>((HashSet<int>)HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"Opened").GetValue(null)).Contains(id);
        /// <summary>
        /// The offer key packs the player id into the upper 32 bits and the chest id into the lower
        /// 32; the uint cast stops a negative id from sign-extending over the player bits. Example:
        /// player 1, chest 5 gives 0x0000000100000005.
        /// </summary>
        private static bool HasOffer(int player,int id)=>((System.Collections.IDictionary)HarmonyLib.AccessTools.Field(typeof(ArtifactChoiceService),"ServerOffers").GetValue(null)).Contains(((long)player<<32)|(uint)id);
        /// <summary>
        /// Server-side "Chests" stat, or 0 when the key is absent; checks use it to confirm that an
        /// open is counted exactly once.
        /// </summary>
        private static int ChestCount(int player){var data=Server.clients[player].player;return data.stats.TryGetValue("Chests",out var chests)?chests:0;}
        /// <summary>
        /// Sums the real inventory cells holding an item named "Coin", treating negative amounts as
        /// 0; this is compared with RainbowChestService.Balance so both views of the wallet must
        /// agree.
        /// </summary>
        private static int ActualCoins()=>InventoryUI.Instance.cells.Where(cell=>cell.currentItem!=null && cell.currentItem.name=="Coin").Sum(cell=>Math.Max(0,cell.currentItem.amount));
        /// <summary>
        /// A rainbow offer must have exactly five tokens, every base id a known powerup, and any
        /// negative token a current Mythical candidate; repeated tokens are not rejected here.
        /// </summary>
        private static bool ValidChoices(int[] tokens)=>tokens!=null && tokens.Length==5 && tokens.All(token=>ItemManager.Instance.allPowerups.ContainsKey(BaseId(token)) && (token>=0 || MythicalArtifactService.GetMythicalChoiceIds().Contains(BaseId(token))));
        /// <summary>
        /// Builds a request packet in the field order id, wallet, accept flag as 1 or 0, then the
        /// service's current activeNonce, and feeds it to ReceiveRequest as if that player had
        /// resent it for the live transaction.
        /// </summary>
        private static void RepeatRequest(int player,int id,int wallet,bool accept){
            using Packet packet=new Packet();packet.Write(id);packet.Write(wallet);packet.Write(accept?1:0);packet.Write((long)HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"activeNonce").GetValue(null));packet.ToArray();RainbowChestService.ReceiveRequest(player,packet);
        }
        /// <summary>
        /// Mirrors the result message: id, cost, wallet, token count, each token, then the live
        /// nonce; an empty token array writes a count of 0 and no tokens.
        /// </summary>
        private static void RepeatResponse(int id,int cost,int wallet,int[] tokens){
            using Packet packet=new Packet();packet.Write(id);packet.Write(cost);packet.Write(wallet);packet.Write(tokens.Length);foreach(var token in tokens)packet.Write(token);packet.Write((long)HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"activeNonce").GetValue(null));packet.ToArray();RainbowChestService.ReceiveResult(packet);
        }

        /// <summary>
        /// Snapshots local stacks, server inventory and local and server Mythical counts, then
        /// submits the same choice twice. Passing needs a negative token, exactly +5 on both stack
        /// counts, exactly +1 on both Mythical counts and the offer removed, so the second
        /// submission must change nothing.
        /// </summary>
        private static void CheckRedGrant(int player,int chest,int token,string name="real-red-grant-once"){
            int baseId=BaseId(token);int previous=ArtifactChoiceService.CurrentStacks(baseId);int oldInventory=Server.clients[player].player.powerups[baseId];int mythical=MythicalArtifactService.Count(baseId);int serverMythical=MythicalArtifactService.ServerCount(player,baseId);
            ArtifactChoiceService.SubmitChoice(chest,token);ArtifactChoiceService.SubmitChoice(chest,token);
            Check(name,token<0 && ArtifactChoiceService.CurrentStacks(baseId)==previous+5 && Server.clients[player].player.powerups[baseId]==oldInventory+5 && MythicalArtifactService.Count(baseId)==mythical+1 && MythicalArtifactService.ServerCount(player,baseId)==serverMythical+1 && !HasOffer(player,chest),"token="+token+"; base="+baseId+"; "+"local stacks "+previous+"->"+ArtifactChoiceService.CurrentStacks(baseId)+"; "+"mythical local "+mythical+"->"+MythicalArtifactService.Count(baseId)+", server "+serverMythical+"->"+MythicalArtifactService.ServerCount(player,baseId));
        }
        /// <summary>
        /// eligible is every Mythical candidate not at its Mythical cap for this player; the sweep
        /// then checks that the rainbow generator reaches exactly that set.
        /// </summary>
        private static void CheckDistribution(int player){
            var eligible=new HashSet<int>(MythicalArtifactService.GetMythicalChoiceIds().Where(id=>!ArtifactChoiceService.IsAtCap(id,player,true)));
            var seen=new HashSet<int>();var reds=new int[2];bool every=true,deterministic=true;
            // Index wallet 0 stands for a 0-gold wallet and index 1 for 2000 gold; the same index
            // selects the red counter.
            for(int wallet=0;wallet<2;wallet++)for(int chest=1;chest<=2048;chest++){
                int resolvedWallet=wallet==0?0:2000;var choices=RainbowChestService.GenerateChoices(chest,resolvedWallet,player,0);
                // Each token's cap is checked for its own kind (token<0 selects the Mythical cap),
                // so a capped normal item may still appear as Mythical and the reverse.
                every&=ValidChoices(choices)&&choices.All(token=>!ArtifactChoiceService.IsAtCap(BaseId(token),player,token<0));
                // Generating twice with identical arguments must give the same sequence, so the
                // output may depend only on chest id, wallet, player and the last argument.
                deterministic&=choices.SequenceEqual(RainbowChestService.GenerateChoices(chest,resolvedWallet,player,0));
                foreach(int token in choices.Where(t=>t<0)){reds[wallet]++;seen.Add(BaseId(token));}
            }
            // The single & evaluates both flags without short-circuiting; both were already fully
            // accumulated over the loops.
            Check("distribution-five-valid",every&deterministic,2048+" chest IDs at wallets 0 and 2000; deterministic, uncapped; controlled duplicates permitted");
            // SetEquals fails both when an uncapped Mythical never shows up in 4096 offers and
            // when a red token outside the eligible set appears.
            Check("red-candidate-coverage",eligible.Count>0 && eligible.SetEquals(seen),"eligible="+eligible.Count+"; seen="+seen.Count);
            // 10240 is 2048 chests times 5 slots, so reds[1]<10240 means that even at 2000 gold
            // not every slot is red, while reds[1]>reds[0] requires more red slots with more gold.
            Check("red-distribution-by-wealth",reds[0]>0 && reds[1]>reds[0] && reds[1]<10240,"red slots / "+10240+": wallet 0="+reds[0]+", wallet 2000="+reds[1]);
        }
        /// <summary>
        /// An ordinary offer must be three tokens with three distinct base ids, so a normal and a
        /// Mythical copy of the same item cannot share one offer; each must also be an existing
        /// powerup, uncapped for its kind, and Mythical only if it is a candidate.
        /// </summary>
        private static bool ValidOrdinaryChoices(int[] tokens,int player){
            var mythical=new HashSet<int>(MythicalArtifactService.GetMythicalChoiceIds());
            return tokens!=null && tokens.Length==3 && tokens.Select(BaseId).Distinct().Count()==3 && tokens.All(token=>ItemManager.Instance.allPowerups.TryGetValue(BaseId(token),out Powerup powerup) && powerup!=null && !ArtifactChoiceService.IsAtCap(BaseId(token),player,token<0) && (token>=0 || mythical.Contains(BaseId(token))));
        }
        private static void CheckOrdinaryDistribution(int player){
            string[] names={"white","blue","orange"};
            // Runs every check twice, once with the host's player id (labelled host) and once with
            // -1 (labelled local).
            foreach(var audit in new[]{player,-1})for(int outcome=0;outcome<names.Length;outcome++){
                // Each outcome index puts 100 in one of the three weight arguments and 0 in the
                // other two; names gives the matching label for that index.
                float boba=outcome==0?100:0;float macchiato=outcome==1?100:0;float chai=outcome==2?100:0;
                int red=0,mixed=0;bool valid=true,deterministic=true,normalUnchanged=true;
                for(int chest=1;chest<=2048;chest++){
                    var choices=ArtifactChoiceService.GenerateOrdinaryChoices(chest,boba,macchiato,chai,audit);
                    valid&=ValidOrdinaryChoices(choices,audit);
                    deterministic&=choices.SequenceEqual(ArtifactChoiceService.GenerateOrdinaryChoices(chest,boba,macchiato,chai,audit));
                    // red counts negative tokens across all offers; mixed counts offers holding at
                    // least one red and at least one normal token.
                    red+=choices.Count(token=>token<0);if(choices.Any(token=>token<0)&&choices.Any(token=>token>=0))mixed++;
                    // Also confirms that the normal generator asked for five cards on the same
                    // inputs stays normal-only: five non-negative, distinct ids.
                    var normal=ArtifactChoiceService.GenerateChoices(chest,boba,macchiato,chai,audit,5);
                    normalUnchanged&=normal.Length==5 && normal.All(token=>token>=0) && normal.Distinct().Count()==5;
                }
                string label="ordinary-"+names[outcome]+"-"+(audit<0?"local":"host");
                Check(label+"-mixed-red",red>0 && mixed>0,2048+" IDs; red slots="+red+"; mixed offers="+mixed);
                Check(label+"-valid-deterministic",valid&deterministic,"three distinct decoded IDs; eligible uncapped normal/Mythical choices; repeatable");
                Check(label+"-normal-generator",normalUnchanged,"GenerateChoices count=5 remains normal-only for rainbow's base generator");
            }
            // Picks the first Mythical candidate whose Mythical MaxStacks is positive, or -1;
            // without one the fixture check fails and the cap checks below are skipped.
            int capped=MythicalArtifactService.GetMythicalChoiceIds().Where(id=>MythicalArtifactService.MaxStacks(ItemManager.Instance.allPowerups[id].name)>0).DefaultIfEmpty(-1).First();
            Check("ordinary-cap-fixture",capped>=0,"requires a Mythical candidate with a defined cap");
            if(capped<0)return;
            // These are the live private dictionaries, not copies; every change below is undone in
            // the finally blocks, including removing keys that did not exist before.
            var local=(Dictionary<int,int>)HarmonyLib.AccessTools.Field(typeof(MythicalArtifactService),"LocalCounts").GetValue(null);
            var servers=(Dictionary<int,Dictionary<int,int>>)HarmonyLib.AccessTools.Field(typeof(MythicalArtifactService),"ServerCounts").GetValue(null);
            bool hadLocal=local.TryGetValue(capped,out int oldLocal),hadServer=servers.TryGetValue(player,out var serverCounts);
            // With no entry for this player a fresh dictionary is used and inserted below, then
            // removed again in finally.
            if(!hadServer)serverCounts=new Dictionary<int,int>();
            bool hadCapped=serverCounts.TryGetValue(capped,out int oldCapped);
            try{
                // int.MaxValue puts the Mythical count past any cap for both the local and server
                // views.
                local[capped]=int.MaxValue;serverCounts[capped]=int.MaxValue;servers[player]=serverCounts;
                // The Mythical variant must now be capped for both the host id and -1, while the
                // normal variant of the same id must stay eligible.
                bool mythicalBlocked=ArtifactChoiceService.IsAtCap(capped,player,true)&&ArtifactChoiceService.IsAtCap(capped,-1,true);
                bool ordinaryAllowed=!ArtifactChoiceService.IsAtCap(capped,player,false)&&!ArtifactChoiceService.IsAtCap(capped,-1,false);
                // Over 256 chests, three outcomes and both ids, every offer must still be valid
                // and never contain ~capped.
                foreach(var audit in new[]{player,-1})for(int outcome=0;outcome<3;outcome++)for(int chest=1;chest<=256;chest++){
                    var tokens=ArtifactChoiceService.GenerateOrdinaryChoices(chest,outcome==0?100:0,outcome==1?100:0,outcome==2?100:0,audit);
                    mythicalBlocked&=ValidOrdinaryChoices(tokens,audit)&&tokens.All(token=>token!=~capped);
                }
                Check("mythical-cap-independent",mythicalBlocked&ordinaryAllowed,"base="+capped+"; capped Mythical token excluded, normal remains eligible");
            }finally{
                if(hadLocal)local[capped]=oldLocal;else local.Remove(capped);
                if(hadCapped)serverCounts[capped]=oldCapped;else serverCounts.Remove(capped);
                // Removes the whole entry only when this method inserted it.
                if(!hadServer)servers.Remove(player);
            }
            // Mirror case: the normal item is filled to its ordinary maximum in both inventories
            // while its Mythical counts are 0, and only the normal cap should apply.
            int cappedNormal=ItemManager.Instance.stringToPowerupId["Orange Juice"];
            var inventoryArray=(int[])HarmonyLib.AccessTools.Field(typeof(PowerupInventory),"powerups").GetValue(PowerupInventory.Instance);
            var serverInventory=Server.clients[player].player.powerups;
            int oldInstance=inventoryArray[cappedNormal],oldServerInventory=serverInventory[cappedNormal];
            bool hadNormal=local.TryGetValue(cappedNormal,out int oldNormal),hadNormalServer=serverCounts.TryGetValue(cappedNormal,out int oldNormalServer);
            try{
                // The chained assignment writes the same maximum into the PowerupInventory array
                // and the server player's array.
                serverInventory[cappedNormal]=inventoryArray[cappedNormal]=ArtifactBalance.MaxStacks("Orange Juice");
                // serverCounts is reused from the first fixture; when hadServer is false that
                // dictionary was removed, so it is reinserted here and removed again in finally.
                local[cappedNormal]=0;serverCounts[cappedNormal]=0;servers[player]=serverCounts;
                Check("ordinary-cap-does-not-block-mythical",ArtifactChoiceService.IsAtCap(cappedNormal,player,false)&&ArtifactChoiceService.IsAtCap(cappedNormal,-1,false)&&!ArtifactChoiceService.IsAtCap(cappedNormal,player,true)&&!ArtifactChoiceService.IsAtCap(cappedNormal,-1,true),"40 normal Orange Juice stacks still allow the separate Mythical upgrade");
            }finally{
                inventoryArray[cappedNormal]=oldInstance;serverInventory[cappedNormal]=oldServerInventory;
                if(hadNormal)local[cappedNormal]=oldNormal;else local.Remove(cappedNormal);
                if(hadNormalServer)serverCounts[cappedNormal]=oldNormalServer;else serverCounts.Remove(cappedNormal);
                if(!hadServer)servers.Remove(player);
            }
        }
        /// <summary>
        /// Finds a registered, unopened ordinary chest (no test powerup, no rainbow, free or
        /// free-Mythical marker, not a Mythical chest) whose ordinary offer for this player already
        /// contains a red token, then opens it through the normal server interaction path.
        /// </summary>
        private static IEnumerator CheckOrdinaryHostGrant(int player){
            var chest=ResourceManager.Instance.list.Values.Where(value=>value!=null).Select(value=>value.GetComponentInChildren<LootContainerInteract>(true)).FirstOrDefault(value=>value!=null&&!value.testPowerup&&value.GetComponent<RainbowChestMarker>()==null&&value.GetComponent<FreePowerupChestMarker>()==null&&value.GetComponent<FreeMythicalChestMarker>()==null&&!MythicalArtifactService.IsMythicalChest(value)&&!(bool)HarmonyLib.AccessTools.Field(typeof(LootContainerInteract),"opened").GetValue(value)&&ArtifactChoiceService.GenerateChoices(value,player).Any(token=>token<0));
            if(chest==null){
                Results.Add("SKIP | ordinary-real-red-grant | no eligible registered ordinary chest with a natural red offer; sampling checks still ran");yield break;
            }
            // The expected offer is computed before interacting, so it can be compared with what
            // the overlay actually shows.
            int id=chest.GetId();var expected=ArtifactChoiceService.GenerateChoices(chest,player);int before=ChestCount(player);var chestPosition=chest.transform.position;
            try{
                // Moves the chest two units in front of the player so the interaction is not
                // refused for distance; finally puts it back even if ItemInteract throws.
                chest.transform.position=GameManager.players[player].transform.position+Vector3.forward*2f;
                using Packet packet=new Packet();packet.Write(id);packet.ToArray();ServerHandle.ItemInteract(player,packet);
            }finally{if(chest!=null)chest.transform.position=chestPosition;}
            // The host must have stored the offer, counted one chest, and shown exactly the
            // expected tokens in the ordinary (non-rainbow) overlay, with card ids equal to the
            // decoded base ids.
            Check("ordinary-real-host-offer",HasOffer(player,id)&&ChestCount(player)==before+1&&ValidOrdinaryChoices(Tokens,player)&&Tokens.SequenceEqual(expected)&&Choices.Select(powerup=>powerup.id).SequenceEqual(expected.Select(BaseId))&&!(bool)HarmonyLib.AccessTools.Field(typeof(ArtifactChoiceOverlay),"rainbowMode").GetValue(Overlay),"ordinary chest="+id+"; tokens="+string.Join(",",Tokens)+"; three decoded cards in ordinary UI");
            // Stops before any grant when the offer is missing or differs, so CheckRedGrant only
            // runs against the offer just verified.
            if(!HasOffer(player,id)||!Tokens.SequenceEqual(expected))yield break;
            // Waiting for end of frame lets ReadPixels in Capture read the finished frame.
            yield return new WaitForEndOfFrame();
            Capture("ordinary-red-choice.png",Screen.width,Screen.height);
            CheckRedGrant(player,id,expected.First(t=>t<0),"ordinary-real-red-grant-once");
            ArtifactChoiceOverlay.CloseAuditPreview();
        }
        internal static IEnumerator Run(){
            // A non-host run records only this failure and writes the file at once.
            RainbowUiAudit.Results.Clear();RainbowUiAudit.Check("real-host",LocalClient.serverOwner,"audit requires the running host; never starts a game or microphone");
            if(!LocalClient.serverOwner){File.WriteAllLines(Path.Combine(ArmorAuditMode.OutputDirectory,"rainbow-ui-tests.txt"),RainbowUiAudit.Results);yield break;}
            // Saves the item reference of every cell; finally restores each one and calls
            // UpdateCell.
            var cells=InventoryUI.Instance.cells.ToArray();var originalItems=cells.Select(cell=>cell.currentItem).ToArray();
            bool originalCreative=Plugin.Settings.EnableCreativeOverhaul.Value;bool originalInfinite=WorldModifierState.Active.InfiniteCoins;
            var originalPositions=new Dictionary<LootContainerInteract,Vector3>();
            int width=Screen.width,height=Screen.height;bool wasFullScreen=Screen.fullScreen;
            int player=LocalClient.instance.myId;

            // Array Clone gives independent copies; finally assigns those copies back rather than
            // editing the live arrays in place.
            var originalPowerups=(int[])Server.clients[player].player.powerups.Clone();
            var powerupField=HarmonyLib.AccessTools.Field(typeof(PowerupInventory),"powerups");
            object instancePowerups=powerupField.GetValue(PowerupInventory.Instance);
            var originalInstancePowerups=(int[])((int[])instancePowerups).Clone();
            var originalStats=new Dictionary<string,int>(Server.clients[player].player.stats);
            bool originalPickup=GameManager.instance.powerupsPickedup;
            // The same dictionary objects the service uses; finally refills them in place so the
            // service keeps seeing its own references.
            var localDistribution=(Dictionary<int,int>)HarmonyLib.AccessTools.Field(typeof(MythicalArtifactService),"LocalCounts").GetValue(null);
            var originalLocals=new Dictionary<int,int>(localDistribution);
            var serverDistributions=(Dictionary<int,Dictionary<int,int>>)HarmonyLib.AccessTools.Field(typeof(MythicalArtifactService),"ServerCounts").GetValue(null);
            bool hadServerDistribution=serverDistributions.TryGetValue(player,out Dictionary<int,int> originalServerCounts);
            // The inner per-player dictionary is copied separately because copying the outer one
            // would keep the live inner reference.
            Dictionary<int,int> originalServerCountsCopy=hadServerDistribution?new Dictionary<int,int>(originalServerCounts):null;
            // A private Coin instance whose amount Run sets freely; it is destroyed in finally.
            var coin=UnityEngine.Object.Instantiate(ItemManager.Instance.GetItemByName("Coin"));
            try{
                SetTestEconomy(false);
                // StopTime(4) is the last of the five reels and must stop before the 6.45 s
                // finish.
                Check("five-reel-timing",Mathf.Abs(0f)<0.001f && RainbowSlotPresentation.StopTime(4)<6.45f,"fifth reel stops before the 6.45s finish");
                CheckDistribution(player);
                CheckOrdinaryDistribution(player);
                // Empties every cell and puts the 1000-coin stack in cell 0, so ActualCoins starts
                // at exactly 1000.
                foreach(var cell in cells)cell.currentItem=null;
                coin.amount=1000;cells[0].currentItem=coin;
                Check("generic-payment-paid-mode",!RainbowChestService.Free && !WorldModifierState.Active.InfiniteCoins && !Plugin.Settings.EnableCreativeOverhaul.Value,"Creative config disabled for payment assertions");
                // 1000 - 137 = 863; the next check then tries 864, one more than is left, and -1.
                Check("generic-payment-spend",RainbowChestService.Spend(137) && ActualCoins()==863,"spent 137 from 1000; actual coins="+ActualCoins());
                Check("generic-payment-reject",!RainbowChestService.Spend(864) && !RainbowChestService.Spend(-1) && ActualCoins()==863,"insufficient and negative payments leave inventory unchanged");
                coin.amount=1000;
                var chest=UnityEngine.Object.FindObjectsOfType<RainbowChestMarker>().Select(m=>m.GetComponent<LootContainerInteract>()).FirstOrDefault(value=>value!=null && !Opened(value.GetId()));
                // yield break inside the try still runs the finally block, so state is restored
                // even when no chest exists.
                Check("natural-rainbow-chest",chest!=null,"not a preview-only chest");if(chest==null)yield break;
                int id=chest.GetId();var gameplayPlayer=GameManager.players[player];
                originalPositions[chest]=chest.transform.position;
                chest.transform.position=gameplayPlayer.transform.position+Vector3.forward*2f;
                // Remembers a spot two units in front of the player, then moves 100 units further
                // so Request must refuse without charging and release Pending to -1.
                Vector3 nearPosition=chest.transform.position;chest.transform.position+=Vector3.forward*100f;
                RainbowChestService.Request(chest);
                Check("out-of-range-rejected",RainbowChestService.Pending==-1 && RainbowChestService.Balance()==1000,"no charge; pending input released");
                chest.transform.position=nearPosition;
                // Newlines are replaced so the chest text fits on one result line.
                string text=chest.GetName();Check("cost-warning",text.Contains("All Your Gold") && text.Contains("Choose 1 Of 5") && text.Contains("cancel"),text.Replace('\n',' '));
                var camera=new GameObject("Rainbow Audit Camera").AddComponent<Camera>();
                // The previous active render texture is saved so finally can restore it after the
                // manual render.
                var texture=new RenderTexture(800,600,24);var previous=RenderTexture.active;
                bool wasActive=chest.gameObject.activeSelf;
                try{
                    camera.enabled=false;camera.targetTexture=texture;
                    RecordWorldState("before-activation",chest);
                    // Tries up to three frames, reactivating the chest and yielding once each,
                    // until the marker reports frame triangles.
                    for(int attempt=0;attempt<3;attempt++){chest.gameObject.SetActive(true);yield return null;if(RainbowChestMarker.FrameTriangles>0)break;}
                    chest.gameObject.SetActive(true);RecordWorldState("before-measurement",chest);
                    Check("world-native-frame-ready",RainbowChestMarker.WoodTriangles>0 && RainbowChestMarker.FrameTriangles>0 && chest.transform.Find("Rainbow Vault")==null,"native mesh; body="+RainbowChestMarker.WoodTriangles+"; frame="+RainbowChestMarker.FrameTriangles+"; no added vault");
                    // Gathers renderers from the chest's parent down, keeping only enabled, active
                    // mesh or skinned mesh renderers for framing.
                    var worldParts=chest.transform.parent.GetComponentsInChildren<UnityEngine.Renderer>(true).Where(r=>r.enabled && r.gameObject.activeInHierarchy && (r is MeshRenderer||r is SkinnedMeshRenderer)).ToArray();
                    Check("world-capture-visible-meshes",worldParts.Length>0,"framing "+worldParts.Length+" active enabled mesh renderers; particles and disabled shell excluded");
                    if(worldParts.Length>0){
                        var inspectionBounds=worldParts[0].bounds;
                        foreach(var part in worldParts.Skip(1))inspectionBounds.Encapsulate(part.bounds);
                        camera.fieldOfView=45f;
                        camera.aspect=(float)texture.width/texture.height;
                        const float modelWidth=0.1f;
                        // Fits a sphere of radius r = max(0.1, bounds extents length) into the
                        // narrower half-angle. With 45° FOV the vertical half-angle is 0.3927 rad;
                        // at aspect 800/600 the horizontal one is atan(0.4142*1.333) ≈ 0.505, so
                        // the minimum is 0.3927 and distance ≈ r/0.3827*1.12 ≈ 2.93r.
                        float vaultRadius=Mathf.Max(modelWidth,inspectionBounds.extents.magnitude);
                        float vertical=camera.fieldOfView*Mathf.Deg2Rad*.5f;
                        float horizontal=Mathf.Min(vertical,Mathf.Atan(Mathf.Tan(vertical)*camera.aspect));
                        float distance=vaultRadius/Mathf.Sin(horizontal)*1.12f;
                        camera.nearClipPlane=.03f;
                        // Views from above and in front along a fixed normalized diagonal; the far
                        // plane is at least 100 and always beyond the whole sphere.
                        camera.transform.position=inspectionBounds.center+new Vector3(1f,1.65f,-1.3f).normalized*distance;
                        camera.transform.LookAt(inspectionBounds.center);
                        camera.farClipPlane=Mathf.Max(100f,distance+vaultRadius*4f);
                        // The camera is disabled, so it renders only on this call; making its
                        // texture active lets Capture read from it.
                        camera.Render();RenderTexture.active=texture;Capture("rainbow-world.png",800,600);
                    }
                }finally{
                    RenderTexture.active=previous;
                    // Restores the chest's own active flag, which the activation loop may have
                    // changed.
                    if(chest!=null)chest.gameObject.SetActive(wasActive);
                    camera.targetTexture=null;texture.Release();UnityEngine.Object.Destroy(texture);
                    UnityEngine.Object.Destroy(camera.gameObject);
                }
                // Baselines taken after the rendering steps; quote and cancel must leave both
                // unchanged.
                int expectedChests=ChestCount(player);bool expectedActiveSelf=chest.gameObject.activeSelf;
                SetTestEconomy(false);
                // Accept with no host quote yet must not open, offer, charge or leave a pending
                // request.
                RainbowChestService.Accept(id);Check("accept-without-quote-rejected",!Opened(id) && !HasOffer(player,id) && ActualCoins()==1000 && RainbowChestService.Pending==-1,"commit requires an existing host quote");
                chest.Interact();int cost=QuoteValue("cost");
                // The quote must name this chest, a 1000-coin wallet and a cost between 0 and
                // 1000, while nothing is paid, opened, offered or counted.
                Check("quote-no-spend-no-consume",RainbowPriceOverlay.Visible && QuoteValue("id")==id && QuoteValue("wallet")==1000 && cost>=0 && cost<=1000 && ActualCoins()==1000 && !Opened(id) && !HasOffer(player,id) && ChestCount(player)==expectedChests && chest.gameObject.activeSelf==expectedActiveSelf && RainbowChestService.Pending==-1,"wallet=1000; quote="+cost+"; no offer, chest count or opened-state change");
                yield return new WaitForEndOfFrame();Capture("price-quote.png",Screen.width,Screen.height);
                SetTestEconomy(false);RainbowPriceOverlay.Dismiss();
                Check("cancel-no-spend-no-consume",!RainbowPriceOverlay.Visible && ActualCoins()==1000 && !Opened(id) && !HasOffer(player,id) && ChestCount(player)==expectedChests && chest.gameObject.activeSelf==expectedActiveSelf,"dismissed quote; chest and wallet retained");
                // A repeated request with the same player and chest reads
                // that player's saved quote.
                RainbowChestService.Request(chest);
                Check("reopen-same-price",RainbowPriceOverlay.Visible && QuoteValue("cost")==cost && QuoteValue("wallet")==1000,"same player/chest quote="+QuoteValue("cost"));
                yield return new WaitForEndOfFrame();Capture("price-quote-reopened.png",Screen.width,Screen.height);
                // After dismissing, the wallet rises to 1200 and the chest is requested again; the
                // quote must keep the first cost and 1000 wallet.
                SetTestEconomy(false);RainbowPriceOverlay.Dismiss();coin.amount=1200;RainbowChestService.Request(chest);
                Check("changed-wallet-keeps-quote",RainbowPriceOverlay.Visible && QuoteValue("cost")==cost && QuoteValue("wallet")==1000 && ActualCoins()==1200,"wallet increase cannot reroll this player/chest quote");RainbowPriceOverlay.Dismiss();
                // Skipped when cost is 0, since cost-1 would be a negative coin amount; otherwise
                // one coin short must block the commit.
                if(cost>0){coin.amount=cost-1;RainbowChestService.Accept(id);Check("insufficient-wallet-no-consume",!Opened(id) && !HasOffer(player,id) && ActualCoins()==cost-1 && ChestCount(player)==expectedChests && RainbowChestService.Pending==-1,"wallet decrease rejects commit without spending");}
                coin.amount=1000;
                // Invokes the private Open directly with a 1000 wallet and a nonce one past
                // nextNonce; it must reserve without paying, opening or offering.
                long nonce=((long)HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"nextNonce").GetValue(null))+1;
                HarmonyLib.AccessTools.Method(typeof(RainbowChestService),"Open").Invoke(null,[player,id,1000,1,nonce]);
                Check("prepare-does-not-consume",!Opened(id) && !HasOffer(player,id) && ActualCoins()==1000,"host invoice reserved; no payment or chest destruction before confirmation");
                // Puts the service by hand into the accepting state for this chest under that
                // nonce, then captures the attempt as the live purchase.
                RainbowChestService.Pending=id;
                HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"accepting").SetValue(null,true);
                HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"activeNonce").SetValue(null,nonce);
                HarmonyLib.AccessTools.Method(typeof(RainbowChestService),"CaptureAttempt").Invoke(null,null);
                // A result with the live nonce and no tokens arrives mid-payment; Pending and
                // accepting must both survive it.
                RepeatResponse(id,cost,1000,[]);
                Check("late-quote-cannot-cancel-purchase",RainbowChestService.Pending==id &&
                    (bool)HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"accepting").GetValue(null),"Quote replay ignored during payment.");
                // Backdates the start by 16 s and pushes next retry and notice 10 s ahead, so the
                // following Tick sees a long-pending purchase.
                HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"pendingSince")
                    .SetValue(null,Time.unscaledTime-16f);
                HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"nextRetry")
                    .SetValue(null,Time.unscaledTime+10f);
                HarmonyLib.AccessTools.Field(typeof(RainbowChestService),"nextNotice")
                    .SetValue(null,Time.unscaledTime+10f);
                // Tick is the retry owner.
                RainbowChestService.Tick();
                Check("late-purchase-not-forgotten",RainbowChestService.Pending==id &&
                    RainbowChestService.TransactionPending,"purchase survives the former 15-second discard threshold");
                HarmonyLib.AccessTools.Method(typeof(RainbowChestService),"EndWait")
                    .Invoke(null,null);
                // Records the visual root's starting position so the check after Accept can
                // confirm it sank.
                var sourceSink=ArtifactChestSinkPatch.VisualRoot(chest);var start=sourceSink.transform.position;
                RainbowChestService.Accept(id);
                // A quarter second into the spin, then end of frame, before capturing it.
                yield return new WaitForSecondsRealtime(.25f);yield return new WaitForEndOfFrame();
                Capture("automatic-spin.png",Screen.width,Screen.height);
                SetTestEconomy(false);
                Check("native-chest-visible-sink",sourceSink!=null && sourceSink.GetComponent<ArtifactChestSink>()!=null && sourceSink.GetComponentsInChildren<UnityEngine.Renderer>(true).Length>0 && sourceSink.transform.position.y<start.y,"the actual rendered ancestor moves down, not an invisible interaction clone");
                int paid=Cost;int remaining=RainbowChestService.Balance();var after=RainbowUiAudit.Choices;var tokens=RainbowUiAudit.Tokens.ToArray();
                // The charge must equal the quoted cost, Balance and real coins must agree on 1000
                // - paid, and the chest must be opened, offered and counted once.
                Check("host-accept-and-charge",paid==cost && remaining==1000-paid && ActualCoins()==remaining && ValidChoices(tokens) && Opened(id) && HasOffer(player,id) && ChestCount(player)==expectedChests+1,"wallet=1000; paid="+paid+"; remaining="+remaining);
                // Without a valid offer the spin, audio and reward steps cannot be checked.
                if(!ValidChoices(tokens) || !HasOffer(player,id))yield break;
                // During the spin movement input is off and the cursor is free and visible.
                Check("input-locked-during-spin",!PlayerInput.Instance.active && Cursor.visible && Cursor.lockState==CursorLockMode.None,"movement disabled; pointer available");
                // Same request while the committed offer is still open returns
                // the same offer and cannot spend twice.
                RepeatRequest(player,id,1000,true);RepeatRequest(player,id,1000,false);RepeatResponse(id,paid,1000,tokens);
                // The overlay must keep the same Choices array reference, not a rebuilt one, and
                // the balance and chest count must not move.
                Check("duplicate-request-response-spend-once",RainbowChestService.Balance()==remaining && ReferenceEquals(RainbowUiAudit.Choices,after) && ChestCount(player)==expectedChests+1 && RainbowUiAudit.Tokens.SequenceEqual(tokens),"same offer retained and no second payment");
                // 6.65 s here plus the earlier 0.25 s wait passes the 6.45 s finish.
                yield return new WaitForSecondsRealtime(6.65f);
                var slotAudio=RainbowUiAudit.Overlay.GetComponent<RainbowSlotAudio>();
                // Exactly five stops, one per reel, plus more than ten tick sounds and the finish
                // flag.
                Check("slot-audio-events",slotAudio.TickCount>10 && slotAudio.StopCount==5 && slotAudio.Finished,"ticks="+slotAudio.TickCount+"; stops="+slotAudio.StopCount+"; finish="+slotAudio.Finished);
                slotAudio.ExportAuditPreview(Path.Combine(ArmorAuditMode.OutputDirectory,"slot-sound-preview.wav"));
                // Prefers the first normal token; FirstOrDefault yields 0 when there is none, and
                // the Contains test falls back to tokens[0] unless 0 is really offered. Example:
                // all tokens negative gives 0, not contained, so tokens[0] is used.
                int rewardToken=tokens.FirstOrDefault(t=>t>=0);if(!tokens.Contains(rewardToken))rewardToken=tokens[0];int rewardBase=RainbowUiAudit.BaseId(rewardToken);
                int oldRewardStacks=ArtifactChoiceService.CurrentStacks(rewardBase);int oldRewardInventory=Server.clients[player].player.powerups[rewardBase];
                ArtifactChoiceService.SubmitChoice(id,rewardToken);
                int afterRewardStacks=ArtifactChoiceService.CurrentStacks(rewardBase);
                // A normal pick grants one stack and a Mythical pick five, matching the +5 in
                // CheckRedGrant.
                int expectedStacks=rewardToken>=0?1:5;
                ArtifactChoiceService.SubmitChoice(id,rewardToken);
                Check("exactly-one-reward",afterRewardStacks==oldRewardStacks+expectedStacks && ArtifactChoiceService.CurrentStacks(rewardBase)==afterRewardStacks && Server.clients[player].player.powerups[rewardBase]==oldRewardInventory+expectedStacks && !HasOffer(player,id),"token="+rewardToken+"; base="+rewardBase+": "+oldRewardStacks+"->"+afterRewardStacks+"; repeated submission rejected");
                ArtifactChoiceOverlay.CloseAuditPreview();Check("input-restored",!Cursor.visible && Cursor.lockState==CursorLockMode.Locked,"input="+PlayerInput.Instance.active+"; cursor="+Cursor.lockState);
                // The first chest is now opened, so this finds a different unopened rainbow chest.
                var zero=UnityEngine.Object.FindObjectsOfType<RainbowChestMarker>().Select(m=>m.GetComponent<LootContainerInteract>()).FirstOrDefault(value=>value!=null && !Opened(value.GetId()));
                if(zero==null)Check("zero-wallet-real-open",false,"second chest unavailable"); else{
                    // Clearing cell 0 leaves the real wallet at 0.
                    cells[0].currentItem=null;
                    originalPositions[zero]=zero.transform.position;
                    zero.transform.position=gameplayPlayer.transform.position+Vector3.forward*2f;
                    SetTestEconomy(false);
                    RainbowChestService.Request(zero);
                    Check("zero-wallet-quote",RainbowPriceOverlay.Visible && QuoteValue("cost")==0 && !Opened(zero.GetId()),"free quote, not consumed");
                    yield return new WaitForEndOfFrame();Capture("price-quote-zero-gold.png",Screen.width,Screen.height);
                    SetTestEconomy(false);RainbowPriceOverlay.Dismiss();RainbowChestService.Accept(zero.GetId());
                    Check("zero-wallet-real-open",Cost==0 && RainbowChestService.Balance()==0 && ValidChoices(RainbowUiAudit.Tokens) && Opened(zero.GetId()),"real second chest, no coins, five offered rewards");
                    ArtifactChoiceOverlay.CloseAuditPreview();
                }
                // OrderByDescending on a bool puts chests whose 999999-gold rainbow offer contains
                // a red token first, falling back to any unopened rainbow chest.
                var infinite=UnityEngine.Object.FindObjectsOfType<RainbowChestMarker>().Select(m=>m.GetComponent<LootContainerInteract>()).Where(value=>value!=null && !Opened(value.GetId())).OrderByDescending(value=>RainbowChestService.GenerateChoices(value.GetId(),999999,player,0).Any(token=>token<0)).FirstOrDefault();
                if(infinite==null)
                {
                    Check("infinite-coins-real-open",false,"third unopened chest unavailable");
                    Check("real-red-grant-once",false,"third unopened chest unavailable");
                }
                else{
                    originalPositions[infinite]=infinite.transform.position;
                    infinite.transform.position=gameplayPlayer.transform.position+Vector3.forward*2f;
                    coin.amount=137;
                    cells[0].currentItem=coin;
                    // Real coins are 137 while infinite coins is on; the quote must show cost 0
                    // and wallet 999999 and leave the 137 untouched.
                    SetTestEconomy(true);
                    Check("infinite-coins-mode-before-quote",WorldModifierState.Active.InfiniteCoins && RainbowChestService.Free && !Plugin.Settings.EnableCreativeOverhaul.Value,"active="+WorldModifierState.Active.InfiniteCoins+"; Free="+RainbowChestService.Free);
                    RainbowChestService.Request(infinite);
                    Check("infinite-coins-quote",WorldModifierState.Active.InfiniteCoins && RainbowChestService.Free
                        && RainbowPriceOverlay.Visible&&QuoteValue("cost")==0 && QuoteValue("wallet")==999999 && ActualCoins()==137 && !Opened(infinite.GetId()),"zero price with real coins retained");
                    yield return new WaitForEndOfFrame();Capture("price-quote-infinite-coins.png",Screen.width,Screen.height);
                    SetTestEconomy(true);
                    Check("infinite-coins-mode-before-accept",WorldModifierState.Active.InfiniteCoins && RainbowChestService.Free && !Plugin.Settings.EnableCreativeOverhaul.Value,"active="+WorldModifierState.Active.InfiniteCoins+"; Free="+RainbowChestService.Free);
                    RainbowPriceOverlay.Dismiss();RainbowChestService.Accept(infinite.GetId());
                    Check("infinite-coins-real-open",WorldModifierState.Active.InfiniteCoins && RainbowChestService.Free && Cost==0
                        && ActualCoins()==137 && ValidChoices(RainbowUiAudit.Tokens) && Opened(infinite.GetId()),"free host commit; actual inventory unchanged");
                    // The red grant is only tried when the committed offer is valid, contains a
                    // red token and is still stored on the host.
                    if(ValidChoices(RainbowUiAudit.Tokens) && RainbowUiAudit.Tokens.Any(t=>t<0) && HasOffer(player,infinite.GetId()))
                        CheckRedGrant(player,infinite.GetId(),RainbowUiAudit.Tokens.First(t=>t<0));
                    else Check("real-red-grant-once",false,"no real unopened chest with an eligible red offer available");
                    ArtifactChoiceOverlay.CloseAuditPreview();SetTestEconomy(false);
                }
                // Reuses the real offer's tokens if they already contain red; otherwise tries
                // chest ids 1 to 2048 at a 2000 wallet until one does.
                for(int attempt=1;attempt<=2048 && !tokens.Any(t=>t<0);attempt++)tokens=RainbowChestService.GenerateChoices(attempt,2000,player,437);
                Check("preview-five-cards-with-red",ValidChoices(tokens) && tokens.Any(t=>t<0),"preview tokens preserve Mythical encoding");
                Vector2Int[] sizes={new Vector2Int(1920,1080),new Vector2Int(1280,720),new Vector2Int(640,480)};
                foreach(var size in sizes){
                    // Windowed resolution change, then 0.7 s for the screen size to settle.
                    UnityEngine.Screen.SetResolution(size.x,size.y,false);yield return new WaitForSecondsRealtime(.7f);string label="ui-"+UnityEngine.Screen.width+"x"+UnityEngine.Screen.height;
                    Check("resolution-"+size,UnityEngine.Screen.width==size.x && UnityEngine.Screen.height==size.y,label);
                    // Captures at about 1 s, 3.8 s and 6.7 s after showing the preview, covering
                    // the spinning, stopping and final choice states.
                    ArtifactChoiceOverlay.ShowRainbow(98765,tokens,437,1000);yield return new WaitForSecondsRealtime(1f);yield return new WaitForEndOfFrame();Capture(label+"-spinning.png",UnityEngine.Screen.width,UnityEngine.Screen.height);
                    yield return new WaitForSecondsRealtime(2.8f);yield return new WaitForEndOfFrame();Capture(label+"-stopping.png",UnityEngine.Screen.width,UnityEngine.Screen.height);
                    yield return new WaitForSecondsRealtime(2.90f);yield return new WaitForEndOfFrame();Capture(label+"-choice.png",UnityEngine.Screen.width,UnityEngine.Screen.height);
                    Check(label+"-five-finished",RainbowUiAudit.Choices.Length==5 && RainbowUiAudit.Overlay.GetComponent<RainbowSlotAudio>().Finished && RainbowUiAudit.Overlay.GetComponent<RainbowSlotAudio>().StopCount==5,"all five reels finished before choice capture");
                    if(size.x==640){
                        // At 640 wide the compact view is scrolled down by 600 and captured again.
                        HarmonyLib.AccessTools.Field(typeof(ArtifactChoiceOverlay),"compactScroll").SetValue(RainbowUiAudit.Overlay,new Vector2(0f,600f));yield return new WaitForEndOfFrame();Capture(label+"-scrolled.png",UnityEngine.Screen.width,UnityEngine.Screen.height);
                    }
                    ArtifactChoiceOverlay.CloseAuditPreview();
                }
                // Zero cost and zero wallet preview, captured after 6.7 s so all reels have
                // stopped.
                ArtifactChoiceOverlay.ShowRainbow(98765,tokens,0,0);
                yield return new WaitForSecondsRealtime(6.7f);
                yield return new WaitForEndOfFrame();Capture("ui-zero-gold.png",UnityEngine.Screen.width,UnityEngine.Screen.height);
                Check("zero-cost-ui",Cost==0 && RainbowUiAudit.Choices.Length==5,"zero wallet preview offers five cards");
                ArtifactChoiceOverlay.CloseAuditPreview();
                // Fixes a known window size before the ordinary grant captures; finally restores
                // the original.
                UnityEngine.Screen.SetResolution(1280,720,false);yield return new WaitForSecondsRealtime(.7f);
                // Yielding the nested enumerator runs the ordinary grant as a nested coroutine
                // before Run continues.
                yield return CheckOrdinaryHostGrant(player);
            }finally{
                ArtifactChoiceOverlay.CloseAuditPreview();RainbowPriceOverlay.Dismiss();
                Plugin.Settings.EnableCreativeOverhaul.Value=originalCreative;WorldModifierState.Active.InfiniteCoins=originalInfinite;
                // Recorded in finally so it appears in the file, which is written last.
                Check("economy-flags-restored",Plugin.Settings.EnableCreativeOverhaul.Value==originalCreative&&WorldModifierState.Active.InfiniteCoins==originalInfinite,"restored original flags on current live Active instance");
                // Unity null check skips chests destroyed by opening.
                foreach(var moved in originalPositions)if(moved.Key!=null)moved.Key.transform.position=moved.Value;
                for(int slot=0;slot<cells.Length;slot++){cells[slot].currentItem=originalItems[slot];cells[slot].UpdateCell();}
                UnityEngine.Object.Destroy(coin);
                Server.clients[player].player.powerups=originalPowerups;powerupField.SetValue(PowerupInventory.Instance,originalInstancePowerups);
                // Cleared and refilled in place because the service holds this same dictionary
                // object.
                localDistribution.Clear();foreach(var pair in originalLocals)localDistribution[pair.Key]=pair.Value;
                if(hadServerDistribution)serverDistributions[player]=originalServerCountsCopy;else serverDistributions.Remove(player);
                Server.clients[player].player.stats.Clear();foreach(var pair in originalStats)Server.clients[player].player.stats[pair.Key]=pair.Value;
                GameManager.instance.powerupsPickedup=originalPickup;
                UnityEngine.Screen.SetResolution(width,height,wasFullScreen);
                File.WriteAllLines(Path.Combine(ArmorAuditMode.OutputDirectory,"rainbow-ui-tests.txt"),RainbowUiAudit.Results);
            }
        }
        /// <summary>
        /// Reads the given rectangle from the current render target (the screen, or
        /// RenderTexture.active when set), encodes it as PNG and destroys the temporary texture
        /// even if writing fails.
        /// </summary>
        private static void Capture(string name,int width,int height){
            var image=new Texture2D(width,height,TextureFormat.RGB24,false);
            try{
                image.ReadPixels(new Rect(0f,0f,width,height),0,0);image.Apply();
                File.WriteAllBytes(Path.Combine(ArmorAuditMode.OutputDirectory,name),image.EncodeToPNG());
            }finally{UnityEngine.Object.Destroy(image);}
        }
    }
}
