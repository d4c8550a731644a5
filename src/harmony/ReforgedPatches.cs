/*
 * Adds Harmony prefixes that act only while WorldExpansionVisualAudit.Enabled is true; otherwise
 * each returns true and the patched method runs unchanged. While enabled, settings updates are
 * replaced with a 1280x720 window, windowed mode, and zero listener volume. Saving and the
 * achievement start call are skipped, and achievements report unavailable.
 */
using HarmonyLib;
using MuckReforged;
using UnityEngine;
#pragma warning disable CS0612, CS0618

namespace MuckReforged
{
    [HarmonyPatch(typeof(CurrentSettings), "UpdateResolution")]
    internal static class WorldAuditWindowedResolution
    {
        private static bool Prefix()
        {
            if (!WorldExpansionVisualAudit.Enabled) return true;
            Screen.SetResolution(1280, 720, false);
            // Returning false from a Harmony prefix skips the original, so the stored resolution
            // setting is not applied.
            return false;
        }
    }

    [HarmonyPatch(typeof(CurrentSettings), "UpdateFullscreen")]
    internal static class WorldAuditNoFullscreen
    {
        private static bool Prefix()
        {
            if (!WorldExpansionVisualAudit.Enabled) return true;
            Screen.fullScreen = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CurrentSettings), "UpdateFullscreenMode")]
    internal static class WorldAuditWindowedMode
    {
        private static bool Prefix()
        {
            if (!WorldExpansionVisualAudit.Enabled) return true;
            Screen.fullScreenMode = FullScreenMode.Windowed;
            return false;
        }
    }

    [HarmonyPatch(typeof(CurrentSettings), "UpdateVolume")]
    internal static class WorldAuditMutedAudio
    {
        private static bool Prefix()
        {
            if (!WorldExpansionVisualAudit.Enabled) return true;
            AudioListener.volume = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(SaveManager), "Save")]
    internal static class WorldAuditNoPreferenceWrites
    {
        /// <summary>
        /// The negated flag skips saving whenever the audit is enabled.
        /// </summary>
        private static bool Prefix() { return !WorldExpansionVisualAudit.Enabled; }
    }

    [HarmonyPatch(typeof(AchievementManager), "GameStarted")]
    internal static class WorldAuditNoSteamStartupStat
    {
        private static bool Prefix() { return !WorldExpansionVisualAudit.Enabled; }
    }

    [HarmonyPatch(typeof(AchievementManager), "CanUseAchievements")]
    internal static class WorldAuditNoSteamAchievements
    {
        /// <summary>
        /// Setting __result and returning false makes callers see achievements as unusable without
        /// running the original check.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!WorldExpansionVisualAudit.Enabled) return true;
            __result = false;
            return false;
        }
    }
}
