/*
 * Checks the connected-cave feature, from its pure rules up to generated meshes and a boss reward.
 * It covers the plan helpers that gate and budget caves, a generation run with the release gate
 * switched on, the water surface clip, the Golitah kill rewards, and a curved tunnel built through
 * a private CaveNetwork method. CaveNetwork, Plugin and LocalClient hold static state that other
 * tests also see. Tests that flip a static flag or build scene objects therefore restore or
 * destroy them in finally blocks or through using scopes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MuckReforged.Tests;

public class CaveTests
{
    /// <summary>
    /// Only version 2 with caves enabled and a count of 4 is requested. Version 0 or 4, a disabled
    /// flag, and counts of 0 or 7 are each rejected, so both the version and the count are bounded.
    /// </summary>
    [Theory]
    [InlineData(2, true, 4, true)]
    [InlineData(0, true, 4, false)]
    [InlineData(4, true, 4, false)]
    [InlineData(3, false, 4, false)]
    [InlineData(3, true, 0, false)]
    [InlineData(3, true, 7, false)]
    public void CavesAreRequestedOnlyByExpandedSettings(int version, bool enabled, int count, bool requested)
        => Assert.Equal(requested, CaveExpansionPlan.Requested(version, enabled, count));

    [Fact]
    public void CaveBudgetsAndIdsFollowTheirRules()
    {
        // OreBudget(3, 100) must come out at exactly 180.
        Assert.Equal(180, CaveExpansionPlan.OreBudget(3, 100));
        // StableId(2, 5) must give this exact value; the same helper produces the Golitah
        // encounter id in the kill test below.
        Assert.Equal(0x53002005, CaveExpansionPlan.StableId(2, 5));
    }

    [Fact]
    public void SuspendedCavesFailTheWorldWithTheSafetyGateReason()
    {
        var settings = WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal);
        settings.EnableBiomes = false;
        using var world = new GeneratedWorld(settings);
        // The static suspension flag is cleared in finally, so an exception while driving the
        // routine cannot leave caves suspended for later tests.
        Plugin.ConnectedCavesSuspended = true;
        try { GeneratedWorld.Drive(world.Manager.GenerateWorldRoutine()); }
        finally { Plugin.ConnectedCavesSuspended = false; }
        // The same reason must reach the log, the save-block reason and the runtime failure flag,
        // and afterwards no point counts as inside a cave.
        Assert.Contains("Connected caves failed: Requested cave generation is suspended by the release safety gate.", world.Log());
        Assert.True(CaveNetwork.TryGetSaveBlockReason(out string reason));
        Assert.Equal("Connected caves: Failed; Requested cave generation is suspended by the release safety gate.", reason);
        Assert.True(WorldGenerationRuntime.Failed);
        Assert.False(CaveNetwork.IsInside(Vector3.zero));
    }

    [Fact]
    public void WaterApertureCutsAHoleOutOfTheSurface()
    {
        // Reading Started.Plugin makes sure the plugin has started before the clip code runs.
        _ = Started.Plugin;
        // A 10 by 10 quad in the XZ plane made of two triangles; a 2 by 2 hole is cut at (4, 4).
        var quad = new Mesh
        {
            vertices = new[] { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(0, 0, 10), new Vector3(10, 0, 10) },
            uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one },
            triangles = new[] { 0, 2, 1, 1, 2, 3 },
        };
        var frame = new GameObject("Water Frame");
        Mesh cut = CaveWaterSurfaceClip.Cut(quad, frame.transform, new List<Rect> { new Rect(4, 4, 2, 2) });
        UnityEngine.Object.DestroyImmediate(frame);

        Assert.Equal("Cave Dry-Land Water Apertures", cut.name);
        Vector3[] v = cut.vertices;
        int[] t = cut.triangles;
        float area = 0f;
        // Sums each triangle's XZ area with the cross-product formula and checks that no
        // triangle's centroid falls inside the hole.
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]], centroid = (a + b + c) / 3f;
            area += Mathf.Abs((b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z)) * .5f;
            Assert.False(centroid.x > 4f && centroid.x < 6f && centroid.z > 4f && centroid.z < 6f);
        }
        // 100 for the quad minus 4 for the hole leaves 96, so the hole is removed without losing
        // or doubling any other surface.
        Assert.Equal(96f, area, 3);
        // A null mesh yields null rather than an exception.
        Assert.Null(CaveWaterSurfaceClip.Cut(null, null, new List<Rect>()));
    }

    [Fact]
    public void GolitahKillDropsDayScaledCoinsAndTwoFreeChestsOnce()
    {
        using var world = new GeneratedWorld(WorldGenerationSettings.Legacy());
        // serverOwner is static, so it is saved and restored to keep the host role from leaking
        // into other tests.
        bool owner = LocalClient.serverOwner;
        LocalClient.serverOwner = true;
        try
        {
            // Coin is registered under id 9000 so the dropped stack can be found by name.
            var coin = ScriptableObject.CreateInstance<InventoryItem>();
            coin.name = "Coin"; coin.id = 9000;
            ItemManager.Instance.allItems[coin.id] = coin;
            world.Manager.currentDay = 5;
            // An active loot container tagged as a free powerup chest and registered with
            // ResourceManager, plus a second, inactive container.
            var camp = world.Add<LootContainerInteract>();
            camp.gameObject.AddComponent<FreePowerupChestMarker>();
            ResourceManager.Instance.AddObject(ResourceManager.Instance.GetNextId(), camp.gameObject);
            world.Add<LootContainerInteract>().gameObject.SetActive(false);
            var golitah = world.Add<Mob>();
            golitah.transform.position = new Vector3(10f, 5f, 20f);
            var hitable = golitah.gameObject.AddComponent<HitableMob>();
            golitah.gameObject.AddComponent<GolitahMarker>().EncounterId = CaveExpansionPlan.StableId(2, 0);

            hitable.OnKill(Vector3.zero);
            // GrantRewards is called again after the kill; the single coin stack below shows the
            // rewards are granted once.
            golitah.GetComponent<GolitahMarker>().GrantRewards();

            var coins = ItemManager.Instance.list.Values.Select(go => go.GetComponent<Item>()).Where(item => item?.item?.name == "Coin").ToArray();
            // On day 5 the drop is a single stack of 500 coins.
            Assert.Equal(500, Assert.Single(coins).item.amount);
            var chests = ResourceManager.Instance.list.Values.Where(go => go != null && go.name == "Golitah Free Mythical Chest")
                .Select(go => go.transform.position.x).OrderBy(x => x).ToArray();
            // The two chests sit 2.1 to either side of the kill position x = 10, at 7.9 and 12.1.
            Assert.Equal(new[] { 7.9f, 12.1f }, chests.Select(x => (float)System.Math.Round(x, 1)));
            // Every spawned chest must be one that MythicalArtifactService recognises as a
            // mythical chest.
            Assert.All(ResourceManager.Instance.list.Values.Where(go => go != null && go.name == "Golitah Free Mythical Chest"),
                go => Assert.True(MythicalArtifactService.IsMythicalChest(go.GetComponent<LootContainerInteract>())));
        }
        finally { LocalClient.serverOwner = owner; }
    }

    [Fact]
    public void CurvedTunnelCollidesOnlyWithItsWalkableFloor()
    {
        _ = Started.Plugin;
        var root = new GameObject("Curved tunnel test");
        try
        {
            // OreSlotCandidate is a private nested type, so the list of it is built by reflection
            // and passed to the private CreateCurvedTunnelMesh.
            var slots = Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(CaveNetwork).GetNestedType("OreSlotCandidate", BindingFlags.NonPublic)));
            // Six centres 8 apart along z at y = -100, swaying in x along a sine curve so the
            // tunnel bends.
            var centers = Enumerable.Range(0, 6).Select(i => new Vector3(Mathf.Sin(i * .4f) * 10f, -100f, i * 8f)).ToArray();
            AccessTools.Method(typeof(CaveNetwork), "CreateCurvedTunnelMesh").Invoke(null, new object[] { root.transform, "Test", centers, 8f, 6f, null, slots });
            var tunnel = root.transform.Find("Test Terrain Tunnel");
            // Half of the render mesh's triangle index count. The collider must be non-empty yet
            // below this, so it carries fewer than half of the rendered triangles.
            int ring = tunnel.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 2;
            int collision = tunnel.GetComponent<MeshCollider>().sharedMesh.triangles.Length;
            Assert.InRange(collision, 1, ring - 1);
        }
        finally { UnityEngine.Object.DestroyImmediate(root); CaveNetwork.Reset(); }
    }
}
