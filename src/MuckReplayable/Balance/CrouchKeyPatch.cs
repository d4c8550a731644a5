/*
 * After the game reads input each frame, the C key alone sets crouching, and the full input is
 * sent to movement again so that value replaces the one the original call used.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    [HarmonyPatch(typeof(PlayerInput), "MyInput")]
    internal static class CrouchKeyPatch
    {
        static void Postfix(PlayerInput __instance)
        {
            // Skipped while another UI is open, so the original input stays in effect.
            if (__instance == null || PlayerMovement.Instance == null || OtherInput.Instance == null || OtherInput.Instance.OtherUiActive()) return;
            bool crouching = Input.GetKey(KeyCode.C);
            Traverse.Create(__instance).Property("crouching").SetValue(crouching);
            PlayerMovement.Instance.SetInput(__instance.GetAxisInput(), crouching, Input.GetKey(InputManager.jump), Input.GetKey(InputManager.sprint));
        }
    }
}
