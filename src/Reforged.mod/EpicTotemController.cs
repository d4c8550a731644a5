/*
 * Turns a shrine into a three-wave battle totem. It hides the shrine's renderers every frame and
 * draws a separate upright tower of cubes whose caps light as waves are cleared. Initialize must
 * run first to bind the shrine and build the tower and trigger. The host starts waves by spawning
 * mobs in a ring and sending their ids. Peers record each wave in ReceiveWave or restore it from
 * ApplySnapshot, and CheckWave advances it. After the third wave, Complete drops rewards on the
 * host and removes the shrine and the tower.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MuckReforged;

// An Epic Battle Totem: three host-driven waves on one shrine. The upright iron-ore tower
// and its interaction trigger are a detached object (the shrine model may lie rotated),
// shown and hidden with the shrine. Each cleared wave lights one tier cap.
internal sealed class EpicTotemController : MonoBehaviour
{
    internal const int Waves = 3;
    /// <summary>
    /// This limits both the mobs spawned per wave and the mob ids kept for a wave.
    /// </summary>
    internal const int MaxMobs = 26;
    /// <summary>
    /// The footprint and height of the trigger box. BuildVisual lifts its centre by half the
    /// height, so the box stands on the ground.
    /// </summary>
    static readonly Vector3 TriggerSize = new(2.70f, 5.67f, 2.70f);
    /// <summary>
    /// Iron colours the tower body. Refresh switches each cap between Unlit and Lit.
    /// </summary>
    static readonly Color Iron = new(0.46f, 0.43f, 0.40f), Unlit = new(0.28f, 0.27f, 0.30f), Lit = new(0.86f, 0.18f, 0.95f);

    ShrineInteractable shrine;
    GameObject visual;
    BoxCollider trigger;
    /// <summary>
    /// Every renderer under the shrine, inactive ones included, which HideShrineModel keeps hidden.
    /// </summary>
    Renderer[] hiddenShrineRenderers = Array.Empty<Renderer>();
    /// <summary>
    /// One cap renderer per tier, bottom first. Cap i is lit while i &lt; LitWaveCount.
    /// </summary>
    readonly List<Renderer> caps = new();
    /// <summary>
    /// This is true from a wave's start until CheckWave finds that none of its mobs is left.
    /// </summary>
    bool waveActive;
    /// <summary>
    /// Set once in Complete. After that, every wave method returns at once.
    /// </summary>
    bool completed;

    internal int CurrentWave { get; private set; }
    internal int[] CurrentMobIds { get; private set; } = Array.Empty<int>();
    internal int LitWaveCount { get; private set; }
    internal int VisualTierCount { get; private set; }
    internal Collider InteractionCollider => trigger;

    /// <summary>
    /// The count is 2, plus 2 per wave, plus 1 per wave for each player beyond the first, clamped
    /// to 1–26. Wave 3 with 4 players gives 2 + 6 + 9 = 17. Wave 3 with 10 players gives 35,
    /// clamped to 26.
    /// </summary>
    internal static int TargetCount(int wave, int players)
        => Mathf.Clamp(2 + wave * 2 + Mathf.Max(0, players - 1) * wave, 1, MaxMobs);

    internal void Initialize(ShrineInteractable owner)
    {
        shrine = owner;
        // The renderers are captured here so that LateUpdate can keep forcing them off.
        hiddenShrineRenderers = owner.GetComponentsInChildren<Renderer>(true);
        HideShrineModel();
        // Repeated Initialize calls reuse the existing tower.
        if (visual == null) BuildVisual();
        // The tower follows this component's enabled state.
        visual.SetActive(isActiveAndEnabled);
        Refresh();
    }

    void BuildVisual()
    {
        // The first shrine material is copied so the tower matches its shading. Without one, Part
        // uses the Standard shader.
        Material source = hiddenShrineRenderers.Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
        visual = new GameObject("Epic totem " + shrine.GetId()) { layer = shrine.gameObject.layer };
        visual.transform.position = shrine.transform.position;
        trigger = visual.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = TriggerSize;
        trigger.center = new Vector3(0f, TriggerSize.y * 0.5f, 0f);
        // Interacting with the tower's trigger is forwarded to the shrine.
        visual.AddComponent<EpicTotemInteraction>().Shrine = shrine;
        caps.Clear();
        // Each body overlaps the part below and above it so the tower reads as one piece.
        Part("Iron ore foundation", 0f, 0.35f, 2.40f, Iron, source);
        Part("Iron ore base support", 0.20f, 0.60f, 2.00f, Iron, source);
        // Tiers start at 0.30 and are 1.60 tall, so they span 0.30–1.90, 1.90–3.50 and 3.50–5.10.
        // Each cap runs from 0.10 below to 0.15 above its tier top, so the top cap ends at 5.25,
        // under the trigger's 5.67.
        float bottom = 0.30f;
        for (int tier = 1; tier <= Waves; tier++)
        {
            float top = bottom + 1.60f;
            Part($"Iron ore tier {tier}", bottom, top, 1.76f, Iron, source);
            caps.Add(Part($"Iron ore tier {tier} cap", top - 0.10f, top + 0.15f, 2.00f, Unlit, source));
            // The last tier has no neck above it.
            if (tier < Waves) Part($"Iron ore tier {tier} neck", top, top + 0.30f, 1.30f, Iron, source);
            bottom = top;
        }
        VisualTierCount = Waves;
    }

    Renderer Part(string name, float bottom, float top, float width, Color color, Material source)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Collider collider = part.GetComponent<Collider>();
        // The cube's own collider is removed, so the trigger is the tower's only collider.
        if (collider != null) Object.DestroyImmediate(collider);
        part.name = name;
        part.layer = visual.layer;
        part.transform.SetParent(visual.transform, false);
        // Local y is the midpoint and the y scale is the span, so the cube fills from bottom to
        // top.
        part.transform.localPosition = new Vector3(0f, (bottom + top) * 0.5f, 0f);
        part.transform.localScale = new Vector3(width, top - bottom, width);
        Renderer renderer = part.GetComponent<Renderer>();
        // Each part gets its own material instance, so recolouring one cap leaves the other parts
        // unchanged.
        renderer.sharedMaterial = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
        renderer.sharedMaterial.color = color;
        return renderer;
    }

    void HideShrineModel()
    {
        foreach (Renderer renderer in hiddenShrineRenderers)
            if (renderer != null && !renderer.forceRenderingOff) renderer.forceRenderingOff = true;
    }

    void LateUpdate()
    {
        HideShrineModel();
        // Identity rotation keeps the tower upright whatever the shrine's own rotation.
        if (visual != null && shrine != null) visual.transform.SetPositionAndRotation(shrine.transform.position, Quaternion.identity);
    }

    void OnEnable() { if (visual != null) visual.SetActive(true); }
    void OnDisable() { if (visual != null) visual.SetActive(false); }
    /// <summary>
    /// The tower is not a child of this object, so it is destroyed here explicitly.
    /// </summary>
    void OnDestroy() { if (visual != null) Destroy(visual); }

    void Refresh()
    {
        // The trigger is enabled only before the first wave and while the totem is not completed.
        // A snapshot back to wave 0 re-enables it.
        if (trigger != null) trigger.enabled = CurrentWave == 0 && !completed;
        for (int i = 0; i < caps.Count; i++)
            if (caps[i] != null) caps[i].sharedMaterial.color = i < LitWaveCount ? Lit : Unlit;
    }

    internal void BeginServer(int fromClient)
    {
        // Only the host can start, and only before any wave has begun.
        if (LocalClient.serverOwner && CurrentWave == 0 && !waveActive && !completed) StartNextWave();
    }

    void StartNextWave()
    {
        // If any required singleton is missing, the method returns quietly and no wave starts.
        if (!LocalClient.serverOwner || shrine == null || completed || waveActive || CurrentWave >= Waves) return;
        if (MobSpawner.Instance == null || MobManager.Instance?.mobs == null || GameLoop.Instance == null) return;
        int wave = CurrentWave + 1;
        // Counts the players that pass BiomeSpawnPolicy.Live, or 1 when there is no player table.
        int players = GameManager.players?.Values.Count(BiomeSpawnPolicy.Live) ?? 1;
        // The spawn is also limited so the mob table holds at most 297 afterwards. With 290 mobs
        // present, at most 7 spawn, and with 297 or more, none spawn.
        int count = Mathf.Min(TargetCount(wave, players), Mathf.Max(0, 297 - MobManager.Instance.mobs.Count));
        var ids = new List<int>();
        for (int i = 0; i < count; i++)
        {
            // Mobs are spaced evenly on a circle of radius 8 + 2 × wave, which is 10, 12 and 14
            // for waves 1–3. With count 0 the loop never runs, so there is no division by zero.
            float angle = i * Mathf.PI * 2f / count;
            Vector3 point = Ground(shrine.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (8f + wave * 2f));
            int id = MobManager.Instance.GetNextId();
            // The fourth argument grows with the wave: 2, 2.5 and 3.
            MobSpawner.Instance.ServerSpawnNewMob(id, GameLoop.Instance.SelectMobToSpawn(true).id, point, 1.5f + wave * 0.5f, 1f, Mob.BossType.None, -1);
            // Only ids that actually reached the mob table are kept.
            if (MobManager.Instance.mobs.ContainsKey(id)) ids.Add(id);
        }
        // When nothing spawned, the shrine is not started and CurrentWave stays unchanged.
        if (ids.Count == 0)
        {
            Plugin.Log.LogWarning($"Epic Totem {shrine.GetId()} could not spawn wave {wave}.");
            return;
        }
        // The shrine starts locally with the surviving ids, and then the same ids are sent to
        // clients.
        shrine.StartShrine(ids.ToArray());
        ServerSend.ShrineStart(ids.ToArray(), shrine.GetId());
    }

    static Vector3 Ground(Vector3 point)
        => Physics.Raycast(point + Vector3.up * 60f, Vector3.down, out RaycastHit hit, 120f) ? hit.point + Vector3.up : point + Vector3.up;

    // Every peer: the shrine started a wave with these mobs. A repeated start does not advance.
    internal void ReceiveWave(int[] mobIds)
    {
        // A null or empty list is also ignored. SequenceEqual compares the ids in order.
        if (mobIds == null || mobIds.Length == 0 || completed || mobIds.SequenceEqual(CurrentMobIds)) return;
        // Clamped at 3, so extra starts cannot go past the last wave.
        CurrentWave = Mathf.Min(Waves, CurrentWave + 1);
        CurrentMobIds = mobIds.Take(MaxMobs).ToArray();
        // The caps of earlier waves are lit here. The current wave's cap lights when CheckWave
        // clears it.
        LitWaveCount = CurrentWave - 1;
        waveActive = true;
        Refresh();
    }

    internal void ApplySnapshot(int wave, int[] ids)
    {
        if (shrine == null || completed) return;
        // The snapshot wave is clamped to 0–3, and 0 means no wave is running.
        CurrentWave = Mathf.Clamp(wave, 0, Waves);
        CurrentMobIds = ids?.Take(MaxMobs).ToArray() ?? Array.Empty<int>();
        LitWaveCount = Mathf.Max(0, CurrentWave - 1);
        waveActive = CurrentWave > 0;
        shrine.started = CurrentWave > 0;
        // The repeating check is cancelled first so a snapshot never leaves two running. It
        // restarts every 0.5 s only while a wave is active.
        shrine.CancelInvoke("CheckLights");
        if (waveActive) shrine.InvokeRepeating("CheckLights", 0.5f, 0.5f);
        Refresh();
    }

    // Replaces the shrine's CheckLights: a wave is cleared when none of its mobs is left.
    internal void CheckWave()
    {
        if (!waveActive || completed) return;
        // Any id still mapped to a non-null mob keeps the wave going. A missing mob table counts
        // as every mob gone.
        if (MobManager.Instance?.mobs != null && CurrentMobIds.Any(id => MobManager.Instance.mobs.TryGetValue(id, out Mob mob) && mob != null)) return;
        waveActive = false;
        LitWaveCount = CurrentWave;
        Refresh();
        if (CurrentWave >= Waves) Complete();
        else if (LocalClient.serverOwner) Invoke(nameof(StartNextWave), 1f);
    }

    void Complete()
    {
        // Set first so that every later wave call stops at once.
        completed = true;
        shrine.CancelInvoke("CheckLights");
        if (LocalClient.serverOwner) DropRewards();
        int id = shrine.GetId();
        // The visual and trigger are nulled so the enable, disable and destroy handlers skip them.
        if (visual != null) Destroy(visual);
        visual = null;
        trigger = null;
        shrine.RemoveObject();
        // The resource entry is removed only if it is empty or still this shrine, so an id that
        // now holds another object keeps its entry.
        if (ResourceManager.Instance?.list != null && ResourceManager.Instance.list.TryGetValue(id, out GameObject registered)
            && (registered == null || registered == shrine.gameObject))
            ResourceManager.Instance.list.Remove(id);
    }

    // One orange powerup for each living player.
    void DropRewards()
    {
        if (ItemManager.Instance?.allPowerups == null) return;
        // The pool holds orange-tier powerups with non-negative keys.
        int[] pool = ItemManager.Instance.allPowerups.Where(pair => pair.Key >= 0 && pair.Value != null && pair.Value.tier == Powerup.PowerTier.Orange)
            .Select(pair => pair.Key).ToArray();
        if (pool.Length == 0) return;
        // At least one reward drops even when no live players are counted.
        int players = Mathf.Max(1, GameManager.players?.Values.Count(BiomeSpawnPolicy.Live) ?? 1);
        for (int i = 0; i < players; i++)
        {
            int powerup = pool[UnityEngine.Random.Range(0, pool.Length)];
            // Each drop sits 1.5 above the shrine and is offset by one unit at a step of 2.4
            // radians per player, so drops do not stack.
            Vector3 position = shrine.transform.position + Vector3.up * 1.5f + new Vector3(Mathf.Cos(i * 2.4f), 0f, Mathf.Sin(i * 2.4f));
            int lootId = ItemManager.Instance.GetNextId();
            // The powerup is dropped on the host with a fresh loot id, and the same id is sent to
            // clients.
            ItemManager.Instance.DropPowerupAtPosition(powerup, position, lootId);
            ServerSend.DropPowerupAtPosition(powerup, lootId, position);
        }
    }
}

// Makes the tall trigger interact as the shrine itself.
internal sealed class EpicTotemInteraction : MonoBehaviour, Interactable
{
    /// <summary>
    /// Set by BuildVisual. While it is null, every method does nothing, GetName returns an empty
    /// string and IsStarted returns true.
    /// </summary>
    internal ShrineInteractable Shrine;

    public void Interact() { if (Shrine != null) Shrine.Interact(); }
    public void LocalExecute() { if (Shrine != null) Shrine.LocalExecute(); }
    public void AllExecute() { if (Shrine != null) Shrine.AllExecute(); }
    public void ServerExecute(int fromClient = -1) { if (Shrine != null) Shrine.ServerExecute(fromClient); }
    public void RemoveObject() { if (Shrine != null) Shrine.RemoveObject(); }
    public string GetName() => Shrine != null ? Shrine.GetName() : string.Empty;
    public bool IsStarted() => Shrine == null || Shrine.IsStarted();
}
