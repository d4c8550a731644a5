/*
 * Replaces the lobby screen's Start so the difficulty picker offers a fourth option.
 */
using System;
using HarmonyLib;

namespace MuckReforged
{
    [HarmonyPatch(typeof(LobbySettings), "Start")]
    internal static class ImpossibleDifficultyUiPatch
    {
        static bool Prefix(LobbySettings __instance)
        {
            __instance.difficultySetting.AddSettings(1, new[] { "Easy", "Normal", "Gamer", "Impossible" });
            __instance.friendlyFireSetting.AddSettings(0, Enum.GetNames(typeof(GameSettings.FriendlyFire)));
            __instance.gamemodeSetting.AddSettings(0, Enum.GetNames(typeof(GameSettings.GameMode)));
            // Returning false makes Harmony skip the original Start, so these three settings are
            // filled only here.
            return false;
        }
    }
}
