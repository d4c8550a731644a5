/*
 * Sinks an opened chest into the ground as a purely visual effect. Just before OpenContainer runs,
 * SpawnVisual marks the chest so it is handled only once. It then finds the chest's visual object
 * and, when that object is the interactable chest itself, builds a stripped clone.
 * ArtifactChestSink moves that visual downward over 7.5 seconds and then destroys it.
 * RemoveSavedChest uses the same visual lookup to remove a restored chest's visual.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

internal sealed class ArtifactChestSink : MonoBehaviour
{
    private const float Duration = 7.5f;
    private float elapsed;
    private Vector3 start;
    private float depth;
    private bool started;
    private void Awake()
    {
        start = transform.position;
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        // The sink depth is the tallest renderer plus 1.2, with at least 2.5; a 1-unit chest sinks
        // 2.5 and a 2-unit chest sinks 3.2. With no renderers it sinks 3.
        depth = renderers.Length == 0 ? 3f : Mathf.Max(2.5f, renderers.Max(value => value.bounds.size.y) + 1.2f);
    }
    internal void BeginSink()
    {
        // Repeated calls are ignored, so the motion cannot restart partway down.
        if (started) return;
        started = true;
        elapsed = 0f;
        // The start is captured again here because the clone is moved into place after Awake may
        // already have run.
        start = transform.position;
        foreach (Collider collider in GetComponentsInChildren<Collider>(true)) collider.enabled = false;
    }
    private void Update()
    {
        if (!started) return;
        elapsed += Time.deltaTime;
        float normalized = Mathf.Clamp01(elapsed / Duration);
        // Smoothstep easing (3t² − 2t³) starts and ends slowly; halfway through the time, t = 0.5
        // gives half the depth.
        float eased = normalized * normalized * (3f - 2f * normalized);
        transform.position = start + Vector3.down * depth * eased;
        if (normalized >= 1f) Destroy(gameObject);
    }
}

internal sealed class ChestSinkSpawnedMarker : MonoBehaviour { }

[HarmonyPatch(typeof(LootContainerInteract), nameof(LootContainerInteract.OpenContainer))]
internal static class ArtifactChestSinkPatch
{
    private static void Prefix(LootContainerInteract __instance) => SpawnVisual(__instance);
    private static void Postfix(LootContainerInteract __instance)
    {
    }

    internal static void SpawnVisual(LootContainerInteract source)
    {
        // The marker is added to the source chest before any work, so a second OpenContainer call
        // on the same chest spawns no second visual, even if the first attempt failed.
        if (source == null || source.GetComponent<ChestSinkSpawnedMarker>() != null) return;
        source.gameObject.AddComponent<ChestSinkSpawnedMarker>();

        // Clone the mesh into a parentless, disabled staging hierarchy first,
        // so the clone cannot enter the world before its colliders, physics
        // and scripts are disabled and its lossy scale is restored. Only then
        // does the pure sink visual root enter the active scene.
        GameObject staging = null;
        GameObject sink = null;
        try
        {
            GameObject sourceVisual = VisualRoot(source);
            GameObject target = sourceVisual;
            // A clone is needed only when the visual root is the interactable object itself. A
            // separate parent visual (skinned mesh or animator) is sunk in place instead.
            if (sourceVisual == source.gameObject)
            {
                staging = new GameObject("Muck Replayable Inactive Chest Clone Staging");
                staging.SetActive(false);
                // The clone is parented to the inactive staging object with its local transform
                // kept. That means its Awake and other scripts do not run while it is being
                // stripped.
                sink = UnityEngine.Object.Instantiate(sourceVisual, staging.transform, false);
                target = sink;
                target.SetActive(false);
                target.transform.position = sourceVisual.transform.position;
                target.transform.rotation = sourceVisual.transform.rotation;
                // The staging object sits at the origin with unit scale, so setting local values
                // equal to the source's world position, rotation and lossy scale places the clone
                // exactly over the chest.
                target.transform.localScale = sourceVisual.transform.lossyScale;
                // DestroyImmediate removes all scripts, including the cloned interactable, before
                // the clone is ever activated, so it cannot act as a second chest.
                foreach (MonoBehaviour behaviour in target.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
            }
            target.name = "Muck Replayable Chest Sink Visual";
            foreach (Collider collider in target.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (Rigidbody body in target.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.velocity = Vector3.zero;
            }
            if (sink != null)
            {
                // Unparenting with worldPositionStays keeps the placement. It also takes the clone
                // out of staging, so the finally block's destruction of staging does not remove
                // it.
                target.transform.SetParent(null, true);
                target.SetActive(true);
                foreach (Animator animator in target.GetComponentsInChildren<Animator>(true))
                    if (animator.runtimeAnimatorController != null) animator.Play("OpenChest");
            }
            ArtifactChestSink chestSink = target.GetComponent<ArtifactChestSink>() ?? target.AddComponent<ArtifactChestSink>();
            chestSink.BeginSink();
        }
        catch (Exception error)
        {
            // On failure only the clone is discarded. A visual being sunk in place is left as it
            // is.
            if (sink != null)
            {
                sink.SetActive(false);
                UnityEngine.Object.Destroy(sink);
            }
            Plugin.Log.LogDebug("Chest sink visual skipped: " + error.Message);
        }
        finally
        {
            if (staging != null) UnityEngine.Object.Destroy(staging);
        }
    }

    internal static GameObject VisualRoot(LootContainerInteract source)
    {
        // GetComponentInParent also checks the chest object itself, so a renderer on the chest or
        // on any ancestor wins first.
        if (source == null) return null;
        SkinnedMeshRenderer renderer = source.GetComponentInParent<SkinnedMeshRenderer>();
        if (renderer != null) return renderer.gameObject;
        if (source.animator != null && source.transform.IsChildOf(source.animator.transform)) return source.animator.gameObject;
        return source.gameObject;
    }

    // After Chest_SaveLoaded has restored the vanilla chest, remove the old
    // replay visual so only the unopened reward chest remains saved.
    internal static void RemoveSavedChest(LootContainerInteract source)
    {
        if (source == null) return;
        GameObject visual = VisualRoot(source);
        if (visual == null) return;
        visual.SetActive(false);   // immediate: do not delay ResourcesManager removal to Destroy
        UnityEngine.Object.Destroy(visual);
    }
}

[HarmonyPatch(typeof(LootContainerInteract), nameof(LootContainerInteract.LocalExecute))]
internal static class ArtifactChestSinkLocalExecutePatch
{
    private static void Postfix(LootContainerInteract __instance) { }
}
