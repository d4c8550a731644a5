/*
 * Uses Harmony hooks to apply mythical artifacts to chests, tooltips and the powerup bar, and
 * registers this mod's custom client packets. MythicalArtifactService.ConfigureChest runs after
 * both SetId and Start. The tooltip prefix replaces the game's text whenever a powerup and the
 * info panel exist. Reset runs after the server sets up its packets, and ResetLocal runs at the
 * start of GameManager.Awake. The client adds four packet handlers once its own data is set up.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged;

[HarmonyPatch(typeof(LootContainerInteract), "SetId")]
internal static class MythicalChestConfigurePatch
{
    /// <summary>
    /// ConfigureChest runs after the chest gets its id, and the Start postfix below calls it again.
    /// </summary>
    private static void Postfix(LootContainerInteract __instance) => MythicalArtifactService.ConfigureChest(__instance);
}

[HarmonyPatch(typeof(LootContainerInteract), "Start")]
internal static class MythicalChestStartPatch
{
    private static void Postfix(LootContainerInteract __instance) => MythicalArtifactService.ConfigureChest(__instance);
}

[HarmonyPatch(typeof(PowerupInfo), "OnPointerEnter")]
internal static class MythicalPowerupTooltipPatch
{
    private static bool Prefix(PowerupInfo __instance)
    {
        Powerup powerup = __instance?.powerup;
        // With no powerup or no info panel, returning true lets the game's own tooltip run.
        if (powerup == null || ItemInfo.Instance == null) return true;
        int stacks = ArtifactChoiceService.CurrentStacks(powerup.id);
        bool mythical = MythicalArtifactService.Count(powerup.id) > 0;
        bool korean = LocalizationService.CurrentCode == "ko";
        string name = mythical
            ? $"<color=#ff2020>{(korean ? "신화" : "MYTHICAL")}</color> {MythicalArtifactService.DisplayName(powerup.name)}"
            : KoreanContentLocalization.ArtifactName(powerup.name);
        string effect = mythical
            ? MythicalArtifactService.Description(powerup.name)
            : KoreanContentLocalization.ArtifactEffectSummary(ArtifactEffectFormatter.Describe(powerup.name, stacks, 1));
        // The mythical effect text is built from the mythical count, not the regular stack count.
        if (mythical) effect = MythicalArtifactService.DescriptionForStacks(powerup.name, MythicalArtifactService.Count(powerup.id), 1);
        // The stacks line shows the mythical count for mythical artifacts and the regular stack
        // count otherwise.
        ItemInfo.Instance.SetText($"{name}\n<size=50%><i>{(korean ? "중첩: " : "Stacks: ")}{(mythical ? MythicalArtifactService.Count(powerup.id) : stacks)}\n{effect}\n{ArtifactEffectFormatter.Description(powerup.name, powerup.description)}</i></size>", true);
        // Returning false skips the original OnPointerEnter, so it cannot overwrite this text.
        return false;
    }
}

[HarmonyPatch(typeof(PowerupUI), "AddPowerup")]
internal static class MythicalPowerupUiRefreshPatch
{
    private static void Postfix(int powerupId)
    {
        if (MythicalArtifactService.Count(powerupId) > 0)
        {
            MythicalArtifactService.RefreshPowerupEntry(powerupId);
        }
    }
}


[HarmonyPatch(typeof(Server), "InitializeServerPackets")]
internal static class MythicalPacketServerResetPatch
{
    private static void Postfix() => MythicalArtifactService.Reset();
}

[HarmonyPatch(typeof(GameManager), "Awake")]
internal static class MythicalLocalCountsResetPatch
{
    /// <summary>
    /// Priority.First puts this prefix ahead of other GameManager.Awake prefixes.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix() => MythicalArtifactService.ResetLocal();
}

[HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
internal static class MythicalPacketRegistrationPatch
{
    private static void Postfix()
    {
        // Assigning by index replaces any earlier handler registered for the same id.
        if (LocalClient.packetHandlers != null)
        {
            LocalClient.packetHandlers[MythicalArtifactService.DropSyncPacketId] = MythicalArtifactService.ReceiveDrop;
            LocalClient.packetHandlers[EpicTotemNetwork.SnapshotPacketId] = EpicTotemNetwork.ReceiveSnapshot;
            LocalClient.packetHandlers[GolitahCacheNetwork.SpawnPacketId] = GolitahCacheNetwork.ReceiveSpawn;
            LocalClient.packetHandlers[GolitahCacheNetwork.CampChestPacketId] = GolitahCacheNetwork.ReceivePowerupSpawn;
        }
    }
}
