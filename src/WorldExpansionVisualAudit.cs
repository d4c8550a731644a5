/*
 * Runs a self-test triggered from the command line inside the live game process, then exits with a
 * status code. Start advances the Run coroutine one step at a time so that an exception ends the
 * process with code 33 instead of stalling. Run picks one mode from command-line flags: a
 * character customization audit, a menu-only settings UI audit, a biome asset probe, or the
 * default world audit. The world audit waits for a generated world, checks a save round trip,
 * renders biome and cave views through an off-screen camera, captures the settings UI and grades
 * the results. Capture and CaptureScreen write PNG files and count failures, OnError collects
 * logged errors, and Finish writes the report and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged
{
    internal sealed class WorldExpansionVisualAudit : MonoBehaviour
    {
        /// <summary>
        /// Report folder. It stays null until Run resolves it, and Start uses that to tell whether
        /// Finish can write a report yet.
        /// </summary>
        private string? output;
        /// <summary>
        /// Counts failed camera and screen captures across the whole run. Any nonzero value fails
        /// both the settings UI mode and the world mode.
        /// </summary>
        private int captureFailures;
        /// <summary>
        /// Counts successful settings-screen captures. CaptureUi makes six attempts (two languages
        /// times three resolutions), so the UI and world modes require exactly six.
        /// </summary>
        private int uiCaptures;
        /// <summary>
        /// Error and exception log messages gathered by OnError while it is subscribed. Finish
        /// prints at most 30 of them but reports the full count.
        /// </summary>
        private readonly List<string> errors = new List<string>();

        /// <summary>
        /// True when either the world expansion flag or the settings UI flag is present. Run
        /// returns at once otherwise, so the other audit flags do nothing on their own.
        /// </summary>
        internal static bool Enabled => Environment.GetCommandLineArgs().Contains("-mr-world-expansion-audit") || Environment.GetCommandLineArgs().Contains("-mr-world-settings-ui-audit");
        /// <summary>
        /// Log hook that Run installs and Finish removes. Warnings, asserts and plain log messages
        /// are never collected.
        /// </summary>
        private void OnError(string message, string stack, LogType type)
        {
            // These two exact error-level messages, compared after trimming, are skipped so they
            // do not fail the audit.
            if (type == LogType.Error && (message.Trim() == "lobbyu created opkay" || message.Trim() == "Checking all players"))
            {
                return;
            }

            if (type == LogType.Error || type == LogType.Exception)
            {
                errors.Add(message + "\n" + stack);
            }
        }
        /// <summary>
        /// Steps Run by hand because C# forbids yield inside a try that has a catch. This way an
        /// exception thrown while advancing Run is caught, logged and turned into exit code 33.
        /// </summary>
        private IEnumerator Start()
        {
            IEnumerator routine = Run();
            while (true)
            {
                bool moved;
                object? current = null;
                try
                {
                    moved = routine.MoveNext();
                    if (moved) current = routine.Current;
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogError("World expansion audit failed: " + exception);
                    // A report can only be written after Run has chosen the output folder. Before
                    // that point the process just quits with the same code.
                    if (!string.IsNullOrEmpty(output))
                    {
                        Finish(new StringBuilder("AUDIT FAILURE: " + exception), 33);
                    }
                    else
                    {
                        Application.Quit(33);
                    }
                    yield break;
                }
                if (!moved) yield break;
                // Passes the yielded instruction back to Unity so the waits inside Run still take
                // effect.
                yield return current;
            }
        }
        private IEnumerator Run()
        {
            if (!Enabled) yield break;
            // The first argument with the output prefix wins. For example,
            // -mr-world-expansion-output=out gives out, with any surrounding quotes stripped. With
            // no such argument, the folder defaults to a fixed name under the system temp path.
            output = Environment.GetCommandLineArgs().FirstOrDefault(value => value.StartsWith("-mr-world-expansion-output=", StringComparison.Ordinal));
            output = (output == null ? Path.Combine(Path.GetTempPath(), "MuckReplayable-WorldExpansionAudit") : output.Substring(output.IndexOf('=') + 1).Trim('"'));
            Directory.CreateDirectory(output!);
            // Unity suspends update/render callbacks in a focus-free Batchmode
            // process. Keep the native scene live for uncapped audit capture.
            Application.runInBackground = true;
            // Mutes audio for the unattended run. Because the error hook is subscribed here,
            // errors logged before this point are not counted.
            AudioListener.volume = 0f;
            Application.logMessageReceived += OnError;
            // Character customization mode needs no generated world, so it runs before the world
            // wait. It exits with 35 if that audit fails or any error was logged.
            if (Environment.GetCommandLineArgs().Contains("-mr-character-ui-audit"))
            {
                StringBuilder characterReport = new StringBuilder("NATIVE CHARACTER CUSTOMIZATION AUDIT\n");
                yield return CharacterCustomizationNativeAudit.Run(output!, characterReport);
                Finish(characterReport, CharacterCustomizationNativeAudit.Passed && errors.Count == 0 ? 0 : 35);
                yield break;
            }
            // Settings UI mode waits 3 seconds, then previews the Normal preset as editable
            // (readOnly false). It exits with 34 unless there were no errors, no capture failures
            // and exactly six saved screens.
            if (Environment.GetCommandLineArgs().Contains("-mr-world-settings-ui-audit"))
            {
                yield return new WaitForSecondsRealtime(3f);
                StringBuilder uiReport = new StringBuilder("NATIVE UNITY IMGUI AUDIT: menu preview only, no lobby created, no draft confirmed.\n");
                yield return CaptureUi(WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal), false, uiReport);
                Finish(uiReport, errors.Count > 0 || captureFailures > 0 || uiCaptures != 6 ? 34 : 0);
                yield break;
            }
            // Waits up to 210 real seconds for a game manager, a height map, and generation that
            // has either finished or failed. The loop also ends at the deadline, which is why
            // readiness is checked again below.
            float deadline = Time.realtimeSinceStartup + 210f;
            while ((GameManager.instance == null || MapGenerator.Instance?.heightMap == null || (WorldGenerationRuntime.Building && !WorldGenerationRuntime.Failed)) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            // Ten extra frames let newly generated objects settle before anything is measured.
            for (int frame = 0; frame < 10; frame++) yield return null;
            StringBuilder report = new StringBuilder();
            // The biome asset probe writes its own report and exits with 36 if any error was
            // logged, skipping every check below.
            if (Environment.GetCommandLineArgs().Contains("-mr-biome-asset-probe"))
            {
                BiomeAssetResearchAudit.Run(output!, report);
                Finish(report, errors.Count == 0 ? 0 : 36);
                yield break;
            }
            report.AppendLine("NATIVE UNITY AUDIT: real generated scene geometry/materials, separate test process.");
            report.AppendLine("Camera images are RenderTexture audit views, not ordinary player-camera screenshots.");
            report.AppendLine("version=2.0.3; protocol=50");
            report.AppendLine("settings=" + WorldGenerationRuntime.Active.Encode());
            report.AppendLine("settingsHash=" + WorldGenerationRuntime.Active.Signature());
            report.AppendLine("mapSamples=" + MapGenerator.mapChunkSize);
            report.AppendLine("effectiveArea=" + WorldGenerationRuntime.EffectiveArea.ToString("0.000", CultureInfo.InvariantCulture));
            report.AppendLine("generationBuilding=" + WorldGenerationRuntime.Building + "; failed=" + WorldGenerationRuntime.Failed);
            report.AppendLine(BiomeExpansion.Audit());
            // Writes one profile line per resource generator. roots counts the non-null objects
            // across all non-null chunks, and trees counts the roots with a HitableTree anywhere
            // beneath them, inactive children included.
            foreach (ResourceGenerator generator in FindObjectsOfType<ResourceGenerator>())
            {
                GameObject[] roots = generator.resources?.Where(chunk => chunk != null).SelectMany(chunk => chunk).Where(root => root != null).ToArray() ?? Array.Empty<GameObject>();
                int trees = roots.Count(root => root.GetComponentInChildren<HitableTree>(true) != null);
                report.AppendLine("NATIVE RESOURCE PROFILE: " + generator.name + "; generated=" + roots.Length + "; trees=" + trees + "; active=" + roots.Count(root => root.activeInHierarchy) + "; min=" + generator.minSpawnAmount + "; heights=" + generator.minSpawnHeight + ".." + generator.maxSpawnHeight + "; threshold=" + generator.spawnThreshold + "; scale=" + generator.worldScale + "; chunkDrawDistance=" + generator.drawChunks.drawDistance);
            }
            report.AppendLine("caves=" + CaveNetwork.BuildResult.State + "; " + CaveNetwork.BuildResult.Details);
            // Only a failed cave build triggers the physics probe at the coordinates listed in its
            // details.
            if (CaveNetwork.BuildResult.State == CaveBuildState.Failed)
            {
                ProbeFailedPaths(report);
            }
            // The header lines are written first so that a world that never became ready still
            // leaves diagnostics behind before exiting with 31.
            if (GameManager.instance == null || MapGenerator.Instance?.heightMap == null)
            {
                report.AppendLine("FAIL: no ready test world before deadline.");
                Finish(report, 31);
                yield break;
            }
            bool snapshotVerified = false;
            // The snapshot check needs a finished generation that did not fail. Otherwise
            // snapshotVerified stays false and the run ends with 32.
            if (!WorldGenerationRuntime.Building && !WorldGenerationRuntime.Failed)
            {
                // Gives the local player's inventory, status and movement up to 15 seconds to
                // appear. The audit continues either way.
                float playerDeadline = Time.realtimeSinceStartup + 15f;
                while ((InventoryUI.Instance == null || PlayerStatus.Instance == null || PlayerMovement.Instance == null) && Time.realtimeSinceStartup < playerDeadline)
                {
                    yield return null;
                }

                float restoreDeadline = Time.realtimeSinceStartup + 65f;
                // When a restore is expected, waits up to 65 seconds for the save service to stop
                // blocking it.
                while (WorldExpansionRestoreAudit.Expected != null && RunSaveService.RestoreBlocked && Time.realtimeSinceStartup < restoreDeadline)
                {
                    yield return null;
                }

                WorldExpansionRestoreAudit.PopulateTestScene();
                yield return null;
                // Both checks must pass. The && skips the native snapshot round trip when restore
                // verification fails.
                snapshotVerified = WorldExpansionRestoreAudit.Verify(report) && VerifyNativeSnapshot(report);
            }
            Camera camera = new GameObject("World expansion audit camera").AddComponent<Camera>();
            // Kept disabled so the camera draws only on the explicit Render call inside Capture.
            camera.enabled = false;
            camera.nearClipPlane = .15f;
            camera.farClipPlane = 8000f;
            camera.fieldOfView = 65f;
            // Excludes layer 5, Unity's built-in UI layer, so screen overlays stay out of the
            // world views.
            camera.cullingMask = ~(1 << 5);
            camera.backgroundColor = new Color(.23f, .32f, .39f); camera.clearFlags = CameraClearFlags.Skybox;
            // Each world image is 960 by 540 with a 24-bit depth buffer. The texture is released
            // and destroyed in the finally block below.
            RenderTexture target = new RenderTexture(960, 540, 24, RenderTextureFormat.ARGB32);
            target.Create();
            camera.targetTexture = target;
            int images = 0;
            // World views are captured in English first. The Korean pass comes after the cave
            // views.
            LocalizationService.SetLanguage("en", false);
            BiomeBillboard.AuditCamera = camera;
            bool treeTotemRequested = Environment.GetCommandLineArgs().Contains("-mr-tree-totem-audit");
            bool biomeContentRequested = Environment.GetCommandLineArgs().Contains("-mr-biome-content-audit");
            bool appearanceRequested = Environment.GetCommandLineArgs().Contains("-mr-character-gameplay-audit");
            bool grassRequested = Environment.GetCommandLineArgs().Contains("-mr-biome-grass-audit");
            bool mineralsRequested = Environment.GetCommandLineArgs().Contains("-mr-biome-mineral-audit");
            bool completeRequested = Environment.GetCommandLineArgs().Contains("-mr-biome-complete-audit");
            // Structure visibility is verified up front only when its flag is present. Without the
            // flag it counts as passed.
            bool structuresVerified = !Environment.GetCommandLineArgs().Contains("-mr-biome-structure-visibility-audit") || BiomeStructureVisibilityAudit.Verify(report);
            try
            {
                // Each optional sub-audit receives the camera, the report and a callback that
                // saves through the shared render target. Its Passed flag is checked at the end
                // only if its own flag was given.
                if (completeRequested) yield return BiomeCompleteNativeAudit.Run(camera, report, (file, name) => Capture(camera, target, file, report, name));
                if (appearanceRequested) yield return CharacterGameplayNativeAudit.Run(camera, report, (file, name) => Capture(camera, target, file, report, name));
                if (grassRequested) yield return BiomeGrassNativeAudit.Run(camera, report, (file, name) => Capture(camera, target, file, report, name));
                if (mineralsRequested) yield return BiomeMineralNativeAudit.Run(camera, report, (file, name) => Capture(camera, target, file, report, name));
                if (biomeContentRequested) yield return BiomeContentNativeAudit.Run(camera, report, (file, name) => Capture(camera, target, file, report, name));
                if (treeTotemRequested) yield return TreeTotemNativeAudit.Run(camera, report, (file, name) => Capture(camera, target, file, report, name));
                // Point lists are fetched by reflection, and a missing type or method yields an
                // empty list. The images counter both numbers the files and counts only successful
                // captures, so a failed capture leaves no gap in the file numbers.
                foreach (KeyValuePair<string, Vector3> point in GetPoints("MuckReforged.BiomeExpansion", "VisualAuditPoints").Take(15))
                {
                    // Keys starting with biome- get a farther, higher offset (42, 34, -48) for a
                    // wide view. Other points use a close offset (13, 10, -16). In both cases the
                    // camera looks two units above the point.
                    camera.transform.position = point.Value + (point.Key.StartsWith("biome-", StringComparison.Ordinal) ? new Vector3(42f, 34f, -48f) : new Vector3(13f, 10f, -16f));
                    camera.transform.LookAt(point.Value + Vector3.up * 2f);
                    DayCycle.time = .3f; // Bright daylight; avoids capturing the native night overlay.
                    yield return new WaitForEndOfFrame();
                    if (Capture(camera, target, "biome-" + images.ToString("D2") + ".png", report, point.Key)) images++;
                }
                foreach (KeyValuePair<string, Vector3> point in GetPoints("MuckReforged.CaveNetwork", "ExpansionVisualAuditPoints").Take(16))
                {
                    // Cave views use the point itself as the camera position and aim at a target
                    // computed from the key. Unlike the biome views, they do not wait for the end
                    // of the frame.
                    camera.transform.position = point.Value;
                    camera.transform.LookAt(CaveNetwork.ExpansionVisualAuditTarget(point.Key, point.Value));
                    // After a failed generation, the nearest meshes along the view's center are
                    // logged to show what fills the shot.
                    if (WorldGenerationRuntime.Failed)
                    {
                        TraceVisibleCenter(camera, report, point.Key);
                    }
                    // The cave camera environment is cleared whatever happens inside this block,
                    // so it cannot carry over into the next view or the UI captures.
                    try
                    {
                        CaveNetwork.ApplyAuditCameraEnvironment(point.Value);
                        if (Capture(camera, target, "cave-" + images.ToString("D2") + ".png", report, point.Key)) images++;
                    }
                    finally
                    {
                        CaveNetwork.ClearAuditCameraEnvironment();
                    }
                }
                LocalizationService.SetLanguage("ko", false);
                // Up to three non-biome points are shot again with the Korean language active.
                // These points are read directly rather than through reflection.
                foreach (KeyValuePair<string, Vector3> point in BiomeExpansion.VisualAuditPoints().Where(r => !r.Key.StartsWith("biome-", StringComparison.Ordinal)).Take(3))
                {
                    camera.transform.position = point.Value + new Vector3(13f, 10f, -16f);
                    camera.transform.LookAt(point.Value + Vector3.up * 2f);
                    DayCycle.time = .3f;
                    yield return new WaitForEndOfFrame();
                    if (Capture(camera, target, "biome-ko-" + images.ToString("D2") + ".png", report, point.Key)) images++;
                }
                // If no image was saved, one fallback view of the base terrain from (0, 200, -200)
                // is tried. If that also fails, images stays 0 and the run fails.
                if (images == 0)
                {
                    camera.transform.position = new Vector3(0f, 200f, -200f);
                    camera.transform.LookAt(Vector3.zero);
                    if (Capture(camera, target, "native-no-expansion.png", report, "Expansion disabled: base terrain")) images++;
                }
            }
            finally
            {
                // Runs when the try completes or the coroutine is stopped. It resets audit
                // visibility and the billboard camera, then frees the render target and the
                // camera.
                NativeResourceVisibility.RefreshAudit(null);
                BiomeBillboard.AuditCamera = null;
                camera.targetTexture = null;
                target.Release();
                UnityEngine.Object.Destroy(target);
                UnityEngine.Object.Destroy(camera.gameObject);
            }
            report.AppendLine("images=" + images);
            // After the audit camera is gone, the settings screen is previewed read-only with the
            // active world settings.
            yield return CaptureUi(WorldGenerationRuntime.Active, true, report);
            // Flags a mismatch when biomes are enabled with a positive combined snow, swamp and
            // volcano share, yet no biome expansion was built.
            bool settingsDisagreed = WorldGenerationRuntime.Active.EnableBiomes && (WorldGenerationRuntime.Active.SnowPercent + WorldGenerationRuntime.Active.SwampPercent + WorldGenerationRuntime.Active.VolcanoPercent) > 0 && !BiomeExpansion.Built;
            // Any single failed condition, including generation that is still building or has
            // failed, gives exit 32. Otherwise the exit code is 0.
            Finish(report, images == 0 || errors.Count > 0 || captureFailures > 0 || uiCaptures != 6 || !snapshotVerified || !structuresVerified || settingsDisagreed || (treeTotemRequested && !TreeTotemNativeAudit.Passed) || (biomeContentRequested && !BiomeContentNativeAudit.Passed) || (appearanceRequested && !CharacterGameplayNativeAudit.Passed) || (grassRequested && !BiomeGrassNativeAudit.Passed) || (mineralsRequested && !BiomeMineralNativeAudit.Passed) || (completeRequested && !BiomeCompleteNativeAudit.Passed) || WorldGenerationRuntime.Building || WorldGenerationRuntime.Failed ? 32 : 0);
        }
        /// <summary>
        /// Captures the live run state through the save service and writes it as GZip-compressed
        /// XML into the audit folder. It then reads the file back, normalizes and preflights it,
        /// and requires the generation signatures, container count and map size to match. Any
        /// exception, including the mismatch thrown here, becomes a failure line and a false
        /// result.
        /// </summary>
        private bool VerifyNativeSnapshot(StringBuilder report)
        {
            try
            {
                // Capture and Normalize are invoked by name, as static methods, through
                // reflection.
                RunSaveData captured = (RunSaveData)AccessTools.Method(typeof(RunSaveService), "Capture").Invoke(null, null);
                SaveContentPreflight.World(captured, true);
                XmlSerializer serializer = new XmlSerializer(typeof(RunSaveData));
                string path = Path.Combine(output!, "native-scene-roundtrip.mucksave");
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                using (System.IO.Compression.GZipStream compressed = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Compress))
                {
                    serializer.Serialize(compressed, captured);
                }
                RunSaveData decoded;
                using (FileStream stream = File.OpenRead(path))
                using (System.IO.Compression.GZipStream decompressed = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                {
                    decoded = (RunSaveData)serializer.Deserialize(decompressed);
                }
                decoded = (RunSaveData)AccessTools.Method(typeof(RunSaveService), "Normalize").Invoke(null, new object[] { decoded });
                SaveContentPreflight.World(decoded, true);
                // Only these four values are compared, so other fields may differ without failing
                // the check.
                if (decoded.GenerationSignature != captured.GenerationSignature || decoded.GenerationLayoutSignature != captured.GenerationLayoutSignature || decoded.Containers.Count != captured.Containers.Count || decoded.MapSize != captured.MapSize)
                {
                    throw new InvalidDataException("Native snapshot roundtrip changed generated world state.");
                }
                report.AppendLine("NATIVE SNAPSHOT PASS: real scene capture and GZip/XML decode/preflight; format=" + decoded.FormatVersion + "; containers=" + decoded.Containers.Count + "; builds=" + decoded.Builds.Count + "; layout=" + decoded.GenerationLayoutSignature);
                report.AppendLine("Snapshot fixture is isolated; no user save slot overwritten. This is not a full gameplay restore or two-client test.");
                return true;
            }
            catch (Exception exception)
            {
                report.AppendLine("NATIVE SNAPSHOT FAILURE: " + exception);
                return false;
            }
        }
        /// <summary>
        /// Diagnostics for a failed cave build: first the player-versus-water collision setup, then
        /// what lies under and around each failure point.
        /// </summary>
        private static void ProbeFailedPaths(StringBuilder report)
        {
            foreach (Collider collider in GameManager.instance?.localPlayerPrefab?.GetComponentsInChildren<Collider>(true) ?? Array.Empty<Collider>())
            {
                // For each player collider, every water collider is listed along with whether the
                // physics matrix ignores that layer pair.
                report.AppendLine("PLAYER COLLISION PROFILE: " + ScenePath(collider.transform) + "; layer=" + collider.gameObject.layer + "; trigger=" + collider.isTrigger);
                foreach (Collider water in World.Instance?.water?.GetComponentsInChildren<Collider>(true) ?? Array.Empty<Collider>())
                {
                    report.AppendLine(" waterProfile=" + ScenePath(water.transform) + "; layer=" + water.gameObject.layer + "; trigger=" + water.isTrigger + "; enabled=" + water.enabled + "; ignoredByPlayer=" + Physics.GetIgnoreLayerCollision(collider.gameObject.layer, water.gameObject.layer));
                }
            }
            // Reads up to 24 coordinates. For example, "failed at (1.5, -2, 3)" becomes the vector
            // (1.5, -2, 3). Invariant culture keeps the decimal point independent of the system
            // locale.
            foreach (Match match in Regex.Matches(CaveNetwork.BuildResult.Details, "failed at \\((-?[0-9.]+), (-?[0-9.]+), (-?[0-9.]+)\\)").Cast<Match>().Take(24))
            {
                Vector3 failed = new Vector3(float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), float.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
                report.AppendLine("PHYSICS PROBE " + failed);
                // Casts from 0.75 above the point straight down for 1.6, which reaches 0.85 below
                // it. It skips layer 2 (Ignore Raycast) and triggers, and lists hits nearest
                // first.
                foreach (RaycastHit hit in Physics.RaycastAll(failed + Vector3.up * .75f, Vector3.down, 1.6f, ~(1 << 2), QueryTriggerInteraction.Ignore).OrderBy(hit => hit.distance))
                {
                    report.AppendLine(" floor=" + ScenePath(hit.collider.transform) + "; position=" + hit.point + "; normal=" + hit.normal);
                }
                // Lists as a blocker any non-trigger collider, on any layer, that overlaps the
                // player-sized capsule at the point.
                foreach (Collider collider in Physics.OverlapCapsule(CaveGeometryValidation.LowerAxis(failed), CaveGeometryValidation.UpperAxis(failed), CaveGeometryValidation.PlayerRadius, ~0, QueryTriggerInteraction.Ignore))
                {
                    report.AppendLine(" blocker=" + ScenePath(collider.transform) + "; bounds=" + collider.bounds + "; layer=" + collider.gameObject.layer);
                }
            }
        }
        /// <summary>
        /// Builds the hierarchy path from the root down to this transform. For example, Segment
        /// under Caves under World gives World/Caves/Segment.
        /// </summary>
        private static string ScenePath(Transform transform)
        {
            string path = transform.name;
            while (transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }
        /// <summary>
        /// Tests the camera's center ray against every readable, enabled mesh whose renderer bounds
        /// the ray crosses. The test goes triangle by triangle in each mesh's local space, and only
        /// the three nearest meshes hit within the limit are logged.
        /// </summary>
        private static void TraceVisibleCenter(Camera camera, StringBuilder report, string label)
        {
            Ray viewRay = new Ray(camera.transform.position, camera.transform.forward);
            List<KeyValuePair<float, string>> visualHits = new List<KeyValuePair<float, string>>();
            foreach (MeshFilter filter in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
            {
                Mesh mesh = filter.sharedMesh;
                Renderer renderer = filter.GetComponent<Renderer>();
                if (mesh == null || !mesh.isReadable || renderer == null || !renderer.enabled || !renderer.bounds.IntersectRay(viewRay)) continue;
                Vector3 originLocal = filter.transform.InverseTransformPoint(viewRay.origin);
                Vector3 directionLocal = filter.transform.InverseTransformVector(viewRay.direction);
                Vector3[] vertices = mesh.vertices;
                int[] triangles = mesh.triangles;
                // Starting limit. RayTriangle receives the current best, so only a nearer triangle
                // replaces it. A mesh is not reported while closest remains 45.
                float closest = 45f;
                // The index + 2 check stops before any trailing partial triangle.
                for (int index = 0; index + 2 < triangles.Length; index += 3)
                {
                    Vector3 a = vertices[triangles[index]];
                    Vector3 b = vertices[triangles[index + 1]];
                    Vector3 c = vertices[triangles[index + 2]];
                    float distance;
                    if (CaveExpansionPlan.RayTriangle(
                        new CaveExpansionPlan.Point(originLocal.x, originLocal.y, originLocal.z),
                        new CaveExpansionPlan.Point(directionLocal.x, directionLocal.y, directionLocal.z),
                        new CaveExpansionPlan.Point(a.x, a.y, a.z),
                        new CaveExpansionPlan.Point(b.x, b.y, b.z),
                        new CaveExpansionPlan.Point(c.x, c.y, c.z), closest, out distance))
                    {
                        closest = distance;
                    }
                }
                if (closest < 45f) visualHits.Add(new KeyValuePair<float, string>(closest, ScenePath(filter.transform)));
            }
            foreach (KeyValuePair<float, string> hit in visualHits.OrderBy(hit => hit.Key).Take(3))
            {
                report.AppendLine("VISIBLE CENTER " + label + ": distance=" + hit.Key.ToString("0.00", CultureInfo.InvariantCulture) + "; mesh=" + hit.Value);
            }
        }
        /// <summary>
        /// Takes six captures: English and Korean, each at 1920x1080, 1280x720 and 640x480 in
        /// windowed mode. Each resolution change gets half a second. The preview then gets a
        /// quarter second plus the end of the frame, so the screen read sees the finished frame.
        /// </summary>
        private IEnumerator CaptureUi(WorldGenerationSettings settings, bool readOnly, StringBuilder report)
        {
            foreach (string language in new[] { "en", "ko" })
            {
                LocalizationService.SetLanguage(language, false);
                foreach (Vector2Int resolution in new[] { new Vector2Int(1920, 1080), new Vector2Int(1280, 720), new Vector2Int(640, 480) })
                {
                    Screen.SetResolution(resolution.x, resolution.y, false);
                    yield return new WaitForSecondsRealtime(.5f);
                    WorldGenerationUiAudit.ShowAuditPreview(settings, readOnly, "824371", 440f);
                    yield return new WaitForSecondsRealtime(.25f);
                    yield return new WaitForEndOfFrame();
                    CaptureScreen("settings-" + language + "-" + resolution.x + "x" + resolution.y + ".png", report);
                }
            }
        }
        /// <summary>
        /// Looks up a static method of any visibility by type name in the plugin's assembly. A
        /// missing type, a missing method or a result of another type gives an empty sequence.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, Vector3>> GetPoints(string type, string method)
        {
            MethodInfo? info = typeof(Plugin).Assembly.GetType(type)?.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return info?.Invoke(null, null) as IEnumerable<KeyValuePair<string, Vector3>> ?? Array.Empty<KeyValuePair<string, Vector3>>();
        }
        /// <summary>
        /// Renders one world view into the target and saves it as a PNG in the output folder. On
        /// any exception it counts a failure and returns false.
        /// </summary>
        private bool Capture(Camera camera, RenderTexture target, string file, StringBuilder report, string name)
        {
            RenderTexture oldActive = RenderTexture.active;
            Texture2D? png = null;
            try
            {
                // Visibility is refreshed for the camera position and transforms are synced before
                // rendering, so moved objects appear where they now are.
                NativeResourceVisibility.RefreshAudit(camera.transform);
                Physics.SyncTransforms();
                camera.Render();
                // ReadPixels reads from the active render texture, so the target is made active
                // here and the previous one is restored in finally.
                RenderTexture.active = target;
                // RGB24 drops alpha from the saved image.
                png = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
                png.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
                png.Apply();
                File.WriteAllBytes(Path.Combine(output!, file), png.EncodeToPNG());
                report.AppendLine(file + " | " + name + " | camera=" + camera.transform.position);
                return true;
            }
            catch (Exception exception)
            {
                captureFailures++;
                report.AppendLine("CAPTURE FAILURE: " + exception);
                return false;
            }
            finally
            {
                RenderTexture.active = oldActive;
                if (png != null) UnityEngine.Object.Destroy(png);
            }
        }
        /// <summary>
        /// Reads the whole screen rather than the audit camera. uiCaptures rises only after the
        /// file write succeeds.
        /// </summary>
        private void CaptureScreen(string file, StringBuilder report)
        {
            Texture2D? png = null;
            try
            {
                png = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                png.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                png.Apply();
                File.WriteAllBytes(Path.Combine(output!, file), png.EncodeToPNG());
                uiCaptures++;
                report.AppendLine(file + " | native IMGUI screen");
            }
            catch (Exception exception)
            {
                captureFailures++;
                report.AppendLine("UI CAPTURE FAILURE: " + exception);
            }
            finally { if (png != null) UnityEngine.Object.Destroy(png); }
        }
        /// <summary>
        /// Unsubscribes first so logging during the write is not counted. It then writes
        /// native-audit.txt with the totals and up to 30 errors, and quits with the given code.
        /// </summary>
        private void Finish(StringBuilder report, int exit)
        {
            Application.logMessageReceived -= OnError;
            report.AppendLine("errors=" + errors.Count);
            report.AppendLine("captureFailures=" + captureFailures + "; uiCaptures=" + uiCaptures);
            foreach (string error in errors.Take(30)) report.AppendLine(error);
            File.WriteAllText(Path.Combine(output!, "native-audit.txt"), report.ToString());
            Plugin.Log.LogInfo("WORLD_EXPANSION_AUDIT_COMPLETE output=" + output + "; exit=" + exit);
            Application.Quit(exit);
        }
    }
}
