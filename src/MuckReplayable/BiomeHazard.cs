/*
 * Builds and runs timed environmental hazards at biome points of interest, plus biome arrival
 * notices and fog tinting. BiomeEnvironmentController creates one BiomeHazard per type 1 point;
 * each hazard follows a phase cycle from BiomeEnvironment, lights its ring and caption by phase,
 * and on the host damages players inside it at most once per cycle. A DayCycle.Update postfix
 * blends fog toward biome colours around the camera and saves the values it replaced so Reset can
 * restore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MuckReforged {
  internal sealed class BiomeHazard : MonoBehaviour {
    /// <summary>
    /// Id offsets the plan id by 40 and keys the phase lookup; WarningObserved counts seconds of
    /// warning seen this cycle.
    /// </summary>
    ExpansionBiome Biome; int Id; float WarningObserved, NextTick;
    readonly List<Renderer> WarningRing = new List<Renderer>();
    /// <summary>
    /// Per player, when they entered the zone this cycle; Struck holds players already damaged this
    /// cycle.
    /// </summary>
    readonly Dictionary<int, double> Entered = new Dictionary<int, double>();
    readonly HashSet<int> Struck = new HashSet<int>();
    readonly MaterialPropertyBlock Props = new MaterialPropertyBlock();
    TextMesh Label; float lastPhase=-1f;
    internal void Initialize(BiomePoi poi) {
      Biome = poi.Biome; Id = poi.Plan.Id + 40;
      Color color = Biome == ExpansionBiome.Snow ? new Color(.30f,.75f,1f) : Biome == ExpansionBiome.Swamp ? new Color(.4f,.8f,.15f) : new Color(1,.2f,.035f);
      // Sixteen segments at 22.5° steps on an 8-unit circle, each set on the terrain below and
      // turned along the ring; missing terrain aborts setup.
      for (int i = 0; i < 16; ++i) {
        float angle = i * (float)Math.PI / 8, x = Mathf.Cos(angle) * 8f, z = Mathf.Sin(angle) * 8f;
        if (!BiomeExpansion.Ground(transform.position + new Vector3(x,0,z), out RaycastHit ground))
          throw new InvalidOperationException("Biome hazard warning has no terrain backing.");
        GameObject segment = BiomeVisuals.Part(transform,"Visible Hazard Boundary",Vector3.zero,new Vector3(1.8f,.12f,.6f),color,false,false,true);
        segment.transform.position = ground.point + Vector3.up*0.14f;
        segment.transform.rotation = Quaternion.Euler(0,-angle*Mathf.Rad2Deg,0);
        WarningRing.Add(segment.GetComponent<Renderer>());
      }

      BiomeVisuals.Part(transform,Biome==ExpansionBiome.Snow?"Frost Fissure":Biome==ExpansionBiome.Swamp?"Miasma Cleft":"Eruption Vent",Vector3.up*0.2f,new Vector3(3,0.4f,3),color,true,false,true);
      GameObject captionObject = new GameObject("Hazard Warning Caption");
      captionObject.transform.SetParent(transform,false);
      captionObject.transform.localPosition = Vector3.up * 2f;
      Label = captionObject.AddComponent<TextMesh>();
      Label.fontSize = 56;
      Label.characterSize = .075f;
      Label.anchor = TextAnchor.MiddleCenter;
      Label.color = Color.white;
      captionObject.AddComponent<BiomeBillboard>();
      BiomeVisuals.Part(captionObject.transform,"Readable Hazard Signboard",new Vector3(0,0,0.05f),new Vector3(11f,1.8f,0.08f),new Color(0.12f,0.12f,0.12f),false,false,false);
    }
    void Update() {
      if (!BiomeExpansion.Built || GameManager.state != GameManager.GameState.Playing) return;
      float phase = BiomeEnvironment.Phase(Id);
      // A phase lower than the last means the cycle wrapped, so per-cycle memory restarts.
      if (lastPhase < 0 || phase < lastPhase) { Struck.Clear(); WarningObserved=0; Entered.Clear(); }
      if (BiomeRules.Warning(phase)) WarningObserved += Time.deltaTime; lastPhase = phase;
      bool active=BiomeRules.Dangerous(phase), warning=BiomeRules.Warning(phase);
      Color color = BiomeVisuals.Tint(Biome);
      if (Biome == ExpansionBiome.Volcano) color = new Color(1f,.22f,.04f); if (Biome == ExpansionBiome.Swamp) color = new Color(.48f,.85f,.15f);
      // Active glows at 1.7, warning pulses between 0.35 and 1.15, idle stays at 0.25.
      float intensity = active ? 1.7f : warning ? .75f + .4f*Mathf.Sin(Time.time*5f) : .25f;
      Props.SetColor("_Color", color * ((active||warning)?1f:.6f));
      Props.SetColor("_EmissionColor", color * intensity);
      foreach (Renderer visual in WarningRing) if (visual != null) visual.SetPropertyBlock(Props);
      BiomeBillboard.SetText(Label, BiomeCaptions.Hazard((int)Biome, active, warning, LocalizationService.CurrentCode=="ko"));
      // Damage is decided only on the host, every 0.2 s.
      if (!LocalClient.serverOwner || GameManager.players == null || Time.time < NextTick) return;
      NextTick = Time.time + .2f;
      foreach (PlayerManager character in GameManager.players.Values) {
        if (character == null || character.dead || character.disconnected) continue;
        Vector3 position = character.transform.position;
        // Inside means within 8 units horizontally, under 6 vertically and in this biome. Example:
        // an offset of (5, 6) gives 61 < 64, inside; (6, 6) gives 72, outside.
        bool inside = new Vector2(position.x-transform.position.x,position.z-transform.position.z).sqrMagnitude < 64 && Mathf.Abs(position.y-transform.position.y)<6 && BiomeExpansion.Sample(position)==Biome;
        if (!inside) { Entered.Remove(character.id); continue; }
        if (!Entered.TryGetValue(character.id,out double enteredAt)) Entered[character.id]=enteredAt=Time.time;
        // Time in the zone is passed only after two seconds of warning were shown, otherwise 0; a
        // struck player is skipped for the rest of the cycle.
        if (BiomeRules.CanStrike(LocalClient.serverOwner,SaveCheckpointSafety.MutationsBlocked,!character.dead,inside,BiomeEnvironment.Counterplay(Biome,position),phase,
            WarningObserved >= 2 ? Time.time-enteredAt : 0,Struck.Contains(character.id))) { Struck.Add(character.id); BiomeEnvironment.Damage(character,Biome,transform.position,0); }
      }
    }
  }

  internal sealed class BiomeEnvironmentController : MonoBehaviour {
    ExpansionBiome previous; float nextWarning;
    internal void Initialize() {
      if (!BiomeExpansion.StructuresEnabled) return;
      foreach (BiomePoi poi in BiomeExpansion.Pois.Where(p=>p.Type==1)) {
        GameObject host = new GameObject(poi.Name+" Visible Environmental Hazard"); host.transform.SetParent(transform,false);
        host.transform.position = poi.Position; host.AddComponent<BiomeHazard>().Initialize(poi);
      }
    }
    void Update() {
      if (!BiomeExpansion.Built || PlayerMovement.Instance == null || GameManager.state != GameManager.GameState.Playing) return;
      ExpansionBiome current = BiomeExpansion.Sample(PlayerMovement.Instance.transform.position);
      if (current != previous && current != ExpansionBiome.Temperate && Time.time >= nextWarning) {
        // Advice shows on entering a non-temperate biome, for 8 s, at most once every 6 s.
        nextWarning=Time.time+6f; ReforgedRuntime.Instance?.Notify(BiomeEnvironment.Advice(current),8f);
      }
      previous=current;
    }
    void OnDestroy() { BiomeEnvironment.Reset(); }
  }

  [HarmonyLib.HarmonyPatch(typeof(DayCycle),"Update")] internal static class BiomeAtmospherePatch {
    static bool changed; static Color previousColor; static float previousDensity;
    static void Postfix(DayCycle __instance) {
      if (!BiomeExpansion.Built || GameManager.state!=GameManager.GameState.Playing || Camera.main==null) return;
      Apply(Camera.main.transform.position,__instance);
    }
    internal static void Apply(Vector3 point, DayCycle dayCycle) {
      // Standing in a biome's water overrides the blend with full weight for that biome.
      Vector4 weights = BiomeColorBlend.Weights(point); ExpansionBiome water=BiomeWater.At(point); if(water!=ExpansionBiome.Temperate) {weights=Vector4.zero;weights[(int)water]=1;}
      // Inside caves fog is left alone and nothing is marked for restoring.
      if (CaveNetwork.IsInside(point)) { changed = false; return; }
      if (water != ExpansionBiome.Temperate && point.y < BiomeWater.Level) {
        RenderSettings.fogColor = Color.Lerp(dayCycle.dayFog,dayCycle.nightFog,dayCycle.waterGraph.Evaluate((DayCycle.time+0.75f)%1f));
        RenderSettings.fogDensity=0.0035f;
      }
      // The untinted fog is saved for Reset; weight x keeps the existing colour while the other
      // three pull toward fixed tints.
      previousColor=RenderSettings.fogColor;previousDensity=RenderSettings.fogDensity;Color tint=previousColor*weights.x+new Color(.65f,.78f,.88f)*weights.y+new Color(.35f,.43f,.25f)*weights.z+new Color(.45f,.3f,.24f)*weights.w;
      // Fog moves 45% toward the tint and thickens by weight, capped at 0.0055. Example: full z
      // weight on 0.002 density gives 0.0034.
      RenderSettings.fogColor=Color.Lerp(previousColor,tint,.45f);RenderSettings.fogDensity=Math.Min(.0055f,previousDensity+.0006f*(weights.y+weights.w)+.0014f*weights.z);changed = true;
    }
    internal static void Reset() {
      // Restores only values saved by Apply since the last reset.
      if (changed) {
        RenderSettings.fogColor = previousColor;
        RenderSettings.fogDensity = previousDensity;
      }
      changed = false;
    }
  }
}
