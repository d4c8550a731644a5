/*
 * Keeps the local player from sliding while a chest is in use: horizontal velocity is cleared once
 * when a container opens, then again on every input update while a chest is set and its UI is
 * open.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

[HarmonyPatch(typeof(LootContainerInteract), nameof(LootContainerInteract.OpenContainer))]
internal static class ChestOpenMomentumPatch
{
    static void Postfix() => StopLocalHorizontalMotion();

    internal static void StopLocalHorizontalMotion()
    {
        var body = PlayerMovement.Instance?.GetRb();
        if (body == null) return;
        var velocity = body.velocity;
        // Only vertical speed survives, so (5, -2, 3) becomes (0, -2, 0) and a falling player
        // keeps falling.
        body.velocity = new Vector3(0f, velocity.y, 0f);
    }
}

[HarmonyPatch(typeof(OtherInput), nameof(OtherInput.Update))]
internal static class ChestUiMomentumPatch
{
    static void Postfix()
    {
        if (OtherInput.Instance?.currentChest == null || !OtherInput.Instance.OtherUiActive()) return;
        ChestOpenMomentumPatch.StopLocalHorizontalMotion();
    }
}
