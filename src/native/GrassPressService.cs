/*
 * Flattens grass blades near registered Item objects. Tick runs at most every 0.16 s of unscaled
 * time: it drops destroyed or inactive items, rescans the scene's Grass objects once a second, and
 * presses each one's blade pool through ApplyGrass. The MakeGrass postfix presses again right
 * after a patch regrows, so new blades don't wait for the next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

internal static class GrassPressService
{
    private static readonly HashSet<Item> Items = new();
    /// <summary>
    /// Holds the first-seen local scale of each blade. Each pass restores it before squashing, so
    /// blades press to 16% of their real height instead of compounding (0.16, then 0.0256, and so
    /// on), and they spring back once no item covers them.
    /// </summary>
    private static readonly Dictionary<Transform, Vector3> Baselines = new();
    private static FieldInfo poolField = AccessTools.Field(typeof(Grass), "grassPool");
    private static Grass[] grasses = Array.Empty<Grass>();
    private static float nextTick;
    private static float nextRefresh;

    internal static void Register(Item item)
    {
        if (item != null) Items.Add(item);
    }

    internal static void Tick()
    {
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 0.16f;
        Items.RemoveWhere(item => item == null || !item.gameObject.activeInHierarchy);
        if (Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + 1f;
            grasses = UnityEngine.Object.FindObjectsOfType<Grass>();
            // Retries the reflection lookup of the private grassPool field if it came back null
            // when the class loaded.
            poolField = poolField ?? AccessTools.Field(typeof(Grass), "grassPool");
        }
        if (poolField == null || grasses.Length == 0 || Items.Count == 0) return;
        foreach (var grass in grasses) ApplyGrass(grass);
    }

    internal static void ApplyGrass(Grass grass)
    {
        if (grass == null || poolField == null || Items.Count == 0) return;
        if (poolField.GetValue(grass) is not GameObject[,] pool) return;
        var upperX = pool.GetUpperBound(0);
        var upperZ = pool.GetUpperBound(1);
        for (var x = pool.GetLowerBound(0); x <= upperX; x++)
        for (var z = pool.GetLowerBound(1); z <= upperZ; z++)
        {
            var blade = pool[x, z];
            if (blade == null) continue;
            var bladeTransform = blade.transform;
            if (!Baselines.ContainsKey(bladeTransform)) Baselines[bladeTransform] = bladeTransform.localScale;
            bladeTransform.localScale = Baselines[bladeTransform];
            // An inactive blade is left at its restored scale and not pressed.
            if (!blade.activeInHierarchy) continue;
            // Picks the item nearest this blade on the horizontal plane; the blade is pressed only
            // when it lies within that item's radius.
            var item = Items.OrderBy(item => HorizontalDistance(item.transform.position, bladeTransform.position)).FirstOrDefault();
            if (item == null) continue;
            var radius = ItemRadius(item);
            if (HorizontalDistance(item.transform.position, bladeTransform.position) > radius) continue;
            var scale = bladeTransform.localScale;
            scale.y *= 0.16f;
            bladeTransform.localScale = scale;
        }
    }

    private static float ItemRadius(Item item)
    {
        var collider = item.GetComponentInChildren<Collider>();
        var renderer = item.GetComponentInChildren<Renderer>();
        var bounds = collider != null ? collider.bounds.size : renderer != null ? renderer.bounds.size : Vector3.one;
        // The radius is three quarters of the wider horizontal bounds side plus 0.3, clamped to
        // 0.45–2.4. Bounds of 1 × 0.6 give 1.05, and an item with neither collider nor renderer
        // uses a unit size, which also gives 1.05.
        return Mathf.Clamp(Mathf.Max(bounds.x, bounds.z) * 0.75f + 0.3f, 0.45f, 2.4f);
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }
}

[HarmonyPatch(typeof(Grass), nameof(Grass.MakeGrass))]
internal static class GrassPressAfterRegrowPatch
{
    private static void Postfix(Grass __instance) => GrassPressService.ApplyGrass(__instance);
}
