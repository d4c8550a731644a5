/*
 * Raises the player cap to 16 before the network controller's Awake runs.
 */
using HarmonyLib;

namespace MuckReforged
{
    [HarmonyPatch(typeof(NetworkController), "Awake")]
    internal static class SixteenPlayerNetworkPatch
    {
        /// <summary>
        /// Very high priority places this ahead of other prefixes with lower priority.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix() { NetworkController.maxPlayers = 16; SteamLobby.lobbySize = 16; }
    }
}
