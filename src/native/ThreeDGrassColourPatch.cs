/*
 * Adds a Harmony postfix to DrawGrass.Awake that receives each grass instance after it wakes.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

[HarmonyPatch(typeof(DrawGrass), nameof(DrawGrass.Awake))]
internal static class ThreeDGrassColourPatch
{
    private static void Postfix(DrawGrass __instance)
    {
        if (__instance == null) return;
    }
}
