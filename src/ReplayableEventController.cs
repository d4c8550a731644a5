/*
 * Runs per-world random events: each frame while the game is playing, the controller checks the
 * seed and the day cycle. On a new seed it clears its per-world state and the shared registries.
 * It tints the lighting on blood-moon nights and, from day 2 at night, builds local camp props on
 * every client. On the server owner it schedules night content once per day; night 2 spawns the
 * merchant and three camps. Camp guards are recorded by mob id so the Mob.Start postfix can
 * strengthen them, and that postfix also tags blood-moon mobs, the merchant and villagers. A
 * separate overlay shows the blood-moon banner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
  internal sealed class ReplayableEventController : MonoBehaviour
  {
    /// <summary>
    /// Equals the number of CampVariant values: a camp index i is cast straight to a variant, so 0
    /// is Normal, 1 Abandoned and 2 Fortified.
    /// </summary>
    private const int CampCount = 3;

    private enum CampVariant
    {
      Normal,
      Abandoned,
      Fortified
    }

    internal static ReplayableEventController Instance { get; private set; }

    /// <summary>
    /// Static so ForceBloodMoon can set it through Instance. It is cleared on destroy, on a seed
    /// change, and on the first daytime frame after a forced blood moon was shown.
    /// </summary>
    private static bool forcedBloodMoon;
    private int lastDay = -1;
    private bool lastNight;
    /// <summary>
    /// int.MinValue works as a sentinel, so the first playing frame runs the reset branch unless
    /// the seed itself is int.MinValue.
    /// </summary>
    private int spawnedSeed = int.MinValue;
    private bool forcedNightWasActive;
    private bool merchantSpawned;
    private readonly List<GameObject> localCampVisuals = new List<GameObject>(CampCount);
    /// <summary>
    /// HashSet.Add returns false for a day already present, so each day's night content starts at
    /// most once per seed.
    /// </summary>
    private readonly HashSet<int> spawnedNights = new HashSet<int>();

    private void Awake()
    {
      // OnDestroy clears Instance only if it still points here, so a newer controller's
      // registration survives an older one's destruction.
      Instance = this;
    }

    private void OnDestroy()
    {
      if (Instance == this)
        Instance = null;
      forcedBloodMoon = false;
    }

    /// <summary>
    /// Fails when no controller exists or the caller is not the server owner. The flag only shows
    /// at night, so forcing it by day applies to the coming night.
    /// </summary>
    internal static bool ForceBloodMoon()
    {
      if (Instance == null || !LocalClient.serverOwner)
        return false;
      forcedBloodMoon = true;
      return true;
    }

    internal bool ForceMerchant()
    {
      // The return value comes from merchantSpawned, so the result is also false when
      // SpawnTravellingMerchant found no position or villager type.
      if (!LocalClient.serverOwner || merchantSpawned)
        return false;
      SpawnTravellingMerchant();
      return merchantSpawned;
    }

    private void Update()
    {
      if (GameManager.instance == null || GameManager.state != GameManager.GameState.Playing)
        return;

      ReplayableEventState.EnsureWorld();
      int seed = GameManager.GetSeed();
      // A new seed means a new world, so every per-world record is dropped before anything below
      // uses it.
      if (seed != spawnedSeed)
      {
        spawnedSeed = seed;
        spawnedNights.Clear();
        merchantSpawned = false;
        forcedBloodMoon = false;
        forcedNightWasActive = false;
        ReplayableMerchantMarker.Reset();
        ReplayableCampGuardRegistry.Reset();
        EpicBattleTotemMapRuntime.Reset();
        // Camp props stand at the old world's event positions, so they are destroyed and rebuilt
        // later for the new seed.
        foreach (GameObject visual in localCampVisuals)
        {
          if (visual != null)
            UnityEngine.Object.Destroy(visual);
        }
        localCampVisuals.Clear();
      }

      int day = Mathf.Max(0, GameManager.instance.currentDay);
      // Night is DayCycle.time strictly between 0.5 and 0.995. For example, 0.75 is night, while
      // 0.3 and 0.998 count as day.
      bool night = DayCycle.time > 0.5f && DayCycle.time < 0.995f;
      bool bloodMoon = night && (forcedBloodMoon || ReplayableEventState.IsBloodMoon(day));
      ReplayableEventState.UpdateLighting(bloodMoon);
      // This uses the previous frame's forcedNightWasActive. A forced blood moon shown at time
      // 0.99 is cleared on the first frame at 0.996, when night has ended.
      if (!night && forcedNightWasActive)
        forcedBloodMoon = false;
      forcedNightWasActive = bloodMoon && forcedBloodMoon;

      // Not gated on server ownership, so every client builds its own props. Building resumes from
      // the current count, and the break leaves missing positions to be retried on later frames.
      if (night && day >= 2 && localCampVisuals.Count < CampCount)
      {
        for (int i = localCampVisuals.Count; i < CampCount; i++)
        {
          if (!ReplayableEventState.TryGetEventPosition(false, i, out Vector3 position))
            break;
          var campRoot = new GameObject("Replayable Random Enemy Camp Visual " + (i + 1));
          campRoot.transform.position = position;
          CreateCampVisual(campRoot.transform, (CampVariant)i);
          localCampVisuals.Add(campRoot);
        }
      }

      if (LocalClient.serverOwner && night)
      {
        // Triggers when night begins or when the day number changes during a night. spawnedNights
        // stops repeats for a day already handled.
        if (!lastNight || day != lastDay)
        {
          if (spawnedNights.Add(day))
            StartCoroutine(SpawnNightContent(day));
        }
      }

      lastNight = night;
      lastDay = day;
    }

    private IEnumerator SpawnNightContent(int day)
    {
      // Real-time seconds ignore Time.timeScale. The state is checked again because the game may
      // have left Playing or lost server ownership during the wait.
      yield return new WaitForSecondsRealtime(1.25f);
      if (GameManager.instance == null || GameManager.state != GameManager.GameState.Playing || !LocalClient.serverOwner)
        yield break;

      // Only day 2 spawns anything; other nights only record their day in spawnedNights.
      if (day == 2 && !merchantSpawned)
        SpawnTravellingMerchant();

      if (day == 2)
        SpawnEnemyCamp();
    }

    private void SpawnTravellingMerchant()
    {
      // This overload takes no camp index. The merchant uses the first villager type in allMobs at
      // scale 1.15, and merchantSpawned is set only after the spawn call, which blocks later
      // ForceMerchant calls.
      if (!ReplayableEventState.TryGetEventPosition(true, out Vector3 position) || MobSpawner.Instance?.allMobs == null)
        return;
      MobType villager = MobSpawner.Instance.allMobs.FirstOrDefault(CaveNetwork.IsVillagerType);
      if (villager?.mobPrefab == null)
        return;

      int mobId = MobManager.Instance.GetNextId();
      MobSpawner.Instance.ServerSpawnNewMob(mobId, villager.id, position, 1.15f, 1f, Mob.BossType.None, -1);
      merchantSpawned = true;
      Plugin.Log.LogInfo($"Travelling Merchant spawned for Night 2 at {position} (mob {mobId}).");
    }

    private void SpawnEnemyCamp()
    {
      if (MobSpawner.Instance?.allMobs == null)
        return;

      int spawned = 0;
      // A camp with no event position is skipped, so the logged count can be below CampCount.
      for (int i = 0; i < CampCount; i++)
      {
        if (!ReplayableEventState.TryGetEventPosition(false, i, out Vector3 position))
          continue;
        SpawnEnemyCampAt(position, (CampVariant)i);
        spawned++;
      }
      Plugin.Log.LogInfo($"Random enemy camps spawned: {spawned}/{CampCount} (normal, abandoned, fortified).");
    }

    /// <summary>
    /// Normal and Fortified camps get three goblin guards and two powerups. Abandoned camps get no
    /// guards, but two map drops and one powerup.
    /// </summary>
    private void SpawnEnemyCampAt(Vector3 position, CampVariant variant)
    {
      // Base-game mobs only: never use New Monsters or reforged mods.
      MobType goblin = FindBaseGoblin();

      if (variant != CampVariant.Abandoned)
      {
        if (goblin?.mobPrefab != null)
        {
          Vector3[] offsets =
          {
            new Vector3(-4f, 0f, -2f),
            new Vector3(4f, 0f, -2f),
            new Vector3(0f, 0f, 4f)
          };
          foreach (Vector3 offset in offsets)
          {
            Vector3 spawnPosition = position + offset;
            // The ray starts 8 units above the offset point and reaches 18 units down, so it finds
            // ground from 8 above to 10 below. On a miss, the flat offset position is kept.
            if (Physics.Raycast(spawnPosition + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 18f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
              spawnPosition = hit.point + Vector3.up * 0.05f;

            int mobId = MobManager.Instance.GetNextId();
            float scale = variant == CampVariant.Fortified ? 2.05f : 1.55f;
            // The id is registered before the spawn call, so it is already in the registry when
            // that mob's Start postfix checks it.
            if (variant == CampVariant.Fortified)
              ReplayableCampGuardRegistry.Register(mobId);
            MobSpawner.Instance.ServerSpawnNewMob(mobId, goblin.id, spawnPosition, scale, 1f, Mob.BossType.None, -1);
          }
        }
      }

      if (variant == CampVariant.Abandoned)
      {
        // Gem + Boat Map (two separate pickups).
        DropCampMap("Gem Map", position + new Vector3(-1.6f, 0.65f, 0.65f));
        DropCampMap("Boat Map", position + new Vector3(1.6f, 0.65f, 0.65f));
        GolitahCacheNetwork.SpawnPowerupAndBroadcast(position + new Vector3(0f, 0.15f, 1.2f), true);
      }
      else
      {
        int powers = 2;
        for (int i = 0; i < powers; i++)
          GolitahCacheNetwork.SpawnPowerupAndBroadcast(position + new Vector3(i == 0 ? -1.7f : 1.7f, 0.15f, 0.8f), variant == CampVariant.Fortified);
      }
      Plugin.Log.LogInfo($"{variant} camp spawned at {position}.");
    }

    /// <summary>
    /// Tries an exact "Goblin" name first, then any name containing "goblin" but not "shaman" or
    /// "powder". Both passes skip null, prefab-less and boss types, and ids found in
    /// NewMonsterRegistry. With no match it returns null, and the caller spawns no guards.
    /// </summary>
    private static MobType FindBaseGoblin()
    {
      MobType[] mobs = MobSpawner.Instance?.allMobs;
      if (mobs == null)
        return null;
      MobType goblin = mobs.FirstOrDefault(type =>
          type != null && type.mobPrefab != null && !type.boss && !NewMonsterRegistry.TryGet(type.id, out _)
          && string.Equals(type.name, "Goblin", StringComparison.OrdinalIgnoreCase));
      if (goblin != null)
        return goblin;
      return mobs.FirstOrDefault(type =>
          type != null && type.mobPrefab != null && !type.boss && !NewMonsterRegistry.TryGet(type.id, out _)
          && (type.name ?? string.Empty).IndexOf("goblin", StringComparison.OrdinalIgnoreCase) >= 0
          && (type.name ?? string.Empty).IndexOf("shaman", StringComparison.OrdinalIgnoreCase) < 0
          && (type.name ?? string.Empty).IndexOf("powder", StringComparison.OrdinalIgnoreCase) < 0);
    }

    private static void DropCampMap(string itemName, Vector3 position)
    {
      ItemManager manager = ItemManager.Instance;
      if (manager?.allItems == null || !LocalClient.serverOwner)
        return;
      // Exact and substring matches share one predicate, so the first item in dictionary order
      // that contains itemName wins, even if an exact match comes later.
      InventoryItem map = manager.allItems.Values.FirstOrDefault(item =>
          item != null && (string.Equals(item.name, itemName, StringComparison.OrdinalIgnoreCase)
              || (item.name ?? string.Empty).IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0));
      if (map == null)
        return;
      int instanceId = manager.GetNextId();
      // The item is dropped locally and sent to clients with the same instance id, so both sides
      // refer to one pickup.
      manager.DropItemAtPosition(map.id, 1, position, instanceId);
      ServerSend.DropItemAtPosition(map.id, 1, instanceId, position);
    }

    private static void CreateCampVisual(Transform root, CampVariant variant)
    {
      // New materials are created on every call, one pair per camp.
      var dark = new Material(Shader.Find("Standard")) { color = new Color(0.24f, 0.10f, 0.045f) };
      var red = new Material(Shader.Find("Standard")) { color = new Color(0.85f, 0.08f, 0.015f) };

      CreatePrimitive(root, PrimitiveType.Cube, "Camp floor", new Vector3(0f, -0.08f, 0f), new Vector3(9f, 0.16f, 9f), dark);
      // Poles are spaced evenly on a 3.9-unit circle. With 4 poles the angles are 0, 90, 180 and
      // 270 degrees. Each pole is 2.7 tall and centred at 1.35, so its base rests at y 0.
      int poleCount = variant == CampVariant.Abandoned ? 2 : (variant == CampVariant.Fortified ? 6 : 4);
      for (int i = 0; i < poleCount; i++)
      {
        float angle = i * Mathf.PI * 2f / poleCount;
        var pole = new Vector3(Mathf.Cos(angle) * 3.9f, 1.35f, Mathf.Sin(angle) * 3.9f);
        CreatePrimitive(root, PrimitiveType.Cube, "Camp palisade", pole, new Vector3(0.25f, 2.7f, 0.25f), dark);
      }

      CreatePrimitive(root, PrimitiveType.Cube, "Camp table top", new Vector3(0f, 0.95f, 1.55f), new Vector3(2.8f, 0.18f, 1.15f), dark);
      for (int side = -1; side <= 1; side += 2)
      {
        // Sides -1 and 1 give z 1.13 and 1.97, and ends give x -1.05 and 1.05: four legs under the
        // table top at z 1.55.
        float z = 1.55f + side * 0.42f;
        for (int end = -1; end <= 1; end += 2)
          CreatePrimitive(root, PrimitiveType.Cube, "Camp table leg", new Vector3(end * 1.05f, 0.46f, z), new Vector3(0.16f, 0.92f, 0.16f), dark);
      }

      foreach (int side in new[] { -1, 1 })
      {
        // Benches sit at z 0.2 and 2.9, one on each side of the table.
        float z = side < 0 ? 0.2f : 2.9f;
        CreatePrimitive(root, PrimitiveType.Cube, "Camp bench", new Vector3(0f, 0.48f, z), new Vector3(2.7f, 0.22f, 0.42f), dark);
        for (int end = -1; end <= 1; end += 2)
          CreatePrimitive(root, PrimitiveType.Cube, "Camp bench leg", new Vector3(end * 0.95f, 0.23f, z), new Vector3(0.14f, 0.46f, 0.18f), dark);
      }

      if (variant != CampVariant.Abandoned)
      {
        CreatePrimitive(root, PrimitiveType.Sphere, "Camp fire", new Vector3(0f, 0.45f, -1.8f), new Vector3(0.7f, 0.7f, 0.7f), red);
        var lightObject = new GameObject("Camp fire light");
        lightObject.transform.SetParent(root, false);
        lightObject.transform.localPosition = new Vector3(0f, 1.4f, -1.8f);
        Light light = lightObject.AddComponent<Light>();
        light.type = UnityEngine.LightType.Point;
        light.color = new Color(1f, 0.28f, 0.05f);
        light.range = 12f;
        light.intensity = 2.2f;
      }
    }

    /// <summary>
    /// Colliders are removed so the props never block movement or raycasts. Destroy takes effect at
    /// the end of the frame.
    /// </summary>
    private static void CreatePrimitive(Transform root, PrimitiveType type, string name, Vector3 position, Vector3 scale, Material material)
    {
      GameObject primitive = GameObject.CreatePrimitive(type);
      primitive.name = name;
      primitive.transform.SetParent(root, false);
      primitive.transform.localPosition = position;
      primitive.transform.localScale = scale;
      Renderer renderer = primitive.GetComponent<Renderer>();
      if (renderer != null)
        renderer.sharedMaterial = material;
      Collider collider = primitive.GetComponent<Collider>();
      if (collider != null)
        UnityEngine.Object.Destroy(collider);
    }
  }

  /// <summary>
  /// Ids come only from SpawnEnemyCampAt, which runs on the server owner, so on other clients this
  /// stays empty. Negative ids are ignored, and the set is cleared on a seed change.
  /// </summary>
  internal static class ReplayableCampGuardRegistry
  {
    private static readonly HashSet<int> FortifiedGuardIds = new HashSet<int>();

    internal static void Register(int id)
    {
      if (id >= 0)
        FortifiedGuardIds.Add(id);
    }

    internal static bool Contains(int id)
      => FortifiedGuardIds.Contains(id);

    internal static void Reset()
      => FortifiedGuardIds.Clear();
  }

  internal sealed class BloodMoonWarningOverlay : MonoBehaviour
  {
    private GUIStyle title;
    private GUIStyle subtitle;

    private void OnGUI()
    {
      // A negative DayCycle.time is treated as not yet valid, and nothing is drawn.
      if (GameManager.instance == null || GameManager.state != GameManager.GameState.Playing || DayCycle.time < 0f)
        return;

      int day = Mathf.Max(0, GameManager.instance.currentDay);
      bool night = DayCycle.time > 0.5f && DayCycle.time < 0.995f;
      bool active = ReplayableEventState.BloodMoonActive;
      // The banner shows while a blood moon is active, and also during the daytime of a day whose
      // night will be a blood moon.
      bool preparing = !night && ReplayableEventState.IsBloodMoon(day);
      if (!active && !preparing)
        return;

      ReforgedGuiTheme.Ensure();
      // Styles are built once and reused, but their text colours are set again on every OnGUI
      // call.
      title = title ?? new GUIStyle(ReforgedGuiTheme.Heading)
      {
        alignment = TextAnchor.MiddleCenter,
        fontSize = 23
      };
      title.normal.textColor = new Color(1f, 0.42f, 0.55f, 1f);
      subtitle = subtitle ?? new GUIStyle(ReforgedGuiTheme.Muted)
      {
        alignment = TextAnchor.MiddleCenter,
        fontSize = 14
      };
      subtitle.normal.textColor = new Color(1f, 0.83f, 0.86f, 1f);

      // The width is capped at 460 and keeps a 16-pixel margin on each side of narrow screens; the
      // box is centred horizontally.
      float width = Mathf.Min(460f, Screen.width - 32f);
      var rect = new Rect((Screen.width - width) * 0.5f, 18f, width, 74f);
      GUI.Box(rect, GUIContent.none, ReforgedGuiTheme.Window);
      GUI.Label(new Rect(rect.x + 12f, rect.y + 7f, rect.width - 24f, 30f),
          active ? LocalizationService.Ui("ui_blood_moon") : LocalizationService.Ui("ui_blood_moon_tonight"), title);
      GUI.Label(new Rect(rect.x + 12f, rect.y + 40f, rect.width - 24f, 24f),
          active ? LocalizationService.Ui("ui_blood_moon_active_hint") : LocalizationService.Ui("ui_blood_moon_prepare_hint"),
          subtitle);
    }
  }

  [HarmonyLib.HarmonyPatch(typeof(Mob), "Start")]
  internal static class ReplayableEventMobPatch
  {
    /// <summary>
    /// Harmony postfix that runs after each Mob's Start.
    /// </summary>
    private static void Postfix(Mob __instance)
    {
      if (__instance == null)
        return;

      // The position test can match where the id registry is empty, such as on non-owner clients.
      // Max keeps any multiplier that is already higher than 2.05.
      if (ReplayableCampGuardRegistry.Contains(__instance.id)
          || ReplayableEventState.IsFortifiedCampGuardPosition(__instance.transform.position))
      {
        __instance.multiplier = Mathf.Max(__instance.multiplier, 2.05f);
        if (ArmoredMobVisual.Supports(__instance) && __instance.GetComponent<ArmoredMobVisual>() == null)
          __instance.gameObject.AddComponent<ArmoredMobVisual>().Initialize(3);
      }

      // Only mobs whose Start runs while the blood moon is active get a skull; mobs spawned
      // earlier keep none.
      if (ReplayableEventState.BloodMoonActive && !CaveNetwork.IsVillagerType(__instance.mobType)
          && __instance.GetComponent<BloodMoonSkullVisual>() == null)
        __instance.gameObject.AddComponent<BloodMoonSkullVisual>();

      if (ReplayableEventState.IsMerchantPosition(__instance.transform.position)
          && CaveNetwork.IsVillagerType(__instance.mobType) && __instance.GetComponent<ReplayableMerchantMarker>() == null)
        __instance.gameObject.AddComponent<ReplayableMerchantMarker>();

      if (ReplayableEventState.IsCampGuardPosition(__instance.transform.position) && CaveNetwork.IsVillagerType(__instance.mobType))
      {
        __instance.multiplier = Mathf.Max(__instance.multiplier, 1.75f);
        if (ArmoredMobVisual.Supports(__instance) && __instance.GetComponent<ArmoredMobVisual>() == null)
          __instance.gameObject.AddComponent<ArmoredMobVisual>().Initialize(2);
      }

      // Every villager gets the cleanup check, whatever its position.
      if (CaveNetwork.IsVillagerType(__instance.mobType) && __instance.GetComponent<GhostVillagerCleanup>() == null)
        __instance.gameObject.AddComponent<GhostVillagerCleanup>();
    }
  }

  internal sealed class GhostVillagerCleanup : MonoBehaviour
  {
    private int frames;

    private void Update()
    {
      // The first four Updates return early, so checks begin on the fifth. On non-owners the
      // component keeps returning and never removes itself.
      if (++frames < 5 || !LocalClient.serverOwner)
        return;

      // Healthy villagers have a positive maxHp, so only reject obviously
      // corrupted snapshots here.  Do not use hp == maxHp: villagers can be hurt.
      HitableMob hitable = GetComponent<HitableMob>();
      // A missing HitableMob or a non-positive maxHp returns without destroying the component, so
      // the check repeats on later frames.
      if (hitable == null || hitable.maxHp <= 0)
        return;
      if (hitable.hp <= 0)
      {
        Plugin.Log.LogWarning("Removed a zero-health villager ghost before it could become hostile.");
        hitable.OnKill(Vector3.zero);
        return;
      }
      // A villager that passes the check needs no further watching, so the component removes
      // itself.
      UnityEngine.Object.Destroy(this);
    }
  }

  internal sealed class BloodMoonSkullVisual : MonoBehaviour
  {
    private IEnumerator Start()
    {
      // Waits one frame, then skips if a skull child already exists, so a second component adds no
      // second skull.
      yield return null;
      if (transform.Find("Blood Moon Purple Skull") != null)
        yield break;

      Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
      // Bounds start from the first renderer and grow to cover all of them. With no renderers, a
      // unit box at the mob's position is used.
      Bounds bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds(transform.position, Vector3.one);
      foreach (Renderer renderer in renderers)
      {
        if (renderer != null)
          bounds.Encapsulate(renderer.bounds);
      }

      GameObject skull = GameObject.CreatePrimitive(PrimitiveType.Sphere);
      skull.name = "Blood Moon Purple Skull";
      skull.transform.SetParent(transform, false);
      skull.transform.position = bounds.center + Vector3.up * (bounds.extents.y + 0.18f);
      // The scale is 0.22 times the bounds width, clamped to 0.16–0.38. A width of 1 gives 0.22,
      // and a width of 3 gives 0.66, clamped to 0.38. It is a local scale, so the mob's own scale
      // also applies.
      skull.transform.localScale = Vector3.one * Mathf.Clamp(bounds.size.x * 0.22f, 0.16f, 0.38f);
      var material = new Material(Shader.Find("Standard"))
      {
        color = new Color(0.56f, 0.05f, 0.92f)
      };
      material.EnableKeyword("_EMISSION");
      material.SetColor("_EmissionColor", new Color(0.35f, 0.01f, 0.75f));
      skull.GetComponent<Renderer>().sharedMaterial = material;
      UnityEngine.Object.Destroy(skull.GetComponent<Collider>());
    }
  }
}
