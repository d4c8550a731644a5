/*
 * After the game spawns a grave for a player, this finds that grave through the player's graveId
 * and halves the revive time left on its GraveInteract child. The halved time is rounded to an
 * integer.
 */
using UnityEngine;

namespace MuckReforged
{
    [HarmonyLib.HarmonyPatch(typeof(GameManager), "SpawnGrave")]
    internal static class FasterIntegerRevivePatch
    {
        static void Postfix(int playerId)
        {
            if (GameManager.players == null || !GameManager.players.TryGetValue(playerId, out PlayerManager player) || player == null || player.graveId < 0) return;
            if (ResourceManager.Instance?.list == null || !ResourceManager.Instance.list.TryGetValue(player.graveId, out GameObject grave) || grave == null) return;
            var interaction = grave.GetComponentInChildren<GraveInteract>();
            // Example: timeLeft 15 gives 7.5, which RoundToInt turns into 8. Max stops the result
            // from going below zero.
            if (interaction != null) interaction.SetTime(Mathf.Max(0, Mathf.RoundToInt(interaction.timeLeft * .5f)));
        }
    }
}
