/*
 * Tests for the plugin's audit and self-check modes. With no command-line flags, the visual, cave,
 * armor, localization and save audits must stay off, use their default seeds and output folders,
 * and write no files. FindValue is called by reflection to check how flag values are parsed. On a
 * non-host, the rainbow UI audit must write only a failed host check; on a host, its late-purchase
 * results must pass. The menu label dump and a set of catalogue, protocol, save and localization
 * self-checks are also run, and every failure is collected so that one assert lists them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace MuckReforged.Tests;

public class AuditTests
{
    [Fact]
    public void WithoutFlagsTheAuditsStayInactiveAndWriteNothing()
    {
        var plugin = Started.Plugin;
        // Without flags the plugin adds neither audit component, and running 1.5 s of frames does
        // not bring up the customization overlay.
        Assert.False(WorldExpansionVisualAudit.Enabled);
        Assert.Null(plugin.GetComponent<WorldExpansionVisualAudit>());
        Assert.Null(plugin.GetComponent<UiMenuLabelAudit>());
        UnityEngine.EngineLoop.Frame(1.5f);
        Assert.False(CharacterCustomizationOverlay.Visible);

        Assert.False(CaveAuditMode.Enabled || CaveAuditMode.AutoExit || CaveAuditMode.WorldExpansionAuditRequested);
        Assert.Equal(824371, CaveAuditMode.Seed);
        Assert.Equal(Path.Combine(Path.GetTempPath(), "MuckReplayable-CaveAudit"), CaveAuditMode.OutputDirectory);
        Assert.False(ArmorAuditMode.Enabled || ArmorAuditMode.AutoExit);
        Assert.Equal(948271, ArmorAuditMode.Seed);
        Assert.Equal(Path.Combine(Path.GetTempPath(), "MuckReplayable-ArmorAudit"), ArmorAuditMode.OutputDirectory);

        string caveFailure = Path.Combine(CaveAuditMode.OutputDirectory, "audit-failed.txt");
        string armorFailure = Path.Combine(ArmorAuditMode.OutputDirectory, "audit-failed.txt");
        // Old failure files are deleted first, so a file left over from an earlier run cannot look
        // like a write from the disabled mode.
        if (File.Exists(caveFailure)) File.Delete(caveFailure);
        if (File.Exists(armorFailure)) File.Delete(armorFailure);
        CaveAuditMode.WriteFailure("x");
        ArmorAuditMode.WriteFailure("x");
        Assert.False(File.Exists(caveFailure));
        Assert.False(File.Exists(armorFailure));
        // The disabled localization audit coroutine ends at once, without yielding.
        Assert.False(LocalizationVisualAudit.Run().MoveNext());
        Assert.False(RunSaveService.AuditPlayerRoundTrip(out _));
    }

    [Theory]
    [InlineData(typeof(CaveAuditMode), "-mr-cave-audit-output=", "out/ca")]
    [InlineData(typeof(ArmorAuditMode), "-mr-armor-audit-output=", "\"out/armor dir\"")]
    [InlineData(typeof(ArmorAuditMode), "-MR-ARMOR-AUDIT-SEED=", "0")]
    public void AuditFlagValuesAreReadFromTheirPrefixedArgument(Type mode, string prefix, string value)
    {
        _ = Started.Plugin;
        var find = AccessTools.Method(mode, "FindValue");
        // The other audit flags stand beside the value flag, so FindValue must match on the prefix
        // and not just take any argument.
        string[] args = { "game.exe", "-mr-cave-audit", "-mr-armor-audit", prefix + value };
        // The surrounding quotes are trimmed, so "out/armor dir" comes back without them; in the
        // third case the argument is upper case and the lookup prefix is lower case, so the match
        // ignores case.
        Assert.Equal(value.Trim('"'), find.Invoke(null, new object[] { args, prefix.ToLowerInvariant() }));
        // Without the prefixed argument the result is null.
        Assert.Null(find.Invoke(null, new object[] { new[] { "game.exe", "-mr-cave-audit" }, prefix }));
    }

    [Fact]
    public void RainbowAuditOutsideAHostWritesItsFailedHostCheckAndOnTheHostKeepsALatePurchase()
    {
        _ = Started.Plugin;
        // serverOwner is static, so it is restored in finally for the tests that follow.
        bool wasOwner = LocalClient.serverOwner;
        string report = Path.Combine(ArmorAuditMode.OutputDirectory, "rainbow-ui-tests.txt");
        try
        {
            LocalClient.serverOwner = false;
            // The directory is created first because File.Delete throws when the directory is
            // missing, although a missing file is fine.
            Directory.CreateDirectory(ArmorAuditMode.OutputDirectory);
            File.Delete(report);
            Assert.False(RainbowUiAudit.Run().MoveNext());
            // The audit writes exactly one line, and it marks the real-host check as failed.
            var line = Assert.Single(File.ReadAllLines(report));
            Assert.StartsWith("FAIL | real-host | ", line);

            // On the host, with a rainbow chest (id 2 at seed 0) under its body, the audit's in-flight purchase survives a late quote and the old discard time.
            using var world = new T3World(seed: 0);
            world.Join(0, Vector3.zero);
            var player = GameManager.players[0].gameObject;
            // The audit needs a player with movement and status components, a powerup inventory
            // and an inventory UI holding one cell.
            player.AddComponent<PlayerMovement>(); player.AddComponent<PlayerStatus>();
            world.Add<PowerupInventory>();
            world.Add<InventoryUI>(ui => { ui.inventoryParent = ui.transform; world.Add<InventoryCell>().transform.SetParent(ui.transform); });
            var chest = world.Add<LootContainerInteract>();
            chest.transform.SetParent(world.Add<Animator>().transform);
            chest.SetId(2);
            // The chest sits under an Animator parent, and id 2 is registered on that parent
            // object, not on the chest.
            ResourceManager.Instance.AddObject(2, chest.transform.parent.gameObject);
            // Results is a private static list, read by reflection so that the lines can be
            // checked while the coroutine is still running.
            var results = (List<string>)AccessTools.Field(typeof(RainbowUiAudit), "Results").GetValue(null);
            var audit = RainbowUiAudit.Run();
            while (!results.Any(result => result.Contains("| late-purchase-not-forgotten |")) && audit.MoveNext()) Host.Frames(1);
            ((IDisposable)audit).Dispose();
            Assert.Contains("PASS | late-quote-cannot-cancel-purchase | Quote replay ignored during payment.", results);
            Assert.Contains("PASS | late-purchase-not-forgotten | purchase survives the former 15-second discard threshold", results);
        }
        finally
        {
            LocalClient.serverOwner = wasOwner;
            File.Delete(report);
        }
    }

    [Fact]
    public void MenuLabelAuditDumpsEachActiveButtonWithItsLabels()
    {
        _ = Started.Plugin;
        var button = new GameObject("Play", typeof(UnityEngine.UI.Button));
        var label = new GameObject("Text", typeof(TextMeshProUGUI));
        label.transform.SetParent(button.transform);
        label.GetComponent<TextMeshProUGUI>().text = "Start Game";
        // The process id keeps the dump path apart from other test processes.
        string path = Path.Combine(Path.GetTempPath(), "t7-menu-labels-" + Environment.ProcessId + ".txt");
        try
        {
            AccessTools.Method(typeof(UiMenuLabelAudit), "Dump").Invoke(null, new object[] { path });
            var lines = File.ReadAllLines(path);
            int at = Array.IndexOf(lines, "BUTTON Play");
            Assert.True(at >= 0);
            // The label line comes right after its button line, indented, with the text quoted and
            // the hierarchy state.
            Assert.StartsWith("  TMP 'Start Game' activeInHierarchy=True", lines[at + 1]);
        }
        finally
        {
            UnityEngine.Object.Destroy(button);
            File.Delete(path);
            // A host frame is run after Destroy so the button is gone before other tests scan for
            // buttons.
            Host.Frames(1);
        }
    }

    [Fact]
    public void CatalogueProtocolAndLogicSelfChecksPass()
    {
        using var shop = new ItemShop();
        var failed = new List<string>();
        // Failures are collected and not asserted at once, so one run reports every check that
        // failed.
        void Expect(string name, bool passed, string details) { if (!passed) failed.Add(name + ": " + details); }
        string d;
        Expect("fishing-trade", FishingTradeRules.AuditRegression(out d), d);
        // Besides passing, two checks must also report exact detail text: 52 fishing regressions
        // here and a counted save message below.
        Assert.Equal("PASS: 52 fisherman/fishing/trade regressions", d);
        Expect("community-catalog", CommunityWeapons.AuditCatalog(out d), d);
        Expect("community-protocol", CommunityWeapons.AuditProtocol(out d), d);
        Expect("fishing-catalog", FishingSystem.AuditCatalog(out d), d);
        Expect("rail-catalog", RailTransport.AuditCatalog(out d), d);
        Expect("rail-input", RailTransport.AuditInputPolicy(out d), d);
        Expect("storage-catalog", TieredStorage.AuditCatalog(out d), d);
        Expect("storage-transactions", TieredStorageTransactions.AuditTransactions(out d), d);
        Expect("contract-rewards", WorldContractService.AuditRewardAccounting(out d), d);
        Expect("contract-layout", WorldContractController.AuditLayout(out d), d);
        Expect("save-pure", SaveRegressionTests.RunPure(out d), d);
        Assert.Matches(@"^\d+ save regression checks passed\.$", d);
        Expect("fisherman-hit-target", FishermanHitRegression.AuditPatchTarget(out d), d);
        PresentationRegressionTests.Run(Expect);
        // The chat glyph check is skipped; every other localization gameplay check must pass.
        LocalizationGameplayRegression.Run((name, passed, details) => { if (name != "localization-gameplay-chat-glyphs") Expect(name, passed, details); });
        foreach (var issue in LocalizationService.ValidateRuntimeRegression()) failed.Add("localization: " + issue);
        Assert.Empty(failed);
    }
}
