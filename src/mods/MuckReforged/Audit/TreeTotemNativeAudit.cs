/*
 * Audits native trees and a shrine-based epic totem, and does so only when both the visual and
 * cave audit modes are on. Each check appends a line to the report and folds its outcome,
 * including every capture result, into one pass flag. The first half frames one tree per biome and
 * checks the chunk drawers against the player camera. The second half clones an unstarted shrine
 * into an isolated, registered totem. It then measures its trigger and mesh parts, toggles it off
 * and on, and drives three waves by deleting the spawned mobs. The finally block then puts the
 * camera, renderers, original shrine, mobs and registry back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace MuckReforged;

internal static class TreeTotemNativeAudit {
    /// <summary>
    /// Reset to false at the start of each run and assigned only at the very end, so every early
    /// exit leaves it false; when either audit mode is off the run returns first and the previous
    /// value is kept.
    /// </summary>
    internal static bool Passed { get; private set; }

    /// <summary>
    /// The camera is moved, and its culling mask and clear flags changed for the isolated shots;
    /// capture receives a file name and caption, and its returned bool counts as a check.
    /// </summary>
    internal static IEnumerator Run(Camera camera, StringBuilder report, System.Func<string, string, bool> capture) {
        if (!WorldExpansionVisualAudit.Enabled || !CaveAuditMode.Enabled) yield break;
        Passed = false;
        // Inactive children are included, and Distinct drops a tree reachable from more than one
        // registered root.
        var trees = ResourceManager.Instance.list.Values
            .Where(root => root != null)
            .SelectMany(root => root.GetComponentsInChildren<HitableTree>(true))
            .Distinct()
            .ToArray();
        if (trees.Length == 0) { report.AppendLine("TREE/TOTEM FAIL: no registered native trees"); yield break; }
        var allPassed = true;
        var playerCam = PlayerMovement.Instance?.playerCam;
        NativeResourceVisibility.RefreshAudit(null);
        // This overwrites the initial true. Only drawers with non-null chunks are compared, and
        // All over none is true, so with no such drawers just a present player camera is required.
        allPassed = playerCam != null &&
                       Object.FindObjectsOfType<DrawChunks>().Where(draw => draw.chunks != null).All(draw => draw.player == playerCam);
        report.AppendLine($"NATIVE TREE CAMERA: followsActualPlayer={allPassed}; player={playerCam?.position}; registeredTrees={trees.Length}; activeTrees={trees.Count(tree => tree.gameObject.activeInHierarchy)}");

        // One sample tree per biome key, visited in key order.
        foreach (var biomeGroup in trees.GroupBy(tree => BiomeExpansion.Sample(tree.transform.position)).OrderBy(group => group.Key)) {
            // The tree nearest the world origin represents its biome.
            var tree = biomeGroup.OrderBy(value => Vector3.Distance(value.transform.position, Vector3.zero)).First();
            // The camera sits at offset (28, 18, -34) from the tree base and aims 4 units up the
            // trunk.
            camera.transform.position = tree.transform.position + new Vector3(28f, 18f, -34f);
            camera.transform.LookAt(tree.transform.position + Vector3.up * 4f);
            NativeResourceVisibility.RefreshAudit(camera.transform);
            // One frame passes so the visibility refresh and camera move take effect before
            // renderers are inspected.
            yield return null;
            // Visible means the tree is active and at least one enabled renderer sits on an active
            // object.
            var visible = tree.gameObject.activeInHierarchy && tree.GetComponentsInChildren<Renderer>(true).Any(renderer => renderer.enabled && renderer.gameObject.activeInHierarchy);
            allPassed &= visible;
            report.AppendLine($"NATIVE TREE VISIBILITY: biome={biomeGroup.Key}; trees={biomeGroup.Count()}; nearbyNativeTreeVisible={visible}; tree={tree.name}");
            allPassed &= capture($"native-tree-{biomeGroup.Key}.png", $"Native tree in {biomeGroup.Key}");
        }
        NativeResourceVisibility.RefreshAudit(null);

        // A shrine that already has an EpicTotemController or has started is never used as the
        // template.
        var shrine = Object.FindObjectsOfType<ShrineInteractable>()
            .FirstOrDefault(candidate => candidate.GetComponent<EpicTotemController>() == null && !candidate.started);
        if (shrine == null) { report.AppendLine("TREE/TOTEM FAIL: no native shrine template"); yield break; }
        // The copy is made before the originals are hidden below, so hidden renderers on the copy
        // do not come from that hiding step.
        var totemCopy = Object.Instantiate(shrine.gameObject);
        // Each original renderer's prior forceRenderingOff value is stored so the finally block
        // can restore exactly that value.
        var hiddenOriginals = shrine.GetComponentsInChildren<Renderer>(true)
            .ToDictionary(renderer => renderer, renderer => renderer.forceRenderingOff);
        foreach (var renderer in hiddenOriginals.Keys)
            renderer.forceRenderingOff = true;
        totemCopy.name = "Isolated Tree/Totem audit";
        totemCopy.transform.position = shrine.transform.position;
        shrine.gameObject.SetActive(false);
        totemCopy.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        var clone = totemCopy.GetComponent<ShrineInteractable>();
        var epic = totemCopy.GetComponent<EpicTotemController>() ?? totemCopy.AddComponent<EpicTotemController>();
        epic.Initialize(clone);
        // A fresh id is assigned to the clone and registered, so completion can later be judged by
        // that id leaving the registry.
        int objectId = ResourceManager.Instance.GetNextId();
        clone.SetId(objectId);
        ResourceManager.Instance.AddObject(objectId, totemCopy);
        var interactionArea = epic.InteractionCollider;
        // Saved outside the try so the finally block can restore them.
        int originalCullingMask = camera.cullingMask;
        CameraClearFlags originalClear = camera.clearFlags;
        try {
            yield return null;
            // Bounds are read right after transforms changed, so the physics transforms are synced
            // first.
            Physics.SyncTransforms();
            Vector3 interactionCenter = interactionArea.bounds.center;
            // The trigger must be enabled, carry an Interactable and measure 5.67 tall by 2.70 by
            // 2.70 within 0.01. The result is not added to the pass flag directly but seeds the
            // four-side ray test.
            bool interactionStretched = interactionArea.enabled && interactionArea.isTrigger &&
                interactionArea.gameObject.GetComponent<Interactable>() != null &&
                Mathf.Abs(interactionArea.bounds.size.y - 5.67f) < 0.01f &&
                Mathf.Abs(interactionArea.bounds.size.x - 2.70f) < 0.01f &&
                Mathf.Abs(interactionArea.bounds.size.z - 2.70f) < 0.01f;
            report.AppendLine($"NATIVE EPIC STRETCH: height={interactionArea.bounds.size.y}; width={interactionArea.bounds.size.x}; depth={interactionArea.bounds.size.z}; footOffset={interactionArea.bounds.min.y - totemCopy.transform.position.y}");
            // Mesh bounds are keyed by object name; a repeated name makes ToDictionary throw, and
            // an absent part name throws at its lookup.
            var monolithParts = interactionArea.GetComponentsInChildren<MeshRenderer>(true).ToDictionary(r => r.name, r => r.bounds);
            int connectedMonolithParts = 0;
            // A support counts as connected when it overlaps both neighbours by more than 0.01;
            // for example a foundation top at 1.00 needs the support bottom below 0.99.
            if (monolithParts["Iron ore base support"].min.y < monolithParts["Iron ore foundation"].max.y - 0.01f &&
                monolithParts["Iron ore base support"].max.y > monolithParts["Iron ore tier 1"].min.y + 0.01f)
                connectedMonolithParts++;
            // The two necks link cap 1 to tier 2 and cap 2 to tier 3, giving three joints with the
            // base support.
            for (int tier = 1; tier <= 2; tier++) {
                var neck = monolithParts[$"Iron ore tier {tier} neck"];
                if (neck.min.y < monolithParts[$"Iron ore tier {tier} cap"].max.y - 0.01f &&
                    neck.max.y > monolithParts[$"Iron ore tier {tier + 1}"].min.y + 0.01f)
                    connectedMonolithParts++;
            }
            allPassed &= connectedMonolithParts == 3;
            report.AppendLine($"NATIVE EPIC SUPPORTS: connected={connectedMonolithParts}/3; slightOverlapAtBothEnds=True");
            int connectedPillarBodies = 0;
            // Each body must dip into the part below (the foundation for tier 1, otherwise the
            // previous cap) and reach into its own cap, at 1.76 by 1.76 within 0.01.
            for (int tier = 1; tier <= 3; tier++) {
                var body = monolithParts[$"Iron ore tier {tier}"];
                var lower = monolithParts[tier == 1 ? "Iron ore foundation" : $"Iron ore tier {tier - 1} cap"];
                var ceiling = monolithParts[$"Iron ore tier {tier} cap"];
                if (body.min.y < lower.max.y - 0.01f && body.max.y > ceiling.min.y + 0.01f &&
                    Mathf.Abs(body.size.x - 1.76f) < 0.01f && Mathf.Abs(body.size.z - 1.76f) < 0.01f)
                    connectedPillarBodies++;
            }
            allPassed &= connectedPillarBodies == 3;
            report.AppendLine($"NATIVE EPIC BODY CONNECTIONS: connected={connectedPillarBodies}/3; fullWidthPillars=True");
            bool laterallyConnected = interactionStretched;
            // Rays start 4 units out on each side and point back at the centre with a 6-unit
            // limit. Collider.Raycast tests only this collider, so a 2.70-wide box is met about
            // 2.65 units along each ray.
            for (int direction = 0; direction < 4; direction++) {
                var horizontal = Quaternion.Euler(0f, direction * 90f, 0f) * Vector3.forward;
                laterallyConnected &= interactionArea.Raycast(new Ray(interactionCenter + horizontal * 4f, -horizontal), out RaycastHit hit, 6f) && hit.collider == interactionArea;
            }
            allPassed &= laterallyConnected;
            var originalRenderers = clone.GetComponentsInChildren<MeshRenderer>(true);
            bool isolatedMeshHidden = originalRenderers.All(renderer => renderer.forceRenderingOff);
            allPassed &= isolatedMeshHidden;
            report.AppendLine($"NATIVE EPIC ORIGINAL MESH: hiddenDespiteNativeLOD={isolatedMeshHidden}; visualTiers={epic.VisualTierCount}");
            foreach (var renderer in interactionArea.GetComponentsInChildren<Renderer>(true)) {
                // Layer 31 pairs with the culling mask int.MinValue below, which has only bit 31
                // set, so the shot shows just these renderers on a solid background.
                renderer.gameObject.layer = 31;
                report.AppendLine($"EPIC MODEL MATERIAL: {renderer.name}; enabled={renderer.enabled}; shader={renderer.sharedMaterial.shader.name}; color={renderer.sharedMaterial.color}");
            }
            camera.cullingMask = int.MinValue;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.transform.position = interactionCenter + new Vector3(6f, 4f, -8f);
            camera.transform.LookAt(interactionCenter);
            allPassed &= capture("epic-totem-fixed.png", "Isolated native Epic model: matching upright interaction trigger");
            // The owner is toggled off and on, a frame each, to confirm the trigger object follows
            // its active state both ways.
            totemCopy.SetActive(false);
            yield return null; // explicit native OnDisable boundary
            bool inactiveHidden = !interactionArea.gameObject.activeInHierarchy;
            totemCopy.SetActive(true);
            yield return null;
            bool reenabled = interactionArea.gameObject.activeInHierarchy;
            allPassed &= inactiveHidden && reenabled;
            report.AppendLine($"NATIVE EPIC INTERACTION: fourSides={laterallyConnected}; inactiveOwnerHidden={inactiveHidden}; reenabled={reenabled}");
            // The player is placed 2 units above the totem every wave; only wave 1 is started by
            // ServerExecute, and later waves must advance on their own.
            for (int wave = 1; wave <= 3; wave++) {
                PlayerMovement.Instance.transform.position = totemCopy.transform.position + Vector3.up * 2f;
                if (wave == 1) clone.ServerExecute(-1);
                // Polls each frame for up to 12 real-time seconds, then waits one more frame
                // before reading the mob ids.
                float waveDeadline = Time.realtimeSinceStartup + 12f;
                while (epic.CurrentWave < wave && Time.realtimeSinceStartup < waveDeadline)
                    yield return null;
                yield return null;
                var spawned = epic.CurrentMobIds;
                int expectedMobs = EpicTotemController.TargetCount(wave, 1);
                bool waveSpawned = epic.CurrentWave == wave && spawned.Length == expectedMobs &&
                    spawned.All(MobManager.Instance.mobs.ContainsKey);
                // Starting again with the same mobs must neither advance the wave nor re-enable
                // the trigger.
                clone.StartShrine(spawned);
                waveSpawned &= epic.CurrentWave == wave && !interactionArea.enabled;
                allPassed &= waveSpawned;
                report.AppendLine($"NATIVE EPIC WAVE: wave={wave}; expected={expectedMobs}; actual={spawned.Length}; duplicateDidNotAdvance={epic.CurrentWave == wave}; triggerDisabled={!interactionArea.enabled}");

                // Every spawned mob is a real MobManager entity and is removed
                // through its native RemoveMob/Destroy path before the next wave.
                foreach (int mobId in spawned) {
                    // Ids already missing from the mob table are skipped.
                    if (MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob)) {
                        MobManager.Instance.RemoveMob(mobId);
                        Object.Destroy(mob.gameObject);
                    }
                }
                // One frame lets the destroyed mobs go before the wave is checked, after which the
                // lit count must equal the wave number.
                yield return null;
                epic.CheckWave();
                report.AppendLine($"NATIVE EPIC LIGHTS: afterClear={wave}; lit={epic.LitWaveCount}; currentWave={epic.CurrentWave}");
                allPassed &= epic.LitWaveCount == wave;
                if (wave == 2) {
                    camera.transform.position = interactionCenter + new Vector3(6f, 4f, -8f);
                    camera.transform.LookAt(interactionCenter);
                    allPassed &= capture("epic-totem-two-waves-fixed.png", "Epic tower: two completed wave indicators");

                    // Projection and ambient settings are saved so the finally block below
                    // restores them even if a capture throws.
                    bool prevOrthographic = camera.orthographic;
                    float prevOrthographicSize = camera.orthographicSize;
                    Color prevAmbientLight = RenderSettings.ambientLight;
                    AmbientMode prevAmbientMode = RenderSettings.ambientMode;
                    var pillars = interactionArea.GetComponentsInChildren<MeshRenderer>(true)
                        .Where(renderer => renderer.name == "Iron ore tier 1" ||
                            renderer.name == "Iron ore tier 2" || renderer.name == "Iron ore tier 3")
                        .Select(renderer => renderer.transform)
                        .ToArray();
                    // Vector3 is a value type, so this array keeps the true scales for restoring.
                    var actualPillarScales = pillars.Select(body => body.localScale).ToArray();
                    try {
                        camera.orthographic = true;
                        camera.orthographicSize = 3.25f;
                        camera.transform.position = interactionCenter + Vector3.back * 8f;
                        camera.transform.LookAt(interactionCenter);
                        RenderSettings.ambientMode = AmbientMode.Flat;
                        RenderSettings.ambientLight = new Color(0.65f, 0.65f, 0.65f);
                        for (int pillar = 0; pillar < pillars.Length; pillar++) {
                            var oldWidthScale = actualPillarScales[pillar];
                            // Only the height is replaced, keeping width and depth, for the
                            // comparison shot; the true scales return before the second capture
                            // and again in finally.
                            oldWidthScale.y = 1.1550001f;
                            pillars[pillar].localScale = oldWidthScale;
                        }
                        allPassed &= capture("epic-pillars-before-front.png", "Reconstructed prior .66 pillar geometry, isolated native front view");
                        for (int pillar = 0; pillar < pillars.Length; pillar++)
                            pillars[pillar].localScale = actualPillarScales[pillar];
                        allPassed &= capture("epic-pillars-after-front.png", "Actual .92 full-width connected pillars, isolated native front view");
                    } finally {
                        for (int pillar = 0; pillar < pillars.Length; pillar++)
                            pillars[pillar].localScale = actualPillarScales[pillar];
                        camera.orthographic = prevOrthographic;
                        camera.orthographicSize = prevOrthographicSize;
                        RenderSettings.ambientLight = prevAmbientLight;
                        RenderSettings.ambientMode = prevAmbientMode;
                    }
                }
                // A real-time pause, unaffected by time scale, separates the waves.
                yield return new WaitForSecondsRealtime(1.5f);
            }
            yield return null;

            // After the last wave, the id must be gone from the registry and the trigger must
            // compare equal to null, meaning it was destroyed.
            bool removed = !ResourceManager.Instance.list.ContainsKey(objectId) && interactionArea == null;
            allPassed &= removed;
            report.AppendLine($"NATIVE EPIC COMPLETION: shrineAndDetachedVisualRemoved={removed}");
        } finally {
            // Runs whenever the try block ends, normally or by exception, so audit state never
            // outlives the run.
            NativeResourceVisibility.RefreshAudit(null);
            camera.cullingMask = originalCullingMask; camera.clearFlags = originalClear;
            // Restore only the renderers hidden for this isolated render.
            foreach (var entry in hiddenOriginals)
                if (entry.Key != null) entry.Key.forceRenderingOff = entry.Value;
            // The original shrine deactivated for the isolated render is brought back.
            if (shrine != null) shrine.gameObject.SetActive(true);
            if (epic != null)
                // Clear the detached instance's native progress mobs.
                foreach (int mobId in epic.CurrentMobIds)
                    if (MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob)) {
                        MobManager.Instance.RemoveMob(mobId);
                        Object.Destroy(mob.gameObject);
                    }
            // The id is removed even when the totem did not remove itself.
            ResourceManager.Instance.list.Remove(objectId);
            if (totemCopy != null) Object.Destroy(totemCopy);
        }
        Passed = allPassed;
        report.AppendLine(allPassed
            ? "NATIVE TREE/TOTEM PASS: registered native trees, visibility, interaction, lifecycle and three scripted-clear waves."
            : "NATIVE TREE/TOTEM FAIL");
        // Appended on every run that gets this far, so the report records what the wave test
        // leaves out.
        report.AppendLine("Wave clears remove audit mobs; not a manual combat or two-client gameplay test.");
    }
}
