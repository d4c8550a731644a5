/*
 * Turns some shrines into Epic Totems and routes their logic to EpicTotemController. After SetId
 * or Start, a deterministic hash of shrine id and world seed picks which shrines get a controller.
 * For those shrines, server interaction goes to BeginServer. StartShrine restarts the light check
 * on a fixed 0.5 s timer and passes the wave's mob ids, and each check runs CheckWave in place of
 * the game's code. Shrines without a controller keep the original behaviour.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

[HarmonyPatch(typeof(ShrineInteractable), "SetId")]
internal static class EpicTotemVisualPatch
{
    internal static void EnsureVisual(ShrineInteractable shrine)
    {
        if (shrine == null)
        {
            return;
        }

        int shrineId = shrine.GetId();
        if (shrineId <= 0)
        {
            return;
        }

        // The int product wraps under unchecked, it is widened to long for the seed term, and the
        // cast keeps the low 32 bits.
        uint hash = unchecked((uint)(shrineId * 747796405 + GameManager.GetSeed() * 2891336453L));
        // The xor-shift mixes high bits into low ones, and a remainder of 0 picks the shrine,
        // about 1 in 3 in an epic world and 1 in 8 otherwise. For shrine 1 and seed 0 the mixed
        // value is 747789095, which leaves 7 mod 8 and 2 mod 3, so no totem.
        if ((hash ^ (hash >> 16)) % (uint)(WorldModifierState.Active.EpicWorld ? 3 : 8) != 0)
        {
            return;
        }

        // An existing controller is reused because both SetId and Start call this method.
        EpicTotemController controller = shrine.GetComponent<EpicTotemController>() ??
            shrine.gameObject.AddComponent<EpicTotemController>();
        controller.Initialize(shrine);
    }

    private static void Postfix(ShrineInteractable __instance) => EnsureVisual(__instance);
}

[HarmonyPatch(typeof(ShrineInteractable), "Start")]
internal static class EpicTotemVisualStartPatch
{
    private static void Postfix(ShrineInteractable __instance) => EpicTotemVisualPatch.EnsureVisual(__instance);
}

[HarmonyPatch(typeof(ShrineInteractable), "ServerExecute")]
internal static class EpicTotemServerPatch
{
    private static bool Prefix(ShrineInteractable __instance, int fromClient)
    {
        EpicTotemController controller = __instance.GetComponent<EpicTotemController>();
        if (controller == null)
        {
            return true;
        }
        controller.BeginServer(fromClient);
        // Returning false skips the game's ServerExecute for totem shrines.
        return false;
    }
}

[HarmonyPatch(typeof(ShrineInteractable), "StartShrine")]
internal static class EpicTotemWaveSyncPatch
{
    private static void Prefix(ShrineInteractable __instance)
    {
        if (__instance.GetComponent<EpicTotemController>() != null)
        {
            // Stops any earlier CheckLights repeat before the original StartShrine runs.
            __instance.CancelInvoke("CheckLights");
        }
    }

    private static void Postfix(ShrineInteractable __instance, int[] mobIds)
    {
        EpicTotemController controller = __instance.GetComponent<EpicTotemController>();
        if (controller == null)
        {
            return;
        }
        // Cancels again so that only the 0.5 s repeat set up here stays active.
        __instance.CancelInvoke("CheckLights");
        __instance.InvokeRepeating("CheckLights", 0.5f, 0.5f);
        controller.ReceiveWave(mobIds);
    }
}

[HarmonyPatch(typeof(ShrineInteractable), "CheckLights")]
internal static class EpicTotemCheckPatch
{
    private static bool Prefix(ShrineInteractable __instance)
    {
        EpicTotemController controller = __instance.GetComponent<EpicTotemController>();
        if (controller == null)
        {
            return true;
        }
        controller.CheckWave();
        return false;
    }
}
