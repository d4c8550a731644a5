/*
 * Holds six on/off world modifiers, packs them into an int bit mask and back, and builds a
 * localized comma-separated list of the enabled ones.
 */
using System;
using System.Collections.Generic;

namespace MuckReforged;

[Serializable]
public sealed class WorldModifierSettings
{
    public bool InfiniteCoins { get; set; }
    public bool FriendlyVillagers { get; set; }
    public bool ResourceBounty { get; set; }
    public bool IndestructibleBuilds { get; set; }
    public bool NoHunger { get; set; }
    public bool EpicWorld { get; set; }

    /// <summary>
    /// Clone round-trips through the mask, so it copies exactly these six flags.
    /// </summary>
    public WorldModifierSettings Clone() => FromMask(ToMask());

    /// <summary>
    /// The bits are 1 to 32 in declaration order, so InfiniteCoins with NoHunger gives 1 | 16 = 17.
    /// </summary>
    public int ToMask()
        => (InfiniteCoins ? 1 : 0) | (FriendlyVillagers ? 2 : 0) | (ResourceBounty ? 4 : 0)
        | (IndestructibleBuilds ? 8 : 0) | (NoHunger ? 16 : 0) | (EpicWorld ? 32 : 0);

    /// <summary>
    /// Bits above 32 are ignored.
    /// </summary>
    public static WorldModifierSettings FromMask(int mask) => new()
    {
        InfiniteCoins = (mask & 1) != 0,
        FriendlyVillagers = (mask & 2) != 0,
        ResourceBounty = (mask & 4) != 0,
        IndestructibleBuilds = (mask & 8) != 0,
        NoHunger = (mask & 16) != 0,
        EpicWorld = (mask & 32) != 0
    };

    public string Summary()
    {
        var names = new List<string>();
        if (InfiniteCoins) names.Add(LocalizationService.Ui("mod_infinite_coins"));
        if (FriendlyVillagers) names.Add(LocalizationService.Ui("mod_friendly_villagers"));
        if (ResourceBounty) names.Add(LocalizationService.Ui("mod_resource_bounty"));
        if (IndestructibleBuilds) names.Add(LocalizationService.Ui("mod_protected_builds"));
        if (NoHunger) names.Add(LocalizationService.Ui("mod_no_hunger"));
        if (EpicWorld) names.Add(LocalizationService.Ui("mod_epic_world"));
        // When no flag is set, the localized none option is returned instead of an empty string.
        return names.Count == 0 ? LocalizationService.Ui("option_none") : string.Join(", ", names);
    }
}
