/*
 * Harmony patches change player and rendering behaviour while the local player is validated inside
 * the cave network. The Movement patch raises CaveMovementWaterContext.Active only for the local
 * player's movement step, and the biome prefix reads that flag to report water. The prior flag
 * value is restored afterwards, even when Movement throws. Other patches clear the underwater
 * result, refresh water visibility each frame, blend ambient light and fog by
 * CaveNetwork.VisualBlend, and silence underwater audio.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace MuckReforged
{
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.IsUnderWater))]
    internal static class CaveBreathingPatch
    {
        private static void Postfix(ref bool __result)
        {
            // Runs after the original, so the validated-inside state overrides whatever underwater
            // result the game computed.
            if (CaveNetwork.IsLocalValidatedInside)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(WorldUtility), nameof(WorldUtility.WorldHeightToBiome))]
    internal static class CaveBiomePatch
    {
        private static bool Prefix(float height, ref TextureData.TerrainType __result)
        {
            // Returning true runs the original biome calculation unchanged; the flag is raised by
            // the Movement prefix below.
            if (!CaveMovementWaterContext.Active)
                return true;

            // Muck reads water from terrain height/biome, not from underwater FX.
            // Temporarily report the ordinary pond level while servicing a validated
            // local edge-pond request, then restore normal biome calculations.
            __result = TextureData.TerrainType.Water;
            // Returning false skips the original, so every height maps to Water while the flag is
            // set.
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), "Movement")]
    internal static class CaveMovementWaterPatch
    {
        private static void Prefix(PlayerMovement __instance, out bool __state)
        {
            // Keeps the prior flag in Harmony's per-call state so a re-entrant call restores what
            // was there instead of forcing it to false.
            __state = CaveMovementWaterContext.Active;
            CaveMovementWaterContext.Active = __instance == PlayerMovement.Instance
                                              && CaveNetwork.IsLocalValidatedInside;
        }

        private static void Postfix(bool __state) => CaveMovementWaterContext.Active = __state;

        /// <summary>
        /// Restores the flag even if Movement throws, so a failed frame does not leave later biome
        /// lookups reporting water; returning the exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            CaveMovementWaterContext.Active = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), "Update")]
    internal static class CaveWaterVisibilityPatch
    {
        private static void Postfix() => CaveNetwork.UpdateWaterVisibility();
    }

    [HarmonyPatch(typeof(DayCycle), "Update")]
    [HarmonyPriority(Priority.Last)]
    internal static class CaveSurfaceFogPatch
    {
        /// <summary>
        /// True while RenderSettings hold cave values; the previous fields then hold the settings
        /// captured on the first blended frame.
        /// </summary>
        private static bool overridden;
        private static Color previousAmbient;
        private static float previousAmbientIntensity;
        private static bool previousFog;
        private static Color previousFogColor;
        private static float previousFogDensity;
        private static FogMode previousFogMode;

        internal static void RestoreNow()
        {
            if (!overridden) return;
            RenderSettings.ambientLight = previousAmbient;
            RenderSettings.ambientIntensity = previousAmbientIntensity;
            RenderSettings.fog = previousFog;
            RenderSettings.fogColor = previousFogColor;
            RenderSettings.fogDensity = previousFogDensity;
            RenderSettings.fogMode = previousFogMode;
            overridden = false;
        }

        private static void Postfix(DayCycle __instance)
        {
            if (__instance == null) return;
            float blend = CaveNetwork.VisualBlend;
            // A near-zero blend counts as outside: the settings are restored once and then left
            // alone.
            if (blend <= 0.0001f)
            {
                if (overridden) RestoreNow();
                return;
            }
            // Snapshot only on the first blended frame, so later frames lerp from it rather than
            // from settings this postfix already overwrote.
            if (!overridden)
            {
                previousAmbient = RenderSettings.ambientLight;
                previousAmbientIntensity = RenderSettings.ambientIntensity;
                previousFog = RenderSettings.fog;
                previousFogColor = RenderSettings.fogColor;
                previousFogDensity = RenderSettings.fogDensity;
                previousFogMode = RenderSettings.fogMode;
                overridden = true;
            }

            RenderSettings.ambientLight = Color.Lerp(previousAmbient, new Color(.3f, .315f, .365f), blend);
            // Intensity only rises: at blend 1 it reaches max(previous, 0.68), e.g. 0.5 becomes
            // 0.68 while 0.9 stays 0.9.
            RenderSettings.ambientIntensity = Mathf.Lerp(previousAmbientIntensity, Mathf.Max(previousAmbientIntensity, .68f), blend);
            // Fog turns on once the blend passes 0.02, even if it was off before.
            RenderSettings.fog = previousFog || blend > .02f;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            // With fog previously off, density ramps from 0, e.g. blend 0.5 gives 0.00175.
            RenderSettings.fogDensity = Mathf.Lerp(previousFog ? previousFogDensity : 0f, .0035f, blend);
            RenderSettings.fogColor = Color.Lerp(previousFogColor, new Color(.115f, .125f, .155f), blend);
        }
    }

    [HarmonyPatch(typeof(PlayerStatus), "SlowUpdate")]
    internal static class CaveUnderwaterAudioPatch
    {
        private static bool Prefix(PlayerStatus __instance)
        {
            // Other players' statuses, and the local one outside caves, run the original
            // SlowUpdate.
            if (__instance != PlayerStatus.Instance || !CaveNetwork.IsLocalValidatedInside)
                return true;
            if (__instance.underwaterAudio != null)
            {
                __instance.underwaterAudio.Stop();
                __instance.underwaterAudio.enabled = false;
            }
            // Skipping the original suppresses all of SlowUpdate for the local player while
            // inside, not only the audio.
            return false;
        }
    }
}
