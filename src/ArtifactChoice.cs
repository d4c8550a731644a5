/*
 * Replaces the ordinary loot-chest reward with a three-artifact choice on the host and builds the
 * before/after text for each artifact's effect. Two Harmony prefixes, one on the chest's own
 * ServerExecute and one on the ItemInteract packet handler, follow the same path: check that the
 * chest may be opened, register an offer with ArtifactChoiceService, record mythical chest opens,
 * and show ArtifactChoiceOverlay when the opener is the host. If the offer cannot be registered,
 * both prefixes let the vanilla reward run instead. ArtifactEffectFormatter turns ArtifactBalance
 * values into preview strings for the current and next stack count.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

internal static class ArtifactEffectFormatter
{
    /// <summary>
    /// A null from the localization lookup becomes an empty string, so callers can concatenate the
    /// result without a null check.
    /// </summary>
    internal static string DisplayName(string name) => KoreanContentLocalization.ArtifactName(name) ?? string.Empty;
    internal static string Description(string name, string original) => KoreanContentLocalization.ArtifactDescription(name, original) ?? string.Empty;

    /// <summary>
    /// Returns one or two lines comparing the effect at the current stack count with the count
    /// after picking the artifact up. Names without a case fall back to a generic localized stack
    /// line.
    /// </summary>
    internal static string Describe(string name, int current, int gain = 1)
    {
        // A gain of zero or less still counts as one stack, so the preview always moves forward;
        // for example, current 2 with gain 0 gives next 3.
        int next = current + Mathf.Max(1, gain);
        switch (name)
        {
            // BonusHp is shown added to a base of 100, so the text reads as total max HP rather
            // than as the bonus alone.
            case "Red Pill": return $"Max HP: {100 + ArtifactBalance.BonusHp(current)} → {100 + ArtifactBalance.BonusHp(next)} (10/stack, max 50)";
            case "Blue Pill": return $"Shield: {ArtifactBalance.BonusShield(current)} → {ArtifactBalance.BonusShield(next)} (10/stack, max 50)";
            case "Dumbbell": return Bonus("Base damage", ArtifactBalance.Dumbbell(current), ArtifactBalance.Dumbbell(next));
            case "Peanut Butter": return Bonus("Stamina efficiency", ArtifactBalance.Stamina(current), ArtifactBalance.Stamina(next));
            case "Broccoli": return Percent("Health regen", ArtifactBalance.Healing(current), ArtifactBalance.Healing(next)) + " (0.5%/stack, max 20%)";
            // The per-kill HP cap is derived as 25 per stack here, not read from ArtifactBalance;
            // for example, current 2 gives "cap 50 → 75".
            case "Dracula": return $"+1 max HP per kill · cap {current * 25} → {next * 25}";
            case "Janniks Frog": return $"Extra jumps: {current} → {next}";
            case "Berserk": return Bonus("Damage at 1 HP", ArtifactBalance.Berserk(current, 1f), ArtifactBalance.Berserk(next, 1f));
            case "Crimson Dagger": return Percent("Lifesteal", ArtifactBalance.Lifesteal(current, MythicalArtifactService.HasFang(null)), ArtifactBalance.Lifesteal(next, MythicalArtifactService.HasFang(null)));
            case "Horseshoe": return Percent("Critical chance", ArtifactBalance.Crit(current), ArtifactBalance.Crit(next));
            case "Orange Juice": return Bonus("Attack speed", ArtifactBalance.AttackSpeed(current), ArtifactBalance.AttackSpeed(next)) + " (5%/stack; cap 300%)";
            case "Sneaker": return Bonus("Move speed", ArtifactBalance.Speed(current), ArtifactBalance.Speed(next)) + " (5%/stack; cap 200%)";
            case "Piggybank": return Bonus("Bonus loot", ArtifactBalance.Loot(current), ArtifactBalance.Loot(next)) + " (first +20%, then +10%; cap 200%)";
            case "Checkered Shirt": return Bonus("Resource yield", ArtifactBalance.Resource(current), ArtifactBalance.Resource(next));
            // Hunger returns the remaining drain factor, so it is inverted to show a reduction; a
            // factor of 0.8 is shown as 20%.
            case "Spooo Bean": return Percent("Hunger drain reduction", 1f - ArtifactBalance.Hunger(current), 1f - ArtifactBalance.Hunger(next));
            // The duration shown is only the one for the next stack count, with no before value.
            case "Juice": return Bonus("Attack speed", ArtifactBalance.Juice(current), ArtifactBalance.Juice(next)) + $" for {ArtifactBalance.JuiceDuration(next):0.#} sec";
            case "Robin Hood Hat": return Bonus("Ranged damage", ArtifactBalance.Robin(current), ArtifactBalance.Robin(next));
            case "Jetpack": return Bonus("Jump height", ArtifactBalance.Jump(current), ArtifactBalance.Jump(next));
            case "Wings of Glory": return Bonus("Falling attack damage", ArtifactBalance.Wings(current), ArtifactBalance.Wings(next));
            case "Bulldozer": return Percent("Knockback chance", ArtifactBalance.KnockbackChance(current), ArtifactBalance.KnockbackChance(next));
            case "Adrenaline": return Value("Low-HP stat multiplier", ArtifactBalance.Adrenaline(current), ArtifactBalance.Adrenaline(next), "x");
            case "Enforcer": return Bonus("Damage at full momentum", ArtifactBalance.Enforcer(current, 22f), ArtifactBalance.Enforcer(next, 22f));
            case "Danis Milk": return Value("Defense", ArtifactBalance.Defense(current), ArtifactBalance.Defense(next), "");
            // Two separate stats, chance and damage multiplier, are joined with a newline into a
            // two-line description.
            case "Sniper Scope": return Percent("Chunky chance", ArtifactBalance.SniperChance(current), ArtifactBalance.SniperChance(next)) + " (1%/stack, max 10%)\n" + Value("Snipe damage", ArtifactBalance.SniperDamage(current), ArtifactBalance.SniperDamage(next), "x");
            case "Knuts Hammer": return Percent("Lightning chance", ArtifactBalance.LightningChance(current), ArtifactBalance.LightningChance(next)) + "\n" + Value("Lightning damage", ArtifactBalance.LightningDamage(current), ArtifactBalance.LightningDamage(next), "x");
            default: return LocalizationService.Ui("ui_effect_stack", current, next);
        }
    }

    /// <summary>
    /// Multipliers are shown as percent over 1.0 and floored at zero; for example, 1.25 → 1.4 reads
    /// "+25% → +40%", and a value below 1 shows as +0%.
    /// </summary>
    private static string Bonus(string label, float before, float after) => $"{label}: +{Mathf.Max(0f, before - 1f) * 100f:0.#}% → +{Mathf.Max(0f, after - 1f) * 100f:0.#}%";
    /// <summary>
    /// Takes fractions, not multipliers; 0.05 is shown as "5%".
    /// </summary>
    private static string Percent(string label, float before, float after) => $"{label}: {before * 100f:0.#}% → {after * 100f:0.#}%";
    /// <summary>
    /// Prints the raw values to two decimals with an optional suffix, for example "1.5x → 1.75x".
    /// </summary>
    private static string Value(string label, float before, float after, string suffix = "") => $"{label}: {before:0.##}{suffix} → {after:0.##}{suffix}";
}

[HarmonyPatch(typeof(LootContainerInteract), nameof(LootContainerInteract.ServerExecute))]
internal static class ThreeChoiceArtifactServerPatch
{
    /// <summary>
    /// A return of true lets vanilla ServerExecute hand out its normal reward. A return of false
    /// suppresses it because the choice overlay now owns the reward. Only the host takes the new
    /// path.
    /// </summary>
    private static bool Prefix(LootContainerInteract __instance, int fromClient)
    {
        if (!LocalClient.serverOwner) return true;
        // A chest that may not be opened by this client gets no reward at all, not even the
        // vanilla one.
        if (!ArtifactChoiceService.CanOpen(__instance, fromClient)) return false;
        if (!ArtifactChoiceService.RegisterServerOffer(__instance, fromClient))
        {
            Plugin.Log.LogWarning($"Artifact choice unavailable for chest {__instance?.GetId()}; using vanilla reward fallback.");
            return true;
        }
        // Chests carrying FreeMythicalChestMarker do not count toward the mythical-chest
        // achievement.
        if (MythicalArtifactService.IsMythicalChest(__instance) && __instance.GetComponent<FreeMythicalChestMarker>() == null)
            ReplayableAchievementService.RecordMythicalChestOpened();
        // The overlay is shown locally only when the opener is the host's own client. Other
        // clients are not handled here.
        if (LocalClient.instance != null && fromClient == LocalClient.instance.myId) ArtifactChoiceOverlay.Show(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.ItemInteract))]
internal static class ThreeChoiceArtifactItemInteractPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(int fromClient, Packet packet)
    {
        // Any case this prefix cannot handle, such as non-host, missing packet or missing resource
        // list, goes to the vanilla handler unchanged.
        if (!LocalClient.serverOwner || packet == null || ResourceManager.Instance?.list == null) return true;
        int resourceId;
        // A packet that cannot be read is left for the vanilla handler, not dropped.
        try { resourceId = packet.ReadInt(false); } catch { return true; }
        // Interactions with resources that are not chests pass straight through to vanilla.
        if (!ResourceManager.Instance.list.TryGetValue(resourceId, out GameObject resource) || resource == null) return true;
        LootContainerInteract chest = resource.GetComponentInChildren<LootContainerInteract>(true);
        if (chest == null) return true;
        // Rainbow chests are ignored by the vanilla handler as well as by this path. Nothing here
        // opens them.
        if (chest.GetComponent<RainbowChestMarker>() != null) return false;
        // Like the ServerExecute prefix, a refused chest yields no reward and no vanilla fallback.
        if (!ArtifactChoiceService.CanOpen(chest, fromClient)) return false;
        if (!ArtifactChoiceService.RegisterServerOffer(chest, fromClient))
        {
            Plugin.Log.LogWarning($"Artifact choice unavailable for chest {chest.GetId()}; using vanilla reward fallback.");
            return true;
        }
        if (MythicalArtifactService.IsMythicalChest(chest) && chest.GetComponent<FreeMythicalChestMarker>() == null)
            ReplayableAchievementService.RecordMythicalChestOpened(fromClient);
        if (fromClient == LocalClient.instance?.myId) ArtifactChoiceOverlay.Show(chest);

        // ItemInteract owns the entire chest reward. Do not run the vanilla
        // LootContainerInteract.ServerExecute before suppressing ItemInteract;
        // that vanilla method also resolves LocalExecute/AllExecute and can
        // execute the ordinary two-reward chest while the three-choice overlay
        // is open. LocalExecute exists only for the host's visible character;
        // AllExecute is the replicated server reward; PickupInteract closes the
        // chest animation for clients.
        if (fromClient == LocalClient.instance?.myId) chest.LocalExecute();
        chest.AllExecute();
        ServerSend.PickupInteract(fromClient, resourceId);
        // The chest counter is bumped here because the vanilla handler, which is skipped, is no
        // longer there to do it. TryGetValue leaves chests at 0 when the key is missing, so a
        // first chest stores 1.
        if (Server.clients != null && Server.clients.TryGetValue(fromClient, out Client opener) && opener?.player?.stats != null)
        {
            opener.player.stats.TryGetValue("Chests", out int chests);
            opener.player.stats["Chests"] = chests + 1;
        }
        return false;
    }
}

[HarmonyPatch(typeof(LootContainerInteract), nameof(LootContainerInteract.LocalExecute))]
internal static class ThreeChoiceArtifactUiPatch
{
    private static void Postfix(LootContainerInteract __instance) { }
}
