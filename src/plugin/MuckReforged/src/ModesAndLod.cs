/*
 * Scales camera far clip and per-layer cull distances, LOD bias and texture filtering from plugin
 * settings, and takes over the mob health-bar binding so the bar sits above the collider and gets
 * a backing plate and name label. LodDistanceService records a baseline for each camera on first
 * sight and reapplies from it every four seconds and on scene load, while texture filtering runs
 * once per scene. The SetMob prefix performs the whole bind and skips the original, its postfix
 * attaches ReplayableMobHealthBar, and the Update prefix unbinds bars whose target is gone. Small
 * helpers detect creative play and refill local vitals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace MuckReforged { internal sealed class LodDistanceService : MonoBehaviour { internal static LodDistanceService Instance { get; private set; }
    /// <summary>
    /// Both maps are keyed by camera and hold the values seen the first time that camera was
    /// processed.
    /// </summary>
    private readonly Dictionary<Camera,float> farClip=new Dictionary<Camera,float>(); private readonly Dictionary<Camera,float[]> cullDistances=new Dictionary<Camera,float[]>();
    private readonly List<Camera> stale=new List<Camera>(); private float nextApply; private float originalLodBias=1f; private bool sceneHooked; private bool sceneTexturesApplied; // cull masks and texture state are scene-owned, so rescan only on load
    /// <summary>
    /// The saved bias is floored at 0.1, so later multiplication never starts from zero; Apply runs
    /// once at startup without waiting for the timer.
    /// </summary>
    private void Awake(){Instance=this;DontDestroyOnLoad(gameObject);SceneManager.sceneLoaded+=OnSceneLoaded;sceneHooked=true;originalLodBias=Mathf.Max(.1f,QualitySettings.lodBias);Apply();}
    private void OnDestroy(){if(sceneHooked) SceneManager.sceneLoaded-=OnSceneLoaded;if(Instance==this)Instance=null;}
    /// <summary>
    /// Destroyed cameras compare equal to null through Unity's overloaded == but stay in the
    /// dictionaries, so they are first gathered into stale and then removed, which avoids changing
    /// a dictionary while enumerating it.
    /// </summary>
    internal void PruneDestroyedCameras(){stale.Clear();foreach(var cam in farClip.Keys){if(cam==null)stale.Add(cam);}foreach(var cam in cullDistances.Keys){if(cam==null&&!stale.Contains(cam))stale.Add(cam);}foreach(var cam in stale){farClip.Remove(cam);cullDistances.Remove(cam);}stale.Clear();}
    /// <summary>
    /// Resetting the flag lets the new scene's materials get filtered on this pass.
    /// </summary>
    private void OnSceneLoaded(Scene scene,LoadSceneMode mode){sceneTexturesApplied=false;PruneDestroyedCameras();Apply();}
    /// <summary>
    /// Unscaled time keeps the four-second cadence running while the game is paused or time is
    /// scaled.
    /// </summary>
    private void Update(){if(Time.unscaledTime<nextApply)return;nextApply=Time.unscaledTime+4f;Apply();}
    private void Apply()
    {
        // When LOD is disabled, nothing is restored; previously applied values stay in place.
        if(Plugin.Settings==null||!Plugin.Settings.EnableLod.Value)return;
        var distance=Mathf.Clamp(Plugin.Settings.LodDistanceMultiplier.Value,1f,2f);
        var texture=Mathf.Clamp(Plugin.Settings.LodTextureQuality.Value,.75f,1.25f);
        try
        {
            // texture-.75 runs from 0 to .5, so the factor is 1 to 1.025; with texture 1.25 and an
            // original bias of 2, the new bias is 2.05.
            QualitySettings.lodBias=Mathf.Clamp(originalLodBias*Mathf.Lerp(1f,1.05f,texture-.75f),.1f,10f);
            foreach(var cam in Camera.allCameras)
            {
                if(cam==null)continue;
                if(!farClip.TryGetValue(cam,out var baseline)){baseline=cam.farClipPlane;farClip[cam]=baseline;}
                // The clamp bounds the result to 500..5000: a baseline of 1000 at distance 1.5
                // gives 1500, and a baseline of 200 is raised to 500.
                cam.farClipPlane=Mathf.Clamp(baseline*distance,500f,5000f);
                // Keep one per-camera baseline so repeated passes never compound,
                // and no zero/negative "infinite" layer is multiplied.
                cam.layerCullSpherical=true;
                // The baseline is re-captured if it is missing or does not have the 32 entries the
                // layer array uses.
                if(!cullDistances.TryGetValue(cam,out var clipLayers)||clipLayers==null||clipLayers.Length!=32){clipLayers=(float[])cam.layerCullDistances.Clone();cullDistances[cam]=clipLayers;}
                // Layers at 0 use the camera's far clip, so they stay 0. Other layers are scaled
                // and capped at 5000, for example 300 at distance 2 becomes 600.
                var scaled=new float[32];for(int i=0;i<scaled.Length;i++)scaled[i]=clipLayers[i]>0f?Mathf.Min(5000f,clipLayers[i]*distance):0f;
                cam.layerCullDistances=scaled;
            }
            // Only the materials currently assigned to loaded renderers are
            // touched; the multiplier does not rebuild, regenerate, or upscale
            // the game's content library or source asset assignments.
            if(!sceneTexturesApplied)
            {
                foreach(var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if(renderer==null||renderer.sharedMaterials==null)continue;
                    foreach(var material in renderer.sharedMaterials)
                    {
                        var tex=material!=null&&material.HasProperty("_MainTex")?material.mainTexture as Texture2D:null;
                        // Shared materials are edited, so every renderer using that texture is
                        // affected; anisoLevel is 3, 4 or 5 for texture .75, 1 or 1.25.
                        if(tex==null)continue;tex.filterMode=FilterMode.Trilinear;tex.anisoLevel=Mathf.Clamp(Mathf.RoundToInt(4f*texture),1,8);
                    }
                }
                sceneTexturesApplied=true;
            }
        }catch(Exception ex){Plugin.Log?.LogDebug("LOD pass deferred: "+ex.Message);}
    }
}
/// <summary>
/// Replaces MobHpBar.SetMob with a bind that validates the target and places the bar from collider
/// bounds.
/// </summary>
[HarmonyPatch(typeof(MobHpBar),"SetMob")]
internal static class MobHealthBarPresentationPatch
{
    /// <summary>
    /// These reflected private fields are null if absent, in which case the prefix unbinds the bar
    /// instead of binding it.
    /// </summary>
    private static readonly System.Reflection.FieldInfo MobField=AccessTools.Field(typeof(MobHpBar),"mob");
    private static readonly System.Reflection.FieldInfo OffsetField=AccessTools.Field(typeof(MobHpBar),"offsetPos");
    /// <summary>
    /// Every path returns false, so the original SetMob never runs; the postfix still runs.
    /// </summary>
    private static bool Prefix(MobHpBar __instance,GameObject mob)
    {
        if(__instance==null)return false;
        // The collider may sit on the mob or on any child, including inactive ones, while
        // HitableMob is searched up the parent chain.
        var collider=mob!=null?mob.GetComponent<Collider>()??mob.GetComponentInChildren<Collider>(true):null;
        var hitable=mob!=null?mob.GetComponentsInParent<HitableMob>(true).FirstOrDefault():null;
        if(collider==null||hitable==null||MobField==null||OffsetField==null){ClearBinding(__instance);return false;}
        if(__instance.buffIcon!=null)__instance.buffIcon.SetActive(false);__instance.gameObject.SetActive(true);
        // local is how far the collider center sits from the mob pivot.
        __instance.attachedObject=mob;MobField.SetValue(__instance,hitable);var bounds=collider.bounds;var local=bounds.center-mob.transform.position;
        // Place the bar above the collider's top edge rather than the model pivot.
        OffsetField.SetValue(__instance,new Vector3(0f,bounds.extents.y+.5f,0f)+local);
        // The position is set immediately as well as stored, so the bar appears in place on the
        // first frame. With extents.y 1 and a center 1 above the pivot, the bar sits 2.5 above the
        // pivot.
        __instance.transform.position=mob.transform.position+new Vector3(0f,bounds.extents.y+.5f,0f)+local;
        if(__instance.hpBar!=null)
        {
            // A non-positive maxHp gives an empty bar instead of a division by zero.
            var hpScale=hitable.maxHp>0?Mathf.Clamp01((float)hitable.hp/hitable.maxHp):0f;
            __instance.hpBar.transform.localScale=new Vector3(hpScale,1f,1f);
        }
        var boss=hitable.GetComponent<SendToBossUi>();
        if(boss!=null&&BossUI.Instance!=null)BossUI.Instance.SetBoss(boss.GetComponent<Mob>());
        var mobInfo=hitable.GetComponent<Mob>();
        if(mobInfo!=null&&mobInfo.IsBuff()&&__instance.buffIcon!=null)__instance.buffIcon.SetActive(true);
        return false;// full native body deliberately owns the authoritative bind
    }
    private static void Postfix(MobHpBar __instance)
    {
        if(__instance==null||__instance.attachedObject==null)return;
        // The component is added once and reused on later binds.
        var hud=__instance.GetComponent<ReplayableMobHealthBar>()??__instance.gameObject.AddComponent<ReplayableMobHealthBar>();
        hud.RefreshBinding();
    }
    /// <summary>
    /// Hides the bar and clears both the public attachedObject and the private mob reference.
    /// </summary>
    internal static void ClearBinding(MobHpBar bar)
    {
        bar.gameObject.SetActive(false);if(bar.buffIcon!=null)bar.buffIcon.SetActive(false);bar.attachedObject=null;MobField?.SetValue(bar,null);
    }
}
[HarmonyPatch(typeof(MobHpBar),"Update")]
internal static class MobHealthBarUpdateSafetyPatch
{
    private static readonly System.Reflection.FieldInfo MobField=AccessTools.Field(typeof(MobHpBar),"mob");
    private static bool Prefix(MobHpBar __instance)
    {
        // If the target is gone, the original method reads its null health and
        // throws every frame. Clear only the transient UI object instead. The
        // division by a non-positive max HP is guarded at the same point.
        if(__instance==null)return false;
        var hitable=MobField?.GetValue(__instance) as HitableMob;
        if(hitable==null||__instance.attachedObject==null){MobHealthBarPresentationPatch.ClearBinding(__instance);return false;}
        // With maxHp at or below zero, the bar is shown empty and the original Update is skipped.
        if(hitable.maxHp<=0){if(__instance.hpBar!=null)__instance.hpBar.transform.localScale=new Vector3(0f,1f,1f);return false;}
        // Only a bound, living target with positive maxHp reaches the original Update.
        return true;
    }
}
internal static class ReforgedModes
{
    /// <summary>
    /// Requires the setting, creative game mode and the Playing state together.
    /// </summary>
    internal static bool Creative=>Plugin.Settings!=null&&Plugin.Settings.EnableCreativeOverhaul.Value&&GameManager.gameSettings!=null&&GameManager.gameSettings.gameMode==GameSettings.GameMode.Creative&&GameManager.state==GameManager.GameState.Playing;
}
internal static class CreativeSurvivalRules
{
    internal static void FillLocalVitals()
    {
        if(!ReforgedModes.Creative)return;
        // Vitals are refilled to their maximums only in creative play and only while the local
        // player is alive.
        var status=PlayerStatus.Instance;if(status==null||status.IsPlayerDead())return;
        status.hp=status.maxHp;status.shield=status.maxShield;status.stamina=status.maxStamina;status.hunger=status.maxHunger;
    }
}
internal sealed class ReplayableMobHealthBar : MonoBehaviour
{
    /// <summary>
    /// nextRefresh throttles name lookups to one every 0.2 s of unscaled time.
    /// </summary>
    private MobHpBar bar;private TextMeshProUGUI label;private Image backing;private float nextRefresh;
    /// <summary>
    /// Clearing the label and the timer makes the immediate LateUpdate rewrite the name and reapply
    /// font fallback.
    /// </summary>
    internal void RefreshBinding(){nextRefresh=0f;if(label!=null)label.text=string.Empty;LateUpdate();}
    /// <summary>
    /// Without a RectTransform, no plate or label is created, so LateUpdate returns at once.
    /// </summary>
    private void Awake(){bar=GetComponent<MobHpBar>();if(transform as RectTransform==null)return;
        // Native MobHpBar has only the prefab's bg and bounded HP. Add a
        // surrounding plate and a separate, non-overlapping name label.
        var plateObject=new GameObject("Replayable Mob HP Background",typeof(RectTransform),typeof(Image));plateObject.transform.SetParent(transform,false);
        backing=plateObject.GetComponent<Image>();backing.color=new Color(.02f,.015f,.010f,.78f);backing.raycastTarget=false;
        var plate=plateObject.GetComponent<RectTransform>();
        var host=bar?.hpBar==null?null:bar.hpBar.rectTransform;if(host!=null){
            // These native prefabs can be intentionally ultra-thin. Keep the
            // supplied position and width but separately inflate the visible
            // plate instead of snapping it to the degenerate height.
            var ultraThin=host.rect.height>.01f&&host.rect.height<4f&&host.rect.width<12f;plate.anchorMin=host.anchorMin;plate.anchorMax=host.anchorMax;plate.pivot=host.pivot;plate.anchoredPosition=host.anchoredPosition;
            // Ultra-thin host, height 2 and width 10: the plate grows by .7 by .4. Normal host,
            // height 20: it grows by max(4,5)=5 by max(3,4.4)=4.4.
            float glow=ultraThin?host.rect.height*.35f:Mathf.Max(4f,host.rect.height*.25f),vertical=ultraThin?host.rect.height*.2f:Mathf.Max(3f,host.rect.height*.22f);plate.sizeDelta=host.sizeDelta+new Vector2(glow,vertical);
        }else{plate.anchorMin=new Vector2(.5f,.5f);plate.anchorMax=new Vector2(.5f,.5f);plate.pivot=new Vector2(.5f,.5f);plate.anchoredPosition=Vector2.zero;plate.sizeDelta=new Vector2(180f,28f);}plateObject.transform.SetSiblingIndex(0);
        var textObject=new GameObject("Replayable Mob HP Name",typeof(RectTransform),typeof(TextMeshProUGUI));textObject.transform.SetParent(transform,false);
        label=textObject.GetComponent<TextMeshProUGUI>();label.alignment=TextAlignmentOptions.Center;label.raycastTarget=false;label.fontStyle=FontStyles.Bold;label.color=new Color(1f,.82f,.61f,1f);label.enableWordWrapping=false;label.overflowMode=TextOverflowModes.Ellipsis;
        // The label is centered .85 or .9 heights above the bar. For a host 20 high and 100 wide,
        // it moves up 17, measures max(110,80) by 24 and starts at font size 12.4.
        var textRect=textObject.GetComponent<RectTransform>();if(host!=null){var ultraThin=host.rect.height>.01f&&host.rect.height<4f&&host.rect.width<12f;textRect.anchorMin=host.anchorMin;textRect.anchorMax=host.anchorMax;textRect.pivot=new Vector2(.5f,.5f);float h=Mathf.Max(.01f,host.rect.height),w=Mathf.Max(.01f,host.rect.width);textRect.anchoredPosition=host.anchoredPosition+Vector2.up*(h*(ultraThin?.9f:.85f));if(ultraThin){textRect.sizeDelta=new Vector2(Mathf.Max(w*1.25f,1.1f),Mathf.Max(h*1.35f,.18f));label.fontSize=Mathf.Clamp(h*.62f,.08f,.34f);label.fontSizeMin=.06f;label.fontSizeMax=.34f;label.enableAutoSizing=true;}else{textRect.sizeDelta=new Vector2(Mathf.Max(w*1.1f,80f),Mathf.Max(h*1.2f,18f));label.fontSize=Mathf.Clamp(h*.62f,8f,22f);label.fontSizeMin=8f;label.fontSizeMax=22f;label.enableAutoSizing=true;}}else{textRect.anchorMin=new Vector2(.5f,.5f);textRect.anchorMax=new Vector2(.5f,.5f);textRect.pivot=new Vector2(.5f,.5f);textRect.anchoredPosition=new Vector2(0f,18f);textRect.sizeDelta=new Vector2(180f,24f);label.fontSize=16f;}}
    /// <summary>
    /// Visibility follows whether a mob is attached, and fallback fonts are reapplied only when the
    /// shown name actually changes.
    /// </summary>
    private void LateUpdate(){if(bar==null||label==null)return;var mob=bar.attachedObject;var visible=mob!=null&&gameObject.activeInHierarchy;label.enabled=visible;if(backing!=null)backing.enabled=visible;if(!visible||Time.unscaledTime<nextRefresh)return;nextRefresh=Time.unscaledTime+.2f;var hitable=mob!=null?mob.GetComponentInParent<HitableMob>():null;var name=DisplayName(hitable!=null?hitable.entityName:(mob!=null?mob.name:"Enemy"));if(label.text!=name){label.text=name;FontFallbackService.Apply(label);}}
    internal static string DisplayName(string raw){return KoreanContentLocalization.EntityName(NormalizeName(raw));}
    internal static string NormalizeName(string raw)
    {
        // "Assets.MobDaveLil" becomes "MobDaveLil" after the last dot, then "DaveLil" once the
        // prefix is removed, then "Dave"; null or empty input yields "Enemy".
        var result=(raw??string.Empty).Trim();var dot=result.LastIndexOf('.');if(dot>=0&&dot+1<result.Length)result=result.Substring(dot+1);
        if(result.StartsWith("Mob",StringComparison.OrdinalIgnoreCase))result=result.Substring(3).Trim(' ','_','-');
        if(result.Equals("DaveLil",StringComparison.OrdinalIgnoreCase)||result.Equals("Lil Dave",StringComparison.OrdinalIgnoreCase))result="Dave";
        return string.IsNullOrEmpty(result)?"Enemy":result;
    }
}
}
