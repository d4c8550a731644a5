/*
 * Starts the shared plugin and checks that it registered itself as the static instance, loaded its
 * settings, applied every Harmony patch class in its assembly, and attached its runtime components
 * to its own game object.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MuckReforged.Tests;

public class StartTests
{
    [Fact]
    public void PluginAppliesEveryPatchAndAddsItsComponents()
    {
        var plugin = Started.Plugin;
        Assert.Same(plugin, Plugin.Instance);
        Assert.NotNull(Plugin.Settings);
        // Collects the declaring type of each prefix, postfix, transpiler and finalizer that
        // Harmony reports as applied, across all patched methods in the process.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        // Classes holding a reverse patch are left out because a reverse patch copies a method
        // instead of attaching to one, so it never shows in the applied set. The count floor
        // catches a scan that finds almost nothing.
        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(type => type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0
            && !type.GetMethods(AccessTools.all).Any(method => method.IsDefined(typeof(HarmonyReversePatch), false))).ToArray();
        Assert.True(patchClasses.Length > 370);
        Assert.Empty(patchClasses.Where(type => !applied.Contains(type)).Select(type => type.FullName));
        foreach (var type in new[] { typeof(ReforgedRuntime), typeof(ReplayableEventController), typeof(BloodMoonWarningOverlay), typeof(RunStatisticsOverlay),
            typeof(CharacterAppearanceController), typeof(SleepController), typeof(TerrainSafetyController), typeof(ThirdPersonController),
            typeof(VictoryContinuationController), typeof(LanguageSettingsOverlayHost), typeof(LodDistanceService), typeof(RainbowChestController),
            typeof(BiomeEquipmentController), typeof(EpicBattleTotemMapWatcher), typeof(ModListOverlay), typeof(WorldContractController),
            typeof(CustomizationAuditLauncher), typeof(ProximityVoice), typeof(FishingController), typeof(AquaticLife), typeof(FishermanTrader) })
            Assert.True(plugin.gameObject.GetComponent(type) != null, type.Name);
    }
}
